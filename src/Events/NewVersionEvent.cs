/*
 * Carries a version string, set at construction and read-only afterward.
 */
namespace Draberia.Events
{
	internal class NewVersionEvent
	{
		internal NewVersionEvent(string version)
		{
			Version = version;
		}

		internal string Version { get; }
	}
}
