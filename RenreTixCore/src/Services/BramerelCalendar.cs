/*
 * Turns a moment in Japan time into sexagenary pillars, using a solar-term table loaded once from
 * CSV. The loader parses and sorts all rows, and the calendar keeps them along with the subset of
 * 節 terms that mark month boundaries. Header builds a day pillar from a Julian Day Number, an hour
 * pillar derived from the day stem, a year pillar that turns at 立春, a month pillar from the 節 in
 * force, and the day's void branches. Months walks consecutive 節 rows to list month spans. Both
 * throw when the moment falls outside the loaded table.
 */
namespace RenreTix.Core.Services;

using System.Globalization;
using System.Text;
using RenreTix.Core.Domain;

/// <summary>
/// One CSV row. Longitude is the sun's ecliptic longitude in degrees, and OnsetJst is kept exactly
/// as parsed, with no time-zone conversion.
/// </summary>
internal sealed record SolarTerm24Row(int Year, string TermNameJa, DateTime OnsetJst, int Longitude)
{
    /// <summary>
    /// True for longitudes 15, 45, …, 315, 345, which are the 節 terms that open months; the double
    /// modulo keeps negative inputs non-negative.
    /// </summary>
    public bool IsSetsu => (Longitude % 30 + 30) % 30 == 15;
    /// <summary>
    /// Counts 30-degree steps from 315 (立春), so 315 gives 1, 345 gives 2, 15 gives 3 and 285 gives
    /// 12.
    /// </summary>
    public int MonthNumber => (Longitude - 315 + 360) % 360 / 30 + 1;
}

internal static class SolarTerm24Loader
{
    private static readonly string[] DateTimeFormats =
    [
        "yyyy/M/d H:mm",
        "yyyy/MM/dd HH:mm",
        "yyyy/M/d HH:mm",
        "yyyy/MM/dd H:mm",
    ];

    /// <summary>
    /// Throws on a missing file, on a row with fewer than four fields, on an unparseable number or
    /// date, or when no rows are read; extra fields are ignored.
    /// </summary>
    public static IReadOnlyList<SolarTerm24Row> Load(string csvPath)
    {
        if (!File.Exists(csvPath))
            throw new FileNotFoundException($"Solar term 24 master not found: {csvPath}", csvPath);

        var rows = new List<SolarTerm24Row>();
        // Skip(1) drops the header line, and blank lines are passed over.
        foreach (var line in File.ReadLines(csvPath, Encoding.UTF8).Skip(1))
        {
            if (string.IsNullOrWhiteSpace(line))
                continue;
            // This is a plain comma split, so fields cannot contain quoted commas.
            var fields = line.Split(',');
            if (fields.Length < 4)
                throw new FormatException($"Invalid solar-term-24 row: {line}");

            rows.Add(new SolarTerm24Row(
                int.Parse(fields[0], CultureInfo.InvariantCulture),
                fields[1].Trim(),
                DateTime.ParseExact(fields[2].Trim(), DateTimeFormats, CultureInfo.InvariantCulture, DateTimeStyles.None),
                int.Parse(fields[3], CultureInfo.InvariantCulture)));
        }

        if (rows.Count == 0)
            throw new InvalidOperationException("Solar term 24 master contains no rows.");
        // Sorting by onset lets callers scan forward and stop at the first later row.
        return rows.OrderBy(r => r.OnsetJst).ToList();
    }
}

/// <summary>24-solar-term calendar.</summary>
public sealed class BramerelCalendar : IBramerelCalendar
{
    private readonly IReadOnlyList<SolarTerm24Row> _all;
    /// <summary>
    /// Holds only 節 rows, sorted by onset; all month lookups and spans are built from this list.
    /// </summary>
    private readonly IReadOnlyList<SolarTerm24Row> _setsu;
    private readonly XunKongTable _xunKong;

    public BramerelCalendar(string solarTermCsvPath, BramerelMasters? masters = null)
    {
        _all = SolarTerm24Loader.Load(solarTermCsvPath);
        _setsu = _all.Where(t => t.IsSetsu).OrderBy(t => t.OnsetJst).ToList();
        _xunKong = (masters ?? BramerelMasters.Default).XunKong;
    }

    /// <summary>Full Chinese-calendar header for a specific kanki. Implements IBramerelCalendar.Header.</summary>
    public CalendarHeader Header(DateTime momentJst, DayBoundaryMode dayBoundary)
    {
        // The day pillar follows the effective date, but the hour pillar uses the raw clock time.
        // So 23:30 under LateZiNextDay gets the next day's pillar together with hour index 0.
        var effectiveDate = EffectiveDate(momentJst, dayBoundary);
        var dayPillar = DayPillarOfDate(effectiveDate);
        var hourIndex = HourBranchIndex(momentJst.TimeOfDay);
        // The hour stem restarts from the day stem. Day stem index 0 or 5 gives stem 0 at hour
        // index 0, and index 1 or 6 gives 2, so each day-stem pair shifts the starting stem by
        // two.
        var hourStemIndex = Mod(((int)dayPillar.Stem % 5) * 2 + hourIndex, 10);
        var hourPillar = new GanZhi((Stem)hourStemIndex, (Branch)hourIndex);

        // Subtracting 4 maps 1984 to index 0 of the 60-cycle; EffectiveYear has already moved
        // dates before 立春 into the previous year.
        var yearPillar = GanZhi.FromIndex(Mod(EffectiveYear(momentJst) - 4, 60));
        var prevSetsu = PreviousSetsu(momentJst);
        // The test is strictly later, so a moment exactly at a 節 onset belongs to the month that
        // onset opens.
        var nextSetsu = _setsu.FirstOrDefault(t => t.OnsetJst > momentJst)
            ?? throw new ArgumentOutOfRangeException(nameof(momentJst), "Date is after the setsu master range.");
        var monthPillar = MonthPillar(yearPillar, prevSetsu);

        return new CalendarHeader(
            momentJst, dayBoundary, effectiveDate,
            yearPillar, monthPillar, dayPillar, hourPillar,
            _xunKong.For(dayPillar),
            prevSetsu.TermNameJa, prevSetsu.OnsetJst,
            nextSetsu.TermNameJa, nextSetsu.OnsetJst);
    }

