/*
 * Drives the deploy page against a remote HTTP API. Once an access token arrives, it loads the
 * client's hosts with their detections and any scans still queued. A scan uploads scan, status and
 * stop scripts, opens a remote session per host and polls commands until the status script prints
 * a JSON report. Loading runs in a BackgroundWorker and each scan in its own task; they all share
 * one HttpClient, the token in _accessData, the script table in _scripts and the Output text.
 * Cleanup unsubscribes, stops every polling loop and disposes the client.
 */
using Draberia.Common;
using Draberia.Data;
using Draberia.Enums;
using Draberia.Events;
using Draberia.Extensions;
using Draberia.Interfaces;
using Draberia.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Data;
using System.Windows.Input;

namespace Draberia.ViewModels
{
    /// <summary>
    /// ViewModel for the deploy page: lists the client's hosts with their detections and runs remote
    /// scans on the checked ones through remote-response sessions.
    /// </summary>
    internal class DeployPageViewModel : ObservableObject
    {
        #region Private Members

        /// <summary>
        /// How long to wait between two polls of a command or of a running scan.
        /// </summary>
        private const int PollInterval = 2000;

        private readonly Serilog.ILogger _log;
        private readonly ISyslog _syslog;
        private readonly IEventAggregator _eventAggregator;
        private readonly ISettingsService _settingsService;
        private readonly IDialogService _dialogService;
        private readonly IScanReportsService _scanReportsService;
        private readonly EmbeddedResourceService _embeddedResourceService;
        private readonly ClientData _clientData;
        /// <summary>
        /// Subscription tokens returned by the event aggregator, released in Cleanup.
        /// </summary>
        private readonly Collection<Guid> _callBacksCleanupCollection = new Collection<Guid>();
        /// <summary>
        /// Cancelled only by Cleanup; it ends the WaitForCommand loops and wakes Delay early.
        /// </summary>
        private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();
        /// <summary>
        /// Output is appended from the loader and from every scan task at once, and += reads and
        /// then writes, so appends are serialized here.
        /// </summary>
        private readonly object _outputLock = new object();
        private readonly object _scriptsLock = new object();
        /// <summary>
        /// One client for every request of the page; the token is set on each request, not on the
        /// client.
        /// </summary>
        private readonly HttpClient _httpClient = new HttpClient();
        /// <summary>
        /// Null until the first AccessDataChangedEvent. Send reads its base URL and token for every
        /// request, and Refresh and Scan stay disabled while it is null.
        /// </summary>
        private AccessData _accessData;
        /// <summary>
        /// Ready scripts by suffix, such as _Scan; null until EnsureScripts succeeds and never
        /// reset afterwards, so scripts are checked against the server once per page.
        /// </summary>
        private Dictionary<string, ScriptData> _scripts;
        private bool _isIdle = true;
        private string _output;
        private string _searchTerm;
        private bool _hideNonDetections;
        private bool _isAllChecked;
        private string _selectedScanType;
        private string _exclusionsFile;
        private string _customDbFile;
        private RelayCommand _refreshCommand;
        private RelayCommand _scanCommand;
        private RelayCommand _stopCommand;
        private RelayCommand _browseExclusionsCommand;
        private RelayCommand _browseCustomDbCommand;
        private RelayCommand _openReportsCommand;
        private RelayCommand<ResourceData> _openReportCommand;
        private RelayCommand _exportDetectionsCommand;

        #endregion

        #region Constructors

        internal DeployPageViewModel(Serilog.ILogger log, ISyslog syslog, IEventAggregator eventAggregator, ISettingsService settingsService,
            IDialogService dialogService, IScanReportsService scanReportsService)
        {
            _log = log.ForContext<DeployPageViewModel>();
            _syslog = syslog;
            _eventAggregator = eventAggregator;
            _settingsService = settingsService;
            _dialogService = dialogService;
            _scanReportsService = scanReportsService;
            _embeddedResourceService = new EmbeddedResourceService(log);
            // The page requires a selected current client, since the lines below and every scan
            // read its fields.
            _clientData = _settingsService.GetCurrentClient;

            ScanOptions = new List<ScanData>
            {
                new ScanData("Remove threats", "-remove") { IsChecked = _clientData.ScanRemove },
                new ScanData("No reboot", "-noreboot") { IsChecked = _clientData.ScanNoReboot },
                new ScanData("Scan for rootkits", "-ark") { IsChecked = _clientData.ScanArk },
                new ScanData("No archive scan", "-noarchive") { IsChecked = _clientData.ScanNoArchive },
                new ScanData("Ignore potentially unwanted programs", "-ignorepu") { IsChecked = _clientData.ScanIgnorePu },
                new ScanData("Low impact", "-lowimpact") { IsChecked = _clientData.ScanLowImpact },
                new ScanData("Expert mode", "-useexpert") { IsChecked = _clientData.ScanUseExpert },
                new ScanData("Force cancel of a running scan", "-forcecancel") { IsChecked = _clientData.ScanForceCancel }
            };
            // A saved scan type not in ScanTypes, or none at all, falls back to the first entry: a
            // saved "Custom" becomes "Threat".
            _selectedScanType = ScanTypes.Contains(_clientData.ScanType) ? _clientData.ScanType : ScanTypes[0];
            _exclusionsFile = _clientData.ExclusionsFile;
            _customDbFile = _clientData.CustomDbFile;

            // Hosts are loaded only once a token is published, not here.
            _callBacksCleanupCollection.Add(_eventAggregator.Subscribe<AccessDataChangedEvent>(OnAccessDataChangedEvent));
        }

