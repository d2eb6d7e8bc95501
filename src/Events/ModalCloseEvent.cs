/*
 * Carries the view model of a modal being closed, typed as object.
 */
namespace Draberia.Events
{
	internal class ModalCloseEvent
	{
		internal ModalCloseEvent(object viewModel)
		{
			ViewModel = viewModel;
		}

		internal object ViewModel { get; }
	}
}
