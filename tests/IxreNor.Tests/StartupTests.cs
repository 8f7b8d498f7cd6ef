/*
 * Start path and the password rules sign-in rests on: the program's Bootstrapper
 * makes and seeds the local-client database, and running it again adds nothing.
 */
using IxreNor.Infrastructure;
using IxreNor.Infrastructure.Startup;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace IxreNor.Tests;

public class StartupTests
{
    /// <summary>
    /// Counts rows in twelve seeded tables so two bootstrap runs can be compared. Users are counted
    /// with IgnoreQueryFilters so that the system accounts, which the default filter hides, are
    /// included.
    /// </summary>
    private static async Task<Dictionary<string, int>> CountRowsAsync(AppDbContext db) => new()
    {
        ["users"] = await db.Users.IgnoreQueryFilters().CountAsync(),
        ["roles"] = await db.Roles.CountAsync(),
        ["permissions"] = await db.Permissions.CountAsync(),
        ["rolePermissions"] = await db.RolePermissions.CountAsync(),
        ["customerTypes"] = await db.CustomerTypes.CountAsync(),
        ["dialCodes"] = await db.CountryDialCodes.CountAsync(),
        ["countries"] = await db.Countries.CountAsync(),
        ["cities"] = await db.Cities.CountAsync(),
        ["nationalities"] = await db.Nationalities.CountAsync(),
        ["relationTypes"] = await db.AuthorizedRelationTypes.CountAsync(),
        ["services"] = await db.Services.CountAsync(),
        ["accounts"] = await db.PaymentAccounts.CountAsync(),
    };