        #endregion

        #region Public Properties

        public ObservableCollection<ResourceData> Resources { get; } = new ObservableCollection<ResourceData>();

        public List<ScanData> ScanOptions { get; }

        public List<string> ScanTypes { get; } = new List<string> { "Threat", "Hyper" };

        public string SelectedScanType
        {
            get => _selectedScanType;
            set
            {
                _selectedScanType = value;
                OnPropertyChanged(nameof(SelectedScanType));
            }
        }

        public string ExclusionsFile
        {
            get => _exclusionsFile;
            set
            {
                _exclusionsFile = value;
                OnPropertyChanged(nameof(ExclusionsFile));
            }
        }

        public string CustomDbFile
        {
            get => _customDbFile;
            set
            {
                _customDbFile = value;
                OnPropertyChanged(nameof(CustomDbFile));
            }
        }

        public bool IsIdle
        {
            get => _isIdle;
            set
            {
                _isIdle = value;
                OnPropertyChanged(nameof(IsIdle));
            }
        }

        /// <summary>
        /// Every step of loading and scanning, one line each.
        /// </summary>
        public string Output
        {
            get => _output;
            set
            {
                _output = value;
                OnPropertyChanged(nameof(Output));
            }
        }

        public string SearchTerm
        {
            get => _searchTerm;
            set
            {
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
            get => _hideNonDetections;
            set
            {
                _hideNonDetections = value;
                FilterItems();
                OnPropertyChanged(nameof(HideNonDetections));
            }
        }

        public bool IsAllChecked
        {
            get => _isAllChecked;
            set
            {
                _isAllChecked = value;
                // Only rows that pass the current filter are changed.
                foreach (ResourceData resource in Resources.Where(FilterPredicate))
                {
                    resource.IsChecked = value;
                }
                OnPropertyChanged(nameof(IsAllChecked));
            }
        }

        #region Commands

        /// <summary>
        /// Refresh needs a token and no load in progress; Scan needs only a token, so it can start
        /// while hosts reload.
        /// </summary>
        public ICommand RefreshCommand => _refreshCommand ?? (_refreshCommand = new RelayCommand(LoadResources, () => IsIdle && _accessData != null));

        public ICommand ScanCommand => _scanCommand ?? (_scanCommand = new RelayCommand(ExecuteScanCommand, () => _accessData != null));

        /// <summary>
        /// Always enabled; it only flags rows, and the tasks following them act on the flag.
        /// </summary>
        public ICommand StopCommand => _stopCommand ?? (_stopCommand = new RelayCommand(ExecuteStopCommand));

        /// <summary>
        /// A cancelled dialog returns null, which keeps the current path.
        /// </summary>
        public ICommand BrowseExclusionsCommand => _browseExclusionsCommand ?? (_browseExclusionsCommand = new RelayCommand(
            () => ExclusionsFile = BrowseTextFile("Please select the exclusions file") ?? ExclusionsFile));

        public ICommand BrowseCustomDbCommand => _browseCustomDbCommand ?? (_browseCustomDbCommand = new RelayCommand(
            () => CustomDbFile = BrowseTextFile("Please select the custom database file") ?? CustomDbFile));

        public ICommand OpenReportsCommand => _openReportsCommand ?? (_openReportsCommand = new RelayCommand(_dialogService.OpenReportsWindow));

        public ICommand OpenReportCommand => _openReportCommand ?? (_openReportCommand = new RelayCommand<ResourceData>(ExecuteOpenReportCommand));

        public ICommand ExportDetectionsCommand => _exportDetectionsCommand ?? (_exportDetectionsCommand = new RelayCommand(ExecuteExportDetectionsCommand));

        #endregion

        #endregion

        #region Public Methods

        /// <summary>
        /// Writes the scan settings of the page to the current client and saves them.
        /// </summary>
        internal void SaveScanSettings()
        {
            // Each option is looked up by its parameter name, so these names must match the list
            // built in the constructor; First throws when one is missing.
            _clientData.ScanRemove = IsOptionChecked("-remove");
            _clientData.ScanNoReboot = IsOptionChecked("-noreboot");
            _clientData.ScanArk = IsOptionChecked("-ark");
            _clientData.ScanNoArchive = IsOptionChecked("-noarchive");
            _clientData.ScanIgnorePu = IsOptionChecked("-ignorepu");
            _clientData.ScanLowImpact = IsOptionChecked("-lowimpact");
            _clientData.ScanUseExpert = IsOptionChecked("-useexpert");
            _clientData.ScanForceCancel = IsOptionChecked("-forcecancel");
            _clientData.ScanType = SelectedScanType;
            _clientData.ExclusionsFile = ExclusionsFile;
            _clientData.CustomDbFile = CustomDbFile;
            // Saving writes every client, not only the current one.
            _settingsService.Save();
        }

        internal void Cleanup()
        {
            foreach (var value in _callBacksCleanupCollection)
            {
                _eventAggregator.Unsubscribe(value);
            }

            // Cancelling stops the polling loops. Disposing the client afterwards makes further
            // requests from still-running tasks throw, and their catch blocks log it.
            _cancellation.Cancel();
            _httpClient.Dispose();
        }

        #endregion

        #region Event handlers

        /// <summary>
        /// The token is kept for every request; the first one loads the hosts.
        /// </summary>
        private void OnAccessDataChangedEvent(AccessDataChangedEvent e)
        {
            bool isFirst = _accessData == null;
            _accessData = e.AccessData;

            if (isFirst)
            {
                LoadResources();
            }
        }

        #endregion

        #region Command handlers

        private void ExecuteOpenReportCommand(ResourceData resource)
        {
            // The window subscribes to the event in its constructor, so it is opened first.
            _dialogService.OpenReportsWindow();
            _eventAggregator.Publish(new OpenReportEvent { Value = resource });
        }

        private void ExecuteExportDetectionsCommand()
        {
            // Every checked row is exported, including rows hidden by the current filter.
            if (!_scanReportsService.GenerateDetectionsCsvReport(Resources.Where(x => x.IsChecked).ToList(), out string fileName, out string csvContent))
            {
                return;
            }

            string path = _dialogService.SaveFile("CSV Files|*.csv", "Please select the destination CSV file",
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), fileName);
            if (path == null)
            {
                return;
            }

            try
            {
                File.WriteAllText(path, csvContent);
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Could not save CSV file: " + path);
                _eventAggregator.Publish(new ModalOpenEvent(new ModalErrorViewModel(_eventAggregator, "Error", "Could not save the CSV file. Please check the log file.")));
            }
        }

