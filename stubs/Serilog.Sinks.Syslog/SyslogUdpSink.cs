// Part of the stand-in for the Serilog.Sinks.Syslog package, which the registry does not serve:
// only the members that src/Logging/Syslog.cs calls.
using System;
using System.Net.Sockets;
using System.Text;
using Serilog.Core;
using Serilog.Events;

namespace Serilog.Sinks.Syslog
{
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
}
