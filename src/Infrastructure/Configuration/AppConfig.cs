/*
 * Holds the database and export settings and turns them into a SQL Server connection string.
 * GetEffectiveConnectionString chooses between the raw override and the Local or Server profile
 * according to Mode, where 1 means server. Each DbConnectionConfig builds its own string from its
 * fields. CreateDefault gives a starting configuration, and GetOfficeLogoPathOrNull resolves the
 * optional logo file used for exports.
 */
using Microsoft.Data.SqlClient;
using System;
using System.IO;
using System.Text.Json.Serialization;

namespace IxreNor.Infrastructure.Configuration
{
    public sealed class AppConfig
    {
        /// <summary>
        /// Only 1 selects the Server profile and the "Server" display name; 0 and every other value
        /// are treated as Local.
        /// </summary>
        public int Mode { get; set; }
        public string ServerInstallMode { get; set; } = "Local";
        public bool AllowServerBootstrap { get; set; }

        public DbConnectionConfig Local { get; set; } = new();
        public DbConnectionConfig Server { get; set; } = new();

        public string? OverrideRawConnectionString { get; set; }

        public ExportSettings Export { get; set; } = new();

        public string GetEffectiveConnectionString()
        {
            try
            {
                // The override wins unless Mode is 1 and the override names a local source. For
                // example, Mode 1 with the default override localhost\\SQLEXPRESS passes the local
                // check, so the Server profile is built instead, while Mode 0 returns the override
                // directly.
                if (!string.IsNullOrWhiteSpace(OverrideRawConnectionString) &&
                    (Mode != 1 || !LooksLikeLocalSqlConnection(OverrideRawConnectionString!)))
                    return OverrideRawConnectionString!;

                var cfg = Mode == 1 ? Server : Local;
                return cfg.BuildConnectionString();
            }
            catch (Exception ex)
            {
                // In Mode 1 a failure is rethrown rather than falling back, so server mode never
                // opens the local database on its own; other modes get a fixed local express
                // string.
                if (Mode == 1)
                    throw new InvalidOperationException(
                        "تعذّر قراءة إعداد اتصال الخادم. لن يتم استخدام اتصال محلي تلقائيًا في وضع Server.", ex);

                return "Server=localhost\\SQLEXPRESS;Database=IxreNorDB;Trusted_Connection=True;TrustServerCertificate=True;MultipleActiveResultSets=True";
            }
        }

        private static bool LooksLikeLocalSqlConnection(string connectionString)
        {
            try
            {
                // A string the builder can't parse throws into the catch and counts as not local,
                // so in Mode 1 that override is still returned unchanged.
                var builder = new SqlConnectionStringBuilder(connectionString);
                var source = (builder.DataSource ?? string.Empty).Trim();
                // Only these exact names, and instances under them, count as local; any other host
                // name or address does not.
                return source.Equals(".", System.StringComparison.OrdinalIgnoreCase)
                    || source.Equals("(local)", System.StringComparison.OrdinalIgnoreCase)
                    || source.Equals("localhost", System.StringComparison.OrdinalIgnoreCase)
                    || source.StartsWith(".\\", System.StringComparison.OrdinalIgnoreCase)
                    || source.StartsWith("localhost\\", System.StringComparison.OrdinalIgnoreCase)
                    || source.StartsWith("(localdb)\\", System.StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns null when the path is unset, when the value is the literal Database (any case,
        /// after environment variables are expanded), when the file is missing, or on any error.
        /// Callers therefore only get a path that existed when it was checked.
        /// </summary>
        public string? GetOfficeLogoPathOrNull()
        {
            try
            {
                if (Export == null || string.IsNullOrWhiteSpace(Export.OfficeLogoPath))
                    return null;

                var p = Environment.ExpandEnvironmentVariables(Export.OfficeLogoPath.Trim());
                if (string.Equals(p, "Database", StringComparison.OrdinalIgnoreCase))
                    return null;

                return File.Exists(p) ? p : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// With Mode 0 and an override set, the default configuration connects through the
        /// override, not through the Local profile.
        /// </summary>
        public static AppConfig CreateDefault() => new()
        {
            Mode = 0,
            ServerInstallMode = "Local",
            AllowServerBootstrap = false,

            Local = new DbConnectionConfig
            {
                Server = "localhost\\SQLEXPRESS",
                Database = "IxreNorDB",
                IntegratedSecurity = true,
                TrustServerCertificate = true,
                MultipleActiveResultSets = true
            },

            Server = new DbConnectionConfig
            {
                Server = "YOUR_VPS_HOST,1433",
                Database = "IxreNorDB",
                Username = "YOUR_USER",
                Password = "YOUR_PASSWORD",
                Encrypt = true,
                TrustServerCertificate = true,
                MultipleActiveResultSets = true
            },

            OverrideRawConnectionString = "Server=localhost\\SQLEXPRESS;Database=IxreNorDB;Trusted_Connection=True;TrustServerCertificate=True;MultipleActiveResultSets=True",

            Export = new ExportSettings
            {
                OfficeLogoPath = "Database"
            }
        };

        /// <summary>
        /// Derived from Mode and skipped by JSON serialization, so it is never saved or loaded.
        /// </summary>
        [JsonIgnore]
        public string DatabaseMode => Mode == 1 ? "Server" : "Local";
    }

    public sealed class DbConnectionConfig
    {
        public string Server { get; set; } = "localhost\\SQLEXPRESS";
        public string Database { get; set; } = "IxreNorDB";

        public bool IntegratedSecurity { get; set; } = true;

        public string? Username { get; set; }
        public string? Password { get; set; }
        public bool Encrypt { get; set; }

        public bool TrustServerCertificate { get; set; } = true;
        public bool MultipleActiveResultSets { get; set; } = true;

        /// <summary>
        /// With integrated security, Username, Password and Encrypt are left out. Otherwise they
        /// are included, quoted where needed, so a null Username or Password produces an empty value.
        /// </summary>
        public string BuildConnectionString()
        {
            try
            {
                if (IntegratedSecurity)
                    return $"Server={Server};Database={Database};Trusted_Connection=True;TrustServerCertificate={TrustServerCertificate};MultipleActiveResultSets={MultipleActiveResultSets}";

                return new SqlConnectionStringBuilder
                {
                    DataSource = Server ?? string.Empty,
                    InitialCatalog = Database ?? string.Empty,
                    UserID = Username ?? string.Empty,
                    Password = Password ?? string.Empty,
                    Encrypt = Encrypt,
                    TrustServerCertificate = TrustServerCertificate,
                    MultipleActiveResultSets = MultipleActiveResultSets
                }.ConnectionString;
            }
            catch
            {
                return $"Server=localhost\\SQLEXPRESS;Database={Database};Trusted_Connection=True;TrustServerCertificate=True;MultipleActiveResultSets=True";
            }
        }
    }

    public sealed class ExportSettings
    {
        public string? OfficeLogoPath { get; set; }
    }
}
