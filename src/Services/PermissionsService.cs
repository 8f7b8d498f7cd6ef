/*
 * Reads the permission catalogue, a role's granted keys and the category and action lists for
 * filters from the database. Saving a role's grants is passed to RolesService. Every method
 * creates its own context from the stored factory and disposes it before returning, so the service
 * holds no state besides that factory. Read queries run with AsNoTracking.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using IxreNor.Entities;
using IxreNor.Infrastructure;
using IxreNor.Infrastructure.Auth;

namespace IxreNor.Services
{
    /// <summary>
    /// Pure permissions service (Windows-DI friendly).
    /// Registry access lives here; view-models remain WPF-only.
    /// </summary>
    public class PermissionsService
    {
        // DbContext factory keeps us safe against concurrent operations.
        private readonly Func<AppDbContext> _dbFactory;

        /// <summary>
        /// The parameterless constructor binds to the shared AppDbContextFactory.CreateDbContext,
        /// so each call below opens a context from that shared factory.
        /// </summary>
        public PermissionsService()
        {
            // Use the shared static factory by default
            _dbFactory = AppDbContextFactory.CreateDbContext;
        }

        public PermissionsService(Func<AppDbContext> dbFactory)
        {
            // A null factory fails here at construction rather than later on the first query.
            _dbFactory = dbFactory ?? throw new ArgumentNullException(nameof(dbFactory));
        }

        /// <summary>
        /// Returns the registry of all permissions (optionally filtered).
        /// </summary>
        public async Task<List<PermissionDto>> GetPermissionsAsync(PermissionSearchFilter? filter = null)
        {
            // The context lives only for this call and is disposed when the method returns.
            using var db = _dbFactory();

            var query = db.Permissions.AsNoTracking().AsQueryable();

            // The search text is trimmed and matched as a substring of key, display name, category
            // or action. EF Core turns this into SQL, so case handling follows the database.
            if (!string.IsNullOrWhiteSpace(filter?.Query))
            {
                var s = filter!.Query.Trim();
                query = query.Where(p =>
                    p.Key.Contains(s) ||
                    p.DisplayName.Contains(s) ||
                    p.Category.Contains(s) ||
                    p.Action.Contains(s));
            }
            // Unlike the search text, category and action are compared exactly and are not
            // trimmed.
            if (!string.IsNullOrWhiteSpace(filter?.Category))
            {
                query = query.Where(p => p.Category == filter!.Category);
            }
            if (!string.IsNullOrWhiteSpace(filter?.Action))
            {
                query = query.Where(p => p.Action == filter!.Action);
            }
            // A new PermissionSearchFilter sets OnlyActive to true, yet a null filter skips this
            // step. Calling with no filter therefore also returns inactive permissions.
            if (filter?.OnlyActive == true)
            {
                query = query.Where(p => p.IsActive);
            }

            // Results sort by category and then display name, and the DTO is built inside the
            // query.
            return await query
                .OrderBy(p => p.Category)
                .ThenBy(p => p.DisplayName)
                .Select(p => new PermissionDto(
                    p.Id,
                    p.Key,
                    p.DisplayName,
                    p.Category,
                    p.Action,
                    p.IsBuiltin,
                    p.IsActive))
                .ToListAsync();
        }

        /// <summary>
        /// Returns only the set of permission keys currently granted to a role.
        /// </summary>
        public async Task<string[]> GetGrantedKeysAsync(int roleId)
        {
            using var db = _dbFactory();

            // The join maps grant rows to permission keys. Distinct merges repeated keys, and a
            // role with no grants yields an empty array.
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
        /// Persists the full set of granted permission keys for a role.
        /// Delegates bookkeeping to RolesService (authoritative).
        /// </summary>
        public async Task<(bool ok, string message)> SaveRoleGrantsAsync(
            int roleId,
            IEnumerable<string> grantedKeys,
            int actorUserId = 0)
        {
            // Zero means no actor was given, so the current user is looked up. If there is no
            // user, or the lookup throws, the actor stays 0.
            if (actorUserId == 0)
            {
                try
                {
                    var cur = AuthService.GetCurrentUser();
                    actorUserId = cur?.UserId ?? 0;
                }
                catch { actorUserId = 0; }
            }

            // RolesService gets the same factory. Its success flag and message are returned
            // unchanged.
            var roles = new RolesService(_dbFactory);
            return await roles.SaveRolePermissionsAsync(roleId, grantedKeys, actorUserId);
        }

        /// <summary>
        /// Returns every role, read through RolesService.GetAllAsync (the role picker of
        /// AssignRolesDialogViewModel looks this method up by name as its last fallback).
        /// </summary>
        public Task<List<Role>> GetAllRolesAsync() => new RolesService(_dbFactory).GetAllAsync();

        /// <summary>
        /// Returns the distinct set of permission categories for UI filters.
        /// </summary>
        public async Task<List<string>> GetCategoriesAsync()
        {
            using var db = _dbFactory();
            // Blank categories are dropped before trimming. Trimming before Distinct merges
            // "Sales" and " Sales" into one entry.
            return await db.Permissions.AsNoTracking()
                .Select(p => p.Category)
                .Where(c => !string.IsNullOrWhiteSpace(c))
                .Select(c => c.Trim())
                .Distinct()
                .OrderBy(c => c)
                .ToListAsync();
        }

        /// <summary>
        /// Returns the distinct set of permission actions for UI filters.
        /// </summary>
        public async Task<List<string>> GetActionsAsync()
        {
            using var db = _dbFactory();
            // Action values are cleaned the same way: blanks dropped, then trimmed, deduplicated
            // and sorted.
            return await db.Permissions.AsNoTracking()
                .Select(p => p.Action)
                .Where(a => !string.IsNullOrWhiteSpace(a))
                .Select(a => a.Trim())
                .Distinct()
                .OrderBy(a => a)
                .ToListAsync();
        }
    }

    /// <summary>Immutable projection used by view / matrix code.</summary>
    public sealed record PermissionDto(
        int Id,
        string Key,
        string DisplayName,
        string Category,
        string Action,
        bool IsBuiltin,
        bool IsActive);

    /// <summary>
    /// Blank Query, Category or Action values add no condition.
    /// </summary>
    public sealed class PermissionSearchFilter
    {
        public string? Query { get; set; }
        public string? Category { get; set; }
        public string? Action { get; set; }
        public bool OnlyActive { get; set; } = true;
    }
}
