namespace FortuneKit.Presentation.ViewModels;

/// <summary>デザインテーマの選択肢（id と表示名）。</summary>
public sealed record ReportDesignThemeInfo(string Id, string DisplayName);
