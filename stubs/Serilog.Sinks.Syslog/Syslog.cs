// Stand-in for the Serilog.Sinks.Syslog package, which the registry does not serve: only the
// members that src/Logging/Syslog.cs calls. It really sends "<PRI>" followed by the rendered
// output template, over UDP, or over TCP with CRLF framing.
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting;
using Serilog.Formatting.Display;
using Serilog.Sinks.Syslog;

namespace Serilog.Sinks.Syslog
{
    public enum Facility
    {
        Local0 = 16
    }

    public enum FramingType
    {
        CRLF
    }

    public enum SyslogFormat
    {
        Local
    }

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

    public class MessageFramer
    {
        private readonly FramingType _framingType;

        public MessageFramer(FramingType framingType)
        {
            _framingType = framingType;
        }

        public string Frame(string message) => _framingType == FramingType.CRLF ? message + "\r\n" : message;
    }

    public class SyslogTcpConfig
    {
        public string Host { get; set; }
        public int Port { get; set; }
        public LocalFormatter Formatter { get; set; }
        public MessageFramer Framer { get; set; }
    }

    internal class SyslogUdpSink : ILogEventSink, IDisposable
    {
        private readonly UdpClient _client = new UdpClient();
        private readonly string _host;
        private readonly int _port;
        private readonly LocalFormatter _formatter;

        internal SyslogUdpSink(string host, int port, LocalFormatter formatter)
        {
            _host = host;
            _port = port;
            _formatter = formatter;
        }

        public void Emit(LogEvent logEvent)
        {
            var bytes = Encoding.UTF8.GetBytes(_formatter.FormatMessage(logEvent));
            _client.Send(bytes, bytes.Length, _host, _port);
        }

        public void Dispose() => _client.Dispose();
    }

    internal class SyslogTcpSink : ILogEventSink, IDisposable
    {
        private readonly SyslogTcpConfig _config;
        private readonly object _lock = new object();
        private TcpClient _client;

        internal SyslogTcpSink(SyslogTcpConfig config)
        {
            _config = config;
        }

        public void Emit(LogEvent logEvent)
        {
            var bytes = Encoding.UTF8.GetBytes(_config.Framer.Frame(_config.Formatter.FormatMessage(logEvent)));
            lock (_lock)
            {
                try
                {
                    if (_client == null || !_client.Connected)
                    {
                        _client?.Dispose();
                        _client = new TcpClient(_config.Host, _config.Port);
                    }
                    _client.GetStream().Write(bytes, 0, bytes.Length);
                }
                catch
                {
                    // The next event opens a new connection.
                    _client?.Dispose();
                    _client = null;
                    throw;
                }
            }
        }

        public void Dispose() => _client?.Dispose();
    }
}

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
