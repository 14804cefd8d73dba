namespace VPrinter.Viewer;

/// <summary>選択肢 1 件（値と表示名）。</summary>
public sealed record Choice<T>(T Value, string Label)
{
    public override string ToString() => Label;
}
