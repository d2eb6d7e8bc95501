/*
 * Code-behind for a XAML view; constructing it only loads its markup.
 */
namespace Draberia.Views
{
    public partial class ClientsPage
    {
        public ClientsPage()
        {
            InitializeComponent();
        }
    }
}