        private void ExecuteScanCommand()
        {
            // Only checked and available rows are scanned; they are marked Initializing before any
            // background work starts.
            var resources = Resources.Where(x => x.IsChecked && x.IsAvailable).ToList();
            if (resources.Count == 0)
            {
                return;
            }

            foreach (var resource in resources)
            {
                resource.ScanStatus = StatusType.Initializing;
            }

            // The scripts are made ready once on a worker thread before any host starts, because
            // each scan reads _scripts by suffix. If that fails, every selected row is failed
            // instead of started.
            Task.Run(() =>
            {
                bool ready = EnsureScripts();
                foreach (var resource in resources)
                {
                    if (!ready)
                    {
                        Fail(resource, "The scan scripts could not be made ready on the server.");
                        continue;
                    }

                    // Each host then runs its whole session on its own task, so one slow or
                    // offline host does not hold up the others.
                    Task.Run(() => ScanResource(resource));
                }
            });
        }

        /// <summary>
        /// Asks each followed host among the checked ones to stop.
        /// </summary>
        private void ExecuteStopCommand()
        {
            // Only rows already Scanning or Scheduled are flagged, not Initializing ones;
            // WaitForCommand reads the flag on its next poll.
            foreach (var resource in Resources.Where(x => x.IsChecked && (x.ScanStatus == StatusType.Scanning || x.ScanStatus == StatusType.Scheduled)))
            {
                resource.StopScan = true;
                WriteOutput(resource, "Stop requested");
            }
        }

        #endregion

        #region Private Methods

        private bool IsOptionChecked(string parameterName) => ScanOptions.First(x => x.ParameterName == parameterName).IsChecked;

        private string BrowseTextFile(string title) =>
            _dialogService.BrowseFile("Text Files|*.txt|All Files|*.*", title, Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));

