/*
 * Builds the process-wide Serilog logger, which writes Debug and higher events to a log file
 * beside the executable. CreateLogger assigns the static Log.Logger as well as returning it.
 * Calling it again replaces the global logger and adds another exit handler.
 */
using System.IO;
using Serilog;
using Serilog.Events;
using Serilog.Formatting.Json;

namespace Draberia.Logging
{
    public class LogConfiguration
    {
        private static string _fileLocation = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "vallenex.log");
        
        public static ILogger CreateLogger()
        {
            // Because the rolling interval is Infinite, the file rolls only when it reaches
            // 10485760 bytes (10 MiB), and at most 20 files are kept.
            Log.Logger = new LoggerConfiguration()
                .Enrich.FromLogContext()
                .WriteTo.File(
                    FileLocation,
                    restrictedToMinimumLevel: LogEventLevel.Debug,
                    rollingInterval: RollingInterval.Infinite,
                    retainedFileCountLimit: 20,
                    shared: false,
                    rollOnFileSizeLimit: true,
                    fileSizeLimitBytes: 10485760,
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
                .CreateLogger();

            // Flushing on process exit keeps buffered events from being lost.
            System.AppDomain.CurrentDomain.ProcessExit += (s, e) => Serilog.Log.CloseAndFlush();
            return Log.Logger;
        }

        public static string FileLocation => _fileLocation;
    }
}
