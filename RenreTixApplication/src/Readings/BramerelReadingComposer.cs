/*
 * Turns a reading request into a report document and derives fortune rows from that document's
 * chart. ResolveCast either reuses a supplied cast or asks the engine to cast one, the engine
 * builds the chart, and BramerelDocumentParts expands the chart into independent sections. The
 * fortune path never recasts; it reads the stored chart, takes monthly forecasts from the engine
 * and builds day rows by offsetting the chart's day pillar. Each fortune row's text is looked up
 * by scope ("year", "month", "day"), target ("shi", "yong") and level, and a missing entry becomes
 * an empty string.
 */
using RenreTix.Core.Domain;
using RenreTix.Core.Services;
using RenreTix.Rulesets;
using RenreTix.Text;
using RenreTix.Text.Library;

namespace RenreTix.Application.Readings;

/// <summary>
/// Stateless apart from three injected collaborators, so one instance can compose any number of
/// documents.
/// </summary>
public sealed class BramerelReadingComposer
{
    private readonly IBramerelEngine _engine;
    private readonly BramerelTextRepository _text;
    private readonly BramerelMasters _masters;

    public BramerelReadingComposer(
        IBramerelEngine engine,
        BramerelTextRepository text,
        BramerelMasters? masters = null)
    {
        _engine = engine;
        _text = text;
        // A null masters argument falls back to BramerelMasters.Default, which supplies both the
        // yong shen section and the daily void (kong) lookup.
        _masters = masters ?? BramerelMasters.Default;
    }

    /// <summary>初回生成。卦を決め、盤を構成し、セクションへ展開します。</summary>
    public BramerelReadingDocument Compose(BramerelReadingRequest request)
    {
        // The cast must be settled first, because the engine builds the chart from it together
        // with the moment, purpose, gender and profile.
        var cast = ResolveCast(request);
        var chart = _engine.Build(
            cast,
            request.MomentJst,
            request.Purpose,
            request.Gender,
            request.Profile);

        // Delegates to the three-argument overload, so fresh and prebuilt charts give identically
        // shaped documents.
        return Compose(request, cast, chart);
    }

    /// <summary>
    /// 卦と盤が確定済みの場合に、セクションへの展開だけ行います。
    /// 目的を変える場合は <see cref="BuildChartForPurpose"/> で同じ卦から盤を構成し直してください。
    /// </summary>
    public BramerelReadingDocument Compose(
        BramerelReadingRequest request,
        CastResult cast,
        BramerelChart chart)
    {
        // Purpose is stored by its enum name, and the cast signature comes from the chart rather
        // than from the cast.
        var subject = new BramerelReadingSubject(
            DisplayName: request.DisplayName,
            CustomerId: request.CustomerId,
            MomentJst: request.MomentJst,
            ProfileId: request.Profile.Id,
            PurposeId: request.Purpose.ToString(),
            Gender: request.Gender,
            Question: request.Question,
            CastSignature: chart.CastSignature.Value);

        // Every section is derived from the same chart; only some sections also read the text
        // repository or the masters.
        var document = new BramerelReadingDocument
        {
            Subject = subject,
            Cast = cast,
            Chart = chart,
            Header = BramerelDocumentParts.BuildHeader(chart, cast, request.Question, request.Profile, request.Gender),
            Hexagram = BramerelDocumentParts.BuildHexagram(chart),
            Lines = BramerelDocumentParts.BuildLines(chart, cast),
            ChangedLines = BramerelDocumentParts.BuildChangedLines(chart),
            YongShen = BramerelDocumentParts.BuildYongShen(chart, _masters),
            Strengths = BramerelDocumentParts.BuildStrengths(chart),
            Movement = BramerelDocumentParts.BuildMovement(chart, _text),
            Shape = BramerelDocumentParts.BuildShape(chart, _text),
            Beasts = BramerelDocumentParts.BuildBeasts(chart, _text),
            Timing = BramerelDocumentParts.BuildTiming(chart, _text),
            Purpose = BramerelDocumentParts.BuildPurpose(chart, _text),
            Disclaimer = BramerelDocumentParts.Disclaimer(),
            AiSummary = BramerelDocumentParts.BuildAiSummary(chart),
            // SNS投稿の「テーマ」参考文
            SocialTopicSummary = BramerelDocumentParts.BuildSocialTopic(chart),
        };

        // deep_dive は premium_reading が有効な場合のみ展開する。
        document = document with { DeepDive = PremiumReadingLibrary.Enabled
            ? BramerelDeepDive.BuildReading(chart)
            : [] };

        return document;
    }

