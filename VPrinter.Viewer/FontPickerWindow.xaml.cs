/*
 * A dialog for choosing a font family, a size and bold/italic, with a live sample of the choice.
 * The constructor copies its arguments into the public properties and fills the size and style
 * controls. The family list starts with only the default entry, and the full list is fetched on a
 * background task once the window has loaded. Control changes go through UpdateSample, which calls
 * Read to copy the controls into the properties and then restyles Sample. OK calls Read once more
 * before closing with DialogResult true.
 */
using System.Globalization;
using System.Windows.Controls;
using VPrinter.Pdf;

namespace VPrinter.Viewer;

/// <summary>
/// フォント・サイズ・スタイルを選ぶ共通ダイアログ。
/// 選んだ内容でサンプルを表示する。
/// </summary>
public partial class FontPickerWindow
{
    /// <summary>
    /// Preset choices, added to SizeBox as invariant strings; Read still accepts any typed value
    /// greater than 0 and at most 500.
    /// </summary>
    private static readonly double[] Sizes =
        [8, 9, 10, 11, 12, 14, 16, 18, 20, 24, 28, 36, 48, 72, 96, 144];

    private const string DefaultFamily = "（既定のフォント）";
    private const string AutoSize = "自動";
    private readonly bool _allowAutoSize;
    /// <summary>
    /// Stays true until the family list is filled, so selection events raised while the constructor
    /// sets up the controls do not call Read() on a half-built dialog, and an OK pressed before then
    /// keeps the requested family instead of the lone default entry.
    /// </summary>
    private bool _loading = true;

    public FontPickerWindow(string family, double? size, bool bold, bool italic,
        bool allowAutoSize)
    {
        InitializeComponent();
        _allowAutoSize = allowAutoSize;
        SelectedFamily = family;
        SelectedSize = size;
        Bold = bold;
        Italic = italic;

        if (allowAutoSize) SizeBox.Items.Add(AutoSize);
        foreach (var s in Sizes)
            SizeBox.Items.Add(s.ToString(CultureInfo.InvariantCulture));
        // An existing size is shown with at most one decimal, for example 10.5 as "10.5" and 12.0
        // as "12"; with no size, the box shows "自動" if auto is allowed, otherwise "10".
        SizeBox.Text = size is { } v ? v.ToString("0.#", CultureInfo.InvariantCulture)
            : allowAutoSize ? AutoSize : "10";

        // The style index encodes 0 regular, 1 italic, 2 bold and 3 bold italic, for example bold
        // plus italic gives 3; Read decodes the same mapping.
        StyleList.SelectedIndex = (bold ? 2 : 0) + (italic ? 1 : 0);

        FamilyList.Items.Add(DefaultFamily);
        FamilyList.SelectedIndex = 0;

        // フォント一覧の取得は時間がかかるので、表示後に裏で行う
        Loaded += async (_, _) =>
        {
            Cursor = System.Windows.Input.Cursors.Wait;

            // The catalog is read on a thread pool thread, so the window stays responsive while it
            // loads.
            var families = await Task.Run(() => FontCatalog.Families);
            foreach (var f in families) FamilyList.Items.Add(f);

            // The match is case-insensitive, and it selects the catalog's own spelling of the
            // name.
            var match = family is null ? null
                : families.FirstOrDefault(f => string.Equals(
                    f, family, StringComparison.OrdinalIgnoreCase));
            if (match is null && family is not null)
            {
                // 一覧に無い指定でも、その名のままを選べるように入れておく
                FamilyList.Items.Insert(1, family);
                match = family;
            }

            FamilyList.SelectedItem = match ?? DefaultFamily;
            FamilyList.ScrollIntoView(FamilyList.SelectedItem);
            Cursor = null;
            // Selecting the item above raises change events while _loading is still true, so they
            // are ignored; the single explicit UpdateSample call below then applies the final
            // state.
            _loading = false;
            UpdateSample();
        };
    }

    /// <summary>族。<c>null</c> なら既定のフォント。</summary>
    public string? SelectedFamily { get; private set; }

    /// <summary>サイズ。「自動」を選んだときは <c>null</c>。</summary>
    public double? SelectedSize { get; private set; }

    public bool Bold { get; private set; }
    public bool Italic { get; private set; }

    private void Changed(object sender, System.Windows.RoutedEventArgs e)
    {
        if (!_loading) UpdateSample();
    }

    private void Read()
    {
        // While loading, SelectedFamily keeps the constructor argument, so an early OK does not
        // turn it into null.
        if (!_loading)
            SelectedFamily = FamilyList.SelectedItem as string is { } f && f != DefaultFamily ? f : null;
        Bold = StyleList.SelectedIndex >= 2;
        Italic = StyleList.SelectedIndex is 1 or 3;

        // 候補の一覧から選んだ値はコンボボックスの Text に載らない
        // （Text は編集欄の値で、一覧から選ぶと SelectedItem だけが変わる）。
        // 選択項目があればそれを、なければ編集欄の値を採る
        var raw = (SizeBox.SelectedItem as string ?? SizeBox.Text)?.Trim();
        // Empty text or "自動" means null only when auto size is allowed; otherwise the empty text
        // fails to parse and reaches the last branch.
        if (_allowAutoSize && (string.IsNullOrEmpty(raw) || raw == AutoSize))
        {
            SelectedSize = null;
        }
        else if (double.TryParse(raw, NumberStyles.Float,
                     CultureInfo.InvariantCulture, out var size) && size is > 0 and <= 500)
        {
            SelectedSize = size;
        }
        else
        {
            // Unparsable or out-of-range text keeps the previous size, for example "abc" after 12
            // stays 12; if there was none, it becomes null with auto allowed, otherwise 10.
            SelectedSize ??= _allowAutoSize ? null : 10;
        }
    }

    private void UpdateSample()
    {
        Read();
        // With no family chosen, WPF is given a comma-separated fallback list of families.
        Sample.FontFamily = new System.Windows.Media.FontFamily(
            SelectedFamily ?? "Yu Gothic, Meiryo, MS Gothic");
        Sample.FontWeight = Bold ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal;
        Sample.FontStyle = Italic ? System.Windows.FontStyles.Italic : System.Windows.FontStyles.Normal;
        // サンプル欄に収まるよう 6～48pt に丸める。サイズ未指定なら 36pt で表示する
        Sample.FontSize = Math.Clamp(SelectedSize ?? 36, 6, 48) * 96.0 / 72.0;
    }

    private void Ok_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // サイズの確定はコンボボックスの Text を読むので OK 押下時に 1 回読む
        Read();
        DialogResult = true;
    }
}
