namespace FortuneKit.Application.Practice;

/// <summary>予約と売上の保存先。</summary>
public interface IPracticeRepository
{
    Task InitializeAsync(CancellationToken cancellationToken = default);
    Task<AppointmentDto> CreateAppointmentAsync(CreateAppointmentRequest request, CancellationToken cancellationToken = default);
    /// <summary>予約日時の新しい順に最大 take 件。</summary>
    Task<IReadOnlyList<AppointmentDto>> ListAppointmentsAsync(int take, CancellationToken cancellationToken = default);
    /// <summary>予約日時が from 以上 to 未満の予約の件数と料金合計。</summary>
    Task<(int Count, long Revenue)> SumAsync(DateTimeOffset from, DateTimeOffset to, CancellationToken cancellationToken = default);
}