    /// <summary>
    /// Reuses the document's stored cast, moment, gender and profile, and swaps only the purpose.
    /// The document itself is left unchanged, so the caller passes the new chart to the
    /// three-argument Compose.
    /// </summary>
    public BramerelChart BuildChartForPurpose(BramerelReadingDocument document, Purpose purpose)
        => _engine.Build(
            document.Cast,
            document.Chart.Header.Moment,
            purpose,
            document.Chart.Gender,
            document.Chart.Profile);

    /// <summary>
    /// Recomputed from the chart on each call, giving the same text that Compose stored in
    /// AiSummary.
    /// </summary>
    public string BuildAiSummary(BramerelReadingDocument document)
        => BramerelDocumentParts.BuildAiSummary(document.Chart);

    public string BuildSocialPostTopicSummary(BramerelReadingDocument document)
        => BramerelDocumentParts.BuildSocialTopic(document.Chart);

    /// <summary>
    /// 12か月＋当月の日別運勢と、指定日の運勢(forecast)を生成します。
    /// 指定日を省略した場合は盤の有効日を用います。
    /// </summary>
    public BramerelFortuneDocument ComposeFortune(
        BramerelReadingRequest request,
        DateTime? targetDate = null)
        => ComposeFortune(Compose(request), targetDate);

    /// <summary>
    /// All dates are truncated to midnight, so the time of day in targetDate or in the chart never
    /// shifts a row.
    /// </summary>
    public BramerelFortuneDocument ComposeFortune(
        BramerelReadingDocument document,
        DateTime? targetDate = null)
    {
        var chart = document.Chart;
        var effective = chart.Header.EffectiveDate.Date;
        var target = (targetDate ?? effective).Date;
        // Yong columns appear only when the yong shen is a separate line from the shi line and a
        // primary exists; otherwise those fields are null or false.
        var includeYong = !chart.YongShen.UsesShi && chart.YongShen.Primary is not null;

        // 12か月。
        var year = _engine.ForecastMonths(chart, 12)
            .Select(m => new BramerelFortuneMonthRow
            {
                MonthLabel = $"{BramerelGlyphs.Kanji(m.Month.Pillar.Branch)}月",
                PeriodLabel =
                    $"{m.Month.Start:yyyy年M月d日}〜{m.Month.End:M月d日}",
                Start = m.Month.Start,
                ShiLevelLabel = LevelLabel(BramerelTextKeys.FortuneLevel(m.ShiLevel5, m.ShiBroken)),
                ShiBroken = m.ShiBroken,
                ShiText = FortuneText("year", "shi",
                    BramerelTextKeys.FortuneLevel(m.ShiLevel5, m.ShiBroken)),
                YongLevelLabel = includeYong && m.YongLevel5 is { } yl
                    ? LevelLabel(BramerelTextKeys.FortuneLevel(yl, m.YongBroken))
                    : null,
                YongBroken = includeYong && m.YongBroken,
                YongText = includeYong && m.YongLevel5 is { } yl2
                    ? FortuneText("year", "yong",
                        BramerelTextKeys.FortuneLevel(yl2, m.YongBroken))
                    : null,
            })
            .ToList();

        // 当月の日別。有効日より前の日は含めない。
        var monthNow = _engine.ForecastMonths(chart, 1)[0].Month;
        // Clamps the daily table to start no earlier than the effective date. For example, a month
        // starting on the 6th with an effective date of the 20th gives rows from the 20th, while
        // an effective date of the 2nd gives rows from the 6th.
        var monthStart = monthNow.Start.Date > effective ? monthNow.Start.Date : effective;
        var month = new List<BramerelFortuneDayRow>();
        // Stops before the date of the month's End, so that date itself gets no row.
        for (var d = monthStart; d < monthNow.End.Date; d = d.AddDays(1))
            month.Add(DayRow(chart, d, "month", includeYong));

        // The month table uses the "month" text scope, while the single target row uses "day", so
        // the same level can read differently.
        return new BramerelFortuneDocument
        {
            Subject = document.Subject,
            Header = document.Header,
            Hexagram = document.Hexagram,
            Year = year,
            Month = month,
            Day = DayRow(chart, target, "day", includeYong),
            Disclaimer = BramerelDocumentParts.Disclaimer(),
        };
    }

