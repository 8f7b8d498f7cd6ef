/*
 * Brings the database to a known starting state in three steps that must run in this order. First
 * the fixed roles are inserted or repaired. Then the admin and sysadmin roles are mapped to every
 * permission. Last, the two hidden system accounts are created or reactivated and linked to those
 * two roles. Each step saves its own changes, so later steps can query role and user ids that
 * already exist in the database. Duplicate-key failures on roles and user-role links are
 * recognised from the exception message, and the conflicting added entities are detached so the
 * shared context stays usable.
 */
using Microsoft.EntityFrameworkCore;
using IxreNor.Entities;
using IxreNor.Infrastructure.Runtime;

namespace IxreNor.Infrastructure.Seed;

public static class SystemHiddenUserSeeder
{
    /// <summary>
    /// SYSADMIN_USERNAME also serves as the role name "sysadmin" in GetFixedRoleDescription and in
    /// the role queries, so changing it changes both the account name and the role lookup.
    /// </summary>
    private const string SYSADMIN_USERNAME = "sysadmin";
    // The passwords are the settings SystemAccounts:SysadminPassword and
    // SystemAccounts:SysrootPassword; unset, they keep these values.
    private static string SYSADMIN_PASSWORD => AppRuntimeOptions.GetSetting("SystemAccounts:SysadminPassword") ?? "CHANGE_ME_SYSADMIN_PASSWORD";

    private const string SYSROOT_USERNAME = "sysroot";
    private static string SYSROOT_PASSWORD => AppRuntimeOptions.GetSetting("SystemAccounts:SysrootPassword") ?? "CHANGE_ME_SYSROOT_PASSWORD";

    // الأدوار الثابتة (Fixed Roles) — الـ seeder يضمنها في DB
    // sysadmin = صلاحيات كاملة (يساوي admin)
    // admin = مدير النظام
    private static readonly string[] FixedRoles = new[]
    {
        "sysadmin", "admin", "lawyer", "team_manager", "accountant", "reception"
    };

    /// <summary>
    /// Entry point that runs the full three-step sequence of SeedAllAsync.
    /// </summary>
    public static Task SeedAsync(AppDbContext db) => SeedAllAsync(db);

    public static async Task SeedAllAsync(AppDbContext db)
    {
        await EnsureFixedRolesAsync(db);                 // ← أولاً — لازم الأدوار تكون موجودة
        await EnsureAdminAndSysAdminHaveAllPermissionsAsync(db); // ← بعد الأدوار
        await EnsureSystemUsersAsync(db);                 // ← يعتمد على أدوار admin/sysadmin
    }

    // ==============================================
    // 🔐 FIXED ROLES (ثابتة من الكود — الـ seeder يضمنها)
    // ✅ sysadmin يساوي admin (صلاحيات كاملة)
    // ==============================================
    private static async Task EnsureFixedRolesAsync(AppDbContext db)
    {
        // Upsert only stages inserts and edits in the change tracker; nothing reaches the database
        // until the save below.
        await UpsertFixedRolesAsync(db);

        try
        {
            await db.SaveChangesAsync();
        }
        catch (DbUpdateException ex) when (IsDuplicateRoleNameDbUpdate(ex))
        {
            // تضارب مع حالة الـ Tracker: فصل الأدوار المضافة وإعادة upsert
            DetachAddedFixedRoles(db);
            // The retry reloads roles from the database after the staged inserts were detached, so
            // a fixed role saved elsewhere in the meantime is found and repaired instead of
            // inserted again; a second failure is not caught and propagates.
            await UpsertFixedRolesAsync(db);
            await db.SaveChangesAsync();
        }
    }

