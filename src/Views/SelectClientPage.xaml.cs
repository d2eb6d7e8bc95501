/*
 * Code-behind for the client selection page, which only loads its XAML.
 */
namespace Draberia.Views
{
    public partial class SelectClientPage
    {
        public SelectClientPage()
        {
            InitializeComponent();
        }
    }
}
