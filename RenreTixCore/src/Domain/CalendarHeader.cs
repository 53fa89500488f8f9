namespace RenreTix.Core.Domain;

/// <summary>
/// Calendar data of the reading, shown alongside the chart for the consultant to read.
/// </summary>
public sealed record CalendarHeader(
    DateTime Moment,
    DayBoundaryMode DayBoundary,
    DateTime EffectiveDate,
    GanZhi Year,
    GanZhi Month,
    GanZhi Day,
    GanZhi Hour,
    IReadOnlyList<Branch> XunKong,
    string? SetsuName,
    DateTime SetsuAt,
    string? NextSetsuName,
    DateTime NextSetsuAt)
{
    /// <summary>Branch of the month pillar.</summary>
    public Branch MonthBranch => Month.Branch;

    /// <summary>Branch of the day pillar.</summary>
    public Branch DayBranch => Day.Branch;
}

/// <summary>One solar-term month span.</summary>
public sealed record MonthSpan(
    GanZhi Pillar,
    string TermName,
    DateTime Start,
    DateTime End);
