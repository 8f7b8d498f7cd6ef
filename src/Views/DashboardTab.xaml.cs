/*
 * Hosts the dashboard view model and keeps it current. It binds the view model as DataContext,
 * loads it once the current user's permissions allow, and queues a background refresh whenever
 * app-wide receipt, payment-account or government-transaction events fire. The first load or the
 * first manual refresh reads the two permission flags, and event-driven refreshes are dropped
 * until one of them has run and viewing is allowed. Detail cards open one shared overlay whose
 * content and template are chosen by the clicked element's Tag. Exports gather the visible session
 * rows in a fixed group order, ask for a save path, and write a PDF or .ics file. For calendars
 * the user can then open the folder, or send the file by email or WhatsApp to their own stored
 * contact.
 */
using Microsoft.EntityFrameworkCore;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Shapes;
using IxreNor.Common;
using IxreNor.Entities;
using IxreNor.Infrastructure;
using IxreNor.Infrastructure.Auth;
using IxreNor.Models;
using IxreNor.Services;
using IxreNor.ViewModels;
using IxreNor.Views.Dialogs;

using WpfApp = System.Windows.Application;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;
using WpfMessageBoxResult = System.Windows.MessageBoxResult;
using WpfApplication = System.Windows.Application;
using WpfDataTemplate = System.Windows.DataTemplate;
using WpfSaveFileDialog = Microsoft.Win32.SaveFileDialog;

namespace IxreNor.Views
{
    public partial class DashboardTab : UserControl
    {
        /// <summary>
        /// Created once in the constructor and used in three roles: DataContext, overlay content
        /// and export source. Every refresh path, whether manual, on load or from events, calls
        /// RefreshAsync on this same instance.
        /// </summary>
        private readonly DashboardViewModel _viewModel;
        /// <summary>
        /// Set by whichever runs first, the load handler or the refresh button, and never reset.
        /// Until it is set, the permission flags are unread and QueueDashboardRefresh ignores every
        /// event.
        /// </summary>
        private bool _loadedOnce;
        /// <summary>
        /// Stays false until permissions are read. It gates every refresh and both export buttons,
        /// so a user without view rights sees no data and cannot export.
        /// </summary>
        private bool _canViewDashboard;
        /// <summary>
        /// Read from the same user snapshot as the view flag, only on the first load or first
        /// manual refresh. It is not re-read afterwards, so a change in rights takes effect only in
        /// a new instance of this control.
        /// </summary>
        private bool _canStopTrackingContracts;
        /// <summary>
        /// The constructor sets a 30-second interval and attaches the Tick handler; nothing in this
        /// class starts the timer.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _pendingExpenseVouchersGateSnoozeTimer;
        private DateTime? _pendingExpenseVouchersSnoozedUntilLocal;
        /// <summary>
        /// Tracks whether the handlers are attached to the static AppEvents events. This keeps
        /// subscribe and unsubscribe balanced across repeated load and unload cycles, so a handler
        /// is never attached twice.
        /// </summary>
        private bool _appEventsSubscribed;
        private bool _eventRefreshRunning;
        private bool _eventRefreshPending;

        /// <summary>
        /// InitializeComponent must run first so the named XAML elements exist. The view model and
        /// DataContext are assigned before subscribing, so an event raised right away finds
        /// _viewModel set; QueueDashboardRefresh then simply returns because _loadedOnce is still
        /// false.
        /// </summary>
        public DashboardTab()
        {
            InitializeComponent();

            _viewModel = new DashboardViewModel();
            DataContext = _viewModel;
            _pendingExpenseVouchersGateSnoozeTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(30)
            };
            _pendingExpenseVouchersGateSnoozeTimer.Tick += PendingExpenseVouchersGateSnoozeTimer_Tick;

            // Subscribing here as well as on load means an instance is listening from
            // construction. The Unloaded handler removes the handlers, and the load handler adds
            // them back when the tab is shown again.
            SubscribeToAppEvents();
            Unloaded += DashboardTab_OnUnloaded;
        }

