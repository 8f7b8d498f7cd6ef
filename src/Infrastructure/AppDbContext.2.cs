/*
 * Configures Entity Framework Core for the app's SQL Server tables. OnConfiguring supplies a
 * fallback connection only when no provider was already set. The DbSet properties expose each
 * table for queries and saves. OnModelCreating adds keys, indexes, delete rules and row-version
 * tokens on top of the conventions EF infers from the entity classes.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using IxreNor.Entities;

namespace IxreNor.Infrastructure;

/// <summary>
/// Database context — EF Core configuration maps entities to tables.
/// </summary>
public partial class AppDbContext : DbContext
{
    /// <summary>Connection used when the options are not configured elsewhere.</summary>
    public static string DefaultConnectionString { get; set; } =
        "Server=.\\SQLEXPRESS;Database=IxreNorDB;Trusted_Connection=True;TrustServerCertificate=True;Encrypt=False;MultipleActiveResultSets=True";

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        // Options supplied from outside already count as configured, so the connection string is
        // only a fallback. Changing DefaultConnectionString before a context is first created
        // changes which database that context opens.
        if (!optionsBuilder.IsConfigured)
            optionsBuilder.UseSqlServer(DefaultConnectionString);
        // This runs whether or not the fallback was used. Migrations therefore proceed without
        // reporting differences between this model and the latest migration snapshot.
        optionsBuilder.ConfigureWarnings(w =>
            w.Ignore(RelationalEventId.PendingModelChangesWarning));
    }

    public DbSet<Role> Roles { get; set; } = null!;
    public DbSet<Permission> Permissions { get; set; } = null!;
    public DbSet<UserRole> UserRoles { get; set; } = null!;
    public DbSet<RolePermission> RolePermissions { get; set; } = null!;
    public DbSet<Team> Teams { get; set; } = null!;
    public DbSet<IdentitySettings> IdentitySettings { get; set; } = null!;
    public DbSet<IdentityAttachment> IdentityAttachments { get; set; } = null!;
    public DbSet<CountryDialCode> CountryDialCodes { get; set; } = null!;
    public DbSet<IxreNor.Entities.Country> Countries { get; set; } = null!;
    public DbSet<Nationality> Nationalities { get; set; } = null!;
    public DbSet<AuthorizedRelationType> AuthorizedRelationTypes { get; set; } = null!;
    public DbSet<CustomerNumberingSettings> CustomerNumberingSettings { get; set; } = null!;
    public DbSet<CustomerAuthorizedPerson> CustomerAuthorizedPeople { get; set; } = null!;
    public DbSet<CustomerCoLawyer> CustomerCoLawyers { get; set; } = null!;
    public DbSet<Employee> Employees { get; set; } = null!;
    public DbSet<PayrollRunLine> PayrollRunLines { get; set; } = null!;
    public DbSet<LegalCaseDeadline> LegalCaseDeadlines { get; set; } = null!;

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<Role>(b =>
        {
            // Unique index: saving a second role with an existing Name fails with a database error
            // at SaveChanges.
            b.HasIndex(r => r.Name).IsUnique();
        });

        modelBuilder.Entity<Permission>(b =>
        {
            b.HasIndex(p => p.Name).IsUnique();
        });

        modelBuilder.Entity<UserRole>(b =>
        {
            // The composite key lets each user–role pair exist at most once; adding a duplicate
            // pair fails.
            b.HasKey(ur => new { ur.UserId, ur.RoleId });
            // Restrict: a user or role that still has UserRole rows cannot be deleted until those
            // links are removed.
            b.HasOne(ur => ur.User)
                .WithMany(u => u.UserRoles)
                .HasForeignKey(ur => ur.UserId)
                .OnDelete(DeleteBehavior.Restrict);
            b.HasOne(ur => ur.Role)
                .WithMany(r => r.UserRoles)
                .HasForeignKey(ur => ur.RoleId)
                .OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<RolePermission>(b =>
        {
            b.HasKey(rp => new { rp.RoleId, rp.PermissionId });
            // Cascade, unlike UserRole: deleting a role or a permission also deletes its
            // RolePermission links.
            b.HasOne(rp => rp.Role)
                .WithMany(r => r.RolePermissions)
                .HasForeignKey(rp => rp.RoleId)
                .OnDelete(DeleteBehavior.Cascade);
            b.HasOne(rp => rp.Permission)
                .WithMany(p => p.RolePermissions)
                .HasForeignKey(rp => rp.PermissionId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<Team>(b =>
        {
            // Non-unique, unlike Role and Permission: two teams may share a name, and the index
            // only speeds lookups.
            b.HasIndex(t => t.Name);
        });

        modelBuilder.Entity<IdentitySettings>(b =>
        {
            // Row-version concurrency token: SQL Server changes it on every update. SaveChanges
            // throws DbUpdateConcurrencyException if the row changed after it was read. The
            // entities below use the same pattern.
            b.Property(x => x.RowVersion).IsRowVersion();
        });

        modelBuilder.Entity<IdentityAttachment>(b =>
        {
            b.HasIndex(a => a.IdentityId);
        });

        modelBuilder.Entity<CountryDialCode>(b =>
        {
            b.Property(x => x.RowVersion).IsRowVersion();
        });

        modelBuilder.Entity<IxreNor.Entities.Country>(b =>
        {
            b.Property(x => x.RowVersion).IsRowVersion();
            // The property is stored under a column with a different name. Renaming either the
            // property or the column needs this mapping kept in step so existing rows still load.
            b.Property(x => x.IsErpIsoPlaceholder).HasColumnName("IsSeedIsoName");
        });

        modelBuilder.Entity<Nationality>(b =>
        {
            b.Property(x => x.RowVersion).IsRowVersion();
            b.Property(x => x.IsErpIsoPlaceholder).HasColumnName("IsSeedIsoName");
        });

        modelBuilder.Entity<AuthorizedRelationType>(b =>
        {
            b.Property(x => x.RowVersion).IsRowVersion();
            b.Property(x => x.IsErpIsoPlaceholder).HasColumnName("IsSeedIsoName");
        });

        modelBuilder.Entity<CustomerNumberingSettings>(b =>
        {
            b.Property(x => x.RowVersion).IsRowVersion();
        });

        modelBuilder.Entity<CustomerAuthorizedPerson>(b =>
        {
            b.Property(x => x.RowVersion).IsRowVersion();
            // These indexes are non-unique, so the same ID or visa number may repeat across rows;
            // they only speed searches.
            b.HasIndex(x => x.QatariId);
            b.HasIndex(x => x.ExpatId);
            b.HasIndex(x => x.VisaNo);
        });

        modelBuilder.Entity<CustomerCoLawyer>(b =>
        {
            b.Property(x => x.RowVersion).IsRowVersion();
            b.HasIndex(x => x.LawyerCode);
            b.HasIndex(x => x.VisaNo);
        });

        modelBuilder.Entity<Employee>(b =>
        {
            b.Property(x => x.RowVersion).IsRowVersion();
            // EmployeeNumber is indexed but not unique, so duplicate numbers are not blocked by
            // the database.
            b.HasIndex(x => x.EmployeeNumber);
            b.HasIndex(x => x.QatariId);
            b.HasIndex(x => x.ExpatId);
        });

        modelBuilder.Entity<PayrollRunLine>(b =>
        {
            // Speeds loading all lines that belong to one payroll run.
            b.HasIndex(l => l.PayrollRunId);
        });

        modelBuilder.Entity<LegalCaseDeadline>(b =>
        {
            b.HasIndex(x => x.LegalCaseId);
            // Speeds filtering or sorting deadlines by due date across all cases.
            b.HasIndex(x => x.DueDate);
        });
    }
}
