using System.Windows.Controls;
namespace RenreTix.Desktop.Views;
public partial class AiView : UserControl { public AiView() { InitializeComponent(); } }
