/*
 * Lists the named ways a moving line relates to the line it changes into, with one member for each
 * relation.
 */
namespace RenreTix.Core.Domain;

/// <summary>動爻と変爻の関係。</summary>
public enum ChangeRelation
{
    HuiTouSheng, // 回頭生
    HuiTouKe,    // 回頭克
    BiHe,        // 比和
    DongSheng,
    DongKe,
    JinShen,     // 進神
    TuiShen,     // 退神
    HuaMu,       // 化墓
    HuaJue,      // 化絶
    HuaKong,     // 化空
    HuaPo,       // 化破
    HuaHe,       // 化合
    HuaChong,    // 化沖
    FuYin,       // 伏吟
}
