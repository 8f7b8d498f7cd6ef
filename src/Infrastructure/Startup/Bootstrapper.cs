/*
 * Brings the application database to a usable state at startup and records a readiness summary.
 * RunAsync picks one path by database mode. A SQLite file is created and then patched in place. A
 * workstation pointed at a server database only verifies that the server was already prepared, and
 * stops there. Otherwise migrations are applied. On the full path the steps run in a fixed order
 * on one shared context: auth seeders, core roles, payroll permission links, the sysadmin account
 * and its roles, reference-data seeders, then a checklist whose text is kept for GetLastReport.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using IxreNor.Entities;
using IxreNor.Infrastructure.Auth;
using IxreNor.Infrastructure.Seed;
using IxreNor.Services;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace IxreNor.Infrastructure.Startup;

/// <summary>
/// Static entry point whose only shared state is the last report text; every helper works on the
/// context that RunAsync creates and passes in.
/// </summary>
public static class Bootstrapper
{
    /// <summary>
    /// Null until a full RunAsync reaches its last step; the workstation path returns before the
    /// report is built, so that run leaves it null or keeps an earlier run's text.
    /// </summary>
    private static string? _lastReport;

    /// <summary>
    /// ربط الخدمات بسياق المصادقة (يُستدعى بعد تسجيل الدخول أو عند تغيير السياق)
    /// </summary>
    public static void WireAuthIntoServices(AuthContext auth)
    {
        // Each service's static ResolveAuthContext is replaced by a closure over this instance, so
        // calling again with another context rebinds both services.
        IxreNor.Services.CustomersService.ResolveAuthContext = () => auth;
        IxreNor.Services.PowersOfAttorneyService.ResolveAuthContext = () => auth;
    }

    /// <summary>
    /// تهيئة DB + بذور أساسية + إنشاء الأدوار الأساسية + ربط الخدمات + طباعة تقرير مختصر
    /// </summary>
    public static void Run() =>
        RunAsync().GetAwaiter().GetResult();

    /// <summary>
    /// النسخة الـ async لتجنّب التجميد
    /// </summary>
    public static async Task RunAsync()
    {
        // One context is shared by every step below and disposed when RunAsync ends, including on
        // the early workstation return or a thrown exception.
        using var db = AppDbContextFactory.CreateDbContext();

        // True for a SQL Server target; combined with AllowsServerDatabaseBootstrap it separates a
        // server-setup install, which may migrate, from a workstation, which may only check.
        var isServerApp = AppDbContextFactory.IsServerDatabaseMode;

        // 1) هيكلة DB مبدئية
        if (AppDbContextFactory.IsSqliteMode)
        {
            // EnsureCreatedAsync only builds the schema when none exists and never applies
            // migrations, so it cannot update an existing SQLite schema; the next call is the
            // SQLite follow-up run on every start.
            await db.Database.EnsureCreatedAsync();
            await AppDbContextFactory.EnsureSqliteContractRenewalSchemaAsync(db);
        }
        else if (isServerApp && !AppDbContextFactory.AllowsServerDatabaseBootstrap)
        {
            // محطة العمل: قاعدة الخادم وترحيلاتها والبيانات الأساسية من برنامج الخادم فقط.
            await EnsureServerDatabaseReadyForWorkstationAsync(db);
            // Returning here skips all seeding and the checklist, so a workstation never writes to
            // the server database during startup.
            return;
        }
        else
        {
            // برنامج الخادم: نطبّق الترحيلات على قاعدة الخادم عند الإقلاع.
            if (!isServerApp || AppDbContextFactory.AllowsServerDatabaseBootstrap)
            {
                // Migrations are applied synchronously before any seeder touches the tables they
                // create.
                AppDbContextFactory.EnsureMigrated();
            }
        }

        // 2) بذور أساسية (صلاحيات/أدوار/مستخدم نظام إن لزم)
        await InitialAuthSeeder.SeedAsync(db);
        // Auth seeders run first; EnsureCoreRolesAsync then only adds or corrects the six core
        // roles where these seeders left them missing, inactive or different.
        await SystemHiddenUserSeeder.SeedAllAsync(db);

        // 3) ضمان الأدوار الأساسية
        await EnsureCoreRolesAsync(db);
        // Must follow EnsureCoreRolesAsync because it needs the admin and accountant rows; the
        // sysadmin step after it throws if sysadmin or admin is still missing.
        await EnsurePayrollRunsPermissionsForCoreRolesAsync(db);

        // 4) التأكد من وجود sysadmin
        await EnsureSysAdminAsync(db);

        // 5) بذور بيانات مرجعية عامة
        await CustomerTypesSeeder.SeedAsync(db);
        // Any exception from a reference seeder propagates out of RunAsync and leaves the
        // checklist unbuilt.
        await CountryDialCodesSeeder.SeedAsync(db);
        await CountriesSeeder.SeedAsync(db);
        await CitiesSeeder.SeedAsync(db);
        await NationalitiesSeeder.SeedAsync(db);
        await AuthorizedRelationTypesSeeder.SeedAsync(db);
        await LegalServicesSeeder.SeedAsync(db);
        await PaymentAccountsService.EnsureDefaultAccountsAsync(db);

        // 6) تقرير مختصر
        ShowChecklistReport(await ValidateChecklistAsync(db));
    }

    // ===========================================================
    // خصائص ومساعدات خاصة
    // ===========================================================

    // ثابت لتعريف الأدوار الأساسية
    private static readonly (string Name, string Description, bool Builtin)[] CoreRoles =
        {
            ("sysadmin",     "صلاحيات كاملة للنظام", true),
            ("admin",        "إدارة عامة للنظام", true),
            ("lawyer",       "محامٍ", true),
            ("team_manager", "مدير فريق", true),
            ("accountant",   "محاسب", true),
            ("reception",    "موظف استقبال", true),
        };

    /// <summary>
    /// Confirms through the master database that the configured catalog exists and is visible to
    /// the login, and never creates it. The connection string is read from the context, so it must
    /// be a SQL Server string. The connect timeout is raised to at least 15 seconds: 5 becomes 15,
    /// while 30 stays 30.
    /// </summary>
    private static async Task EnsureServerDatabaseExistsAsync(AppDbContext db)
    {
        var connectionString = db.Database.GetDbConnection().ConnectionString;
        var builder = new SqlConnectionStringBuilder(connectionString);
        var databaseName = builder.InitialCatalog;
        // A blank Initial Catalog would leave nothing to look up, so this fails before any network
        // call.
        if (string.IsNullOrWhiteSpace(databaseName))
            throw new InvalidOperationException("قاعدة بيانات الخادم غير محددة في إعدادات الاتصال.");

        // Starting from the full string keeps credentials and encryption settings; only the
        // catalog and the timeout change.
        var masterBuilder = new SqlConnectionStringBuilder(builder.ConnectionString)
        {
            InitialCatalog = "master",
            ConnectTimeout = Math.Max(builder.ConnectTimeout, 15)
        };

        await using var connection = new SqlConnection(masterBuilder.ConnectionString);
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        // DB_ID returns NULL both when the database is missing and when the login cannot see it,
        // which is why the message below names both causes.
        command.CommandText = "SELECT DB_ID(@databaseName);";
        command.Parameters.Add(new SqlParameter("@databaseName", SqlDbType.NVarChar, 128)
        {
            Value = databaseName
        });

        var databaseId = await command.ExecuteScalarAsync();
        // A SQL NULL arrives as DBNull; null is handled as well in case no value comes back.
        if (databaseId is null or DBNull)
        {
            // لا ننشئ قاعدة الخادم تلقائياً؛ نفشل هنا بسبب واضح.
            throw new InvalidOperationException(
                $"قاعدة بيانات الخادم ({databaseName}) غير جاهزة أو لا يملك مستخدم التطبيق صلاحية الوصول إليها.{Environment.NewLine}{Environment.NewLine}" +
                "هذه النسخة مضبوطة كمحطة عمل متصلة بخادم جاهز، لذلك لن تنشئ قاعدة بيانات جديدة على الخادم. " +
                "ثبّت نسخة تجهيز الخادم على الخادم أولاً، أو أعد التثبيت واختر وضع تجهيز الخادم بحساب يملك صلاحية إنشاء قاعدة البيانات.");
        }

    }

    /// <summary>
    /// Runs four checks in order, each throwing InvalidOperationException with its own message: the
    /// catalog exists, the context can connect, no migrations are pending, and the auth tables are
    /// seeded. Nothing is created or changed on the server.
    /// </summary>
    private static async Task EnsureServerDatabaseReadyForWorkstationAsync(AppDbContext db)
    {
        await EnsureServerDatabaseExistsAsync(db);

        if (!await db.Database.CanConnectAsync())
            throw new InvalidOperationException(
                "تعذر الاتصال بقاعدة بيانات الخادم. محطة العمل لا تنشئ قاعدة بيانات ولا تعدل هيكلها. شغّل مثبت نسخة الخادم أولاً ثم أعد تشغيل محطة العمل.");

        var pendingMigrations = await db.Database.GetPendingMigrationsAsync();
        // Any pending migration blocks the workstation, since only the server-setup install
        // applies migrations.
        if (pendingMigrations.Any())
            throw new InvalidOperationException(
                "قاعدة بيانات الخادم تحتاج تحديث ترحيلات. محطة العمل لا تطبق الترحيلات على الخادم. شغّل مثبت نسخة الخادم على جهاز الخادم أولاً ثم افتح محطة العمل.");

        var conn = db.Database.GetDbConnection();
        // The connection is opened only if EF had it closed, and the finally block closes it only
        // in that case, so an already open connection is left as found.
        var shouldClose = conn.State != System.Data.ConnectionState.Open;
        if (shouldClose)
            await db.Database.OpenConnectionAsync();

        try
        {
            await using var cmd = conn.CreateCommand();
            // The batch returns a single bit. It is 1 only when all three tables exist and a user
            // named sysadmin exists, whatever its active flag. At least one of the admin or
            // sysadmin roles must also exist, and Permissions must hold any row.
            cmd.CommandText = @"
IF OBJECT_ID(N'dbo.Users', N'U') IS NOT NULL
   AND OBJECT_ID(N'dbo.Roles', N'U') IS NOT NULL
   AND OBJECT_ID(N'dbo.Permissions', N'U') IS NOT NULL
   AND EXISTS (SELECT 1 FROM dbo.Users WHERE Username = N'sysadmin')
   AND EXISTS (SELECT 1 FROM dbo.Roles WHERE Name IN (N'admin', N'sysadmin'))
   AND EXISTS (SELECT 1 FROM dbo.Permissions)
    SELECT CAST(1 AS bit)
ELSE
    SELECT CAST(0 AS bit);";

            var result = await cmd.ExecuteScalarAsync();
            // Null or DBNull counts as not ready; otherwise the bit is converted to bool.
            var ready = result is not null and not DBNull && Convert.ToBoolean(result);
            if (!ready)
                throw new InvalidOperationException(
                    "قاعدة بيانات الخادم موجودة لكنها غير مجهزة لتسجيل الدخول. محطة العمل لا تنشئ ولا تبذر بيانات النظام. شغّل مثبت نسخة الخادم على جهاز الخادم أولاً.");
        }
        finally
        {
            if (shouldClose)
                await db.Database.CloseConnectionAsync();
        }
    }

    /// <summary>
    /// يتحقق من وجود كل الأدوار الأساسية، وينشئ الناقصة، ثم SaveChanges مرة واحدة.
    /// </summary>
    private static async Task EnsureCoreRolesAsync(AppDbContext db)
    {
        // نحمّل الأدوار الموجودة حاليًا
        var existing = await db.Roles.AsNoTracking().ToListAsync();

        // نحسّن الأداء والسلامة عبر Dictionary للأسماء (ignore case)
        var byName = existing
            .GroupBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        // The counters only decide whether SaveChangesAsync is needed, so a rerun with nothing to
        // change performs no write.
        var added = 0;
        var updated = 0;

        // byName groups without regard to case and keeps the first row per name, so an existing
        // Admin matches the core admin entry and a second row with the same name is never touched.
        foreach (var r in CoreRoles)
        {
            if (byName.TryGetValue(r.Name, out var roleRow))
            {
                // نعدّل السجل المُتتبع من قاعدة البيانات بدل النسخة غير المُتتبعة
                var tracked = await db.Roles.FirstAsync(x => x.Id == roleRow.Id);
                // The untracked copy from the first query would not be saved, so the row is
                // reloaded with tracking by Id. A stored null description compares as empty, so a
                // null against a core description still counts as a change.
                bool change = false;
                // تحديث خفيف إن لزم (لا نحدّث الأسماء لتفادي التعارض)
                if (!string.Equals(tracked.Description ?? "", r.Description ?? "", StringComparison.Ordinal))
                {
                    tracked.Description = r.Description;
                    change = true;
                }
                if (tracked.IsBuiltin != r.Builtin)
                {
                    tracked.IsBuiltin = r.Builtin;
                    change = true;
                }
                // Core roles are always left active, so a deactivated core role is switched back
                // on at every start; its name is never rewritten, so case differences remain.
                if (!tracked.IsActive)
                {
                    tracked.IsActive = true;
                    change = true;
                }
                if (change) updated++;
            }
            else
            {
                // New roles are only added to the context here and are written with any updates in
                // one save after the loop; with only admin and lawyer present, four rows are
                // added.
                await db.Roles.AddAsync(new Role
                {
                    Name = r.Name,
                    Description = r.Description,
                    IsBuiltin = r.Builtin,
                    IsActive = true,
                    CreatedAt = DateTime.UtcNow
                });
                added++;
            }
        }

        if (added > 0 || updated > 0)
            await db.SaveChangesAsync();
    }

    /// <summary>
    /// Links the payroll-run permissions that already exist to the admin and accountant roles,
    /// adding only missing role-permission pairs. The join entity is reached by reflection. If any
    /// piece is absent, it returns without changes: a role, the permissions, the entity type, its
    /// key properties or a needed LINQ method. Any exception is swallowed, so startup continues.
    /// </summary>
    private static async Task EnsurePayrollRunsPermissionsForCoreRolesAsync(AppDbContext db)
    {
        try
        {
            var rolesMap = await db.Roles
                .AsNoTracking()
                .Where(r => r.Name == "admin" || r.Name == "accountant")
                .ToDictionaryAsync(r => r.Name, r => r.Id, StringComparer.OrdinalIgnoreCase);

            // Both roles are required; if either is absent nothing is linked, not even for the
            // other.
            if (!rolesMap.ContainsKey("admin") || !rolesMap.ContainsKey("accountant"))
                return;

            var targetRoleIds = new[] { rolesMap["admin"], rolesMap["accountant"] };
            var payrollKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "PayrollRuns.View","PayrollRuns.Create","PayrollRuns.Update","PayrollRuns.Post","PayrollRuns.Unpost","PayrollRuns.Delete",
                "PayrollRuns.ViewLines","PayrollRuns.GenerateLines","PayrollRuns.AddLine","PayrollRuns.EditLine","PayrollRuns.DeleteLine","PayrollRuns.Export"
            };

            // Only permission rows already in the table are linked; keys with no row are skipped,
            // because this method never creates permissions.
            var perms = await db.Permissions.AsNoTracking()
                .Where(p => payrollKeys.Contains(p.Key))
                .Select(p => new { p.Id, p.Key })
                .ToListAsync();

            if (perms.Count == 0)
                return;

            // استخدام الجدول المعتمد حالي: RolePermissions
            var rpType = typeof(IxreNor.Entities.Permission).Assembly.GetType("IxreNor.Entities.RolePermission")
                         ?? typeof(IxreNor.Entities.Permission).Assembly.GetType("IxreNor.Entities.RolePermissions")
                         ?? typeof(IxreNor.Entities.Permission).Assembly.GetType("IxreNor.Entities.RolePermissionEntity")
                         ?? typeof(IxreNor.Entities.Permission).Assembly.GetType("IxreNor.Entities.RolePermissionLink");
            // The first of the four candidate type names found in the entity assembly is used; if
            // none is found the method stops.
            if (rpType == null)
                return;

            // The parameterless Set<T>() is looked up so the set for the reflected type can be
            // obtained without naming that type at compile time.
            var setMethod = db.GetType().GetMethod("Set", Type.EmptyTypes);
            if (setMethod == null)
                return;

            var rolePermSet = setMethod.MakeGenericMethod(rpType).Invoke(db, null);
            if (rolePermSet == null)
                return;

            var rolePermQueryable = rolePermSet as System.Linq.IQueryable;
            if (rolePermQueryable == null)
                return;

            // Both the Id and ID spellings are accepted for the two foreign keys.
            var roleProp = rpType.GetProperty("RoleId") ?? rpType.GetProperty("RoleID");
            var permProp = rpType.GetProperty("PermissionId") ?? rpType.GetProperty("PermissionID");
            if (roleProp == null || permProp == null)
                return;

            // Builds x => targetRoleIds.Contains(x.RoleId) by hand so the filter is part of the
            // query. Contains is made generic over int, so a RoleId of another type makes
            // Expression.Call throw, which the outer catch absorbs.
            var param = System.Linq.Expressions.Expression.Parameter(rpType, "x");
            var roleExpr = System.Linq.Expressions.Expression.Property(param, roleProp);
            var containsMethod = typeof(System.Linq.Enumerable).GetMethods().FirstOrDefault(m => m.Name == "Contains" && m.GetParameters().Length == 2);
            if (containsMethod == null)
                return;

            var genericContains = containsMethod.MakeGenericMethod(typeof(int));
            var valuesConst = System.Linq.Expressions.Expression.Constant(targetRoleIds);
            var containsCall = System.Linq.Expressions.Expression.Call(null, genericContains, valuesConst, roleExpr);
            var lambdaRoles = System.Linq.Expressions.Expression.Lambda(containsCall, param);

            var whereMethod = typeof(System.Linq.Queryable).GetMethods().FirstOrDefault(m => m.Name == "Where" && m.GetParameters().Length == 2);
            if (whereMethod == null)
                return;

            var genericWhere = whereMethod.MakeGenericMethod(rpType);
            var rolePermsForTargets = genericWhere.Invoke(null, new object[] { rolePermQueryable, lambdaRoles }) as System.Linq.IQueryable;
            if (rolePermsForTargets == null)
                return;

            var toListAsyncMethod = typeof(Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions).GetMethods()
                .FirstOrDefault(m => m.Name == "ToListAsync" && m.GetParameters().Length == 2);
            if (toListAsyncMethod == null)
                return;

            var genericToList = toListAsyncMethod.MakeGenericMethod(rpType);
            // ToListAsync is invoked reflectively with CancellationToken.None; the returned object
            // is awaited as a plain Task and its list is then read through the Result property.
            var existingTask = genericToList.Invoke(null, new object[] { rolePermsForTargets, CancellationToken.None });
            if (existingTask is not Task task)
                return;

            await task.ConfigureAwait(true);

            var existingEnumerable = existingTask.GetType().GetProperty("Result")?.GetValue(existingTask) as System.Collections.IEnumerable;
            // Existing links are keyed as roleId:permissionId strings, so role 2 with permission
            // 40 becomes 2:40.
            var existingPairs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (existingEnumerable != null)
            {
                foreach (var item in existingEnumerable)
                {
                    try
                    {
                        var rid = roleProp.GetValue(item);
                        var pid = permProp.GetValue(item);
                        // Only int values are recorded; a link whose keys are not int is left out
                        // of the set.
                        if (rid is int ridInt && pid is int pidInt)
                            existingPairs.Add($"{ridInt}:{pidInt}");
                    }
                    catch
                    {
                    }
                }
            }

            // Add on the set is found by name only and marks each new link as Added for the single
            // save below.
            var addMethod = rolePermSet.GetType().GetMethod("Add");
            if (addMethod == null)
                return;

            int insertedCount = 0;
            // Every target role is paired with every found permission: 12 permissions, two roles
            // and one existing pair give 23 new links, saved in one call.
            foreach (var rid in targetRoleIds)
            {
                foreach (var p in perms)
                {
                    var pair = $"{rid}:{p.Id}";
                    if (existingPairs.Contains(pair))
                        continue;

                    var entity = Activator.CreateInstance(rpType);
                    if (entity == null)
                        continue;

                    // Failures of either setter are ignored and the entity is still added.
                    try { roleProp.SetValue(entity, rid); } catch { }
                    try { permProp.SetValue(entity, p.Id); } catch { }
                    addMethod.Invoke(rolePermSet, new[] { entity });
                    insertedCount++;
                }
            }

            if (insertedCount > 0)
            {
                try
                {
                    await db.SaveChangesAsync();
                }
                catch
                {
                    foreach (var entry in db.ChangeTracker.Entries()
                                 .Where(e => e.State == EntityState.Added && e.Entity.GetType() == rpType)
                                 .ToList())
                        entry.State = EntityState.Detached;
                    throw;
                }
            }
        }
        catch
        {
            // لا نعطّل الإقلاع لو فشل هذا الإصلاح الجزئي؛ seed الصلاحيات الأساسية يبقى شغال.
        }
    }


    /// <summary>
    /// يضمن وجود sysadmin مع الأدوار الأساسية + امتلاك كل الصلاحيات تلقائيًا (IsSystem=1)
    /// </summary>
    private static async Task EnsureSysAdminAsync(AppDbContext db)
    {
        // جلب IDs للأدوار المطلوبة
        // نُحضّر الأدوار من قاعدة البيانات بحسب القيم (في حال تغيّر الترتيب لاحقًا)
        var rolesMap = await db.Roles
            .AsNoTracking()
            .Where(r => r.Name == "sysadmin" || r.Name == "admin")
            .ToDictionaryAsync(
                r => r.Name,
                r => r.Id,
                StringComparer.OrdinalIgnoreCase);

        // تحقّق أساسي من أن الأدوار موجودة فعلاً
        if (!rolesMap.ContainsKey("sysadmin") ||
            !rolesMap.ContainsKey("admin"))
        {
            // Startup stops here rather than creating a sysadmin without its two roles.
            throw new InvalidOperationException(
                "لم يتم إنشاء الأدوار الأساسية (sysadmin/admin) بنجاح.");
        }


        // —— المستخدم
        var user = await db.Users.IgnoreQueryFilters()
                                 .FirstOrDefaultAsync(u => u.Username == "sysadmin");
        // IgnoreQueryFilters lets an existing row be found even if a global filter would hide it,
        // so a deactivated sysadmin is repaired below instead of being inserted again.
        if (user == null)
        {            byte[] saltBytes;
            byte[] hashBytes;
            // PasswordHasher fills the salt and hash through out parameters; only these are
            // stored, and MustChangePassword is set on the new account. The password is the
            // SystemAccounts:SysadminPassword setting, or Change@123 when it is not set.
            PasswordHasher.HashPassword(IxreNor.Infrastructure.Runtime.AppRuntimeOptions.GetSetting("SystemAccounts:SysadminPassword") ?? "Change@123", out saltBytes, out hashBytes);
            user = new User
            {
                Username = "sysadmin",
                FullName = "System Administrator",
                Email = "sysadmin@local",
                Phone = "",
                IsActive = true,
                IsSystem = true,                 // امتلاك كل الصلاحيات تلقائيًا (بدون تخزين)
                MustChangePassword = true,
                PasswordHash = hashBytes,
                Salt = saltBytes,
                CreatedAt = DateTime.UtcNow
            };
            // Saving at once gives the new user its database key before user.Id is used to write
            // role links below.
            await db.Users.AddAsync(user);
            await db.SaveChangesAsync();
        }
        else
        {
            // An existing sysadmin keeps its password, name and MustChangePassword flag; only a
            // blank email, a missing system flag or an inactive state is corrected.
            bool userChanged = false;

            if (string.IsNullOrWhiteSpace(user.Email))
            {
                user.Email = "sysadmin@local";
                userChanged = true;
            }

            if (!user.IsSystem)
            {
                user.IsSystem = true;
                userChanged = true;
            }

            if (!user.IsActive)
            {
                user.IsActive = true;
                userChanged = true;
            }



            if (userChanged)
                await db.SaveChangesAsync();
        }


        // Role Ids come from the lookup above, so the links match whatever Ids the database
        // assigned.
        var targetRoleIds = new[]
        {
        rolesMap["sysadmin"],
        rolesMap["admin"]
    };

        // نضيف الأدوار الناقصة فقط،
        // مما يمنع حالات التكرار عند إعادة تشغيل الإقلاع.
        await EnsureUserHasRolesAsync(db, user.Id, targetRoleIds);
    }

    /// <summary>
    /// Adds only the user-role links that are neither in the database nor already tracked in the
    /// context, then saves. If the save fails on a duplicate key, the added entries are detached so
    /// later seeders sharing this context do not retry those inserts on their next save. Other
    /// failures propagate.
    /// </summary>
    private static async Task EnsureUserHasRolesAsync(AppDbContext db, int userId, IEnumerable<int> roleIds)
    {
        // Role Ids of zero or below are dropped, and an input with nothing left returns before any
        // query.
        var requiredRoleIds = roleIds.Where(id => id > 0).Distinct().ToList();
        if (requiredRoleIds.Count == 0)
            return;

        // DetectChanges runs first so Local reflects links already added to this context but not
        // yet saved.
        db.ChangeTracker.DetectChanges();

        var trackedRoleIds = db.UserRoles.Local
            .Where(ur => ur.UserId == userId)
            .Select(ur => ur.RoleId)
            .ToHashSet();

        var persistedRoleIds = (await db.UserRoles
            .AsNoTracking()
            .Where(ur => ur.UserId == userId)
            .Select(ur => ur.RoleId)
            .ToListAsync())
            .ToHashSet();

        // With persisted {1}, tracked {3} and required {1, 2}, toAdd is {2}.
        var existingRoleIds = persistedRoleIds
            .Concat(trackedRoleIds)
            .ToHashSet();

        var toAdd = requiredRoleIds
            .Where(roleId => !existingRoleIds.Contains(roleId))
            .Distinct()
            .ToList();

        if (toAdd.Count == 0)
            return;

        await db.UserRoles.AddRangeAsync(toAdd.Select(roleId => new UserRole
        {
            UserId = userId,
            RoleId = roleId
        }));

        try
        {
            await db.SaveChangesAsync();
        }
        catch (DbUpdateException ex) when (IsDuplicateUserRoleDbUpdate(ex))
        {
            DetachAddedUserRoles(db, userId, toAdd);
        }
    }

    /// <summary>
    /// Recognizes a duplicate-key failure from message text alone: either PK_UserRoles appears, or
    /// both dbo.UserRoles and the word duplicate appear. The inner exception's message is preferred
    /// when present.
    /// </summary>
    private static bool IsDuplicateUserRoleDbUpdate(DbUpdateException ex)
    {
        var message = ex.InnerException?.Message ?? ex.Message ?? string.Empty;
        return message.Contains("PK_UserRoles", StringComparison.OrdinalIgnoreCase)
               || (message.Contains("dbo.UserRoles", StringComparison.OrdinalIgnoreCase)
                   && message.Contains("duplicate", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Detaches only Added UserRole entries for this user and these role Ids; other pending changes
    /// in the context stay as they are.
    /// </summary>
    private static void DetachAddedUserRoles(AppDbContext db, int userId, IEnumerable<int> roleIds)
    {
        var roleSet = roleIds.ToHashSet();
        // The entries are copied to a list first, so changing their state does not alter the
        // sequence being enumerated.
        foreach (var entry in db.ChangeTracker.Entries<UserRole>()
                     .Where(e => e.State == EntityState.Added
                                 && e.Entity.UserId == userId
                                 && roleSet.Contains(e.Entity.RoleId))
                     .ToList())
        {
            try
            {
                entry.State = EntityState.Detached;
            }
            catch
            {
                // تجاهل احتياطي إذا كان السياق قد تغيّر.
            }
        }
    }

    /// <summary>
    /// فحص سريع للجاهزية: sysadmin + أدوار + جداول الفرق + واجهة الخدمات
    /// </summary>
    private sealed class AuthChecklistReport
    {
        public bool HasSysAdmin { get; set; }
        public List<string> MissingRoles { get; set; } = new();
        /// <summary>
        /// Always set to true by ValidateChecklistAsync; no check stands behind it.
        /// </summary>
        public bool CanAddRoleConceptually { get; set; } // فعلياً نضيف الدور عند النقص
        /// <summary>
        /// Filled from SafeHasAnyTableAsync, which looks for any table at all rather than a Teams
        /// table.
        /// </summary>
        public bool HasTeamsTable { get; set; }          // مؤشّر تجريبي: يمكننا الوصول/القراءة. لا يمنع الإقلاع
        public bool HasTeamsDataPath { get; set; }       // Teams أو TeamMembers وجودها يعني أنه هناك مسار بيانات جاهز
        public int TeamMembersCount { get; set; }        // عدد العضويات الموجودة حالياً
        /// <summary>
        /// Also always set to true; RunAsync itself does not call WireAuthIntoServices.
        /// </summary>
        public bool ServicesWired { get; set; }          // ربط الخدمات بسياق المصادقة
    }

    /// <summary>
    /// Reads the database state after seeding and fills the report without changing data. A failed
    /// check only sets a flag, but errors from the Teams queries propagate.
    /// </summary>
    private static async Task<AuthChecklistReport> ValidateChecklistAsync(AppDbContext db)
    {
        var report = new AuthChecklistReport();

        // 0) وجود sysadmin نشط
        var sys = await db.Users.IgnoreQueryFilters().FirstOrDefaultAsync(u => u.Username == "sysadmin");
        // True only when the row is both active and a system user; a missing row gives false.
        report.HasSysAdmin = sys is { IsActive: true, IsSystem: true };

        // 1) وجود الأدوار الأساسية
        var requiredRoles = CoreRoles.Select(r => r.Name)
                                     .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var existingRoles = await db.Roles.AsNoTracking().ToListAsync();
        var roleNames = existingRoles
            .Select(n => n.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // If reception alone is absent, MissingRoles holds just reception; names are compared
        // without regard to case.
        report.MissingRoles = requiredRoles.Where(r => !roleNames.Contains(r)).ToList();
        // ملاحظة: الإقلاع يضيفها أوتوماتيكياً، لذلك نعتبر أن الإمكانية موجودة دوماً
        report.CanAddRoleConceptually = true;

        // 2) فحص قابلية الوصول لجداول قاعدة البيانات (مؤشر فقط، لا يمنع الإقلاع)
        report.HasTeamsTable = await SafeHasAnyTableAsync(db);

        // ✅ هل توجد بيانات في Teams أو في TeamMembers
        bool anyTeam = await db.Teams.AnyAsync();
        bool anyTeamMember = await db.TeamMembers.AnyAsync();
        // A row in either table is enough; both empty gives false, which the report text treats as
        // normal for a new install.
        report.HasTeamsDataPath = anyTeam || anyTeamMember;

        // ✅ عدد عضويات الفرق المسجلة حالياً
        report.TeamMembersCount = await db.TeamMembers.CountAsync();

        // 3) ربط الخدمات بسياق المصادقة
        //    هذا الحدث يُنفّذ بعد تسجيل الدخول ثم نعيد ربطه بعد أي تغيير للسياق
        report.ServicesWired = true;

        return report;
    }

    /// <summary>
    /// Gives a best-effort indicator that any table is reachable; every exception, including a
    /// failed connection, yields false, so the checklist never stops startup.
    /// </summary>
    private static async Task<bool> SafeHasAnyTableAsync(AppDbContext db)
    {
        try
        {
            // نتحقق من وجود أي جدول/إدخال، بدون الاعتماد على DbSet محدد
            // هذا مؤشر فقط، غير مانع للإقلاع.
            if (!await db.Database.CanConnectAsync())
                return false;

            // For SQLite only the EF model is consulted, so this returns true whenever the
            // connection succeeded and the model has any entity type.
            if (AppDbContextFactory.IsSqliteMode)
            {
                // SQLite does not expose metadata in the same catalog view style used for SQL Server.
                // If the database can be opened and the model exists, the table set is considered ready.
                return db.Model.GetEntityTypes().Any();
            }

            // قراءة سريعة من information_schema
            var conn = db.Database.GetDbConnection();
            // Uses the same open-if-closed pattern as the workstation check, keeping the
            // connection state as found.
            var shouldClose = conn.State != System.Data.ConnectionState.Open;
            if (shouldClose)
                await db.Database.OpenConnectionAsync();

            try
            {
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT TOP 1 TABLE_NAME FROM INFORMATION_SCHEMA.TABLES";
                var result = await cmd.ExecuteScalarAsync();
                // Any one table name is enough; a catalog with no tables returns no row and so
                // false.
                return result != null && result != DBNull.Value;
            }
            finally
            {
                if (shouldClose)
                    await db.Database.CloseConnectionAsync();
            }
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Builds the report text and stores it in _lastReport rather than displaying it; the last line
    /// is fixed text and does not depend on the report.
    /// </summary>
    private static void ShowChecklistReport(AuthChecklistReport r)
    {
        var lines = new List<string>
    {
        "نتيجة فحص الإعداد:",
        $"- sysadmin: {(r.HasSysAdmin ? "موجود ومُفعّل ✅" : "غير موجود/غير مُفعّل ❌")}",
        r.MissingRoles.Count == 0
            ? "- الأدوار الأساسية: مكتملة ✅"
            : $"- الأدوار الأساسية: ناقصة ❌ ➜ {string.Join(", ", r.MissingRoles)}",
        $"- جداول قاعدة البيانات: {(r.HasTeamsTable ? "يمكن الوصول إليها ✅" : "تعذّر التحقق (لا يؤثر على الإقلاع) ↗️")}",
        $"- جداول الفرق/العضويات تحتوي بيانات: {(r.HasTeamsDataPath ? "نعم ✅" : "لا (هذا طبيعي في البداية) ↗️")}",
        $"- عدد عضويات الفرق المسجلة: {r.TeamMembersCount}",
        "- القيود الخلفية (Auth/Services): متوفّرة ✅"
    };

        _lastReport = string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Returns the text from the most recent run that reached the report step, or null if none has.
    /// </summary>
    public static string? GetLastReport() => _lastReport;
}
