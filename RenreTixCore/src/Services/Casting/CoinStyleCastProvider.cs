/*
 * Casts six lines by simulated three-coin throws. A SplitMix64 generator is seeded once, and six
 * weighted draws are taken from it in turn. The seed is returned in the result, so passing it back
 * as `Seed` reproduces the same six lines.
 */
using RenreTix.Core.Domain;

namespace RenreTix.Core.Services.Casting;

/// <summary>
/// 決定論的な疑似乱数（SplitMix64）。stateful（seed から6爻の決定論的前進）。
/// </summary>
internal sealed class SplitMix64
{
    /// <summary>
    /// Advanced on every call, so each of the six draws consumes the next outputs of one shared
    /// sequence.
    /// </summary>
    private ulong _state;

    /// <summary>
    /// `unchecked` reinterprets the bits of a negative seed instead of throwing in a checked build.
    /// </summary>
    public SplitMix64(long seed) => _state = unchecked((ulong)seed);

    /// <summary>
    /// The output depends only on the seed and how many calls came before.
    /// </summary>
    public ulong NextUInt64()
    {
        _state += 0x9E3779B97F4A7C15UL;
        var z = _state;
        z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
        z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
        return z ^ (z >> 31);
    }

    /// <summary>0 &lt;= result &lt; maxExclusive（棄却法）。</summary>
    public int NextInt(int maxExclusive)
    {
        // A bound of zero or less has no valid result.
        if (maxExclusive <= 0) throw new ArgumentOutOfRangeException(nameof(maxExclusive));
        var bound = (ulong)maxExclusive;
        // `ulong.MaxValue - bound + 1` equals 2^64 - bound, so the remainder equals 2^64 mod bound
        // without overflowing. Rejecting values below it leaves a count of values that is a
        // multiple of bound, so `v % bound` is uniform. With bound 8 the threshold is 0 and there
        // is never a retry. With bound 3 the threshold is 1, and only 0 is rejected.
        var threshold = (ulong.MaxValue - bound + 1) % bound;
        ulong v;
        do { v = NextUInt64(); } while (v < threshold);
        return (int)(v % bound);
    }
}

/// <summary>
/// 銅貨投げ方式。三枚投げの確率（老陰1/8・少陽3/8・少陰3/8・老陽1/8）で6爻を引く。
/// 乱数は SplitMix64（stateful：seed から6爻の決定論的前進）。Seed 未指定時は Random.Shared から種を取る。
/// </summary>
public sealed class CoinStyleCastProvider : ICastProvider
{
    /// <summary>三枚投げの重み表。合計8通りを加重して引く。</summary>
    public static readonly IReadOnlyList<(LineValue Value, int Weight)> CoinWeights =
    [
        (LineValue.OldYin, 1),     // 老陰(6)・動 = 1/8
        (LineValue.YoungYang, 3),  // 少陽(7)・動なし = 3/8
        (LineValue.YoungYin, 3),   // 少陰(8)・動なし = 3/8
        (LineValue.OldYang, 1),    // 老陽(9)・動 = 1/8
    ];

    public bool CanHandle(CastMethod method) => method == CastMethod.Coin;

    public CastResult Cast(CastRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (!CanHandle(request.Method))
        {
            throw new NotSupportedException($"{request.Method} はこのプロバイダでは処理できません（Coin専用）。");
        }

        // Without a seed a random one is drawn and still stored in the result.
        var seedValue = request.Seed ?? System.Random.Shared.NextInt64();
        var rng = new SplitMix64(seedValue);
        var lines = new LineValue[6];
        for (var i = 0; i < 6; i++)
        {
            lines[i] = Draw(rng);
        }

        return new CastResult(
            request.Method,
            lines,
            seedValue,
            request.CastAt ?? DateTimeOffset.Now,
            request.Question,
            request.Theme);
    }

    internal static LineValue Draw(SplitMix64 rng)
    {
        // The weights add up to 8, so `roll` is 0..7. The running sums are 1, 4, 7 and 8, which
        // gives: 0 → OldYin, 1–3 → YoungYang, 4–6 → YoungYin, 7 → OldYang.
        var total = CoinWeights.Sum(t => t.Weight);
        var roll = rng.NextInt(total);
        var acc = 0;
        foreach (var (value, weight) in CoinWeights)
        {
            acc += weight;
            if (roll < acc)
            {
                return value;
            }
        }

        return CoinWeights[^1].Value;
    }
}
