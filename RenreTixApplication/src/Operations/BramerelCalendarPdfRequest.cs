using FortuneKit.Application.Operations;

namespace RenreTix.Application.Operations;

/// <summary>
/// 易マンスリー暦PDFの生成要求。
/// </summary>
public sealed record BramerelCalendarPdfRequest(
    BramerelCalendarContent Content,
    string OutputDirectory,
    PractitionerProfile? Profile = null,
    bool IsTrial = false,
    string? DesignThemeId = null);

/// <summary>易マンスリー暦PDF生成の結果。</summary>
public sealed record BramerelCalendarPdfResult(
    string OutputPath,
    long BytesWritten,
    int PageCount,
    DateTimeOffset CreatedAt,
    string Message);