    /// <summary>
    /// 任意の暦区間(開始日を含み、終了日を含まない)の日別運勢を1日ずつ生成して返す(日数の上限なし)。
    /// 複数行の表を作る経路はこれを使う。
    /// </summary>
    public IReadOnlyList<BramerelFortuneDayRow> ComposeFortuneDays(
        BramerelReadingDocument document,
        DateTime fromInclusive,
        DateTime toExclusive)
    {
        var chart = document.Chart;
        var includeYong = !chart.YongShen.UsesShi && chart.YongShen.Primary is not null;
        var rows = new List<BramerelFortuneDayRow>();
        // Produces an empty list when toExclusive is on or before fromInclusive. Because there is
        // no cap, a wide range yields one row per day.
        for (var d = fromInclusive.Date; d < toExclusive.Date; d = d.AddDays(1))
            rows.Add(DayRow(chart, d, "month", includeYong));
        return rows;
    }

    /// <summary>1日の行。日辰と世爻・用神の支の関係から構成します。</summary>
    private BramerelFortuneDayRow DayRow(
        BramerelChart chart,
        DateTime date,
        string scope,
        bool includeYong)
    {
        // The day pillar is found by offset from the chart's own day rather than from a calendar.
        // For example, an effective date of the 20th and a date of the 23rd give an offset of 3,
        // so the pillar index is the chart's day index plus 3, and earlier dates give negative
        // offsets.
        var dayOffset = (date.Date - chart.Header.EffectiveDate.Date).Days;
        var pillar = GanZhi.FromIndex(chart.Header.Day.SexagenaryIndex + dayOffset);
        // 当日の干支から空亡を求める。
        var kongBranches = _masters.XunKong.For(pillar);

        var shi = chart.Shi;
        // A null yong here makes every yong field in the row null or false, matching the month
        // table.
        var yong = includeYong ? chart.YongShen.Primary : null;
        var shiEffect = DayEffect(pillar.Branch, shi.Branch);

        return new BramerelFortuneDayRow
        {
            Date = date,
            DateLabel = $"{date:yyyy年M月d日}（{pillar}日）",
            Pillar = pillar.ToString(),
            ShiEffectLabel = shiEffect.Label,
            ShiLevelLabel = LevelLabel(shiEffect.Level),
            ShiKong = kongBranches.Contains(shi.Branch),
            ShiText = FortuneText(scope, "shi", shiEffect.Level),
            YongEffectLabel = yong is null ? null : DayEffect(pillar.Branch, yong.Branch).Label,
            YongLevelLabel = yong is null ? null : LevelLabel(DayEffect(pillar.Branch, yong.Branch).Level),
            YongKong = yong is not null && kongBranches.Contains(yong.Branch),
            YongText = yong is null ? null : FortuneText(scope, "yong", DayEffect(pillar.Branch, yong.Branch).Level),
        };
    }

