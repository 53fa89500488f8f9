/*
 * The main window: the shell view model's menu on the left and the selected screen's view beside
 * it. The screens sit in a tab control without headers, one tab per AppScreen in the enum's order,
 * and the tab follows the shell's SelectedScreen. The command-line checks select a screen with
 * SelectTab and draw the window, never shown, into a PNG with RenderToPng.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using RenreTix.Presentation.Navigation;
using RenreTix.Presentation.ViewModels;

namespace RenreTix.Desktop;

public partial class MainWindow : Window
{
    private readonly ShellViewModel _shell;

    public MainWindow(ShellViewModel shell)
    {
        InitializeComponent();
        _shell = shell;
        DataContext = shell;
        Screens.SelectedIndex = (int)shell.SelectedScreen;
        shell.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ShellViewModel.SelectedScreen)) Screens.SelectedIndex = (int)_shell.SelectedScreen;
        };
    }

    /// <summary>
    /// Selects the screen at that place in AppScreen's order, e.g. 5 for the chart. It goes through
    /// the shell, so a screen the edition or trial does not allow is turned away as in the menu.
    /// </summary>
    public void SelectTab(int index) => _shell.SelectedScreen = (AppScreen)index;

    /// <summary>
    /// Lays the window's content out at the window's width and the given height and writes it as a
    /// PNG, on the window's background. The window does not need to be shown.
    /// </summary>
    public void RenderToPng(string path, double height)
    {
        var size = new Size(double.IsNaN(Width) ? 1280 : Width, height);
        Layout(size);
        // Bindings and layout work queued by the first pass run before the second.
        Dispatcher.Invoke(() => { }, DispatcherPriority.Background);
        Layout(size);

        var bitmap = new RenderTargetBitmap((int)Math.Ceiling(size.Width), (int)Math.Ceiling(size.Height), 96, 96, PixelFormats.Pbgra32);
        var background = new DrawingVisual();
        using (var dc = background.RenderOpen()) dc.DrawRectangle(Background ?? Brushes.White, null, new Rect(size));
        bitmap.Render(background);
        bitmap.Render(Root);

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        var full = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        using var stream = File.Create(full);
        encoder.Save(stream);
    }

    private void Layout(Size size)
    {
        Root.Measure(size);
        Root.Arrange(new Rect(size));
        Root.UpdateLayout();
    }
}
