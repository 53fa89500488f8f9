using System.Windows.Controls;
namespace RenreTix.Desktop.Views;
public partial class LibraryViewerView : UserControl { public LibraryViewerView() { InitializeComponent(); } }
