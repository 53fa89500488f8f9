namespace RenreTix.Presentation.Models;

/// <summary>ルールセット一覧の1行。</summary>
public sealed record RuleSetViewItem(
    string RuleSetId,
    string DisplayName,
    string Description,
    bool Editable);
