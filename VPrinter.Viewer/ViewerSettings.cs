using System.IO;
using System.Text.Json;
using VPrinter.Core;

namespace VPrinter.Viewer;

// Remembered settings:
public sealed record ViewerSettings
{
    public string? LastPrinter { get; init; }
    public bool LastPrinterChosen { get; init; } // the last choice was explicit, not a default

    // Remembered print options; nulls = defaults.
    public string? Duplex { get; init; }
    public bool? CloseAfterPrint { get; init; }

    // Window geometry, restored on the next launch.
    public bool? WindowMaximized { get; init; }
    public double? WindowLeft { get; init; }
    public double? WindowTop { get; init; }
    public double? WindowWidth { get; init; }
    public double? WindowHeight { get; init; }

    // The user's own stationery list, persisted here.
    public IReadOnlyList<StationeryDefinition>? Stationeries { get; init; }

    // Per-printer printing preferences: printer name -> base64 of a binary DEVMODE blob.
    // Null / missing entry = no blob.
    public Dictionary<string, string>? DevModes { get; init; }

    // Check for updates (null = default); the last check's time; and a release version
    // the user skipped, so the same offer is not raised again.
    public bool? AutoCheckUpdates { get; init; }
    public DateTimeOffset? LastUpdateCheck { get; init; }
    public string? SkippedUpdateVersion { get; init; }

    // The update manifest location; empty / missing uses the default location.
    public string? UpdateManifestUrl { get; init; }

    // The binary DEVMODE for printer, or null when none is stored or it is not valid base64.
    public byte[]? GetDevMode (string printer)
    {
        string? base64 = DevModes?.GetValueOrDefault (printer);
        if (base64 is null)
        {
            return null;
        }

        try
        {
            return Convert.FromBase64String (base64);
        }
        catch (FormatException)
        {
            // A stored value that is not valid base64 is treated like a missing entry rather than
            // failing the print.
            return null;
        }
    }

    // A copy with printer's DEVMODE blob stored (base64), leaving the rest unchanged.
    public ViewerSettings WithDevMode (string printer, byte[] devMode) =>
        this with { DevModes = new Dictionary<string, string> (DevModes ?? []) { [printer] = Convert.ToBase64String (devMode) } };

    /// <summary>
    /// Per-user local data, so each Windows account keeps its own settings.
    /// </summary>
    static string FilePath => Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.LocalApplicationData), "VPrinter", "viewer.json");

    public static ViewerSettings Load()
    {
        try
        {
            // A file that exists but deserializes to null gives defaults, the same as a missing
            // file, so callers never get null.
            return File.Exists (FilePath) ? JobJson.Read<ViewerSettings>(FilePath) ?? new ViewerSettings() : new ViewerSettings();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // Only I/O, JSON and access errors fall back to defaults; any other exception still
            // reaches the caller.
            return new ViewerSettings();
        }
    }

    public void Save()
    {
        try
        {
            // The per-user folder may not exist yet on first save, and writing the file needs it.
            // GetDirectoryName cannot be null here because the path always has parent folders.
            Directory.CreateDirectory (Path.GetDirectoryName (FilePath)!);
            JobJson.WriteAtomic(FilePath, this);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The preference silently does not persist this time; the session continues.
        }
    }
}
