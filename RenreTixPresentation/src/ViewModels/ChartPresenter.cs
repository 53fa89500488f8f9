/*
 * Turns an already computed reading document into the ready-made strings and row lists that a
 * chart screen binds to. The constructor does all the work once: it formats the header, pillar,
 * hexagram, moving-line and ruleset lines, then builds the strength gauges, the 60-day timing
 * calendar and the rationale steps. Some of these come from the document's display sections and
 * some from its underlying chart. The remaining properties either pass document sections straight
 * through or re-filter and reorder them on every read. Nothing is mutated, so one presenter per
 * document is enough.
 */
namespace RenreTix.Presentation.ViewModels;

using RenreTix.Application.Readings;
using RenreTix.Core.Domain;
using RenreTix.Presentation.Models;
using RenreTix.Rulesets;

/// <summary>
/// 計算済みの <see cref="BramerelReadingDocument"/> を表示用の値に整形する。
/// つかさどるのは「表示用シェイプの構築」だけで、新しい占的は生まない。
/// </summary>
/// <remarks>
/// 見た目の演出（和紙・墨の質感・花押）を起こすデータ（漢字の旺衰・月令／月破・暗動／空亡／候補の有無）は
/// ここで画面用に整形するが、配置と描画は <c>MainWindow.axaml</c> の <c>Board</c> 領域が担う。
/// コード・Command 名・設定キー・診断コードは一切露出させない。
/// </remarks>
public sealed class ChartPresenter
{
    /// <summary>応期の月別カレンダーに並べる日数（件数は上限 60 件）。</summary>
    public const int CalendarDays = 60;

    /// <summary>
    /// Every formatted string and built list is fixed here. A later change to the document's
    /// contents shows only in the pass-through properties, not in these precomputed values.
    /// </summary>
    public ChartPresenter(BramerelReadingDocument document)
    {
        Document = document;

        BramerelHeaderSection head = document.Header;
        BramerelHexagramSection hex = document.Hexagram;

        HeaderLine = $"{head.CastMethodLabel}　{head.MomentJst:yyyy年M月d日 H時mm分}　占的：{head.PurposeLabel}";
        PillarsLine = $"年柱 {head.YearPillar}　月柱 {head.MonthPillar}　日柱 {head.DayPillar}　時柱 {head.HourPillar}";
        MonthDayLine = $"月建 {head.MonthBranch}　日辰 {head.DayBranch}　旬空 {head.XunKong}　日界 {head.DayBoundaryLabel}";
        // A null changed name marks a static hexagram. In that case the arrow and changed name are
        // dropped and 静卦 is shown instead.
        HexagramLine = hex.ChangedName is null
            ? $"本卦 {hex.PrimaryName}（{hex.PalaceName}・{hex.GenerationLabel}）　静卦"
            : $"本卦 {hex.PrimaryName}（{hex.PalaceName}・{hex.GenerationLabel}）→ 変卦 {hex.ChangedName}";
        // Shi and ying positions go through the shared position labeller, so they read the same
        // here as in the rationale steps.
        MovingLine = $"動爻 {hex.MovingLabel}　世 {RationaleLabels.PosLabel(hex.ShiPos)}　応 {RationaleLabels.PosLabel(hex.YingPos)}";
        ProfileLine = head.ProfileSummary;
        // 計算条件の版も出す。
        RulesetLine = BuildRulesetLine(document.Chart.Profile, head.DayBoundaryLabel);
        // The gauge and calendar builders read the raw chart through doc.Chart, while the yong
        // line and the steps read the display sections. Both views must therefore describe the
        // same reading.
        YongLine = BuildYongLine(document);
        GaugeBars = BuildGauge(document);
        CalendarCells = BuildCalendar(document);
        RationaleSteps = BuildSteps(document);
    }

    /// <summary>整形の元になった計算済みの文書。</summary>
    public BramerelReadingDocument Document { get; }

