/*
 * Labels the clash or harmony of the primary hexagram, then of the changed one, and uses None when
 * no pattern applies.
 */
namespace RenreTix.Core.Domain;

/// <summary>
/// 卦の変化型（六沖・六合）。本卦と之卦の組合せ。
/// </summary>
public enum GuaTransform
{
    None,         // 該当なし
    ChongToHe,    // 沖→合
    HeToChong,    // 合→沖
    HeToHe,       // 合→合
    ChongToChong, // 沖→沖
}
