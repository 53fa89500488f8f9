/*
 * Fixes this build's edition as Premium and derives edition checks from it, so IsProLevel holds
 * for both Pro and Premium. A record pairs each nav screen with its label and glyph.
 */
using FortuneKit.Licensing;
namespace RenreTix.Presentation.Navigation;

public static class AppEdition
{
    public static FortuneEditionKind Kind { get; } = FortuneEditionKind.Premium;

    public static bool IsPro => Kind == FortuneEditionKind.Pro;

    public static bool IsPremium => Kind == FortuneEditionKind.Premium;

    public static bool IsProLevel => IsPro || IsPremium;
}

public sealed record NavItem(AppScreen Screen, string Label, string Glyph);
