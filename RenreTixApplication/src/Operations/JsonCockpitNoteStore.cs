/*
 * Keeps each customer's timed notes in one JSON file holding a map from customer id to a list of
 * entries. Every public call reads the whole file, changes the in-memory dictionary and rewrites
 * the whole file; nothing is cached between calls. Entries without an id get one derived from
 * their content on every read. Because of that, ids are stable even before such entries are
 * written back, and Update and Delete can address them.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RenreTix.Application.Operations;

public sealed class JsonCockpitNoteStore : ICockpitNoteStore
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading; changing these
    /// options changes the on-disk format.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private string path;

    public JsonCockpitNoteStore(string path)
    {
        this.path = path;
    }

    /// <summary>
    /// An unknown customer, or a file that does not exist yet, yields an empty list.
    /// </summary>
    public IReadOnlyList<CockpitNoteEntry> Load(string customerId) =>
        ReadAll().GetValueOrDefault(customerId, []);

    public void Append(string customerId, CockpitNoteEntry entry)
    {
        Dictionary<string, List<CockpitNoteEntry>> map = ReadAll();
        // Copies the stored list before adding to it; the entry gets a derived id if its own is
        // blank.
        List<CockpitNoteEntry> list = map.TryGetValue(customerId, out var existing) ? new(existing) : [];
        list.Add(EnsureId(entry));
        map[customerId] = list;
        WriteAll(map);
    }

    public void Update(string customerId, CockpitNoteEntry entry)
    {
        Dictionary<string, List<CockpitNoteEntry>> map = ReadAll();
        if (!map.TryGetValue(customerId, out var list))
        {
            throw new InvalidOperationException("更新対象の鑑定メモが見つかりません。");
        }

        // Re-running EnsureId on entries that already have ids returns them unchanged. Every
        // stored entry therefore has a non-blank id, so an entry passed in with a blank EntryId
        // never matches and throws.
        List<CockpitNoteEntry> normalized = list.Select(EnsureId).ToList();
        int index = normalized.FindIndex(x => x.EntryId == entry.EntryId);
        if (index < 0)
        {
            throw new InvalidOperationException("更新対象の鑑定メモが見つかりません。");
        }

        normalized[index] = EnsureId(entry);
        map[customerId] = normalized;
        WriteAll(map);
    }

    /// <summary>
    /// A missing customer returns without writing. An entryId that matches nothing still rewrites
    /// the file unchanged. Removing the last entry drops the customer key so empty lists are not
    /// kept.
    /// </summary>
    public void Delete(string customerId, string entryId)
    {
        Dictionary<string, List<CockpitNoteEntry>> map = ReadAll();
        if (!map.TryGetValue(customerId, out var list))
        {
            return;
        }
        map[customerId] = list.Select(EnsureId).Where(x => x.EntryId != entryId).ToList();
        if (map[customerId].Count == 0)
        {
            map.Remove(customerId);
        }
        WriteAll(map);
    }

    public void DeleteAll(string customerId)
    {
        Dictionary<string, List<CockpitNoteEntry>> map = ReadAll();
        // Writes only when the customer key actually existed.
        if (!map.Remove(customerId))
        {
            return;
        }
        WriteAll(map);
    }

    /// <summary>
    /// A missing file counts as empty, and a JSON literal null also yields an empty map. Parse, IO
    /// and permission failures are rethrown as InvalidDataException carrying the path, and the file
    /// itself is left as it was.
    /// </summary>
    private Dictionary<string, List<CockpitNoteEntry>> ReadAll()
    {
        if (!File.Exists(path))
        {
            return [];
        }
        try
        {
            var map = JsonSerializer.Deserialize<Dictionary<string, List<CockpitNoteEntry>>>(File.ReadAllText(path), Options) ?? [];
            return map.ToDictionary(pair => pair.Key, pair => pair.Value.Select(EnsureId).ToList());
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            throw new InvalidDataException("鑑定メモファイルを読み込めません。ファイルを保護したまま復旧してください: " + path, ex);
        }
    }

    private void WriteAll(Dictionary<string, List<CockpitNoteEntry>> map)
    {
        // Creates the parent folder before writing; a path whose directory name is null is
        // rejected.
        Directory.CreateDirectory(Path.GetDirectoryName(path) ?? throw new InvalidOperationException("鑑定メモの保存先が不正です。"));
        // Writing a sibling temp file and then moving it over the target means a failure mid-write
        // leaves the previous file in place rather than a truncated one.
        string tempPath = path + ".tmp";
        File.WriteAllText(tempPath, JsonSerializer.Serialize(map, Options));
        File.Move(tempPath, path, overwrite: true);
    }

    /// <summary>
    /// Builds the id as a SHA-256 hash of the timestamp, theme, elapsed seconds and text joined by
    /// '|'. The hash is turned into lowercase hex, and its first 20 characters follow a fixed
    /// prefix. Identical content always gives the same id, so two identical entries without ids
    /// share one, and Delete removes both.
    /// </summary>
    internal static CockpitNoteEntry EnsureId(CockpitNoteEntry entry)
    {
        if (!string.IsNullOrWhiteSpace(entry.EntryId))
        {
            return entry;
        }

        // The round-trip "O" format keeps the offset and full precision, so timestamps that differ
        // only slightly still hash differently.
        string content = $"{entry.SavedAt:O}|{entry.Theme}|{entry.ElapsedSeconds}|{entry.Text}";
        string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(content))).ToLowerInvariant();
        return entry with { EntryId = "N-legacy-" + hash[..20] };
    }
}

/// <summary>メモリ上のみの鑑定メモ。プロセス終了で失われる。</summary>
public sealed class EphemeralCockpitNoteStore : ICockpitNoteStore
{
    private readonly Dictionary<string, List<CockpitNoteEntry>> _map = new();

    public IReadOnlyList<CockpitNoteEntry> Load(string customerId)
        => _map.TryGetValue(customerId, out var l) ? l.ToList() : new List<CockpitNoteEntry>();

    public void Append(string customerId, CockpitNoteEntry entry)
    {
        if (!_map.TryGetValue(customerId, out var l)) { _map[customerId] = l = new List<CockpitNoteEntry>(); }
        l.Add(JsonCockpitNoteStore.EnsureId(entry));
    }

    public void Update(string customerId, CockpitNoteEntry entry)
    {
        var index = _map.TryGetValue(customerId, out var l) ? l.FindIndex(x => x.EntryId == entry.EntryId) : -1;
        if (index < 0) { throw new InvalidOperationException("更新対象の鑑定メモが見つかりません。"); }
        l![index] = JsonCockpitNoteStore.EnsureId(entry);
    }

    public void Delete(string customerId, string entryId)
    {
        if (_map.TryGetValue(customerId, out var l) && l.RemoveAll(x => x.EntryId == entryId) > 0 && l.Count == 0) { _map.Remove(customerId); }
    }

    public void DeleteAll(string customerId) => _map.Remove(customerId);
}
