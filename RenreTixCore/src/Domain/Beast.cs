/*
 * Names the six beasts used as tags on lines, with one member for each beast.
 */
namespace RenreTix.Core.Domain;

/// <summary>六獣。爻の吉凶を補助する動的タグ。</summary>
public enum Beast
{
    Qinglong,   // 青龍
    Zhuque,     // 朱雀
    Gouchen,    // 勾陳
    Tengshe,    // 螣蛇
    Baihu,      // 白虎
    Xuanwu,     // 玄武
}
