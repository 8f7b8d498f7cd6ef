/*
 * Builds the dashboard's case follow-up cards, keeps the two blocking gates (pending session
 * updates and, for admin-like users, pending expense vouchers) in step with their counts, and runs
 * the dashboard actions that stop tracking contracts or powers of attorney and collect
 * installments in full or in part. The card builders are static and only read the case they are
 * given. The action methods share the IsLoading flag, which keeps a second action from starting
 * while one is running. Each action opens its own short-lived database context, saves first and
 * only then edits the in-memory collection, and calls UpdateDashboardPreviewState after every
 * change to that collection. Relative day counts are taken against GetKsaNowLocal, so every "days
 * ago" or "days left" text uses the same clock as the snooze logic.
 */
#pragma warning disable CS8602, CS8603
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using IxreNor.Entities;
using IxreNor.Infrastructure;
using IxreNor.Infrastructure.Auth;
using IxreNor.Services;
using IxreNor.Views.Dialogs;

namespace IxreNor.ViewModels;

public partial class DashboardViewModel : BaseViewModel
{
    /// <summary>
    /// Returns true only when some dated session sorts after the most recent session whose
    /// resulting status is StruckOut, meaning the case has had a session since that decision.
    /// Sessions are ordered by calendar date and then by Id. Example: a struck-out session Id 4 on
    /// the 10th and session Id 3 on the 12th gives true because of the later date. Id 2 struck out
    /// and Id 5 on the same day also gives true because the Id breaks the tie. A case with no
    /// struck-out session gives false.
    /// </summary>
    private static bool HasSessionAfterLatestStruckOutDecision(LegalCase legalCase)
    {
        // A null case, a null session collection or an empty one all mean nothing to compare, so
        // the answer is false.
        if (legalCase?.Sessions == null || legalCase.Sessions.Count == 0)
        {
            return false;
        }

        // Undated sessions are dropped so the null-forgiving SessionDate reads below can't fail.
        // Only the date part is compared, so two sessions on the same day are ordered by Id alone.
        var orderedSessions = legalCase.Sessions
            .Where(s => s.SessionDate.HasValue)
            .OrderBy(s => s.SessionDate!.Value.Date)
            .ThenBy(s => s.Id)
            .ToList();

        // Every session lacked a date, so no ordering can be made.
        if (orderedSessions.Count == 0)
        {
            return false;
        }

        // LastOrDefault on the sorted list picks the latest struck-out session by date and then by
        // Id, not the one that appears last in the navigation collection.
        var latestStruckOutSession = orderedSessions
            .LastOrDefault(s => s.CaseStatusAfterSession == LegalCaseStatus.StruckOut);

        if (latestStruckOutSession == null)
        {
            return false;
        }

        // The Id check keeps the struck-out session from matching itself. The
        // date-or-same-day-higher-Id test is the same ordering used for the sort.
        return orderedSessions.Any(s =>
            s.Id != latestStruckOutSession.Id &&
            (
                s.SessionDate!.Value.Date > latestStruckOutSession.SessionDate!.Value.Date ||
                (
                    s.SessionDate!.Value.Date == latestStruckOutSession.SessionDate!.Value.Date &&
                    s.Id > latestStruckOutSession.Id
                )
            ));
    }

    /// <summary>
    /// Turns a past date into a relative Arabic phrase, with separate wording for today, one day
    /// and two days, and a numeric form for anything longer. Only calendar days count, so 23:59
    /// yesterday is one day ago.
    /// </summary>
    private static string BuildDaysAgoText(DateTime date)
    {
        // Example: today the 15th and a date on the 13th gives 2, which selects the two-day
        // wording.
        var daysAgo = (GetKsaNowLocal().Date - date.Date).Days;
        // A future date would give a negative count. It is clamped to 0 so it reads as today and
        // never as a negative number of days.
        daysAgo = Math.Max(0, daysAgo);

        return daysAgo switch
        {
            0 => "اليوم",
            1 => "منذ يوم واحد",
            2 => "منذ يومين",
            _ => $"منذ {daysAgo} أيام"
        };
    }

