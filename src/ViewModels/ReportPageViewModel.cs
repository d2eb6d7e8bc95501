/*
 * Backs a single scan-report view. It wraps one ReportData, fills in missing clean times when it
 * is constructed, and exposes commands that the view binds to, each created lazily on first access
 * and then reused. The link commands open web pages built from a detection name or a hash, and the
 * copy commands put one field of a threat's main trace on the clipboard. The export command asks
 * the reports service for CSV text before prompting for a destination. Back publishes a
 * ModalCloseEvent carrying this instance so the hosting reports window can dismiss it.
 */
using Draberia.Common;
using Draberia.Data;
using Draberia.Enums;
using Draberia.Events;
using Draberia.Extensions;
using Draberia.Interfaces;
using Microsoft.Win32;
using System;
using System.Windows;
using System.Windows.Input;

namespace Draberia.ViewModels
{
    /// <summary>
    /// ViewModel for viewing scan reports
    /// </summary>
    internal class ReportPageViewModel : ObservableObject
    {
        #region Private Members

        private readonly Serilog.ILogger _log;
        private readonly IEventAggregator _eventAggregator;
        private readonly IDialogService _dialogService;
        private readonly IScanReportsService _scanReportsService;
        private readonly ReportData _reportData;
        private RelayCommand _backCommand;
        private RelayCommand<string> _findMoreCommand;
        private RelayCommand<string> _checkHashCommand;
        private RelayCommand _exportCsvCommand;
        private RelayCommand<ThreatData> _copyPathCommand;
        private RelayCommand<ThreatData> _copyMd5Command;
        private RelayCommand<ThreatData> _copySha256Command;

        #endregion

        #region Constructors

        /// <summary>
        /// Creates a new instance of ReportPageViewModel class
        /// </summary>
        internal ReportPageViewModel(Serilog.ILogger log, IEventAggregator eventAggregator, IDialogService dialogService, IScanReportsService scanReportsService, ReportData reportData)
        {
            _log = log.ForContext<ReportPageViewModel>();
            _eventAggregator = eventAggregator;
            _dialogService = dialogService;
            _scanReportsService = scanReportsService;
            _reportData = reportData;

            // Runs before the view binds, so every threat already has a CleanTime when the list is
            // first shown.
            AddDetectionTimeFromScanData();
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets the selected report data
        /// </summary>
        public ReportData ReportData => _reportData;

        /// <summary>
        /// Gets the duration of the scan
        /// </summary>
        public string Duration
        {
            get
            {
                // Both times come from the scan's source details; the value is recomputed on each
                // read and no change notification is raised for it.
                TimeSpan span = ReportData.ScanData.SourceDetails.ScanEndTime.Subtract(ReportData.ScanData.SourceDetails.ScanStartTime);
                // Hours are counted in total: a scan of 1 day 2 hours 3 minutes shows as "26h 3m 0s".
                return $"{(int)span.TotalHours}h {span.Minutes}m {span.Seconds}s";
            }
        }

        #region Commands

        /// <summary>
        /// Gets the FindMoreCommand
        /// </summary>
        public ICommand FindMoreCommand => _findMoreCommand ?? (_findMoreCommand = new RelayCommand<string>(
                    ExecuteFindMoreCommand));

        /// <summary>
        /// Gets the CheckHashCommand
        /// </summary>
        public ICommand CheckHashCommand => _checkHashCommand ?? (_checkHashCommand = new RelayCommand<string>(
                          ExecuteCheckHashCommand));

        /// <summary>
        /// Gets the ExportCsvCommand
        /// </summary>
        public ICommand ExportCsvCommand => _exportCsvCommand ?? (_exportCsvCommand = new RelayCommand(
                        ExecuteExportCsvCommand, CanExecuteExportCsvCommand));

        /// <summary>
        /// Gets the BackCommand
        /// </summary>
        public ICommand BackCommand => _backCommand ?? (_backCommand = new RelayCommand(
                        ExecuteBackCommand));

        /// <summary>
        /// Gets the CopyPathCommand
        /// </summary>
        public ICommand CopyPathCommand => _copyPathCommand ?? (_copyPathCommand = new RelayCommand<ThreatData>(
                      ExecuteCopyPathCommand));

        /// <summary>
        /// Gets the CopyMd5Command
        /// </summary>
        public ICommand CopyMd5Command => _copyMd5Command ?? (_copyMd5Command = new RelayCommand<ThreatData>(
                       ExecuteCopyMd5Command));

        /// <summary>
        /// Gets the CopySha256Command
        /// </summary>
        public ICommand CopySha256Command => _copySha256Command ?? (_copySha256Command = new RelayCommand<ThreatData>(
                        ExecuteCopySha256Command));

        #endregion

        #endregion

        #region Events

        /// <summary>
        /// Dots in the detection name become hyphens to form the page path segment, e.g.
        /// "Trojan.Agent.X" becomes "Trojan-Agent-X".
        /// </summary>
        private void ExecuteFindMoreCommand(string parameter)
        {
            ("https://blog.vendor.example/detections/" + parameter.Replace('.', '-') + "/").OpenURL();
        }

        /// <summary>
        /// The hash is appended unescaped to the VirusTotal file address and opened through the
        /// OpenURL extension.
        /// </summary>
        private void ExecuteCheckHashCommand(string parameter)
        {
           ("https://www.virustotal.com/gui/file/" + parameter + "/detection").OpenURL();
        }

        /// <summary>
        /// The null-conditional Count makes the comparison false when Threats is null, so export is
        /// enabled only for a report with at least one threat.
        /// </summary>
        private bool CanExecuteExportCsvCommand() => ReportData.ScanData.Threats?.Count > 0;

        private void ExecuteExportCsvCommand()
        {
            // When the service reports failure nothing happens, with no dialog and no message; on
            // success it also supplies the suggested file name used below.
            if (_scanReportsService.GenerateCsvReport(ReportData, out string fileName, out string csvContent))
            {
                // The dialog starts in the user's Documents folder with the service's file name
                // prefilled.
                string path = _dialogService.SaveFile("CSV Files|*.csv", "Please select the destination CSV file", 
                                                      Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), fileName);
                // A null path means the dialog was cancelled, so nothing is written.
                if (path == null)
                {
                    return;
                }

                // Write failures are logged and shown to the user.
                try
                {
                    // save file content
                    System.IO.File.WriteAllText(path, csvContent);
                }
                catch (Exception ex)
                {
                    // The path is logged with the exception, and an error modal is opened through
                    // the event aggregator instead of letting the exception escape the command.
                    _log.Error(ex, "Could not save CSV file: " + path);
                    _eventAggregator.Publish(new ModalOpenEvent(new ModalErrorViewModel(_eventAggregator, "Error", "Could not save the CSV file. Please check the log file.")));
                }
            }
        }

