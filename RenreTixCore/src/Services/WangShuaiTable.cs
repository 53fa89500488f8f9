/*
 * Maps each pair of month element and line element to a strength level from wangshuai.csv. A
 * repeated pair keeps the later row, and Get throws for a pair that was never loaded.
 */
using RenreTix.Core.Domain;

namespace RenreTix.Core.Services;

public sealed class WangShuaiTable : IWangShuaiTable
{
    private readonly Dictionary<(Element Month, Element Line), WangShuai5> _map = new();

    internal WangShuaiTable()
    {
        foreach (var r in EmbeddedCsv.ReadRows("wangshuai.csv"))
        {
            _map[(BramerelGlyphs.ParseElement(r["month_element"]), BramerelGlyphs.ParseElement(r["line_element"]))] =
                BramerelGlyphs.ParseWangShuai(r["level"]);
        }
    }

    /// <summary>登録件数。</summary>
    public int Count => _map.Count;

    public WangShuai5 Get(Element monthElement, Element lineElement) => _map[(monthElement, lineElement)];
}
