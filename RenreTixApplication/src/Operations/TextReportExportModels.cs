/*
 * Records for a report export request, which carries content, summary rows, target directory,
 * format and an optional profile, and for its result: path, bytes, time and message.
 */
using FortuneKit.Application.Operations;

namespace RenreTix.Application.Operations;

public sealed record TextReportExportRequest(
    string CustomerName,
    string Theme,
    string RuleSetName,
    string ReadingText,
    IReadOnlyList<ReadingLineDto> SummaryLines,
    string OutputDirectory,
    TextReportFormat Format,
    PractitionerProfile? Profile = null);

public sealed record TextReportExportResult(
    string OutputPath,
    long BytesWritten,
    DateTimeOffset CreatedAt,
    string Message);
