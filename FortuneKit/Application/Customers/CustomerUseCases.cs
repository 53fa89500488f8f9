namespace FortuneKit.Application.Customers;

public sealed class InitializeCustomerStoreUseCase(ICustomerRepository repository)
{
    public Task ExecuteAsync(CancellationToken cancellationToken = default) => repository.InitializeAsync(cancellationToken);
}

public sealed class SearchCustomersUseCase(ICustomerRepository repository)
{
    public Task<IReadOnlyList<CustomerSummaryDto>> ExecuteAsync(CustomerSearchQuery query, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(query);
        return repository.SearchAsync(query with { Text = query.Text?.Trim() ?? "" }, cancellationToken);
    }
}

public sealed class CreateCustomerUseCase(ICustomerRepository repository)
{
    public async Task<CreateCustomerResult> ExecuteAsync(CreateCustomerRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (string.IsNullOrWhiteSpace(request.DisplayName))
            throw new ArgumentException("氏名を入力してください。", nameof(request));
        var id = await repository.CreateAsync(request with { DisplayName = request.DisplayName.Trim() }, cancellationToken);
        return new CreateCustomerResult(id);
    }
}

public sealed class UpdateCustomerUseCase(ICustomerRepository repository)
{
    public async Task ExecuteAsync(UpdateCustomerRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (string.IsNullOrWhiteSpace(request.DisplayName))
            throw new ArgumentException("氏名を入力してください。", nameof(request));
        if (!await repository.UpdateAsync(request with { DisplayName = request.DisplayName.Trim() }, cancellationToken))
            throw new KeyNotFoundException("顧客が見つかりません: " + request.CustomerId);
    }
}

public sealed class DeleteCustomerUseCase(ICustomerRepository repository)
{
    public async Task ExecuteAsync(string customerId, CancellationToken cancellationToken = default)
    {
        if (!await repository.DeleteAsync(customerId, cancellationToken))
            throw new KeyNotFoundException("顧客が見つかりません: " + customerId);
    }
}

public sealed class CreateReadingSessionUseCase(ICustomerRepository repository)
{
    public Task ExecuteAsync(CreateReadingSessionRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (string.IsNullOrWhiteSpace(request.CustomerId))
            throw new ArgumentException("顧客が指定されていません。", nameof(request));
        return repository.AddReadingSessionAsync(request, cancellationToken);
    }
}

public sealed class ListReadingSessionsUseCase(ICustomerRepository repository)
{
    public Task<IReadOnlyList<ReadingSessionDto>> ExecuteAsync(string customerId, int take, CancellationToken cancellationToken = default)
        => repository.ListReadingSessionsAsync(customerId, take, cancellationToken);
}
