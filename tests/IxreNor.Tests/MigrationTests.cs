/*
 * The server edition's schema (SQL Server by migrations), checked without a server through
 * EF's own services on a SQL Server-configured AppDbContext: the migration chain is found in id
 * order, the snapshot matches the model, the chain's operations applied in order give exactly the
 * model's tables, columns, keys and indexes, and the script EF generates creates every table.
 */
using IxreNor.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using Xunit;

namespace IxreNor.Tests;

/// <summary>
/// The tests only build and read EF's migration and model services; the connection string is never
/// opened, so no SQL Server is needed.
/// </summary>
public class MigrationTests
{
    // The SQL Server model must be built even where the process's edition flag says SQLite, as it
    // does for the other test classes.
    private static AppDbContext SqlServerContext()
    {
        // The variable is process-wide, so setting it here also leaves LocalClient for whatever
        // test runs next.
        Environment.SetEnvironmentVariable("MELRINIX_EDITION", "LocalClient");
        return new AppDbContext(new DbContextOptionsBuilder<AppDbContext>()
            .UseSqlServer("Server=.;Database=IxreNorMigrationCheck;Trusted_Connection=True;TrustServerCertificate=True").Options);
    }

    /// <summary>
    /// Reduces a column to one comparable string, so migration operations and the relational model
    /// can be compared as sets; an enum default becomes its integer, so an enum from the model and
    /// a number from a migration match.
    /// </summary>
    private static string Column(string name, string? type, bool nullable, object? value, string? sql) =>
        $"col {name} {type} {(nullable ? "null" : "not null")} {(value is Enum ? Convert.ToInt32(value) : value)}{sql}";

    [Fact]
    public void Chain_IsFoundInIdOrder_AndTheSnapshotMatchesTheModel()
    {
        using var db = SqlServerContext();
        // Confirms the context really uses the SQL Server provider before its migrations are read.
        Assert.Equal("Microsoft.EntityFrameworkCore.SqlServer", db.Database.ProviderName);
        // The ids begin with timestamps, so the expected list is also the order in which the chain
        // is applied.
        Assert.Equal(new[]
        {
            "20260301000000_Rebuild_InitialBaseline",
            "20260310000000_AddInternalTasks",
            "20260315000000_AddInternalTaskConversation",
            "20260324123000_AddLitigationLevelSnapshotToLegalCaseSessions",
            "20260324220000_AddCassationAndHijriDeadlineFields",
            "20260526045946_AddPaymentAccounts",
        }, db.Database.GetMigrations());
        // Compares the last snapshot with the current model; any difference means a migration is
        // missing.
        Assert.False(db.Database.HasPendingModelChanges());
    }

    [Fact]
    public void Chain_AppliedInOrder_GivesExactlyTheModelsSchema()
    {
        using var db = SqlServerContext();
        var assembly = db.GetService<IMigrationsAssembly>();
        var built = new Dictionary<string, SortedSet<string>>();
        // Returns the table's set, creating an empty one the first time a table is mentioned.
        SortedSet<string> T(string table) => built.TryGetValue(table, out var s) ? s : built[table] = new();

        // The chain is folded in order; an AlterColumn can only find its old form if the operation
        // that created that form came earlier.
        foreach (var type in assembly.Migrations.Values)
            foreach (var op in assembly.CreateMigration(type, db.Database.ProviderName!).UpOperations)
                switch (op)
                {
                    case CreateTableOperation c:
                        c.Columns.ForEach(x => T(c.Name).Add(Column(x.Name, x.ColumnType, x.IsNullable, x.DefaultValue, x.DefaultValueSql)));
                        T(c.Name).Add("pk " + c.PrimaryKey!.Name);
                        c.ForeignKeys.ForEach(f => T(c.Name).Add($"fk {f.Name} {f.OnDelete}"));
                        break;
                    case AddColumnOperation a:
                        T(a.Table).Add(Column(a.Name, a.ColumnType, a.IsNullable, a.DefaultValue, a.DefaultValueSql));
                        break;
                    case AlterColumnOperation a:
                        // Remove must succeed: the altered column's old description has to equal
                        // what the earlier operations built, or the chain does not agree with
                        // itself.
                        Assert.True(T(a.Table).Remove(Column(a.Name, a.OldColumn.ColumnType, a.OldColumn.IsNullable, a.OldColumn.DefaultValue, a.OldColumn.DefaultValueSql)));
                        T(a.Table).Add(Column(a.Name, a.ColumnType, a.IsNullable, a.DefaultValue, a.DefaultValueSql));
                        break;
                    case AddForeignKeyOperation f:
                        T(f.Table).Add($"fk {f.Name} {f.OnDelete}");
                        break;
                    case CreateIndexOperation i:
                        T(i.Table).Add($"ix {i.Name} {i.IsUnique} {i.Filter}");
                        break;
                    // Schema creation and raw SQL do not change the table shapes compared here.
                    case EnsureSchemaOperation or SqlOperation:
                        break;
                    default:
                        // Any other kind of operation, such as a drop or rename, fails the test,
                        // because the fold cannot account for it.
                        throw new Xunit.Sdk.XunitException("unexpected operation " + op.GetType().Name);
                }

        // The design-time model is compared, the same model the snapshot check uses.
        var model = db.GetService<IDesignTimeModel>().Model.GetRelationalModel();
        var expected = model.Tables.ToDictionary(t => t.Name, t => new SortedSet<string>(
            t.Columns.Select(c => Column(c.Name, c.StoreType, c.IsNullable, c.DefaultValue, c.DefaultValueSql))
                .Append("pk " + t.PrimaryKey!.Name)
                .Concat(t.ForeignKeyConstraints.Select(f => $"fk {f.Name} {f.OnDeleteAction}"))
                .Concat(t.Indexes.Select(i => $"ix {i.Name} {i.IsUnique} {i.Filter}"))));
        // Both sides must have the same table names before the per-table sets are compared.
        Assert.Equal(expected.Keys.Order(), built.Keys.Order());
        foreach (var (table, items) in expected)
            Assert.Equal(items, built[table]);
    }

    [Fact]
    public void Script_CreatesEveryTableOfTheModel()
    {
        using var db = SqlServerContext();
        // GenerateScript with no arguments scripts the whole chain, from an empty database to the
        // last migration.
        var script = db.GetService<IMigrator>().GenerateScript();
        foreach (var table in db.Model.GetRelationalModel().Tables)
            Assert.Contains($"CREATE TABLE [{table.Schema}].[{table.Name}] (", script);
        // Line endings are normalised so the data update written in a migration's SQL matches on
        // any platform.
        Assert.Contains("UPDATE s\nSET s.LitigationLevelSnapshot = 3", script.ReplaceLineEndings("\n"));
    }
}