        /// <summary>
        /// Loads the hosts, their last scan and their detections off the UI thread; rows reach the
        /// UI through ProgressChanged. Hosts with a scan queued in their session come back
        /// Scheduled and are followed.
        /// </summary>
        private void LoadResources()
        {
            IsIdle = false;
            // Followed rows stay in place of their reloaded copies, so each host keeps one follower.
            var followed = Resources.Where(x => !x.IsAvailable || x.ScanStatus == StatusType.Scheduled).ToList();
            // Clearing happens before the worker starts, so rows come back only through
            // ProgressChanged.
            Resources.Clear();
            WriteOutput(null, "Loading hosts");
            // When started from the UI thread, ProgressChanged and RunWorkerCompleted run on it,
            // which is why rows are added there rather than in DoWork.
            BackgroundWorker worker = new BackgroundWorker { WorkerReportsProgress = true };

            worker.DoWork += (sender, e) =>
            {
                try
                {
                    // At most QueryLimit host ids are fetched. With no ids DoWork ends early, the
                    // list stays empty, and the completion handler reports 0 hosts loaded.
                    List<string> ids = Get<ResourcesIdsData>($"/devices/queries/devices/v1?limit={_clientData.QueryLimit}")?.Resources ?? new List<string>();
                    if (ids.Count == 0)
                    {
                        return;
                    }

                    // Details for all ids come back in one request, with each id as its own ids
                    // parameter.
                    List<ResourceData> resources = Get<ResourcesData>("/devices/entities/devices/v1?" + IdsQuery(ids))?.Resources ?? new List<ResourceData>();

                    // Reports are discovered again on every load, so scans finished since the page
                    // opened count; a host without a saved report gets a null LastScanned.
                    _scanReportsService.DiscoverScanReports();
                    foreach (var resource in resources)
                    {
                        resource.LastScanned = _scanReportsService.GetLastScanReportFor(resource.DeviceId)?.TimeStamp;
                    }

                    AddDetections(resources);
                    AddQueuedScans(resources);

                    foreach (var resource in resources)
                    {
                        // Rows are reported only after all of them are built, so a failure in any
                        // step above leaves the page empty for this load.
                        worker.ReportProgress(0, resource);
                    }
                }
                catch (Exception ex)
                {
                    _log.Error(ex, "Could not load hosts.");
                    WriteOutput(null, "Could not load hosts: " + ex.Message);
                }
            };

            worker.ProgressChanged += (sender, e) =>
            {
                if (e.UserState is ResourceData resource)
                {
                    // The old object, with its running follower and status, is shown in place of
                    // the reloaded row; a followed host missing from the reload drops off the
                    // page.
                    var kept = followed.FirstOrDefault(x => x.DeviceId == resource.DeviceId);
                    Resources.Add(kept ?? resource);
                    // A kept row is never given a second follower; a reloaded row with a queued
                    // scan gets its first.
                    if (kept == null && resource.ScanStatus == StatusType.Scheduled)
                    {
                        Task.Run(() => FollowScan(resource));
                    }
                }
            };

            worker.RunWorkerCompleted += (sender, e) =>
            {
                // Re-enables Refresh once loading has finished, whether or not it failed.
                worker.Dispose();
                WriteOutput(null, $"{Resources.Count} hosts loaded");
                IsIdle = true;
            };

            worker.RunWorkerAsync();
        }

        private void AddDetections(List<ResourceData> resources)
        {
            // Detection ids are also capped at QueryLimit, so the counts cover at most that many
            // detections across all hosts.
            List<string> ids = Get<ResourcesIdsData>($"/detects/queries/detects/v1?limit={_clientData.QueryLimit}")?.Resources ?? new List<string>();
            if (ids.Count == 0)
            {
                return;
            }

            var detections = Post<DetectionsData>("/detects/entities/summaries/GET/v1", new IdsData(ids))?.Detections ?? new List<DetectionData>();
            foreach (var detection in detections)
            {
                // Detections of hosts that were not loaded are skipped.
                var resource = resources.FirstOrDefault(x => x.DeviceId == detection.Resource?.DeviceId);
                if (resource == null)
                {
                    continue;
                }

                resource.Detections.Add(detection);
                // Example: severities Critical, High and High give Critical 1 and High 2. A
                // severity outside these four names is kept in Detections but counted in none.
                switch (detection.Severity)
                {
                    case "Critical": resource.Critical++; break;
                    case "High": resource.High++; break;
                    case "Medium": resource.Medium++; break;
                    case "Low": resource.Low++; break;
                }

                // DateTime.MinValue marks a row with no detection time yet, so the first detection
                // always sets FirstDetectTime. After that the earliest first behavior wins, and
                // LastDetectTime keeps the latest last behavior.
                if (resource.FirstDetectTime == DateTime.MinValue || detection.FirstBehavior < resource.FirstDetectTime)
                {
                    resource.FirstDetectTime = detection.FirstBehavior;
                }

                if (detection.LastBehavior > resource.LastDetectTime)
                {
                    resource.LastDetectTime = detection.LastBehavior;
                }

                foreach (var behavior in detection.Behaviors ?? new List<BehaviorData>())
                {
                    if (!string.IsNullOrWhiteSpace(behavior.UserName))
                    {
                        // TryGetValue leaves count at 0 for a new name, so each behavior adds one:
                        // two behaviors by the same user give that user 2.
                        resource.LoggedInUsers.TryGetValue(behavior.UserName, out int count);
                        resource.LoggedInUsers[behavior.UserName] = count + 1;
                    }
                }
            }
        }

