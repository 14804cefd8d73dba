/*
 * Holds one stationery definition as observable, editable fields; the constructor copies each
 * field in and ToDefinition copies them back out. Change hooks clamp density, angle, start sheet
 * and digits into range as they are set. Derived properties such as the radio flags, FontLabel and
 * HasPageNumber are re-notified when their inputs change.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using VPrinter.Core;

namespace VPrinter.Viewer;

public sealed partial class StationeryItem : ObservableObject
{
    /// <summary>組込みなら種類を保持する。</summary>
    public StationeryKind? BuiltIn { get; }

    /// <summary>組込みは削除できない。</summary>
    public bool CanDelete => BuiltIn is null;

    /// <summary>生成後に変えると一覧から辿り直せなくなるため読み取り専用。</summary>
    public string Name { get; }

    /// <summary>
    /// A new placement re-notifies the three radio flags and FontLabel, because the size label
    /// without a font size depends on whether the item is a watermark.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsHeader), nameof(IsWatermark), nameof(IsFooter),
        nameof(FontLabel))]
    private StationeryPlacement placement;

    /// <summary>ラジオ群の結線用。選ぶと <see cref="Placement"/> へ反映する。</summary>
    public bool IsHeader
    { get => Placement == StationeryPlacement.Header; set { if (value) Placement = StationeryPlacement.Header; } }

    public bool IsWatermark
    { get => Placement == StationeryPlacement.Watermark; set { if (value) Placement = StationeryPlacement.Watermark; } }

    public bool IsFooter
    { get => Placement == StationeryPlacement.Footer; set { if (value) Placement = StationeryPlacement.Footer; } }

    /// <summary>
    /// Text edits re-notify HasPageNumber, which builds a whole definition to answer.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPageNumber))]
    private string text;

    /// <summary>置換できるものを含むかどうか。</summary>
    public bool HasPageNumber => ToDefinition().HasPageNumber;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(FontLabel))]
    private string? fontFamily;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(FontLabel))]
    private double? fontSize;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(FontLabel))]
    private bool bold;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(FontLabel))]
    private bool italic;

    public string FontLabel
    {
        get
        {
            string family = FontFamily ?? "既定のフォント";
            // A size of 12.5 shows as "12.5pt" and 12 as "12pt"; with no size, watermarks show the
            // automatic label and other placements show 10pt.
            string size = FontSize is { } v ? $"{v:0.#}pt" : IsWatermark ? "自動" : "10pt";
            string style = (Bold, Italic) switch
            {
                (true, true) => " 太字 斜体",
                (true, false) => " 太字",
                (false, true) => " 斜体",
                _ => "",
            };
            return family + " " + size + style;
        }
    }

    [ObservableProperty]
    private int density;

    [ObservableProperty]
    private double angle;

    [ObservableProperty]
    private StationerySheets sheets;

    [ObservableProperty]
    private int startSheet;

    [ObservableProperty]
    private int firstNumber;

    [ObservableProperty]
    private int digits;

    /// <summary>
    /// An out-of-range value re-enters the setter with the clamped value, so 130 becomes 100; that
    /// second change is in range, so the hook stops there.
    /// </summary>
    partial void OnDensityChanged(int value)
    {
        if (value is < 0 or > 100)
        {
            Density = Math.Clamp(value, 0, 100);
        }
    }

    /// <summary>範囲外の角度は丸め、有限でない値は 45 度に戻す。</summary>
    partial void OnAngleChanged(double value)
    {
        if (!double.IsFinite(value) || value is < -180 or > 180)
        {
            Angle = double.IsFinite(value) ? Math.Clamp(value, -180, 180) : 45;
        }
    }

    /// <summary>
    /// Any value below 1, including zero and negatives, is raised to 1.
    /// </summary>
    partial void OnStartSheetChanged(int value)
    {
        if (value < 1)
        {
            StartSheet = 1;
        }
    }

    /// <summary>
    /// Digits stays from 1 to 9, so 0 becomes 1 and 12 becomes 9.
    /// </summary>
    partial void OnDigitsChanged(int value)
    {
        if (value is < 1 or > 9)
        {
            Digits = Math.Clamp(value, 1, 9);
        }
    }

    public StationeryItem(StationeryDefinition d)
    {
        BuiltIn = d.BuiltIn;
        Name = d.Name;
        Placement = d.Placement;
        Text = d.Text;
        // An empty family is held as null so that FontLabel shows the default-font label;
        // ToDefinition turns null back into an empty string.
        FontFamily = d.FontFamily is "" ? null : d.FontFamily;
        FontSize = d.FontSize;
        Bold = d.Bold;
        Italic = d.Italic;
        // These assignments pass through the clamping hooks, so an out-of-range stored value comes
        // back corrected from ToDefinition.
        Density = d.Density;
        Angle = d.Angle;
        Sheets = d.Sheets;
        StartSheet = d.StartSheet;
        FirstNumber = d.FirstNumber;
        Digits = d.Digits;
    }

    public StationeryDefinition ToDefinition() => new()
    {
        Name = Name,
        BuiltIn = BuiltIn,
        Placement = Placement,
        Text = Text ?? "",
        FontFamily = FontFamily ?? "",
        FontSize = FontSize,
        Bold = Bold,
        Italic = Italic,
        Density = Density,
        Angle = Angle,
        Sheets = Sheets,
        StartSheet = StartSheet,
        FirstNumber = FirstNumber,
        Digits = Digits,
    };

    /// <summary>
    /// Shows the item by its name wherever it is converted to text.
    /// </summary>
    public override string ToString() => Name;
}
