/*
 * Backs the clients page by exposing the client list held in the settings service and letting the
 * user add, edit or delete a client through modals opened over the event aggregator. Each of the
 * three commands subscribes to ModalCloseEvent before it publishes ModalOpenEvent. The close
 * handler then unsubscribes, applies the modal's result to the shared Clients collection and saves
 * the settings. BackCommand publishes a page change to client selection.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;
using Draberia.Common;
using Draberia.Data;
using Draberia.Enums;
using Draberia.Events;
using Draberia.Interfaces;

namespace Draberia.ViewModels
{
    internal class ClientsPageViewModel : ObservableObject
    {
        private readonly IEventAggregator _eventAggregator;
        private readonly ISettingsService _settingsService;

        private RelayCommand _backCommand;

        private RelayCommand _addCommand;
        private RelayCommand<ClientData> _editCommand;
        private RelayCommand<ClientData> _deleteCommand;

        private ClientData _selectedClient;

        /// <summary>
        /// Token from the latest ModalCloseEvent subscription. Each command overwrites it, and
        /// OnModalCloseEvent unsubscribes with it, so one close is handled for each opened modal.
        /// </summary>
        private Guid _callbackModalCloseEvent;

        internal ClientsPageViewModel(IEventAggregator eventAggregator, ISettingsService settingsService)
        {
            _eventAggregator = eventAggregator;
            _settingsService = settingsService;
        }

        /// <summary>
        /// Returns the settings' own collection, so the Add and Remove calls below change the
        /// settings that Save persists.
        /// </summary>
        public Collection<ClientData> Clients => _settingsService.Settings.Clients;

        public ClientData SelectedClient
        {
            get => _selectedClient;
            set
            {
                _selectedClient = value;
                OnPropertyChanged(nameof(SelectedClient));
            }
        }

        /// <summary>
        /// Each command is created on first access and then cached in its field.
        /// </summary>
        public ICommand AddCommand => _addCommand ?? (_addCommand = new RelayCommand(ExecuteAddCommand));

        public ICommand EditCommand => _editCommand ?? (_editCommand = new RelayCommand<ClientData>(ExecuteEditCommand));
        
        public ICommand DeleteCommand => _deleteCommand ?? (_deleteCommand = new RelayCommand<ClientData>(ExecuteDeleteCommand));

        public ICommand BackCommand => _backCommand ?? (_backCommand = new RelayCommand(ExecuteBackCommand));

        private void ExecuteAddCommand()
        {
            // Open modal
            _callbackModalCloseEvent = _eventAggregator.Subscribe<ModalCloseEvent>(OnModalCloseEvent);
            _eventAggregator.Publish(new ModalOpenEvent(new ModalAddClientViewModel(_eventAggregator, _settingsService, null)));
        }

        private void ExecuteEditCommand(ClientData clientData)
        {
            // Open modal
            _callbackModalCloseEvent = _eventAggregator.Subscribe<ModalCloseEvent>(OnModalCloseEvent);
            // The modal is given SelectedClient, not the command argument.
            _eventAggregator.Publish(new ModalOpenEvent(new ModalAddClientViewModel(_eventAggregator, _settingsService, SelectedClient)));
        }

        private void ExecuteDeleteCommand(ClientData clientData)
        {
            // Open modal
            _callbackModalCloseEvent = _eventAggregator.Subscribe<ModalCloseEvent>(OnModalCloseEvent);
            // Reads SelectedClient.ClientName, so a client must be selected when this runs.
            _eventAggregator.Publish(new ModalOpenEvent(new ModalConfirmationViewModel(_eventAggregator, "Delete client?", new[] { "Are you sure you want to delete", SelectedClient.ClientName, "client?" }, ConfirmationType.DeleteClient)));
        }

        private void ExecuteBackCommand()
        {
            _eventAggregator.Publish(new PageChangedEvent(PageType.SelectClient));
        }

        private void OnModalCloseEvent(ModalCloseEvent e)
        {
            // Unsubscribing first means later modal closes no longer reach this page until another
            // command subscribes again.
            _eventAggregator.Unsubscribe(_callbackModalCloseEvent);

            // An accepted add or edit modal adds its ClientData only if Contains, using default
            // equality, finds it absent, so a client already listed is not added twice; settings
            // are saved either way.
            if (e.ViewModel is ModalAddClientViewModel operation && operation.IsOk)
            {
                // Creates new client
                if (!Clients.Contains(operation.ClientData))
                    Clients.Add(operation.ClientData);

                // Saves the settings
                _settingsService.Save();
            }
            else if (e.ViewModel is ModalConfirmationViewModel deleteOperation && deleteOperation.Type == ConfirmationType.DeleteClient && deleteOperation.IsOk)
            {
                // Removes the currently selected client; a cancelled modal or any other modal type
                // changes nothing.
                Clients.Remove(SelectedClient);

                // Saves the settings
                _settingsService.Save();
            }
        }
    }
}
