/*
 * Users, roles, permissions and sign-in through UsersService, RolesService,
 * PermissionsService, AuthService and the AuthContext builder on a bootstrapped local-client
 * database. Paths whose body names WPF (AuthService.LoginAsync and GetCurrentUser, so also
 * UsersService's role/team assignment with its signed-in-user check) are followed in the code.
 */
using IxreNor.Entities;
using IxreNor.Infrastructure;
using IxreNor.Infrastructure.Auth;
using IxreNor.Services;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace IxreNor.Tests;

public class UsersAndRolesTests
{
    /// <summary>
    /// xUnit makes a new instance of the test class for each test, so these services are new for
    /// each test. They hold no database path of their own and reach whichever database the
    /// environment points at when they are used.
    /// </summary>
    private readonly UsersService _users = new();
    private readonly RolesService _roles = new();

    /// <summary>
    /// Creates a user with the shared password "Pass1" and an email built from the username. It
    /// fails the test with the service's message if creation is refused, and returns the new id.
    /// </summary>
    private async Task<int> CreateUserAsync(string username, string phone, params string[] roles)
    {
        var res = await _users.CreateAsync(new UserCreateRequest
        {
            Username = username, FullName = "مستخدم " + username, Phone = phone,
            Email = username + "@office.sa", Password = "Pass1", RoleNames = roles.ToList()
        });
        Assert.True(res.Succeeded, res.Message);
        return res.Id;
    }

    /// <summary>
    /// Inserts a team straight through the context, bypassing any service, and returns the id that
    /// SaveChangesAsync assigns.
    /// </summary>
    private static async Task<int> AddTeamAsync(string name)
    {
        using var db = TestDatabase.Open();
        var team = new Team { Name = name, IsActive = true, CreatedAt = DateTime.UtcNow };
        db.Teams.Add(team);
        await db.SaveChangesAsync();
        return team.Id;
    }

    /// <summary>
    /// IgnoreQueryFilters is needed because the default user filter hides system accounts such as
    /// sysadmin.
    /// </summary>
    private static async Task<int> SysadminIdAsync()
    {
        using var db = TestDatabase.Open();
        return await db.Users.IgnoreQueryFilters().Where(u => u.Username == "sysadmin").Select(u => u.Id).SingleAsync();
    }

    [Fact]
    public async Task User_CreatedWithRolesAndTeams_IsFoundPagedEditedAndToggled()
    {
        await TestDatabase.CreateAsync();
        var teamId = await AddTeamAsync("التقاضي");
        var res = await _users.CreateAsync(new UserCreateRequest
        {
            Username = "ahmad", FullName = "أحمد علي", Phone = "0512345678", Email = "Ahmad@Office.SA",
            Password = "Pass1", MustChangePassword = true, RoleNames = new() { "LAWYER", "nosuchrole" },
            Teams = new() { new TeamMembershipDto(teamId, true) }
        });
        Assert.True(res.Succeeded, res.Message);
        await CreateUserAsync("basma", "0598765432", "accountant");

        var hit = Assert.Single((await _users.SearchAsync(new UserSearchFilter { Query = "ahma" })).Items);
        // The search hit shows the normalized values: the phone 0512345678 is stored as
        // +966512345678, the mixed-case email is lower-cased, and the roles "LAWYER" and
        // "nosuchrole" reduce to "lawyer", with the unknown role silently dropped.
        Assert.Equal(("ahmad", "+966512345678", "ahmad@office.sa", "lawyer"), (hit.Username, hit.Phone, hit.Email, hit.RolesCsv));
        Assert.Equal(res.Id, Assert.Single((await _users.SearchAsync(new UserSearchFilter { RoleName = "lawyer" })).Items).Id);
        Assert.Equal(res.Id, Assert.Single((await _users.SearchAsync(new UserSearchFilter { TeamId = teamId })).Items).Id);
        // Only ahmad and basma count toward Total, because the system accounts stay out of the
        // search. With a page size of 1, page 2 holds the second user in the search order, which
        // is basma.
        var page2 = await _users.SearchAsync(new UserSearchFilter(), page: 2, pageSize: 1);
        Assert.Equal((2, "basma"), (page2.Total, Assert.Single(page2.Items).Username));

        var edit = await _users.GetForEditAsync(res.Id);
        Assert.Equal(new[] { "lawyer" }, edit!.RoleNames);
        Assert.Equal(new TeamMembershipDto(teamId, true), Assert.Single(edit.Teams));

        var upd = await _users.UpdateAsync(new UserUpdateRequest
        { Id = res.Id, Username = "ahmad.ali", FullName = "أحمد علي محمد", Email = "ahmad.ali@office.sa", Phone = "", IsActive = true });
        Assert.True(upd.Succeeded, upd.Message);
        edit = await _users.GetForEditAsync(res.Id);
        Assert.Equal(("ahmad.ali", "أحمد علي محمد", ""), (edit!.Username, edit.FullName, edit.Phone));

        // Deactivating a user makes it the only match for IsActive = false. Reactivating it leaves
        // that filter with no match.
        Assert.True((await _users.SetActiveAsync(res.Id, false)).Succeeded);
        Assert.Equal(res.Id, Assert.Single((await _users.SearchAsync(new UserSearchFilter { IsActive = false })).Items).Id);
        Assert.True((await _users.SetActiveAsync(res.Id, true)).Succeeded);
        Assert.Empty((await _users.SearchAsync(new UserSearchFilter { IsActive = false })).Items);
    }

