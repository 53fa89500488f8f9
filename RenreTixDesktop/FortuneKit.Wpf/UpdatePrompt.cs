/*
 * Checks for a newer version in the background once the main window is up. The version manifest's
 * address is a setting: update.json beside the program, {"ManifestUrl": "..."}. With no setting the
 * check does nothing. The manifest is {"ProductId", "Version", "DownloadUrl", "Notes"}; a manifest
 * for another product is ignored. A newer version than the running program is announced over the
 * owner window, and so is being up to date when showIfLatest is set. An unreachable or unreadable
 * manifest stays quiet.
 */
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Windows;

namespace FortuneKit.Wpf;

public static class UpdatePrompt
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private sealed record UpdateSettings(string? ManifestUrl);

    private sealed record UpdateManifest(string? ProductId, string? Version, string? DownloadUrl, string? Notes);

    public static void StartBackgroundCheck(Window owner, string productId, bool showIfLatest)
    {
        var current = Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0);
        _ = Task.Run(async () =>
        {
            try
            {
                var settingsPath = Path.Combine(AppContext.BaseDirectory, "update.json");
                if (!File.Exists(settingsPath)) return;
                var url = JsonSerializer.Deserialize<UpdateSettings>(File.ReadAllText(settingsPath), Json)?.ManifestUrl;
                if (string.IsNullOrWhiteSpace(url)) return;

                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                var manifest = JsonSerializer.Deserialize<UpdateManifest>(await http.GetStringAsync(url), Json);
                if (manifest is null || !string.Equals(manifest.ProductId, productId, StringComparison.OrdinalIgnoreCase)
                    || !Version.TryParse(manifest.Version, out var latest)) return;

                string message;
                if (latest > current)
                    message = $"新しい版 {latest} があります（お使いの版は {current}）。\n{manifest.DownloadUrl}\n\n{manifest.Notes}".TrimEnd();
                else if (showIfLatest)
                    message = $"お使いの版（{current}）は最新です。";
                else
                    return;
                await owner.Dispatcher.InvokeAsync(() =>
                    MessageBox.Show(owner, message, "更新の確認", MessageBoxButton.OK, MessageBoxImage.Information));
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or IOException
                                           or UriFormatException or InvalidOperationException or NotSupportedException)
            {
                // 確認できないときは何も出さない。
            }
        });
    }
}
