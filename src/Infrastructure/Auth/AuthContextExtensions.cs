/*
 * Loads a user, their role names, role permission keys and team memberships from a fresh database
 * context and turns them into an AuthContext. It also adds derived Hidden.* keys that decide
 * finance visibility and whether lawyers see cases only for their team, read-only or editable.
 * Precedence is system or admin first, then accountant, then lawyer, so a user with several roles
 * gets only the first matching branch. The remaining extension methods read that context back:
 * Scope* methods test for one Hidden key, task helpers compare creator or assignee with the user,
 * and EffectivePermissionsForUi strips Hidden keys for display.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using IxreNor.Entities;

namespace IxreNor.Infrastructure.Auth;

/// <summary>
/// خدمة مركزية لبناء AuthContext من قاعدة البيانات.
/// جميع الصفحات والخدمات تستخدمها لضمان ثبات الرؤية -
/// نفس المصدر، نفس الصلاحيات، نفس معادل الصلاحيات الفعّالة.
/// </summary>
public static class AuthContextExtensions
{
    /// <summary>
    /// ROLE_ADMIN is also the first entry of ADMIN_ROLE_ALIASES, which the admin check compares
    /// against.
    /// </summary>
    private const string ROLE_ADMIN = "Admin";
    private const string ROLE_LAWYER_PRIMARY = "Lawyer.Primary";
    private const string ROLE_LAWYER_ASSOCIATE = "Lawyer.Associate";
    private const string ROLE_ACCOUNTANT = "Accountant";
    private const string ROLE_ACCOUNTANT_A = "Accountant";
    private const string ROLE_ACCOUNTANT_B = "Finance.Accountant";

    /// <summary>
    /// يبني AuthContext كامل من المستخدم:
    /// - الأدوار
    /// - صلاحيات الأدوار (Role-Permissions)
    /// - نسب الفرق (TeamIds, LeadTeamIds, TeamMemberIds)
    /// - مفاتيح "المخفقات" (Hidden.Finance.All, Hidden.Clients.TeamOnly, ...)
    ///   مشتقة تلقائياً من الأدوار السابقة (Admin/Accountant/Lawyer).
    /// </summary>
    public static async Task<AuthContext?> BuildAuthContextAsync(int userId)
    {
        // The context is disposed when the method returns, so every query below is awaited and
        // materialized into a list before that.
        using var db = AppDbContextFactory.CreateDbContext();

        // Any global query filters on Users are bypassed here; an unknown id returns null, while
        // an inactive user still gets a context with IsActive passed through.
        var user = await db.Users.IgnoreQueryFilters().FirstOrDefaultAsync(u => u.Id == userId);
        if (user == null) return null;

        var roleNames = await db.UserRoles.Where(ur => ur.UserId == user.Id)
            .Join(db.Roles, ur => ur.RoleId, r => r.Id, (ur, r) => r.Name)
            .ToListAsync();

        var isSystem = user.IsSystem;
        // Admin status comes from the IsSystem flag, an exact alias match, or any role name
        // containing "admin" in any case, so a role named "BranchAdmin" also makes the user an
        // admin.
        var isAdmin = isSystem
            || roleNames.Any(r => ADMIN_ROLE_ALIASES.Any(a => a.Equals(r, StringComparison.OrdinalIgnoreCase)))
            || roleNames.Any(r => !string.IsNullOrWhiteSpace(r) && r.IndexOf("admin", StringComparison.OrdinalIgnoreCase) >= 0);

        // Role-level permissions
        var rolePermKeys = await db.UserRoles.Where(ur => ur.UserId == user.Id)
            .Join(db.RolePermissions, ur => ur.RoleId, rp => rp.RoleId, (ur, rp) => rp.PermissionId)
            .Distinct()
            .Join(db.Permissions, pid => pid, p => p.Id, (pid, p) => p.Key)
            .ToListAsync();

        // Blank keys are dropped, the rest are trimmed and deduplicated ignoring case, so "
        // Cases.View" and "cases.view" collapse to the first one seen.
        var normalized = rolePermKeys
            .Where(k => !string.IsNullOrWhiteSpace(k))
            .Select(k => k.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Team memberships
        var teamIds = await db.TeamMembers.Where(tm => tm.UserId == user.Id)
            .Select(tm => tm.TeamId)
            .ToListAsync();

        // leadTeamIds is always a subset of teamIds, limited to rows flagged IsLead.
        var leadTeamIds = await db.TeamMembers.Where(tm => tm.UserId == user.Id && tm.IsLead)
            .Select(tm => tm.TeamId)
            .ToListAsync();

        // teamMemberIds — IDs لباقي أعضاء الفرق التي يديرها هذا المستخدم.
        // مهم لقاعدة Scope فريق المحامي (Hidden.Clients.TeamOnly):
        // "أنا + أعضاء فرقي" — أي أن رؤية قضايا المحامي لا تقتصر عليه وحده إذا كان ضمن فريق فيه مستخدمين آخرين.
        var teamMemberIds = new System.Collections.Generic.List<int>();
        // If anything in the member expansion throws, the user ends up with no extra team members
        // and the rest of the context is still built.
        try
        {
            var managedTeamIds = new System.Collections.Generic.HashSet<int>(leadTeamIds ?? new());
            var isExplicitManager =
                roleNames.Any(n => string.Equals(n, "team_manager", StringComparison.OrdinalIgnoreCase)) ||
                roleNames.Any(n => string.Equals(n, "TeamManager", StringComparison.OrdinalIgnoreCase)) ||
                roleNames.Any(n => string.Equals(n, "Team.Manager", StringComparison.OrdinalIgnoreCase)) ||
                roleNames.Any(n => string.Equals(n, "Manager", StringComparison.OrdinalIgnoreCase));
            // A user in teams 3 and 7 who leads neither but holds a "Manager" role gets
            // managedTeamIds {3, 7}; without such a role, non-leads manage nothing.
            if (managedTeamIds.Count == 0 && isExplicitManager)
            {
                // مدير بلا فرق يقودها (IsLead غير مهيأة): وسّع النطاق إلى عضوية أي من فرقه.
                foreach (var tid in teamIds) managedTeamIds.Add(tid);
            }

            if (managedTeamIds.Count > 0)
            {
                teamMemberIds = await db.TeamMembers.AsNoTracking()
                    .Where(tm => managedTeamIds.Contains(tm.TeamId))
                    .Select(tm => tm.UserId)
                    .Distinct()
                    .ToListAsync();
                // Removes the user's own id and non-positive ids, so teamMemberIds lists only
                // other users.
                teamMemberIds = teamMemberIds.Where(id => id != user.Id && id > 0).Distinct().ToList();
            }
        }
        catch
        {
            teamMemberIds = new System.Collections.Generic.List<int>();
        }

        // Collects only the derived Hidden keys; they are appended after the role keys at the end.
        var effectivePermissions = new System.Collections.Generic.List<string>();

        // === اشتقاق المخفقات من الأدوار (Role → Hidden Key) ===
        var isLawyerRole = roleNames.Any(n =>
            n.Equals(ROLE_LAWYER_PRIMARY, StringComparison.OrdinalIgnoreCase)
            || n.Equals("lawyer.primary", StringComparison.OrdinalIgnoreCase));
        // Associate matching is case-insensitive, so "LAWYER.ASSOCIATE" counts too.
        var isLawyerAssociateRole = roleNames.Any(n =>
            n.Equals(ROLE_LAWYER_ASSOCIATE, StringComparison.OrdinalIgnoreCase)
            || n.Equals("lawyer.associate", StringComparison.OrdinalIgnoreCase));
        var isLawyerLegacyRole = roleNames.Any(n =>
            n.Equals("lawyer", StringComparison.OrdinalIgnoreCase)
            || n.Equals("Lawyer", StringComparison.OrdinalIgnoreCase));
        var isLawyerAnyRole = isLawyerRole || isLawyerAssociateRole || isLawyerLegacyRole;
        // This check runs before the lawyer check, so a user holding both an accountant and a
        // lawyer role gets the accountant's finance-only scope.
        var isAccountantRole = roleNames.Any(n =>
            n.Equals("Accountant", StringComparison.OrdinalIgnoreCase)
            || n.Equals(ROLE_ACCOUNTANT_B, StringComparison.OrdinalIgnoreCase)
            || n.Equals("accountant", StringComparison.OrdinalIgnoreCase));

        // النظام/الأدمن: رؤية كاملة للحسابات.
        if (isSystem || isAdmin)
        {
            // System and admin users receive no team scope keys, so ScopeClientsTeamOnly and the
            // other client checks return false for them.
            effectivePermissions.Add(HiddenPermissions.Finance_All);
        }
        else
        {
            // المحاسب: رؤية كل الحسابات فقط.
            if (isAccountantRole)
            {
                // لا يُسمح بأي مفتاح عام غير Finance.*:
                // - الحسابات: رؤية كاملة
                // - القضايا/الجلسات/المهام/النماذج/ + أي صلاحية عامة: إخفاء بالكامل (عبر القيد الأمني).
                normalized = normalized.Where(k => k.StartsWith("Finance.", StringComparison.OrdinalIgnoreCase)).ToList();
                // Role keys were already cut down above: with "Finance.View" and "Cases.Edit",
                // only "Finance.View" survives.
                effectivePermissions.Add(HiddenPermissions.Finance_All);
                effectivePermissions.Add(HiddenPermissions.NonFinance_None);
            }
            else if (isLawyerAnyRole)
            {
                // الفريق فقط: قضاياه وقضايا فريقه.
                effectivePermissions.Add(HiddenPermissions.Clients_TeamOnly);
                // - المحامي المساعد: لا يرى الحسابات، وقراءة فقط للقضايا.
                // - المحامي الأول/المحامي: رؤية الحسابات، وتعديل قضايا الفريق.
                if (isLawyerAssociateRole)
                {
                    // A user holding both primary and associate roles lands here and gets
                    // read-only cases with finance hidden, because the associate test comes first.
                    effectivePermissions.Add(HiddenPermissions.Finance_None);
                    effectivePermissions.Add(HiddenPermissions.Clients_TeamRead);
                }
                else
                {
                    effectivePermissions.Add(HiddenPermissions.Finance_All);
                    if (isLawyerRole || isLawyerLegacyRole)
                    {
                        effectivePermissions.Add(HiddenPermissions.Clients_TeamWrite);
                    }
                }
            }
        }

        // خاصية النظام: داتا فاكتري ريسيت ظاهر لـ sysroot فقط.
        if (string.Equals(user.Username, "sysroot", StringComparison.OrdinalIgnoreCase))
        {
            // Keyed on the username alone, ignoring case, so it is added on top of whatever the
            // roles produced.
            effectivePermissions.Add(HiddenPermissions.System_DataFactoryReset);
        }

        // Role permission keys come first and the derived Hidden keys follow; Concat leaves both
        // lists as they are.
        var finalPerms = normalized.Concat(effectivePermissions);

        // Arguments are positional, so their order must match the AuthContext constructor.
        return new AuthContext(
            user.Id,
            user.Username,
            user.FullName,
            user.IsActive,
            isSystem,
            isAdmin,
            roleNames,
            finalPerms,
            teamIds,
            leadTeamIds,
            DateTime.UtcNow,
            teamMemberIds);
    }

    /// <summary>
    /// قائمة الصلاحيات الفعّالة الصحيحة لواجهة المستخدم:
    /// مستثنى منها كل مفاتيح "Hidden.*" لأنها قرارات أمان داخلية،
    /// وليست صلاحيات تظهر في قوائم المستخدم أو الحالة "عدد الصلاحيات الفعّالة".
    /// </summary>
    public static System.Collections.Generic.IReadOnlyCollection<string> EffectivePermissionsForUi(this AuthContext ctx)
        => HiddenPermissions.WithoutHidden(ctx.Permissions).ToArray();

    /// <summary>هل يحمل هذا المستخدم مفتاحاً من مفاتيح "Hidden.*" بعينه؟</summary>
    public static bool HasScope(this AuthContext ctx, string scopeKey)
        => ctx != null && ctx.Permissions.Any(p => p.Equals(scopeKey, System.StringComparison.OrdinalIgnoreCase));

    /// <summary>فريق المحامي: لا يرى إلا قضاياه/قضايا فريقه.</summary>
    public static bool ScopeClientsTeamOnly(this AuthContext ctx) => HasScope(ctx, HiddenPermissions.Clients_TeamOnly);
    /// <summary>قراءة فقط للقضايا.</summary>
    public static bool ScopeClientsTeamRead(this AuthContext ctx) => HasScope(ctx, HiddenPermissions.Clients_TeamRead);
    /// <summary>تحرير متقدم للقضايا (تعديل/ترحيل/حذف وفق المنطق).</summary>
    public static bool ScopeClientsTeamWrite(this AuthContext ctx) => HasScope(ctx, HiddenPermissions.Clients_TeamWrite);
    /// <summary>إخفاء قسم الحسابات (لا يظهر لك قسم الحسابات ولا ما يرتبط به).</summary>
    public static bool ScopeFinanceNone(this AuthContext ctx) => HasScope(ctx, HiddenPermissions.Finance_None);
    /// <summary>إظهار قسم الحسابات بالرؤية الكاملة له.</summary>
    public static bool ScopeFinanceAll(this AuthContext ctx) => HasScope(ctx, HiddenPermissions.Finance_All);

    /// <summary>
    /// Visibility rests only on the creator or assignee matching the user; team membership plays no
    /// part, and a task with both ids null is hidden from non-admins.
    /// </summary>
    public static bool CanSeeTask(this AuthContext? ctx, int? creatorUserId, int? assigneeUserId)
    {
        if (ctx == null) return false;
        if (ctx.IsSystem || ctx.IsAdmin) return true;
        var me = ctx.UserId;
        return (creatorUserId.HasValue && creatorUserId.Value == me) || (assigneeUserId.HasValue && assigneeUserId.Value == me);
    }

    /// <summary>
    /// تعديل أساسيات المهمة: النظام/الأدمن، أو منشئ المهمة، أو قائد فريق المنشئ.
    /// </summary>
    public static bool CanEditTaskBasics(this AuthContext? ctx, int? creatorUserId, bool isTeamLeadOfCreator)
    {
        // A null context is denied before the admin shortcut is tried.
        if (ctx == null) return false;
        if (ctx.IsSystem || ctx.IsAdmin) return true;
        if (creatorUserId.HasValue && creatorUserId.Value == ctx.UserId) return true;
        // The caller works out isTeamLeadOfCreator; this method trusts the flag as given.
        return isTeamLeadOfCreator;
    }

    // Extension methods لتسهيل الاستخدام
    public static bool HasPermission(this AuthContext? ctx, string permission)
        => ctx?.Has(permission) ?? false;

    /// <summary>
    /// A null context yields false instead of throwing.
    /// </summary>
    public static bool HasAny(this AuthContext? ctx, params string[] permissions)
        => ctx?.HasAny(permissions) ?? false;

    // أسماء أدوار تُعامل معاملة Admin (لتغطية التسميات القديمة/المخصصة في الأنظمة المنقولة)
    private static readonly string[] ADMIN_ROLE_ALIASES =
    {
        ROLE_ADMIN, "admin", "sysadmin", "administrator", "root", "system-admin", "AdminRole"
    };
}
