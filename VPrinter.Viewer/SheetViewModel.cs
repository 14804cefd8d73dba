using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using VPrinter.Core;
using VPrinter.Pdf;

namespace VPrinter.Viewer;

/// <summary>One sheet's image, display geometry, physical size in points, and
/// the annotations that live on it.</summary>
public sealed partial class SheetViewModel : ObservableObject
{
    public SheetViewModel(int index)
    {
        Index = index;
        Annotations = new ObservableCollection<AnnotationViewModel>();
        label = "";
    }

    public int Index { get; }
    public int Number => Index + 1;

    public double WidthPt { get; set; }
    public double HeightPt { get; set; }

    /// <summary>
    /// Canvas size in device-independent units. Changing either re-lays out the
    /// annotations and the bind guide.
    /// </summary>
    [ObservableProperty] private double displayWidth;

    [ObservableProperty] private double displayHeight;

    /// <summary>
    /// The detailed render of the page, or null while none is held.
    /// </summary>
    [ObservableProperty] private BitmapSource? image;

    public ObservableCollection<AnnotationViewModel> Annotations { get; }

    /// <summary>
    /// Both size setters re-lay out, so setting width then height recomputes twice; WidthPt and
    /// HeightPt trigger nothing and must be set before the display size.
    /// </summary>
    partial void OnDisplayWidthChanged(double value) => RelayoutAnnotations();

    partial void OnDisplayHeightChanged(double value) => RelayoutAnnotations();

    /// <summary>
    /// Re-applies the page→display factor to every annotation and to the bind guide.
    /// </summary>
    private void RelayoutAnnotations()
    {
        foreach (var a in Annotations)
            a.Relayout();
        UpdateBindingGuide();
    }

    /// <summary>
    /// The bind guide's translucent strip and punch-hole marks, in canvas units.
    /// Null when there is no binding edge or no usable size.
    /// </summary>
    [ObservableProperty] private Geometry? bindingStrip;

    [ObservableProperty] private Geometry? punchHoles;

    /// <summary>
    /// Sets the binding edge and its depth in points, then recomputes the bind guide.
    /// The depth is clamped so the strip never exceeds half the sheet.
    /// </summary>
    public void SetBinding(BindingEdge? edge, double widthPt)
    {
        _binding = edge;
        _bindingPt = widthPt;
        UpdateBindingGuide();
    }

    private BindingEdge? _binding;
    private double _bindingPt;

    private void UpdateBindingGuide()
    {
        // The guide is cleared rather than drawn when there is no edge, a non-positive depth, no
        // page size in points or no canvas width; DisplayHeight is not checked here.
        if (_binding is not { } e || _bindingPt <= 0 || WidthPt <= 0 || HeightPt <= 0 || DisplayWidth <= 0)
        {
            BindingStrip = null;
            PunchHoles = null;
            return;
        }

        // The factor comes from height alone, so the strip depth and hole radius assume the
        // display keeps the page aspect ratio. For example, an 842 pt tall page shown 421 units
        // high gives s = 0.5.
        double s = DisplayHeight / HeightPt; // points → canvas units
        double dw = DisplayWidth, dh = DisplayHeight;
        // Clamping to half the dimension across the edge keeps the strip inside the sheet even
        // when the requested depth is larger than the page.
        double depth = Math.Min(_bindingPt * s, e is BindingEdge.Left or BindingEdge.Right ? dw / 2 : dh / 2);

        Rect r = e switch
        {
            BindingEdge.Left => new Rect(0, 0, depth, dh),
            BindingEdge.Right => new Rect(dw - depth, 0, depth, dh),
            BindingEdge.Top => new Rect(0, 0, dw, depth),
            _ => new Rect(0, dh - depth, dw, depth),
        };
        var strip = new RectangleGeometry(r);
        // Frozen geometries cannot be changed afterwards and can be shared with the rendering
        // thread.
        strip.Freeze();
        BindingStrip = strip;

        // Three marks at 12/50/88 % along the edge, 3 mm radius, capped by the strip depth.
        double d = Math.Min(3 * NupLayout.PointsPerMm * s, depth * 0.4);
        var holes = new GeometryGroup();
        foreach (double t in new[] { 0.12, 0.50, 0.88 })
        {
            var c = e is BindingEdge.Left or BindingEdge.Right
                ? new Point(r.X + r.Width / 2, dh * t)
                : new Point(dw * t, r.Y + r.Height / 2);
            holes.Children.Add(new EllipseGeometry(c, d, d));
        }
        holes.Freeze();
        // Holes at or below half a unit are dropped while the strip is still shown.
        PunchHoles = d > 0.5 ? holes : null;
    }

    [ObservableProperty] private string label;

    /// <summary>The current render captured this sheet's actual content.</summary>
    internal bool IsRealized { get; set; }

    /// <summary>Long side, in px, the detailed <see cref="Image"/> was rendered at.
    /// 0 = none yet.</summary>
    internal int RenderedLongSide { get; set; }

    /// <summary>Long side the in-flight render was asked for.</summary>
    internal int PendingLongSide { get; set; }

    /// <summary>Render generation this sheet's state belongs to.</summary>
    internal int Generation { get; set; }
}