        /// <summary>
        /// ReportsWindowViewModel.OnModalCloseEvent recognises this instance's type and clears its
        /// modal.
        /// </summary>
        private void ExecuteBackCommand() => _eventAggregator.Publish(new ModalCloseEvent(this));

        private void ExecuteCopyPathCommand(ThreatData obj)
        {
            // Blank paths are skipped so the clipboard keeps its previous content; the MD5 and
            // SHA-256 commands below follow the same rule.
            if (string.IsNullOrWhiteSpace(obj.MainTrace.ObjectPath))
            {
                return;
            }

            Clipboard.SetText(obj.MainTrace.ObjectPath);
        }

        private void ExecuteCopyMd5Command(ThreatData obj)
        {
            if (string.IsNullOrWhiteSpace(obj.MainTrace.ObjectMD5))
            {
                return;
            }

            Clipboard.SetText(obj.MainTrace.ObjectMD5);
        }
 
        private void ExecuteCopySha256Command(ThreatData obj)
        {
            if (string.IsNullOrWhiteSpace(obj.MainTrace.ObjectSha256))
            {
                return;
            }

            Clipboard.SetText(obj.MainTrace.ObjectSha256);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Threats without a CleanTime take the scan's DetectionDateTime. This edits the ReportData
        /// objects in place, and they are the same instances held in the reports list, so the
        /// change persists after this page closes.
        /// </summary>
        private void AddDetectionTimeFromScanData()
        {
            // A report with no threat list is left as is.
            if (ReportData.ScanData.Threats == null)
            {
                return;
            }

            foreach (ThreatData threat in ReportData.ScanData.Threats)
            {

                if (threat.MainTrace.CleanTime == null)
                {
                    threat.MainTrace.CleanTime = ReportData.ScanData.DetectionDateTime;
                }
            }
        }
        #endregion
    }
}
