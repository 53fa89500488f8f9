using System.Windows.Controls;
namespace RenreTix.Desktop.Views;
public partial class DashboardView : UserControl { public DashboardView() { InitializeComponent(); } }
