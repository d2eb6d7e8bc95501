/*
 * Code-behind for a XAML view whose constructor just loads its markup.
 */
namespace Draberia.Views
{
    public partial class ModalConfirmation
    {
        public ModalConfirmation()
        {
            InitializeComponent();
        }
    }
}