        /// <summary>
        /// AppEvents exposes static events, so an attached handler keeps this control reachable
        /// from the static delegate. The flag makes repeated calls harmless: the second call
        /// returns before adding anything.
        /// </summary>
        private void SubscribeToAppEvents()
        {
            if (_appEventsSubscribed)
                return;

            AppEvents.GovernmentTransactionsChanged += DashboardTab_GovernmentTransactionsChanged;
            AppEvents.ReceiptCreated += DashboardTab_ReceiptCreated;
            AppEvents.ReceiptsChanged += DashboardTab_ReceiptsChanged;
            AppEvents.PaymentAccountsChanged += DashboardTab_PaymentAccountsChanged;

            _appEventsSubscribed = true;
        }

        /// <summary>
        /// Removes exactly the four handlers SubscribeToAppEvents adds, and only when the flag says
        /// they are attached. This keeps add and remove counts equal even if unload runs twice.
        /// </summary>
        private void UnsubscribeFromAppEvents()
        {
            if (!_appEventsSubscribed)
                return;

            AppEvents.GovernmentTransactionsChanged -= DashboardTab_GovernmentTransactionsChanged;
            AppEvents.ReceiptCreated -= DashboardTab_ReceiptCreated;
            AppEvents.ReceiptsChanged -= DashboardTab_ReceiptsChanged;
            AppEvents.PaymentAccountsChanged -= DashboardTab_PaymentAccountsChanged;

            _appEventsSubscribed = false;
        }

        /// <summary>
        /// Any exception thrown while detaching is swallowed, so unloading the tab never shows an
        /// error or stops the unload.
        /// </summary>
        private void DashboardTab_OnUnloaded(object sender, RoutedEventArgs e)
        {
            try
            {
                UnsubscribeFromAppEvents();
            }
            catch
            {
            }
        }

        /// <summary>
        /// The receipt payload is ignored. All four event sources lead to the same full refresh, so
        /// a new receipt reloads every dashboard section and not just the payment figures.
        /// </summary>
        private void DashboardTab_ReceiptCreated(ReceiptCreatedEvent receiptEvent)
        {
            QueueDashboardRefresh("ReceiptCreated");
        }

        private void DashboardTab_ReceiptsChanged()
        {
            QueueDashboardRefresh("ReceiptsChanged");
        }

        private void DashboardTab_PaymentAccountsChanged()
        {
            QueueDashboardRefresh("PaymentAccountsChanged");
        }

        private void DashboardTab_GovernmentTransactionsChanged()
        {
            QueueDashboardRefresh("GovernmentTransactionsChanged");
        }

        /// <summary>
        /// Returns at once until permissions have been read and allow viewing. Otherwise it posts
        /// RefreshAsync to this control's dispatcher at Background priority, so it runs on the UI
        /// thread after pending input and render work, even when the event was raised on another
        /// thread. Events that arrive while an event-driven refresh is running are merged into one
        /// follow-up refresh after it completes.
        /// </summary>
        private void QueueDashboardRefresh(string eventName)
        {
            try
            {
                // Both checks are needed because _loadedOnce alone does not imply permission. A
                // user without view rights has _loadedOnce true but _canViewDashboard false.
                if (!_loadedOnce || !_canViewDashboard)
                    return;

                Dispatcher.BeginInvoke(new Action(async () =>
                {
                    if (_eventRefreshRunning)
                    {
                        _eventRefreshPending = true;
                        return;
                    }

                    _eventRefreshRunning = true;
                    try
                    {
                        do
                        {
                            _eventRefreshPending = false;
                            await _viewModel.RefreshAsync();
                        }
                        while (_eventRefreshPending);
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Debug.WriteLine($"Dashboard refresh after {eventName} failed: {ex}");
                    }
                    finally
                    {
                        _eventRefreshRunning = false;
                    }
                }),
                System.Windows.Threading.DispatcherPriority.Background);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Resubscribes every time it runs, because unloading drops the event handlers. Permissions
        /// and data are loaded only on the first run. A later run after switching tabs keeps the
        /// old flags and relies on events or the refresh button for fresh data.
        /// </summary>
        private async void DashboardTab_OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                SubscribeToAppEvents();

                if (_loadedOnce)
                    return;

                // Set before the await, so a second call that arrives while the first refresh is
                // still running returns early instead of starting a parallel load.
                _loadedOnce = true;

                var auth = AuthService.GetCurrentUser();
                _canViewDashboard = CanViewDashboard(auth);
                _canStopTrackingContracts = CanStopTrackingContracts(auth);

                // Without view permission nothing is loaded. Because _canViewDashboard stays
                // false, event-driven refreshes and both exports also stay inert.
                if (!_canViewDashboard)
                    return;

                await _viewModel.RefreshAsync();
            }
            catch (Exception ex)
            {
                WpfMessageBox.Show(
                    "حدث خطأ أثناء تحميل بيانات لوحة المتابعة:\n" + ex.Message,
                    "خطأ في لوحة المتابعة",
                    WpfMessageBoxButton.OK,
                    WpfMessageBoxImage.Error);
            }
        }

