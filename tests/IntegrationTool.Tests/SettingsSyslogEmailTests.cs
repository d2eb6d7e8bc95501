/*
 * Drives the settings modal against real local endpoints: a loopback UDP listener receives syslog
 * lines, and mail goes to an SMTP server on SMTP_PORT whose messages are read back as files from
 * MAIL_DIR. Each test opens the modal from the deploy page, fills its fields, asks every field for
 * errors the way the bindings would, then reloads the settings from disk. OK must persist each
 * enabled section, clear disabled ones and rebuild the shared syslog logger; the email test also
 * unpacks the zipped CSV attachment from the delivered message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Draberia.Data;
using Draberia.Enums;
using Draberia.Events;
using Draberia.Extensions;
using Draberia.Services;
using Draberia.ViewModels;
using Xunit;

namespace IntegrationTool.Tests
{
    public class SettingsSyslogEmailTests
    {
        /// <summary>
        /// The email test counts and reads files in this folder, so it needs a mail server that
        /// writes each received message there.
        /// </summary>
        private static readonly string MailDir = Environment.GetEnvironmentVariable("MAIL_DIR");
        /// <summary>
        /// Falls back to 2525 when SMTP_PORT is unset; kept as text because the settings modal
        /// takes the port as a string.
        /// </summary>
        private static readonly string SmtpPort = Environment.GetEnvironmentVariable("SMTP_PORT") ?? "2525";

        [Fact]
        public void SettingsOkSavesEachSectionAndOffClearsIt()
        {
            var harness = new Harness();
            harness.AddClient();
            var mainWindow = harness.CreateMainWindow();
            // Port 0 lets the system pick a free port, read back from LocalEndPoint; the 10-second
            // ReceiveTimeout makes Receive throw rather than hang when nothing arrives.
            using (var listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)) { Client = { ReceiveTimeout = 10000 } })
            {
                var settings = OpenSettings(harness, mainWindow);
                settings.IsUseProxyServer = true;
                settings.ProxyServer = "proxy.example";
                settings.ProxyPort = "8080";
                settings.IsRequireCredentials = true;
                settings.ProxyUsername = "proxy-user";
                settings.ProxyPassword = "proxy-pass".ToSecureString();
                settings.IsSyslogEnabled = true;
                settings.SyslogServer = "127.0.0.1";
                settings.SyslogPort = ((IPEndPoint)listener.Client.LocalEndPoint).Port.ToString();
                settings.SyslogProtocol = "UDP";
                FillEmail(settings);

                // 5001 is one past the allowed 1-5000 range and SHORT isn't a valid key, so both
                // fields report errors and OK is disabled.
                settings.QueryLimit = "5001";
                settings.LicenseKey = "SHORT".ToSecureString();
                Assert.Equal("Limit must be an integer in range 1-5000", settings[nameof(settings.QueryLimit)]);
                Assert.Equal("Invalid license key", settings[nameof(settings.LicenseKey)]);
                // Every other field must be free of errors here; AskEveryField exempts QueryLimit
                // and LicenseKey.
                AskEveryField(settings);
                Assert.False(settings.OkCommand.CanExecute(null));

                settings.QueryLimit = "250";
                // Twenty-three characters in five dash-separated groups, a form the license check
                // accepts.
                settings.LicenseKey = "AAAAA-BBBBB-CCCCC-DDDDD".ToSecureString();
                AskEveryField(settings);
                Assert.True(settings.OkCommand.CanExecute(null));
                settings.OkCommand.Execute(null);
                Assert.False(mainWindow.IsModalDisplayed);

                var saved = new SettingsService(harness.Log).GetCurrentClient;
                Assert.Equal(250, saved.QueryLimit);
                Assert.Equal("AAAAA-BBBBB-CCCCC-DDDDD", saved.LicenseKey.ToUnsecureString());
                Assert.Equal("proxy.example", saved.ProxyServer);
                Assert.Equal(8080, saved.ProxyPort);
                Assert.Equal("proxy-pass", saved.ProxyPassword.ToUnsecureString());
                Assert.Equal(Protocol.UDP, saved.SyslogProtocol);
                Assert.Equal("mail-pass", saved.EmailPassword.ToUnsecureString());
                Assert.Equal("soc@example.com", saved.EmailTo);

                // OK recreated the shared syslog logger.
                harness.Syslog.Logger.Information("after settings");
                // The received line starts with the syslog and CEF header, so only its tail is
                // compared.
                Assert.EndsWith("|after settings", Encoding.UTF8.GetString(listener.Receive(ref _any)));
            }

            var off = OpenSettings(harness, mainWindow);
            off.IsUseProxyServer = false;
            off.IsSyslogEnabled = false;
            off.IsEmailEnabled = false;
            AskEveryField(off);
            off.OkCommand.Execute(null);
            var cleared = new SettingsService(harness.Log).GetCurrentClient;
            // Turning a section off clears it, though not to one value: the proxy and email
            // servers become empty strings, the proxy port and syslog server null, and no syslog
            // logger remains.
            Assert.Equal(string.Empty, cleared.ProxyServer);
            Assert.Null(cleared.ProxyPort);
            Assert.Null(cleared.SyslogServer);
            Assert.Equal(string.Empty, cleared.EmailServer);
            Assert.Null(harness.Syslog.Logger);
        }

        [Fact]
        public void SyslogGetsTheTestMessageAndTheLogin()
        {
            var harness = new Harness();
            using (var listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)) { Client = { ReceiveTimeout = 10000 } })
            {
                var client = harness.AddClient();
                client.SyslogServer = "127.0.0.1";
                client.SyslogPort = ((IPEndPoint)listener.Client.LocalEndPoint).Port;
                client.SyslogProtocol = Protocol.UDP;
                var mainWindow = harness.CreateMainWindow();
                var settings = OpenSettings(harness, mainWindow);
                AskEveryField(settings);
                // The fields are asked first, as the UI would, before the test message goes to the
                // listener over UDP.
                settings.TestSyslogCommand.Execute(null);
                Assert.EndsWith("|Test message sent over UDP protocol", Encoding.UTF8.GetString(listener.Receive(ref _any)));
                settings.CancelCommand.Execute(null);

                harness.SignInToDeployPage(mainWindow);
                // Signing in sends CEF event 1000 with the client ID as suser, over the logger
                // built from the stored client settings.
                Assert.EndsWith($"|1000|User Logged In|5|suser={Harness.ClientId} outcome=success", Encoding.UTF8.GetString(listener.Receive(ref _any)));
                mainWindow.ChangeClientCommand.Execute(null);
            }
        }

        [Fact]
        public void ReportsAreMailedAsOneZipOfCsvFiles()
        {
            var harness = new Harness();
            var client = harness.AddClient();
            var mainWindow = harness.CreateMainWindow();
            var settings = OpenSettings(harness, mainWindow);
            FillEmail(settings);
            AskEveryField(settings);
            // Counted before the test email, so exactly one new file proves it was delivered.
            int before = Directory.GetFiles(MailDir).Length;
            settings.TestEmailCommand.Execute(null);
            // The test email is sent in the background and TestEmailMessage is set when it
            // finishes.
            Harness.WaitUntil(() => settings.TestEmailMessage != null);
            Assert.Equal("Test email sent", settings.TestEmailMessage);
            Assert.Equal(before + 1, Directory.GetFiles(MailDir).Length);
            settings.OkCommand.Execute(null);

            var start = new DateTime(2026, 12, 3, 14, 0, 0);
            harness.Reports.SaveJsonReport(Harness.ReportJson(start), Harness.ClientId, "WS-01", "device1", start);
            harness.Reports.SaveJsonReport(Harness.ReportJson(start), Harness.ClientId, "WS-02", "device2", start);
            harness.Reports.DiscoverScanReports();
            var email = new ModalEmailViewModel(harness.Log, harness.EventAggregator, harness.Reports, harness.Settings, harness.Email,
                new List<ReportData>(harness.Reports.ScanReports));
            email.To = "a@b";
            // a@b is rejected, while two addresses separated by a semicolon are accepted below.
            Assert.Equal("Invalid email address", email[nameof(email.To)]);
            email.To = "soc@example.com;lead@example.com";
            Assert.Null(email[nameof(email.To)] ?? email[nameof(email.Cc)] ?? email[nameof(email.Subject)]);
            Assert.True(email.SendEmailCommand.CanExecute(null));
            bool closed = false;
            // The |= latches the flag once this email modal, and not some other one, is closed,
            // which marks the end of the background send.
            harness.EventAggregator.Subscribe<ModalCloseEvent>(e => closed |= e.ViewModel == email);
            email.SendEmailCommand.Execute(null);
            Harness.WaitUntil(() => closed);

            Assert.Equal("Email successfully sent!", email.SendMessage);
            // The zip attachment is built in the reports folder and deleted once sending ends.
            Assert.False(File.Exists(Path.Combine(harness.Reports.ScanReportsFolder, email.Attachment)));
            // The newest file in MailDir is the message just sent.
            string message = File.ReadAllText(Directory.GetFiles(MailDir).OrderBy(File.GetLastWriteTimeUtc).Last());
            Assert.Contains("lead@example.com", message);
            // Captures the base64 body of the MIME part whose Content-Type is application/zip: its
            // header lines run to the first blank line, then the data follows.
            var zipBase64 = Regex.Match(message, @"Content-Type: application/zip[^\r\n]*(\r?\n[^\r\n]+)*\r?\n\r?\n(?<data>[A-Za-z0-9+/=\r\n]+)", RegexOptions.IgnoreCase).Groups["data"].Value;
            // Line breaks inside the base64 body are removed before decoding.
            using (var zip = new ZipArchive(new MemoryStream(Convert.FromBase64String(zipBase64.Replace("\r", "").Replace("\n", "")))))
            {
                // One CSV per report, named by host and scan time; the names are sorted because
                // entry order isn't checked.
                Assert.Equal(new[] { "WS-01_20261203140000.csv", "WS-02_20261203140000.csv" }, zip.Entries.Select(x => x.Name).OrderBy(x => x));
            }

            // With no port stored, the send fails and says so, and the zip is still deleted.
            client.EmailPort = null;
            email.SendEmailCommand.Execute(null);
            // Waits until the command is idle again and has set a message.
            Harness.WaitUntil(() => email.IsIdle && email.SendMessage != null);
            Assert.Equal("Something went wrong. Please check the log file.", email.SendMessage);
            Assert.False(File.Exists(Path.Combine(harness.Reports.ScanReportsFolder, email.Attachment)));
        }

        /// <summary>
        /// Shared endpoint for Receive, which overwrites it with the sender's address.
        /// </summary>
        private static IPEndPoint _any = new IPEndPoint(IPAddress.Any, 0);

        /// <summary>
        /// The settings command is used from the deploy page, so this navigates there first and
        /// returns the modal the command opened.
        /// </summary>
        private static ModalSettingsViewModel OpenSettings(Harness harness, MainWindowViewModel mainWindow)
        {
            harness.EventAggregator.Publish(new PageChangedEvent(PageType.Deploy));
            mainWindow.SettingsCommand.Execute(null);
            return (ModalSettingsViewModel)mainWindow.Modal;
        }

        /// <summary>
        /// Fills every email field with values that reach the local SMTP server without SSL.
        /// </summary>
        private static void FillEmail(ModalSettingsViewModel settings)
        {
            settings.IsEmailEnabled = true;
            settings.EmailServer = "localhost";
            settings.EmailPort = SmtpPort;
            settings.EmailSsl = false;
            settings.EmailUsername = "scanner@example.com";
            settings.EmailPassword = "mail-pass".ToSecureString();
            settings.EmailTo = "soc@example.com";
        }

        /// <summary>
        /// Asks the error of every field, as the bindings do.
        /// </summary>
        private static void AskEveryField(ModalSettingsViewModel settings)
        {
            // Indexed properties are skipped, since the view model's own string indexer would
            // otherwise show up as a property.
            foreach (var property in typeof(ModalSettingsViewModel).GetProperties().Where(x => x.GetIndexParameters().Length == 0))
            {
                // Fails on any property reporting an error, except QueryLimit and LicenseKey,
                // which the first test sets invalid on purpose.
                Assert.Null(settings[property.Name] is string error && property.Name != nameof(settings.QueryLimit) && property.Name != nameof(settings.LicenseKey) ? error : null);
            }
        }
    }
}
