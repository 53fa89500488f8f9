/*
 * Lists a line's numeric value, the two ways a hexagram is obtained, and the eight trigrams.
 */
namespace RenreTix.Core.Domain;

/// <summary>
/// 爻の値（六・七・八・九）。
/// ※五行の陰陽（甲=陽木）と爻の陰陽は <b>別概念</b>。
/// </summary>
public enum LineValue
{
    /// <summary>
    /// The explicit values 6 to 9 let a line's number be stored as is; 6 and 9 are the old lines,
    /// which the comments mark with an arrow as changing.
    /// </summary>
    OldYin = 6,   // 老陰（⚋→）
    YoungYang = 7,   // 少陽
    YoungYin = 8,   // 少陰
    OldYang = 9,   // 老陽（⚊→）
}

/// <summary>卦の出し方。</summary>
public enum CastMethod
{
    Coin,    // 3枚投げ
    Manual   // 手入力で指定
}

/// <summary>八卦。</summary>
public enum Trigram
{
    Qian,  // 乾
    Kun,   // 坤
    Zhen,  // 震
    Xun,   // 巽
    Kan,   // 坎
    Li,    // 離
    Gen,   // 艮
    Dui,   // 兌
}