        /// <summary>
        /// A session that still has a script run queued is a scan waiting for its host.
        /// </summary>
        private void AddQueuedScans(List<ResourceData> resources)
        {
            List<string> ids = Get<ResourcesIdsData>("/real-time-response/queries/sessions/v1")?.Resources ?? new List<string>();
            if (ids.Count == 0)
            {
                return;
            }

            var sessions = Post<SessionResourcesData>("/real-time-response/entities/sessions/GET/v1", new IdsData(ids))?.Resources ?? new List<SessionResourceData>();
            foreach (var session in sessions.Where(x => x.DeletedAt == null && x.CommandsQueued))
            {
                var resource = resources.FirstOrDefault(x => x.DeviceId == session.DeviceId);
                // The latest runscript entry of the session is taken as the scan; FollowScan waits
                // on its cloud request id.
                var log = session.Logs?.LastOrDefault(x => x.BaseCommand == "runscript");
                if (resource == null || log == null)
                {
                    continue;
                }

                resource.SessionId = session.Id;
                resource.CloudRequestId = log.CloudRequestId;
                resource.OfflineQueued = true;
                // Seven days after the session was created, in local time and the short
                // date-and-time pattern, matching the text ScanResource writes for a newly queued
                // scan.
                resource.OfflineQueuedExpiration = session.CreatedAt.AddDays(7).ToLocalTime().ToString("g");
                resource.ScanStatus = StatusType.Scheduled;
            }
        }

        /// <summary>
        /// Makes sure each embedded script is on the server under its name: uploaded when missing,
        /// deleted and uploaded when its SHA-256 differs. The scripts are kept by suffix and made
        /// ready once per page, under one lock, so hosts followed at once do not race on them.
        /// </summary>
        private bool EnsureScripts()
        {
            lock (_scriptsLock)
            {
                // After one success, later callers return at once. After a failure _scripts stays
                // null, so the next scan or follower tries the whole preparation again.
                if (_scripts != null)
                {
                    return true;
                }

                var scripts = new Dictionary<string, ScriptData>();
                try
                {
                    foreach (string resourceName in _embeddedResourceService.GetResourceNamesByExtension(".ps1"))
                    {
                        // The suffix is the last dotted part of the resource name:
                        // Namespace.Scripts.Scan.ps1 gives _Scan. ScanResource, FollowScan and
                        // Stop look up _Scan, _Status and _Stop.
                        string suffix = "_" + Path.GetFileNameWithoutExtension(resourceName).Split('.').Last();
                        // The content is read with the client's signed-script setting, so changing
                        // that setting changes the hash compared below.
                        string content = _embeddedResourceService.GetResourceContent(resourceName, _clientData.UseSignedScript);
                        var script = new ScriptData(_accessData.ClientId, suffix, Sha256(content), content);

                        List<string> ids = Get<ResourcesIdsData>($"/real-time-response/queries/scripts/v1?filter=name:'{script.ScriptName}'")?.Resources ?? new List<string>();
                        if (ids.Count > 0)
                        {
                            var info = Get<ScriptInfoData>("/real-time-response/entities/scripts/v1?" + IdsQuery(ids))?.Resources?.FirstOrDefault();
                            script.Id = info?.Id;
                            // Sha256 returns lower-case hex and the server's hash is compared
                            // ignoring case; a missing hash counts as different.
                            script.UploadToServer = !string.Equals(info?.Sha256, script.Hash, StringComparison.OrdinalIgnoreCase);
                            script.DeleteFromServer = script.UploadToServer;
                        }

                        if (script.DeleteFromServer)
                        {
                            WriteOutput(null, $"Deleting the outdated script {script.ScriptName}");
                            // All ids found under the name are deleted before the new content is
                            // uploaded.
                            Send(HttpMethod.Delete, "/real-time-response/entities/scripts/v1?" + IdsQuery(ids), null);
                        }

                        if (script.UploadToServer)
                        {
                            WriteOutput(null, $"Uploading the script {script.ScriptName}");
                            var form = new MultipartFormDataContent
                            {
                                { new StringContent(script.ScriptName), "name" },
                                { new StringContent(script.Content), "content" },
                                { new StringContent("private"), "permission_type" }
                            };
                            // An error listed in the upload answer aborts the whole preparation
                            // through the catch below.
                            var result = JsonConvert.DeserializeObject<PostResultData>(Send(HttpMethod.Post, "/real-time-response/entities/scripts/v1", form));
                            if (result?.Errors?.Count > 0)
                            {
                                throw new InvalidOperationException(result.Errors[0].Message);
                            }
                        }

                        // A script is stored only once it is ready; _scripts itself is set only
                        // when every script is ready.
                        scripts[suffix] = script;
                    }
                }
                catch (Exception ex)
                {
                    _log.Error(ex, "Could not upload the scan scripts.");
                    WriteOutput(null, "Could not upload the scan scripts: " + ex.Message);
                    return false;
                }

                _scripts = scripts;
                return true;
            }
        }

