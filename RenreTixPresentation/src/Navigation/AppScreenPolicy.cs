using System.Collections.Generic;

namespace RenreTix.Presentation.Navigation;

/// <summary>
/// 画面の利用可否。Premium 限定の画面は、Premium 版でなければ使えない。
/// </summary>
public static class AppScreenPolicy
{
    /// <summary>Premium 版でのみ使える画面。</summary>
    public static readonly IReadOnlySet<AppScreen> PremiumOnlyScreens = new HashSet<AppScreen>
    {
        AppScreen.ReportStudio,
        AppScreen.LibraryViewer,
        AppScreen.LiveCockpit,
        AppScreen.MailReadingPack,
        AppScreen.PresentationMode,
    };

    /// <summary>現在の版で使えるか。</summary>
    public static bool IsAllowed(AppScreen screen) => AppEdition.IsPremium || !PremiumOnlyScreens.Contains(screen);
}
