/*
 * Tests the report service and the two report view models against JSON reports the test saves
 * itself. Reports are written with SaveJsonReport, found again by DiscoverScanReports and filled
 * with their scan data by LoadScanReport; the reports window and report page then read them. CSV
 * exports are checked line by line, including field quoting, the suggested file name and what
 * happens when the save dialog is cancelled or the path can't be written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Draberia.Data;
using Draberia.Events;
using Draberia.ViewModels;
using Xunit;

namespace IntegrationTool.Tests
{
    public class ScanReportsTests
    {
        /// <summary>
        /// Two scan times about a day apart, used both as report timestamps and as input to the
        /// sample JSON; Newer must sort after Older.
        /// </summary>
        private static readonly DateTime Older = new DateTime(2026, 12, 1, 9, 30, 15);
        private static readonly DateTime Newer = new DateTime(2026, 12, 2, 10, 0, 45);

        [Fact]
        public void SavedReportsAreDiscoveredAndTheNewestIsLast()
        {
            var harness = new Harness();
            Assert.True(harness.Reports.SaveJsonReport(Harness.ReportJson(Older), Harness.ClientId, "WS_01", "device1", Older));
            Assert.True(harness.Reports.SaveJsonReport(Harness.ReportJson(Newer), Harness.ClientId, "WS_01", "DEVICE1", Newer));
            // Invalid JSON whose save result isn't checked; discovery must skip it, so only two
            // reports are counted and device2 has none.
            harness.Reports.SaveJsonReport("{ not json", Harness.ClientId, "WS-02", "device2", Newer);
            harness.Reports.DiscoverScanReports();

            Assert.Equal(2, harness.Reports.ScanReports.Count);
            // Looked up in lower case though the newest report stores DEVICE1, so the lookup
            // ignores case and still returns the newer of the two.
            var report = harness.Reports.GetLastScanReportFor("device1");
            Assert.Equal(Newer, report.TimeStamp);
            Assert.Equal(Harness.ClientId, report.ClientId);
            Assert.Equal("WS_01", report.HostName);
            Assert.Equal("DEVICE1", report.DeviceId);
            Assert.True(report.IsCompleted);
            // Discovery gives only the report headers; LoadScanReport must run before ScanData
            // holds the threats.
            Assert.True(harness.Reports.LoadScanReport(report));
            Assert.Equal(2, report.ScanData.Threats.Count);
            Assert.Null(harness.Reports.GetLastScanReportFor("device2"));
        }

        [Fact]
        public void ReportsWindowListsNewestFirstAndOpensTheReport()
        {
            var harness = new Harness();
            harness.AddClient();
            harness.Reports.SaveJsonReport(Harness.ReportJson(Older), Harness.ClientId, "WS-01", "device1", Older);
            harness.Reports.SaveJsonReport(Harness.ReportJson(Newer), Harness.ClientId, "WS-02", "device2", Newer);

            var window = new ReportsWindowViewModel(harness.Log, harness.EventAggregator, harness.Reports, harness.Settings, harness.Email, harness.Dialogs);
            // The window loads its list in the background, so the test waits until a report has
            // been selected.
            Harness.WaitUntil(() => window.SelectedReport != null);
            // Listed newest first, so WS-02 is the selected report that is opened below.
            Assert.Equal(new[] { "WS-02", "WS-01" }, window.Reports.Select(x => x.HostName));
            Assert.All(window.Reports, x => Assert.Equal("Test client", x.ClientName));

            window.OpenReportCommand.Execute(null);
            var page = Assert.IsType<ReportPageViewModel>(window.Modal);
            Assert.Equal("Scan Report for WS-02", window.WindowTitle);
            Assert.Equal("25h 2m 3s", page.Duration);
            Assert.Equal(page.ReportData.ScanData.DetectionDateTime, page.ReportData.ScanData.Threats[1].MainTrace.CleanTime);
            Assert.Equal(Newer.AddMinutes(5), page.ReportData.ScanData.Threats[0].MainTrace.CleanTime);

            page.BackCommand.Execute(null);
            Assert.Null(window.Modal);
            Assert.Equal("Scan History", window.WindowTitle);
            window.Cleanup();
        }

        [Fact]
        public void ExportCsvWritesQuotedRowsToTheChosenPath()
        {
            var harness = new Harness();
            harness.Reports.SaveJsonReport(Harness.ReportJson(Older), Harness.ClientId, "WS-01", "device1", Older);
            harness.Reports.DiscoverScanReports();
            var page = new ReportPageViewModel(harness.Log, harness.EventAggregator, harness.Dialogs, harness.Reports, harness.Reports.ScanReports[0]);
            harness.Dialogs.SaveResult = Path.GetTempFileName();

            page.ExportCsvCommand.Execute(null);

            // The fake dialog records each call; the suggested name is the host name, an
            // underscore and the scan time as yyyyMMddHHmmss.
            Assert.Equal("SaveFile:WS-01_20261201093015.csv", harness.Dialogs.Calls.Single());
            var lines = File.ReadAllLines(harness.Dialogs.SaveResult);
            // A header plus one row for each of the two threats in the sample report.
            Assert.Equal(3, lines.Length);
            // Every field is quoted and an embedded quote is doubled, so the path holding a comma
            // and quotes stays one cell.
            Assert.StartsWith("\"WS-01\",\"2026-12-01 09:30:15\",\"threat\",\"Trojan.Agent\",\"file\",\"C:\\Users\\alice\\a, \"\"b\"\".exe\",\"md5a\",\"sha256a\",\"quarantine\",\"ok\",", lines[1]);
            // The second threat's row ends with the skipped status and a time three minutes after
            // Older.
            Assert.EndsWith("\"skipped\",\"2026-12-01 09:33:15\"", lines[2]);

            // A cancelled dialog writes nothing and shows no error; a file that can't be written does.
            var modals = new List<object>();
            harness.EventAggregator.Subscribe<ModalOpenEvent>(e => modals.Add(e.ViewModel));
            harness.Dialogs.SaveResult = null;
            page.ExportCsvCommand.Execute(null);
            Assert.Empty(modals);
            // GetTempFileName creates a file, so using it as a folder gives a path that cannot be
            // written, which must surface as an error modal.
            harness.Dialogs.SaveResult = Path.Combine(Path.GetTempFileName(), "unwritable.csv");
            page.ExportCsvCommand.Execute(null);
            Assert.IsType<ModalErrorViewModel>(modals.Single());
        }

        [Fact]
        public void DetectionsCsvHasOneRowPerDetection()
        {
            var harness = new Harness();
            var host = new ResourceData { HostName = "WS-01", DeviceId = "device1" };
            host.Detections.Add(new DetectionData { Severity = "High", Status = "new", Behaviors = new List<BehaviorData>
            {
                new BehaviorData { FilePath = "C:\\a.exe", IocValue = "aa", UserName = "alice" },
                new BehaviorData { FilePath = "C:\\b.exe", IocValue = "bb", UserName = "alice" }
            } });
            host.Detections.Add(new DetectionData { Severity = "Low", Status = "closed" });
            var clean = new ResourceData { HostName = "WS-02", DeviceId = "device2" };

            Assert.True(harness.Reports.GenerateDetectionsCsvReport(new List<ResourceData> { host, clean }, out var fileName, out var csv));
            // Splitting on newlines and trimming carriage returns accepts either line ending.
            var lines = csv.TrimEnd().Split('\n').Select(x => x.TrimEnd('\r')).ToArray();
            Assert.StartsWith("Detections_", fileName);
            // A header, two rows for the first host's two detections, and none for the host
            // without detections.
            Assert.Equal(3, lines.Length);
            Assert.StartsWith("\"WS-01\",\"device1\",\"High\",\"new\",", lines[1]);
            // A detection's behaviors fold into one row: paths and IOC values are joined with ";
            // ", and a user name shared by both behaviors appears once.
            Assert.EndsWith("\"C:\\a.exe; C:\\b.exe\",\"aa; bb\",\"alice\"", lines[1]);
            Assert.StartsWith("\"WS-01\",\"device1\",\"Low\",\"closed\",", lines[2]);
        }
    }
}
