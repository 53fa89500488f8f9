/*
 * The FortuneKit look for a WPF program, put in place before any window opens: the application's
 * resources get the paper background (FortunePaperBrush) that the main window names. When Windows
 * runs in high contrast the skin stays off, so the colours the user chose are kept; IsActive tells
 * the program which, and the program adds its accent only to an active skin.
 */
using System.Windows;
using System.Windows.Media;

namespace FortuneKit.Wpf;

public static class FortuneSkin
{
    public static bool IsActive { get; private set; }

    public static void Apply(System.Windows.Application application)
    {
        if (SystemParameters.HighContrast) return;
        var paper = new SolidColorBrush(Color.FromRgb(0xFB, 0xF8, 0xF1));
        paper.Freeze();
        application.Resources["FortunePaperBrush"] = paper;
        IsActive = true;
    }
}