        /// <summary>
        /// Opens a session, runs the scan script and follows the scan to its end.
        /// </summary>
        private void ScanResource(ResourceData resource)
        {
            try
            {
                // A row may be scanned again, so errors, progress flags, the stop request and the
                // queued state of any earlier run are reset first.
                resource.ErrorScanData = new ErrorScanData { ScanType = SelectedScanType.ToLowerInvariant() };
                resource.IsMbbrScanTaskStarted = false;
                resource.IsMbbrScanTaskEnded = false;
                resource.StopScan = false;
                resource.OfflineQueued = false;
                WriteOutput(resource, "Opening a session");

                // The session is requested with queue_offline, and the command answer below
                // reports whether the script was queued offline.
                var session = Post<PostResultData>("/real-time-response/entities/sessions/v1", new { device_id = resource.DeviceId, queue_offline = true });
                resource.SessionId = session?.Resources?.FirstOrDefault()?.SessionId;
                if (resource.SessionId == null)
                {
                    Fail(resource, "Could not open a session: " + session?.Errors?.FirstOrDefault()?.Message);
                    return;
                }

                // Relies on EnsureScripts having filled _scripts, which ExecuteScanCommand checks
                // before starting this task.
                var command = RunScript(resource, _scripts["_Scan"], BuildScanCommandLine());
                resource.CloudRequestId = command?.CloudRequestId;
                if (resource.CloudRequestId == null)
                {
                    Fail(resource, "Could not start the scan.");
                    return;
                }

                // A queued scan is still followed: WaitForCommand keeps polling until the command
                // completes, unless the scan is stopped or the page cancels.
                if (command.QueuedCommandOffline)
                {
                    resource.OfflineQueued = true;
                    resource.OfflineQueuedExpiration = DateTime.Now.AddDays(7).ToString("g");
                    resource.ScanStatus = StatusType.Scheduled;
                    WriteOutput(resource, "The host is offline: the scan is queued until " + resource.OfflineQueuedExpiration);
                }

                FollowScan(resource);
            }
            catch (Exception ex)
            {
                _log.Error(ex, $"Scan of {resource.HostName} failed.");
                Fail(resource, ex.Message);
            }
        }

        /// <summary>
        /// Waits for the answer of the scan script, then polls the status script until it prints
        /// the report. A stop request runs the stop script instead.
        /// </summary>
        private void FollowScan(ResourceData resource)
        {
            try
            {
                // Hosts loaded with a queued scan reach here without ExecuteScanCommand, so the
                // scripts are made ready before _Status or _Stop is looked up.
                if (!EnsureScripts())
                {
                    Fail(resource, "The scan scripts could not be made ready on the server.");
                    return;
                }

                Resource answer = WaitForCommand(resource, resource.CloudRequestId);
                if (answer == null)
                {
                    return;
                }

                // The scan script must print "started". Any error output, or a missing word, fails
                // the row with the errors HasErrors gathered.
                if (HasErrors(resource, answer) || !(answer.Stdout ?? string.Empty).Contains("started"))
                {
                    Fail(resource, null);
                    return;
                }

                resource.IsMbbrScanTaskStarted = true;
                resource.OfflineQueued = false;
                resource.ScanStatus = StatusType.Scanning;
                WriteOutput(resource, "Scan started");
                _syslog.Logger?.Information($"2000|Scan Started|5|suser={_clientData.ClientId} dhost={resource.HostName} outcome=success");

                while (true)
                {
                    // Each pass runs the status script with -RemoveFiles 1 or 0 from
                    // RemoveMbbrFiles and waits for its answer; output not starting with { means
                    // the scan is still running.
                    var status = WaitForCommand(resource, RunScript(resource, _scripts["_Status"], $"-RemoveFiles {(_clientData.RemoveMbbrFiles ? 1 : 0)}")?.CloudRequestId);
                    if (status == null)
                    {
                        return;
                    }

                    // Errors are checked before the JSON test, so a JSON error object is never
                    // taken for a report.
                    if (HasErrors(resource, status))
                    {
                        Fail(resource, null);
                        return;
                    }

                    if ((status.Stdout ?? string.Empty).TrimStart().StartsWith("{"))
                    {
                        Complete(resource, status.Stdout);
                        return;
                    }

                    WriteOutput(resource, "Scan running");
                    // Waits PollInterval between status runs, so each pass takes at least two
                    // seconds plus the request time.
                    Delay();
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex, $"Scan of {resource.HostName} failed.");
                Fail(resource, ex.Message);
            }
        }

