/*
 * Code-behind for a XAML view whose constructor only loads its markup.
 */
namespace Draberia.Views
{
    public partial class ModalError
    {
        public ModalError()
        {
            InitializeComponent();
        }
    }
}
