/*
 * Runs the sign-in window. The constructor wires the two commands and restores saved remember-me
 * preferences. The login command checks the input, checks that the database can be reached, asks
 * AuthService to authenticate, and then branches on the returned status. On success it records the
 * current user, saves or deletes the preferences file, and closes the owner window, either through
 * LoginWindow's own methods or by setting DialogResult. Preferences are kept as JSON in a per-user
 * application data folder, with the password protected by Windows DPAPI in current-user scope, and
 * IsBusy disables the login command while an attempt is running.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using IxreNor.Infrastructure;
using IxreNor.Infrastructure.Runtime;
using IxreNor.Services;
using IxreNor.Views;
using RelayCommand = IxreNor.Common.RelayCommand;

namespace IxreNor.ViewModels
{
    public sealed class LoginViewModel : BaseViewModel
    {
        /// <summary>
        /// When this is a LoginWindow, errors, password focus and closing go through that window's
        /// methods; for any other window they fall back to MessageBox, DialogResult and Close.
        /// </summary>
        private readonly Window _owner;
        private readonly AuthService _auth;
        public LoginViewModel(Window owner)
        {
            _owner = owner;
            _auth = new AuthService();

            // The async lambda makes Execute fire-and-forget, so LoginAsync must catch its own
            // exceptions. CanExecute reads IsNotBusy, which is why the IsBusy setter forces a
            // requery.
            LoginCommand = new RelayCommand(async p => await LoginAsync(p), _ => IsNotBusy);
            CancelCommand = new RelayCommand(_ => Cancel());

            // Runs before any login attempt, so a remembered Username, RememberMe and
            // PasswordPrefill are already in place.
            LoadRememberPrefs();
        }

        private string _username = string.Empty;
        public string Username
        {
            get => _username;
            set { if (_username != value) { _username = value; OnPropertyChanged(nameof(Username)); } }
        }

        private bool _rememberMe;
        public bool RememberMe
        {
            get => _rememberMe;
            set { if (_rememberMe != value) { _rememberMe = value; OnPropertyChanged(nameof(RememberMe)); } }
        }

        /// <summary>
        /// Holds the decrypted saved password. It is empty whenever there is nothing to restore or
        /// decryption fails.
        /// </summary>
        private string? _passwordPrefill = string.Empty;
        public string? PasswordPrefill
        {
            get => _passwordPrefill;
            set { if (_passwordPrefill != value) { _passwordPrefill = value; OnPropertyChanged(nameof(PasswordPrefill)); } }
        }

        private string _status = string.Empty;
        public string Status
        {
            get => _status;
            set { if (_status != value) { _status = value; OnPropertyChanged(nameof(Status)); } }
        }

        private bool _isBusy;
        public bool IsBusy
        {
            get => _isBusy;
            set
            {
                if (_isBusy != value)
                {
                    _isBusy = value;
                    OnPropertyChanged(nameof(IsBusy));
                    OnPropertyChanged(nameof(IsNotBusy));
                    // Makes WPF re-evaluate CanExecute at once, so LoginCommand's enabled state
                    // follows IsBusy without waiting for the next input event.
                    System.Windows.Input.CommandManager.InvalidateRequerySuggested();
                }
            }
        }
        public bool IsNotBusy => !IsBusy;

        public ICommand LoginCommand { get; }
        public ICommand CancelCommand { get; }

        private void Cancel()
        {
            if (_owner is LoginWindow lw)
            {
                lw.CancelLogin();
                return;
            }

            // Setting DialogResult throws when the window was not opened with ShowDialog. The
            // empty catch lets Close still run in that case.
            try { _owner.DialogResult = false; } catch { }
            _owner.Close();
        }

        private async Task LoginAsync(object? parameter)
        {
            try
            {
                IsBusy = true;
                Status = "جارٍ التحقُّق من الاتصال وإثبات البيانات…";

                // The password arrives as the command parameter. Any other parameter, including
                // null, gives an empty password and fails the check below.
                var pw = (parameter as PasswordBox)?.Password ?? string.Empty;
                if (string.IsNullOrWhiteSpace(Username) || string.IsNullOrWhiteSpace(pw))
                {
                    Status = "اِملأ اسم المستخدم وكلمة المرور.";
                    TryShowError("فضلاً أدخل اسم المستخدم وكلمة المرور.");
                    TryFocusPassword();
                    return;
                }

                // A fresh context is created for each attempt and disposed when the method ends.
                // The forced-password-change branch also reuses it to look up the user id.
                using var db = AppDbContextFactory.CreateDbContext();

                // An unreachable server makes this return false instead of reaching AuthService.
                // The message then depends on whether server database mode is on.
                if (!await db.Database.CanConnectAsync())
                {
                    Status = "تعذّر الاتصال بقاعدة بيانات الخادم.";
                    TryShowError(AppDbContextFactory.IsServerDatabaseMode
                        ? "انقطع الاتصال بقاعدة بيانات الخادم. لم يتم حفظ العملية الحالية، ولن ينتقل البرنامج إلى قاعدة بيانات محلية. تحقق من اتصال الإنترنت أو الشبكة ثم أعد المحاولة."
                        : "تعذّر الاتصال بقاعدة البيانات. تحقّق من الإعدادات.");
                    return;
                }

                // The Status of the result selects exactly one branch of the switch below.
                var result = await _auth.LoginAsync(Username, pw);
                switch (result.Status)
                {
                    case LoginStatus.Success:
                        {
                            Status = "تم تسجيل الدخول بنجاح.";

                            if (result.Context != null)
                            {
                                IxreNor.Services.AuthService.TrySetCurrentUser(result.Context);
                            }

                            // The preferences file changes only after a successful sign-in, so a
                            // failed attempt never touches it. Signing in with RememberMe
                            // unchecked deletes the file.
                            if (RememberMe) SaveRememberPrefs(Username, true, passwordPlain: pw);
                            else ClearRememberPrefs();

                            if (_owner is LoginWindow lw)
                            {
                                lw.CompleteLoginSuccess();
                            }
                            else
                            {
                                try { _owner.DialogResult = true; } catch { }
                                _owner.Close();
                            }
                            break;
                        }

                    case LoginStatus.MustChangePassword:
                        {
                            Status = "يجب تغيير كلمة المرور.";
                            TryShowError("يجب تغيير كلمة المرور قبل المتابعة.");
                            try
                            {
                                // The trimmed name is used both for the id lookup and for the
                                // preference saved after the change.
                                var username = (Username ?? string.Empty).Trim();
                                // IgnoreQueryFilters bypasses any global filters on Users, so a
                                // filter cannot hide the account. AsNoTracking keeps this a
                                // read-only lookup.
                                var userId = await db.Users
                                    .IgnoreQueryFilters()
                                    .AsNoTracking()
                                    .Where(u => u.Username == username)
                                    .Select(u => u.Id)
                                    .FirstOrDefaultAsync();

                                // Zero is the default that FirstOrDefaultAsync returns when no row
                                // matches the name.
                                if (userId == 0)
                                {
                                    TryShowError("تعذّر تحديد معرّف المستخدم. تواصل مع الإدارة.");
                                    break;
                                }

                                bool? ok = new ChangePasswordDialog(userId, username)
                                {
                                    Owner = _owner
                                }.ShowDialog();

                                if (ok == true)
                                {
                                    Status = "تم تغيير كلمة المرور بنجاح. أدخل كلمة المرور الجديدة وسجّل الدخول.";
                                    // This writes the username with RememberMe false and no
                                    // cipher, which drops any stored old password. On the next
                                    // load, false && … gives RememberMe false, so Username starts
                                    // empty.
                                    SaveRememberPrefs(username, false, passwordPlain: null);
                                    TryFocusPassword();
                                }
                                else
                                {
                                    Status = "لم يتم تغيير كلمة المرور.";
                                    TryFocusPassword();
                                }
                            }
                            catch
                            {
                                TryShowError("تعذّر فتح نافذة تغيير كلمة المرور. تواصل مع الإدارة.");
                            }
                            break;
                        }

                    case LoginStatus.LockedOut:
                        {
                            Status = "تم إقفال الحساب مؤقتاً.";
                            // Without a lockout end time, until stays empty and the message ends
                            // with no time. Otherwise it shows local time, for example 14:05:30.
                            var until = "";
                            if (result.LockoutEndAt.HasValue)
                                until = result.LockoutEndAt.Value.ToLocalTime().ToString("HH:mm:ss");

                            TryShowError($"تم إقفال الحساب مؤقتاً حتى {until}.", title: "محاولات فاشلة");
                            break;
                        }

                    case LoginStatus.Inactive:
                        {
                            Status = "الحساب غير مفعّل.";
                            TryShowError("الحساب غير مفعّل. تواصل مع الإدارة.");
                            break;
                        }

                    case LoginStatus.InvalidCredentials:
                        {
                            Status = "بيانات الدخول غير صحيحة.";
                            TryShowError("اسم المستخدم أو كلمة المرور غير صحيحة.");
                            TryFocusPassword();
                            break;
                        }

                    // Covers any other status. It shows AuthService's message when one is given.
                    default:
                        {
                            Status = "حدث خطأ أثناء تسجيل الدخول.";
                            TryShowError(result.Message ?? "خطأ غير متوقّع أثناء تسجيل الدخول.");
                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                // DatabaseConnectionGuard sorts the exception: connection failures get its
                // user-facing message, and anything else shows the raw exception message.
                Status = IxreNor.Infrastructure.Diagnostics.DatabaseConnectionGuard.IsConnectionFailure(ex)
                    ? "انقطع الاتصال بقاعدة بيانات الخادم."
                    : "حدث خطأ غير متوقّع.";
                TryShowError(IxreNor.Infrastructure.Diagnostics.DatabaseConnectionGuard.IsConnectionFailure(ex)
                    ? IxreNor.Infrastructure.Diagnostics.DatabaseConnectionGuard.GetUserMessage(ex)
                    : ex.Message, "خطأ");
            }
            finally
            {
                // Runs on every path, including the early returns for empty input and a failed
                // connection, so the command is always enabled again.
                IsBusy = false;
            }
        }

        /// <summary>
        /// A null title falls back to a fixed caption only in the MessageBox path. LoginWindow
        /// receives the title as given.
        /// </summary>
        private void TryShowError(string message, string? title = null)
        {
            if (_owner is LoginWindow lw)
            {
                lw.ShowError(message, title);
                return;
            }

            MessageBox.Show(_owner, message, title ?? "تسجيل الدخول", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>
        /// Does nothing for owners that are not a LoginWindow.
        /// </summary>
        private void TryFocusPassword()
        {
            if (_owner is LoginWindow lw)
            {
                lw.FocusPassword();
            }
        }

        // ===========================
        // حفظ/تحميل "تذكرني" مع DPAPI
        // ===========================
        private static readonly byte[] _entropy = Encoding.UTF8.GetBytes("MelrinixV1.1|LoginPrefs|DPAPI-v1");

        /// <summary>
        /// This is the JSON shape of the preferences file. PasswordCipher is the Base64 text of
        /// DPAPI output and is null when no password is stored.
        /// </summary>
        private sealed class RememberPrefs
        {
            public string Username { get; set; } = string.Empty;
            public bool RememberMe { get; set; }
            public string? PasswordCipher { get; set; } // Base64 (DPAPI CurrentUser)
        }

        /// <summary>
        /// The folder sits under the roaming application data folder and is computed once per
        /// instance. PrefsPath joins it with a fixed file name.
        /// </summary>
        private readonly string _prefsDir =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppRuntimeOptions.RuntimeDataFolderName);

        private string PrefsPath => Path.Combine(_prefsDir, "userprefs.json");

        private void LoadRememberPrefs()
        {
            try
            {
                // With no file, the properties keep their defaults: RememberMe false and Username
                // and PasswordPrefill empty.
                if (!File.Exists(PrefsPath)) return;
                var json = File.ReadAllText(PrefsPath);
                var prefs = JsonSerializer.Deserialize<RememberPrefs>(json);
                if (prefs == null) { RememberMe = false; PasswordPrefill = string.Empty; return; }

                // Both the flag and a non-blank username are required. For example,
                // {"RememberMe":true,"Username":"  "} gives RememberMe false and an empty
                // Username.
                RememberMe = prefs.RememberMe && !string.IsNullOrWhiteSpace(prefs.Username);
                Username = RememberMe ? prefs.Username : string.Empty;

                if (RememberMe && !string.IsNullOrWhiteSpace(prefs.PasswordCipher))
                {
                    try
                    {
                        var bytes = Convert.FromBase64String(prefs.PasswordCipher);
                        // Current-user scope means that only the same Windows user can decrypt the
                        // data, and Protect and Unprotect must use identical _entropy bytes. If
                        // either differs, this throws and the inner catch leaves the prefill empty
                        // but keeps the username.
                        var plain = ProtectedData.Unprotect(bytes, _entropy, DataProtectionScope.CurrentUser);
                        PasswordPrefill = Encoding.UTF8.GetString(plain);
                    }
                    catch
                    {
                        PasswordPrefill = string.Empty;
                    }
                }
                else
                {
                    PasswordPrefill = string.Empty;
                }
            }
            catch
            {
                // Reached when the file cannot be read or the JSON is malformed. Username is not
                // reset here.
                RememberMe = false;
                PasswordPrefill = string.Empty;
            }
        }

        private void SaveRememberPrefs(string username, bool remember, string? passwordPlain = null)
        {
            try
            {
                // Has no effect when the folder already exists. It is needed before the first
                // write.
                Directory.CreateDirectory(_prefsDir);
                string? cipher = null;
                // Encryption happens only when remembering with a non-empty password. Every other
                // call stores a null cipher.
                if (remember && !string.IsNullOrEmpty(passwordPlain))
                {
                    var plain = Encoding.UTF8.GetBytes(passwordPlain);
                    var enc = ProtectedData.Protect(plain, _entropy, DataProtectionScope.CurrentUser);
                    cipher = Convert.ToBase64String(enc);
                }

                var prefs = new RememberPrefs
                {
                    Username = username,
                    RememberMe = remember,
                    PasswordCipher = cipher
                };
                var json = JsonSerializer.Serialize(prefs, new JsonSerializerOptions { WriteIndented = true });
                // Overwrites the whole file, so the previous username and cipher are replaced
                // rather than merged.
                File.WriteAllText(PrefsPath, json);
            }
            catch
            {
                // تجاهل أخطاء الحفظ — لا تؤثّر على الدخول
            }
        }

        private void ClearRememberPrefs()
        {
            // A file that cannot be deleted is silently kept and will be loaded again the next
            // time this view model is constructed.
            try { if (File.Exists(PrefsPath)) File.Delete(PrefsPath); }
            catch { }
        }
    }
}