        /// <summary>
        /// If the tab has not been loaded yet, this handler reads the permissions itself, in the
        /// same way as the first load. Later clicks reuse the stored flags, and without view rights
        /// the click does nothing and shows no message.
        /// </summary>
        private async void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Setting _loadedOnce here means the load handler, when it runs later, skips its
                // own permission read and initial refresh.
                if (!_loadedOnce)
                {
                    var auth = AuthService.GetCurrentUser();
                    _canViewDashboard = CanViewDashboard(auth);
                    _canStopTrackingContracts = CanStopTrackingContracts(auth);
                    _loadedOnce = true;
                }

                if (!_canViewDashboard)
                    return;

                await _viewModel.RefreshAsync();
            }
            catch (Exception ex)
            {
                WpfMessageBox.Show(
                    "حدث خطأ أثناء تحديث بيانات لوحة المتابعة:\n" + ex.Message,
                    "خطأ في لوحة المتابعة",
                    WpfMessageBoxButton.OK,
                    WpfMessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The clicked element's Tag selects which view-model data fills the shared overlay host,
        /// which resource template renders it, and what title it gets. The count in the title is
        /// taken at click time and does not change when a later refresh changes the collection. A
        /// null Tag becomes an empty string, and any unmatched Tag leaves the overlay as it was.
        /// </summary>
        private void ShowDashboardDetails_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var tag = (sender as FrameworkElement)?.Tag?.ToString() ?? string.Empty;

                switch (tag)
                {
                    case "SessionsRadar":
                        DashboardDetailsTitle.Text = $"الرادار الذكي للجلسات ({_viewModel.SessionsRadarTotalCount})";
                        // Unlike the other cases, the radar case passes the whole view model
                        // rather than one collection, and its title count comes from
                        // SessionsRadarTotalCount instead of a Count property.
                        DashboardDetailsContentHost.Content = _viewModel;
                        // The lookup covers only this control's own Resources. A key that is not
                        // found there gives null through the as-cast, and the host then has no
                        // template.
                        DashboardDetailsContentHost.ContentTemplate = Resources["SessionRadarDetailsTemplate"] as WpfDataTemplate;
                        DashboardDetailsOverlay.Visibility = Visibility.Visible;
                        break;

                    case "ReservedForJudgment":
                        DashboardDetailsTitle.Text = $"قضايا بانتظار الحكم ({_viewModel.ReservedForJudgmentFollowUps.Count})";
                        DashboardDetailsContentHost.Content = _viewModel.ReservedForJudgmentFollowUps;
                        DashboardDetailsContentHost.ContentTemplate = Resources["CaseWorkflowCardsListTemplate"] as WpfDataTemplate;
                        DashboardDetailsOverlay.Visibility = Visibility.Visible;
                        break;

                    case "PostJudgmentDecision":
                        DashboardDetailsTitle.Text = $"قرار مطلوب بعد الحكم ({_viewModel.PostJudgmentDecisionFollowUps.Count})";
                        DashboardDetailsContentHost.Content = _viewModel.PostJudgmentDecisionFollowUps;
                        DashboardDetailsContentHost.ContentTemplate = Resources["CaseWorkflowCardsListTemplate"] as WpfDataTemplate;
                        DashboardDetailsOverlay.Visibility = Visibility.Visible;
                        break;

                    case "AppealDeadlines":
                        DashboardDetailsTitle.Text = $"مواعيد الاعتراض الحرجة ({_viewModel.AppealDeadlines.Count})";
                        DashboardDetailsContentHost.Content = _viewModel.AppealDeadlines;
                        DashboardDetailsContentHost.ContentTemplate = Resources["AppealDeadlineCardsListTemplate"] as WpfDataTemplate;
                        DashboardDetailsOverlay.Visibility = Visibility.Visible;
                        break;

                    case "EnforcementFollowUps":
                        DashboardDetailsTitle.Text = $"متابعة التنفيذ ({_viewModel.EnforcementFollowUps.Count})";
                        DashboardDetailsContentHost.Content = _viewModel.EnforcementFollowUps;
                        DashboardDetailsContentHost.ContentTemplate = Resources["CaseWorkflowCardsListTemplate"] as WpfDataTemplate;
                        DashboardDetailsOverlay.Visibility = Visibility.Visible;
                        break;

                    case "GovernmentTransactions":
                        DashboardDetailsTitle.Text = $"تنبيهات المعاملات الحكومية ({_viewModel.GovernmentTransactionsFollowUps.Count})";
                        DashboardDetailsContentHost.Content = _viewModel.GovernmentTransactionsFollowUps;
                        DashboardDetailsContentHost.ContentTemplate = Resources["GovernmentTransactionCardsListTemplate"] as WpfDataTemplate;
                        DashboardDetailsOverlay.Visibility = Visibility.Visible;
                        break;

                    case "Contracts":
                        DashboardDetailsTitle.Text = $"العقود القريبة من الانتهاء ({_viewModel.ExpiringContracts.Count})";
                        DashboardDetailsContentHost.Content = _viewModel.ExpiringContracts;
                        DashboardDetailsContentHost.ContentTemplate = Resources["ContractsTableTemplate"] as WpfDataTemplate;
                        DashboardDetailsOverlay.Visibility = Visibility.Visible;
                        break;

                    case "PowersOfAttorney":
                        DashboardDetailsTitle.Text = $"التوكيلات القريبة من الانتهاء ({_viewModel.ExpiringPowersOfAttorney.Count})";
                        DashboardDetailsContentHost.Content = _viewModel.ExpiringPowersOfAttorney;
                        DashboardDetailsContentHost.ContentTemplate = Resources["PowersOfAttorneyTableTemplate"] as WpfDataTemplate;
                        DashboardDetailsOverlay.Visibility = Visibility.Visible;
                        break;

                    case "Payments":
                        DashboardDetailsTitle.Text = $"الدفعات المستحقة والمتأخرة ({_viewModel.PaymentsDueSoon.Count})";
                        DashboardDetailsContentHost.Content = _viewModel.PaymentsDueSoon;
                        DashboardDetailsContentHost.ContentTemplate = Resources["PaymentsTableTemplate"] as WpfDataTemplate;
                        DashboardDetailsOverlay.Visibility = Visibility.Visible;
                        break;
                }
            }
            catch (Exception ex)
            {
                WpfMessageBox.Show(
                    "حدث خطأ أثناء عرض تفاصيل لوحة المتابعة:\n" + ex.Message,
                    "لوحة المتابعة",
                    WpfMessageBoxButton.OK,
                    WpfMessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Besides hiding the overlay, it clears Content and ContentTemplate. This drops the host's
        /// reference to the collection and its generated visuals, so the next open starts from the
        /// newly chosen data and template.
        /// </summary>
        private void CloseDashboardDetails_Click(object sender, RoutedEventArgs e)
        {
            DashboardDetailsOverlay.Visibility = Visibility.Collapsed;
            DashboardDetailsContentHost.Content = null;
            DashboardDetailsContentHost.ContentTemplate = null;
            DashboardDetailsTitle.Text = string.Empty;
        }

        /// <summary>
        /// Runs the steps in a fixed order: permission check, row gathering, period label, save
        /// dialog, PDF build, existence check, then open and report. A cancelled dialog returns
        /// with no message. Every failure, including one from the PDF build, ends in a single error
        /// box.
        /// </summary>
        private async void ExportVisibleSessionsPdf_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!_canViewDashboard)
                {
                    WpfMessageBox.Show(
                        "ليست لديك صلاحية لتصدير جلسات لوحة المتابعة.",
                        "صلاحيات غير كافية",
                        WpfMessageBoxButton.OK,
                        WpfMessageBoxImage.Warning);
                    return;
                }

                // Uses the view-model collections exactly as they are now; nothing is reloaded
                // before exporting.
                var rows = GetAllVisibleSessionRows();

                if (rows.Count == 0)
                {
                    WpfMessageBox.Show(
                        "لا توجد جلسات أو متابعات معروضة حاليًا لتصديرها إلى PDF.",
                        "تصدير PDF",
                        WpfMessageBoxButton.OK,
                        WpfMessageBoxImage.Information);
                    return;
                }

                // One period label drives both the default file name and the PDF call, so the
                // suggested name and the report describe the same period.
                var periodLabel = GetCurrentSessionPeriodLabel();
                var requestedFileBaseName = BuildSessionExportFileBaseName("DashboardSessionsPdf", periodLabel);
                var savePath = PromptPdfSavePath(periodLabel, requestedFileBaseName);

                // Null or whitespace is how both prompt helpers signal a cancel or a dialog
                // failure, so either case ends the export quietly.
                if (string.IsNullOrWhiteSpace(savePath))
                    return;

                var exportedFilePath = await ExportSessionsPdfInternalAsync(rows, periodLabel, savePath);

                // Checks the path that was returned, not the one requested. An empty result or a
                // path with no file on disk is reported as a failed export, not as a success.
                if (string.IsNullOrWhiteSpace(exportedFilePath) || !File.Exists(exportedFilePath))
                {
                    WpfMessageBox.Show(
                        "تعذّر إنشاء ملف PDF للفترة المحددة. لم يتم العثور على الملف بعد انتهاء التصدير.",
                        "تصدير PDF",
                        WpfMessageBoxButton.OK,
                        WpfMessageBoxImage.Warning);
                    return;
                }

                OpenPathInShell(exportedFilePath);

                WpfMessageBox.Show(
                    $"تم إنشاء تقرير PDF للفترة المحددة بنجاح.\n\nعدد العناصر: {rows.Count}\nالملف: {exportedFilePath}",
                    "تصدير PDF",
                    WpfMessageBoxButton.OK,
                    WpfMessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                WpfMessageBox.Show(
                    "حدث خطأ أثناء تصدير تقرير PDF للفترة المحددة:\n" + ex.Message,
                    "خطأ",
                    WpfMessageBoxButton.OK,
                    WpfMessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Same gate and row gathering as the PDF export. Here the ICS text is built before the
        /// save dialog, so a cancel throws that work away. The file is written synchronously on the
        /// UI thread, and the only awaited step is the success dialog.
        /// </summary>
        private async void ExportVisibleSessionsCalendar_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!_canViewDashboard)
                {
                    WpfMessageBox.Show(
                        "ليست لديك صلاحية لتصدير جلسات لوحة المتابعة إلى التقويم.",
                        "صلاحيات غير كافية",
                        WpfMessageBoxButton.OK,
                        WpfMessageBoxImage.Warning);
                    return;
                }

                var rows = GetAllVisibleSessionRows();

                if (rows.Count == 0)
                {
                    WpfMessageBox.Show(
                        "لا توجد جلسات أو متابعات معروضة حاليًا لتصديرها إلى التقويم.",
                        "تصدير التقويم",
                        WpfMessageBoxButton.OK,
                        WpfMessageBoxImage.Information);
                    return;
                }

                var periodLabel = GetCurrentSessionPeriodLabel();
                var icsContent = BuildCalendarIcs(rows, periodLabel);
                var savePath = PromptCalendarSavePath(periodLabel);

                if (string.IsNullOrWhiteSpace(savePath))
                    return;

                // UTF8Encoding(false) writes UTF-8 without a byte-order mark. Overwriting an
                // existing file was already confirmed by the dialog's OverwritePrompt.
                File.WriteAllText(savePath, icsContent, new UTF8Encoding(false));

                // The folder opens before the success dialog, so choosing the folder action in
                // that dialog opens it a second time.
                ShowFileInExplorer(savePath);

                await ShowCalendarExportSuccessDialogAsync(savePath, rows.Count, periodLabel);
            }
            catch (Exception ex)
            {
                WpfMessageBox.Show(
                    "حدث خطأ أثناء تجهيز ملف التقويم للفترة المحددة:\n" + ex.Message,
                    "خطأ",
                    WpfMessageBoxButton.OK,
                    WpfMessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Returns the chosen path only when the dialog returns true and gives a non-blank name. On
        /// a cancel, or after showing an error when the dialog throws, it returns null, which
        /// callers treat as a cancel.
        /// </summary>
        private string? PromptPdfSavePath(string periodLabel, string defaultFileBaseName)
        {
            try
            {
                var dialog = new WpfSaveFileDialog
                {
                    Title = "اختر مكان حفظ ملف PDF",
                    Filter = "PDF Files (*.pdf)|*.pdf|All Files (*.*)|*.*",
                    DefaultExt = ".pdf",
                    AddExtension = true,
                    OverwritePrompt = true,
                    FileName = defaultFileBaseName + ".pdf",
                    InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
                };

                // ShowDialog returns bool?, and comparing it with true treats both false and null
                // as a cancel.
                var result = dialog.ShowDialog(Window.GetWindow(this)) == true;

                if (result && !string.IsNullOrWhiteSpace(dialog.FileName))
                    return dialog.FileName!;
            }
            catch (Exception ex)
            {
                WpfMessageBox.Show(
                    "حدث خطأ أثناء فتح نافذة اختيار مكان حفظ ملف PDF:\n" + ex.Message,
                    "حفظ ملف PDF",
                    WpfMessageBoxButton.OK,
                    WpfMessageBoxImage.Error);
            }

            return null;
        }

        /// <summary>
        /// Works like PromptPdfSavePath, but the default name is built here from the calendar
        /// prefix and the period label instead of being passed in.
        /// </summary>
        private string? PromptCalendarSavePath(string periodLabel)
        {
            try
            {
                var dialog = new WpfSaveFileDialog
                {
                    Title = "اختر مكان حفظ ملف التقويم",
                    Filter = "Calendar Files (*.ics)|*.ics|All Files (*.*)|*.*",
                    DefaultExt = ".ics",
                    AddExtension = true,
                    OverwritePrompt = true,
                    FileName = BuildSessionExportFileBaseName("DashboardSessionsCalendar", periodLabel) + ".ics",
                    InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
                };

                var result = dialog.ShowDialog(Window.GetWindow(this)) == true;

                if (result && !string.IsNullOrWhiteSpace(dialog.FileName))
                    return dialog.FileName!;
            }
            catch (Exception ex)
            {
                WpfMessageBox.Show(
                    "حدث خطأ أثناء فتح نافذة اختيار مكان حفظ ملف التقويم:\n" + ex.Message,
                    "حفظ ملف التقويم",
                    WpfMessageBoxButton.OK,
                    WpfMessageBoxImage.Error);
            }

            return null;
        }

        /// <summary>
        /// Checks again that the file exists, shows the modal result dialog, then acts on at most
        /// one requested action. Folder is tested first, then WhatsApp, then email, so if several
        /// flags are set only the first one counts. Closing the dialog without a choice does
        /// nothing.
        /// </summary>
        private async Task ShowCalendarExportSuccessDialogAsync(string calendarFilePath, int itemCount, string periodLabel)
        {
            try
            {
                // The file could have been moved or deleted between writing it and this check; in
                // that case no dialog is shown.
                if (!File.Exists(calendarFilePath))
                {
                    WpfMessageBox.Show(
                        "تعذّر العثور على ملف التقويم بعد إنشائه.",
                        "تصدير التقويم",
                        WpfMessageBoxButton.OK,
                        WpfMessageBoxImage.Warning);
                    return;
                }

                var owner = Window.GetWindow(this);
                var dialog = new CalendarExportSuccessDialog(calendarFilePath, itemCount, periodLabel);

                // An owner is set only when the control is inside a window. Owned, the dialog
                // stays above that window; otherwise it opens without an owner.
                if (owner != null)
                    dialog.Owner = owner;

                dialog.ShowDialog();

                if (dialog.OpenFolderRequested)
                {
                    ShowFileInExplorer(calendarFilePath);
                    return;
                }

                if (dialog.OpenWhatsAppRequested)
                {
                    await SendCalendarFileToCurrentUserWhatsAppAsync(calendarFilePath, itemCount, periodLabel);
                    return;
                }

                if (dialog.OpenEmailRequested)
                {
                    await SendCalendarFileToCurrentUserEmailAsync(calendarFilePath, itemCount, periodLabel);
                    return;
                }
            }
            catch (Exception ex)
            {
                WpfMessageBox.Show(
                    "حدث خطأ أثناء عرض نافذة تصدير ملف التقويم:\n" + ex.Message,
                    "تصدير التقويم",
                    WpfMessageBoxButton.OK,
                    WpfMessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Prefers the database row for the signed-in user. It is read without change tracking and
        /// with global query filters bypassed, so a row those filters would hide is still found. If
        /// no row matches, it falls back to the auth snapshot with empty email and phone. It
        /// returns null when there is no user or when the id is not positive; any exception
        /// propagates to the caller, so a database failure is not reported as a missing user.
        /// </summary>
        private async Task<CurrentUserContactInfo?> GetCurrentUserContactInfoAsync()
        {
            try
            {
                var auth = AuthService.GetCurrentUser();

                if (auth == null || auth.UserId <= 0)
                    return null;

                // A new context is created for each call and disposed when the method exits,
                // through the using declaration.
                using var db = AppDbContextFactory.CreateDbContext();

                var user = await db.Users
                    .AsNoTracking()
                    .IgnoreQueryFilters()
                    .FirstOrDefaultAsync(u => u.Id == auth.UserId);

                if (user != null)
                {
                    return new CurrentUserContactInfo
                    {
                        UserId = user.Id,
                        Username = user.Username ?? string.Empty,
                        FullName = user.FullName ?? string.Empty,
                        Email = user.Email ?? string.Empty,
                        Phone = user.Phone ?? string.Empty
                    };
                }

                // Because the fallback leaves email and phone empty, both send paths stop at their
                // "no registered contact" messages.
                return new CurrentUserContactInfo
                {
                    UserId = auth.UserId,
                    Username = auth.Username ?? string.Empty,
                    FullName = auth.FullName ?? string.Empty,
                    Email = string.Empty,
                    Phone = string.Empty
                };
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Sends only to the current user's own stored address, with an empty CC list. Each check
        /// shows its own message and stops. The mail opens only when the file exists, the user
        /// resolves, the email is not blank and the attachment step reports success.
        /// </summary>
        private async Task SendCalendarFileToCurrentUserEmailAsync(string calendarFilePath, int itemCount, string periodLabel)
        {
            try
            {
                if (!File.Exists(calendarFilePath))
                {
                    WpfMessageBox.Show(
                        "تعذّر العثور على ملف التقويم لإرفاقه بالبريد الإلكتروني.",
                        "إرسال ملف التقويم",
                        WpfMessageBoxButton.OK,
                        WpfMessageBoxImage.Warning);
                    return;
                }

                var currentUser = await GetCurrentUserContactInfoAsync();

                if (currentUser == null)
                {
                    WpfMessageBox.Show(
                        "تعذّر تحديد المستخدم الحالي لإرسال ملف التقويم.",
                        "إرسال ملف التقويم",
                        WpfMessageBoxButton.OK,
                        WpfMessageBoxImage.Warning);
                    return;
                }

                if (string.IsNullOrWhiteSpace(currentUser.Email))
                {
                    WpfMessageBox.Show(
                        "لا يوجد بريد إلكتروني مسجل للمستخدم الحالي.",
                        "إرسال ملف التقويم",
                        WpfMessageBoxButton.OK,
                        WpfMessageBoxImage.Information);
                    return;
                }

                // Its properties are then set through helpers that take member names as strings.
                // To, Cc, Subject, Body and Attachments must therefore match members of
                // EmailCompositionRequest, and the compiler does not check them.
                var emailRequest = Activator.CreateInstance(
                    typeof(EmailCompositionRequest)) as EmailCompositionRequest;

                if (emailRequest == null)
                {
                    WpfMessageBox.Show(
                        "تعذّر تجهيز طلب البريد الإلكتروني.",
                        "إرسال ملف التقويم",
                        WpfMessageBoxButton.OK,
                        WpfMessageBoxImage.Warning);
                    return;
                }

                SetStringCollectionProperty(emailRequest, "To", new[] { currentUser.Email });
                SetStringCollectionProperty(emailRequest, "Cc", Array.Empty<string>());

                SetObjectPropertyIfExists(emailRequest, "Subject",
                    $"ملف تقويم جلسات لوحة المتابعة - {periodLabel}");

                SetObjectPropertyIfExists(emailRequest, "Body",
                    "السلام عليكم ورحمة الله وبركاته،" + Environment.NewLine + Environment.NewLine +
                    $"أرفق لكم ملف التقويم الخاص بجلسات لوحة المتابعة للفترة المحددة ({periodLabel}).{Environment.NewLine}" +
                    $"عدد العناصر: {itemCount}{Environment.NewLine}" + Environment.NewLine +
                    "مع خالص التحية،");

                // Only this step's boolean result is checked. A false result stops the flow before
                // any mail window opens.
                var attached = AddFileAttachmentToEmailRequest(
                    emailRequest,
                    "Attachments",
                    calendarFilePath,
                    "text/calendar");

                if (!attached)
                {
                    WpfMessageBox.Show(
                        "تعذّر إرفاق ملف التقويم بالبريد الإلكتروني.",
                        "إرسال ملف التقويم",
                        WpfMessageBoxButton.OK,
                        WpfMessageBoxImage.Warning);
                    return;
                }

                OpenEmailInOutlook(emailRequest);
            }
            catch (Exception ex)
            {
                WpfMessageBox.Show(
                    "حدث خطأ أثناء فتح البريد الإلكتروني للمستخدم الحالي:\n" + ex.Message,
                    "خطأ",
                    WpfMessageBoxButton.OK,
                    WpfMessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The calendar file is not attached here. The folder holding it is opened, and the message
        /// passed to WhatsApp tells the user to attach the file from there, so both steps need the
        /// same file path.
        /// </summary>
        private async Task SendCalendarFileToCurrentUserWhatsAppAsync(string calendarFilePath, int itemCount, string periodLabel)
        {
            try
            {
                if (!File.Exists(calendarFilePath))
                {
                    WpfMessageBox.Show(
                        "تعذّر العثور على ملف التقويم لإرساله عبر واتساب.",
                        "إرسال ملف التقويم",
                        WpfMessageBoxButton.OK,
                        WpfMessageBoxImage.Warning);
                    return;
                }

                var currentUser = await GetCurrentUserContactInfoAsync();

                if (currentUser == null)
                {
                    WpfMessageBox.Show(
                        "تعذّر تحديد المستخدم الحالي لإرسال ملف التقويم.",
                        "إرسال ملف التقويم",
                        WpfMessageBoxButton.OK,
                        WpfMessageBoxImage.Warning);
                    return;
                }

                // The phone number is checked only for blank text here; its format is passed on
                // unchanged.
                if (string.IsNullOrWhiteSpace(currentUser.Phone))
                {
                    WpfMessageBox.Show(
                        "لا يوجد رقم جوال مسجل للمستخدم الحالي.",
                        "إرسال ملف التقويم",
                        WpfMessageBoxButton.OK,
                        WpfMessageBoxImage.Information);
                    return;
                }

                // Only the bare file name goes into the message, so the message does not reveal
                // the full folder path.
                var fileName = System.IO.Path.GetFileName(calendarFilePath);

                var sb = new StringBuilder();
                sb.AppendLine("السلام عليكم ورحمة الله وبركاته،");
                sb.AppendLine();
                sb.AppendLine($"هذا ملف التقويم الخاص بجلسات لوحة المتابعة للفترة ({periodLabel}).");
                sb.AppendLine($"عدد العناصر: {itemCount}");
                sb.AppendLine($"اسم الملف: {fileName}");
                sb.AppendLine();
                sb.AppendLine("تم حفظ الملف في المكان الذي اخترته، وتم فتح المجلد مباشرة لتتمكن من إرفاقه بسرعة داخل واتساب.");
                sb.AppendLine();
                sb.AppendLine("مع خالص التحية،");

                // The folder opens before WhatsApp, so it is already on screen when the chat
                // appears, as the message text says.
                ShowFileInExplorer(calendarFilePath);
                OpenWhatsAppByPhone(currentUser.Phone!, sb.ToString());
            }
            catch (Exception ex)
            {
                WpfMessageBox.Show(
                    "حدث خطأ أثناء فتح واتساب للمستخدم الحالي:\n" + ex.Message,
                    "خطأ",
                    WpfMessageBoxButton.OK,
                    WpfMessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Gathers rows from the three session collections in this order: urgent follow-ups,
        /// today's sessions, upcoming sessions. Both export paths use this one list, so the PDF and
        /// the calendar always hold the same items.
        /// </summary>
        private List<DashboardSessionExportRow> GetAllVisibleSessionRows()
        {
            var rows = new List<DashboardSessionExportRow>();
            // One case-insensitive set is shared by all three calls, so keys collected from an
            // earlier group are visible to later ones. The call order therefore decides which
            // group an item shared between groups is counted under.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            AppendSessionRows(_viewModel.SessionsActionRequired, "متابعات عاجلة", rows, seen);
            AppendSessionRows(_viewModel.SessionsToday, "جلسات اليوم", rows, seen);
            AppendSessionRows(_viewModel.SessionsUpcoming, "الجلسات القادمة", rows, seen);

            return rows;
        }
    }
}
