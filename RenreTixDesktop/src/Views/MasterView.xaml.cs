using System.Windows.Controls;
namespace RenreTix.Desktop.Views;
public partial class MasterView : UserControl { public MasterView() { InitializeComponent(); } }
