// Part of the stand-in for the Serilog.Sinks.Syslog package, which the registry does not serve:
// only the members that src/Logging/Syslog.cs calls.
using System.IO;
using Serilog.Events;
using Serilog.Formatting;

namespace Serilog.Sinks.Syslog
{
    /// <summary>
    /// Prefixes the rendered template with the syslog priority (facility * 8 + severity).
    /// </summary>
    public class LocalFormatter
    {
        private readonly Facility _facility;
        private readonly ITextFormatter _templateFormatter;

        public LocalFormatter(Facility facility, ITextFormatter templateFormatter)
        {
            _facility = facility;
            _templateFormatter = templateFormatter;
        }

        public string FormatMessage(LogEvent logEvent)
        {
            using (var writer = new StringWriter())
            {
                _templateFormatter.Format(logEvent, writer);
                return $"<{(int)_facility * 8 + Severity(logEvent.Level)}>{writer}";
            }
        }

        private static int Severity(LogEventLevel level)
        {
            switch (level)
            {
                case LogEventLevel.Fatal: return 2;
                case LogEventLevel.Error: return 3;
                case LogEventLevel.Warning: return 4;
                case LogEventLevel.Information: return 6;
                default: return 7;
            }
        }
    }
}
