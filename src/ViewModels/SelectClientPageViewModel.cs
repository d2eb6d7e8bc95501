/*
 * Handles picking a client and signing in to its server. Login resets syslog and then fetches an
 * OAuth2 token on a background worker. On success it records the client as last used, switches to
 * the deploy page, publishes the access data, and starts a timer that fetches and republishes a
 * fresh token at a fixed interval. SignOut stops that timer and releases the HTTP client, which
 * GetToken creates lazily and reuses. The manage command navigates to the clients page and listens
 * for the return to this page, at which point it reselects a valid client if the list changed.
 */
using Draberia.Common;
using Draberia.Data;
using Draberia.Enums;
using Draberia.Events;
using Draberia.Extensions;
using Draberia.Interfaces;
using Newtonsoft.Json;
using Serilog;
using System;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Timers;
using System.Windows.Input;

namespace Draberia.ViewModels
{
    /// <summary>
    /// ViewModel for selecting a client
    /// </summary>
    internal class SelectClientPageViewModel : ObservableObject
    {
        #region Private Members

        private readonly Serilog.ILogger _log;
        private readonly ISyslog _syslog;
        private readonly IEventAggregator _eventAggregator;
        private readonly ISettingsService _settingsService;
        private RelayCommand _loginCommand;
        private RelayCommand _manageCommand;
        private ClientData _selectedClient;
        private HttpClient _httpClient;
        private Timer _timer;
        private Guid _callbackPageChangedEvent;
        private bool _isIdle = true;

        #endregion

        #region Public Properties

        internal SelectClientPageViewModel(Serilog.ILogger log, ISyslog syslog, IEventAggregator eventAggregator, ISettingsService settingsService)
        {
            _log = log.ForContext<SelectClientPageViewModel>();
            _syslog = syslog;
            _eventAggregator = eventAggregator;
            _settingsService = settingsService;
            // Prefers the client currently set in settings, then the first configured one; with no
            // clients or a null list it stays null and login is disabled.
            SelectedClient = _settingsService.GetCurrentClient ?? _settingsService.Settings.Clients?.FirstOrDefault();
        }

        /// <summary>
        /// Gets the list of clients
        /// </summary>
        public System.Collections.ObjectModel.Collection<ClientData> Clients => _settingsService.Settings.Clients;

