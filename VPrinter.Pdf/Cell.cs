namespace VPrinter.Pdf;

/// <summary>用紙上の枠（ポイント、左上原点）。</summary>
public sealed record Cell(double X, double Y, double Width, double Height);
