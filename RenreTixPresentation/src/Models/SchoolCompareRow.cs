namespace RenreTix.Presentation.Models;

/// <summary>학파별 풀이 비교의 한 줄.</summary>
public sealed record SchoolCompareRow(
    string MethodName,
    string DayLine,
    string YongLine,
    string ShiLine,
    string MovingLine,
    string TimingLine,
    string DifferenceMemo,
    bool IsBaseline);
