namespace VPrinter.Core.Updates;

/// <summary>更新で比べるバージョンの形（3 部）。</summary>
public static class UpdateVersion
{
    /// <summary>欠けた部分は 0、4 部目は捨てる。</summary>
    public static Version Normalize(Version version) =>
        new(version.Major, Math.Max(0, version.Minor), Math.Max(0, version.Build));

    /// <summary>"1.2.3" の形。</summary>
    public static string Format(Version version) => Normalize(version).ToString(3);
}
