/*
 * Defines a hexagram's generation in its palace, which fixes its Shi line, and the five relatives.
 */
namespace RenreTix.Core.Domain;

/// <summary>八宮内での卦の世代（世爻の位置を決める）。</summary>
public enum Generation
{
    BenGong, // 本宮卦 → 世六
    Shi1,    // 一世卦 → 世一
    Shi2,    // 二世卦 → 世二
    Shi3,    // 三世卦 → 世三
    Shi4,    // 四世卦 → 世四
    Shi5,    // 五世卦 → 世五
    /// <summary>
    /// YouHun and GuiHun break the rising order and put Shi back on line four and line three.
    /// </summary>
    YouHun,  // 遊魂卦 → 世四
    GuiHun,  // 帰魂卦 → 世三
}

/// <summary>六親。五行との相対で決まる（我生＝子孫、我克＝妻財…）。</summary>
public enum Relative
{
    Fumu,     // 父母
    Xiongdi,  // 兄弟
    Zisun,    // 子孫
    Qicai,    // 妻財
    Guangui,  // 官鬼
}
