// Part of the stand-in for the Serilog.Sinks.Syslog package, which the registry does not serve:
// only the members that src/Logging/Syslog.cs calls.
using System;
using System.Net.Sockets;
using System.Text;
using Serilog.Core;
using Serilog.Events;

namespace Serilog.Sinks.Syslog
{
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
