/*
 * Holds six pairs of void branches read from xunkong.csv, indexed by xun. For picks the pair that
 * matches a day's sexagenary index.
 */
using RenreTix.Core.Domain;

namespace RenreTix.Core.Services;

public sealed class XunKongTable : IXunKongTable
{
    private readonly (Branch, Branch)[] _rows = new (Branch, Branch)[6];

    internal XunKongTable()
    {
        var count = 0;
        foreach (var r in EmbeddedCsv.ReadRows("xunkong.csv"))
        {
            var xun = int.Parse(r["xun_index"]);
            _rows[xun] = (BramerelGlyphs.ParseBranch(r["kong1"]), BramerelGlyphs.ParseBranch(r["kong2"]));
            count++;
        }
        if (count != 6) throw new InvalidOperationException($"xunkong.csv は6行必要です（実際 {count}）。");
    }

    public IReadOnlyList<Branch> ForXun(int xunIndex) => [_rows[xunIndex].Item1, _rows[xunIndex].Item2];

    /// <summary>
    /// Integer division by ten chooses the row; for example, index 23 reads row 2.
    /// </summary>
    public IReadOnlyList<Branch> For(GanZhi day) => ForXun(day.SexagenaryIndex / 10);
}
