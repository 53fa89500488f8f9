using System.Windows.Controls;
namespace RenreTix.Desktop.Views;
public partial class RuleSetSettingsView : UserControl { public RuleSetSettingsView() { InitializeComponent(); } }
