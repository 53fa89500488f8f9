using System.Windows.Controls;
namespace RenreTix.Desktop.Views;
public partial class CompatibilityView : UserControl { public CompatibilityView() { InitializeComponent(); } }
