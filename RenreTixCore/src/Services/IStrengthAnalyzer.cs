using FortuneKit.Domain;
using RenreTix.Core.Domain;

namespace RenreTix.Core.Services;

/// <summary>
/// 旺衰の判定。
/// </summary>
public interface IStrengthAnalyzer
{
    /// <summary>月令＋日辰＋動爻＋変爻から爻の旺衰を判定する。</summary>
    Strength Analyze(int pos, Branch branch, bool isMoving,
        IReadOnlyList<(int Pos, Branch Branch)> otherMoving,
        ChangedLine? changed, CalendarHeader header);

    /// <summary>月支に対する爻五行の旺相休囚死。</summary>
    WangShuai5 Level5For(Element lineElement, Branch monthBranch);
}
