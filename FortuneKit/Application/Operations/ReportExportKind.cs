namespace FortuneKit.Application.Operations;

/// <summary>
/// 鑑定書 PDF の種類。完全鑑定書は ChartDetailReport に完全鑑定書のテーマを付けて表す。
/// </summary>
public enum ReportExportKind
{
    StandardReport,
    SummaryReport,
    ChartDetailReport,
    CompatibilityReport,
}
