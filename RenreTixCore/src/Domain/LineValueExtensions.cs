namespace RenreTix.Core.Domain;

/// <summary>
/// 爻値（老陰6／少陽7／少陰8／老陽9）と起課メソッドの拡張メソッド。
/// </summary>
public static class LineValueExtensions
{
    /// <summary>陽爻（少陽/老陽）なら true。</summary>
    public static bool IsYang(this LineValue value) =>
        value is LineValue.YoungYang or LineValue.OldYang;

    /// <summary>動爻（老陰/老陽）なら true。</summary>
    public static bool IsChanging(this LineValue value) =>
        value is LineValue.OldYin or LineValue.OldYang;

    /// <summary>本卦の爻表記（陰0/陽1）。</summary>
    public static char ToLineChar(this LineValue value) => value.IsYang() ? '1' : '0';

    /// <summary>之卦の爻表記（老陽0／老陰1／少陽1／少陰0）。</summary>
    public static char ToTransformedLineChar(this LineValue value) => value switch
    {
        LineValue.OldYang => '0',
        LineValue.OldYin => '1',
        LineValue.YoungYang => '1',
        LineValue.YoungYin => '0',
        _ => throw new ArgumentOutOfRangeException(nameof(value)),
    };

    /// <summary>表示用ラベル。</summary>
    public static string Label(this LineValue value) => value switch
    {
        LineValue.OldYin => "老陰",
        LineValue.YoungYang => "少陽",
        LineValue.YoungYin => "少陰",
        LineValue.OldYang => "老陽",
        _ => string.Empty,
    };

    /// <summary>起課式メソッドの表示ラベル。</summary>
    public static string Label(this CastMethod method) => method switch
    {
        CastMethod.Coin => "三枚銅貨法",
        CastMethod.Manual => "手動入力",
        _ => string.Empty,
    };
}

/// <summary>起課式依頼。</summary>
public sealed record CastRequest(
    CastMethod Method,
    string? Question = null,
    string? Theme = null,
    long? Seed = null,
    IReadOnlyList<LineValue>? ManualLines = null,
    DateTimeOffset? CastAt = null);
