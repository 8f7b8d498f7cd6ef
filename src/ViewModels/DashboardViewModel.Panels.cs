/*
 * Loads the dashboard panels for the signed-in user. These are pending hearing updates and admin
 * overdue-session alerts (through the session service), unposted expense vouchers for admin-like
 * users, upcoming hearing cards, and government transaction follow-ups. Access is decided by
 * IsAdminLike and IsTeamLike on the AuthContext, which widen queries from the user's own records
 * to the team's or to all of them. RefreshSessionsOnlyAsync empties every list and then runs the
 * pending-session and voucher loaders here and the session/case follow-up loader
 * (LoadPendingDashboardItemsAsync) and government loader (LoadAllGovernmentTransactionsFollowUpsAsync)
 * of the other parts, one after another on one shared context. It then refreshes countdowns and
 * preview state. LoadUpcomingSessionsInternal and LoadGovernmentTransactionFollowUpsInternal here are
 * the card-building variants of those two and are not called by the refresh paths.
 * The session, voucher and government loaders swallow their own exceptions, so a failure there
 * leaves the other panels loading.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IxreNor.Entities;
using IxreNor.Infrastructure;
using IxreNor.Infrastructure.Auth;
using IxreNor.Services;


namespace IxreNor.ViewModels
{
    public partial class DashboardViewModel : BaseViewModel
    {
        //=================================================================================================================================
        // =========================
        // لوحة الجلسات والإجراءات
        // =========================
        private static PaymentStatus ComputePaymentStatusSnapshot(DateTime dueDate, decimal amountDue, decimal amountPaid)
        {
            // Amount checks run before any date check, so a settled or partly settled item never
            // reports as due or overdue; e.g. due 100 and paid 100 gives Paid, and paid 40 gives
            // PartiallyPaid, whatever the due date.
            if (amountDue > 0m && amountPaid >= amountDue)
                return PaymentStatus.Paid;

            // When nothing is due (amountDue 0), both amount checks fail and the status falls
            // through to the date rules, even if something was paid.
            if (amountPaid > 0m && amountPaid < amountDue)
                return PaymentStatus.PartiallyPaid;

            // Both sides are cut to the date, so the time part of dueDate plays no role; the
            // current day is the UTC day, not the local one.
            var today = DateTime.UtcNow.Date;
            var due = dueDate.Date;

            if (due > today)
                return PaymentStatus.NotYetDue;

            if (due == today)
                return PaymentStatus.DueToday;

            // Reached only for an unpaid past date, e.g. due yesterday with nothing paid.
            return PaymentStatus.Overdue;
        }
        // =========================
        // دوال قديمة (إن احتجتها)
        // =========================
        private static bool IsAdminLike(AuthContext? auth)
        {
            // A missing context counts as not admin-like; otherwise any one of the system, admin
            // or edit-all flags, or a role named sysadmin or admin, is enough.
            if (auth == null) return false;
            return auth.IsSystem
                   || auth.IsAdmin
                   || auth.CanEditAll
                   || auth.HasRole("sysadmin")
                   || auth.HasRole("admin");
        }

        private static bool IsTeamLike(AuthContext? auth)
        {
            // Team scope means the team-lead flag or a manager or team_manager role; a null
            // context yields false.
            if (auth == null) return false;
            return auth.IsTeamLead
                   || auth.HasRole("manager")
                   || auth.HasRole("team_manager");
        }

        private static IQueryable<GovernmentTransaction> BuildAccessibleGovernmentTransactionsQuery(
            AppDbContext db,
            AuthContext? auth)
        {
            // The customer query is passed on as a subquery without being run, so the database
            // receives one statement with an IN over the accessible customer ids.
            var accessibleCustomerIds = BuildAccessibleGovernmentCustomersQuery(db, auth).Select(c => c.Id);

            // A transaction is visible exactly when its customer is visible under the customer
            // rules below.
            return db.GovernmentTransactions
                .Where(g => accessibleCustomerIds.Contains(g.CustomerId));
        }

        private static IQueryable<Customer> BuildAccessibleGovernmentCustomersQuery(AppDbContext db, AuthContext? auth)
        {
            var q = db.Customers.AsQueryable();

            // Without a signed-in user the query is kept but matches no rows, so callers can still
            // compose on it and get an empty result.
            if (auth == null || auth.UserId <= 0)
                return q.Where(_ => false);

            // Admin-like users see every customer, unfiltered.
            if (IsAdminLike(auth))
                return q;

            var userId = auth.UserId;
            // The caller's own id is always added to the set, so a team lead with a null or empty
            // member list still matches their own customers.
            var ownerIds = new HashSet<int>(auth.MyTeamMemberIds ?? Array.Empty<int>()) { userId };

            // For team scope, a customer is visible if the primary lawyer, the creator or any
            // co-lawyer is the caller or a team member; EF Core turns the set lookups into IN
            // lists.
            if (IsTeamLike(auth))
            {
                return q.Where(c =>
                    (c.PrimaryLawyerUserId.HasValue && ownerIds.Contains(c.PrimaryLawyerUserId.Value)) ||
                    ownerIds.Contains(c.CreatedByUserId) ||
                    c.CoLawyers.Any(cl => ownerIds.Contains(cl.UserId)));
            }

            // Plain users see only customers where they themselves are primary lawyer, creator or
            // co-lawyer.
            return q.Where(c =>
                c.PrimaryLawyerUserId == userId ||
                c.CreatedByUserId == userId ||
                c.CoLawyers.Any(cl => cl.UserId == userId));
        }

        private static string GetGovernmentTransactionStageDisplay(GovernmentTransactionStage value)
        {
            // Maps stages to the Arabic labels shown on follow-up cards; a value without a case
            // falls back to its enum name, or its number when undefined.
            return value switch
            {
                GovernmentTransactionStage.Registration => "القيد",
                GovernmentTransactionStage.Preparation => "التجهيز",
                GovernmentTransactionStage.Submission => "التقديم",
                GovernmentTransactionStage.FollowUp => "المتابعة",
                GovernmentTransactionStage.Closure => "الإقفال",
                _ => value.ToString()
            };
        }

        private static string GetGovernmentTransactionStatusDisplay(GovernmentTransactionStatus value)
        {
            // Same pattern for status: an unknown value falls back to ToString rather than
            // throwing.
            return value switch
            {
                GovernmentTransactionStatus.Draft => "مسودة",
                GovernmentTransactionStatus.ReadyForSubmission => "جاهزة للتقديم",
                GovernmentTransactionStatus.Submitted => "تم التقديم",
                GovernmentTransactionStatus.UnderProcessing => "تحت الإجراء",
                GovernmentTransactionStatus.WaitingForDocuments => "بانتظار مستندات",
                GovernmentTransactionStatus.WaitingForResponse => "بانتظار رد",
                GovernmentTransactionStatus.Completed => "منجزة",
                GovernmentTransactionStatus.Rejected => "مرفوضة",
                GovernmentTransactionStatus.Cancelled => "ملغاة",
                _ => value.ToString()
            };
        }

        private static string GetGovernmentTransactionPriorityDisplay(GovernmentTransactionPriority value)
        {
            // Priority labels, with the same ToString fallback for any other value.
            return value switch
            {
                GovernmentTransactionPriority.Normal => "عادية",
                GovernmentTransactionPriority.High => "عالية",
                GovernmentTransactionPriority.Urgent => "عاجلة",
                _ => value.ToString()
            };
        }

        private static async Task<HashSet<int>> GetDirectFinancialCustomerIdsAsync(
            AppDbContext db,
            AuthContext? auth,
            CancellationToken ct)
        {
            var result = new HashSet<int>();

            // Admin-like users and callers without a valid user id both get an empty set, so the
            // result alone does not tell these two cases apart.
            if (IsAdminLike(auth))
                return result;

            var userId = auth?.UserId ?? 0;
            if (userId <= 0)
                return result;

            // Team members count only for team-like users with a member list; duplicates are
            // removed before the list goes into the query.
            var teamUserIds = (IsTeamLike(auth) && auth?.MyTeamMemberIds is not null)
                ? auth.MyTeamMemberIds.Distinct().ToList()
                : new List<int>();

            // Matches customers the user leads or created, plus (for team scope) customers whose
            // primary lawyer is a team member. Unlike the government customer rules, co-lawyers
            // and team-created customers are not matched; e.g. for user 5 with team [7], a
            // customer created by 7 whose primary lawyer is 9 is not returned.
            var ids = await db.Customers
                .AsNoTracking()
                .Where(c => c.PrimaryLawyerUserId == userId ||
                            c.CreatedByUserId == userId ||
                            (teamUserIds.Count > 0 && c.PrimaryLawyerUserId != null && teamUserIds.Contains(c.PrimaryLawyerUserId.Value)))
                .Select(c => c.Id)
                .Distinct()
                .ToListAsync(ct);

            // The ids are copied into a set so later membership checks are constant time.
            foreach (var id in ids)
                result.Add(id);

            return result;
        }

        // ✅ متابعات المعاملات الحكومية
        private async Task LoadGovernmentTransactionFollowUpsInternal(
            AppDbContext db,
            AuthContext? auth,
            CancellationToken ct)
        {
            // Any exception ends the load quietly, leaving the follow-up list as filled so far
            // while the rest of the dashboard keeps loading.
            try
            {
                // Uses the local date, unlike the UTC day used by the payment status helper.
                var today = DateTime.Today;
                var followUpBase = BuildAccessibleGovernmentTransactionsQuery(db, auth);

                // Open transactions (not completed or cancelled) qualify when they have no
                // follow-up date, their date falls within the window, or they are rejected or
                // waiting for documents or a response; e.g. with a window of 3 the date limit is
                // today plus 2 days. Rows sort by follow-up date (or start date), oldest first,
                // ties by newest id, capped at HomePendingItemsTakeCount. The follow-up date is the
                // transaction's DueDate and the start date its TransactionDate.
                var followUps = await followUpBase
                    .Include(g => g.Customer)
                    .Where(g =>
                        g.Status != GovernmentTransactionStatus.Completed
                        && g.Status != GovernmentTransactionStatus.Cancelled
                        && (
                            g.DueDate == null
                            || g.DueDate <= today.AddDays(GovernmentFollowUpOverdueDaysWindow - 1)
                            || g.Status == GovernmentTransactionStatus.Rejected
                            || g.Status == GovernmentTransactionStatus.WaitingForDocuments
                            || g.Status == GovernmentTransactionStatus.WaitingForResponse
                        )
                    )
                    .OrderBy(g => g.DueDate ?? g.TransactionDate)
                    .ThenByDescending(g => g.Id)
                    .Take(HomePendingItemsTakeCount)
                    .ToListAsync(ct);

                foreach (var g in followUps)
                {
                    // A missing follow-up date falls back to the start date, matching the sort key
                    // used in the query, and then to the day the record was created.
                    var nextDate = g.DueDate?.Date ?? g.TransactionDate?.Date ?? g.CreatedAt.Date;
                    // Whole days from the next date to today, where positive means late; e.g. a
                    // next date 3 days ago gives 3 and the message "late for 3 days".
                    var daysDelay = (today - nextDate).Days;
                    var isOverdue = daysDelay > 0;

                    // Non-overdue items read "due today" at zero and "due within N days"
                    // otherwise; e.g. a date 2 days ahead gives N = 2.
                    var statusMessage = isOverdue
                        ? $"متأخرة منذ {daysDelay} يوم"
                        : (nextDate == today ? "مستحقة اليوم" : $"مستحقة خلال {(nextDate - today).Days} يوم");

                    GovernmentTransactionsFollowUps.Add(new GovernmentTransactionFollowUpItem
                    {
                        GovernmentTransactionId = g.Id,
                        TransactionNumber = g.TransactionNumber ?? string.Empty,
                        AuthorityName = g.AuthorityName ?? string.Empty,
                        CustomerName = g.Customer?.Name ?? "—",
                        TransactionType = g.RequestType.ToString(),
                        StageDisplay = GetGovernmentTransactionStageDisplay(g.CurrentStage),
                        StatusDisplay = GetGovernmentTransactionStatusDisplay(g.Status),
                        PriorityDisplay = GetGovernmentTransactionPriorityDisplay(g.Priority),
                        DueDate = nextDate,
                        DaysDelay = isOverdue ? daysDelay : 0,
                        IsOverdue = isOverdue,
                        StatusMessage = statusMessage
                    });
                }
            }
            catch
            {
                // غير موجود في بعض النسخ/الداتابيس
            }
        }

        private async Task LoadPendingSessionTrackingInternal(
            LegalCaseSessionService sessionService,
            AuthContext? auth,
            CancellationToken ct)
        {
            // Both lists are emptied first, so a reload never shows stale rows, even when the user
            // check below returns early.
            PendingLawyerSessionUpdates.Clear();
            AdminPendingSessionAlerts.Clear();

            // With no signed-in user, any snooze is dropped and the gate is recomputed on the now
            // empty lists.
            if (auth is null || auth.UserId <= 0)
            {
                PendingSessionsSnoozedUntilLocal = null;
                UpdatePendingSessionsGateState();
                return;
            }

            try
            {
                var lawyerSessions = await sessionService.GetPendingSessionUpdatesForCurrentUserAsync(null, ct);

                // Each pending hearing is copied into a view item. A blank lawyer name shows as
                // "not specified", and the requirement and delay texts are built from the row's
                // own flags and duration.
                foreach (var x in lawyerSessions)
                {
                    PendingLawyerSessionUpdates.Add(new LawyerPendingSessionUpdateViewItem
                    {
                        SessionId = x.SessionId,
                        LegalCaseId = x.LegalCaseId,
                        SessionNumber = x.SessionNumber,
                        SessionLitigationLevel = LegalCaseSession.NormalizeSessionLitigationLevel(x.LitigationLevelSnapshot),
                        CaseNumber = x.CaseNumber,
                        CaseSubject = x.CaseSubject,
                        CustomerName = x.CustomerName,
                        LawyerName = string.IsNullOrWhiteSpace(x.LawyerName) ? "غير محدد" : x.LawyerName,
                        SessionDate = x.SessionDate,
                        SessionTimeText = x.SessionTimeText,
                        ScheduledAtLocal = x.ScheduledAtLocal,
                        DelayDuration = x.DelayDuration,
                        RequiresSummary = x.RequiresSummary,
                        RequiresNextStep = x.RequiresNextStep,
                        IsNextSessionDatePending = x.IsNextSessionDatePending,
                        RequirementText = BuildPendingRequirementText(x.RequiresSummary, x.RequiresNextStep, x.IsNextSessionDatePending),
                        DelayText = BuildDelayText(x.DelayDuration)
                    });
                }
            }
            catch (UnauthorizedAccessException)
            {
                // صلاحيات غير كافية: نتجاوز هذا الجزء بدون كسر اللوحة
            }
            catch (Exception)
            {
                // إشعار المتابعة غير إلزامي لتحميل بقية الصفحة
            }

            // Admin alerts load in their own try block, so a failure in the lawyer part does not
            // stop them and vice versa; non-admin users never call the admin service.
            if (IsAdminLike(auth))
            {
                try
                {
                    var adminSessions = await sessionService.GetPendingSessionAlertsForAdminsAsync(null, ct);

                    foreach (var x in adminSessions)
                    {
                        AdminPendingSessionAlerts.Add(new AdminPendingSessionAlertViewItem
                        {
                            SessionId = x.SessionId,
                            LegalCaseId = x.LegalCaseId,
                            SessionNumber = x.SessionNumber,
                            SessionLitigationLevel = LegalCaseSession.NormalizeSessionLitigationLevel(x.LitigationLevelSnapshot),
                            CaseNumber = x.CaseNumber,
                            CustomerName = x.CustomerName,
                            LawyerName = string.IsNullOrWhiteSpace(x.LawyerName) ? "غير محدد" : x.LawyerName,
                            SessionDate = x.SessionDate,
                            SessionTimeText = x.SessionTimeText,
                            ScheduledAtLocal = x.ScheduledAtLocal,
                            DelayDuration = x.DelayDuration,
                            RequiresSummary = x.RequiresSummary,
                            RequiresNextStep = x.RequiresNextStep,
                            IsNextSessionDatePending = x.IsNextSessionDatePending,
                            RequirementText = BuildPendingRequirementText(x.RequiresSummary, x.RequiresNextStep, x.IsNextSessionDatePending),
                            DelayText = BuildDelayText(x.DelayDuration)
                        });
                    }
                }
                catch (UnauthorizedAccessException)
                {
                    // صلاحيات غير كافية: نتجاوز هذا الجزء بدون كسر اللوحة
                }
                catch (Exception)
                {
                    // إشعار المتابعة غير إلزامي لتحميل بقية الصفحة
                }
            }

            // A stored snooze is dropped once there is nothing pending to snooze; the gate is
            // recomputed on every path out of this method.
            if (PendingLawyerSessionUpdatesCount <= 0)
            {
                PendingSessionsSnoozedUntilLocal = null;
            }

            UpdatePendingSessionsGateState();
        }

        // ✅ متابعة سندات المصروفات التي بانتظار اعتماد/ترحيل المحاسب
        private async Task LoadPendingExpenseVoucherTrackingInternal(
            AppDbContext db,
            AuthContext? auth,
            CancellationToken ct)
        {
            // Cleared up front; users who are not admin-like end with an empty list and only the
            // gate update.
            AdminPendingExpenseVoucherAlerts.Clear();

            if (!IsAdminLike(auth))
            {
                UpdatePendingExpenseVouchersGateState();
                return;
            }

            try
            {
                // The database filter is a coarse pre-filter that keeps rows where IsPosted is
                // false or Status is not exactly "Posted". The finer, case-insensitive posted
                // check runs in memory below. Results come newest voucher date first.
                var vouchers = await db.ExpenseVouchers
                    .AsNoTracking()
                    .Include(x => x.Customer)
                    .Include(x => x.Employee)
                    .Include(x => x.LegalCase)
                    .Where(x => !x.IsPosted || x.Status != "Posted")
                    .OrderByDescending(x => x.VoucherDate)
                    .ThenByDescending(x => x.Id)
                    .ToListAsync(ct);

                foreach (var voucher in vouchers)
                {
                    // A row with IsPosted false and Status " posted " passes the database filter
                    // but is skipped here, because the status is trimmed and lowercased before
                    // comparing.
                    if (IsExpenseVoucherPosted(voucher))
                        continue;

                    // After the skip above, exactly one flag is true: an unapproved voucher needs
                    // approval, and an approved one needs posting.
                    var requiresApproval = !IsExpenseVoucherApproved(voucher);
                    var requiresPosting = !requiresApproval && !IsExpenseVoucherPosted(voucher);

                    if (!requiresApproval && !requiresPosting)
                        continue;

                    AdminPendingExpenseVoucherAlerts.Add(new AdminPendingExpenseVoucherAlertViewItem
                    {
                        ExpenseVoucherId = voucher.Id,
                        VoucherNo = voucher.VoucherNo ?? string.Empty,
                        ExpenseType = string.IsNullOrWhiteSpace(voucher.ExpenseType) ? "مصروفات" : voucher.ExpenseType,
                        BeneficiaryName = ResolveExpenseVoucherBeneficiaryName(voucher),
                        CustomerName = voucher.Customer?.Name ?? string.Empty,
                        CaseNumber = voucher.LegalCase?.CaseNumber ?? string.Empty,
                        TotalAmount = voucher.TotalAmount,
                        CurrencyCode = string.IsNullOrWhiteSpace(voucher.CurrencyCode) ? "SAR" : voucher.CurrencyCode,
                        PaymentMethod = voucher.PaymentMethod ?? string.Empty,
                        VoucherDate = voucher.VoucherDate,
                        RequiresApproval = requiresApproval,
                        RequiresPosting = requiresPosting,
                        RequirementText = BuildExpenseVoucherPendingRequirementText(requiresApproval, requiresPosting),
                        StatusText = BuildExpenseVoucherStatusText(voucher, requiresApproval, requiresPosting)
                    });
                }
            }
            catch (Exception)
            {
                // الإشعار حسب الصلاحيات غير إلزامي لتحميل بقية الصفحة
            }

            UpdatePendingExpenseVouchersGateState();
        }

        /// <summary>
        /// Checks run in a fixed priority, and a pending next date overrides the next-step message,
        /// combining only with the summary one. E.g. summary, next step and pending date all true
        /// give the summary-plus-date-not-issued text; all false give an empty string.
        /// </summary>
        private static string BuildPendingRequirementText(bool requiresSummary, bool requiresNextStep, bool isNextSessionDatePending = false)
        {
            if (isNextSessionDatePending && requiresSummary)
                return "مطلوب إدخال موجز الجلسة، والموعد القادم لم يصدر بعد.";

            if (isNextSessionDatePending)
                return "بانتظار صدور موعد الجلسة القادمة. عند ورود الموعد حدّث هذه الجلسة وأدخل التاريخ.";

            if (requiresSummary && requiresNextStep)
                return "مطلوب إدخال موجز الجلسة وتحديد الإجراء التالي أو الموعد القادم.";

            if (requiresSummary)
                return "مطلوب إدخال موجز الجلسة.";

            if (requiresNextStep)
                return "مطلوب تحديد الإجراء التالي أو الموعد القادم.";

            return string.Empty;
        }

        private static string BuildDelayText(TimeSpan delayDuration)
        {
            // A zero or negative delay gives no text; otherwise the largest whole unit is used,
            // rounded down.
            if (delayDuration <= TimeSpan.Zero)
                return string.Empty;

            // E.g. 1 day 20 hours shows 1 day, and 90 minutes falls to the hour branch and shows 1
            // hour.
            if (delayDuration.TotalDays >= 1)
                return $"متأخرة منذ {(int)Math.Floor(delayDuration.TotalDays)} يوم.";

            if (delayDuration.TotalHours >= 1)
                return $"متأخرة منذ {(int)Math.Floor(delayDuration.TotalHours)} ساعة.";

            // Under an hour, minutes are floored but shown as at least 1, so a 20-second delay
            // reads 1 minute.
            return $"متأخرة منذ {Math.Max(1, (int)Math.Floor(delayDuration.TotalMinutes))} دقيقة.";
        }

        private static string BuildExpenseVoucherPendingRequirementText(bool requiresApproval, bool requiresPosting)
        {
            // The combined text comes first; as called from the voucher loader only one flag is
            // ever true, so the single-step texts are the ones shown there.
            if (requiresApproval && requiresPosting)
                return "السند بانتظار الاعتماد ثم الترحيل.";

            if (requiresApproval)
                return "السند بانتظار الاعتماد.";

            if (requiresPosting)
                return "السند بانتظار الترحيل.";

            return string.Empty;
        }

        private static string BuildExpenseVoucherStatusText(ExpenseVoucher entity, bool requiresApproval, bool requiresPosting)
        {
            // Pending flags win over stored values; after them a posted voucher reads as posted,
            // then the trimmed raw Status is shown, then "not specified".
            if (requiresApproval)
                return "بانتظار اعتماد";

            if (requiresPosting)
                return "بانتظار ترحيل";

            if (IsExpenseVoucherPosted(entity))
                return "مُرحّل";

            if (!string.IsNullOrWhiteSpace(entity.Status))
                return entity.Status.Trim();

            return "غير محدد";
        }

        private static string ResolveExpenseVoucherBeneficiaryName(ExpenseVoucher entity)
        {
            // The supplier name wins. A customer or employee id whose navigation is not loaded
            // gives a generic label instead of a name, and no party at all gives a dash.
            if (!string.IsNullOrWhiteSpace(entity.SupplierName))
                return entity.SupplierName.Trim();

            if (entity.CustomerId.HasValue)
                return entity.Customer?.Name ?? "عميل";

            if (entity.EmployeeId.HasValue)
                return entity.Employee?.FullName ?? "موظف";

            return "-";
        }

        private static bool IsExpenseVoucherApproved(ExpenseVoucher entity)
        {
            // Null counts as not approved.
            if (entity is null)
                return false;

            // A set posted flag implies approval whatever the Status says; otherwise an approved
            // or posted status counts in any letter case, e.g. " Approved " normalizes to
            // approved.
            if (entity.IsPosted)
                return true;

            var normalizedStatus = NormalizeVoucherStatus(entity.Status);
            return normalizedStatus == "approved" || normalizedStatus == "posted";
        }

        private static bool IsExpenseVoucherPosted(ExpenseVoucher entity)
        {
            if (entity is null)
                return false;

            // The flag wins; otherwise a posted status text in any letter case counts.
            if (entity.IsPosted)
                return true;

            return NormalizeVoucherStatus(entity.Status) == "posted";
        }

        private static string NormalizeVoucherStatus(string? status)
        {
            // Null, empty or blank statuses all become an empty string, which matches none of the
            // status names compared against.
            return string.IsNullOrWhiteSpace(status)
                ? string.Empty
                : status.Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Current time in the Windows zone Arab Standard Time; when the lookup throws (for example
        /// where that id is not registered), a fixed UTC plus three hours is used instead.
        /// </summary>
        private static DateTime GetKsaNowLocal()
        {
            try
            {
                var tz = TimeZoneInfo.FindSystemTimeZoneById("Arab Standard Time");
                return TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, tz);
            }
            catch
            {
                return DateTime.UtcNow.AddHours(3);
            }
        }

        private static bool ShouldHideResolvedSessionFromDashboard(LegalCaseSession session, DateTime today)
        {
            // Hidden only when every condition holds: a dated hearing today or earlier, a summary
            // filled in, no pending next date, and either a next hearing date or a terminal
            // status. Any missing piece keeps it visible; e.g. yesterday's hearing with a summary
            // and a next date is hidden.
            if (session is null)
                return false;

            if (session.IsNextSessionDatePending)
                return false;

            // الجلسات القادمة والحالات التي لا تزال تتطلب متابعة تبقى ظاهرة حسب منطق البطاقات.
            if (!session.SessionDate.HasValue)
                return false;

            if (session.SessionDate.Value.Date > today)
                return false;

            if (string.IsNullOrWhiteSpace(session.Summary))
                return false;

            // إذا تم تحديد جلسة لاحقة/موعد قادم فعليًا، لا داعي لإبقاء الجلسة القديمة في لوحة جلسات اليوم.
            if (session.NextSessionDate.HasValue)
                return true;

            // إذا تم تسجيل الجلسة كمنتهية فعلًا، أخفها من لوحة جلسات اليوم.
            return IsDashboardTerminalSessionStatus(session.SessionStatus);
        }

        private static bool IsDashboardTerminalSessionStatus(LegalCaseSessionStatus sessionStatus)
        {
            // The enum value's name is lowercased and matched by substring, so any status whose
            // name contains one of these fragments counts as terminal; a value with no name prints
            // as a number and matches none.
            var normalized = (sessionStatus.ToString() ?? string.Empty).Trim().ToLowerInvariant();

            if (string.IsNullOrWhiteSpace(normalized))
                return false;

            return normalized.Contains("complete")
                || normalized.Contains("completed")
                || normalized.Contains("closed")
                || normalized.Contains("finish")
                || normalized.Contains("done")
                || normalized.Contains("cancel")
                || normalized.Contains("judg")
                || normalized.Contains("archive")
                || normalized.Contains("final")
                || normalized.Contains("ended")
                || normalized.Contains("disposed");
        }

        // =========================
        // الجلسات القادمة داخل الداشبورد
        // =========================
        private async Task LoadUpcomingSessionsInternal(AppDbContext db, AuthContext? auth, CancellationToken ct)
        {
            // The window is inclusive at both ends; e.g. a window of 7 covers today through today
            // plus 7 days, eight calendar days.
            var today = DateTime.Today;
            var horizon = today.AddDays(UpcomingSessionsWindowDays);

            // Hearings that still need a next step or await a next date are included whatever
            // their date, on top of dated hearings inside the window. A hearing needs a next step
            // when its date has passed while it is still Scheduled with no next date set.
            var baseQuery = BuildAccessibleSessionsQuery(db, auth).Where(s =>
                (s.SessionDate != null && s.SessionDate < today && s.NextSessionDate == null && s.SessionStatus == LegalCaseSessionStatus.Scheduled)
                || s.IsNextSessionDatePending
                || (
                    s.SessionDate != null
                    && s.SessionDate.Value.Date >= today
                    && s.SessionDate.Value.Date <= horizon
                )
            );

            // The projection reads only the columns the cards use, with case, customer, lawyer and
            // co-lawyer data nested, so one query brings everything the loop below needs.
            var sessions = await baseQuery
                .Select(s => new
                {
                    s.Id,
                    s.LegalCaseId,
                    s.SessionNumber,
                    s.LitigationLevelSnapshot,
                    s.SessionDate,
                    s.SessionTimeText,
                    s.Summary,
                    s.NextSessionDate,
                    s.NextSessionTimeText,
                    NextAction = s.NextSessionRequests,
                    s.CreatedAt,
                    RequiresNextStep = s.SessionDate != null && s.SessionDate < today && s.NextSessionDate == null && s.SessionStatus == LegalCaseSessionStatus.Scheduled,
                    s.IsNextSessionDatePending,

                    Lawyer = s.AttendingLawyerUser,
                    LegalCase = s.LegalCase == null ? null : new
                    {
                        s.LegalCase.Id,
                        s.LegalCase.CaseNumber,
                        Subject = s.LegalCase.Description,
                        s.LegalCase.CaseType,
                        s.LegalCase.LitigationLevel,
                        s.LegalCase.Court,
                        s.LegalCase.CustomerId,
                        s.LegalCase.PrimaryLawyerUserId,
                        s.LegalCase.CreatedByUserId,
                        Customer = s.LegalCase.Customer == null ? null : new
                        {
                            s.LegalCase.Customer.Id,
                            s.LegalCase.Customer.Name,
                            s.LegalCase.Customer.Mobile,
                            s.LegalCase.Customer.Phone,
                            s.LegalCase.Customer.Email
                        },
                        PrimaryLawyer = s.LegalCase.PrimaryLawyer == null ? null : new
                        {
                            s.LegalCase.PrimaryLawyer.Id,
                            s.LegalCase.PrimaryLawyer.FullName,
                            s.LegalCase.PrimaryLawyer.Username
                        },
                        CoLawyers = s.LegalCase.Customer!.CoLawyers
                            .Select(cl => new
                            {
                                cl.UserId,
                                User = cl.User == null ? null : new
                                {
                                    cl.User.Id,
                                    cl.User.FullName,
                                    cl.User.Username
                                }
                            })
                            .ToList()
                    }
                })
                .ToListAsync(ct);

            // Sorting runs in memory after the query. Items needing a next step or a next date get
            // the key today minus (window + 1) days, earlier than any in-window date, so they
            // lead; e.g. a window of 7 gives today minus 8. Ties sort by the time text.
            foreach (var x in sessions
                .OrderBy(x => x.IsNextSessionDatePending || x.RequiresNextStep ? today.AddDays(-UpcomingSessionsWindowDays - 1) : (x.SessionDate ?? today).Date)
                .ThenBy(x => x.SessionTimeText))
            {
                // If building from date and time text yields null, the date alone is tried.
                var scheduledAt = BuildSessionDateTime(x.SessionDate, x.SessionTimeText)
                    ?? BuildSessionDateTime(x.SessionDate);

                // Days left is the floored difference from now, so a hearing 36 hours away gives 1
                // and one two hours past gives -1. Without a scheduled time the calendar-day gap
                // is used, and without any date 999.
                var daysLeft = scheduledAt.HasValue
                    ? (int)Math.Floor((scheduledAt.Value - DateTime.Now).TotalDays)
                    : (x.SessionDate.HasValue ? (x.SessionDate.Value.Date - today).Days : 999);

                // Pending items always get the waiting-for-next-date text. Otherwise the label is
                // a countdown from the scheduled time, a days count, or "later" when no date
                // exists.
                var urgency = (x.IsNextSessionDatePending || x.RequiresNextStep)
                    ? $"الموعد القادم لم يصدر بعد - بانتظار إدخال تاريخ الجلسة القادمة"
                    : scheduledAt.HasValue
                        ? BuildCountdownText(scheduledAt.Value)
                        : (x.SessionDate.HasValue ? $"خلال {daysLeft} يوم" : "الموعد لاحق");

                // The name falls back from the primary lawyer's full name to the username.
                var primaryLawyer = x.LegalCase?.PrimaryLawyer?.FullName
                    ?? x.LegalCase?.PrimaryLawyer?.Username;

                // The co-lawyers are those of the case's customer. Co-lawyers without a usable name
                // are dropped and repeats removed; a missing case gives an empty list, which joins
                // to an empty string.
                var coLawyers = x.LegalCase?.CoLawyers
                    .Select(cl => cl.User?.FullName ?? cl.User?.Username)
                    .Where(v => !string.IsNullOrWhiteSpace(v))
                    .Distinct()
                    .ToList()
                    ?? new List<string?>();

                // Key built from the session id alone, so it is the same on every reload.
                var itemId = $"session:{x.Id}";
                // The session's level snapshot is normalized, and the one result feeds both level
                // fields on the card.
                var sessionLitigationLevel = LegalCaseSession.NormalizeSessionLitigationLevel(
                    x.LitigationLevelSnapshot);

                (UpcomingSessionItemKind ItemKind, string SectionTitle, string SectionBadgeText) sessionCard = ClassifySessionCard(
                    x.SessionDate,
                    x.NextSessionDate,
                    x.NextAction,
                    x.IsNextSessionDatePending,
                    x.RequiresNextStep,
                    x.Summary);

                // CountdownText repeats the urgency rules but words the days fallback as "after N
                // days". StatusBrush is picked from the same scheduled time and days left.
                // Reminders can be sent only when a scheduled time exists.
                var item = new UpcomingSessionItem
                {
                    ItemId = itemId,
                    SessionId = x.Id,
                    LegalCaseId = x.LegalCaseId,

                    SessionNumber = x.SessionNumber,
                    SessionLitigationLevel = sessionLitigationLevel,
                    SessionDate = x.SessionDate.GetValueOrDefault(),
                    SessionTimeText = x.SessionTimeText ?? string.Empty,
                    ScheduledAtLocal = scheduledAt ?? x.SessionDate,

                    CaseNumber = x.LegalCase?.CaseNumber,
                    CaseSubject = x.LegalCase?.Subject,
                    CaseCourt = x.LegalCase?.Court,
                    LitigationLevel = sessionLitigationLevel,

                    PrimaryLawyerName = primaryLawyer,
                    CoLawyersNames = string.Join(" / ", coLawyers),

                    Summary = x.Summary,
                    NextSessionDate = x.NextSessionDate,
                    NextSessionTimeText = x.NextSessionTimeText,
                    NextAction = x.NextAction,
                    RequiresNextStepText = BuildRequiresNextStepText(x.RequiresNextStep, x.IsNextSessionDatePending),
                    IsNextSessionDatePending = x.IsNextSessionDatePending,

                    CountdownText = (x.IsNextSessionDatePending || x.RequiresNextStep)
                        ? "الموعد القادم لم يصدر بعد - بانتظار إدخال تاريخ الجلسة القادمة"
                        : scheduledAt.HasValue
                            ? BuildCountdownText(scheduledAt.Value)
                            : $"بعد {daysLeft} يوم",
                    UrgencyLabel = urgency,
                    ItemKind = sessionCard.ItemKind,
                    SectionTitle = sessionCard.SectionTitle,
                    SectionBadgeText = sessionCard.SectionBadgeText,
                    CardTitle = !string.IsNullOrWhiteSpace(x.LegalCase?.CaseNumber)
                        ? $"قضية {x.LegalCase!.CaseNumber}"
                        : (x.NextSessionDate.HasValue ? "جلسة قادمة" : "جلسة"),
                    CardSubtitle = x.IsNextSessionDatePending
                        ? "بانتظار صدور الموعد القادم"
                        : x.LegalCase?.Subject,
                    SecondaryLine = BuildSessionSecondaryLine(x.SessionDate, x.NextSessionDate, x.SessionTimeText, x.NextSessionTimeText, x.RequiresNextStep),
                    DetailLine = BuildSessionDetailLine(x.NextSessionDate, x.NextAction),
                    MetaLine = BuildSessionMetaLine(x.Lawyer?.FullName ?? x.Lawyer?.Username, x.NextSessionDate?.ToString("yyyy-MM-dd") ?? string.Empty, x.IsNextSessionDatePending),
                    DescriptionLine = !string.IsNullOrWhiteSpace(x.Summary)
                        ? x.Summary!
                        : (!string.IsNullOrWhiteSpace(x.NextAction)
                            ? x.NextAction!
                            : string.Empty),
                    StatusText = urgency,
                    StatusBrush = BuildUrgencyBrush(scheduledAt, daysLeft),

                    // Actions
                    CanOpenSession = true,
                    CanOpenCase = x.LegalCaseId > 0,
                    CanSendReminder = scheduledAt.HasValue,
                    CanSnoozeReminder = false,
                    HasWhatsAppNumber = !string.IsNullOrWhiteSpace(x.LegalCase?.Customer?.Mobile),
                    HasEmail = !string.IsNullOrWhiteSpace(x.LegalCase?.Customer?.Email),

                    // القيم الافتراضية للمنبه (سيتم تحديثها من قاعدة البيانات)
                    IsReminderEnabled = false,
                    ReminderMinutesBefore = 15
                };

                // Called after every action flag above is set and before the reminder lookup;
                // reminder lookups are awaited one card at a time on the shared context.
                item.ApplyActionAvailability();

                // التحقق من حالة المنبه في قاعدة البيانات وتحديث الخصائص
                await SetReminderFlagForItemAsync(db, item, ct);

                // Cards are added one by one in the sorted order computed above.
                AddUpcomingSessionCard(item);
            }
        }

        private async Task RefreshSessionsOnlyAsync()
        {
            // A fresh context for this refresh, disposed when the method ends; all database
            // loaders below share it.
            using var db = AppDbContextFactory.CreateDbContext();

            var auth = AuthService.GetCurrentUser();
            var sessionService = new LegalCaseSessionService();

            // Every dashboard list is emptied first, so rows from an earlier load never mix with
            // new ones.
            UpcomingSessions.Clear();
            SessionsToday.Clear();
            SessionsUpcoming.Clear();
            SessionsActionRequired.Clear();
            ReservedForJudgmentFollowUps.Clear();
            PostJudgmentDecisionFollowUps.Clear();
            AppealDeadlines.Clear();
            EnforcementFollowUps.Clear();
            GovernmentTransactionsFollowUps.Clear();
            PendingLawyerSessionUpdates.Clear();
            AdminPendingSessionAlerts.Clear();
            AdminPendingExpenseVoucherAlerts.Clear();

            // Loaders run strictly in turn because three of them share one context, and an EF Core
            // context does not allow overlapping operations; CancellationToken.None means none of
            // them can be cancelled.
            await LoadPendingSessionTrackingInternal(sessionService, auth, CancellationToken.None);
            await LoadPendingExpenseVoucherTrackingInternal(db, auth, CancellationToken.None);
            await LoadPendingDashboardItemsAsync(auth, db, CancellationToken.None);
            await LoadAllGovernmentTransactionsFollowUpsAsync(db, auth, CancellationToken.None);

            // Countdowns and preview state are recomputed only after all lists are filled.
            RefreshAllSessionCountdowns();
            UpdateDashboardPreviewState();
        }

        // =========================
        // تصدير PDF
        // =========================
        private async Task ExportSessionToPdfAsync(UpcomingSessionItem item)
        {
            // A null item does nothing; otherwise a modal message box is shown and the method
            // completes without any further awaiting.
            if (item == null)
                return;

            MessageBox.Show("جارٍ تحضير التقرير PDF...");
            await Task.CompletedTask;
        }
    }
}
