/*
 * Wires the program's real services, view models and event aggregator as the app does, on a
 * settings file and reports folder cleared for each test. Tests sign in through the select-client
 * page, poll shared state with WaitUntil, and answer dialogs through RecordingDialogService. Tests
 * must not run in parallel: the settings file and reports folder sit at fixed paths, and
 * SerialContext keeps its callback chain in static fields. Background work and the test thread
 * touch the view models at the same time, so assertions must come after a WaitUntil rather than
 * straight after a command.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Draberia.Data;
using Draberia.Enums;
using Draberia.Events;
using Draberia.Extensions;
using Draberia.Interfaces;
using Draberia.Logging;
using Draberia.Services;
using Draberia.ViewModels;
using Serilog;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IntegrationTool.Tests
{
    /// <summary>
    /// Joins the program's real classes as App does, on a fresh settings file and reports folder.
    /// The stand-in API server is at API_SERVER (the README's test command starts it).
    /// </summary>
    internal class Harness
    {
        internal const string ClientId = "0123456789abcdef0123456789abcdef";
        /// <summary>
        /// The secret contains +, =, &amp; and /, which are special in form encoding, so signing in
        /// only works if the secret is encoded correctly.
        /// </summary>
        internal const string Secret = "Secret+Secret=Secret&Secret/Secret/+0001";
        /// <summary>
        /// This value is host:port with no scheme, and it is stored as the client's server.
        /// </summary>
        internal static readonly string ApiServer = Environment.GetEnvironmentVariable("API_SERVER") ?? "localhost:44321";

        /// <summary>
        /// A logger built with no sinks, so log calls go nowhere.
        /// </summary>
        internal readonly ILogger Log = new LoggerConfiguration().CreateLogger();
        internal readonly Syslog Syslog = new Syslog();
        internal readonly EventAggregator EventAggregator = new EventAggregator();
        internal readonly RecordingDialogService Dialogs = new RecordingDialogService();
        internal readonly SettingsService Settings;
        internal readonly ScanReportsService Reports;
        internal readonly EmailService Email;

        internal Harness()
        {
            // BackgroundWorker events come one at a time, as on the UI thread.
            SynchronizationContext.SetSynchronizationContext(new SerialContext());
            // The old settings file must be deleted before SettingsService is built, so the
            // service starts from its defaults.
            File.Delete(SettingsService.SettingsFile);
            Settings = new SettingsService(Log);
            Reports = new ScanReportsService(Log);
            Email = new EmailService(Log);
            // The folder path is read from the service, so it can only be cleared after the
            // service is built.
            if (Directory.Exists(Reports.ScanReportsFolder))
            {
                Directory.Delete(Reports.ScanReportsFolder, true);
            }
        }

        internal MainWindowViewModel CreateMainWindow()
        {
            WpfStandIn.Register();
            return new MainWindowViewModel(Log, Syslog, EventAggregator, Settings, Dialogs, Reports, Email, null);
        }

        /// <summary>
        /// Adds a client of the stand-in's file, pointing at the stand-in, and makes it current.
        /// </summary>
        internal ClientData AddClient(string clientId = ClientId, string secret = Secret, string name = "Test client")
        {
            // The server is only added if it is missing, so calling AddClient more than once still
            // leaves one entry.
            if (!Settings.Servers.Contains(ApiServer))
            {
                Settings.Servers.Add(ApiServer);
            }

            var client = new ClientData { ClientName = name, ClientId = clientId, Secret = secret.ToSecureString(), Server = ApiServer };
            Settings.Settings.Clients.Add(client);
            Settings.Settings.LastClientName = name;
            return client;
        }

        /// <summary>
        /// Signs in through the select-client page, as the user does, and waits for the deploy
        /// page to load the hosts.
        /// </summary>
        internal DeployPageViewModel SignInToDeployPage(MainWindowViewModel mainWindow)
        {
            // This moves the main window to the select-client page, whose LoginCommand is then run
            // as the user would.
            EventAggregator.Publish(new PageChangedEvent(PageType.SelectClient));
            ((SelectClientPageViewModel)mainWindow.CurrentView).LoginCommand.Execute(null);
            // Hosts load in the background, so the wait lasts until the page is idle with at least
            // one row.
            WaitUntil(() => mainWindow.CurrentView is DeployPageViewModel deploy && deploy.IsIdle && deploy.Resources.Count > 0);
            return (DeployPageViewModel)mainWindow.CurrentView;
        }

        /// <summary>
        /// The condition is checked every 50 ms on the test thread, and the Assert fails the test
        /// once time runs out. The default of 20 seconds allows about 400 checks.
        /// </summary>
        internal static void WaitUntil(Func<bool> condition, int seconds = 20)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "Timed out waiting");
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// A report of one host with two threats, the second without a clean time.
        /// </summary>
        internal static string ReportJson(DateTime start) => $@"{{
  ""applicationVersion"": ""4.6.0"", ""dbSDKUpdatePackageVersion"": ""1.0.900"", ""detectionDateTime"": ""{start.AddMinutes(3):s}"",
  ""loggedOnUserName"": ""alice"", ""os"": ""Windows 10"", ""threatsDetected"": 2,
  ""sourceDetails"": {{ ""objectsScanned"": 1500, ""scanStartTime"": ""{start:s}"", ""scanEndTime"": ""{start.AddDays(1).AddHours(1).AddMinutes(2).AddSeconds(3):s}"", ""scanOptions"": {{ ""scanType"": ""threat"" }} }},
  ""threats"": [
    {{ ""threatName"": ""Trojan.Agent"", ""mainTrace"": {{ ""cleanAction"": ""quarantine"", ""cleanResult"": ""ok"", ""cleanTime"": ""{start.AddMinutes(5):s}"",
       ""objectType"": ""file"", ""objectPath"": ""C:\\Users\\alice\\a, \""b\"".exe"", ""objectMD5"": ""md5a"", ""objectSha256"": ""sha256a"" }} }},
    {{ ""threatName"": ""PUP.Optional"", ""mainTrace"": {{ ""cleanAction"": ""none"", ""cleanResult"": ""skipped"", ""cleanTime"": null,
       ""objectType"": ""registry"", ""objectPath"": ""HKLM\\Software\\Pup"", ""objectMD5"": ""md5b"", ""objectSha256"": ""sha256b"" }} }}
  ]
}}";

        /// <summary>
        /// Post chains each callback onto the previous one with ContinueWith, so callbacks run one
        /// at a time, in order, on pool threads. A callback that throws does not stop later ones,
        /// because the continuations run whatever the earlier task's result.
        /// </summary>
        private class SerialContext : SynchronizationContext
        {
            private static readonly object _gate = new object();
            /// <summary>
            /// These fields are static, so the order holds across every instance and every Harness
            /// in the process.
            /// </summary>
            private static Task _last = Task.CompletedTask;

            public override void Post(SendOrPostCallback callback, object state)
            {
                lock (_gate)
                {
                    _last = _last.ContinueWith(_ =>
                    {
                        // Inside the callback, this context is set as current, so work it starts
                        // posts back here too.
                        SetSynchronizationContext(this);
                        callback(state);
                    });
                }
            }
        }
    }

    /// <summary>
    /// Dialogs answered by the test: records each call and returns the paths the test sets.
    /// </summary>
    internal class RecordingDialogService : IDialogService
    {
        /// <summary>
        /// Entries are kept in call order, as "SaveFile:" plus the file name, "BrowseFile" or
        /// "OpenReportsWindow", and tests compare them in that order.
        /// </summary>
        internal readonly List<string> Calls = new List<string>();
        internal string BrowseResult;
        internal string SaveResult;

        public string BrowseFile(string filter, string title, string directory)
        {
            Calls.Add(nameof(BrowseFile));
            return BrowseResult;
        }

        public string SaveFile(string filter, string title, string directory, string fileName)
        {
            Calls.Add(nameof(SaveFile) + ":" + fileName);
            return SaveResult;
        }

        public void OpenReportsWindow() => Calls.Add(nameof(OpenReportsWindow));
    }
}
