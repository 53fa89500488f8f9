/*
 * Looks up the 64 hexagrams by number, by line string or by palace, and supplies each hexagram's
 * static line data for a given palace element.
 */
using RenreTix.Core.Domain;

namespace RenreTix.Core.Services;

/// <summary>八宮の卦テーブル。</summary>
public interface IPalaceTable
{
    /// <summary>全64卦。</summary>
    IReadOnlyList<Hexagram> All { get; }
    Hexagram ByNo(int no);
    Hexagram ByLines(string lines6);

    /// <summary>その宮の八純卦を返す。</summary>
    Hexagram Pure(Trigram palace);

    /// <summary>当該卦の6爻の静的情報を返す。</summary>
    IReadOnlyList<StaticLine> StaticLines(Hexagram hexagram, Element palaceElement);
}
