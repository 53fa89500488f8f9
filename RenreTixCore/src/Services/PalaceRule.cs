using RenreTix.Core.Domain;

namespace RenreTix.Core.Services;

/// <summary>
/// 八宮（納甲の宮法）の規則そのもの。<br/>
/// 各宮は純卦・一世〜五世・遊魂・帰魂の 8 卦からなり、8 宮で 64 卦になる。
/// </summary>
public static class PalaceRule
{
    public static string TrigramBits(Trigram t) => t switch
    {
        Trigram.Qian => "111",
        Trigram.Kun => "000",
        Trigram.Zhen => "100",
        Trigram.Xun => "011",
        Trigram.Kan => "010",
        Trigram.Li => "101",
        Trigram.Gen => "001",
        _ => "110" // Dui
    };

    /// <summary>
    /// Single throws unless exactly one trigram has these bits, so any string other than the eight
    /// patterns fails.
    /// </summary>
    public static Trigram TrigramOf(string bits3) =>
        Enum.GetValues<Trigram>().Single(t => TrigramBits(t) == bits3);

    /// <summary>世爻の位置。BenGong は上爻、YouHun は四爻、GuiHun は三爻、それ以外は世代数。</summary>
    public static int ShiPos(Generation g) => g switch
    {
        Generation.BenGong => 6,
        Generation.YouHun => 4,
        Generation.GuiHun => 3,
        _ => (int)g
    };

    /// <summary>応爻の位置は世爻から三つ離れた位置（世±3）。</summary>
    public static int YingPos(int shi) => ((shi - 1 + 3) % 6) + 1;

    /// <summary>
    /// Toggles the 1-based positions from..to inclusive on a copy, so the input string is left
    /// unchanged; e.g. Flip("111111", 1, 2) gives "001111".
    /// </summary>
    private static string Flip(string bits, int from, int to)
    {
        var c = bits.ToCharArray();
        for (var i = from; i <= to; i++) c[i - 1] = c[i - 1] == '1' ? '0' : '1';
        return new string(c);
    }

    /// <summary>全 64 卦を（爻列, 宮, 世代）として宮ごとに世代順で生成する。</summary>
    public static IReadOnlyList<(string Lines, Trigram Palace, Generation Generation)> Generate()
    {
        var result = new List<(string, Trigram, Generation)>();
        foreach (var palace in Enum.GetValues<Trigram>())
        {
            var palaceBits = TrigramBits(palace);
            var pure = palaceBits + palaceBits; // 純卦（世代BenGong）

            result.Add((pure, palace, Generation.BenGong));
            for (var n = 1; n <= 5; n++) result.Add((Flip(pure, 1, n), palace, (Generation)n));

            var youHun = Flip(Flip(pure, 1, 5), 4, 4); // 五世卦の四爻を戻す
            result.Add((youHun, palace, Generation.YouHun));
            result.Add((palaceBits + youHun[3..], palace, Generation.GuiHun));
        }
        return result;
    }
}
