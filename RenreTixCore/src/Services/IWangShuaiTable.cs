using RenreTix.Core.Domain;

namespace RenreTix.Core.Services;

/// <summary>
/// 旺相休囚死の静的テーブル。
/// </summary>
public interface IWangShuaiTable
{
    /// <summary>月令の五行×爻の五行→5段。</summary>
    WangShuai5 Get(Element monthElement, Element lineElement);
}
