namespace RenreTix.Presentation.Models;

/// <summary>고객앱 도착 알림</summary>
public sealed record CustomerAlert(string DisplayName, string When, string Detail);

/// <summary>풀이 보관함의 한 줄</summary>
public sealed record ReadingHistoryRow(string When, string Theme, string RuleSet);

/// <summary>판단 근거 원장의 한 단계</summary>
public sealed record RationaleStep(string Stage, string Basis);
