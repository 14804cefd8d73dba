/*
 * Decides whether the running viewer came from an MSI, finds the update manifest address, and
 * hands a downloaded MSI to an elevated msiexec through a hidden PowerShell script. The script
 * waits for this process to exit, runs msiexec with a UAC prompt, writes the exit code and target
 * version to a result file in the download folder, then starts the viewer again. StartInstall
 * deletes any old result file first, so a result file found later belongs to this run.
 */
using System.Collections.Frozen;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Principal;
using VPrinter.Core.Updates;

namespace VPrinter.Viewer;

/// <summary>更新版アプリの管理者権限インストーラーを起動し、終了後に再起動する。</summary>
public static partial class UpdateInstaller {
    private static readonly Assembly Asm = typeof(UpdateInstaller).Assembly;

    /// <summary>UpgradeCode に関連する導入済み製品を列挙する。</summary>
    [LibraryImport("msi.dll", EntryPoint = "MsiEnumRelatedProductsW", StringMarshalling = StringMarshalling.Utf16)]
    private static partial uint MsiEnumRelatedProducts(
        string upgradeCode, uint reserved, uint index,
        [Out] char[] productBuf);

    /// <summary>
    /// Falls back to 0.0.0 when the assembly has no version, so callers never get null.
    /// </summary>
    public static Version CurrentVersion =>
        UpdateVersion.Normalize(Asm.GetName().Version ?? new Version(0, 0, 0));

    /// <summary>設定値、なければビルド時埋め込みの manifest エンドポイントを返す。許可されない URL なら null。</summary>
    public static Uri? ManifestUri(ViewerSettings settings) {
        // A non-empty setting wins; otherwise the build-embedded metadata value is used, and
        // either is trimmed before parsing.
        var value = settings.UpdateManifestUrl is { Length: > 0 } configured
            ? configured : Metadata("UpdateManifestUrl");
        // Relative or unparsable text, and any absolute URL that UpdateUrls.IsAllowed rejects,
        // yield null.
        return Uri.TryCreate(value?.Trim(), UriKind.Absolute, out var uri)
            && UpdateUrls.IsAllowed(uri) ? uri : null;
    }

    /// <summary>
    /// Returns the value of the first AssemblyMetadata attribute with exactly this key, or null if
    /// there is none.
    /// </summary>
    private static string? Metadata(string key) =>
        Asm.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == key)?.Value;

    /// <summary>更新ファイルの保存先。</summary>
    public static string DownloadDirectory {
        get {
            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(local, "VPrinter", "updates");
        }
    }

    private static string ResultFile => Path.Combine(DownloadDirectory, "install-result.txt");
    private static string LogFile => Path.Combine(DownloadDirectory, "install.log");

    /// <summary>この導入が MSI（インストーラー）によるものか。</summary>
    public static bool IsInstalledByMsi {
        get {
            var upgradeCode = Metadata("UpgradeCode");
            // All three must hold: a parseable UpgradeCode, the setup executable beside the app,
            // and a related product registered with Windows Installer.
            if (upgradeCode is not { Length: > 0 } || !Guid.TryParse(upgradeCode, out var code)) return false;
            if (!File.Exists(Path.Combine(AppContext.BaseDirectory, "VPrinter.Setup.exe"))) return false;
            try {
                // The "B" format gives a 38-character braced GUID, and the buffer holds one
                // product code plus its terminator; asking only for index 0 means a zero result
                // says at least one related product exists.
                var product = new char[39];
                return MsiEnumRelatedProducts(code.ToString("B").ToUpperInvariant(), 0, 0, product) == 0;
            }
            catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { return false; }
        }
    }

    /// <summary>ダウンロード済みの MSI 管理者インストールを開始する。</summary>
    public static void StartInstall(string msiPath, Version version) {
        // This path is started again once the install ends; when the process path is unknown, the
        // exe in the base directory is used.
        var viewer = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "VPrinter.Viewer.exe");
        // The app's own base directory, with its trailing backslash trimmed, becomes the install
        // folder, and a verbose log goes to the download directory.
        var arguments = $"/i \"{msiPath}\" /passive /norestart INSTALLFOLDER=\"{AppContext.BaseDirectory.TrimEnd('\\')}\" /l*v \"{LogFile}\"";
        // The embedded process id makes msiexec wait until this viewer exits or 60 seconds pass;
        // if elevation or launch throws, a fixed code is written in place of an exit code.
        var script = $$"""
        $ErrorActionPreference = 'Stop'
        Wait-Process -Id {{Environment.ProcessId}} -Timeout 60 -ErrorAction SilentlyContinue
        try {
            $p = Start-Process -FilePath (Join-Path $env:SystemRoot 'System32\msiexec.exe') -Verb RunAs -Wait -PassThru -ArgumentList {{Quote(arguments)}}
            $code = $p.ExitCode
        } catch {
            $code = 1223
        }
        Set-Content -LiteralPath {{Quote(ResultFile)}} -Encoding ascii -Value "$code {{UpdateVersion.Format(version)}}"
        Start-Process -FilePath {{Quote(viewer)}}
        """;
        Directory.CreateDirectory(DownloadDirectory);
        TryDelete(ResultFile);
        // -EncodedCommand takes base64 of UTF-16LE text, which Encoding.Unicode produces, so the
        // script needs no command-line escaping.
        var encoded = Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(script));
        var powershell = Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe");
        try {
            Process.Start(new ProcessStartInfo(powershell,
                "-NoProfile -NonInteractive -WindowStyle Hidden -EncodedCommand " + encoded) {
                UseShellExecute = false,
                CreateNoWindow = true,
            });
        }
        catch (System.ComponentModel.Win32Exception e) {
            // Launch failures become UpdateException, whose message the update dialog shows.
            throw new UpdateException("インストーラーを起動できません: " + e.Message, e);
        }
    }

    /// <summary>
    /// Builds a PowerShell single-quoted literal with inner quotes doubled, so a'b becomes 'a''b'.
    /// </summary>
    private static string Quote(string s) => "'" + s.Replace("'", "''") + "'";

    private static void TryDelete(string path) {
        // I/O and access errors are ignored, so a locked or protected file never stops the install
        // from starting.
        try { File.Delete(path); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
