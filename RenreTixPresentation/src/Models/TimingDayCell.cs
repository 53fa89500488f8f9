namespace RenreTix.Presentation.Models;

/// <summary>흐름표의 한 칸.</summary>
public sealed record TimingDayCell(
    int Index,
    DateTime Date,
    string DateLabel,
    string Pillar,
    bool IsCastDay,
    string Marks,
    string Detail);
