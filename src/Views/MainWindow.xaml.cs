/*
 * Code-behind for a XAML view; its constructor only loads the markup.
 */
namespace Draberia.Views
{
    public partial class MainWindow
    {
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}
