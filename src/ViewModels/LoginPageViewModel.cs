/*
 * Runs the login page. The typed password is length-checked through the IDataErrorInfo indexer and
 * compared with the stored one on Login, and a wrong entry sets a Status message instead of
 * navigating. Forgot Password opens a confirmation modal and listens for the next close event; if
 * the user confirms a reset, the settings are reset and the app returns to the first-run page.
 */
using System;
using System.ComponentModel;
using System.Security;
using System.Windows.Input;
using Draberia.Common;
using Draberia.Enums;
using Draberia.Events;
using Draberia.Extensions;
using Draberia.Interfaces;

namespace Draberia.ViewModels
{
    internal class LoginPageViewModel : ObservableObject, IDataErrorInfo
    {
        private readonly IEventAggregator _eventAggregator;
        private readonly ISettingsService _settingsService;

        private SecureString _password;
        private RelayCommand _loginCommand;
        private RelayCommand _forgotPasswordCommand;

        private bool _isValidPassword;
        private string _status;
        private Guid _callbackModalCloseEvent;

        internal LoginPageViewModel(IEventAggregator eventAggregator, ISettingsService settingsService)
        {
            _eventAggregator = eventAggregator;
            _settingsService = settingsService;
        }

        public SecureString Password
        {
            get { return _password; }
            set
            {
                _password = value;
                // Clearing Status on each edit removes an earlier 'incorrect password' message as
                // soon as the user types again.
                Status = null;
                OnPropertyChanged(nameof(Password));
                _loginCommand?.RaiseCanExecuteChanged();
            }
        }

        public string Status
        {
            get { return _status; }
            set
            {
                _status = value;
                OnPropertyChanged(nameof(Status));
            }
        }

        public ICommand LoginCommand =>
            _loginCommand ?? (_loginCommand = new RelayCommand(ExecuteLoginCommand, CanExecuteLoginCommand));

        public ICommand ForgotPasswordCommand =>
            _forgotPasswordCommand ?? (_forgotPasswordCommand = new RelayCommand(ExecuteForgotPasswordCommand));

        #region IDataErrorInfo impl

        public string Error => null;

        public string this[string propertyName]
        {
            get
            {
                if (propertyName == nameof(Password))
                {
                    _isValidPassword = false;
                    if (Password?.Length > 0)
                    {
                        // Only length is checked here, 8 characters or more; the real check
                        // against the stored password happens in ExecuteLoginCommand.
                        _isValidPassword = Password?.Length > 7;
                        if (!_isValidPassword)
                        {
                            return "Password does not meet complexity requirements";
                        }
                    }
                }

                return null;
            }
        }

        #endregion

        #region Command handlers

        /// <summary>
        /// Mirrors the flag set by the indexer, so Login stays disabled until the binding has
        /// validated a password of 8 or more characters.
        /// </summary>
        private bool CanExecuteLoginCommand()
        {
            return _isValidPassword;
        }

        private void ExecuteLoginCommand()
        {
            if (Password.IsEqualTo(_settingsService.Settings.Password))
            {
                Status = null;
                _eventAggregator.Publish(new PageChangedEvent(PageType.SelectClient));
            }
            else
            {
                Status = "The password you entered is incorrect, please try again.";
            }
        }

        private void ExecuteForgotPasswordCommand()
        {
            // The subscription token is kept so the handler can remove itself on the first close
            // event it receives.
            _callbackModalCloseEvent = _eventAggregator.Subscribe<ModalCloseEvent>(OnModalCloseEvent);
            _eventAggregator.Publish(new ModalOpenEvent(new ModalConfirmationViewModel(_eventAggregator,
                "Reset password confirmation",
                new string[]
                {
                    "Recovering the stored password is not possible. Do you want to reset it instead? This will also remove any saved",
                    "user settings."
                }, ConfirmationType.ResetPassword)));
        }

        #endregion

        #region Event handlers

        private void OnModalCloseEvent(ModalCloseEvent e)
        {
            // Unsubscribing happens before any checks, so whatever modal closes next ends this
            // listening, even one of another type or a No answer.
            _eventAggregator.Unsubscribe(_callbackModalCloseEvent);
            if (e.ViewModel is ModalConfirmationViewModel modalConfirmationViewModel)
            {
                // Both the confirmation type and the Yes answer are required; a No leaves the user
                // on the login page.
                if (modalConfirmationViewModel.Type == ConfirmationType.ResetPassword &&
                    modalConfirmationViewModel.IsOk)
                {
                    _settingsService.Reset();
                    _eventAggregator.Publish(new PageChangedEvent(PageType.FirstRun));
                }
            }
        }

        #endregion
    }
}
