using System.Windows.Controls;
namespace RenreTix.Desktop.Views;
public partial class ToolsView : UserControl { public ToolsView() { InitializeComponent(); } }
