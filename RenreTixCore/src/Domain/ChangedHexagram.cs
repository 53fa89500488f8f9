namespace RenreTix.Core.Domain;

/// <summary>Line of the derived hexagram.</summary>
public sealed record ChangedLine(
    int Pos,
    bool IsYang,
    bool IsMoving,
    Stem Stem,
    Branch Branch,
    Element Element,
    Relative Relative,
    IReadOnlyList<ChangeRelation> Relations,
    bool IsKong,
    bool IsYueBreak)
{
    /// <inheritdoc cref="Core.Domain.GanZhi" />
    public GanZhi GanZhi => new(Stem, Branch);
}

/// <summary>Derived hexagram (transform).</summary>
public sealed record ChangedHexagram(
    Hexagram Hexagram,
    IReadOnlyList<ChangedLine> Lines)
{
    /// <summary>Only the transforming lines, in yao order.</summary>
    public IEnumerable<ChangedLine> MovingLines => Lines.Where(l => l.IsMoving);
}
