/*
 * Pairs each presentation theme with a label and holds one line row's text columns.
 */
namespace RenreTix.Presentation.ViewModels;

public sealed record PresentationThemeOption(PresentationTheme Theme, string Label);

public sealed record PresentationLineRow(
    string PosLabel,
    string Relative,
    string GanZhi,
    string Beast,
    string Mark,
    string Flags);
