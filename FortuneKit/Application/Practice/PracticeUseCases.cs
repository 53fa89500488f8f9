namespace FortuneKit.Application.Practice;

public sealed class InitializePracticeStoreUseCase(IPracticeRepository repository)
{
    public Task ExecuteAsync(CancellationToken cancellationToken = default) => repository.InitializeAsync(cancellationToken);
}

public sealed class CreateAppointmentUseCase(IPracticeRepository repository)
{
    public Task<AppointmentDto> ExecuteAsync(CreateAppointmentRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (string.IsNullOrWhiteSpace(request.CustomerName))
            throw new ArgumentException("予約者名を入力してください。", nameof(request));
        if (request.Fee < 0)
            throw new ArgumentException("料金は 0 円以上で入力してください。", nameof(request));
        return repository.CreateAppointmentAsync(request with { CustomerName = request.CustomerName.Trim() }, cancellationToken);
    }
}

public sealed class ListAppointmentsUseCase(IPracticeRepository repository)
{
    public Task<IReadOnlyList<AppointmentDto>> ExecuteAsync(int take, CancellationToken cancellationToken = default)
        => repository.ListAppointmentsAsync(take, cancellationToken);
}

public sealed class GetRevenueSummaryUseCase(IPracticeRepository repository)
{
    public async Task<RevenueSummaryDto> ExecuteAsync(CancellationToken cancellationToken = default)
    {
        var now = DateTimeOffset.Now;
        var monthStart = PracticeMonths.Start(now, 0);
        var month = await repository.SumAsync(monthStart, PracticeMonths.Start(now, 1), cancellationToken);
        var total = await repository.SumAsync(DateTimeOffset.MinValue, DateTimeOffset.MaxValue, cancellationToken);
        var upcoming = await repository.SumAsync(now, DateTimeOffset.MaxValue, cancellationToken);
        return new RevenueSummaryDto(month.Count, month.Revenue, total.Count, total.Revenue, upcoming.Count);
    }
}

public sealed class GetMonthlyRevenueUseCase(IPracticeRepository repository)
{
    /// <summary>今月を含む直近 months か月分を古い順に返す（予約のない月も 0 件で並ぶ）。</summary>
    public async Task<IReadOnlyList<MonthlyRevenueDto>> ExecuteAsync(int months, CancellationToken cancellationToken = default)
    {
        var now = DateTimeOffset.Now;
        var rows = new List<MonthlyRevenueDto>();
        for (var i = 1 - months; i <= 0; i++)
        {
            var start = PracticeMonths.Start(now, i);
            var sum = await repository.SumAsync(start, PracticeMonths.Start(now, i + 1), cancellationToken);
            rows.Add(new MonthlyRevenueDto(start.ToString("yyyy/MM", System.Globalization.CultureInfo.InvariantCulture), sum.Count, sum.Revenue));
        }
        return rows;
    }
}

internal static class PracticeMonths
{
    /// <summary>now の月から offset か月ずらした月の 1 日 0 時（端末の現地時刻）。</summary>
    public static DateTimeOffset Start(DateTimeOffset now, int offset)
    {
        var first = new DateTime(now.Year, now.Month, 1).AddMonths(offset);
        return new DateTimeOffset(first, TimeZoneInfo.Local.GetUtcOffset(first));
    }
}
