/*
 * Reads chong_he.csv into four sets: branch pairs that clash, branch pairs that combine, and the
 * figure numbers flagged as liu chong or liu he. Branch pairs are stored in normalized order, so a
 * lookup through Key finds a pair whichever branch comes first. PalaceTable reads the two number
 * sets when it builds each figure.
 */
using RenreTix.Core.Domain;

namespace RenreTix.Core.Services;

/// <summary>
/// 冲・合の判定表（chong_he.csv）。支の冲・合と、六冲卦・六合卦の卦番号を持つ。
/// </summary>
public sealed class ChongHeTable
{
    /// <summary>支の冲（正規形のキー）。</summary>
    public HashSet<string> BranchChong { get; } = new(StringComparer.Ordinal);
    /// <summary>支の合（正規形のキー）。</summary>
    public HashSet<string> BranchHe { get; } = new(StringComparer.Ordinal);
    /// <summary>六冲卦の卦番号。</summary>
    public HashSet<int> LiuChongHexagrams { get; } = new();
    /// <summary>六合卦の卦番号。</summary>
    public HashSet<int> LiuHeHexagrams { get; } = new();

    internal ChongHeTable()
    {
        foreach (var r in EmbeddedCsv.ReadRows("chong_he.csv"))
        {
            var key = r["key"];
            switch (r["kind"])
            {
                case "BRANCH_CHONG": BranchChong.Add(Normalize(key)); break;
                case "BRANCH_HE": BranchHe.Add(Normalize(key)); break;
                case "HEX_LIU_CHONG": LiuChongHexagrams.Add(int.Parse(key)); break;
                case "HEX_LIU_HE": LiuHeHexagrams.Add(int.Parse(key)); break;
                // Any kind outside the four known values stops loading instead of being skipped.
                default: throw new InvalidOperationException($"chong_he.csv の kind が不正です: {r["kind"]}");
            }
        }
    }

    /// <summary>支の対を地支順（子丑…亥）の正規形に直す。</summary>
    public static string Normalize(string pair)
    {
        if (pair.Length != 2) throw new FormatException($"支の組が不正です: '{pair}'");
        var a = BramerelGlyphs.BranchChars.IndexOf(pair[0]);
        var b = BramerelGlyphs.BranchChars.IndexOf(pair[1]);
        // Orders the pair by position in the branch sequence. For example 午子 has indexes 6 and 0
        // and becomes 子午, while equal indexes return the input as given.
        return a <= b ? pair : new string([pair[1], pair[0]]);
    }

    /// <summary>2 支の冲/合キー（正規形）。</summary>
    public static string Key(Branch a, Branch b) =>
        Normalize(BramerelGlyphs.Kanji(a) + BramerelGlyphs.Kanji(b));
}
