/*
 * Stores each finished scan's JSON report in a ScanReports folder beside the executable. It
 * rebuilds an in-memory list of reports by splitting the file names back apart, and turns one
 * report's threats, or a set of hosts' detections, into quoted CSV text. SaveJsonReport and
 * DiscoverScanReports must agree on the field order (time stamp, client id, device id, host name)
 * and on the time-stamp format. The CSV methods only return text and a suggested file name;
 * writing the file is left to the caller.
 */
using Draberia.Data;
using Draberia.Interfaces;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Draberia.Services
{
    /// <summary>
    /// Keeps each scan report as a JSON file whose name carries the time stamp, client id, device
    /// id and host name, and turns reports and detections into CSV.
    /// </summary>
    internal class ScanReportsService : IScanReportsService
    {
        /// <summary>
        /// Its fixed width and lack of separators let DiscoverScanReports read the stamp back with
        /// ParseExact.
        /// </summary>
        private const string TimeStampFormat = "yyyyMMddHHmmss";
        private const string CsvTimeFormat = "yyyy-MM-dd HH:mm:ss";
        private readonly ILogger _log;

        internal ScanReportsService(ILogger log)
        {
            _log = log.ForContext<ScanReportsService>();
        }

        public string ScanReportsFolder => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ScanReports");

        public List<ReportData> ScanReports { get; private set; } = new List<ReportData>();

        public bool SaveJsonReport(string json, string clientId, string hostName, string deviceId, DateTime dateTime)
        {
            try
            {
                Directory.CreateDirectory(ScanReportsFolder);
                // The client and device ids must not contain underscores, since discovery takes
                // the first three underscores as field separators.
                string fileName = $"{dateTime.ToString(TimeStampFormat, CultureInfo.InvariantCulture)}_{clientId}_{deviceId}_{hostName}.json";
                File.WriteAllText(Path.Combine(ScanReportsFolder, fileName), json);
                return true;
            }
            catch (Exception ex)
            {
                _log.Error(ex, $"Could not save the scan report of {hostName}.");
                return false;
            }
        }

        /// <summary>
        /// Rebuilds ScanReports from the file names in the folder, loading each report; a file that
        /// can't be read is logged and skipped.
        /// </summary>
        public void DiscoverScanReports()
        {
            var reports = new List<ReportData>();
            if (Directory.Exists(ScanReportsFolder))
            {
                foreach (string file in Directory.GetFiles(ScanReportsFolder, "*.json"))
                {
                    try
                    {
                        // The host name comes last and may itself hold underscores.
                        string[] parts = Path.GetFileNameWithoutExtension(file).Split(new[] { '_' }, 4);
                        // ParseExact throws on a name that does not start with a valid stamp,
                        // which sends the file to the catch and leaves it out of the list.
                        var timeStamp = DateTime.ParseExact(parts[0], TimeStampFormat, CultureInfo.InvariantCulture);
                        var scanData = ReadScanData(file);
                        // Example: T_c1_d1_web_01 splits into T, c1, d1 and web_01, so parts[2] is
                        // the device id and parts[3] the host name. The last argument is true only
                        // when the report has source details whose scan end time is not
                        // DateTime.MinValue.
                        reports.Add(new ReportData(timeStamp, file, parts[1], parts[3], parts[2],
                            scanData.SourceDetails != null && scanData.SourceDetails.ScanEndTime != DateTime.MinValue)
                        {
                            ScanData = scanData
                        });
                    }
                    catch (Exception ex)
                    {
                        _log.Error(ex, "Could not read scan report: " + file);
                    }
                }
            }
            // The list is built separately and swapped in at the end, so reports whose files were
            // removed drop out.
            ScanReports = reports;
        }

        /// <summary>
        /// Matches the device id ignoring case and picks the newest time stamp; null when no
        /// discovered report belongs to the device.
        /// </summary>
        public ReportData GetLastScanReportFor(string deviceId) =>
            ScanReports.Where(x => string.Equals(x.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(x => x.TimeStamp)
                .FirstOrDefault();

        public bool LoadScanReport(ReportData reportData)
        {
            try
            {
                reportData.ScanData = ReadScanData(reportData.FilePath);
                return true;
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Could not load scan report: " + reportData.FilePath);
                return false;
            }
        }

        public bool GenerateCsvReport(ReportData reportData, out string fileName, out string csvContent)
        {
            fileName = null;
            csvContent = null;

            // A discovered report already holds its data; otherwise it is loaded here, and a load
            // failure, already logged, ends the export with false.
            if (reportData.ScanData == null && !LoadScanReport(reportData))
            {
                return false;
            }

            var csv = new StringBuilder();
            AppendRow(csv, "Host Name", "Scan Time", "Scan Type", "Threat", "Object Type", "Object Path", "MD5", "SHA256",
                "Clean Action", "Clean Result", "Clean Time");
            // One row per threat: a report without a threat list yields only the header, and a
            // threat without a main trace gets empty trace columns.
            foreach (ThreatData threat in reportData.ScanData.Threats ?? new List<ThreatData>())
            {
                MainTraceData trace = threat.MainTrace ?? new MainTraceData();
                AppendRow(csv, reportData.HostName, FormatTime(reportData.TimeStamp),
                    reportData.ScanData.SourceDetails?.ScanOptions?.ScanType, threat.ThreatName, trace.ObjectType,
                    trace.ObjectPath, trace.ObjectMD5, trace.ObjectSha256, trace.CleanAction, trace.CleanResult,
                    FormatTime(trace.CleanTime));
            }

            fileName = $"{reportData.HostName}_{reportData.TimeStamp.ToString(TimeStampFormat, CultureInfo.InvariantCulture)}.csv";
            csvContent = csv.ToString();
            return true;
        }

        public bool GenerateDetectionsCsvReport(List<ResourceData> resources, out string fileName, out string csvContent)
        {
            var csv = new StringBuilder();
            AppendRow(csv, "Host Name", "Device ID", "Severity", "Status", "First Behavior", "Last Behavior", "File Paths",
                "IOC", "User");
            // One row per detection of each host, joining the distinct file paths, IOC values and
            // user names of its behaviors with semicolons; a host without detections adds no row.
            foreach (ResourceData resource in resources)
            {
                foreach (DetectionData detection in resource.Detections)
                {
                    var behaviors = detection.Behaviors ?? new List<BehaviorData>();
                    AppendRow(csv, resource.HostName, resource.DeviceId, detection.Severity, detection.Status,
                        FormatTime(detection.FirstBehavior), FormatTime(detection.LastBehavior),
                        string.Join("; ", behaviors.Select(x => x.FilePath).Distinct()),
                        string.Join("; ", behaviors.Select(x => x.IocValue).Distinct()),
                        string.Join("; ", behaviors.Select(x => x.UserName).Distinct()));
                }
            }

            // Named after the local time of the export rather than after any scan.
            fileName = $"Detections_{DateTime.Now.ToString(TimeStampFormat, CultureInfo.InvariantCulture)}.csv";
            csvContent = csv.ToString();
            return true;
        }

        /// <summary>
        /// A null or empty body deserializes to null, which is turned into an exception so callers
        /// log it like any other unreadable file.
        /// </summary>
        private static MbbrScanData ReadScanData(string file) =>
            JsonConvert.DeserializeObject<MbbrScanData>(File.ReadAllText(file)) ?? throw new InvalidDataException("Empty scan report.");

        /// <summary>
        /// A null time gives a null cell, which AppendRow writes as an empty quoted value.
        /// </summary>
        private static string FormatTime(DateTime? time) => time?.ToString(CsvTimeFormat, CultureInfo.InvariantCulture);

        /// <summary>
        /// Quotes every value and doubles the quotes inside it.
        /// </summary>
        private static void AppendRow(StringBuilder csv, params string[] values) =>
            csv.AppendLine(string.Join(",", values.Select(x => "\"" + (x ?? string.Empty).Replace("\"", "\"\"") + "\"")));
    }
}
