using System.Windows.Controls;
namespace RenreTix.Desktop.Views;
public partial class CustomersView : UserControl { public CustomersView() { InitializeComponent(); } }
