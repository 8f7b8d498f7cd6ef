/*
 * Keeps a ReceiptVoucherAddViewModel as the tab's data context and supports choosing a payment
 * method from the keyboard. Whenever the tab loads or its data context changes,
 * EnsureReceiptVoucherVm puts a new model in place if needed, then the model is activated and its
 * customer and payment-account lists are refreshed. Unloading deactivates the model and detaches
 * the payment handlers. In the key handlers, Enter picks the first payment method through the
 * model and closes the list, Down opens the list when it has items, and Escape closes it.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Data;
using IxreNor.ViewModels;

namespace IxreNor.Views
{
    public partial class ReceiptVoucherAddTab : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Text box whose typing and keys feed the payment-method search; Unloaded detaches both
        /// its handlers and clears it, and every handler checks it for null before use.
        /// </summary>
        private System.Windows.Controls.TextBox? _paymentEditBox;

        /// <summary>
        /// True only while EnsureReceiptVoucherVm is assigning a new model, so the
        /// DataContextChanged event raised by that assignment does not re-enter it.
        /// </summary>
        private bool _settingDataContext;

        public ReceiptVoucherAddTab()
        {
            InitializeComponent();
            this.Loaded += ReceiptVoucherAddTab_Loaded;
            this.Unloaded += ReceiptVoucherAddTab_Unloaded;
            this.DataContextChanged += ReceiptVoucherAddTab_DataContextChanged;
        }

        private void ReceiptVoucherAddTab_DataContextChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            try
            {
                // Assigning a new model here raises this event again at once; the nested call
                // returns early from the ensure step, then runs Activate and both refreshes on the
                // new model, and the outer call then runs them a second time.
                EnsureReceiptVoucherVm();

                if (this.DataContext is ViewModels.ReceiptVoucherAddViewModel vm)
                {
                    vm.Activate();
                    vm.RefreshCustomersAsync();
                    vm.RefreshPaymentAccountsAsync();
                }
            }
            catch { }
        }

        /// <summary>
        /// Any data context that is not a ReceiptVoucherAddViewModel, whether null or inherited
        /// from a parent element, is replaced by a fresh local model; an existing model is kept as
        /// it is.
        /// </summary>
        private void EnsureReceiptVoucherVm()
        {
            if (_settingDataContext)
                return;

            if (this.DataContext is ReceiptVoucherAddViewModel)
                return;

            try
            {
                _settingDataContext = true;

                // Remove any dynamic bindings to DataContext before replacing.
                BindingOperations.ClearBinding(this, DataContextProperty);

                this.DataContext = new ReceiptVoucherAddViewModel();
            }
            finally
            {
                // Reset in finally so that an exception cannot leave the guard set and block every
                // later replacement.
                _settingDataContext = false;
            }
        }

        private void ReceiptVoucherAddTab_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                // Repeats the DataContextChanged work so that a tab shown again after Unloaded
                // reactivates the model that Unloaded deactivated.
                EnsureReceiptVoucherVm();

                if (this.DataContext is ViewModels.ReceiptVoucherAddViewModel vm)
                {
                    vm.Activate();
                    vm.RefreshCustomersAsync();
                    vm.RefreshPaymentAccountsAsync();
                }

                if (PaymentMethodCombo == null)
                    return;

                // With editing off and text search on, typed characters select the item whose text
                // starts with them instead of being taken as free text.
                PaymentMethodCombo.IsEditable = false;
                PaymentMethodCombo.IsTextSearchEnabled = true;

                PaymentMethodCombo.PreviewKeyDown -= PaymentMethodCombo_PreviewKeyDown;
                PaymentMethodCombo.PreviewKeyDown += PaymentMethodCombo_PreviewKeyDown;
            }
            catch { }
        }

        private void ReceiptVoucherAddTab_Unloaded(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                if (this.DataContext is ViewModels.ReceiptVoucherAddViewModel vm)
                {
                    // Only the payment handlers are detached here; the constructor's Loaded,
                    // Unloaded and DataContextChanged subscriptions remain, so the same instance
                    // still reacts when it is loaded again.
                    vm.Deactivate();
                }

                if (_paymentEditBox != null)
                {
                    _paymentEditBox.TextChanged -= PaymentEditBox_TextChanged;
                    _paymentEditBox.PreviewKeyDown -= PaymentEditBox_PreviewKeyDown;
                    _paymentEditBox = null;
                }

                if (PaymentMethodCombo != null)
                {
                    PaymentMethodCombo.PreviewKeyDown -= PaymentMethodCombo_PreviewKeyDown;
                }
            }
            catch { }
        }

        private void PaymentEditBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            try
            {
                if (PaymentMethodCombo == null)
                    return;

                if (this.DataContext is ViewModels.ReceiptVoucherAddViewModel vm && _paymentEditBox != null)
                {
                    // A null Text becomes an empty string, so the model never receives null as its
                    // search text.
                    vm.PaymentMethodSearchText = _paymentEditBox.Text ?? string.Empty;
                }

                // Opens the list while the user types; if the list has no items it stays closed.
                if (!PaymentMethodCombo.IsDropDownOpen && PaymentMethodCombo.HasItems)
                {
                    PaymentMethodCombo.IsDropDownOpen = true;
                }
            }
            catch { }
        }

        private void PaymentEditBox_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            try
            {
                if (PaymentMethodCombo == null)
                    return;

                // Enter picks first match while staying in the field
                if (e.Key == Key.Enter)
                {
                    // The model path is the usual one; the combo fallback below runs only when the
                    // data context is not the model.
                    if (this.DataContext is ViewModels.ReceiptVoucherAddViewModel vm)
                    {
                        vm.TrySelectFirstPaymentMethod();
                        PaymentMethodCombo.IsDropDownOpen = false;

                        if (_paymentEditBox != null)
                        {
                            // Moving the caret to the end and selecting zero characters there
                            // clears any highlight; for Text "Cash" the caret goes to 4 and the
                            // selection is empty at 4.
                            _paymentEditBox.CaretIndex = _paymentEditBox.Text?.Length ?? 0;
                            _paymentEditBox.Select(_paymentEditBox.CaretIndex, 0);
                        }

                        // Marking Enter handled stops it routing on to other elements, so the
                        // keystroke does nothing beyond the selection.
                        e.Handled = true;
                        return;
                    }

                    // Fallback: pick first item from the combo itself.
                    var firstItemFallback = PaymentMethodCombo.Items.Cast<object>().FirstOrDefault();
                    if (firstItemFallback != null)
                    {
                        PaymentMethodCombo.SelectedItem = firstItemFallback;
                        PaymentMethodCombo.IsDropDownOpen = false;
                        if (_paymentEditBox != null)
                        {
                            _paymentEditBox.CaretIndex = _paymentEditBox.Text?.Length ?? 0;
                            _paymentEditBox.Select(_paymentEditBox.CaretIndex, 0);
                        }
                    }

                    // Enter is consumed even when the combo has no items.
                    e.Handled = true;
                    return;
                }

                // Down arrow opens the list
                if (e.Key == Key.Down)
                {
                    if (!PaymentMethodCombo.IsDropDownOpen && PaymentMethodCombo.HasItems)
                    {
                        PaymentMethodCombo.IsDropDownOpen = true;
                        // Down is marked handled only when it opened the list; otherwise it
                        // continues routing as usual.
                        e.Handled = true;
                    }
                    return;
                }

                // Esc closes the list
                if (e.Key == Key.Escape && PaymentMethodCombo.IsDropDownOpen)
                {
                    PaymentMethodCombo.IsDropDownOpen = false;
                    e.Handled = true;
                    return;
                }
            }
            catch { }
        }

        /// <summary>
        /// Applies the same Enter and Down rules as the edit box handler when focus is on the combo
        /// itself, with no caret step and no Escape case.
        /// </summary>
        private void PaymentMethodCombo_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            try
            {
                if (PaymentMethodCombo == null)
                    return;

                if (e.Key == Key.Enter)
                {
                    if (this.DataContext is ViewModels.ReceiptVoucherAddViewModel vm)
                    {
                        vm.TrySelectFirstPaymentMethod();
                        PaymentMethodCombo.IsDropDownOpen = false;
                        e.Handled = true;
                        return;
                    }

                    // Fallback: pick first item from the combo itself.
                    var firstItemFallback = PaymentMethodCombo.Items.Cast<object>().FirstOrDefault();
                    if (firstItemFallback != null)
                    {
                        PaymentMethodCombo.SelectedItem = firstItemFallback;
                        PaymentMethodCombo.IsDropDownOpen = false;
                    }

                    e.Handled = true;
                    return;
                }

                if (e.Key == Key.Down && !PaymentMethodCombo.IsDropDownOpen && PaymentMethodCombo.HasItems)
                {
                    PaymentMethodCombo.IsDropDownOpen = true;
                    e.Handled = true;
                }
            }
            catch { }
        }
    }
}
