/*
 * Immutable line value with position, polarity, stem, branch, element and relative only.
 */
namespace RenreTix.Core.Domain
{
    public sealed record StaticLine(int Pos, bool IsYang, Stem Stem, Branch Branch, Element Element, Relative Relative);
}
