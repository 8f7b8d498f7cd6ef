/*
 * View model of the change-password dialog (opened when sign-in reports that the password must be
 * changed). It holds the current, new and confirmation passwords typed in the dialog, checks that
 * a new password was given and that the confirmation matches it, and then asks
 * AuthService.ChangePasswordAsync to change it (the service applies the password policy and the
 * current-password check). A failure is shown in ErrorMessage and the dialog stays open; success
 * closes the dialog through the callback with true.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using IxreNor.Infrastructure;
using IxreNor.Services;
using RelayCommand = IxreNor.Common.RelayCommand;

namespace IxreNor.ViewModels
{
    public sealed class ChangePasswordDialogViewModel : BaseViewModel
    {
        private int _userId;
        private readonly Action<bool> _close;
        private readonly AuthService _auth = new AuthService();

        /// <summary>
        /// userId is the account whose password changes (0 when only the name is known: it is then
        /// looked up by username on submit); close is called with true once the change succeeded.
        /// </summary>
        public ChangePasswordDialogViewModel(int userId, string username, Action<bool> close)
        {
            _userId = userId;
            _username = username ?? string.Empty;
            _close = close ?? (_ => { });
            SubmitCommand = new RelayCommand(SubmitAsync);
        }

        private string _username;
        /// <summary>The account's login name, shown read-only in the dialog.</summary>
        public string Username
        {
            get => _username;
            set => SetProperty(ref _username, value ?? string.Empty);
        }

        private string _oldPassword = string.Empty;
        /// <summary>The current password (not checked by the service while a change is forced).</summary>
        public string OldPassword
        {
            get => _oldPassword;
            set => SetProperty(ref _oldPassword, value ?? string.Empty);
        }

        private string _newPassword = string.Empty;
        /// <summary>The new password.</summary>
        public string NewPassword
        {
            get => _newPassword;
            set => SetProperty(ref _newPassword, value ?? string.Empty);
        }

        private string _confirmPassword = string.Empty;
        /// <summary>The new password typed a second time; it must equal NewPassword.</summary>
        public string ConfirmPassword
        {
            get => _confirmPassword;
            set => SetProperty(ref _confirmPassword, value ?? string.Empty);
        }

        private string _errorMessage = string.Empty;
        /// <summary>Why the last submit failed; empty when there is nothing to report.</summary>
        public string ErrorMessage
        {
            get => _errorMessage;
            private set => SetProperty(ref _errorMessage, value ?? string.Empty);
        }

        /// <summary>Runs SubmitAsync (the dialog's save button).</summary>
        public ICommand SubmitCommand { get; }

        /// <summary>
        /// Checks the new password and its confirmation, then changes the password through
        /// AuthService. Returns true and closes the dialog on success; otherwise sets ErrorMessage
        /// and returns false without closing.
        /// </summary>
        public async Task<bool> SubmitAsync()
        {
            ErrorMessage = string.Empty;

            if (string.IsNullOrEmpty(NewPassword))
            {
                ErrorMessage = "أدخل كلمة المرور الجديدة.";
                return false;
            }

            if (!string.Equals(NewPassword, ConfirmPassword, StringComparison.Ordinal))
            {
                ErrorMessage = "كلمتا المرور غير متطابقتين.";
                return false;
            }

            try
            {
                if (_userId <= 0)
                {
                    var name = (Username ?? string.Empty).Trim();
                    using var db = AppDbContextFactory.CreateDbContext();
                    _userId = await db.Users.IgnoreQueryFilters().AsNoTracking()
                        .Where(u => u.Username == name)
                        .Select(u => u.Id)
                        .FirstOrDefaultAsync();
                }

                var result = await _auth.ChangePasswordAsync(_userId, OldPassword, NewPassword);
                if (!result.Succeeded)
                {
                    ErrorMessage = string.IsNullOrWhiteSpace(result.Message) ? "تعذّر تغيير كلمة المرور." : result.Message;
                    return false;
                }
            }
            catch (Exception ex)
            {
                ErrorMessage = "تعذّر تغيير كلمة المرور: " + ex.Message;
                return false;
            }

            _close(true);
            return true;
        }
    }
}
