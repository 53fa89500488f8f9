/*
 * Pairs a stem with a branch; the element is derived from the branch alone.
 */
namespace RenreTix.Core.Domain;

public readonly record struct NajiaEntry(Stem Stem, Branch Branch)
{
    public Element Element => Wuxing.OfBranch(Branch);
}
