/*
 * A one-second dispatcher timer calls LiveCockpit.Tick on the shell view model while the view is
 * loaded. Unloading stops the timer and runs the cockpit's StopTimerCommand, so no ticks continue.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using RenreTix.Presentation.ViewModels;
namespace RenreTix.Desktop.Views;
public partial class LiveCockpitView : UserControl
{
    private readonly DispatcherTimer _timer;
    public LiveCockpitView() { InitializeComponent(); _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) }; _timer.Tick += (_, _) => (DataContext as ShellViewModel)?.LiveCockpit.Tick(); Loaded += (_, _) => _timer.Start(); Unloaded += (_, _) => { _timer.Stop(); (DataContext as ShellViewModel)?.LiveCockpit.StopTimerCommand.Execute(null); }; }
}
