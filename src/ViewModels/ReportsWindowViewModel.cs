/*
 * Drives the scan-history window. It loads every discovered scan report on a background worker,
 * lists them newest first, filters them by search text and detection count, and hosts one modal at
 * a time, either a single report page or an email dialog. Two event-aggregator subscriptions made
 * in the constructor tie it to the rest of the app. OpenReportEvent remembers the resource that
 * was just scanned so the matching report can be opened once loading ends, and ModalCloseEvent
 * dismisses the modal. Both subscriptions stay registered until Cleanup is called. Check boxes on
 * the reports feed the email command, which sends only the checked reports.
 */
using Draberia.Common;
using Draberia.Data;
using Draberia.Events;
using Draberia.Extensions;
using Draberia.Interfaces;
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;

namespace Draberia.ViewModels
{
    /// <summary>
    /// ViewModel for displaying a list of scan reports
    /// </summary>
    internal class ReportsWindowViewModel : ObservableObject
    {
        #region Private Members

        private readonly Serilog.ILogger _log;
        private readonly IEventAggregator _eventAggregator;
        private readonly IScanReportsService _scanReportsService;
        private readonly ISettingsService _settingsService;
        private readonly IDialogService _dialogService;
        private readonly IEmailService _emailService;
        private readonly ClientData _clientData;
        /// <summary>
        /// Holds the subscription tokens returned by Subscribe so Cleanup can unsubscribe them.
        /// </summary>
        private readonly Collection<Guid> _callBacksCleanupCollection = new Collection<Guid>();
        private RelayCommand _openReportCommand;
        private RelayCommand _emailReportsCommand;
        private ReportData _selectedReport;
        private bool _isModalDisplayed;
        private object _modal;
        private string _searchTerm;
        private bool _hideNonDetections;
        private bool _isAllChecked;
        private RelayCommand<ReportData> _copyHostNameCommand;
        /// <summary>
        /// Set by OpenReportEvent; when present at load completion, it decides which report is
        /// opened automatically.
        /// </summary>
        private ResourceData _lastScannedResourceData;

        #endregion

        #region Constructors
        internal ReportsWindowViewModel(Serilog.ILogger log, IEventAggregator eventAggregator, IScanReportsService scanReportsService, ISettingsService settingsService, IEmailService emailService, IDialogService dialogService)
        {
            _log = log.ForContext<ReportsWindowViewModel>();
            _eventAggregator = eventAggregator;
            _scanReportsService = scanReportsService;
            _settingsService = settingsService;
            _emailService = emailService;
            _dialogService = dialogService;
            _clientData = _settingsService.GetCurrentClient;

            // Subscribing before LoadReports starts lets an OpenReportEvent that arrives while
            // reports are loading still steer the final selection.
            _callBacksCleanupCollection.Add(_eventAggregator.Subscribe<ModalCloseEvent>(OnModalCloseEvent));
            _callBacksCleanupCollection.Add(_eventAggregator.Subscribe<OpenReportEvent>(OnOpenReportEvent));

            LoadReports();
        }
        #endregion

        #region Public Properties

        /// <summary>
        /// Filled only from the worker's ProgressChanged handler, one report at a time, in
        /// descending TimeStamp order.
        /// </summary>
        public ObservableCollection<ReportData> Reports { get; } = new ObservableCollection<ReportData>();

        private void OnOpenReportEvent(OpenReportEvent obj)
        {
            _lastScannedResourceData = obj.Value;
        }

        /// <summary>
        /// Gets the window title
        /// </summary>
        public string WindowTitle
        {
            get
            {
                // Depends on Modal, but change notification for it is raised from IsModalDisplayed
                // and OnModalCloseEvent, so Modal must be set before IsModalDisplayed turns true.
                return Modal is ReportPageViewModel ? ("Scan Report for " + SelectedReport.HostName) : "Scan History";
            }
        }

        #region Commands

        /// <summary>
        /// Enabled only while a report is selected.
        /// </summary>
        public ICommand OpenReportCommand => _openReportCommand ?? (_openReportCommand = new RelayCommand(
                                                                            ExecuteOpenReportCommand,
                                                                            () => SelectedReport != null));