    /// <summary>見出し行。</summary>
    public string HeaderLine { get; }

    /// <summary>四柱の行（節入り法で求めた、数え方の別を伏せた値）。</summary>
    public string PillarsLine { get; }

    /// <summary>月建・日辰・旬空の行（旬空は<strong>日辰（日柱の十二支）を起点</strong>に求めた値）。</summary>
    public string MonthDayLine { get; }

    /// <summary>本卦〜変卦の行。</summary>
    public string HexagramLine { get; }

    /// <summary>動爻・世応の行。</summary>
    public string MovingLine { get; }

    /// <summary>計算条件の行。</summary>
    public string ProfileLine { get; }

    /// <summary>計算条件の版の行（流派の版と計算条件の版）。</summary>
    public string RulesetLine { get; }

    /// <summary>用神の行。</summary>
    public string YongLine { get; }

    /// <summary>盤の核（用神・原神・忌神・仇神・世爻の旺衰メーター）の行。「掛花」で読むための図。</summary>
    public IReadOnlyList<GaugeBar> GaugeBars { get; }

    /// <summary>応期の月別カレンダー（60日固定）の各日。</summary>
    public IReadOnlyList<TimingDayCell> CalendarCells { get; }

    /// <summary>判定根拠ドロワーの段。</summary>
    public IReadOnlyList<RationaleStep> RationaleSteps { get; }

    /// <summary>型付きの見出し（装飾付きの段組み用）。</summary>
    public BramerelHeaderSection Header => Document.Header;

    /// <summary>型付きの卦。</summary>
    public BramerelHexagramSection Hexagram => Document.Hexagram;

    /// <summary>型付きの用神。</summary>
    public BramerelYongShenSection YongShen => Document.YongShen;

    /// <summary>旺衰の式。</summary>
    public IReadOnlyList<BramerelStrengthRow> Strengths => Document.Strengths;

    /// <summary>判定根拠として示す行（用神・原神・仇神・忌神）。</summary>
    public IReadOnlyList<BramerelYongRefRow> YongRows
    {
        get
        {
            // Concatenates the four role lists in the order Yong, Yuan, Ji, Chou. A fresh list is
            // built on each read, so a caller's copy never changes underneath it.
            List<BramerelYongRefRow> rows = [];
            rows.AddRange(Document.YongShen.Yong);
            rows.AddRange(Document.YongShen.Yuan);
            rows.AddRange(Document.YongShen.Ji);
            rows.AddRange(Document.YongShen.Chou);
            return rows;
        }
    }

    /// <summary>変爻の推移。</summary>
    public IReadOnlyList<BramerelMovementRow> Movement => Document.Movement;

    /// <summary>格局（複数・順不同）。</summary>
    public IReadOnlyList<BramerelShapeItem> Shape => Document.Shape;

    /// <summary>六獣。</summary>
    public IReadOnlyList<BramerelBeastRow> Beasts => Document.Beasts;

    /// <summary>応期（複数）。時期は幅を持つ確度つきの期間。</summary>
    public IReadOnlyList<BramerelTimingRow> Timing => Document.Timing;

    /// <summary>日単位の応期（期間の左端から決めた月日の列）。</summary>
    public IReadOnlyList<BramerelTimingRow> DayTiming =>
        Document.Timing.Where(t => t.UnitLabel == "日").ToList();

    /// <summary>月単位の応期。</summary>
    public IReadOnlyList<BramerelTimingRow> MonthTiming =>
        Document.Timing.Where(t => t.UnitLabel == "月").ToList();

    /// <summary>占的節（判定の要約への分類つき）。</summary>
    public BramerelPurposeSection Purpose => Document.Purpose;

    /// <summary>免責。</summary>
    public IReadOnlyList<string> Disclaimer => Document.Disclaimer;

