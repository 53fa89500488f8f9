using System.Windows.Controls;
namespace RenreTix.Desktop.Views;
public partial class MailReadingPackView : UserControl { public MailReadingPackView() { InitializeComponent(); } }
