/*
 * Acts as the shell of the window. It listens on the event aggregator for page changes, modal open
 * and close, access data and new-version events, and turns them into the bound CurrentView, Modal
 * and header properties. The first-run, login and clients view models are built fresh on each
 * visit, while the select-client and deploy view models are cached until logout or a client change
 * discards them. The header commands that navigate publish page events rather than switching views
 * directly, so the switch happens in OnPageChanged. An update confirmed in its modal saves deploy
 * settings and hands off to the update service.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Input;
using Draberia.Common;
using Draberia.Data;
using Draberia.Enums;
using Draberia.Events;
using Draberia.Interfaces;
using Serilog;
using Serilog.Context;

namespace Draberia.ViewModels
{
    internal class MainWindowViewModel : ObservableObject
    {
        private readonly ILogger _log;
        private readonly ISyslog _syslog;
        private readonly IEventAggregator _eventAggregator;
        private readonly ISettingsService _settingsService;
        private readonly IDialogService _dialogService;
        private readonly IScanReportsService _scanReportsService;
        private readonly IEmailService _emailService;
        private readonly IUpdateService _updateService;
        private object _currentView;
        private bool _isModalDisplayed;
        private object _modal;

        private RelayCommand _userGuideCommand;
        private RelayCommand _updateCommand;
        private RelayCommand _settingsCommand;
        private RelayCommand _logoutCommand;
        private RelayCommand _changeClientCommand;

        private DeployPageViewModel _deployPageViewModel;
        private SelectClientPageViewModel _selectClientPageViewModel;
        private PageType _currentDisplayedPage;
        private AccessData _accessData;
        private string _updateMessage;
        private string _updateConfirmationMessage;
        /// <summary>
        /// Read once from the assembly and shown in the title bar text.
        /// </summary>
        private readonly Version _version = typeof(IntegrationTool.App).Assembly.GetName().Version;

        internal MainWindowViewModel(ILogger log, ISyslog syslog, IEventAggregator eventAggregator, ISettingsService settingsService,
            IDialogService dialogService, IScanReportsService scanReportsService, IEmailService emailService, IUpdateService updateService)
        {
            _log = log.ForContext<MainWindowViewModel>();
            _syslog = syslog;
            _eventAggregator = eventAggregator;
            _settingsService = settingsService;
            _dialogService = dialogService;
            _scanReportsService = scanReportsService;
            _emailService = emailService;
            _updateService = updateService;
            // These subscriptions are never removed in this class, so this instance handles these
            // events for as long as the aggregator holds it.
            _eventAggregator.Subscribe<PageChangedEvent>(OnPageChanged);
            _eventAggregator.Subscribe<ModalOpenEvent>(OnModalOpenEvent);
            _eventAggregator.Subscribe<ModalCloseEvent>(OnModalCloseEvent);
            _eventAggregator.Subscribe<AccessDataChangedEvent>(OnAccessDataChangedEvent);
            _eventAggregator.Subscribe<NewVersionEvent>(OnNewVersionEvent);
        }

        public string TitlebarText => $"Draberia Remediation Connector Solution v.{_version}";

        public string ConfigurationMessage
        {
            get
            {
                // The license warning applies only on the deploy page; elsewhere it is hidden.
                if (_currentDisplayedPage != PageType.Deploy)
                {
                    return null;
                }

                // A key of exactly 23 characters counts as set; a missing client, a missing key or
                // any other length shows the warning.
                if (_settingsService.GetCurrentClient?.LicenseKey?.Length == 23)
                {
                    return null;
                }

                return "License Key must be set in Settings page";
            }
        }

        public string UpdateMessage
        {
            get
            {
                // Even after a new version is announced, the notice appears only while the deploy
                // page is shown; OnPageChanged re-raises it on each switch.
                if (_currentDisplayedPage != PageType.Deploy)
                {
                    return null;
                }

                return _updateMessage;
            }
        }

        public string LoggedInClient => _accessData == null ? null : "Client: " + _accessData.ClientName;

        public object CurrentView
        {
            get { return _currentView; }
            set
            {
                _currentView = value;
                OnPropertyChanged(nameof(CurrentView));
            }
        }

        public bool IsModalDisplayed
        {
            get { return _isModalDisplayed; }
            set
            {
                _isModalDisplayed = value;
                OnPropertyChanged(nameof(IsModalDisplayed));
            }
        }

        public object Modal
        {
            get { return _modal; }
            set
            {
                _modal = value;
                OnPropertyChanged(nameof(Modal));
            }
        }

        public ICommand UserGuideCommand =>
            _userGuideCommand ?? (_userGuideCommand = new RelayCommand(ExecuteUserGuideCommand));

        public ICommand UpdateCommand =>
            _updateCommand ?? (_updateCommand = new RelayCommand(ExecuteUpdateCommand));

        public ICommand SettingsCommand =>
            _settingsCommand ?? (_settingsCommand = new RelayCommand(ExecuteSettingsCommand));

        public bool IsSettingsVisible => _currentDisplayedPage == PageType.Deploy;

        public ICommand LogoutCommand =>
            _logoutCommand ?? (_logoutCommand = new RelayCommand(ExecuteLogoutCommand));

        public bool IsLogoutVisible =>
            _currentDisplayedPage == PageType.SelectClient || _currentDisplayedPage == PageType.Clients;

        public ICommand ChangeClientCommand =>
            _changeClientCommand ?? (_changeClientCommand = new RelayCommand(ExecuteChangeClientCommand));

        public bool IsChangeClientVisible => _currentDisplayedPage == PageType.Deploy;

        #region Event handlers

        private void OnPageChanged(PageChangedEvent pageChangedEvent)
        {
            // The page type is stored first because every visibility and message property raised
            // below reads it.
            _currentDisplayedPage = pageChangedEvent.PageType;
            OnPropertyChanged(nameof(IsSettingsVisible));
            OnPropertyChanged(nameof(IsLogoutVisible));
            OnPropertyChanged(nameof(IsChangeClientVisible));
            OnPropertyChanged(nameof(IsModalDisplayed));
            OnPropertyChanged(nameof(ConfigurationMessage));
            OnPropertyChanged(nameof(UpdateMessage));
            // Leaving the deploy page saves its scan settings; CurrentView still holds the old
            // page at this point because it is replaced only in the switch below.
            if ((CurrentView is DeployPageViewModel deployPageViewModel) && pageChangedEvent.PageType != PageType.Deploy)
            {
                deployPageViewModel.SaveScanSettings();
            }

            switch (pageChangedEvent.PageType)
            {
                case PageType.FirstRun:
                    CurrentView = new FirstRunPageViewModel(_eventAggregator, _settingsService);
                    break;
                case PageType.Login:
                    CurrentView = new LoginPageViewModel(_eventAggregator, _settingsService);
                    break;
                case PageType.Clients:
                    CurrentView = new ClientsPageViewModel(_eventAggregator, _settingsService);
                    break;
                case PageType.SelectClient:
                    // Reaching client selection clears the logged-in client, so the header no
                    // longer shows a name.
                    _accessData = null;
                    OnPropertyChanged(nameof(LoggedInClient));
                    // Reused across visits until ExecuteLogoutCommand or
                    // ExecuteChangeClientCommand sets it to null.
                    if (_selectClientPageViewModel == null)
                    {
                        _selectClientPageViewModel = new SelectClientPageViewModel(_log, _syslog, _eventAggregator, _settingsService);
                    }

                    CurrentView = _selectClientPageViewModel;
                    break;
                case PageType.Deploy:
                    // Kept across page switches, so returning from another page shows the same
                    // deploy state; only ExecuteChangeClientCommand discards it.
                    if (_deployPageViewModel == null)
                    {
                        _deployPageViewModel = new DeployPageViewModel(_log, _syslog, _eventAggregator, _settingsService,
                            _dialogService, _scanReportsService);
                    }

                    CurrentView = _deployPageViewModel;
                    break;
            }
        }

        private void OnModalOpenEvent(ModalOpenEvent e)
        {
            Modal = e.ViewModel;
            IsModalDisplayed = true;
        }

        private void OnModalCloseEvent(ModalCloseEvent modalCloseEvent)
        {
            // The current modal is cleared before anything else, so a modal opened from here, such
            // as the progress view, replaces it rather than being wiped.
            IsModalDisplayed = false;
            Modal = null;

            if (modalCloseEvent.ViewModel is ModalSettingsViewModel)
            {
                OnPropertyChanged(nameof(ConfigurationMessage));
            }
            else
            if (modalCloseEvent.ViewModel is ModalConfirmationViewModel modalConfirmationViewModel)
            {
                if (modalConfirmationViewModel.Type == ConfirmationType.UpdateAvailable && modalConfirmationViewModel.IsOk)
                {
                    // Deploy settings are saved before UpdateAndRestart so they are written before
                    // the program restarts, as the confirmation text warns it will.
                    _eventAggregator.Publish(new ModalOpenEvent(new ModalProgressViewModel()));
                    if (_deployPageViewModel != null)
                    {
                        _deployPageViewModel.SaveScanSettings();
                    }

                    _updateService.UpdateAndRestart();
                }
            }
        }

        private void OnAccessDataChangedEvent(AccessDataChangedEvent e)
        {
            _accessData = e.AccessData;
            OnPropertyChanged(nameof(LoggedInClient));
        }

        private void OnNewVersionEvent(NewVersionEvent e)
        {
            // Only the text is stored here; the modal that shows the confirmation message is built
            // later in ExecuteUpdateCommand.
            _updateMessage = "New version available";
            _updateConfirmationMessage =
                $"Version {e.Version} is now available. The program will automatically restart after the update is applied. Do you want to continue with the update process ?";
            OnPropertyChanged(nameof(UpdateMessage));
        }

        #endregion

        #region Command handlers

        private void ExecuteUserGuideCommand()
        {
            // With shell execute the address is opened by the system's default handler; disposing
            // the Process object afterwards does not close what was launched.
            using (var process = new Process())
            {
                process.StartInfo = new ProcessStartInfo
                {
                    UseShellExecute = true,
                    FileName = "https://help.example/articles/user-guide"
                };
                process.Start();
            }
        }

        private void ExecuteUpdateCommand()
        {
            // The message is the one stored by OnNewVersionEvent; before that event arrives it is
            // null.
            _eventAggregator.Publish(new ModalOpenEvent(new ModalConfirmationViewModel(_eventAggregator,
                "Update available",
                new[]
                {
                    _updateConfirmationMessage
                }, ConfirmationType.UpdateAvailable)));
        }

        private void ExecuteSettingsCommand()
        {
            // When a ModalSettingsViewModel arrives in a close event, OnModalCloseEvent refreshes
            // ConfigurationMessage so a newly entered license key is picked up.
            _eventAggregator.Publish(new ModalOpenEvent(new ModalSettingsViewModel(_log, _syslog, _eventAggregator, _settingsService, _emailService)));
        }

        private void ExecuteLogoutCommand()
        {
            // Signs out and drops the cached select-client view model so the next visit builds a
            // new one; the deploy view model stays cached. This expects the select-client view
            // model to exist.
            _selectClientPageViewModel.SignOut();
            _selectClientPageViewModel = null;
            _eventAggregator.Publish(new PageChangedEvent(PageType.Login));
        }

        private void ExecuteChangeClientCommand()
        {
            // Both cached page view models are cleaned up or signed out and then discarded before
            // navigating, so OnPageChanged builds a fresh select-client page. This expects both to
            // exist.
            _deployPageViewModel.Cleanup();
            _deployPageViewModel = null;
            _selectClientPageViewModel.SignOut();
            _selectClientPageViewModel = null;
            _eventAggregator.Publish(new PageChangedEvent(PageType.SelectClient));
        }

        #endregion
    }
}
