/*
 * Builds a compact, content-addressed record of a reading, rebuilds a full reading document from
 * such a record by running the composer again, and keeps records per customer id either in one
 * JSON file or in memory. The id is a hash of every stored input, so both stores skip a record
 * whose id already exists for that customer. Each JSON store operation reads the whole file,
 * changes the map and writes all of it back.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RenreTix.Core.Domain;
using RenreTix.Application.Readings;
using RenreTix.Rulesets;

namespace RenreTix.Application.Operations;

/// <summary>立卦の再現に必要な最小のスナップショット。着卦済みの本文は含めない。</summary>
public sealed record ReadingSnapshot(
    string SnapshotId,
    DateTimeOffset SavedAt,
    DateTime MomentJst,
    IReadOnlyList<int> LineValues,
    string PurposeId,
    string GenderId,
    string ProfileId,
    string Question);

/// <summary>立卦結果から最小限の記録を作る。</summary>
public static class ReadingSnapshotFactory
{
    public static ReadingSnapshot From(BramerelReadingDocument doc, DateTimeOffset savedAt)
    {
        // Line values are kept as their integer enum values, and the restorer casts them back in
        // the same order.
        var values = doc.Cast.Lines.Select(l => (int)l).ToList();
        var purpose = doc.Chart.Purpose.ToString();
        var gender = doc.Chart.Gender.ToString();
        // Every input that defines the reading goes into the key, with the moment in round-trip
        // format and savedAt left out, so the same inputs always give the same id whenever they
        // are saved.
        var key = $"{doc.Header.MomentJst:O}|{string.Join("", values)}|{purpose}|{gender}|{doc.Chart.Profile.Id}|{doc.Subject.Question}";
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))).ToLowerInvariant();
        return new ReadingSnapshot(
            "S-" + hash[..20],
            savedAt,
            doc.Header.MomentJst,
            values,
            purpose,
            gender,
            doc.Chart.Profile.Id,
            doc.Subject.Question);
    }
}

/// <summary>履歴のスナップショットから、再計算した本文を復元する。</summary>
public static class ReadingSnapshotRestorer
{
    // スナップショットの時刻はJSTで保持する。
    private static readonly TimeSpan JstOffset = TimeSpan.FromHours(9);

    public static BramerelReadingDocument ToDocument(
        ReadingSnapshot snapshot,
        BramerelReadingComposer composer,
        string displayName,
        string customerId,
        RulesetProfile fallbackProfile)
    {
        var lines = snapshot.LineValues.Select(v => (LineValue)v).ToArray();
        // If a stored id no longer parses, the out value stays at the enum's default.
        Enum.TryParse(snapshot.PurposeId, out Purpose purpose);
        Enum.TryParse(snapshot.GenderId, out FortuneKit.Domain.Gender gender);
        // An unknown profile id, or the user-defined one, falls back to the caller's profile.
        var profile = RulesetProfilePresets.ById(snapshot.ProfileId) is { } p && p.Id != "USER_DEFINED"
            ? p
            : fallbackProfile;
        // Question may be null after deserialization, and an empty question reaches the cast as
        // null.
        var question = snapshot.Question ?? "";
        // 保存されたJSTの壁時計時刻に、JSTのオフセットを付けて渡す。
        var castAt = new DateTimeOffset(
            DateTime.SpecifyKind(snapshot.MomentJst, DateTimeKind.Unspecified), JstOffset);

        // The stored line values go into the cast request, and the JST moment is passed both as
        // the header time and as the offset-bearing cast moment.
        return composer.Compose(new BramerelReadingRequest(
            displayName,
            customerId,
            gender,
            question,
            purpose,
            snapshot.MomentJst,
            profile,
            null,
            new CastRequest(
                CastMethod.Manual,
                question.Length == 0 ? null : question,
                null,
                null,
                lines,
                castAt)));
    }
}

/// <summary>JSON 1ファイルの立卦記録。一時ファイル経由で更新し、破損はスローする。</summary>
public sealed class JsonReadingSnapshotStore : IReadingSnapshotStore
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private string path;

    public JsonReadingSnapshotStore(string path) => this.path = path;

    public IReadOnlyList<ReadingSnapshot> Load(string customerId)
    {
        var all = ReadAll();
        // A customer with no records gets an empty list rather than null.
        return all.GetValueOrDefault(customerId, new List<ReadingSnapshot>());
    }

    public void Append(string customerId, ReadingSnapshot snapshot)
    {
        var all = ReadAll();
        // The stored list is copied before adding, and a duplicate id returns without writing the
        // file.
        var list = all.TryGetValue(customerId, out var existing) ? new List<ReadingSnapshot>(existing) : new List<ReadingSnapshot>();
        if (list.Any(x => x.SnapshotId == snapshot.SnapshotId)) { return; }
        list.Add(snapshot);
        all[customerId] = list;
        WriteAll(all);
    }

    public void DeleteAll(string customerId)
    {
        var all = ReadAll();
        if (!all.Remove(customerId)) { return; } // 記録が無ければ書き込まない
        WriteAll(all);
    }

    private Dictionary<string, List<ReadingSnapshot>> ReadAll()
    {
        if (!File.Exists(path)) { return new Dictionary<string, List<ReadingSnapshot>>(); }
        // A file that holds JSON null reads as an empty map.
        try { return JsonSerializer.Deserialize<Dictionary<string, List<ReadingSnapshot>>>(File.ReadAllText(path), Options) ?? new(); }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            // Corruption throws instead of reading as empty, so a following Append cannot
            // overwrite the file with only the new record.
            throw new InvalidDataException("立卦記録ファイルを読み込めません。ファイルを保護したまま復旧してください: " + path, ex);
        }
    }

    private void WriteAll(Dictionary<string, List<ReadingSnapshot>> map)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))
            ?? throw new InvalidOperationException("立卦記録の保存先が不正です。"));
        // Text goes to a sibling temp file first and then replaces the target, so a failed write
        // leaves the previous file in place.
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(map, Options));
        File.Move(temp, path, overwrite: true);
    }
}

/// <summary>メモリ上のみの立卦記録。プロセス終了で失われる。</summary>
public sealed class EphemeralReadingSnapshotStore : IReadingSnapshotStore
{
    private readonly Dictionary<string, List<ReadingSnapshot>> _map = new();
    public IReadOnlyList<ReadingSnapshot> Load(string customerId)
        => _map.TryGetValue(customerId, out var l) ? l.ToList() : new List<ReadingSnapshot>();
    public void Append(string customerId, ReadingSnapshot snapshot)
    {
        if (!_map.TryGetValue(customerId, out var l)) { _map[customerId] = l = new List<ReadingSnapshot>(); }
        if (l.All(x => x.SnapshotId != snapshot.SnapshotId)) { l.Add(snapshot); }
    }

    public void DeleteAll(string customerId) => _map.Remove(customerId);
}
