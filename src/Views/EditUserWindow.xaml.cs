/*
 * Edits one user account: it loads the account by id from UsersService into a private view model,
 * checks the fields on save and sends an update request. The phone field is kept in the +9665 form
 * at every entry point: the loaded value, each keystroke, each paste, leaving the field and saving
 * all go through NormalizeSaudiMobileString and the shared regexes at the bottom. The dialog
 * closes with DialogResult true only after a successful update; a failed load closes it with
 * false.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Text.RegularExpressions;
using IxreNor.Services;

namespace IxreNor.Views
{
    public partial class EditUserWindow : Window
    {
        private readonly int _userId;
        private readonly UsersService _svc = new UsersService();

        public EditUserWindow(int userId)
        {
            InitializeComponent();
            _userId = userId;

            // The phone guards are attached only after LoadAsync has set the DataContext.
            Loaded += async (_, __) =>
            {
                await LoadAsync();
                AttachSaudiPhoneGuards();
            };
        }

        private async Task LoadAsync()
        {
            // A null model means the account could not be loaded; the window closes with
            // DialogResult false and nothing else happens.
            var m = await _svc.GetForEditAsync(_userId);
            if (m == null)
            {
                MessageBox.Show("تعذّر تحميل بيانات المستخدم.", "تعديل مستخدم", MessageBoxButton.OK, MessageBoxImage.Warning);
                this.DialogResult = false;
                Close();
                return;
            }

            // 🔹 حول الرقم المحفوظ إلى +966… عند العرض بدون كسر الفراغ
            string phoneDisplay = NormalizeSaudiMobileString(m.Phone ?? "");

            // Null fields become empty strings, so the checks in OnSave never meet null.
            DataContext = new EditVm
            {
                Username = m.Username ?? "",
                FullName = m.FullName ?? "",
                Email = m.Email ?? "",
                Phone = phoneDisplay, // 👈 يظهر +9665#### بدلاً من 05####
                IsActive = m.IsActive
            };
        }

        private async void OnSave(object sender, RoutedEventArgs e)
        {
            try
            {
                // Without the expected view model the dialog closes as cancelled.
                if (DataContext is not EditVm vm) { DialogResult = false; Close(); return; }

                // Text is read straight from the boxes and falls back to the view model only when
                // a box is missing, so the save uses exactly what is on screen.
                vm.Username = UsernameBox?.Text ?? vm.Username ?? "";
                vm.FullName = FullNameBox?.Text ?? vm.FullName ?? "";
                vm.Email = EmailBox?.Text ?? vm.Email ?? "";
                // ✅ احفظ بصيغة +9665...
                vm.Phone = NormalizeSaudiMobileString(PhoneBox?.Text ?? vm.Phone ?? "");

                // Every failing check is collected, so the user sees all problems in one message,
                // one per line; the username pattern runs on the untrimmed text, so a leading or
                // trailing space fails it.
                var errs = new System.Collections.Generic.List<string>();

                // تحقق الحقول كما هو لك
                if (string.IsNullOrWhiteSpace(vm.Username) || !_usernameRx.IsMatch(vm.Username))
                    errs.Add("• اسم المستخدم غير صالح (يبدأ بحرف، طول 3–32، ويسمح بـ . _ -).");

                // The full name needs at least two characters after trimming; the email only needs
                // one @, a dot after it, and no whitespace.
                if (string.IsNullOrWhiteSpace(vm.FullName) || vm.FullName.Trim().Length < 2)
                    errs.Add("• الاسم الكامل مطلوب (على الأقل حرفان).");

                if (string.IsNullOrWhiteSpace(vm.Email) || !_emailRx.IsMatch(vm.Email))
                    errs.Add("• البريد الإلكتروني غير صالح.");

                // An empty phone is allowed and skips the check. The value is already normalized
                // here, so 0512345678 and 966512345678 arrive as +966512345678, and anything else
                // has become bare digits that match none of the three patterns.
                if (!string.IsNullOrWhiteSpace(vm.Phone))
                {
                    var p = vm.Phone.Trim();
                    if (!_saIntlWithPlus.IsMatch(p) && !_saLocalFull.IsMatch(p) && !_saIntlNoPlus.IsMatch(p))
                        errs.Add("• رقم الجوال غير صالح. الصيغ المقبولة: 05######## أو 9665######## أو +9665########.");
                    else
                        vm.Phone = NormalizeSaudiMobileString(p); // 👈 ضمان الحفظ بصيغة +9665
                }

                // Nothing is sent while any check fails; the window stays open for correction.
                if (errs.Count > 0)
                {
                    MessageBox.Show(string.Join(Environment.NewLine, errs),
                        "تحقق الحقول", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Username, name and email are trimmed only here, after validation; the phone is
                // already in its final form.
                var res = await _svc.UpdateAsync(new UserUpdateRequest
                {
                    Id = _userId,
                    Username = vm.Username.Trim(),
                    FullName = vm.FullName.Trim(),
                    Email = vm.Email.Trim(),
                    Phone = vm.Phone,
                    IsActive = vm.IsActive
                });

                // A failed update keeps the dialog open and shows the service's message, or a
                // fixed one when there is none.
                if (!res.Succeeded)
                {
                    MessageBox.Show(res.Message ?? "تعذّر حفظ بيانات المستخدم.", "تعديل مستخدم", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                MessageBox.Show("تم حفظ التعديلات.", "تعديل مستخدم", MessageBoxButton.OK, MessageBoxImage.Information);
                DialogResult = true;
                Close();
            }
            catch (System.Exception ex)
            {
                // Any exception during save, including one from the service, is shown and the
                // window stays open.
                MessageBox.Show("تعذّر إتمام العملية:\n" + ex.Message,
                    "تعديل مستخدم", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // ================= حراس +966 + 05 =================
        private void AttachSaudiPhoneGuards()
        {
            // Without the phone box there is nothing to guard.
            if (PhoneBox == null) return;

            // منع إدخال غير الأرقام
            PhoneBox.PreviewTextInput += (s, e) =>
            {
                // Typed text containing any non-digit is swallowed, so "+" and spaces cannot be
                // typed; a leading + only appears through the conversions below or a paste.
                e.Handled = !string.IsNullOrEmpty(e.Text) && !_digitsOnly.IsMatch(e.Text);
            };

            // تصحيح اللصق إلى صيغة +966
            System.Windows.DataObject.RemovePastingHandler(PhoneBox, OnPasteSaudiPhoneRestricted);
            // Removing first keeps this handler registered only once if the method runs again.
            System.Windows.DataObject.AddPastingHandler(PhoneBox, OnPasteSaudiPhoneRestricted);

            // تحويل بسيط أثناء الكتابة
            PhoneBox.TextChanged += (s, e) =>
            {
                // Setting Text inside this handler raises TextChanged again; that ends because the
                // rewritten value has no spaces and no longer matches the 9665 or 05 pattern.
                string raw = PhoneBox.Text ?? string.Empty;
                string noSpaces = raw.Replace(" ", "");
                if (raw != noSpaces)
                {
                    // The caret stays where it was, clamped to the shorter text.
                    int ci = PhoneBox.CaretIndex;
                    PhoneBox.Text = noSpaces;
                    PhoneBox.CaretIndex = System.Math.Min(ci, noSpaces.Length);
                    raw = noSpaces;
                }

                // Only full numbers are converted: 966512345678 becomes +966512345678 and the
                // caret moves one place for the added +; partial numbers are left alone until they
                // reach full length.
                if (_saIntlNoPlus.IsMatch(raw))
                {
                    var fixedText = "+966" + raw.Substring(3);
                    int ci = PhoneBox.CaretIndex;
                    PhoneBox.Text = fixedText;
                    PhoneBox.CaretIndex = System.Math.Min(fixedText.Length, ci + 1);
                }
                else if (_saLocalFull.IsMatch(raw))
                {
                    // 0512345678 drops its leading 0 and becomes +966512345678.
                    var fixedText = "+966" + raw.Substring(1);
                    int ci = PhoneBox.CaretIndex;
                    PhoneBox.Text = fixedText;
                    PhoneBox.CaretIndex = System.Math.Min(fixedText.Length, ci + 3);
                }
            };

            // عند الخروج من الحقل → ضمّ الصيغة إلى +966 قبل الحفظ
            PhoneBox.LostFocus += (_, __) => NormalizeSaudiPhone();
        }

        private void OnPasteSaudiPhoneRestricted(object sender, DataObjectPastingEventArgs e)
        {
            try
            {
                // A paste without Unicode text goes ahead unchanged.
                if (!e.SourceDataObject.GetDataPresent(System.Windows.DataFormats.UnicodeText)) return;
                string text = (string)e.SourceDataObject.GetData(System.Windows.DataFormats.UnicodeText) ?? "";
                text = text.Trim();

                // حوّل الصيغتين (9665 أو محلي 05) إلى +966 بعد حذف أي فواصل
                string digits = new string(text.Where(char.IsDigit).Select(ch => (char)('0' + (int)char.GetNumericValue(ch))).ToArray());
                // Matching uses the digits only, so separators are dropped and Arabic-Indic digits
                // become ASCII: "0512 345 678" is pasted as +966512345678.
                if (_saIntlNoPlus.IsMatch(digits))
                {
                    e.DataObject = new System.Windows.DataObject("+966" + digits.Substring(3));
                    return;
                }
                if (_saLocalFull.IsMatch(digits))
                {
                    e.DataObject = new System.Windows.DataObject("+966" + digits.Substring(1));
                    return;
                }

                // أحياناً يأتي اللصق بصيغة +966 (مع +), لذا نتحقق على النص الخام أيضاً
                if (_saIntlWithPlus.IsMatch(text))
                {
                    // نمرر النص كما هو (قد يتضمن إشارة + في بداية المحتوى الأصلي)
                    e.DataObject = new System.Windows.DataObject(text);
                    return;
                }
            }
            catch
            {
                // Any failure while reading the pasted data cancels the paste; text that matches
                // none of the forms is pasted as it is.
                e.CancelCommand();
            }
        }

        // يضمن PhoneBox و DataContext بصيغة +966
        private void NormalizeSaudiPhone()
        {
            if (PhoneBox == null) return;
            string txt = (PhoneBox.Text ?? "").Trim();
            // An empty field is left empty rather than normalized.
            if (txt.Length == 0) return;

            string normalized = NormalizeSaudiMobileString(txt);

            // Both the box and the view model are written, so OnSave starts from the same value.
            PhoneBox.Text = normalized;
            if (DataContext is EditVm vm) vm.Phone = normalized;
        }

        // === مولّد الصيغة العرضية/التخزينية موحّد: +9665XXXXXXXX ===
        private static string NormalizeSaudiMobileString(string input)
        {
            // Only spaces are removed before the first test.
            string s = (input ?? string.Empty).Replace(" ", "");

            // In .NET, $ also matches before a final newline, so +966512345678 followed by a
            // newline passes here, and cutting to 13 characters drops that newline.
            if (_saIntlWithPlus.IsMatch(s))
            {
                // تضمن الطول الكلي 13 حرفاً ('+' + 12)
                if (s.Length > 13) s = s.Substring(0, 13);
                return s;
            }

            // Other forms are reduced to ASCII digits (Arabic-Indic ones are converted), so + and
            // punctuation vanish: 966512345678 and 0512345678 both end as +966512345678, while a
            // partial "0512" comes back as "0512".
            string digits = new string(s.Where(char.IsDigit).Select(ch => (char)('0' + (int)char.GetNumericValue(ch))).ToArray());

            if (_saIntlNoPlus.IsMatch(digits))
                return "+966" + digits.Substring(3);

            if (_saLocalFull.IsMatch(digits))
                return "+966" + digits.Substring(1);

            return digits; // يعيد الأرقام فقط لو الصيغة مختل
        }

        // حراس السعودية (05 / 9665 / +9665)
        private static readonly Regex _digitsOnly = new(@"^[0-9]+$", RegexOptions.Compiled);
        /// <summary>
        /// Local form: 05 followed by eight digits, ten characters in all; Substring(1) keeps
        /// everything after the 0.
        /// </summary>
        private static readonly Regex _saLocalFull = new(@"^05\d{8}$", RegexOptions.Compiled);
        /// <summary>
        /// International form without plus: twelve digits; Substring(3) keeps the 5 and the eight
        /// digits after 966.
        /// </summary>
        private static readonly Regex _saIntlNoPlus = new(@"^9665\d{8}$", RegexOptions.Compiled);
        /// <summary>
        /// The stored form: thirteen characters including the plus.
        /// </summary>
        private static readonly Regex _saIntlWithPlus = new(@"^\+9665\d{8}$", RegexOptions.Compiled);

        /// <summary>
        /// A letter, then 2 to 31 more letters, digits, dots, underscores or hyphens, so 3 to 32
        /// characters in total.
        /// </summary>
        private static readonly Regex _usernameRx = new(@"^[A-Za-z][A-Za-z0-9._-]{2,31}$", RegexOptions.Compiled);
        private static readonly Regex _emailRx = new(@"^[^@\s]+@[^@\s]+\.[^@\s]+$", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Binding target for the form; OnSave refreshes it from the boxes before validating.
        /// </summary>
        private class EditVm
        {
            public string Username { get; set; } = "";
            public string FullName { get; set; } = "";
            public string Email { get; set; } = "";
            public string Phone { get; set; } = "";
            public bool IsActive { get; set; }
        }
    }
}
