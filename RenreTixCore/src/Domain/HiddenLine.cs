/*
 * Immutable value for the line held in Line.Hidden, adding FlyRelation and Strength.
 */
namespace RenreTix.Core.Domain
{
    public sealed record HiddenLine(
        Relative Relative, 
        Stem Stem, 
        Branch Branch, 
        Element Element, 
        FlyRelation FlyRelation, 
        Strength Strength);
}