        public ICommand EmailReportsCommand => _emailReportsCommand ?? (_emailReportsCommand = new RelayCommand(
                                                                             ExecuteEmailReportsCommand,
                                                                             CanExecuteEmailReportsCommand));

        public ICommand CopyHostNameCommand => _copyHostNameCommand ?? (_copyHostNameCommand = new RelayCommand<ReportData>(
                                                                                  ExecuteCopyHostNameCommand));

        #endregion

        public ReportData SelectedReport
        {
            get => _selectedReport;
            set
            {
                _selectedReport = value;
                OnPropertyChanged(nameof(SelectedReport));
            }
        }

        public bool IsModalDisplayed
        {
            get => _isModalDisplayed;
            set
            {
                _isModalDisplayed = value;
                OnPropertyChanged(nameof(IsModalDisplayed));
                OnPropertyChanged(nameof(WindowTitle));
            }
        }

        public object Modal
        {
            get => _modal;
            set
            {
                _modal = value;
                OnPropertyChanged(nameof(Modal));
            }
        }

        public string SearchTerm
        {
            get => _searchTerm;
            set
            {
                // Equal values return early so the filter is not rebuilt on repeated assignments.
                if (_searchTerm == value)
                {
                    return;
                }

                _searchTerm = value;
                FilterItems();
                OnPropertyChanged(nameof(SearchTerm));
            }
        }

        public bool HideNonDetections
        {
            get { return _hideNonDetections; }

            set
            {
                _hideNonDetections = value;
                // Rebuilds the filter on every assignment, even when the value is unchanged, and
                // raises no property-changed notification.
                FilterItems();
            }
        }

        public bool IsAllChecked
        {
            get => _isAllChecked;
            set
            {
                _isAllChecked = value;
                // Only reports that passed the last filter are toggled, so hidden reports keep
                // their check state and are emailed only if they were checked earlier.
                foreach (ReportData report in Reports)
                {
                    if (report.IsDisplayed)
                    {
                        report.IsChecked = value;
                    }
                }
                OnPropertyChanged(nameof(IsAllChecked));
                // The email command's enabled state depends on the checked count, so it is
                // re-evaluated here.
                _emailReportsCommand?.RaiseCanExecuteChanged();
            }
        }

        #endregion

        #region Public Methods
        #endregion

        internal void Cleanup()
        {
            // Call this when the window closes; without it, both handlers stay registered with the
            // aggregator.
            foreach (var value in _callBacksCleanupCollection)
            {
                _eventAggregator.Unsubscribe(value);
            }
        }

        #region Private Methods

