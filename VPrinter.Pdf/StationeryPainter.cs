/*
 * Expands a stationery template containing angle-bracket tags into alignment-tagged text segments,
 * then draws them on a PDFsharp page as a header or footer line, or as one rotated, centered
 * watermark. Expand walks the regex matches, copies literal text, substitutes page numbers, dates
 * and environment names, and starts a new segment at each alignment tag. Draw checks whether the
 * definition applies to the sheet, computes the numbers, builds a black brush whose alpha comes
 * from the density, and either lays the segments out in one line box or passes their concatenated
 * text to Watermark. FontOf supplies fonts to both paths, and a missing font means nothing is
 * drawn.
 */
using System.Text.RegularExpressions;
using PdfSharp.Drawing;
using VPrinter.Core;

namespace VPrinter.Pdf;

/// <summary>
/// 文書表記の文字列（<see cref="StationeryDefinition.Text"/>）を PDF に焼き込む。
/// タグで寄せ位置・ページ番号・日時・ユーザー名などを差し込む。
/// </summary>
public static partial class StationeryPainter
{
    /// <summary>用紙端からの余白（mm）。</summary>
    private const double EdgeMm = 8;
    /// <summary>
    /// Used when the definition gives no font size or one that is not positive.
    /// </summary>
    private const double DefaultFontSize = 10;

    /// <summary>
    /// Group 1 is the tag name and group 2 the optional argument after whitespace, so "&lt;Date
    /// yyyy-MM-dd&gt;" gives "Date" and "yyyy-MM-dd".
    /// </summary>
    [GeneratedRegex(@"<(\w+)(?:\s+([^>]*))?>")]
    private static partial Regex TagPattern();

    /// <summary>
    /// 置換表記をテキストと寄せ位置の並びへ展開する。寄せ位置のタグでそこまでの
    /// 文字列を区切り、未知のタグは表記のまま残す。
    /// </summary>
    public static IReadOnlyList<(StationeryAlign Align, string Text)> Expand(
        string format, int number, int total, int digits, DateTime now)
    {
        var result = new List<(StationeryAlign, string)>();
        var align = StationeryAlign.Left;
        var current = new System.Text.StringBuilder();

        // Adds only non-empty text, so an alignment tag with nothing before it creates no segment.
        // Runs with the same alignment stay separate here and are merged by Draw.
        void Flush()
        {
            if (current.Length > 0)
            {
                result.Add((align, current.ToString()));
            }
            current.Clear();
        }

        var position = 0;
        foreach (Match tag in TagPattern().Matches(format))
        {
            // Copies the literal text between the previous tag and this one.
            current.Append(format, position, tag.Index - position);
            position = tag.Index + tag.Length;
            var value = tag.Groups[2].Success ? tag.Groups[2].Value.Trim() : null;
            // Tag names are compared in lower case, so "<PAGE>" and "<page>" behave the same.
            switch (tag.Groups[1].Value.ToLowerInvariant())
            {
                case "left": Flush(); align = StationeryAlign.Left; break;
                case "center": Flush(); align = StationeryAlign.Center; break;
                case "right": Flush(); align = StationeryAlign.Right; break;
                // Zero-pads to the digit count, clamped to 1..9: number 7 with digits 3 gives
                // "007", and digits 0 gives "7".
                case "page": current.Append(number.ToString($"D{Math.Clamp(digits, 1, 9)}", System.Globalization.CultureInfo.InvariantCulture)); break;
                case "totalpages": current.Append(total.ToString(System.Globalization.CultureInfo.InvariantCulture)); break;
                case "date": current.Append(FormatTime(now, string.IsNullOrEmpty(value) ? "yyyy/MM/dd" : value)); break;
                case "time": current.Append(FormatTime(now, string.IsNullOrEmpty(value) ? "H:mm" : value)); break;
                case "user": current.Append(Environment.UserName); break;
                case "computer": current.Append(Environment.MachineName); break;
                default: current.Append(tag.Value); break; // 未知のタグは表記のまま
            }
        }
        // Appends the literal text after the last tag; "<Center>P<Page>/<TotalPages><Right><User>"
        // with number 2 and total 5 gives (Center, "P2/5") and (Right, user name).
        current.Append(format, position, format.Length - position);
        Flush();
        return result;
    }

    private static string FormatTime(DateTime now, string format)
    {
        try
        {
            // A one-character custom format is prefixed with "%" so it is read as a custom
            // specifier; "d" alone would be the standard short-date pattern, but "%d" is the day
            // of the month.
            return now.ToString(format.Length == 1 ? "%" + format : format, Japanese);
        }
        catch (FormatException)
        {
            return format; // 解釈できない書式はそのまま出す
        }
    }

