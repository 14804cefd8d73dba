/*
 * Describes one overlay item printed on pages: its text, font, placement and which sheets get it,
 * plus the preset definitions. AppliesTo selects sheets by zero-based index, and NumberOf gives
 * the number printed on a sheet. Both count from StartSheet, clamped to at least 1. BuiltInOf
 * builds presets, and BuiltIns holds one for each StationeryKind value.
 */
namespace VPrinter.Core;

/// <summary>ページに重ねて印刷する定義。</summary>
public sealed record StationeryDefinition
{
    public StationeryDefinition() { }

    /// <summary>
    /// Built once when the type loads by passing every enum value through BuiltInOf, so each entry
    /// has BuiltIn set.
    /// </summary>
    public static IReadOnlyList<StationeryDefinition> BuiltIns { get; } =
        Enum.GetValues<StationeryKind>().Select(BuiltInOf).ToArray();

    public string Name { get; init; } = "";
    public StationeryPlacement Placement { get; init; } = StationeryPlacement.Footer;

    /// <summary>文字列と書式の指定。</summary>
    public string Text { get; init; } = "";

    /// <summary>空は指定なし。</summary>
    public string FontFamily { get; init; } = "";
    public double? FontSize { get; init; }
    public bool Bold { get; init; }
    public bool Italic { get; init; }
    public int Density { get; init; } = 100;
    public double Angle { get; init; } = 45;
    public StationerySheets Sheets { get; init; } = StationerySheets.All;
    public int StartSheet { get; init; } = 1;
    public int FirstNumber { get; init; } = 1;
    public int Digits { get; init; } = 1;
    public StationeryKind? BuiltIn { get; init; }

    /// <summary>ページ番号または総ページ数を参照する指定か。</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool HasPageNumber =>
        Text.Contains("<Page>", StringComparison.OrdinalIgnoreCase)
        || Text.Contains("<TotalPages>", StringComparison.OrdinalIgnoreCase);

    public bool AppliesTo(int sheet)
    {
        // sheet is zero-based; n is the one-based sheet number, and a StartSheet below 1 is
        // treated as 1.
        var n = sheet + 1;
        if (n < Math.Max(1, StartSheet)) return false;
        // Odd and Even test the absolute number n, not its offset from StartSheet, while First
        // matches only the start sheet itself. Example: StartSheet 3 with Odd and sheet 2 gives n
        // 3, so the result is true.
        return Sheets switch
        {
            StationerySheets.First => n == Math.Max(1, StartSheet),
            StationerySheets.Odd => n % 2 == 1,
            StationerySheets.Even => n % 2 == 0,
            StationerySheets.All => true,
            _ => true,
        };
    }

    /// <summary>
    /// Counts from the clamped start sheet: FirstNumber 1, StartSheet 3 and sheet 4 give 1 + (5 -
    /// 3) = 3.
    /// </summary>
    public int NumberOf(int sheet) => FirstNumber + (sheet + 1 - Math.Max(1, StartSheet));

    /// <summary>定義済み書式。</summary>
    public static StationeryDefinition BuiltInOf(StationeryKind kind)
    {
        // Kinds not listed fall through to a date and time footer.
        var (name, placement, text) = kind switch
        {
            StationeryKind.PageNumber => ("ページ #", StationeryPlacement.Footer, "<Center>ページ <Page>"),
            StationeryKind.PageNumberOfTotal => ("ページ # / #", StationeryPlacement.Footer, "<Center>ページ <Page> / <TotalPages>"),
            StationeryKind.Confidential => ("機密", StationeryPlacement.Watermark, "<Center>機密"),
            StationeryKind.Urgent => ("緊急", StationeryPlacement.Watermark, "<Center>緊急"),
            StationeryKind.Final => ("決定案", StationeryPlacement.Watermark, "<Center>決定案"),
            StationeryKind.Proof => ("校正刷り", StationeryPlacement.Watermark, "<Center>校正刷り"),
            StationeryKind.CompanyConfidential => ("社外秘", StationeryPlacement.Watermark, "<Center>社外秘"),
            StationeryKind.Draft => ("草案", StationeryPlacement.Watermark, "<Center>草案"),
            _ => ("日付と時間", StationeryPlacement.Footer, "<Center><Date yyyy/MM/dd> <Time H:mm>"),
        };
        // Watermark presets get density 50 and footers get 100; other properties keep their
        // defaults.
        return new StationeryDefinition
        {
            Name = name,
            Placement = placement,
            Text = text,
            Density = placement == StationeryPlacement.Watermark ? 50 : 100,
            BuiltIn = kind,
        };
    }
}