        private void LoadReports()
        {
            BackgroundWorker worker = new BackgroundWorker();

            worker.DoWork += (sender, e) =>
            {
                try
                {
                    // cache scan reports
                    _scanReportsService.DiscoverScanReports();

                    // load scan reports into the UI
                    foreach (ReportData reportData in _scanReportsService.ScanReports.OrderByDescending(x => x.TimeStamp))
                    {
                        // Discovery may leave ScanData empty, so such reports are loaded here;
                        // later filtering and the report page read their scan details.
                        if (reportData.ScanData == null)
                        {
                            _scanReportsService.LoadScanReport(reportData);
                        }

                        // add the friendly client name string for each report
                        reportData.ClientName = _settingsService.Settings.Clients.FirstOrDefault(x => x.ClientId == reportData.ClientId)?.ClientName;
                        // ReportProgress hands each report to ProgressChanged, which adds it to
                        // Reports through the worker's captured synchronization context rather
                        // than touching the bound collection from DoWork.
                        worker.ReportProgress(0, reportData);
                    }
                }
                catch (Exception ex)
                {
                    // A single failing report stops the loop; reports already passed to
                    // ReportProgress stay in the list.
                    _log.Error(ex, "Could not load scan reports.");
                }
            };

            worker.RunWorkerCompleted += (sender, e) =>
            {
                worker.Dispose();

                // With no recently scanned resource, the newest report is selected because the
                // list is newest first, and no page is opened.
                if (_lastScannedResourceData == null)
                {
                    SelectedReport = Reports.FirstOrDefault();
                    return;
                }

                // A match needs the same device ID, ignoring case, and exactly the resource's
                // LastScanned timestamp; if none matches, SelectedReport becomes null and nothing
                // opens.
                SelectedReport = Reports.FirstOrDefault(x => string.Equals(x.DeviceId, _lastScannedResourceData.DeviceId, StringComparison.InvariantCultureIgnoreCase)
                                                             && x.TimeStamp == _lastScannedResourceData.LastScanned);

                if (SelectedReport != null)
                {
                    // load the select report
                    ExecuteOpenReportCommand();
                }
            };

            worker.ProgressChanged += (sender, e) =>
            {
                if (e.UserState is ReportData reportData)
                {
                    Reports.Add(reportData);
                }
            };

            // This must be true before RunWorkerAsync, otherwise ReportProgress throws, the catch
            // above logs it, and no report is added.
            worker.WorkerReportsProgress = true;
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Sets the modal to report page
        /// </summary>
        private void ExecuteOpenReportCommand()
        {
            // Each open builds a fresh page for the selected report, and that page's constructor
            // fills missing clean times on the report.
            Modal = new ReportPageViewModel(_log, _eventAggregator, _dialogService, _scanReportsService, SelectedReport);
            IsModalDisplayed = true;
        }

        private bool CanExecuteEmailReportsCommand()
        {
            // Needs an email server on the client that was current when this window was created,
            // plus at least one checked report; e.g. three checked reports with an empty
            // EmailServer still leave the command disabled.
            return !string.IsNullOrWhiteSpace(_clientData.EmailServer) && Reports.Count(x => x.IsChecked) > 0;
        }

        private void ExecuteEmailReportsCommand()
        {
            // A copied list is passed, so later check-box changes do not alter what the email
            // dialog received.
            Modal = new ModalEmailViewModel(_log, _eventAggregator, _scanReportsService, _settingsService, _emailService, 
                new List<ReportData>(Reports.Where(x => x.IsChecked)));
            IsModalDisplayed = true;
        }

        private void ExecuteCopyHostNameCommand(ReportData obj)
        {
            if (string.IsNullOrWhiteSpace(obj.HostName))
            {
                return;
            }

            Clipboard.SetText(obj.HostName);
        }

        private void OnModalCloseEvent(ModalCloseEvent e)
        {
            // Only the two modal types this window creates are closed; other ModalCloseEvent
            // publishers are ignored.
            if (e.ViewModel is ReportPageViewModel || e.ViewModel is ModalEmailViewModel)
            {
                IsModalDisplayed = false;
                Modal = null;
                // IsModalDisplayed raised its title notification while Modal still held the report
                // page, so the title is raised again after Modal is cleared.
                OnPropertyChanged(nameof(WindowTitle));
            }
        }

        private void FilterItems()
        {
            // Assigning Filter to the collection's default view makes WPF re-run FilterPredicate
            // over every report, which also refreshes each IsDisplayed flag.
            ICollectionView view = CollectionViewSource.GetDefaultView(Reports);
            if (view != null)
            {
                view.Filter = FilterPredicate;
            }
        }

        /// <summary>
        /// A report is shown when its host name, client name or scan type contains the search term,
        /// and then hidden regardless if it found no threats while HideNonDetections is on. For
        /// example, the term "srv" matches host "SRV-01" and shows it, unless ThreatsDetected is 0
        /// and hiding is on.
        /// </summary>
        private bool FilterPredicate(object item)
        {
            bool show = false;

            if (item is ReportData reportData)
            {
                // The Contains extension counts a null or blank field as no match and a null or
                // blank search term as a match; ClientName is null for reports whose client is not
                // in settings.
                if (reportData.HostName.Contains(_searchTerm, StringComparison.InvariantCultureIgnoreCase))
                {
                    show = true;
                }

                if (reportData.ClientName.Contains(_searchTerm, StringComparison.InvariantCultureIgnoreCase))
                {
                    show = true;
                }

                if (reportData.ScanData.SourceDetails.ScanOptions.ScanType.Contains(_searchTerm, StringComparison.InvariantCultureIgnoreCase))
                {
                    show = true;
                }

                if (reportData.ScanData.ThreatsDetected == 0 && _hideNonDetections)
                {
                    show = false;
                }

                // Stored so IsAllChecked only touches reports the user can see.
                reportData.IsDisplayed = show;
            }

            return show;
        }

        #endregion
    }
}