    /// <summary>文書表記を 1 ページ（または透かし）へ描く。</summary>
    public static void Draw(
        XGraphics gfx, double width, double height, StationeryDefinition def, int sheet, int sheetCount, DateTime now)
    {
        if (!def.AppliesTo(sheet))
        {
            return;
        }
        // The total is the number the last sheet (index sheetCount - 1) would carry, so TotalPages
        // follows the same numbering as Page.
        var segments = Expand(def.Text, def.NumberOf(sheet), def.NumberOf(sheetCount - 1), def.Digits, now);
        if (segments.Count == 0)
        {
            return;
        }
        // Density 0..100 maps to alpha 0..255; 50 gives 127.5, which Math.Round's default banker's
        // rounding turns into 128.
        var brush = new XSolidBrush(XColor.FromArgb((int)Math.Round(Math.Clamp(def.Density, 0, 100) * 2.55), 0, 0, 0));

        if (def.Placement == StationeryPlacement.Watermark)
        {
            // A watermark ignores alignment and draws all segment text as one string.
            Watermark(gfx, width, height, def, string.Concat(segments.Select(segment => segment.Text)), brush);
            return;
        }

        var fontSize = def.FontSize is > 0 ? def.FontSize.Value : DefaultFontSize;
        var font = FontOf(def, fontSize);
        if (font is null)
        {
            return;
        }
        // An 8mm margin converted to points.
        var edge = EdgeMm * NupLayout.PointsPerMm;
        var lineHeight = fontSize * 1.4;
        // A header box starts one margin below the top; a footer box ends one margin above the
        // bottom.
        var top = def.Placement == StationeryPlacement.Header ? edge : height - edge - lineHeight;
        var area = new XRect(edge, top, Math.Max(1, width - 2 * edge), lineHeight);
        // Every alignment group draws into the same box, merged in first-seen order, so long left,
        // center and right texts can overlap.
        foreach (var row in segments.GroupBy(segment => segment.Align))
        {
            var format = row.Key switch
            {
                StationeryAlign.Center => XStringFormats.Center,
                StationeryAlign.Right => XStringFormats.CenterRight,
                _ => XStringFormats.CenterLeft,
            };
            gfx.DrawString(
                string.Concat(row.Select(segment => segment.Text)), font, brush, area, format);
        }
    }

    private static void Watermark(XGraphics gfx, double width, double height, StationeryDefinition def, string text, XBrush brush)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }
        // サイズ指定がなければ、回転後に用紙へ収まる大きさを 100pt での実測から求める。
        double fontSize;
        if (def.FontSize is > 0)
        {
            fontSize = def.FontSize.Value;
        }
        else
        {
            var measureFont = FontOf(def, 100);
            if (measureFont is null)
            {
                return;
            }
            var textWidth = gfx.MeasureString(text, measureFont).Width;
            if (textWidth <= 0)
            {
                return;
            }
            // The page's extent along the text direction is the smaller of width / cos and height
            // / sin; at 45° on a 595×842pt page that is min(841.6, 1190.8) = 841.6.
            var radians = Math.Abs(def.Angle) * Math.PI / 180;
            var cos = Math.Abs(Math.Cos(radians));
            var sin = Math.Abs(Math.Sin(radians));
            // The 1e-6 thresholds avoid division by zero at 0° and 90°.
            var byWidth = Math.Min(
                cos > 1e-6 ? width / cos : double.MaxValue,
                sin > 1e-6 ? height / sin : double.MaxValue);
            // With text 1000pt wide at size 100, this gives 100 × 841.6 × 0.6 / 1000 ≈ 50.5, under
            // the cap of 595 × 0.3 = 178.5.
            fontSize = Math.Min(100 * byWidth * 0.6 / textWidth, Math.Min(width, height) * 0.3);
        }
        var font = FontOf(def, fontSize);
        if (font is null)
        {
            return;
        }

        // Saving and restoring keeps the rotation from affecting later drawing on the same
        // graphics object.
        var state = gfx.Save();
        gfx.RotateAtTransform(-def.Angle, new XPoint(width / 2, height / 2));
        gfx.DrawString(text, font, brush, new XRect(0, 0, width, height), XStringFormats.Center);
        gfx.Restore(state);
    }

    /// <summary>
    /// 定義のフォント（カタログにある FontFamily、なければメモ用フォント。太字・斜体）。
    /// フォントが得られなければ null。
    /// </summary>
    internal static XFont? FontOf(StationeryDefinition def, double size)
    {
        // PDFsharp finds no fonts on its own outside Windows, so the memo resolver goes in first.
        MemoFont.EnsureRegistered();
        // A named family is used only if the catalog contains it; otherwise the memo font is used.
        var family = def.FontFamily is { Length: > 0 } name && FontCatalog.Contains(name) ? name : MemoFont.FamilyName;
        // Regular adds no bits, so this yields Regular, Bold, Italic or BoldItalic.
        var style = (def.Bold ? XFontStyleEx.Bold : XFontStyleEx.Regular) | (def.Italic ? XFontStyleEx.Italic : XFontStyleEx.Regular);
        try
        {
            // An InvalidOperationException from the font constructor becomes null, and callers
            // then skip drawing.
            return new XFont(family, size, style);
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Supplies the culture for date and time tags, including any culture-dependent parts of the
    /// pattern.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Japanese =
        System.Globalization.CultureInfo.GetCultureInfo("ja-JP");

    /// <summary>設定画面の挿入補助（表示名とタグ）。</summary>
    public static IReadOnlyList<(string Label, string Tag)> Tags { get; } =
    [
        ("左寄せ", "<Left>"),
        ("中央", "<Center>"),
        ("右寄せ", "<Right>"),
        ("ページ番号", "<Page>"),
        ("総ページ数", "<TotalPages>"),
        ("日付", "<Date yyyy/MM/dd>"),
        ("時刻", "<Time H:mm>"),
        ("ユーザー名", "<User>"),
        ("コンピューター名", "<Computer>"),
    ];
}

/// <summary>文書表記の位置要素（左寄せ／中央／右寄せ）。</summary>
public enum StationeryAlign
{
    Left,
    Center,
    Right,
}
