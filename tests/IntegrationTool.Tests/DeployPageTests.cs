using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Draberia.Enums;
using Draberia.Events;
using Draberia.Extensions;
using Draberia.ViewModels;
using Xunit;

namespace IntegrationTool.Tests
{
    public class DeployPageTests
    {
        /// <summary>
        /// One fixed time is used both to save the report and to check LastScanned, so the two must
        /// match exactly.
        /// </summary>
        private static readonly DateTime Scanned = new DateTime(2026, 12, 12, 8, 15, 30);

        [Fact]
        public void HostsDetectionsExportAndReports()
        {
            var harness = new Harness();
            harness.AddClient();
            // The report is saved before the main window exists, so the page can find it when it
            // first loads the hosts.
            harness.Reports.SaveJsonReport(Harness.ReportJson(Scanned), Harness.ClientId, "WS-ONLINE", "d0000000000000000000000000000001", Scanned);
            var mainWindow = harness.CreateMainWindow();
            var deploy = harness.SignInToDeployPage(mainWindow);

            Assert.Equal(new[] { "WS-ONLINE", "WS-CONTAINED", "WS-OFFLINE" }, deploy.Resources.Select(x => x.HostName));
            var online = deploy.Resources[0];
            Assert.Equal("10.0.0.11", online.LocalIp);
            Assert.Equal(1, online.Critical);
            Assert.Equal(1, online.High);
            // The total is the Critical and High detections added together: 1 + 1 = 2.
            Assert.Equal(2, online.TotalDetections);
            Assert.Equal(new DateTime(2026, 12, 9, 9, 0, 0), online.FirstDetectTime.ToUniversalTime());
            Assert.Equal(new DateTime(2026, 12, 11, 11, 0, 0), online.LastDetectTime.ToUniversalTime());
            Assert.Equal("alice (1), bob (1)", online.DetectionsByUsers);
            Assert.Equal(Scanned, online.LastScanned);
            var contained = deploy.Resources[1];
            Assert.True(contained.IsContained);
            Assert.Equal(0, contained.TotalDetections);
            Assert.False(contained.HasLastScanned);
            Assert.Equal(1, deploy.Resources[2].Low);

            online.IsChecked = true;
            deploy.Resources[2].IsChecked = true;
            harness.Dialogs.SaveResult = Path.GetTempFileName();
            deploy.ExportDetectionsCommand.Execute(null);
            // The two checked rows hold three detections between them (two on WS-ONLINE, one Low
            // on WS-OFFLINE), and the file must have four lines.
            Assert.Equal(4, File.ReadAllLines(harness.Dialogs.SaveResult).Length);
            // GetTempFileName has already created a file at SaveResult, so a path beneath it
            // cannot be written. The export must then show a ModalErrorViewModel, which the next
            // line closes.
            harness.Dialogs.SaveResult = Path.Combine(harness.Dialogs.SaveResult, "unwritable.csv");
            deploy.ExportDetectionsCommand.Execute(null);
            ((ModalErrorViewModel)mainWindow.Modal).OkCommand.Execute(null);

            harness.EventAggregator.Subscribe<OpenReportEvent>(e => harness.Dialogs.Calls.Add("OpenReportEvent:" + e.Value.HostName));
            deploy.OpenReportCommand.Execute(online);
            // Skip(2) passes over the two SaveFile calls made by the exports above.
            Assert.Equal(new[] { "OpenReportsWindow", "OpenReportEvent:WS-ONLINE" }, harness.Dialogs.Calls.Skip(2));

            mainWindow.ChangeClientCommand.Execute(null);
        }

        [Fact]
        public void ScansFailOnTheLicenceQueueOfflineAndStop()
        {
            var harness = new Harness();
            harness.AddClient("fedcba9876543210fedcba9876543210", "SecretSecretSecretSecretSecretSecret0002", "Scan client")
                .LicenseKey = "AAAAA-BBBBB-CCCCC-DDDDD".ToSecureString();
            var mainWindow = harness.CreateMainWindow();
            var deploy = harness.SignInToDeployPage(mainWindow);
            var online = deploy.Resources.Single(x => x.HostName == "WS-ONLINE");

            // The first scan uploads the three scripts; the stand-in's licence server refuses.
            online.IsChecked = true;
            deploy.ScanCommand.Execute(null);
            Harness.WaitUntil(() => online.ScanStatus == StatusType.Failed);
            // Each of the three scripts is named after the client id, and each must be uploaded
            // exactly once.
            Assert.Equal(3, Regex.Matches(deploy.Output, "Uploading the script fedcba9876543210fedcba9876543210_(Scan|Status|Stop)").Count);
            Assert.Contains("license could not be activated", online.ErrorScanData.FormattedErrors);
            Assert.Contains("WS-ONLINE: Scan failed: The license could not be activated", deploy.Output);
            Assert.False(online.IsMbbrScanTaskStarted);

            // The scripts are ready for this page, so nothing is uploaded again.
            deploy.Output = null;
            deploy.ScanCommand.Execute(null);
            // The row is already Failed from the first run, so waiting on ScanStatus would return
            // at once. The wait is on fresh output text instead.
            Harness.WaitUntil(() => deploy.Output?.Contains("WS-ONLINE: Scan failed") == true);
            Assert.DoesNotContain("Uploading", deploy.Output);
            Assert.DoesNotContain("Deleting", deploy.Output);

            online.IsChecked = false;
            var offline = deploy.Resources.Single(x => x.HostName == "WS-OFFLINE");
            offline.IsChecked = true;
            deploy.ScanCommand.Execute(null);
            Harness.WaitUntil(() => offline.ScanStatus == StatusType.Scheduled);
            Assert.True(offline.OfflineQueued);
            Assert.NotNull(offline.OfflineQueuedExpiration);

            // The followed row stays in place of its reloaded copy, so no second follower starts.
            deploy.RefreshCommand.Execute(null);
            Harness.WaitUntil(() => deploy.IsIdle && deploy.Resources.Count == 3);
            Assert.Same(offline, deploy.Resources.Single(x => x.HostName == "WS-OFFLINE"));
            Assert.Equal(StatusType.Scheduled, offline.ScanStatus);
            Assert.True(offline.OfflineQueued);

            offline.IsChecked = true;
            // Stopping a queued scan must fail the row with the user-stop message, not leave it
            // Scheduled.
            deploy.StopCommand.Execute(null);
            Harness.WaitUntil(() => offline.ScanStatus == StatusType.Failed);
            Assert.Contains("The scan was stopped by the user.", offline.ErrorScanData.Errors);

            mainWindow.ChangeClientCommand.Execute(null);
        }
    }
}
