/*
 * Code-behind for a XAML view; constructing it only loads the markup.
 */
namespace Draberia.Views
{
    public partial class ModalEmail
    {
        public ModalEmail()
        {
            InitializeComponent();
        }
    }
}
