/*
 * Sends scan reports by email as one ZIP attachment of CSV files, from a modal dialog. The
 * constructor fills the sender, recipients and subject from the current client's saved settings.
 * The IDataErrorInfo indexer checks To, Cc and Subject when it is queried, and stores flags that
 * decide whether the send command can run. Sending builds the archive, mails it and deletes the
 * file on a worker task, then shows a status text for two seconds. Only a successful send
 * publishes ModalCloseEvent to close the dialog, and Cancel publishes the same event at once.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using System.Windows.Input;
using Draberia.Common;
using Draberia.Data;
using Draberia.Events;
using Draberia.Interfaces;
using Serilog;

namespace Draberia.ViewModels
{
	internal class ModalEmailViewModel : ObservableObject, IDataErrorInfo
	{
		private readonly ILogger _log;
		private readonly IEventAggregator _eventAggregator;
		private readonly IScanReportsService _scanReportsService;
		private readonly ISettingsService _settingsService;
		private readonly IEmailService _emailService;

		/// <summary>
		/// The shared settings object for the current client; the SMTP server, port, SSL flag and
		/// credentials are read from it at send time.
		/// </summary>
		private readonly ClientData _clientData;

		private RelayCommand _sendEmailCommand;
		private RelayCommand _cancelCommand;

		private string _to;
		private string _cc;
		private string _subject;

		/// <summary>
		/// These flags start false and change only when the indexer is queried for the matching
		/// property, so sending stays disabled until all three have been checked.
		/// </summary>
		private bool _isValidTo;
		private bool _isValidCc;
		private bool _isValidSubject;

		/// <summary>
		/// Starts true and is false only while a send and its two-second status display are
		/// running.
		/// </summary>
		private bool _isIdle = true;
		private string _sendMessage;

		internal ModalEmailViewModel(ILogger log,
			IEventAggregator eventAggregator,
			IScanReportsService scanReportsService,
			ISettingsService settingsService,
			IEmailService emailService,
			List<ReportData> reports)
		{
			_log = log.ForContext<ModalEmailViewModel>();
			_eventAggregator = eventAggregator;
			_scanReportsService = scanReportsService;
			_settingsService = settingsService;
			_emailService = emailService;

			_clientData = _settingsService.GetCurrentClient;

			From = _clientData.EmailUsername;
			To = _clientData.EmailTo;
			// UtcNow formatted with ToShortDateString, so the date follows the UTC day and the
			// current culture's short date pattern.
			Subject = "MRfCS Scan Summary Reports " + DateTime.UtcNow.ToShortDateString();
			// The same file name is used for every send; CreateArchive joins it to the reports
			// folder and overwrites any existing file there.
			Attachment = "MRfCS_Scan_Reports.zip";

			Reports = reports;
		}

		public string From { get; set; }

		public string To
		{
			get => _to;
			set
			{
				_to = value;
				OnPropertyChanged(nameof(To));
			}
		}

		public string Cc
		{
			get => _cc;
			set
			{
				_cc = value;
				OnPropertyChanged(nameof(Cc));
			}
		}

		public string Subject
		{
			get => _subject;
			set
			{
				_subject = value;
				OnPropertyChanged(nameof(Subject));
			}
		}

		public string Attachment { get; set; }

		/// <summary>
		/// Created once, on first read; its can-execute check reads the three validation flags.
		/// </summary>
		public ICommand SendEmailCommand => _sendEmailCommand ?? (_sendEmailCommand = new RelayCommand(ExecuteSendEmailCommand, CanExecuteSendEmailCommand));
		public ICommand CancelCommand => _cancelCommand ?? (_cancelCommand = new RelayCommand(() => _eventAggregator.Publish(new ModalCloseEvent(this))));

		public string Error => null;

		/// <summary>
		/// Each branch records its flag as a side effect, and the return value is the error text
		/// shown for that property, with null meaning valid.
		/// </summary>
		public string this[string propertyName]
		{
			get
			{
				if (propertyName == nameof(To))
				{
					if (string.IsNullOrWhiteSpace(_to))
					{
						_isValidTo = false;
					}
					else
					{
						_isValidTo = true;

						var split = _to.Split(';');
						foreach (var to in split)
						{
							if (_emailService.IsValidEmail(to) == false)
							{
								_isValidTo = false;
								break;
							}
						}
					}

					if (_isValidTo == false)
					{
						return "Invalid email address";
					}
				}

				if (propertyName == nameof(Cc))
				{
					// Unlike To, an empty or null Cc counts as valid.
					_isValidCc = true;

					if (string.IsNullOrEmpty(_cc) == false)
					{
						var split = _cc.Split(';');
						foreach (var cc in split)
						{
							if (_emailService.IsValidEmail(cc) == false)
							{
								_isValidCc = false;
								break;
							}
						}
					}

					if (_isValidCc == false)
					{
						return "Invalid email address";
					}
				}

				if (propertyName == nameof(Subject))
				{
					_isValidSubject = string.IsNullOrWhiteSpace(_subject) == false;
					if (_isValidSubject == false)
					{
						return "Subject can not be empty";
					}
				}

				return null;
			}
		}

		public List<ReportData> Reports { get; set; }

		public bool IsIdle
		{
			get => _isIdle;
			set
			{
				_isIdle = value;
				OnPropertyChanged(nameof(IsIdle));
			}
		}

		public string SendMessage
		{
			get => _sendMessage;
			set
			{
				_sendMessage = value;
				OnPropertyChanged(nameof(SendMessage));
			}
		}

		private bool CanExecuteSendEmailCommand()
		{
			return _isValidTo && _isValidCc && _isValidSubject;
		}

		/// <summary>
		/// The ok flag is captured by the worker lambda and read again once the await resumes.
		/// </summary>
		private async void ExecuteSendEmailCommand()
		{
			SendMessage = null;
			var ok = true;
			IsIdle = false;

			await Task.Run(() =>
			{
				// A false result from archive creation skips the send entirely and marks the run
				// as failed.
				if (CreateArchive(out var attachment))
				{
					// A missing port is passed as 0, which the SMTP client refuses, so the send
					// reports failure.
					if (_emailService.SendEmail(_clientData.EmailServer,
						_clientData.EmailPort ?? 0,
						_clientData.EmailSsl,
						_clientData.EmailUsername,
						_clientData.EmailPassword,
						Subject,
						string.Empty,
						To,
						Cc,
						attachment) == false)
					{
						ok = false;
					}

					try
					{
						// The attachment is deleted whether or not the send succeeded; a failed
						// delete is only logged and does not change ok.
						File.Delete(attachment);
					}
					catch (Exception e)
					{
						_log.Error(e, $"Could not delete attachment file from disk: {attachment}");
					}
				}
				else
				{
					ok = false;
				}
			});
			
			if (ok)
			{
				SendMessage = "Email successfully sent!";

				await Task.Delay(2000);
				
				IsIdle = true;
				_eventAggregator.Publish(new ModalCloseEvent(this));
			}
			else
			{
				SendMessage = "Something went wrong. Please check the log file.";

				await Task.Delay(2000);

				// On failure the dialog stays open so the user can edit the fields and try again.
				IsIdle = true;
			}
		}

		/// <summary>
		/// Builds the whole ZIP in memory and then writes it to disk. A report whose CSV generation
		/// returns false is left out with no log entry. A failure while adding one entry is logged
		/// and the remaining reports are still added. With an empty Reports list an empty archive
		/// is written and true is returned.
		/// </summary>
		private bool CreateArchive(out string zipFile)
		{
			zipFile = Path.Combine(_scanReportsService.ScanReportsFolder, Attachment);

			try
			{
				using (var ms = new MemoryStream())
				{
					// leaveOpen is true so the memory stream outlives the archive; disposing the
					// archive completes the ZIP data before the stream is copied to disk.
					using (var archive = new ZipArchive(ms, ZipArchiveMode.Create, true))
					{
						foreach (var data in Reports)
						{
							if (_scanReportsService.GenerateCsvReport(data, out var fileName, out var content))
							{
								try
								{
									var entry = archive.CreateEntry(fileName);
									using (var open = entry.Open())
									{
										using (var writer = new StreamWriter(open))
										{
											writer.Write(content);
										}
									}
								}
								catch (Exception e)
								{
									_log.Error(e, $"Could not add CSV file to the ZIP file: {fileName}");
								}
							}
						}
					}

					using (var fs = new FileStream(zipFile, FileMode.Create))
					{
						// Writing the entries leaves the position at the end, so the stream is
						// rewound before copying.
						ms.Seek(0, SeekOrigin.Begin);
						ms.CopyTo(fs);
					}
				}
			}
			catch (Exception e)
			{
				_log.Error(e, $"Could not create attachment zip file: {Attachment}");
				return false;
			}

			return true;
		}
	}
}
