/*
 * Builds a fixed-size WPF card from the card content, template, colour theme and practitioner
 * profile. Build picks the theme brushes and stacks the title, headline, subheadline, label/value
 * rows, body and footnote in a centred panel. A Viewbox shrinks that panel to fit the upper star
 * row, and the branding footer goes in the auto-height bottom row. Sizes scale from the card width
 * and height, and no font goes below 10.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RenreTix.Application.Operations;
using FortuneKit.Application.Operations;
namespace RenreTix.Desktop.Rendering;

public static class SnsCardElementBuilder
{
    public static FrameworkElement Build(SnsCardContent content, SnsCardTemplateKind template, SnsCardColorThemeKind theme, PractitionerProfile profile, double width, double height)
    {
        var (bg, fg, muted, accent) = ThemeColors(theme, profile);
        // Padding is 7% of the width. For example, a 1080-wide card gets 75.6 on each side, which
        // leaves an inner width of 928.8 for the middle panel.
        var pad = width * 0.07;
        var card = new Grid { Width = width, Height = height, Background = bg, ClipToBounds = true };
        // Row 0 takes whatever height the footer row leaves, so the footer is never squeezed and
        // the content box absorbs any shortage.
        card.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        card.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var inner = width - pad * 2;
        // The middle panel scales down vertically so the profile block stays inside the card
        // even when a page has several rows.
        var middle = new StackPanel { Width = inner, VerticalAlignment = VerticalAlignment.Center };
        // The compact headline size is used only for the TodayDay template with exactly
        // seven rows and a title that starts with the shown prefix.
        var isSummary = template == SnsCardTemplateKind.TodayDay && content.Rows.Count == 7 && content.Title.StartsWith("今週", StringComparison.Ordinal);
        middle.Children.Add(Text(content.Title, width * 0.044, muted, TextAlignment.Center, true));
        // The headline is 7.5% of the width for the summary, 12.5% when it is longer than three
        // characters and 19% otherwise. At width 1080 that gives 81, 135 or 205.2.
        middle.Children.Add(Text(content.Headline, width * (isSummary ? 0.075 : content.Headline.Length > 3 ? 0.125 : 0.19), fg, TextAlignment.Center, true, margin: new Thickness(0, height * 0.020, 0, 0)));
        middle.Children.Add(Text(content.SubHeadline, width * 0.040, accent, TextAlignment.Center, true, margin: new Thickness(0, height * 0.012, 0, height * 0.030)));
        middle.Children.Add(BuildRows(content, fg, muted, accent, width, height));
        // The body and footnote are added only when they hold non-whitespace text, so empty ones
        // leave no margin gap.
        if (!string.IsNullOrWhiteSpace(content.Body))
        {
            middle.Children.Add(Text(content.Body, width * 0.034, fg, TextAlignment.Center, wrap: true, margin: new Thickness(0, height * 0.030, 0, 0)));
        }
        if (!string.IsNullOrWhiteSpace(content.Footnote))
        {
            middle.Children.Add(Text(content.Footnote, width * 0.026, muted, TextAlignment.Center, wrap: true, margin: new Thickness(0, height * 0.020, 0, 0)));
        }

        // DownOnly lets the Viewbox shrink the panel uniformly when the rows or wrapped text
        // overflow row 0, but it never enlarges the panel.
        var middleBox = new Viewbox { Child = middle, Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly, Margin = new Thickness(pad, pad, pad, pad * 0.4) };
        Grid.SetRow(middleBox, 0);
        card.Children.Add(middleBox);
        var footerEl = BuildFooter(profile, fg, muted, pad);
        Grid.SetRow(footerEl, 1);
        card.Children.Add(footerEl);
        return card;
    }

    /// <summary>
    /// The value column is 1.5 times as wide as the label column. Each row sizes to its text, and
    /// long values wrap.
    /// </summary>
    private static FrameworkElement BuildRows(SnsCardContent content, Brush fg, Brush muted, Brush accent, double width, double height)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.5, GridUnitType.Star) });
        for (var i = 0; i < content.Rows.Count; i++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var (labelText, valueText) = content.Rows[i];
            var label = Text(labelText, width * 0.036, muted, TextAlignment.Left, margin: new Thickness(0, height * 0.008, 0, height * 0.008));
            var value = Text(valueText, width * 0.040, fg, TextAlignment.Right, bold: true, wrap: true, margin: new Thickness(0, height * 0.008, 0, height * 0.008));
            Grid.SetRow(label, i); Grid.SetColumn(label, 0);
            Grid.SetRow(value, i); Grid.SetColumn(value, 1);
            grid.Children.Add(label); grid.Children.Add(value);
            // A divider shares the grid row of its entry and draws only a bottom border, so it
            // separates entries and never follows the last one.
            if (i < content.Rows.Count - 1)
            {
                var divider = new Border { BorderBrush = muted, BorderThickness = new Thickness(0, 0, 0, 1), Opacity = 0.35 };
                Grid.SetRow(divider, i); Grid.SetColumnSpan(divider, 2);
                grid.Children.Add(divider);
            }
        }
        return grid;
    }

    /// <summary>
    /// Ink uses the profile's accent colour as its background. Any unlisted theme gets the
    /// white default.
    /// </summary>
    private static (Brush Bg, Brush Fg, Brush Muted, Brush Accent) ThemeColors(SnsCardColorThemeKind theme, PractitionerProfile profile) => theme switch
    {
        SnsCardColorThemeKind.Ink => (Brush(profile.AccentColorHex, 31, 42, 48), Brushes.White, Brush(185, 194, 202), Brush(227, 201, 138)),
        SnsCardColorThemeKind.Kinari => (Brush(243, 235, 221), Brush(31, 36, 48), Brush(124, 115, 99), Brush(138, 90, 30)),
        _ => (Brushes.White, Brush(31, 36, 48), Brush(107, 114, 128), Brush(31, 78, 92))
    };

    private static SolidColorBrush Brush(byte r, byte g, byte b) => new(Color.FromRgb(r, g, b));
    private static SolidColorBrush Brush(string hex, byte fr, byte fg, byte fb)
    {
        // Any conversion failure is caught and replaced by the fallback RGB colour.
        try { return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)); }
        catch { return Brush(fr, fg, fb); }
    }

    private static FrameworkElement BuildFooter(PractitionerProfile profile, Brush fg, Brush muted, double pad)
    {
        var panel = new StackPanel { Margin = new Thickness(pad, 0, pad, pad) };
        panel.Children.Add(new Border { BorderBrush = muted, BorderThickness = new Thickness(0, 1, 0, 0), Opacity = 0.4, Margin = new Thickness(0, 0, 0, 10) });
        // A full-width space separates the brand from the name. When the name is blank, only the
        // brand is shown.
        var line = string.IsNullOrWhiteSpace(profile.PractitionerName) ? profile.Brand : $"{profile.Brand}　{profile.PractitionerName}";
        panel.Children.Add(Text(line, 28, fg, TextAlignment.Center, bold: true));
        return panel;
    }

    /// <summary>
    /// Fonts below 10 are raised to 10. For example, a footnote on a 300-wide card would be 7.8 and
    /// becomes 10.
    /// </summary>
    private static TextBlock Text(string text, double fontSize, Brush foreground, TextAlignment alignment, bool bold = false, bool wrap = false, Thickness? margin = null) => new()
    {
        Text = text,
        FontSize = Math.Max(10, fontSize),
        Foreground = foreground,
        TextAlignment = alignment,
        HorizontalAlignment = HorizontalAlignment.Stretch,
        FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
        TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
        Margin = margin ?? new Thickness(0)
    };
}
