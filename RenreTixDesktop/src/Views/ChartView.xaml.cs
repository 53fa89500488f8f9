using System.Windows.Controls;
namespace RenreTix.Desktop.Views;
public partial class ChartView : UserControl { public ChartView() { InitializeComponent(); } }
