/*
 * Stand-in for the WPF-UI package (Wpf.Ui.Appearance), which is not served here. It holds only what
 * the program calls: Apply puts the accent colour into the application's resources, under the
 * SystemAccentColor key and as a brush, so any control that names those keys takes the colour. The
 * theme is taken as the real call takes it; the program asks only for Light.
 */
using System.Windows;
using System.Windows.Media;

namespace Wpf.Ui.Appearance;

/// <summary>The theme the accent is applied for.</summary>
public enum ApplicationTheme
{
    Light,
}

public static class ApplicationAccentColorManager
{
    /// <summary>
    /// Sets the accent colour in Application.Current.Resources. With no running application there
    /// are no resources to set, and nothing happens.
    /// </summary>
    public static void Apply(Color systemAccent, ApplicationTheme applicationTheme)
    {
        var resources = System.Windows.Application.Current?.Resources;
        if (resources is null) return;
        resources["SystemAccentColor"] = systemAccent;
        var brush = new SolidColorBrush(systemAccent);
        brush.Freeze();
        resources["SystemAccentColorBrush"] = brush;
    }
}
