/*
 * Handles the shared footer. Hyperlinks open their address with the system's default handler, and
 * the user-guide link opens a PDF expected beside the application, reporting a missing file or a
 * failed launch in a message box instead of throwing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Navigation;

namespace IxreNor.Controls;

/// <summary>
/// Shared footer control used across pages.
/// </summary>
public partial class Footer : System.Windows.Controls.UserControl
{
    public Footer()
    {
        InitializeComponent();
    }

    private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        // UseShellExecute must be true for an address to reach the default browser, since .NET
        // starts processes directly by default. Marking the event handled stops it from being
        // handled further up.
        Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        e.Handled = true;
    }

    private void UserGuideLink_Click(object sender, RoutedEventArgs e)
    {
        // The path is built from the application base directory, so the guide must be deployed
        // under Assets\Docs next to the executable.
        var filePath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "Docs", "UserGuide.pdf");
        if (!System.IO.File.Exists(filePath))
        {
            System.Windows.MessageBox.Show("تعذر العثور على ملف دليل المستخدم.\n\nالمسار المتوقع:\n" + filePath,
                "دليل المستخدم", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        try
        {
            Process.Start(new System.Diagnostics.ProcessStartInfo(filePath) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show("تعذر فتح دليل المستخدم.\n\n" + ex.Message,
                "دليل المستخدم", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }
}