    [Fact]
    public async Task CreateAndUpdate_RefuseWeakPasswordBadInputDuplicatesAndSystemAccounts()
    {
        await TestDatabase.CreateAsync();
        var id = await CreateUserAsync("ahmad", "0512345678");
        async Task<string?> Create(string user, string pwd, string phone, string email) =>
            (await _users.CreateAsync(new UserCreateRequest { Username = user, Password = pwd, Phone = phone, Email = email })).Message;

        // Each refused create is checked by its message, in order: a password under four
        // characters, a phone that lacks the leading zero, an email without a dot in the domain, a
        // duplicate username, and an email that differs from ahmad's only in case.
        Assert.Equal("كلمة المرور يجب أن لا تقل عن 4 أحرف.", await Create("new", "abc", "0511111111", "n@o.sa"));
        Assert.StartsWith("رقم الجوال غير صالح", await Create("new", "Pass1", "512345678", "n@o.sa"));
        Assert.Equal("البريد الإلكتروني غير صالح.", await Create("new", "Pass1", "0511111111", "n@o"));
        Assert.Equal("اسم المستخدم مستخدم من قبل.", await Create("ahmad", "Pass1", "0511111111", "n@o.sa"));
        Assert.Equal("البريد الإلكتروني مستخدم من قبل.", await Create("new", "Pass1", "0511111111", "AHMAD@office.sa"));
        // The unfiltered set excludes system accounts, so a count of 1 means only ahmad exists and
        // none of the refused creates left a row.
        using (var db = TestDatabase.Open())
            Assert.Equal(1, await db.Users.CountAsync());

        var sysId = await SysadminIdAsync();
        // System accounts are not offered for editing, and update and activation on them are
        // refused with the same message.
        Assert.Null(await _users.GetForEditAsync(sysId));
        Assert.Equal("لا يمكن تعديل حساب النظام.", (await _users.UpdateAsync(new UserUpdateRequest
        { Id = sysId, Username = "x", FullName = "xx", Email = "x@o.sa" })).Message);
        Assert.Equal("لا يمكن تعديل حساب النظام.", (await _users.SetActiveAsync(sysId, false)).Message);
        // Renaming ahmad to "SYSROOT" collides with the system account sysroot. Username
        // uniqueness therefore ignores case and includes hidden accounts.
        Assert.Equal("اسم المستخدم مستخدم من قبل.", (await _users.UpdateAsync(new UserUpdateRequest
        { Id = id, Username = "SYSROOT", FullName = "xx", Email = "x@o.sa" })).Message);
    }

    [Fact]
    public async Task AdminPasswordReset_SetsMustChange_ThenChangeSkipsTheOldPassword()
    {
        await TestDatabase.CreateAsync();
        var lawyer = await CreateUserAsync("ahmad", "0512345678", "lawyer");
        var other = await CreateUserAsync("basma", "0598765432");

        // A lawyer may not reset another user's password. For sysadmin, the password policy is
        // checked before the reset goes through.
        Assert.Equal("ليس لديك صلاحية إعادة تعيين كلمة المرور.", (await _users.ResetPasswordByAdminAsync(lawyer, other, "NewPass1")).Message);
        Assert.Equal("كلمة المرور يجب أن لا تحتوي على مسافات.", (await _users.ResetPasswordByAdminAsync(await SysadminIdAsync(), other, "New Pass")).Message);
        // A successful reset by sysadmin leaves the target with the new password and
        // MustChangePassword set.
        Assert.True((await _users.ResetPasswordByAdminAsync(await SysadminIdAsync(), other, "NewPass1")).Succeeded);
        using (var db = TestDatabase.Open())
        {
            var u = await db.Users.SingleAsync(x => x.Id == other);
            Assert.True(u.MustChangePassword);
            Assert.True(PasswordHasher.VerifyPassword("NewPass1", u.Salt, u.PasswordHash));
        }

        var auth = new AuthService();
        // While MustChangePassword is set, ChangePasswordAsync succeeds even with a wrong current
        // password. That change clears the flag, so the next call with a wrong current password is
        // refused.
        Assert.True((await auth.ChangePasswordAsync(other, "wrong", "Mine123")).Succeeded);
        Assert.Equal("كلمة المرور الحالية غير صحيحة.", (await auth.ChangePasswordAsync(other, "wrong", "Mine456")).Message);
        using (var db = TestDatabase.Open())
            Assert.False((await db.Users.SingleAsync(x => x.Id == other)).MustChangePassword);
    }