    /// <summary>يضمن وجود كل دور في <see cref="FixedRoles"/> بدون إعادة إدراج.</summary>
    private static async Task UpsertFixedRolesAsync(AppDbContext db)
    {
        // IgnoreQueryFilters makes rows hidden by any global filter count as existing, and
        // db.Roles.Local adds roles staged but not yet saved in this context. The grouping keeps
        // only the first entity per normalized name, so " Admin" and "admin" both map to "admin"
        // and only the first is repaired.
        var roles = await db.Roles.IgnoreQueryFilters().ToListAsync();

        // قاموس: Role.Name المُنظّف (lowercase, trim) → Role entity (من DB ومن Local)
        var byName = roles
            .Concat(db.Roles.Local)
            .Where(r => !string.IsNullOrWhiteSpace(r.Name))
            .GroupBy(r => NormalizeRoleName(r.Name), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        foreach (var roleName in FixedRoles)
        {
            var normalizedName = NormalizeRoleName(roleName);
            if (string.IsNullOrWhiteSpace(normalizedName))
                continue;

            // A missing name gets a new built-in, active role, and it is also put in the
            // dictionary so the same name is never staged twice in one pass.
            if (!byName.TryGetValue(normalizedName, out var existing))
            {
                existing = new Role
                {
                    Name = normalizedName,
                    Description = GetFixedRoleDescription(normalizedName),
                    IsBuiltin = true,
                    IsActive = true,
                    CreatedAt = DateTime.UtcNow
                };
                await db.Roles.AddAsync(existing);
                byName[normalizedName] = existing;
            }
            else
            {
                // تطبيع القيم لو كانت ناقصة
                ApplyFixedRoleDefaults(existing, normalizedName);
            }
        }
    }

    private static void ApplyFixedRoleDefaults(Role role, string normalizedName)
    {
        // Repairs an existing row in place: a stored " Lawyer" becomes "lawyer", and an inactive
        // or non-builtin role is switched on. The caller's save persists these tracked edits.
        if (!string.Equals(role.Name, normalizedName, StringComparison.Ordinal))
            role.Name = normalizedName;

        if (!role.IsBuiltin)
            role.IsBuiltin = true;

        if (!role.IsActive)
            role.IsActive = true;

        if (string.IsNullOrWhiteSpace(role.Description))
            role.Description = GetFixedRoleDescription(normalizedName);
    }

    /// <summary>
    /// Returns null for any name outside the six fixed roles, which leaves Description empty.
    /// </summary>
    private static string? GetFixedRoleDescription(string roleName) => roleName switch
    {
        SYSADMIN_USERNAME  => "صلاحيات كاملة (نظام)",
        "admin"         => "مدير النظام",
        "lawyer"        => "محامٍ",
        "team_manager"  => "مدير فريق",
        "accountant"    => "محاسب",
        "reception"     => "موظف استقبال",
        _ => null
    };

    /// <summary>
    /// Null or whitespace becomes the empty string, and callers skip that value.
    /// </summary>
    private static string NormalizeRoleName(string? value)
        => string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim().ToLowerInvariant();

    /// <summary>
    /// Both markers must appear in the message: the index or table name, and "duplicate" or
    /// "UNIQUE". Any other DbUpdateException propagates from EnsureFixedRolesAsync.
    /// </summary>
    private static bool IsDuplicateRoleNameDbUpdate(DbUpdateException ex)
    {
        var m = (ex.InnerException?.Message ?? ex.Message ?? string.Empty);
        return (m.Contains("IX_Roles_Name", StringComparison.OrdinalIgnoreCase) ||
                m.Contains("dbo.Roles", StringComparison.OrdinalIgnoreCase)) &&
               (m.Contains("duplicate", StringComparison.OrdinalIgnoreCase) ||
                m.Contains("UNIQUE", StringComparison.OrdinalIgnoreCase));
    }

    private static void DetachAddedFixedRoles(AppDbContext db)
    {
        // Only entries in the Added state whose names match a fixed role are detached. Modified
        // existing roles stay tracked, so their repairs are saved on the retry.
        var fixedNames = FixedRoles.Select(NormalizeRoleName).Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
        foreach (var e in db.ChangeTracker.Entries<Role>().Where(e =>
                     e.State == EntityState.Added &&
                     fixedNames.Contains(NormalizeRoleName(e.Entity?.Name), StringComparer.OrdinalIgnoreCase)).ToList())
        {
            // A failure while detaching one entry is swallowed so the remaining entries are still
            // detached.
            try { e.State = EntityState.Detached; } catch { /* ignore */ }
        }
    }

    // ==============================================
    // 🔐 ENSURE ADMIN & SYSADMIN HAVE ALL PERMISSIONS
    // ==============================================
    private static async Task EnsureAdminAndSysAdminHaveAllPermissionsAsync(AppDbContext db)
    {
        // Matches exact names with no normalization. This relies on EnsureFixedRolesAsync having
        // already stored the names trimmed and lowercased.
        var roles = await db.Roles
            .Where(r => r.Name == "admin" || r.Name == SYSADMIN_USERNAME)
            .ToListAsync();

        // When neither role exists there is nothing to grant, and no save is made.
        if (roles.Count == 0)
            return;

        var allPermIds = await db.Permissions.Select(p => p.Id).ToListAsync();

        foreach (var role in roles)
        {
            var existingPermIds = await db.RolePermissions
                .Where(rp => rp.RoleId == role.Id)
                .Select(rp => rp.PermissionId)
                .ToListAsync();

            // Set difference per role: with permissions {1,2,3,4,5} and existing mappings {1,2},
            // mappings for 3, 4 and 5 are added.
            var missingPermIds = allPermIds.Except(existingPermIds).ToList();

            if (missingPermIds.Count > 0)
            {
                var newMappings = missingPermIds
                    .Select(pid => new RolePermission { RoleId = role.Id, PermissionId = pid });
                await db.RolePermissions.AddRangeAsync(newMappings);
            }
        }

        // One save covers the new mappings for both roles.
        await db.SaveChangesAsync();
    }

    // ==============================================
    // 👥 ENSURE SYSTEM USERS
    // ==============================================
    private static async Task EnsureSystemUsersAsync(AppDbContext db)
    {
        var roleMap = await db.Roles
            .Where(r => r.Name == "admin" || r.Name == SYSADMIN_USERNAME)
            .ToDictionaryAsync(r => r.Name, r => r.Id);

        // A role missing from the database becomes null here, and EnsureHasRolesAsync drops it.
        var adminRoleId = roleMap.TryGetValue("admin", out var a) ? a : (int?)null;
        var sysadminRoleId = roleMap.TryGetValue(SYSADMIN_USERNAME, out var s) ? s : (int?)null;

        await EnsureSystemUserAsync(db, SYSADMIN_USERNAME, SYSADMIN_PASSWORD, "System Admin", "sysadmin@local", adminRoleId, sysadminRoleId);
        await EnsureSystemUserAsync(db, SYSROOT_USERNAME, SYSROOT_PASSWORD, "System Root", "sysroot@local", adminRoleId, sysadminRoleId);
    }

    private static async Task EnsureSystemUserAsync(
        AppDbContext db,
        string username,
        string password,
        string fullName,
        string email,
        int? adminRoleId,
        int? sysadminRoleId)
    {
        // IgnoreQueryFilters lets an account hidden by a global filter be found and updated
        // instead of duplicated.
        var existing = await db.Users
            .IgnoreQueryFilters()
            .FirstOrDefaultAsync(u => u.Username == username);

        if (existing == null)
        {
            PasswordHasher.HashPassword(password, out var salt, out var hash);

            var user = new User
            {
                Username = username,
                FullName = fullName,
                Email = email,
                Phone = string.Empty,
                IsActive = true,
                IsSystem = true,
                MustChangePassword = false,
                PasswordHash = hash,
                Salt = salt,
                FailedLoginCount = 0,
                LockoutEndAt = null,
                LastLoginAt = null,
                CreatedAt = DateTime.UtcNow,
                Notes = null
            };

            await db.Users.AddAsync(user);
            // Saved before linking roles because the UserRole rows need the user Id that the
            // database generates.
            await db.SaveChangesAsync();

            await EnsureHasRolesAsync(db, user.Id, adminRoleId, sysadminRoleId);
        }
        else
        {
            // On every run an existing account is forced back to system and active, its salt and
            // hash are regenerated from the configured password, and the failed-login count and
            // lockout are cleared.
            if (!existing.IsSystem)
                existing.IsSystem = true;

            if (!existing.IsActive)
                existing.IsActive = true;

            PasswordHasher.HashPassword(password, out var salt, out var hash);
            existing.Salt = salt;
            existing.PasswordHash = hash;
            existing.MustChangePassword = false;
            existing.FailedLoginCount = 0;
            existing.LockoutEndAt = null;

            // Update marks the whole entity as modified, so every column is written.
            db.Users.Update(existing);
            await db.SaveChangesAsync();

            await EnsureHasRolesAsync(db, existing.Id, adminRoleId, sysadminRoleId);
        }
    }

    /// <summary>
    /// Null ids are dropped and duplicates removed: (3, null) gives [3], and (3, 3) also gives [3].
    /// </summary>
    private static async Task EnsureHasRolesAsync(AppDbContext db, int userId, params int?[] roleIds)
    {
        var validIds = roleIds
            .Where(id => id.HasValue)
            .Select(id => id!.Value)
            .Distinct()
            .ToList();

        if (validIds.Count == 0)
            return;

        // DetectChanges makes Local reflect links staged earlier in this context before they are
        // merged with the database rows.
        db.ChangeTracker.DetectChanges();

        var tracked = db.UserRoles.Local
            .Where(ur => ur.UserId == userId)
            .Select(ur => ur.RoleId)
            .ToHashSet();

        var fromDb = (await db.UserRoles
            .AsNoTracking()
            .Where(ur => ur.UserId == userId)
            .Select(ur => ur.RoleId)
            .ToListAsync())
            .ToHashSet();

        // The union of saved and staged links means only the missing links are added.
        var existing = fromDb.Concat(tracked).ToHashSet();

        var toAdd = validIds.Where(id => !existing.Contains(id)).ToList();

        if (toAdd.Count > 0)
        {
            await db.UserRoles.AddRangeAsync(
                toAdd.Select(rid => new UserRole { UserId = userId, RoleId = rid }));

            try
            {
                await db.SaveChangesAsync();
            }
            catch (DbUpdateException ex) when (IsDuplicateUserRoleDbUpdate(ex))
            {
                // A duplicate-link error is treated as the link already existing: the staged rows
                // are detached and the method returns without a retry. Other errors propagate.
                DetachAddedUserRoles(db, userId, toAdd);
            }
        }
    }

    /// <summary>
    /// Matches the primary-key name alone, or the table name together with "duplicate".
    /// </summary>
    private static bool IsDuplicateUserRoleDbUpdate(DbUpdateException ex)
    {
        var m = (ex.InnerException?.Message ?? ex.Message ?? string.Empty);
        return m.Contains("PK_UserRoles", StringComparison.OrdinalIgnoreCase)
            || (m.Contains("dbo.UserRoles", StringComparison.OrdinalIgnoreCase)
                && m.Contains("duplicate", StringComparison.OrdinalIgnoreCase));
    }

    private static void DetachAddedUserRoles(
        AppDbContext db,
        int userId,
        IEnumerable<int> roleIds)
    {
        // Only entries in the Added state for this user and these role ids are detached; other
        // tracked changes are left alone.
        var roleSet = roleIds.ToHashSet();
        foreach (var e in db.ChangeTracker
                     .Entries<UserRole>()
                     .Where(e => e.State == EntityState.Added
                                 && e.Entity.UserId == userId
                                 && roleSet.Contains(e.Entity.RoleId))
                     .ToList())
        {
            try { e.State = EntityState.Detached; }
            catch { /* ignore */ }
        }
    }
}
