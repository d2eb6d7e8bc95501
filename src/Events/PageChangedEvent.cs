/*
 * Carries the PageType of a page change, fixed at construction.
 */
using Draberia.Enums;

namespace Draberia.Events
{
	public class PageChangedEvent
	{
		public PageChangedEvent(PageType pageType)
		{
			PageType = pageType;
		}

		public PageType PageType { get; }
	}
}