        /// <summary>
        /// Polls a command until it completes; null when it could not be followed, the page was
        /// left or the user stopped the scan (then the stop script runs).
        /// </summary>
        private Resource WaitForCommand(ResourceData resource, string cloudRequestId)
        {
            if (cloudRequestId == null)
            {
                Fail(resource, "Could not run the script.");
                return null;
            }

            // Cancellation ends the loop with null and without Fail, so rows keep their status
            // when the page is left.
            while (!_cancellation.IsCancellationRequested)
            {
                // The stop flag is checked before every poll, so a stop request takes effect on
                // the next pass.
                if (resource.StopScan)
                {
                    Stop(resource);
                    return null;
                }

                var result = Get<PostResultData>($"/real-time-response/entities/admin-command/v1?cloud_request_id={cloudRequestId}&sequence_id=0");
                var answer = result?.Resources?.FirstOrDefault();
                // A missing answer fails the row with the server's first error, if any, instead of
                // polling on.
                if (answer == null)
                {
                    Fail(resource, "Could not follow the script: " + result?.Errors?.FirstOrDefault()?.Message);
                    return null;
                }

                if (answer.Complete)
                {
                    return answer;
                }

                Delay();
            }

            return null;
        }

        private void Stop(ResourceData resource)
        {
            resource.ScanStatus = StatusType.Stopping;
            WriteOutput(resource, "Stopping the scan");
            // The stop script is only sent, not awaited, and the row is failed right away with the
            // user's reason.
            RunScript(resource, _scripts["_Stop"], string.Empty);

            Fail(resource, "The scan was stopped by the user.");
        }

        private Resource RunScript(ResourceData resource, ScriptData script, string commandLine)
        {
            // Example: script name S with command line -RemoveFiles 0 gives the command string
            // runscript -CloudFile="S" -CommandLine="-RemoveFiles 0".
            var command = new CommandData
            {
                SessionId = resource.SessionId,
                DeviceId = resource.DeviceId,
                BaseCommand = "runscript",
                CommandString = $"runscript -CloudFile=\"{script.ScriptName}\" -CommandLine=\"{commandLine}\""
            };
            // Null when the server returns no resource; callers treat a null cloud request id as a
            // failure.
            return Post<PostResultData>("/real-time-response/entities/admin-command/v1", command)?.Resources?.FirstOrDefault();
        }

        /// <summary>
        /// Arguments of the scan script: single-quoted values, file contents as Base64.
        /// </summary>
        private string BuildScanCommandLine()
        {
            var builder = new StringBuilder();
            // Example with Threat type, Remove threats and Scan for rootkits checked, no files and
            // no proxy: -LicenseKey 'K' -ScanType 'threat' -Options '-remove -ark' -Exclusions ''
            // -CustomDb '' -ExtendRebootTime 0.
            builder.Append($"-LicenseKey '{_clientData.LicenseKey.ToUnsecureString()}' -ScanType '{SelectedScanType.ToLowerInvariant()}'");
            builder.Append($" -Options '{string.Join(" ", ScanOptions.Where(x => x.IsChecked).Select(x => x.ParameterName))}'");
            builder.Append($" -Exclusions '{FileToBase64(ExclusionsFile)}' -CustomDb '{FileToBase64(CustomDbFile)}'");
            if (!string.IsNullOrWhiteSpace(_clientData.ProxyServer))
            {
                builder.Append($" -ProxyServer '{_clientData.ProxyServer}' -ProxyPort {_clientData.ProxyPort}");
                builder.Append($" -ProxyUsername '{_clientData.ProxyUsername}' -ProxyPassword '{_clientData.ProxyPassword.ToUnsecureString()}'");
            }
            builder.Append($" -ExtendRebootTime {(_clientData.ExtendRebootTime ? 1 : 0)}");
            return builder.ToString();
        }

        /// <summary>
        /// A blank path sends an empty value; a path that cannot be read throws, which fails the
        /// scan through ScanResource's catch.
        /// </summary>
        private static string FileToBase64(string file) =>
            string.IsNullOrWhiteSpace(file) ? string.Empty : Convert.ToBase64String(File.ReadAllBytes(file));

        /// <summary>
        /// Errors in stderr, or ErrorScanData JSON in stdout, are kept in the host's ErrorScanData.
        /// </summary>
        private static bool HasErrors(ResourceData resource, Resource answer)
        {
            if (!string.IsNullOrWhiteSpace(answer.Stderr))
            {
                resource.ErrorScanData.Errors.Add(answer.Stderr.Trim());
            }

            string stdout = answer.Stdout?.Trim() ?? string.Empty;
            // JObject.Parse throws on text that starts with { but is not valid JSON, and
            // FollowScan's catch then fails the row.
            if (stdout.StartsWith("{") && JObject.Parse(stdout)["errors"] != null)
            {
                resource.ErrorScanData.Errors.AddRange(JsonConvert.DeserializeObject<ErrorScanData>(stdout).Errors);
            }

            return resource.ErrorScanData.HasError;
        }

