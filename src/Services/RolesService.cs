/*
 * Manages roles, role permissions and user-role assignments in the database through Entity
 * Framework Core. Each public method opens its own context from the stored factory and disposes it
 * before returning, so no tracked entities or state carry over between calls. The three saving
 * operations work the same way: they turn the requested keys, names or ids into database ids,
 * compare them with the existing link rows, and write only the additions and removals inside one
 * transaction. Role create, update and delete apply name and description uniqueness checks and
 * refuse changes that would weaken built-in roles or the role named Admin.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using IxreNor.Entities;
using IxreNor.Infrastructure;
using IxreNor.Infrastructure.Seed;

namespace IxreNor.Services
{
    public class RolesService
    {
        /// <summary>
        /// Called once at the start of every operation, so each call gets a fresh context and
        /// returned entities are never tracked by a live context.
        /// </summary>
        private readonly Func<AppDbContext> _dbFactory;

        public RolesService()
        {
            _dbFactory = AppDbContextFactory.CreateDbContext;
        }

        /// <summary>
        /// A null factory throws here in the constructor, not later when the first operation runs.
        /// </summary>
        public RolesService(Func<AppDbContext> dbFactory)
        {
            _dbFactory = dbFactory ?? throw new ArgumentNullException(nameof(dbFactory));
        }

        /// <summary>يضمن زرع الأدوار والصلاحيات المضمّنة (إن لم تكن موجودة).</summary>
        public async Task EnsureBuiltinSeedAsync()
        {
            using var db = _dbFactory();
            await InitialAuthSeeder.SeedAsync(db);
        }

        // ===================== صلاحيات الدور =====================

        public async Task<string[]> GetGrantedPermissionKeysAsync(int roleId)
        {
            using var db = _dbFactory();
            // Joins the role's link rows to Permissions by PermissionId, so links to ids with no
            // matching permission are dropped. Distinct removes repeated keys. Ordering is done in
            // the query, so it follows the database collation. An unknown roleId returns an empty
            // array.
            return await db.RolePermissions.AsNoTracking()
                .Where(rp => rp.RoleId == roleId)
                .Join(db.Permissions.AsNoTracking(),
                      rp => rp.PermissionId,
                      p => p.Id,
                      (rp, p) => p.Key)
                .Distinct()
                .OrderBy(k => k)
                .ToArrayAsync();
        }

        /// <summary>
        /// Replaces the role's permission set with exactly the given keys. The checks run in order:
        /// the role exists, it is not Admin, the actor is valid, and the actor holds the Admin
        /// role. Any failed check returns false with a message, while database exceptions propagate
        /// to the caller.
        /// </summary>
        public async Task<(bool ok, string message)> SaveRolePermissionsAsync(
            int roleId, IEnumerable<string> grantedKeys, int actorUserId)
        {
            using var db = _dbFactory();

            // استرجاع الدور
            var role = await db.Roles.FirstOrDefaultAsync(r => r.Id == roleId);
            // The Admin test trims and ignores case, so a role named " admin " is also refused.
            if (role == null) return (false, "الدور غير موجود.");

            // حظر تعديل صلاحيات Admin في هذه الشاشة
            if (string.Equals(role.Name?.Trim(), "Admin", StringComparison.OrdinalIgnoreCase))
                return (false, "لا يمكن تعديل صلاحيات دور Admin من هنا؛ يتم ربطه تلقائيًا بكل الصلاحيات عبر التهيئة.");

            // توثيق الفاعل + منع الفاعلين النظاميين/غير الفعّالين
            var actor = await db.Users.IgnoreQueryFilters().FirstOrDefaultAsync(u => u.Id == actorUserId);
            // IgnoreQueryFilters lets users hidden by global filters be found here, so they are
            // then refused by the IsSystem and IsActive test instead of being reported as missing.
            if (actor == null || actor.IsSystem || !actor.IsActive)
                return (false, "المستخدم المنفِّذ غير صالح لإتمام العملية.");

            // تحقّق أنّ الفاعل يملك دور Admin الإنجليزي
            var adminRole = await db.Roles
                .FirstOrDefaultAsync(r => r.Name != null && r.Name.ToLower() == "admin");
            if (adminRole == null) return (false, "دور Admin غير موجود في النظام.");

            // Membership is checked against the first role whose lowercased name equals "admin".
            var isActorAdmin = await db.UserRoles.AnyAsync(ur => ur.UserId == actorUserId && ur.RoleId == adminRole.Id);
            if (!isActorAdmin) return (false, "صلاحية مرفوضة: العملية تتطلب مستخدمًا بدور Admin.");

            // حِل المفاتيح إلى معرّفات + فلترة أي مفتاح غيرموجود
            var grantedSet = new HashSet<string>(
                (grantedKeys ?? Enumerable.Empty<string>()).Where(k => !string.IsNullOrWhiteSpace(k)).Select(k => k.Trim()),
                StringComparer.OrdinalIgnoreCase
            );

            // A null list, or one with only blank entries, yields an empty set, and then every
            // current link for the role is removed. Input such as ["a", " A ", ""] reduces to
            // {"a"} in memory. The database match on Key follows its own comparison, and keys with
            // no Permissions row are silently ignored.
            var dbPermIds = await db.Permissions.AsNoTracking()
                .Where(p => grantedSet.Contains(p.Key))
                .Select(p => p.Id)
                .ToListAsync();

            // فلترة مرة أخرى للاطمئنان (يتجاهل أي مفتاح غير مُعرّف في DB)
            var targetIdSet = dbPermIds.ToHashSet();

            // الحالي في DB
            var currentEntities = await db.RolePermissions
                .Where(rp => rp.RoleId == roleId)
                .ToListAsync();

            var currentIds = currentEntities.Select(e => e.PermissionId).ToHashSet();

            // فروق
            var toAdd = targetIdSet.Except(currentIds).Select(pid => new RolePermission { RoleId = roleId, PermissionId = pid }).ToList();
            // Links the role already has that stay in the target are left untouched. For example,
            // current {1,2} and target {2,3} give toAdd [3] and remove only the link to 1.
            var toRemove = currentEntities.Where(e => !targetIdSet.Contains(e.PermissionId)).ToList();

            // Returns early so no transaction is opened when nothing differs.
            if (toAdd.Count == 0 && toRemove.Count == 0)
                return (true, "لا توجد تغييرات.");

            // Removals and additions are saved with one SaveChanges call inside the transaction,
            // so either both apply or neither does. On any exception the transaction is rolled
            // back and the exception is rethrown.
            using var tx = await db.Database.BeginTransactionAsync();
            try
            {
                if (toRemove.Count > 0)
                    db.RolePermissions.RemoveRange(toRemove);
                if (toAdd.Count > 0)
                    await db.RolePermissions.AddRangeAsync(toAdd);

                // The affected count covers inserted and deleted rows together, so one addition
                // and one removal normally report 2.
                var affected = await db.SaveChangesAsync();
                await tx.CommitAsync();

                return (true, $"تم الحفظ: إضافة {toAdd.Count} / حذف {toRemove.Count} (سجلات متأثرة: {affected}).");
            }
            catch
            {
                await tx.RollbackAsync();
                throw;
            }
        }

        // ===================== CRUD للأدوار =====================

        public async Task<(bool ok, string? message, int? id)> CreateAsync(
            string name, string? description, bool isActive = true, bool isBuiltin = false)
        {
            // The name is trimmed, and a blank or whitespace description becomes null before
            // validation and storage.
            using var db = _dbFactory();

            name = (name ?? string.Empty).Trim();
            var desc = string.IsNullOrWhiteSpace(description) ? null : description!.Trim();

            if (string.IsNullOrWhiteSpace(name))
                return (false, "اسم الدور مطلوب.", null);

            // The equality test runs in the database, so whether "Admin" and "admin" count as the
            // same name depends on the column collation.
            if (await db.Roles.AnyAsync(r => r.Name == name))
                return (false, "يوجد دور آخر بنفس الاسم (الإنجليزي).", null);

            // Description uniqueness is checked only when one is given, so any number of roles may
            // have a null description.
            if (!string.IsNullOrWhiteSpace(desc) && await db.Roles.AnyAsync(r => r.Description == desc))
                return (false, "يوجد دور آخر بنفس اسم العرض (العربي).", null);

            var role = new Role
            {
                Name = name,
                Description = desc,
                IsActive = isActive,
                IsBuiltin = isBuiltin,
                CreatedAt = DateTime.UtcNow
            };

            await db.Roles.AddAsync(role);
            await db.SaveChangesAsync();
            // The Id is read after SaveChanges, at which point the database-generated key has been
            // set on the entity.
            return (true, null, role.Id);
        }

        /// <summary>
        /// A null isActive or isBuiltin leaves that flag as it is. Name and description are always
        /// overwritten, so passing a blank description clears it.
        /// </summary>
        public async Task<(bool ok, string? message)> UpdateAsync(
            int id, string name, string? description, bool? isActive = null, bool? isBuiltin = null)
        {
            using var db = _dbFactory();

            name = (name ?? string.Empty).Trim();
            var desc = string.IsNullOrWhiteSpace(description) ? null : description!.Trim();

            if (string.IsNullOrWhiteSpace(name))
                return (false, "اسم الدور مطلوب.");

            var role = await db.Roles.FirstOrDefaultAsync(r => r.Id == id);
            if (role == null)
                return (false, "الدور غير موجود.");

            // حماية الدور المضمّن / Admin
            if (role.IsBuiltin)
            {
                // The trimmed input is compared ordinally, so changing only the letter case of a
                // built-in role's name also counts as a rename and is refused.
                if (!string.Equals(role.Name, name, StringComparison.Ordinal))
                    return (false, "لا يمكن تغيير اسم دور مضمّن.");

                // Passing false is refused for a built-in role. Passing null leaves the flag
                // unchanged.
                if (isBuiltin.HasValue && !isBuiltin.Value)
                    return (false, "لا يمكن تحويل دور مضمّن إلى غير مضمّن.");
            }

            // This rule applies to the Admin role even when it is not marked built-in. Renaming a
            // non-built-in Admin role is not blocked here.
            if (string.Equals(role.Name?.Trim(), "Admin", StringComparison.OrdinalIgnoreCase))
            {
                // لا نسمح بتعطيل Admin
                if (isActive.HasValue && !isActive.Value)
                    return (false, "لا يمكن تعطيل دور Admin.");
            }

            // The role being edited is excluded, so saving a role under its own unchanged name
            // passes.
            if (await db.Roles.AnyAsync(r => r.Id != id && r.Name == name))
                return (false, "يوجد دور آخر بنفس الاسم (الإنجليزي).");

            if (!string.IsNullOrWhiteSpace(desc))
            {
                if (await db.Roles.AnyAsync(r => r.Id != id && r.Description == desc))
                    return (false, "يوجد دور آخر بنفس اسم العرض (العربي).");
            }

            role.Name = name;
            role.Description = desc;
            if (isActive.HasValue) role.IsActive = isActive.Value;

            // يسمح بزيادة الحماية فقط (من 0 إلى 1)
            if (isBuiltin.HasValue && isBuiltin.Value && !role.IsBuiltin)
                role.IsBuiltin = true;

            await db.SaveChangesAsync();
            return (true, null);
        }

        /// <summary>
        /// Deletion is refused for built-in roles, for the Admin role, and for any role still
        /// assigned to a user. The role's permission links and the role itself are removed in a
        /// single SaveChanges call.
        /// </summary>
        public async Task<(bool ok, string? message)> DeleteAsync(int id)
        {
            using var db = _dbFactory();

            var role = await db.Roles.FirstOrDefaultAsync(r => r.Id == id);
            if (role == null) return (false, "الدور غير موجود.");

            if (role.IsBuiltin) return (false, "لا يمكن حذف دور مضمّن.");
            if (string.Equals(role.Name?.Trim(), "Admin", StringComparison.OrdinalIgnoreCase))
                return (false, "لا يمكن حذف دور Admin.");

            var assigned = await db.UserRoles.AnyAsync(ur => ur.RoleId == id);
            if (assigned) return (false, "لا يمكن حذف الدور لأنه مُسنّد لمستخدمين.");

            var links = await db.RolePermissions.Where(rp => rp.RoleId == id).ToListAsync();
            if (links.Count > 0) db.RolePermissions.RemoveRange(links);

            db.Roles.Remove(role);
            await db.SaveChangesAsync();
            return (true, null);
        }

        public async Task<List<Role>> GetAllAsync()
        {
            using var db = _dbFactory();
            // Sorts by description and falls back to the name when the description is null or
            // empty, so display order mixes both fields.
            return await db.Roles.AsNoTracking()
                .OrderBy(r => string.IsNullOrEmpty(r.Description) ? r.Name : r.Description)
                .ToListAsync();
        }

        public async Task<Role?> GetByIdAsync(int id)
        {
            using var db = _dbFactory();
            return await db.Roles.AsNoTracking().FirstOrDefaultAsync(r => r.Id == id);
        }

        // ===================== أدوار المستخدم =====================

        /// <summary>تعيين/تحديث أدوار مستخدم عبر أسماء الأدوار (إنجليزي، تطابق غير حسّاس لحالة الأحرف).</summary>
        public async Task<(bool ok, string msg)> SetUserRolesAsync(int userId, IEnumerable<string> roleNames)
        {
            // Only checks that the user exists, including users hidden by query filters. It does
            // not check the user's system or active state, and it has no actor check.
            using var db = _dbFactory();

            // فحص وجود المستخدم
            var user = await db.Users.IgnoreQueryFilters().FirstOrDefaultAsync(u => u.Id == userId);
            if (user == null)
                return (false, "المستخدم غير موجود.");

            var namesSet = new HashSet<string>(
                (roleNames ?? Array.Empty<string>()).Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()),
                StringComparer.OrdinalIgnoreCase
            );

            // حِل الأسماء إلى معرّفات الأدوار الفعّالة
            // Lower-cased on both sides: the set's comparer does not reach the SQL, where SQLite
            // would otherwise compare case-sensitively.
            var namesLower = namesSet.Select(n => n.ToLower()).ToList();
            var targetRoleIds = await db.Roles
                .Where(r => r.IsActive && r.Name != null && namesLower.Contains(r.Name.ToLower()))
                .Select(r => new { r.Id, r.Name })   // حفظ الاسمين إن احتجت لاحقًا
                .ToListAsync();

            // Only active roles count as targets. A user currently holding an inactive role loses
            // it even if that name is in the list. For example, current {Admin, Old(inactive)}
            // with names ["admin","old"] removes Old.
            var targetIds = targetRoleIds.Select(x => x.Id).ToHashSet();

            // الحالي في DB
            var currentEntities = await db.UserRoles
                .Where(ur => ur.UserId == userId)
                .ToListAsync();

            var currentIds = currentEntities.Select(e => e.RoleId).ToHashSet();

            // الفروق
            var toAdd = targetIds.Except(currentIds).Select(rid => new UserRole { UserId = userId, RoleId = rid }).ToList();
            // A null or empty names list removes every role the user holds.
            var toRemove = currentEntities.Where(e => !targetIds.Contains(e.RoleId)).ToList();

            if (toAdd.Count == 0 && toRemove.Count == 0)
                return (true, "لا توجد تغييرات.");

            using var tx = await db.Database.BeginTransactionAsync();
            try
            {
                if (toRemove.Count > 0)
                    db.UserRoles.RemoveRange(toRemove);
                if (toAdd.Count > 0)
                    await db.UserRoles.AddRangeAsync(toAdd);

                var affected = await db.SaveChangesAsync();
                await tx.CommitAsync();

                return (true, $"تحديث الأدوار للمستخدم {userId}: إضافة {toAdd.Count} / حذف {toRemove.Count} (سجلات متأثرة: {affected}).");
            }
            catch
            {
                await tx.RollbackAsync();
                throw;
            }
        }

        /// <summary>تعيين/تحديث أدوار مستخدم عبر معرّفات الأدوار (قد تكون غير فعّالة أو غير موجودة).</summary>
        public async Task<(bool ok, string msg)> SetUserRolesAsync(int userId, IEnumerable<int> roleIds)
        {
            // A null list is treated as empty, which removes all of the user's roles.
            roleIds ??= Array.Empty<int>();

            using var db = _dbFactory();

            var user = await db.Users.IgnoreQueryFilters().FirstOrDefaultAsync(u => u.Id == userId);
            if (user == null)
                return (false, "المستخدم غير موجود.");

            // حل المعرفات إلى معرفات الأدوار الفعّالة فقط
            var idsSet = roleIds.Where(id => id > 0).ToHashSet();
            // Ids of zero or below are dropped before the query. Ids that do not exist or belong
            // to inactive roles fall out here, so they are never added, and any existing
            // assignment to them is removed.
            var targetRoleIds = await db.Roles
                .Where(r => r.IsActive && idsSet.Contains(r.Id))
                .Select(r => r.Id)
                .ToListAsync();
            var targetIds = targetRoleIds.ToHashSet();

            var currentEntities = await db.UserRoles.Where(ur => ur.UserId == userId).ToListAsync();
            var currentIds = currentEntities.Select(e => e.RoleId).ToHashSet();

            var toAdd = targetIds.Except(currentIds).Select(rid => new UserRole { UserId = userId, RoleId = rid }).ToList();
            var toRemove = currentEntities.Where(e => !targetIds.Contains(e.RoleId)).ToList();

            if (toAdd.Count == 0 && toRemove.Count == 0)
                return (true, "لا توجد تغييرات.");

            using var tx = await db.Database.BeginTransactionAsync();
            try
            {
                if (toRemove.Count > 0) db.UserRoles.RemoveRange(toRemove);
                if (toAdd.Count > 0) await db.UserRoles.AddRangeAsync(toAdd);

                var affected = await db.SaveChangesAsync();
                await tx.CommitAsync();

                return (true, $"تحديث الأدوار للمستخدم {userId}: إضافة {toAdd.Count} / حذف {toRemove.Count} (سجلات متأثرة: {affected}).");
            }
            catch
            {
                await tx.RollbackAsync();
                throw;
            }
        }

        // ===================== مُعرِّفات Alias مرنة =====================

        // سلاسل (أسماء)
        public Task<(bool ok, string message)> AssignUserRolesAsync(int userId, IEnumerable<string> roleNames)
            => SetUserRolesAsync(userId, roleNames);

        /// <summary>
        /// Both alias names forward directly to SetUserRolesAsync, so they behave the same as
        /// calling it by role name.
        /// </summary>
        public Task<(bool ok, string message)> SaveUserRolesAsync(int userId, IEnumerable<string> roleNames)
            => SetUserRolesAsync(userId, roleNames);

        // أرقام (معرّفات)
        public Task<(bool ok, string message)> AssignUserRolesAsync(int userId, IEnumerable<int> roleIds)
            => SetUserRolesAsync(userId, roleIds);

        /// <summary>
        /// Forwards to the id overload, with the same handling of inactive roles, missing roles and
        /// non-positive ids.
        /// </summary>
        public Task<(bool ok, string message)> SaveUserRolesAsync(int userId, IEnumerable<int> roleIds)
            => SetUserRolesAsync(userId, roleIds);

    }
}
