using FortuneKit.Application.Customers;
using FortuneKit.Application.Practice;
using FortuneKit.Data.Customers;
using FortuneKit.Data.Practice;
using FortuneKit.Data.Sqlite;
using FortuneKit.Domain;
using FortuneKit.Security;

namespace RenreTix.Tests.FortuneKit;

public sealed class DataBackupTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("fk-data-").FullName;
    private readonly SqliteConnectionFactory _connections;

    public DataBackupTests() => _connections = new SqliteConnectionFactory(new SqliteDataOptions(DbPath));

    private string DbPath => Path.Combine(_dir, "renretix.db");

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>This month moved by monthOffset, on day at hour (local time).</summary>
    private static DateTimeOffset Local(int monthOffset, int day, int hour) =>
        new(new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1).AddMonths(monthOffset).AddDays(day - 1).AddHours(hour));

    private static string Month(int monthOffset) => Local(monthOffset, 1, 0).ToString("yyyy/MM", System.Globalization.CultureInfo.InvariantCulture);

    [Fact]
    public async Task Customers_CreateSearchRecordSessionsAndDelete()
    {
        var repo = new SqliteCustomerRepository(_connections);
        await new InitializeCustomerStoreUseCase(repo).ExecuteAsync();
        var create = new CreateCustomerUseCase(repo);
        var hanako = (await create.ExecuteAsync(new("山田 花子", "やまだ はなこ", new DateOnly(1990, 4, 1), new TimeOnly(9, 30), Gender.Female, "", ""))).CustomerId;
        await create.ExecuteAsync(new("佐藤 太郎", "さとう たろう", new DateOnly(1985, 1, 2), null, Gender.Male, "", ""));
        await Assert.ThrowsAsync<ArgumentException>(() => create.ExecuteAsync(new(" ", "", default, null, Gender.Unknown, "", "")));

        var search = new SearchCustomersUseCase(repo);
        var byName = Assert.Single(await search.ExecuteAsync(new CustomerSearchQuery("花子", 100, 0)));
        Assert.Equal((hanako, new TimeOnly(9, 30), Gender.Female), (byName.CustomerId, byName.BirthTime!.Value, byName.Gender));
        Assert.Equal("佐藤 太郎", Assert.Single(await search.ExecuteAsync(new CustomerSearchQuery("さとう", 100, 0))).DisplayName);

        var record = new CreateReadingSessionUseCase(repo);
        await record.ExecuteAsync(new(hanako, "SEISHU_ZOSAN", "仕事：転職", "", "", "", "", ""), default);
        await record.ExecuteAsync(new(hanako, "SEISHU_ZOSAN", "恋愛", "", "", "", "", ""), default);
        var sessions = await new ListReadingSessionsUseCase(repo).ExecuteAsync(hanako, 50, default);
        Assert.Equal(["恋愛", "仕事：転職"], sessions.Select(s => s.Theme));
        Assert.Equal("恋愛", (await search.ExecuteAsync(new CustomerSearchQuery("", 100, 0))).Single(r => r.CustomerId == hanako).LastReadingTheme);

        await new DeleteCustomerUseCase(repo).ExecuteAsync(hanako);
        Assert.Equal("佐藤 太郎", Assert.Single(await search.ExecuteAsync(new CustomerSearchQuery("", 100, 0))).DisplayName);
        Assert.Empty(await new ListReadingSessionsUseCase(repo).ExecuteAsync(hanako, 50, default));
    }

    [Fact]
    public async Task Practice_AppointmentsGiveSummaryAndMonthlyRevenue()
    {
        var repo = new SqlitePracticeRepository(_connections);
        await new InitializePracticeStoreUseCase(repo).ExecuteAsync(default);
        var create = new CreateAppointmentUseCase(repo);
        // Last month, the first moment of this month (already past), and next month (still to come).
        await create.ExecuteAsync(new("山田 花子", Local(-1, 3, 12), 8000, "仕事", "予約", ""), default);
        await create.ExecuteAsync(new("佐藤 太郎", Local(0, 1, 0), 5000, "恋愛", "予約", ""), default);
        await create.ExecuteAsync(new("新規予約", Local(1, 10, 12), 3000, "", "予約", ""), default);
        await Assert.ThrowsAsync<ArgumentException>(() => create.ExecuteAsync(new("", Local(0, 1, 0), 0, "", "予約", ""), default));

        Assert.Equal([Local(1, 10, 12), Local(0, 1, 0), Local(-1, 3, 12)], (await new ListAppointmentsUseCase(repo).ExecuteAsync(50, default)).Select(a => a.ScheduledAt));
        Assert.Equal(new RevenueSummaryDto(1, 5000, 3, 16000, 1), await new GetRevenueSummaryUseCase(repo).ExecuteAsync(default));
        Assert.Equal(
            [new MonthlyRevenueDto(Month(-2), 0, 0), new(Month(-1), 1, 8000), new(Month(0), 1, 5000)],
            await new GetMonthlyRevenueUseCase(repo).ExecuteAsync(3, default));
    }

    [Fact]
    public async Task Backup_RestoresSameBytes_RefusesOtherMagicAndChangedFile()
    {
        var repo = new SqliteCustomerRepository(_connections);
        await repo.InitializeAsync();
        await repo.CreateAsync(new("山田 花子", "やまだ はなこ", new DateOnly(1990, 4, 1), null, Gender.Female, "", ""));
        var original = await File.ReadAllBytesAsync(DbPath);

        var service = new EncryptedBackupService(DbPath, new BackupFormat("BRAMEREL_BACKUP_V1"));
        var backupPath = Path.Combine(_dir, "backup.bin");
        new CreateBackupUseCase(service).Execute(backupPath);
        await File.WriteAllBytesAsync(DbPath, [1, 2, 3]);
        var restore = new RestoreBackupUseCase(service);
        restore.Execute(backupPath);
        Assert.Equal(original, await File.ReadAllBytesAsync(DbPath));

        var otherPath = Path.Combine(_dir, "other.bin");
        new EncryptedBackupService(DbPath, new BackupFormat("OTHER_BACKUP_V1")).CreateBackup(otherPath);
        Assert.Contains("形式", Assert.Throws<InvalidDataException>(() => restore.Execute(otherPath)).Message);

        var changed = await File.ReadAllBytesAsync(backupPath);
        changed[^1] ^= 0xFF;
        await File.WriteAllBytesAsync(backupPath, changed);
        Assert.Contains("復号", Assert.Throws<InvalidDataException>(() => restore.Execute(backupPath)).Message);
        Assert.Equal(original, await File.ReadAllBytesAsync(DbPath));
    }
}
