/*
 * Code-behind for the first-run page that moves keyboard focus to the Password control.
 */
using System.Windows.Media;

namespace Draberia.Views
{
    public partial class FirstRunPage
    {
        public FirstRunPage()
        {
            InitializeComponent();
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);

            // Runs on each render pass, so focus returns to Password whenever WPF re-renders the
            // page.
            Password.Focus();
        }
    }
}
