/*
 * Configures Entity Framework Core for the app's tables. OnConfiguring supplies a fallback
 * connection only when no provider was already set: the SQLite file in the SQLite editions, else
 * SQL Server. The DbSet properties expose each table for queries and saves; the model itself is
 * built in AppDbContext.cs.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using IxreNor.Entities;
using IxreNor.Infrastructure.Runtime;

namespace IxreNor.Infrastructure;

/// <summary>
/// Database context — EF Core configuration maps entities to tables.
/// </summary>
public partial class AppDbContext : DbContext
{
    /// <summary>Context on the current edition's database (OnConfiguring picks it).</summary>
    public AppDbContext() { }

    /// <summary>Context on the database the options name (AppDbContextFactory, DataResetService).</summary>
    public AppDbContext(DbContextOptions<AppDbContext> options) : base(options) { }

    /// <summary>Connection used when the options are not configured elsewhere.</summary>
    public static string DefaultConnectionString { get; set; } =
        "Server=.\\SQLEXPRESS;Database=IxreNorDB;Trusted_Connection=True;TrustServerCertificate=True;Encrypt=False;MultipleActiveResultSets=True";

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        // Options supplied from outside already count as configured, so the connection string is
        // only a fallback. Changing DefaultConnectionString before a context is first created
        // changes which database that context opens.
        if (!optionsBuilder.IsConfigured)
        {
            if (AppRuntimeOptions.IsSqliteEdition)
                optionsBuilder.UseSqlite(AppRuntimeOptions.SqliteConnectionString);
            else
                optionsBuilder.UseSqlServer(DefaultConnectionString);
        }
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
    public DbSet<User> Users { get; set; } = null!;
    public DbSet<TeamMember> TeamMembers { get; set; } = null!;
    public DbSet<InternalTask> InternalTasks { get; set; } = null!;
    public DbSet<InternalTaskRecipient> InternalTaskRecipients { get; set; } = null!;
    public DbSet<InternalTaskMessage> InternalTaskMessages { get; set; } = null!;
    public DbSet<InternalTaskMessageAttachment> InternalTaskMessageAttachments { get; set; } = null!;
    public DbSet<InternalTaskNotification> InternalTaskNotifications { get; set; } = null!;
    public DbSet<City> Cities { get; set; } = null!;
    public DbSet<CustomerType> CustomerTypes { get; set; } = null!;
    public DbSet<Customer> Customers { get; set; } = null!;
    public DbSet<PayrollRun> PayrollRuns { get; set; } = null!;
    public DbSet<Service> Services { get; set; } = null!;
    public DbSet<Contract> Contracts { get; set; } = null!;
    public DbSet<ContractAttachment> ContractAttachments { get; set; } = null!;
    public DbSet<PowerOfAttorney> PowersOfAttorney { get; set; } = null!;
    public DbSet<PowerOfAttorneyAttachment> PowerOfAttorneyAttachments { get; set; } = null!;
    public DbSet<PaymentTransaction> PaymentTransactions { get; set; } = null!;
    public DbSet<PaymentAccount> PaymentAccounts { get; set; } = null!;
    public DbSet<ReceiptVoucher> ReceiptVouchers { get; set; } = null!;
    public DbSet<ExpenseVoucher> ExpenseVouchers { get; set; } = null!;
    public DbSet<LegalCase> LegalCases { get; set; } = null!;
    public DbSet<LegalCaseStatusHistory> LegalCaseStatusHistories { get; set; } = null!;
    public DbSet<GovernmentTransaction> GovernmentTransactions { get; set; } = null!;
    public DbSet<GovernmentTransactionHistory> GovernmentTransactionHistories { get; set; } = null!;
    public DbSet<LegalCaseSession> LegalCaseSessions { get; set; } = null!;
    public DbSet<LegalCaseSessionAttachment> LegalCaseSessionAttachments { get; set; } = null!;
}
