/*
 * Loads najia.csv once into a map from trigram and line position to a stem and branch. PalaceTable
 * asks for positions 1 to 6 on both halves of a figure, so every trigram needs all six rows.
 */
using RenreTix.Core.Domain;

namespace RenreTix.Core.Services;

public sealed class NajiaTable : INajiaTable
{
    private readonly Dictionary<(Trigram Trigram, int Pos), NajiaEntry> _map = new();

    internal NajiaTable()
    {
        foreach (var r in EmbeddedCsv.ReadRows("najia.csv"))
        {
            var key = (BramerelGlyphs.ParseTrigram(r["trigram"]), int.Parse(r["pos"]));
            var value = new NajiaEntry(BramerelGlyphs.ParseStem(r["stem"]), BramerelGlyphs.ParseBranch(r["branch"]));
            // A repeated trigram and position pair stops construction instead of silently
            // replacing the earlier row.
            if (!_map.TryAdd(key, value)) throw new InvalidOperationException($"najia.csv に重複行があります: {key}");
        }
    }

    /// <summary>登録行数。</summary>
    public int Count => _map.Count;

    /// <summary>経卦と爻位の納甲を返す。<paramref name="pos"/> は 1（初爻）〜6（上爻）。</summary>
    public NajiaEntry Get(Trigram trigram, int pos) =>
        _map.TryGetValue((trigram, pos), out var e)
            ? e
            : throw new ArgumentOutOfRangeException(nameof(pos), $"納甲が見つかりません: {trigram} {pos}");
}
