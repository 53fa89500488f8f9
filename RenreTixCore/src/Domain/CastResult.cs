/*
 * Records one cast and derives from its six lines the changing positions and two line-character
 * keys, primary and transformed.
 */
namespace RenreTix.Core.Domain;

public sealed partial record CastResult(
    CastMethod Method,
    IReadOnlyList<LineValue> Lines,
    long? Seed,
    DateTimeOffset Timestamp,
    string Question = "",
    string Theme = "")
{
    /// <summary>
    /// Positions are 1-based and index Lines[p - 1], so Lines must hold at least six values;
    /// changing first and fourth lines give [1, 4].
    /// </summary>
    public IReadOnlyList<int> ChangingLinePositions =>
        Enumerable.Range(1, 6)
            .Where(p => Lines[p - 1].IsChanging())
            .ToArray();

    public string PrimaryLinesKey => new([.. Lines.Select(l => l.ToLineChar())]);
    public string TransformedLinesKey => new([.. Lines.Select(l => l.ToTransformedLineChar())]);
}