    /// <summary>日辰と目標の支の関係から、運勢語の効き方を返す。裁きではなく状態語。</summary>
    private static (string Label, string Level) DayEffect(Branch day, Branch target)
    {
        // The checks run in priority order and the first match wins. An identical branch beats a
        // clash, a clash beats a combination, and branch relations beat element relations. For
        // example, a clashing branch is labelled "po" even if its element would otherwise be
        // generated by the day.
        var targetElement = Wuxing.OfBranch(target);
        var dayElement = Wuxing.OfBranch(day);
        if (day == target)
            return ("日辰と同じ支（値日）", "wang");
        if (Wuxing.Chong(day) == target)
            return ("日辰に冲される", "po");
        if (Wuxing.He(day) == target)
            return ("日辰と合する", "wang");
        if (Wuxing.Generates(dayElement) == targetElement)
            return ("日辰に生じられる", "wang");
        if (dayElement == targetElement)
            return ("日辰と比和", "wang");
        if (Wuxing.Overcomes(dayElement) == targetElement)
            return ("日辰に剋される", "ruo");
        if (Wuxing.Generates(targetElement) == dayElement)
            return ("日辰を生ずる（力が洩れる）", "ping");
        // Reached only when none of the earlier relations held, leaving the case where the
        // target's element overcomes the day's.
        return ("日辰を剋する（力を使う）", "ping");
    }

    /// <summary>
    /// Both "po" and "ruo", and any unrecognized level key, fall through to 弱.
    /// </summary>
    private static string LevelLabel(string level) => level switch
    {
        "wang" => "旺",
        "ping" => "平",
        _ => "弱",
    };

    /// <summary>
    /// A missing text entry yields an empty string, never null, so text fields on shi rows are
    /// always non-null.
    /// </summary>
    private string FortuneText(string scope, string target, string level)
        =>
            _text.FindFortune(scope, target, level)?.Text
            ?? string.Empty;

    private CastResult ResolveCast(BramerelReadingRequest request)
    {
        // A precomputed cast takes priority and skips casting entirely, keeping a reading
        // reproducible.
        if (request.Cast is not null) return request.Cast;

        // An explicit CastRequest wins. Otherwise the default is a six-coin cast, with a blank
        // question passed as null.
        var cast = request.CastRequest ?? new CastRequest(
            CastMethod.Coin,
            string.IsNullOrWhiteSpace(request.Question) ? null : request.Question,
            CastAt: new DateTimeOffset(
                DateTime.SpecifyKind(request.MomentJst, DateTimeKind.Unspecified),
                JstOffset));

        return _engine.Cast(cast);
    }

    /// <summary>
    /// Japan Standard Time is UTC+9 and has no daylight saving, so a fixed offset is enough.
    /// </summary>
    private static readonly TimeSpan JstOffset = TimeSpan.FromHours(9);
}

/// <summary>
/// A flat record of display strings and timestamps; every member is required, so an object
/// initializer must set all of them.
/// </summary>
public sealed record BramerelHeaderSection
{
    public required DateTime MomentJst { get; init; }
    public required DateTime EffectiveDate { get; init; }
    public required string YearPillar { get; init; }
    public required string MonthPillar { get; init; }
    public required string DayPillar { get; init; }
    public required string HourPillar { get; init; }
    public required string MonthBranch { get; init; }
    public required string DayBranch { get; init; }
    public required string XunKong { get; init; }
    public required string SetsuName { get; init; }
    public required DateTime SetsuAt { get; init; }
    public required string NextSetsuName { get; init; }
    public required DateTime NextSetsuAt { get; init; }
    public required string DayBoundaryLabel { get; init; }
    public required string ProfileDisplayName { get; init; }
    public required string ProfileSummary { get; init; }
    public required string CastMethodLabel { get; init; }
    public required string Question { get; init; }
    public required string PurposeLabel { get; init; }
    public required string GenderLabel { get; init; }
}
