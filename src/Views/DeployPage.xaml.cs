/*
 * Code-behind for the deploy page that keeps a text box scrolled to its newest text.
 */
using System.Windows.Controls;

namespace Draberia.Views
{
    public partial class DeployPage
    {
        public DeployPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The sender must be a TextBox, or the cast throws.
        /// </summary>
        private void TextChangedEventHandler(object sender, TextChangedEventArgs args)
        {
            ((TextBox)sender).ScrollToEnd();
        }
    }
}
