/*
 * Handles the dashboard's card actions. Each click handler reads the clicked row from its
 * DataContext, pulls case, session or transaction ids from it by property name, and asks
 * MainWindow to show the matching record in the legal transactions tab. Navigation selects that
 * tab at once and queues the actual open on the dispatcher; government-transaction opens are
 * retried up to eight more times while the tab's content is still being built. Pending
 * expense-voucher alerts share one snooze deadline field and one timer: snoozing hides the gate,
 * and the timer shows it again once the deadline passes if alerts remain. Struck-out case
 * follow-up changes are saved through a fresh database context after status and permission checks,
 * then the view model is refreshed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.EntityFrameworkCore;
using IxreNor.ViewModels;
using IxreNor.Views.Dialogs;

namespace IxreNor.Views
{
    public partial class DashboardTab
    {
        /// <summary>
        /// Saves hide, snooze and reason for one struck-out case, then reloads the dashboard.
        /// Failures are thrown as exceptions rather than shown here, so the caller decides how to
        /// present them. The checks run in a fixed order: existence, then status, then permission.
        /// A missing case therefore never reaches the permission query, and nothing is modified
        /// until all three pass.
        /// </summary>
        private async Task UpdateStruckOutCaseFollowUpAsync(int caseId, DateTime? snoozedUntil, bool hide, string reason)
        {
            // The case is loaded tracked, with no AsNoTracking, so the property edits below are
            // picked up by SaveChangesAsync on this same context.
            using var db = Infrastructure.AppDbContextFactory.CreateDbContext();

            var legalCase = await db.LegalCases
                .FirstOrDefaultAsync(c => c.Id == caseId);

            // An unknown id ends the call with InvalidOperationException before any change or
            // refresh happens.
            if (legalCase == null)
                throw new InvalidOperationException("تعذّر العثور على القضية المطلوبة.");

            // Only StruckOut cases may be hidden or snoozed through this path. Any other status is
            // rejected before a field is touched.
            if (legalCase.Status != Entities.LegalCaseStatus.StruckOut)
                throw new InvalidOperationException("هذا الإجراء مخصص للقضايا المشطوبة فقط.");

            // The same context is passed in so the co-lawyer lookup inside the permission check
            // does not open a second one.
            if (!await CanModifyLegalCaseFollowUpAsync(db, legalCase))
                throw new UnauthorizedAccessException("ليس لديك صلاحية تعديل متابعة هذه القضية.");

            // Hiding takes precedence over snoozing: when hide is true the snooze date is cleared.
            // Otherwise only the date part is stored, so a snooze value at 14:30 is saved as
            // midnight of that same day, and a null snooze stays null.
            legalCase.IsFollowUpHidden = hide;
            legalCase.FollowUpSnoozedUntil = hide ? null : snoozedUntil?.Date;
            // Blank or whitespace-only reasons are stored as null. Other reasons are trimmed, so "
            // note " is saved as "note".
            legalCase.FollowUpHiddenReason = string.IsNullOrWhiteSpace(reason) ? null : reason.Trim();

            await db.SaveChangesAsync();

            // The refresh runs only after a successful save, so the dashboard lists re-read the
            // new hidden or snoozed state.
            await _viewModel.RefreshAsync();
        }

        /// <summary>
        /// Grants access in order of cost: in-memory flags and roles first, then direct ownership,
        /// then team membership, and only then a database query. A null current user always gets
        /// false.
        /// </summary>
        private static async Task<bool> CanModifyLegalCaseFollowUpAsync(Infrastructure.AppDbContext db, Entities.LegalCase legalCase)
        {
            var auth = Services.AuthService.GetCurrentUser();

            if (auth == null)
                return false;

            if (auth.IsSystem || auth.IsAdmin || auth.CanEditAll || auth.HasRole("sysadmin") || auth.HasRole("admin"))
                return true;

            // The UserId > 0 guard keeps an unset id of 0 from matching a case whose lawyer or
            // creator id is also 0.
            if (auth.UserId > 0 && (legalCase.PrimaryLawyerUserId == auth.UserId || legalCase.CreatedByUserId == auth.UserId))
                return true;

            // Team membership is checked only against PrimaryLawyerUserId. A case merely created
            // by a team member does not qualify through this step.
            if (auth.MyTeamMemberIds != null && auth.MyTeamMemberIds.Contains(legalCase.PrimaryLawyerUserId))
                return true;

            // This is the last resort: the user is registered as a co-lawyer on the case's
            // customer. Any failure of this query is treated as no permission instead of surfacing
            // an error.
            try
            {
                return await db.Set<Entities.CustomerCoLawyer>()
                    .AsNoTracking()
                    .AnyAsync(c => c.CustomerId == legalCase.CustomerId && c.UserId == auth.UserId);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The button's DataContext is the list row. OpenDashboardCaseRow does the id extraction,
        /// navigation and user messages; this handler only supplies the texts and passes false, so
        /// no follow-up dialog is shown.
        /// </summary>
        private void OpenPendingSessionUpdate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var row = (sender as FrameworkElement)?.DataContext;

                OpenDashboardCaseRow(
                    row,
                    showRegisteredCaseDialog: false,
                    nullRowMessage: "تعذّر تحديد الجلسة المتأخرة المطلوب فتح قضيتها.",
                    openFailedMessage: "تعذّر فتح القضية من تبويب القضايا لتحديث الجلسة.\nيرجى فتح تبويب القضايا يدويًا ثم المحاولة مرة أخرى.");
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "حدث خطأ أثناء فتح القضية لتحديث الجلسة: " + ex.Message,
                    "خطأ",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                // CloseParentToggleButton sits in finally so it runs after success, after
                // OpenDashboardCaseRow's own early returns, and after an exception alike.
                CloseParentToggleButton(sender);
            }
        }

        /// <summary>
        /// Follows the same flow as the pending-session handler, with messages worded for the admin
        /// alert card.
        /// </summary>
        private void OpenAdminPendingSessionAlert_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var row = (sender as FrameworkElement)?.DataContext;

                OpenDashboardCaseRow(
                    row,
                    showRegisteredCaseDialog: false,
                    nullRowMessage: "تعذّر تحديد التنبيه الإداري المطلوب فتح قضيته.",
                    openFailedMessage: "تعذّر فتح القضية من تبويب القضايا لمراجعة التنبيه الإداري.\nيرجى فتح تبويب القضايا يدويًا ثم المحاولة مرة أخرى.");
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "حدث خطأ أثناء فتح القضية من التنبيه الإداري: " + ex.Message,
                    "خطأ",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                CloseParentToggleButton(sender);
            }
        }

        /// <summary>
        /// Follows the same flow as the pending-session handler, with messages worded for the
        /// workflow follow-up card.
        /// </summary>
        private void OpenCaseWorkflowFollowUp_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var row = (sender as FrameworkElement)?.DataContext;

                OpenDashboardCaseRow(
                    row,
                    showRegisteredCaseDialog: false,
                    nullRowMessage: "تعذّر تحديد القضية المطلوب استكمال متابعتها.",
                    openFailedMessage: "تعذّر فتح القضية من تبويب القضايا لاستكمال المتابعة.\nيرجى فتح تبويب القضايا يدويًا ثم المحاولة مرة أخرى.");
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "حدث خطأ أثناء فتح القضية من بطاقة المتابعة: " + ex.Message,
                    "خطأ",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                CloseParentToggleButton(sender);
            }
        }

        /// <summary>
        /// Unlike the case handlers, this row carries a government transaction id, and navigation
        /// targets the government transaction view rather than a case.
        /// </summary>
        private void OpenGovernmentTransactionFollowUp_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var row = (sender as FrameworkElement)?.DataContext;
                // Rows from different lists expose the id under different names, so several
                // candidate names are passed. A result of zero or less is treated below as "no
                // usable id".
                var transactionId = TryGetIntProperty(
                    row,
                    "GovernmentTransactionId",
                    "TransactionId",
                    "Id");

                if (transactionId <= 0)
                {
                    MessageBox.Show(
                        "تعذّر تحديد المعاملة الحكومية المطلوب فتحها.",
                        "تنبيه",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                // True here only means the tab was selected and the open was queued. Failures
                // inside the queued work are retried silently and never reach this warning.
                if (!OpenGovernmentTransactionInUi(transactionId))
                {
                    MessageBox.Show(
                        "تعذّر فتح المعاملة الحكومية من تبويب المعاملات القانونية.\nيرجى فتح التبويب يدويًا ثم المحاولة مرة أخرى.",
                        "المعاملات الحكومية",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "حدث خطأ أثناء فتح المعاملة الحكومية: " + ex.Message,
                    "خطأ",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                CloseParentToggleButton(sender);
            }
        }

        private void OpenAppealDeadlineFollowUp_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var row = (sender as FrameworkElement)?.DataContext;

                OpenDashboardCaseRow(
                    row,
                    showRegisteredCaseDialog: false,
                    nullRowMessage: "تعذّر تحديد بطاقة الاستئناف أو الطعن المطلوب استكمالها.",
                    openFailedMessage: "تعذّر فتح القضية من تبويب القضايا لاستكمال الاستئناف أو الطعن.\nيرجى فتح تبويب القضايا يدويًا ثم المحاولة مرة أخرى.");
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "حدث خطأ أثناء فتح القضية من بطاقة الاستئناف/الطعن: " + ex.Message,
                    "خطأ",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                CloseParentToggleButton(sender);
            }
        }

        /// <summary>
        /// Opens the expense vouchers screen from an alert card. OpenExpenseVouchersInUi also hides
        /// the gate before navigating, so a successful open leaves the gate closed.
        /// </summary>
        private void OpenPendingExpenseVoucherAlert_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!OpenExpenseVouchersInUi())
                {
                    MessageBox.Show(
                        "تعذّر فتح شاشة سندات الصرف.\nيرجى فتح تبويب المالية أو سندات الصرف يدويًا ثم المحاولة مرة أخرى.",
                        "سندات الصرف",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "حدث خطأ أثناء فتح شاشة سندات الصرف:\n" + ex.Message,
                    "خطأ",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                CloseParentToggleButton(sender);
            }
        }

        /// <summary>
        /// Performs the same action as the alert-card handler, bound to the gate's own button, with
        /// identical messages.
        /// </summary>
        private void OpenPendingExpenseVouchersGate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!OpenExpenseVouchersInUi())
                {
                    MessageBox.Show(
                        "تعذّر فتح شاشة سندات الصرف.\nيرجى فتح تبويب المالية أو سندات الصرف يدويًا ثم المحاولة مرة أخرى.",
                        "سندات الصرف",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "حدث خطأ أثناء فتح شاشة سندات الصرف:\n" + ex.Message,
                    "خطأ",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                CloseParentToggleButton(sender);
            }
        }

        /// <summary>
        /// Returns early when no alerts are pending, so an empty alert list never sets a deadline
        /// or starts the timer.
        /// </summary>
        private void SnoozePendingExpenseVouchers15Minutes_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!HasPendingExpenseVoucherAlerts())
                    return;

                var now = GetKsaNowLocal();
                // Snoozes stack. If a snooze is still running, the 15 minutes are added to its
                // end; otherwise they are added to now. Example: at 10:00 with a deadline of 10:05
                // the new deadline is 10:20, and with a deadline of 09:50 it is 10:15.
                var baseTime = _pendingExpenseVouchersSnoozedUntilLocal.HasValue && _pendingExpenseVouchersSnoozedUntilLocal.Value > now
                    ? _pendingExpenseVouchersSnoozedUntilLocal.Value
                    : now;

                _pendingExpenseVouchersSnoozedUntilLocal = baseTime.AddMinutes(15);
                // The gate is hidden immediately; only the timer tick brings it back.
                SetPendingExpenseVoucherGateVisible(false);

                // The timer is started only when it is not already running. Each tick compares
                // against the deadline field, so extending the deadline needs no change to the
                // timer.
                if (!_pendingExpenseVouchersGateSnoozeTimer.IsEnabled)
                    _pendingExpenseVouchersGateSnoozeTimer.Start();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "حدث خطأ أثناء تأجيل تنبيه سندات الصرف:\n" + ex.Message,
                    "خطأ",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                CloseParentToggleButton(sender);
            }
        }

        /// <summary>
        /// Polls the snooze deadline on each tick. Because the deadline is checked only on ticks,
        /// the gate can reappear up to one tick interval after the deadline passes. Errors are
        /// swallowed so a tick never breaks the screen.
        /// </summary>
        private void PendingExpenseVouchersGateSnoozeTimer_Tick(object? sender, EventArgs e)
        {
            try
            {
                // A cleared deadline leaves nothing to wait for, so the timer stops itself.
                if (!_pendingExpenseVouchersSnoozedUntilLocal.HasValue)
                {
                    _pendingExpenseVouchersGateSnoozeTimer.Stop();
                    return;
                }

                // Uses the same GetKsaNowLocal clock as the snooze handler, so the deadline and
                // the current time are compared on one basis.
                if (_pendingExpenseVouchersSnoozedUntilLocal.Value > GetKsaNowLocal())
                    return;

                // The deadline is cleared and the timer stopped before the gate is re-shown. A
                // later snooze then counts from now rather than from a deadline that has already
                // passed.
                _pendingExpenseVouchersSnoozedUntilLocal = null;
                _pendingExpenseVouchersGateSnoozeTimer.Stop();

                // The gate returns only if alerts are still pending. If they were handled during
                // the snooze, it stays hidden.
                if (HasPendingExpenseVoucherAlerts())
                    SetPendingExpenseVoucherGateVisible(true);
            }
            catch
            {
                // لا تعطّل الشاشة إذا تعذر تحديث التنبيه تلقائيًا.
            }
        }

        /// <summary>
        /// Finds the MainWindow either as the application's main window or among its open windows.
        /// Returns false instead of throwing when none is found or the call fails.
        /// </summary>
        private bool OpenExpenseVouchersInUi()
        {
            try
            {
                var main = (Application.Current?.MainWindow as MainWindow)
                    ?? Application.Current?.Windows?.OfType<MainWindow>().FirstOrDefault();

                if (main == null)
                    return false;

                // The gate is hidden before navigation, so it stays hidden even when
                // OpenExpenseVouchersList returns false.
                SetPendingExpenseVoucherGateVisible(false);

                return main.OpenExpenseVouchersList();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the view model by reflection. A public count property is preferred, and the alert
        /// list itself is checked next. Any exception, or the absence of both properties, counts as
        /// "no alerts".
        /// </summary>
        private bool HasPendingExpenseVoucherAlerts()
        {
            try
            {
                var countProp = _viewModel.GetType().GetProperty(
                    "AdminPendingExpenseVoucherAlertsCount",
                    BindingFlags.Instance | BindingFlags.Public);

                if (countProp != null)
                {
                    var value = countProp.GetValue(_viewModel);

                    // Only int and long counts are understood. A count of any other type falls
                    // through to the list check, while an int count of 0 returns false without
                    // looking at the list.
                    if (value is int count)
                        return count > 0;

                    if (value is long longCount)
                        return longCount > 0;
                }

                var listProp = _viewModel.GetType().GetProperty(
                    "AdminPendingExpenseVoucherAlerts",
                    BindingFlags.Instance | BindingFlags.Public);

                if (listProp != null)
                {
                    var value = listProp.GetValue(_viewModel);

                    // ICollection supplies Count without enumerating. A plain IEnumerable is
                    // probed by fetching only its first element, and an empty one falls through to
                    // false.
                    if (value is System.Collections.ICollection collection)
                        return collection.Count > 0;

                    if (value is System.Collections.IEnumerable enumerable)
                    {
                        foreach (var _ in enumerable)
                            return true;
                    }
                }
            }
            catch
            {
                // fallback below
            }

            return false;
        }

        /// <summary>
        /// Writes the gate visibility flag by reflection. A missing or read-only property, or a
        /// setter that throws, leaves the view unchanged without reporting an error.
        /// </summary>
        private void SetPendingExpenseVoucherGateVisible(bool value)
        {
            try
            {
                var prop = _viewModel.GetType().GetProperty(
                    "IsPendingExpenseVouchersGateVisible",
                    BindingFlags.Instance | BindingFlags.Public);

                if (prop != null && prop.CanWrite)
                    prop.SetValue(_viewModel, value);
            }
            catch
            {
                // no-op
            }
        }

        /// <summary>
        /// Clock for the snooze deadline: UtcNow converted to the Windows "Arab Standard Time"
        /// zone. If that zone cannot be found or the conversion fails, the fallback adds a fixed
        /// three hours to UTC.
        /// </summary>
        private static DateTime GetKsaNowLocal()
        {
            try
            {
                var ksaTimeZone = TimeZoneInfo.FindSystemTimeZoneById("Arab Standard Time");
                return TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, ksaTimeZone);
            }
            catch
            {
                return DateTime.UtcNow.AddHours(3);
            }
        }

        /// <summary>
        /// Shared path for every case card. It validates the row, extracts the case and session
        /// ids, prefers the session-update open when a session id exists, falls back to a plain
        /// case open, and warns with the caller's message if both fail.
        /// </summary>
        private void OpenDashboardCaseRow(
            object? rowObj,
            bool showRegisteredCaseDialog,
            string nullRowMessage,
            string openFailedMessage)
        {
            if (rowObj == null)
            {
                MessageBox.Show(
                    nullRowMessage,
                    "تنبيه",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // Each flag is read directly when the row is an UpcomingSessionItem, and otherwise by
            // property name, so other row types also work. The flags only choose the message text
            // below and whether the deferred dialog may appear.
            var isRegisteredCaseFollowUp =
                (rowObj is UpcomingSessionItem rowItem && rowItem.IsRegisteredCaseFollowUp) ||
                TryGetBoolProperty(rowObj, "IsRegisteredCaseFollowUp");

            var isStruckOutCaseFollowUp =
                (rowObj is UpcomingSessionItem struckOutRowItem && struckOutRowItem.IsStruckOutCaseFollowUp) ||
                TryGetBoolProperty(rowObj, "IsStruckOutCaseFollowUp");


            // Uses the same name-based lookup as for transactions. A session id of zero or less
            // means the row has no session to target.
            var caseId = TryGetIntProperty(rowObj, "LegalCaseId", "CaseId", "Id");
            var sessionId = TryGetIntProperty(
                rowObj,
                "SessionId",
                "LegalCaseSessionId");

            // The message wording follows the row kind: registered-case follow-up is checked
            // first, then struck-out follow-up, and otherwise the generic text is used.
            if (caseId <= 0)
            {
                MessageBox.Show(
                    isRegisteredCaseFollowUp
                        ? "تعذّر تحديد القضية المطلوب استكمالها."
                        : isStruckOutCaseFollowUp
                            ? "تعذّر تحديد القضية المشطوبة المطلوب متابعتها."
                            : "تعذّر تحديد رقم القضية.",
                    "تنبيه",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            var opened = false;

            // Example: caseId 42 with sessionId 9 tries the session-update open first, and if that
            // reports false, the plain open of case 42 runs. With sessionId 0, only the plain open
            // runs.
            if (sessionId > 0)
                opened = OpenCaseForSessionUpdateInUi(caseId, sessionId);

            if (!opened)
                opened = OpenCaseInUi(caseId);

            if (!opened)
            {
                MessageBox.Show(
                    openFailedMessage,
                    "فتح القضية",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // The confirmation dialog needs both the caller's opt-in and a registered-case row.
            // Every handler in this file passes false.
            if (showRegisteredCaseDialog && isRegisteredCaseFollowUp)
                ShowCaseFollowUpOpenedDialogDeferred(caseId);
        }

        private void ShowCaseFollowUpOpenedDialogDeferred(int caseId)
        {
            try
            {
                // نعرض الحوار بعد فتح/اختيار القضايا وترتيب الشاشة، حتى لا يحجب عملية الفتح الداخلي.
                Dispatcher.BeginInvoke(
                    DispatcherPriority.ContextIdle,
                    new Action(() => ShowCaseFollowUpOpenedDialog(caseId)));
            }
            catch
            {
                // If queuing on the dispatcher fails, the dialog is shown right away instead of
                // being dropped.
                ShowCaseFollowUpOpenedDialog(caseId);
            }
        }

        /// <summary>
        /// Builds a message that includes the case's internal id and tries three ways to show it: a
        /// writable Message property on the dialog, the same property on its DataContext, or a
        /// plain MessageBox. Any error on the first two paths also falls back to the MessageBox.
        /// </summary>
        private void ShowCaseFollowUpOpenedDialog(int caseId)
        {
            try
            {
                var message =
                    "تم فتح القضية المسجلة بنجاح." + Environment.NewLine + Environment.NewLine +
                    "يمكنك الآن استكمال بياناتها وإضافة الجلسة الأولى." + Environment.NewLine +
                    "بعد حفظ الجلسة الأولى سيتم تحويل حالة القضية تلقائيًا إلى مفتوحة." + Environment.NewLine + Environment.NewLine +
                    $"رقم القضية الداخلي: {caseId}";

                try
                {
                    // The owner is set only when this tab is hosted in a window, keeping the modal
                    // dialog attached to it.
                    var owner = Window.GetWindow(this);
                    var dialog = new CaseFollowUpOpenedDialog();

                    if (owner != null)
                        dialog.Owner = owner;

                    var messageProp = dialog.GetType().GetProperty(
                        "Message",
                        BindingFlags.Public | BindingFlags.Instance);

                    if (messageProp != null && messageProp.CanWrite)
                    {
                        messageProp.SetValue(dialog, message);
                        dialog.ShowDialog();
                        return;
                    }

                    // When the dialog itself exposes no writable Message, the text goes to its
                    // DataContext instead. A null DataContext skips straight to the MessageBox.
                    var dialogData = dialog.DataContext;
                    if (dialogData != null)
                    {
                        var dataMessageProp = dialogData.GetType().GetProperty(
                            "Message",
                            BindingFlags.Public | BindingFlags.Instance);

                        if (dataMessageProp != null && dataMessageProp.CanWrite)
                        {
                            dataMessageProp.SetValue(dialogData, message);
                            dialog.ShowDialog();
                            return;
                        }
                    }

                    MessageBox.Show(
                        message,
                        "استكمال القضية",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
                catch
                {
                    MessageBox.Show(
                        message,
                        "استكمال القضية",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
            }
            catch (Exception)
            {
                // لا نمنع الموظف من استكمال الجلسة لو نافذة التنبيه تعذر عرضها.
            }
        }

        /// <summary>
        /// Selects the legal transactions tab at once, then queues the transaction open. Returns
        /// true as soon as the work is queued, and false if any lookup fails or throws first.
        /// </summary>
        private bool OpenGovernmentTransactionInUi(int transactionId)
        {
            try
            {
                if (transactionId <= 0)
                    return false;

                var main = Application.Current?.MainWindow as MainWindow
                    ?? Application.Current?.Windows?.OfType<MainWindow>().FirstOrDefault();

                if (main == null)
                    return false;

                var mainTabs = main.FindName("MainTabs") as TabControl;
                if (mainTabs == null)
                    return false;

                // The tab is found by its x:Name first. Failing that, the tabs are scanned by
                // content and header.
                var legalTransactionsTabItem =
                    (main.FindName("LegalTransactionsTabItem") as TabItem)
                    ?? FindLegalTransactionsTabItem(mainTabs);

                if (legalTransactionsTabItem == null)
                    return false;

                mainTabs.SelectedItem = legalTransactionsTabItem;

                // نرحّل بقيّة العمل إلى Dispatcher لضمان أن تبويب المعاملات القانونية أصبح مرئيًا
                // قبل محاولة استدعاء شاشة المعاملات الحكومية داخله.
                BeginOpenGovernmentTransactionInLegalTransactionsTab(main, transactionId);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Uses the same navigation as the government-transaction path, but for a case. It passes
        /// null as the session id, which is what separates it from OpenCaseForSessionUpdateInUi.
        /// </summary>
        private bool OpenCaseInUi(int caseId)
        {
            try
            {
                if (caseId <= 0)
                    return false;

                var main = Application.Current?.MainWindow as MainWindow
                    ?? Application.Current?.Windows?.OfType<MainWindow>().FirstOrDefault();

                if (main == null)
                    return false;

                var mainTabs = main.FindName("MainTabs") as TabControl;
                if (mainTabs == null)
                    return false;

                var legalTransactionsTabItem =
                    (main.FindName("LegalTransactionsTabItem") as TabItem)
                    ?? FindLegalTransactionsTabItem(mainTabs);

                if (legalTransactionsTabItem == null)
                    return false;

                mainTabs.SelectedItem = legalTransactionsTabItem;

                // نرحّل بقيّة العمل إلى Dispatcher لضمان أن تبويب القضايا أصبح مرئيًا
                // قبل محاولة استدعاء شاشة القضايا داخله.
                BeginOpenCaseInLegalTransactionsTab(main, caseId, null);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Entry point for the queued transaction open; the attempt counter starts at zero.
        /// </summary>
        private static void BeginOpenGovernmentTransactionInLegalTransactionsTab(
            MainWindow main,
            int transactionId)
        {
            ScheduleOpenGovernmentTransactionInLegalTransactionsTab(main, transactionId, 0);
        }

        /// <summary>
        /// Each attempt re-resolves the tab and view on the dispatcher. The first attempt runs at
        /// Loaded priority and later ones at the lower ContextIdle, giving layout and lazy creation
        /// time to finish between tries.
        /// </summary>
        private static void ScheduleOpenGovernmentTransactionInLegalTransactionsTab(
            MainWindow main,
            int transactionId,
            int attempt)
        {
            try
            {
                if (main == null || transactionId <= 0)
                    return;

                main.Dispatcher.BeginInvoke(
                    attempt == 0 ? DispatcherPriority.Loaded : DispatcherPriority.ContextIdle,
                    new Action(() =>
                    {
                        try
                        {
                            var mainTabs = main.FindName("MainTabs") as TabControl;
                            if (mainTabs == null)
                            {
                                RetryOpenGovernmentTransactionInLegalTransactionsTab(
                                    main,
                                    transactionId,
                                    attempt,
                                    maxAttempts: 8);
                                return;
                            }

                            var legalTransactionsTabItem =
                                (main.FindName("LegalTransactionsTabItem") as TabItem)
                                ?? FindLegalTransactionsTabItem(mainTabs);

                            if (legalTransactionsTabItem == null)
                            {
                                RetryOpenGovernmentTransactionInLegalTransactionsTab(
                                    main,
                                    transactionId,
                                    attempt,
                                    maxAttempts: 8);
                                return;
                            }

                            // Reselected inside the queued work in case the selection changed
                            // between queuing and running.
                            mainTabs.SelectedItem = legalTransactionsTabItem;

                            // تهيئة Lazy-load إن وُجدت. ليست شرطًا مانعًا إذا لم تكن الدالة متاحة.
                            try
                            {
                                // Looked up as a non-public instance method; when it is absent,
                                // the null-conditional skips Invoke.
                                main.GetType()
                                    .GetMethod("EnsureLegalTransactionsTabCreated", BindingFlags.Instance | BindingFlags.NonPublic)
                                    ?.Invoke(main, null);
                            }
                            catch
                            {
                                // لا نمنع فتح القسم إذا لم تكن آلية الـ Lazy-load الخاصة بالشاشة الرئيسية موجودة.
                            }

                            try
                            {
                                // Forces layout so the tab's content is measured and arranged
                                // before the view is searched for.
                                mainTabs.UpdateLayout();
                                main.UpdateLayout();
                            }
                            catch
                            {
                                // لا فائدة من منع الفتح بسبب تحديث التخطيط فقط.
                            }

                            // TryResolveLegalTransactionsView may also return a different tab to
                            // select, which then replaces the earlier selection.
                            if (!TryResolveLegalTransactionsView(main, mainTabs, out var legalView, out var legalTransactionsTabToSelect) || legalView == null)
                            {
                                RetryOpenGovernmentTransactionInLegalTransactionsTab(
                                    main,
                                    transactionId,
                                    attempt,
                                    maxAttempts: 8);
                                return;
                            }

                            if (legalTransactionsTabToSelect != null)
                                mainTabs.SelectedItem = legalTransactionsTabToSelect;

                            // A false result takes the same retry path as a missing tab or view,
                            // and so does any exception.
                            if (!InvokeLegalTransactionsOpenGovernmentMethod(legalView, transactionId))
                            {
                                RetryOpenGovernmentTransactionInLegalTransactionsTab(
                                    main,
                                    transactionId,
                                    attempt,
                                    maxAttempts: 8);
                            }
                        }
                        catch (Exception)
                        {
                            RetryOpenGovernmentTransactionInLegalTransactionsTab(
                                main,
                                transactionId,
                                attempt,
                                maxAttempts: 8);
                        }
                    }));
            }
            catch (Exception)
            {
                // لا نسمح لشاشة اللوحة بالانهيار بسبب تأخر إنشاء العناصر.
            }
        }

        /// <summary>
        /// Attempts are numbered 0 through 8: the first try plus up to eight retries, after which
        /// the request is dropped silently. Example: a failing attempt 7 schedules attempt 8, and a
        /// failing attempt 8 stops here.
        /// </summary>
        private static void RetryOpenGovernmentTransactionInLegalTransactionsTab(
            MainWindow main,
            int transactionId,
            int attempt,
            int maxAttempts)
        {
            try
            {
                if (attempt >= maxAttempts)
                    return;

                // قد يفشل الفتح في أول دورة لأن تبويب المعاملات القانونية قد تم اختياره
                // لكن الشاشة داخله لم تُنشأ بعد. نعيد المحاولة قليلًا دون تجميد الواجهة.
                ScheduleOpenGovernmentTransactionInLegalTransactionsTab(
                    main,
                    transactionId,
                    attempt + 1);
            }
            catch (Exception)
            {
                // لا نمنع فتح التنبيه بسبب مقاطعة جدولة المحاولة.
            }
        }

        /// <summary>
        /// Calls the direct method first. If it throws, it tries by reflection that name, an
        /// id-based name, then a list-opening name, invoking the first that exists with one or zero
        /// parameters. Returns false only when nothing could be invoked.
        /// </summary>
        private static bool InvokeLegalTransactionsOpenGovernmentMethod(LegalTransactionsTab legalView, int transactionId)
        {
            try
            {
                if (legalView == null || transactionId <= 0)
                    return false;

                // المسار الرسمي الحالي في LegalTransactionsTab.
                try
                {
                    legalView.OpenGovernmentTransactionExternally(transactionId);
                    return true;
                }
                catch (Exception)
                {
                    // نكمل بمسارات الـ fallback أدناه.
                }

                var type = legalView.GetType();
                var methodNames = new[]
                {
                    "OpenGovernmentTransactionExternally",
                    "OpenGovernmentTransactionById",
                    "OpenGovernmentTransactionsListExternally"
                };

                foreach (var methodName in methodNames)
                {
                    try
                    {
                        var method = type.GetMethod(methodName, BindingFlags.Public | BindingFlags.Instance);
                        if (method == null)
                            continue;

                        var parameters = method.GetParameters();
                        // A one-parameter method receives the id. A parameterless one, such as a
                        // list opener, is called without it and still counts as success. Methods
                        // with more parameters are skipped.
                        if (parameters.Length == 1)
                        {
                            // An overloaded name makes GetMethod throw, and a parameter type that
                            // does not accept an int makes Invoke throw; either way the loop moves
                            // on to the next name.
                            method.Invoke(legalView, new object[] { transactionId });
                            return true;
                        }

                        if (parameters.Length == 0)
                        {
                            method.Invoke(legalView, null);
                            return true;
                        }
                    }
                    catch (Exception)
                    {
                        // جرّب الدالة التالية في حال كان مسار الفتح من لوحة الإشعارات قد تغيّر مستقبلًا.
                    }
                }

                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Uses the same tab navigation as OpenCaseInUi but requires both ids to be positive,
        /// returning false before touching the UI otherwise. The session id is passed through to
        /// the queued work.
        /// </summary>
        private bool OpenCaseForSessionUpdateInUi(int caseId, int sessionId)
        {
            try
            {
                if (caseId <= 0 || sessionId <= 0)
                    return false;

                var main = Application.Current?.MainWindow as MainWindow
                    ?? Application.Current?.Windows?.OfType<MainWindow>().FirstOrDefault();

                if (main == null)
                    return false;

                var mainTabs = main.FindName("MainTabs") as TabControl;
                if (mainTabs == null)
                    return false;

                var legalTransactionsTabItem =
                    (main.FindName("LegalTransactionsTabItem") as TabItem)
                    ?? FindLegalTransactionsTabItem(mainTabs);

                if (legalTransactionsTabItem == null)
                    return false;

                mainTabs.SelectedItem = legalTransactionsTabItem;

                // نرحّل بقيّة العمل إلى Dispatcher لضمان رندر تبويب المعاملات القانونية
                // وإنشاء شاشة القضايا داخله قبل تنفيذ طلب فتح وتحديث الجلسة.
                BeginOpenCaseInLegalTransactionsTab(main, caseId, sessionId);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Scans the tabs in order and returns the first match: content that is the view, content
        /// whose tree contains it, or a header containing one of the two labels. Because of the
        /// order, a header match on an earlier tab wins over a content match on a later one. Items
        /// that are not TabItem are skipped, and any exception ends the scan with null.
        /// </summary>
        private static TabItem? FindLegalTransactionsTabItem(TabControl tabs)
        {
            try
            {
                foreach (var item in tabs.Items)
                {
                    if (item is not TabItem tabItem)
                        continue;

                    if (tabItem.Content is LegalTransactionsTab)
                        return tabItem;

                    if (tabItem.Content is DependencyObject contentObject && FindChild<LegalTransactionsTab>(contentObject) != null)
                        return tabItem;

                    var headerText = tabItem.Header?.ToString()?.Trim() ?? string.Empty;
                    if (headerText.Contains("القضايا") || headerText.Contains("المعاملات القانونية"))
                        return tabItem;
                }
            }
            catch
            {
                // ignore
            }

            return null;
        }

        /// <summary>
        /// Starts the case-opening schedule at attempt zero, mirroring the government-transaction
        /// entry point.
        /// </summary>
        private static void BeginOpenCaseInLegalTransactionsTab(MainWindow main, int caseId, int? sessionId)
        {
            ScheduleOpenCaseInLegalTransactionsTab(main, caseId, sessionId, 0);
        }
    }
}
