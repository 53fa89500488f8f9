namespace FortuneKit.Application.Practice;

public sealed record CreateAppointmentRequest(
    string CustomerName,
    DateTimeOffset ScheduledAt,
    int Fee,
    string Theme,
    string Status,
    string Memo);

/// <summary>予約 1 件。Fee は円。</summary>
public sealed record AppointmentDto(
    string AppointmentId,
    string CustomerName,
    DateTimeOffset ScheduledAt,
    int Fee,
    string Theme,
    string Status,
    string Memo);

/// <summary>今月（端末の現地時刻の暦月）・通算の件数と売上、これからの予約件数。</summary>
public sealed record RevenueSummaryDto(int MonthCount, long MonthRevenue, int TotalCount, long TotalRevenue, int UpcomingCount);

/// <summary>ひと月分の件数と売上。Month は "yyyy/MM"。</summary>
public sealed record MonthlyRevenueDto(string Month, int Count, long Revenue);