        private void Complete(ResourceData resource, string json)
        {
            var report = JObject.Parse(json);
            var now = DateTime.Now;
            // Drops the fraction of a second, so LastScanned equals the time that goes into the
            // file name and that DiscoverScanReports parses back: 14:05:09.734 becomes 14:05:09.
            now = now.AddTicks(-(now.Ticks % TimeSpan.TicksPerSecond));

            resource.IsMbbrScanTaskEnded = true;
            _scanReportsService.SaveJsonReport(json, _clientData.ClientId, resource.HostName, resource.DeviceId, now);
            // A missing threatsDetected or rebootRequired value counts as false.
            resource.ThreatsFound = (int?)report["threatsDetected"] > 0;
            resource.RebootRequired = (bool?)report["rebootRequired"] == true;
            resource.LastScanned = now;
            resource.ScanStatus = StatusType.Completed;
            WriteOutput(resource, $"Scan completed, {(int?)report["threatsDetected"] ?? 0} threats found");
            _syslog.Logger?.Information($"2001|Scan Completed|5|suser={_clientData.ClientId} dhost={resource.HostName} cnt={(int?)report["threatsDetected"] ?? 0} outcome=success");
        }

        private void Fail(ResourceData resource, string error)
        {
            if (error != null)
            {
                resource.ErrorScanData.Errors.Add(error);
            }

            resource.ScanStatus = StatusType.Failed;
            // Errors are joined on one line, so the output line and the syslog message each stay
            // single-line.
            string errors = resource.ErrorScanData.FormattedErrors.Trim().Replace(Environment.NewLine, " ");
            WriteOutput(resource, "Scan failed: " + errors);
            _syslog.Logger?.Warning($"2002|Scan Failed|7|suser={_clientData.ClientId} dhost={resource.HostName} reason={errors} outcome=failure");
        }

        private void WriteOutput(ResourceData resource, string message)
        {
            string line = resource == null ? message : $"{resource.HostName}: {message}";
            _log.Information(line);
            lock (_outputLock)
            {
                // Example line: [14:05:09] web01: Scan started.
                Output += $"[{DateTime.Now:HH:mm:ss}] {line}{Environment.NewLine}";
            }
        }

        /// <summary>
        /// Waits on the cancellation handle instead of sleeping, so Cleanup wakes every waiting
        /// loop at once.
        /// </summary>
        private void Delay() => _cancellation.Token.WaitHandle.WaitOne(PollInterval);

        /// <summary>
        /// Example: ids a and b/c give ids=a&amp;ids=b%2Fc.
        /// </summary>
        private static string IdsQuery(IEnumerable<string> ids) => string.Join("&", ids.Select(x => "ids=" + Uri.EscapeDataString(x)));

        private static string Sha256(string content)
        {
            using (var sha256 = SHA256.Create())
            {
                // Lower-case hex without separators, the form compared with the server's script
                // hash.
                return BitConverter.ToString(sha256.ComputeHash(Encoding.UTF8.GetBytes(content))).Replace("-", string.Empty).ToLowerInvariant();
            }
        }

        /// <summary>
        /// Get and Post deserialize whatever body comes back, so callers check the result's Errors
        /// or a missing resource rather than a status code.
        /// </summary>
        private T Get<T>(string path) => JsonConvert.DeserializeObject<T>(Send(HttpMethod.Get, path, null));

        private T Post<T>(string path, object body) =>
            JsonConvert.DeserializeObject<T>(Send(HttpMethod.Post, path, new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json")));

        /// <summary>
        /// Sends one request with the current token and returns the body; errors come back in it.
        /// </summary>
        private string Send(HttpMethod method, string path, HttpContent content)
        {
            string url = $"https://{_accessData.BaseUrl}{path}";
            _log.Information($"{method}: {url}");
            using (var request = new HttpRequestMessage(method, url) { Content = content })
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessData.AccessToken);
                // Blocks on the response; every caller runs on a worker thread, never the UI
                // thread.
                using (HttpResponseMessage response = _httpClient.SendAsync(request).Result)
                {
                    return response.Content.ReadAsStringAsync().Result;
                }
            }
        }

        private void FilterItems()
        {
            ICollectionView view = CollectionViewSource.GetDefaultView(Resources);
            if (view != null)
            {
                // Setting Filter makes the view check every row again, so each search or toggle
                // refilters the list.
                view.Filter = new Predicate<object>(x => FilterPredicate((ResourceData)x));
            }
        }

        private bool FilterPredicate(ResourceData resource)
        {
            bool show = resource.HostName.Contains(_searchTerm, StringComparison.InvariantCultureIgnoreCase) ||
                        resource.LocalIp.Contains(_searchTerm, StringComparison.InvariantCultureIgnoreCase) ||
                        resource.ExternalIp.Contains(_searchTerm, StringComparison.InvariantCultureIgnoreCase) ||
                        resource.OsVersion.Contains(_searchTerm, StringComparison.InvariantCultureIgnoreCase);

            // Example: with HideNonDetections on, a host that matches the search but has zero
            // detections is hidden.
            return show && !(_hideNonDetections && resource.TotalDetections == 0);
        }

        #endregion
    }
}
