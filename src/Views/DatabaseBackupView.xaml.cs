/*
 * Lets staff write a ZIP copy of the database to a file they choose, and lets only the account
 * named sysroot restore one after a yes/no confirmation. Both click handlers follow the same path:
 * they check the shared _isRunning flag, pick a path with a file dialog, then pass the path to
 * DatabaseBackupService while both buttons are disabled. Each finished operation, like the first
 * load, passes the service's BackupStatus to ApplyStatus, which refreshes the four last-backup
 * labels.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using IxreNor.Infrastructure.Maintenance;
using IxreNor.Services;
using IxreNor.Infrastructure.Runtime;

namespace IxreNor.Views;

public partial class DatabaseBackupView : UserControl
{
    /// <summary>
    /// One service instance handles status loading, backup and restore for the whole life of the
    /// view.
    /// </summary>
    private readonly DatabaseBackupService _backupService = new();
    /// <summary>
    /// Stays true for the whole span of a backup or restore; the async void click handlers test it
    /// first, so a second click during an await cannot start an overlapping operation.
    /// </summary>
    private bool _isRunning;

    public DatabaseBackupView()
    {
        InitializeComponent();
        Loaded += DatabaseBackupView_Loaded;
    }

    private void DatabaseBackupView_Loaded(object sender, RoutedEventArgs e)
    {
        // Unsubscribing makes the role check and status load run only on the first Loaded, even if
        // the control is unloaded and shown again.
        Loaded -= DatabaseBackupView_Loaded;

        // Hiding the button is only the visible half of the rule; ImportBackupButton_Click repeats
        // the sysroot check before doing anything.
        ImportBackupButton.Visibility = IsCurrentUserSysroot()
            ? Visibility.Visible
            : Visibility.Collapsed;

        ApplyStatus(_backupService.LoadLastStatus());
    }

    private async void CreateBackupButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isRunning)
            return;

        // The demo edition refuses before any dialog opens, so no path is ever chosen there.
        if (AppRuntimeOptions.IsDemoEdition)
        {
            MessageBox.Show(
                "خاصية النسخ الاحتياطي للبيانات غير متاحة في النسخة التجريبية.",
                "النسخة التجريبية",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // A cancelled dialog gives null, which ends the click without touching the UI.
        var backupPath = ChooseBackupPath();
        if (string.IsNullOrWhiteSpace(backupPath))
            return;

        await RunBackupAsync(backupPath);
    }

    private async Task RunBackupAsync(string filePath)
    {
        // The flag and both buttons are set before the first await, so the UI is locked by the
        // time control returns to the dispatcher.
        _isRunning = true;
        CreateBackupButton.IsEnabled = false;
        ImportBackupButton.IsEnabled = false;

        StatusText.Text = "جاري إنشاء نسخة البيانات ZIP. لا تغلق البرنامج حتى تنتهي العملية.";
        ResultTextBox.Text = "بدأت العملية...";

        try
        {
            var result = await _backupService.CreateBackupAsync(filePath);
            // Applying the returned status at once makes the labels show the backup just written.
            ApplyStatus(result.Status);

            StatusText.Text = "تم إنشاء نسخة البيانات بنجاح.";
            // Falls back to a fixed success line when the service returns no details.
            ResultTextBox.Text = string.IsNullOrWhiteSpace(result.Details)
                ? "تم إنشاء نسخة البيانات بنجاح."
                : result.Details;

            MessageBox.Show(
                "تم إنشاء نسخة البيانات بنجاح.",
                "النسخ الاحتياطي",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            StatusText.Text = "فشلت عملية النسخ الاحتياطي.";
            // The exception message goes under a fixed first line, and the same text becomes the
            // body of the error box.
            ResultTextBox.Text = "تعذر إنشاء النسخة الاحتياطية." + Environment.NewLine + ex.Message;

            MessageBox.Show(
                ResultTextBox.Text,
                "النسخ الاحتياطي",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            // Runs on success and failure alike, so the view never stays locked after an
            // exception.
            CreateBackupButton.IsEnabled = true;
            ImportBackupButton.IsEnabled = true;
            _isRunning = false;
        }
    }

    private async void ImportBackupButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isRunning)
            return;

        // Checked again at click time against the current user, apart from the visibility set at
        // load.
        if (!IsCurrentUserSysroot())
        {
            MessageBox.Show(
                "صلاحية مرفوضة. الاستيراد متاح لحساب sysroot فقط.",
                "مرفوض",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            return;
        }

        var importPath = ChooseImportPath();
        if (string.IsNullOrWhiteSpace(importPath))
            return;

        // Anything other than Yes ends the click before the restore is called.
        var confirm = MessageBox.Show(
            "سيتم استبدال بيانات قاعدة البيانات الحالية ببيانات النسخة المحددة. سيتم إنشاء نسخة أمان ZIP قبل الاستيراد.\nهل تريد المتابعة؟",
            "تأكيد الاستيراد",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (confirm != MessageBoxResult.Yes)
            return;

        await RunImportAsync(importPath);
    }

    private async Task RunImportAsync(string filePath)
    {
        _isRunning = true;
        CreateBackupButton.IsEnabled = false;
        ImportBackupButton.IsEnabled = false;

        StatusText.Text = "جاري استيراد نسخة البيانات. لا تغلق البرنامج حتى تنتهي العملية.";
        ResultTextBox.Text = "بدأت عملية الاستيراد...";

        try
        {
            // With no signed-in user the restore is still called, with an empty actor name.
            var actorUsername = AuthService.GetCurrentUser()?.Username ?? string.Empty;
            var result = await _backupService.RestoreBackupAsync(filePath, actorUsername);
            ApplyStatus(result.Status);

            StatusText.Text = "تم استيراد نسخة البيانات بنجاح.";
            ResultTextBox.Text = string.IsNullOrWhiteSpace(result.Details)
                ? "تم استيراد نسخة البيانات بنجاح."
                : result.Details;

            MessageBox.Show(
                "تم استيراد نسخة البيانات بنجاح. يُفضّل إعادة تشغيل البرنامج.",
                "النسخ الاحتياطي",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            StatusText.Text = "فشلت عملية الاستيراد.";
            ResultTextBox.Text = "تعذر استيراد نسخة البيانات." + Environment.NewLine + ex.Message;

            MessageBox.Show(
                ResultTextBox.Text,
                "النسخ الاحتياطي",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            CreateBackupButton.IsEnabled = true;
            ImportBackupButton.IsEnabled = true;
            _isRunning = false;
        }
    }

    private static string? ChooseBackupPath()
    {
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        // Invariant culture keeps the yyyyMMdd_HHmmss stamp in Western digits and Gregorian dates
        // whatever the user's culture, so the name is Melrinix_DataBackup_ followed by a
        // 15-character stamp.
        var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);

        // When there is no desktop folder, InitialDirectory is null and the dialog opens at its
        // own default location.
        var dialog = new SaveFileDialog
        {
            Title = "اختر مكان حفظ نسخة البيانات",
            Filter = "Melrinix Data Backup (*.zip)|*.zip",
            DefaultExt = ".zip",
            AddExtension = true,
            OverwritePrompt = true,
            InitialDirectory = Directory.Exists(desktop) ? desktop : null,
            FileName = $"Melrinix_DataBackup_{stamp}.zip"
        };

        // ShowDialog returns a nullable bool, so only an explicit true returns the name;
        // cancelling or closing gives null.
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    private static string? ChooseImportPath()
    {
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

        // CheckFileExists makes the dialog reject names that do not exist, so RunImportAsync only
        // receives an existing path.
        var dialog = new OpenFileDialog
        {
            Title = "اختر نسخة البيانات للاستيراد",
            Filter = "Melrinix Data Backup (*.zip)|*.zip",
            DefaultExt = ".zip",
            CheckFileExists = true,
            InitialDirectory = Directory.Exists(desktop) ? desktop : null
        };

        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    private static bool IsCurrentUserSysroot()
    {
        // A null user or null name becomes null, which never equals sysroot; otherwise surrounding
        // spaces and letter case are ignored, so " SysRoot " passes.
        var username = AuthService.GetCurrentUser()?.Username?.Trim();
        return string.Equals(username, "sysroot", StringComparison.OrdinalIgnoreCase);
    }

    private void ApplyStatus(BackupStatus status)
    {
        // Each label falls back to a fixed placeholder when its value is missing, so a fresh
        // install shows placeholders, not blanks; the date uses a 12-hour clock with the current
        // culture's AM/PM marker.
        LastDateText.Text = status.CreatedAtLocal.HasValue
            ? status.CreatedAtLocal.Value.ToString("yyyy/MM/dd hh:mm tt", CultureInfo.CurrentCulture)
            : "لا توجد نسخة احتياطية مسجلة بعد.";

        LastDatabaseText.Text = string.IsNullOrWhiteSpace(status.DatabaseName)
            ? "غير متوفر"
            : status.DatabaseName;

        LastPathText.Text = string.IsNullOrWhiteSpace(status.FilePath)
            ? "غير متوفر"
            : status.FilePath;

        LastSizeText.Text = status.SizeBytes.HasValue
            ? FormatSize(status.SizeBytes.Value)
            : "غير متوفر";
    }

    /// <summary>
    /// Divides by 1024 at each step and stops at the first unit below 1024: 1023 shows as bytes,
    /// 1536 becomes 1.5 kilobytes, 5,242,880 becomes 5.0 megabytes, and anything from 1024
    /// megabytes up is shown in gigabytes with two decimals.
    /// </summary>
    private static string FormatSize(long bytes)
    {
        if (bytes < 1024)
            return $"{bytes:N0} بايت";

        var kb = bytes / 1024.0;
        if (kb < 1024)
            return $"{kb:N1} كيلوبايت";

        var mb = kb / 1024.0;
        if (mb < 1024)
            return $"{mb:N1} ميجابايت";

        var gb = mb / 1024.0;
        return $"{gb:N2} جيجابايت";
    }
}
