/*
 * Code-behind for the progress modal, which only loads its XAML.
 */
namespace Draberia.Views
{
    public partial class ModalProgress
    {
        public ModalProgress()
        {
            InitializeComponent();
        }
    }
}
