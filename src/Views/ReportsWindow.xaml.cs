/*
 * Code-behind for the reports window that adds a Ctrl+S shortcut to focus the search box.
 */
using System.Windows.Input;

namespace Draberia.Views
{
    public partial class ReportsWindow
    {
        public ReportsWindow()
        {
            InitializeComponent();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Modifiers must equal Control exactly, so Ctrl+Shift+S does not match; base handling
            // still runs because Handled is not set.
            if (e.KeyboardDevice.Modifiers == ModifierKeys.Control && e.Key == Key.S)
            {
                SearchBox.Focus();
            }

            base.OnKeyDown(e);
        }
    }
}
