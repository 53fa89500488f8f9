using System;

namespace RenreTix.Core.Domain;

/// <summary>
/// 発動可能性のある時技候補。論理候補ごとに継続期間を保持。
/// </summary>
public sealed record TimingCandidate(
    string RuleId,                  // 例: DN-KK-OUT-1
    string Condition,               // 例: "陽爻の旬空"
    TimingKind Kind,
    TimingUnit Unit,                // 日 / 月 / 年
    int SourcePos,                  // 1..6
    bool SourceIsHidden,
    Branch TargetBranch,            // 発動対象地支
    DateTime Start,                 // 継続開始
    DateTime End,                   // 継続終了
    GanZhi Pillar);                 // 付与された月/年柱
