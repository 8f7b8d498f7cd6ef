/*
 * Runs the sign-in window: the constructor hands the window to a LoginViewModel as its
 * DataContext, and that view model calls back into the public methods to report errors, move
 * focus, check forced password changes and finish or cancel. On Loaded the window looks up its
 * named boxes, builds a hidden plain TextBox beside the PasswordBox for show-password mode and
 * copies any prefilled password in. The two password boxes share one value, kept in step by a
 * TextChanged handler and by each toggle, with _isPasswordVisible recording which box is on
 * screen. A successful sign-in passes the current user to the bootstrapper before closing.
 */
using System.Windows;
using System.Windows.Controls;
using IxreNor.Controls;
using IxreNor.Entities;
using IxreNor.Infrastructure.Startup;
using IxreNor.Services;
using IxreNor.ViewModels;

namespace IxreNor.Views
{
    public partial class LoginWindow : Window
    {
        /// <summary>
        /// Null until LoginWindow_Loaded runs, so the focus and toggle methods null-check these
        /// fields and do nothing before then.
        /// </summary>
        TextBox? _usernameBox;
        PasswordBox? _passwordBox;
        TextBox? _passwordPlainBox;
        /// <summary>
        /// True while the plain TextBox is shown in place of the PasswordBox; FocusPassword and
        /// TogglePasswordVisibility choose which box to use from it.
        /// </summary>
        bool _isPasswordVisible;

        public LoginWindow()
        {
            InitializeComponent();

            // DataContext & Loaded
            DataContext = new LoginViewModel(this);
            Loaded += LoginWindow_Loaded;
        }

        private void LoginWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // ضبط العناصر والتركيز تلقائيًا
            try
            {
                _usernameBox = FindName("UsernameBox") as TextBox;
                _passwordBox = FindName("PasswordBox") as PasswordBox;

                _usernameBox?.Focus();
                _usernameBox?.SelectAll();

                // ضبط شعار الرأس الفرعي
                if (FindName("BrandHeader") is BrandHeader b) b.IsMainHeader = false;

                // إنشاء مربع نصي مخفي لوضع "عرض كلمة المرور"
                if (_passwordBox != null && _passwordPlainBox == null)
                {
                    // The plain box copies the PasswordBox's minimum width and alignment so that
                    // swapping between the two does not shift the layout.
                    _passwordPlainBox = new TextBox
                    {
                        MinWidth = _passwordBox.MinWidth,
                        HorizontalAlignment = _passwordBox.HorizontalAlignment,
                        VerticalAlignment = _passwordBox.VerticalAlignment,
                        Style = TryFindResource("RoundedInputBox") as Style
                    };
                    // The plain box is added only when the PasswordBox sits in a Grid, where it
                    // takes the same column 0 so the two overlap and only one is visible at a
                    // time.
                    if (_passwordBox.Parent is Grid grid)
                    {
                        Grid.SetColumn(_passwordPlainBox, 0);
                        grid.Children.Add(_passwordPlainBox);
                        _passwordPlainBox.Visibility = Visibility.Collapsed;
                    }
                    // While the plain box is on screen, each edit is pushed into the PasswordBox,
                    // so PasswordBox.Password always holds the current value.
                    _passwordPlainBox.TextChanged += (_, __) =>
                    {
                        if (_isPasswordVisible && _passwordBox != null)
                            _passwordBox.Password = _passwordPlainBox.Text ?? string.Empty;
                    };
                }

                // Prefill password from the view model
                if (_passwordBox != null)
                {
                    if (DataContext is IxreNor.ViewModels.LoginViewModel vm)
                    {
                        if (!string.IsNullOrEmpty(vm.PasswordPrefill))
                        {
                            _passwordBox.Password = vm.PasswordPrefill;
                            if (_passwordPlainBox != null) _passwordPlainBox.Text = vm.PasswordPrefill;
                        }
                    }
                }
            }
            catch { }
        }

        public void CompleteLoginSuccess()
        {
            try
            {
                var user = AuthService.GetCurrentUser();
                if (user != null)
                    Bootstrapper.WireAuthIntoServices(user);
            }
            catch { }
            // Setting DialogResult throws when the window was not opened with ShowDialog; the
            // catch lets Close still run.
            try { DialogResult = true; } catch { }
            Close();
        }

        public void CancelLogin()
        {
            try { DialogResult = false; } catch { }
            Close();
        }

        public void ShowError(string message, string title = null)
        {
            // A null or blank message or title falls back to a fixed default, so the warning box
            // never shows empty text.
            MessageBox.Show(string.IsNullOrWhiteSpace(message) ? "حدث خطأ غير متوقّع." : message, string.IsNullOrWhiteSpace(title) ? "تسجيل الدخول" : title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        public void FocusUsername()
        {
            _usernameBox?.Focus();
            _usernameBox?.SelectAll();
        }

        public void FocusPassword()
        {
            if (_isPasswordVisible)
            {
                _passwordPlainBox?.Focus();
                _passwordPlainBox?.SelectAll();
            }
            else
            {
                _passwordBox?.Focus();
                _passwordBox?.SelectAll();
            }
        }

        private void ToggleTheme_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                App.ToggleTheme();
            }
            catch
            {
                MessageBox.Show("حدث خطأ أثناء تبديل الثيم.", "Melrinix V1.1", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void PasswordToggle_Click(object sender, RoutedEventArgs e)
        {
            TogglePasswordVisibility();
        }

        private void TogglePasswordVisibility()
        {
            if (_passwordBox is null || _passwordPlainBox is null) return;
            if (_isPasswordVisible)
            {
                _passwordBox.Password = _passwordPlainBox.Text ?? string.Empty;
                _passwordPlainBox.Visibility = Visibility.Collapsed;
                _passwordBox.Visibility = Visibility.Visible;
                _passwordBox.Focus();
                _passwordBox.SelectAll();
                _isPasswordVisible = false;
            }
            else
            {
                // The plain box is not written to while it is hidden, so its text is refreshed
                // from the PasswordBox before it is shown.
                _passwordPlainBox.Text = _passwordBox.Password;
                _passwordBox.Visibility = Visibility.Collapsed;
                _passwordPlainBox.Visibility = Visibility.Visible;
                _passwordPlainBox.Focus();
                _passwordPlainBox.SelectAll();
                _isPasswordVisible = true;
            }
        }

        /// <summary>
        /// Returns true when sign-in may go on, and a null or system user always passes. A user
        /// with MustChangePassword set gets a warning, focus moves to whichever password box is
        /// visible, and the method returns false.
        /// </summary>
        public bool EnforcePasswordChangeIfRequired(User user)
        {
            if (user is null) return true;
            if (user.IsSystem) return true; // do not prompt for system user
            if (user.MustChangePassword)
            {
                MessageBox.Show("يجب تغيير كلمة المرور قبل المتابعة.", "تغيير كلمة المرور", MessageBoxButton.OK, MessageBoxImage.Warning);
                FocusPassword();
                return false;
            }
            return true;
        }
    }
}
