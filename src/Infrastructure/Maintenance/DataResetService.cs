/*
 * Brings the database behind an AppDbContext back to an empty, freshly seeded state.
 * FactoryResetAsync picks the path. In SQLite mode it deletes and recreates the database from the
 * model. On SQL Server, when asked to and when master can be reached, it drops and recreates the
 * database, waits until it opens, and migrates and seeds it through a new context. Otherwise, or
 * when master access fails, it deletes every mapped table's rows in foreign-key order inside one
 * transaction and seeds through a new context. All paths share one long command timeout.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using IxreNor.Infrastructure.Seed;

namespace IxreNor.Infrastructure.Maintenance
{
    /// <summary>
    /// خدمة تنفيذ "ضبط المصنع" للبيانات:
    /// - تنفيذ دون UI (لا تستخدم Dispatcher/MessageBox).
    /// - يدعم SQLite (حذف/إنشاء الملف) و SQL Server (حذف البيانات بترتيب FK أو حذف وإعادة إنشاء قاعدة البيانات).
    /// </summary>
    internal sealed class DataResetService
    {
        /// <summary>
        /// Used for the delete, seed, drop and create commands so that long deletes and DDL are not
        /// cut off by the shorter default timeout.
        /// </summary>
        private const int ResetCommandTimeoutSeconds = 300;

        /// <summary>
        /// This is the caller's context. Its connection string is reused for every new connection,
        /// and in the data-only path its rows are the ones deleted.
        /// </summary>
        private readonly AppDbContext _db;

        public DataResetService(AppDbContext db)
        {
            _db = db;
        }

        /// <summary>
        /// dropAndRecreate is ignored in SQLite mode. On the server path, only a SqlException that
        /// IsMasterAccessProblem accepts falls back to deleting data; any other exception reaches
        /// the caller.
        /// </summary>
        public async Task FactoryResetAsync(bool dropAndRecreate = false)
        {
            ConfigureResetCommandTimeout(_db);

            if (AppDbContextFactory.IsSqliteMode)
            {
                // EnsureCreatedAsync builds the schema straight from the model, whereas the server
                // path calls MigrateAsync.
                await _db.Database.EnsureDeletedAsync();
                await _db.Database.EnsureCreatedAsync();
                // Drops entities tracked before the reset so they are not saved or returned
                // against the new empty database.
                _db.ChangeTracker.Clear();
                await SeedAllAsync(_db);
                return;
            }

            // The server reset runs inside the execution strategy because a retrying EF Core
            // strategy rejects user-started transactions outside it, such as the one in
            // ResetByDeletingDataOnlyAsync. A retry reruns the whole lambda.
            var strategy = _db.Database.CreateExecutionStrategy();
            await strategy.ExecuteAsync(async () =>
            {
                if (dropAndRecreate && await CanOpenMasterConnectionAsync())
                {
                    // Read before the connection closes and the database is dropped, then reused
                    // to reach the recreated database.
                    var readyCsb = new SqlConnectionStringBuilder(_db.Database.GetDbConnection().ConnectionString);
                    if (string.IsNullOrWhiteSpace(readyCsb.InitialCatalog))
                        readyCsb.InitialCatalog = "IxreNorDB";
                    var currentConnectionString = readyCsb.ConnectionString;

                    // Releases the context's own session so it cannot block the drop; failures are
                    // ignored.
                    try { await _db.Database.CloseConnectionAsync(); } catch { }

                    try
                    {
                        await DropAndRecreateDatabaseAsync();
                        // Pooled connections to the dropped database are dead, so the pools are
                        // emptied before anything reconnects.
                        try { SqlConnection.ClearAllPools(); } catch { }

                        // The new database may not accept connections at once, so opening is
                        // retried before migrating.
                        await WaitForDatabaseReadyAsync(currentConnectionString);

                        using var fresh = CreateDbContextFromConnectionString(currentConnectionString);
                        // The recreated database is empty, so migrations build the whole schema
                        // before seeding.
                        await fresh.Database.MigrateAsync();
                        await SeedAllAsync(fresh);
                        _db.ChangeTracker.Clear();
                        return;
                    }
                    catch (SqlException ex) when (IsMasterAccessProblem(ex))
                    {
                        // إذا لم يتم السماح بالوصول إلى master أو لا توجد صلاحية DROP DATABASE
                        // نرجع إلى مسح البيانات فقط داخل القاعدة الحالية.
                    }
                }

                // Reached when dropAndRecreate is false, when master cannot be opened, or when the
                // drop path threw a master-access SqlException.
                await ResetByDeletingDataOnlyAsync();
            });
        }

        /// <summary>
        /// Seeders run one at a time in the order written, all on the passed context. The timeout
        /// is set again so seeding runs under it on whichever context is passed.
        /// </summary>
        private static async Task SeedAllAsync(AppDbContext db)
        {
            ConfigureResetCommandTimeout(db);
            await CountriesSeeder.SeedAsync(db);
            await CitiesSeeder.SeedAsync(db);
            await NationalitiesSeeder.SeedAsync(db);
            await CountryDialCodesSeeder.SeedAsync(db);
            await CustomerTypesSeeder.SeedAsync(db);
            await AuthorizedRelationTypesSeeder.SeedAsync(db);
            await LegalServicesSeeder.SeedAsync(db);
            await SystemHiddenUserSeeder.SeedAllAsync(db);
        }

        /// <summary>
        /// Fallback للأنظمة التي لا تملك صلاحية الوصول إلى master أو DROP DATABASE:
        /// - يحذف كل الصفوف من الجداول باستثناء __EFMigrationsHistory.
        /// - لا يلمس مخطط الجداول.
        /// </summary>
        private async Task ResetByDeletingDataOnlyAsync()
        {
            // Captured before the connection is closed below so that seeding can open a new
            // context on the same database.
            var currentConnectionString = _db.Database.GetDbConnection().ConnectionString;

            // A single transaction covers disabling constraints, every delete and re-enabling
            // constraints, so any failure rolls all tables back to their earlier rows.
            await using (var trx = await _db.Database.BeginTransactionAsync())
            {
                try
                {
                    await DeleteAllDataRespectingFksAsync();
                    // Forgets entities whose rows were just deleted; a failure here is ignored and
                    // does not stop the commit.
                    try { _db.ChangeTracker.Clear(); } catch { }
                    await trx.CommitAsync();
                }
                catch
                {
                    await trx.RollbackAsync();
                    throw;
                }
            }

            // Closing the connection and clearing the pools makes the seeding context start on a
            // new physical connection.
            try { await _db.Database.CloseConnectionAsync(); } catch { }
            try { SqlConnection.ClearAllPools(); } catch { }

            using var fresh = CreateDbContextFromConnectionString(currentConnectionString);
            await SeedAllAsync(fresh);
        }

        /// <summary>
        /// Always configures SQL Server, so it is only used on the server paths. It enables retry
        /// on failure and sets the reset timeout in both the provider options and the context.
        /// </summary>
        private static AppDbContext CreateDbContextFromConnectionString(string connectionString)
        {
            var optionsBuilder = new DbContextOptionsBuilder<AppDbContext>();
            optionsBuilder.UseSqlServer(connectionString, o =>
            {
                o.EnableRetryOnFailure();
                o.CommandTimeout(ResetCommandTimeoutSeconds);
            });

            var db = new AppDbContext(optionsBuilder.Options);
            ConfigureResetCommandTimeout(db);
            return db;
        }

        private static void ConfigureResetCommandTimeout(AppDbContext db)
        {
            try
            {
                db.Database.SetCommandTimeout(ResetCommandTimeoutSeconds);
            }
            catch
            {
                // خصائص تشغيل/اختبار قد لا تدعم تعديل المهلة؛ فنترك القيمة الافتراضية كما هي.
            }
        }

        /// <summary>
        /// Fail-fast: التحقق من إمكانية الاتصال بـ master قبل تنفيذ أي عمليات.
        /// </summary>
        private async Task<bool> CanOpenMasterConnectionAsync()
        {
            try
            {
                var csb = new SqlConnectionStringBuilder(_db.Database.GetDbConnection().ConnectionString);
                if (string.IsNullOrWhiteSpace(csb.InitialCatalog))
                    csb.InitialCatalog = "IxreNorDB";

                // Only the catalog and the timeout differ from the current connection string. A
                // positive timeout is raised to at least 5 seconds, and zero becomes 15: 3 becomes
                // 5, 30 stays 30.
                var masterCsb = new SqlConnectionStringBuilder(csb.ConnectionString)
                {
                    InitialCatalog = "master",
                    ConnectTimeout = csb.ConnectTimeout > 0 ? Math.Max(5, csb.ConnectTimeout) : 15
                };

                await using var conn = new SqlConnection(masterCsb.ConnectionString);
                await conn.OpenAsync();

                await using var cmd = conn.CreateCommand();
                // A trivial query proves the login can run commands on master, not just open a
                // connection.
                cmd.CommandText = "SELECT 1";
                cmd.CommandTimeout = 5;
                await cmd.ExecuteScalarAsync();

                return true;
            }
            catch
            {
                // Any failure, including a timeout, makes the caller skip the drop path.
                return false;
            }
        }

        /// <summary>
        /// Tries up to 10 times with a 500 ms pause after each failure, so the pauses alone add up
        /// to about 5 seconds. After the tenth failure it throws, with the last error as the inner
        /// exception.
        /// </summary>
        private static async Task WaitForDatabaseReadyAsync(string connectionString)
        {
            Exception? last = null;

            for (var attempt = 1; attempt <= 10; attempt++)
            {
                try
                {
                    await using var conn = new SqlConnection(connectionString);
                    await conn.OpenAsync();

                    await using var cmd = conn.CreateCommand();
                    cmd.CommandText = "SELECT 1";
                    cmd.CommandTimeout = 15;
                    await cmd.ExecuteScalarAsync();
                    return;
                }
                catch (Exception ex)
                {
                    last = ex;

                    // Clears pools so that the next attempt starts on a new physical connection.
                    try { SqlConnection.ClearAllPools(); } catch { }
                    await Task.Delay(500);
                }
            }

            throw new InvalidOperationException("تعذر التأكد من جاهزية قاعدة البيانات الجديدة بعد إعادة الإنشاء.", last);
        }

        /// <summary>
        /// Returns true for four listed error numbers, or when the message contains any of five
        /// phrases, ignoring case. For example, any message mentioning master matches whatever its
        /// number.
        /// </summary>
        private static bool IsMasterAccessProblem(SqlException ex)
        {
            if (ex.Number == 18456 || ex.Number == 4060 || ex.Number == 916 || ex.Number == 229)
                return true;

            var msg = ex.Message ?? string.Empty;
            if (msg.IndexOf("Login failed", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (msg.IndexOf("Cannot open database", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (msg.IndexOf("permission", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (msg.IndexOf("denied", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (msg.IndexOf("master", StringComparison.OrdinalIgnoreCase) >= 0) return true;

            return false;
        }

        /// <summary>
        /// Works over a connection to master because a database cannot be dropped while this
        /// connection is using it. Both commands run on that one connection.
        /// </summary>
        private async Task DropAndRecreateDatabaseAsync()
        {
            var csb = new SqlConnectionStringBuilder(_db.Database.GetDbConnection().ConnectionString);

            if (string.IsNullOrWhiteSpace(csb.InitialCatalog))
                csb.InitialCatalog = "IxreNorDB";

            // The connect timeout is at least 15 seconds: 5 becomes 15, and 30 stays 30.
            var masterCsb = new SqlConnectionStringBuilder(csb.ConnectionString)
            {
                InitialCatalog = "master",
                ConnectTimeout = Math.Max(15, csb.ConnectTimeout)
            };

            await using var conn = new SqlConnection(masterCsb.ConnectionString);
            await conn.OpenAsync();

            await using (var dropCmd = conn.CreateCommand())
            {
                // DDL cannot take the name as a parameter, so @db is spliced into dynamic SQL with
                // ] doubled, turning a]b into [a]]b]. SINGLE_USER WITH ROLLBACK IMMEDIATE ends
                // other sessions and rolls back their work so that they cannot block DROP. Nothing
                // runs if the database is absent.
                dropCmd.CommandText = @"
IF DB_ID(@db) IS NOT NULL
BEGIN
    DECLARE @sql nvarchar(max) = N'
        ALTER DATABASE [' + REPLACE(@db,']',']]') + N'] SET SINGLE_USER WITH ROLLBACK IMMEDIATE;
        DROP DATABASE ['  + REPLACE(@db,']',']]') + N']';
    EXEC(@sql);
END";
                dropCmd.CommandTimeout = ResetCommandTimeoutSeconds;
                // 128 is the maximum length of a SQL Server identifier.
                dropCmd.Parameters.Add(new SqlParameter("@db", SqlDbType.NVarChar, 128) { Value = csb.InitialCatalog });
                await dropCmd.ExecuteNonQueryAsync();
            }

            await using (var createCmd = conn.CreateCommand())
            {
                // The IF keeps creation from failing when the database still exists.
                createCmd.CommandText = @"
IF DB_ID(@db) IS NULL
BEGIN
    DECLARE @sql nvarchar(max) = N'CREATE DATABASE [' + REPLACE(@db,']',']]') + N']';
    EXEC(@sql);
END";
                createCmd.CommandTimeout = ResetCommandTimeoutSeconds;
                createCmd.Parameters.Add(new SqlParameter("@db", SqlDbType.NVarChar, 128) { Value = csb.InitialCatalog });
                await createCmd.ExecuteNonQueryAsync();
            }

            try { await conn.CloseAsync(); } catch { }
            // Removes pooled connections that pointed at the old database.
            try { SqlConnection.ClearAllPools(); } catch { }
        }

        /// <summary>
        /// تنفيذ حذف آمن مراعٍ لقيود الـ FK:
        /// 1) جمع كل الجداول الحالية.
        /// 2) بناء ترتيب تبعيات FK.
        /// 3) تعطيل القيود مؤقتًا (NOCHECK) ثم حذف الصفوف.
        /// 4) إعادة تفعيل القيود (WITH CHECK CHECK).
        /// </summary>
        private async Task DeleteAllDataRespectingFksAsync()
        {
            // Owned and keyless entity types are left out of the ordering and the deletes.
            var entityTypes = _db.Model.GetEntityTypes()
                .Where(et => !et.IsOwned() && et.FindPrimaryKey() != null)
                .ToList();

            // Maps each entity type to the principal types it references. Those tables must keep
            // their rows until it has been emptied.
            var deps = new Dictionary<IEntityType, HashSet<IEntityType>>();

            foreach (var et in entityTypes)
            {
                var set = new HashSet<IEntityType>();
                foreach (var fk in et.GetForeignKeys())
                {
                    // Self-references and ownership links are skipped, so a table pointing at
                    // itself is not its own dependency.
                    if (!fk.IsOwnership && fk.PrincipalEntityType != et)
                        set.Add(fk.PrincipalEntityType);
                }
                deps[et] = set;
            }

            // Principals come before dependents: if Order references Customer, the list holds
            // Customer and then Order.
            var ordered = TopologicalSort(entityTypes, deps);

            // Several entity types can map to one table. GroupBy keeps each schema and table pair
            // once, in first-seen order, and a null schema becomes dbo.
            var tables = ordered
                .Select(et => new { Schema = et.GetSchema() ?? "dbo", Table = et.GetTableName() })
                .Where(x => !string.IsNullOrWhiteSpace(x.Table))
                .GroupBy(x => new { x.Schema, x.Table })
                .Select(g => (Schema: g.Key.Schema, Table: g.Key.Table))
                .ToList();

            // With no mapped tables, nothing is disabled, deleted or re-enabled.
            if (tables.Count == 0)
                return;

            Exception? deleteException = null;

            try
            {
                // Constraints are turned off first so that rows in foreign-key cycles, which the
                // sort cannot order, still delete.
                await SetAllConstraintsEnabledAsync(tables, false);

                // Walking backwards deletes dependents before principals, so Order is emptied
                // before Customer.
                for (int i = tables.Count - 1; i >= 0; i--)
                {
                    var (schema, table) = tables[i];
                    var qualified = BuildQualifiedTableName(schema, table);
                    var objectIdLiteral = BuildObjectIdLiteral(schema, table);

                    // The OBJECT_ID guard skips model tables that are missing from the database.
                    var sql = $"IF OBJECT_ID(N'{objectIdLiteral}', 'U') IS NOT NULL DELETE FROM {qualified}";
                    await _db.Database.ExecuteSqlRawAsync(sql);
                }
            }
            catch (Exception ex)
            {
                deleteException = ex;
                throw;
            }
            finally
            {
                // Constraints are re-enabled whether or not a delete failed, and WITH CHECK CHECK
                // re-validates the remaining rows. A failure here is rethrown only when no delete
                // error is already propagating, so the first error is kept.
                try
                {
                    await SetAllConstraintsEnabledAsync(tables, true);
                }
                catch
                {
                    if (deleteException == null)
                        throw;
                }
            }
        }

        /// <summary>
        /// Issues one ALTER TABLE per table in list order through the context, so each one runs
        /// inside its current transaction.
        /// </summary>
        private async Task SetAllConstraintsEnabledAsync(List<(string Schema, string Table)> tables, bool enabled)
        {
            foreach (var (schema, table) in tables)
            {
                var qualified = BuildQualifiedTableName(schema, table);
                var objectIdLiteral = BuildObjectIdLiteral(schema, table);

                var sql = enabled
                    ? $"IF OBJECT_ID(N'{objectIdLiteral}', 'U') IS NOT NULL ALTER TABLE {qualified} WITH CHECK CHECK CONSTRAINT ALL"
                    : $"IF OBJECT_ID(N'{objectIdLiteral}', 'U') IS NOT NULL ALTER TABLE {qualified} NOCHECK CONSTRAINT ALL";

                await _db.Database.ExecuteSqlRawAsync(sql);
            }
        }

        private static string BuildQualifiedTableName(string schema, string table)
            => $"[{EscapeSqlIdentifier(schema)}].[{EscapeSqlIdentifier(table)}]";

        /// <summary>
        /// Doubles single quotes so the bracketed name fits inside an N'...' literal: table a'b
        /// gives [dbo].[a''b].
        /// </summary>
        private static string BuildObjectIdLiteral(string schema, string table)
            => BuildQualifiedTableName(schema, table).Replace("'", "''");

        /// <summary>
        /// A null part becomes empty, and ] is doubled, so x]y yields [x]]y].
        /// </summary>
        private static string EscapeSqlIdentifier(string value)
            => (value ?? string.Empty).Replace("]", "]]");

        /// <summary>
        /// A depth-first sort that appends each node only after the principals it depends on. A
        /// node met again while still in progress is skipped, so a cycle ends without error and its
        /// members land in visit order.
        /// </summary>
        private static List<IEntityType> TopologicalSort(List<IEntityType> nodes, Dictionary<IEntityType, HashSet<IEntityType>> deps)
        {
            var result = new List<IEntityType>();
            var marksTemp = new HashSet<IEntityType>();
            var marksPerm = new HashSet<IEntityType>();

            void Visit(IEntityType n)
            {
                if (marksPerm.Contains(n)) return;
                if (marksTemp.Contains(n)) return;

                marksTemp.Add(n);
                foreach (var m in deps[n])
                    Visit(m);

                marksTemp.Remove(n);
                marksPerm.Add(n);
                result.Add(n);
            }

            foreach (var n in nodes)
                Visit(n);

            return result;
        }
    }
}
