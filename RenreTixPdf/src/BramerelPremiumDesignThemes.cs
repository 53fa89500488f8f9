/*
 * Defines two premium colour themes and a resolver that checks them before the shared theme set.
 * Resolve compares ids against PremiumOnly, ignoring case, and otherwise defers to
 * ReportDesignThemes.Resolve, so these ids win over any equal id there. A null id matches none of
 * them and goes straight to the shared resolver.
 */
using FortuneKit.Pdf;

namespace RenreTix.Pdf;

/// <summary>
/// 断易プレミアム限定のデザインテーマ集。
/// </summary>
public static class BramerelPremiumDesignThemes
{
    /// <summary>プレミアム版ビルドであることを示す。</summary>
    private const bool IsPremiumBuild = true;

    /// <summary>
    /// プレミアム限定テーマを優先して解決し、該当がなければ既存テーマの解決へフォールバックする。
    /// </summary>
    public static ReportDesignTheme Resolve(string? id) =>
        PremiumOnly.FirstOrDefault(t => string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase)) ?? ReportDesignThemes.Resolve(id);

    /// <summary>
    /// Static initializers run in declaration order, so both themes must stay above PremiumOnly; if
    /// they were moved below it, the list would be filled with nulls.
    /// </summary>
    public static ReportDesignTheme DokaKin { get; } = new(
        "bramerel-doka-kin",
        "銅貨金（断易・プレミアム限定）",
        new PdfPalette("#4A3418", "#B8862F", "#8A4B1F", "#E2D3B3", "#F8F1E2", "#241A0D", "#5B4A33"),
        "",
        "#FBF5E8",
        Premium: true);

    public static ReportDesignTheme RokkoSumi { get; } = new(
        "bramerel-rokko-sumi",
        "六爻墨（断易・プレミアム限定）",
        new PdfPalette("#2B2F36", "#9A8F7A", "#5C4A4A", "#CDD0D4", "#EEEFF1", "#15171B", "#464B54"),
        "",
        "#F5F6F7",
        Premium: true);

    /// <summary>断易プレミアム限定テーマの一覧。</summary>
    public static IReadOnlyList<ReportDesignTheme> PremiumOnly { get; } =
    [
        DokaKin,
        RokkoSumi,
    ];
}
