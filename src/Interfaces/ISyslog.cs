/*
 * Declares a Serilog logger plus a factory that builds loggers for an address, optional port and
 * protocol.
 */
using Draberia.Enums;
using Serilog;

namespace Draberia.Interfaces
{
    interface ISyslog
    {
        ILogger Logger { get; }
        ILogger CreateLogger(string ipAddress, int? port, Protocol protocol, bool useAsDefault = true);
    }

}
