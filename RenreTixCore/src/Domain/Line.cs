/*
 * Immutable record of one chart line, carrying every flag plus its HiddenLine; equality compares
 * all fields by value.
 */
namespace RenreTix.Core.Domain
{
    public sealed record Line(
        int Pos, 
        bool IsYang, 
        bool IsMoving, 
        Stem Stem, 
        Branch Branch, 
        Element Element, 
        Relative Relative, 
        Beast Beast, 
        bool IsShi, 
        bool IsYing, 
        bool IsKong, 
        bool IsYueBreak, 
        bool IsDayBreak, 
        bool IsAnDong,
        HiddenLine Hidden)
    {
        /// <summary>
        /// Built fresh on each read from Stem and Branch, so it always matches them.
        /// </summary>
        public GanZhi GanZhi => new GanZhi(Stem, Branch);
    }
}
