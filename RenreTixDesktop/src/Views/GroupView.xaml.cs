using System.Windows.Controls;
namespace RenreTix.Desktop.Views;
public partial class GroupView : UserControl { public GroupView() { InitializeComponent(); } }
