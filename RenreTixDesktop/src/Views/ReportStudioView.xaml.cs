using System.Windows.Controls;
namespace RenreTix.Desktop.Views;
public partial class ReportStudioView : UserControl { public ReportStudioView() { InitializeComponent(); } }
