// Part of the stand-in for the Serilog.Sinks.Syslog package, which the registry does not serve:
// only the members that src/Logging/Syslog.cs calls.
// It really sends "<PRI>" followed by the rendered output template, over UDP, or over TCP with
// CRLF framing.
using Serilog.Configuration;
using Serilog.Events;
using Serilog.Formatting.Display;
using Serilog.Sinks.Syslog;

namespace Serilog
{
    public static class SyslogLoggerConfigurationExtensions
    {
        public static LoggerConfiguration TcpSyslog(this LoggerSinkConfiguration loggerSinkConfig, SyslogTcpConfig config,
            LogEventLevel restrictedToMinimumLevel = LogEventLevel.Verbose)
            => loggerSinkConfig.Sink(new SyslogTcpSink(config), restrictedToMinimumLevel);

        public static LoggerConfiguration UdpSyslog(this LoggerSinkConfiguration loggerSinkConfig, string host, int port,
            string appName, SyslogFormat format, string outputTemplate, LogEventLevel restrictedToMinimumLevel)
            => loggerSinkConfig.Sink(new SyslogUdpSink(host, port, new LocalFormatter(Facility.Local0, new MessageTemplateTextFormatter(outputTemplate))),
                restrictedToMinimumLevel);
    }
}
