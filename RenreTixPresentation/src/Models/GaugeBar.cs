namespace RenreTix.Presentation.Models;

/// <summary>게이지 막대 한 줄. 역할, 대상, 단계 표기와 비율, 요인과 표지.</summary>
public sealed record GaugeBar(
    string RoleLabel,
    string SubjectLabel,
    string LevelLabel,
    string Level5Label,
    double Ratio,
    IReadOnlyList<string> Factors,
    IReadOnlyList<string> Flags,
    bool IsAbsent);
