/*
 * Manages court hearing sessions for legal cases: it reads them with per-user access checks,
 * creates and updates them with validation, soft-removes attachments, and works out which past
 * sessions still lack an outcome or a next step. Every public method gets the current user from
 * AuthService, opens its own short-lived context from AppDbContextFactory, and checks case access
 * or edit rights before touching data. Saving a session runs text normalization, lawyer
 * assignment, snapshot resolution and validation in that order, then saves once to obtain the Id.
 * After that it may update the case status and create or sync the follow-up session before a
 * second save. One pending-session loader feeds the lawyer list, the admin list, the follow-up
 * visibility check and the guard that blocks new sessions while an earlier one is incomplete.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using IxreNor.Entities;
using IxreNor.Infrastructure;
using IxreNor.Infrastructure.Auth;

namespace IxreNor.Services
{
    /// <summary>
    /// Holds no fields: every call builds its own context and reads the current user afresh, so
    /// instances carry no state between calls.
    /// </summary>
    public sealed class LegalCaseSessionService
    {
        /// <summary>
        /// One row of the list shown to a non-admin user: a past session of theirs that still needs
        /// a summary or a next step, copied from the internal projection after the user filter.
        /// </summary>
        public sealed class LawyerPendingSessionUpdateItem
        {
            public int SessionId { get; set; }
            public int LegalCaseId { get; set; }
            public string SessionNumber { get; set; } = "";
            public LitigationLevel LitigationLevelSnapshot { get; set; } = LitigationLevel.FirstInstance;
            public string CaseNumber { get; set; } = "";
            public string CaseSubject { get; set; } = "";
            public string CustomerName { get; set; } = "";
            public int? AttendingLawyerUserId { get; set; }
            public string LawyerName { get; set; } = "";
            public DateTime SessionDate { get; set; }
            public string SessionTimeText { get; set; } = "";
            public DateTime ScheduledAtLocal { get; set; }
            public TimeSpan DelayDuration { get; set; }
            public bool RequiresSummary { get; set; }
            public bool RequiresNextStep { get; set; }
            public bool IsNextSessionDatePending { get; set; }

            /// <summary>
            /// True when either requirement is outstanding; the loader drops rows where both are
            /// false, so rows reaching callers normally have this set.
            /// </summary>
            public bool HasBlockingRequirement => RequiresSummary || RequiresNextStep;
            /// <summary>
            /// Whole minutes of delay, rounded down, never negative. For example, a delay of 90
            /// minutes 40 seconds gives 90, and a zero or negative delay gives 0.
            /// </summary>
            public int DelayMinutes => DelayDuration <= TimeSpan.Zero ? 0 : (int)Math.Floor(DelayDuration.TotalMinutes);
        }

        /// <summary>
        /// Admin counterpart of the lawyer row. It has no case subject and no blocking flag,
        /// because the admin query keeps only blocking rows before copying.
        /// </summary>
        public sealed class AdminPendingSessionAlertItem
        {
            public int SessionId { get; set; }
            public int LegalCaseId { get; set; }
            public string SessionNumber { get; set; } = "";
            public LitigationLevel LitigationLevelSnapshot { get; set; } = LitigationLevel.FirstInstance;
            public string CaseNumber { get; set; } = "";
            public string CustomerName { get; set; } = "";
            public int? AttendingLawyerUserId { get; set; }
            public string LawyerName { get; set; } = "";
            public DateTime SessionDate { get; set; }
            public string SessionTimeText { get; set; } = "";
            public DateTime ScheduledAtLocal { get; set; }
            public TimeSpan DelayDuration { get; set; }
            public bool RequiresSummary { get; set; }
            public bool RequiresNextStep { get; set; }
            public bool IsNextSessionDatePending { get; set; }
            /// <summary>
            /// Same rounding as the lawyer row: a delay of 2 hours 5.9 minutes gives 125.
            /// </summary>
            public int DelayMinutes => DelayDuration <= TimeSpan.Zero ? 0 : (int)Math.Floor(DelayDuration.TotalMinutes);
        }

        /// <summary>
        /// Internal row built by the pending loader. It joins session and case data, adds resolved
        /// customer and lawyer names, and holds the computed schedule time, delay and requirement
        /// flags that every pending-related query filters on.
        /// </summary>
        private sealed class PendingSessionProjection
        {
            public int SessionId { get; set; }
            public int LegalCaseId { get; set; }
            public string SessionNumber { get; set; } = "";
            public LitigationLevel LitigationLevelSnapshot { get; set; } = LitigationLevel.FirstInstance;
            /// <summary>
            /// Comes from the case, not the session. The lawyer list uses it to match co-lawyer
            /// access when a session has no attending lawyer.
            /// </summary>
            public int CustomerId { get; set; }
            public int? AttendingLawyerUserId { get; set; }
            public string CaseNumber { get; set; } = "";
            public string CaseSubject { get; set; } = "";
            public string CustomerName { get; set; } = "";
            public string LawyerName { get; set; } = "";
            public DateTime SessionDate { get; set; }
            public string SessionTimeText { get; set; } = "";
            public string Summary { get; set; } = "";
            public string Notes { get; set; } = "";
            public DateTime? NextSessionDate { get; set; }
            public bool IsNextSessionDatePending { get; set; }
            public string NextSessionTimeText { get; set; } = "";
            public LegalCaseSessionStatus SessionStatus { get; set; }
            public DateTime ScheduledAtLocal { get; set; }
            public bool RequiresSummary { get; set; }
            public bool RequiresNextStep { get; set; }
            /// <summary>
            /// Current time minus the scheduled time. Since the loader skips future sessions, this
            /// is zero or positive.
            /// </summary>
            public TimeSpan DelayDuration { get; set; }

            public bool HasBlockingRequirement => RequiresSummary || RequiresNextStep;
        }

        // ------------------------------------------------------------
        // READ: Sessions by case
        // ------------------------------------------------------------
        public async Task<IReadOnlyList<LegalCaseSession>> GetSessionsByCaseAsync(
            int legalCaseId,
            bool includeAttachments = false,
            CancellationToken ct = default)
        {
            // A non-positive id returns an empty list before the login check, so no exception is
            // raised for it.
            if (legalCaseId <= 0)
                return Array.Empty<LegalCaseSession>();

            var auth = AuthService.GetCurrentUser();
            if (auth == null)
                throw new UnauthorizedAccessException("غير مسجّل الدخول.");

            using var db = AppDbContextFactory.CreateDbContext();

            // Access is checked against the requested case before any session is read; without
            // rights the call throws UnauthorizedAccessException.
            if (!await CanAccessCaseAsync(db, auth, legalCaseId, ct).ConfigureAwait(false))
                throw new UnauthorizedAccessException("غير مصرح: لا تملك صلاحية الوصول لهذه القضية.");

            IQueryable<LegalCaseSession> q = db.LegalCaseSessions.AsNoTracking()
                .Where(s => s.LegalCaseId == legalCaseId)
                .Include(s => s.AttendingLawyerUser)
                .Include(s => s.NextAttendingLawyerUser);

            // Filtered include: only active attachments are loaded, so soft-removed ones never
            // reach the caller.
            if (includeAttachments)
                q = q.Include(s => s.Attachments.Where(a => a.IsActive));

            // Newest session date first; sessions on the same date are ordered by descending Id,
            // so the later-inserted one comes first.
            var list = await q
                .OrderByDescending(s => s.SessionDate)
                .ThenByDescending(s => s.Id)
                .ToListAsync(ct)
                .ConfigureAwait(false);

            // The entities are untracked, so rewriting the level here only changes what the caller
            // sees and is never saved back.
            foreach (var session in list)
            {
                session.LitigationLevelSnapshot = LegalCaseSession.NormalizeSessionLitigationLevel(session.LitigationLevelSnapshot);
            }

            return list;
        }

        public async Task<LegalCaseSession?> GetByIdAsync(
            int sessionId,
            bool includeAttachments = false,
            CancellationToken ct = default)
        {
            if (sessionId <= 0)
                return null;

            var auth = AuthService.GetCurrentUser();
            if (auth == null)
                throw new UnauthorizedAccessException("غير مسجّل الدخول.");

            using var db = AppDbContextFactory.CreateDbContext();

            IQueryable<LegalCaseSession> q = db.LegalCaseSessions.AsNoTracking()
                .Where(s => s.Id == sessionId)
                .Include(s => s.AttendingLawyerUser)
                .Include(s => s.NextAttendingLawyerUser);

            if (includeAttachments)
                q = q.Include(s => s.Attachments.Where(a => a.IsActive));

            // The row is loaded first because its case id is needed for the access check; a
            // missing session returns null without any authorization error.
            var session = await q.FirstOrDefaultAsync(ct).ConfigureAwait(false);
            if (session == null)
                return null;

            if (!await CanAccessCaseAsync(db, auth, session.LegalCaseId, ct).ConfigureAwait(false))
                throw new UnauthorizedAccessException("غير مصرح: لا تملك صلاحية الوصول لهذه القضية.");

            // Same in-memory level normalization as the list query; nothing is written back.
            session.LitigationLevelSnapshot = LegalCaseSession.NormalizeSessionLitigationLevel(session.LitigationLevelSnapshot);
            return session;
        }

        public async Task<IReadOnlyList<LegalCaseSessionAttachment>> GetAttachmentsAsync(
            int sessionId,
            CancellationToken ct = default)
        {
            if (sessionId <= 0)
                return Array.Empty<LegalCaseSessionAttachment>();

            var auth = AuthService.GetCurrentUser();
            if (auth == null)
                throw new UnauthorizedAccessException("غير مسجّل الدخول.");

            using var db = AppDbContextFactory.CreateDbContext();

            // Only the id and case id are fetched, which is enough for the existence check and the
            // access check.
            var session = await db.LegalCaseSessions.AsNoTracking()
                .Where(s => s.Id == sessionId)
                .Select(s => new { s.Id, s.LegalCaseId })
                .FirstOrDefaultAsync(ct)
                .ConfigureAwait(false);

            if (session == null)
                return Array.Empty<LegalCaseSessionAttachment>();

            if (!await CanAccessCaseAsync(db, auth, session.LegalCaseId, ct).ConfigureAwait(false))
                throw new UnauthorizedAccessException("غير مصرح: لا تملك صلاحية الوصول لهذه القضية.");

            // Queried directly rather than through the session, keeping only active attachments,
            // newest first with Id as the tie-breaker.
            return await db.LegalCaseSessionAttachments.AsNoTracking()
                .Where(a => a.LegalCaseSessionId == sessionId && a.IsActive)
                .OrderByDescending(a => a.CreatedAt)
                .ThenByDescending(a => a.Id)
                .ToListAsync(ct)
                .ConfigureAwait(false);
        }

        public async Task<IReadOnlyList<LawyerPendingSessionUpdateItem>> GetPendingSessionUpdatesForCurrentUserAsync(
            DateTime? nowLocal = null,
            CancellationToken ct = default)
        {
            var auth = AuthService.GetCurrentUser();
            if (auth == null)
                throw new UnauthorizedAccessException("غير مسجّل الدخول.");

            using var db = AppDbContextFactory.CreateDbContext();

            // Flags on the auth context are checked first; the role lookup in the database runs
            // only when none of them is set.
            bool isAdminLike = auth.IsAdmin || auth.IsSystem || auth.CanEditAll;
            if (!isAdminLike)
            {
                isAdminLike = await IsAdminLikeAsync(db, auth.UserId, ct).ConfigureAwait(false);
            }

            // Admin-like users always get an empty list here; their overdue sessions are served by
            // the admin alert query instead.
            if (isAdminLike)
                return Array.Empty<LawyerPendingSessionUpdateItem>();

            var now = NormalizeToKsa(nowLocal);
            // Pending rows are loaded for every case, and the user filter is applied afterwards in
            // memory.
            var pendingRows = await LoadPendingSessionProjectionsAsync(db, now, ct).ConfigureAwait(false);
            // Co-lawyer matches are resolved for every customer in the pending rows. Sessions
            // without an attending lawyer rely on this set.
            var accessibleCustomerIds = await ResolvePendingCustomerIdsForCurrentUserAsync(db, auth, pendingRows, ct).ConfigureAwait(false);

            // A session with an attending lawyer goes only to that lawyer. A session without one
            // goes to any co-lawyer of the case's customer. For example, a session assigned to
            // user 7 is hidden from user 9 even if user 9 is a co-lawyer of that customer.
            return pendingRows
                .Where(x => x.HasBlockingRequirement)
                .Where(x => (x.AttendingLawyerUserId.HasValue && x.AttendingLawyerUserId.Value > 0)
                    ? x.AttendingLawyerUserId.Value == auth.UserId
                    : (x.CustomerId > 0 && accessibleCustomerIds.Contains(x.CustomerId)))
                .OrderBy(x => x.ScheduledAtLocal)
                .ThenBy(x => x.SessionId)
                .Select(x => new LawyerPendingSessionUpdateItem
                {
                    SessionId = x.SessionId,
                    LegalCaseId = x.LegalCaseId,
                    SessionNumber = x.SessionNumber,
                    LitigationLevelSnapshot = x.LitigationLevelSnapshot,
                    CaseNumber = x.CaseNumber,
                    CaseSubject = x.CaseSubject,
                    CustomerName = x.CustomerName,
                    AttendingLawyerUserId = x.AttendingLawyerUserId,
                    LawyerName = x.LawyerName,
                    SessionDate = x.SessionDate,
                    SessionTimeText = x.SessionTimeText,
                    ScheduledAtLocal = x.ScheduledAtLocal,
                    DelayDuration = x.DelayDuration,
                    RequiresSummary = x.RequiresSummary,
                    RequiresNextStep = x.RequiresNextStep,
                    IsNextSessionDatePending = x.IsNextSessionDatePending
                })
                .ToList();
        }

        public async Task<IReadOnlyList<AdminPendingSessionAlertItem>> GetPendingSessionAlertsForAdminsAsync(
            DateTime? nowLocal = null,
            CancellationToken ct = default)
        {
            var auth = AuthService.GetCurrentUser();
            if (auth == null)
                throw new UnauthorizedAccessException("غير مسجّل الدخول.");

            using var db = AppDbContextFactory.CreateDbContext();

            bool isAdminLike = auth.IsAdmin || auth.IsSystem || auth.CanEditAll;
            if (!isAdminLike)
            {
                isAdminLike = await IsAdminLikeAsync(db, auth.UserId, ct).ConfigureAwait(false);
            }

            if (!isAdminLike)
                return Array.Empty<AdminPendingSessionAlertItem>();

            var now = NormalizeToKsa(nowLocal);
            var pendingRows = await LoadPendingSessionProjectionsAsync(db, now, ct).ConfigureAwait(false);

            // Longest delay first, so the most overdue sessions head the admin list; equal delays
            // are ordered by schedule time and then Id.
            return pendingRows
                .Where(x => x.HasBlockingRequirement)
                .OrderByDescending(x => x.DelayDuration)
                .ThenBy(x => x.ScheduledAtLocal)
                .ThenBy(x => x.SessionId)
                .Select(x => new AdminPendingSessionAlertItem
                {
                    SessionId = x.SessionId,
                    LegalCaseId = x.LegalCaseId,
                    SessionNumber = x.SessionNumber,
                    LitigationLevelSnapshot = x.LitigationLevelSnapshot,
                    CaseNumber = x.CaseNumber,
                    CustomerName = x.CustomerName,
                    AttendingLawyerUserId = x.AttendingLawyerUserId,
                    LawyerName = x.LawyerName,
                    SessionDate = x.SessionDate,
                    SessionTimeText = x.SessionTimeText,
                    ScheduledAtLocal = x.ScheduledAtLocal,
                    DelayDuration = x.DelayDuration,
                    RequiresSummary = x.RequiresSummary,
                    RequiresNextStep = x.RequiresNextStep,
                    IsNextSessionDatePending = x.IsNextSessionDatePending
                })
                .ToList();
        }

        /// <summary>
        /// Reuses the full lawyer query, so an admin-like user always gets false here.
        /// </summary>
        public async Task<bool> HasBlockingPendingSessionsForCurrentUserAsync(
            DateTime? nowLocal = null,
            CancellationToken ct = default)
        {
            // Any failure in the underlying query, such as a missing login, propagates to the
            // caller.
            var pending = await GetPendingSessionUpdatesForCurrentUserAsync(nowLocal, ct).ConfigureAwait(false);
            return pending.Any();
        }

        public async Task<bool> CanShowSessionInFollowUpAsync(
            int sessionId,
            DateTime? nowLocal = null,
            CancellationToken ct = default)
        {
            if (sessionId <= 0)
                return false;

            var auth = AuthService.GetCurrentUser();
            if (auth == null)
                throw new UnauthorizedAccessException("غير مسجّل الدخول.");

            using var db = AppDbContextFactory.CreateDbContext();

            var session = await db.LegalCaseSessions.AsNoTracking()
                .Where(s => s.Id == sessionId)
                .Select(s => new { s.Id, s.LegalCaseId, s.SessionDate, s.SessionTimeText })
                .FirstOrDefaultAsync(ct)
                .ConfigureAwait(false);

            if (session == null)
                return false;

            if (!await CanAccessCaseAsync(db, auth, session.LegalCaseId, ct).ConfigureAwait(false))
                throw new UnauthorizedAccessException("غير مصرح: لا تملك صلاحية الوصول لهذه القضية.");

            // Either the caller's clock or the current UTC+3 wall-clock time.
            var now = NormalizeToKsa(nowLocal);

            // Unparseable time text is treated as 23:59 on the session date, the same fallback the
            // pending loader uses, so both sides of the later comparison agree.
            if (!TryBuildScheduledLocalDateTime(session.SessionDate, session.SessionTimeText, out var currentScheduledAt))
            {
                if (!session.SessionDate.HasValue)
                    return false;

                currentScheduledAt = session.SessionDate.Value.Date.AddHours(23).AddMinutes(59);
            }

            var pending = await LoadPendingSessionProjectionsAsync(db, now, ct).ConfigureAwait(false);

            // The session is shown only if no other blocking session of the same case is scheduled
            // before it. On a tie in time, the lower Id counts as earlier. For example, sessions
            // 10 and 12 both at 09:00, with 10 still blocking, hide session 12, while session 10
            // itself stays visible.
            return !pending.Any(x =>
                x.LegalCaseId == session.LegalCaseId &&
                x.SessionId != session.Id &&
                x.HasBlockingRequirement &&
                (x.ScheduledAtLocal < currentScheduledAt ||
                 (x.ScheduledAtLocal == currentScheduledAt && x.SessionId < session.Id)));
        }

        // ------------------------------------------------------------
        // CREATE / UPDATE
        // ------------------------------------------------------------
        public Task<int> CreateSessionAsync(LegalCaseSession entity, CancellationToken ct = default)
            => CreateSessionAsync(entity, null, ct);

        /// <summary>
        /// The call order matters. The blocking guard runs before anything else, the first-session
        /// check runs before the insert, and the first save has to happen before the follow-up
        /// session can be created, because that step needs the new Id.
        /// </summary>
        public async Task<int> CreateSessionAsync(
            LegalCaseSession entity,
            LegalCaseStatus? selectedCaseStatus,
            CancellationToken ct = default)
        {
            if (entity == null) throw new ArgumentNullException(nameof(entity));

            var auth = AuthService.GetCurrentUser();
            if (auth == null)
                throw new UnauthorizedAccessException("غير مسجّل الدخول.");

            if (entity.LegalCaseId <= 0)
                throw new ValidationException("القضية مطلوبة.");

            using var db = AppDbContextFactory.CreateDbContext();

            // Edit rights reduce to the same checks as read access, as CanEditCaseAsync shows.
            if (!await CanEditCaseAsync(db, auth, entity.LegalCaseId, ct).ConfigureAwait(false))
                throw new UnauthorizedAccessException("غير مصرح: لا تملك صلاحية إضافة جلسة لهذه القضية.");

            // Throws if any earlier session of this case is still overdue and missing a summary or
            // next step, so a new session cannot skip an unfinished one.
            await EnsureNoBlockingPreviousSessionsAsync(db, entity.LegalCaseId, null, ct).ConfigureAwait(false);

            var legalCase = await db.LegalCases
                .FirstOrDefaultAsync(c => c.Id == entity.LegalCaseId, ct)
                .ConfigureAwait(false);

            // A missing case gives 0, which downstream means "no primary lawyer" and leaves the
            // attending lawyer as entered only when the user may change assignments.
            int primaryLawyerUserId = legalCase?.PrimaryLawyerUserId ?? 0;
            bool canChangeSessionAttendingLawyer = await CanChangeSessionAttendingLawyerAsync(db, auth, legalCase, ct).ConfigureAwait(false);

            if (legalCase != null && string.IsNullOrWhiteSpace(entity.CaseSubjectSnapshot))
                entity.CaseSubjectSnapshot = legalCase.Description;

            // Normalization has to come first: it clears stale next-session fields, so the
            // assignment step and validation see only the fields that still apply.
            NormalizeSessionTextFields(entity);
            NormalizeAttendingLawyerAssignments(entity, primaryLawyerUserId, canChangeSessionAttendingLawyer);
            // A FirstInstance value from the caller is treated as unset, and the case's own level
            // is used instead.
            entity.LitigationLevelSnapshot = ResolveSessionLitigationLevelSnapshot(legalCase, entity.LitigationLevelSnapshot);
            // The case number is chosen from the snapshot level. For example, an Appeal level
            // picks the case's appeal number when it has one.
            entity.CaseNumberSnapshot = ResolveSessionCaseNumberSnapshot(legalCase, entity.LitigationLevelSnapshot, entity.CaseNumberSnapshot);

            // With no number entered, the next free number for this case and level is used. For
            // example, existing "1" and "2" give "3".
            if (string.IsNullOrWhiteSpace(entity.SessionNumber))
                entity.SessionNumber = await GenerateNextSessionNumberAsync(db, entity.LegalCaseId, entity.LitigationLevelSnapshot, ct).ConfigureAwait(false);

            if (!entity.CreatedByUserId.HasValue || entity.CreatedByUserId.Value <= 0)
                entity.CreatedByUserId = auth.UserId;

            if (entity.CreatedAt == default)
                entity.CreatedAt = DateTime.UtcNow;

            // An explicitly selected status wins over the one stored on the entity.
            var effectiveCaseStatus = selectedCaseStatus ?? entity.CaseStatusAfterSession;
            // This must be read before the insert. Once this session is saved the case is no
            // longer empty and the check would always be false.
            bool isFirstSessionForCase = await IsFirstSessionForCaseAsync(db, entity.LegalCaseId, ct).ConfigureAwait(false);
            // For a first session the status is forced to Scheduled, so the case-status rules that
            // apply to Completed or Canceled do not apply on first save.
            ValidateSession(entity, isFirstSessionForCase, effectiveCaseStatus);

            db.LegalCaseSessions.Add(entity);
            // This first save assigns entity.Id, which the follow-up step requires to be positive.
            await db.SaveChangesAsync(ct).ConfigureAwait(false);

            bool hasExtraChanges = false;
            if (legalCase != null)
            {
                // A chosen case status takes priority. Only without one does a first session move
                // a Registered case to Open.
                if (effectiveCaseStatus.HasValue)
                {
                    var note = BuildCaseStatusUpdateNote(entity.SessionStatus);
                    if (ApplyCaseStatusAndStage(db, legalCase, auth, effectiveCaseStatus, note))
                        hasExtraChanges = true;
                }
                else if (ApplyCaseOpenAfterFirstSession(db, legalCase, auth, isFirstSessionForCase))
                {
                    hasExtraChanges = true;
                }
            }

            // May add a new follow-up session or change an existing one; these changes only reach
            // the database through the second save below.
            if (await UpsertNextSessionFromCurrentAsync(db, entity, auth, ct).ConfigureAwait(false))
                hasExtraChanges = true;

            if (hasExtraChanges)
                await db.SaveChangesAsync(ct).ConfigureAwait(false);

            return entity.Id;
        }

        public Task UpdateSessionAsync(LegalCaseSession entity, CancellationToken ct = default)
            => UpdateSessionAsync(entity, null, ct);

        /// <summary>
        /// Unlike create, this path runs no blocking guard, never forces Scheduled, and never opens
        /// the case automatically. A missing session returns quietly.
        /// </summary>
        public async Task UpdateSessionAsync(
            LegalCaseSession entity,
            LegalCaseStatus? selectedCaseStatus,
            CancellationToken ct = default)
        {
            if (entity == null) throw new ArgumentNullException(nameof(entity));
            if (entity.Id <= 0) throw new ValidationException("معرّف الجلسة غير صحيح.");

            var auth = AuthService.GetCurrentUser();
            if (auth == null)
                throw new UnauthorizedAccessException("غير مسجّل الدخول.");

            using var db = AppDbContextFactory.CreateDbContext();

            var existing = await db.LegalCaseSessions
                .FirstOrDefaultAsync(s => s.Id == entity.Id, ct)
                .ConfigureAwait(false);

            if (existing == null)
                return;

            if (!await CanEditCaseAsync(db, auth, existing.LegalCaseId, ct).ConfigureAwait(false))
                throw new UnauthorizedAccessException("غير مصرح: لا تملك صلاحية تعديل جلسات هذه القضية.");

            var legalCase = await db.LegalCases
                .FirstOrDefaultAsync(c => c.Id == existing.LegalCaseId, ct)
                .ConfigureAwait(false);

            int primaryLawyerUserId = legalCase?.PrimaryLawyerUserId ?? 0;
            bool canChangeSessionAttendingLawyer = await CanChangeSessionAttendingLawyerAsync(db, auth, legalCase, ct).ConfigureAwait(false);

            // Editable fields are copied onto the tracked row, so Id, case id and creation data
            // keep their stored values.
            existing.SessionNumber = entity.SessionNumber;
            existing.SessionDate = entity.SessionDate;
            existing.SessionDateHijri = entity.SessionDateHijri;
            existing.AttendanceMode = entity.AttendanceMode;
            existing.SessionType = entity.SessionType;
            existing.SessionStatus = entity.SessionStatus;
            existing.CaseStatusAfterSession = entity.CaseStatusAfterSession;
            existing.SessionTimeText = entity.SessionTimeText;
            existing.Summary = entity.Summary;
            existing.Notes = entity.Notes;
            existing.NextSessionDate = entity.NextSessionDate;
            existing.IsNextSessionDatePending = entity.IsNextSessionDatePending;
            existing.NextSessionDateHijri = entity.NextSessionDateHijri;
            existing.NextSessionTimeText = entity.NextSessionTimeText;
            existing.NextAttendanceMode = entity.NextAttendanceMode;
            existing.NextAttendingLawyerUserId = entity.NextAttendingLawyerUserId;
            existing.NextSessionRequests = entity.NextSessionRequests;
            existing.AttendingLawyerUserId = entity.AttendingLawyerUserId;
            existing.CaseSubjectSnapshot = entity.CaseSubjectSnapshot;
            // A FirstInstance value coming in means "keep the stored level". For example, incoming
            // FirstInstance over a stored Appeal stays Appeal, while a stored FirstInstance is
            // replaced by the case's current level.
            existing.LitigationLevelSnapshot = ResolveSessionLitigationLevelSnapshot(
                legalCase,
                entity.LitigationLevelSnapshot != LitigationLevel.FirstInstance
                    ? entity.LitigationLevelSnapshot
                    : existing.LitigationLevelSnapshot);
            // The number is chosen from the final level, not the incoming one, so it stays
            // consistent with the stored snapshot.
            existing.CaseNumberSnapshot = ResolveSessionCaseNumberSnapshot(legalCase, existing.LitigationLevelSnapshot, entity.CaseNumberSnapshot);

            if (legalCase != null && string.IsNullOrWhiteSpace(existing.CaseSubjectSnapshot))
                existing.CaseSubjectSnapshot = legalCase.Description;

            NormalizeSessionTextFields(existing);
            NormalizeAttendingLawyerAssignments(existing, primaryLawyerUserId, canChangeSessionAttendingLawyer);

            if (string.IsNullOrWhiteSpace(existing.SessionNumber))
            {
                existing.SessionNumber = await GenerateNextSessionNumberAsync(db, existing.LegalCaseId, existing.LitigationLevelSnapshot, ct).ConfigureAwait(false);
            }

            var effectiveCaseStatus = selectedCaseStatus ?? existing.CaseStatusAfterSession;
            // Passing false keeps the user's chosen session status; Completed and Canceled then
            // require a case status to have been selected.
            ValidateSession(existing, false, effectiveCaseStatus);

            db.LegalCaseSessions.Update(existing);
            await db.SaveChangesAsync(ct).ConfigureAwait(false);

            bool hasExtraChanges = false;
            // Case status is applied only when one is in effect; an update never performs the
            // automatic first-session opening.
            if (legalCase != null && effectiveCaseStatus.HasValue)
            {
                var note = BuildCaseStatusUpdateNote(existing.SessionStatus);
                if (ApplyCaseStatusAndStage(db, legalCase, auth, effectiveCaseStatus, note))
                    hasExtraChanges = true;
            }

            if (await UpsertNextSessionFromCurrentAsync(db, existing, auth, ct).ConfigureAwait(false))
                hasExtraChanges = true;

            if (hasExtraChanges)
                await db.SaveChangesAsync(ct).ConfigureAwait(false);
        }

        // ------------------------------------------------------------
        // DELETE
        // ------------------------------------------------------------
        public async Task DeleteSessionAsync(int sessionId, CancellationToken ct = default)
        {
            if (sessionId <= 0)
                return;

            var auth = AuthService.GetCurrentUser();
            if (auth == null)
                throw new UnauthorizedAccessException("غير مسجّل الدخول.");

            using var db = AppDbContextFactory.CreateDbContext();

            // Attachments are loaded with the session so the context tracks them when the session
            // is removed.
            var existing = await db.LegalCaseSessions
                .Include(s => s.Attachments)
                .FirstOrDefaultAsync(s => s.Id == sessionId, ct)
                .ConfigureAwait(false);

            if (existing == null)
                return;

            if (!await CanEditCaseAsync(db, auth, existing.LegalCaseId, ct).ConfigureAwait(false))
                throw new UnauthorizedAccessException("غير مصرح: لا تملك صلاحية حذف جلسات هذه القضية.");

            db.LegalCaseSessions.Remove(existing);
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
        }

        public async Task<int> AddAttachmentAsync(int sessionId, LegalCaseSessionAttachment attachment, CancellationToken ct = default)
        {
            if (sessionId <= 0)
                throw new ValidationException("الجلسة مطلوبة.");

            if (attachment == null)
                throw new ArgumentNullException(nameof(attachment));

            var auth = AuthService.GetCurrentUser();
            if (auth == null)
                throw new UnauthorizedAccessException("غير مسجّل الدخول.");

            using var db = AppDbContextFactory.CreateDbContext();

            var session = await db.LegalCaseSessions.AsNoTracking()
                .Where(s => s.Id == sessionId)
                .Select(s => new { s.Id, s.LegalCaseId })
                .FirstOrDefaultAsync(ct)
                .ConfigureAwait(false);

            if (session == null)
                throw new ValidationException("الجلسة غير موجودة.");

            if (!await CanEditCaseAsync(db, auth, session.LegalCaseId, ct).ConfigureAwait(false))
                throw new UnauthorizedAccessException("غير مصرح: لا تملك صلاحية إضافة مرفقات لهذه القضية.");

            // The target session is always taken from the parameter, overriding any id already set
            // on the attachment.
            attachment.LegalCaseSessionId = sessionId;

            if (!attachment.CreatedByUserId.HasValue || attachment.CreatedByUserId.Value <= 0)
                attachment.CreatedByUserId = auth.UserId;

            if (attachment.CreatedAt == default)
                attachment.CreatedAt = DateTime.UtcNow;

            // A null name becomes empty, and a blank content type falls back to the generic binary
            // type. Both validations below run on these trimmed values.
            attachment.FileName = (attachment.FileName ?? string.Empty).Trim();
            attachment.ContentType = string.IsNullOrWhiteSpace(attachment.ContentType)
                ? "application/octet-stream"
                : attachment.ContentType.Trim();

            if (string.IsNullOrWhiteSpace(attachment.FileName))
                throw new ValidationException("اسم الملف مطلوب.");

            if (attachment.FileBytes == null || attachment.FileBytes.Length == 0)
                throw new ValidationException("محتوى الملف مطلوب.");

            // New attachments always start active, whatever the caller sent.
            attachment.IsActive = true;

            db.LegalCaseSessionAttachments.Add(attachment);
            await db.SaveChangesAsync(ct).ConfigureAwait(false);

            return attachment.Id;
        }

        public async Task RemoveAttachmentAsync(int attachmentId, CancellationToken ct = default)
        {
            if (attachmentId <= 0)
                return;

            var auth = AuthService.GetCurrentUser();
            if (auth == null)
                throw new UnauthorizedAccessException("غير مسجّل الدخول.");

            using var db = AppDbContextFactory.CreateDbContext();

            var att = await db.LegalCaseSessionAttachments
                .Include(a => a.LegalCaseSession)
                .FirstOrDefaultAsync(a => a.Id == attachmentId, ct)
                .ConfigureAwait(false);

            if (att == null)
                return;

            // A missing parent session gives case id 0, which throws a ValidationException rather
            // than skipping the permission check.
            int caseId = att.LegalCaseSession?.LegalCaseId ?? 0;
            if (caseId <= 0)
                throw new ValidationException("لا يمكن تحديد القضية للمرفق.");

            if (!await CanEditCaseAsync(db, auth, caseId, ct).ConfigureAwait(false))
                throw new UnauthorizedAccessException("غير مصرح: لا تملك صلاحية حذف مرفقات هذه القضية.");

            // Soft removal: the row and its bytes stay in the table, and every read path filters
            // on IsActive.
            att.IsActive = false;
            db.LegalCaseSessionAttachments.Update(att);
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
        }

        // ------------------------------------------------------------
        // HELPERS
        // ------------------------------------------------------------
        private static void NormalizeSessionTextFields(LegalCaseSession s)
        {
            // Blank strings become null and the rest are trimmed. For example, "  12 " becomes
            // "12", and "   " becomes null.
            if (s == null) return;

            s.SessionNumber = string.IsNullOrWhiteSpace(s.SessionNumber) ? null : s.SessionNumber.Trim();
            s.CaseNumberSnapshot = string.IsNullOrWhiteSpace(s.CaseNumberSnapshot) ? null : s.CaseNumberSnapshot.Trim();
            s.CaseSubjectSnapshot = string.IsNullOrWhiteSpace(s.CaseSubjectSnapshot) ? null : s.CaseSubjectSnapshot.Trim();
            s.SessionTimeText = string.IsNullOrWhiteSpace(s.SessionTimeText) ? null : s.SessionTimeText.Trim();
            s.SessionDateHijri = string.IsNullOrWhiteSpace(s.SessionDateHijri) ? null : s.SessionDateHijri.Trim();
            s.Summary = string.IsNullOrWhiteSpace(s.Summary) ? null : s.Summary.Trim();
            s.Notes = string.IsNullOrWhiteSpace(s.Notes) ? null : s.Notes.Trim();

            // Without a next date, the Hijri date and time are always cleared. A pending flag
            // keeps the attendance mode, lawyer and requests, because they still describe a
            // follow-up whose date is not known yet.
            if (!s.NextSessionDate.HasValue)
            {
                s.NextSessionDateHijri = null;
                s.NextSessionTimeText = null;

                if (s.IsNextSessionDatePending)
                {
                    s.NextSessionRequests = string.IsNullOrWhiteSpace(s.NextSessionRequests) ? null : s.NextSessionRequests.Trim();
                    return;
                }

                // No date and not pending means there is no next step, so every next-session field
                // is cleared.
                s.NextAttendanceMode = null;
                s.NextAttendingLawyerUserId = null;
                s.NextSessionRequests = null;
                return;
            }

            // A concrete next date overrides the pending flag: both set at once ends up as a dated
            // next session.
            s.IsNextSessionDatePending = false;
            s.NextSessionDateHijri = string.IsNullOrWhiteSpace(s.NextSessionDateHijri) ? null : s.NextSessionDateHijri.Trim();
            s.NextSessionTimeText = string.IsNullOrWhiteSpace(s.NextSessionTimeText) ? null : s.NextSessionTimeText.Trim();
            s.NextSessionRequests = string.IsNullOrWhiteSpace(s.NextSessionRequests) ? null : s.NextSessionRequests.Trim();
        }

        /// <summary>
        /// Besides validating, this writes to the session: it may force the status to Scheduled and
        /// it always sets or clears CaseStatusAfterSession. Every failure is a ValidationException
        /// carrying a user message.
        /// </summary>
        private static void ValidateSession(LegalCaseSession s, bool forceScheduledForFirstSave, LegalCaseStatus? selectedCaseStatus)
        {
            if (s.LegalCaseId <= 0) throw new ValidationException("القضية مطلوبة.");

            // Enum.IsDefined rejects values cast from integers outside the declared members.
            if (!Enum.IsDefined(typeof(LegalCaseSessionAttendanceMode), s.AttendanceMode))
                throw new ValidationException("نوع الحضور للجلسة غير صحيح.");

            if (!Enum.IsDefined(typeof(LegalCaseSessionType), s.SessionType))
                throw new ValidationException("نوع الجلسة غير صحيح.");

            if (!Enum.IsDefined(typeof(LegalCaseSessionStatus), s.SessionStatus))
                throw new ValidationException("حالة الجلسة غير صحيحة.");

            if (s.NextAttendanceMode.HasValue && !Enum.IsDefined(typeof(LegalCaseSessionAttendanceMode), s.NextAttendanceMode.Value))
                throw new ValidationException("نوع الحضور للجلسة القادمة غير صحيح.");

            // Forcing the status happens before the status-dependent rules, so a first session is
            // judged as Scheduled.
            if (forceScheduledForFirstSave)
                s.SessionStatus = LegalCaseSessionStatus.Scheduled;

            if (!s.SessionDate.HasValue)
                throw new ValidationException("تاريخ الجلسة الحالية مطلوب.");

            if (string.IsNullOrWhiteSpace(s.SessionTimeText))
                throw new ValidationException("وقت الجلسة الحالية مطلوب.");

            // The time text must parse here. Unlike the pending loader, no 23:59 fallback is
            // accepted when saving.
            if (!TryBuildScheduledLocalDateTime(s.SessionDate, s.SessionTimeText, out var currentScheduledAt))
                throw new ValidationException("وقت الجلسة الحالية غير صالح.");

            // Completed and Canceled require a real case status; 0 and Registered are rejected.
            // Postponed accepts one optionally, and any other session status must not carry one.
            if (RequiresCaseStatusSelection(s.SessionStatus))
            {
                if (!selectedCaseStatus.HasValue || selectedCaseStatus.Value == 0 || selectedCaseStatus.Value == LegalCaseStatus.Registered)
                    throw new ValidationException("يجب اختيار حالة القضية من القائمة، ولا يُسمح باختيار حالة مسجلة من نافذة الجلسة.");

                s.CaseStatusAfterSession = selectedCaseStatus.Value;
            }
            else if (AllowsCaseStatusSelection(s.SessionStatus))
            {
                if (selectedCaseStatus.HasValue && selectedCaseStatus.Value != 0 && selectedCaseStatus.Value != LegalCaseStatus.Registered)
                    s.CaseStatusAfterSession = selectedCaseStatus.Value;
                else
                    s.CaseStatusAfterSession = null;
            }
            else
            {
                if (selectedCaseStatus.HasValue && selectedCaseStatus.Value != 0)
                    throw new ValidationException("اختيار حالة القضية من نافذة الجلسة متاح فقط عند الحالة مكتملة أو ملغاة أو تأجيل مع جلسة جديدة.");

                s.CaseStatusAfterSession = null;
            }

            // Required outcome text: Completed needs a summary, Postponed needs a summary or
            // notes, and Canceled needs notes as the reason.
            if (s.SessionStatus == LegalCaseSessionStatus.Completed && string.IsNullOrWhiteSpace(s.Summary))
                throw new ValidationException("موجز الجلسة مطلوب عند اختيار الحالة مكتملة.");

            if (s.SessionStatus == LegalCaseSessionStatus.Postponed && string.IsNullOrWhiteSpace(s.Summary) && string.IsNullOrWhiteSpace(s.Notes))
                throw new ValidationException("موجز أو سبب التأجيل مطلوب عند اختيار الحالة مؤجلة.");

            if (s.SessionStatus == LegalCaseSessionStatus.Canceled && string.IsNullOrWhiteSpace(s.Notes))
                throw new ValidationException("سبب الإلغاء مطلوب عند اختيار الحالة ملغاة.");

            // Any next-session field being set means the next step must be complete. After
            // normalization, this in practice comes down to a next date or the pending flag.
            bool shouldRequireNextStepFields =
                s.NextSessionDate.HasValue ||
                s.IsNextSessionDatePending ||
                !string.IsNullOrWhiteSpace(s.NextSessionTimeText) ||
                s.NextAttendanceMode.HasValue ||
                s.NextAttendingLawyerUserId.HasValue ||
                !string.IsNullOrWhiteSpace(s.NextSessionRequests) ||
                !string.IsNullOrWhiteSpace(s.NextSessionDateHijri);

            // A postponed session must either have a next date with a time or be marked as
            // pending.
            if (s.SessionStatus == LegalCaseSessionStatus.Postponed)
            {
                if (!s.NextSessionDate.HasValue && !s.IsNextSessionDatePending)
                    throw new ValidationException("عند اختيار الحالة مؤجلة يجب تحديد تاريخ الجلسة الجديدة أو اختيار أن الموعد لم يصدر بعد.");

                if (s.NextSessionDate.HasValue && string.IsNullOrWhiteSpace(s.NextSessionTimeText))
                    throw new ValidationException("عند اختيار الحالة مؤجلة يجب تحديد وقت الجلسة الجديدة.");
            }

            if (shouldRequireNextStepFields)
            {
                if (!s.NextSessionDate.HasValue && !s.IsNextSessionDatePending)
                    throw new ValidationException("يجب تحديد تاريخ الجلسة القادمة.");

                if (s.NextSessionDate.HasValue && string.IsNullOrWhiteSpace(s.NextSessionTimeText))
                    throw new ValidationException("يجب تحديد وقت الجلسة القادمة.");

                if (s.NextSessionDate.HasValue)
                {
                    if (!TryBuildScheduledLocalDateTime(s.NextSessionDate, s.NextSessionTimeText, out var nextScheduledAt))
                        throw new ValidationException("وقت الجلسة القادمة غير صالح.");

                    // The next slot must be strictly later. For example, current 10:00 and next
                    // 10:00 on the same day are rejected, while next 10:30 is accepted.
                    if (nextScheduledAt <= currentScheduledAt)
                        throw new ValidationException("يجب أن يكون موعد الجلسة القادمة بعد موعد الجلسة الحالية.");
                }
            }
        }

        /// <summary>
        /// Session outcomes for which a case status must be chosen.
        /// </summary>
        private static bool RequiresCaseStatusSelection(LegalCaseSessionStatus sessionStatus)
        {
            return sessionStatus == LegalCaseSessionStatus.Completed
                   || sessionStatus == LegalCaseSessionStatus.Canceled;
        }

        /// <summary>
        /// Session outcomes for which choosing a case status is optional.
        /// </summary>
        private static bool AllowsCaseStatusSelection(LegalCaseSessionStatus sessionStatus)
        {
            return sessionStatus == LegalCaseSessionStatus.Postponed;
        }

        /// <summary>
        /// Note text stored in the case status history, chosen by the session outcome. Any status
        /// other than Postponed or Canceled gets the completed-session note.
        /// </summary>
        private static string BuildCaseStatusUpdateNote(LegalCaseSessionStatus sessionStatus)
        {
            return sessionStatus switch
            {
                LegalCaseSessionStatus.Postponed => "تم تحديث حالة القضية تلقائياً من نافذة الجلسة بعد اعتماد تأجيل الجلسة أو إعادة تحريك القضية.",
                LegalCaseSessionStatus.Canceled => "تم تحديث حالة القضية تلقائياً من نافذة الجلسة بعد اعتماد نتيجة جلسة ملغاة.",
                _ => "تم تحديث حالة القضية تلقائياً من نافذة الجلسة بعد اعتماد نتيجة جلسة مكتملة."
            };
        }

        /// <summary>
        /// Decides whether the attending lawyers entered by the user are kept. Admin-like users,
        /// the case's primary lawyer, a team lead whose team includes that lawyer, and co-lawyers
        /// of the customer qualify. A missing case always returns false.
        /// </summary>
        private static async Task<bool> CanChangeSessionAttendingLawyerAsync(
            AppDbContext db,
            AuthContext auth,
            LegalCase? legalCase,
            CancellationToken ct)
        {
            if (db == null || auth == null || legalCase == null)
                return false;

            if (auth.UserId <= 0)
                return false;

            if (auth.IsAdmin || auth.IsSystem || auth.CanEditAll)
                return true;

            if (await IsAdminLikeAsync(db, auth.UserId, ct).ConfigureAwait(false))
                return true;

            if (legalCase.PrimaryLawyerUserId > 0 && auth.UserId == legalCase.PrimaryLawyerUserId)
                return true;

            if (IsTeamLike(auth) && legalCase.PrimaryLawyerUserId > 0 && IsOwnerInMyTeam(auth, legalCase.PrimaryLawyerUserId))
                return true;

            if (await IsCoLawyerForCustomerAsync(db, legalCase.CustomerId, auth.UserId, ct).ConfigureAwait(false))
                return true;

            return false;
        }

        /// <summary>
        /// The rules depend on the caller's rights. With rights, entered lawyers are kept and only
        /// blanks are filled. Without rights, the primary lawyer replaces both assignments.
        /// </summary>
        private static void NormalizeAttendingLawyerAssignments(
            LegalCaseSession? session,
            int primaryLawyerUserId,
            bool canChangeAssignments)
        {
            if (session == null)
                return;

            if (canChangeAssignments)
            {
                // An empty or non-positive attending lawyer defaults to the case's primary lawyer
                // when there is one.
                if (!session.AttendingLawyerUserId.HasValue || session.AttendingLawyerUserId.Value <= 0)
                {
                    if (primaryLawyerUserId > 0)
                        session.AttendingLawyerUserId = primaryLawyerUserId;
                }

                if (session.NextSessionDate.HasValue || session.IsNextSessionDatePending)
                {
                    // The next lawyer defaults to the attending lawyer, then to the primary
                    // lawyer. For example, attending 5 with no next lawyer gives next lawyer 5.
                    if (!session.NextAttendingLawyerUserId.HasValue || session.NextAttendingLawyerUserId.Value <= 0)
                    {
                        session.NextAttendingLawyerUserId = session.AttendingLawyerUserId.HasValue && session.AttendingLawyerUserId.Value > 0
                            ? session.AttendingLawyerUserId
                            : (primaryLawyerUserId > 0 ? primaryLawyerUserId : null);
                    }
                }
                else
                {
                    session.NextAttendingLawyerUserId = null;
                }

                return;
            }

            // Without rights, any selection is overwritten. For example, a chosen lawyer 7 on a
            // case whose primary lawyer is 4 is saved as 4, for this session and for any next
            // session.
            if (primaryLawyerUserId > 0)
            {
                session.AttendingLawyerUserId = primaryLawyerUserId;
                session.NextAttendingLawyerUserId = session.NextSessionDate.HasValue || session.IsNextSessionDatePending
                    ? primaryLawyerUserId
                    : null;
            }
            else
            {
                // With no primary lawyer and no rights, the entered attending lawyer stays, and
                // the next lawyer is cleared only when there is no next step.
                if (!session.NextSessionDate.HasValue && !session.IsNextSessionDatePending)
                    session.NextAttendingLawyerUserId = null;
            }
        }

        private static async Task<bool> IsFirstSessionForCaseAsync(
            AppDbContext db,
            int legalCaseId,
            CancellationToken ct)
        {
            if (db == null || legalCaseId <= 0)
                return false;

            // True when the case has no stored sessions at all; it is only meaningful before the
            // new row is saved.
            return !await db.LegalCaseSessions.AsNoTracking()
                .AnyAsync(x => x.LegalCaseId == legalCaseId, ct)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Groups each case status into a stage. Values not listed here fall to Registration.
        /// </summary>
        private static LegalCaseStage MapCaseStageFromStatus(LegalCaseStatus status)
        {
            return status switch
            {
                LegalCaseStatus.Registered => LegalCaseStage.Registration,
                LegalCaseStatus.Open => LegalCaseStage.Registration,
                LegalCaseStatus.InProgress => LegalCaseStage.Pleading,
                LegalCaseStatus.Postponed => LegalCaseStage.Pleading,
                LegalCaseStatus.Suspended => LegalCaseStage.Pleading,
                LegalCaseStatus.StruckOut => LegalCaseStage.Pleading,
                LegalCaseStatus.ReservedForJudgment => LegalCaseStage.Judgment,
                LegalCaseStatus.JudgmentIssued => LegalCaseStage.Judgment,
                LegalCaseStatus.AppealFiled => LegalCaseStage.Objection,
                LegalCaseStatus.CassationFiled => LegalCaseStage.Objection,
                LegalCaseStatus.FinalJudgment => LegalCaseStage.Objection,
                LegalCaseStatus.UnderEnforcement => LegalCaseStage.Enforcement,
                LegalCaseStatus.Executed => LegalCaseStage.Enforcement,
                LegalCaseStatus.Settled => LegalCaseStage.Enforcement,
                LegalCaseStatus.ClosedByPayment => LegalCaseStage.Enforcement,
                LegalCaseStatus.ClosedByWaiver => LegalCaseStage.Enforcement,
                LegalCaseStatus.Withdrawn => LegalCaseStage.Enforcement,
                LegalCaseStatus.EndedForProceduralReasons => LegalCaseStage.Enforcement,
                LegalCaseStatus.DismissedOnMerits => LegalCaseStage.Enforcement,
                LegalCaseStatus.Closed => LegalCaseStage.Enforcement,
                _ => LegalCaseStage.Registration
            };
        }

        private static bool ApplyCaseOpenAfterFirstSession(
            AppDbContext db,
            LegalCase legalCase,
            AuthContext auth,
            bool isFirstSessionForCase)
        {
            if (db == null || legalCase == null || auth == null)
                return false;

            // Only the first session of a case still in Registered status opens it. Later sessions
            // and cases in any other status are left alone.
            if (!isFirstSessionForCase)
                return false;

            if (legalCase.Status != LegalCaseStatus.Registered)
                return false;

            // Open maps to the Registration stage, so usually only the status changes while the
            // stage stays the same.
            const LegalCaseStatus targetStatus = LegalCaseStatus.Open;
            var targetStage = MapCaseStageFromStatus(targetStatus);

            bool statusChanged = legalCase.Status != targetStatus;
            bool stageChanged = legalCase.CurrentStage != targetStage;

            if (!statusChanged && !stageChanged)
                return false;

            legalCase.Status = targetStatus;
            legalCase.CurrentStage = targetStage;
            db.LegalCases.Update(legalCase);

            // A history row is written only when something actually changed; the true result tells
            // the caller a second save is needed.
            db.Set<LegalCaseStatusHistory>().Add(new LegalCaseStatusHistory
            {
                LegalCaseId = legalCase.Id,
                Status = targetStatus,
                ChangedAt = DateTime.UtcNow,
                ChangedByUserId = auth.UserId,
                Note = "تم فتح القضية تلقائياً بعد حفظ أول جلسة."
            });

            return true;
        }

        /// <summary>
        /// Sets the selected status and its mapped stage. It returns false with no history row when
        /// both already match, so saving a session again with the same choice adds no duplicate
        /// history.
        /// </summary>
        private static bool ApplyCaseStatusAndStage(
            AppDbContext db,
            LegalCase legalCase,
            AuthContext auth,
            LegalCaseStatus? selectedCaseStatus,
            string note)
        {
            if (db == null || legalCase == null || auth == null || !selectedCaseStatus.HasValue)
                return false;

            var targetStatus = selectedCaseStatus.Value;
            var targetStage = MapCaseStageFromStatus(targetStatus);

            bool statusChanged = legalCase.Status != targetStatus;
            bool stageChanged = legalCase.CurrentStage != targetStage;

            if (!statusChanged && !stageChanged)
                return false;

            legalCase.Status = targetStatus;
            legalCase.CurrentStage = targetStage;
            db.LegalCases.Update(legalCase);

            db.Set<LegalCaseStatusHistory>().Add(new LegalCaseStatusHistory
            {
                LegalCaseId = legalCase.Id,
                Status = targetStatus,
                ChangedAt = DateTime.UtcNow,
                ChangedByUserId = auth.UserId,
                Note = note
            });

            return true;
        }

        private static async Task<IReadOnlyList<PendingSessionProjection>> LoadPendingSessionProjectionsAsync(
            AppDbContext db,
            DateTime nowLocal,
            CancellationToken ct)
        {
            // The database filter keeps sessions dated up to the end of today, using a coarse date
            // bound. The exact time check happens in memory after the free-text time has been
            // parsed. Snapshot case number and subject fall back to the case's own values when
            // blank.
            var rows = await db.LegalCaseSessions.AsNoTracking()
                .Join(
                    db.LegalCases.AsNoTracking(),
                    s => s.LegalCaseId,
                    c => c.Id,
                    (s, c) => new
                    {
                        SessionId = s.Id,
                        s.LegalCaseId,
                        SessionNumber = s.SessionNumber ?? "",
                        s.LitigationLevelSnapshot,
                        c.CustomerId,
                        s.AttendingLawyerUserId,
                        CaseNumber = string.IsNullOrWhiteSpace(s.CaseNumberSnapshot) ? (c.CaseNumber ?? "") : s.CaseNumberSnapshot,
                        CaseSubject = string.IsNullOrWhiteSpace(s.CaseSubjectSnapshot) ? (c.Description ?? "") : s.CaseSubjectSnapshot,
                        s.SessionDate,
                        SessionTimeText = s.SessionTimeText ?? "",
                        Summary = s.Summary ?? "",
                        Notes = s.Notes ?? "",
                        s.NextSessionDate,
                        s.IsNextSessionDatePending,
                        NextSessionTimeText = s.NextSessionTimeText ?? "",
                        s.SessionStatus
                    })
                .Where(x => x.SessionDate.HasValue && x.SessionDate.Value < nowLocal.Date.AddDays(1))
                .ToListAsync(ct)
                .ConfigureAwait(false);

            // Names are fetched in one batch per entity set instead of per row.
            var customerIds = rows
                .Where(x => x.CustomerId > 0)
                .Select(x => x.CustomerId)
                .Distinct()
                .ToList();

            var attendingLawyerIds = rows
                .Where(x => x.AttendingLawyerUserId.HasValue && x.AttendingLawyerUserId.Value > 0)
                .Select(x => x.AttendingLawyerUserId!.Value)
                .Distinct()
                .ToList();

            var customerNames = await LoadCustomerNamesAsync(db, customerIds, ct).ConfigureAwait(false);
            var lawyerNames = await LoadUserNamesAsync(db, attendingLawyerIds, ct).ConfigureAwait(false);

            var result = new List<PendingSessionProjection>(rows.Count);

            foreach (var row in rows)
            {
                // Unparseable time text counts as 23:59 on the session date. For example, a
                // session today with text "morning" only becomes pending after 23:59.
                if (!TryBuildScheduledLocalDateTime(row.SessionDate, row.SessionTimeText, out var scheduledAtLocal))
                {
                    if (!row.SessionDate.HasValue)
                        continue;

                    scheduledAtLocal = row.SessionDate.Value.Date.AddHours(23).AddMinutes(59);
                }

                // Later today is not overdue yet. For example, a 14:00 session is skipped when the
                // current time is 13:30 and included at 14:00.
                if (scheduledAtLocal > nowLocal)
                    continue;

                // A pending next date always counts as a missing next step, even though saving
                // with it is allowed. A missing next date is acceptable only for terminal statuses
                // such as Completed or Canceled.
                bool requiresSummary = RequiresSessionOutcomeText(row.SessionStatus, row.Summary, row.Notes);
                bool requiresNextStep = row.IsNextSessionDatePending || !HasNextStepConfigured(row.NextSessionDate, row.SessionStatus);

                if (!requiresSummary && !requiresNextStep)
                    continue;

                string customerName = customerNames.TryGetValue(row.CustomerId, out var cn) ? cn : "";
                // A missing or unknown attending lawyer shows a fixed placeholder label instead of
                // an empty name.
                string lawyerName = row.AttendingLawyerUserId.HasValue && lawyerNames.TryGetValue(row.AttendingLawyerUserId.Value, out var ln)
                    ? ln
                    : "غير محدد";

                var sessionDate = row.SessionDate ?? scheduledAtLocal.Date;

                // DelayDuration example: a session at 10:00 checked at 11:30 gives 1 hour 30
                // minutes, shown as 90 delay minutes.
                result.Add(new PendingSessionProjection
                {
                    SessionId = row.SessionId,
                    LegalCaseId = row.LegalCaseId,
                    SessionNumber = row.SessionNumber,
                    LitigationLevelSnapshot = LegalCaseSession.NormalizeSessionLitigationLevel(row.LitigationLevelSnapshot),
                    CustomerId = row.CustomerId,
                    AttendingLawyerUserId = row.AttendingLawyerUserId,
                    CaseNumber = row.CaseNumber ?? "",
                    CaseSubject = row.CaseSubject ?? "",
                    CustomerName = customerName,
                    LawyerName = lawyerName,
                    SessionDate = sessionDate,
                    SessionTimeText = row.SessionTimeText ?? "",
                    Summary = row.Summary ?? "",
                    Notes = row.Notes ?? "",
                    NextSessionDate = row.NextSessionDate,
                    IsNextSessionDatePending = row.IsNextSessionDatePending,
                    NextSessionTimeText = row.NextSessionTimeText ?? "",
                    SessionStatus = row.SessionStatus,
                    ScheduledAtLocal = scheduledAtLocal,
                    DelayDuration = nowLocal - scheduledAtLocal,
                    RequiresSummary = requiresSummary,
                    RequiresNextStep = requiresNextStep
                });
            }

            return result;
        }

        /// <summary>
        /// Runs one co-lawyer lookup per distinct customer. Any exception stops the loop and
        /// returns the customers matched so far.
        /// </summary>
        private static async Task<HashSet<int>> ResolvePendingCustomerIdsForCurrentUserAsync(
            AppDbContext db,
            AuthContext auth,
            IReadOnlyList<PendingSessionProjection> rows,
            CancellationToken ct)
        {
            var result = new HashSet<int>();

            try
            {
                if (db == null || auth == null || auth.UserId <= 0 || rows == null || rows.Count == 0)
                    return result;

                var customerIds = rows
                    .Where(x => x.CustomerId > 0)
                    .Select(x => x.CustomerId)
                    .Distinct()
                    .ToList();

                foreach (var customerId in customerIds)
                {
                    if (await IsCoLawyerForCustomerAsync(db, customerId, auth.UserId, ct).ConfigureAwait(false))
                        result.Add(customerId);
                }

                return result;
            }
            catch
            {
                return result;
            }
        }

        /// <summary>
        /// Loads whole customer rows and reads Id and name by reflection, so no particular property
        /// names are assumed. Rows whose Id cannot be read are skipped.
        /// </summary>
        private static async Task<Dictionary<int, string>> LoadCustomerNamesAsync(
            AppDbContext db,
            IReadOnlyCollection<int> customerIds,
            CancellationToken ct)
        {
            if (customerIds == null || customerIds.Count == 0)
                return new Dictionary<int, string>();

            var rows = await db.Customers.AsNoTracking()
                .Where(c => customerIds.Contains(c.Id))
                .ToListAsync(ct)
                .ConfigureAwait(false);

            var dict = new Dictionary<int, string>();
            foreach (var row in rows)
            {
                var id = TryGetIntPropertyValue(row, "Id");
                if (id <= 0)
                    continue;

                dict[id] = ResolveDisplayNameFromObject(row);
            }

            return dict;
        }

        /// <summary>
        /// Same reflective approach as for customers, applied to user rows for the attending lawyer
        /// names.
        /// </summary>
        private static async Task<Dictionary<int, string>> LoadUserNamesAsync(
            AppDbContext db,
            IReadOnlyCollection<int> userIds,
            CancellationToken ct)
        {
            if (userIds == null || userIds.Count == 0)
                return new Dictionary<int, string>();

            var rows = await db.Users.AsNoTracking()
                .Where(u => userIds.Contains(u.Id))
                .ToListAsync(ct)
                .ConfigureAwait(false);

            var dict = new Dictionary<int, string>();
            foreach (var row in rows)
            {
                var id = TryGetIntPropertyValue(row, "Id");
                if (id <= 0)
                    continue;

                dict[id] = ResolveDisplayNameFromObject(row);
            }

            return dict;
        }

        /// <summary>
        /// A next date or a terminal status counts as a configured next step.
        /// </summary>
        private static bool HasNextStepConfigured(DateTime? nextSessionDate, LegalCaseSessionStatus sessionStatus)
        {
            if (nextSessionDate.HasValue)
                return true;

            return IsTerminalSessionStatus(sessionStatus);
        }

        /// <summary>
        /// Mirrors the save rules. Postponed needs either text field, Canceled never needs outcome
        /// text here, and every other status, including Scheduled, needs a summary.
        /// </summary>
        private static bool RequiresSessionOutcomeText(LegalCaseSessionStatus sessionStatus, string? summary, string? notes)
        {
            return sessionStatus switch
            {
                LegalCaseSessionStatus.Postponed => string.IsNullOrWhiteSpace(summary) && string.IsNullOrWhiteSpace(notes),
                LegalCaseSessionStatus.Canceled => false,
                _ => string.IsNullOrWhiteSpace(summary)
            };
        }

        /// <summary>
        /// Checks the enum member name for substrings. For example, Completed matches "complete"
        /// and Canceled matches "cancel", while Scheduled and Postponed match nothing.
        /// </summary>
        private static bool IsTerminalSessionStatus(LegalCaseSessionStatus sessionStatus)
        {
            var raw = sessionStatus.ToString() ?? string.Empty;
            var t = raw.Trim().ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(t))
                return false;

            return t.Contains("complete") ||
                   t.Contains("completed") ||
                   t.Contains("closed") ||
                   t.Contains("finish") ||
                   t.Contains("done") ||
                   t.Contains("cancel") ||
                   t.Contains("judg") ||
                   t.Contains("archive") ||
                   t.Contains("final") ||
                   t.Contains("ended") ||
                   t.Contains("disposed");
        }

        /// <summary>
        /// A caller-supplied time is used as-is. Only its Kind is cleared, with no conversion, so a
        /// UTC value is treated as a local wall-clock time.
        /// </summary>
        private static DateTime NormalizeToKsa(DateTime? value)
        {
            if (value.HasValue)
                return DateTime.SpecifyKind(value.Value, DateTimeKind.Unspecified);

            try
            {
                // Converts the current UTC time into the Windows "Arab Standard Time" zone. If
                // that zone id cannot be found, the catch falls back to UTC plus three hours.
                var tz = TimeZoneInfo.FindSystemTimeZoneById("Arab Standard Time");
                var utc = DateTime.UtcNow;
                return TimeZoneInfo.ConvertTimeFromUtc(utc, tz);
            }
            catch
            {
                return DateTime.UtcNow.AddHours(3);
            }
        }

        /// <summary>
        /// Returns true only when the time text parses. On failure it still writes 23:59 of the
        /// session date, and callers apply the same fallback themselves. It returns false when
        /// there is no date.
        /// </summary>
        private static bool TryBuildScheduledLocalDateTime(DateTime? sessionDate, string? sessionTimeText, out DateTime scheduledAtLocal)
        {
            scheduledAtLocal = default;

            if (!sessionDate.HasValue)
                return false;

            if (TryParseSessionTimeText(sessionTimeText, out var timeOfDay))
            {
                // Only the time of day from the parsed text is added to the date part. For
                // example, a date with text "٢:٣٠ م" gives 14:30 on that day.
                scheduledAtLocal = sessionDate.Value.Date.Add(timeOfDay);
                return true;
            }

            scheduledAtLocal = sessionDate.Value.Date.AddHours(23).AddMinutes(59);
            return false;
        }

        private static bool TryParseSessionTimeText(string? sessionTimeText, out TimeSpan timeOfDay)
        {
            timeOfDay = default;

            var normalized = NormalizeArabicTimeText(sessionTimeText);
            if (string.IsNullOrWhiteSpace(normalized))
                return false;

            // Cultures are stored by name and rebuilt inside the loop; each one is tried with the
            // same exact formats.
            string[] cultures =
            [
                CultureInfo.InvariantCulture.Name,
                new CultureInfo("ar-SA").Name,
                new CultureInfo("en-US").Name
            ];

            // 12-hour formats with or without a space before the designator, then 24-hour formats
            // with optional seconds. For example, "2:05 PM" and "14:05" both give 14:05.
            string[] exactFormats =
            [
                "h:mm tt",
                "hh:mm tt",
                "h:mmtt",
                "hh:mmtt",
                "H:mm",
                "HH:mm",
                "H:mm:ss",
                "HH:mm:ss"
            ];

            foreach (var cultureName in cultures)
            {
                var culture = new CultureInfo(cultureName);
                if (DateTime.TryParseExact(normalized, exactFormats, culture, DateTimeStyles.AllowWhiteSpaces, out var exactParsed))
                {
                    timeOfDay = exactParsed.TimeOfDay;
                    return true;
                }
            }

            // Broader parsing for text the exact formats miss. TimeSpan parsing is the last
            // attempt.
            if (DateTime.TryParse(normalized, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var anyParsed))
            {
                timeOfDay = anyParsed.TimeOfDay;
                return true;
            }

            return TimeSpan.TryParse(normalized, CultureInfo.InvariantCulture, out timeOfDay)
                && timeOfDay >= TimeSpan.Zero && timeOfDay < TimeSpan.FromDays(1);
        }

        /// <summary>
        /// Maps Arabic-Indic digits to ASCII, the Arabic decimal separator and comma to colons, and
        /// every occurrence of the two Arabic letters to AM or PM. For example, "١٠:٣٠ ص" becomes
        /// "10:30 AM".
        /// </summary>
        private static string NormalizeArabicTimeText(string? text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return string.Empty;

            var normalized = text.Trim();

            normalized = normalized
                .Replace("٠", "0")
                .Replace("١", "1")
                .Replace("٢", "2")
                .Replace("٣", "3")
                .Replace("٤", "4")
                .Replace("٥", "5")
                .Replace("٦", "6")
                .Replace("٧", "7")
                .Replace("٨", "8")
                .Replace("٩", "9")
                .Replace("٫", ":")
                .Replace("،", ":")
                .Replace("ص", " AM ")
                .Replace("م", " PM ")
                .Replace("am", " AM ")
                .Replace("pm", " PM ")
                .Replace("Am", " AM ")
                .Replace("Pm", " PM ")
                .Replace("a.m.", " AM ")
                .Replace("p.m.", " PM ");

            // Collapses the extra spaces the replacements add. For example, "10:30  AM " becomes
            // "10:30 AM".
            normalized = string.Join(" ", normalized.Split([' '], StringSplitOptions.RemoveEmptyEntries));

            return normalized.Trim();
        }

        private static string NormalizeTimeTextForComparison(string? text)
        {
            return NormalizeArabicTimeText(text);
        }

        /// <summary>
        /// Two time texts match if they are equal after normalization (ignoring case) or if both
        /// parse to the same time. For example, "2:00 PM" and "14:00" match.
        /// </summary>
        private static bool SameSessionTimeText(string? left, string? right)
        {
            var normalizedLeft = NormalizeTimeTextForComparison(left);
            var normalizedRight = NormalizeTimeTextForComparison(right);

            if (string.Equals(normalizedLeft, normalizedRight, StringComparison.OrdinalIgnoreCase))
                return true;

            if (TryParseSessionTimeText(left, out var leftTime) && TryParseSessionTimeText(right, out var rightTime))
                return leftTime == rightTime;

            return false;
        }

        /// <summary>
        /// Accepts only positive whole numbers, with Arabic-Indic digits allowed. For example, "٣"
        /// gives 3, while "3a", "0" and blank give null.
        /// </summary>
        private static int? TryParseSessionNumberValue(string? text)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(text))
                    return null;

                var cleaned = text.Trim()
                    .Replace("٠", "0")
                    .Replace("١", "1")
                    .Replace("٢", "2")
                    .Replace("٣", "3")
                    .Replace("٤", "4")
                    .Replace("٥", "5")
                    .Replace("٦", "6")
                    .Replace("٧", "7")
                    .Replace("٨", "8")
                    .Replace("٩", "9");

                return int.TryParse(cleaned, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) && value > 0
                    ? value
                    : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Loads pending rows for every case and keeps this case's blocking ones. Any match throws
        /// a ValidationException. Create passes no excluded id, so every earlier session counts.
        /// </summary>
        private static async Task EnsureNoBlockingPreviousSessionsAsync(
            AppDbContext db,
            int legalCaseId,
            int? excludeSessionId,
            CancellationToken ct)
        {
            if (db == null || legalCaseId <= 0)
                return;

            // Always uses the live clock rather than a caller-supplied time.
            var now = NormalizeToKsa(null);
            var pending = await LoadPendingSessionProjectionsAsync(db, now, ct).ConfigureAwait(false);

            var blocker = pending
                .Where(x => x.LegalCaseId == legalCaseId)
                .Where(x => !excludeSessionId.HasValue || x.SessionId != excludeSessionId.Value)
                .Where(x => x.HasBlockingRequirement)
                .OrderByDescending(x => x.ScheduledAtLocal)
                .FirstOrDefault();

            if (blocker == null)
                return;

            throw new ValidationException("لا يمكن إنشاء جلسة جديدة قبل تحديث الجلسة السابقة وإدخال موجزها وتحديد الإجراء أو الموعد القادم.");
        }

        /// <summary>
        /// FirstInstance is treated as "not chosen", so it falls back to the case's level. For
        /// example, a case at Appeal turns a FirstInstance request into Appeal.
        /// </summary>
        private static LitigationLevel ResolveSessionLitigationLevelSnapshot(LegalCase? legalCase, LitigationLevel requestedLevel)
        {
            if (requestedLevel != LitigationLevel.FirstInstance)
                return LegalCaseSession.NormalizeSessionLitigationLevel(requestedLevel);

            return LegalCaseSession.NormalizeSessionLitigationLevel(legalCase?.LitigationLevel ?? LitigationLevel.FirstInstance);
        }

        private static string? NormalizeCaseNumberSnapshot(string? value)
        {
            var normalized = (value ?? string.Empty).Trim();
            return string.IsNullOrWhiteSpace(normalized) ? null : normalized;
        }

        /// <summary>
        /// Appeal and Supreme prefer the case's number for that level, then the requested snapshot,
        /// then the first-instance number. First instance prefers the case's own number over the
        /// requested snapshot.
        /// </summary>
        private static string? ResolveSessionCaseNumberSnapshot(LegalCase? legalCase, LitigationLevel litigationLevelSnapshot, string? requestedSnapshot)
        {
            var normalizedSnapshot = NormalizeCaseNumberSnapshot(requestedSnapshot);

            var firstInstance = NormalizeCaseNumberSnapshot(legalCase?.CaseNumber);
            var appealCaseNumber = NormalizeCaseNumberSnapshot(legalCase?.AppealCaseNumber);
            var supremeCaseNumber = NormalizeCaseNumberSnapshot(legalCase?.SupremeCaseNumber);

            return LegalCaseSession.NormalizeSessionLitigationLevel(litigationLevelSnapshot) switch
            {
                LitigationLevel.Appeal => !string.IsNullOrWhiteSpace(appealCaseNumber)
                    ? appealCaseNumber
                    : (!string.IsNullOrWhiteSpace(normalizedSnapshot) ? normalizedSnapshot : firstInstance),
                LitigationLevel.Supreme => !string.IsNullOrWhiteSpace(supremeCaseNumber)
                    ? supremeCaseNumber
                    : (!string.IsNullOrWhiteSpace(normalizedSnapshot) ? normalizedSnapshot : firstInstance),
                _ => !string.IsNullOrWhiteSpace(firstInstance) ? firstInstance : normalizedSnapshot
            };
        }

        /// <summary>
        /// Counts only sessions of this case and level, so each level keeps its own sequence. For
        /// example, stored "1", "٣" and "x" give 3 as the maximum, and the result is "4". With no
        /// sessions the result is "1".
        /// </summary>
        private static async Task<string> GenerateNextSessionNumberAsync(
            AppDbContext db,
            int legalCaseId,
            LitigationLevel litigationLevelSnapshot,
            CancellationToken ct)
        {
            if (db == null || legalCaseId <= 0)
                return "1";

            var normalizedLevel = LegalCaseSession.NormalizeSessionLitigationLevel(litigationLevelSnapshot);

            var existingNumbers = await db.LegalCaseSessions.AsNoTracking()
                .Where(x => x.LegalCaseId == legalCaseId && x.LitigationLevelSnapshot == normalizedLevel)
                .Select(x => x.SessionNumber)
                .ToListAsync(ct)
                .ConfigureAwait(false);

            int maxValue = 0;

            foreach (var item in existingNumbers)
            {
                var parsed = TryParseSessionNumberValue(item);
                if (parsed.HasValue && parsed.Value > maxValue)
                    maxValue = parsed.Value;
            }

            return (maxValue + 1).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The follow-up number is the current number plus one. For example, "5" gives "6". A
        /// non-numeric current number falls back to the case's next free number for the level.
        /// </summary>
        private static async Task<string> BuildNextSessionNumberAsync(
            AppDbContext db,
            LegalCaseSession currentSession,
            CancellationToken ct)
        {
            var parsedCurrent = TryParseSessionNumberValue(currentSession.SessionNumber);
            if (parsedCurrent.HasValue)
                return (parsedCurrent.Value + 1).ToString(CultureInfo.InvariantCulture);

            return await GenerateNextSessionNumberAsync(db,
                currentSession.LegalCaseId,
                currentSession.LitigationLevelSnapshot,
                ct).ConfigureAwait(false);
        }

        /// <summary>
        /// The follow-up session is created only when there is a concrete next date and the current
        /// session has the outcome text its status requires. A pending date alone never creates
        /// one.
        /// </summary>
        private static bool CanAutoCreateNextSessionFromCurrent(LegalCaseSession currentSession)
        {
            if (currentSession == null)
                return false;

            if (!currentSession.NextSessionDate.HasValue)
                return false;

            var hasMeaningfulOutcome = currentSession.SessionStatus switch
            {
                LegalCaseSessionStatus.Postponed => !string.IsNullOrWhiteSpace(currentSession.Summary)
                                                    || !string.IsNullOrWhiteSpace(currentSession.Notes),
                LegalCaseSessionStatus.Canceled => !string.IsNullOrWhiteSpace(currentSession.Notes),
                _ => !string.IsNullOrWhiteSpace(currentSession.Summary)
            };

            return hasMeaningfulOutcome;
        }

        /// <summary>
        /// Compares dates only, so a next date on the same day is accepted regardless of time. A
        /// current session without a date always passes.
        /// </summary>
        private static bool IsFutureOrSameDayComparedToCurrent(LegalCaseSession currentSession)
        {
            if (currentSession == null || !currentSession.NextSessionDate.HasValue)
                return false;

            if (!currentSession.SessionDate.HasValue)
                return true;

            return currentSession.NextSessionDate.Value.Date >= currentSession.SessionDate.Value.Date;
        }

        /// <summary>
        /// Builds a new Scheduled session from the current session's next-step fields. The next
        /// time falls back to the current session's time, and the next-session requests become the
        /// new session's notes. All next fields are cleared, so the chain only continues when the
        /// new session is itself updated.
        /// </summary>
        private static void ApplyAutoNextSessionDefaults(
            LegalCaseSession target,
            LegalCaseSession source,
            string nextSessionNumber,
            AuthContext auth)
        {
            var nextTimeText = string.IsNullOrWhiteSpace(source.NextSessionTimeText)
                ? source.SessionTimeText ?? string.Empty
                : source.NextSessionTimeText!.Trim();

            target.LegalCaseId = source.LegalCaseId;
            target.SessionNumber = nextSessionNumber;
            target.LitigationLevelSnapshot = LegalCaseSession.NormalizeSessionLitigationLevel(source.LitigationLevelSnapshot);
            target.SessionDate = source.NextSessionDate?.Date;
            target.SessionDateHijri = source.NextSessionDateHijri;
            target.AttendanceMode = source.NextAttendanceMode ?? source.AttendanceMode;
            target.AttendingLawyerUserId = source.NextAttendingLawyerUserId ?? source.AttendingLawyerUserId;

            target.SessionType = LegalCaseSessionType.Unknown;
            target.SessionStatus = LegalCaseSessionStatus.Scheduled;
            target.CaseStatusAfterSession = null;

            target.SessionTimeText = nextTimeText;
            target.Summary = null;
            target.Notes = string.IsNullOrWhiteSpace(source.NextSessionRequests) ? null : source.NextSessionRequests;

            target.NextSessionDate = null;
            target.IsNextSessionDatePending = false;
            target.NextSessionDateHijri = null;
            target.NextSessionTimeText = null;
            target.NextAttendanceMode = null;
            target.NextAttendingLawyerUserId = null;
            target.NextSessionRequests = null;

            target.CaseNumberSnapshot = string.IsNullOrWhiteSpace(source.CaseNumberSnapshot) ? null : source.CaseNumberSnapshot;
            target.CaseSubjectSnapshot = string.IsNullOrWhiteSpace(source.CaseSubjectSnapshot) ? null : source.CaseSubjectSnapshot;

            if (!target.CreatedByUserId.HasValue || target.CreatedByUserId.Value <= 0)
                target.CreatedByUserId = auth.UserId;

            if (target.CreatedAt == default)
                target.CreatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Returns true when it adds or changes a tracked row; the caller must then save again. It
        /// finds the follow-up by number within the same case and level, or else by same date and
        /// equivalent time, and creates one if neither exists.
        /// </summary>
        private static async Task<bool> UpsertNextSessionFromCurrentAsync(
            AppDbContext db,
            LegalCaseSession currentSession,
            AuthContext auth,
            CancellationToken ct)
        {
            if (db == null || currentSession == null || auth == null)
                return false;

            if (currentSession.Id <= 0)
                return false;

            if (!CanAutoCreateNextSessionFromCurrent(currentSession))
                return false;

            if (!IsFutureOrSameDayComparedToCurrent(currentSession))
                return false;

            var nextSessionNumber = await BuildNextSessionNumberAsync(db, currentSession, ct).ConfigureAwait(false);

            var nextSessionDate = currentSession.NextSessionDate!.Value.Date;
            var nextTimeText = string.IsNullOrWhiteSpace(currentSession.NextSessionTimeText)
                ? currentSession.SessionTimeText ?? string.Empty
                : currentSession.NextSessionTimeText!.Trim();

            var currentLitigationLevel = LegalCaseSession.NormalizeSessionLitigationLevel(currentSession.LitigationLevelSnapshot);

            // The current session is always excluded, so it can never be matched as its own
            // follow-up.
            var sameCaseQuery = db.LegalCaseSessions
                .Where(x => x.LegalCaseId == currentSession.LegalCaseId &&
                            x.Id != currentSession.Id &&
                            x.LitigationLevelSnapshot == currentLitigationLevel);

            LegalCaseSession? existingNext = null;

            if (!string.IsNullOrWhiteSpace(nextSessionNumber))
            {
                existingNext = await sameCaseQuery
                    .FirstOrDefaultAsync(x => x.SessionNumber == nextSessionNumber, ct)
                    .ConfigureAwait(false);
            }

            // The date match is done in the query. The time comparison runs in memory because it
            // needs text normalization and parsing.
            if (existingNext == null)
            {
                var sameDaySessions = await sameCaseQuery
                    .Where(x => x.SessionDate.HasValue && x.SessionDate.Value.Date == nextSessionDate)
                    .ToListAsync(ct)
                    .ConfigureAwait(false);

                existingNext = sameDaySessions.FirstOrDefault(x =>
                    SameSessionTimeText(x.SessionTimeText, nextTimeText));
            }

            // The new row is only added to the context here, and the caller's second save writes
            // it.
            if (existingNext == null)
            {
                existingNext = new LegalCaseSession();
                ApplyAutoNextSessionDefaults(existingNext, currentSession, nextSessionNumber, auth);
                db.LegalCaseSessions.Add(existingNext);
                return true;
            }

            // A follow-up that already has a summary, or has moved past Scheduled, is treated as
            // recorded and is never overwritten.
            if (!string.IsNullOrWhiteSpace(existingNext.Summary))
                return false;

            if (existingNext.SessionStatus != LegalCaseSessionStatus.Scheduled)
                return false;

            bool changed = false;

            if (!string.Equals(existingNext.SessionNumber ?? string.Empty, nextSessionNumber ?? string.Empty, StringComparison.Ordinal))
            {
                existingNext.SessionNumber = nextSessionNumber;
                changed = true;
            }

            if (existingNext.LitigationLevelSnapshot != currentLitigationLevel)
            {
                existingNext.LitigationLevelSnapshot = currentLitigationLevel;
                changed = true;
            }

            if (!existingNext.SessionDate.HasValue || existingNext.SessionDate.Value.Date != nextSessionDate)
            {
                existingNext.SessionDate = nextSessionDate;
                changed = true;
            }

            // A blank Hijri date on the current session clears the follow-up's Hijri date.
            var nextHijri = string.IsNullOrWhiteSpace(currentSession.NextSessionDateHijri) ? null : currentSession.NextSessionDateHijri!.Trim();
            if (!string.Equals(existingNext.SessionDateHijri ?? string.Empty, nextHijri ?? string.Empty, StringComparison.Ordinal))
            {
                existingNext.SessionDateHijri = nextHijri;
                changed = true;
            }

            if (!SameSessionTimeText(existingNext.SessionTimeText, nextTimeText))
            {
                existingNext.SessionTimeText = nextTimeText;
                changed = true;
            }

            var nextAttendanceMode = currentSession.NextAttendanceMode ?? currentSession.AttendanceMode;
            if (existingNext.AttendanceMode != nextAttendanceMode)
            {
                existingNext.AttendanceMode = nextAttendanceMode;
                changed = true;
            }

            var nextAttendingLawyer = currentSession.NextAttendingLawyerUserId ?? currentSession.AttendingLawyerUserId;
            if (existingNext.AttendingLawyerUserId != nextAttendingLawyer)
            {
                existingNext.AttendingLawyerUserId = nextAttendingLawyer;
                changed = true;
            }

            if (existingNext.SessionType != LegalCaseSessionType.Unknown)
            {
                existingNext.SessionType = LegalCaseSessionType.Unknown;
                changed = true;
            }

            if (existingNext.SessionStatus != LegalCaseSessionStatus.Scheduled)
            {
                existingNext.SessionStatus = LegalCaseSessionStatus.Scheduled;
                changed = true;
            }

            if (existingNext.CaseStatusAfterSession.HasValue)
            {
                existingNext.CaseStatusAfterSession = null;
                changed = true;
            }

            // Notes and snapshots are only filled in when blank on the follow-up, so anything
            // entered there directly is kept.
            if (string.IsNullOrWhiteSpace(existingNext.Notes)
                && !string.IsNullOrWhiteSpace(currentSession.NextSessionRequests))
            {
                existingNext.Notes = currentSession.NextSessionRequests;
                changed = true;
            }

            if (string.IsNullOrWhiteSpace(existingNext.CaseNumberSnapshot)
                && !string.IsNullOrWhiteSpace(currentSession.CaseNumberSnapshot))
            {
                existingNext.CaseNumberSnapshot = currentSession.CaseNumberSnapshot;
                changed = true;
            }

            if (string.IsNullOrWhiteSpace(existingNext.CaseSubjectSnapshot)
                && !string.IsNullOrWhiteSpace(currentSession.CaseSubjectSnapshot))
            {
                existingNext.CaseSubjectSnapshot = currentSession.CaseSubjectSnapshot;
                changed = true;
            }

            if (!existingNext.CreatedByUserId.HasValue || existingNext.CreatedByUserId.Value <= 0)
            {
                existingNext.CreatedByUserId = auth.UserId;
                changed = true;
            }

            if (existingNext.CreatedAt == default)
            {
                existingNext.CreatedAt = DateTime.UtcNow;
                changed = true;
            }

            return changed;
        }

        /// <summary>
        /// Reads an integer property by name through reflection. A missing property, a null value
        /// or a failed conversion gives 0, which the name loaders treat as "skip".
        /// </summary>
        private static int TryGetIntPropertyValue(object? obj, string propertyName)
        {
            try
            {
                if (obj == null || string.IsNullOrWhiteSpace(propertyName))
                    return 0;

                var prop = obj.GetType().GetProperty(propertyName);
                if (prop == null)
                    return 0;

                var val = prop.GetValue(obj);
                if (val == null)
                    return 0;

                if (val is int i)
                    return i;

                return Convert.ToInt32(val);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Returns the first non-blank value from a fixed list of common name properties. If none
        /// is found, it joins FirstName and LastName. Any reflection failure gives an empty string.
        /// </summary>
        private static string ResolveDisplayNameFromObject(object? obj)
        {
            try
            {
                if (obj == null)
                    return string.Empty;

                foreach (var propName in new[]
                {
                    "FullName", "DisplayName", "ArabicName", "FullNameAr", "FullNameArabic",
                    "CustomerName", "CustomerNameAr", "CustomerNameArabic",
                    "Name", "Title", "UserName", "Username"
                })
                {
                    var prop = obj.GetType().GetProperty(propName);
                    if (prop == null)
                        continue;

                    var val = prop.GetValue(obj)?.ToString();
                    if (!string.IsNullOrWhiteSpace(val))
                        return val!.Trim();
                }

                var firstProp = obj.GetType().GetProperty("FirstName");
                var lastProp = obj.GetType().GetProperty("LastName");

                string first = firstProp?.GetValue(obj)?.ToString()?.Trim() ?? "";
                string last = lastProp?.GetValue(obj)?.ToString()?.Trim() ?? "";
                // For example, a first name "Sara" with a blank last name gives just "Sara", with
                // no trailing space.
                var combined = string.Join(" ", new[] { first, last }.Where(x => !string.IsNullOrWhiteSpace(x))).Trim();
                if (!string.IsNullOrWhiteSpace(combined))
                    return combined;

                return string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Admin-like users pass outright. Otherwise access needs one of these: the user is the
        /// case owner (the primary lawyer, or the creator when there is none), the user created the
        /// case, a team lead's team includes the owner, or the user is a co-lawyer of the customer.
        /// A missing case returns false.
        /// </summary>
        private static async Task<bool> CanAccessCaseAsync(
            AppDbContext db,
            AuthContext auth,
            int legalCaseId,
            CancellationToken ct)
        {
            if (auth == null || auth.UserId <= 0 || legalCaseId <= 0)
                return false;

            if (auth.IsAdmin || auth.IsSystem || auth.CanEditAll)
                return true;

            var isAdmin = await IsAdminLikeAsync(db, auth.UserId, ct).ConfigureAwait(false);
            if (isAdmin)
                return true;

            var meta = await db.LegalCases.AsNoTracking()
                .Where(c => c.Id == legalCaseId)
                .Select(c => new
                {
                    c.Id,
                    c.CustomerId,
                    c.PrimaryLawyerUserId,
                    c.CreatedByUserId
                })
                .FirstOrDefaultAsync(ct)
                .ConfigureAwait(false);

            if (meta == null)
                return false;

            var createdById = meta.CreatedByUserId ?? 0;
            // For example, a case with primary lawyer 0 created by user 8 has owner 8. With
            // primary lawyer 4, the owner is 4, and creator 8 still passes through the next check.
            var ownerId = meta.PrimaryLawyerUserId > 0 ? meta.PrimaryLawyerUserId : createdById;
            if (ownerId > 0 && ownerId == auth.UserId)
                return true;

            if (createdById > 0 && createdById == auth.UserId)
                return true;

            if (IsTeamLike(auth) && ownerId > 0 && IsOwnerInMyTeam(auth, ownerId))
                return true;

            return await IsCoLawyerForCustomerAsync(db, meta.CustomerId, auth.UserId, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// The admin flags are checked here first; everything else comes down to the read-access
        /// rules, so any user who can see a case can also change it.
        /// </summary>
        private static async Task<bool> CanEditCaseAsync(
            AppDbContext db,
            AuthContext? auth,
            int legalCaseId,
            CancellationToken ct)
        {
            if (auth == null)
                return false;

            if (auth.UserId <= 0 || legalCaseId <= 0)
                return false;

            if (auth.IsAdmin || auth.IsSystem || auth.CanEditAll)
                return true;

            return await CanAccessCaseAsync(db, auth, legalCaseId, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Role names are compared after trimming and lower-casing, so "Admin" and " SysAdmin "
        /// both count. Any failure, including a database error, returns false.
        /// </summary>
        private static async Task<bool> IsAdminLikeAsync(AppDbContext db, int userId, CancellationToken ct)
        {
            try
            {
                if (userId <= 0)
                    return false;

                var roleNames = await (from ur in db.UserRoles.AsNoTracking()
                                       join r in db.Roles.AsNoTracking() on ur.RoleId equals r.Id
                                       where ur.UserId == userId
                                       select r.Name)
                                      .ToListAsync(ct)
                                      .ConfigureAwait(false);

                foreach (var rn in roleNames)
                {
                    var n = (rn ?? string.Empty).Trim().ToLowerInvariant();
                    if (n == "sysadmin" || n == "admin")
                        return true;
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Team-lead status comes from the flag or from any of several role spellings; each is
        /// checked through HasRole on the auth context.
        /// </summary>
        private static bool IsTeamLike(AuthContext? auth)
        {
            try
            {
                if (auth == null)
                    return false;

                return auth.IsTeamLead ||
                       auth.HasRole("Team.Manager") ||
                       auth.HasRole("team_manager") ||
                       auth.HasRole("TeamManager") ||
                       auth.HasRole("manager");
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A null member list or a non-positive owner id always returns false.
        /// </summary>
        private static bool IsOwnerInMyTeam(AuthContext? auth, int ownerId)
        {
            try
            {
                if (auth == null || ownerId <= 0)
                    return false;

                if (auth.MyTeamMemberIds == null)
                    return false;

                return auth.MyTeamMemberIds.Contains(ownerId);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Looks for a link between customer and user without a fixed entity type. It searches the
        /// model for a type whose name fits a candidate, then queries it through reflection. Any
        /// failure at any step returns false, which denies the co-lawyer route.
        /// </summary>
        private static async Task<bool> IsCoLawyerForCustomerAsync(
            AppDbContext db,
            int customerId,
            int userId,
            CancellationToken ct)
        {
            try
            {
                if (db == null || customerId <= 0 || userId <= 0)
                    return false;

                var candidates = new[]
                {
                    "CustomerCoLawyer",
                    "CustomerCoLawyers",
                    "CustomerLawyer",
                    "CustomerLawyerLink",
                    "CustomerLawyerLinks",
                    "CustomerSharedLawyer",
                    "CustomerSharedLawyers",
                    "CustomerLawyerAssignment",
                    "CustomerLawyerAssignments"
                };

                // Entity types are scanned in model order, and each is tested for an exact name
                // match and then for a name that contains a candidate. The first type passing
                // either test is used.
                var et = db.Model.GetEntityTypes().FirstOrDefault(x =>
                {
                    try
                    {
                        var clrName = x.ClrType?.Name ?? string.Empty;
                        if (string.IsNullOrWhiteSpace(clrName))
                            return false;

                        foreach (var cand in candidates)
                        {
                            if (string.Equals(clrName, cand, StringComparison.OrdinalIgnoreCase))
                                return true;
                        }

                        foreach (var cand in candidates)
                        {
                            if (!string.IsNullOrWhiteSpace(cand) && clrName.IndexOf(cand, StringComparison.OrdinalIgnoreCase) >= 0)
                                return true;
                        }

                        return false;
                    }
                    catch
                    {
                        return false;
                    }
                });

                if (et == null || et.ClrType == null)
                    return false;

                if (InvokeDbSetByType(db, et.ClrType) is not IQueryable setQueryable)
                    return false;

                // The generic Cast over one source turns the untyped set into a typed queryable,
                // so a typed lambda can be applied to it.
                var castMethod = typeof(Queryable)
                    .GetMethods()
                    .FirstOrDefault(m =>
                        m.Name == "Cast" &&
                        m.IsGenericMethodDefinition &&
                        m.GetParameters().Length == 1);

                if (castMethod == null)
                    return false;

                var queryableObj = castMethod.MakeGenericMethod(et.ClrType).Invoke(null, new object[] { setQueryable });
                if (queryableObj is not IQueryable q)
                    return false;

                // Builds a predicate equivalent to x => (EF.Property<int?>(x, "CustomerId") ?? 0)
                // == customerId && (EF.Property<int?>(x, "UserId") ?? 0) == userId. For example,
                // customer 12 and user 5 match only rows holding exactly 12 and 5.
                var p = Expression.Parameter(et.ClrType, "x");

                var customerEq = MakeIntPropEquals(p, "CustomerId", customerId);
                var userEq = MakeIntPropEquals(p, "UserId", userId);
                var body = Expression.AndAlso(customerEq, userEq);

                var lambda = Expression.Lambda(typeof(Func<,>).MakeGenericType(et.ClrType, typeof(bool)), body, p);

                var anyMethod = typeof(Queryable)
                    .GetMethods()
                    .FirstOrDefault(m =>
                        m.Name == "Any" &&
                        m.IsGenericMethodDefinition &&
                        m.GetParameters().Length == 2);

                if (anyMethod == null)
                    return false;

                // Invokes the synchronous Queryable.Any, so the query runs right away and returns
                // a boxed bool.
                var res = anyMethod.MakeGenericMethod(et.ClrType).Invoke(null, new object[] { q, lambda });
                return res is bool b && b;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Calls DbContext.Set&lt;TEntity&gt;() for the entity type (EF Core has no Set(Type)). It
        /// returns null when the call throws.
        /// </summary>
        private static object? InvokeDbSetByType(DbContext db, Type entityClrType)
        {
            try
            {
                if (db == null || entityClrType == null)
                    return null;

                var method = typeof(DbContext)
                    .GetMethods(BindingFlags.Public | BindingFlags.Instance)
                    .FirstOrDefault(m =>
                        m.Name == "Set" &&
                        m.IsGenericMethodDefinition &&
                        m.GetParameters().Length == 0);

                if (method == null)
                    return null;

                return method.MakeGenericMethod(entityClrType).Invoke(db, null);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// EF.Property&lt;int?&gt; lets the database provider translate the property by name. Null
        /// columns become 0, and since callers pass only positive ids, a null column never matches.
        /// </summary>
        private static Expression MakeIntPropEquals(ParameterExpression param, string propName, int value)
        {
            var prop = Expression.Call(
                typeof(Microsoft.EntityFrameworkCore.EF).GetMethods(BindingFlags.Public | BindingFlags.Static)
                    .First(m => m.Name == "Property" && m.IsGenericMethodDefinition && m.GetParameters().Length == 2)
                    .MakeGenericMethod(typeof(int?)),
                param,
                Expression.Constant(propName));

            return Expression.Equal(
                Expression.Convert(Expression.Coalesce(prop, Expression.Constant(0, typeof(int?))), typeof(int)),
                Expression.Constant(value, typeof(int)));
        }
    }
}
