/*
 * The add-user dialog that UsersTab opens. Its DataContext is an AddUserDialogViewModel, which
 * checks every field as it changes and enables Save only when all fields are valid. PasswordBox
 * has no bindable text, so the two password boxes are copied into the view model here. When the
 * view model raises OnSaved, the window sends ToUserInput() to UsersService.CreateAsync and closes
 * with DialogResult true on success; a refused create shows the service's message and keeps the
 * dialog open for correction. Cancel closes with false.
 */
using System;
using System.Windows;
using IxreNor.Services;
using IxreNor.ViewModels;

namespace IxreNor.Views
{
    public partial class AddUserWindow : Window
    {
        private readonly AddUserDialogViewModel _vm = new();
        private readonly UsersService _usersService = new();

        /// <summary>
        /// True while a create request is running, so a second Save press is ignored.
        /// </summary>
        private bool _saving;

        /// <summary>
        /// Builds the form over a fresh view model and listens to its save and cancel requests until
        /// the window closes.
        /// </summary>
        public AddUserWindow()
        {
            InitializeComponent();
            DataContext = _vm;
            _vm.OnSaved += Vm_OnSaved;
            _vm.OnCancelRequested += Vm_OnCancelRequested;
            Closed += (_, _) =>
            {
                _vm.OnSaved -= Vm_OnSaved;
                _vm.OnCancelRequested -= Vm_OnCancelRequested;
            };
        }

        /// <summary>
        /// Copies the password into the view model, which re-validates both password fields.
        /// </summary>
        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
            => _vm.Password = PasswordBox.Password;

        /// <summary>
        /// Copies the confirmation into the view model, which re-validates it against the password.
        /// </summary>
        private void ConfirmPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
            => _vm.ConfirmPassword = ConfirmPasswordBox.Password;

        /// <summary>
        /// Creates the user from the validated form through UsersService.CreateAsync. The service
        /// applies its own rules (password policy, unique username and e-mail) and its message is
        /// shown when it refuses.
        /// </summary>
        private async void Vm_OnSaved()
        {
            if (_saving) return;
            _saving = true;

            try
            {
                var input = _vm.ToUserInput();
                var res = await _usersService.CreateAsync(new UserCreateRequest
                {
                    Username = input.Username,
                    FullName = input.FullName,
                    Phone = input.Phone,
                    Email = input.Email,
                    Password = input.Password,
                    IsActive = input.IsActive,
                    MustChangePassword = input.MustChangePassword,
                    Notes = string.IsNullOrWhiteSpace(input.Notes) ? null : input.Notes
                });

                if (!res.Succeeded)
                {
                    MessageBox.Show(res.Message ?? "تعذّر إنشاء المستخدم.", "إضافة مستخدم",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                MessageBox.Show("تم إنشاء المستخدم بنجاح.", "إضافة مستخدم",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                DialogResult = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("تعذّر إنشاء المستخدم:\n" + ex.Message, "إضافة مستخدم",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                _saving = false;
            }
        }

        /// <summary>
        /// Closes the dialog without creating anything.
        /// </summary>
        private void Vm_OnCancelRequested()
        {
            try { DialogResult = false; } catch (InvalidOperationException) { }
            Close();
        }
    }
}
