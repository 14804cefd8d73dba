/*
 * Immutable update metadata: version, download URL, its SHA-256 value, release date, notes and
 * info link, all as strings.
 */
namespace VPrinter.Core.Updates;

/// <summary>更新情報。</summary>
public sealed record UpdateManifest
{
    public string Version { get; init; }
    public string Url { get; init; }
    public string Sha256 { get; init; }
    public string ReleaseDate { get; init; }
    public string Notes { get; init; }
    public string InfoUrl { get; init; }
}
