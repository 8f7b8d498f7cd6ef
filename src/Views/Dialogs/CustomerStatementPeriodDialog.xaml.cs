/*
 * Collects a date range for a client statement and shows the customer name and statement title. It
 * uses dependency properties bound two-way to two DatePickers, with DataContext set to the window
 * itself. The caller reads FromDate and ToDate once ShowDialog returns true. Generate sets true
 * only when both dates exist and the start is not after the end. Cancel and Escape set false.
 * Setting DialogResult closes the modal window, so no Close call follows.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace IxreNor.Views.Dialogs;

public partial class CustomerStatementPeriodDialog : Window
{
    public static readonly DependencyProperty CustomerDisplayNameProperty =
        DependencyProperty.Register(nameof(CustomerDisplayName), typeof(string), typeof(CustomerStatementPeriodDialog), new PropertyMetadata(string.Empty));

    /// <summary>
    /// The default is the first day of the current month: on the 17th, AddDays(1 - 17) moves back
    /// 16 days to the 1st. The metadata default is evaluated once, when the property is registered.
    /// </summary>
    public static readonly DependencyProperty FromDateProperty =
        DependencyProperty.Register(nameof(FromDate), typeof(DateTime?), typeof(CustomerStatementPeriodDialog), new PropertyMetadata(DateTime.Today.AddDays(1 - DateTime.Today.Day)));

    public static readonly DependencyProperty ToDateProperty =
        DependencyProperty.Register(nameof(ToDate), typeof(DateTime?), typeof(CustomerStatementPeriodDialog), new PropertyMetadata(DateTime.Today));

    public static readonly DependencyProperty StatementTitleProperty =
        DependencyProperty.Register(nameof(StatementTitle), typeof(string), typeof(CustomerStatementPeriodDialog), new PropertyMetadata("كشف حساب عميل"));

    public string CustomerDisplayName
    {
        get => (string)GetValue(CustomerDisplayNameProperty);
        set => SetValue(CustomerDisplayNameProperty, value);
    }

    public DateTime? FromDate
    {
        get => (DateTime?)GetValue(FromDateProperty);
        set => SetValue(FromDateProperty, value);
    }

    public DateTime? ToDate
    {
        get => (DateTime?)GetValue(ToDateProperty);
        set => SetValue(ToDateProperty, value);
    }

    public string StatementTitle
    {
        get => (string)GetValue(StatementTitleProperty);
        set => SetValue(StatementTitleProperty, value);
    }

    public CustomerStatementPeriodDialog()
    {
        InitializeComponent();
        DataContext = this;
    }

    public CustomerStatementPeriodDialog(string customerDisplayName, DateTime? fromDate = null, DateTime? toDate = null, string statementTitle = null) : this()
    {
        CustomerDisplayName = customerDisplayName ?? string.Empty;
            // Passed dates are cut to midnight with .Date. A missing start falls back to the first
            // of the current month and a missing end to today, matching the registered defaults.
            FromDate = (fromDate ?? DateTime.Today.AddDays(1 - DateTime.Today.Day)).Date;
            ToDate = (toDate ?? DateTime.Today).Date;
        if (!string.IsNullOrWhiteSpace(statementTitle))
        {
            StatementTitle = statementTitle.Trim();
        }
    }

    private void Generate_Click(object sender, RoutedEventArgs e)
    {
        if (!FromDate.HasValue || !ToDate.HasValue)
        {
            MessageBox.Show("يرجى تحديد تاريخ البداية وتاريخ النهاية.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Comparing .Date values ignores any time part, so a one-day range with equal start and
        // end dates passes.
        if (FromDate.Value.Date > ToDate.Value.Date)
        {
            MessageBox.Show("تاريخ البداية يجب أن يكون قبل أو مساوياً لتاريخ النهاية.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            DialogResult = false;
            e.Handled = true;
        }
    }
}
