/*
 * Code-behind for the power-of-attorney entry form: it tracks whichever
 * PowersOfAttorneyWizardViewModel is the DataContext and forwards button clicks to it for saving,
 * cancelling, renaming and deleting attachments, and choosing dates. After a save or a close it
 * checks whether it is hosted in a window other than the application's MainWindow; if so it closes
 * that window with a dialog result, and otherwise it stays open in the main window. The date
 * buttons open small windows built in code and write the chosen day back as Gregorian and Hijri
 * text. Hijri text is always produced from the Gregorian date through PowerOfAttorneyDateHelper,
 * so the two fields stay in step. Nearly every handler swallows exceptions so a failure never
 * breaks the form.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using IxreNor.ViewModels;
using IxreNor.Common;

namespace IxreNor.Views
{
    public partial class PowersOfAttorneyWizard : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// The view model this control is subscribed to, or null before it loads or when the
        /// DataContext is something else. Every handler returns early while this is null.
        /// </summary>
        private PowersOfAttorneyWizardViewModel? _vm;

        public PowersOfAttorneyWizard()
        {
            InitializeComponent();
            // The view model is not looked up here because DataContext may not be inherited until
            // the control is in the tree.
            Loaded += OnLoaded;
        }

        /// <summary>
        /// Loaded can fire again each time the control is put back into a visual tree. Removing the
        /// DataContextChanged handler before adding it keeps a single subscription however many
        /// times this runs.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                AttachVm(DataContext as PowersOfAttorneyWizardViewModel);
                DataContextChanged -= OnDataContextChanged;
                DataContextChanged += OnDataContextChanged;
            }
            catch
            {
                // ignore
            }
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // A DataContext that is not a PowersOfAttorneyWizardViewModel becomes null, which
            // detaches the old view model.
            try { AttachVm(e.NewValue as PowersOfAttorneyWizardViewModel); } catch { }
        }

        /// <summary>
        /// Moves the PropertyChanged subscription from the old view model to the new one. Both
        /// sides may be null.
        /// </summary>
        private void AttachVm(PowersOfAttorneyWizardViewModel? vm)
        {
            // Returns on the same instance, which covers both being null, so a repeated call never
            // subscribes twice.
            if (ReferenceEquals(_vm, vm)) return;

            if (_vm != null)
                _vm.PropertyChanged -= VmOnPropertyChanged;

            _vm = vm;

            if (_vm != null)
                _vm.PropertyChanged += VmOnPropertyChanged;
        }

        /// <summary>
        /// Subscribed to the view model but does nothing; saving happens only through the Save
        /// button.
        /// </summary>
        private void VmOnPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // الحفظ يدوياً عبر الزر
        }

        /// <summary>
        /// Saves through the view model, then chooses how to finish. In a separate window it shows
        /// a success message and closes that window with DialogResult true. Inside MainWindow it
        /// only sets a status message and leaves the form as it is. Exceptions from SaveAsync are
        /// shown in an error box.
        /// </summary>
        private async void OnSaveClicked(object sender, RoutedEventArgs e)
        {
            // Also guards against a click while CanSave is false, since the command state and
            // button state are not bound here.
            if (_vm == null || !_vm.CanSave) return;
            try
            {
                var ok = await _vm.SaveAsync();
                // A false result means the save did not go through, so neither the dialog nor the
                // status message changes.
                if (!ok) return;

                // الحالة A: مودال
                // ملاحظة: في WPF، إن كانت شاشة الإدخال داخل MainWindow نفسه، فإن Window.GetWindow
                // سيُرجع MainWindow أيضاً. لذلك نتحقق إن كان هناك "Window مودال" غير MainWindow.
                var owner = Window.GetWindow(this);
                // If there is no Application.Current, main is null and any owning window counts as
                // an inner modal.
                var main = Application.Current?.MainWindow;
                // The owner counts as a separate dialog only when it exists and is not MainWindow
                // itself.
                var innerModal = (owner != null && !ReferenceEquals(owner, main)) ? owner : null;

                if (innerModal != null)
                {
                    MessageBox.Show("تم الحفظ بنجاح.", "التوكيلات", MessageBoxButton.OK, MessageBoxImage.Information);
                    // Setting DialogResult throws in WPF when the window was not opened with
                    // ShowDialog; the throw is swallowed so Close below still runs.
                    try
                    {
                        innerModal.DialogResult = true;
                    }
                    catch
                    {
                    }
                    innerModal.Close();
                    return;
                }

                // الحالة B: داخل الصفحة الرئيسية (بدون شاشة مودال) → لا نمسح النموذج
                // نكتفي برسالة نجاح داخل الشاشة.
                _vm.SaveStatusMessage = string.IsNullOrWhiteSpace(_vm.SaveStatusMessage)
                    ? "تم حفظ بيانات التوكيل."
                    : _vm.SaveStatusMessage;
            }
            catch (Exception ex)
            {
                MessageBox.Show("تعذّر الحفظ.\n" + ex.Message, "التوكيلات", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Returns the view model to a blank new entry: it clears customer, lawyer, number,
        /// principal, all four date texts and notes, marks it active, and sets the header and
        /// status text. It is called only from OnCloseClicked when no separate window hosts the
        /// form and the view model offers no executable CancelCommand. One try wraps all the
        /// assignments, so an exception in a property setter leaves the rest unchanged.
        /// </summary>
        private void ResetToNewEntry()
        {
            if (_vm == null) return;

            try
            {
                _vm.SelectedCustomer = null;
                _vm.CustomerId = null;
                _vm.SelectedLawyerName = string.Empty;
                _vm.IsActive = true;
                _vm.Status = "ساري";

                _vm.PowerNumber = null;
                _vm.PrincipalName = null;
                _vm.IssueDateText = null;
                _vm.ExpiryDateText = null;
                _vm.IssueDateHijriText = null;
                _vm.ExpiryDateHijriText = null;
                _vm.Notes = null;

                // مسح المرفقات في الشاشة (بدون حفظ/حذف نسخ محفوظة)
                try { _vm.Attachments.Clear(); } catch { }

                _vm.HeaderTitle = "توكيل جديد";
                _vm.SaveStatusMessage = "جاهز للحفظ.";
                _vm.CanSave = true;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Finishes in one of three ways, checked in this order. In a separate window it closes
        /// with DialogResult false. Otherwise it runs the view model's CancelCommand when that can
        /// execute. Failing both, it calls ResetToNewEntry. A CancelCommand that throws also falls
        /// through to the reset.
        /// </summary>
        private void OnCloseClicked(object sender, RoutedEventArgs e)
        {
            try
            {
                // - في حال الفتح من مودال عادي (يمكن إغلاقه)، نغلقه.
                // - إن كان داخل MainWindow، نمسح الحقول ونبقى الشاشة مفتوحة (إدخال جديد).
                var owner = Window.GetWindow(this);
                var main = Application.Current?.MainWindow;
                var innerModal = (owner != null && !ReferenceEquals(owner, main)) ? owner : null;

                if (innerModal != null)
                {
                    try { innerModal.DialogResult = false; } catch { }
                    innerModal.Close();
                    return;
                }

                // إن توفر أمر Cancel في الـ ViewModel يُستخدم، وإلا نفعل Reset مباشرة.
                try
                {
                    // The null-conditional chain gives null when the view model or command is
                    // missing, and comparing with true treats that as false.
                    if (_vm?.CancelCommand?.CanExecute(null) == true)
                    {
                        _vm.CancelCommand.Execute(null);
                        return;
                    }
                }
                catch
                {
                }

                ResetToNewEntry();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Asks for a new name for the selected attachment, writes it into the item's FileName,
        /// then runs RenameAttachmentCommand on that item if the command allows it. No name is
        /// written when the prompt is cancelled or returns blank.
        /// </summary>
        private void OnRenameAttachmentClicked(object sender, RoutedEventArgs e)
        {
            if (_vm == null) return;
            var item = _vm.SelectedAttachment;
            if (item == null)
            {
                MessageBox.Show("لم يتم تحديد مرفق.", "التوكيلات - المرفقات", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var current = item.FileName ?? string.Empty;
            var newName = PromptForText("إعادة تسمية المرفق", "أدخل الاسم الجديد:", current);
            // PromptForText already trims its result but current is not trimmed. For example,
            // current "a.pdf " and entered "a.pdf " gives "a.pdf", which differs, so the rename
            // goes ahead. The comparison is ordinal, so a change only in letter case still counts
            // as a new name.
            if (string.IsNullOrWhiteSpace(newName) || string.Equals(newName, current, StringComparison.Ordinal))
                return;

            // تعديل مباشر حتى يُحفظ عند الضغط على زر "حفظ"
            item.FileName = newName.Trim();

            // The command runs after FileName has already changed. If it throws, the new name
            // stays on the item and only the error is shown.
            try
            {
                if (_vm.RenameAttachmentCommand?.CanExecute(item) == true)
                    _vm.RenameAttachmentCommand.Execute(item);
            }
            catch (Exception ex)
            {
                MessageBox.Show("فشل إعادة التسمية.\n" + ex.Message, "التوكيلات - المرفقات", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// After a Yes/No confirmation, the selected attachment is passed to
        /// DeleteAttachmentCommand. Any answer other than Yes, including closing the box, cancels
        /// the delete.
        /// </summary>
        private void OnDeleteAttachmentClicked(object sender, RoutedEventArgs e)
        {
            if (_vm == null) return;
            var item = _vm.SelectedAttachment;
            if (item == null)
            {
                MessageBox.Show("لم يتم تحديد مرفق.", "التوكيلات - المرفقات", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var res = MessageBox.Show("هل تريد حذف هذا المرفق من القائمة الحالية؟", "التوكيلات - المرفقات", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (res != MessageBoxResult.Yes) return;

            try
            {
                if (_vm.DeleteAttachmentCommand?.CanExecute(item) == true)
                    _vm.DeleteAttachmentCommand.Execute(item);
            }
            catch (Exception ex)
            {
                MessageBox.Show("تعذّر حذف المرفق.\n" + ex.Message, "التوكيلات - المرفقات", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Opens the Gregorian picker starting at the current issue date, or today when the text is
        /// blank or does not parse. It then writes the pick as yyyy-MM-dd and derives the Hijri
        /// text from it. Cancelling leaves both fields unchanged.
        /// </summary>
        private void OnPickIssueDateGregorianClicked(object sender, RoutedEventArgs e)
        {
            if (_vm == null) return;

            try
            {
                var initial = DateTime.Today;
                if (!string.IsNullOrWhiteSpace(_vm.IssueDateText) && PowerOfAttorneyDateHelper.TryParseGregorian(_vm.IssueDateText, out var parsed))
                    initial = parsed;

                var picked = PromptForGregorianDate("اختيار تاريخ إصدار التوكيل (ميلادي)", DateOnly.FromDateTime(initial));
                if (picked == null) return;
                var dt = picked.Value.ToDateTime(TimeOnly.MinValue);
                // Invariant culture keeps Latin digits and the Gregorian calendar in the stored
                // text whatever the thread culture is.
                _vm.IssueDateText = dt.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                // If Hijri formatting fails, ToHijriString returns an empty string, so the Hijri
                // field is cleared instead of keeping an old value.
                _vm.IssueDateHijriText = ToHijriString(dt);
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Works the same way as the issue-date picker, but reads and writes the expiry fields.
        /// </summary>
        private void OnPickExpiryDateGregorianClicked(object sender, RoutedEventArgs e)
        {
            if (_vm == null) return;

            try
            {
                var initial = DateTime.Today;
                if (!string.IsNullOrWhiteSpace(_vm.ExpiryDateText) && PowerOfAttorneyDateHelper.TryParseGregorian(_vm.ExpiryDateText, out var parsed))
                    initial = parsed;

                var picked = PromptForGregorianDate("اختيار تاريخ انتهاء التوكيل (ميلادي)", DateOnly.FromDateTime(initial));
                if (picked == null) return;
                var dt = picked.Value.ToDateTime(TimeOnly.MinValue);
                _vm.ExpiryDateText = dt.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                _vm.ExpiryDateHijriText = ToHijriString(dt);
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Chooses where the calendar starts: first the parsed Hijri issue text, then the Gregorian
        /// issue text, then today. The picker returns a Gregorian day, and both fields are
        /// rewritten from it, so the Hijri text is always normalised to the helper's format.
        /// </summary>
        private void OnPickIssueDateHijriClicked(object sender, RoutedEventArgs e)
        {
            if (_vm == null) return;

            try
            {
                var initial = DateTime.Today;
                if (!string.IsNullOrWhiteSpace(_vm.IssueDateHijriText) && TryParseHijri(_vm.IssueDateHijriText, out var parsed))
                    initial = parsed;
                else if (!string.IsNullOrWhiteSpace(_vm.IssueDateText) && PowerOfAttorneyDateHelper.TryParseGregorian(_vm.IssueDateText, out var g))
                    initial = g;

                var picked = PromptForHijriDateWithCalendar("اختيار التاريخ الهجري لإصدار التوكيل", DateOnly.FromDateTime(initial));
                if (picked == null) return;

                var gDt = picked.Value.ToDateTime(TimeOnly.MinValue);
                _vm.IssueDateText = gDt.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                _vm.IssueDateHijriText = ToHijriString(gDt);
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Uses the same fallback order and write-back as the Hijri issue-date picker, applied to
        /// the expiry fields.
        /// </summary>
        private void OnPickExpiryDateHijriClicked(object sender, RoutedEventArgs e)
        {
            if (_vm == null) return;

            try
            {
                var initial = DateTime.Today;
                if (!string.IsNullOrWhiteSpace(_vm.ExpiryDateHijriText) && TryParseHijri(_vm.ExpiryDateHijriText, out var parsed))
                    initial = parsed;
                else if (!string.IsNullOrWhiteSpace(_vm.ExpiryDateText) && PowerOfAttorneyDateHelper.TryParseGregorian(_vm.ExpiryDateText, out var g))
                    initial = g;

                var picked = PromptForHijriDateWithCalendar("اختيار التاريخ الهجري لانتهاء التوكيل", DateOnly.FromDateTime(initial));
                if (picked == null) return;

                var gDt = picked.Value.ToDateTime(TimeOnly.MinValue);
                _vm.ExpiryDateText = gDt.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                _vm.ExpiryDateHijriText = ToHijriString(gDt);
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Walks up the visual tree from the element's parent, not from the element itself, and
        /// returns the first ancestor of type TAncestor. If none is found or the walk throws, it
        /// walks the logical tree the same way. Null input or no match returns null.
        /// </summary>
        private static TAncestor? FindAncestor<TAncestor>(DependencyObject? child) where TAncestor : DependencyObject
        {
            if (child is null) return null;

            try
            {
                DependencyObject? parent = child;
                while (parent is not null)
                {
                    // GetParent returns null at the root, which ends the loop. The null check
                    // comes after the type test, and null never matches a type pattern.
                    parent = System.Windows.Media.VisualTreeHelper.GetParent(parent);
                    if (parent is TAncestor match)
                        return match;
                }
            }
            catch
            {
                // ignore
            }

            try
            {
                DependencyObject? parent = child;
                while (parent is not null)
                {
                    parent = System.Windows.LogicalTreeHelper.GetParent(parent);
                    if (parent is TAncestor match)
                        return match;
                }
            }
            catch
            {
                // ignore
            }

            return null;
        }

        /// <summary>
        /// Builds a modal right-to-left window in code with a label, a text box filled with
        /// initial, and confirm and cancel buttons. It returns the trimmed text when confirmed, or
        /// null when cancelled or closed.
        /// </summary>
        private string? PromptForText(string title, string label, string initial)
        {
            var win = new Window
            {
                Title = title,
                Width = 420,
                Height = 180,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize,
                Owner = Window.GetWindow(this),
                FlowDirection = System.Windows.FlowDirection.RightToLeft
            };

            var grid = new Grid { Margin = new Thickness(12) };
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var tb = new TextBlock { Text = label, Margin = new Thickness(0, 0, 0, 8) };
            Grid.SetRow(tb, 0);

            var box = new TextBox { Text = initial, MinWidth = 360 };
            Grid.SetRow(box, 1);

            var panel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 10, 0, 0) };
            // IsDefault makes Enter confirm and IsCancel makes Escape cancel, with no extra key
            // handling.
            var ok = new Button { Content = "تأكيد", MinWidth = 80, Margin = new Thickness(0, 0, 6, 0), IsDefault = true };
            var cancel = new Button { Content = "إلغاء", MinWidth = 80, IsCancel = true };
            panel.Children.Add(ok);
            panel.Children.Add(cancel);
            Grid.SetRow(panel, 2);

            ok.Click += (_, __) => { win.DialogResult = true; win.Close(); };
            cancel.Click += (_, __) => { win.DialogResult = false; win.Close(); };

            grid.Children.Add(tb);
            grid.Children.Add(box);
            grid.Children.Add(panel);
            win.Content = grid;

            // The text box is read after ShowDialog returns, because ShowDialog blocks until the
            // window closes.
            return win.ShowDialog() == true ? box.Text?.Trim() : null;
        }

        /// <summary>
        /// Modal window holding a single DatePicker that starts on initial. It returns the selected
        /// day, or null when cancelled or closed.
        /// </summary>
        private DateOnly? PromptForGregorianDate(string title, DateOnly initial)
        {
            var win = new Window
            {
                Title = title,
                Width = 320,
                Height = 200,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize,
                Owner = Window.GetWindow(this),
                FlowDirection = System.Windows.FlowDirection.RightToLeft
            };

            var grid = new Grid { Margin = new Thickness(12) };
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var label = new TextBlock { Text = "اختر التاريخ:", Margin = new Thickness(0, 0, 0, 8) };
            Grid.SetRow(label, 0);

            var dp = new DatePicker
            {
                SelectedDate = initial.ToDateTime(TimeOnly.MinValue),
                DisplayDate = initial.ToDateTime(TimeOnly.MinValue),
                Language = System.Windows.Markup.XmlLanguage.GetLanguage("en-US"),
                Width = 200
            };
            Grid.SetRow(dp, 1);

            var panel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 10, 0, 0) };
            var ok = new Button { Content = "تأكيد", MinWidth = 80, Margin = new Thickness(0, 0, 6, 0), IsDefault = true };
            var cancel = new Button { Content = "إلغاء", MinWidth = 80, IsCancel = true };
            panel.Children.Add(ok);
            panel.Children.Add(cancel);
            Grid.SetRow(panel, 2);

            // Confirm does nothing while no date is selected, so the window stays open until a
            // date is chosen or cancel is pressed.
            ok.Click += (_, __) => { if (dp.SelectedDate != null) { win.DialogResult = true; win.Close(); } };
            cancel.Click += (_, __) => { win.DialogResult = false; win.Close(); };

            grid.Children.Add(label);
            grid.Children.Add(dp);
            grid.Children.Add(panel);
            win.Content = grid;

            // The second null check covers a date cleared just before closing. DateOnly drops the
            // time part.
            return win.ShowDialog() == true && dp.SelectedDate != null ? DateOnly.FromDateTime(dp.SelectedDate.Value) : null;
        }

        /// <summary>
        /// Works like PromptForGregorianDate, with an extra bold line showing the Hijri equivalent
        /// of the selected day, which is updated on every change. The return value is still a
        /// Gregorian DateOnly; the caller converts it.
        /// </summary>
        private DateOnly? PromptForHijriDateWithCalendar(string title, DateOnly initial)
        {
            // يعرض تقويم ميلادي ثم يقوم بعرض التاريخ الهجري المكافئ
            var win = new Window
            {
                Title = title,
                Width = 360,
                Height = 230,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize,
                Owner = Window.GetWindow(this),
                FlowDirection = System.Windows.FlowDirection.RightToLeft
            };

            var grid = new Grid { Margin = new Thickness(12) };
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var label = new TextBlock { Text = "اختر التاريخ (سيتم تحويله إلى هجري):", Margin = new Thickness(0, 0, 0, 8) };
            Grid.SetRow(label, 0);

            var dp = new DatePicker
            {
                SelectedDate = initial.ToDateTime(TimeOnly.MinValue),
                DisplayDate = initial.ToDateTime(TimeOnly.MinValue),
                Language = System.Windows.Markup.XmlLanguage.GetLanguage("en-US"),
                Width = 220
            };
            Grid.SetRow(dp, 1);

            var hijriText = new TextBlock { Margin = new Thickness(0, 8, 0, 8), FontWeight = System.Windows.FontWeights.Bold };
            Grid.SetRow(hijriText, 2);

            // A local function that captures dp and hijriText, so the change handler and the first
            // call share one update path.
            void UpdateHijri()
            {
                if (dp.SelectedDate != null)
                {
                    hijriText.Text = "التاريخ الهجري الموافق: " + ToHijriString(dp.SelectedDate.Value);
                }
                else
                    hijriText.Text = string.Empty;
            }

            dp.SelectedDateChanged += (_, __) => UpdateHijri();
            // Called once here so the label already shows the Hijri form of the initial date
            // before any change.
            UpdateHijri();

            var panel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 10, 0, 0) };
            var ok = new Button { Content = "تأكيد", MinWidth = 80, Margin = new Thickness(0, 0, 6, 0), IsDefault = true };
            var cancel = new Button { Content = "إلغاء", MinWidth = 80, IsCancel = true };
            panel.Children.Add(ok);
            panel.Children.Add(cancel);
            Grid.SetRow(panel, 3);

            // As in the Gregorian prompt, confirm is ignored while no date is selected.
            ok.Click += (_, __) => { if (dp.SelectedDate != null) { win.DialogResult = true; win.Close(); } };
            cancel.Click += (_, __) => { win.DialogResult = false; win.Close(); };

            grid.Children.Add(label);
            grid.Children.Add(dp);
            grid.Children.Add(hijriText);
            grid.Children.Add(panel);
            win.Content = grid;

            return win.ShowDialog() == true && dp.SelectedDate != null ? DateOnly.FromDateTime(dp.SelectedDate.Value) : null;
        }

        /// <summary>
        /// Wraps PowerOfAttorneyDateHelper.TryFormatHijri and turns a failure into an empty string,
        /// so callers can assign the result directly.
        /// </summary>
        private static string ToHijriString(DateTime gregorian)
        {
            return PowerOfAttorneyDateHelper.TryFormatHijri(gregorian, out var res) ? res : string.Empty;
        }

        /// <summary>
        /// Passes through to PowerOfAttorneyDateHelper.TryParseHijri. The out value is the
        /// Gregorian day that the Hijri text stands for, and the callers use it as the picker's
        /// starting date.
        /// </summary>
        private static bool TryParseHijri(string hijriText, out DateTime gregorian)
        {
            return PowerOfAttorneyDateHelper.TryParseHijri(hijriText, out gregorian);
        }
    }
}
