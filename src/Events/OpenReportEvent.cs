/*
 * Event whose ResourceData payload sits in the inherited, publicly settable Value property.
 */
using Draberia.Data;

namespace Draberia.Events
{
	public class OpenReportEvent : ValueEventArgs<ResourceData>
	{
	}
}