    /// <summary>
    /// Chooses the hint under a post-judgment card from the recorded statutory deadline. No
    /// deadline gives a prompt to record one, a past deadline gives an overdue message, and a
    /// future one gives a countdown.
    /// </summary>
    private static string BuildJudgmentDeadlineHint(DateTime? deadline)
    {
        if (!deadline.HasValue)
        {
            return "لم تُسجل نهاية المهلة النظامية بعد. يفضّل تسجيلها حتى تظهر التنبيهات القانونية في وقتها.";
        }

        // Calendar-day difference from today. For example, a deadline five days ahead gives 5, and
        // one three days ago gives -3.
        var daysLeft = (deadline.Value.Date - GetKsaNowLocal().Date).Days;

        // For an overdue deadline the count is shown as a positive number. For example, -3 is
        // displayed as 3 days since expiry.
        if (daysLeft < 0)
        {
            return $"انتهت المهلة النظامية المسجلة منذ {Math.Abs(daysLeft)} يوم. راجع الإجراء التالي فورًا.";
        }

        return daysLeft switch
        {
            0 => "اليوم آخر يوم في المهلة النظامية المسجلة على الحكم.",
            1 => "متبقي يوم واحد فقط على نهاية المهلة النظامية المسجلة.",
            2 => "متبقي يومان فقط على نهاية المهلة النظامية المسجلة.",
            _ => $"متبقي {daysLeft} يومًا على نهاية المهلة النظامية المسجلة."
        };
    }

