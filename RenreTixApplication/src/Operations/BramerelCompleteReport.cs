/*
 * Builds the extra rows of the complete report. BuildExtraRows first adds derivation rows for the
 * palace, world and response lines, moving lines, calendar, void branches, six beasts and hidden
 * lines. It then adds one row per line from top to bottom. Finally AddDeepDiveRows appends
 * deep-dive rows when the premium library is enabled. All rows go into one list in that order.
 */
using RenreTix.Application.Readings;
using RenreTix.Core.Domain;
using RenreTix.Text;
using RenreTix.Text.Library;
using FortuneKit.Application.Operations;

namespace RenreTix.Application.Operations;


public static class BramerelPremiumBuild
{
    public static bool IsPremium { get; } = true;
}

public static class BramerelCompleteReport
{
    // “完全版” の追加行（装卦の導出・六爻の読み）。
    public const string GroupDerivation = "装卦の導出";
    public const string GroupLineReading = "六爻の読み";
    public const int LineReadingFieldCount = 6;

    public static IReadOnlyList<ReadingLineDto> BuildExtraRows(BramerelReadingDocument doc, RenreTix.Text.BramerelTextRepository text)
    {
        var rows = new List<ReadingLineDto>();
        // Every derivation row shares the same group, so callers can tell these rows apart from
        // line-reading and deep-dive rows by group name.
        void D(string label, string value, string note) => rows.Add(new ReadingLineDto(GroupDerivation, label, value, note));

        var chart = doc.Chart;
        var header = doc.Header;
        var hexagram = doc.Hexagram;

        D("宮と卦次", hexagram.PalaceName + "・" + hexagram.GenerationLabel, "宮の五行は" + BramerelGlyphs.Kanji(chart.PrimaryHexagram.PalaceElement) + "です。六親は、この五行に対する各爻の地支五行の生剋比和で決まります。");
        D("世と応", "世＝" + RationaleLabels.PosLabel(hexagram.ShiPos) + "　応＝" + RationaleLabels.PosLabel(hexagram.YingPos), hexagram.IsLiuHe ? "六合卦です。" : hexagram.IsLiuChong ? "六冲卦です。" : "六合卦・六冲卦のどちらでもありません。");
        D("動爻", hexagram.MovingLabel, hexagram.ChangedName == null ? "静卦のため変卦はありません（立卦法：" + header.CastMethodLabel + "）。" : $"変卦は{hexagram.ChangedName}です（立卦法：{header.CastMethodLabel}）。");
        D("月建と日辰", header.MonthBranch + "月　" + header.DayBranch + "日", $"年月日時の干支は{header.YearPillar}・{header.MonthPillar}・{header.DayPillar}・{header.HourPillar}。日界は{header.DayBoundaryLabel}を採用しています。");
        D("旬空", header.XunKong, header.DayPillar + "日の旬から定まる空亡の2支です。");

        // The starting beast is read from the line at position 1, and if no such line exists the
        // row is skipped.
        var beast = doc.Lines.FirstOrDefault(l => l.Pos == 1);
        if (beast is not null)
            D("六獣の起点", "初爻＝" + beast.Beast, "日干（" + BramerelGlyphs.Kanji(chart.Header.Day.Stem) + "）で初爻の六獣が定まり、以降は上の爻へ順に配されます。");

        var hiddens = doc.Lines.Where(l => !string.IsNullOrWhiteSpace(l.HiddenText)).OrderBy(l => l.Pos).ToList();
        D("伏神", hiddens.Count == 0 ? "なし" : $"{hiddens.Count}件", hiddens.Count == 0
            ? "この卦では、飛神の下に伏す爻は現れていません。"
            : string.Join("／", hiddens.Select(l => $"{l.PosLabel}の下に{l.HiddenText}（飛神：{l.Relative}）")));

        foreach (var l in doc.Lines.OrderByDescending(l => l.Pos))
        {
            var strength = chart.Strengths[l.Pos - 1];
            IReadOnlyList<ChangeRelation>? relations = BramerelDocumentParts.RelationsOf(chart, l.Pos, false, l.IsMoving);
            var state = BramerelTextKeys.YongState(strength, relations);
            var stateLabel = RationaleLabels.StateLabel(state);
            var general = text.FindYongState(l.Relative, state, "general")?.Text ?? "";
            // 世爻でない爻では、世爻について述べた冒頭の一文を外す。
            if (!l.ShiYingMark.Equals("世", StringComparison.Ordinal))
            {
                // For example, with "世爻が旺じる。財は強い。" the text before the first '。' mentions 世爻, so
                // general becomes "財は強い。". Text with no '。' is left whole.
                var sentenceEnd = general.IndexOf('。');
                if (sentenceEnd >= 0 && general[..sentenceEnd].Contains("世爻", StringComparison.Ordinal))
                    general = general[(sentenceEnd + 1)..].TrimStart();
            }
            // A null relations list counts as empty, so a moving line with no change relations
            // shows only its mark.
            var move = l.IsMoving ? "動（" + l.MovingMark + "）" + string.Join("・", (relations ?? []).Select(RationaleLabels.ChangeRelationLabel)) : (l.IsAnDong ? "静（暗動）" : "静");
            var lineLabel = l.PosLabel + (l.ShiYingMark.Length > 0 ? "（" + l.ShiYingMark + "）" : "");
            var flags = string.IsNullOrWhiteSpace(l.FlagsText) ? "なし" : l.FlagsText;
            var note = general.Length == 0 ? stateLabel : stateLabel + "。" + general;
            // The value packs six '|'-separated fields, matching LineReadingFieldCount: the
            // relative, the stem-branch with its element, the level-3 strength, the level-5
            // strength, the movement and the flags.
            rows.Add(new ReadingLineDto(GroupLineReading, lineLabel, string.Join('|', [l.Relative, l.GanZhi + " " + l.BranchElement, RationaleLabels.Level3(strength.Level3), RationaleLabels.Level5(strength.Level5), move, flags]), note));
        }

        AddDeepDiveRows(rows, doc);
        return rows;
    }

    static void AddDeepDiveRows(List<ReadingLineDto> rows, BramerelReadingDocument doc)
    {
        // 体系的な深読みによる追加行。
        if (!PremiumReadingLibrary.Enabled) return;
        // The document's own deep-dive entries are used when there are any, and otherwise they are
        // built from the chart. Line readings and complete extras are then appended, and each
        // entry's body goes in the note with an empty value.
        foreach (var p in (doc.DeepDive.Count > 0 ? doc.DeepDive : BramerelDeepDive.BuildReading(doc.Chart))
                     .Concat(BramerelDeepDive.BuildLineReadings(doc.Chart))
                     .Concat(BramerelDeepDive.BuildCompleteExtras(doc.Chart)))
            rows.Add(new ReadingLineDto(p.Section, p.Title, "", p.Body));
    }
}
