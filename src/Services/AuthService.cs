/*
 * Checks credentials against the database, counts failed attempts toward a temporary lockout, and
 * on success builds an AuthContext from roles, permission keys, team membership and derived
 * Hidden.* flags. The context is published by TrySetCurrentUser to Application.Properties, a
 * static fallback field and AuthContext.Current, and GetCurrentUser reads those places back in
 * that order. Each instance method opens its own short-lived database context from
 * AppDbContextFactory, while the current-user helpers are static and shared by the whole process.
 * An administrator reset sets MustChangePassword, which makes LoginAsync return a must-change
 * result and lets ChangePasswordAsync skip the current-password check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using System.Windows;
using System.Windows.Input;

using IxreNor.Infrastructure;
using IxreNor.Infrastructure.Auth;

namespace IxreNor.Services
{
    /// <summary>
    /// المصدر الوحيد للحقيقة لهوية وصلاحيات المستخدم في التطبيق.
    /// يبني AuthContext بعد تحميل الأدوار/الصلاحيات/الفرق ويخزنها في Application.Properties
    /// ويجعلها قابلة للوصول عبر AuthContext.Current
    /// </summary>
    public class AuthService
    {
        /// <summary>
        /// Key under which the signed-in AuthContext is stored in Application.Current.Properties;
        /// TrySetCurrentUser and GetCurrentUser must use the same key.
        /// </summary>
        public const string AuthContextPropertyKey = "AuthContext";
        /// <summary>
        /// How long an account stays locked once MaxFailedAttempts wrong passwords are reached; the
        /// end time is stored in UTC.
        /// </summary>
        private static readonly TimeSpan LockoutDuration = TimeSpan.FromMinutes(15);
        /// <summary>
        /// With 3, the second consecutive wrong password returns a warning and the third locks the
        /// account.
        /// </summary>
        private const int MaxFailedAttempts = 3;

        // --- ثوابت الأدوار للثبات مع مستقبل الصلاحيات التفصيلية ---
        private const string ROLE_ADMIN = "Admin";
        /// <summary>
        /// Role names are compared case-insensitively against Roles.Name values when deriving the
        /// lawyer and accountant permission filters.
        /// </summary>
        private const string ROLE_LAWYER_PRIMARY = "Lawyer.Primary";
        private const string ROLE_LAWYER_ASSOCIATE = "Lawyer.Associate";
        /// <summary>
        /// Either accountant name marks the user as an accountant; both are checked in the same
        /// expression.
        /// </summary>
        private const string ROLE_ACCOUNTANT_A = "Accountant";
        private const string ROLE_ACCOUNTANT_B = "Finance.Accountant";

        /// <summary>
        /// Supported raw admin role names used to derive isAdmin when the seeded boolean flag is missing.
        /// </summary>
        private static readonly string[] AdminRoleAliases = new[] { "Admin", "admin", "sysadmin", "administrator", "root", "system-admin", "AdminRole" };

        /// <summary>
        /// Lower-cased admin aliases for faster contains checks in LINQ EF where the comparer is ignored anyway.
        /// </summary>
        private static readonly string[] AdminRoleAliasesLower = new[] { "admin", "sysadmin", "administrator", "root", "system-admin", "adminrole" };

        /// <summary>
        /// Process-wide copy of the last context set, used when Application.Current is null or its
        /// properties cannot be read.
        /// </summary>
        private static AuthContext _fallbackCurrentUser;

        /// <summary>
        /// Raised by TrySetCurrentUser on every login and logout, with null on logout; exceptions
        /// thrown by handlers are swallowed there.
        /// </summary>
        public static event Action<AuthContext> CurrentUserChanged;

        /// <summary>
        /// Returns a failed, inactive, locked-out, must-change-password or successful result; only
        /// the successful and must-change paths set the current user.
        /// </summary>
        public async Task<LoginResult> LoginAsync(string username, string password)
        {
            // Resolved once so every trace entry for this attempt carries the same address.
            string localIp = GetLocalIpAddress();
            // A whitespace-only username is rejected, but a password is rejected only when null or
            // empty, so spaces count as a password.
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrEmpty(password))
            {
                // Logged with user id 0 because no account has been looked up yet.
                AuthTraceLogger.Log("LoginFail", 0, username, localIp, "Missing username or password");
                return LoginResult.Fail("اسم المستخدم أو كلمة المرور غير صحيحة.");
            }

            // The user entity stays tracked by this context, so counter and lockout changes below
            // are written by SaveChangesAsync.
            using var db = AppDbContextFactory.CreateDbContext();

            string inputUsername = username.Trim();
            string inputUsernameLower = inputUsername.ToLower();

            // Matches the trimmed name exactly or by lower-case equality; IgnoreQueryFilters
            // bypasses any global filters defined on Users.
            var user = await db.Users.IgnoreQueryFilters()
                .FirstOrDefaultAsync(u => u.Username == inputUsername || u.Username.ToLower() == inputUsernameLower);

            if (user == null)
            {
                // Returns the same message as a wrong password, so the caller cannot tell a
                // missing user from a bad password.
                AuthTraceLogger.Log("LoginFail", 0, username, localIp, "User not found");
                return LoginResult.Fail("اسم المستخدم أو كلمة المرور غير صحيحة.");
            }

            // Checked before the lockout and the password, so an inactive account gets this result
            // without its password being verified.
            if (!user.IsActive)
            {
                AuthTraceLogger.Log("LoginInactive", user.Id, user.Username, localIp, "Inactive account");
                return LoginResult.Inactive();
            }

            // فحص القفل المؤقت
            if (user.LockoutEndAt.HasValue && user.LockoutEndAt.Value > DateTime.UtcNow)
            {
                // Once LockoutEndAt has passed this check falls through, and because the counter
                // was reset when the lock was set the user gets a full set of attempts again.
                AuthTraceLogger.Log("LoginLocked", user.Id, user.Username, localIp, $"Account locked until {user.LockoutEndAt}");
                return LoginResult.LockedOut(user.LockoutEndAt.Value);
            }

            // التحقق من كلمة المرور
            bool passwordOk = PasswordHasher.VerifyPassword(password, user.Salt, user.PasswordHash);
            if (!passwordOk)
            {
                // Worked example with MaxFailedAttempts 3: first wrong password makes the count 1
                // and returns the generic failure, second makes it 2 and returns the warning,
                // third makes it 3 and locks.
                user.FailedLoginCount++;

                // The warning result still saves the incremented count so the next failure reaches
                // the lock branch.
                if (user.FailedLoginCount == MaxFailedAttempts - 1)
                {
                    // تحذير "آخر محاولة"
                    await db.SaveChangesAsync();
                    AuthTraceLogger.Log("LoginWarn", user.Id, user.Username, localIp, "Last attempt before lockout");
                    return LoginResult.Fail("تحذير: تبقّت لك محاولة واحدة قبل إقفال الحساب مؤقتًا.");
                }

                if (user.FailedLoginCount >= MaxFailedAttempts)
                {
                    // The lock end is now plus LockoutDuration in UTC, matching the UtcNow
                    // comparison in the lock check above.
                    user.LockoutEndAt = DateTime.UtcNow.Add(LockoutDuration);
                    user.FailedLoginCount = 0; // نُعيد العدّ بعد القفل
                    await db.SaveChangesAsync();
                    AuthTraceLogger.Log("LoginLocked", user.Id, user.Username, localIp, "Too many failed attempts");
                    return LoginResult.LockedOut(user.LockoutEndAt.Value);
                }

                // Plain failures below the warning threshold also persist the count, so failures
                // accumulate across separate login attempts.
                await db.SaveChangesAsync();
                AuthTraceLogger.Log("LoginFail", user.Id, user.Username, localIp, "Wrong password");
                return LoginResult.Fail("اسم المستخدم أو كلمة المرور غير صحيحة.");
            }

            // نجاح الدخول: تصفير العدادات
            user.FailedLoginCount = 0;
            // Clearing the lock end and the counter on success means only consecutive failures
            // count toward a lock.
            user.LockoutEndAt = null;
            user.LastLoginAt = DateTime.UtcNow;
            // Saved before the role and team queries, so the last-login time is recorded even if
            // building the context later throws.
            await db.SaveChangesAsync();

            // الأدوار الكاملة للمستخدم (لا نعتمد على is_admin فقط)
            var roleNames = await (from ur in db.UserRoles
                                   where ur.UserId == user.Id
                                   join r in db.Roles on ur.RoleId equals r.Id
                                   select r.Name).ToListAsync();

            bool isSystem = user.IsSystem;
            // A user is admin when flagged IsSystem, when any role matches an alias ignoring case,
            // or when any role name merely contains "admin", so "PrimaryAdmin" also qualifies.
            bool isAdmin = isSystem
                           || roleNames.Any(n => AdminRoleAliases.Contains(n ?? string.Empty, StringComparer.OrdinalIgnoreCase))
                           || roleNames.Any(r => !string.IsNullOrWhiteSpace(r) && r.IndexOf("admin", StringComparison.OrdinalIgnoreCase) >= 0);

            // الصلاحيات فقط عبر الأدوار (لا يوجد Claims هنا لعدم وجود النموذج)
            var roleKeys = await (from pid in (from ur in db.UserRoles
                                               where ur.UserId == user.Id
                                               join rp in db.RolePermissions on ur.RoleId equals rp.RoleId
                                               select rp.PermissionId).Distinct()
                                  join p in db.Permissions on pid equals p.Id
                                  select p.Key)
                                  .ToListAsync();

            // Blank keys are dropped and keys trimmed, then duplicates differing only in case are
            // collapsed into the first one seen.
            var rolePermissions = roleKeys
                .Where(k => !string.IsNullOrWhiteSpace(k))
                .Select(k => k.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // الفرق التي ينتمي إليها المستخدم (member)
            var myTeamIds = await db.TeamMembers
                .Where(tm => tm.UserId == user.Id)
                .Select(tm => tm.TeamId)
                .ToListAsync();

            // الفرق التي يقودها المستخدم (TeamMembers.IsLead)
            var leadTeamIds = await db.TeamMembers
                .Where(tm => tm.UserId == user.Id && tm.IsLead)
                .Select(tm => tm.TeamId)
                .ToListAsync();

            // Holds the ids of other users on the teams this user manages; stays empty when
            // nothing is managed or the lookup fails.
            var managedUserIds = new List<int>();
            try
            {
                // Teams the user leads through TeamMembers.IsLead are managed first.
                var managedTeamIds = new HashSet<int>(leadTeamIds ?? new List<int>());

                // توحيد صارم: team_manager أو TeamManager أو Team.Manager أو Manager => نفس الشيء
                bool isManagerRole =
                    roleNames.Any(n => string.Equals(n, "team_manager", StringComparison.OrdinalIgnoreCase))
                    || roleNames.Any(n => string.Equals(n, "TeamManager", StringComparison.OrdinalIgnoreCase))
                    || roleNames.Any(n => string.Equals(n, "Team.Manager", StringComparison.OrdinalIgnoreCase))
                    || roleNames.Any(n => string.Equals(n, "Manager", StringComparison.OrdinalIgnoreCase));

                // A manager role widens management to all teams the user belongs to, but only when
                // the user leads none.
                if (managedTeamIds.Count == 0 && isManagerRole)
                {
                    foreach (var id in myTeamIds) managedTeamIds.Add(id);
                }

                if (managedTeamIds.Count > 0)
                {
                    // Example: user 7 leads team 3 whose members are 7, 9 and 12, so this query
                    // returns 7, 9 and 12.
                    var teamUserIds = await db.TeamMembers
                        .AsNoTracking()
                        .Where(tm => managedTeamIds.Contains(tm.TeamId))
                        .Select(tm => tm.UserId)
                        .Distinct()
                        .ToListAsync();

                    // Removes the user themself and non-positive ids; in the example the result is
                    // 9 and 12.
                    managedUserIds = teamUserIds.Where(id => id != user.Id && id > 0).Distinct().ToList();
                }
            }
            catch
            {
                // Any failure while resolving managed users leaves the list empty rather than
                // failing the login.
                managedUserIds = new List<int>();
            }

            // Collects Hidden.* flags computed from roles; they are merged with the permission
            // keys into the final flag list.
            var derivedFlags = new List<string>();

            // تحديد الأدوار
            bool isLawPrimary = roleNames.Any(n => n.Equals(ROLE_LAWYER_PRIMARY, StringComparison.OrdinalIgnoreCase));
            // Role names are compared case-insensitively against the role constants.
            bool isLawAssoc = roleNames.Any(n => n.Equals(ROLE_LAWYER_ASSOCIATE, StringComparison.OrdinalIgnoreCase));
            bool isAccountant = roleNames.Any(n => n.Equals(ROLE_ACCOUNTANT_A, StringComparison.OrdinalIgnoreCase) || n.Equals(ROLE_ACCOUNTANT_B, StringComparison.OrdinalIgnoreCase));

            // تطبيق الـ Flags الأساسية والكاملة
            if (!isSystem && !isAdmin)
            {
                // The accountant branch runs first, so a user who is both accountant and lawyer
                // gets the accountant filter and no lawyer flags.
                if (isAccountant)
                {
                    // حذف أي صلاحيات تبدأ بـ Clients.
                    // نفترض أن النظام الموحد يبدأ بـ Finance.
                    rolePermissions = rolePermissions.Where(k => k.StartsWith("Finance.", StringComparison.OrdinalIgnoreCase)
                                                              || k.StartsWith("Reports.Finance.", StringComparison.OrdinalIgnoreCase)
                                                              || k.StartsWith("PayrollRuns.", StringComparison.OrdinalIgnoreCase))
                                                 .ToList();

                    // Example: keys Clients.View and Finance.Invoices.View leave only
                    // Finance.Invoices.View, and these two flags are added.
                    derivedFlags.Add("Hidden.Finance.All");
                    derivedFlags.Add("Hidden.NonFinance.None");
                }
                else if (isLawPrimary || isLawAssoc)
                {
                    // حذف صلاحيات المالية
                    rolePermissions = rolePermissions.Where(k => !k.StartsWith("Finance.", StringComparison.OrdinalIgnoreCase)).ToList();

                    // Lawyers lose only keys starting with Finance., so a key such as
                    // Reports.Finance.X is kept for them.
                    derivedFlags.Add("Hidden.Clients.TeamOnly");
                    derivedFlags.Add("Hidden.Finance.None");

                    if (isLawPrimary)
                    {
                        // A user holding both lawyer roles receives both the Write and Read team
                        // flags.
                        derivedFlags.Add("Hidden.Clients.Team.Write");
                    }

                    if (isLawAssoc)
                    {
                        derivedFlags.Add("Hidden.Clients.Team.Read");
                    }
                }
            }

            // This flag depends only on the username, so it is added even for admin and system
            // users, which skip the filters above.
            if (string.Equals(user.Username, "sysroot", StringComparison.OrdinalIgnoreCase))
            {
                derivedFlags.Add("Hidden.System.DataFactoryReset");
            }

            // دمج كل الـ Flags
            var finalFlags = rolePermissions
                .Concat(derivedFlags)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // The context receives the filtered permissions plus derived flags, not the raw role
            // permissions, and records the creation time in UTC.
            var ctx = new AuthContext(
                user.Id,
                user.Username,
                user.FullName,
                user.IsActive,
                isSystem,
                isAdmin,
                roleNames,
                finalFlags,
                myTeamIds,
                leadTeamIds,
                DateTime.UtcNow,
                managedUserIds
            );

            // The current user is set before the must-change check, so a user who must change
            // their password is already signed in when that result returns.
            TrySetCurrentUser(ctx);
            AuthTraceLogger.Log("LoginSuccess", user.Id, user.Username, localIp, "Login succeeded");

            // This return skips the command requery below.
            if (user.MustChangePassword)
            {
                return LoginResult.MustChangePassword(ctx);
            }

            // Forces WPF to re-evaluate CanExecute on commands now that permissions changed;
            // Invoke runs synchronously on the dispatcher thread.
            try
            {
                // UI might be busy showing login progress spinner; marshal refresh to the UI thread.
                Application.Current?.Dispatcher?.Invoke(CommandManager.InvalidateRequerySuggested);
            }
            catch (Exception)
            {
                // لا داعي لإجهاض العملية
            }

            // Reached only when the password is correct, the account is active and not locked, and
            // no password change is required.
            return LoginResult.Success(ctx);
        }

        /// <summary>
        /// Passing null signs out; any other value becomes the current user in every place
        /// GetCurrentUser reads from.
        /// </summary>
        public static void TrySetCurrentUser(AuthContext ctx)
        {
            try
            {
                if (Application.Current != null)
                {
                    // Removing the key rather than storing null lets GetCurrentUser's Contains
                    // check fail and move on to the fallbacks.
                    if (ctx == null)
                    {
                        if (Application.Current.Properties.Contains(AuthContextPropertyKey))
                        {
                            Application.Current.Properties.Remove(AuthContextPropertyKey);
                        }
                    }
                    else
                    {
                        Application.Current.Properties[AuthContextPropertyKey] = ctx;
                    }
                }
                else
                {
                    // Without an Application instance the static field is the only store
                    // GetCurrentUser can read before AuthContext.Current.
                    _fallbackCurrentUser = ctx;
                }

                // Set on both paths, so the fallback always mirrors the latest context; an
                // exception from Properties above jumps to the outer catch and skips this, the
                // ambient update and the event.
                _fallbackCurrentUser = ctx;

                // نزامن AuthContext.Current حتى لو النافذة الرئيسية مفتوحة (لا نعتمد على Application.Current فحسب)
                try
                {
                    // Keeps AuthContext.Current in step with this service; its own failures are
                    // ignored so the event and log still run.
                    AuthContext.SetCurrent(ctx);
                }
                catch (Exception)
                {
                }

                try
                {
                    // Handlers run synchronously on the calling thread, before the trace entry
                    // below is written.
                    CurrentUserChanged?.Invoke(ctx);
                }
                catch
                {
                    // لا نسمح لأي مشترك بمنع التشغيل
                }

                if (ctx == null)
                {
                    // Logs a second Logout entry with user id 0, after the one Logout writes with
                    // the real user.
                    AuthTraceLogger.Log("Logout", 0, "", GetLocalIpAddress(), "User logged out");
                }
                else
                {
                    AuthTraceLogger.Log("ContextSet", ctx.UserId, ctx.Username, GetLocalIpAddress(), "Auth context set");
                }
            }
            catch (Exception)
            {
                // Trace/logging failures must not break login/logout flow
            }
        }

        /// <summary>
        /// Lookup order is Application.Properties, then the static fallback, then
        /// AuthContext.Current; returns null when none yields a context.
        /// </summary>
        public static AuthContext GetCurrentUser()
        {
            try
            {
                var ctx = ReadFromApplicationProperties();
                if (ctx != null)
                    return ctx;
            }
            catch
            {
                // ignore and fall back to AuthContext.Current
            }

            // After a logout this field is null, so the ambient context is consulted next.
            if (_fallbackCurrentUser != null)
            {
                return _fallbackCurrentUser;
            }

            try
            {
                // The ambient context is returned only for a positive user id and an active user.
                var ambient = AuthContext.Current;
                if (ambient != null && ambient.UserId > 0 && ambient.IsActive)
                    return ambient;
            }
            catch
            {
                // benign fallback
            }

            return null;
        }

        /// <summary>
        /// Reads the context stored in Application.Properties, or null. Kept apart from
        /// GetCurrentUser so that where WPF cannot load (the tests on Linux) only this call fails,
        /// inside GetCurrentUser's try, and the fallbacks are still read.
        /// </summary>
        private static AuthContext ReadFromApplicationProperties()
        {
            if (Application.Current != null && Application.Current.Properties.Contains(AuthContextPropertyKey))
            {
                // A value under the key that is not an AuthContext is ignored and the
                // fallbacks are tried.
                if (Application.Current.Properties[AuthContextPropertyKey] is AuthContext ctx)
                    return ctx;
            }
            return null;
        }

        /// <summary>
        /// Returns 0 when no user is signed in, matching the id used in trace entries for anonymous
        /// events.
        /// </summary>
        public static int GetCurrentUserIdOrZero()
        {
            return GetCurrentUser()?.UserId ?? 0;
        }

        public static bool IsCurrentUserAdminOrSystem()
        {
            var ctx = GetCurrentUser();
            // Either flag is enough; contexts built by LoginAsync already set IsAdmin for system
            // users.
            return ctx?.IsAdmin == true || ctx?.IsSystem == true;
        }

        /// <summary>
        /// Returns 0 unless the current context is admin; a non-positive admin id is replaced by
        /// the id of an active user named admin.
        /// </summary>
        public static async Task<int> GetEffectiveActorUserIdForAdminOpsAsync()
        {
            var ctx = GetCurrentUser();
            if (ctx?.IsAdmin != true)
            {
                return 0;
            }

            if (ctx.UserId > 0)
            {
                return ctx.UserId;
            }

            // Reached only when an admin context has no positive user id.
            await using var db = AppDbContextFactory.CreateDbContext();
            // Name match ignores case; FirstOrDefaultAsync on an int yields 0 when no such active
            // user exists.
            return await db.Users.IgnoreQueryFilters()
                .Where(u => u.IsActive)
                .Where(u => u.Username.ToLower() == "admin")
                .Select(u => u.Id)
                .FirstOrDefaultAsync();
        }

        /// <summary>
        /// Reads the current user for the trace entry before clearing it; swapping these two steps
        /// would log user 0.
        /// </summary>
        public static void Logout()
        {
            AuthTraceLogger.Log("Logout", GetCurrentUserIdOrZero(), GetCurrentUser()?.Username ?? "", GetLocalIpAddress(), "Logout requested");
            TrySetCurrentUser(null);

            try
            {
                // Refreshes command CanExecute states so features tied to the signed-out user
                // become unavailable.
                Application.Current?.Dispatcher?.Invoke(CommandManager.InvalidateRequerySuggested);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Policy is checked before any database access, so an invalid new password fails without
        /// looking up the user.
        /// </summary>
        public async Task<ChangePasswordResult> ChangePasswordAsync(int userId, string currentPassword, string newPassword)
        {
            var policy = PasswordHasher.ValidatePolicy(newPassword);
            if (!policy.IsValid)
                return ChangePasswordResult.Fail(policy.Error);

            using var db = AppDbContextFactory.CreateDbContext();

            var user = await db.Users.IgnoreQueryFilters().FirstOrDefaultAsync(u => u.Id == userId);
            // A null user fails with a message; the outer caller gets no exception.
            if (user == null) return ChangePasswordResult.Fail("المستخدم غير موجود.");

            // عادةً: نتحقق من القديم
            // لكن في حالة MustChangePassword عند أول دخول بعد هاش جديد، نتجاوز فحص القديم
            bool bypassOldCheck = user.MustChangePassword;

            // When MustChangePassword is set, for example after ResetPasswordAsync,
            // currentPassword is not checked at all.
            if (!bypassOldCheck && !PasswordHasher.VerifyPassword(currentPassword, user.Salt, user.PasswordHash))
            {
                return ChangePasswordResult.Fail("كلمة المرور الحالية غير صحيحة.");
            }

            // A fresh salt and hash replace the old ones, and clearing MustChangePassword restores
            // the current-password check for later changes.
            PasswordHasher.HashPassword(newPassword, out var salt, out var hash);
            user.Salt = salt;
            user.PasswordHash = hash;
            user.MustChangePassword = false;
            await db.SaveChangesAsync();

            // The trace text records whether the current password was verified.
            AuthTraceLogger.Log("PasswordChange", user.Id, user.Username, GetLocalIpAddress(), bypassOldCheck ? "Password changed on first login (no old verification)." : "Password changed successfully");
            return ChangePasswordResult.Ok();
        }

        /// <summary>
        /// تمكين مدير النظام من إعادة تعيين كلمة مرور أي مستخدم آخر (سناريو إعادة التعيين من الإدارة).
        /// </summary>
        public async Task<ResetPasswordResult> ResetPasswordAsync(int adminUserId, int targetUserId, string newPassword)
        {
            // Policy errors are returned before the try block, so they keep their specific message
            // instead of the generic error.
            var policy = PasswordHasher.ValidatePolicy(newPassword);
            if (!policy.IsValid)
                return ResetPasswordResult.Fail(policy.Error);

            try
            {
                using var db = AppDbContextFactory.CreateDbContext();

                // Authority is re-read from the database for the given admin id, not taken from
                // the in-memory current user.
                var admin = await db.Users.IgnoreQueryFilters().FirstOrDefaultAsync(u => u.Id == adminUserId);
                if (admin == null)
                    return ResetPasswordResult.Fail("المستخدم المنفّذ غير موجود.");

                // A system user may reset passwords without any admin role.
                var adminIsSystem = admin.IsSystem;

                var adminRoleNames = await (from ur in db.UserRoles
                                            where ur.UserId == admin.Id
                                            join r in db.Roles on ur.RoleId equals r.Id
                                            select r.Name).ToListAsync();

                // Matches the fixed alias list ignoring case; a null role name is compared as an
                // empty string.
                var adminHasExplicitAdminRole = !adminIsSystem &&
                                               adminRoleNames.Any(n => AdminRoleAliases.Contains(n ?? string.Empty, StringComparer.OrdinalIgnoreCase));

                // fallback: any role label containing "admin" (e.g. "AdminRole", "PrimaryAdmin")
                var adminHasAdminLikeRole = !adminIsSystem &&
                                            adminRoleNames.Any(r => !string.IsNullOrWhiteSpace(r) && r.IndexOf("admin", StringComparison.OrdinalIgnoreCase) >= 0);

                // Example: roles Lawyer.Primary and Finance.Accountant contain no admin alias or
                // "admin" text, so the reset is refused.
                if (!adminIsSystem && !adminHasExplicitAdminRole && !adminHasAdminLikeRole)
                    return ResetPasswordResult.Fail("ليس لديك صلاحية إعادة تعيين كلمة المرور.");

                // The target may be the admin themself; no check excludes it.
                var target = await db.Users.IgnoreQueryFilters().FirstOrDefaultAsync(u => u.Id == targetUserId);
                if (target == null)
                    return ResetPasswordResult.Fail("المستخدم المستهدف غير موجود.");

                PasswordHasher.HashPassword(newPassword, out var salt, out var hash);
                target.Salt = salt;
                target.PasswordHash = hash;
                // Forces the target to pick a new password at next login, and lets
                // ChangePasswordAsync skip the current-password check.
                target.MustChangePassword = true;

                await db.SaveChangesAsync();
                // Logged under the admin's id, with the target id recorded in the message.
                AuthTraceLogger.Log("PasswordReset", admin.Id, admin.Username, GetLocalIpAddress(), $"Password reset for userId={targetUserId}");
                return ResetPasswordResult.Ok();
            }
            catch (Exception)
            {
                // Any database or hashing failure becomes this generic message; the exception
                // itself is not logged.
                return ResetPasswordResult.Fail("حدث خطأ أثناء إعادة التعيين.");
            }
        }

        /// <summary>
        /// Returns the first IPv4 address of the local host name, or the loopback string when there
        /// is none or resolution throws.
        /// </summary>
        private static string GetLocalIpAddress()
        {
            try
            {
                var host = Dns.GetHostName();
                var addresses = Dns.GetHostAddresses(host);
                // IPv6 addresses are skipped even when they are the only ones available.
                var ipv4 = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
                return ipv4?.ToString() ?? "127.0.0.1";
            }
            catch
            {
                return "127.0.0.1";
            }
        }
    }
}