    /// <summary>
    /// A fresh database is bootstrapped, its seed data is checked, and then Bootstrapper.RunAsync
    /// is run again on the same database, first unchanged and then with the admin role split under
    /// two names.
    /// </summary>
    [Fact]
    public async Task Bootstrap_MakesAndSeedsTheDatabase_AndASecondRunAddsNothing()
    {
        var root = await TestDatabase.CreateAsync();
        // The returned root is the temporary folder that CreateAsync pointed MELRINIX_SQLITE_ROOT
        // at, and the SQLite file is expected under its Data subfolder.
        Assert.True(File.Exists(Path.Combine(root, "Data", "melrinix_localclient.db")));

        using (var db = TestDatabase.Open())
        {
            // Sqlite mode follows from MELRINIX_EDITION being set to LocalClient before the
            // bootstrap.
            Assert.True(AppDbContextFactory.IsSqliteMode);
            // System accounts are only visible with IgnoreQueryFilters, as the next check on the
            // unfiltered set shows.
            var users = await db.Users.IgnoreQueryFilters().Where(u => u.IsSystem).Select(u => u.Username).ToListAsync();
            Assert.Contains("sysadmin", users);
            Assert.Contains("sysroot", users);
            // System accounts stay out of ordinary user lists.
            Assert.DoesNotContain(await db.Users.Select(u => u.Username).ToListAsync(), n => n == "sysadmin");

            var admin = await db.Roles.Include(r => r.RolePermissions).SingleAsync(r => r.Name == "admin");
            Assert.NotEmpty(admin.RolePermissions);
            var sysadmin = await db.Users.IgnoreQueryFilters().Include(u => u.UserRoles).ThenInclude(ur => ur.Role)
                .SingleAsync(u => u.Username == "sysadmin");
            Assert.Contains(sysadmin.UserRoles, ur => ur.Role!.Name == "admin");
            // A system account's password comes from its setting.
            var sysroot = await db.Users.IgnoreQueryFilters().SingleAsync(u => u.Username == "sysroot");
            Assert.True(PasswordHasher.VerifyPassword(TestDatabase.SysrootPassword, sysroot.Salt, sysroot.PasswordHash));

            Assert.Contains(await db.CustomerTypes.Select(t => t.NameAr).ToListAsync(), n => n == "مواطن");
            Assert.True(await db.CountryDialCodes.AnyAsync(d => d.DialCode == "+966"));
            Assert.True(await db.Countries.AnyAsync(c => c.Iso2 == "SA" && c.NameAr == "السعودية"));
            Assert.True(await db.PaymentAccounts.AnyAsync(a => a.IsDefault));

            var counts = await CountRowsAsync(db);
            // Every table in the count must be non-empty, so a seed step that adds nothing fails
            // here with the table's key in the message.
            Assert.All(counts, kv => Assert.True(kv.Value > 0, kv.Key + " is empty"));
        }

        Dictionary<string, int> before;
        using (var db = TestDatabase.Open())
            before = await CountRowsAsync(db);

        // The database has already been bootstrapped once, so this second run must leave every
        // count unchanged. Assert.Equal compares the two dictionaries entry by entry.
        await Bootstrapper.RunAsync();

        using (var db = TestDatabase.Open())
            Assert.Equal(before, await CountRowsAsync(db));

        // The admin role kept under its alias «administrator» beside a newer «admin»: the next start keeps
        // «admin» and merges the alias into it, members and permissions included.
        using (var db = TestDatabase.Open())
        {
            (await db.Roles.SingleAsync(r => r.Name == "admin")).Name = "administrator";
            // The rename is saved first, so the old row no longer holds the name "admin" by the
            // time a second role with that name is inserted.
            await db.SaveChangesAsync();
            db.Roles.Add(new Entities.Role { Name = "admin", Description = "مدير النظام", IsActive = true, IsBuiltin = true, CreatedAt = DateTime.UtcNow });
            await db.SaveChangesAsync();
        }
        // On this run, the existing «administrator» row and the newer «admin» row must end up as
        // one role.
        await Bootstrapper.RunAsync();
        using (var db = TestDatabase.Open())
        {
            Assert.False(await db.Roles.AnyAsync(r => r.Name == "administrator"));
            // The permissions held under the alias must be on «admin» after the merge, and
            // sysadmin's membership must point at «admin».
            Assert.NotEmpty((await db.Roles.Include(r => r.RolePermissions).SingleAsync(r => r.Name == "admin")).RolePermissions);
            var sysadmin = await db.Users.IgnoreQueryFilters().Include(u => u.UserRoles).ThenInclude(ur => ur.Role)
                .SingleAsync(u => u.Username == "sysadmin");
            Assert.Contains(sysadmin.UserRoles, ur => ur.Role!.Name == "admin");
            // A system account's password comes from its setting.
            var sysroot = await db.Users.IgnoreQueryFilters().SingleAsync(u => u.Username == "sysroot");
            Assert.True(PasswordHasher.VerifyPassword(TestDatabase.SysrootPassword, sysroot.Salt, sysroot.PasswordHash));
        }
    }

    [Fact]
    public void PasswordHash_VerifiesOnlyTheRightPassword_WithAFreshSaltEachTime()
    {
        PasswordHasher.HashPassword("Secret@1", out var salt, out var hash);
        Assert.True(PasswordHasher.VerifyPassword("Secret@1", salt, hash));
        Assert.False(PasswordHasher.VerifyPassword("secret@1", salt, hash));
        // An empty stored hash must not verify, even with the right password and salt.
        Assert.False(PasswordHasher.VerifyPassword("Secret@1", salt, Array.Empty<byte>()));

        PasswordHasher.HashPassword("Secret@1", out var salt2, out var hash2);
        // Hashing the same password twice must give a different salt and, as a result, a different
        // hash.
        Assert.NotEqual(salt, salt2);
        Assert.NotEqual(hash, hash2);
    }

    /// <summary>
    /// The four cases cover the rejected inputs: empty, three characters and a space. "abcd" at
    /// four characters is the shortest password accepted, which matches the four-character minimum
    /// in the create error message.
    /// </summary>
    [Theory]
    [InlineData("", false)]
    [InlineData("abc", false)]
    [InlineData("ab cd", false)]
    [InlineData("abcd", true)]
    public void PasswordPolicy_RejectsEmptyShortAndSpaced(string password, bool valid)
    {
        var result = PasswordHasher.ValidatePolicy(password);
        Assert.Equal(valid, result.IsValid);
        // Error is expected to be null exactly when the result is valid, so a valid result never
        // carries a message.
        Assert.Equal(valid, result.Error is null);
    }
}
