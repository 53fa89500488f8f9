using System.Windows.Controls;
namespace RenreTix.Desktop.Views;
public partial class ActivationView : UserControl { public ActivationView() { InitializeComponent(); } }
