/*
 * Builds the dashboard's session and case lists for the signed-in user in one pass. It reads
 * sessions and cases from the database without tracking and narrows them to the user's customers
 * and team unless the user may see everything. It merges them with the pending-update and
 * admin-alert items already held by the view model, resolves lawyer names in one batched query,
 * and appends display items to the view model's collections. The pending collections must be
 * filled before this method runs, because they decide which sessions are loaded and which case
 * follow-ups are suppressed.
 */
using IxreNor.Entities;
using IxreNor.Infrastructure;
using IxreNor.Infrastructure.Auth;
using IxreNor.Services;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace IxreNor.ViewModels
{
    public partial class DashboardViewModel : BaseViewModel
    {
        public async Task LoadPendingDashboardItemsAsync(AuthContext auth, AppDbContext db, CancellationToken ct = default)
        {
            // Any exception ends the method without a message, including a cancellation through
            // ct. Items already appended stay in the collections, so a failure partway leaves the
            // dashboard partly filled.
            try
            {
                var userId = auth?.UserId ?? 0;
                // A null auth also gives 0 here, so past this point auth is never null and the
                // null-conditional checks below always reach the real values.
                if (userId == 0) return;

                // Any one of these flags or roles lifts every access filter below, so such a user
                // sees all active cases of every customer.
                var teamAll = auth?.IsSystem == true || auth?.IsAdmin == true || auth?.CanEditAll == true || auth?.HasRole("sysadmin") == true || auth?.HasRole("admin") == true;
                var teamLead = auth?.IsTeamLead == true || auth?.HasRole("manager") == true || auth?.HasRole("team_manager") == true;

                List<int> allowedCustomerIdsList = new List<int>();
                List<int> teamUserIdsList = new List<int>();

                // 1. Resolve Allowed Customers & Teams
                if (!teamAll)
                {
                    try
                    {
                        // The co-lawyer set is queried only when the model maps an entity type
                        // with one of these names. Otherwise the allowed customer list stays
                        // empty.
                        var coLawyerType = db.Model
                            .GetEntityTypes()
                            .FirstOrDefault(x => new[] { "CustomerCoLawyer", "CustomerCoLawyers" }.Contains(x.ClrType?.Name));

                        // If the lookup throws, the empty catch leaves the list empty. Access then
                        // rests only on team membership, which is itself empty for users who are
                        // not team leads.
                        if (coLawyerType?.ClrType != null)
                        {
                            allowedCustomerIdsList = await db.Set<CustomerCoLawyer>()
                                .AsNoTracking()
                                .Where(c => c.UserId == userId)
                                .Select(c => c.CustomerId)
                                .Distinct()
                                .ToListAsync(ct);
                        }
                    }
                    catch { }

                    // Only team leads get team member ids. Every restricted user also counts as a
                    // lawyer of their own: their own cases and the sessions they attend are theirs,
                    // besides the customers they are linked to as a co-lawyer.
                    if (teamLead && auth?.MyTeamMemberIds != null)
                    {
                        teamUserIdsList = auth.MyTeamMemberIds.ToList();
                    }
                    teamUserIdsList.Add(userId);
                }

                // 2. Define Dashboard Filters Range
                var today = DateTime.Today;
                // Dates are compared as half-open ranges from midnight. For example, if today is
                // the 10th at 00:00, then tomorrow is the 11th at 00:00, and "today" means from
                // today up to but not including tomorrow.
                var tomorrow = today.AddDays(1);
                // A struck-out case reappears once its snooze date is before tomorrow's midnight.
                // A snooze until 15:00 today shows the case now, and a snooze until tomorrow at
                // 00:00 keeps it hidden.
                var followUpVisibleBefore = today.AddDays(1);
                // The extra day makes the period inclusive of its last day. With ThisWeek on the
                // 10th, endLimit is the 18th at 00:00, so sessions up to the end of the 17th are
                // included. With Today, endLimit equals tomorrow, so the range for future
                // scheduled sessions is empty.
                var endLimit = (SessionPeriodFilter switch
                {
                    SessionFilterPeriod.Today => today,
                    SessionFilterPeriod.ThisWeek => today.AddDays(7),
                    SessionFilterPeriod.ThisMonth => today.AddDays(30),
                    _ => today.AddDays(7)
                })
                .AddDays(1);

                // ToDictionary throws on a repeated SessionId. The outer catch then ends the whole
                // load before anything is added.
                var pendingSessionUpdatesById = PendingLawyerSessionUpdates.ToDictionary(x => x.SessionId, x => x);
                var adminPendingAlertsById = AdminPendingSessionAlerts.ToDictionary(x => x.SessionId, x => x);
                // A session id can appear in both sources, so Distinct keeps the list that is sent
                // into the query from repeating ids.
                var pendingSessionIdsList = pendingSessionUpdatesById.Keys.Concat(adminPendingAlertsById.Keys).Distinct().ToList();

                // Case ids of 0 or less are dropped, so items without a real case never suppress
                // anything below.
                var trackedPendingCaseIds = new HashSet<int>(
                    PendingLawyerSessionUpdates.Select(x => x.LegalCaseId)
                                               .Concat(AdminPendingSessionAlerts.Select(x => x.LegalCaseId))
                                               .Where(x => x > 0));

                // Four cases qualify. Any session dated today qualifies whatever its status. Later
                // sessions within the period qualify only while Scheduled. Overdue sessions
                // qualify if still Scheduled on a case in an open status. Any session with a
                // pending update or admin alert also qualifies, provided it is dated and belongs
                // to an active case.
                var upcomingSessions = await db.LegalCaseSessions
                    .AsNoTracking()
                    .Include(s => s.LegalCase)
                        .ThenInclude(c => c.Customer)
                    .Where(s =>
                        s.SessionDate != null &&
                        s.LegalCase != null &&
                        s.LegalCase.IsActive &&
                        (
                            (s.SessionDate >= today && s.SessionDate < tomorrow) ||
                            (s.SessionDate >= tomorrow && s.SessionDate < endLimit && s.SessionStatus == LegalCaseSessionStatus.Scheduled) ||
                            (s.SessionDate < today && s.SessionStatus == LegalCaseSessionStatus.Scheduled &&
                                (s.LegalCase.Status == LegalCaseStatus.Registered ||
                                 s.LegalCase.Status == LegalCaseStatus.Open ||
                                 s.LegalCase.Status == LegalCaseStatus.InProgress ||
                                 s.LegalCase.Status == LegalCaseStatus.Postponed)) ||
                            pendingSessionIdsList.Contains(s.Id)
                        ))
                    .ToListAsync(ct);

                // Sessions are included so that GetLatestCaseSessionDate and the item builders can
                // work from the loaded case alone.
                var openCasesForFollowUps = await db.LegalCases
                    .AsNoTracking()
                    .Include(c => c.Customer)
                    .Include(c => c.Sessions)
                    .Where(c => c.IsActive &&
                                (c.Status == LegalCaseStatus.ReservedForJudgment ||
                                 c.Status == LegalCaseStatus.JudgmentIssued ||
                                 c.Status == LegalCaseStatus.UnderEnforcement))
                    .ToListAsync(ct);

                // Registered cases always qualify. Struck-out cases qualify only when not hidden
                // and when any snooze has run out, as set by followUpVisibleBefore.
                var registeredCasesForFollowUps = await db.LegalCases
                    .AsNoTracking()
                    .Include(c => c.Customer)
                    .Include(c => c.Sessions)
                    .Where(c =>
                        c.IsActive
                        && (c.Status == LegalCaseStatus.Registered
                            || (c.Status == LegalCaseStatus.StruckOut && !c.IsFollowUpHidden && (!c.FollowUpSnoozedUntil.HasValue || c.FollowUpSnoozedUntil.Value < followUpVisibleBefore))))
                    .ToListAsync(ct);

                // Access is applied in memory after loading. A row passes if its customer is an
                // allowed co-lawyer customer or if the user or a team member is its lawyer.
                if (!teamAll)
                {
                    // A session can also pass through its attending lawyer, even when the case's
                    // primary lawyer is outside the team. A session with no loaded case falls back
                    // to customer id 0.
                    upcomingSessions = upcomingSessions.Where(s =>
                        allowedCustomerIdsList.Contains(s.LegalCase?.CustomerId ?? 0) ||
                        (s.LegalCase != null && teamUserIdsList.Contains(s.LegalCase.PrimaryLawyerUserId)) ||
                        (s.AttendingLawyerUserId.HasValue && teamUserIdsList.Contains(s.AttendingLawyerUserId.Value))
                    ).ToList();

                    openCasesForFollowUps = openCasesForFollowUps.Where(c =>
                        allowedCustomerIdsList.Contains(c.CustomerId) ||
                        teamUserIdsList.Contains(c.PrimaryLawyerUserId)
                    ).ToList();

                    registeredCasesForFollowUps = registeredCasesForFollowUps.Where(c =>
                        allowedCustomerIdsList.Contains(c.CustomerId) ||
                        teamUserIdsList.Contains(c.PrimaryLawyerUserId)
                    ).ToList();
                }

                // The session list is sorted before any collection is filled, so every session
                // collection below is appended in date order.
                var sortedUpcomingSessions = upcomingSessions
                    .OrderBy(s => s.SessionDate)
                    .ToList();

                // These ids are taken before sessions are hidden or skipped further down. A case
                // with any loaded session still waiting for a next date never also shows as a
                // registered or struck-out follow-up.
                var pendingFollowUpCaseIds = sortedUpcomingSessions
                    .Where(s => s.IsNextSessionDatePending)
                    .Select(s => s.LegalCaseId)
                    .Where(id => id > 0)
                    .ToHashSet();

                // Registered and struck-out cases share one list but use different sort keys. A
                // struck-out case sorts by its latest session date, or by its creation date if it
                // has none. A registered case sorts by its creation date, and a missing creation
                // date sends it to the end.
                var sortedRegisteredFollowUps = registeredCasesForFollowUps
                    .OrderBy(c => c.Status == LegalCaseStatus.StruckOut
                        ? GetLatestCaseSessionDate(c) ?? NormalizeDashboardDate(c.CreatedAt)
                        : (c.CreatedAt == default ? DateTime.MaxValue : c.CreatedAt))
                    .ToList();

                // Only the reserved-for-judgment part of the open cases is taken here, oldest
                // latest session first.
                var sortedReservedForJudgmentFollowUps = openCasesForFollowUps
                    .Where(c => c.Status == LegalCaseStatus.ReservedForJudgment)
                    .OrderBy(c => GetLatestCaseSessionDate(c) ?? NormalizeDashboardDate(c.CreatedAt))
                    .ToList();

                // Cases sort by their post-judgment deadline. If that is missing, they fall back
                // to the latest session date and then to the creation date.
                var sortedPostJudgmentDecisionFollowUps = openCasesForFollowUps
                    .Where(c => c.Status == LegalCaseStatus.JudgmentIssued)
                    .OrderBy(c => ResolvePostJudgmentDeadline(c) ?? GetLatestCaseSessionDate(c) ?? NormalizeDashboardDate(c.CreatedAt))
                    .ToList();

                // Only enforcement cases that still have a blank enforcement number are listed,
                // which drops them from the dashboard once a number is entered.
                var sortedEnforcementFollowUps = openCasesForFollowUps
                    .Where(c => c.Status == LegalCaseStatus.UnderEnforcement && string.IsNullOrWhiteSpace(c.EnforcementNumber))
                    .OrderBy(c => NormalizeDashboardDate(c.CreatedAt))
                    .ToList();

                // Every lawyer id that any item may show is collected first, so that names come
                // from one database query instead of one query per item.
                var lawyerIds = new HashSet<int>();
                foreach (var s in sortedUpcomingSessions)
                {
                    var aid = s.AttendingLawyerUserId.GetValueOrDefault();
                    if (aid > 0) lawyerIds.Add(aid);
                    if (s.LegalCase != null && s.LegalCase.PrimaryLawyerUserId > 0)
                        lawyerIds.Add(s.LegalCase.PrimaryLawyerUserId);
                }

                foreach (var c in sortedRegisteredFollowUps)
                {
                    if (c.PrimaryLawyerUserId > 0) lawyerIds.Add(c.PrimaryLawyerUserId);
                }

                foreach (var c in sortedReservedForJudgmentFollowUps)
                {
                    if (c.PrimaryLawyerUserId > 0) lawyerIds.Add(c.PrimaryLawyerUserId);
                }

                foreach (var c in sortedPostJudgmentDecisionFollowUps)
                {
                    if (c.PrimaryLawyerUserId > 0) lawyerIds.Add(c.PrimaryLawyerUserId);
                }

                foreach (var c in sortedEnforcementFollowUps)
                {
                    if (c.PrimaryLawyerUserId > 0) lawyerIds.Add(c.PrimaryLawyerUserId);
                }

                // Lawyer names stay empty if there are no ids or if the query fails. Every item
                // then falls back to the signed-in user's name.
                var lawyerNames = new Dictionary<int, string>();
                if (lawyerIds.Count > 0)
                {
                    try
                    {
                        var fetchedUsers = await db.Users
                            .AsNoTracking()
                            .Where(u => lawyerIds.Contains(u.Id))
                            .Select(u => new { u.Id, u.FullName, u.Username })
                            .ToListAsync(ct);

                        // Users without a full name are shown by their username.
                        lawyerNames = fetchedUsers.ToDictionary(
                            x => x.Id,
                            x => string.IsNullOrWhiteSpace(x.FullName) ? x.Username : x.FullName
                        );
                    }
                    catch { }
                }

                // Items are only appended here. Nothing in this method clears these collections
                // before it adds to them.
                foreach (var s in sortedUpcomingSessions)
                {
                    if (ShouldHideResolvedSessionFromDashboard(s, today)) continue;

                    var pendingUpdateRequired = pendingSessionUpdatesById.ContainsKey(s.Id) ||
                                                adminPendingAlertsById.ContainsKey(s.Id);
                    // A session dated today or later on a case that already has a pending item
                    // elsewhere is skipped, so the case appears once through that pending item.
                    // For example, if case 7 has a pending update for an older session, its
                    // session tomorrow is not listed.
                    var isTrackedPendingCaseSession = !pendingUpdateRequired &&
                                                      trackedPendingCaseIds.Contains(s.LegalCaseId) &&
                                                      s.SessionDate?.Date >= today;

                    if (isTrackedPendingCaseSession) continue;

                    // The name shown is taken from the attending lawyer first, then from the
                    // case's primary lawyer, and finally from the signed-in user.
                    string? assignedLawyerRaw = null;

                    var attendingId = s.AttendingLawyerUserId.GetValueOrDefault();
                    if (attendingId > 0 && lawyerNames.TryGetValue(attendingId, out var an))
                    {
                        assignedLawyerRaw = an;
                    }
                    else if (s.LegalCase != null && s.LegalCase.PrimaryLawyerUserId > 0 && lawyerNames.TryGetValue(s.LegalCase.PrimaryLawyerUserId, out var pln))
                    {
                        assignedLawyerRaw = pln;
                    }
                    else
                    {
                        assignedLawyerRaw = auth?.FullName;
                    }

                    // With no loaded customer, a placeholder label with the customer id is used
                    // instead.
                    var customerName = s.LegalCase?.Customer?.Name ?? $"عميل #{s.LegalCase?.CustomerId ?? 0}";
                    var lawyerName = BuildShortLawyerName(assignedLawyerRaw);
                    var lawyerColor = GetLawyerColorBrush(assignedLawyerRaw);

                    var requirement = string.Empty;
                    var delay = string.Empty;
                    var pending = false;

                    // When a session has both a lawyer update and an admin alert, the lawyer
                    // update's texts win.
                    if (pendingSessionUpdatesById.TryGetValue(s.Id, out var lawUpdate))
                    {
                        requirement = lawUpdate.RequirementText;
                        delay = lawUpdate.DelayText;
                        pending = lawUpdate.IsNextSessionDatePending;
                    }
                    else if (adminPendingAlertsById.TryGetValue(s.Id, out var adminAlert))
                    {
                        requirement = adminAlert.RequirementText;
                        delay = adminAlert.DelayText;
                        pending = adminAlert.IsNextSessionDatePending;
                    }

                    // The ! on SessionDate holds because the query loaded only sessions whose date
                    // is not null.
                    var itemPending = new UpcomingSessionItem
                    {
                        SessionId = s.Id,
                        LegalCaseId = s.LegalCaseId,
                        SessionNumber = s.SessionNumber ?? string.Empty,
                        CaseNumber = s.CaseNumberSnapshot ?? s.LegalCase?.CaseNumber ?? "—",
                        CustomerName = customerName,
                        SessionDate = s.SessionDate!.Value,
                        TimeText = s.SessionTimeText ?? "—",
                        SessionType = s.SessionType,
                        CaseStatus = s.LegalCase?.Status ?? LegalCaseStatus.Unknown,
                        LitigationLevel = s.LegalCase?.LitigationLevel ?? LitigationLevel.Unknown,
                        SessionLitigationLevel = LegalCaseSession.NormalizeSessionLitigationLevel(s.LitigationLevelSnapshot),
                        LawyerName = lawyerName,
                        LawyerColorBrush = lawyerColor,
                        IsRegisteredCaseFollowUp = false,
                        IsPendingSessionUpdateRequired = pendingUpdateRequired,
                        IsNextSessionDatePendingFollowUp = pending,
                        PendingRequirementText = requirement,
                        DelayText = delay
                    };

                    // The countdown is refreshed only after all fields are set, because it depends
                    // on them.
                    itemPending.RefreshCountdownState();
                    UpcomingSessions.Add(itemPending);

                    // A pending item goes to the action list whatever its date. An overdue
                    // Scheduled session without a pending item goes into no bucket and is listed
                    // only in UpcomingSessions.
                    if (pendingUpdateRequired)
                    {
                        SessionsActionRequired.Add(itemPending);
                    }
                    else if (s.SessionDate!.Value.Date == today)
                    {
                        SessionsToday.Add(itemPending);
                    }
                    else if (s.SessionDate!.Value.Date > today)
                    {
                        SessionsUpcoming.Add(itemPending);
                    }
                }

                foreach (var c in sortedRegisteredFollowUps)
                {
                    // Case-level follow-ups are skipped whenever a session of the same case
                    // already carries the pending state.
                    if (pendingFollowUpCaseIds.Contains(c.Id) || trackedPendingCaseIds.Contains(c.Id))
                    {
                        continue;
                    }

                    // A struck-out case with a session after its latest struck-out decision is
                    // skipped, because the case is listed through that session.
                    if (c.Status == LegalCaseStatus.StruckOut && HasSessionAfterLatestStruckOutDecision(c))
                    {
                        continue;
                    }

                    string? assignedLawyerName = null;
                    if (c.PrimaryLawyerUserId > 0 && lawyerNames.TryGetValue(c.PrimaryLawyerUserId, out var an))
                    {
                        assignedLawyerName = an;
                    }
                    else
                    {
                        assignedLawyerName = auth?.FullName;
                    }

                    var lawName = BuildShortLawyerName(assignedLawyerName);
                    var lawColor = GetLawyerColorBrush(assignedLawyerName);
                    // Registered cases use the raw creation date, without the normalising that the
                    // struck-out path and the sort key apply.
                    var followUpDate = c.Status == LegalCaseStatus.StruckOut
                        ? GetLatestCaseSessionDate(c) ?? NormalizeDashboardDate(c.CreatedAt)
                        : c.CreatedAt;
                    // A missing date becomes the current time. A UTC date is turned into local
                    // time, so it compares correctly with DateTime.Today in the countdown.
                    if (followUpDate == default)
                    {
                        followUpDate = DateTime.Now;
                    }
                    else if (followUpDate.Kind == DateTimeKind.Utc)
                    {
                        followUpDate = followUpDate.ToLocalTime();
                    }

                    var isStruckOutFollowUp = c.Status == LegalCaseStatus.StruckOut;
                    // SessionId 0 marks an item that stands for a whole case and not for a
                    // session.
                    var itemReg = new UpcomingSessionItem
                    {
                        SessionId = 0,
                        LegalCaseId = c.Id,
                        SessionNumber = string.Empty,
                        CaseNumber = !string.IsNullOrWhiteSpace(c.CaseNumber) ? c.CaseNumber : "قيد التسجيل",
                        CustomerName = c.Customer?.Name ?? $"عميل #{c.CustomerId}",
                        SessionDate = followUpDate,
                        TimeText = isStruckOutFollowUp ? "متابعة الشطب" : "بانتظار الجلسة الأولى",
                        SessionType = LegalCaseSessionType.Other,
                        CaseStatus = c.Status,
                        LitigationLevel = c.LitigationLevel,
                        SessionLitigationLevel = LegalCaseSession.NormalizeSessionLitigationLevel(c.LitigationLevel),
                        LawyerName = lawName,
                        LawyerColorBrush = lawColor,
                        IsRegisteredCaseFollowUp = c.Status == LegalCaseStatus.Registered,
                        IsStruckOutCaseFollowUp = c.Status == LegalCaseStatus.StruckOut,
                        FollowUpSnoozedUntil = c.FollowUpSnoozedUntil,
                        IsFollowUpHidden = c.IsFollowUpHidden,
                        FollowUpHiddenReason = c.FollowUpHiddenReason
                    };

                    itemReg.RefreshCountdownState();
                    UpcomingSessions.Add(itemReg);
                    // Every registered or struck-out follow-up that is kept counts as action
                    // required, whatever its date.
                    SessionsActionRequired.Add(itemReg);
                }

                // The three judgment-stage loops share the same lawyer-name fallback and leave
                // building the item to their own builders.
                foreach (var c in sortedReservedForJudgmentFollowUps)
                {
                    string? assignedLawyerRaw = null;
                    if (c.PrimaryLawyerUserId > 0 && lawyerNames.TryGetValue(c.PrimaryLawyerUserId, out var an))
                    {
                        assignedLawyerRaw = an;
                    }
                    else
                    {
                        assignedLawyerRaw = auth?.FullName;
                    }

                    ReservedForJudgmentFollowUps.Add(
                        BuildReservedForJudgmentFollowUpItem(
                            c,
                            BuildShortLawyerName(assignedLawyerRaw),
                            GetLawyerColorBrush(assignedLawyerRaw)));
                }

                foreach (var c in sortedPostJudgmentDecisionFollowUps)
                {
                    string? assignedLawyerRaw = null;
                    if (c.PrimaryLawyerUserId > 0 && lawyerNames.TryGetValue(c.PrimaryLawyerUserId, out var an))
                    {
                        assignedLawyerRaw = an;
                    }
                    else
                    {
                        assignedLawyerRaw = auth?.FullName;
                    }

                    PostJudgmentDecisionFollowUps.Add(
                        BuildPostJudgmentDecisionFollowUpItem(
                            c,
                            BuildShortLawyerName(assignedLawyerRaw),
                            GetLawyerColorBrush(assignedLawyerRaw)));
                }

                foreach (var c in sortedEnforcementFollowUps)
                {
                    string? assignedLawyerRaw = null;
                    if (c.PrimaryLawyerUserId > 0 && lawyerNames.TryGetValue(c.PrimaryLawyerUserId, out var an))
                    {
                        assignedLawyerRaw = an;
                    }
                    else
                    {
                        assignedLawyerRaw = auth?.FullName;
                    }

                    EnforcementFollowUps.Add(
                        BuildEnforcementFollowUpItem(
                            c,
                            BuildShortLawyerName(assignedLawyerRaw),
                            GetLawyerColorBrush(assignedLawyerRaw)));
                }

                // 4. Load Appeal/Cassation Deadlines
                var deadlineLimit = today.AddDays(-15);
                // Each status is tracked against its own deadline. Reserved-for-judgment cases use
                // the appeal deadline, and judgment-issued cases use the cassation deadline.
                // Deadlines that passed up to 15 days ago are still loaded.
                var appealCasesQuery = db.LegalCases
                    .AsNoTracking()
                    .Include(c => c.Customer)
                    .Where(c => c.IsActive && (
                        (c.Status == LegalCaseStatus.ReservedForJudgment && c.AppealDeadline != null && c.AppealDeadline >= deadlineLimit) ||
                        (c.Status == LegalCaseStatus.JudgmentIssued && c.CassationDeadline != null && c.CassationDeadline >= deadlineLimit)
                    ));

                var fetchedAppealCases = await appealCasesQuery.ToListAsync(ct);

                // ShouldTrackAppealDeadline filters further in memory, after the database query.
                fetchedAppealCases = fetchedAppealCases
                    .Where(ShouldTrackAppealDeadline)
                    .ToList();

                // The deadlines are narrowed by the same rule as the case follow-ups: an allowed
                // co-lawyer customer, or the user or a team member as the case's lawyer.
                if (!teamAll)
                {
                    fetchedAppealCases = fetchedAppealCases.Where(c =>
                        allowedCustomerIdsList.Contains(c.CustomerId) ||
                        teamUserIdsList.Contains(c.PrimaryLawyerUserId)).ToList();
                }

                // Cases without a tracked deadline sort last. They are then skipped below, so they
                // never reach the list.
                var sortedAppealCases = fetchedAppealCases.OrderBy(c =>
                {
                    var deadline = GetTrackedObjectionDeadline(c);
                    return deadline ?? DateTime.MaxValue;
                }).ToList();

                foreach (var c in sortedAppealCases)
                {
                    var deadline = GetTrackedObjectionDeadline(c);
                    if (!deadline.HasValue)
                        continue;

                    // CaseNumber comes from ResolveDeadlineTrackingCaseNumber and not from the
                    // case number field directly.
                    AppealDeadlines.Add(new AppealCountdownItem
                    {
                        LegalCaseId = c.Id,
                        CaseNumber = ResolveDeadlineTrackingCaseNumber(c),
                        CustomerName = c.Customer?.Name ?? $"عميل #{c.CustomerId}",
                        Deadline = deadline.Value,
                        Status = c.Status
                    });
                }
            }
            catch (Exception)
            {
                // silent catch
            }
        }
    }
}
