/*
 * Drives the first-run page where the user picks a password. The view binds Password and
 * ConfirmPassword and reads errors through the IDataErrorInfo indexer, and that indexer is also
 * what sets the two validity flags the Continue command checks. Each setter raises change
 * notifications and re-queries the command, so the button state follows the latest validation.
 * Continuing resets the settings, stores the new password, saves, and announces a move to the
 * client selection page.
 */
using System.ComponentModel;
using System.Security;
using System.Text.RegularExpressions;
using System.Windows.Input;
using Draberia.Common;
using Draberia.Events;
using Draberia.Extensions;
using Draberia.Interfaces;

namespace Draberia.ViewModels
{
    internal class FirstRunPageViewModel : ObservableObject, IDataErrorInfo
    {
        private readonly IEventAggregator _eventAggregator;
        private readonly ISettingsService _settingsService;

        private SecureString _password;
        private SecureString _confirmPassword;
        private RelayCommand _continueCommand;

        /// <summary>
        /// Written only by the indexer, so they reflect the last time the binding asked for errors;
        /// CanExecuteContinueCommand reads them and does no checks of its own.
        /// </summary>
        private bool _isValidPassword;
        private bool _isValidConfirmPassword;

        internal FirstRunPageViewModel(IEventAggregator eventAggregator, ISettingsService settingsService)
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
                OnPropertyChanged(nameof(Password));
                // Notifying ConfirmPassword too makes the binding re-run its check, so a
                // confirmation typed earlier is compared again against the new password.
                OnPropertyChanged(nameof(ConfirmPassword));
                _continueCommand?.RaiseCanExecuteChanged();
            }
        }

        public SecureString ConfirmPassword
        {
            get { return _confirmPassword; }
            set
            {
                _confirmPassword = value;
                OnPropertyChanged(nameof(ConfirmPassword));
                _continueCommand?.RaiseCanExecuteChanged();
            }
        }

        public ICommand ContinueCommand =>
            _continueCommand ?? (_continueCommand =
                new RelayCommand(ExecuteContinueCommand, CanExecuteContinueCommand));

        #region IDataErrorInfo impl

        public string Error => null;

        public string this[string propertyName]
        {
            get
            {
                if (propertyName == nameof(Password))
                {
                    // An empty or null password yields no error but clears the flag.
                    _isValidPassword = false;
                    if (Password?.Length > 0)
                    {
                        _isValidPassword = ValidatePassword(Password);
                        if (!_isValidPassword)
                        {
                            return "Password does not meet complexity requirements";
                        }
                    }
                }

                if (propertyName == nameof(ConfirmPassword))
                {
                    _isValidConfirmPassword = false;
                    if (ConfirmPassword?.Length > 0)
                    {
                        // Only lengths of 8 or more go on to the equality test; for example a
                        // 5-character confirmation gets the mismatch message without any
                        // comparison.
                        _isValidConfirmPassword = ConfirmPassword?.Length > 7;
                        
                        if (_isValidConfirmPassword)
                        {
                            _isValidConfirmPassword = ConfirmPassword.IsEqualTo(Password);
                            if (!_isValidConfirmPassword)
                            {
                                return "Confirm password must match Password";
                            }
                        }
                        else
                        {
                            return "Confirm password must match Password";
                        }
                    }
                }

                return null;
            }
        }

        #endregion

        #region Command handlers

        private bool CanExecuteContinueCommand()
        {
            return _isValidPassword && _isValidConfirmPassword;
        }

        private void ExecuteContinueCommand()
        {
            // The password is assigned after Reset and before Save, so Reset cannot overwrite it
            // and Save persists it.
            _settingsService.Reset();
            _settingsService.Settings.Password = Password;
            _settingsService.Save();

            _eventAggregator.Publish(new PageChangedEvent(Enums.PageType.SelectClient));
        }

        #endregion

        /// <summary>
        /// Applies the complexity rules in order and fails on the first miss: at least 8
        /// characters, a digit, a letter of either case, and a listed symbol. For example
        /// 'abcdefg1!' passes, while 'abcdefgh' fails at the digit check.
        /// </summary>
        private bool ValidatePassword(SecureString password)
        {
            if (password.Length < 8)
            {
                return false;
            }

            // The SecureString is turned into a plain string so the regular expressions can run on
            // it.
            var stringPassword = password.ToUnsecureString();

            if (!Regex.Match(stringPassword, "[0-9]+", RegexOptions.ECMAScript).Success)
            {
                return false;
            }

            // A password is rejected only when both tests fail, so one lowercase or one uppercase
            // letter is enough.
            if (!Regex.Match(stringPassword, "[a-z]+", RegexOptions.ECMAScript).Success &&
                !Regex.Match(stringPassword, "[A-Z]+", RegexOptions.ECMAScript).Success)
            {
                return false;
            }

            // The leading dot means a symbol counts only when some character comes before it;
            // '!Abcdefg1' fails here because its only symbol is in first position.
            if (!Regex.Match(stringPassword, ".[!,@,#,$,%,^,&,*,?,_,~,\\-,£,(,)]", RegexOptions.ECMAScript).Success)
            {
                return false;
            }

            return true;
        }
    }
}
