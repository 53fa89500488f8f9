using System.Windows.Controls;
namespace RenreTix.Desktop.Views;
public partial class FortuneView : UserControl { public FortuneView() { InitializeComponent(); } }
