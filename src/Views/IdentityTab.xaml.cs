/*
 * Edits the organisation identity settings held by an IdentityTabViewModel and adds view-side
 * behaviour that the bindings don't cover. The constructor sets the data context and migrates the
 * database outside the designer. Loaded then fills a default country, shows the founding date in
 * the Umm al-Qura calendar and wires the focus handlers. While typing or pasting, the phone and
 * mobile boxes accept only a local 0-prefixed form of up to ten digits. On losing focus they are
 * rewritten to +966 form and copied into Settings, and the mobile also yields a wa.me link. Most
 * edits end by running the view model's RefreshQrCommand, so the QR preview follows the fields.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Windows.Input;
using IxreNor.Services;
using IxreNor.ViewModels;

namespace IxreNor.Views
{
    public partial class IdentityTab : UserControl
    {
        /// <summary>
        /// Reads the design-mode flag through a fresh DependencyObject, so it gives the same answer
        /// whether or not this control is in a tree yet. Every handler checks it so that designer
        /// previews never reach the database or services.
        /// </summary>
        private static bool IsDesignMode => DesignerProperties.GetIsInDesignMode(new DependencyObject());

        public IdentityTab()
        {
            InitializeComponent();

            // Avoid touching SQL / LocalDB database in design mode
            if (IsDesignMode)
            {
                // Keeps any DataContext already supplied and only creates one when none is set.
                // Design mode uses an empty auth context and returns before the database is
                // touched.
                if (this.DataContext == null)
                {
                    this.DataContext = new IdentityTabViewModel(Infrastructure.Auth.AuthContext.Empty());
                }
                return;
            }

            // Any migration failure is swallowed, so the view model is still created below and the
            // tab opens even when the database can't be reached.
            try
            {
                Infrastructure.AppDbContextFactory.EnsureMigrated();
            }
            catch
            {
                // UI continues; WPF/Designer must never crash here.
            }

            if (this.DataContext == null)
            {
                this.DataContext = new IdentityTabViewModel(AuthService.GetCurrentUser());
            }

            // Removing before adding keeps exactly one Loaded subscription.
            Loaded -= IdentityTab_Loaded;
            Loaded += IdentityTab_Loaded;
        }

        /// <summary>
        /// Loaded can fire again each time the control re-enters the visual tree, so each
        /// subscription below is removed before it is added, keeping one copy per handler.
        /// </summary>
        private void IdentityTab_Loaded(object sender, RoutedEventArgs e)
        {
            if (IsDesignMode) return;

            // Always set country regardless of DB
            if (DataContext is IdentityTabViewModel vmForCountry &&
                vmForCountry.Settings != null &&
                string.IsNullOrWhiteSpace(vmForCountry.Settings.Country))
            {
                // Only filled when Country is blank, so a saved value is kept; the text box is
                // also set directly so the default shows at once.
                vmForCountry.Settings.Country = "المملكة العربية السعودية";
                if (CountryTextBox != null)
                    CountryTextBox.Text = vmForCountry.Settings.Country;
            }

            // Founded calendar conversion
            if (FoundedOnGregorianPicker != null)
            {
                FoundedOnGregorianPicker.SelectedDateChanged -= FoundedOnGregorianPicker_SelectedDateChanged;
                FoundedOnGregorianPicker.SelectedDateChanged += FoundedOnGregorianPicker_SelectedDateChanged;
                // Fills the Hijri box for a date already loaded into the picker, since no change
                // event fires for that date.
                UpdateHijriFromGregorian(FoundedOnGregorianPicker.SelectedDate);
            }

            // Phone normalization (+966)
            if (PhoneTextBox != null)
            {
                PhoneTextBox.LostFocus -= OnPhoneLostFocus;
                PhoneTextBox.LostFocus += OnPhoneLostFocus;
            }

            if (MobileTextBox != null)
            {
                MobileTextBox.LostFocus -= OnMobileLostFocus;
                MobileTextBox.LostFocus += OnMobileLostFocus;
            }

            AttachAddressGuards();
        }

        private void OnFoundedOnGregorianChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateHijriFromGregorian(FoundedOnGregorianPicker?.SelectedDate);
        }

        private void FoundedOnGregorianPicker_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateHijriFromGregorian(FoundedOnGregorianPicker?.SelectedDate);
        }

        /// <summary>
        /// Turns the picker date into display text and writes it both to the Hijri box and to
        /// Settings.FoundedOnHijriDisplay; a null date clears both.
        /// </summary>
        private void UpdateHijriFromGregorian(DateTime? gregDate)
        {
            string hijri = string.Empty;

            if (gregDate.HasValue)
            {
                try
                {
                    // Hijri date (Umm al-Qura calendar), UI-only
                    var culture = new CultureInfo("ar-SA");
                    // Swapping the culture's calendar makes ToString format the same instant as an
                    // Umm al-Qura date with the Hijri marker appended. A date outside that
                    // calendar's supported range throws and yields empty text.
                    culture.DateTimeFormat.Calendar = new UmAlQuraCalendar();
                    hijri = gregDate.Value.ToString("dd/MM/yyyy", culture) + " هـ";
                }
                catch
                {
                    hijri = string.Empty;
                }
            }

            if (FoundedOnHijriTextBox != null)
                FoundedOnHijriTextBox.Text = hijri;

            if (DataContext is IdentityTabViewModel vm && vm.Settings != null)
                vm.Settings.FoundedOnHijriDisplay = hijri;
        }

        private void OnWebsiteLostFocus(object sender, RoutedEventArgs e)
        {
            if (IsDesignMode) return;
            if (sender is not System.Windows.Controls.TextBox tb) return;

            // ensure https if user just typed domain
            string normalized = EnsureHttps(tb.Text);
            // Only rewrites the box when the prefix was actually added, so an empty box stays
            // empty and existing http or https links are left untouched.
            if (!string.IsNullOrWhiteSpace(normalized) && tb.Text != normalized)
                tb.Text = normalized;

            // QR בזמן אמת
            TriggerQrRefresh();
        }

        private void OnEmailLostFocus(object sender, RoutedEventArgs e)
        {
            if (IsDesignMode) return;
            // QR בזמן אמת
            TriggerQrRefresh();
        }

        private void OnWhatsAppLostFocus(object sender, RoutedEventArgs e)
        {
            if (IsDesignMode) return;
            // QR בזמן אמת
            TriggerQrRefresh();
        }

        private static string? EnsureHttps(string? url)
        {
            url = (url ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(url)) return url;

            if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return url;

            return "https://" + url;
        }

        /// <summary>
        /// Runs the view model's QR refresh only when the command exists and reports that it can
        /// execute, so the view never forces a refresh the view model has disabled.
        /// </summary>
        private void TriggerQrRefresh()
        {
            if (IsDesignMode) return;

            if (DataContext is IdentityTabViewModel vm &&
                vm.RefreshQrCommand != null &&
                vm.RefreshQrCommand.CanExecute(null))
            {
                vm.RefreshQrCommand.Execute(null);
            }
        }

        private void OnPhoneLostFocus(object sender, RoutedEventArgs e)
        {
            if (IsDesignMode) return;
            if (sender is not System.Windows.Controls.TextBox tb) return;

            var normalized = NormalizeSaudiPhoneToE164(tb.Text, requireMobile: false);
            // Input that can't be normalised leaves both the box and Settings unchanged.
            if (string.IsNullOrWhiteSpace(normalized))
                return;

            tb.Text = normalized;

            // Settings is written directly as well as through the text box, so the value is
            // current before the QR refresh below reads it.
            if (DataContext is IdentityTabViewModel vm && vm.Settings != null)
                vm.Settings.Phone = normalized;

            // QR בזמן אמת
            TriggerQrRefresh();
        }

        private void OnMobileLostFocus(object sender, RoutedEventArgs e)
        {
            if (IsDesignMode) return;
            if (sender is not System.Windows.Controls.TextBox tb) return;

            // requireMobile rejects numbers whose national part doesn't start with 5, so a
            // landline typed here stays as typed and no WhatsApp link is made.
            var normalized = NormalizeSaudiPhoneToE164(tb.Text, requireMobile: true);
            if (string.IsNullOrWhiteSpace(normalized))
                return;

            tb.Text = normalized;

            if (DataContext is IdentityTabViewModel vm && vm.Settings != null)
            {
                vm.Settings.Mobile = normalized;

                // auto WhatsApp link from mobile (E.164 without +)
                var waUrl = BuildWhatsAppUrlFromE164(normalized);
                // An existing WhatsApp link is only replaced when a valid one could be built.
                if (!string.IsNullOrWhiteSpace(waUrl))
                    vm.Settings.WhatsAppUrl = waUrl;
            }

            // QR בזמן אמת (גם לו whatsApp השתנה)
            TriggerQrRefresh();
        }

        /// <summary>
        /// Strips all non-digits, drops a leading 00, then drops a 966 country code or a single
        /// trunk 0, and prefixes +966 to what remains. For example, "050 123 4567" gives the digits
        /// "0501234567", the rest "501234567" and the result "+966501234567"; "00966501234567"
        /// gives the same. Length is not checked. Null means the input had no digits or, with
        /// requireMobile, that the national part doesn't begin with 5.
        /// </summary>
        private static string? NormalizeSaudiPhoneToE164(string? input, bool requireMobile)
        {
            if (string.IsNullOrWhiteSpace(input)) return null;

            var digits = new string(input.Where(char.IsDigit).ToArray());
            if (digits.Length == 0) return null;

            if (digits.StartsWith("00"))
                digits = digits.Substring(2);

            if (digits.StartsWith("966"))
            {
                var rest = digits.Substring(3);
                if (requireMobile && (rest.Length == 0 || rest[0] != '5')) return null;
                return "+966" + rest;
            }

            if (digits.StartsWith("0"))
            {
                var rest = digits.Substring(1);
                if (requireMobile && (rest.Length == 0 || rest[0] != '5')) return null;
                return "+966" + rest;
            }

            if (requireMobile && digits[0] != '5') return null;
            return "+966" + digits;
        }

        private static string? BuildWhatsAppUrlFromE164(string? e164Mobile)
        {
            if (string.IsNullOrWhiteSpace(e164Mobile)) return null;
            if (!e164Mobile.StartsWith("+9665")) return null;

            var noPlus = e164Mobile.Trim().TrimStart('+');
            if (noPlus.Length < 12) return null;

            return $"https://wa.me/{noPlus}";
        }

        /// <summary>
        /// These handlers are also wired in XAML. Removing before adding here keeps a single
        /// pasting and text-input handler per box after repeated Loaded events.
        /// </summary>
        private void AttachSaudiPhoneGuards(object sender, RoutedEventArgs e)
        {
            if (IsDesignMode) return;

            if (sender is not System.Windows.Controls.TextBox tb) return;

            DataObject.RemovePastingHandler(tb, OnPasteSaudiPhoneRestricted);
            DataObject.AddPastingHandler(tb, OnPasteSaudiPhoneRestricted);

            tb.PreviewTextInput -= OnSaudiPhonePreviewTextInput;
            tb.PreviewTextInput += OnSaudiPhonePreviewTextInput;

            InputMethod.SetIsInputMethodEnabled(tb, false);
        }

        /// <summary>
        /// Builds the text that would result from replacing the current selection with the typed
        /// characters. The input is blocked if that text has non-digits, is longer than ten
        /// characters, or puts a non-zero digit at the start. For example, typing 5 into an empty
        /// box is blocked, so a number must begin with 0, as in "05…".
        /// </summary>
        private void OnSaudiPhonePreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (sender is not System.Windows.Controls.TextBox tb) return;

            var ch = e.Text ?? string.Empty;
            if (!Regex.IsMatch(ch, "^[0-9]+$"))
            {
                e.Handled = true;
                return;
            }

            ToLocalPhoneForm(tb);

            int sel = tb.SelectionStart;
            int selLen = tb.SelectionLength;
            var prefix = tb.Text.Substring(0, sel);
            var suffix = tb.Text.Substring(sel + selLen);
            var newText = prefix + ch + suffix;

            // Ten characters fits the local form of 0 plus nine digits, for example "0501234567".
            if (newText.Length > 10) { e.Handled = true; return; }
            if (newText.Length >= 1 && newText[0] != '0' && sel == 0) { e.Handled = true; return; }
        }

        /// <summary>
        /// Handles the paste itself and then cancels the default paste. It keeps only digits, caps
        /// them at ten, adds a leading 0 at the start if missing, splices them into the selection, caps the
        /// result at ten and puts the caret after the inserted text. For example, pasting "50 123
        /// 4567" into an empty box gives "0501234567". Clipboard data that isn't text is rejected
        /// outright.
        /// </summary>
        private void OnPasteSaudiPhoneRestricted(object sender, DataObjectPastingEventArgs e)
        {
            if (sender is not System.Windows.Controls.TextBox tb) return;

            if (!e.SourceDataObject.GetDataPresent(DataFormats.Text))
            {
                e.CancelCommand();
                return;
            }

            ToLocalPhoneForm(tb);

            var pasted = (string?)e.SourceDataObject.GetData(DataFormats.Text);
            pasted = pasted?.Trim() ?? string.Empty;
            pasted = Regex.Replace(pasted, "[^0-9]", "");
            if (pasted.StartsWith("00")) pasted = pasted.Substring(2);
            if (pasted.StartsWith("966")) pasted = pasted.Substring(3);

            if (pasted.Length > 10) pasted = pasted.Substring(0, 10);
            if (tb.SelectionStart == 0 && pasted.Length > 0 && pasted[0] != '0') pasted = "0" + pasted;

            int sel = tb.SelectionStart;
            int selLen = tb.SelectionLength;
            var prefix = tb.Text.Substring(0, sel);
            var suffix = tb.Text.Substring(sel + selLen);
            var newText = prefix + pasted + suffix;

            if (newText.Length > 10) newText = newText.Substring(0, 10);

            tb.Text = newText;
            tb.SelectionStart = (prefix + pasted).Length;
            tb.SelectionLength = 0;

            e.CancelCommand();
        }

        private static void ToLocalPhoneForm(System.Windows.Controls.TextBox tb)
        {
            var text = tb.Text ?? string.Empty;
            if (!text.StartsWith("+966")) return;
            int start = Math.Max(0, tb.SelectionStart - 3);
            int end = Math.Max(0, tb.SelectionStart + tb.SelectionLength - 3);
            tb.Text = "0" + text.Substring(4);
            tb.SelectionStart = start;
            tb.SelectionLength = end - start;
        }

        private void AttachAddressGuards()
        {
            // NO address fields that affect QR should have guards that reject input.
            // Users need full freedom to type any address.
            // QR is always rebuilt in real-time via LostFocus on each field.

            TryAttachLostFocus(BuildingNumberTextBox);
            TryAttachLostFocus(StreetNameTextBox);
            TryAttachLostFocus(AdditionalNumberTextBox);
            TryAttachLostFocus(DistrictTextBox);
            TryAttachLostFocus(PostalCodeTextBox);
            TryAttachLostFocus(CountryTextBox);

            // City combo
            if (CityCombo != null)
            {
                // Both a selection change and leaving focus refresh the QR, so a city picked from
                // the list shows up without waiting for focus to leave.
                CityCombo.SelectionChanged -= OnCityChanged;
                CityCombo.SelectionChanged += OnCityChanged;
                CityCombo.LostFocus -= OnCityLostFocus;
                CityCombo.LostFocus += OnCityLostFocus;
            }
        }

        /// <summary>
        /// Accepts null so that a missing named control is skipped; removing first keeps one
        /// handler per field.
        /// </summary>
        private void TryAttachLostFocus(System.Windows.Controls.Control? ctl)
        {
            if (ctl == null) return;
            ctl.LostFocus -= OnAddressFieldLostFocus;
            ctl.LostFocus += OnAddressFieldLostFocus;
        }

        private void OnAddressFieldLostFocus(object sender, RoutedEventArgs e)
        {
            if (IsDesignMode) return;
            TriggerQrRefresh();
        }

        private void OnCityChanged(object sender, SelectionChangedEventArgs e)
        {
            if (IsDesignMode) return;
            TriggerQrRefresh();
        }

        private void OnCityLostFocus(object sender, RoutedEventArgs e)
        {
            if (IsDesignMode) return;
            TriggerQrRefresh();
        }
    }
}
