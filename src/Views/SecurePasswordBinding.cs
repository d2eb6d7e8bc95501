using System.Security;
using System.Windows;
using System.Windows.Controls;
using Draberia.Extensions;

namespace Draberia.Views
{
    /// <summary>
    /// Attached property that binds a PasswordBox's password to a SecureString, two-way.
    /// </summary>
    public static class SecurePasswordBinding
    {
        /// <summary>
        /// The default is an empty string rather than null, so that a view model's first null
        /// still counts as a change and hooks the box.
        /// </summary>
        public static readonly DependencyProperty PasswordProperty = DependencyProperty.RegisterAttached(
            "Password", typeof(SecureString), typeof(SecurePasswordBinding),
            new FrameworkPropertyMetadata(new SecureString(), FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnPasswordChanged));

        private static bool _isUpdating;

        public static SecureString GetPassword(DependencyObject element) => (SecureString)element.GetValue(PasswordProperty);

        public static void SetPassword(DependencyObject element, SecureString value) => element.SetValue(PasswordProperty, value);

        /// <summary>
        /// A value from the view model fills the box; the box's changes go back as a copy.
        /// </summary>
        private static void OnPasswordChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            var passwordBox = (PasswordBox)sender;
            passwordBox.PasswordChanged -= OnPasswordBoxChanged;
            if (!_isUpdating)
            {
                passwordBox.Password = ((SecureString)e.NewValue).ToUnsecureString() ?? string.Empty;
            }
            passwordBox.PasswordChanged += OnPasswordBoxChanged;
        }

        private static void OnPasswordBoxChanged(object sender, RoutedEventArgs e)
        {
            var passwordBox = (PasswordBox)sender;
            _isUpdating = true;
            SetPassword(passwordBox, passwordBox.SecurePassword);
            _isUpdating = false;
        }
    }
}
