/*
 * Shows the result of a calendar export (period, item count and file path) and records which
 * follow-up action the user picked in one of three boolean flags, which the caller acts on after
 * ShowDialog returns. Each action button sets its own flag and closes with DialogResult true.
 * Close returns false and leaves every flag unset, so the caller should read the flags only when
 * the result is true.
 */
using System.Globalization;
using System.Windows;

namespace IxreNor.Views.Dialogs;

public partial class CalendarExportSuccessDialog : Window
{
    public string CalendarFilePath { get; }
    public string PeriodLabel { get; }
    public int ItemsCount { get; }

    public bool OpenWhatsAppRequested { get; private set; }
    public bool OpenEmailRequested { get; private set; }
    public bool OpenFolderRequested { get; private set; }

    public CalendarExportSuccessDialog(string calendarFilePath, int itemsCount, string periodLabel)
    {
        InitializeComponent();

        CalendarFilePath = calendarFilePath ?? string.Empty;
        PeriodLabel = periodLabel ?? string.Empty;
        ItemsCount = itemsCount;

        Title = "تصدير ملف التقويم";
        PeriodLabelText.Text = string.IsNullOrWhiteSpace(PeriodLabel) ? "-" : PeriodLabel;
        // The count uses the ar-SA culture with the N0 format, so it has no decimals and its
        // grouping follows that culture whatever the machine's culture is.
        ItemsCountText.Text = ItemsCount.ToString("N0", CultureInfo.GetCultureInfo("ar-SA"));
        FilePathBox.Text = CalendarFilePath;

        Loaded += (_, _) =>
        {
            try
            {
                // Focusing and selecting the read-only path once the window is loaded lets the
                // user copy it at once. Any exception here is swallowed, so the dialog still
                // opens.
                FilePathBox.Focus();
                FilePathBox.SelectAll();
            }
            catch { }
        };
    }

    private void OpenWhatsApp_Click(object sender, RoutedEventArgs e)
    {
        OpenWhatsAppRequested = true;
        DialogResult = true;
        Close();
    }

    private void OpenEmail_Click(object sender, RoutedEventArgs e)
    {
        OpenEmailRequested = true;
        DialogResult = true;
        Close();
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        OpenFolderRequested = true;
        DialogResult = true;
        Close();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
