using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using RenreTix.Presentation.ViewModels;
namespace RenreTix.Desktop.Views;
public partial class PresentationModeView : UserControl { private readonly DispatcherTimer _timer; public PresentationModeView() { InitializeComponent(); _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) }; _timer.Tick += (_, _) => (DataContext as ShellViewModel)?.Presentation.Tick(); Loaded += (_, _) => _timer.Start(); Unloaded += (_, _) => { _timer.Stop(); (DataContext as ShellViewModel)?.Presentation.StopTimerCommand.Execute(null); }; } }
