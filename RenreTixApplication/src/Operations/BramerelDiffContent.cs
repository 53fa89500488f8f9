namespace RenreTix.Application.Operations;

/// <summary>
/// 再読差分の構成。前の記録と今の記録の読み時・要旨・項目別の変化・線行の差を持つ読み取り専用 record。
/// </summary>
public sealed record BramerelDiffContent(
    string CustomerName,
    bool HasPriorReading,
    DateTime BeforeMoment, DateTime AfterMoment,
    string BeforeSummary, string AfterSummary, string ProfileName,
    IReadOnlyList<BramerelDiffChange> Changes,
    int UnchangedItems,
    IReadOnlyList<BramerelDiffLineRow> LineRows);

/// <summary>1 項目の変化（分類・項目・前・後）。</summary>
public sealed record BramerelDiffChange(string Category, string Item, string Before, string After);

/// <summary>線行 1 位置の差。</summary>
public sealed record BramerelDiffLineRow(string PosLabel, string Before, string After, bool Changed);
