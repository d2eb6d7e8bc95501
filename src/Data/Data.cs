/*
 * Defines the data shapes the program moves between JSON payloads, its settings file and its bound
 * views. Classes with JsonProperty map snake_case keys to properties for Newtonsoft.Json, while
 * members marked JsonIgnore hold runtime state that is never read from or written to JSON.
 * ResourceData, ScanData and ClientData derive from ObservableObject and call OnPropertyChanged in
 * their setters; where a property is computed from others, the setters of its inputs also raise
 * its name so bindings refresh both. Settings exist in two forms: SettingsData and ClientData keep
 * secrets as SecureString, while SettingsDataEncrypted and ClientDataEncrypted carry strings and
 * pass the server index, query limit and ports through LimitToRange on every assignment.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Security;
using System.Text;
using Draberia.Common;
using Draberia.Enums;
using Draberia.Extensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Draberia.Data
{
    /// <summary>
    /// One device as read from a JSON resource record (hostname, addresses, status, seen times),
    /// plus JsonIgnore members the program fills in itself: severity counts, scan state, output
    /// text, per-user counts and detections. Setters raise change notifications so bound views
    /// follow the object as a scan progresses.
    /// </summary>
    public class ResourceData : ObservableObject
    {
        /// <summary>
        /// Counts keyed by user name. It is readonly and exposed only through LoggedInUsers, so
        /// callers fill this one dictionary instead of replacing it; DetectionsByUsers reads from
        /// it.
        /// </summary>
        private readonly Dictionary<string, int> _loggedInUsers = new Dictionary<string, int>();
        private bool _isChecked;
        private StatusType _scanStatus;
        private bool _rebootRequired;
        private bool _threatsFound;
        private string _output;

        private DateTime _lastDetectTime;
        private DateTime _firstDetectTime;
        private int _critical;
        private int _high;
        private int _medium;
        private int _low;
        /// <summary>
        /// Cache for DetectionsByUsers; stays null until that getter first finds at least one entry
        /// in LoggedInUsers.
        /// </summary>
        private string _detectionsByUsers;
        private bool _offlineQueued;
        private string _offlineQueuedExpiration;
        private DateTime? _lastScanned;
        /// <summary>
        /// Created together with the object so Detections never returns null on a new instance; it
        /// has no setter, so callers add to this list.
        /// </summary>
        private List<DetectionData> _detections = new List<DetectionData>();
        [JsonProperty(PropertyName = "hostname")]
        public string HostName { get; set; }
        [JsonProperty(PropertyName = "first_seen")]
        public DateTime FirstSeen { get; set; }
        [JsonProperty(PropertyName = "last_seen")]
        public DateTime LastSeen { get; set; }
        [JsonProperty(PropertyName = "local_ip")]
        public string LocalIp { get; set; }
        [JsonProperty(PropertyName = "external_ip")]
        public string ExternalIp { get; set; }
        [JsonProperty(PropertyName = "os_version")]
        public string OsVersion { get; set; }
        [JsonProperty(PropertyName = "device_id")]
        public string DeviceId { get; set; }
        /// <summary>
        /// Raw status text from JSON; IsContained compares it to "contained" without regard to
        /// case.
        /// </summary>
        [JsonProperty(PropertyName = "status")]
        public string Status { get; set; }
        [JsonIgnore]
        public DateTime LastDetectTime
        {
            get { return _lastDetectTime; }
            set
            {
                _lastDetectTime = value;
                OnPropertyChanged("LastDetectTime");
            }
        }
        [JsonIgnore]
        public DateTime FirstDetectTime
        {
            get { return _firstDetectTime; }
            set
            {
                _firstDetectTime = value;
                OnPropertyChanged("FirstDetectTime");
            }
        }
        [JsonIgnore]
        public int Critical
        {
            get { return _critical; }
            // Also raises TotalDetections because that property has no field and is recomputed
            // from the four counts; without the extra notification a bound total would keep
            // showing its old value. High, Medium and Low follow the same pattern.
            set
            {
                _critical = value;
                OnPropertyChanged("Critical");
                OnPropertyChanged("TotalDetections");
            }
        }
        [JsonIgnore]
        public int High
        {
            get { return _high; }
            set
            {
                _high = value;
                OnPropertyChanged("High");
                OnPropertyChanged("TotalDetections");
            }
        }
        [JsonIgnore]
        public int Medium
        {
            get { return _medium; }
            set
            {
                _medium = value;
                OnPropertyChanged("Medium");
                OnPropertyChanged("TotalDetections");
            }
        }
        [JsonIgnore]
        public int Low
        {
            get { return _low; }
            set
            {
                _low = value;
                OnPropertyChanged("Low");
                OnPropertyChanged("TotalDetections");
            }
        }
        /// <summary>
        /// Recomputed on each read; for example Critical 1, High 2, Medium 0 and Low 3 give 6.
        /// </summary>
        [JsonIgnore]
        public int TotalDetections => Critical + High + Medium + Low;
        [JsonIgnore]
        public bool IsChecked
        {
            get { return _isChecked; }
            set
            {
                _isChecked = value;
                OnPropertyChanged("IsChecked");
            }
        }
        [JsonIgnore]
        public StatusType ScanStatus
        {
            get { return _scanStatus; }
            // Raises IsAvailable as well, since IsAvailable is derived from _scanStatus and has no
            // setter of its own.
            set
            {
                _scanStatus = value;
                OnPropertyChanged("ScanStatus");
                OnPropertyChanged("IsAvailable");
            }
        }
        [JsonIgnore]
        public bool RebootRequired
        {
            get { return _rebootRequired; }
            set
            {
                _rebootRequired = value;
                OnPropertyChanged("RebootRequired");
            }
        }
        [JsonIgnore]
        public bool ThreatsFound
        {
            get { return _threatsFound; }
            set
            {
                _threatsFound = value;
                OnPropertyChanged("ThreatsFound");
            }
        }
        [JsonIgnore]
        public string SessionId { get; set; }
        [JsonIgnore]
        public string CloudRequestId { get; set; }
        [JsonIgnore]
        public string Output
        {
            get { return _output; }
            set
            {
                _output = value;
                OnPropertyChanged("Output");
            }
        }
        [JsonIgnore]
        public bool IsAvailable
        {
            get
            {
                // True only for Unknown, Completed, Failed and Scheduled; every other StatusType
                // value yields false.
                return _scanStatus == StatusType.Unknown ||
                       _scanStatus == StatusType.Completed ||
                       _scanStatus == StatusType.Failed ||
                       _scanStatus == StatusType.Scheduled;
            }
        }
        /// <summary>
        /// The static string.Equals returns false when Status is null, so a resource with no status
        /// is not contained; "Contained" or "CONTAINED" both give true.
        /// </summary>
        [JsonIgnore]
        public bool IsContained => string.Equals(Status, "contained", StringComparison.OrdinalIgnoreCase);
        [JsonIgnore]
        public string DetectionsByUsers
        {
            get
            {
                // Builds only while the cache is empty and there is something to list; with no
                // users the getter returns null and tries again on the next read. Once built, the
                // cached string is returned as is, so entries added to LoggedInUsers afterwards do
                // not appear.
                if (_detectionsByUsers == null && LoggedInUsers.Count > 0)
                {
                    var builder = new StringBuilder();
                    // Entries are listed in order of user name and each is written as "name
                    // (count), ".
                    foreach (var kvp in LoggedInUsers.OrderBy(kvp => kvp.Key))
                    {
                        builder.Append($"{kvp.Key} ({kvp.Value}), ");
                    }
                    // The Count > 0 check means at least one entry was appended, so the text ends
                    // in ", " and dropping its last two characters removes that separator; for
                    // example {bob: 2, alice: 1} becomes "alice (1), bob (2)".
                    builder.Remove(builder.Length - 2, 2);
                    _detectionsByUsers = builder.ToString();
                }
                return _detectionsByUsers;
            }
        }

        /// <summary>
        /// Internal, so only this assembly sees the per-user counts; JsonIgnore keeps them out of
        /// JSON.
        /// </summary>
        [JsonIgnore]
        internal Dictionary<string, int> LoggedInUsers => _loggedInUsers;

        [JsonIgnore]
        public bool OfflineQueued
        {
            get { return _offlineQueued; }
            set
            {
                _offlineQueued = value;
                OnPropertyChanged("OfflineQueued");
            }
        }

        [JsonIgnore]
        public string OfflineQueuedExpiration
        {
            get { return _offlineQueuedExpiration; }
            set
            {
                _offlineQueuedExpiration = value;
                OnPropertyChanged("OfflineQueuedExpiration");
            }
        }
        [JsonIgnore]
        public DateTime? LastScanned
        {
            get { return _lastScanned; }
            // Raises HasLastScanned too, since that flag is derived from whether LastScanned holds
            // a value.
            set
            {
                _lastScanned = value;
                OnPropertyChanged("LastScanned");
                OnPropertyChanged("HasLastScanned");
            }
        }
        [JsonIgnore]
        public bool HasLastScanned => LastScanned.HasValue;
        /// <summary>
        /// Initialised per instance so ErrorScanData is never null on a new resource; its HasError
        /// is false until an error is added.
        /// </summary>
        [JsonIgnore]
        public ErrorScanData ErrorScanData { get; set; } = new ErrorScanData();
        [JsonIgnore]
        public bool IsMbbrScanTaskStarted { get; set; } = false;
        [JsonIgnore]
        public bool IsMbbrScanTaskEnded { get; set; } = false;
        [JsonIgnore]
        public bool StopScan { get; set; } = false;
        /// <summary>
        /// Returns the list created with the object, not a copy; callers modify it in place.
        /// </summary>
        [JsonIgnore]
        public List<DetectionData> Detections => _detections;
    }

    /// <summary>
    /// Scan errors serialised as an "errors" array with a "scanType" that starts as "threat";
    /// HasError and FormattedErrors are JsonIgnore views over that list.
    /// </summary>
    public class ErrorScanData
    {
        [JsonIgnore]
        public bool HasError => Errors.Any();
        [JsonProperty(PropertyName = "errors")]
        public List<string> Errors { get; set; } = new List<string>();
        [JsonProperty(PropertyName = "scanType")]
        public string ScanType { get; set; } = "threat";
        [JsonIgnore]
        public string FormattedErrors
        {
            get
            {
                // AppendLine ends every error with a line terminator, so ["a", "b"] gives "a",
                // newline, "b", newline, and an empty list gives an empty string.
                var builder = new StringBuilder();
                foreach (var error in Errors)
                {
                    builder.AppendLine(error);
                }
                return builder.ToString();
            }
        }
    }

    /// <summary>
    /// Wrapper for a JSON body holding a "resources" array and an "errors" array; neither list is
    /// initialised, so a missing key leaves that property null.
    /// </summary>
    public class ResourcesData
    {
        [JsonProperty(PropertyName = "resources")]
        public List<ResourceData> Resources { get; set; }
        [JsonProperty(PropertyName = "errors")]
        public List<ErrorData> Errors { get; set; }
    }

    /// <summary>
    /// Same outer shape as ResourcesData, but "resources" carries only id strings.
    /// </summary>
    public class ResourcesIdsData
    {
        [JsonProperty(PropertyName = "resources")]
        public List<string> Resources { get; set; }
    }

    public class IdsData
    {
        /// <summary>
        /// Stores the caller's list reference itself, so later changes to that list show up when
        /// this object is serialised as {"ids": [...]}.
        /// </summary>
        public IdsData(List<string> ids)
        {
            Ids = ids;
        }
        [JsonProperty(PropertyName = "ids")]
        public List<string> Ids { get; set; }
    }

    /// <summary>
    /// A checkable option with three strings fixed at construction; only IsChecked changes
    /// afterwards, and it raises a notification when it does. Tooltip is null when not passed.
    /// </summary>
    public class ScanData : ObservableObject
    {
        public ScanData(string name, string parameterName, string tooltip = null)
        {
            Name = name;
            ParameterName = parameterName;
            Tooltip = tooltip;
        }
        public string Name { get; }
        public string ParameterName { get; }
        public string Tooltip { get; }
        private bool _isChecked;
        public bool IsChecked
        {
            get { return _isChecked; }
            set
            {
                _isChecked = value;
                OnPropertyChanged("IsChecked");
            }
        }
    }

    public class ScriptInfoData
    {
        [JsonProperty(PropertyName = "resources")]
        public IList<ScriptInfoResourceData> Resources { get; set; }
    }

    /// <summary>
    /// One script entry from a "resources" listing, with its id, name and SHA-256 hash as strings.
    /// </summary>
    public class ScriptInfoResourceData
    {
        [JsonProperty(PropertyName = "id")]
        public string Id { get; set; }
        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }
        [JsonProperty(PropertyName = "sha256")]
        public string Sha256 { get; set; }
    }

    public class ScriptData
    {
        /// <summary>
        /// Every value except Id is set here and read-only afterwards; Id has a setter and stays
        /// null until assigned later.
        /// </summary>
        public ScriptData(string clientId, string suffixName, string hash, string content)
        {
            ClientId = clientId;
            SuffixName = suffixName;
            Hash = hash;
            Content = content;
        }
        public string Id { get; set; }
        public string ClientId { get; }
        public string SuffixName { get; }
        public string Hash { get; }
        public string Content { get; }
        /// <summary>
        /// Plain concatenation, recomputed on each read; ClientId "abc" with SuffixName "-x" gives
        /// "abc-x".
        /// </summary>
        public string ScriptName => ClientId + SuffixName;
        /// <summary>
        /// New scripts start marked for upload and not for deletion.
        /// </summary>
        public bool UploadToServer { get; set; } = true;
        public bool DeleteFromServer { get; set; } = false;
    }

    /// <summary>
    /// One log entry inside a session's "logs" array; SessionId and CloudRequestId share their
    /// names with JsonIgnore properties on ResourceData.
    /// </summary>
    public class LogData
    {
        [JsonProperty(PropertyName = "base_command")]
        public string BaseCommand { get; set; }
        [JsonProperty(PropertyName = "created_at")]
        public DateTime CreatedAt { get; set; }
        [JsonProperty(PropertyName = "updated_at")]
        public DateTime UpdatedAt { get; set; }
        [JsonProperty(PropertyName = "session_id")]
        public string SessionId { get; set; }
        [JsonProperty(PropertyName = "cloud_request_id")]
        public string CloudRequestId { get; set; }
    }

    public class SessionResourceData
    {
        [JsonProperty(PropertyName = "id")]
        public string Id { get; set; }
        [JsonProperty(PropertyName = "created_at")]
        public DateTime CreatedAt { get; set; }
        [JsonProperty(PropertyName = "updated_at")]
        public DateTime UpdatedAt { get; set; }
        /// <summary>
        /// Nullable, so a JSON null or an absent "deleted_at" key leaves it null rather than
        /// DateTime.MinValue.
        /// </summary>
        [JsonProperty(PropertyName = "deleted_at")]
        public DateTime? DeletedAt { get; set; }
        [JsonProperty(PropertyName = "device_id")]
        public string DeviceId { get; set; }
        /// <summary>
        /// Read as a Guid, so the JSON value must be text Newtonsoft.Json can parse as a GUID.
        /// </summary>
        [JsonProperty(PropertyName = "user_uuid")]
        public Guid UserUuid { get; set; }
        [JsonProperty(PropertyName = "logs")]
        public IList<LogData> Logs { get; set; }
        [JsonProperty(PropertyName = "offline_queued")]
        public bool OfflineQueued { get; set; }
        [JsonProperty(PropertyName = "commands_queued")]
        public bool CommandsQueued { get; set; }
    }

    public class SessionResourcesData
    {
        [JsonProperty(PropertyName = "resources")]
        public IList<SessionResourceData> Resources { get; set; }
    }

    /// <summary>
    /// In-memory settings: the password is a SecureString here but a string in
    /// SettingsDataEncrypted, and the clients sit in an ObservableCollection so adding or removing
    /// one raises collection change events for bound lists.
    /// </summary>
    internal class SettingsData
    {
        public SecureString Password { get; set; }
        public string LastClientName { get; set; }
        public ObservableCollection<ClientData> Clients { get; set; }
    }

    /// <summary>
    /// The settings file: the password and each client's secrets are stored encrypted.
    /// </summary>
    internal class SettingsDataEncrypted
    {
        [JsonProperty(PropertyName = "password")]
        public string Password { get; set; }
        [JsonProperty(PropertyName = "last_client_name")]
        public string LastClientName { get; set; }
        /// <summary>
        /// Starts as an empty list, so a new instance serialises "clients" as an empty array rather
        /// than null.
        /// </summary>
        [JsonProperty(PropertyName = "clients")]
        public List<ClientDataEncrypted> Clients { get; set; } = new List<ClientDataEncrypted>();
    }

    /// <summary>
    /// Per-client settings in memory, with secrets held as SecureString. The client, scan and file
    /// members raise OnPropertyChanged, while QueryLimit, LicenseKey, the three reboot, file and
    /// script flags and the proxy, syslog and email members are plain auto-properties that raise
    /// nothing when set.
    /// </summary>
    internal class ClientData : ObservableObject
    {
        public string ClientName { get { return _clientName; } set { _clientName = value; OnPropertyChanged("ClientName"); } }
        private string _clientName;
        public string ClientId { get { return _clientId; } set { _clientId = value; OnPropertyChanged("ClientId"); } }
        private string _clientId;
        public SecureString Secret { get { return _secret; } set { _secret = value; OnPropertyChanged("Secret"); } }
        private SecureString _secret;
        public string Server { get { return _server; } set { _server = value; OnPropertyChanged("Server"); } }
        private string _server;
        public string ScanType { get { return _scanType; } set { _scanType = value; OnPropertyChanged("ScanType"); } }
        private string _scanType;
        public bool ScanRemove { get { return _scanRemove; } set { _scanRemove = value; OnPropertyChanged("ScanRemove"); } }
        private bool _scanRemove;
        public bool ScanNoReboot { get { return _scanNoReboot; } set { _scanNoReboot = value; OnPropertyChanged("ScanNoReboot"); } }
        private bool _scanNoReboot;
        public bool ScanArk { get { return _scanArk; } set { _scanArk = value; OnPropertyChanged("ScanArk"); } }
        private bool _scanArk;
        public bool ScanNoArchive { get { return _scanNoArchive; } set { _scanNoArchive = value; OnPropertyChanged("ScanNoArchive"); } }
        private bool _scanNoArchive;
        public bool ScanIgnorePu { get { return _scanIgnorePu; } set { _scanIgnorePu = value; OnPropertyChanged("ScanIgnorePu"); } }
        private bool _scanIgnorePu;
        public bool ScanLowImpact { get { return _scanLowImpact; } set { _scanLowImpact = value; OnPropertyChanged("ScanLowImpact"); } }
        private bool _scanLowImpact;
        public bool ScanUseExpert { get { return _scanUseExpert; } set { _scanUseExpert = value; OnPropertyChanged("ScanUseExpert"); } }
        private bool _scanUseExpert;
        public bool ScanForceCancel { get { return _scanForceCancel; } set { _scanForceCancel = value; OnPropertyChanged("ScanForceCancel"); } }
        private bool _scanForceCancel;
        /// <summary>
        /// Defaults to 100 like ClientDataEncrypted, but this setter applies no range; LimitToRange
        /// runs only on the encrypted form.
        /// </summary>
        public int QueryLimit { get; set; } = 100;
        public string ExclusionsFile { get { return _exclusionsFile; } set { _exclusionsFile = value; OnPropertyChanged("ExclusionsFile"); } }
        private string _exclusionsFile;
        public string CustomDbFile { get { return _customDbFile; } set { _customDbFile = value; OnPropertyChanged("CustomDbFile"); } }
        private string _customDbFile;
        public SecureString LicenseKey { get; set; }
        public bool ExtendRebootTime { get; set; } = true;
        public bool RemoveMbbrFiles { get; set; } = true;
        public bool UseSignedScript { get; set; } = true;
        public string ProxyServer { get; set; }
        public int? ProxyPort { get; set; }
        public string ProxyUsername { get; set; }
        public SecureString ProxyPassword { get; set; }
        public string SyslogServer { get; set; }
        public int? SyslogPort { get; set; }
        public Protocol SyslogProtocol { get; set; }
        public string EmailServer { get; set; }
        public int? EmailPort { get; set; }
        public string EmailUsername { get; set; }
        public SecureString EmailPassword { get; set; }
        public bool EmailSsl { get; set; }
        public string EmailTo { get; set; }
    }

    /// <summary>
    /// On-disk form of one client: each SecureString of ClientData is a string here, and the
    /// numeric members run their setters through LimitToRange.
    /// </summary>
    internal class ClientDataEncrypted
    {
        [JsonProperty(PropertyName = "client_name")]
        public string ClientName { get; set; }
        [JsonProperty(PropertyName = "client_id")]
        public string ClientId { get; set; }
        [JsonProperty(PropertyName = "secret")]
        public string Secret { get; set; }
        /// <summary>
        /// Starts at 0, so a file without "server_index" leaves 0.
        /// </summary>
        private int? _serverIndex = 0;
        /// <summary>
        /// DefaultValue does not assign the property; it only matters when the serializer's
        /// DefaultValueHandling consults it.
        /// </summary>
        [JsonProperty(PropertyName = "server_index"), System.ComponentModel.DefaultValue(0)]
        public int? ServerIndex
        {
            get
            {
                return _serverIndex;
            }
            set
            {
                // Every assignment, including those Newtonsoft.Json makes while reading the file,
                // passes through LimitToRange with 0 and 3 as bounds and 0 as the third argument.
                _serverIndex = value.LimitToRange(0, 3, 0);
            }
        }

        [JsonProperty(PropertyName = "scan_type"), System.ComponentModel.DefaultValue("Threat")]
        public string ScanType { get; set; }
        [JsonProperty(PropertyName = "scan_remove")]
        public bool ScanRemove { get; set; }
        [JsonProperty(PropertyName = "scan_noreboot")]
        public bool ScanNoReboot { get; set; }
        [JsonProperty(PropertyName = "scan_ark")]
        public bool ScanArk { get; set; }
        [JsonProperty(PropertyName = "scan_noarchive")]
        public bool ScanNoArchive { get; set; }
        [JsonProperty(PropertyName = "scan_ignorepu")]
        public bool ScanIgnorePu { get; set; }
        [JsonProperty(PropertyName = "scan_lowimpact")]
        public bool ScanLowImpact { get; set; }
        [JsonProperty(PropertyName = "scan_useExpert")]
        public bool ScanUseExpert { get; set; }
        [JsonProperty(PropertyName = "scan_forceCancel")]
        public bool ScanForceCancel { get; set; }
        [JsonProperty(PropertyName = "exclusions_file")]
        public string ExclusionsFile { get; set; }
        [JsonProperty(PropertyName = "custom_db_file")]
        public string CustomDbFile { get; set; }

        /// <summary>
        /// Starts at 100 so a missing "query_limit" keeps that value.
        /// </summary>
        private int? _queryLimit = 100;
        [JsonProperty(PropertyName = "query_limit")]
        public int? QueryLimit
        {
            get
            {
                return _queryLimit;
            }
            set
            {
                // Each assignment, from code or JSON, passes through LimitToRange with bounds 1
                // and 9999 and 100 as the third argument.
                _queryLimit = value.LimitToRange(1, 9999, 100);
            }
        }

        [JsonProperty(PropertyName = "license_key")]
        public string LicenseKey { get; set; }

        private bool _extendRebootTime = true;
        [JsonProperty(PropertyName = "extend_reboot_time")]
        public bool ExtendRebootTime { get { return _extendRebootTime; } set { _extendRebootTime = value; } }
        [JsonProperty(PropertyName = "remove_mbbr_files"), System.ComponentModel.DefaultValue(true)]
        public bool RemoveMbbrFiles { get; set; }
        [JsonProperty(PropertyName = "use_signed_script"), System.ComponentModel.DefaultValue(true)]
        public bool UseSignedScript { get; set; } = true;
        [JsonProperty(PropertyName = "proxy_server")]
        public string ProxyServer { get; set; }
        /// <summary>
        /// Starts null, so an absent "proxy_port" stays null; assigned values pass through
        /// LimitToRange with bounds 0 and 65535 and no third argument. The syslog and email ports
        /// use the same bounds.
        /// </summary>
        private int? _proxyPort;
        [JsonProperty(PropertyName = "proxy_port"), System.ComponentModel.DefaultValue(null)]
        public int? ProxyPort { get { return _proxyPort; } set { _proxyPort = value.LimitToRange(0, 65535); } }
        [JsonProperty(PropertyName = "proxy_username")]
        public string ProxyUsername { get; set; }
        [JsonProperty(PropertyName = "proxy_password")]
        public string ProxyPassword { get; set; }
        [JsonProperty(PropertyName = "syslog_server")]
        public string SyslogServer { get; set; }
        private int? _syslogPort;
        [JsonProperty(PropertyName = "syslog_port"), System.ComponentModel.DefaultValue(null)]
        public int? SyslogPort { get { return _syslogPort; } set { _syslogPort = value.LimitToRange(0, 65535); } }
        /// <summary>
        /// StringEnumConverter writes the enum by name, such as "UDP", instead of its number, and
        /// reads names back.
        /// </summary>
        [JsonProperty(PropertyName = "syslog_protocol"), JsonConverter(typeof(StringEnumConverter)), System.ComponentModel.DefaultValue(Protocol.UDP)]
        public Protocol SyslogProtocol { get; set; }
        [JsonProperty(PropertyName = "email_server")]
        public string EmailServer { get; set; }
        private int? _emailPort;
        [JsonProperty(PropertyName = "email_port"), System.ComponentModel.DefaultValue(null)]
        public int? EmailPort { get { return _emailPort; } set { _emailPort = value.LimitToRange(0, 65535); } }
        [JsonProperty(PropertyName = "email_username")]
        public string EmailUsername { get; set; }
        [JsonProperty(PropertyName = "email_password")]
        public string EmailPassword { get; set; }
        [JsonProperty(PropertyName = "email_ssl")]
        public bool EmailSsl { get; set; }
        [JsonProperty(PropertyName = "email_to")]
        public string EmailTo { get; set; }
    }

    /// <summary>
    /// Has no JsonProperty attributes, so the lowercase property names themselves become the wire
    /// names unless the serializer's naming settings change them.
    /// </summary>
    public class UpdateRequest
    {
        public string product { get; set; }
        public string build { get; set; }
        public string semver { get; set; }
        public string os_version { get; set; }
        public string installation_token { get; set; }
        public InstalledPackage[] installed_packages { get; set; }
    }


    /// <summary>
    /// One installed package entry sent in installed_packages, named the same way as UpdateRequest.
    /// </summary>
    public class InstalledPackage
    {
        public string name { get; set; }
        public string semver { get; set; }
        public string channel { get; set; }
    }

    /// <summary>
    /// One downloadable file: its URL, size in bytes as an unsigned 64-bit value, original name and
    /// content type.
    /// </summary>
    public class FileHash
    {
        [JsonProperty("url")]
        public string Url { get; set; }

        [JsonProperty("file_size")]
        public ulong FileSize { get; set; }

        [JsonProperty("original_filename")]
        public string OriginalFilename { get; set; }

        [JsonProperty("content_type")]
        public string ContentType { get; set; }
    }

    /// <summary>
    /// Product, build and semver with the packages it contains, each package listing its files.
    /// </summary>
    public class Manifest
    {
        [JsonProperty("product")]
        public string Product { get; set; }

        [JsonProperty("build")]
        public string Build { get; set; }

        [JsonProperty("semver")]
        public string Semver { get; set; }

        [JsonProperty("packages")]
        public Package[] Packages { get; set; }
    }

    public class Package
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("semver")]
        public string Semver { get; set; }

        [JsonProperty("channel")]
        public string Channel { get; set; }

        /// <summary>
        /// Keyed by the SHA-256 of each file.
        /// </summary>
        [JsonProperty("files")]
        public Dictionary<string, FileHash> Files { get; set; }
    }

    /// <summary>
    /// Uses capitalised keys "Status" and "Manifest", unlike the snake_case keys elsewhere;
    /// Manifest is null when the key is absent.
    /// </summary>
    public class UpdateResponse
    {
        [JsonProperty("Status")]
        public string Status { get; set; }

        [JsonProperty("Manifest")]
        public Manifest Manifest { get; set; }
    }
}
