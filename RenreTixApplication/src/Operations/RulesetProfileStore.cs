/*
 * Keeps the user-defined rule-set profile as one JSON file. Load returns null when no file has
 * been saved yet and throws when the file cannot be read; the caller then falls back to a default.
 */
using System.Text.Json;
using RenreTix.Rulesets;

namespace RenreTix.Application.Operations;

/// <summary>ユーザー定義流派の保存先（JSON 1ファイル）。</summary>
public sealed class RulesetProfileStore
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly string _path;

    public RulesetProfileStore(string path) => _path = path;

    public RulesetProfile? Load()
        => File.Exists(_path) ? JsonSerializer.Deserialize<RulesetProfile>(File.ReadAllText(_path), Options) : null;

    public void Save(RulesetProfile profile)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, JsonSerializer.Serialize(profile, Options));
    }
}
