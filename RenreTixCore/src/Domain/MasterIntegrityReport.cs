/*
 * Carries the errors found by a master-data check and a count per key; a report is valid only when
 * its error list is empty.
 */
namespace RenreTix.Core.Domain;

/// <summary>マスターデータ整合性検査の結果。</summary>
public sealed record MasterIntegrityReport(
    IReadOnlyList<string> Errors,
    IReadOnlyDictionary<string, int> Counts)
{
    public bool IsValid => Errors.Count == 0;
}
