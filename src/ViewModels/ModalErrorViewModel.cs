/*
 * Shows an error header and message in a modal. OK publishes ModalCloseEvent with this instance,
 * and the log command passes the log file location from LogConfiguration to Process.Start.
 */
using System.Diagnostics;
using Draberia.Common;
using Draberia.Events;
using Draberia.Interfaces;
using Draberia.Logging;
using System.Windows.Input;

namespace Draberia.ViewModels
{
	internal class ModalErrorViewModel
	{
		private IEventAggregator _eventAggregator;

		private RelayCommand _okCommand;
		private RelayCommand _openLogFileCommand;

		internal ModalErrorViewModel(IEventAggregator eventAggregator, string header, string message)
		{
			_eventAggregator = eventAggregator;

			Header = header;
			Message = message;
		}

		public string Header { get; }
		public string Message { get; }

		public ICommand OkCommand => _okCommand ?? (_okCommand = new RelayCommand(() => _eventAggregator.Publish(new ModalCloseEvent(this))));
		public ICommand OpenLogFileCommand => _openLogFileCommand ?? (_openLogFileCommand = new RelayCommand(ExecuteOpenLogFileCommand));

		private void ExecuteOpenLogFileCommand()
		{
			Process.Start(LogConfiguration.FileLocation);
		}
	}
}
