/*
 * Picks the sections of free reading text whose headings belong to a named theme. Extract splits
 * the text with ReadingTextSections.Split, strips brackets from each heading and matches it
 * exactly against the theme's heading list, while Labels gives the theme names in table order.
 */
using RenreTix.Application.Readings;
using RenreTix.Text;

namespace RenreTix.Application.Operations;

/// <summary>セクション見出しで切った “読み” の1塊。</summary>
public sealed record BramerelCockpitSection(string Heading, string Body);

public static class BramerelCockpitThemes
{
    public static readonly IReadOnlyList<(string Label, string[] Headings)> Themes =
    [
        ("総合", ["占的別の鑑定", "本卦の深読み", "総合所見"]),
        ("用神・世爻", ["用神と世爻の深読み", "用神体系の深読み"]),
        ("動変", ["動変の読み", "動変の深読み"]),
        ("卦の形", ["卦の形の読み", "卦の形の深読み"]),
        ("六獣", ["六獣の深読み"]),
        ("世応", ["世応関係の深読み"]),
        ("応期", ["応期の見方", "応期の深読み"]),
    ];

    public static IReadOnlyList<string> Labels { get; } = Themes.Select(t => t.Label).ToList();

    /// <summary>読みの文章を見出しごとに切って、テーマに属するものだけを返す。</summary>
    public static IReadOnlyList<BramerelCockpitSection> Extract(string readingText, string themeLabel)
    {
        var result = new List<BramerelCockpitSection>();
        if (string.IsNullOrWhiteSpace(readingText)) return result;

        var theme = Themes.FirstOrDefault(t => t.Label == themeLabel);
        // A label that is not found leaves the default tuple, whose Label is null, so unknown or
        // null labels fall back to the first theme.
        if (theme.Label is null) theme = Themes[0];

        foreach (var (heading, body) in ReadingTextSections.Split(readingText))
        {
            if (string.IsNullOrWhiteSpace(body)) continue;
            // A heading such as 【総合所見】 becomes 総合所見 before the ordinal match, and the heading is
            // kept unchanged in the result.
            var key = heading.Trim().Trim('【', '】');
            if (theme.Headings.Contains(key, StringComparer.Ordinal))
                result.Add(new BramerelCockpitSection(heading, body));
        }
        return result;
    }
}
