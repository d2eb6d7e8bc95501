/*
 * Builds a Serilog logger that sends events to a syslog server over TCP or UDP. Each message uses
 * a CEF-style template carrying the machine name and the assembly version. CreateLogger returns
 * null when the host is blank, when the port is missing, or when the protocol is neither TCP nor
 * UDP. With setAsDefault, that null result is also stored in Logger and replaces any earlier
 * logger. If building fails, Logger is cleared and the exception is rethrown.
 */
using Draberia.Enums;
using Draberia.Interfaces;
using Serilog;
using Serilog.Events;
using Serilog.Formatting.Display;
using Serilog.Sinks.Syslog;
using System;
using System.Reflection;

namespace Draberia.Logging
{
    class Syslog : ISyslog
    {
        /// <summary>
        /// Read once per instance from the executing assembly and embedded in every message header.
        /// </summary>
        private Version _version = Assembly.GetExecutingAssembly().GetName().Version;

        public ILogger Logger { get; private set; }   
        public ILogger CreateLogger(string ipAddress, int? port, Protocol protocol, bool setAsDefault = true)
        {
            ILogger instance = null;

            if (!string.IsNullOrWhiteSpace(ipAddress) && port.HasValue)
            {
                // Doubled braces escape the interpolation, so Timestamp and Message stay Serilog
                // placeholders while the machine name and version are filled in now.
                string template = $"{{Timestamp:yyyy-MM-ddTHH:mm:ssZ}} {Environment.MachineName} CEF:0|Draberia|ValleNex|Version: {_version}|{{Message}}";
                
                try
                {
                    switch (protocol)
                    {
                        case Protocol.TCP:
                          
                            var formatter = new MessageTemplateTextFormatter(template);
                            // Over TCP, each event is formatted in local syslog style under
                            // facility Local0 and terminated with CRLF framing.
                            var config = new SyslogTcpConfig
                            {
                                Host = ipAddress,
                                Port = port.Value,
                                Formatter = new LocalFormatter(Facility.Local0, formatter),
                                Framer = new MessageFramer(FramingType.CRLF)
                            };

                            instance = new LoggerConfiguration()
                                .WriteTo.TcpSyslog(config, restrictedToMinimumLevel: LogEventLevel.Verbose).Enrich.FromLogContext()
                                .CreateLogger();
                            
                            break;
                        case Protocol.UDP:

                            // Over UDP, the same template is passed directly with no app name.
                            instance = new LoggerConfiguration()
                                .WriteTo.UdpSyslog(ipAddress, port.Value, appName: null, format: SyslogFormat.Local, outputTemplate: template, restrictedToMinimumLevel: LogEventLevel.Verbose)
                                .Enrich.FromLogContext()
                                .CreateLogger();
                            
                            break;
                    }
                }
                catch
                {
                    // Logger is cleared here even when setAsDefault is false.
                    this.Logger = null;
                    throw;
                }
            }

            if (setAsDefault)
                this.Logger = instance;

            return instance;
        }
    }
}
