/*
 * Builds one-line on-screen summaries from a reading document. Each method reads a different
 * section of the document: the selection, the lines and strengths, the movement list, the
 * hexagram, or plain text.
 */
using RenreTix.Application.Readings;
using RenreTix.Core.Domain;

namespace RenreTix.Application.Operations;

/// <summary>出力そのものではない、画面用の短い用神・世爻・動爻・卦の文。</summary>
internal static class BramerelBizText
{
    public static string YongText(BramerelReadingDocument doc)
    {
        // When no rows were found, the line names the document's expected relative and adds a
        // not-present marker.
        if (doc.YongShen.Yong.Count == 0)
        {
            return $"用神 {doc.YongShen.YongRelative}（不現）";
        }
        // Only the first row is shown; a hidden row is labelled as the fushen at its position.
        BramerelYongRefRow first = doc.YongShen.Yong[0];
        return $"用神 {first.Relative} {(first.IsHidden ? first.PosLabel + "の伏神" : first.PosLabel)}　{first.Level3Label}（月令：{first.Level5Label}）";
    }

    public static string ShiText(BramerelReadingDocument doc)
    {
        // ShiPos is 1-based, and Strengths and Lines are indexed from 0 in position order, so both
        // subtract one.
        Strength shi = doc.Chart.Strengths[doc.Hexagram.ShiPos - 1];
        BramerelLineRow line = doc.Lines[doc.Hexagram.ShiPos - 1];
        return $"世爻 {line.Relative} {line.BranchElement}　{BramerelGlyphs.Kanji(shi.Level3)}（月令：{BramerelGlyphs.Kanji(shi.Level5)}）";
    }

    /// <summary>
    /// Lines are joined with "／" and each line's relation labels with "・"; an empty movement list
    /// gives a fixed no-movement text.
    /// </summary>
    public static string MovingText(BramerelReadingDocument doc) =>
        doc.Movement.Count == 0
            ? "動爻なし"
            : string.Join("／", doc.Movement.Select(m => $"{m.PosLabel}：{string.Join("・", m.RelationLabels)}"));

    public static string HexagramLine(BramerelReadingDocument doc)
    {
        BramerelHexagramSection h = doc.Hexagram;
        // A null ChangedName means a static hexagram, so no arrow or moving-line label is added.
        return $"{h.PrimaryName}（{h.PalaceName}・{h.GenerationLabel}）"
            + (h.ChangedName is null ? "　静卦" : $" → {h.ChangedName}　動爻：{h.MovingLabel}");
    }

    /// <summary>
    /// Keeps the first full stop itself, and returns the whole text when there is none. For
    /// example, "A。B。" gives "A。".
    /// </summary>
    public static string FirstSentence(string text)
    {
        int index = text.IndexOf('。');
        return index >= 0 ? text[..(index + 1)] : text;
    }

    public static string Weekday(DateOnly d) => BramerelToolLabels.Weekday(d);
}
