/*
 * Condenses a reading document into five display strings and a short list of near dates for a
 * summary panel. Build only reads the document's header, hexagram, YongShen, strength and timing
 * parts, so the same document always yields the same snapshot.
 */
namespace RenreTix.Application.Operations;

public sealed record BramerelCockpitTiming(string DateLabel, string Text);

public sealed record BramerelCockpitSnapshot(
    string SubjectLine,
    string HexagramLine,
    string YongLine,
    string StrengthLine,
    string CalendarLine,
    IReadOnlyList<BramerelCockpitTiming> NearTiming);

public static class BramerelCockpitSnapshotBuilder
{
    /// <summary>
    /// Caps NearTiming: with eight timing entries only the first five, in document order, reach the
    /// panel; with fewer, all are kept.
    /// </summary>
    public const int NearTimingCount = 5;

    /// <summary>
    /// 決定的に要約を作る。
    /// </summary>
    public static BramerelCockpitSnapshot Build(Readings.BramerelReadingDocument doc)
    {
        var hdr = doc.Header;
        var hex = doc.Hexagram;
        var subjectLine =
            $"{doc.Subject.DisplayName} 様　{hdr.MomentJst:yyyy年M月d日 H時mm分}の立卦（{hdr.CastMethodLabel}・占的：{hdr.PurposeLabel}）";
        var hexLine =
            $"本卦 {hex.PrimaryName}（{hex.PalaceName}・{hex.GenerationLabel}）"
            + (hex.ChangedName == null ? "　静卦" : $" → 変卦 {hex.ChangedName}")
            + $"　動爻：{hex.MovingLabel}　世＝{Readings.RationaleLabels.PosLabel(hex.ShiPos)}　応＝{Readings.RationaleLabels.PosLabel(hex.YingPos)}";

        // Only the first Yong entry is shown; when the list is empty the line falls back to
        // YongRelative and says it appears neither in the hexagram nor as a hidden line.
        var yong = doc.YongShen.Yong.FirstOrDefault();
        var yongLine = yong is not null
            ? $"用神：{yong.Relative}（{yong.PosLabel}{(yong.IsHidden ? "の伏神" : "")}・{yong.BranchElement}）" +
              (doc.YongShen.UsesShi ? "　※世爻を用神とする占的" : "")
            : $"用神：{doc.YongShen.YongRelative}（卦にも伏神にも現れません）";

        // When Strengths is empty the join yields an empty string, the length pattern fails, and
        // the fixed explanation is used instead.
        var strengthLine = string.Join("　",
                doc.Strengths.Select(s => $"{s.RoleLabel}：{s.Level3Label}（月令：{s.Level5Label}）")) is { Length: > 0 } joined
            ? joined
            : "用神の旺衰は、用神が現れないため表示できません。";

        var calendarLine =
            $"月建 {hdr.MonthBranch}月　日辰 {hdr.DayBranch}日　旬空 {hdr.XunKong}　{hdr.SetsuName}（{hdr.SetsuAt:M月d日}）から{hdr.NextSetsuName}（{hdr.NextSetsuAt:M月d日}）まで";

        var timing = doc.Timing
            .Take(NearTimingCount)
            .Select(t => new BramerelCockpitTiming(t.DateLabel, t.KindLabel + "（" + t.SourceLabel + "）"))
            .ToList();

        return new BramerelCockpitSnapshot(
            subjectLine,
            hexLine,
            yongLine,
            strengthLine,
            calendarLine,
            timing);
    }
}
