/*
 * Runs the RotateStoryboard resource while the control is visible and stops it when the control is
 * hidden, driven by IsVisibleChanged.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace Draberia.Views
{
    public partial class LoadingAnimation : UserControl
    {
        private readonly Storyboard _storyBoard;

        public LoadingAnimation()
        {
            InitializeComponent();

            // TryFindResource returns null if the resource is missing, and the handler then does
            // nothing.
            _storyBoard = TryFindResource("RotateStoryboard") as Storyboard;

            IsVisibleChanged += VisibilityChanged;
        }

        private void VisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (_storyBoard is null)
                return;

            // NewValue carries the new visibility as a boxed bool, and true starts the rotation.
            if (!(e.NewValue is null) && (bool) e.NewValue)
            {
                _storyBoard.Begin();
                _storyBoard.Resume();
            }
            else
            {
                _storyBoard.Stop();
            }
        }
    }
}
