/*
 * Tracks whichever ContractsWizardViewModel is the DataContext and listens to its PropertyChanged,
 * so that setting FocusAttachments selects the attachments tab. The button handlers check input or
 * ask for confirmation, then hand the work to the view model through SaveAsync, Recalc and the
 * rename and delete commands. After a successful save, or on close, the form may be reset to a
 * blank entry and the enclosing TabControl switches to the contracts list. Installment text that
 * is empty or not positive is rewritten as "1" when focus leaves it. Text and date entry use small
 * modal windows built in code, and each returns null when cancelled.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Data;
using System.ComponentModel;
using IxreNor.ViewModels;
using IxreNor.Models;
using IxreNor.Helpers;
using IxreNor.Entities;
using System.Linq;

namespace IxreNor.Views
{
    public partial class ContractsWizard : UserControl
    {
        /// <summary>
        /// The view model that is currently subscribed. It is kept so the handler can be detached
        /// when DataContext changes, and every handler reads it instead of casting DataContext
        /// again.
        /// </summary>
        private ContractsWizardViewModel? _vm;

        public ContractsWizard()
        {
            InitializeComponent();
            // Removing the handler before adding it guarantees a single subscription. Removing a
            // handler that was never added does nothing.
            DataContextChanged -= ContractsWizard_DataContextChanged;
            DataContextChanged += ContractsWizard_DataContextChanged;
            // Normalize invalid empty numeric text as soon as focus leaves a numeric input.
            PreviewLostKeyboardFocus += ContractsWizard_PreviewLostKeyboardFocus;
            // Loaded can fire each time the control enters the tree. Attaching again here is
            // harmless because TryAttachVm ignores the same instance, and it also replays a focus
            // request that arrived before the tabs existed.
            Loaded += (_, __) =>
            {
                TryAttachVm(DataContext as ContractsWizardViewModel);
                FocusAttachmentsIfRequested();
            };
        }

        /// <summary>
        /// PreviewLostKeyboardFocus is a tunnelling event, so this runs for any element inside the
        /// control that loses focus, and OriginalSource is that element. Only a TextBox bound
        /// exactly to "Contract.Installments" is changed. For example, "-2" parses to -2, and
        /// because n &lt;= 0 the text becomes "1" and is pushed to the contract. A valid entry such
        /// as "3" is left for the binding to handle.
        /// </summary>
        private void ContractsWizard_PreviewLostKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
        {
            try
            {
                if (_vm == null || _vm.Contract == null) return;
                if (e.OriginalSource is TextBox tb)
                {
                    // تطبيع حقل عدد الدفعات محليًا قبل Binding
                    // لأن LostKeyboardFocus يحدث قبل تحديث المصدر فقط
                    var be = tb.GetBindingExpression(TextBox.TextProperty);
                    if (be == null) return;
                    var parent = be.ParentBinding;
                    if (parent == null) return;
                    // نتحقق فقط من حقل الدفعات
                    if (!string.Equals(parent.Path?.Path ?? string.Empty, "Contract.Installments", StringComparison.Ordinal)) return;
                    var txtVal = tb.Text ?? string.Empty;
                    if (string.IsNullOrWhiteSpace(txtVal))
                    {
                        tb.Text = "1";
                        // UpdateSource writes the corrected value to the contract at once instead
                        // of waiting for the binding's own trigger. Conversion or validation
                        // exceptions are swallowed so that leaving the field never fails.
                        try { be.UpdateSource(); } catch { }
                        return;
                    }
                    // Spaces around a valid number, as in " 4 ", pass after Trim, and the typed
                    // text is left unchanged.
                    if (!int.TryParse(txtVal.Trim(), out var n) || n <= 0)
                    {
                        tb.Text = "1";
                        try { be.UpdateSource(); } catch { }
                    }
                }
            }
            catch { }
        }

        private void ContractsWizard_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            TryAttachVm(e.NewValue as ContractsWizardViewModel);
            FocusAttachmentsIfRequested();
        }

        /// <summary>
        /// Moves the PropertyChanged subscription from the old view model to the new one. A null
        /// argument, which happens when DataContext is not a ContractsWizardViewModel, only
        /// detaches. The reference check stops a second subscription when Loaded and
        /// DataContextChanged both pass the same instance.
        /// </summary>
        private void TryAttachVm(ContractsWizardViewModel? vm)
        {
            if (ReferenceEquals(_vm, vm)) return;
            if (_vm != null) _vm.PropertyChanged -= VmOnPropertyChanged;
            _vm = vm;
            if (_vm != null) _vm.PropertyChanged += VmOnPropertyChanged;
        }

        private void VmOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            try
            {
                // Only FocusAttachments changes are handled. If resetting the flag raises this
                // event again, the nested call returns at once because the flag is then false.
                if (e.PropertyName == nameof(ContractsWizardViewModel.FocusAttachments))
                {
                    FocusAttachmentsIfRequested();
                }
            }
            catch { }
        }

        private void FocusAttachmentsIfRequested()
        {
            try
            {
                // The flag is cleared only after a TabControl is found. If none exists yet, the
                // flag stays set and the next Loaded or DataContextChanged retries.
                if (_vm == null || !_vm.FocusAttachments) return;
                // FindChild returns the first TabControl in depth-first order below this control.
                var tab = FindChild<TabControl>(this);
                if (tab == null) return;
                // Find a TabItem whose header contains 'مرفق'
                for (int i = 0; i < tab.Items.Count; i++)
                {
                    if (tab.Items[i] is TabItem ti)
                    {
                        // Only string headers are examined. A header set to an element or another
                        // object gives an empty string and is skipped, and the first matching tab
                        // wins.
                        var header = (ti.Header as string)?.Trim() ?? string.Empty;
                        if (!string.IsNullOrEmpty(header) && header.Contains("مرفق"))
                        {
                            tab.SelectedItem = ti;
                            break;
                        }
                    }
                }
                // Reset flag so pressing the button repeatedly behaves consistently
                _vm.FocusAttachments = false;
            }
            catch { }
        }

        /// <summary>
        /// الرجوع إلى تبويب «العقود» (قائمة العقود) بعد الحفظ أو الإغلاق.
        /// </summary>
        private void ReturnToContractsListTab()
        {
            try
            {
                // The search goes up the visual tree, so it finds the TabControl that hosts this
                // wizard, not one inside it. If there is no such host, nothing changes.
                var tab = FindAncestor<TabControl>(this);
                if (tab == null)
                    return;
                foreach (var item in tab.Items)
                {
                    if (item is not TabItem ti)
                        continue;
                    var header = (ti.Header as string) ?? string.Empty;
                    if (header.Contains("العقود"))
                    {
                        tab.SelectedItem = ti;
                        break;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Because this is an async void handler, any exception from SaveAsync must be caught here
        /// and shown as a message. Otherwise it would reach the dispatcher.
        /// </summary>
        private async void OnSaveClicked(object sender, RoutedEventArgs e)
        {
            // Takes a local copy of _vm so that a DataContext change during the await cannot swap
            // the view model used after saving.
            var vm = _vm;
            if (vm == null || !vm.CanSave) return;
            var currentContract = vm.Contract;
            if (currentContract == null) return;

            // These values are recorded before saving so that the later choice reflects the state
            // the user started from: an Id greater than 0 means an existing contract was edited.
            // The try blocks default both to false if the reads throw.
            bool wasEditing = false;
            bool wasRenewal = false;
            try { wasEditing = currentContract.Id > 0; } catch { }
            try { wasRenewal = vm.IsRenewalMode; } catch { }

            // Confirm before creating the new contract in renewal mode
            if (wasRenewal)
            {
                var confirm = MessageBox.Show(
                    $"سيتم إنشاء عقد جديد مستقل برقم {currentContract.ContractNumber}.\n\n" +
                    $"العقد السابق {currentContract.RenewedFromContractNumber} ودفعاته وسنداته لن تتغير.\n" +
                    "هل تريد إتمام التجديد؟",
                    "تأكيد تجديد العقد",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question,
                    MessageBoxResult.No);
                // The default button is No, so pressing Enter or closing the box cancels the
                // renewal, and nothing is saved.
                if (confirm != MessageBoxResult.Yes) return;
            }

            try
            {
                await vm.SaveAsync();
                // SaveAsync reports failure through LastSaveSucceeded instead of throwing. On
                // failure the form and the current tab stay as they are so the user can correct
                // the entry.
                if (!vm.LastSaveSucceeded)
                    return;

                // Only a brand-new contract clears the form. An edited or renewed contract stays
                // loaded while the list tab is shown.
                if (!wasEditing && !wasRenewal && ReferenceEquals(_vm, vm))
                {
                    ResetToNewEntry();
                }

                ReturnToContractsListTab();
            }
            catch (Exception ex)
            {
                MessageBox.Show("تعذّر الحفظ.\n" + ex.Message, "العقود", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Writes default values straight onto the view model's Contract and selection properties,
        /// then calls Recalc. Each selection setter has its own try block so one failure does not
        /// stop the others. Any later exception silently ends the reset at that point.
        /// </summary>
        private void ResetToNewEntry()
        {
            if (_vm == null) return;
            try
            {
                try { _vm.SelectedAttachment = null; } catch { }
                try { _vm.SelectedCustomer = null; } catch { }
                try { _vm.SelectedService = null; } catch { }
                try { _vm.SelectedLawyerName = null; } catch { }
                _vm.SelectedCustomerId = null;

                // Reset core identifier & basic fields
                _vm.Contract.Id = 0;
                _vm.Contract.ContractNumber = string.Empty;
                _vm.Contract.Status = "جديد";
                _vm.Contract.CustomerId = 0;
                _vm.Contract.CustomerCode = string.Empty;
                _vm.Contract.CustomerName = string.Empty;
                _vm.Contract.ServiceId = 0;
                _vm.Contract.ServiceName = null;
                _vm.Contract.Amount = 0m;
                // A positive VAT rate is kept and zero or a negative rate becomes 15. For example,
                // 0 becomes 15 and 5 stays 5.
                _vm.Contract.VatRate = _vm.Contract.VatRate <= 0 ? 15m : _vm.Contract.VatRate; // keep current or default
                _vm.Contract.VatAmount = 0m;
                _vm.Contract.TotalAmount = 0m;

                // Date fields reset to today
                _vm.Contract.StartDate = DateOnly.FromDateTime(DateTime.Today);
                // Each text field mirrors its date in the "yyyy-MM-dd" form that the date pickers
                // write and that OnPickFirstDueDateClicked parses.
                _vm.Contract.StartDateText = DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                _vm.Contract.EndDate = null;
                _vm.Contract.EndDateText = string.Empty;

                // Advance payment fields clear
                _vm.Contract.AdvancePayment = 0m;
                _vm.Contract.AdvanceReceiptVoucherId = null;
                _vm.Contract.AdvancePaymentRef = null;
                _vm.Contract.AdvancePaymentDate = null;
                _vm.Contract.AdvancePaymentDateText = string.Empty;
                _vm.Contract.AdvanceReceiptNotes = null;
                Services.PaymentAccountsService.PaymentAccountOption? firstPayment = null;
                try
                {
                    // The first entry of AdvancePaymentMethods becomes the default. A null or
                    // empty list gives a null id and method. The contract fields below are copied
                    // from the selections afterwards, so they match even after the catch path.
                    firstPayment = _vm.AdvancePaymentMethods != null && _vm.AdvancePaymentMethods.Count > 0
                        ? _vm.AdvancePaymentMethods[0]
                        : null;
                    _vm.SelectedAdvancePaymentAccountId = firstPayment?.Id;
                    _vm.SelectedAdvancePaymentMethod = firstPayment?.Method.ToDisplayString();
                }
                catch
                {
                    _vm.SelectedAdvancePaymentAccountId = null;
                    _vm.SelectedAdvancePaymentMethod = null;
                }
                _vm.Contract.AdvancePaymentMethodText = _vm.SelectedAdvancePaymentMethod;
                _vm.Contract.AdvancePaymentAccountId = _vm.SelectedAdvancePaymentAccountId;
                _vm.Contract.AdvancePaymentAccountName = firstPayment?.Name;

                // Installments / cycle / grace reset
                _vm.Contract.CycleType = "شهري";
                _vm.Contract.Installments = 1;
                _vm.Contract.FirstDueDate = null;
                _vm.Contract.FirstDueDateText = string.Empty;
                _vm.Contract.GraceDays = 7;
                _vm.Contract.AutoCarryDifferences = true;
                _vm.Contract.CountHolidaysAsNormalDays = true;
                _vm.Contract.RecalcMode = "fromBase";

                // Notes reset
                _vm.Contract.Notes = string.Empty;

                // Clear attachments collection
                try { _vm.Attachments.Clear(); } catch { }

                // Reset save status
                _vm.SaveStatusMessage = null;

                // Final recalculation for derived values
                _vm.Recalc();
            }
            catch { }
        }

        /// <summary>
        /// Close clears the form only when the contract already has an Id. An unsaved new draft
        /// stays in the form, and the list tab is selected in both cases.
        /// </summary>
        private void OnCloseClicked(object sender, RoutedEventArgs e)
        {
            try
            {
                bool hasSavedContract = false;
                try { hasSavedContract = _vm?.Contract != null && _vm.Contract.Id > 0; } catch { hasSavedContract = false; }
                if (hasSavedContract)
                {
                    ResetToNewEntry();
                }
                ReturnToContractsListTab();
            }
            catch { }
        }

        private void OnRenameAttachmentClicked(object sender, RoutedEventArgs e)
        {
            if (_vm == null)
                return;
            var att = _vm.SelectedAttachment;
            if (att == null)
            {
                MessageBox.Show("لم يتم تحديد مرفق.", "المرفقات", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            string current = att.FileName ?? string.Empty;
            string? entered = PromptForText("إعادة تسمية المرفق", "أدخل الاسم الجديد:", current);
            // PromptForText already trims its result, so " a.pdf " entered for a current name of
            // "a.pdf" counts as unchanged. Blank input is treated the same as cancel.
            if (string.IsNullOrWhiteSpace(entered) || string.Equals(entered, current, StringComparison.Ordinal))
                return; // User cancelled or unchanged
            // The new name is set on the attachment before the command runs, so the command
            // receives the renamed object.
            att.FileName = entered.Trim();
            try
            {
                if (_vm.RenameAttachmentCommand?.CanExecute(att) == true)
                {
                    _vm.RenameAttachmentCommand.Execute(att);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("فشل إعادة التسمية.\n" + ex.Message, "المرفقات", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void OnDeleteAttachmentClicked(object sender, RoutedEventArgs e)
        {
            if (_vm == null)
                return;
            var att = _vm.SelectedAttachment;
            if (att == null)
            {
                MessageBox.Show("لم يتم تحديد مرفق.", "المرفقات", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Any answer other than Yes, including closing the box, keeps the attachment.
            if (MessageBox.Show("هل تريد الحذف؟", "المرفقات", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            try
            {
                if (_vm.DeleteAttachmentCommand?.CanExecute(att) == true)
                {
                    _vm.DeleteAttachmentCommand.Execute(att);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("تعذّر حذف المرفق.\n" + ex.Message, "المرفقات", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void OnPickStartDateClicked(object sender, RoutedEventArgs e)
        {
            if (_vm == null || _vm.Contract == null) return;
            try
            {
                // The picker opens on the contract's start date, or on today when that is null. On
                // confirmation both the DateOnly value and its text are updated before Recalc.
                var initial = (_vm.Contract.StartDate ?? DateOnly.FromDateTime(DateTime.Today));
                var picked = PromptForDate("اختيار تاريخ البداية", initial);
                if (picked != null)
                {
                    _vm.Contract.StartDate = picked.Value;
                    _vm.Contract.StartDateText = picked.Value.ToDateTime(TimeOnly.MinValue).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                    _vm.Recalc();
                }
            }
            catch { }
        }

        private void OnPickFirstDueDateClicked(object sender, RoutedEventArgs e)
        {
            if (_vm == null || _vm.Contract == null) return;
            try
            {
                // استخدام النص المعروض أولاً، وإلاّ تاريخ البداية، وإلاّ اليوم
                DateOnly initial;
                // The displayed text takes priority over FirstDueDate because it is what the user
                // sees. Text that is empty, partly typed or in another format falls back to the
                // start date and then to today.
                if (!string.IsNullOrWhiteSpace(_vm.Contract.FirstDueDateText) &&
                    DateTime.TryParseExact(_vm.Contract.FirstDueDateText.Trim(), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var fd))
                {
                    initial = DateOnly.FromDateTime(fd);
                }
                else
                {
                    initial = (_vm.Contract.StartDate ?? DateOnly.FromDateTime(DateTime.Today));
                }
                var picked = PromptForDate("اختيار أول تاريخ استحقاق", initial);
                if (picked != null)
                {
                    _vm.Contract.FirstDueDate = picked.Value;
                    _vm.Contract.FirstDueDateText = picked.Value.ToDateTime(TimeOnly.MinValue).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                    _vm.Recalc();
                }
            }
            catch { }
        }

        // Generic visual tree child finder
        private static TChild? FindChild<TChild>(DependencyObject? parent)
            where TChild : DependencyObject
        {
            // A depth-first search of the visual tree that returns the first match. After the
            // visual children are exhausted it also walks the logical children, which finds
            // elements that have no visual children yet, for example before a template is applied.
            if (parent == null) return null;
            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is TChild typed) return typed;
                var childResult = FindChild<TChild>(child);
                if (childResult != null) return childResult;
            }
            // Fallback to logical tree
            foreach (var logical in LogicalTreeHelper.GetChildren(parent))
            {
                if (logical is DependencyObject doChild)
                {
                    if (doChild is TChild typed) return typed;
                    var found = FindChild<TChild>(doChild);
                    if (found != null) return found;
                }
            }
            return null;
        }

        private static TAncestor? FindAncestor<TAncestor>(DependencyObject? child)
            where TAncestor : DependencyObject
        {
            if (child == null) return null;
            // The search starts at the parent, so the element itself is never returned, and it
            // stops at the visual root.
            var parent = VisualTreeHelper.GetParent(child);
            while (parent != null)
            {
                if (parent is TAncestor ancestor) return ancestor;
                parent = VisualTreeHelper.GetParent(parent);
            }
            return null;
        }

        // --- Simple input prompts ---
        private string? PromptForText(string title, string label, string initial)
        {
            // The dialog is modal, owned by and centred on the window that hosts this control, and
            // laid out right to left.
            var win = new Window
            {
                Title = title,
                Width = 420,
                Height = 180,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize,
                Owner = Window.GetWindow(this),
                FlowDirection = FlowDirection.RightToLeft
            };
            var grid = new Grid { Margin = new Thickness(12) };
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var lbl = new TextBlock { Text = label, Margin = new Thickness(0,0,0,8) };
            Grid.SetRow(lbl, 0);
            var tb = new TextBox { Text = initial, MinWidth = 360 };
            Grid.SetRow(tb, 1);
            var panel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0,10,0,0) };
            // IsDefault makes Enter press OK and IsCancel makes Escape press Cancel. Either click
            // sets the DialogResult that ShowDialog returns.
            var ok = new Button { Content = "تأكيد", MinWidth = 80, Margin = new Thickness(0,0,6,0), IsDefault = true };
            var cancel = new Button { Content = "إلغاء", MinWidth = 80, IsCancel = true };
            panel.Children.Add(ok); panel.Children.Add(cancel);
            Grid.SetRow(panel, 2);
            ok.Click += (_, __) => { win.DialogResult = true; win.Close(); };
            cancel.Click += (_, __) => { win.DialogResult = false; win.Close(); };
            grid.Children.Add(lbl); grid.Children.Add(tb); grid.Children.Add(panel);
            win.Content = grid;
            bool? res = win.ShowDialog();
            // Returns the trimmed text on OK and null on cancel or when the window is closed. A
            // confirmed empty entry returns an empty string, which the rename handler treats as
            // cancel.
            return res == true ? tb.Text?.Trim() : null;
        }

        private DateOnly? PromptForDate(string title, DateOnly initial)
        {
            var win = new Window
            {
                Title = title,
                Width = 320,
                Height = 200,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize,
                Owner = Window.GetWindow(this),
                FlowDirection = FlowDirection.RightToLeft
            };
            var grid = new Grid { Margin = new Thickness(12) };
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var lbl = new TextBlock { Text = "اختر التاريخ:", Margin = new Thickness(0,0,0,8) };
            Grid.SetRow(lbl, 0);
            var dp = new DatePicker { SelectedDate = initial.ToDateTime(TimeOnly.MinValue), DisplayDate = initial.ToDateTime(TimeOnly.MinValue), Width = 200 };
            Grid.SetRow(dp, 1);
            var panel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0,10,0,0) };
            var ok = new Button { Content = "تأكيد", MinWidth = 80, Margin = new Thickness(0,0,6,0), IsDefault = true };
            var cancel = new Button { Content = "إلغاء", MinWidth = 80, IsCancel = true };
            panel.Children.Add(ok); panel.Children.Add(cancel);
            Grid.SetRow(panel, 2);
            // OK closes the dialog only when a date is selected. If the picker has been cleared,
            // the dialog stays open until Cancel or the window is closed.
            ok.Click += (_, __) => { if (dp.SelectedDate != null) { win.DialogResult = true; win.Close(); } };
            cancel.Click += (_, __) => { win.DialogResult = false; win.Close(); };
            grid.Children.Add(lbl); grid.Children.Add(dp); grid.Children.Add(panel);
            win.Content = grid;
            bool? res = win.ShowDialog();
            // Only the date part of the selected value is returned, and any time of day is
            // dropped.
            if (res == true && dp.SelectedDate is DateTime dt)
                return DateOnly.FromDateTime(dt);
            return null;
        }
    }
}
