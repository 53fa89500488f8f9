/*
 * Grades one hexagram line's strength against the month and day of a calendar header. Analyze
 * takes the line's element and reads its five-level grade for the month branch from the injected
 * table. It then builds a list of tagged factors: month and day through AddBranchFactors, then the
 * line's own movement, the other moving lines and the changed line. From the same branches it
 * derives the month-break, day-clash and void flags and projects the grade to three levels. Only
 * the read-only table is kept between calls, so each call stands alone.
 */
using RenreTix.Core.Domain;

namespace RenreTix.Core.Services;

/// <summary>
/// 旺衰分析實作：把月、日、動爻與變爻的作用累積成帶來源的因子列表，
/// 並給出五級與三級旺衰以及旬空資訊。
/// </summary>
public sealed class StrengthAnalyzer : IStrengthAnalyzer
{
    private readonly IWangShuaiTable _table;

    public StrengthAnalyzer(IWangShuaiTable? table = null)
    {
        // A null table falls back to the shared default master table.
        _table = table ?? BramerelMasters.Default.WangShuai;
    }

    /// <summary>某五行在某月支的五級旺衰。</summary>
    public WangShuai5 Level5For(Element lineElement, Branch monthBranch)
        => _table.Get(Wuxing.OfBranch(monthBranch), lineElement);

    /// <summary>5 級 → 3 級的標準投影。月破時強制為「弱」。</summary>
    public static WangShuai3 ToLevel3(WangShuai5 level5, bool yueBreak)
    {
        // A month break overrides the grade, so even Wang becomes Ruo.
        if (yueBreak) return WangShuai3.Ruo;
        return level5 switch
        {
            WangShuai5.Wang => WangShuai3.Wang,
            WangShuai5.Xiang => WangShuai3.Ping,
            _ => WangShuai3.Ruo,
        };
    }

    /// <summary>判定五級旺衰是否屬於衰弱。</summary>
    public static bool IsWeak(WangShuai5 level5)
        => level5 is WangShuai5.Xiu or WangShuai5.Si or WangShuai5.Qiu;

    /// <summary>
    /// Changed is null for a static line. Pos tags this line's own factors and the result.
    /// </summary>
    public Strength Analyze(int pos, Branch branch, bool isMoving,
        IReadOnlyList<(int Pos, Branch Branch)> otherMoving, ChangedLine? changed, CalendarHeader header)
    {
        var element = Wuxing.OfBranch(branch);
        var monthB = header.MonthBranch;
        var dayB = header.DayBranch;
        var level5 = Level5For(element, monthB);

        var factors = new List<StrengthFactor>();
        AddBranchFactors(factors, element, branch, monthB,
            FactorSource.Month, FactorKind.MonthSheng, FactorKind.MonthBi, FactorKind.MonthKe,
            FactorKind.MonthHe, FactorKind.MonthBreak, FactorKind.MonthBing, FactorKind.MonthMu);
        AddBranchFactors(factors, element, branch, dayB,
            FactorSource.Day, FactorKind.DaySheng, FactorKind.DayBi, FactorKind.DayKe,
            FactorKind.DayHe, FactorKind.DayChong, FactorKind.DayBing, FactorKind.DayMu);

        if (isMoving)
            factors.Add(new StrengthFactor(FactorKind.Moving, FactorSource.MovingLine, pos));

        // An other moving line whose element generates this one adds MovingSheng, and one whose
        // element overcomes it adds MovingKe, each tagged with that line's position. Any other
        // line adds nothing.
        foreach (var (pos2, branch2) in otherMoving)
        {
            var e2 = Wuxing.OfBranch(branch2);
            if (Wuxing.Generates(e2) == element)
                factors.Add(new StrengthFactor(FactorKind.MovingSheng, FactorSource.MovingLine, pos2));
            if (Wuxing.Overcomes(e2) == element)
                factors.Add(new StrengthFactor(FactorKind.MovingKe, FactorSource.MovingLine, pos2));
        }

        // Adds one Change factor for each relation of the changed line.
        if (changed is not null)
            foreach (var rel in changed.Relations)
                factors.Add(new StrengthFactor(FactorKind.Change, FactorSource.ChangedLine, pos, rel));

        bool yueBreak = Wuxing.Chong(monthB) == branch;
        bool dayChong = Wuxing.Chong(dayB) == branch;
        bool selfYue = branch == monthB;
        bool selfRi = branch == dayB;
        bool month5WeakOrBreak = IsWeak(level5) || yueBreak;

        // For a static line clashed by the day, exactly one of these flags is true. The clash is
        // suppressed when the month grade is weak or the month breaks, and available otherwise.
        // Both flags are false for a moving line or when there is no day clash.
        bool chongRiSuppressed = !isMoving && dayChong && month5WeakOrBreak;
        bool chongRiAvailable = !isMoving && dayChong && !yueBreak && !IsWeak(level5);

        bool isXunKong = header.XunKong.Contains(branch);
        KongStrength? kongStrength = null;
        if (isXunKong)
        {
            // Strong void needs all five conditions: static, weak or broken in the month, not
            // clashed by the day, and equal to neither the day branch nor the month branch.
            // Failing any one makes it Weak.
            kongStrength = !isMoving && month5WeakOrBreak && !dayChong && !selfRi && !selfYue
                ? KongStrength.Strong
                : KongStrength.Weak;

            factors.Add(new StrengthFactor(FactorKind.XunKong, FactorSource.Xun));
            if (dayChong)
                factors.Add(new StrengthFactor(FactorKind.ChongKong, FactorSource.Day));
            // When the line equals both the day and month branches, a single TianShi factor is
            // added with the Day source.
            if (selfRi || selfYue)
                factors.Add(new StrengthFactor(
                    FactorKind.TianShi,
                    selfRi ? FactorSource.Day : FactorSource.Month));
        }

        var level3 = ToLevel3(level5, yueBreak);

        // These flags repeat the void-only ChongKong and TianShi conditions, so they are false
        // whenever the line is not void.
        var kong = new KongInfo(
            isXunKong,
            kongStrength,
            isXunKong && dayChong,
            isXunKong && (selfRi || selfYue));

        return new Strength(pos, branch, element, level5, level3, factors,
            isMoving, yueBreak, chongRiSuppressed, chongRiAvailable,
            dayChong, selfYue, selfRi, kong);
    }

    /// <summary>
    /// Each test is independent, so one reference can add several factors. For example, when the
    /// reference equals the line's branch, the elements also match, which adds both bi and bing.
    /// </summary>
    private static void AddBranchFactors(
        List<StrengthFactor> factors, Element element, Branch branch, Branch reference, FactorSource source,
        FactorKind sheng, FactorKind bi, FactorKind ke, FactorKind he, FactorKind chong, FactorKind bing, FactorKind mu)
    {
        var refElement = Wuxing.OfBranch(reference);
        if (Wuxing.Generates(refElement) == element)
            factors.Add(new StrengthFactor(sheng, source));
        if (refElement == element)
            factors.Add(new StrengthFactor(bi, source));
        if (Wuxing.Overcomes(refElement) == element)
            factors.Add(new StrengthFactor(ke, source));
        if (Wuxing.He(reference) == branch)
            factors.Add(new StrengthFactor(he, source));
        if (Wuxing.Chong(reference) == branch)
            factors.Add(new StrengthFactor(chong, source));
        if (reference == branch)
            factors.Add(new StrengthFactor(bing, source));
        // This checks the tomb of the line's element against the reference, not the reference's
        // own element.
        if (Wuxing.Mu(element) == reference)
            factors.Add(new StrengthFactor(mu, source));
    }
}
