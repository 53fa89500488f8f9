/*
 * Holds a cast's identifying fields and renders them as a versioned text signature.
 */
namespace RenreTix.Core.Domain;

public sealed record CastSignature(
    CastMethod Method,
    long? Seed,
    IReadOnlyList<LineValue> Lines,
    DateTimeOffset CastAt,
    string Question = "",
    string Theme = "")
{
    /// <summary>
    /// Only method, seed and line values enter the string, so casts differing only in time,
    /// question or theme share a Value; a null seed prints as manual.
    /// </summary>
    public string Value =>
        $"bramerel.v1;method={Method};seed={Seed?.ToString() ?? "manual"};" +
        $"lines={string.Join("", Lines.Select(l => (int)l))}";

    public static CastSignature From(CastResult result) =>
        new(result.Method, result.Seed, result.Lines, result.Timestamp, result.Question, result.Theme);
}
