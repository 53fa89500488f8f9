/*
 * Defines two-valued switches for judgment choices that differ between schools.
 */
namespace RenreTix.Rulesets;

/// <summary>準拠流派ごとの判断の切り替え。</summary>
public enum WangShuaiLevels { Five, Three }
public enum JinshinPairs { S1Eight, S2Seven }
public enum ChangedLinePalace { Primary, Changed }
public enum KakushinMode { Off, Show }
