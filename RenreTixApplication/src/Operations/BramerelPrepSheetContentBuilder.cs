/*
 * Builds the input for one appointment's preparation sheet from the appointment, the matched
 * customer, their last reading, session and note. The day-anchor line is built first and is used
 * on both paths. When no customer matched, the result is a new-client sheet with only the
 * appointment fields and, for an ambiguous name, a notice. When a customer matched, a snapshot of
 * the last reading, up to three follow-ups, the last visit and a shortened note are added. If the
 * anchor or the detection fails, the sheet is still produced.
 */
using FortuneKit.Application.Customers;
using FortuneKit.Application.Practice;
using RenreTix.Application.Readings;
using RenreTix.Core.Services;

namespace RenreTix.Application.Operations;

/// <summary>
/// 事前準備シートの本文組み立て（純粋）。状態を持たない。
/// 約束は氏名・日付・時刻とメモだけ（電話番号・住所は使わない＝不要持ち出し防止）。
/// </summary>
public static class BramerelPrepSheetContentBuilder
{
    /// <summary>
    /// The ellipsis comes after the cut, so a 300-character note becomes 220 characters plus "…".
    /// </summary>
    private static string Truncate(string text, int maxLength)
    {
        var trimmed = text.Trim();
        return trimmed.Length <= maxLength ? trimmed : string.Concat(trimmed.AsSpan(0, maxLength), "…");
    }

    /// <param name="isAmbiguousMatch">同姓同名の顧客が複数引っかかったか。顧客なしのシートでその旨を明記する。</param>
    public static PrepSheetAppointmentInput Build(AppointmentDto appointment, CustomerLookup? customer,
        BramerelReadingDocument? lastDocument, DateOnly targetDate, ReadingSessionDto? lastSession, CockpitNoteEntry? lastNote,
        IBramerelEngine engine, IBramerelCalendar calendar, RenreTix.Core.Services.BramerelMasters masters,
        bool isAmbiguousMatch = false)
    {
        // The local time of the appointment decides the calendar day, so a late-evening booking is
        // not moved to the next UTC date.
        var day = DateOnly.FromDateTime(appointment.ScheduledAt.LocalDateTime);

        string? dayAnchor;
        try
        {
            // Any exception from the label lookup or formatting falls through to the catch below.
            var label = BramerelToolLabels.DayOf(day, calendar, masters);
            dayAnchor = $"{day.Year}年{day.Month}月{day.Day}日（{BramerelToolLabels.Weekday(day)}）　日辰 {label.DayPillar}　{label.XunLabel}　旬空 {label.XunKong}　月建 {label.MonthBranch}"
                      + (label.TermNote.Length > 0 ? "　" + label.TermNote : "");
        }
        catch
        {
            dayAnchor = "";   // 資料が読めない年はアンカー行だけ空にする（本文は出す）
        }

        if (customer is null)
        {
            // 既存顧客と突き合わない動線＝前回の立卦・履歴・メモ・追客のない新規扱いのシートを出す。
            return new PrepSheetAppointmentInput(appointment.CustomerName, appointment.ScheduledAt, appointment.Theme,
                appointment.Status, appointment.Memo,
                CalendarLine: dayAnchor,
                Snapshot: null, LastReadingSummary: null, LastCockpitNoteSummary: null,
                RecentChanges: Array.Empty<BramerelFollowUpEvent>(),
                UnmatchedReason: isAmbiguousMatch
                    ? "同姓同名の顧客が複数登録されているため、顧客に紐づく情報（前回の立卦・履歴・メモ・転機）の自動突合を見送りました。顧客管理から対象者を確認してください。"
                    : null);
        }

        BramerelCockpitSnapshot? lastReading = null;
        if (lastDocument is not null) lastReading = BramerelCockpitSnapshotBuilder.Build(lastDocument);

        // Starts empty so that a failed detection leaves a sheet with no follow-ups.
        IReadOnlyList<BramerelFollowUpEvent> followUps = System.Array.Empty<BramerelFollowUpEvent>();
        try
        {
            // Detection counts from targetDate, not from the appointment day, over the full
            // three-month window. Because results are date-sorted, Take(3) keeps the three
            // earliest; with no last document only the birthday can appear.
            followUps = BramerelFollowUpDetector.Detect(engine, calendar, lastDocument, customer.CustomerId, customer.DisplayName, customer.BirthDate, targetDate, BramerelFollowUpDetector.MaxMonths)
                .Take(3).ToList();
        }
        catch
        {
            // 追客検知が落ちても本文は出す（追客なしのシートにする）
        }

        // A matched customer never gets the ambiguity notice.
        return new PrepSheetAppointmentInput(appointment.CustomerName, appointment.ScheduledAt, appointment.Theme,
            appointment.Status, appointment.Memo,
            CalendarLine: dayAnchor,
            Snapshot: lastReading,
            LastReadingSummary: lastSession is null ? null : $"{lastSession.CreatedAt.ToLocalTime():yyyy/MM/dd} {lastSession.Theme}",
            LastCockpitNoteSummary: lastNote is null ? null : Truncate(lastNote.Text, 220),
            RecentChanges: followUps,
            UnmatchedReason: null);
    }

    /// <summary>事前準備シートに要る顧客の名寄せ情報（生年月日＝次の誕生日＋年齢に使う／CustomerId＝誤名寄せ防止用）。</summary>
    public sealed record CustomerLookup(string CustomerId, string DisplayName, DateOnly BirthDate);
}
