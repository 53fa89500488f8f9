/*
 * Composes a two-person compatibility document from a single cast chart. It resolves or performs
 * the cast, builds the chart and compatibility facts, and works out the Shi–Ying element relation
 * once. That one relation then drives the relation text, the label, every theme score and the
 * summary. Each text lookup falls back to an empty string, so a missing entry never stops
 * composition. Every theme goes through the same additive scoring in BuildScore and differs only
 * in which moving lines count.
 */
using RenreTix.Application.Readings;
using RenreTix.Core;
using RenreTix.Core.Domain;
using RenreTix.Core.Services;
using RenreTix.Text;
using RenreTix.Text.Library;

namespace RenreTix.Application.Compatibility;

public sealed class BramerelCompatibilityComposer(IBramerelEngine engine, BramerelTextRepository text) : IBramerelCompatibilityComposer
{
    /// <summary>
    /// A fixed +09:00 offset, applied when MomentJst becomes a DateTimeOffset for a coin
    /// cast.
    /// </summary>
    static readonly TimeSpan JstOffset = TimeSpan.FromHours(9);
    /// <summary>
    /// The order here is the order of Scores in the document. The keys select FocusRelatives and
    /// look up the theme intro texts.
    /// </summary>
    static readonly (string Key, string Label)[] Themes =
    [
        ("total", "総合"), ("love", "恋愛"), ("work", "仕事"), ("friend", "友情"), ("family", "家族")
    ];

    public BramerelCompatibilityDocument Compose(BramerelCompatibilityRequest request)
    {
        // A supplied cast is used first, then a supplied cast request. Otherwise a coin
        // cast is made at MomentJst, with a blank question passed as null. The kind is reset to
        // Unspecified because DateTimeOffset rejects a Utc or Local value whose offset differs
        // from the one given.
        CastResult cast = request.Cast ?? engine.Cast(request.CastRequest ?? new CastRequest(
            CastMethod.Coin, string.IsNullOrWhiteSpace(request.Question) ? null : request.Question,
            null, null, null, new DateTimeOffset(DateTime.SpecifyKind(request.MomentJst, DateTimeKind.Unspecified), JstOffset)));
        // Only PersonA's gender is passed to the chart here and to the header below.
        BramerelChart chart = engine.Build(cast, request.MomentJst, Purpose.Compatibility, request.PersonA.Gender, request.Profile);
        BramerelCompatibility facts = engine.AnalyzeCompatibility(chart);
        Line shi = chart.Shi, ying = chart.Ying;
        ShiYingRelation relation = BramerelTextKeys.ShiYingOf(shi.Element, ying.Element);
        string shiYing = text.FindRelation("shiying", BramerelTextKeys.ShiYingKey(relation))?.Text ?? string.Empty;
        // The yong text is looked up only when the facts carry a level. Otherwise it stays empty.
        string yong = facts.YongLevel is { } y ? text.FindRelation("yong", BramerelTextKeys.Level3Key(y))?.Text ?? string.Empty : string.Empty;
        // He takes precedence over Chong, so a chart flagged with both gets the He text.
        string branch = facts.BranchHe ? text.FindRelation("branch", "He")?.Text ?? string.Empty :
            facts.BranchChong ? text.FindRelation("branch", "Chong")?.Text ?? string.Empty : string.Empty;
        BramerelCompatibilitySubject subject = new(request.PersonA, request.PersonB, request.MomentJst, request.Profile.Id, request.Question, chart.CastSignature.Value);
        BramerelCompatibilityDocument doc = new()
        {
            Subject = subject,
            Cast = cast,
            Chart = chart,
            Header = BramerelDocumentParts.BuildHeader(chart, cast, request.Question, request.Profile, request.PersonA.Gender),
            Hexagram = BramerelDocumentParts.BuildHexagram(chart),
            Lines = BramerelDocumentParts.BuildLines(chart, cast),
            ChangedLines = BramerelDocumentParts.BuildChangedLines(chart),
            Facts = facts,
            ShiYingLabel = RationaleLabels.ShiYingLabel(relation),
            ShiYingText = shiYing,
            YongText = yong,
            BranchText = branch,
            Scores = Themes.Select(t => BuildScore(chart, facts, relation, t.Key, t.Label)).ToList(),
            Disclaimer = BramerelDocumentParts.Disclaimer(),
            AiSummary = BuildAiSummary(chart, relation),
            SocialTopicSummary = BramerelDocumentParts.BuildSocialTopic(chart),
        };
        // DeepDive is filled only while the premium library is enabled. Otherwise it is an empty
        // collection.
        doc = doc with { DeepDive = PremiumReadingLibrary.Enabled
            ? BramerelDeepDive.BuildCompatibility(chart)
            : [] };
        return doc;
    }

