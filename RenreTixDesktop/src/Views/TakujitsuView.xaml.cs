using System.Windows.Controls;
namespace RenreTix.Desktop.Views;
public partial class TakujitsuView : UserControl { public TakujitsuView() { InitializeComponent(); } }
