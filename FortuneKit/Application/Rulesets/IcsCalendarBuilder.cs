/*
 * Writes appointments as iCalendar (RFC 5545) text: one VEVENT for each appointment whose local
 * date falls in the window of `days` days from `from`, text values escaped, lines folded at 75
 * octets and ended with CRLF. The namespace is the one BramerelIcsExporter imports.
 */
using System.Globalization;
using System.Text;
using FortuneKit.Application.Practice;

namespace FortuneKit.Application.Rulesets;

/// <summary>予約一覧を iCalendar（.ics）の文字列にする。</summary>
public static class IcsCalendarBuilder
{
    public sealed record BuildResult(string Content, int EventCount);

    public static BuildResult Build(IReadOnlyList<AppointmentDto> appointments, DateOnly from, int days)
    {
        var until = from.AddDays(days);
        var sb = new StringBuilder();
        void Line(string text) => sb.Append(Fold(text)).Append("\r\n");
        Line("BEGIN:VCALENDAR");
        Line("VERSION:2.0");
        Line("PRODID:-//RenreTix//Appointments//JA");
        Line("CALSCALE:GREGORIAN");
        Line("METHOD:PUBLISH");
        var stamp = DateTimeOffset.UtcNow.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
        var count = 0;
        foreach (var a in appointments.OrderBy(x => x.ScheduledAt))
        {
            var day = DateOnly.FromDateTime(a.ScheduledAt.LocalDateTime);
            if (day < from || day >= until) continue;
            count++;
            Line("BEGIN:VEVENT");
            Line("UID:" + Escape(a.AppointmentId) + "@renretix");
            Line("DTSTAMP:" + stamp);
            Line("DTSTART:" + a.ScheduledAt.UtcDateTime.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture));
            Line("SUMMARY:" + Escape($"{a.CustomerName} 様　{a.Theme}"));
            Line("DESCRIPTION:" + Escape($"状態：{a.Status}\n料金：{a.Fee.ToString("N0", CultureInfo.InvariantCulture)}円" + (string.IsNullOrWhiteSpace(a.Memo) ? "" : "\nメモ：" + a.Memo)));
            Line("END:VEVENT");
        }
        Line("END:VCALENDAR");
        return new BuildResult(sb.ToString(), count);
    }

    /// <summary>TEXT 値の \ ; , と改行をエスケープする。</summary>
    private static string Escape(string? s) => (s ?? "").Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,")
        .Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "\\n");

    /// <summary>75 オクテットを超える行を、文字の途中で切らずに CRLF と空白で折り返す。</summary>
    private static string Fold(string line)
    {
        var sb = new StringBuilder();
        var octets = 0;
        foreach (var rune in line.EnumerateRunes())
        {
            var n = rune.Utf8SequenceLength;
            if (octets + n > 75) { sb.Append("\r\n "); octets = 1; }
            sb.Append(rune.ToString());
            octets += n;
        }
        return sb.ToString();
    }
}
