/*
 * Holds which report chapters are enabled for the standard and complete layouts, plus an optional
 * custom chapter, and saves them as one JSON file.
 */
using System.Text.Json;

namespace RenreTix.Application.Operations;

/// <summary>章の表示設定。Keyが識別子、Enabledが出力するかどうか。</summary>
public sealed record ReportChapterSetting(string Key, bool Enabled);

/// <summary>章見出しの表示情報。</summary>
public sealed record ReportChapterInfo(string Key, string DisplayName, string Description);

/// <summary>出力帳票の標準/完全それぞれの章設定と任意章本文。</summary>
public sealed record ReportLayoutSettings(
    IReadOnlyList<ReportChapterSetting> StandardChapters,
    IReadOnlyList<ReportChapterSetting> CompleteChapters,
    string CustomChapterTitle,
    string CustomChapterBody);

/// <summary>JSONファイルに章設定を保存する。読み込めない時はnull。</summary>
public sealed class JsonReportLayoutStore : IReportLayoutStore
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    private readonly string _path;

    public JsonReportLayoutStore(string path) => _path = path;

    public ReportLayoutSettings? Load()
    {
        try
        {
            if (!File.Exists(_path)) { return null; }
            var loaded = JsonSerializer.Deserialize<ReportLayoutSettings>(File.ReadAllText(_path), Options);
            // Any failure, including a missing file, unreadable JSON or an absent chapter list,
            // yields null rather than an exception.
            if (loaded is null || loaded.StandardChapters is null || loaded.CompleteChapters is null)
            {
                return null;
            }

            // A missing custom title or body becomes an empty string, so loaded settings never
            // carry null text.
            return loaded with
            {
                CustomChapterTitle = loaded.CustomChapterTitle ?? "",
                CustomChapterBody = loaded.CustomChapterBody ?? ""
            };
        }
        catch
        {
            return null;
        }
    }

    public void Save(ReportLayoutSettings settings)
    {
        // The parent folder is created first so that the first save succeeds.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // The file is written in place, without the temp file that the snapshot store uses.
        File.WriteAllText(_path, JsonSerializer.Serialize(settings, Options));
    }
}
