/*
 * Immutable records carry the inputs and outputs of PDF generation; each request pairs content
 * with an output directory plus optional settings, and each result reports where and what was
 * written.
 */
using RenreTix.Text;
using FortuneKit.Application.Operations;

namespace RenreTix.Application.Operations;

public sealed record BramerelTakujitsuPdfResult(
    string OutputPath,
    long BytesWritten,
    int PageCount,
    DateTimeOffset CreatedAt,
    string Message);

/// <summary>
/// Only the content and directory are required; Profile and DesignThemeId default to null and
/// IsTrial to false.
/// </summary>
public sealed record BramerelTechoPdfRequest(
    BramerelTechoContent Content,
    string OutputDirectory,
    PractitionerProfile? Profile = null,
    bool IsTrial = false,
    string? DesignThemeId = null);

public sealed record BramerelTechoPdfResult(
    string OutputPath,
    long BytesWritten,
    int PageCount,
    DateTimeOffset CreatedAt,
    string Message);

/// <summary>差分鑑定書 PDF の入力モデル。</summary>
public sealed record BramerelDiffPdfRequest(
    BramerelDiffContent Content,
    string OutputDirectory,
    PractitionerProfile? Profile = null,
    bool IsTrial = false,
    string? DesignThemeId = null);

/// <summary>
/// Same shape as the other results; record equality compares every field.
/// </summary>
public sealed record BramerelDiffPdfResult(
    string OutputPath,
    long BytesWritten,
    int PageCount,
    DateTimeOffset CreatedAt,
    string Message);
