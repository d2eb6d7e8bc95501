/*
 * Checks the syslog logger against real loopback sockets: CreateLogger returns a logger that is
 * also kept in Syslog.Logger, and each message goes out as a CEF line behind a syslog priority.
 * Delivery is tested over UDP and over TCP, and a missing server or port must give no logger at
 * all.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Draberia.Enums;
using Draberia.Logging;
using Xunit;

namespace IntegrationTool.Tests
{
    public class SyslogTests
    {
        [Fact]
        public void DeliversTheCefLineOverUdp()
        {
            using (var listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                listener.Client.ReceiveTimeout = 10000;
                var remote = new IPEndPoint(IPAddress.Any, 0);
                var syslog = new Syslog();
                var logger = syslog.CreateLogger("127.0.0.1", ((IPEndPoint)listener.Client.LocalEndPoint).Port, Protocol.UDP);
                // The returned logger is the one stored on the instance, which other code reads
                // through Logger.
                Assert.Same(logger, syslog.Logger);
                logger.Information("1000|User Logged In|5|suser=abc outcome=success");

                var received = Encoding.UTF8.GetString(listener.Receive(ref remote));
                // Priority 134 is facility local0 (16 × 8 = 128) plus severity 6, informational.
                Assert.StartsWith("<134>", received);
                Assert.Contains("CEF:0|Draberia|ValleNex|Version: ", received);
                // The logged text becomes the tail of the CEF line, after the vendor, product and
                // version fields.
                Assert.EndsWith("|1000|User Logged In|5|suser=abc outcome=success", received);
            }
        }

        [Fact]
        public void DeliversCrlfFramedLinesOverTcp()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                var logger = new Syslog().CreateLogger("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, Protocol.TCP, false);
                logger.Warning("1002|User Authentication Failed|7|suser=abc outcome=failure");

                // Pending is checked straight after Warning, so the connection must be opened
                // during that call.
                Assert.True(listener.Pending());
                using (var client = listener.AcceptTcpClient())
                {
                    client.ReceiveTimeout = 10000;
                    var buffer = new byte[4096];
                    int read = client.GetStream().Read(buffer, 0, buffer.Length);
                    var received = Encoding.UTF8.GetString(buffer, 0, read);
                    // Priority 132 is local0 (128) plus severity 4, warning, as Warning was used.
                    Assert.StartsWith("<132>", received);
                    // Over TCP each line is framed by a trailing carriage return and line feed.
                    Assert.EndsWith("|1002|User Authentication Failed|7|suser=abc outcome=failure\r\n", received);
                }
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void NoServerGivesNoLogger()
        {
            var syslog = new Syslog();
            // Without both a server and a port CreateLogger returns null, and Logger stays null.
            Assert.Null(syslog.CreateLogger(null, null, Protocol.TCP));
            Assert.Null(syslog.CreateLogger("127.0.0.1", null, Protocol.UDP));
            Assert.Null(syslog.Logger);
        }
    }
}
