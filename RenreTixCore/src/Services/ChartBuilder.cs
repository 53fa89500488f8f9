/*
 * Assembles a BramerelChart from a cast. The primary lines key picks the hexagram, whose palace
 * gives shi/ying, najia and relatives; the day stem places the six beasts from the first line up.
 * Moving lines give the changed hexagram, whose relatives follow the primary or changed palace as
 * the profile says, and each moving line's relations to its changed line. Relatives missing from
 * the hexagram are taken as hidden lines from the palace's pure hexagram. Strengths, shapes and
 * the use spirit come from the existing analyzers; timing candidates are resolved last, on the
 * finished chart.
 */
using FortuneKit.Domain;
using RenreTix.Core.Domain;
using RenreTix.Rulesets;

namespace RenreTix.Core.Services;

/// <summary>起卦結果・時刻・占的・性別・流派から盤を組み立てる。</summary>
public sealed class ChartBuilder : IChartBuilder
{
    /// <summary>日干ごとの初爻の六獣（甲乙 青龍、丙丁 朱雀、戊 勾陳、己 螣蛇、庚辛 白虎、壬癸 玄武）。</summary>
    private static readonly int[] BeastStart = [0, 0, 1, 1, 2, 3, 4, 4, 5, 5];

    private readonly IBramerelCalendar _calendar;
    private readonly BramerelMasters _masters;
    private readonly IStrengthAnalyzer _analyzer;
    private readonly ITimingResolver _timing;

    public ChartBuilder(IBramerelCalendar calendar, BramerelMasters masters, IStrengthAnalyzer analyzer, ITimingResolver? timing = null)
    {
        _calendar = calendar;
        _masters = masters;
        _analyzer = analyzer;
        _timing = timing ?? new TimingResolver(calendar, masters);
    }

    public BramerelChart Build(CastResult cast, DateTime momentJst, Purpose purpose, Gender gender, RulesetProfile profile)
    {
        var header = _calendar.Header(momentJst, profile.DayBoundary);
        var palaces = _masters.Palaces;
        var hex = palaces.ByLines(cast.PrimaryLinesKey);
        var statics = palaces.StaticLines(hex, hex.PalaceElement);
        var moving = cast.ChangingLinePositions;
        var movingLines = moving.Select(p => (Pos: p, statics[p - 1].Branch)).ToList();

        ChangedHexagram? changed = null;
        if (moving.Count > 0)
        {
            var changedHex = palaces.ByLines(cast.TransformedLinesKey);
            var element = profile.ChangedLinePalace == ChangedLinePalace.Changed ? changedHex.PalaceElement : hex.PalaceElement;
            changed = new ChangedHexagram(changedHex, palaces.StaticLines(changedHex, element).Select(c =>
            {
                bool isMoving = moving.Contains(c.Pos);
                return new ChangedLine(c.Pos, c.IsYang, isMoving, c.Stem, c.Branch, c.Element, c.Relative,
                    isMoving ? Relations(statics[c.Pos - 1].Branch, c.Branch, header, profile.JinshinPairs) : [],
                    header.XunKong.Contains(c.Branch), Wuxing.Chong(header.MonthBranch) == c.Branch);
            }).ToList());
        }

        var strengths = statics.Select(s => _analyzer.Analyze(s.Pos, s.Branch, moving.Contains(s.Pos),
            movingLines.Where(m => m.Pos != s.Pos).ToList(),
            moving.Contains(s.Pos) ? changed!.Lines[s.Pos - 1] : null, header)).ToList();

        // 伏神：卦に現れない六親を、その宮の純卦の同じ爻位から取る。
        var present = statics.Select(s => s.Relative).ToHashSet();
        var pure = palaces.StaticLines(palaces.Pure(hex.Palace), hex.PalaceElement);
        int beast0 = BeastStart[(int)header.Day.Stem];
        var lines = statics.Select(s =>
        {
            var st = strengths[s.Pos - 1];
            var fu = pure[s.Pos - 1];
            var hidden = present.Contains(fu.Relative) ? null : new HiddenLine(fu.Relative, fu.Stem, fu.Branch, fu.Element,
                FlyOf(s.Element, fu.Element), _analyzer.Analyze(s.Pos, fu.Branch, false, movingLines, null, header));
            return new Line(s.Pos, s.IsYang, st.IsMoving, s.Stem, s.Branch, s.Element, s.Relative, (Beast)((beast0 + s.Pos - 1) % 6),
                s.Pos == hex.ShiPos, s.Pos == hex.YingPos, st.Kong.IsXunKong, st.IsYueBreak, st.IsDayBreak, st.IsAnDong, hidden);
        }).ToList();

        var shape = ShapeAnalyzer.Analyze(hex, changed?.Hexagram, lines, changed?.Lines, header, _masters.Najia);
        var yongShen = YongShenSelector.Select(purpose, gender, lines, strengths, _masters.YongShen);
        // 卦身：世爻が陽なら子から、陰なら午から数えて世の爻位に当たる支。
        var shi = lines[hex.ShiPos - 1];
        Branch? kakushin = profile.Kakushin == KakushinMode.Show ? (Branch)(((shi.IsYang ? 0 : 6) + shi.Pos - 1) % 12) : null;

        var chart = new BramerelChart(CastSignature.From(cast), header, profile, BramerelRulesetId.For(profile), purpose, gender,
            hex, lines, changed, shape, yongShen, strengths, [], kakushin);
        return chart with { TimingCandidates = _timing.Resolve(chart) };
    }

    /// <summary>動爻（from）と変爻（to）の関係：五行の関係（同五行は進神・退神か比和）に、化墓・化絶・化空・化破・化合・化冲・伏吟を加える。</summary>
    private List<ChangeRelation> Relations(Branch from, Branch to, CalendarHeader header, JinshinPairs pairs)
    {
        Element f = Wuxing.OfBranch(from), t = Wuxing.OfBranch(to);
        var list = new List<ChangeRelation>
        {
            f == t ? _masters.Jinshin.Kind(from, to, pairs) ?? ChangeRelation.BiHe
            : Wuxing.Generates(t) == f ? ChangeRelation.HuiTouSheng
            : Wuxing.Overcomes(t) == f ? ChangeRelation.HuiTouKe
            : Wuxing.Generates(f) == t ? ChangeRelation.DongSheng : ChangeRelation.DongKe,
        };
        if (to == Wuxing.Mu(f)) list.Add(ChangeRelation.HuaMu);
        if (to == Wuxing.Jue(f)) list.Add(ChangeRelation.HuaJue);
        if (header.XunKong.Contains(to)) list.Add(ChangeRelation.HuaKong);
        if (Wuxing.Chong(header.MonthBranch) == to) list.Add(ChangeRelation.HuaPo);
        if (Wuxing.He(from) == to) list.Add(ChangeRelation.HuaHe);
        if (Wuxing.Chong(from) == to) list.Add(ChangeRelation.HuaChong);
        if (from == to) list.Add(ChangeRelation.FuYin);
        return list;
    }

    private static FlyRelation FlyOf(Element fly, Element hidden) =>
        Wuxing.Generates(fly) == hidden ? FlyRelation.FlyGeneratesHidden
        : Wuxing.Generates(hidden) == fly ? FlyRelation.HiddenGeneratesFly
        : Wuxing.Overcomes(fly) == hidden ? FlyRelation.FlyOvercomesHidden
        : Wuxing.Overcomes(hidden) == fly ? FlyRelation.HiddenOvercomesFly
        : FlyRelation.BiHe;
}
