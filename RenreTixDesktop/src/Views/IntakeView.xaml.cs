using System.Windows.Controls;
namespace RenreTix.Desktop.Views;
public partial class IntakeView : UserControl { public IntakeView() { InitializeComponent(); } }
