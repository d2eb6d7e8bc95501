/*
 * Declares scan report storage and export: saving JSON reports tagged by client, host, device and
 * time, building CSV text, and listing reports discovered in a folder.
 */
using System;
using System.Collections.Generic;
using Draberia.Data;

namespace Draberia.Interfaces
{
    interface IScanReportsService
    {
        bool SaveJsonReport(string json, string clientId, string hostName, string deviceId, DateTime dateTime);
        /// <summary>
        /// Success comes back as the bool; the file name and CSV text come through out parameters.
        /// </summary>
        bool GenerateCsvReport(ReportData reportData, out string fileName, out string csvContent);
        bool GenerateDetectionsCsvReport(List<ResourceData> resources, out string fileName, out string csvContent);
        string ScanReportsFolder { get; }
        List<ReportData> ScanReports { get; }
        void DiscoverScanReports();
        ReportData GetLastScanReportFor(string deviceId);
        bool LoadScanReport(ReportData reportData);
    }
}
