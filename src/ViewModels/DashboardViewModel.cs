/*
 * Builds the state behind a law-office dashboard: full lists of sessions, case follow-ups, appeal
 * deadlines, expiring contracts and powers of attorney, and due payments, each mirrored by a short
 * preview list and a count of the items left out. After the full lists are refilled,
 * UpdateDashboardPreviewState must run to rebuild the previews and raise change notices for the
 * computed counters. Three pending-alert collections drive summaries, counts and gate state
 * through their CollectionChanged handlers. A 30-second timer ends a snooze of the pending-session
 * prompt. A 1-second timer refreshes session countdowns. Static helpers choose which deadline,
 * label and case number a case shows, based on its status or litigation level.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.EntityFrameworkCore;
using IxreNor.Common;
using IxreNor.Entities;
using IxreNor.Infrastructure.Auth;
using IxreNor.Services;
using IxreNor.Views;
using RelayCommand = IxreNor.Common.RelayCommand;

namespace IxreNor.ViewModels
{
    public partial class DashboardViewModel : BaseViewModel
    {
        /// <summary>
        /// Preview sizes: up to 3 items for each session bucket and each follow-up card, and up to
        /// 5 rows for the contract, power-of-attorney and payment tables.
        /// </summary>
        private const int DashboardCardPreviewLimit = 3;
        private const int DashboardSessionPreviewLimit = 3;
        private const int DashboardTablePreviewLimit = 5;

        private bool _isLoading;
        private bool _hasBlockingPendingSessions;
        private bool _hasBlockingPendingExpenseVouchers;
        private bool _isPendingSessionsGateVisible;
        private bool _isPendingExpenseVouchersGateVisible;
        /// <summary>
        /// Null means the pending-session prompt is not snoozed; otherwise it holds the local time
        /// the snooze ends.
        /// </summary>
        private DateTime? _pendingSessionsSnoozedUntilLocal;

        /// <summary>
        /// These counters are computed on every read, so the view only sees new values when
        /// NotifyDashboardPreviewCountersChanged raises their names. For example, 2
        /// action-required, 5 today and 1 upcoming sessions give a total of 8 and a preview of
        /// 2+3+1=6, which leaves 2 remaining.
        /// </summary>
        public int SessionsRadarTotalCount => SessionsActionRequired.Count + SessionsToday.Count + SessionsUpcoming.Count;
        public int SessionsRadarPreviewCount => SessionsActionRequiredPreview.Count + SessionsTodayPreview.Count + SessionsUpcomingPreview.Count;
        public int SessionsRadarRemainingCount => Math.Max(0, SessionsRadarTotalCount - SessionsRadarPreviewCount);
        /// <summary>
        /// Math.Max keeps the result at zero or above if a preview holds more items than its
        /// source, as can happen after a source is reloaded and before the previews are refilled.
        /// For example, 7 tracked cases with 3 previewed give 4 remaining.
        /// </summary>
        public int ReservedForJudgmentRemainingCount => Math.Max(0, ReservedForJudgmentFollowUps.Count - ReservedForJudgmentPreview.Count);
        public int PostJudgmentDecisionRemainingCount => Math.Max(0, PostJudgmentDecisionFollowUps.Count - PostJudgmentDecisionPreview.Count);
        public int AppealDeadlinesRemainingCount => Math.Max(0, AppealDeadlines.Count - AppealDeadlinesPreview.Count);
        public int EnforcementFollowUpsRemainingCount => Math.Max(0, EnforcementFollowUps.Count - EnforcementFollowUpsPreview.Count);
        public int GovernmentTransactionsRemainingCount => Math.Max(0, GovernmentTransactionsFollowUps.Count - GovernmentTransactionsFollowUpsPreview.Count);
        public int ExpiringContractsRemainingCount => Math.Max(0, ExpiringContracts.Count - ExpiringContractsPreview.Count);
        public int ExpiringPowersOfAttorneyRemainingCount => Math.Max(0, ExpiringPowersOfAttorney.Count - ExpiringPowersOfAttorneyPreview.Count);
        public int PaymentsDueSoonRemainingCount => Math.Max(0, PaymentsDueSoon.Count - PaymentsDueSoonPreview.Count);

        /// <summary>
        /// Backed by a field that starts at ThisWeek; ChangeSessionFilterCommand sets it before
        /// reloading sessions.
        /// </summary>
        public SessionFilterPeriod SessionPeriodFilter
        {
            get => _sessionPeriodFilter;
            set => SetProperty(ref _sessionPeriodFilter, value);
        }

        public ObservableCollection<ExpiringContractItem> ExpiringContracts { get; } = new ObservableCollection<ExpiringContractItem>();
        public ObservableCollection<PaymentDueSoonItem> PaymentsDueSoon { get; } = new ObservableCollection<PaymentDueSoonItem>();
        public ObservableCollection<ExpiringPowerOfAttorneyItem> ExpiringPowersOfAttorney { get; } = new ObservableCollection<ExpiringPowerOfAttorneyItem>();
        public ObservableCollection<UpcomingSessionItem> UpcomingSessions { get; } = new ObservableCollection<UpcomingSessionItem>();
        public ObservableCollection<UpcomingSessionItem> SessionsToday { get; } = new ObservableCollection<UpcomingSessionItem>();
        public ObservableCollection<UpcomingSessionItem> SessionsUpcoming { get; } = new ObservableCollection<UpcomingSessionItem>();
        public ObservableCollection<UpcomingSessionItem> SessionsActionRequired { get; } = new ObservableCollection<UpcomingSessionItem>();
        public ObservableCollection<CaseWorkflowFollowUpItem> ReservedForJudgmentFollowUps { get; } = new ObservableCollection<CaseWorkflowFollowUpItem>();
        public ObservableCollection<CaseWorkflowFollowUpItem> PostJudgmentDecisionFollowUps { get; } = new ObservableCollection<CaseWorkflowFollowUpItem>();
        public ObservableCollection<AppealCountdownItem> AppealDeadlines { get; } = new ObservableCollection<AppealCountdownItem>();
        public ObservableCollection<CaseWorkflowFollowUpItem> EnforcementFollowUps { get; } = new ObservableCollection<CaseWorkflowFollowUpItem>();
        public ObservableCollection<GovernmentTransactionFollowUpItem> GovernmentTransactionsFollowUps { get; } = new ObservableCollection<GovernmentTransactionFollowUpItem>();

        /// <summary>
        /// Each preview list is cleared and refilled from the start of its full list by
        /// FillPreview, so it keeps the full list's order.
        /// </summary>
        public ObservableCollection<UpcomingSessionItem> SessionsActionRequiredPreview { get; } = new ObservableCollection<UpcomingSessionItem>();
        public ObservableCollection<UpcomingSessionItem> SessionsTodayPreview { get; } = new ObservableCollection<UpcomingSessionItem>();
        public ObservableCollection<UpcomingSessionItem> SessionsUpcomingPreview { get; } = new ObservableCollection<UpcomingSessionItem>();
        public ObservableCollection<CaseWorkflowFollowUpItem> ReservedForJudgmentPreview { get; } = new ObservableCollection<CaseWorkflowFollowUpItem>();
        public ObservableCollection<CaseWorkflowFollowUpItem> PostJudgmentDecisionPreview { get; } = new ObservableCollection<CaseWorkflowFollowUpItem>();
        public ObservableCollection<AppealCountdownItem> AppealDeadlinesPreview { get; } = new ObservableCollection<AppealCountdownItem>();
        public ObservableCollection<CaseWorkflowFollowUpItem> EnforcementFollowUpsPreview { get; } = new ObservableCollection<CaseWorkflowFollowUpItem>();
        public ObservableCollection<GovernmentTransactionFollowUpItem> GovernmentTransactionsFollowUpsPreview { get; } = new ObservableCollection<GovernmentTransactionFollowUpItem>();
        public ObservableCollection<ExpiringContractItem> ExpiringContractsPreview { get; } = new ObservableCollection<ExpiringContractItem>();
        public ObservableCollection<ExpiringPowerOfAttorneyItem> ExpiringPowersOfAttorneyPreview { get; } = new ObservableCollection<ExpiringPowerOfAttorneyItem>();
        public ObservableCollection<PaymentDueSoonItem> PaymentsDueSoonPreview { get; } = new ObservableCollection<PaymentDueSoonItem>();
        public ObservableCollection<LawyerPendingSessionUpdateViewItem> PendingLawyerSessionUpdates { get; } = new ObservableCollection<LawyerPendingSessionUpdateViewItem>();
        public ObservableCollection<AdminPendingSessionAlertViewItem> AdminPendingSessionAlerts { get; } = new ObservableCollection<AdminPendingSessionAlertViewItem>();
        public ObservableCollection<AdminPendingExpenseVoucherAlertViewItem> AdminPendingExpenseVoucherAlerts { get; } = new ObservableCollection<AdminPendingExpenseVoucherAlertViewItem>();

        public bool IsLoading
        {
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
        }

        public bool HasBlockingPendingSessions
        {
            get => _hasBlockingPendingSessions;
            set => SetProperty(ref _hasBlockingPendingSessions, value);
        }

        public bool HasBlockingPendingExpenseVouchers
        {
            get => _hasBlockingPendingExpenseVouchers;
            set => SetProperty(ref _hasBlockingPendingExpenseVouchers, value);
        }

        public bool IsPendingSessionsGateVisible
        {
            get => _isPendingSessionsGateVisible;
            set => SetProperty(ref _isPendingSessionsGateVisible, value);
        }

        public bool IsPendingExpenseVouchersGateVisible
        {
            get => _isPendingExpenseVouchersGateVisible;
            set => SetProperty(ref _isPendingExpenseVouchersGateVisible, value);
        }

        /// <summary>
        /// Dependent properties are raised only when SetProperty reports an actual change, so
        /// setting the same value twice notifies once.
        /// </summary>
        public DateTime? PendingSessionsSnoozedUntilLocal
        {
            get => _pendingSessionsSnoozedUntilLocal;
            set
            {
                if (SetProperty(ref _pendingSessionsSnoozedUntilLocal, value))
                {
                    OnPropertyChanged(nameof(IsPendingSessionsSnoozed));
                    OnPropertyChanged(nameof(PendingSessionsSnoozedUntilText));
                }
            }
        }

        /// <summary>
        /// The clock is read on every access, so this value does not raise a notice when time runs
        /// out on its own; the gate timer clears the snooze, and that triggers the notices.
        /// </summary>
        public bool IsPendingSessionsSnoozed =>
            PendingSessionsSnoozedUntilLocal.HasValue && PendingSessionsSnoozedUntilLocal.Value > GetKsaNowLocal();

        /// <summary>
        /// These counts are raised by the CollectionChanged handlers of their collections, not by
        /// any setter.
        /// </summary>
        public int PendingLawyerSessionUpdatesCount => PendingLawyerSessionUpdates.Count;
        public int AdminPendingSessionAlertsCount => AdminPendingSessionAlerts.Count;
        public bool HasAdminPendingSessionAlerts => AdminPendingSessionAlertsCount > 0;
        public int AdminPendingExpenseVoucherAlertsCount => AdminPendingExpenseVoucherAlerts.Count;
        public bool HasAdminPendingExpenseVoucherAlerts => AdminPendingExpenseVoucherAlertsCount > 0;

        /// <summary>
        /// Returns an empty string when there is nothing pending, a singular sentence for exactly
        /// one item, and a plural sentence with the number inserted for more; for example, 4 gives
        /// the plural form containing 4. The two admin summaries below follow the same pattern.
        /// </summary>
        public string PendingLawyerSessionsSummary
        {
            get
            {
                if (PendingLawyerSessionUpdatesCount <= 0)
                    return string.Empty;

                return PendingLawyerSessionUpdatesCount == 1
                    ? "لديك جلسة تجاوزت موعدها وتحتاج تحديث موجز الجلسة وتحديد الإجراء أو الموعد القادم."
                    : $"لديك {PendingLawyerSessionUpdatesCount} جلسات تجاوزت موعدها وتحتاج تحديث موجز الجلسة وتحديد الإجراء أو الموعد القادم.";
            }
        }

        public string AdminPendingSessionsSummary
        {
            get
            {
                if (AdminPendingSessionAlertsCount <= 0)
                    return string.Empty;

                return AdminPendingSessionAlertsCount == 1
                    ? "يوجد تنبيه إداري واحد بخصوص جلسة لم يتم تحديثها بعد موعدها."
                    : $"يوجد {AdminPendingSessionAlertsCount} تنبيهات إدارية بخصوص جلسات لم يتم تحديثها بعد موعدها.";
            }
        }

        public string AdminPendingExpenseVoucherSummary
        {
            get
            {
                if (AdminPendingExpenseVoucherAlertsCount <= 0)
                    return string.Empty;

                return AdminPendingExpenseVoucherAlertsCount == 1
                    ? "يوجد سند صرف واحد يحتاج اعتمادًا أو ترحيلًا."
                    : $"يوجد {AdminPendingExpenseVoucherAlertsCount} سندات صرف تحتاج اعتمادًا أو ترحيلًا.";
            }
        }

        /// <summary>
        /// Uses a 12-hour clock with the culture's AM/PM designator.
        /// </summary>
        public string PendingSessionsSnoozedUntilText =>
            PendingSessionsSnoozedUntilLocal.HasValue
                ? $"تم تأجيل التنبيه حتى {PendingSessionsSnoozedUntilLocal.Value:yyyy/MM/dd hh:mm tt}"
                : string.Empty;

        public ICommand PayInstallmentCommand { get; }
        public ICommand PayInstallmentPartialCommand { get; }
        public ICommand StopTrackingContractCommand { get; }
        public ICommand StopTrackingPowerOfAttorneyCommand { get; }
        public ICommand ChangeSessionFilterCommand { get; }
        public ICommand ExportSessionPdfCommand { get; }
        public ICommand SendToCalendarCommand { get; }
        public ICommand SnoozePendingSessions15MinutesCommand { get; }

        /// <summary>
        /// Wires the commands, creates both timers and subscribes to the three alert collections.
        /// Only the countdown timer starts here; the gate timer is created stopped.
        /// </summary>
        public DashboardViewModel()
        {
            // Full and partial payment share the same CanPay check, so both are disabled together.
            PayInstallmentCommand = new RelayCommand(async p => await PayInstallmentAsync(p as PaymentDueSoonItem), p => CanPay(p as PaymentDueSoonItem));
            PayInstallmentPartialCommand = new RelayCommand(async p => await PayInstallmentPartialAsync(p as PaymentDueSoonItem), p => CanPay(p as PaymentDueSoonItem));
            StopTrackingContractCommand = new RelayCommand(async p => await StopTrackingContractAsync(p as ExpiringContractItem), p => CanStopTracking(p as ExpiringContractItem));
            StopTrackingPowerOfAttorneyCommand = new RelayCommand(async p => await StopTrackingPowerOfAttorneyAsync(p as ExpiringPowerOfAttorneyItem), p => CanStopTrackingPowerOfAttorney(p as ExpiringPowerOfAttorneyItem));
            // The parameter is parsed by its string form, so a value that is not a
            // SessionFilterPeriod name leaves both the filter and the lists unchanged.
            ChangeSessionFilterCommand = new RelayCommand(async p =>
            {
                if (Enum.TryParse<SessionFilterPeriod>(p?.ToString(), out var period))
                {
                    SessionPeriodFilter = period;
                    await RefreshSessionsOnlyAsync();
                }
            });
            ExportSessionPdfCommand = new RelayCommand(async p => await ExportSessionToPdfAsync(p as UpcomingSessionItem), p => CanUseSessionCardActions(p as UpcomingSessionItem));
            SendToCalendarCommand = new RelayCommand(async p => await SendSessionToCalendarAsync(p as UpcomingSessionItem), p => CanUseSessionCardActions(p as UpcomingSessionItem));
            // The snooze can run only while a lawyer has pending session updates; the
            // pending-updates handler calls InvalidateRequerySuggested so this check is evaluated
            // again.
            SnoozePendingSessions15MinutesCommand = new RelayCommand(_ => SnoozePendingSessionsBy15Minutes(), _ => PendingLawyerSessionUpdatesCount > 0);

            _pendingSessionsGateTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(30)
            };
            _pendingSessionsGateTimer.Tick += PendingSessionsGateTimer_Tick;

            _sessionCountdownTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            _sessionCountdownTimer.Tick += SessionCountdownTimer_Tick;
            _sessionCountdownTimer.Start();

            PendingLawyerSessionUpdates.CollectionChanged += PendingLawyerSessionUpdates_CollectionChanged;
            AdminPendingSessionAlerts.CollectionChanged += AdminPendingSessionAlerts_CollectionChanged;
            AdminPendingExpenseVoucherAlerts.CollectionChanged += AdminPendingExpenseVoucherAlerts_CollectionChanged;
        }

        /// <summary>
        /// Null items and installments already Paid or Canceled cannot be paid.
        /// </summary>
        private static bool CanPay(PaymentDueSoonItem item) =>
            item != null && item.Status != PaymentStatus.Paid && item.Status != PaymentStatus.Canceled;

        /// <summary>
        /// The check reads the current user on every CanExecute query. It allows system, admin and
        /// edit-all users and the sysadmin and admin roles, and refuses when no one is signed in.
        /// </summary>
        private static bool CanStopTracking(ExpiringContractItem item)
        {
            if (item == null) return false;
            var user = AuthService.GetCurrentUser();
            return user != null && (user.IsSystem || user.IsAdmin || user.CanEditAll || user.HasRole("sysadmin") || user.HasRole("admin"));
        }

        private static bool CanStopTrackingPowerOfAttorney(ExpiringPowerOfAttorneyItem item)
        {
            if (item == null) return false;
            var user = AuthService.GetCurrentUser();
            return user != null && (user.IsSystem || user.IsAdmin || user.CanEditAll || user.HasRole("sysadmin") || user.HasRole("admin"));
        }

        /// <summary>
        /// Session entries for registered or struck-out case follow-ups get no PDF export or
        /// calendar action.
        /// </summary>
        private static bool CanUseSessionCardActions(UpcomingSessionItem item) =>
            item != null && !item.IsRegisteredCaseFollowUp && !item.IsStruckOutCaseFollowUp;

        /// <summary>
        /// Raises the count and summary first, then recomputes the gate, then forces WPF to
        /// re-query CanExecute so the snooze button follows the new count.
        /// </summary>
        private void PendingLawyerSessionUpdates_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            OnPropertyChanged(nameof(PendingLawyerSessionUpdatesCount));
            OnPropertyChanged(nameof(PendingLawyerSessionsSummary));
            UpdatePendingSessionsGateState();
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Unlike the other two handlers, this one changes no gate state.
        /// </summary>
        private void AdminPendingSessionAlerts_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            OnPropertyChanged(nameof(AdminPendingSessionAlertsCount));
            OnPropertyChanged(nameof(AdminPendingSessionsSummary));
            OnPropertyChanged(nameof(HasAdminPendingSessionAlerts));
        }

        private void AdminPendingExpenseVoucherAlerts_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            OnPropertyChanged(nameof(AdminPendingExpenseVoucherAlertsCount));
            OnPropertyChanged(nameof(AdminPendingExpenseVoucherSummary));
            OnPropertyChanged(nameof(HasAdminPendingExpenseVoucherAlerts));
            UpdatePendingExpenseVouchersGateState();
        }

        /// <summary>
        /// Clears before adding, so calling it again does not pile up items. A source shorter than
        /// the limit is copied whole, and a limit of 0 leaves the preview empty.
        /// </summary>
        private static void FillPreview<T>(ObservableCollection<T> preview, IEnumerable<T> source, int limit)
        {
            preview.Clear();
            foreach (var item in source.Take(limit))
                preview.Add(item);
        }

        /// <summary>
        /// Call this after the full collections change; the remaining-count properties depend on
        /// both the full and the preview counts.
        /// </summary>
        private void UpdateDashboardPreviewState()
        {
            FillPreview(SessionsActionRequiredPreview, SessionsActionRequired, DashboardSessionPreviewLimit);
            FillPreview(SessionsTodayPreview, SessionsToday, DashboardSessionPreviewLimit);
            FillPreview(SessionsUpcomingPreview, SessionsUpcoming, DashboardSessionPreviewLimit);
            FillPreview(ReservedForJudgmentPreview, ReservedForJudgmentFollowUps, DashboardCardPreviewLimit);
            FillPreview(PostJudgmentDecisionPreview, PostJudgmentDecisionFollowUps, DashboardCardPreviewLimit);
            FillPreview(AppealDeadlinesPreview, AppealDeadlines, DashboardCardPreviewLimit);
            FillPreview(EnforcementFollowUpsPreview, EnforcementFollowUps, DashboardCardPreviewLimit);
            FillPreview(GovernmentTransactionsFollowUpsPreview, GovernmentTransactionsFollowUps, DashboardCardPreviewLimit);
            FillPreview(ExpiringContractsPreview, ExpiringContracts, DashboardTablePreviewLimit);
            FillPreview(ExpiringPowersOfAttorneyPreview, ExpiringPowersOfAttorney, DashboardTablePreviewLimit);
            FillPreview(PaymentsDueSoonPreview, PaymentsDueSoon, DashboardTablePreviewLimit);

            NotifyDashboardPreviewCountersChanged();
        }

        private void NotifyDashboardPreviewCountersChanged()
        {
            OnPropertyChanged(nameof(SessionsRadarTotalCount));
            OnPropertyChanged(nameof(SessionsRadarPreviewCount));
            OnPropertyChanged(nameof(SessionsRadarRemainingCount));
            OnPropertyChanged(nameof(ReservedForJudgmentRemainingCount));
            OnPropertyChanged(nameof(PostJudgmentDecisionRemainingCount));
            OnPropertyChanged(nameof(AppealDeadlinesRemainingCount));
            OnPropertyChanged(nameof(EnforcementFollowUpsRemainingCount));
            OnPropertyChanged(nameof(GovernmentTransactionsRemainingCount));
            OnPropertyChanged(nameof(ExpiringContractsRemainingCount));
            OnPropertyChanged(nameof(ExpiringPowersOfAttorneyRemainingCount));
            OnPropertyChanged(nameof(PaymentsDueSoonRemainingCount));
        }

        /// <summary>
        /// With no snooze set, the timer stops and the gate is recomputed. When the snooze end has
        /// passed, clearing it raises IsPendingSessionsSnoozed and the text, and the gate is
        /// recomputed. For example, a snooze until 10:15 seen on a tick at 10:15:20 is cleared and
        /// the timer stops, so the prompt can return up to 30 seconds after the snooze ends.
        /// </summary>
        private void PendingSessionsGateTimer_Tick(object sender, EventArgs e)
        {
            if (!PendingSessionsSnoozedUntilLocal.HasValue)
            {
                _pendingSessionsGateTimer.Stop();
                UpdatePendingSessionsGateState();
                return;
            }

            if (PendingSessionsSnoozedUntilLocal.Value <= GetKsaNowLocal())
            {
                PendingSessionsSnoozedUntilLocal = null;
                UpdatePendingSessionsGateState();
            }

            // Keeps ticking only while the snooze is still in the future.
            if (!IsPendingSessionsSnoozed)
                _pendingSessionsGateTimer.Stop();
        }

        private void SessionCountdownTimer_Tick(object sender, EventArgs e)
        {
            RefreshAllSessionCountdowns();
        }

        /// <summary>
        /// Runs every second from construction and refreshes only the items held in
        /// UpcomingSessions.
        /// </summary>
        private void RefreshAllSessionCountdowns()
        {
            foreach (var session in UpcomingSessions)
                session.RefreshCountdownState();
        }

        /// <summary>
        /// A case is tracked only while it waits for its higher-court number. An AppealFiled case
        /// with a blank AppealCaseNumber and a set AppealDeadline is tracked; once the appeal
        /// number is entered it drops out. Every other status is never tracked.
        /// </summary>
        private static bool ShouldTrackAppealDeadline(LegalCase legalCase)
        {
            return legalCase.Status switch
            {
                LegalCaseStatus.AppealFiled => string.IsNullOrWhiteSpace(legalCase.AppealCaseNumber) && legalCase.AppealDeadline.HasValue,
                LegalCaseStatus.CassationFiled => string.IsNullOrWhiteSpace(legalCase.SupremeCaseNumber) && legalCase.CassationDeadline.HasValue,
                _ => false
            };
        }

        /// <summary>
        /// Pairs with ShouldTrackAppealDeadline: for any case that method accepts, this returns the
        /// same deadline it checked, so the value is non-null there.
        /// </summary>
        private static DateTime? GetTrackedObjectionDeadline(LegalCase legalCase)
        {
            return legalCase.Status switch
            {
                LegalCaseStatus.AppealFiled => legalCase.AppealDeadline,
                LegalCaseStatus.CassationFiled => legalCase.CassationDeadline,
                _ => null
            };
        }

        /// <summary>
        /// Gives the next objection deadline for the normalized level: the cassation deadline after
        /// an appeal-level judgment, none at the supreme level, and the appeal deadline for any
        /// other level. A null case gives null.
        /// </summary>
        private static DateTime? ResolvePostJudgmentDeadline(LegalCase legalCase)
        {
            if (legalCase == null)
                return null;

            var level = LegalCaseSession.NormalizeSessionLitigationLevel(legalCase.LitigationLevel);

            return level switch
            {
                LitigationLevel.Appeal => legalCase.CassationDeadline,
                LitigationLevel.Supreme => null,
                _ => legalCase.AppealDeadline
            };
        }

        /// <summary>
        /// Uses the same three branches as ResolvePostJudgmentDeadline, so each label stays paired
        /// with its date; the supreme-level branch has a label but no date.
        /// </summary>
        private static string ResolvePostJudgmentDeadlineLabel(LegalCase legalCase)
        {
            if (legalCase == null)
                return "المهلة:";

            var level = LegalCaseSession.NormalizeSessionLitigationLevel(legalCase.LitigationLevel);

            return level switch
            {
                LitigationLevel.Appeal => "مهلة الطعن:",
                LitigationLevel.Supreme => "المرحلة الحالية:",
                _ => "مهلة الاستئناف:"
            };
        }

        /// <summary>
        /// Prefers the higher-court number that matches the status, then the base case number, then
        /// "#" plus the Id. For example, a CassationFiled case with a blank SupremeCaseNumber and
        /// CaseNumber "123" shows "123"; if both are blank and Id is 42 it shows "#42". A null case
        /// shows a dash.
        /// </summary>
        private static string ResolveDeadlineTrackingCaseNumber(LegalCase legalCase)
        {
            if (legalCase == null)
                return "—";

            return legalCase.Status switch
            {
                LegalCaseStatus.AppealFiled => !string.IsNullOrWhiteSpace(legalCase.AppealCaseNumber)
                    ? legalCase.AppealCaseNumber
                    : (!string.IsNullOrWhiteSpace(legalCase.CaseNumber) ? legalCase.CaseNumber : $"#{legalCase.Id}"),
                LegalCaseStatus.CassationFiled => !string.IsNullOrWhiteSpace(legalCase.SupremeCaseNumber)
                    ? legalCase.SupremeCaseNumber
                    : (!string.IsNullOrWhiteSpace(legalCase.CaseNumber) ? legalCase.CaseNumber : $"#{legalCase.Id}"),
                _ => !string.IsNullOrWhiteSpace(legalCase.CaseNumber) ? legalCase.CaseNumber : $"#{legalCase.Id}"
            };
        }

        /// <summary>
        /// A default DateTime is replaced by the current time from GetKsaNowLocal. UTC values are
        /// converted with ToLocalTime, which uses the machine's time zone. Local and Unspecified
        /// values are returned unchanged.
        /// </summary>
        private static DateTime NormalizeDashboardDate(DateTime value)
        {
            if (value == default)
                return GetKsaNowLocal();

            return value.Kind == DateTimeKind.Utc
                ? value.ToLocalTime()
                : value;
        }

        /// <summary>
        /// Returns null when there are no sessions or none has a date. Otherwise it takes the
        /// latest dated session and normalizes it; for example, sessions on 3 and 17 of a month
        /// plus one undated give the 17th. A default result maps to null first, so the
        /// now-substitution in NormalizeDashboardDate is not reached here.
        /// </summary>
        private static DateTime? GetLatestCaseSessionDate(LegalCase legalCase)
        {
            if (legalCase.Sessions == null || legalCase.Sessions.Count == 0)
                return null;

            var latest = legalCase.Sessions
                .Where(s => s.SessionDate.HasValue)
                .Select(s => s.SessionDate!.Value)
                .OrderByDescending(d => d)
                .FirstOrDefault();

            return latest == default ? null : NormalizeDashboardDate(latest);
        }

        private readonly DispatcherTimer _pendingSessionsGateTimer;
        private readonly DispatcherTimer _sessionCountdownTimer;
        private SessionFilterPeriod _sessionPeriodFilter = SessionFilterPeriod.ThisWeek;
        /// <summary>
        /// Ten brushes built once and shared by every instance through the static field.
        /// </summary>
        private static readonly Brush[] LawyerColorPalette = new Brush[]
        {
            (Brush)new BrushConverter().ConvertFromString("#9962D0"),
            (Brush)new BrushConverter().ConvertFromString("#1976D2"),
            (Brush)new BrushConverter().ConvertFromString("#2E7D32"),
            (Brush)new BrushConverter().ConvertFromString("#C62828"),
            (Brush)new BrushConverter().ConvertFromString("#6A1B9A"),
            (Brush)new BrushConverter().ConvertFromString("#EF6C00"),
            (Brush)new BrushConverter().ConvertFromString("#0097A7"),
            (Brush)new BrushConverter().ConvertFromString("#5D4037"),
            (Brush)new BrushConverter().ConvertFromString("#8E24AA"),
            (Brush)new BrushConverter().ConvertFromString("#00838F")
        };
    }
}
