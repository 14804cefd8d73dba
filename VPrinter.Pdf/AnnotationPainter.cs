using PdfSharp.Drawing;
using VPrinter.Core;

namespace VPrinter.Pdf;

/// <summary>
/// メモ（<see cref="Annotation"/>）を出力ページに描く。見た目はビューアの表示（AnnotationViewModel）に合わせる。
/// </summary>
public static class AnnotationPainter
{
    public const double StrokeWidth = 1.5;
    public const double ArrowHeadLength = 10;
    public const double NoteMargin = 3;
    public const double LineSpacing = 1.25;

    private static readonly XBrush HighlightBrush = new XSolidBrush(XColor.FromArgb(110, 255, 255, 0));
    private static readonly XBrush NoteBrush = new XSolidBrush(XColor.FromArgb(255, 255, 136));
    private static readonly XPen NoteBorder = new(XColor.FromArgb(128, 128, 0), StrokeWidth);
    private static readonly XPen Outline = new(XColors.Black, StrokeWidth);

    /// <summary>装飾なしの文字の大きさ（pt）。行の高さ 1.25 倍で枠の高さを埋める。</summary>
    public static double TextFontSize(Annotation memo, double sheetHeightPt) =>
        Math.Abs(memo.Height) * sheetHeightPt / (Lines(memo.Text).Length * LineSpacing);

    /// <summary><paramref name="width"/>×<paramref name="height"/>（pt）のページにメモを描く。</summary>
    public static void Draw(XGraphics gfx, double width, double height, IReadOnlyList<Annotation> memos)
    {
        foreach (var m in memos)
        {
            double x1 = m.X * width, y1 = m.Y * height, x2 = (m.X + m.Width) * width, y2 = (m.Y + m.Height) * height;
            var box = new XRect(Math.Min(x1, x2), Math.Min(y1, y2), Math.Abs(x2 - x1), Math.Abs(y2 - y1));
            switch (m.Kind)
            {
                case AnnotationKind.Highlight: gfx.DrawRectangle(HighlightBrush, box); break;
                case AnnotationKind.Redact: gfx.DrawRectangle(XBrushes.Black, box); break;
                case AnnotationKind.HollowRect: gfx.DrawRectangle(Outline, box); break;
                case AnnotationKind.Ellipse: gfx.DrawEllipse(Outline, box); break;
                case AnnotationKind.Arrow: DrawArrow(gfx, x1, y1, x2, y2); break;
                case AnnotationKind.Note:
                    gfx.DrawRectangle(NoteBorder, NoteBrush, box);
                    box.Inflate(-NoteMargin, -NoteMargin);
                    DrawText(gfx, m.Text, m.FontSize, box, wrap: true);
                    break;
                case AnnotationKind.Text:
                    DrawText(gfx, m.Text, TextFontSize(m, height), box, wrap: false);
                    break;
            }
        }
    }

    private static string[] Lines(string? text) => (text ?? "").Replace("\r\n", "\n").Split('\n');

    /// <summary>直線と塗りつぶした矢羽。シャフトは矢羽の付け根で止める。</summary>
    private static void DrawArrow(XGraphics gfx, double x1, double y1, double x2, double y2)
    {
        double dx = x2 - x1, dy = y2 - y1, len = Math.Sqrt(dx * dx + dy * dy);
        if (len < 0.01) return;
        double ux = dx / len, uy = dy / len;
        double head = Math.Min(ArrowHeadLength, len * 0.5);
        double bx = x2 - ux * head, by = y2 - uy * head, wing = head * 0.4;
        gfx.DrawLine(Outline, x1, y1, bx, by);
        gfx.DrawPolygon(XBrushes.Black,
            [new XPoint(x2, y2), new XPoint(bx - uy * wing, by + ux * wing), new XPoint(bx + uy * wing, by - ux * wing)],
            XFillMode.Winding);
    }

    /// <summary>行ごとに上から描く。付箋は枠の幅で折り返す（文字単位）。</summary>
    private static void DrawText(XGraphics gfx, string? text, double size, XRect box, bool wrap)
    {
        if (string.IsNullOrEmpty(text) || size <= 0) return;
        var font = StationeryPainter.FontOf(new StationeryDefinition(), size);
        if (font is null) return;
        var y = box.Y;
        foreach (var paragraph in Lines(text))
        {
            var line = "";
            foreach (var ch in paragraph)
            {
                if (wrap && line.Length > 0 && gfx.MeasureString(line + ch, font).Width > box.Width)
                {
                    gfx.DrawString(line, font, XBrushes.Black, box.X, y, XStringFormats.TopLeft);
                    y += size * LineSpacing;
                    line = "";
                }
                line += ch;
            }
            gfx.DrawString(line, font, XBrushes.Black, box.X, y, XStringFormats.TopLeft);
            y += size * LineSpacing;
        }
    }
}
