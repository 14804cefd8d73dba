namespace VPrinter.Core;

/// <summary>用紙サイズ。</summary>
public enum PaperSize
{
    A4,
    A3,
    B5,
    Letter,
    Legal,
}

/// <summary>用紙の向き。Auto は縦横のうち大きく収まる方。</summary>
public enum SheetOrientation
{
    Portrait,
    Landscape,
    Auto,
}

/// <summary>とじ辺。</summary>
public enum BindingEdge
{
    Left,
    Top,
    Right,
    Bottom,
}

/// <summary>割り付け・製本・とじしろの設定。</summary>
public sealed record NupSettings
{
    /// <summary>1 面あたりのページ数。</summary>
    public int PagesPerSheet { get; init; } = 1;

    /// <summary>小冊子（中とじ）にするか。</summary>
    public bool Booklet { get; init; }

    /// <summary>1 面あたりの枠数。小冊子は 2、それ以外は <see cref="PagesPerSheet"/>。</summary>
    public int CellsPerSheet => Booklet ? 2 : PagesPerSheet;

    public PaperSize Paper { get; init; } = PaperSize.A4;
    public SheetOrientation Orientation { get; init; } = SheetOrientation.Auto;

    /// <summary>用紙端の余白（mm）。</summary>
    public double MarginMm { get; init; } = 10;

    /// <summary>実際に使う余白（mm）。負の指定は 0。</summary>
    public double EffectiveMarginMm => Math.Max(0, MarginMm);

    /// <summary>枠と枠の間隔（mm）。</summary>
    public double GutterMm { get; init; } = 5;

    /// <summary>とじ辺。null はとじしろなし。</summary>
    public BindingEdge? Binding { get; init; }

    /// <summary>とじしろの幅（mm）。</summary>
    public double BindingMm { get; init; } = 10;

    /// <summary>両面に出力するか。裏面ではとじ辺が左右（上下）反転する。</summary>
    public bool TwoSided { get; init; }

    /// <summary>綴じ込みなし（元の PDF をそのまま出力）。</summary>
    public bool Bypass { get; init; }

    /// <summary>枠線を描くか。</summary>
    public bool DrawBorders { get; init; }

    /// <summary>割り付けの経路を通るか（複数ページ、小冊子、またはとじしろあり）。</summary>
    public bool IsEnabled => PagesPerSheet > 1 || Booklet || Binding is not null;

    /// <summary>出力面（0 始まり）のとじ辺。両面出力の裏面（奇数面）は反転する。</summary>
    public BindingEdge? BindingOn(int side) => TwoSided && side % 2 == 1
        ? Binding switch
        {
            BindingEdge.Left => BindingEdge.Right,
            BindingEdge.Right => BindingEdge.Left,
            BindingEdge.Top => BindingEdge.Bottom,
            BindingEdge.Bottom => BindingEdge.Top,
            _ => null,
        }
        : Binding;
}
