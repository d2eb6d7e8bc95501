// Part of the stand-in for the Serilog.Sinks.Syslog package, which the registry does not serve:
// only the members that src/Logging/Syslog.cs calls.

namespace Serilog.Sinks.Syslog
{
    public enum Facility
    {
        Local0 = 16
    }
}
