using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media.Imaging;

namespace VPrinter.Viewer;

public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();

        var asm = typeof(AboutWindow).Assembly;
        // Falls back to a fixed name when the assembly has no product attribute.
        ProductText.Text = asm.GetCustomAttribute<AssemblyProductAttribute>()?.Product ?? "WelderixPrinter";
        VersionText.Text = "バージョン " + DisplayVersion;
        CopyrightText.Text = asm.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright ?? "";
        AppIcon.Source = LargestIconFrame();
        RuntimeText.Text = $"{RuntimeInformation.FrameworkDescription} / {RuntimeInformation.OSDescription} ({RuntimeInformation.ProcessArchitecture})";
    }

    private static BitmapSource LargestIconFrame()
    {
        // ICO 内の最大フレーム。BitmapCacheOption.OnLoad により解放。
        return BitmapDecoder
            .Create(new Uri("pack://application:,,,/Assets/vprinter.ico"),
                    BitmapCreateOptions.None, BitmapCacheOption.OnLoad)
            .Frames.OrderByDescending(f => f.PixelWidth).First();
    }

    /// <summary>表示用バージョン文字列。InformationalVersion は
    /// "0.1.0+&lt;commit hash&gt;" の形なので、ビルド識別子は短く詰めて出す。</summary>
    public static string DisplayVersion
    {
        get
        {
            var iv = typeof(AboutWindow).Assembly
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "";
            // For example, "0.1.0+abcdef1234" gives "0.1.0 (abcdef1)", and a string with no '+' is
            // returned unchanged.
            int plus = iv.IndexOf('+');
            if (plus < 0) return iv;
            var hash = iv[(plus + 1)..];
            // Math.Min keeps a hash shorter than seven characters whole instead of throwing.
            return iv[..plus] + " (" + hash[..Math.Min(7, hash.Length)] + ")";
        }
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        // OpenClipboard は他プロセスが握っていると失敗しうるので握りつぶす。
        try { Clipboard.SetText(ProductText.Text + " " + VersionText.Text + "\n" + RuntimeText.Text); }
        catch (System.Runtime.InteropServices.COMException) { /* クリップボード使用中 */ }
    }
}
