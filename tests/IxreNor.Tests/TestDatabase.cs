/*
 * Points the program at a fresh SQLite local-client database in a temporary folder and lets the
 * program's own Bootstrapper make and seed it. The program reads MELRINIX_EDITION and
 * MELRINIX_SQLITE_ROOT on every use, so each test class gets its own database.
 */
using IxreNor.Infrastructure;
using IxreNor.Infrastructure.Startup;

namespace IxreNor.Tests;

public static class TestDatabase
{
    /// <summary>Runs before any test, so the program's settings, read once, carry sysroot's password.</summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void SetSettings() => Environment.SetEnvironmentVariable("SystemAccounts__SysrootPassword", SysrootPassword);

    public const string SysrootPassword = "Root#Setting1";

    /// <summary>Switches to a new empty database folder and bootstraps it.</summary>
    public static async Task<string> CreateAsync()
    {
        var root = Path.Combine(Path.GetTempPath(), "ixrenor-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        Environment.SetEnvironmentVariable("MELRINIX_EDITION", "LocalClient");
        Environment.SetEnvironmentVariable("MELRINIX_SQLITE_ROOT", root);
        await Bootstrapper.RunAsync();
        return root;
    }

    /// <summary>A context on the current test database.</summary>
    public static AppDbContext Open() => AppDbContextFactory.CreateDbContext();
}
