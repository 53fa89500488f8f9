namespace RenreTix.Core.Domain;

/// <summary>旺衰を 3 段階に畳んだもの。表示用。</summary>
public enum WangShuai3 { Wang, Ping, Ruo }

/// <summary>月ごとの世爻・用神の旺衰と破。</summary>
public sealed record MonthlyStrength(
    MonthSpan Month,
    WangShuai5 ShiLevel5, bool ShiBroken,
    WangShuai5? YongLevel5, bool YongBroken);

/// <summary>世応の比較。</summary>
public sealed record BramerelCompatibility(
    int ShiPos, int YingPos,
    ShiYingRelation ElementRelation,
    bool BranchHe, bool BranchChong,
    WangShuai3 ShiLevel, WangShuai3 YingLevel, WangShuai3? YongLevel,
    int Harmony, int Stability, int Growth, int Support, int Smoothness);
