/*
 * Loads the practitioner profile from a JSON file. A missing file, malformed JSON or a document
 * that deserializes to null all return the given default profile.
 */
using System.Text.Json;
using FortuneKit.Application.Operations;

namespace FortuneKit.Presentation.Services;

/// <summary>鑑定者の表記を JSON ファイルから読む。ファイルが無い・読めないときは既定の表記。</summary>
public sealed class JsonPractitionerProfileStore(string path, PractitionerProfile defaultProfile) : IPractitionerProfileStore
{
    public PractitionerProfile Load()
    {
        try
        {
            return File.Exists(path) ? JsonSerializer.Deserialize<PractitionerProfile>(File.ReadAllText(path)) ?? defaultProfile : defaultProfile;
        }
        catch (JsonException)
        {
            return defaultProfile;
        }
    }
}
