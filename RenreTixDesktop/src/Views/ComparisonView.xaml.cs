using System.Windows.Controls;
namespace RenreTix.Desktop.Views;
public partial class ComparisonView : UserControl { public ComparisonView() { InitializeComponent(); } }
