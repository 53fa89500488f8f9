using System.Windows.Controls;
namespace RenreTix.Desktop.Views;
public partial class DetailsView : UserControl { public DetailsView() { InitializeComponent(); } }
