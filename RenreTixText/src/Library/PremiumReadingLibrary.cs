/*
 * Gathers the reading entries of twelve category libraries into one list, built the first time it
 * is asked for, and holds an on/off switch that starts as false. AllEntries is the only way to
 * reach the list, and it does not read Enabled.
 */
namespace RenreTix.Text.Library;

/// <summary>
/// 有料占断の拡充読み物の取り出し口。
/// 項目ごとのライブラリが持つ読み物を、ここで一つの列にまとめる。
/// </summary>
public static class PremiumReadingLibrary
{
    /// <summary>拡充読み物を適用するか（既定は無効）。</summary>
    public static bool Enabled { get; set; }

    /// <summary>全項目の読み物を一つの列にまとめて返す。</summary>
    public static IEnumerable<PremiumReadingEntry> AllEntries()
    {
        return AllEntriesLazy.Value;
    }

    /// <summary>
    /// Lazy with a factory is thread-safe by default, so BuildAllEntries runs once even when first
    /// calls happen at the same time, and every later call returns the same list.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<PremiumReadingEntry>> AllEntriesLazy =
        new(BuildAllEntries);

    private static IReadOnlyList<PremiumReadingEntry> BuildAllEntries()
    {
        var list = new List<PremiumReadingEntry>();
        // The order of these calls sets the order callers see. Reading each Entries property also
        // runs that library's static setup, so a failure there first shows up on the first
        // AllEntries call.
        list.AddRange(HexagramPalaceLibrary.Entries);
        list.AddRange(RelativeStrengthLibrary.Entries);
        list.AddRange(BeastRelativeLibrary.Entries);
        list.AddRange(ChangeRelativeLibrary.Entries);
        list.AddRange(ShapeThemeLibrary.Entries);
        list.AddRange(YingqiRuleLibrary.Entries);
        list.AddRange(YongMultiHiddenLibrary.Entries);
        list.AddRange(LinePositionDomainLibrary.Entries);
        list.AddRange(ShiYingThemeLibrary.Entries);
        list.AddRange(SchoolNoteLibrary.Entries);
        list.AddRange(CompatibilityShiYingLibrary.Entries);
        list.AddRange(BranchContextLibrary.Entries);
        return list;
    }
}

/// <summary>
/// 拡充読み物の一件。
/// <paramref name="Key"/> は組み込み箇所が引く規約値で、
/// 例えば「項目名|状態名」の組（例: 「父母|旺」）。
/// </summary>
public sealed record PremiumReadingEntry(string Category, string Key, string Title, string Body);
