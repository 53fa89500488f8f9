using System.Windows.Controls;
namespace RenreTix.Desktop.Views;
public partial class EditorView : UserControl { public EditorView() { InitializeComponent(); } }
