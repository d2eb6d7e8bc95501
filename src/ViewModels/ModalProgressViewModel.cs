/*
 * Holds no state or commands; its constructor does nothing.
 */
namespace Draberia.ViewModels
{
	internal class ModalProgressViewModel
	{
		public ModalProgressViewModel()
		{

		}
	}
}
