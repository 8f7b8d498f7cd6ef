/*
 * Holds the state of an add-user form, checks every field after each change and exposes Save and
 * Cancel commands that a host window binds to. Every input setter stores its value and then calls
 * ValidateAll, which writes one error string per field and derives IsValid from them. IsValid and
 * IsBusy re-query both commands' CanExecute. Save fires the saved events; the host then calls
 * ToUserInput to get trimmed values with the phone in +966 form.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows.Input;
using IxreNor.Common;

namespace IxreNor.ViewModels
{
    /// <summary>
    /// نموذج عرض لنافذة (إضافة مستخدم) بالعربية، مع فحوصات صارمة وآمنة.
    /// - يعتمد على الخصائص (Properties)
    /// - مع رسائل أخطاء لكل حقل + Bool IsValid
    /// - يدعم INotifyPropertyChanged تلقائيًا
    /// - يرفع الحدث AppEvents.RaiseUsersChanged() عند نجاح إضافة مستخدم
    /// </summary>
    public sealed class AddUserDialogViewModel : BaseViewModel, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Returns false without raising PropertyChanged when the value is unchanged, so the input
        /// setters skip ValidateAll for repeated identical values. The error setters rely on
        /// CallerMemberName for the property name.
        /// </summary>
        private bool SetField<T>(ref T field, T value, [CallerMemberName] string? name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            return true;
        }

        // ======================= الخصائص =======================
        private string _username = string.Empty;
        public string Username
        {
            get => _username;
            // A null from the binding is stored as an empty string, so the validators and
            // ToUserInput always see a non-null value here and in the other string setters.
            set { if (SetField(ref _username, value ?? "", nameof(Username))) ValidateAll(); }
        }

        private string _fullName = string.Empty;
        public string FullName
        {
            get => _fullName;
            set { if (SetField(ref _fullName, value ?? "", nameof(FullName))) ValidateAll(); }
        }

        private string _phone = string.Empty;
        public string Phone
        {
            get => _phone;
            set { if (SetField(ref _phone, value ?? "", nameof(Phone))) ValidateAll(); }
        }

        private string _email = string.Empty;
        public string Email
        {
            get => _email;
            set { if (SetField(ref _email, value ?? "", nameof(Email))) ValidateAll(); }
        }

        private bool _isActive = true;
        public bool IsActive
        {
            get => _isActive;
            // IsActive has no rule of its own, but changing it still re-runs the full validation.
            set { if (SetField(ref _isActive, value, nameof(IsActive))) ValidateAll(); }
        }

        private bool _mustChangePassword = true;
        public bool MustChangePassword
        {
            get => _mustChangePassword;
            set { if (SetField(ref _mustChangePassword, value, nameof(MustChangePassword))) ValidateAll(); }
        }

        private string _password = string.Empty;
        public string Password
        {
            get => _password;
            set { if (SetField(ref _password, value ?? "", nameof(Password))) ValidateAll(); }
        }

        private string _confirmPassword = string.Empty;
        public string ConfirmPassword
        {
            get => _confirmPassword;
            set { if (SetField(ref _confirmPassword, value ?? "", nameof(ConfirmPassword))) ValidateAll(); }
        }

        private string _notes = string.Empty;
        public string Notes
        {
            get => _notes;
            set { if (SetField(ref _notes, value ?? "", nameof(Notes))) ValidateAll(); }
        }

        // ======================= أخطاء الحقول =======================
        private string _usernameError = string.Empty;
        public string UsernameError { get => _usernameError; private set => SetField(ref _usernameError, value); }

        private string _fullNameError = string.Empty;
        public string FullNameError { get => _fullNameError; private set => SetField(ref _fullNameError, value); }

        private string _phoneError = string.Empty;
        public string PhoneError { get => _phoneError; private set => SetField(ref _phoneError, value); }

        private string _emailError = string.Empty;
        public string EmailError { get => _emailError; private set => SetField(ref _emailError, value); }

        private string _passwordError = string.Empty;
        public string PasswordError { get => _passwordError; private set => SetField(ref _passwordError, value); }

        private string _confirmPasswordError = string.Empty;
        public string ConfirmPasswordError { get => _confirmPasswordError; private set => SetField(ref _confirmPasswordError, value); }

        private string _notesError = string.Empty;
        public string NotesError { get => _notesError; private set => SetField(ref _notesError, value); }

        // ======================= الحالة العامة =======================
        private bool _isBusy;
        public bool IsBusy
        {
            get => _isBusy;
            // Re-queries both commands, so Save and Cancel are disabled for as long as a save is
            // running.
            private set { if (SetField(ref _isBusy, value)) RaiseCanExecutes(); }
        }

        private bool _isValid;
        public bool IsValid
        {
            get => _isValid;
            private set { if (SetField(ref _isValid, value)) RaiseCanExecutes(); }
        }

        // ======================= الأوامر والأحداث =======================
        public ICommand SaveCommand { get; }
        public ICommand CancelCommand { get; }

        /// <summary>
        /// حدث اختياري يمكن للنافذة الحاضنة الاستماع له لإغلاق الحوار بعد الحفظ.
        /// </summary>
        public event Action? OnSaved;
        /// <summary>
        /// Fires only through RaiseSaved(int), which the host must call itself. SaveCommand uses
        /// the overload without an id.
        /// </summary>
        public event Action<int>? OnSavedWithId;

        /// <summary>
        /// حدث طلب الإلغاء، تستمع له النافذة الحاضنة لإغلاقها.
        /// </summary>
        public event Action? OnCancelRequested;

        public void RaiseSaved()
        {
            // عند نجاح عملية حفظ المستخدم في خلفية النافذة: يرفع الحدث للشاشات المشاركة
            OnSaved?.Invoke();
            AppEvents.RaiseUsersChanged();
        }
        /// <summary>
        /// Fires OnSaved first, then OnSavedWithId, then the app-wide users-changed event, so a
        /// handler that closes the dialog runs before the other screens are told.
        /// </summary>
        public void RaiseSaved(int userId)
        {
            OnSaved?.Invoke();
            OnSavedWithId?.Invoke(userId);
            AppEvents.RaiseUsersChanged();
        }

        public void RaiseCancel()
        {
            OnCancelRequested?.Invoke();
        }

        // ======================= التحّقق والأدوات =======================
        public AddUserDialogViewModel()
        {
            SaveCommand = new RelayCommand(_ =>
            {
                // Repeats the CanExecute test, because Execute can be called directly without
                // checking CanExecute first.
                if (!IsValid || IsBusy) return;
                IsBusy = true;
                try
                {
                    RaiseSaved();
                }
                finally
                {
                    // Resets the busy flag even if a saved handler throws, so the buttons do not
                    // stay disabled.
                    IsBusy = false;
                }
            }, _ => IsValid && !IsBusy);

            CancelCommand = new RelayCommand(_ => RaiseCancel(), _ => !IsBusy);

            // Runs after both commands exist, so the first pass fills in the errors for the empty
            // required fields. IsValid stays at its default of false, so no change event is
            // raised.
            ValidateAll();
        }

        /// <summary> يُفعّل/يعطّل الحفظ والإلغاء بحسب الحالة </summary>
        private void RaiseCanExecutes()
        {
            (SaveCommand as RelayCommand)?.RaiseCanExecuteChanged();
            (CancelCommand as RelayCommand)?.RaiseCanExecuteChanged();
        }

        /// <summary> يعيد تقييم أخطاء الحقول ويحدث IsValid </summary>
        public bool ValidateAll()
        {
            // Every field is rechecked on every edit, so a change to Password also updates
            // ConfirmPasswordError at once.
            UsernameError = ValidateUsername(Username);
            FullNameError = ValidateFullName(FullName);
            PhoneError = ValidatePhone(Phone);
            EmailError = ValidateEmail(Email);
            PasswordError = ValidatePassword(Password);
            ConfirmPasswordError = ValidateConfirmPassword(Password, ConfirmPassword);
            NotesError = ValidateNotes(Notes);

            // IsValid is read from the stored error strings rather than by calling the validators
            // again, so it always matches what the UI shows.
            IsValid = string.IsNullOrEmpty(UsernameError)
                   && string.IsNullOrEmpty(FullNameError)
                   && string.IsNullOrEmpty(PhoneError)
                   && string.IsNullOrEmpty(EmailError)
                   && string.IsNullOrEmpty(PasswordError)
                   && string.IsNullOrEmpty(ConfirmPasswordError)
                   && string.IsNullOrEmpty(NotesError);

            return IsValid;
        }

        // ======================= شروط التحقق =======================
        private static string ValidateUsername(string username)
        {
            var u = (username ?? "").Trim();
            // The length test runs on the trimmed value first so that a short name gets the length
            // message. For example, "ab" fails here, while "1abc" passes the length test and then
            // fails the pattern.
            if (u.Length < 3 || u.Length > 32)
                return "اسم المستخدم مطلوب (3–32).";
            // One leading letter plus 2–31 allowed characters gives the same 3–32 total as the
            // length test.
            if (!Regex.IsMatch(u, @"^[A-Za-z][A-Za-z0-9._-]{2,31}$"))
                return "يجب أن يبدأ بحرف، ويسمح بالأحرف اللاتينية والأرقام والنقطة والشرطة السفلية والوصلة فقط.";
            return string.Empty;
        }

        private static string ValidateFullName(string fullName)
        {
            var n = (fullName ?? "").Trim();
            // The full name may be empty. Only its trimmed length is capped.
            if (n.Length > 80) return "الاسم الكامل يجب ألا يتجاوز 80 حرفًا.";
            return string.Empty;
        }

        private static string ValidatePhone(string phone)
        {
            var p = (phone ?? "").Trim();
            if (string.IsNullOrEmpty(p)) return "رقم الجوال مطلوب.";
            // نقبل صيغتين محليتين بسيطتين: 05xxxxxxxx أو +9665xxxxxxxx
            if (Regex.IsMatch(p, @"^05\d{8}$") || Regex.IsMatch(p, @"^\+9665\d{8}$"))
                return string.Empty;
            // For example, "0512345678" and "+966512345678" pass, but "966512345678" without the
            // plus sign fails. Surrounding spaces are ignored because the value is trimmed first.
            return "صيغة الجوال غير صحيحة. يجب أن يبدأ بـ 05 ويكون 10 أرقام، أو بصيغة +9665########.";
        }

        private static string ValidateEmail(string email)
        {
            var e = (email ?? "").Trim();
            if (string.IsNullOrEmpty(e)) return "البريد الإلكتروني مطلوب.";
            // فحص بسيط وآمن
            var at = e.IndexOf('@');
            var dot = e.LastIndexOf('.');
            if (at > 0 && dot > at + 1 && dot < e.Length - 1)
                return string.Empty;
            return "صيغة البريد الإلكتروني غير صحيحة.";
        }

        private static string ValidatePassword(string p)
        {
            // The password is not trimmed, and only the space character is rejected by the check
            // below.
            if (string.IsNullOrEmpty(p)) return "كلمة المرور مطلوبة.";
            if (p.Length < 4) return "كلمة المرور يجب أن لا تقل عن 4 أحرف.";
            if (p.Contains(" ")) return "كلمة المرور يجب أن لا تحتوي على مسافات.";
            return string.Empty;
        }

        private static string ValidateConfirmPassword(string p1, string p2)
        {
            // An empty confirmation is reported before a mismatch. The ordinal comparison is
            // case-sensitive, so "Abcd" and "abcd" do not match.
            if (string.IsNullOrEmpty(p2)) return "تأكيد كلمة المرور مطلوب.";
            if (!string.Equals(p1 ?? "", p2 ?? "", StringComparison.Ordinal))
                return "كلمتا المرور غير متطابقتين.";
            return string.Empty;
        }

        private static string ValidateNotes(string notes)
        {
            // The notes are counted untrimmed, so trailing spaces count toward the 500-character
            // limit.
            if ((notes ?? "").Length > 500) return "الملاحظات تتخطى 500 حرف.";
            return string.Empty;
        }

        /// <summary>
        /// تنسيق الهاتف SA للمحفوظ: يقبل 05xxxxxxxx => يعيد +9665xxxxxxxx
        /// إن كان +9665 فسيعيده كما هو (مع التقليم).
        /// </summary>
        public static string NormalizePhoneSa(string phone)
        {
            var p = (phone ?? "").Trim();
            // Drops the leading 0 and adds +966. For example, "0512345678" becomes "+966" +
            // "512345678" = "+966512345678".
            if (Regex.IsMatch(p, @"^05\d{8}$")) return "+966" + p.Substring(1);
            if (Regex.IsMatch(p, @"^\+9665\d{8}$")) return p;
            // Input that fits neither form is returned trimmed but otherwise unchanged.
            return p;
        }

        /// <summary> يبني كائن الإدخال الذي تمرّره النافذة إلى الخلفية للحفظ</summary>
        public UserInput ToUserInput() => new UserInput(
            Username: (Username ?? "").Trim(),
            FullName: (FullName ?? "").Trim(),
            Phone: NormalizePhoneSa(Phone),
            Email: string.IsNullOrWhiteSpace(Email) ? null : Email.Trim().ToLowerInvariant(),
            IsActive: IsActive,
            MustChangePassword: MustChangePassword,
            Password: Password ?? "",
            Notes: Notes ?? ""
        );

        public void SetAvailableRoles(IEnumerable<string> _roles)
        { }

        public List<string> GetSelectedRoleNames() => new List<string>();

        // ======================= كائن الإدخال إلى خلفية النافذة =======================
        public readonly record struct UserInput(
            string Username,
            string FullName,
            string Phone,
            string? Email,
            bool IsActive,
            bool MustChangePassword,
            string Password,
            string Notes);
    }
}
