/*
 * Requests and results of the business PDF, ICS and lecturer-kit exporters. Each request pairs its
 * content with an output directory plus the optional profile, trial flag and design theme; each
 * result reports the written file, its size, its page or item count and a message.
 */
using FortuneKit.Application.Operations;
using FortuneKit.Application.Practice;

namespace RenreTix.Application.Operations;

/// <summary>
/// Profile, IsTrial and DesignThemeId default to null, false and null, so a request built from
/// content and a folder alone is a non-trial request with no profile and no chosen theme.
/// </summary>
public sealed record BramerelFamilyPdfRequest(
    BramerelFamilyMatrixContent Content,
    string OutputDirectory,
    PractitionerProfile? Profile = null,
    bool IsTrial = false,
    string? DesignThemeId = null);

/// <summary>
/// Of the PDF results, only this one carries a PairCount beside the shared path, size, page count,
/// time and message.
/// </summary>
public sealed record BramerelFamilyPdfResult(
    string OutputPath,
    long BytesWritten,
    int PageCount,
    int PairCount,
    DateTimeOffset CreatedAt,
    string Message);

public sealed record BramerelMonthlyDeepPdfRequest(
    BramerelMonthlyDeepContent Content,
    string OutputDirectory,
    PractitionerProfile? Profile = null,
    bool IsTrial = false,
    string? DesignThemeId = null);

public sealed record BramerelMonthlyDeepPdfResult(
    string OutputPath,
    long BytesWritten,
    int PageCount,
    DateTimeOffset CreatedAt,
    string Message);

public sealed record BramerelRulesetPdfRequest(
    BramerelRulesetComparisonContent Content,
    string OutputDirectory,
    PractitionerProfile? Profile = null,
    bool IsTrial = false,
    string? DesignThemeId = null);

public sealed record BramerelRulesetPdfResult(
    string OutputPath,
    long BytesWritten,
    int PageCount,
    DateTimeOffset CreatedAt,
    string Message);

/// <summary>追客候補を FromDate から Months か月分まとめた PDF の入力。</summary>
public sealed record FollowUpCenterPdfRequest(
    IReadOnlyList<BramerelFollowUpEvent> Events,
    DateOnly FromDate,
    int Months,
    string OutputDirectory,
    PractitionerProfile? Profile = null,
    bool IsTrial = false,
    string? DesignThemeId = null);

public sealed record FollowUpCenterPdfResult(
    string OutputPath,
    long BytesWritten,
    int PageCount,
    DateTimeOffset CreatedAt,
    string Message);

/// <summary>
/// Unlike the PDF requests, this one has no profile, trial flag or theme, and it spans a number of
/// Days from FromDate instead of months.
/// </summary>
public sealed record IcsExportRequest(
    IReadOnlyList<AppointmentDto> Appointments,
    DateOnly FromDate,
    int Days,
    string OutputDirectory);

/// <summary>
/// Reports an EventCount where the PDF results report pages.
/// </summary>
public sealed record IcsExportResult(
    string OutputPath,
    long BytesWritten,
    int EventCount,
    DateTimeOffset CreatedAt,
    string Message);

/// <summary>
/// No is a string, not a number, so any numbering text passes through exactly as given.
/// </summary>
public sealed record LecturerKitStepDto(string No, string Title, string Rule, string Derivation, string Result, bool IsMasked);

public sealed record LecturerKitQuizChoiceDto(string Label, string Text, bool IsCorrect);

/// <summary>
/// Each choice has its own IsCorrect flag, and the quiz also holds a separate Correct string;
/// nothing in these records ties the two together.
/// </summary>
public sealed record LecturerKitQuizDto(
    string No,
    string Question,
    IReadOnlyList<LecturerKitQuizChoiceDto> Choices,
    string Correct,
    string Explanation);

public sealed record LecturerKitFaqDto(string Question, string Answer);

/// <summary>
/// Moment is a DateTime with no offset, unlike the DateTimeOffset CreatedAt in the results.
/// </summary>
public sealed record LecturerKitPdfRequest(
    IReadOnlyList<LecturerKitStepDto> Steps,
    IReadOnlyList<LecturerKitQuizDto> Quiz,
    IReadOnlyList<LecturerKitFaqDto> Faq,
    LecturerKitLevel Level,
    string MaterialLabel,
    DateTime Moment,
    string OutputDirectory,
    PractitionerProfile? Profile = null,
    bool IsTrial = false,
    string? DesignThemeId = null);

public sealed record LecturerKitPdfResult(
    string OutputPath,
    long BytesWritten,
    int PageCount,
    int MaskedCount,
    DateTimeOffset CreatedAt,
    string Message);

/// <summary>
/// Profile has no default and must always be passed, though null is allowed. This request has no
/// DesignThemeId, and Rasterize comes before IsTrial, so positional callers must keep that order.
/// </summary>
public sealed record MailReadingPdfRequest(
    string CustomerName,
    string CategoryLabel,
    int TargetChars,
    string DraftBody,
    string Greeting,
    string Closing,
    string Disclaimer,
    string OutputDirectory,
    PractitionerProfile? Profile,
    bool Rasterize = false,
    bool IsTrial = false);

/// <summary>
/// Reports BodyChars, while the request carries TargetChars as a separate number.
/// </summary>
public sealed record MailReadingPdfResult(
    string OutputPath,
    long BytesWritten,
    int PageCount,
    int BodyChars,
    DateTimeOffset CreatedAt,
    string Message);

/// <summary>準備シート 1 件分の予約。顧客に突き合わない予約は Snapshot 以降が空で、UnmatchedReason に理由が入る。</summary>
public sealed record PrepSheetAppointmentInput(
    string CustomerName,
    DateTimeOffset ScheduledAt,
    string Theme,
    string Status,
    string Memo,
    string? CalendarLine,
    BramerelCockpitSnapshot? Snapshot,
    string? LastReadingSummary,
    string? LastCockpitNoteSummary,
    IReadOnlyList<BramerelFollowUpEvent> RecentChanges,
    string? UnmatchedReason);

/// <summary>
/// Record equality compares list members by reference, so two requests holding equal but separate
/// Appointments lists are not equal.
/// </summary>
public sealed record PrepSheetPdfRequest(
    IReadOnlyList<PrepSheetAppointmentInput> Appointments,
    DateOnly TargetDate,
    string OutputDirectory,
    PractitionerProfile? Profile = null,
    bool IsTrial = false,
    string? DesignThemeId = null);

public sealed record PrepSheetPdfResult(
    string OutputPath,
    long BytesWritten,
    int PageCount,
    DateTimeOffset CreatedAt,
    string Message);