    /// <summary>伏神蔵象の行（伏神がある爻のみ）。画面では盤の伏神蔵象の帯から開く。</summary>
    public IReadOnlyList<BramerelLineRow> HiddenLines => Document.Lines.Where(l => !string.IsNullOrWhiteSpace(l.HiddenText)).ToList();

    /// <summary>卦画の高さ計算に使う爻の段（上爻から下爻への順）。卦画は盤の視覚化なので盤で使う。</summary>
    public IReadOnlyList<BramerelLineRow> BoardLines => Document.Lines.OrderByDescending(l => l.Pos).ToList();

    /// <summary>卦画の変爻の段（上爻から下爻への順）。</summary>
    public IReadOnlyList<BramerelChangedLineRow> BoardChangedLines => Document.ChangedLines.OrderByDescending(l => l.Pos).ToList();

    private static string BuildRulesetLine(RulesetProfile profile, string dayBoundaryLabel)
    {
        // The parsed string is fixed, so the parse succeeds and the line shows Major.Minor:
        // "1.0.0" becomes "1.0". The raw string is only the fallback branch.
        string composite = Version.TryParse("1.0.0", out Version? composedVersion)
            ? $"{composedVersion.Major}.{composedVersion.Minor}"
            : "1.0.0";
        return $"流派　{profile.DisplayName}　日界 {dayBoundaryLabel}　計算条件の版 {composite}";
    }

    /// <summary>対象（爻の役割を漢字で表した本文／画面だけの表現）。</summary>
    private static string SubjectOf(YongRef r)
    {
        // Hidden roles get the の伏神 suffix, which tells them apart from a visible line at the same
        // position.
        string hiddenMark = r.IsHidden ? "の伏神" : string.Empty;
        // The element is not read from r but derived from its branch via Wuxing.OfBranch. It is
        // then rendered as kanji after the stem and branch.
        return $"{BramerelGlyphs.Kanji(r.Relative)} {RationaleLabels.PosLabel(r.Pos)}{hiddenMark} "
            + $"{BramerelGlyphs.Kanji(r.Stem)}{BramerelGlyphs.Kanji(r.Branch)}{BramerelGlyphs.Kanji(Wuxing.OfBranch(r.Branch))}";
    }

    private static string BuildYongLine(BramerelReadingDocument doc)
    {
        BramerelYongShenSection ys = doc.YongShen;
        // When no yong-shen entry exists, neither visible nor hidden, the line names only the
        // relative that was sought.
        if (ys.Yong.Count == 0)
        {
            return $"用神 {ys.YongRelative}（卦にも伏神にも現れません）";
        }

        // Only the first yong entry is shown even if several exist; the gauge applies the same
        // first-only rule.
        BramerelYongRefRow y = ys.Yong[0];
        string where = y.IsHidden ? y.PosLabel + "の伏神" : y.PosLabel;
        // Only the last character of BranchElement is used, so the line shows the element glyph
        // alone after the ganzhi.
        return $"用神 {y.Relative}　{where}　{y.GanZhi}{y.BranchElement[^1]}　{y.Level3Label}（月令：{y.Level5Label}）";
    }

    /// <summary>踏んだ旗の本文（画面だけの表現）。</summary>
    internal static IReadOnlyList<string> FlagsOf(Strength s)
    {
        // Flags are added in a fixed order and each at most once, so the on-screen sequence is
        // stable. For example, a moving line in xun-kong gives 動爻 then 旬空.
        List<string> flags = [];
        if (s.IsMoving) { flags.Add("動爻"); }
        if (s.IsYueBreak) { flags.Add("月破"); }
        if (s.IsDayBreak) { flags.Add("日破"); }
        if (s.IsAnDong) { flags.Add("暗動"); }
        if (s.Kong.IsXunKong) { flags.Add("旬空"); }
        if (s.Kong.IsChongKong) { flags.Add("冲空"); }
        if (s.Kong.IsTianShi) { flags.Add("填実"); }
        return flags;
    }

