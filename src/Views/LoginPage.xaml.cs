/*
 * Code-behind for the login page that moves keyboard focus to the Password control.
 */
using System.Windows.Media;

namespace Draberia.Views
{
    public partial class LoginPage
    {
        public LoginPage()
        {
            InitializeComponent();
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);

            // Runs on each render pass, so focus returns to Password whenever the page re-renders.
            Password.Focus();
        }
    }
}
