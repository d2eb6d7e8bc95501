/*
 * Code-behind for the add-client modal that moves keyboard focus to the ClientName input.
 */
using System.Windows.Media;

namespace Draberia.Views
{
    public partial class ModalAddClient
    {
        public ModalAddClient()
        {
            InitializeComponent();
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);

            // Runs on each render pass, so focus returns to ClientName whenever the modal
            // re-renders.
            ClientName.Focus();
        }
    }
}
