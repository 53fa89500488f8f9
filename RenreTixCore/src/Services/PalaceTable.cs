/*
 * Builds every figure by joining palaces.csv rows to hexagrams.csv rows on their number, then
 * attaching palace, generation, subject and response positions, and the clash and combine flags
 * from ChongHeTable. Each figure is indexed by number and by its line string, and a BenGong row is
 * also stored as its palace's pure figure. StaticLines then combines a figure with NajiaTable line
 * by line.
 */
using RenreTix.Core.Domain;

namespace RenreTix.Core.Services;

public sealed class PalaceTable : IPalaceTable
{
    private readonly NajiaTable _najia;
    private readonly List<Hexagram> _all = new();
    private readonly Dictionary<int, Hexagram> _byNo = new();
    private readonly Dictionary<string, Hexagram> _byLines = new(StringComparer.Ordinal);
    private readonly Dictionary<Trigram, Hexagram> _pure = new();

    internal PalaceTable(NajiaTable najia, ChongHeTable chongHe)
    {
        _najia = najia;
        // ToDictionary throws on a repeated number, and rows[no] below throws when palaces.csv
        // names a number missing from hexagrams.csv.
        var rows = EmbeddedCsv.ReadRows("hexagrams.csv").ToDictionary(r => int.Parse(r["no"]));

        foreach (var r in EmbeddedCsv.ReadRows("palaces.csv"))
        {
            var no = int.Parse(r["no"]);
            var row = rows[no];
            var lines = row["lines"];
            var palace = BramerelGlyphs.ParseTrigram(r["palace"]);
            // CSV codes such as SHI3 are mapped to enum member names before parsing, and an
            // unknown code throws FormatException.
            var gen = Enum.Parse<Generation>(NormalizeGeneration(r["generation"]), ignoreCase: true);

            // Shi and ying are taken straight from the CSV rather than computed by PalaceRule.
            // lines[..3] and lines[3..] give the two trigrams.
            var h = new Hexagram(no, row["name"], row["reading"], lines,
                PalaceRule.TrigramOf(lines[..3]), PalaceRule.TrigramOf(lines[3..]),
                palace, gen, int.Parse(r["shi"]), int.Parse(r["ying"]),
                chongHe.LiuChongHexagrams.Contains(no), chongHe.LiuHeHexagrams.Contains(no));
            _all.Add(h);
            _byNo.Add(no, h);
            // Each of these Add calls throws on a duplicate. Two figures with the same number or
            // line string, or two BenGong rows in one palace, therefore abort loading.
            _byLines.Add(lines, h);
            if (gen == Generation.BenGong) _pure.Add(palace, h);

            Csv.Add(new PalaceCsvRow(no, palace, gen, h.ShiPos, h.YingPos,
                r["relatives"], r["najia"], row["upper"], row["lower"]));
        }
    }

    /// <summary>palaces.csv 由来の行。</summary>
    internal List<PalaceCsvRow> Csv { get; } = new();

    public IReadOnlyList<Hexagram> All => _all;

    public Hexagram ByNo(int no) =>
        _byNo.TryGetValue(no, out var h) ? h : throw new ArgumentOutOfRangeException(nameof(no), no, "卦番号は1〜64。");

    public Hexagram ByLines(string lines6) =>
        _byLines.TryGetValue(lines6, out var h) ? h : throw new ArgumentException($"卦が見つかりません: '{lines6}'", nameof(lines6));

    /// <summary>宮の純卦。</summary>
    public Hexagram Pure(Trigram palace) => _pure[palace];

    /// <summary>
    /// 各爻の納甲・五行・六親を下から並べる（初爻→上爻）。
    /// 六親は宮の五行を起点に求める。
    /// </summary>
    public IReadOnlyList<StaticLine> StaticLines(Hexagram hexagram, Element palaceElement)
    {
        var lines = new StaticLine[6];
        for (var pos = 1; pos <= 6; pos++)
        {
            // Positions 1 to 3 take their najia from the lower trigram and 4 to 6 from the upper,
            // always keyed by the absolute position.
            var half = pos <= 3 ? hexagram.Lower : hexagram.Upper;
            var najia = _najia.Get(half, pos);
            lines[pos - 1] = new StaticLine(pos, hexagram.IsYangAt(pos), najia.Stem, najia.Branch,
                najia.Element, Wuxing.RelativeOf(palaceElement, najia.Element));
        }
        return lines;
    }

    private static string NormalizeGeneration(string csv) => csv switch
    {
        "BEN" => "BenGong",
        "SHI1" => "Shi1",
        "SHI2" => "Shi2",
        "SHI3" => "Shi3",
        "SHI4" => "Shi4",
        "SHI5" => "Shi5",
        "YOUHUN" => "YouHun",
        "GUIHUN" => "GuiHun",
        _ => throw new FormatException($"palaces.csv の generation が不正です: {csv}")
    };

    internal sealed record PalaceCsvRow(
        int No, Trigram Palace, Generation Generation, int Shi, int Ying,
        string Relatives, string Najia, string UpperName, string LowerName);
}