    /// <summary>テーマ別の一致度（主題別の加算モデル）。</summary>
    internal BramerelCompatibilityThemeScore BuildScore(BramerelChart chart, BramerelCompatibility facts, ShiYingRelation relation, string themeKey, string themeLabel)
    {
        // Adjustments records each step's contribution in order, so the shown reasoning adds up to
        // the final score.
        List<string> adjustments = [];
        // Worked example: ShiGeneratesYing starts at 60, a Wang yong adds 10, a LiuHe hexagram adds
        // 5 and a helping moving line adds 5, giving 80 and the "high" band.
        int score = relation switch
        {
            ShiYingRelation.BiHe => 85,
            ShiYingRelation.YingGeneratesShi => 75,
            ShiYingRelation.ShiGeneratesYing => 60,
            ShiYingRelation.ShiOvercomesYing => 55,
            _ => 40,
        };
        adjustments.Add($"基準点 {score}（{RationaleLabels.ShiYingLabel(relation)}）");
        if (facts.YongLevel is { } y)
        {
            // Ping adds nothing, and any level other than Wang or Ping subtracts 10.
            int delta = y switch { WangShuai3.Wang => 10, WangShuai3.Ping => 0, _ => -10 };
            score += delta;
            adjustments.Add($"用神の旺弱 {Signed(delta)}（{RationaleLabels.Level3(y)}）");
        }
        // This is else-if, so at most one of LiuHe or LiuChong applies.
        if (chart.PrimaryHexagram.IsLiuHe) { score += 5; adjustments.Add("六合卦 +5"); }
        else if (chart.PrimaryHexagram.IsLiuChong) { score -= 5; adjustments.Add("六冲卦 -5"); }
        var shiElement = chart.Shi.Element;
        HashSet<Relative>? focus = FocusRelatives(themeKey, chart);
        // The Shi line itself never counts. For the total theme, focus is null, so every other
        // moving line is considered.
        var affecting = chart.Primary.Where(l => l.IsMoving && !l.IsShi && (focus is null || focus.Contains(l.Relative))).ToList();
        // A moving line helps when it shares Shi's element or its element generates Shi's.
        bool generates = affecting.Any(l => l.Element == shiElement || Wuxing.Generates(l.Element) == shiElement);
        bool overcomes = affecting.Any(l => Wuxing.Overcomes(l.Element) == shiElement);
        // When the lines both help and overcome, the two effects cancel to 0.
        int movingDelta = generates && !overcomes ? 5 : (overcomes && !generates ? -5 : 0);
        if (movingDelta != 0)
        {
            score += movingDelta;
            adjustments.Add($"動爻の生剋 {Signed(movingDelta)}（{themeLabel}に関わる動爻が世爻を{(movingDelta > 0 ? "助ける" : "剋する")}）");
        }
        // The shown steps range from 20 (40−10−5−5) to 105 (85+10+5+5), so in practice only the
        // upper bound of 100 takes effect.
        score = Math.Clamp(score, 0, 100);
        // 70 and above is high, 45–69 is mid, and below 45 is low.
        string band = score >= 70 ? "high" : score >= 45 ? "mid" : "low";
        return new BramerelCompatibilityThemeScore
        {
            ThemeKey = themeKey,
            ThemeLabel = themeLabel,
            Score = score,
            BandLabel = band switch { "high" => "高め", "mid" => "中程度", _ => "控えめ" },
            IntroText = text.FindRelation("theme", themeKey)?.Text ?? string.Empty,
            BandText = text.FindRelation("band", band)?.Text ?? string.Empty,
            Adjustments = adjustments,
        };
    }

    /// <summary>
    /// Love follows the chart's yong relative, and family accepts either of two relatives. Any
    /// other key yields null, meaning no filter.
    /// </summary>
    static HashSet<Relative>? FocusRelatives(string themeKey, BramerelChart chart)
        => themeKey switch { "love" => [chart.YongShen.YongRelative], "work" => [Relative.Guangui], "friend" => [Relative.Xiongdi], "family" => [Relative.Fumu, Relative.Qicai], _ => null };

    /// <summary>
    /// Zero renders as "+0".
    /// </summary>
    static string Signed(int value) => value < 0 ? $"-{-value}" : $"+{value}";

    /// <summary>
    /// Extends the shared summary with the Shi and Ying relatives, their branch elements and the
    /// relation label.
    /// </summary>
    static string BuildAiSummary(BramerelChart chart, ShiYingRelation relation)
    {
        Line shi = chart.Shi, ying = chart.Ying;
        return BramerelDocumentParts.BuildAiSummary(chart) + $"、世爻 {BramerelGlyphs.Kanji(shi.Relative)} {BramerelDocumentParts.BranchElement(shi.Branch)}・応爻 {BramerelGlyphs.Kanji(ying.Relative)} {BramerelDocumentParts.BranchElement(ying.Branch)}" + "、世応 " + RationaleLabels.ShiYingLabel(relation);
    }
}
