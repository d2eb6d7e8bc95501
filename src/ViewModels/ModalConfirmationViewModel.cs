/*
 * Holds the header, message lines and confirmation type for a yes/no modal. Either button records
 * the answer in IsOk and publishes a ModalCloseEvent carrying this instance, so subscribers check
 * Type and IsOk to decide what to do.
 */
using System.Windows.Input;
using Draberia.Common;
using Draberia.Enums;
using Draberia.Events;
using Draberia.Interfaces;

namespace Draberia.ViewModels
{
    internal class ModalConfirmationViewModel
    {
        private readonly IEventAggregator _eventAggregator;
        private RelayCommand _yesCommand;
        private RelayCommand _noCommand;

        internal ModalConfirmationViewModel(IEventAggregator eventAggregator, string header, string[] message,
            ConfirmationType type)
        {
            _eventAggregator = eventAggregator;
            Header = header;
            Message = message;
            Type = type;
        }

        /// <summary>
        /// Stays false until a button is pressed, and is set before the close event is published so
        /// handlers see the answer.
        /// </summary>
        internal bool IsOk { get; private set; }

        public string Header { get; }

        public string[] Message { get; }

        public ConfirmationType Type { get; }

        public ICommand YesCommand => _yesCommand ?? (_yesCommand = new RelayCommand(ExecuteYesCommand));

        public ICommand NoCommand => _noCommand ?? (_noCommand = new RelayCommand(ExecuteNoCommand));

        #region Command handlers

        private void ExecuteYesCommand()
        {
            IsOk = true;
            _eventAggregator.Publish(new ModalCloseEvent(this));
        }

        private void ExecuteNoCommand()
        {
            IsOk = false;
            _eventAggregator.Publish(new ModalCloseEvent(this));
        }

        #endregion
    }
}
