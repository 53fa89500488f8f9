/*
 * Lists the screens and edition kinds as enums. With no explicit values, members number from zero
 * in declaration order, so Pro is the default edition.
 */
namespace RenreTix.Presentation.Navigation;

/// <summary>画面識別子（View.cs Screen）。</summary>
public enum AppScreen
{
    FirstRun,
    Activation,
    Dashboard,
    Customers,
    Intake,
    Chart,
    Details,
    Fortune,
    Comparison,
    Compatibility,
    Group,
    Editor,
    Pdf,
    Practice,
    Takujitsu,
    Tools,
    RuleSetSettings,
    Master,
    Settings,
    Ai,
    ReportStudio,
    LibraryViewer,
    LiveCockpit,
    MailReadingPack,
    PresentationMode
}
