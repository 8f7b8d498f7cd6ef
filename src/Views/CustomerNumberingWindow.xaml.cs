/*
 * Lets the user type a starting number, keeps the box to digits by filtering both typed and pasted
 * text, and refreshes a formatted preview on load and on every text change by queuing
 * UpdatePreview at background priority. Saving reads the box through ReadLong, clamps the value to
 * at least 1, awaits NumberingService.RestartSeedAsync, then asks the owner's CustomersViewModel
 * to reload before closing. The _isSaving flag plus disabling the window keep a second click from
 * starting a parallel save.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;


using IxreNor.Services;         // NumberingService

namespace IxreNor.Views
{
    public partial class CustomerNumberingWindow : Window
    {
        /// <summary>
        /// Set when a save starts and cleared only when a failed save leaves the window visible, so
        /// after success it stays set until the window closes.
        /// </summary>
        private bool _isSaving;

        public CustomerNumberingWindow()
        {
            InitializeComponent();

            // اعرض المعاينة عند اكتمال التحميل
            Loaded += (_, __) =>
            {
                // لو SeedBox جاهز نحدث المعاينة بعد أن تكتمل الربوط
                Dispatcher.BeginInvoke(new Action(UpdatePreview), DispatcherPriority.Background);
            };
        }

        // ===== حفظ (تصفير التسلسل) =====
        private async void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isSaving) return;
            _isSaving = true;
            IsEnabled = false;

            // Empty or unparsable text falls back to 1 and zero is raised to 1, so "", "0" and a
            // value beyond the long range all restart the sequence at 1.
            try
            {
                // نضمن أن الرقم ≥ 1
                long seed = Math.Max(1, ReadLong(SeedBox?.Text, 1));

                // ✅ كتابة الرقم في قاعدة البيانات وتحديث الذاكرة
                await NumberingService.RestartSeedAsync(seed);

                // ✅ إشعار النافذة الأم (إن وجدت) لتحديث المعاينة فورًا
                TryNotifyOwnerToReloadPreview();

                // اغلق النافذة إن كانت ضمن وضع Dialog
                try { DialogResult = true; } catch { /* تجاهل */ }
                // Setting DialogResult throws when the window was opened with Show rather than
                // ShowDialog, hence the empty catch; Close runs either way.
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("حدث خطأ أثناء الحفظ:\n" + ex.Message, "خطأ",
                    MessageBoxButton.OK, MessageBoxImage.Error);

                // Input is restored only while the window is still shown, so the user can correct
                // the value and retry.
                if (IsVisible)
                {
                    IsEnabled = true;
                    _isSaving = false;
                }
            }
        }

        // إدخال أرقام فقط
        private void DigitsOnly_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            foreach (char ch in e.Text)
            {
                if (!char.IsDigit(ch))
                {
                    // One non-digit rejects the whole composition, so "12a" inserts nothing rather
                    // than "12".
                    e.Handled = true;
                    break;
                }
            }
        }

        private void DigitsOnly_OnPaste(object sender, DataObjectPastingEventArgs e)
        {
            // A paste with no text format is cancelled outright, and text holding any non-digit
            // cancels the whole paste instead of filtering it.
            if (e.DataObject.GetDataPresent(DataFormats.Text))
            {
                string pasted = (string)e.DataObject.GetData(DataFormats.Text);
                foreach (char ch in pasted)
                {
                    if (!char.IsDigit(ch))
                    {
                        e.CancelCommand();
                        break;
                    }
                }
            }
            else
            {
                e.CancelCommand();
            }
        }

        // تحديث المعاينة عند تغيّر أي عنصر
        private void AnyInput_TextChanged(object sender, TextChangedEventArgs e)
        {
            // مهم: لا تعتمد على WindowLoaded لأن الحدث قد يأتي قبل اكتمال تحميل الواجهة
            if (!IsLoaded) return;
            if (PreviewBlock == null) return;
            // تحديث آمن حتى قبل انتهاء كل عمليات الربط
            Dispatcher.BeginInvoke(new Action(UpdatePreview), DispatcherPriority.Background);
        }

        private void UpdatePreview()
        {
            // UpdatePreview runs later from the dispatcher queue, so it checks the named elements
            // again before touching them.
            if (PreviewBlock == null || SeedBox == null) return;

            // الرقم المهيأ من الخدمة
            string preview = NumberingService.FormatForDisplay(
                (int)Math.Max(1, ReadLong(SeedBox.Text, 1)));

            PreviewBlock.Text = preview ?? string.Empty;
        }

        // حاول تحديث شاشة العملاء الأم لتقرأ الرقم الجديد الفعلي
        private void TryNotifyOwnerToReloadPreview()
        {
            // Any exception is swallowed so that, with the seed already saved, a failed reload
            // never stops the window from closing.
            try
            {
                // The owner's own DataContext is tried first, then its root content element's;
                // with no owner or no CustomersViewModel in either place nothing is reloaded.
                if (Owner?.DataContext is IxreNor.ViewModels.CustomersViewModel vm)
                {
                    vm.ReloadNextCustomerCode();
                    return;
                }

                // احتياط: لو الـ Content loaded وضع فيه الـ DC برضه
                if (Owner is Window w &&
                    w.Content is FrameworkElement fe &&
                    fe.DataContext is IxreNor.ViewModels.CustomersViewModel vm2)
                {
                    vm2.ReloadNextCustomerCode();
                    return;
                }
            }
            catch
            {
                // تجاهل أي خطأ
            }
        }
        
        private static long ReadLong(string text, long fallback)
        {
            if (string.IsNullOrWhiteSpace(text)) return fallback;
            // The invariant culture with NumberStyles.Integer accepts surrounding whitespace and a
            // leading sign, while overflow makes TryParse fail and return the fallback.
            return long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : fallback;
        }
    }
}
