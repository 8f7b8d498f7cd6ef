/*
 * Manages staff user accounts through Entity Framework Core: read methods list, search and page
 * non-system users with their roles and teams, and write methods create, edit, activate, reset
 * passwords and replace role and team assignments. Every public method opens its own short-lived
 * context from AppDbContextFactory, so nothing stays tracked between calls. Multi-step writes run
 * inside the provider's execution strategy and an explicit transaction, and they return SaveResult
 * or ServiceResult failures instead of throwing. Role and team changes go through private helpers
 * that stage removals and inserts without saving, which leaves the single SaveChanges to the
 * caller. After each successful write, RaiseUsersRefreshEvents clears lookup caches and raises app
 * events so open screens reload.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Linq;               
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using IxreNor.Common;
using IxreNor.Contracts;
using IxreNor.Entities;
using IxreNor.Infrastructure;
using IxreNor.Infrastructure.Auth;
using IxreNor.Models;
using IxreNor.Services;
namespace IxreNor.Services
{
    public class UsersService
    {

        // Convert any DateTime to Asia/Riyadh explicitly (no environment dependence)
        private static readonly TimeZoneInfo RiyadhTz = TimeZoneInfo.FindSystemTimeZoneById("Arabian Standard Time");

        // Invalidate any the lookup caches that feed the UI after write ops
        private static void InvalidateUsersLookups()
        {
            // Only the "lookup.lawyers" key is cleared, and the next read rebuilds it from the
            // changed user and role rows. A failure is swallowed because the database write has
            // already succeeded by the time this runs.
            try
            {
                // Lawyers are derived from users+roles
                LookupService.Invalidate("lookup.lawyers");
            }
            catch { }
        }

        // Centralized post-write notifications so UI updates everywhere
        private static void RaiseUsersRefreshEvents(UserCreatedEvent? createdEvt = null)
        {
            // Ensure cached dropdown sources are cleared
            try { InvalidateUsersLookups(); } catch { }

            // If a user was created, let the app react with the payload
            if (createdEvt is not null)
            {
                // Each notification has its own try, so a throwing listener neither stops the
                // later steps nor turns a committed write into a failure. The order is always:
                // cache clear, then the created-user payload, then the generic UsersChanged
                // signal.
                try { AppEvents.RaiseUserCreated(createdEvt); } catch { }
            }

            // Generic refresh that any grid can listen to, regardless of create/update/set active
            try { AppEvents.RaiseUsersChanged(); } catch { }
        }

        /// <summary>
        /// Returns every account whose IsSystem flag is false, untracked and in no set order, so
        /// callers that display the list must sort it themselves.
        /// </summary>
        public async Task<List<User>> GetAllUsersAsync()
        {
            using var db = AppDbContextFactory.CreateDbContext();
            return await db.Users
                .AsNoTracking()
                .Where(u => !u.IsSystem)
                .ToListAsync();
        }
        /// <summary>
        /// Builds the list a manager picks team members from: non-system users other than the
        /// manager, minus anyone who holds an admin or team-lead style role. Users are loaded
        /// first, then their roles in one joined query keyed by user id. The role filter and the
        /// sort run in memory.
        /// </summary>
        public async Task<List<User>> GetUsersForTeamPickAsync(int managerUserId)
        {
            using var db = AppDbContextFactory.CreateDbContext();

            // Candidate users: non-system, excluding the manager himself
            var rows = await db.Users
                .AsNoTracking()
                .Where(u => !u.IsSystem && u.Id != managerUserId)
                .Select(u => new { u.Id, User = u })
                .ToListAsync();

            // With no candidates, returning here also skips the role query, which would otherwise
            // run with an empty id list.
            if (rows.Count == 0)
                return new List<User>();

            var userIds = rows.Select(x => x.Id).ToList();

            // Roles of the candidates (normalized lowercase+trim)
            var rolesMap = await db.UserRoles
                .Where(ur => userIds.Contains(ur.UserId))
                .Join(db.Roles, ur => ur.RoleId, r => r.Id, (ur, r) => new { ur.UserId, RoleName = r.Name })
                .GroupBy(x => x.UserId)
                .ToDictionaryAsync(g => g.Key, g => g.Select(x => (x.RoleName ?? "").Trim().ToLower()).ToList());

            // Admin and team-lead style roles are never offered as team members
            var excluded = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "admin", "administrator", "systemadmin", "sysadmin",
                "teamlead", "team_lead", "team manager", "team_manager",
                "مدير", "مديرالنظام", "مدير النظام", "قائدفريق", "قائد الفريق"
            };

            // Sorting uses FullName, or Username when the full name is blank, with Username as the
            // tie-breaker, so a user with no full name is placed by username among the full names.
            return rows
                .Where(x =>
                {
                    // A user with no role rows has no entry in rolesMap and is kept. Otherwise one
                    // matching role removes the user: roles ["Lawyer", "Admin"] are normalized to
                    // "lawyer" and "admin", and "admin" is in the set, so the user is dropped. The
                    // set ignores case but matches whole names only, not substrings.
                    if (!rolesMap.TryGetValue(x.Id, out var roles) || roles == null) return true;
                    foreach (var r in roles)
                    {
                        if (excluded.Contains(r)) return false;
                    }
                    return true;
                })
                .Select(x => x.User)
                .OrderBy(u => string.IsNullOrWhiteSpace(u.FullName) ? u.Username : u.FullName)
                .ThenBy(u => u.Username)
                .ToList();
        }
      
  
        /// <summary>
        /// Converts the local mobile form to the international form and returns any other input
        /// trimmed but otherwise unchanged. "0512345678" matches the first pattern; dropping the
        /// leading 0 gives "512345678", so the result is "+966512345678". Input already in "+9665"
        /// form matches the second pattern and is rebuilt to the same string. Anything else,
        /// including an empty value, is returned as-is for the validator to judge.
        /// </summary>
        private static string NormalizePhoneSa(string? phone)
        {
            var raw = (phone ?? string.Empty).Trim();
            if (Regex.IsMatch(raw, @"^05\d{8}$")) return "+966" + raw.Substring(1);
            if (Regex.IsMatch(raw, @"^\+9665\d{8}$")) return "+966" + raw.Substring(4);
            return raw;
        }

        /// <summary>
        /// Lower-casing before storage is what lets the uniqueness checks in UpdateAsync and
        /// CreateAsync compare Email with plain equality.
        /// </summary>
        private static string NormalizeEmail(string? e)
            => (e ?? string.Empty).Trim().ToLowerInvariant();

        /// <summary>
        /// This is a light shape check, not full address validation. An empty value counts as
        /// valid, so callers must test for emptiness themselves. It needs an '@' that is neither
        /// first nor last, then a '.' at least two characters after the '@' and not at the end.
        /// </summary>
        private static bool IsValidEmailSimple(string? e)
        {
            var v = (e ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(v)) return true;
            var at = v.IndexOf('@');
            if (at <= 0 || at == v.Length - 1) return false;
            var dot = v.IndexOf('.', at + 1);
            return dot > at + 1 && dot < v.Length - 1;
        }

        // Make the parameter nullable to satisfy nullability annotations
        private static bool IsValidSaudiMobileIntl(string? e)
            => !string.IsNullOrWhiteSpace(e) && Regex.IsMatch(e.Trim(), @"^\+9665\d{8}$");

        /// <summary>
        /// Identifies the built-in account by username alone, ignoring case, so the check applies
        /// even to a row whose IsSystem flag is false. The write paths test it alongside IsSystem.
        /// </summary>
        private static bool IsSysAdminUser(User u)
            => u.Username.Equals("sysadmin", StringComparison.OrdinalIgnoreCase);

        // Single source of truth for converting unspecified/UTC DateTimes to Asia/Riyadh
        private static DateTime? ToRiyadh(DateTime? dt)
        {
            if (!dt.HasValue) return null;

            var raw = dt.Value;
            // Normalize from DB (assume UTC when Unspecified)
            var utc = raw.Kind == DateTimeKind.Utc ? raw : (raw.Kind == DateTimeKind.Local ? raw :   DateTime.SpecifyKind(raw, DateTimeKind.Utc));

            try
            {
                if (utc.Kind == DateTimeKind.Utc)
                    return TimeZoneInfo.ConvertTimeFromUtc(utc, RiyadhTz);

                return TimeZoneInfo.ConvertTime(utc, RiyadhTz);
            }
            catch
            {
                try
                {
                    // Fallback +3h (ignores DST in the rare case TimeZoneInfo fails)
                    return utc.AddHours(3);
                }
                catch
                {
                    return raw;
                }
            }
        }

        /// <summary>
        /// Decides whether the current caller counts as an administrator through three independent
        /// checks, any one of which is enough: the IsAdmin flag, a role name containing an admin
        /// keyword, or a username, reduced to letters and digits, that equals one of three system
        /// names. Each check has its own try, so an exception in one still lets the others run. A
        /// null context is never admin.
        /// </summary>
        private static bool IsAdminLike(AuthContext? ctx)
        {
            if (ctx is null) return false;

            var isAdmin = false;

            // Property on AuthContext (common pattern)
            try { if (ctx.IsAdmin) isAdmin = true; } catch { }

            // Role string contains admin keywords (covers arabic/variants)
            try
            {
                foreach (var r in ctx.Roles ?? Array.Empty<string>())
                {
                    var rl = (r ?? string.Empty).Trim().ToLowerInvariant();
                    // Matching is by substring on the trimmed, lower-cased role, so a role such as
                    // "Admin_Reports" also qualifies because "admin_reports" contains "admin".
                    if (rl.Contains("admin") || rl.Contains("administrator")
                        || rl.Contains("systemadmin") || rl.Contains("مدير")
                        || rl.Contains("مديرالنظام"))
                    {
                        isAdmin = true;
                        break;
                    }
                }
            }
            catch { }

            // Treat "sysadmin" name as admin-like
            try
            {
                // Only the username is used, trimmed and lower-cased, so just an exact system
                // name qualifies and "Sys_Admin" or "sys admin" do not.
                var uname = ctx.Username ?? string.Empty;
                var norm = (uname ?? string.Empty).Trim()
                           .ToLowerInvariant();

                if (norm == "sysadmin" || norm == "sysroot" || norm == "systemadmin")
                    isAdmin = true;
            }
            catch { }

            return isAdmin;
        }

        /// <summary>
        /// Returns true when the context holds any of the target roles. It first asks the context's
        /// own HasRole, then makes a loose pass over Roles in which a lower-cased role counts if it
        /// equals or contains a lower-cased target. For example, role "Senior TeamLead" becomes
        /// "senior teamlead", which contains "teamlead".
        /// </summary>
        private static bool HasRoleLike(AuthContext ctx, params string[] targets)
        {
            if (ctx is null) return false;

            bool match = false;

            // Exact membership first
            try
            {
                foreach (var t in targets)
                {
                    if (ctx.HasRole(t)) { match = true; break; }
                }
            }
            catch { }

            // Normalized contains fallback
            if (!match)
            {
                try
                {
                    foreach (var r in ctx.Roles ?? Array.Empty<string>())
                    {
                        var rl = (r ?? string.Empty).Trim().ToLowerInvariant();
                        foreach (var tRaw in targets)
                        {
                            var t = (tRaw ?? string.Empty).Trim().ToLowerInvariant();
                            // The inner loop keeps scanning after a hit; the outer break then
                            // stops at the first role that matched any target.
                            if (rl == t || rl.Contains(t)) { match = true; }
                        }
                        if (match) break;
                    }
                }
                catch { }
            }

            return match;
        }

        /// <summary>
        /// Blank keys are always refused. HasPermission is tried first. If it returns false or
        /// throws, the raw Permissions list is searched ignoring case, so "users.assignroles"
        /// matches "Users.AssignRoles".
        /// </summary>
        private static bool HasPerm(AuthContext ctx, string key)
        {
            if (ctx is null || string.IsNullOrWhiteSpace(key)) return false;

            bool ok = false;

            // Preferred method on context
            try { ok = ctx.HasPermission(key); } catch { }

            // Raw list fallback
            if (!ok)
            {
                try { ok = (ctx.Permissions ?? Array.Empty<string>()).Contains(key, StringComparer.OrdinalIgnoreCase); } catch { }
            }

            return ok;
        }
        // مرجع أسماء الأدوار الافتراضية (يطابق جدول dbo.Roles لديك)
        // ملاحظة: الأسماء أحرف صغيرة كما هي مزروعة بالـSeed
        private static class Roles
        {
            public const string SysAdmin = "sysadmin";
            public const string Admin = "admin";
            public const string Lawyer = "lawyer";
            public const string TeamManager = "team_manager";
            public const string Accountant = "accountant";
        }

      

        // قائمة الأدوار (للاختيار في الشاشات)
        public async Task<IReadOnlyList<RoleDto>> GetAllRolesAsync()
        {
            // Includes inactive roles, unlike GetAssignableRolesAsync, and projects straight to
            // RoleDto so no entities are materialized.
            using var db = AppDbContextFactory.CreateDbContext();
            return await db.Roles
                .AsNoTracking()
                .OrderBy(r => r.Name)
                .Select(r => new RoleDto(r.Id, r.Name, r.Description, r.IsActive, r.IsBuiltin))
                .ToListAsync();
        }
        /// <summary>
        /// Returns non-system users that hold none of the given roles, optionally leaving out one
        /// user id. When both filters are empty, the users are returned without loading roles;
        /// otherwise the roles of every user are fetched in one grouped query and matched in
        /// memory. A call that passes a string[] alone binds to the other overload; this one is
        /// reached with another sequence type or when excludeUserId is given.
        /// </summary>
        public async Task<List<User>> GetUsersExceptRolesAsync(
            IEnumerable<string> excludedRoleNames,
            int? excludeUserId = null)
        {
            using var db = AppDbContextFactory.CreateDbContext();

            // Names are trimmed and lower-cased, and blanks are dropped, so " Admin " and "admin"
            // count once and match the normalized role names loaded below. A user with no role
            // rows is always kept.
            var excluded = (excludedRoleNames ?? Array.Empty<string>())
                    .Select(s => (s ?? string.Empty).Trim().ToLowerInvariant())
                    .Where(s => !string.IsNullOrEmpty(s))
                    .ToHashSet();

            // 1) كل المستخدمين (استثناء النظاميين)
            var users = await db.Users
                .AsNoTracking()
                .Where(u => !u.IsSystem)
                .ToListAsync();

            // لا شيء للاستبعاد
            if (excluded.Count == 0 && !excludeUserId.HasValue)
                return users;

            // 2) أدوار الجميع في استعلام واحد (أسماء مُوحّدة lowercase+trim)
            var userRolesMap = await db.UserRoles
                .AsNoTracking()
                .Join(db.Roles, ur => ur.RoleId, r => r.Id,
                      (ur, r) => new { ur.UserId, RoleName = (r.Name ?? string.Empty).Trim().ToLowerInvariant() })
                .GroupBy(x => x.UserId)
                .ToDictionaryAsync(g => g.Key, g => g.Select(x => x.RoleName).ToList());

            // 3) فلترة بالذاكرة: استبعد أي مستخدم لديه أحد الأدوار المستبعدة
            var result = users.Where(u =>
            {
                // استثناء المستخدم الحالي (اختياري)
                if (excludeUserId.HasValue && u.Id == excludeUserId.Value) return false;

                // إن لم يكن له أدوار، أبقه
                if (!userRolesMap.TryGetValue(u.Id, out var roles)) return true;

                // إن كان أي من أدواره ضمن المستبعدة => استبعده
                return !roles.Any(r => excluded.Contains(r));
            }).ToList();

            return result;
        }

        
      
        /// <summary>
        /// Lists active teams ordered by name, each with a count of its active members. Counts come
        /// from a second grouped query keyed by team id; a team with no active members is absent
        /// from that map and gets 0.
        /// </summary>
        public async Task<IReadOnlyList<TeamDto>> GetAllTeamsAsync()
        {
            using var db = AppDbContextFactory.CreateDbContext();

            // 1) Load active teams as DTO rows (no navigation needed)
            var teams = await db.Teams
                .AsNoTracking()
                .Where(t => t.IsActive)
                .OrderBy(t => t.Name)
                .Select(t => new { t.Id, t.Name, t.Description })
                .ToListAsync();

            if (teams.Count == 0)
                return Array.Empty<TeamDto>();

            var teamIds = teams.Select(t => t.Id).ToList();

            // 2) Count members per team (active members only)
            var membersCountMap = await db.TeamMembers
                .AsNoTracking()
                .Where(tm => tm.IsActive && teamIds.Contains(tm.TeamId))
                .GroupBy(tm => tm.TeamId)
                .Select(g => new { TeamId = g.Key, Count = g.Count() })
                .ToDictionaryAsync(x => x.TeamId, x => x.Count);

            // 3) Map to DTO with MembersCount
            return teams
                .Select(t => new TeamDto(
                    t.Id,
                    t.Name,
                    t.Description,
                    membersCountMap.TryGetValue(t.Id, out var cnt) ? cnt : 0))
                .ToList();
        }

        // قائمة الأدوار المعيّنة (للسماح بتعيينها من شاشة الإعدادات/الأدوار)
        public async Task<IReadOnlyList<RoleDto>> GetAssignableRolesAsync()
        {
            // Uses the same projection as GetAllRolesAsync but keeps only active roles, so
            // inactive roles cannot be picked for assignment.
            using var db = AppDbContextFactory.CreateDbContext();
            return await db.Roles
                .AsNoTracking()
                .Where(r => r.IsActive)
                .OrderBy(r => r.Name)
                .Select(r => new RoleDto(r.Id, r.Name, r.Description, r.IsActive, r.IsBuiltin))
                .ToListAsync();
        }

        // الحصول على أعضاء فريق مدير معيّن (إن لزم) — ترجع قائمة IDs
        public async Task<IReadOnlyList<int>> GetTeamMemberIdsForManagerAsync(int managerUserId)
        {
            // Finds the manager's team by the naming rule SaveTeamMembersAsync uses, so manager 42
            // maps to "Team_42". FirstOrDefaultAsync over an int id yields 0 when no team matches,
            // and the method then returns an empty list. The lead row is filtered out, so the
            // manager's own id is never in the result.
            using var db = AppDbContextFactory.CreateDbContext();

            var teamName = $"Team_{managerUserId}";
            var teamId = await db.Teams
                .AsNoTracking()
                .Where(t => t.Name == teamName)
                .Select(t => t.Id)
                .FirstOrDefaultAsync();

            if (teamId == 0) return Array.Empty<int>();

            return await db.TeamMembers
                .AsNoTracking()
                .Where(tm => tm.TeamId == teamId && tm.IsActive && !tm.IsLead)
                .Select(tm => tm.UserId)
                .ToListAsync();
        }

        // إرجاع المستخدمين بعد استبعاد فئات حسب أسماء الأدوار.
        public async Task<IReadOnlyList<User>> GetUsersExceptRolesAsync(string[] excludedRoleNames)
        {
            // Returns non-system users without any of the named roles, ordered by FullName then
            // Username. With no usable names, it returns all non-system users. Otherwise the
            // matching role ids are loaded first, and the member-id query is left unexecuted and
            // embedded as a subquery, so the final filter runs as one database query. If no role
            // matches any name, no user is excluded.
            using var db = AppDbContextFactory.CreateDbContext();

            var excluded = (excludedRoleNames ?? Array.Empty<string>())
                .Select(s => (s ?? string.Empty).Trim().ToLowerInvariant())
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Distinct()
                .ToList();

            if (excluded.Count == 0)
            {
                return await db.Users
                    .AsNoTracking()
                    .Where(u => !u.IsSystem)
                    .OrderBy(u => u.FullName)
                    .ThenBy(u => u.Username)
                    .ToListAsync();
            }

            // IDs to exclude based on roles (NOTE: breaks the query chain)
            var excludedRoleIds = await db.Roles
                .AsNoTracking()
                .Where(r => excluded.Contains((r.Name ?? string.Empty).Trim().ToLowerInvariant()))
                .Select(r => r.Id)
                .ToListAsync();

            // Users that have at least one excluded role
            var usersWithExcludedRoles = db.UserRoles
                .Where(ur => excludedRoleIds.Contains(ur.RoleId))
                .Select(ur => ur.UserId)
                .Distinct();

            // Final list: exclude system + users having excluded roles
            return await db.Users
                .AsNoTracking()
                .Where(u => !u.IsSystem && !usersWithExcludedRoles.Contains(u.Id))
                .OrderBy(u => u.FullName)
                .ThenBy(u => u.Username)
                .ToListAsync();
        }

        // بحث مع الترقيم + فلاتر (نص + حالة تفعيل + اختيار أدوار وفِرَق)
        public async Task<PagedResult<UserListItem>> SearchAsync(UserSearchFilter filter, int page = 1, int pageSize = 20)
        {
            // Pages non-system users with optional text, active-state, role and team filters. All
            // filters are composed onto one IQueryable, so filtering, ordering and paging run in
            // the database. Roles for the returned page are loaded afterwards in one query and
            // joined into a comma-separated text per row.
            using var db = AppDbContextFactory.CreateDbContext();

            // Out-of-range paging input is corrected, not rejected: page 0 becomes 1, and pageSize
            // 0 becomes 20.
            if (page < 1) page = 1;
            if (pageSize < 1) pageSize = 20;

            // Base: only users + exclude system accounts
            var baseQuery = db.Users.AsNoTracking().Where(u => !u.IsSystem);

            // Text search (include Email/Phone)
            if (!string.IsNullOrWhiteSpace(filter.Query))
            {
                // The trimmed text is matched as a substring against four columns, and a row
                // matches when any one of them contains it.
                var like = filter.Query.Trim();
                baseQuery = baseQuery.Where(u =>
                    u.Username.Contains(like) ||
                    u.FullName.Contains(like) ||
                    u.Email.Contains(like) ||
                    u.Phone.Contains(like));
            }

            if (filter.IsActive.HasValue)
                baseQuery = baseQuery.Where(u => u.IsActive == filter.IsActive.Value);

            // Roles filter (ANY)
            if (!string.IsNullOrWhiteSpace(filter.RoleName))
            {
                // The role name is compared as given after trimming. The id query stays unexecuted
                // and becomes a subquery of the user query.
                var rn = filter.RoleName.Trim();
                var roleUserIds =
                    db.UserRoles
                        .Join(db.Roles, ur => ur.RoleId, r => r.Id, (ur, r) => new { ur.UserId, r.Name })
                        .Where(x => x.Name == rn)
                        .Select(x => x.UserId)
                        .Distinct();

                baseQuery = baseQuery.Where(u => roleUserIds.Contains(u.Id));
            }

            // Teams filter
            if (filter.TeamId.HasValue)
            {
                // The team filter does not look at the member row's IsActive flag, so inactive
                // memberships also match.
                var tid = filter.TeamId.Value;
                var teamUserIds =
                    db.TeamMembers
                        .Where(tm => tm.TeamId == tid)
                        .Select(tm => tm.UserId)
                        .Distinct();

                baseQuery = baseQuery.Where(u => teamUserIds.Contains(u.Id));
            }

            // Stable, EF-translatable ordering
            var pageQuery = baseQuery
                .OrderBy(u => u.Username)
                .Skip((page - 1) * pageSize)
                .Take(pageSize)
                .Select(u => new
                {
                    u.Id,
                    u.Username,
                    u.FullName,
                    u.Phone,
                    u.Email,
                    u.IsActive,
                    u.LastLoginAt,
                    u.CreatedAt
                });

            // Ordering by Username before Skip and Take keeps pages stable: page 3 with pageSize
            // 20 skips 40 rows and takes up to 20.
            var pageRows = await pageQuery.ToListAsync();

            // Hydrate roles for this page (one query), then map in memory.
            var userIds = pageRows.Select(x => x.Id).ToList();
            Dictionary<int, List<string>> rolesMap;
            // An empty page skips the role query entirely.
            if (userIds.Count == 0)
            {
                rolesMap = new Dictionary<int, List<string>>();
            }
            else
            {
                rolesMap =
                    await db.UserRoles
                        .Where(ur => userIds.Contains(ur.UserId))
                        .Join(db.Roles, ur => ur.RoleId, r => r.Id, (ur, r) => new { ur.UserId, r.Name })
                        .GroupBy(x => x.UserId)
                        .ToDictionaryAsync(g => g.Key, g => g.Select(x => x.Name).OrderBy(n => n).ToList());
            }

            var items = pageRows.Select(x =>
            {
                // Users with no roles get an empty roles text. Names are sorted before joining, so
                // roles "lawyer" and "admin" show as "admin, lawyer".
                rolesMap.TryGetValue(x.Id, out var roles);
                var rolesText = roles != null && roles.Count > 0 ? string.Join(", ", roles) : string.Empty;
                return new UserListItem(
                    x.Id,
                    x.Username,
                    x.FullName,
                    x.Phone,
                    x.Email,
                    x.IsActive,
                    rolesText,
                    x.LastLoginAt,
                    x.CreatedAt
                );
            }).ToList();

            // Avoid COUNT(*) when first page isn't full
            int total;
            // A first page that is not full already holds every match, so its row count is the
            // total and the COUNT query is skipped: pageSize 20 with 7 rows gives a total of 7.
            // Any other case counts the filtered base query.
            if (page == 1 && pageRows.Count < pageSize)
                total = pageRows.Count;
            else
                total = await baseQuery.CountAsync();

            return new PagedResult<UserListItem>(items, total, page, pageSize);
        }

        /// <summary>
        /// Returns the edit model for a user, or null both when the id is unknown and when it
        /// belongs to a system account. The system check bypasses global query filters, so it sees
        /// every row. The second read does not bypass them, so a row excluded by such a filter also
        /// yields null.
        /// </summary>
        public async Task<UserEditModel?> GetForEditAsync(int userId)
        {
            using var db = AppDbContextFactory.CreateDbContext();

            // System accounts are never editable
            var systemUser = await db.Users
                .IgnoreQueryFilters()
                .FirstOrDefaultAsync(x => x.Id == userId && x.IsSystem);

            if (systemUser is not null) return null;

            var u = await db.Users
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.Id == userId);

            if (u is null) return null;

            var roleNames = await db.UserRoles
                .Where(ur => ur.UserId == u.Id)
                .Join(db.Roles, ur => ur.RoleId, r => r.Id, (ur, r) => r.Name)
                .OrderBy(n => n)
                .ToListAsync();

            // Memberships are read regardless of IsActive, each as a team id and a lead flag.
            var teams = await db.TeamMembers
                .Where(tm => tm.UserId == u.Id)
                .Select(tm => new TeamMembershipDto(tm.TeamId, tm.IsLead))
                .ToListAsync();

            return new UserEditModel(
                Id: u.Id,
                Username: u.Username,
                FullName: u.FullName,
                Phone: u.Phone,
                Email: u.Email,
                IsActive: u.IsActive,
                Notes: u.Notes,
                RoleNames: roleNames,
                Teams: teams
            );
        }

/// <summary>
/// Edits the username, full name, email, phone and active state of a non-system user; notes, roles
/// and teams are not touched. Input is validated before the database is opened, then existence,
/// protection and uniqueness are checked inside one transaction. Business failures are carried out
/// of the strategy delegate in validationError, because the delegate cannot return a SaveResult.
/// Unexpected exceptions become a failure that carries the exception message.
/// </summary>
public async Task<SaveResult> UpdateAsync(UserUpdateRequest req)
{
    // Normalize inputs
    var username = (req.Username ?? string.Empty).Trim();
    // Checks run in order (id, username, full name, email, phone), and only the first failing
    // message is returned.
    if (req.Id <= 0) return SaveResult.Fail("المستخدم غير صالح.");
    if (string.IsNullOrWhiteSpace(username)) return SaveResult.Fail("اسم المستخدم مطلوب.");

    var fullName = (req.FullName ?? string.Empty).Trim();
    if (fullName.Length < 2) return SaveResult.Fail("الاسم الكامل مطلوب.");

    // Email is required here even though IsValidEmailSimple accepts empty input.
    var emailNorm = NormalizeEmail(req.Email);
    if (string.IsNullOrWhiteSpace(emailNorm)) return SaveResult.Fail("البريد الإلكتروني مطلوب.");
    if (!IsValidEmailSimple(emailNorm)) return SaveResult.Fail("البريد الإلكتروني غير صالح.");

    // Phone is optional when editing: an empty value is stored as empty, while "0512345678" is
    // normalized to "+966512345678" before the format check.
    var phoneNorm = NormalizePhoneSa(req.Phone ?? string.Empty);
    if (!string.IsNullOrWhiteSpace(phoneNorm) && !IsValidSaudiMobileIntl(phoneNorm))
        return SaveResult.Fail("رقم الجوال غير صالح. الصيغ المقبولة: 05######## أو +9665########.");

    using var db = AppDbContextFactory.CreateDbContext();
    try
    {
        // Wrap in the provider's execution strategy
        var strategy = db.Database.CreateExecutionStrategy();

        // This will hold any business/validation error that must be returned to the caller
        string? validationError = null;

        // Under a retrying execution strategy the delegate can run more than once, so the
        // transaction is begun inside it and each run starts fresh.
        await strategy.ExecuteAsync(async () =>
        {
            await using var tx = await db.Database.BeginTransactionAsync();

            // Query filters are bypassed so that a row they would hide is still found and rejected
            // as a system account, rather than reported as missing.
            var user = await db.Users
                .IgnoreQueryFilters()
                .FirstOrDefaultAsync(u => u.Id == req.Id);

            if (user is null)
            {
                validationError = "المستخدم غير موجود.";
                await tx.RollbackAsync();
                return;
            }

            // Both the IsSystem flag and the reserved username block edits. Rolling back before
            // returning leaves no transaction open when the delegate ends.
            if (user.IsSystem || IsSysAdminUser(user))
            {
                validationError = "لا يمكن تعديل حساب النظام.";
                await tx.RollbackAsync();
                return;
            }

            // Username clashes are checked ignoring case against every other row, system accounts
            // included, so renaming to "ADMIN" fails if "admin" exists. Email needs only plain
            // equality because this service stores emails lower-cased.
            var usernameLower = username.ToLowerInvariant();
            var usernameExists = await db.Users
                .IgnoreQueryFilters()
                .AnyAsync(u => u.Id != req.Id && u.Username.ToLower() == usernameLower);
            if (usernameExists)
            {
                validationError = "اسم المستخدم مستخدم من قبل.";
                await tx.RollbackAsync();
                return;
            }

            var emailExists = await db.Users
                .IgnoreQueryFilters()
                .AnyAsync(u => u.Id != req.Id && u.Email == emailNorm);
            if (emailExists)
            {
                validationError = "البريد الإلكتروني مستخدم من قبل.";
                await tx.RollbackAsync();
                return;
            }

            // Update fields
            user.Username = username;
            user.FullName = fullName;
            user.Email = emailNorm;
            user.Phone = phoneNorm;
            user.IsActive = req.IsActive;

            // The tracked entity's changes are saved and then committed together. A failure in
            // either step surfaces as an exception and is caught below.
            await db.SaveChangesAsync();
            await tx.CommitAsync();
        });

        // If we set a validation error, return it to the caller
        if (!string.IsNullOrWhiteSpace(validationError))
            return SaveResult.Fail(validationError!);

        // Normal refresh + OK
        RaiseUsersRefreshEvents();
        // Listeners are notified only after the strategy has completed without a validation error.
        return SaveResult.Ok(req.Id);
    }
    catch (Exception ex)
    {
        return SaveResult.Fail("خطأ أثناء تعديل المستخدم: " + ex.Message);
    }
}




        // إنشاء مستخدم مع رسائل خطأ واضحة + إرجاع الـ Id الجديد
public async Task<SaveResult> CreateAsync(UserCreateRequest req)
{
    // تحقق كلمة المرور حسب السياسة
    var pv = PasswordHasher.ValidatePolicy(req.Password);
    // Creation validates the password policy, username, phone and email before any database work.
    // It then checks uniqueness, inserts the user, assigns roles and teams, and commits, all in
    // one transaction. Unlike UpdateAsync, a phone number is required, because an empty value
    // fails the mobile check.
    if (!pv.IsValid) return SaveResult.Fail(pv.Error!);

    var username = (req.Username ?? string.Empty).Trim();
    if (string.IsNullOrWhiteSpace(username)) return SaveResult.Fail("اسم المستخدم مطلوب.");

    var phoneNorm = NormalizePhoneSa(req.Phone ?? string.Empty);
    // "0512345678" passes after normalizing, while "512345678" matches neither normalizing
    // pattern, stays unchanged and fails here.
    if (!IsValidSaudiMobileIntl(phoneNorm))
        return SaveResult.Fail("رقم الجوال غير صالح. يجب أن يكون بصيغة +9665######## أو يُكتب 05######## ليتم تحويله تلقائيًا.");

    var emailNorm = NormalizeEmail(req.Email);
    if (string.IsNullOrWhiteSpace(emailNorm)) return SaveResult.Fail("البريد الإلكتروني مطلوب.");
    if (!IsValidEmailSimple(emailNorm)) return SaveResult.Fail("البريد الإلكتروني غير صالح.");

    using var db = AppDbContextFactory.CreateDbContext();
    try
    {
          var strategy = db.Database.CreateExecutionStrategy();

        // These locals carry results out of the strategy delegate, and createdUserId stays 0
        // unless the commit is reached.
        int createdUserId = 0;
        string? validationError = null;

        // Values captured inside the transaction for the event raised afterwards
        string createdUsername = string.Empty;
        string createdFullName = string.Empty;
        string createdPhone    = string.Empty;
        string createdEmail    = string.Empty;
        DateTime createdAtUtc  = DateTime.UtcNow;

        // The transaction wraps every check and write, so a rollback on any failure leaves no
        // partial user, role or team rows. The username check inside uses plain equality on the
        // trimmed value, and the email check uses its lower-cased form.
        await strategy.ExecuteAsync(async () =>
      {
           await using var tx = await db.Database.BeginTransactionAsync();

            // Username uniqueness
            if (await db.Users.IgnoreQueryFilters().AnyAsync(u => u.Username == username))
            { validationError = "اسم المستخدم مستخدم من قبل."; await tx.RollbackAsync(); return; }

            // Email uniqueness
            if (await db.Users.IgnoreQueryFilters().AnyAsync(u => u.Email == emailNorm))
            { validationError = "البريد الإلكتروني مستخدم من قبل."; await tx.RollbackAsync(); return; }

            if (!IsValidSaudiMobileIntl(phoneNorm))
            { validationError = "رقم الجوال غير صالح. الرجاء إدخال 05######## أو +9665########."; await tx.RollbackAsync(); return; }

            // Hash the new password
            PasswordHasher.HashPassword(req.Password, out var salt, out var hash);

            // Only the salt and hash produced by PasswordHasher are stored, never the plain
            // password. FullName may be empty here, because creation does not check it.
            var user = new User
            {
                Username           = username,
                FullName           = req.FullName?.Trim() ?? string.Empty,
                Phone              = phoneNorm,                      
                Email              = emailNorm,                        
                IsActive           = req.IsActive,
                Notes              = req.Notes,
                PasswordHash       = hash,
                Salt               = salt,
                IsSystem           = false,
                MustChangePassword = req.MustChangePassword,
                CreatedAt          = DateTime.UtcNow
            };

            await db.Users.AddAsync(user);
            // Saving now makes the database assign user.Id, which the role and team rows below
            // need.
            await db.SaveChangesAsync();

            // Protect sysadmin (hard stop before role/team ops or persistence work)
            if (IsSysAdminUser(user))
            {
                // The reserved name is checked only after the insert. The rollback removes the new
                // row, so the account never persists.
                validationError = "لا يمكن إنشاء/تعديل حساب باسم sysadmin يدويًا.";
                await tx.RollbackAsync();
                return;
            }

            // Persist roles/teams if provided (no service calls here)
            if (req.RoleNames?.Count > 0)
                await AssignRolesByNamesInternalAsync(db, user.Id, req.RoleNames);

            // The role and team helpers only stage changes on this context, and the SaveChanges
            // that follows writes them in the same transaction. Unknown role names are dropped, as
            // are teams that are missing or inactive.
            if (req.Teams?.Count > 0)
                await SetTeamsInternalAsync(db, user.Id, req.Teams);

            await db.SaveChangesAsync();

            // If any internal op set validationError → abort transaction
            if (!string.IsNullOrEmpty(validationError))
            {
                await tx.RollbackAsync();
                return;
            }

            // Values are copied from the entity only after the commit, so the event describes a
            // row that really exists.
            await tx.CommitAsync();

            // capture everything needed after transaction (no entity touch later)
            createdUserId  = user.Id;
            createdUsername= user.Username ?? string.Empty;
            createdFullName= user.FullName ?? string.Empty;
            createdPhone   = user.Phone ?? string.Empty;
            createdEmail   = user.Email ?? string.Empty;
            createdAtUtc   = user.CreatedAt;
        });

        // A validation message always wins over the created id.
        if (!string.IsNullOrEmpty(validationError))
        {
            return SaveResult.Fail(validationError);
        }

        // Broadcast raw data only (conversion for display is left to the UI)
        if (createdUserId > 0)
        {
            // The event carries stored values, the phone in "+966" form and the UTC creation time,
            // so display formatting is left to listeners.
            var evt = new UserCreatedEvent
            {
                UserId       = createdUserId,
                Username     = createdUsername,
                FullName     = createdFullName,
                Phone        = createdPhone,   // STORE FORMAT
                Email        = createdEmail,
                CreatedAtUtc = createdAtUtc
            };

            RaiseUsersRefreshEvents(evt);
        }

// With no validation error the commit was reached, so createdUserId holds the new positive id.
return SaveResult.Ok(createdUserId);
    }
    catch (Exception ex)
    {
        // Database and hashing exceptions are turned into a failure result with the exception
        // message appended.
        return SaveResult.Fail("خطأ أثناء إنشاء المستخدم: " + ex.Message);
    }
}


        // حفظ أعضاء الفريق لمدير الفريق
        
        public async Task<ServiceResult> SaveTeamMembersAsync(int managerUserId, IEnumerable<int> memberIds)
        {
            // Replaces the whole membership of the manager's team, named "Team_<managerUserId>",
            // and creates that team on first use, so the list passed in is the full new membership
            // rather than an addition. Manager checks throw InvalidOperationException inside the
            // transaction, and those messages are returned as-is. Other exceptions get a generic
            // prefix.
            using var db = AppDbContextFactory.CreateDbContext();
            try
            {
                // Execution strategy wrapper to satisfy provider policies
                var strategy = db.Database.CreateExecutionStrategy();
                await strategy.ExecuteAsync(async () =>
                {
                    await using var tx = await db.Database.BeginTransactionAsync();

                    // Validate manager exists and is not system
                    var manager = await db.Users
                        .IgnoreQueryFilters()
                        .FirstOrDefaultAsync(u => u.Id == managerUserId);
                    // Throwing aborts the delegate, and disposing the uncommitted transaction
                    // rolls it back.
                    if (manager is null)
                        throw new InvalidOperationException("مدير الفريق غير موجود.");
                    if (manager.IsSystem)
                        throw new InvalidOperationException("لا يمكن تعيين فريق لحساب النظام.");

                    // Ensure team exists: name convention "Team_<managerId>"
                    var teamName = $"Team_{managerUserId}";
                    // The team is looked up by name regardless of IsActive, so an inactive
                    // "Team_42" is reused rather than duplicated.
                    var team = await db.Teams.FirstOrDefaultAsync(t => t.Name == teamName);
                    if (team is null)
                    {
                        team = new Team
                        {
                            Name = teamName,
                            IsActive = true,
                            CreatedAt = DateTime.UtcNow
                        };
                        // The new team is saved immediately so that team.Id is known for the
                        // member rows.
                        await db.Teams.AddAsync(team);
                        await db.SaveChangesAsync();
                    }

                    // Replace existing members with the provided new list
                    var existing = await db.TeamMembers
                        .Where(tm => tm.TeamId == team.Id)
                        .ToListAsync();

                    // Existing rows, the manager's included, are deleted and rebuilt, so JoinedAt
                    // restarts for everyone who is kept.
                    if (existing.Count > 0)
                        db.TeamMembers.RemoveRange(existing);

                    // Always include the manager as lead
                    var managerMembership = new TeamMember
                    {
                        TeamId = team.Id,
                        UserId = managerUserId,
                        IsLead = true,
                        JoinedAt = DateTime.UtcNow,
                        IsActive = true
                    };
                    // The manager is always added back as the only lead, even when memberIds is
                    // empty.
                    await db.TeamMembers.AddAsync(managerMembership);

                    // Add provided members (exclude manager dupes and invalid ids)
                    var memberIdList = (memberIds ?? Array.Empty<int>())
                        .Distinct()
                        .Where(i => i > 0 && i != managerUserId)
                        .ToList();

                    if (memberIdList.Count > 0)
                    {
                        // Filter to existing, non-system users
                        var validIds = await db.Users
                            .IgnoreQueryFilters()
                            .Where(u => !u.IsSystem && memberIdList.Contains(u.Id))
                            .Select(u => u.Id)
                            .ToListAsync();

                        // Ids that match no user, or match a system user, are dropped without
                        // error.
                        var memberRows = validIds.Select(uid => new TeamMember
                        {
                            TeamId = team.Id,
                            UserId = uid,
                            IsLead = false,
                            JoinedAt = DateTime.UtcNow,
                            IsActive = true
                        }).ToList();

                        if (memberRows.Count > 0)
                            await db.TeamMembers.AddRangeAsync(memberRows);
                    }

                    // Removals and inserts go out in one SaveChanges and are committed together,
                    // so the team is never left half rebuilt.
                    await db.SaveChangesAsync();
                    await tx.CommitAsync();
                });

                // The refresh runs only after the strategy completes without throwing.
                RaiseUsersRefreshEvents();
                return ServiceResult.Ok();
            }
            catch (InvalidOperationException ex)
            {
                // This catches both the system-account guard and manager-not-found validations
                return ServiceResult.Fail(ex.Message);
            }
            catch (Exception ex)
            {
                return ServiceResult.Fail("تعذّر حفظ أعضاء الفريق: " + ex.Message);
            }
        }

        /// <summary>
        /// Rejects unknown ids and system accounts, then saves the flag in one SaveChanges without
        /// a transaction. Setting the current value again still saves and raises the refresh
        /// events.
        /// </summary>
        public async Task<SaveResult> SetActiveAsync(int userId, bool isActive)
        {
            using var db = AppDbContextFactory.CreateDbContext();

            var user = await db.Users
                .IgnoreQueryFilters()
                .FirstOrDefaultAsync(u => u.Id == userId);

            if (user is null) return SaveResult.Fail("المستخدم غير موجود.");
            if (user.IsSystem) return SaveResult.Fail("لا يمكن تعديل حساب النظام.");

            user.IsActive = isActive;
            await db.SaveChangesAsync();

            RaiseUsersRefreshEvents();
            return SaveResult.Ok(user.Id);
        }

        /// <summary>
        /// Resets another user's password on behalf of an administrator. An adminUserId of 0 or
        /// less is replaced by the actor id that AuthService resolves for admin operations, and if
        /// that is still not positive, the call fails. The password policy is checked here before
        /// AuthService.ResetPasswordAsync is called, so a password that breaks the policy never
        /// reaches it.
        /// </summary>
        public async Task<SaveResult> ResetPasswordByAdminAsync(int adminUserId, int targetUserId, string newPassword)
        {
            try
            { 
                if (adminUserId <= 0)
                    adminUserId = await AuthService.GetEffectiveActorUserIdForAdminOpsAsync();

                if (adminUserId <= 0) return SaveResult.Fail("ليس لديك صلاحية إعادة تعيين كلمة المرور.");
                if (targetUserId <= 0) return SaveResult.Fail("المستخدم المستهدف غير صالح.");

                // ✅ Policy enforcement BEFORE calling auth service (fail fast)
                var pv = PasswordHasher.ValidatePolicy(newPassword);
                if (!pv.IsValid) return SaveResult.Fail(pv.Error!);

                var auth = new AuthService();
                var result = await auth.ResetPasswordAsync(adminUserId, targetUserId, newPassword);

             // Screens refresh only after a successful reset. A failure message from AuthService
             // is passed through, with a generic fallback when it is null.
             if (result.Succeeded) RaiseUsersRefreshEvents();                 

                return result.Succeeded
                    ? SaveResult.Ok(targetUserId)
                    : SaveResult.Fail(result.Message ?? "تعذّرت العملية.");
            }
            catch (Exception ex)
            {
                return SaveResult.Fail("تعذر إعادة التعيين: " + ex.Message);
            }
        }



        /// <summary>
        /// Returns a lightweight list for pickers: the id and a display name that falls back to
        /// Username when FullName is blank, ordered on the server by FullName then Username.
        /// </summary>
        public async Task<IReadOnlyList<UserLiteDto>> GetAllUsersLiteAsync()
        {
            using var db = AppDbContextFactory.CreateDbContext();

            // AsNoTracking + projection + server-side ordering → لا يحتاج SqlClient.
            return await db.Users
                .AsNoTracking()
                .Where(u => !u.IsSystem)
                .OrderBy(u => u.FullName)
                .ThenBy(u => u.Username)
                .Select(u => new UserLiteDto
                {
                    Id       = u.Id,
                    FullName = string.IsNullOrWhiteSpace(u.FullName) ? (u.Username ?? string.Empty) : (u.FullName ?? string.Empty)
                })
                .ToListAsync();
        }

        /// <summary>
        /// Replaces all roles of a user with the named roles. The caller must be admin-like or hold
        /// "Users.AssignRoles", and a null current-user context passes neither check. Removing the
        /// old rows and inserting the new ones go out in one SaveChanges, so an empty list clears
        /// every role and unknown names are dropped without error.
        /// </summary>
        public async Task<SaveResult> AssignRolesByNamesAsync(int userId, IEnumerable<string> roleNames)
        {
            // تحقّق من الصلاحيات داخل الخدمة (حتى لو الشاشة تمنع مبدئيًا)
            var ctx = AuthService.GetCurrentUser();
            if (!(IsAdminLike(ctx) || HasPerm(ctx, "Users.AssignRoles")))
                return SaveResult.Fail("ليس لديك صلاحية تعيين الأدوار.");

            using var db = AppDbContextFactory.CreateDbContext();

            // تأكد من وجود المستخدم وليس النظامي
            var user = await db.Users.IgnoreQueryFilters().FirstOrDefaultAsync(u => u.Id == userId);
            if (user is null) return SaveResult.Fail("المستخدم غير موجود.");
            // System accounts and the reserved username are refused before any role row is staged.
            if (user.IsSystem || IsSysAdminUser(user))
                return SaveResult.Fail("لا يمكن تعديل أدوار حساب النظام.");

            await AssignRolesByNamesInternalAsync(db, userId, roleNames);
            await db.SaveChangesAsync();

            RaiseUsersRefreshEvents();
            return SaveResult.Ok(userId);
        }

        // Thin wrappers for alternative call-site names; they simply delegate to AssignRolesByNamesAsync
        public Task<SaveResult> SetRolesAsync(int userId, IEnumerable<string> roleNames) =>
            AssignRolesByNamesAsync(userId, roleNames);

        /// <summary>
        /// The name-based aliases here and the id-based overloads below are chosen by the element
        /// type of the second argument: strings go to AssignRolesByNamesAsync, and ints go to
        /// AssignRolesByIdsAsync.
        /// </summary>
        public Task<SaveResult> AssignRolesAsync(int userId, IEnumerable<string> roleNames) =>
            AssignRolesByNamesAsync(userId, roleNames);

        public Task<SaveResult> SaveUserRolesAsync(int userId, IEnumerable<string> roleNames) =>
            AssignRolesByNamesAsync(userId, roleNames);

        public Task<SaveResult> UpdateUserRolesAsync(int userId, IEnumerable<string> roleNames) =>
            AssignRolesByNamesAsync(userId, roleNames);

        // ID-based overloads delegate to the by-ID implementation
        public async Task<SaveResult> SetRolesAsync(int userId, IEnumerable<int> roleIds) => await AssignRolesByIdsAsync(userId, roleIds);

        public async Task<SaveResult> AssignRolesAsync(int userId, IEnumerable<int> roleIds) => await AssignRolesByIdsAsync(userId, roleIds);

        public async Task<SaveResult> SaveUserRolesAsync(int userId, IEnumerable<int> roleIds) => await AssignRolesByIdsAsync(userId, roleIds);

        public async Task<SaveResult> UpdateUserRolesAsync(int userId, IEnumerable<int> roleIds) => await AssignRolesByIdsAsync(userId, roleIds);

        /// <summary>
        /// This is the id-based counterpart of AssignRolesByNamesAsync, with the same permission,
        /// protection and replace-all rules. Ids of 0 or less, and ids with no matching role, are
        /// dropped.
        /// </summary>
        private async Task<SaveResult> AssignRolesByIdsAsync(int userId, IEnumerable<int> roleIds)
        {
            var ctx = AuthService.GetCurrentUser();
            if (!(IsAdminLike(ctx) || HasPerm(ctx, "Users.AssignRoles")))
                return SaveResult.Fail("ليس لديك صلاحية تعيين الأدوار.");

            using var db = AppDbContextFactory.CreateDbContext();

            var user = await db.Users.IgnoreQueryFilters().FirstOrDefaultAsync(u => u.Id == userId);
            if (user is null) return SaveResult.Fail("المستخدم غير موجود.");
            if (user.IsSystem || IsSysAdminUser(user))
                return SaveResult.Fail("لا يمكن تعديل أدوار حساب النظام.");

            await AssignRolesByIdsInternalAsync(db, userId, roleIds);
            await db.SaveChangesAsync();

            RaiseUsersRefreshEvents();
            return SaveResult.Ok(userId);
        }


        /// <summary>
        /// Replaces all team memberships of a user. Besides admin-like callers and holders of the
        /// "Users.AssignTeams" permission, any caller whose role matches a team-lead name passes,
        /// using HasRoleLike's loose matching. An empty sequence removes every membership.
        /// </summary>
        public async Task<SaveResult> SetTeamsAsync(int userId, IEnumerable<TeamMembershipDto> teams)
        {
            // تحقّق من الصلاحيات داخل الخدمة
            var ctx = AuthService.GetCurrentUser();
            if (!(IsAdminLike(ctx) || HasPerm(ctx, "Users.AssignTeams") || HasRoleLike(ctx, "TeamLead", "قائد فريق", "قائدالفريق", "teamlead")))
                return SaveResult.Fail("ليس لديك صلاحية تعيين الفِرَق.");

            using var db = AppDbContextFactory.CreateDbContext();

            var user = await db.Users.IgnoreQueryFilters().FirstOrDefaultAsync(u => u.Id == userId);
            if (user is null) return SaveResult.Fail("المستخدم غير موجود.");
            if (user.IsSystem || IsSysAdminUser(user))
                return SaveResult.Fail("لا يمكن تعديل فرق حساب النظام.");

            // Only active teams are kept from the request, and each entry's lead flag is used as
            // given.
            await SetTeamsInternalAsync(db, userId, teams);
            await db.SaveChangesAsync();

            RaiseUsersRefreshEvents();
            return SaveResult.Ok(userId);
        }


        // يقبل List<TeamMembershipDto> ويمرّرها إلى الأوفرلود IEnumerable<TeamMembershipDto>
        public Task<SaveResult> SetTeamsAsync(int userId, List<TeamMembershipDto>? teams)
            => SetTeamsAsync(userId, (IEnumerable<TeamMembershipDto>?)teams ?? Array.Empty<TeamMembershipDto>());
        // ===== تنفيذ داخل نفس الخدمة (UsersService) — ملاحظة: هذه الدوال "الداخلية" تستقبل فقط userId + القيم بدون ربط أي حدث =====
        // تعيين الأدوار بالأسماء
        private static async Task AssignRolesByNamesInternalAsync(AppDbContext db, int userId, IEnumerable<string> roleNames)
        {
            // The helpers below stage changes on the given context and never save or raise events,
            // which lets CreateAsync run them inside its transaction. Names are trimmed and
            // de-duplicated ignoring case, so " Lawyer" and "lawyer" become one.
            var names = (roleNames ?? Enumerable.Empty<string>())
                        .Where(s => !string.IsNullOrWhiteSpace(s))
                        .Select(s => s.Trim())
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList() ?? new List<string>();

            // Existing role rows are removed first, so the result always replaces and never
            // merges; with no names, the user ends up with no roles.
            var current = await db.UserRoles.Where(ur => ur.UserId == userId).ToListAsync();
            if (current.Count > 0) db.UserRoles.RemoveRange(current);

            if (names.Count == 0) return;

            // Matching ignores case on both sides, so "LAWYER" finds a role stored as "lawyer",
            // and names that match no role are dropped.
            var namesLower = names.Select(n => n.ToLower()).ToList();
            var roleIdsByNames = await db.Roles
                                         .Where(r => namesLower.Contains(r.Name.ToLower()))
                                         .Select(r => r.Id)
                                         .ToListAsync();

            var rows = roleIdsByNames.Select(rid => new UserRole { UserId = userId, RoleId = rid }).ToList();
            if (rows.Count > 0) await db.UserRoles.AddRangeAsync(rows);
        }

        // تعيين الأدوار بالـ IDs
        private static async Task AssignRolesByIdsInternalAsync(AppDbContext db, int userId, IEnumerable<int> roleIds)
        {
            // Ids are de-duplicated and only positive ones are kept, and current rows are removed
            // before the new set is staged.
            var ids = (roleIds ?? Enumerable.Empty<int>()).Distinct().Where(i => i > 0).ToList() ?? new List<int>();

            var current = await db.UserRoles.Where(ur => ur.UserId == userId).ToListAsync();
            if (current.Count > 0) db.UserRoles.RemoveRange(current);
            if (ids.Count == 0) return;

            // Requested ids are checked against Roles, so only ids of existing roles become rows.
            var rows = (await db.Roles.Where(r => ids.Contains(r.Id)).Select(r => r.Id).ToListAsync())
                       .Select(rid => new UserRole { UserId = userId, RoleId = rid })
                       .ToList();
            if (rows.Count > 0) await db.UserRoles.AddRangeAsync(rows);
        }

        // تعيين فِرَق المستخدم
        private static async Task SetTeamsInternalAsync(AppDbContext db, int userId, IEnumerable<TeamMembershipDto>? teams)
        {
            // 1) Remove existing memberships for this user
            var existing = await db.TeamMembers.Where(tm => tm.UserId == userId).ToListAsync();
            // All of the user's memberships are removed, lead rows included, before the requested
            // set is staged.
            if (existing.Count > 0)
                db.TeamMembers.RemoveRange(existing);

            // 2) Normalize input
            var requested = teams?.ToList() ?? new List<TeamMembershipDto>();
            // A null or empty request leaves the user in no team.
            if (requested.Count == 0)
                return; // nothing more to add

            // 3) Validate that target teams still exist (map to table row per team)
            var validTeamIds = await db.Teams
                                       .Where(t => t.IsActive)
                                       .Select(t => t.Id)
                                       .ToListAsync();

            // Active team ids are loaded once and matched in memory, so entries for missing or
            // inactive teams are skipped. Each new row gets a fresh JoinedAt.
            var rows = requested
                       .Where(t => validTeamIds.Contains(t.TeamId))
                       .Select(t => new TeamMember
                       {
                           TeamId = t.TeamId,
                           UserId = userId,
                           IsLead = t.IsLead,
                           JoinedAt = DateTime.UtcNow,
                           IsActive = true
                       }).ToList();

            if (rows.Count > 0)
                await db.TeamMembers.AddRangeAsync(rows);
        }
    }
}
