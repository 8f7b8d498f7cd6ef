/*
 * Collects the current, new and confirmation passwords. Each is typed into a PasswordBox paired
 * with a plain TextBox, and a toggle swaps the TextBox in to show the text. Whichever control is
 * edited pushes its value into the view model, which holds the authoritative copy, and the toggle
 * handlers copy that value into the control being revealed. Edits to the new or confirmation value
 * also refresh the strength meter and the mismatch warning. Saving runs the view model's
 * SubmitCommand. The callback given to the view model sets DialogResult and closes the window when
 * invoked.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using IxreNor.ViewModels;

namespace IxreNor.Views
{
    public partial class ChangePasswordDialog : Window
    {
        /// <summary>
        /// Set in both constructors after InitializeComponent. The handlers test it for null, so an
        /// event raised before that point does nothing.
        /// </summary>
        private readonly ChangePasswordDialogViewModel? _vm;

        public ChangePasswordDialog(string username)
        {
            InitializeComponent();

            // This overload passes 0 as the user id. The lambda is how the view model reports an
            // outcome and closes the dialog.
            _vm = new ChangePasswordDialogViewModel(0, username, ok => { DialogResult = ok; Close(); });
            DataContext = _vm;
        }

        public ChangePasswordDialog(int userId, string username)
        {
            InitializeComponent();

            _vm = new ChangePasswordDialogViewModel(userId, username, ok => { DialogResult = ok; Close(); });
            DataContext = _vm;
        }

        private void OldPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (_vm == null) return;
            // The twin TextBox is written only while it is visible, which is never the case during
            // typing here. It happens when the Unchecked handler sets this box before swapping
            // visibility. The twin's own handler then stops, because this box is still hidden, so
            // the echo ends after one round.
            var value = (sender as PasswordBox)?.Password ?? string.Empty;
            _vm.OldPassword = value;
            if (OldPasswordTextBox.Visibility == Visibility.Visible) OldPasswordTextBox.Text = value;
        }

        private void OldPasswordTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_vm == null) return;
            var value = (sender as TextBox)?.Text ?? string.Empty;
            _vm.OldPassword = value;
            if (OldPasswordBox.Visibility == Visibility.Visible) OldPasswordBox.Password = value;
        }

        private void OldShowToggle_Checked(object sender, RoutedEventArgs e)
        {
            // The TextBox is not updated while hidden, so it is loaded from the view model before
            // it becomes visible.
            OldPasswordTextBox.Text = _vm?.OldPassword ?? string.Empty;
            OldPasswordTextBox.Visibility = Visibility.Visible;
            OldPasswordBox.Visibility = Visibility.Collapsed;
        }

        private void OldShowToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            // The PasswordBox is refreshed from the view model for the same reason before it is
            // shown again.
            OldPasswordBox.Password = _vm?.OldPassword ?? string.Empty;
            OldPasswordBox.Visibility = Visibility.Visible;
            OldPasswordTextBox.Visibility = Visibility.Collapsed;
        }

        private void NewPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (_vm == null) return;
            var value = (sender as PasswordBox)?.Password ?? string.Empty;
            _vm.NewPassword = value;
            if (NewPasswordTextBox.Visibility == Visibility.Visible) NewPasswordTextBox.Text = value;
            // Both indicators depend on the new password, so both refresh here. The confirmation
            // handlers refresh only the mismatch warning.
            UpdateStrength(); UpdateMismatch();
        }

        private void NewPasswordTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_vm == null) return;
            var value = (sender as TextBox)?.Text ?? string.Empty;
            _vm.NewPassword = value;
            if (NewPasswordBox.Visibility == Visibility.Visible) NewPasswordBox.Password = value;
            UpdateStrength(); UpdateMismatch();
        }

        private void NewShowToggle_Checked(object sender, RoutedEventArgs e)
        {
            NewPasswordTextBox.Text = _vm?.NewPassword ?? string.Empty;
            NewPasswordTextBox.Visibility = Visibility.Visible;
            NewPasswordBox.Visibility = Visibility.Collapsed;
        }

        private void NewShowToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            NewPasswordBox.Password = _vm?.NewPassword ?? string.Empty;
            NewPasswordBox.Visibility = Visibility.Visible;
            NewPasswordTextBox.Visibility = Visibility.Collapsed;
        }

        private void ConfirmPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (_vm == null) return;
            var value = (sender as PasswordBox)?.Password ?? string.Empty;
            _vm.ConfirmPassword = value;
            if (ConfirmPasswordTextBox.Visibility == Visibility.Visible) ConfirmPasswordTextBox.Text = value;
            UpdateMismatch();
        }

        private void ConfirmPasswordTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_vm == null) return;
            var value = (sender as TextBox)?.Text ?? string.Empty;
            _vm.ConfirmPassword = value;
            if (ConfirmPasswordBox.Visibility == Visibility.Visible) ConfirmPasswordBox.Password = value;
            UpdateMismatch();
        }

        private void ConfirmShowToggle_Checked(object sender, RoutedEventArgs e)
        {
            ConfirmPasswordTextBox.Text = _vm?.ConfirmPassword ?? string.Empty;
            ConfirmPasswordTextBox.Visibility = Visibility.Visible;
            ConfirmPasswordBox.Visibility = Visibility.Collapsed;
        }

        private void ConfirmShowToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            ConfirmPasswordBox.Password = _vm?.ConfirmPassword ?? string.Empty;
            ConfirmPasswordBox.Visibility = Visibility.Visible;
            ConfirmPasswordTextBox.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// One point each for a length of at least 8, any letter, any digit, and any character
        /// outside ASCII letters, ASCII digits and the U+0600–U+06FF block. A score of 4 is capped
        /// to 3 to match the bar's Maximum. For example, "abc12345" scores 3, "abc!" scores 2 and
        /// "abc" scores 1.
        /// </summary>
        private void UpdateStrength()
        {
            var pw = _vm?.NewPassword ?? string.Empty;
            int score = 0;
            if (pw.Length >= 8) score++;
            if (System.Text.RegularExpressions.Regex.IsMatch(pw, @"\p{L}")) score++;
            if (System.Text.RegularExpressions.Regex.IsMatch(pw, @"\p{Nd}") || System.Text.RegularExpressions.Regex.IsMatch(pw, @"[0-9]")) score++;
            // Characters in the U+0600–U+06FF block never count as symbols here, while spaces and
            // punctuation do.
            if (System.Text.RegularExpressions.Regex.IsMatch(pw, @"[^A-Za-z0-9\u0600-\u06FF]")) score++;
            if (score > 3) score = 3;

            StrengthBar.Value = score;
            string label; System.Windows.Media.Brush brush;
            switch (score)
            {
                // Scores 0 and 1 share the first label and brush, and the default case covers 3. A
                // new brush is created on every call.
                case 0:
                case 1: label = "ضعيفة"; brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xBF, 0x26, 0x21)); break;
                case 2: label = "متوسطة"; brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xCA, 0x8A, 0x04)); break;
                default: label = "قوية"; brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x15, 0x80, 0x3D)); break;
            }
            StrengthText.Text = "قوة كلمة المرور: " + label;
            StrengthText.Foreground = brush;
            StrengthBar.Foreground = brush;
        }

        private void UpdateMismatch()
        {
            var a = _vm?.NewPassword ?? string.Empty;
            var b = _vm?.ConfirmPassword ?? string.Empty;
            // An empty confirmation hides the warning, so it does not appear before the user
            // starts confirming. With the new value "abc", the confirmation "" hides it, "ab"
            // shows it and "abc" hides it again.
            if (!string.IsNullOrEmpty(b))
                MismatchText.Visibility = a != b ? Visibility.Visible : Visibility.Collapsed;
            else
                MismatchText.Visibility = Visibility.Collapsed;
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A missing view model or command shows a warning instead of saving. Any exception
                // from the command is shown in an error box instead of escaping the handler.
                var cmd = _vm?.SubmitCommand;
                if (cmd == null)
                {
                    MessageBox.Show("لم يتم تهيئة أمر الحفظ.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                if (cmd.CanExecute(null)) cmd.Execute(null); else cmd.Execute(null);
            }
            catch (Exception ex) { MessageBox.Show("حدث خطأ أثناء الحفظ:\n" + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error); }
        }
    }
}
