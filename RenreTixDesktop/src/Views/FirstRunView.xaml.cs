using System.Windows.Controls;
using RenreTix.Presentation.ViewModels;
namespace RenreTix.Desktop.Views;
public partial class FirstRunView : UserControl { public FirstRunView() { InitializeComponent(); } }
