/*
 * Shows one Annotation on a sheet, whose coordinates are fractions of the sheet's width and
 * height. Relayout turns them into DIP values for the box, the handle, the stroke, the font and
 * the arrow geometry, and it runs on every model change. MoveBy and ResizeBy turn drag deltas in
 * DIP back into fractions, replace Model with a copy made through `with`, and then lay out again.
 * BeginEdit copies the text into EditText and sets IsEditing, which hides the note and plain text
 * while editing.
 */
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using VPrinter.Core;
using VPrinter.Pdf;
namespace VPrinter.Viewer;

public sealed partial class AnnotationViewModel : ObservableObject
{
    /// <summary>これ以下にはドラッグでリサイズできない（DIP）。0 幅の要素はヒットテストもできない。</summary>
    private const double MinSizeDip = 6;
    /// <summary>
    /// Frozen brushes are immutable, so every instance shares them, and alpha 110 keeps the
    /// highlight see-through.
    /// </summary>
    private static readonly Brush HighlightBrush = Frozen(Color.FromArgb(110, 255, 255, 0));
    private static readonly Brush NoteBrush = Frozen(Color.FromRgb(255, 255, 136));
    private static readonly Brush NoteBorderBrush = Frozen(Color.FromRgb(128, 128, 0));

    public AnnotationViewModel(SheetViewModel sheet, int index, Annotation model)
    {
        Sheet = sheet;
        Index = index;
        Model = model;
        Relayout();
    }

    public SheetViewModel Sheet { get; }
    public int Index { get; }
    public Annotation Model { get; private set; }

    public AnnotationKind Kind => Model.Kind;
    public string? Text => Model.Text; // 確定済みテキスト。編集中は EditText 側を使う。
    public bool IsArrow => Kind == AnnotationKind.Arrow;
    public bool IsEllipse => Kind == AnnotationKind.Ellipse;
    /// <summary>
    /// These kinds draw as a rectangle filled with Fill and outlined with Stroke.
    /// </summary>
    public bool IsBox => Kind is AnnotationKind.Highlight or AnnotationKind.Note or AnnotationKind.HollowRect or AnnotationKind.Redact;
    public bool IsNote => Kind == AnnotationKind.Note;
    public bool HasText => Model.HasText;

    /// <summary>付箋の文字は編集中以外に表示する。</summary>
    public bool ShowNoteText => IsNote && !IsEditing;

    /// <summary>装飾なしの文字は編集中以外に表示する。</summary>
    public bool ShowPlainText => Kind == AnnotationKind.Text && !IsEditing;

    public bool ShowFrame => IsSelected && !IsArrow; // 矢印は両端のハンドルで選択表示を兼ねる
    public TextWrapping Wrapping => IsNote ? TextWrapping.Wrap : TextWrapping.NoWrap;

    public Brush Fill => Kind switch
    {
        AnnotationKind.Highlight => HighlightBrush,
        AnnotationKind.Redact => Brushes.Black,
        AnnotationKind.Note => NoteBrush,
        _ => Brushes.Transparent
    };

    public Brush? Stroke => Kind switch
    {
        AnnotationKind.HollowRect or AnnotationKind.Ellipse => Brushes.Black,
        AnnotationKind.Note => NoteBorderBrush,
        _ => null
    };

    private static Brush Frozen(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }

