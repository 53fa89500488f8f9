namespace FortuneKit.Application.Customers;

/// <summary>顧客と鑑定履歴の保存先。</summary>
public interface ICustomerRepository
{
    Task InitializeAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<CustomerSummaryDto>> SearchAsync(CustomerSearchQuery query, CancellationToken cancellationToken = default);
    Task<string> CreateAsync(CreateCustomerRequest request, CancellationToken cancellationToken = default);
    Task<bool> UpdateAsync(UpdateCustomerRequest request, CancellationToken cancellationToken = default);
    /// <summary>顧客とその鑑定履歴を削除する。</summary>
    Task<bool> DeleteAsync(string customerId, CancellationToken cancellationToken = default);
    Task AddReadingSessionAsync(CreateReadingSessionRequest request, CancellationToken cancellationToken = default);
    /// <summary>新しい順に最大 take 件。</summary>
    Task<IReadOnlyList<ReadingSessionDto>> ListReadingSessionsAsync(string customerId, int take, CancellationToken cancellationToken = default);
}
