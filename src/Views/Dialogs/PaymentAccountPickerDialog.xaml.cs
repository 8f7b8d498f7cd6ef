/*
 * Lets the user pick a payment method and then a collection account compatible with it, for an
 * amount shown at the top. The method list is derived from the accounts passed in. Every method
 * change refills the account list through ApplyAccountFilter, which preselects the first
 * compatible account. OK requires a selected account, and the caller reads SelectedMethod and
 * SelectedAccount after a true result.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using IxreNor.Entities;
using IxreNor.Services;

namespace IxreNor.Views.Dialogs;

public partial class PaymentAccountPickerDialog : Window
{
    private readonly IReadOnlyList<PaymentAccountsService.PaymentAccountOption> _accounts;

    public PaymentAccountsService.PaymentAccountOption SelectedAccount { get; private set; }
    public PaymentMethod SelectedMethod { get; private set; }

    public PaymentAccountPickerDialog(
        IReadOnlyList<PaymentAccountsService.PaymentAccountOption> accounts,
        decimal amount)
    {
        InitializeComponent();
        _accounts = accounts ?? new List<PaymentAccountsService.PaymentAccountOption>();
        AmountText.Text = "المبلغ: " + amount.ToString("N2", CultureInfo.CurrentCulture);

        var methods = PaymentAccountsService.GetAvailablePaymentMethods(_accounts);
        PaymentMethodCombo.ItemsSource = methods;
        // The first method is preselected. When the method list is empty the selection stays null,
        // and the ApplyAccountFilter call below then clears the account combo.
        PaymentMethodCombo.SelectedValue = methods.FirstOrDefault()?.Value;

        ApplyAccountFilter();
    }

    private void PaymentMethodCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        ApplyAccountFilter();
    }

    private void ApplyAccountFilter()
    {
        // This branch covers both no selection and a value that is not a PaymentMethod.
        // SelectedMethod keeps its previous value here, which is the default on the first run.
        if (PaymentMethodCombo.SelectedValue is not PaymentMethod paymentMethod)
        {
            PaymentAccountCombo.ItemsSource = null;
            PaymentAccountCombo.SelectedValue = null;
            return;
        }

        SelectedMethod = paymentMethod;
        var options = PaymentAccountsService.GetCompatibleAccounts(_accounts, SelectedMethod);
        PaymentAccountCombo.ItemsSource = options;
        PaymentAccountCombo.SelectedValue = options.FirstOrDefault()?.Id;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // SelectedItem returns the whole option object rather than its Id. It is null when no
        // compatible account exists, and in that case the dialog stays open with a warning.
        SelectedAccount = PaymentAccountCombo.SelectedItem as PaymentAccountsService.PaymentAccountOption;
        if (SelectedAccount == null)
        {
            MessageBox.Show(
                "لا توجد طريقة دفع مفعّلة بحساب تحصيل مناسب، أو لم يتم اختيار الحساب.",
                "التحصيل",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
