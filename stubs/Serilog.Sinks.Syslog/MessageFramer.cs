// Part of the stand-in for the Serilog.Sinks.Syslog package, which the registry does not serve:
// only the members that src/Logging/Syslog.cs calls.

namespace Serilog.Sinks.Syslog
{
    public class MessageFramer
    {
        private readonly FramingType _framingType;

        public MessageFramer(FramingType framingType)
        {
            _framingType = framingType;
        }

        public string Frame(string message) => _framingType == FramingType.CRLF ? message + "\r\n" : message;
    }
}
