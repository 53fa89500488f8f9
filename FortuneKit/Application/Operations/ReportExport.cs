namespace FortuneKit.Application.Operations;

/// <summary>鑑定書の要約表の1行（Group で表を分け、Label・Value・Note を並べる）。</summary>
public sealed record ReadingLineDto(string Group, string Label, string Value, string Note);

/// <summary>鑑定書 PDF の出力要求。Gender は表示用の性別ラベル（二人分の相性では null）。</summary>
public sealed record ReportExportRequest(
    string CustomerName,
    string Theme,
    string RuleSetName,
    string ReadingText,
    IReadOnlyList<ReadingLineDto> SummaryLines,
    string OutputDirectory,
    ReportExportKind Kind,
    PractitionerProfile? Profile,
    IReadOnlyList<string> ChartSvgs,
    bool IsTrial,
    string? DesignThemeId,
    string? Gender);

/// <summary>書き出した鑑定書の場所・大きさ・時刻と案内文。</summary>
public sealed record ReportExportResultDto(string OutputPath, long BytesWritten, DateTimeOffset CreatedAt, string Message);

public interface IReadingReportExporter
{
    Task<ReportExportResultDto> ExportAsync(ReportExportRequest request, CancellationToken cancellationToken = default);
}

/// <summary>鑑定書をファイルに書かず、ページごとの画像にする。</summary>
public interface IReadingReportPreviewer
{
    Task<IReadOnlyList<byte[]>> RenderPagesAsync(ReportExportRequest request, CancellationToken cancellationToken = default);
}

/// <summary>鑑定者の表記を読み出す。</summary>
public interface IPractitionerProfileStore
{
    PractitionerProfile Load();
}

/// <summary>鑑定書 PDF を書き出す。</summary>
public sealed class ExportPdfReportUseCase(IReadingReportExporter exporter)
{
    public Task<ReportExportResultDto> ExecuteAsync(ReportExportRequest request, CancellationToken cancellationToken = default)
        => exporter.ExportAsync(request, cancellationToken);
}
