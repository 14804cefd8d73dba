namespace VPrinter.Pdf;

/// <summary>
/// Identifies a specific font face (file + face index + style).
/// </summary>
internal sealed record FontFace(string Path, int Index, int Weight, bool Italic, string Style)
{
    /// <summary>True when the weight is 600 or heavier.</summary>
    public bool Bold => Weight >= 600;
}
