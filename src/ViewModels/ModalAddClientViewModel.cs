/*
 * Backs the add or edit client modal. With no ClientData it starts blank on the first server;
 * otherwise it loads the given client's fields and remembers the original name. The IDataErrorInfo
 * indexer validates name, ID and secret and sets the flags that enable OK. OK copies the fields
 * into ClientData and publishes a close event with IsOk set, so whoever handles ModalCloseEvent
 * reads the result from this object; Cancel publishes the same event with IsOk false.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Security;
using System.Windows.Input;
using Draberia.Common;
using Draberia.Data;
using Draberia.Events;
using Draberia.Interfaces;

namespace Draberia.ViewModels
{
    internal class ModalAddClientViewModel : ObservableObject, IDataErrorInfo
    {
        private readonly IEventAggregator _eventAggregator;
        private readonly ISettingsService _settingsService;

        private string _clientName;
        private string _clientId;
        private SecureString _secret;
        /// <summary>
        /// Set only by the indexer, so when editing an existing client OK stays disabled until the
        /// binding has validated the ID and secret.
        /// </summary>
        private bool _isValidClientId;
        private bool _isValidSecret;
        private string _selectedServer;
        private RelayCommand _okCommand;
        private RelayCommand _cancelCommand;

        private readonly string _initialClientName;
        /// <summary>
        /// Starts true because an empty or unchanged name needs no uniqueness check.
        /// </summary>
        private bool _isValidClientName = true;

        internal ModalAddClientViewModel(IEventAggregator eventAggregator, ISettingsService settingsService, ClientData clientData)
        {
            _eventAggregator = eventAggregator;
            _settingsService = settingsService;

            if (clientData == null)
            {
                ClientData = new ClientData();
                // FirstOrDefault gives null when no servers are configured.
                _selectedServer = _settingsService.Servers.FirstOrDefault();
            }
            else
            {
                ClientData = clientData;
                _clientName = clientData.ClientName;
                _clientId = clientData.ClientId;
                _secret = clientData.Secret;
                _selectedServer = clientData.Server;
                // Kept so that editing a client does not report its own unchanged name as a
                // duplicate.
                _initialClientName = clientData.ClientName;
            }
        }

        internal bool IsOk { get; set; }
        internal ClientData ClientData { get; }

        public string ClientName
        {
            get { return _clientName; }
            set
            {
                _clientName = value;
                OnPropertyChanged(nameof(ClientName));
                _okCommand?.RaiseCanExecuteChanged();
            }
        }

        public string ClientId
        {
            get { return _clientId; }
            set
            {
                _clientId = value;
                OnPropertyChanged(nameof(ClientId));
                _okCommand?.RaiseCanExecuteChanged();
            }
        }

        public SecureString Secret
        {
            get { return _secret; }
            set
            {
                _secret = value;
                OnPropertyChanged(nameof(Secret));
                _okCommand?.RaiseCanExecuteChanged();
            }
        }

        public Collection<string> Servers => _settingsService.Servers;

        public string SelectedServer
        {
            get => _selectedServer;
            set
            {
                _selectedServer = value;
                OnPropertyChanged(nameof(SelectedServer));
            }
        }

        public ICommand OkCommand => _okCommand ?? (_okCommand = new RelayCommand(ExecuteOkCommand, CanExecuteOkCommand));
        
        public ICommand CancelCommand => _cancelCommand ?? (_cancelCommand = new RelayCommand(ExecuteCancelCommand));

        #region IDataErrorInfo impl

        /// <summary>
        /// Never assigned, so it is always null and only per-property errors are reported.
        /// </summary>
        public string Error { get; }

        public string this[string propertyName]
        {
            get
            {
                if (propertyName == nameof(ClientName))
                {
                    _isValidClientName = true;
                    // Empty names and the unchanged original name pass without a lookup; only
                    // other names are searched in the saved clients.
                    if (ClientName?.Length > 0 && ClientName != _initialClientName)
                    {
                        // Names match case-insensitively, so 'Acme' is rejected when 'ACME' is
                        // already saved.
                        _isValidClientName = _settingsService.Settings.Clients.FirstOrDefault(x =>
                            string.Equals(x.ClientName, _clientName, StringComparison.OrdinalIgnoreCase)) == null;
                        if (!_isValidClientName)
                        {
                            return "Client Name is already in use";
                        }
                    }
                }

                if (propertyName == nameof(ClientId))
                {
                    _isValidClientId = false;
                    if (ClientId?.Length > 0)
                    {
                        // ID must be exactly 32 characters and secret exactly 40; empty input
                        // shows no error but clears the flags.
                        _isValidClientId = ClientId?.Length == 32;
                        if (!_isValidClientId)
                        {
                            return "Client ID must have 32 characters";
                        }
                    }
                }

                if (propertyName == nameof(Secret))
                {
                    _isValidSecret = false;
                    if (Secret?.Length > 0)
                    {
                        // For example a 39-character secret fails and shows the message; only
                        // exactly 40 characters sets the flag.
                        _isValidSecret = Secret?.Length == 40;
                        if (!_isValidSecret)
                        {
                            return "Secret must have 40 characters";
                        }
                    }
                }

                return null;
            }
        }

        #endregion

        #region Command handlers

        private bool CanExecuteOkCommand()
        {
            // All three flags must be true; an empty client name counts as valid because the name
            // check leaves its flag true.
            return _isValidClientName && _isValidClientId && _isValidSecret;
        }

        private void ExecuteOkCommand()
        {
            IsOk = true;
            // Fields are copied into ClientData only here, so Cancel writes nothing into it; when
            // editing, this is the same instance the caller passed in.
            ClientData.ClientName = ClientName;
            ClientData.ClientId = ClientId;
            ClientData.Secret = Secret;
            ClientData.Server = SelectedServer;

            _eventAggregator.Publish(new ModalCloseEvent(this));
        }

        private void ExecuteCancelCommand()
        {
            IsOk = false;
            _eventAggregator.Publish(new ModalCloseEvent(this));
        }

        #endregion
    }
}
