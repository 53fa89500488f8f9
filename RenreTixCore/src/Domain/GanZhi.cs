/*
 * Holds a stem–branch pair and converts it to and from its position in the sixty cycle. Parse
 * rejects pairs that never occur in the cycle.
 */
using RenreTix.Core.Domain;

namespace RenreTix.Core.Domain;

public readonly record struct GanZhi(Stem Stem, Branch Branch)
{
    // 干支の組から 0〜59 の序数を逆引きする。
    public int SexagenaryIndex
    {
        get
        {
            // A position exists only when stem and branch have the same parity. 甲戌 gives 10, while
            // 甲丑 loops through all 60 and throws.
            for (var n = 0; n < 60; n++)
            {
                if (n % 10 == (int)Stem && n % 12 == (int)Branch)
                    return n;
            }
            throw new InvalidOperationException($"Invalid GanZhi combination: {Stem}/{Branch}");
        }
    }

    // 表示は記号ではなく漢字。正本は BramerelGlyphs。
    public override string ToString() => Stem.Kanji() + Branch.Kanji();

    public static GanZhi FromIndex(int index)
    {
        // Negative positions wrap around, so −1 becomes 59, which is 癸亥.
        var i = ((index % 60) + 60) % 60;
        return new((Stem)(i % 10), (Branch)(i % 12));
    }

    public static GanZhi Parse(string text)
    {
        if (text is not { Length: 2 })
            throw new FormatException("干支を解釈できません: '" + text + "'");
        var value = new GanZhi(
            BramerelGlyphs.ParseStem(text[..1]),
            BramerelGlyphs.ParseBranch(text[1..]));
        // The index is read only to validate the pair, so an impossible pair throws here.
        _ = value.SexagenaryIndex;
        return value;
    }
}

public readonly record struct FourPillars(GanZhi Year, GanZhi Month, GanZhi Day, GanZhi Hour);