    /// <summary>Date used for the day pillar under each 零時 convention.</summary>
    public DateTime EffectiveDate(DateTime momentJst, DayBoundaryMode dayBoundary) =>
        dayBoundary == DayBoundaryMode.LateZiNextDay && momentJst.Hour >= 23
            ? momentJst.Date.AddDays(1)
            : momentJst.Date;

    /// <summary>Day pillar over a whole calendar date.</summary>
    public GanZhi DayPillarOfDate(DateTime date) =>
        GanZhi.FromIndex((int)((JulianDayNumber(date.Year, date.Month, date.Day) + 49) % 60));

    /// <summary>Month 節気 spans from masters, no exact-kanki dependency.</summary>
    public IReadOnlyList<MonthSpan> Months(DateTime momentJst, int count)
    {
        var start = PreviousSetsu(momentJst);
        // Rows are records, so IndexOf matches by value; start always comes from _setsu, so it is
        // always found.
        var startIndex = _setsu.ToList().IndexOf(start);
        var list = new List<MonthSpan>();
        for (var i = 0; i < count; i++)
        {
            var idx = startIndex + i;
            // Each span needs the following 節 as its end. Near the end of the table the list can
            // therefore be shorter than count, and a count of zero or less gives an empty list.
            if (idx + 1 >= _setsu.Count)
                break;
            var row = _setsu[idx];
            // The year pillar is computed per row, so a span that starts at 立春 already carries the
            // new year's stem.
            var yearPillar = GanZhi.FromIndex(Mod(EffectiveYear(row.OnsetJst) - 4, 60));
            list.Add(new MonthSpan(
                MonthPillar(yearPillar, row),
                row.TermNameJa,
                row.OnsetJst,
                _setsu[idx + 1].OnsetJst));
        }
        return list;
    }

    private static GanZhi MonthPillar(GanZhi yearPillar, SolarTerm24Row setsu)
    {
        var monthNumber = setsu.MonthNumber;
        // Month 1 gets branch index 2, month 11 wraps to 0, and month 12 gives 1.
        var branch = (Branch)Mod(2 + monthNumber - 1, 12);
        var yearStemIndex = (int)yearPillar.Stem % 5;
        // Month 1's stem is yearStem%5*2+2, so year stem index 0 gives 2 and index 1 gives 4; each
        // later month adds one.
        var stem = (Stem)Mod(yearStemIndex * 2 + 2 + monthNumber - 1, 10);
        return new GanZhi(stem, branch);
    }

    private int EffectiveYear(DateTime momentJst)
    {
        // Requires the 立春 row (longitude 315) for the moment's own calendar year. A year missing
        // from the table throws even if the neighbouring years are present.
        var risshun = _all.FirstOrDefault(t => t.Year == momentJst.Year && t.Longitude == 315)
            ?? throw new InvalidOperationException("立春 is missing for " + momentJst.Year + " in the solar-term-24 master.");
        return momentJst < risshun.OnsetJst ? momentJst.Year - 1 : momentJst.Year;
    }

    private SolarTerm24Row PreviousSetsu(DateTime momentJst)
    {
        SolarTerm24Row? candidate = null;
        // A linear scan that keeps the last onset at or before the moment; the sorted order lets
        // it stop at the first later onset.
        foreach (var setsu in _setsu)
        {
            if (setsu.OnsetJst > momentJst)
                break;
            candidate = setsu;
        }
        return candidate ?? throw new ArgumentOutOfRangeException(nameof(momentJst), "Date is before the setsu master range.");
    }

    /// <summary>
    /// Adding one hour makes each branch cover two hours starting at an odd hour: 23:00–00:59 gives
    /// 0, 01:00–02:59 gives 1, and 21:00–22:59 gives 11.
    /// </summary>
    private static int HourBranchIndex(TimeSpan timeOfDay) =>
        Mod((int)Math.Floor((timeOfDay.TotalHours + 1) / 2), 12);

    /// <summary>
    /// Computes the integer Gregorian Julian Day Number. For example, 2000-01-01 gives 2451545, and
    /// DayPillarOfDate adds 49 and takes mod 60 to reach index 54.
    /// </summary>
    private static long JulianDayNumber(int year, int month, int day)
    {
        var a = (14 - month) / 12;
        var y = year + 4800 - a;
        var m = month + 12 * a - 3;
        return day + (153L * m + 2) / 5 + 365L * y + y / 4 - y / 100 + y / 400 - 32045;
    }

    /// <summary>
    /// Returns a non-negative remainder, so Mod(-3, 12) is 9; C#'s % alone would give -3.
    /// </summary>
    private static int Mod(int value, int divisor) => ((value % divisor) + divisor) % divisor;
}
