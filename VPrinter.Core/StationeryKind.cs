namespace VPrinter.Core;

/// <summary>定義済みステーショナリの種類。</summary>
public enum StationeryKind
{
    PageNumber,
    PageNumberOfTotal,
    Confidential,
    Urgent,
    Final,
    Proof,
    CompanyConfidential,
    Draft,
    DateTime,
}

/// <summary>ステーショナリの位置。</summary>
public enum StationeryPlacement
{
    Header,
    Footer,
    Watermark,
}

/// <summary>ステーショナリを載せるシート。</summary>
public enum StationerySheets
{
    All,
    First,
    Odd,
    Even,
}
