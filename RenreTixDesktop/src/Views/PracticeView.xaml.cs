using System.Windows.Controls;
namespace RenreTix.Desktop.Views;
public partial class PracticeView : UserControl { public PracticeView() { InitializeComponent(); } }
