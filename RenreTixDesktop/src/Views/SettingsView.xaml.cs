using System.Windows.Controls;
namespace RenreTix.Desktop.Views;
public partial class SettingsView : UserControl { public SettingsView() { InitializeComponent(); } }
