using System.Windows.Controls;
namespace RenreTix.Desktop.Views;
public partial class PdfView : UserControl { public PdfView() { InitializeComponent(); } }