    /// <summary>
    /// Builds the card for a case reserved for judgment. The latest session date drives the
    /// description, the relative text and the Hijri meta value. When no session date exists, each
    /// of those fields falls back to its own fixed text instead of a date.
    /// </summary>
    private static CaseWorkflowFollowUpItem BuildReservedForJudgmentFollowUpItem(
        LegalCase legalCase,
        string? lawyerName,
        System.Windows.Media.Brush lawyerColorBrush)
    {
        var lastSessionDate = GetLatestCaseSessionDate(legalCase);

        // A blank case number is shown as # and the Id. A missing customer is shown with the
        // CustomerId, and a blank lawyer name becomes a fixed "unspecified" label, so every card
        // field always has text. The other two card builders use the same fallbacks.
        return new CaseWorkflowFollowUpItem
        {
            LegalCaseId = legalCase.Id,
            CaseNumber = string.IsNullOrWhiteSpace(legalCase.CaseNumber) ? $"#{legalCase.Id}" : legalCase.CaseNumber!,
            CustomerName = legalCase.Customer?.Name ?? $"عميل #{legalCase.CustomerId}",
            LawyerName = string.IsNullOrWhiteSpace(lawyerName) ? "غير محدد" : lawyerName!,
            LawyerColorBrush = lawyerColorBrush,
            FollowUpKind = CaseWorkflowFollowUpKind.ReservedForJudgment,
            BadgeText = "بانتظار الحكم",
            Title = "القضية محجوزة للحكم وبانتظار اعتماد النتيجة داخل الملف.",
            Description = lastSessionDate.HasValue
                ? $"آخر جلسة كانت {BuildDaysAgoText(lastSessionDate.Value)}. بعد صدور النتيجة حدّث الحالة إلى صدر حكم أو الإجراء المناسب."
                : "لا توجد جلسة ختامية واضحة في السجل، لكن الحالة الحالية تشير إلى أن القضية بانتظار الحكم.",
            SecondaryText = lastSessionDate.HasValue
                ? $"محجوزة للحكم {BuildDaysAgoText(lastSessionDate.Value)}."
                : "يفضّل مراجعة آخر جلسة والتأكد من تسجيل تاريخ النطق بالحكم عند توفره.",
            MetaLabel = "آخر جلسة:",
            MetaValue = lastSessionDate.HasValue
                ? DashboardHijriDateFormatter.FormatHijri(lastSessionDate.Value)
                : "غير مسجلة",
            ActionButtonText = "📂 متابعة الحكم",
            AccentBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(178, 106, 0)),
            AccentBorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(212, 175, 55)),
            AccentBackgroundBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 248, 225))
        };
    }

    /// <summary>
    /// Builds the card for a case where judgment was issued but the next path has not been chosen.
    /// Both the hint and the meta value come from ResolvePostJudgmentDeadline, which is called once
    /// for each. The deadline is passed through NormalizeDashboardDate only for the Hijri display,
    /// not for the hint.
    /// </summary>
    private static CaseWorkflowFollowUpItem BuildPostJudgmentDecisionFollowUpItem(
        LegalCase legalCase,
        string? lawyerName,
        System.Windows.Media.Brush lawyerColorBrush)
    {
        return new CaseWorkflowFollowUpItem
        {
            LegalCaseId = legalCase.Id,
            CaseNumber = string.IsNullOrWhiteSpace(legalCase.CaseNumber) ? $"#{legalCase.Id}" : legalCase.CaseNumber!,
            CustomerName = legalCase.Customer?.Name ?? $"عميل #{legalCase.CustomerId}",
            LawyerName = string.IsNullOrWhiteSpace(lawyerName) ? "غير محدد" : lawyerName!,
            LawyerColorBrush = lawyerColorBrush,
            FollowUpKind = CaseWorkflowFollowUpKind.PostJudgmentDecision,
            BadgeText = "قرار مطلوب",
            Title = "صدر الحكم ولم يُحدد بعد المسار التالي للقضية.",
            Description = "اختر المسار المناسب الآن: استئناف، طعن، تنفيذ، أو اعتماد الحكم النهائي بحسب ما تم في الملف.",
            SecondaryText = BuildJudgmentDeadlineHint(ResolvePostJudgmentDeadline(legalCase)),
            MetaLabel = ResolvePostJudgmentDeadlineLabel(legalCase),
            MetaValue = ResolvePostJudgmentDeadline(legalCase) is DateTime deadline
                ? DashboardHijriDateFormatter.FormatHijri(NormalizeDashboardDate(deadline))
                : "غير مسجلة",
            ActionButtonText = "📂 تحديد المسار",
            AccentBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(24, 49, 83)),
            AccentBorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(144, 202, 249)),
            AccentBackgroundBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(247, 251, 255))
        };
    }

    /// <summary>
    /// Builds the card for a case that has entered enforcement but has no enforcement request
    /// number yet. The meta value is always a fixed "awaiting entry" text.
    /// </summary>
    private static CaseWorkflowFollowUpItem BuildEnforcementFollowUpItem(
        LegalCase legalCase,
        string? lawyerName,
        System.Windows.Media.Brush lawyerColorBrush)
    {
        // The elapsed-days text counts from the case's CreatedAt after normalization, not from the
        // date it entered enforcement.
        var stateDate = NormalizeDashboardDate(legalCase.CreatedAt);

        return new CaseWorkflowFollowUpItem
        {
            LegalCaseId = legalCase.Id,
            CaseNumber = string.IsNullOrWhiteSpace(legalCase.CaseNumber) ? $"#{legalCase.Id}" : legalCase.CaseNumber!,
            CustomerName = legalCase.Customer?.Name ?? $"عميل #{legalCase.CustomerId}",
            LawyerName = string.IsNullOrWhiteSpace(lawyerName) ? "غير محدد" : lawyerName!,
            LawyerColorBrush = lawyerColorBrush,
            FollowUpKind = CaseWorkflowFollowUpKind.Enforcement,
            BadgeText = "متابعة التنفيذ",
            Title = "القضية دخلت مسار التنفيذ وما زال رقم طلب التنفيذ غير مسجل.",
            Description = "سجّل رقم طلب التنفيذ داخل القضية حتى تستمر المتابعة التشغيلية والمالية على الملف بشكل صحيح.",
            SecondaryText = $"القضية في التنفيذ {BuildDaysAgoText(stateDate)}. بعد إدخال الرقم ستخرج من هذه القائمة تلقائيًا.",
            MetaLabel = "رقم التنفيذ:",
            MetaValue = "بانتظار الإدخال",
            ActionButtonText = "📂 استكمال التنفيذ",
            AccentBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(46, 125, 50)),
            AccentBorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(129, 199, 132)),
            AccentBackgroundBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(241, 248, 233))
        };
    }

    /// <summary>
    /// Hides the pending-sessions gate for 15 more minutes. An active snooze is extended from its
    /// current end rather than from now, so presses add up. For example, snoozed until 10:10 and
    /// pressed at 10:05 gives 10:25, while pressing after 10:10 gives now plus 15 minutes.
    /// </summary>
    private void SnoozePendingSessionsBy15Minutes()
    {
        var now = GetKsaNowLocal();
        var baseTime = PendingSessionsSnoozedUntilLocal.HasValue && PendingSessionsSnoozedUntilLocal.Value > now
            ? PendingSessionsSnoozedUntilLocal.Value
            : now;

        // The gate state is recomputed right away so the gate hides at once, and the timer is
        // started afterwards only if it is not already running.
        PendingSessionsSnoozedUntilLocal = baseTime.AddMinutes(15);
        UpdatePendingSessionsGateState();

        if (!_pendingSessionsGateTimer.IsEnabled)
        {
            _pendingSessionsGateTimer.Start();
        }
    }

    /// <summary>
    /// Works out whether the pending-sessions gate is shown. With no pending updates, the snooze is
    /// cleared and the timer stopped, so the next pending update shows the gate at once. Otherwise
    /// the gate is visible unless a snooze ends later than now.
    /// </summary>
    private void UpdatePendingSessionsGateState()
    {
        HasBlockingPendingSessions = PendingLawyerSessionUpdatesCount > 0;

        if (!HasBlockingPendingSessions)
        {
            // Clearing the snooze here means a snooze from an earlier batch of pending sessions
            // never carries over to a later one.
            PendingSessionsSnoozedUntilLocal = null;
            IsPendingSessionsGateVisible = false;

            if (_pendingSessionsGateTimer.IsEnabled)
            {
                _pendingSessionsGateTimer.Stop();
            }

            return;
        }

        var snoozedUntil = PendingSessionsSnoozedUntilLocal;
        var isSnoozed = snoozedUntil.HasValue && snoozedUntil.Value > GetKsaNowLocal();

        IsPendingSessionsGateVisible = !isSnoozed;
        // These two properties are raised by hand so bindings re-read them whenever the gate state
        // is recomputed.
        OnPropertyChanged(nameof(IsPendingSessionsSnoozed));
        OnPropertyChanged(nameof(PendingSessionsSnoozedUntilText));
    }

    /// <summary>
    /// Only admin-like users can be blocked by pending expense vouchers. For anyone else, both
    /// flags are false whatever the count, and for admin-like users both are true exactly when the
    /// count is above zero.
    /// </summary>
    private void UpdatePendingExpenseVouchersGateState()
    {
        var isAdminLike = IsAdminLike(AuthService.GetCurrentUser());
        var hasPendingVouchers = isAdminLike && AdminPendingExpenseVoucherAlertsCount > 0;

        HasBlockingPendingExpenseVouchers = hasPendingVouchers;
        IsPendingExpenseVouchersGateVisible = hasPendingVouchers;
    }

    /// <summary>
    /// Stops a contract from appearing on the dashboard for all users. It checks the current user
    /// and their rights, asks for confirmation, clears TrackInDashboard in the database and then
    /// removes the card. Both null and an action already in progress return without any message.
    /// </summary>
    private async Task StopTrackingContractAsync(ExpiringContractItem? item)
    {
        if (item == null)
            return;

        if (IsLoading)
            return;

        try
        {
            var currentUser = AuthService.GetCurrentUser();
            // No signed-in user is reported as an error rather than treated as having no rights.
            if (currentUser == null)
            {
                MessageBox.Show(
                    "لم يتم العثور على هوية المستخدم الحالية.",
                    "لوحة المتابعة",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }

            // Allowed for system users, admins, users who can edit everything, or holders of the
            // sysadmin or admin role. Anyone else gets an error and nothing is changed.
            if (!(currentUser.IsSystem || currentUser.IsAdmin || currentUser.CanEditAll || currentUser.HasRole("sysadmin") || currentUser.HasRole("admin")))
            {
                MessageBox.Show(
                    "ليست لديك صلاحية لإيقاف متابعة هذا العقد في لوحة المتابعة.",
                    "لوحة المتابعة",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }

            var result = MessageBox.Show(
                "سيتم إيقاف ظهور هذا العقد في لوحة المتابعة لجميع المستخدمين.\n" +
                "لن يؤثر ذلك على وجود العقد في شاشة العقود الرئيسية.\n\n" +
                "هل تريد المتابعة؟",
                "إيقاف متابعة العقد",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result != MessageBoxResult.Yes)
                return;

            // IsLoading is raised only after confirmation. The finally block still sets it back to
            // false on the earlier returns, which is harmless because the guard above means it was
            // already false at entry.
            IsLoading = true;

            using var db = AppDbContextFactory.CreateDbContext();

            var contract = await db.Contracts
                .FirstOrDefaultAsync(c => c.Id == item.ContractId);

            // The contract may have been deleted since the list was loaded. In that case the card
            // stays and an error is shown.
            if (contract == null)
            {
                MessageBox.Show(
                    "تعذّر العثور على العقد في قاعدة البيانات.",
                    "لوحة المتابعة",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }

            // If tracking was already off, for example turned off from another session, the stale
            // card is removed without saving and without the success message.
            if (!contract.TrackInDashboard)
            {
                ExpiringContracts.Remove(item);
                UpdateDashboardPreviewState();
                return;
            }

            // The save happens before the card is removed, so a failed save leaves the card in
            // place and shows the error message instead.
            contract.TrackInDashboard = false;
            await db.SaveChangesAsync();

            ExpiringContracts.Remove(item);
            UpdateDashboardPreviewState();
            MessageBox.Show(
                "تم إيقاف متابعة العقد في لوحة المتابعة بنجاح.",
                "لوحة المتابعة",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (UnauthorizedAccessException uex)
        {
            MessageBox.Show(
                "ليست لديك صلاحية لإيقاف متابعة هذا العقد في لوحة المتابعة.\n" + uex.Message,
                "لوحة المتابعة",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "حدث خطأ أثناء إيقاف متابعة العقد في لوحة المتابعة.\n" + ex.Message,
                "لوحة المتابعة",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Does the same for a power of attorney, with the same rights check, confirmation,
    /// already-untracked shortcut and save-then-remove order as the contract version. It uses
    /// PowersOfAttorney and the ExpiringPowersOfAttorney collection.
    /// </summary>
    private async Task StopTrackingPowerOfAttorneyAsync(ExpiringPowerOfAttorneyItem? item)
    {
        if (item == null)
            return;

        // Returns at once while another dashboard action holds IsLoading, so two saves never
        // overlap.
        if (IsLoading)
            return;

        try
        {
            var currentUser = AuthService.GetCurrentUser();
            if (currentUser == null)
            {
                MessageBox.Show(
                    "لم يتم العثور على هوية المستخدم الحالية.",
                    "لوحة المتابعة",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }

            if (!(currentUser.IsSystem || currentUser.IsAdmin || currentUser.CanEditAll || currentUser.HasRole("sysadmin") || currentUser.HasRole("admin")))
            {
                MessageBox.Show(
                    "ليست لديك صلاحية لإيقاف متابعة هذا التوكيل في لوحة المتابعة.",
                    "لوحة المتابعة",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }

            var result = MessageBox.Show(
                "سيتم إيقاف ظهور هذا التوكيل في لوحة المتابعة لجميع المستخدمين.\n" +
                "لن يؤثر ذلك على وجود التوكيل في شاشة التوكيلات الرئيسية.\n\n" +
                "هل تريد المتابعة؟",
                "إيقاف متابعة التوكيل",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result != MessageBoxResult.Yes)
                return;

            IsLoading = true;

            using var db = AppDbContextFactory.CreateDbContext();

            var powerOfAttorney = await db.PowersOfAttorney
                .FirstOrDefaultAsync(p => p.Id == item.PowerOfAttorneyId);

            if (powerOfAttorney == null)
            {
                MessageBox.Show(
                    "تعذّر العثور على التوكيل في قاعدة البيانات.",
                    "لوحة المتابعة",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }

            // Tracking was already off in the database, so only the stale card is dropped.
            if (!powerOfAttorney.TrackInDashboard)
            {
                ExpiringPowersOfAttorney.Remove(item);
                UpdateDashboardPreviewState();
                return;
            }

            // The flag is persisted first, and the card is removed only after SaveChangesAsync
            // succeeds.
            powerOfAttorney.TrackInDashboard = false;
            await db.SaveChangesAsync();

            ExpiringPowersOfAttorney.Remove(item);
            UpdateDashboardPreviewState();
            MessageBox.Show(
                "تم إيقاف متابعة التوكيل في لوحة المتابعة بنجاح.",
                "لوحة المتابعة",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (UnauthorizedAccessException uex)
        {
            MessageBox.Show(
                "ليست لديك صلاحية لإيقاف متابعة هذا التوكيل في لوحة المتابعة.\n" + uex.Message,
                "لوحة المتابعة",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "حدث خطأ أثناء إيقاف متابعة التوكيل في لوحة المتابعة.\n" + ex.Message,
                "لوحة المتابعة",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Collects the whole remaining balance of an installment. It computes the remaining amount,
    /// loads the active payment accounts, shows the payment dialog with partial payment turned off,
    /// sends the payment through FinanceService, and then replaces the card with one that reflects
    /// the new paid amount.
    /// </summary>
    private async Task PayInstallmentAsync(PaymentDueSoonItem? item)
    {
        if (item == null)
            return;

        if (IsLoading)
            return;

        try
        {
            // Example: AmountDue 1000 and AmountPaid 400 give a remaining 600. Zero or a negative
            // result means nothing is left to collect.
            var remaining = item.AmountDue - item.AmountPaid;
            if (remaining <= 0)
            {
                MessageBox.Show(
                    "هذا القسط مسدد بالكامل أو لا يوجد مبلغ متبقٍ لتحصيله.",
                    "تحصيل القسط",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // The accounts are loaded before the dialog opens, so the dialog never appears when no
            // active account exists.
            var paymentAccountsService = new PaymentAccountsService();
            var activeAccounts = await paymentAccountsService.GetActiveOptionsAsync();
            if (activeAccounts.Count == 0)
            {
                MessageBox.Show(
                    "لا توجد وسائل دفع نشطة.",
                    "تحصيل القسط",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            var owner = System.Windows.Application.Current?.MainWindow;
            // With allowPartial false and a default of the full remaining amount, the dialog is
            // set up to collect the full balance.
            var dialog = new InstallmentPaymentDialog(
                maxAmount: remaining,
                allowEditAmount: false,
                initialAmount: remaining,
                title: "تحصيل القسط",
                message: $"سيتم تحصيل كامل المبلغ المتبقي للقسط رقم {item.PaymentId} من العقد {item.ContractNumber}.",
                paymentAccounts: activeAccounts)
            {
                Owner = owner
            };

            // ShowDialog returns a nullable bool, and only an explicit true counts as confirmed.
            // Closing the window returns without any change.
            var saved = dialog.ShowDialog();
            if (saved != true)
                return;

            var selectedAmount = dialog.SelectedAmount;
            var selectedAccount = dialog.SelectedAccount;
            var selectedMethod = dialog.SelectedMethod;

            // IsLoading is raised only after the dialog closes with a confirmation, so cancelling
            // never leaves the dashboard busy.
            IsLoading = true;

            using var db = AppDbContextFactory.CreateDbContext();
            var financeService = new FinanceService(db);

            // The amount from the dialog is sent as is. The receipt time is stamped in UTC at the
            // moment of submission.
            var request = new FinanceService.PayInstallmentRequest
            {
                PaymentTransactionId = item.PaymentId,
                Amount = selectedAmount,
                Method = selectedMethod,
                PaymentAccountId = selectedAccount.Id,
                ReceivedAtUtc = DateTime.UtcNow,
                Notes = $"سداد قسط كامل من لوحة المتابعة للقسط #{item.PaymentId} عبر {selectedAccount.Name}"
            };

            await financeService.PayInstallmentAsync(request);

            // The card is looked up after the payment has been saved. If the list no longer holds
            // this instance, IndexOf returns -1 and only the database changes.
            var index = PaymentsDueSoon.IndexOf(item);
            if (index >= 0)
            {
                // Continuing the example, 400 already paid plus 600 collected gives 1000, and the
                // status is recomputed from the due date, the amount due and that new total.
                var updatedPaid = item.AmountPaid + selectedAmount;
                var updatedStatus = ComputePaymentStatusSnapshot(item.DueDate, item.AmountDue, updatedPaid);

                // A new item is built instead of changing the old one. It copies every field and
                // changes only AmountPaid and Status, and it is written back to the same index so
                // the card keeps its place.
                var updatedItem = new PaymentDueSoonItem
                {
                    PaymentId = item.PaymentId,
                    ContractId = item.ContractId,
                    CustomerId = item.CustomerId,
                    ContractNumber = item.ContractNumber,
                    CustomerName = item.CustomerName,
                    PrimaryLawyerFullName = item.PrimaryLawyerFullName,
                    PrimaryLawyerShortName = item.PrimaryLawyerShortName,
                    PrimaryLawyerColorBrush = item.PrimaryLawyerColorBrush,
                    InvoiceNumber = item.InvoiceNumber,
                    DueDate = item.DueDate,
                    AmountDue = item.AmountDue,
                    AmountPaid = updatedPaid,
                    Status = updatedStatus
                };

                PaymentsDueSoon[index] = updatedItem;
                UpdateDashboardPreviewState();
            }
        }
        catch (UnauthorizedAccessException uex)
        {
            MessageBox.Show(
                "ليست لديك صلاحية لتحصيل هذا القسط.\n" + uex.Message,
                "تحصيل القسط",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "حدث خطأ أثناء تحصيل القسط.\n" + ex.Message,
                "تحصيل القسط",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Collects part of an installment. The flow is the same as the full collection, except the
    /// dialog allows any amount and the chosen amount is checked here before anything is saved.
    /// </summary>
    private async Task PayInstallmentPartialAsync(PaymentDueSoonItem? item)
    {
        if (item == null)
            return;

        if (IsLoading)
            return;

        try
        {
            // The same remaining-balance rule applies: nothing is offered when the installment is
            // already fully paid.
            var remaining = item.AmountDue - item.AmountPaid;
            if (remaining <= 0)
            {
                MessageBox.Show(
                    "هذا القسط مسدد بالكامل أو لا يوجد مبلغ متبقٍ لتحصيله.",
                    "تحصيل جزئي",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            var owner = System.Windows.Application.Current?.MainWindow;
            var paymentAccountsService = new PaymentAccountsService();
            var activeAccounts = await paymentAccountsService.GetActiveOptionsAsync();
            if (activeAccounts.Count == 0)
            {
                MessageBox.Show(
                    "لا توجد وسائل دفع نشطة.",
                    "تحصيل جزئي",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // The remaining amount is shown to two decimals in the message and used as the default
            // amount, so accepting without editing pays the full balance.
            var dialog = new InstallmentPaymentDialog(
                maxAmount: remaining,
                allowEditAmount: true,
                initialAmount: remaining,
                title: "تحصيل جزئي للقسط",
                message: $"أدخل مبلغ التحصيل الجزئي للقسط رقم {item.PaymentId} من العقد {item.ContractNumber}.\nالمبلغ المتبقي: {remaining:N2}.",
                paymentAccounts: activeAccounts)
            {
                Owner = owner
            };
            var saved = dialog.ShowDialog();

            if (saved != true)
                return;

            var selectedAmount = dialog.SelectedAmount;
            var selectedAccount = dialog.SelectedAccount;
            var selectedMethod = dialog.SelectedMethod;

            // A zero or negative amount is rejected with a warning before IsLoading is raised, and
            // nothing is saved.
            if (selectedAmount <= 0)
            {
                MessageBox.Show(
                    "المبلغ يجب أن يكون أكبر من صفر.",
                    "تحصيل جزئي",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // An amount above the balance is rejected. For example, with 600 remaining, 650 is
            // refused and 600 is accepted.
            if (selectedAmount > remaining)
            {
                MessageBox.Show(
                    "المبلغ المدخل أكبر من المبلغ المتبقي للقسط.",
                    "تحصيل جزئي",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            IsLoading = true;

            using var db = AppDbContextFactory.CreateDbContext();
            var financeService = new FinanceService(db);

            var request = new FinanceService.PayInstallmentRequest
            {
                PaymentTransactionId = item.PaymentId,
                Amount = selectedAmount,
                Method = selectedMethod,
                PaymentAccountId = selectedAccount.Id,
                ReceivedAtUtc = DateTime.UtcNow,
                Notes = $"سداد جزئي بمبلغ {selectedAmount:N2} من لوحة المتابعة للقسط #{item.PaymentId} عبر {selectedAccount.Name}"
            };

            await financeService.PayInstallmentAsync(request);

            var index = PaymentsDueSoon.IndexOf(item);
            if (index >= 0)
            {
                // Example: 400 already paid plus a partial 250 gives 650 of 1000. The status
                // snapshot is worked out from that new total.
                var updatedPaid = item.AmountPaid + selectedAmount;
                var updatedStatus = ComputePaymentStatusSnapshot(item.DueDate, item.AmountDue, updatedPaid);

                var updatedItem = new PaymentDueSoonItem
                {
                    PaymentId = item.PaymentId,
                    ContractId = item.ContractId,
                    CustomerId = item.CustomerId,
                    ContractNumber = item.ContractNumber,
                    CustomerName = item.CustomerName,
                    PrimaryLawyerFullName = item.PrimaryLawyerFullName,
                    PrimaryLawyerShortName = item.PrimaryLawyerShortName,
                    PrimaryLawyerColorBrush = item.PrimaryLawyerColorBrush,
                    InvoiceNumber = item.InvoiceNumber,
                    DueDate = item.DueDate,
                    AmountDue = item.AmountDue,
                    AmountPaid = updatedPaid,
                    Status = updatedStatus
                };

                PaymentsDueSoon[index] = updatedItem;
                UpdateDashboardPreviewState();
            }
        }
        catch (UnauthorizedAccessException uex)
        {
            MessageBox.Show(
                "ليست لديك صلاحية لتحصيل هذا القسط جزئيًا.\n" + uex.Message,
                "تحصيل جزئي",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "حدث خطأ أثناء التحصيل الجزئي للقسط.\n" + ex.Message,
                "تحصيل جزئي",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Builds the short display name by putting the abbreviated title before the trimmed full name.
    /// A blank or null name gives an empty string instead of a bare title.
    /// </summary>
    private static string BuildShortLawyerName(string? fullName)
    {
        if (string.IsNullOrWhiteSpace(fullName))
        {
            return string.Empty;
        }

        return "أ. " + fullName!.Trim();
    }

    /// <summary>
    /// Chooses a palette brush from a case-insensitive hash of the lawyer's name, so the same name
    /// in any casing gets the same color. The string hash is randomized per process in .NET, so the
    /// color for a name is fixed only within one run of the app.
    /// </summary>
    private static Brush GetLawyerColorBrush(string? fullName)
    {
        // With no palette available, a fixed solid brush is returned.
        if (LawyerColorPalette == null || LawyerColorPalette.Length == 0)
        {
            return new SolidColorBrush(System.Windows.Media.Color.FromRgb(24, 49, 83));
        }

        // A blank name always gets the first palette entry.
        if (string.IsNullOrWhiteSpace(fullName))
        {
            return LawyerColorPalette[0];
        }

        var hash = fullName.GetHashCode(StringComparison.OrdinalIgnoreCase);
        // Negating int.MinValue overflows back to itself, so it is mapped to int.MaxValue first to
        // keep the index non-negative.
        if (hash == int.MinValue)
        {
            hash = int.MaxValue;
        }

        if (hash < 0)
        {
            hash = -hash;
        }

        // Example: hash -7 becomes 7, and with a five-entry palette 7 % 5 gives index 2.
        var index = hash % LawyerColorPalette.Length;
        return LawyerColorPalette[index];
    }
}