    // ---- 表示用プロパティ。値は Relayout で算出 ----
    [ObservableProperty] private double _left;
    [ObservableProperty] private double _top;
    [ObservableProperty] private double _boxWidth;
    [ObservableProperty] private double _boxHeight;
    /// <summary>表示専用の線幅。</summary>
    [ObservableProperty] private double _strokeThickness;
    [ObservableProperty] private double _fontSizePx;
    [ObservableProperty] private double _lineHeightPx;
    [ObservableProperty] private Thickness _textMargin;
    [ObservableProperty] private Geometry? _arrowGeometry;
    [ObservableProperty] private double _handleX;
    [ObservableProperty] private double _handleY;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowFrame))] private bool _isSelected;
    /// <summary>
    /// Changing the editing state re-notifies both text-visibility flags, so the display text hides
    /// or shows at once.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowNoteText), nameof(ShowPlainText))] private bool _isEditing;

    [ObservableProperty] private string _editText = "";

    /// <summary>表示上のポイントあたり DIP（96/72 と定数にしない）。</summary>
    private double Scale => Sheet.HeightPt is > 0 ? Sheet.DisplayHeight / Sheet.HeightPt : 1;

    /// <summary>
    /// Negative Width or Height flips the box. For example, X=0.1, Width=-0.05 and DisplayWidth=800
    /// give x1=80 and x2=40, so Left=40, BoxWidth=40 and HandleX=0.
    /// </summary>
    public void Relayout()
    {
        double dw = Sheet.DisplayWidth, dh = Sheet.DisplayHeight;
        var m = Model;
        double x1 = m.X * dw, y1 = m.Y * dh, x2 = (m.X + m.Width) * dw, y2 = (m.Y + m.Height) * dh;
        Left = Math.Min(x1, x2);
        Top = Math.Min(y1, y2);
        BoxWidth = Math.Abs(x2 - x1);
        BoxHeight = Math.Abs(y2 - y1);
        // The handle marks the (X+Width, Y+Height) corner relative to the box, and that is the
        // corner ResizeBy moves.
        HandleX = x2 - Left;
        HandleY = y2 - Top;

        // For example, DisplayHeight 1123 over HeightPt 842 gives about 1.334 DIP per point.
        double scale = Scale;
        StrokeThickness = AnnotationPainter.StrokeWidth * scale;
        // 装飾なしの文字はフォントサイズを注釈とシートの高さから求める。
        double effFont = Kind == AnnotationKind.Text
            ? AnnotationPainter.TextFontSize(m, Sheet.HeightPt) : m.FontSize;
        // The floor of 1 keeps a zero or tiny font size from collapsing the text.
        FontSizePx = Math.Max(1, effFont * scale);
        LineHeightPx = FontSizePx * AnnotationPainter.LineSpacing;
        TextMargin = IsNote ? new Thickness(AnnotationPainter.NoteMargin * scale) : new Thickness(0);
        // The arrow is drawn inside the box, so its ends are offset by Left and Top, with the tail
        // at (x1,y1) and the tip at (x2,y2).
        ArrowGeometry = IsArrow ? BuildArrow(x1 - Left, y1 - Top, x2 - Left, y2 - Top, headLength: AnnotationPainter.ArrowHeadLength * scale) : null;
    }

    private static Geometry? BuildArrow(double x1, double y1, double x2, double y2, double headLength)
    {
        // 直線＋矢羽（シャフトはヘッドの付け根で止める）。
        double dx = x2 - x1, dy = y2 - y1, len = Math.Sqrt(dx * dx + dy * dy);
        // Below this length the direction is undefined, so no arrow is drawn.
        if (len < 0.01) return null;
        double ux = dx / len, uy = dy / len;
        // The head is capped at half the length so a short arrow still shows a shaft: headLength
        // 12 with len 10 gives headLen 5.
        double headLen = Math.Min(headLength, len * 0.5);
        double bx = x2 - ux * headLen, by = y2 - uy * headLen;
        // (-uy, ux) is perpendicular to the shaft, so the wings sit 0.4×headLen to either side of
        // the base point.
        double wing = headLen * 0.4;
        var g = new StreamGeometry();
        using (var ctx = g.Open())
        {
            // The shaft is an open stroked figure, and the head is a second closed and filled
            // triangle.
            ctx.BeginFigure(new Point(x1, y1), isFilled: false, isClosed: false);
            ctx.LineTo(new Point(bx, by), isStroked: true, isSmoothJoin: false);
            ctx.BeginFigure(new Point(x2, y2), isFilled: true, isClosed: true);
            ctx.LineTo(new Point(bx - uy * wing, by + ux * wing), isStroked: true, isSmoothJoin: false);
            ctx.LineTo(new Point(bx + uy * wing, by - ux * wing), isStroked: true, isSmoothJoin: false);
        }
        g.Freeze();
        return g;
    }

    /// <summary>表示座標のドラッグ量を正規化して加算し、座標系へ書き戻す。</summary>
    public void MoveBy(double dx, double dy)
    {
        // Until the sheet has a display size, dividing by it would give infinity or NaN, so the
        // drag is ignored.
        if (Sheet.DisplayWidth <= 0 || Sheet.DisplayHeight <= 0) return;
        var m = Model;
        // The clamp lets an annotation hang partly off the sheet but keeps it within range: X=0.9
        // with dx=600 on an 800-wide sheet gives 1.65, which clamps to 1.5.
        double x = Math.Clamp(m.X + dx / Sheet.DisplayWidth, -1, 1.5);
        double y = Math.Clamp(m.Y + dy / Sheet.DisplayHeight, -1, 1.5);
        Model = m with { X = x, Y = y };
        Relayout();
    }

    /// <summary>表示座標のドラッグ量を正規化して右下隅へ加算し、座標系へ書き戻す。</summary>
    public void ResizeBy(double dx, double dy)
    {
        if (Sheet.DisplayWidth <= 0 || Sheet.DisplayHeight <= 0) return;
        var m = Model;
        // Only the far corner moves, and X and Y stay put.
        double w = m.Width + dx / Sheet.DisplayWidth;
        double h = m.Height + dy / Sheet.DisplayHeight;
        if (!IsArrow)
        {
            // 矢印は向きを負の幅・高さで表すので下限を設けない。
            w = Math.Max(MinSizeDip / Sheet.DisplayWidth, w);
            h = Math.Max(MinSizeDip / Sheet.DisplayHeight, h);
        }
        Model = m with { Width = w, Height = h };
        Relayout();
    }

    /// <summary>
    /// Model raises no change notification of its own, so Text is announced here, and the layout
    /// properties announce themselves through Relayout.
    /// </summary>
    public void Reset(Annotation model)
    {
        Model = model;
        OnPropertyChanged(nameof(Text));
        Relayout();
    }

    public void BeginEdit()
    {
        if (!HasText) return; // 文字を持たない注釈は編集しない
        // EditText is a working copy, and Model.Text stays unchanged while editing.
        EditText = Text ?? "";
        IsEditing = true;
    }
}
