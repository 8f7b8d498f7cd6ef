/*
 * Brings the access-control tables to a fixed built-in state each time SeedAsync runs. Catalog
 * permissions are inserted or corrected, six canonical roles are created, and any role matching a
 * canonical name, an alias or the Arabic display text is merged into one keeper row. Each role's
 * RolePermission rows are then synced to a fixed key list, with every permission going to sysadmin
 * and admin, and the sysadmin user is created or refreshed and linked to the sysadmin role. Every
 * write goes through SaveSafeAsync, which absorbs duplicate-key and concurrency failures by
 * dropping or refreshing tracked entries. The change tracker is cleared after most stages so that
 * each step re-reads current rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;

using IxreNor.Entities;
using IxreNor.Infrastructure.Auth;

namespace IxreNor.Infrastructure.Seed;

/// <summary>
/// Holds no state besides the semaphore. The helpers share the AppDbContext passed down from
/// SeedAsync and hand work to each other through its change tracker, so pending adds made by one
/// helper are written by a later SaveSafeAsync call.
/// </summary>
public static class InitialAuthSeeder
{
    /// <summary>
    /// Capacity 1 with an initial count of 1, so a second SeedAsync call in the same process waits
    /// until the first call releases it in its finally block. It does not coordinate separate
    /// processes; their races surface as database errors that SaveSafeAsync absorbs.
    /// </summary>
    private static readonly SemaphoreSlim _seedGate = new(1, 1);

    // ============================================================
    // Save helpers
    // ============================================================
    private static async Task<int> SaveSafeAsync(AppDbContext db, string stage)
    {
        // Returns the row count written, or 0 when a batch is given up. Every give-up path clears
        // the whole change tracker, so all pending changes are discarded, not just the failing
        // ones. A concurrency failure gets one refresh-and-retry. A unique-key failure naming the
        // Roles table gets its duplicate pending role inserts detached and one more try. Any other
        // error message containing duplicate or key wording is swallowed. Anything else is
        // rethrown.
        try
        {
            return await db.SaveChangesAsync();
        }
        catch (DbUpdateConcurrencyException ex)
        {
            // Row was changed/deleted by another process after it was loaded into the tracker.
            // Resolve each affected entry so the context no longer references stale data.
            if (!await ResolveConcurrencyAsync(db, ex))
            {
                // ResolveConcurrencyAsync returns false only when it could touch no entry, so a
                // retry would fail the same way.
                ClearTrackerSafe(db);
                return 0; // nothing to resolve
            }

            // A resolve can leave nothing pending, for example when every failing entry was an
            // Added row that has now been detached, so there is nothing left to retry.
            if (!db.ChangeTracker.HasChanges())
            {
                ClearTrackerSafe(db);
                return 0;
            }

            // This retry runs only once. Its own failures are handled by the catches below and are
            // never looped.
            try
            {
                return await db.SaveChangesAsync();
            }
            catch (DbUpdateConcurrencyException)
            {
                // Still stale after a resolve — give up this batch non-fatally.
                ClearTrackerSafe(db);
                return 0;
            }
            catch (DbUpdateException retryEx)
            {
                // A unique-key failure on the retry gets the same role-name cleanup and one
                // further attempt as the outer DbUpdateException handler.
                if (await ResolveDuplicateRoleNameConflictsAsync(db, retryEx))
                {
                    if (!db.ChangeTracker.HasChanges())
                    {
                        ClearTrackerSafe(db);
                        return 0;
                    }

                    try
                    {
                        return await db.SaveChangesAsync();
                    }
                    catch (DbUpdateException ex2) when (IsHarmlessSeederDbUpdate(ex2) || IsDuplicateRoleNameDbUpdate(ex2))
                    {
                        ClearTrackerSafe(db);
                        return 0;
                    }
                }

                if (IsHarmlessSeederDbUpdate(retryEx))
                {
                    ClearTrackerSafe(db);
                    return 0;
                }
                // Unrecognised update failures escape to SeedAsync and abort seeding. The
                // semaphore is still released by the finally block there.
                throw;
            }
        }
        catch (DbUpdateException dbEx)
        {
            // Duplicate-key / constraint races with a previous seeder run are harmless.
            // Duplicate role names should also not crash startup: the pending duplicate
            // role inserts are dropped and the existing rows are kept.
            if (await ResolveDuplicateRoleNameConflictsAsync(db, dbEx))
            {
                // The cleanup may have detached every pending insert, leaving nothing to save.
                if (!db.ChangeTracker.HasChanges())
                {
                    ClearTrackerSafe(db);
                    return 0;
                }

                try
                {
                    return await db.SaveChangesAsync();
                }
                catch (DbUpdateException ex2) when (IsHarmlessSeederDbUpdate(ex2) || IsDuplicateRoleNameDbUpdate(ex2))
                {
                    ClearTrackerSafe(db);
                    return 0;
                }
            }

            // Reached when the failure was not a role-name clash, or the cleanup detached nothing.
            if (IsHarmlessSeederDbUpdate(dbEx))
            {
                ClearTrackerSafe(db);
                return 0;
            }
            throw;
        }
    }

    private static bool IsHarmlessSeederDbUpdate(DbUpdateException ex)
    {
        // The provider's own error text usually sits in the inner exception, so it is preferred
        // and the outer message is only a fallback. The match is by substring and ignores case, so
        // it depends on the wording of the database error rather than on an error code.
        var msg = ex.InnerException?.Message ?? ex.Message ?? string.Empty;
        return msg.Contains("duplicate", StringComparison.OrdinalIgnoreCase) ||
               msg.Contains("PRIMARY KEY", StringComparison.OrdinalIgnoreCase) ||
               msg.Contains("UNIQUE KEY", StringComparison.OrdinalIgnoreCase) ||
               msg.Contains("Cannot insert duplicate key", StringComparison.OrdinalIgnoreCase) ||
               msg.Contains("Cannot insert duplicate", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsDuplicateRoleNameDbUpdate(DbUpdateException ex)
    {
        var msg = ex.InnerException?.Message ?? ex.Message ?? string.Empty;
        // Both parts must hold. The message has to name the role index or the dbo.Roles table, and
        // it must also contain "duplicate". A SQL Server message like "Cannot insert duplicate key
        // row in object 'dbo.Roles' with unique index 'IX_Roles_Name'" satisfies both.
        return (msg.Contains("IX_Roles_Name", StringComparison.OrdinalIgnoreCase) ||
                msg.Contains("dbo.Roles", StringComparison.OrdinalIgnoreCase)) &&
               msg.Contains("duplicate", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Detaches pending Role inserts that would clash on Name and returns true if any were
    /// detached. It only acts on Added entries; modified or existing roles are left alone, and it
    /// returns false when no role insert is pending.
    /// </summary>
    private static async Task<bool> ResolveDuplicateRoleNameConflictsAsync(AppDbContext db, DbUpdateException ex)
    {
        if (!IsDuplicateRoleNameDbUpdate(ex))
            return false;

        var touched = false;

        // Drop pending Role inserts whose Name is already used by another pending insert
        // or by a row that already exists in the database.
        var addedRoles = db.ChangeTracker.Entries<Role>()
            .Where(e => e != null && e.State == EntityState.Added)
            .ToList();

        if (addedRoles.Count == 0)
            return false;

        // First pass, within the batch: the first pending insert for each normalised name is kept
        // and later ones are detached. For example, pending "Lawyer" and " lawyer " both normalise
        // to "lawyer", so the second one is dropped.
        var seenAdded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in addedRoles)
        {
            var candidateName = NormalizeRoleLookupValue(entry.Entity?.Name);
            if (string.IsNullOrWhiteSpace(candidateName))
                continue;

            if (!seenAdded.Add(candidateName))
            {
                DetachSafe(entry);
                touched = true;
            }
        }

        // Second pass, against the database: all stored role names are read untracked and with
        // query filters ignored, then normalised, so filtered-out rows still count as taken.
        var existingRoleKeys = new HashSet<string>((await db.Roles
            .IgnoreQueryFilters()
            .AsNoTracking()
            .Select(r => r.Name)
            .ToListAsync())
            .Select(NormalizeRoleLookupValue)
            .Where(x => !string.IsNullOrWhiteSpace(x)),
            StringComparer.OrdinalIgnoreCase);

        // Added entries are re-read here because the first pass may have detached some. A name
        // already stored drops even the batch's first insert; for example, a stored "LAWYER"
        // removes the kept pending "Lawyer".
        foreach (var entry in db.ChangeTracker.Entries<Role>()
                     .Where(e => e != null && e.State == EntityState.Added)
                     .ToList())
        {
            var candidateName = NormalizeRoleLookupValue(entry.Entity?.Name);
            if (string.IsNullOrWhiteSpace(candidateName))
                continue;

            if (existingRoleKeys.Contains(candidateName))
            {
                DetachSafe(entry);
                touched = true;
            }
        }

        return touched;
    }

    /// <summary>
    /// The database always wins here. Added entries are dropped, entries whose row is gone are
    /// detached, and the rest take the current database values and become Unchanged, discarding
    /// their pending edits. It returns true if any entry was changed or detached.
    /// </summary>
    private static async Task<bool> ResolveConcurrencyAsync(AppDbContext db, DbUpdateConcurrencyException ex)
    {
        var touched = false;

        foreach (var entry in ex.Entries)
        {
            if (entry == null) continue;

            try
            {
                // If the entry is an Added row that lost the race, just drop it.
                if (entry.State == EntityState.Added)
                {
                    // An Added entry in a concurrency failure has no row to refresh from, so it is
                    // simply removed from the batch.
                    entry.State = EntityState.Detached;
                    touched = true;
                    continue;
                }

                // For any other state, refresh the entry from the database values;
                // detach it if the row no longer exists.
                var databaseValues = await entry.GetDatabaseValuesAsync();
                // Null means the row no longer exists in the database.
                if (databaseValues == null)
                {
                    entry.State = EntityState.Detached;
                    touched = true;
                    continue;
                }

                // Both original and current values must be reset: original values are what the
                // next UPDATE checks against, and current values hold the data that would be
                // written.
                entry.OriginalValues.SetValues(databaseValues);
                entry.CurrentValues.SetValues(databaseValues);
                entry.State = EntityState.Unchanged;
                touched = true;
            }
            catch
            {
                // Best-effort: force-detach so subsequent SaveChanges retries cleanly.
                try
                {
                    // Fallback for entries that could not be refreshed. Detaching still lets the
                    // retry proceed without them, and a failure to detach is ignored as well.
                    entry.State = EntityState.Detached;
                    touched = true;
                }
                catch
                {
                    // ignore
                }
            }
        }

        return touched;
    }

    /// <summary>
    /// Swallows any exception so the cleanup on error paths cannot itself throw and hide the
    /// original outcome.
    /// </summary>
    private static void ClearTrackerSafe(AppDbContext db)
    {
        try
        {
            db.ChangeTracker.Clear();
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Accepts null and ignores failures, so callers on error paths can detach without extra
    /// checks.
    /// </summary>
    private static void DetachSafe(EntityEntry? entry)
    {
        try
        {
            if (entry != null)
                entry.State = EntityState.Detached;
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Null or whitespace becomes an empty string; otherwise the value is trimmed and lower-cased
    /// invariantly. For example, "  SysAdmin " becomes "sysadmin". All role name and description
    /// comparisons in this class go through it.
    /// </summary>
    private static string NormalizeRoleLookupValue(string? value)
        => string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim().ToLowerInvariant();

    /// <summary>
    /// Loads every role into the tracker, so the returned Role is tracked and any edit to it is
    /// written by the next SaveChanges. Name matches against the canonical name or an alias take
    /// priority, an exact canonical name is preferred over an alias, and otherwise the first hit in
    /// load order wins. The Arabic description is tried only when no
    /// name matches.
    /// </summary>
    private static async Task<Role?> FindRoleByNameArabicOrAliasesAsync(
        AppDbContext db,
        string canonicalName,
        string arabicDisplay,
        IEnumerable<string>? altEnglishNames = null)
    {
        var normalizedCanonical = NormalizeRoleLookupValue(canonicalName);
        var normalizedArabic = NormalizeRoleLookupValue(arabicDisplay);

        var normalizedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrWhiteSpace(normalizedCanonical))
            normalizedNames.Add(normalizedCanonical);

        if (altEnglishNames != null)
        {
            foreach (var name in altEnglishNames)
            {
                var normalized = NormalizeRoleLookupValue(name);
                if (!string.IsNullOrWhiteSpace(normalized))
                    normalizedNames.Add(normalized);
            }
        }

        // Query filters are ignored so that existing builtin roles are always found
        // and never inserted a second time (IX_Roles_Name duplicate).
        var allRoles = await db.Roles.IgnoreQueryFilters().ToListAsync();

        // Roles stored under an alias, such as "administrator" for admin, are found here and later
        // renamed by NormalizeRoleAsync.
        var byName = allRoles.FirstOrDefault(r => NormalizeRoleLookupValue(r.Name) == normalizedCanonical)
            ?? allRoles.FirstOrDefault(r => normalizedNames.Contains(NormalizeRoleLookupValue(r.Name)));
        if (byName != null)
            return byName;

        // Fallback for a role renamed to something unknown but still carrying the Arabic display
        // text as its Description.
        return allRoles.FirstOrDefault(r => NormalizeRoleLookupValue(r.Description) == normalizedArabic);
    }

    /// <summary>
    /// Returns an existing matching role, or inserts one and reads it back so the caller gets a row
    /// with its database Id. It throws only if the role still cannot be found after the insert.
    /// </summary>
    private static async Task<Role> ReloadKeeperRoleOrCreateAsync(
        AppDbContext db,
        string canonicalName,
        string arabicDisplay,
        IEnumerable<string>? altEnglishNames,
        string stage)
    {
        var keeper = await FindRoleByNameArabicOrAliasesAsync(db, canonicalName, arabicDisplay, altEnglishNames);
        if (keeper != null)
            return keeper;

        var created = new Role
        {
            Name = canonicalName,
            Description = arabicDisplay,
            IsBuiltin = true,
            IsActive = true,
            CreatedAt = DateTime.UtcNow
        };

        await db.Roles.AddAsync(created);
        await SaveSafeAsync(db, $"Recreate keeper role '{canonicalName}' {stage}");

        // SaveSafeAsync may have swallowed a duplicate error and kept another process's row.
        // Clearing the tracker and searching again returns whichever row actually exists.
        ClearTrackerSafe(db);

        keeper = await FindRoleByNameArabicOrAliasesAsync(db, canonicalName, arabicDisplay, altEnglishNames);
        if (keeper == null)
            throw new InvalidOperationException($"[InitialAuthSeeder] Failed to reload keeper role '{canonicalName}' {stage}.");

        return keeper;
    }

    /// <summary>
    /// Same lookup without aliases: only the exact canonical name or the Arabic description
    /// matches.
    /// </summary>
    private static async Task<Role?> FindRoleByNameOrArabicAsync(AppDbContext db, string canonicalName, string arabicDisplay)
    {
        return await FindRoleByNameArabicOrAliasesAsync(db, canonicalName, arabicDisplay, null);
    }

    /// <summary>
    /// Matches on username or email, so a user that kept one of them but changed the other is still
    /// found and updated rather than duplicated. Query filters are ignored and the result is
    /// tracked, so edits to it are saved.
    /// </summary>
    private static async Task<User?> FindSysAdminUserAsync(AppDbContext db, string username, string email)
    {
        return await db.Users
            .IgnoreQueryFilters()
            .FirstOrDefaultAsync(u => u.Username == username || u.Email == email);
    }

    // ============================================================
    // Seed user <-> role links safely
    // ============================================================
    private static async Task EnsureUserRoleLinkAsync(AppDbContext db, int userId, int roleId, string stage)
    {
        // Non-positive Ids mean an unsaved or missing entity, and nothing is linked. Otherwise the
        // link is added only if it is neither pending in the context nor stored, and it is saved
        // at once.
        if (userId <= 0 || roleId <= 0)
            return;

        // Local reflects entities the tracker already knows about; detecting changes first keeps
        // the pending-link check in step with entities changed since they were last tracked.
        db.ChangeTracker.DetectChanges();

        var local = db.UserRoles.Local.Any(ur => ur.UserId == userId && ur.RoleId == roleId);
        if (local)
            return;

        // Checked untracked so that reading the link does not attach a second instance of a row
        // that might be added below.
        var existsInDb = await db.UserRoles
            .AsNoTracking()
            .AnyAsync(ur => ur.UserId == userId && ur.RoleId == roleId);

        if (existsInDb)
            return;

        await db.UserRoles.AddAsync(new UserRole { UserId = userId, RoleId = roleId });
        await SaveSafeAsync(db, stage);
    }

    // ============================================================
    // Role normalization + merge duplicates
    // ============================================================
    private static async Task NormalizeRoleAsync(AppDbContext db, string canonicalName, string arabicDisplay, IEnumerable<string> altEnglishNames)
    {
        // Ensures one builtin, active Role row carries the canonical name and exact Arabic
        // description, then merges every other role matching that name, an alias or the
        // description into it. User and permission links are moved across before the duplicates
        // are deleted. The tracker is cleared on exit.
        var altSet = new HashSet<string>(altEnglishNames ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        var normalizedCanonical = NormalizeRoleLookupValue(canonicalName);
        var normalizedArabic = NormalizeRoleLookupValue(arabicDisplay);
        var normalizedAltSet = new HashSet<string>(altSet.Select(NormalizeRoleLookupValue).Where(x => !string.IsNullOrWhiteSpace(x)), StringComparer.OrdinalIgnoreCase);

        // May return a role found only through an alias or its description; the checks below
        // rename and repair it in place.
        var keeper = await FindRoleByNameArabicOrAliasesAsync(db, canonicalName, arabicDisplay, altSet);

        if (keeper == null)
        {
            keeper = new Role
            {
                Name = canonicalName,
                Description = arabicDisplay,
                IsBuiltin = true,
                IsActive = true,
                CreatedAt = DateTime.UtcNow
            };
            await db.Roles.AddAsync(keeper);
            await SaveSafeAsync(db, $"Create role '{canonicalName}'");

            // Reload to pick up the newly inserted keeper with its assigned Id.
            ClearTrackerSafe(db);
            keeper = await ReloadKeeperRoleOrCreateAsync(db, canonicalName, arabicDisplay, altSet, "after creation");
        }

        var keeperChanged = false;
        // The name compare ignores case, so a stored "Lawyer" is left as is for lawyer. An alias
        // hit like "lawyer.primary" is renamed to "lawyer".
        if (!string.Equals(keeper.Name, canonicalName, StringComparison.OrdinalIgnoreCase))
        {
            keeper.Name = canonicalName;
            keeperChanged = true;
        }

        // The description compare is ordinal, so any difference in the Arabic text, even in
        // diacritics, is overwritten with the given display value.
        if (!string.Equals(keeper.Description ?? string.Empty, arabicDisplay, StringComparison.Ordinal))
        {
            keeper.Description = arabicDisplay;
            keeperChanged = true;
        }

        if (!keeper.IsBuiltin)
        {
            keeper.IsBuiltin = true;
            keeperChanged = true;
        }

        if (!keeper.IsActive)
        {
            keeper.IsActive = true;
            keeperChanged = true;
        }

        if (keeperChanged)
        {
            await SaveSafeAsync(db, $"Normalize role '{canonicalName}' base");

            // Reload after writing so the context is no longer holding a stale keeper.
            ClearTrackerSafe(db);
            keeper = await ReloadKeeperRoleOrCreateAsync(db, canonicalName, arabicDisplay, altSet, "after base normalization");
        }

        // All roles are read fresh and untracked, and the keeper's own Id is excluded. A role that
        // matches only by description, for example a differently named row with the same Arabic
        // text, is still treated as a duplicate.
        var dupRoles = (await db.Roles
                .IgnoreQueryFilters()
                .AsNoTracking()
                .ToListAsync())
            .Where(rr =>
                rr.Id != keeper.Id &&
                (
                    NormalizeRoleLookupValue(rr.Description) == normalizedArabic ||
                    NormalizeRoleLookupValue(rr.Name) == normalizedCanonical ||
                    normalizedAltSet.Contains(NormalizeRoleLookupValue(rr.Name))
                ))
            .ToList();

        if (dupRoles.Count == 0) return;

        // Links are copied to the keeper before the duplicate's own rows are deleted. Each
        // duplicate's links are compared with the keeper's stored links, and user links also with
        // pending ones, so copies already present are skipped.
        foreach (var dup in dupRoles)
        {
            // Move user-role links (AsNoTracking prevents stale conflicts)
            var dupUserRoles = await db.UserRoles
                .AsNoTracking()
                .Where(ur => ur.RoleId == dup.Id)
                .ToListAsync();

            if (dupUserRoles.Count > 0)
            {
                var existingUserIds = await db.UserRoles
                    .AsNoTracking()
                    .Where(ur => ur.RoleId == keeper.Id)
                    .Select(ur => ur.UserId)
                    .ToListAsync();

                var existingSet = existingUserIds.ToHashSet();
                // Pending user links for the keeper, including those added for an earlier
                // duplicate in this loop, also count as existing, so a user shared by two
                // duplicates is linked only once.
                foreach (var es in db.UserRoles.Local.Where(ur => ur.RoleId == keeper.Id))
                    existingSet.Add(es.UserId);

                foreach (var ur in dupUserRoles)
                {
                    if (!existingSet.Add(ur.UserId)) continue;
                    await db.UserRoles.AddAsync(new UserRole { UserId = ur.UserId, RoleId = keeper.Id });
                }
            }

            // Move permissions safely
            var dupPermIds = await db.RolePermissions
                .AsNoTracking()
                .Where(rp => rp.RoleId == dup.Id)
                .Select(rp => rp.PermissionId)
                .ToListAsync();

            if (dupPermIds.Count > 0)
            {
                var keeperPermIds = await db.RolePermissions
                    .AsNoTracking()
                    .Where(rp => rp.RoleId == keeper.Id)
                    .Select(rp => rp.PermissionId)
                    .ToListAsync();

                var keeperSet = keeperPermIds.ToHashSet();
                var toAdd = dupPermIds
                    .Where(id => !keeperSet.Contains(id))
                    .Select(id => new RolePermission { RoleId = keeper.Id, PermissionId = id })
                    .ToList();

                if (toAdd.Count > 0)
                    await db.RolePermissions.AddRangeAsync(toAdd);
            }

            // These deletes run against the database immediately, not at SaveChanges. Dependent
            // RolePermission and UserRole rows go first and the Role row last, after the copies
            // made above are saved; if that save is given up, the duplicate is kept.
            if (db.ChangeTracker.HasChanges() && await SaveSafeAsync(db, $"Normalize role '{canonicalName}' merge") == 0)
                continue;
            await db.RolePermissions.Where(rp => rp.RoleId == dup.Id).ExecuteDeleteAsync();
            await db.UserRoles.Where(ur => ur.RoleId == dup.Id).ExecuteDeleteAsync();
            await db.Roles.Where(r => r.Id == dup.Id).ExecuteDeleteAsync();
        }

        // Writes any copied user and permission links still pending.
        await SaveSafeAsync(db, $"Normalize role '{canonicalName}' merge");

        // Detach everything so later steps start from fresh data.
        ClearTrackerSafe(db);
    }

    // ============================================================
    // SyncRolePermissions safely
    // ============================================================
    internal static async Task SyncRolePermissionsAsync(AppDbContext ctx, int roleId, IEnumerable<int> mustHavePermIds)
    {
        // Makes the role's stored permission set equal the desired Ids. Removals are executed
        // against the database immediately, but additions are only added to the tracker, so the
        // caller must save afterwards. For example, current {1,2,3} and desired {2,3,4} delete 1
        // now and leave 4 pending. An empty desired list removes every permission from the role.
        var current = await ctx.RolePermissions
            .AsNoTracking()
            .Where(rp => rp.RoleId == roleId)
            .Select(rp => rp.PermissionId)
            .Distinct()
            .ToListAsync();

        // Repeated Ids in the input collapse here, so a permission is never queued twice for the
        // same role within one call.
        var desired = mustHavePermIds.Distinct().ToHashSet();

        var toRemove = current.Where(id => !desired.Contains(id)).ToList();
        var toAdd = desired
            .Where(id => !current.Contains(id))
            .Select(id => new RolePermission { RoleId = roleId, PermissionId = id })
            .ToList();

        if (toRemove.Count > 0)
        {
            await ctx.RolePermissions
                .Where(rp => rp.RoleId == roleId && toRemove.Contains(rp.PermissionId))
                .ExecuteDeleteAsync();
        }

        if (toAdd.Count > 0)
        {
            await ctx.RolePermissions.AddRangeAsync(toAdd);
        }
    }

    /// <summary>
    /// The only entry point. Steps run in a fixed order: permissions, role creation, role merge,
    /// role permissions, the sysadmin user, then the user-role link. Each later step looks up by
    /// key or name what the earlier steps wrote. Failures that SaveSafeAsync does not absorb
    /// propagate to the caller.
    /// </summary>
    public static async Task SeedAsync(AppDbContext db)
    {
        // Waits without a timeout. The matching release is in the finally block, so an exception
        // in any step does not leave the gate closed.
        await _seedGate.WaitAsync();
        try
        {
            // 1) Seed Permissions from PermissionCatalog
            var existingPerms = await db.Permissions
                .AsNoTracking()
                .ToListAsync();

            // Defensive dedupe: guards against a unique-index-less table that may already
            // contain duplicate Key rows. First() is stable and deterministic.
            var existingPermsByKey = existingPerms
                .GroupBy(p => p.Key, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            var catalogPerms = PermissionCatalog.GetBuiltinPermissions();

            var permAdded = 0;
            var permUpdated = 0;

            foreach (var p in catalogPerms)
            {
                // The existence test ignores case because of the dictionary's comparer. The
                // tracked reload below uses an equality the database evaluates, so the two checks
                // may not agree on case.
                if (existingPermsByKey.TryGetValue(p.Key, out _))
                {
                    var changed = false;

                    // Load a tracked instance so the updates below are saved.
                    var existing = await db.Permissions.FirstOrDefaultAsync(x => x.Key == p.Key);
                    // If the tracked lookup returns nothing even though the snapshot had the key,
                    // the catalog entry is inserted as a new row.
                    if (existing == null)
                    {
                        await db.Permissions.AddAsync(new Permission
                        {
                            Key = p.Key,
                            Category = p.Category,
                            Action = p.Action,
                            DisplayName = p.DisplayName,
                            Description = p.Description,
                            IsBuiltin = true,
                            IsActive = true,
                            CreatedAt = DateTime.UtcNow
                        });

                        permAdded++;
                        continue;
                    }

                    if (!string.Equals(existing.Category, p.Category, StringComparison.Ordinal))
                    {
                        existing.Category = p.Category;
                        changed = true;
                    }

                    if (!string.Equals(existing.Action, p.Action, StringComparison.Ordinal))
                    {
                        existing.Action = p.Action;
                        changed = true;
                    }

                    if (!string.Equals(existing.DisplayName, p.DisplayName, StringComparison.Ordinal))
                    {
                        existing.DisplayName = p.DisplayName;
                        changed = true;
                    }

                    // Null and empty descriptions are treated as equal, so a null is not rewritten
                    // to an empty string or the other way around.
                    if (!string.Equals(existing.Description ?? string.Empty, p.Description ?? string.Empty, StringComparison.Ordinal))
                    {
                        existing.Description = p.Description;
                        changed = true;
                    }

                    if (!existing.IsBuiltin)
                    {
                        existing.IsBuiltin = true;
                        changed = true;
                    }

                    if (!existing.IsActive)
                    {
                        existing.IsActive = true;
                        changed = true;
                    }

                    if (changed)
                        permUpdated++;
                }
                else
                {
                    await db.Permissions.AddAsync(new Permission
                    {
                        Key = p.Key,
                        Category = p.Category,
                        Action = p.Action,
                        DisplayName = p.DisplayName,
                        Description = p.Description,
                        IsBuiltin = true,
                        IsActive = true,
                        CreatedAt = DateTime.UtcNow
                    });

                    permAdded++;
                }
            }

            // Both inserts and in-place edits of tracked rows are saved in this single batch.
            // Nothing is written when the catalog already matches.
            if (permAdded > 0 || permUpdated > 0)
            {
                await SaveSafeAsync(db, "Permissions Upsert");
                ClearTrackerSafe(db);
            }

            // 2) Seed Roles
            var roleSeed = new[]
            {
                (Name: "sysadmin", ArDisplay: "صلاحيات كاملة (نظام)"),
                (Name: "admin", ArDisplay: "مدير النظام"),
                (Name: "lawyer", ArDisplay: "محامٍ"),
                (Name: "team_manager", ArDisplay: "مدير فريق"),
                (Name: "accountant", ArDisplay: "محاسب"),
                (Name: "reception", ArDisplay: "موظف استقبال")
            };

            var allRolesForSeed = await db.Roles
                .IgnoreQueryFilters()
                .AsNoTracking()
                .ToListAsync();

            // Defensive dedupe: guards against duplicate Name rows already in the DB.
            var rolesByName = allRolesForSeed
                .GroupBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            var roleAdded = 0;
            foreach (var (name, arDisplay) in roleSeed)
            {
                // The lookup ignores case, so a stored "Admin" counts as present for admin and is
                // not inserted again; NormalizeRoleAsync fixes its casing later only if the name
                // differs by more than case.
                if (rolesByName.ContainsKey(name)) continue;

                await db.Roles.AddAsync(new Role
                {
                    Name = name,
                    Description = arDisplay,
                    IsBuiltin = true,
                    IsActive = true,
                    CreatedAt = DateTime.UtcNow
                });
                roleAdded++;
            }

            if (roleAdded > 0)
            {
                await SaveSafeAsync(db, "Add Roles");
                ClearTrackerSafe(db);

                allRolesForSeed = await db.Roles
                    .IgnoreQueryFilters()
                    .AsNoTracking()
                    .ToListAsync();

                rolesByName = allRolesForSeed
                    .GroupBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            }

            // 2.1) Normalize / Merge duplicates by Arabic display or English alias
            foreach (var (name, arDisplay) in roleSeed)
            {
                // Aliases that belong to each canonical role. Rows with these names are merged
                // into the canonical role's keeper, and an unknown name gets no aliases.
                var altNames = name switch
                {
                    "lawyer" => new[] { "lawyer.primary", "lawyer.associate", "Lawyer", "Lawyer.Primary", "Lawyer.Associate" },
                    "team_manager" => new[] { "team.manager", "manager.team", "team-lead", "teamlead", "manager" },
                    "accountant" => new[] { "account", "accounts", "accounting", "Accountant" },
                    "admin" => new[] { "administrator", "Admin" },
                    "sysadmin" => new[] { "system", "root", "sys_root", "sys-root", "SysAdmin" },
                    "reception" => new[] { "Reception", "receptionist", "frontdesk", "front_desk", "FrontDesk" },
                    _ => Array.Empty<string>()
                };

                // Runs sequentially per role, and each call clears the tracker, so one role's
                // merge never sees another role's pending changes.
                await NormalizeRoleAsync(db, name, arDisplay, altNames);
            }

            // Detach everything loaded by the NormalizeRoleAsync calls so we don't
            // carry stale Role / RolePermission instances into the role-to-permission
            // sync below — that path reloads fresh data.
            ClearTrackerSafe(db);

            // 3) Role → Permissions mapping
            var roleToPerms = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
            {
                ["admin"] = Array.Empty<string>(),
                ["team_manager"] = new[] { "Customers.View", "Cases.View" },
                ["lawyer"] = new[]
                {
                    "Customers.View",

                    // Finance
                    "Finance.Receipts.View",
                    "Finance.Payments.View",

                    // PowersOfAttorney
                    "PowersOfAttorney.View", "PowersOfAttorney.Add", "PowersOfAttorney.Edit", "PowersOfAttorney.Delete", "PowersOfAttorney.Export",

                    // Cases
                    "Cases.View", "Cases.Add", "Cases.Edit", "Cases.Delete", "Cases.Export",

                    // Contracts
                    "Contracts.View", "Contracts.Add", "Contracts.Edit", "Contracts.Delete", "Contracts.Export"
                },
                ["accountant"] = new[]
                {
                    // Finance
                    "Finance.Receipts.View",
                    "Finance.Payments.View",
                    "Finance.Payments.Edit",

                    // approval/post finance
                    "Finance.Payments.Post",
                    "Reports.Finance.View",
                    "Reports.Finance.Export",

                    // payroll runs
                    "PayrollRuns.View", "PayrollRuns.Create", "PayrollRuns.Update", "PayrollRuns.Post", "PayrollRuns.Unpost", "PayrollRuns.Delete",
                    "PayrollRuns.ViewLines", "PayrollRuns.GenerateLines", "PayrollRuns.AddLine", "PayrollRuns.EditLine", "PayrollRuns.DeleteLine", "PayrollRuns.Export"
                },
                ["reception"] = new[] { "Customers.View" }
            };

            // 4) Refresh cache after normalize
            var permKey2Id = (await db.Permissions
                .AsNoTracking()
                .ToListAsync())
                .GroupBy(p => p.Key, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().Id, StringComparer.OrdinalIgnoreCase);

            allRolesForSeed = await db.Roles
                .IgnoreQueryFilters()
                .AsNoTracking()
                .ToListAsync();

            rolesByName = allRolesForSeed
                .GroupBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            // sysadmin gets all permissions
            if (rolesByName.TryGetValue("sysadmin", out var sysAdminRole))
            {
                // Reads every permission Id, including those added in step 1, so the role ends up
                // with exactly the full set.
                var allIds = await db.Permissions.AsNoTracking().Select(p => p.Id).ToListAsync();
                await SyncRolePermissionsAsync(db, sysAdminRole.Id, allIds);
            }

            // admin gets all permissions as well
            if (rolesByName.TryGetValue("admin", out var adminRole))
            {
                var allIds = await db.Permissions.AsNoTracking().Select(p => p.Id).ToListAsync();
                await SyncRolePermissionsAsync(db, adminRole.Id, allIds);
            }

            // Other roles
            foreach (var kv in roleToPerms)
            {
                var roleName = kv.Key;
                // Admin was already given every permission above. Its empty list here must be
                // skipped, or it would strip them all.
                if (roleName.Equals("admin", StringComparison.OrdinalIgnoreCase))
                    continue;

                if (!rolesByName.TryGetValue(roleName, out var role))
                    continue;

                // Keys not in the Permissions table are dropped silently. For example, if
                // "Cases.Export" has no row, the lawyer role gets the other keys and loses any
                // stored link to a missing key.
                var ids = kv.Value
                    .Where(permKey2Id.ContainsKey)
                    .Select(k => permKey2Id[k])
                    .ToList();

                await SyncRolePermissionsAsync(db, role.Id, ids);
            }

            // Saves the pending RolePermission inserts queued by every SyncRolePermissionsAsync
            // call above. Their removals were already executed directly.
            await SaveSafeAsync(db, "Sync Role-Permissions");
            ClearTrackerSafe(db);

            // 5) Seed sysadmin user
            const string sysAdminUsername = "sysadmin";
            const string sysAdminEmail = "sysadmin@local";
            const string sysAdminFullName = "System Admin";

            // Hashed on every run, and the resulting hash and salt are written below whether the
            // user is new or existing, so the stored sysadmin password is reset at each startup.
            PasswordHasher.HashPassword("<SYSADMIN_PASSWORD>", out var saltBytes, out var hashBytes);

            // Looked up by username or email, so an account that kept either one is refreshed
            // instead of a second system user being created.
            var sysUser = await FindSysAdminUserAsync(db, sysAdminUsername, sysAdminEmail);

            if (sysUser == null)
            {
                var user = new User
                {
                    Username = sysAdminUsername,
                    FullName = sysAdminFullName,
                    Email = sysAdminEmail,
                    Phone = "",
                    IsActive = true,
                    IsSystem = true,
                    CreatedAt = DateTime.UtcNow,
                    PasswordHash = hashBytes,
                    Salt = saltBytes
                };

                // Guard against a race with another seeder run: the insert may fail with
                // a unique-key error. If so, reload the winner and update it instead of failing startup.
                try
                {
                    // SaveSafeAsync already absorbs duplicate-key errors by dropping the insert
                    // and returning 0, so this catch only sees failures it rethrows.
                    await db.Users.AddAsync(user);
                    await SaveSafeAsync(db, "Create sysadmin user");
                    // This instance may not have been written if the insert was dropped; the
                    // reload after the final clear replaces it with the stored row.
                    sysUser = user;
                }
                catch (DbUpdateException dbex)
                {
                    // Detaching the failed user and clearing the tracker lets the winning row be
                    // loaded without clashing with the unsaved one.
                    DetachSafe(db.Entry(user));
                    ClearTrackerSafe(db);

                    sysUser = await FindSysAdminUserAsync(db, sysAdminUsername, sysAdminEmail);
                    // Rethrows the original exception with its stack trace when no competing row
                    // exists to update.
                    if (sysUser == null) ExceptionDispatchInfo.Capture(dbex).Throw();

                    sysUser.PasswordHash = hashBytes;
                    sysUser.Salt = saltBytes;
                    sysUser.IsActive = true;
                    sysUser.IsSystem = true;
                    // Name and email are filled in only when blank, so values already set on the
                    // stored account are kept; password, salt and flags are always overwritten.
                    sysUser.FullName = string.IsNullOrWhiteSpace(sysUser.FullName) ? sysAdminFullName : sysUser.FullName;
                    sysUser.Email = string.IsNullOrWhiteSpace(sysUser.Email) ? sysAdminEmail : sysUser.Email;
                    if (string.IsNullOrWhiteSpace(sysUser.Phone)) sysUser.Phone = "";

                    await SaveSafeAsync(db, "Update existing sysadmin after duplicate");
                }
            }
            else
            {
                sysUser.PasswordHash = hashBytes;
                sysUser.Salt = saltBytes;
                sysUser.IsActive = true;
                sysUser.IsSystem = true;
                sysUser.FullName = string.IsNullOrWhiteSpace(sysUser.FullName) ? sysAdminFullName : sysUser.FullName;
                sysUser.Email = string.IsNullOrWhiteSpace(sysUser.Email) ? sysAdminEmail : sysUser.Email;
                if (string.IsNullOrWhiteSpace(sysUser.Phone)) sysUser.Phone = "";

                await SaveSafeAsync(db, "Update sysadmin user");
            }

            // The tracker is cleared and the user is read again so that linking uses the stored
            // row and its database Id, even if an insert was dropped above.
            ClearTrackerSafe(db);

            // Reload to ensure we have a valid user instance for linking
            sysUser = await FindSysAdminUserAsync(db, sysAdminUsername, sysAdminEmail);

            // 6) Ensure sysadmin user has sysadmin role
            var sysAdminRoleForLink = await FindRoleByNameOrArabicAsync(db, "sysadmin", "صلاحيات كاملة (نظام)");

            // If either lookup finds nothing, no link is made and seeding ends without error.
            if (sysUser != null && sysAdminRoleForLink != null)
            {
                await EnsureUserRoleLinkAsync(db, sysUser.Id, sysAdminRoleForLink.Id, "Link sysadmin to role");
            }
        }
        finally
        {
            _seedGate.Release();
        }
    }

    /// <summary>
    /// Constant names equal to the canonical role names used in the seed table.
    /// </summary>
    internal static class Roles
    {
        public const string SysAdmin = "sysadmin";
        public const string Admin = "admin";
        public const string Lawyer = "lawyer";
        public const string TeamManager = "team_manager";
        public const string Accountant = "accountant";
        public const string Reception = "reception";
    }
}
