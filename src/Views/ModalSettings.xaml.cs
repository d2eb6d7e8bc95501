/*
 * Code-behind for the settings modal that moves keyboard focus to the Close control.
 */
using System.Windows.Media;

namespace Draberia.Views
{
    public partial class ModalSettings
    {
        public ModalSettings()
        {
            InitializeComponent();
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);

            // Runs on each render pass, so focus returns to Close whenever the modal re-renders.
            Close.Focus();
        }
    }
}
