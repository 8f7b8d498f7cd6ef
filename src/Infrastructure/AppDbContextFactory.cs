/*
 * Opens the application database. The SQLite editions (demo and local client) open the file that
 * AppRuntimeOptions names; every other edition opens SQL Server through the connection string that
 * the registered provider (the config store) gives, or AppDbContext.DefaultConnectionString. In
 * Server mode no local database is ever opened in place of the server one. It also settles the
 * schema: EnsureCreated plus in-place patches for SQLite, migrations for SQL Server.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using IxreNor.Infrastructure.Configuration;
using IxreNor.Infrastructure.Runtime;

namespace IxreNor.Infrastructure;

/// <summary>
/// Static factory used by services, view models and startup to create <see cref="AppDbContext"/>.
/// </summary>
public static class AppDbContextFactory
{
    private static Func<string?>? _connectionStringProvider;

    /// <summary>Registers the source of the SQL Server connection string (called at startup).</summary>
    public static void RegisterConnectionStringProvider(Func<string?> provider) =>
        _connectionStringProvider = provider;

    /// <summary>True for the demo and local-client editions, which keep their data in SQLite.</summary>
    public static bool IsSqliteMode => AppRuntimeOptions.IsSqliteEdition;

    /// <summary>True when the configuration points at a remote SQL Server (AppConfig.Mode 1).</summary>
    public static bool IsServerDatabaseMode => !IsSqliteMode && ConfigStore.Current?.Mode == 1;

    /// <summary>
    /// True when this install may create and migrate the server database: a server setup
    /// (ServerInstallMode "Server") or an explicit AllowServerBootstrap.
    /// </summary>
    public static bool AllowsServerDatabaseBootstrap
    {
        get
        {
            var cfg = ConfigStore.Current;
            return !IsSqliteMode && cfg != null
                && (cfg.AllowServerBootstrap
                    || string.Equals(cfg.ServerInstallMode, "Server", StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>Creates a context on the current edition's database.</summary>
    public static AppDbContext CreateDbContext()
    {
        var builder = new DbContextOptionsBuilder<AppDbContext>();
        if (IsSqliteMode)
            builder.UseSqlite(AppRuntimeOptions.SqliteConnectionString);
        else
            builder.UseSqlServer(GetServerConnectionString());
        return new AppDbContext(builder.Options);
    }

    /// <summary>
    /// The SQL Server connection string: the registered provider first, then the default. In Server
    /// mode a missing string is an error rather than a silent switch to a local database.
    /// </summary>
    public static string GetServerConnectionString()
    {
        string? cs = null;
        try { cs = _connectionStringProvider?.Invoke(); } catch { cs = null; }
        if (!string.IsNullOrWhiteSpace(cs))
            return cs!;

        if (ConfigStore.Current?.Mode == 1)
            throw new InvalidOperationException(
                "وضع قاعدة البيانات مضبوط على Server ولم يتوفر نص اتصال الخادم. لن يتم فتح قاعدة محلية بدلاً منه.");

        return AppDbContext.DefaultConnectionString;
    }

    /// <summary>
    /// Brings the schema up to date: migrations on SQL Server; on SQLite, which has no migrations,
    /// the schema is created from the model and patched in place.
    /// </summary>
    public static void EnsureMigrated()
    {
        using var db = CreateDbContext();
        if (IsSqliteMode)
        {
            db.Database.EnsureCreated();
            EnsureSqliteContractRenewalSchemaAsync(db).GetAwaiter().GetResult();
            return;
        }

        db.Database.Migrate();
    }

    /// <summary>
    /// Adds the contract renewal columns and their indexes to a SQLite file created before they
    /// existed (EnsureCreated never alters an existing schema). Does nothing on SQL Server.
    /// </summary>
    public static async Task EnsureSqliteContractRenewalSchemaAsync(AppDbContext db)
    {
        if (!db.Database.IsSqlite())
            return;

        var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var conn = db.Database.GetDbConnection();
        var shouldClose = conn.State != System.Data.ConnectionState.Open;
        if (shouldClose)
            await db.Database.OpenConnectionAsync();
        try
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT name FROM pragma_table_info('Contracts')";
                using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                    columns.Add(reader.GetString(0));
            }

            if (columns.Count == 0)
                return;

            var statements = new List<string>();
            if (!columns.Contains("RenewedFromContractId"))
                statements.Add("ALTER TABLE \"Contracts\" ADD COLUMN \"RenewedFromContractId\" INTEGER NULL REFERENCES \"Contracts\" (\"Id\")");
            if (!columns.Contains("RenewalRootContractId"))
                statements.Add("ALTER TABLE \"Contracts\" ADD COLUMN \"RenewalRootContractId\" INTEGER NULL REFERENCES \"Contracts\" (\"Id\")");
            if (!columns.Contains("RenewalSequence"))
                statements.Add("ALTER TABLE \"Contracts\" ADD COLUMN \"RenewalSequence\" INTEGER NOT NULL DEFAULT 1");
            statements.Add("CREATE UNIQUE INDEX IF NOT EXISTS \"IX_Contracts_RenewedFromContractId\" ON \"Contracts\" (\"RenewedFromContractId\") WHERE \"RenewedFromContractId\" IS NOT NULL");
            statements.Add("CREATE UNIQUE INDEX IF NOT EXISTS \"IX_Contracts_RenewalRootContractId_RenewalSequence\" ON \"Contracts\" (\"RenewalRootContractId\", \"RenewalSequence\") WHERE \"RenewalRootContractId\" IS NOT NULL");

            foreach (var sql in statements)
            {
                using var cmd = conn.CreateCommand();
                cmd.CommandText = sql;
                await cmd.ExecuteNonQueryAsync();
            }
        }
        finally
        {
            if (shouldClose)
                await db.Database.CloseConnectionAsync();
        }
    }
}