    [Fact]
    public async Task RolesAssignedByNameAndId_TeamMembersSavedWithTheManagerAsLead()
    {
        await TestDatabase.CreateAsync();
        var manager = await CreateUserAsync("manager", "0512345678", "team_manager");
        var a = await CreateUserAsync("ahmad", "0512345679");
        var b = await CreateUserAsync("basma", "0512345670");

        // Role names are trimmed and matched regardless of case, and unknown names are ignored.
        // The stored roles come back as accountant then lawyer.
        Assert.True((await _roles.SetUserRolesAsync(a, new[] { " Lawyer ", "ACCOUNTANT", "nosuch" })).ok);
        Assert.Equal(new[] { "accountant", "lawyer" }, (await _users.GetForEditAsync(a))!.RoleNames);
        var receptionId = (await _roles.GetAllAsync()).Single(r => r.Name == "reception").Id;
        // Assigning by id replaces the whole set, and ids 0 and 999, which match no role, are
        // skipped. Id 999 as a user, however, makes the call fail.
        Assert.True((await _roles.SetUserRolesAsync(a, new[] { receptionId, 0, 999 })).ok);
        Assert.Equal(new[] { "reception" }, (await _users.GetForEditAsync(a))!.RoleNames);
        Assert.False((await _roles.SetUserRolesAsync(999, new[] { "lawyer" })).ok);

        // The manager and sysadmin are passed as members too, yet only a and b are kept as
        // members. A second save with b alone drops a.
        var saved = await _users.SaveTeamMembersAsync(manager, new[] { a, b, manager, await SysadminIdAsync() });
        Assert.True(saved.Success, saved.Message);
        Assert.Equal(new[] { a, b }, (await _users.GetTeamMemberIdsForManagerAsync(manager)).OrderBy(x => x));
        saved = await _users.SaveTeamMembersAsync(manager, new[] { b });
        Assert.True(saved.Success, saved.Message);
        Assert.Equal(new[] { b }, await _users.GetTeamMemberIdsForManagerAsync(manager));
        var team = Assert.Single(await _users.GetAllTeamsAsync());
        // The team is named Team_ followed by the manager's id. Its two members are b and the
        // manager, and the manager is recorded as lead.
        Assert.Equal(($"Team_{manager}", 2), (team.Name, team.MembersCount));
        Assert.Equal(new TeamMembershipDto(team.Id, true), Assert.Single((await _users.GetForEditAsync(manager))!.Teams));

        // Sysadmin cannot act as team manager, and an unknown manager id is refused with the
        // not-found message.
        Assert.False((await _users.SaveTeamMembersAsync(await SysadminIdAsync(), new[] { a })).Success);
        Assert.Equal("مدير الفريق غير موجود.", (await _users.SaveTeamMembersAsync(999, new[] { a })).Message);
    }