        /// <summary>
        /// Gets and sets the selected item
        /// </summary>
        public ClientData SelectedClient
        {
            get => _selectedClient;
            set
            {
                // Null is ignored so a binding that pushes null keeps the previous client; change
                // notification is still raised so the view shows that client again.
                if (value != null)
                {
                    _selectedClient = value;
                }
                OnPropertyChanged(nameof(SelectedClient));
                _loginCommand?.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Gets the IsIdle state
        /// </summary>
        public bool IsIdle
        {
            get => _isIdle;
            set
            {
                _isIdle = value;
                OnPropertyChanged(nameof(IsIdle));
                _loginCommand?.RaiseCanExecuteChanged();
            }
        }

        #region Commands

        /// <summary>
        /// Gets the LoginCommand
        /// </summary>
        public ICommand LoginCommand => _loginCommand ?? (_loginCommand = new RelayCommand(
                      ExecuteLoginCommand, CanExecuteLoginCommand));

        /// <summary>
        /// Gets the ManageCommand
        /// </summary>
        public ICommand ManageCommand => _manageCommand ?? (_manageCommand = new RelayCommand(
                                                                ExecuteManageCommand));

        #endregion

        #region Events
        #endregion

        #region Public Methods
        #endregion

        internal void SignOut()
        {
            // The timer exists only after a successful login, so the logout entries are written
            // only when someone was signed in.
            if (_timer != null)
            {
                _timer.Elapsed -= TimerRefreshAuthToken;
                _timer.Enabled = false;
                _timer.Dispose();
                _timer = null;

                _log.Information($"ClientID {SelectedClient.ClientId} logged out from {SelectedClient.Server}");
                _syslog.Logger?.Information($"1001|User Logged Out|4|suser={SelectedClient.ClientId} outcome=success");
            }

            // The HTTP client is discarded even when there is no timer; the next GetToken creates
            // a new one.
            _httpClient?.Dispose();
            _httpClient = null;
        }

        #endregion

        #region Private Methods

        private bool CanExecuteLoginCommand()
        {
            return SelectedClient != null;
        }

        private void ExecuteLoginCommand()
        {
            // reset syslog
            try
            {
                // Rebuilt from the selected client's syslog settings on every login; a failure is
                // only logged, and login continues without syslog.
                _syslog.CreateLogger(SelectedClient.SyslogServer, SelectedClient.SyslogPort, SelectedClient.SyslogProtocol, true);
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Syslog configuration failed. This feature will be unavailable until reconfiguration.");
            }

            // Set before the worker starts so the view can show a busy state until
            // RunWorkerCompleted sets it back.
            IsIdle = false;
            BackgroundWorker worker = new BackgroundWorker();

            worker.DoWork += (sender, e) =>
            {
                // GetToken catches its own errors and returns null on any failure, so Result is
                // either AccessData holding a token or null.
                e.Result = GetToken();
            };

            worker.RunWorkerCompleted += (sender, e) =>
            {
                worker.Dispose();

                if (e.Result is AccessData accessData)
                {
                    // A response with an empty token string neither navigates nor shows an error.
                    if (accessData.AccessToken?.Length > 0)
                    {
                        // Remember the client used last
                        _settingsService.Settings.LastClientName = SelectedClient.ClientName;
                        _settingsService.Save();

                        // load the deploy view
                        _eventAggregator.Publish(new PageChangedEvent(PageType.Deploy));

                        // publish the access token for other view models consumption
                        _eventAggregator.Publish(new AccessDataChangedEvent(accessData));

                        _log.Information($"ClientID {SelectedClient.ClientId} logged in on {SelectedClient.Server}");
                        _syslog.Logger?.Information($"1000|User Logged In|5|suser={SelectedClient.ClientId} outcome=success");

                        // System.Timers.Timer repeats by default, so TimerRefreshAuthToken runs
                        // every _refreshTokenTime milliseconds on a thread-pool thread until
                        // SignOut stops it.
                        _timer = new Timer { Interval = _refreshTokenTime };
                        _timer.Elapsed += TimerRefreshAuthToken;
                        _timer.Enabled = true;
                    }
                }
                else if (e.Result == null)
                {
                    // A failed token request lands here: an error modal is published and the
                    // failure is logged and sent to syslog.
                    _eventAggregator.Publish(new ModalOpenEvent(new ModalErrorViewModel(_eventAggregator,
                        "Error", 
                        "Authentication failed. Please check the client details and your network connectivity and try again.")));
                    _log.Warning($"Authentication failed for ClientID {SelectedClient.ClientId}");
                    _syslog.Logger?.Warning($"1002|User Authentication Failed|7|suser={SelectedClient.ClientId} outcome=failure");
                }

                IsIdle = true;
            };

            worker.RunWorkerAsync();
        }

        private int _refreshTokenTime = 1200000; // 20 minutes

        private void ExecuteManageCommand()
        {
            // The token is kept so OnPageChangedEvent can unsubscribe once the user returns; each
            // manage click adds a fresh subscription.
            _callbackPageChangedEvent = _eventAggregator.Subscribe<PageChangedEvent>(OnPageChangedEvent);
            _eventAggregator.Publish(new PageChangedEvent(PageType.Clients));
        }

        /// <summary>
        /// Refresh API token
        /// </summary>
        private void TimerRefreshAuthToken(object sender, ElapsedEventArgs e)
        {
            // A failed refresh returns null and publishes nothing, so consumers keep the previous
            // access data.
            var accessData = GetToken();
            if (accessData != null)
            {
                _eventAggregator.Publish(new AccessDataChangedEvent(accessData));
            }
        }

        /// <summary>
        /// Get an API token
        /// </summary>
        private AccessData GetToken()
        {
            try
            {
                // Created once and reused by login and by timer refreshes until SignOut disposes
                // it.
                if (_httpClient == null)
                {
                    _httpClient = new HttpClient();
                }

                // Built from the selected client's server at call time, so a timer refresh uses
                // whichever client is selected then.
                string url = Uri.EscapeUriString($"https://{SelectedClient.Server}/oauth2/token");
                _log.Information($"POST: {url}");

                // The ID and the secret are form-encoded, so characters such as '+', '&' or '=' in
                // them reach the server unchanged.
                var content = new StringContent($"client_id={Uri.EscapeDataString(SelectedClient.ClientId)}&client_secret={Uri.EscapeDataString(SelectedClient.Secret.ToUnsecureString())}", Encoding.UTF8, 
                                                "application/x-www-form-urlencoded");

                // Blocks on Result; the shown callers are the login worker and the timer thread
                // only.
                using (HttpResponseMessage response = _httpClient.PostAsync(url, content).Result)
                {
                    using (HttpContent messageContent = response.Content)
                    {
                        // The body is parsed whatever the HTTP status code, so error responses are
                        // read as AccessData as well.
                        var accessData = JsonConvert.DeserializeObject<AccessData>(messageContent.ReadAsStringAsync().Result);

                        if (accessData?.AccessToken != null)
                        {
                            // The client ID, server and name are copied from the selected client
                            // so consumers know which server the token belongs to.
                            accessData.ClientId = SelectedClient.ClientId;
                            accessData.BaseUrl = SelectedClient.Server;
                            accessData.ClientName = SelectedClient.ClientName;
                            return accessData;
                        }
                        else if (accessData?.Errors?.Count > 0)
                        {
                            // Only the first reported error is logged, and the method then falls
                            // through to return null.
                            _log.Error($"Code: {accessData.Errors[0].Code} Message: {accessData.Errors[0].Message}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Failed to get authentication token.");
            }

            return null;
        }

        private void OnPageChangedEvent(PageChangedEvent e)
        {
            // Reacts only to navigation back to this page; the subscription is removed first, so
            // each manage click handles one return.
            if (e.PageType == PageType.SelectClient)
            {
                _eventAggregator.Unsubscribe(_callbackPageChangedEvent);

                if (Clients.Count == 0)
                {
                    // The field is written directly because the SelectedClient setter ignores
                    // null.
                    _selectedClient = null;
                    return;
                }

                // Keeps the previous selection when it still exists in the list, otherwise falls
                // back to the first client.
                if (_selectedClient == null || !Clients.Contains(_selectedClient))
                {
                    SelectedClient = Clients.FirstOrDefault();
                }
            }
        }

        #endregion
    }
}
