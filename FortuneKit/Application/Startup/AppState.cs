using System.Text.Json;
using FortuneKit.Licensing;

namespace FortuneKit.Application.Startup;

/// <summary>起動をまたいで残すアプリの状態。</summary>
public interface IAppStateStore
{
    /// <summary>最後に PDF を保存したフォルダー（未保存なら null）。</summary>
    string? LastPdfFolder { get; }
    void SetLastPdfFolder(string folder);
    bool FirstRunCompleted { get; }
    void MarkFirstRunCompleted();
}

/// <summary>状態を 1 つの JSON ファイルに保存する。壊れたファイルは初期状態として扱う。</summary>
public sealed class JsonAppStateStore(string path) : IAppStateStore
{
    private sealed record State(string? LastPdfFolder, bool FirstRunCompleted);

    public string? LastPdfFolder => Load().LastPdfFolder;
    public bool FirstRunCompleted => Load().FirstRunCompleted;

    public void SetLastPdfFolder(string folder) => Save(Load() with { LastPdfFolder = folder });
    public void MarkFirstRunCompleted() => Save(Load() with { FirstRunCompleted = true });

    private State Load()
    {
        try
        {
            return File.Exists(path) ? JsonSerializer.Deserialize<State>(File.ReadAllText(path)) ?? new(null, false) : new(null, false);
        }
        catch (JsonException)
        {
            return new(null, false);
        }
    }

    private void Save(State state)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
        File.WriteAllText(path, JsonSerializer.Serialize(state));
    }
}

public enum StartupRoute
{
    Diagnostics,
    Activation,
    Dashboard,
}

/// <summary>
/// 起動時の最初の画面。初回起動は診断（一度だけ）、未認証で体験版を許さないなら認証画面、それ以外はダッシュボード。
/// </summary>
public sealed class GetStartupRouteUseCase(IAppStateStore appState, ILicenseManager licenseManager)
{
    public StartupRoute Execute(bool allowTrial)
    {
        if (!appState.FirstRunCompleted)
        {
            appState.MarkFirstRunCompleted();
            return StartupRoute.Diagnostics;
        }
        if (!allowTrial && !licenseManager.GetStatus().IsActivated) return StartupRoute.Activation;
        return StartupRoute.Dashboard;
    }
}