    private static GaugeBar Bar(string role, YongRef? r)
    {
        // A missing role still yields a bar, marked IsAbsent with dash labels, a zero ratio and
        // empty lists. This keeps one gauge row per role.
        if (r is null)
        {
            return new GaugeBar(role, "該当する爻がありません", "－", "－", 0.0,
                Array.Empty<string>(), Array.Empty<string>(), IsAbsent: true);
        }

        Strength s = r.Strength;
        // The fill ratio comes from the three-step level only; the five-step level appears only as
        // text. Factor labels are de-duplicated because different factors can map to the same
        // label.
        return new GaugeBar(role, SubjectOf(r), BramerelGlyphs.Kanji(s.Level3), BramerelGlyphs.Kanji(s.Level5),
            ChartLabels.LevelRatio(s.Level3),
            s.Factors.Select(RationaleLabels.FactorLabel).Distinct().ToList(), FlagsOf(s), IsAbsent: false);
    }

    private static IReadOnlyList<GaugeBar> BuildGauge(BramerelReadingDocument doc)
    {
        YongShenSet ys = doc.Chart.YongShen;
        // The four role bars are always present and in this order, each using that role's first
        // entry or the placeholder.
        List<GaugeBar> bars =
        [
            Bar("用神", ys.Yong.FirstOrDefault()),
            Bar("原神", ys.Yuan.FirstOrDefault()),
            Bar("忌神", ys.Ji.FirstOrDefault()),
            Bar("仇神", ys.Chou.FirstOrDefault()),
        ];

        // A separate 世爻 bar is added only when UsesShi is false, giving five bars; otherwise the
        // gauge has four.
        if (!ys.UsesShi)
        {
            Line shi = doc.Chart.Shi;
            // Line positions are 1-based while Strengths is 0-based, so Pos 3 reads Strengths[2].
            Strength s = doc.Chart.Strengths[shi.Pos - 1];
            bars.Add(new GaugeBar("世爻",
                $"{BramerelGlyphs.Kanji(shi.Relative)} {RationaleLabels.PosLabel(shi.Pos)} "
                    + $"{BramerelGlyphs.Kanji(shi.Stem)}{BramerelGlyphs.Kanji(shi.Branch)}{BramerelGlyphs.Kanji(shi.Element)}",
                BramerelGlyphs.Kanji(s.Level3), BramerelGlyphs.Kanji(s.Level5), ChartLabels.LevelRatio(s.Level3),
                s.Factors.Select(RationaleLabels.FactorLabel).Distinct().ToList(), FlagsOf(s), IsAbsent: false));
        }

        return bars;
    }

    private static IReadOnlyList<TimingDayCell> BuildCalendar(BramerelReadingDocument doc)
    {
        BramerelChart chart = doc.Chart;
        // The calendar starts at the chart's effective date with the time stripped. Offset 0 is
        // that date, and the cell receives offset == 0 as its first-day flag.
        DateTime anchor = chart.Header.EffectiveDate.Date;

        // 日単位の候補を日付から引けるようにする。
        Dictionary<DateTime, List<int>> dayIndex = new();
        // The index stores candidate positions rather than candidates. This lets the loop below
        // reach both the raw candidate and the display row at the same index.
        for (int i = 0; i < chart.TimingCandidates.Count; i++)
        {
            TimingCandidate c = chart.TimingCandidates[i];
            // Candidates of any other unit are skipped, so the calendar marks day candidates only.
            if (c.Unit != TimingUnit.Day) { continue; }

            // Keys use the date part only, so two candidates starting on the same day at different
            // times share one cell.
            DateTime key = c.Start.Date;
            if (!dayIndex.TryGetValue(key, out List<int>? list))
            {
                dayIndex[key] = list = new List<int>();
            }

            list.Add(i);
        }

        List<TimingDayCell> cells = new(ChartPresenter.CalendarDays);
        for (int offset = 0; offset < ChartPresenter.CalendarDays; offset++)
        {
            DateTime day = anchor.AddDays(offset);
            string label = ChartLabels.KanjiDay(day);
            // Adding the offset to the effective day's sexagenary index gives each cell its own
            // day pillar. For example, offset 2 advances two places in the cycle.
            string dayPillar = GanZhi.FromIndex(chart.Header.Day.SexagenaryIndex + offset).ToString();

            string marks = string.Empty;
            string hover = string.Empty;
            // Days without a candidate keep empty marks and empty hover text.
            if (dayIndex.TryGetValue(day, out List<int>? idxs))
            {
                // Marks are de-duplicated, so two candidates of the same kind and rule on one day
                // show a single mark. The hover text still lists every candidate.
                marks = string.Join("・", idxs.Select(k => ChartLabels.TimingMark(
                    chart.TimingCandidates[k].Kind, TimingUnit.Day, chart.TimingCandidates[k].RuleId)).Distinct());
                // doc.Timing is indexed with the same k as chart.TimingCandidates, so the display
                // rows must keep the candidates' order and count.
                hover = string.Join("／", idxs.Select(k => doc.Timing[k].KindLabel + "（" + doc.Timing[k].SourceLabel + "）"));
            }

            cells.Add(new TimingDayCell(offset, day, label, dayPillar, offset == 0, marks, hover));
        }

        return cells;
    }

