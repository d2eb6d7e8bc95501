/*
 * Edits the current client's settings in a modal dialog. The constructor copies the stored values
 * into editable fields, holding numbers as text, and turns on the proxy, credential, syslog and
 * email sections only when their values are present. The IDataErrorInfo indexer checks a field
 * only while its section is enabled, and records a flag that CanExecuteOkCommand combines. OK
 * writes the edits back into the same ClientData object, rebuilds the syslog logger, saves and
 * publishes ModalCloseEvent; Cancel publishes the same event with IsOk false and writes nothing
 * back. The test commands use the current, unsaved field values and show their result for two
 * seconds.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Security;
using System.Threading.Tasks;
using Draberia.Common;
using Draberia.Data;
using Draberia.Enums;
using Draberia.Events;
using Draberia.Interfaces;
using System.Windows.Input;
using Serilog;

namespace Draberia.ViewModels
{
	internal class ModalSettingsViewModel : ObservableObject, IDataErrorInfo
	{
		private readonly ILogger _log;
		private readonly ISyslog _syslog;
		private readonly IEventAggregator _eventAggregator;
		private readonly ISettingsService _settingsService;
		private readonly IEmailService _emailService;

		/// <summary>
		/// The live settings object from the settings service; only ExecuteOkCommand writes to it.
		/// </summary>
		private readonly ClientData _clientData;

		private bool _isUseProxyServer;
		private bool _isRequireCredentials;
		private bool _isSyslogEnabled;
		private bool _isEmailEnabled;

		private RelayCommand _okCommand;
		private RelayCommand _cancelCommand;
		private RelayCommand _testSyslogCommand;
		private RelayCommand _testEmailCommand;

		private string _testSyslogMessage;
		private string _testEmailMessage;

		/// <summary>
		/// All flags start false and change only when the indexer is queried for their property,
		/// which is what enables OK and the test commands.
		/// </summary>
		private bool _isValidQueryLimit;
		private bool _isValidLicenseKey;
		private bool _isValidProxyServer;
		private bool _isValidProxyPort;
		private bool _isValidProxyUsername;
		private bool _isValidProxyPassword;
		private bool _isValidSyslogServer;
		private bool _isValidSyslogPort;
		private bool _isValidEmailServer;
		private bool _isValidEmailPort;
		private bool _isValidEmailUsername;
		private bool _isValidEmailPassword;
		private bool _isValidEmailTo;

		/// <summary>
		/// Numeric settings are held as text so that invalid input can be shown and flagged;
		/// ExecuteOkCommand parses them back.
		/// </summary>
		private string _queryLimit;
		private SecureString _licenseKey;
		private bool _extendRebootTime;
		private string _proxyServer;
		private string _proxyPort;
		private string _proxyUsername;
		private SecureString _proxyPassword;
		private string _syslogServer;
		private string _syslogPort;
		private IList<string> _syslogProtocols;
		private string _syslogProtocol;
		private string _emailServer;
		private string _emailPort;
		private string _emailUsername;
		private SecureString _emailPassword;
		private string _emailTo;
		private bool _emailSsl;

		private bool _removeMbbrFiles;
		private bool _useSignedScript;

		internal ModalSettingsViewModel(ILogger log,
			ISyslog syslog,
			IEventAggregator eventAggregator,
			ISettingsService settingsService,
			IEmailService emailService)
		{
			// The choices are the enum member names, so any selected value can later be turned
			// back into a Protocol with Enum.Parse.
			_syslogProtocols = new List<string>
			{
				nameof(Protocol.TCP),
				nameof(Protocol.UDP)
			};
			_log = log;
			_syslog = syslog;
			_eventAggregator = eventAggregator;
			_settingsService = settingsService;
			_emailService = emailService;
			_clientData = _settingsService.GetCurrentClient;

			_queryLimit = _clientData.QueryLimit.ToString();
			_licenseKey = _clientData.LicenseKey;
			_extendRebootTime = _clientData.ExtendRebootTime;

			// Proxy stuff
			_proxyServer = _clientData.ProxyServer;
			// A stored null port becomes a null string, which leaves the proxy section switched
			// off below.
			_proxyPort = _clientData.ProxyPort?.ToString();
			_proxyUsername = _clientData.ProxyUsername;
			_proxyPassword = _clientData.ProxyPassword;
			// Set through the property, not the field, so the change notification runs and bound
			// fields are revalidated.
			IsUseProxyServer = string.IsNullOrWhiteSpace(_proxyServer) == false && string.IsNullOrWhiteSpace(_proxyPort) == false;
			// A null password makes the comparison false, so credentials are off when no password
			// is stored.
			IsRequireCredentials = string.IsNullOrWhiteSpace(_proxyUsername) == false && _proxyPassword?.Length > 0;

			// Syslog
			_syslogServer = _clientData.SyslogServer;
			_syslogPort = _clientData.SyslogPort?.ToString();
			_syslogProtocol = Enum.GetName(typeof(Protocol), _clientData.SyslogProtocol);
			IsSyslogEnabled = string.IsNullOrWhiteSpace(_syslogServer) == false && string.IsNullOrWhiteSpace(_syslogPort) == false;

			_emailServer = _clientData.EmailServer;
			_emailPort = _clientData.EmailPort?.ToString();
			_emailUsername = _clientData.EmailUsername;
			_emailPassword = _clientData.EmailPassword;
			_emailSsl = _clientData.EmailSsl;
			_emailTo = _clientData.EmailTo;
			// EmailTo is not part of this check; the section is on when server, port, username and
			// a non-empty password are all stored.
			IsEmailEnabled = string.IsNullOrWhiteSpace(_emailServer) == false && string.IsNullOrWhiteSpace(_emailPort) == false && string.IsNullOrWhiteSpace(_emailUsername) == false && _emailPassword?.Length > 0;

			RemoveMbbrFiles = _clientData.RemoveMbbrFiles;
			UseSignedScript = _clientData.UseSignedScript;
		}

		public SettingsData Settings { get; set; }
		public bool IsOk { get; set; }

		public string QueryLimit
		{
			get => _queryLimit;
			set
			{
				_queryLimit = value;
				OnPropertyChanged(nameof(QueryLimit));
				// Null-conditional because the OK command is created only when OkCommand is first
				// read.
				_okCommand?.RaiseCanExecuteChanged();
			}
		}

		public SecureString LicenseKey
		{
			get => _licenseKey;
			set
			{
				_licenseKey = value;
				OnPropertyChanged(nameof(LicenseKey));
				_okCommand?.RaiseCanExecuteChanged();
			}
		}

		public bool ExtendRebootTime
		{
			get => _extendRebootTime;
			set
			{
				_extendRebootTime = value;
				OnPropertyChanged(nameof(ExtendRebootTime));
			}
		}

		public bool RemoveMbbrFiles
		{
			get => _removeMbbrFiles;
			set
			{
				_removeMbbrFiles = value;
				OnPropertyChanged(nameof(RemoveMbbrFiles));
			}
		}

		public bool UseSignedScript
		{
			get => _useSignedScript;
			set
			{
				_useSignedScript = value;
				OnPropertyChanged(nameof(UseSignedScript));
			}
		}

		#region Proxy server

		public bool IsUseProxyServer
		{
			get => _isUseProxyServer;
			set
			{
				_isUseProxyServer = value;
				OnPropertyChanged(nameof(IsUseProxyServer));
				// An empty property name is the INotifyPropertyChanged signal that every property
				// changed, so all bound fields are queried again and each flag is recomputed under
				// the new rules.
				OnPropertyChanged(string.Empty);
			}
		}

		public bool IsRequireCredentials
		{
			get => _isRequireCredentials;
			set
			{
				_isRequireCredentials = value;
				OnPropertyChanged(nameof(IsRequireCredentials));
				OnPropertyChanged(string.Empty);
			}
		}

		public string ProxyServer
		{
			get => _proxyServer;
			set
			{
				_proxyServer = value;
				OnPropertyChanged(nameof(ProxyServer));
				_okCommand?.RaiseCanExecuteChanged();
			}
		}

		public string ProxyPort
		{
			get => _proxyPort;
			set
			{
				_proxyPort = value;
				OnPropertyChanged(nameof(ProxyPort));
				_okCommand?.RaiseCanExecuteChanged();
			}
		}

		public string ProxyUsername
		{
			get => _proxyUsername;
			set
			{
				_proxyUsername = value;
				OnPropertyChanged(nameof(ProxyUsername));
				_okCommand?.RaiseCanExecuteChanged();
			}
		}

		public SecureString ProxyPassword
		{
			get => _proxyPassword;
			set
			{
				_proxyPassword = value;
				OnPropertyChanged(nameof(ProxyPassword));
				_okCommand?.RaiseCanExecuteChanged();
			}
		}
		#endregion

		#region Syslog
		public bool IsSyslogEnabled
		{
			get => _isSyslogEnabled;
			set
			{
				_isSyslogEnabled = value;
				OnPropertyChanged(nameof(IsSyslogEnabled));
				// Unlike the proxy and email toggles, this re-announces only the server and port
				// fields rather than every property.
				OnPropertyChanged(nameof(SyslogServer));
				OnPropertyChanged(nameof(SyslogPort));
				_testSyslogCommand?.RaiseCanExecuteChanged();
			}
		}

		public string SyslogServer
		{
			get => _syslogServer;
			set
			{
				_syslogServer = value;
				OnPropertyChanged(nameof(SyslogServer));
				_okCommand?.RaiseCanExecuteChanged();
				_testSyslogCommand?.RaiseCanExecuteChanged();
			}
		}

		public string SyslogPort
		{
			get => _syslogPort;
			set
			{
				_syslogPort = value;
				OnPropertyChanged(nameof(SyslogPort));
				_okCommand?.RaiseCanExecuteChanged();
				_testSyslogCommand?.RaiseCanExecuteChanged();
			}
		}

		public IList<string> SyslogProtocols => _syslogProtocols;

		public string SyslogProtocol
		{
			get => _syslogProtocol;
			set
			{
				_syslogProtocol = value;
				OnPropertyChanged(nameof(SyslogProtocol));
			}
		}

		public string TestSyslogMessage
		{
			get => _testSyslogMessage;
			set
			{
				_testSyslogMessage = value;
				OnPropertyChanged(nameof(TestSyslogMessage));
			}
		}

		public ICommand TestSyslogCommand => _testSyslogCommand ?? (_testSyslogCommand = new RelayCommand(ExecuteTestSyslogCommand, CanExecuteTestSyslogCommand));
		#endregion

		public ICommand OkCommand => _okCommand ?? (_okCommand = new RelayCommand(ExecuteOkCommand, CanExecuteOkCommand));
		public ICommand CancelCommand => _cancelCommand ?? (_cancelCommand = new RelayCommand(ExecuteCancelCommand));

		#region Email
		public bool IsEmailEnabled
		{
			get => _isEmailEnabled;
			set
			{
				_isEmailEnabled = value;
				OnPropertyChanged(nameof(IsEmailEnabled));
				OnPropertyChanged(string.Empty);
				_testEmailCommand?.RaiseCanExecuteChanged();
			}
		}

		public string EmailServer
		{
			get => _emailServer;
			set
			{
				_emailServer = value;
				OnPropertyChanged(nameof(EmailServer));
				_okCommand?.RaiseCanExecuteChanged();
			}
		}

		public string EmailPort
		{
			get => _emailPort;
			set
			{
				_emailPort = value;
				OnPropertyChanged(nameof(EmailPort));
				_okCommand?.RaiseCanExecuteChanged();
			}
		}

		public string EmailUsername
		{
			get => _emailUsername;
			set
			{
				_emailUsername = value;
				OnPropertyChanged(nameof(EmailUsername));
				_okCommand?.RaiseCanExecuteChanged();
			}
		}

		public SecureString EmailPassword
		{
			get => _emailPassword;
			set
			{
				_emailPassword = value;
				OnPropertyChanged(nameof(EmailPassword));
				_okCommand?.RaiseCanExecuteChanged();
			}
		}

		public bool EmailSsl
		{
			get => _emailSsl;
			set
			{
				_emailSsl = value;
				OnPropertyChanged(nameof(EmailSsl));
			}
		}

		public string EmailTo
		{
			get => _emailTo;
			set
			{
				_emailTo = value;
				OnPropertyChanged(nameof(EmailTo));
				_okCommand?.RaiseCanExecuteChanged();
			}
		}


		public ICommand TestEmailCommand => _testEmailCommand ?? (_testEmailCommand = new RelayCommand(ExecuteTestEmailCommand, CanExecuteTestEmailCommand));

		public string TestEmailMessage
		{
			get => _testEmailMessage;
			set
			{
				_testEmailMessage = value;
				OnPropertyChanged(nameof(TestEmailMessage));
			}
		}
		#endregion

		public string Error => null;

		/// <summary>
		/// When a section is off, its flags keep their last values, but CanExecuteOkCommand and the
		/// test commands ignore them in that case.
		/// </summary>
		public string this[string propertyName]
		{
			get
			{
				if (_isUseProxyServer)
				{
					// Server
					if (propertyName == nameof(ProxyServer))
					{
						_isValidProxyServer = string.IsNullOrWhiteSpace(_proxyServer) == false;
						if (_isValidProxyServer == false)
						{
							return "The proxy server can not be empty";
						}
					}

					// Port
					if (propertyName == nameof(ProxyPort))
					{
						// For example, "8080" passes, while "0", "70000" or "abc" fail.
						_isValidProxyPort = IsInRange(_proxyPort, 1, 65535);
						if (_isValidProxyPort == false)
						{
							return "Port must be an integer in range 1-65535";
						}
					}

					if (_isRequireCredentials)
					{
						// Username
						if (propertyName == nameof(ProxyUsername))
						{
							_isValidProxyUsername = string.IsNullOrWhiteSpace(_proxyUsername) == false;
							if (_isValidProxyUsername == false)
							{
								return "Username can not be empty";
							}
						}

						// Password
						if (propertyName == nameof(ProxyPassword))
						{
							_isValidProxyPassword = _proxyPassword?.Length > 0;
							if (_isValidProxyPassword == false)
							{
								return "Password can not be empty";
							}
						}
					}
				}

				// Query limit
				if (propertyName == nameof(QueryLimit))
				{
					_isValidQueryLimit = IsInRange(_queryLimit, 1, 5000);
					if (_isValidQueryLimit == false)
					{
						return "Limit must be an integer in range 1-5000";
					}
				}

				// License key
				if (propertyName == nameof(LicenseKey))
				{
					// Null or empty is accepted, and ExecuteOkCommand then clears the stored key;
					// any other key must be exactly 23 characters long.
					_isValidLicenseKey = LicenseKey == null || LicenseKey?.Length == 0 || LicenseKey?.Length == 23;
					if (_isValidLicenseKey == false)
					{
						return "Invalid license key";
					}
				}

				if (_isSyslogEnabled)
				{
					// Server
					if (propertyName == nameof(SyslogServer))
					{
						// CheckHostName returns Unknown for null, empty or malformed input, so a
						// DNS name, IPv4 address or IPv6 address passes.
						_isValidSyslogServer = Uri.CheckHostName(_syslogServer) != UriHostNameType.Unknown;
						if (_isValidSyslogServer == false)
						{
							return "Please provide a valid IP address or a host name";
						}
					}

					// Port
					if (propertyName == nameof(SyslogPort))
					{
						_isValidSyslogPort = IsInRange(_syslogPort, 1, 65535);
						if (_isValidSyslogPort == false)
						{
							return "Port must be an integer in range 1-65535";
						}
					}
				}

				if (_isEmailEnabled)
				{
					// Server
					if (propertyName == nameof(EmailServer))
					{
						_isValidEmailServer = Uri.CheckHostName(_emailServer) != UriHostNameType.Unknown;
						if (_isValidEmailServer == false)
						{
							return "Please provide a valid SMTP host";
						}
					}

					// Port
					if (propertyName == nameof(EmailPort))
					{
						_isValidEmailPort = IsInRange(_emailPort, 1, 65535);
						if (_isValidEmailPort == false)
						{
							return "Port must be an integer in range 1-65535";
						}
					}

					// Username
					if (propertyName == nameof(EmailUsername))
					{
						// The username must be an email address; the email dialog also uses it as
						// the From address.
						_isValidEmailUsername = _emailService.IsValidEmail(_emailUsername);
						if (_isValidEmailUsername == false)
						{
							return "Invalid email address";
						}
					}

					// Password
					if (propertyName == nameof(EmailPassword))
					{
						_isValidEmailPassword = _emailPassword?.Length > 0;
						if (_isValidEmailPassword == false)
						{
							return "Password can not be empty";
						}
					}

					// To
					if (propertyName == nameof(EmailTo))
					{
						// Checked as a single value, so unlike the email dialog's To field, a
						// ';'-separated list is not split here.
						_isValidEmailTo = _emailService.IsValidEmail(_emailTo);
						if (_isValidEmailTo == false)
						{
							return "Invalid email address";
						}
					}
				}

				return null;
			}
		}

		/// <summary>
		/// Despite its name, isValidQueryLimit also requires a valid license key. Each section adds
		/// its flags only when it is enabled, and proxy credentials count only when they are
		/// required.
		/// </summary>
		private bool CanExecuteOkCommand()
		{
			var isValidQueryLimit = _isValidQueryLimit && _isValidLicenseKey;

			var isValidProxyServer = true;
			var isValidSyslogServer = true;
			var isValidEmailServer = true;

			if (IsUseProxyServer)
			{
				if (IsRequireCredentials)
				{
					isValidProxyServer = _isValidProxyServer && _isValidProxyPort && _isValidProxyUsername && _isValidProxyPassword;
				}
				else
				{
					isValidProxyServer = _isValidProxyServer && _isValidProxyPort;
				}
			}

			if (IsSyslogEnabled)
			{
				isValidSyslogServer = _isValidSyslogServer && _isValidSyslogPort;
			}

			if (IsEmailEnabled)
			{
				isValidEmailServer = _isValidEmailServer && _isValidEmailPort && _isValidEmailUsername && _isValidEmailPassword && _isValidEmailTo;
			}

			return isValidQueryLimit && isValidProxyServer && isValidSyslogServer && isValidEmailServer;
		}

		/// <summary>
		/// The int.Parse calls assume the matching range checks passed, which CanExecuteOkCommand
		/// requires before OK can run. A disabled section has its stored values cleared.
		/// </summary>
		private void ExecuteOkCommand()
		{
			#region Proxy server
			if (IsUseProxyServer)
			{
				_clientData.ProxyServer = ProxyServer;
				_clientData.ProxyPort = int.Parse(ProxyPort);

				if (IsRequireCredentials)
				{
					_clientData.ProxyUsername = ProxyUsername;
					_clientData.ProxyPassword = ProxyPassword;
				}
				else
				{
					_clientData.ProxyUsername = string.Empty;
					// Clears the stored SecureString in place instead of replacing it.
					_clientData.ProxyPassword?.Clear();
				}
			}
			else
			{
				_clientData.ProxyServer = string.Empty;
				_clientData.ProxyPort = null;
				_clientData.ProxyUsername = string.Empty;
				_clientData.ProxyPassword?.Clear();
			}
			#endregion

			_clientData.QueryLimit = int.Parse(QueryLimit);
			// Only a 23-character key is stored; an empty or missing key clears the saved one.
			if (LicenseKey?.Length == 23)
			{
				_clientData.LicenseKey = LicenseKey;
			}
			else
			{
				_clientData.LicenseKey?.Clear();
			}
			_clientData.ExtendRebootTime = ExtendRebootTime;
			_clientData.RemoveMbbrFiles = RemoveMbbrFiles;
			_clientData.UseSignedScript = UseSignedScript;

			#region Syslog
			if (IsSyslogEnabled)
			{
				var port = int.Parse(SyslogPort);
				var protocol = (Protocol)Enum.Parse(typeof(Protocol), SyslogProtocol);

				_clientData.SyslogServer = SyslogServer;
				_clientData.SyslogPort = port;
				_clientData.SyslogProtocol = protocol;

				try
				{
					// A failure here is logged only, and the settings are still saved and the
					// dialog closed.
					_syslog.CreateLogger(SyslogServer, port, protocol, true);
				}
				catch (Exception e)
				{
					_log.Error(e, "Syslog configuration failed. This feature will be unavailable until reconfiguration.");
				}
			}
			else
			{
				_clientData.SyslogServer = null;
				_clientData.SyslogPort = null;

				// With syslog off, the logger is still rebuilt, with a null server and port.
				_syslog.CreateLogger(null, null, Protocol.TCP, true);
			}
			#endregion

			#region Email
			if (IsEmailEnabled)
			{
				_clientData.EmailServer = EmailServer;
				_clientData.EmailPort = int.Parse(EmailPort);
				_clientData.EmailSsl = EmailSsl;
				_clientData.EmailUsername = EmailUsername;
				_clientData.EmailPassword = EmailPassword;
				_clientData.EmailTo = EmailTo;
			}
			else
			{
				_clientData.EmailServer = string.Empty;
				_clientData.EmailPort = null;
				// Email SSL is reset to true when email is turned off.
				_clientData.EmailSsl = true;
				_clientData.EmailUsername = string.Empty;
				_clientData.EmailPassword?.Clear();
				_clientData.EmailTo = string.Empty;
			}
			#endregion

			// Saving happens only after every field is written; IsOk is true only on this path and
			// set false in ExecuteCancelCommand.
			_settingsService.Save();
			IsOk = true;

			_eventAggregator.Publish(new ModalCloseEvent(this));
		}

		private void ExecuteCancelCommand()
		{
			IsOk = false;

			_eventAggregator.Publish(new ModalCloseEvent(this));
		}

		// ------- Syslog ----------
		private bool CanExecuteTestSyslogCommand()
		{
			return _isSyslogEnabled && _isValidSyslogServer && _isValidSyslogPort;
		}

		/// <summary>
		/// Builds a logger from the unsaved fields and passes false as the last argument, where the
		/// saved configuration passes true. The status text is assigned before logging, so the text
		/// shown is the text that was sent. Any exception is logged and its message shown, and the
		/// status is cleared after two seconds.
		/// </summary>
		private async void ExecuteTestSyslogCommand()
		{
			try
			{
				var log = _syslog.CreateLogger(SyslogServer, int.Parse(SyslogPort), (Protocol)Enum.Parse(typeof(Protocol), SyslogProtocol), false);
				TestSyslogMessage = "Test message sent over " + SyslogProtocol + " protocol";
				log.Information(TestSyslogMessage);
			}
			catch (Exception e)
			{
				_log.Error(e, "Could not send test message.");
				TestSyslogMessage = e.Message;
			}

			await Task.Delay(2000);

			TestSyslogMessage = null;
		}

		// ------- Email ----------
		private bool CanExecuteTestEmailCommand()
		{
			return _isEmailEnabled && _isValidEmailServer && _isValidEmailPort && _isValidEmailUsername && _isValidEmailPassword && _isValidEmailTo;
		}

		/// <summary>
		/// SendEmail runs on the calling thread here, not inside Task.Run as in the email dialog,
		/// and its result picks which status text appears. No CC list or attachment is passed.
		/// </summary>
		private async void ExecuteTestEmailCommand()
		{
			if (_emailService.SendEmail(EmailServer,
				int.Parse(EmailPort),
				EmailSsl,
				EmailUsername,
				EmailPassword,
				"MRfCS test message",
				"This is a test message sent from MRfCS",
				EmailTo,
				null,
				null))
			{
				TestEmailMessage = "Test email sent";
			}
			else
			{
				TestEmailMessage = "Sending email failed. Please check the log file.";
			}

			await Task.Delay(2000);

			TestEmailMessage = null;
		}

		/// <summary>
		/// Bounds are inclusive. int.TryParse uses its default integer style, which allows
		/// surrounding whitespace and a leading sign, so " +25" with the range 1 to 5000 gives 25
		/// and returns true, while null, "" or "1.5" return false.
		/// </summary>
		private bool IsInRange(string value, int min, int max)
		{
			if (value == null)
			{
				return false;
			}

			if (int.TryParse(value, out var result))
			{
				if (result >= min && result <= max)
				{
					return true;
				}
			}

			return false;
		}
	}
}
