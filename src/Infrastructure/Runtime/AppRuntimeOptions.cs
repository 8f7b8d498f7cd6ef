/*
 * Decides which edition the app runs as and where its SQLite database lives, using environment
 * variables and a configuration that is built once on first use. The edition properties are
 * re-evaluated on every read. The path properties build on each other: the edition picks the data
 * folder name, the folder gives the default database path, and the path feeds the connection
 * string. A MELRINIX_EDITION variable with a matching value takes precedence over configuration for
 * the demo and local-client checks.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;

namespace IxreNor.Infrastructure.Runtime;

internal static class AppRuntimeOptions
{
    /// <summary>
    /// Lazy builds the configuration once, on first access; because reloadOnChange is false, later
    /// edits to the files are not seen while the app runs.
    /// </summary>
    private static readonly Lazy<IConfigurationRoot> ConfigLazy = new(BuildConfig);

    private static IConfigurationRoot Config => ConfigLazy.Value;

    public static bool IsDemoEdition
    {
        get
        {
            // Only the value "Demo" (any casing) short-circuits; any other value, including
            // "LocalClient", falls through to the configuration checks.
            var env = Environment.GetEnvironmentVariable("MELRINIX_EDITION");
            if (string.Equals(env, "Demo", StringComparison.OrdinalIgnoreCase))
                return true;

            var demo = Config.GetValue<bool?>("Demo:Enabled");
            // App:Edition is preferred, and the top-level Edition key is read only when it is
            // absent.
            var edition = Config["App:Edition"] ?? Config["Edition"];
            return demo == true
                   || string.Equals(edition, "Demo", StringComparison.OrdinalIgnoreCase);
        }
    }

    public static bool IsLocalClientEdition
    {
        get
        {
            var env = Environment.GetEnvironmentVariable("MELRINIX_EDITION");
            if (string.Equals(env, "LocalClient", StringComparison.OrdinalIgnoreCase))
                return true;

            var edition = Config["App:Edition"] ?? Config["Edition"];
            var mode = Config["Database:Mode"];
            return string.Equals(edition, "LocalClient", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(mode, "LocalClient", StringComparison.OrdinalIgnoreCase);
        }
    }

    public static bool IsSqliteEdition
    {
        get
        {
            // True for demo, for local client, or when the provider is SQLite in any casing;
            // everything else is the server edition.
            var provider = Config["Database:Provider"];
            return IsDemoEdition
                   || IsLocalClientEdition
                   || string.Equals(provider, "SQLite", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(provider, "Sqlite", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Falls back from TrialDays to Days and then to 30, then clamps the result: 0 becomes 1 and
    /// 500 becomes 365.
    /// </summary>
    public static int DemoTrialDays =>
        Math.Clamp(
            Config.GetValue<int?>("Demo:TrialDays")
            ?? Config.GetValue<int?>("Demo:Days")
            ?? 30,
            1,
            365);

    /// <summary>
    /// Demo is tested first, so a setup flagged as both demo and local client uses the demo folder.
    /// </summary>
    public static string RuntimeDataFolderName =>
        IsDemoEdition
            ? "IxreNor_Demo"
            : IsLocalClientEdition || IsSqliteEdition
                ? "IxreNor_LocalClient"
                : "IxreNor";

    public static string SqliteRootDirectory
    {
        get
        {
            // If MELRINIX_SQLITE_ROOT is set, even to whitespace, MELRINIX_DEMO_ROOT is never
            // consulted, and a whitespace value then falls back to LocalApplicationData.
            var root = Environment.GetEnvironmentVariable("MELRINIX_SQLITE_ROOT")
                       ?? Environment.GetEnvironmentVariable("MELRINIX_DEMO_ROOT");
            if (!string.IsNullOrWhiteSpace(root))
                return root;

            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                RuntimeDataFolderName);
        }
    }

    public static string SqliteDatabasePath
    {
        get
        {
            // A configured path is used after %VAR% expansion; a relative path resolves against
            // the current directory.
            var configured = Config["Database:Path"] ?? Config["Database:SqlitePath"];
            if (!string.IsNullOrWhiteSpace(configured))
                return Environment.ExpandEnvironmentVariables(configured);

            // Without a configured path, a non-demo edition uses
            // <root>\Data\melrinix_localclient.db.
            var fileName = IsDemoEdition ? "melrinix_demo.db" : "melrinix_localclient.db";
            return Path.Combine(SqliteRootDirectory, "Data", fileName);
        }
    }

    // Legacy names that delegate to the shared SQLite DB.
    public static string DemoRootDirectory => SqliteRootDirectory;

    public static string DemoDatabasePath => SqliteDatabasePath;

    public static string SqliteConnectionString
    {
        get
        {
            // Reading this property creates the database's folder as a side effect, so the file
            // can be opened on first run.
            var directory = Path.GetDirectoryName(SqliteDatabasePath);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);
            // Foreign keys are enforced on each connection, and commands wait up to 30 seconds.
            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = SqliteDatabasePath,
                ForeignKeys = true,
                Pooling = true,
                DefaultTimeout = 30
            };

            return builder.ConnectionString;
        }
    }

    public static string DemoSqliteConnectionString => SqliteConnectionString;

    /// <summary>
    /// One setting by key, such as SystemAccounts:SysadminPassword, from appsettings.json or an
    /// environment variable (SystemAccounts__SysadminPassword); null when it is not set.
    /// </summary>
    public static string? GetSetting(string key) => Config[key];

    private static IConfigurationRoot BuildConfig()
    {
        var baseDir = AppContext.BaseDirectory;
        var cwd = Directory.GetCurrentDirectory();

        var builder = new ConfigurationBuilder()
            .SetBasePath(baseDir)
            .AddJsonFile("appsettings.json", optional: true, reloadOnChange: false);

        try
        {
            // The working-directory file is added only when it differs from the base directory,
            // with a trailing backslash ignored, so the same file is not loaded twice. When it is
            // added, its keys override the base file's keys.
            if (!string.Equals(
                    Path.GetFullPath(cwd).TrimEnd('\\'),
                    Path.GetFullPath(baseDir).TrimEnd('\\'),
                    StringComparison.OrdinalIgnoreCase))
            {
                builder.AddJsonFile(
                    Path.Combine(cwd, "appsettings.json"),
                    optional: true,
                    reloadOnChange: false);
            }
        }
        catch
        {
            // Ignore invalid current directory patterns.
        }

        // Environment variables are added last and override both files; nested keys use a double
        // underscore, as in Database__Provider.
        builder.AddEnvironmentVariables();
        return builder.Build();
    }
}