    private static IReadOnlyList<RationaleStep> BuildSteps(BramerelReadingDocument doc)
    {
        BramerelHeaderSection head = doc.Header;
        BramerelHexagramSection hex = doc.Hexagram;
        BramerelYongShenSection ys = doc.YongShen;

        // Six fixed steps come first, in this order: casting, calendar, solar term, primary
        // hexagram, movement, purpose. The variable-length sections follow them.
        List<RationaleStep> steps =
        [
            new("立卦", $"{head.CastMethodLabel}　{head.MomentJst:yyyy年M月d日 H時mm分}（日本時間）"),
            new("暦", $"{head.YearPillar}年 {head.MonthPillar}月 {head.DayPillar}日 {head.HourPillar}時　月建{head.MonthBranch}・日辰{head.DayBranch}・旬空{head.XunKong}"),
            new("節入り", $"{head.SetsuName} {head.SetsuAt:M月d日 H:mm}（次は{head.NextSetsuName} {head.NextSetsuAt:M月d日 H:mm}）"),
            new("本卦", $"{hex.PrimaryName}（{hex.PalaceName}・{hex.GenerationLabel}）　世{RationaleLabels.PosLabel(hex.ShiPos)}・応{RationaleLabels.PosLabel(hex.YingPos)}"),
            new("動変", hex.ChangedName is null ? "動爻なし（静卦）" : $"動爻 {hex.MovingLabel} → 変卦 {hex.ChangedName}"),
            new("占的", $"{head.PurposeLabel}　用神は{ys.YongRelative}"),
        ];

        // Each selection-rationale line becomes its own step, so an empty list adds none.
        foreach (string line in ys.SelectionRationale)
        {
            steps.Add(new("用神選定", line));
        }

        // Adds one step per strength row, in the document's row order.
        foreach (BramerelStrengthRow row in doc.Strengths)
        {
            steps.Add(new("旺衰", $"{row.RoleLabel} {row.SubjectLabel}は{row.Level3Label}（月令：{row.Level5Label}）"));
        }

        // The total counts every timing row, but only the 日 and 月 units get a breakdown. For
        // example, three rows with two daily and one monthly give 候補 3 件（日 2・月 1）.
        steps.Add(new("応期", doc.Timing.Count == 0
            ? "候補なし"
            : $"候補 {doc.Timing.Count} 件（日 {doc.Timing.Count(t => t.UnitLabel == "日")}・月 {doc.Timing.Count(t => t.UnitLabel == "月")}）"));
        // The profile summary always closes the list.
        steps.Add(new("採用条件", head.ProfileSummary));
        return steps;
    }
}
