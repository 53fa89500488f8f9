using FortuneKit.Application.Operations;

namespace RenreTix.Application.Operations;

/// <summary>
/// 毎日の卦PDFの生成要求。
/// </summary>
public sealed record BramerelTakujitsuPdfRequest(
    BramerelTakujitsuReportContent Content,
    string OutputDirectory,
    PractitionerProfile? Profile = null,
    bool IsTrial = false,
    string? DesignThemeId = null);