    [Fact]
    public async Task Roles_AddRenameDelete_BuiltinsProtected_PermissionKeysSavedByAnAdmin()
    {
        await TestDatabase.CreateAsync();
        // The name " Paralegal " is trimmed, so "Paralegal" then clashes on the English name.
        // "Other" clashes with an existing role's Arabic display name.
        var (ok, msg, id) = await _roles.CreateAsync(" Paralegal ", "مساعد قانوني");
        Assert.True(ok, msg);
        Assert.Equal("يوجد دور آخر بنفس الاسم (الإنجليزي).", (await _roles.CreateAsync("Paralegal", null)).message);
        Assert.Equal("يوجد دور آخر بنفس اسم العرض (العربي).", (await _roles.CreateAsync("Other", "محامٍ")).message);
        // A role that is not builtin can be renamed in both name and description.
        Assert.True((await _roles.UpdateAsync(id!.Value, "Clerk", "كاتب")).ok);
        var renamed = await _roles.GetByIdAsync(id.Value);
        Assert.Equal(("Clerk", "كاتب"), (renamed!.Name, renamed.Description));

        var all = await _roles.GetAllAsync();
        int Role(string n) => all.Single(r => r.Name == n).Id;
        // Builtin roles cannot be deleted or renamed, and the admin role cannot be deactivated.
        Assert.Equal("لا يمكن حذف دور مضمّن.", (await _roles.DeleteAsync(Role("lawyer"))).message);
        Assert.Equal("لا يمكن تغيير اسم دور مضمّن.", (await _roles.UpdateAsync(Role("lawyer"), "Advocate", null)).message);
        Assert.Equal("لا يمكن تعطيل دور Admin.", (await _roles.UpdateAsync(Role("admin"), "admin", "إدارة", isActive: false)).message);

        var admin = await CreateUserAsync("boss", "0512345678", "admin");
        var lawyer = await CreateUserAsync("ahmad", "0512345679", "lawyer");
        var perms = new PermissionsService();
        // Saving grants needs a suitable account. A lawyer gets a permission-denied message, and
        // sysadmin is refused as well. Even the admin user cannot change the admin role's own
        // grants.
        Assert.StartsWith("صلاحية مرفوضة", (await perms.SaveRoleGrantsAsync(id.Value, new[] { "Cases.View" }, lawyer)).message);
        Assert.False((await perms.SaveRoleGrantsAsync(id.Value, new[] { "Cases.View" }, await SysadminIdAsync())).ok);
        Assert.False((await perms.SaveRoleGrantsAsync(Role("admin"), new[] { "Cases.View" }, admin)).ok);
        // Keys are trimmed, and unknown or empty keys are dropped, so four inputs leave two keys,
        // read back in sorted order. A later save replaces the whole set, and RolesService reads
        // the same stored keys.
        Assert.True((await perms.SaveRoleGrantsAsync(id.Value, new[] { "Cases.View", "Cases.Edit ", "No.Such", "" }, admin)).ok);
        Assert.Equal(new[] { "Cases.Edit", "Cases.View" }, await perms.GetGrantedKeysAsync(id.Value));
        Assert.True((await perms.SaveRoleGrantsAsync(id.Value, new[] { "Cases.Edit", "Tasks.View" }, admin)).ok);
        Assert.Equal(new[] { "Cases.Edit", "Tasks.View" }, await _roles.GetGrantedPermissionKeysAsync(id.Value));

        Assert.True((await _roles.SetUserRolesAsync(lawyer, new[] { "Clerk" })).ok);
        // A role still assigned to a user cannot be deleted. Setting an empty role list frees it,
        // and deleting it then also removes its role-permission rows.
        Assert.Equal("لا يمكن حذف الدور لأنه مُسنّد لمستخدمين.", (await _roles.DeleteAsync(id.Value)).message);
        Assert.True((await _roles.SetUserRolesAsync(lawyer, Array.Empty<string>())).ok);
        Assert.True((await _roles.DeleteAsync(id.Value)).ok);
        using var db = TestDatabase.Open();
        Assert.False(await db.RolePermissions.AnyAsync(rp => rp.RoleId == id.Value));
    }

    [Fact]
    public async Task AuthContext_CarriesTheUsersRolesPermissionKeysAndTeams()
    {
        await TestDatabase.CreateAsync();
        var teamId = await AddTeamAsync("التقاضي");
        var lead = await _users.CreateAsync(new UserCreateRequest
        {
            Username = "lead", FullName = "قائد", Phone = "0512345678", Email = "lead@office.sa", Password = "Pass1",
            RoleNames = new() { "lawyer" }, Teams = new() { new TeamMembershipDto(teamId, true) }
        });
        var member = await _users.CreateAsync(new UserCreateRequest
        {
            Username = "member", FullName = "عضو", Phone = "0512345679", Email = "member@office.sa", Password = "Pass1",
            Teams = new() { new TeamMembershipDto(teamId, false) }
        });

        // The context for the lead carries the lawyer role, every key granted to lawyer, the one
        // team both as member and as lead, and the other team member among MyTeamMemberIds.
        var ctx = await AuthContextExtensions.BuildAuthContextAsync(lead.Id);
        Assert.Equal(new[] { "lawyer" }, ctx!.Roles);
        Assert.False(ctx.IsAdmin);
        var lawyerKeys = await new PermissionsService().GetGrantedKeysAsync((await _roles.GetAllAsync()).Single(r => r.Name == "lawyer").Id);
        Assert.All(lawyerKeys, k => Assert.True(ctx.HasPermission(k), k));
        Assert.Equal(new[] { teamId }, ctx.TeamIds);
        Assert.Equal(new[] { teamId }, ctx.LeadTeamIds);
        Assert.Contains(member.Id, ctx.MyTeamMemberIds);

        // A member with no roles who does not lead any team gets empty roles, empty lead teams and
        // no team members of their own.
        var plain = await AuthContextExtensions.BuildAuthContextAsync(member.Id);
        Assert.Empty(plain!.Roles);
        Assert.Empty(plain.LeadTeamIds);
        Assert.Empty(plain.MyTeamMemberIds);
    }
}
