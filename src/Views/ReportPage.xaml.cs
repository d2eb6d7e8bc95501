/*
 * Code-behind for the report page, which only loads its XAML.
 */
namespace Draberia.Views
{
    public partial class ReportPage
    {
        public ReportPage()
        {
            InitializeComponent();
        }
    }
}
