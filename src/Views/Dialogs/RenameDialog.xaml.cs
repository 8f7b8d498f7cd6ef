/*
 * Edits a name through a TextBox bound two-way to NewFileName on every keystroke, with DataContext
 * set to the window; NewName returns the same value. OK checks, in this order, that the name is
 * not blank, that it contains none of \ / : * ? " < > |, and that it is at most 256 characters
 * once trimmed. On the first failure it shows a warning and puts focus back in the box.
 */
using System.Text.RegularExpressions;
using System.Windows;

namespace IxreNor.Views.Dialogs;

public partial class RenameDialog : Window
{
    public string NewFileName { get; set; } = string.Empty;
    public string NewName => NewFileName; // alias

    public RenameDialog(string currentName = "")
    {
        InitializeComponent();
        NewFileName = currentName ?? string.Empty;
        DataContext = this;

        Loaded += (_, _) =>
        {
            NameBox.Focus();
            NameBox.SelectAll();
        };
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(NewFileName))
        {
            MessageBox.Show("الاسم لا يمكن أن يكون فارغًا.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
            NameBox.Focus();
            return;
        }

        // منع رموز غير مسموح بها في أسماء الملفات
        if (Regex.IsMatch(NewFileName, @"[\\/:*?""<>|]"))
        {
            MessageBox.Show(
                "الاسم يحتوي على رموز غير مسموح بها: \\ / : * ? \" < > |",
                "تنبيه",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            NameBox.Focus();
            return;
        }

        const int maxLen = 256;
        // Only this length check trims. The stored value keeps any leading or trailing spaces, so
        // "  a.pdf " passes with its spaces intact.
        if (NewFileName.Trim().Length > maxLen)
        {
            MessageBox.Show($"اسم المرفق أطول من الحد المسموح ({maxLen} حرفًا).",
                "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
            NameBox.Focus();
            return;
        }

        DialogResult = true;
        Close();
    }
}
