/*
 * Backup, restore and factory reset, government transactions and finance analytics. The reset
 * runs DataResetService on the local-client database and the next start's Bootstrapper; backup
 * and restore are SQL Server only, so their refusals are tested. The two view models touch WPF in
 * their constructors, busy setters and message boxes, so they are made without a constructor and
 * only their data steps that name no WPF type are run, through reflection.
 */
using System.Collections.ObjectModel;
using System.Reflection;
using System.Runtime.CompilerServices;
using IxreNor.Contracts;
using IxreNor.Entities;
using IxreNor.Infrastructure;
using IxreNor.Infrastructure.Auth;
using IxreNor.Infrastructure.Startup;
using IxreNor.Models;
using IxreNor.Services;
using IxreNor.ViewModels;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace IxreNor.Tests;

/// <summary>
/// Shared state among these tests: AuthContext.SetCurrent, CustomersService.ResolveAuthContext and
/// the MELRINIX_EDITION variable are process-wide, so each test sets what it needs before use, and
/// the edition is put back to LocalClient after the demo checks.
/// </summary>
public class MaintenanceGovernmentAndFinanceTests
{
    /// <summary>
    /// Covers instance and static members, public and non-public, so one GetMethod call finds
    /// private instance steps such as RefreshLookupsAsync as well as the static AddHistory.
    /// </summary>
    private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>An internal Maintenance service of the program.</summary>
    private static object Maintenance(string name, params object[] args)
        => Activator.CreateInstance(typeof(AppDbContext).Assembly.GetType("IxreNor.Infrastructure.Maintenance." + name)!, args)!;

    /// <summary>Calls a (private) async method and returns its result, if any.</summary>
    private static async Task<object?> CallAsync(object target, string method, params object?[] args)
    {
        // The method must return a Task. When the target is an async method, its exception is
        // stored in the task instead of being wrapped by Invoke, so awaiting it lets
        // Assert.ThrowsAsync see the original exception type.
        var task = (Task)target.GetType().GetMethod(method, Any)!.Invoke(target, args)!;
        await task;
        // The declared type is only Task, so the value is read from the runtime task type; callers
        // pass this result on as the query or value argument of a later step.
        return task.GetType().GetProperty("Result")?.GetValue(task);
    }

    /// <summary>A view model without its WPF constructor: only its bound collections are made.</summary>
    private static T Bare<T>()
    {
        // No constructor or field initializer runs, so every field starts as null or zero and
        // nothing the constructor would start (timers, Application hooks) exists.
        var vm = (T)RuntimeHelpers.GetUninitializedObject(typeof(T));
        foreach (var f in typeof(T).GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
        {
            // Reading FieldType loads the field's type; for a type from a WPF assembly that cannot
            // be loaded here this throws, and the field is simply left null.
            try
            {
                // Only fields typed as a constructed ObservableCollection<> are filled, so the
                // load steps can clear and add to the bound lists; any other collection stays
                // null.
                if (f.FieldType.IsGenericType && f.FieldType.GetGenericTypeDefinition() == typeof(ObservableCollection<>))
                    f.SetValue(vm, Activator.CreateInstance(f.FieldType));
            }
            catch (FileNotFoundException) { /* a WPF-typed field */ }
        }
        return vm;
    }

    /// <summary>
    /// Adds an active user with exactly one role looked up by name; SingleAsync throws if that role
    /// is missing or repeated. The id is read after SaveChangesAsync, once the database has
    /// assigned it.
    /// </summary>
    private static async Task<int> AddUserAsync(string username, string role)
    {
        using var db = TestDatabase.Open();
        var user = new User { Username = username, FullName = "المستخدم " + username, Email = username + "@office.test", IsActive = true, CreatedAt = DateTime.UtcNow };
        user.UserRoles.Add(new UserRole { RoleId = await db.Roles.Where(r => r.Name == role).Select(r => r.Id).SingleAsync() });
        db.Users.Add(user);
        await db.SaveChangesAsync();
        return user.Id;
    }

    /// <summary>
    /// IgnoreQueryFilters keeps any global filter on Users from hiding the seeded account; the
    /// returned context always carries the admin role, whichever account is named.
    /// </summary>
    private static async Task<AuthContext> SystemUserAsync(string username)
    {
        using var db = TestDatabase.Open();
        var u = await db.Users.IgnoreQueryFilters().SingleAsync(x => x.Username == username);
        return new AuthContext(u.Id, u.Username, u.FullName, true, true, true, new[] { "admin" });
    }

    /// <summary>
    /// Builds the context in memory without touching the database, so the id must belong to a user
    /// added earlier for scoped queries to find its data.
    /// </summary>
    private static AuthContext Lawyer(int id) => new(id, "lawyer" + id, "المحامي " + id, true, false, false, new[] { "lawyer" });

    /// <summary>A customer saved through CustomersService by the admin, with its primary lawyer.</summary>
    private static async Task<(int Id, string Code)> AddCustomerAsync(AuthContext admin, string name, int lawyerId)
    {
        // ResolveAuthContext is a static hook, so this admin stays in effect for every later
        // CustomersService call in the process until it is set again.
        CustomersService.ResolveAuthContext = () => admin;
        int typeId;
        using (var db = TestDatabase.Open())
            typeId = await db.CustomerTypes.Select(t => t.Id).FirstAsync();
        // The numbers are derived from the lawyer's id so customers of different lawyers do not
        // collide: id 7 gives IdOrRegNo "1000000007" and Mobile "500000007"; a second customer for
        // the same lawyer would repeat them.
        var res = await new CustomersService().CreateOrUpdateAsync(new CustomerSaveDto
        {
            CustomerTypeId = typeId, Name = name, IdOrRegNo = "1" + lawyerId.ToString("D9"), MobileDialCode = "+966",
            Mobile = "5" + lawyerId.ToString("D8"), Address = new AddressDto { City = "الرياض" }, PrimaryLawyerUserId = lawyerId
        });
        Assert.True(res.Success, res.Message);
        // The success message is split on ':'; the second part must parse as the new customer's id
        // and the third is taken as its code.
        var parts = res.Message!.Split(':');
        return (int.Parse(parts[1]), parts[2]);
    }

    // ---------------------------------------------------------------- backup, restore and factory reset

    [Fact]
    public async Task FactoryReset_EmptiesTheData_ReseedsReferenceDataAndSystemUsers_AndTheNextStartCompletesTheSeed()
    {
        // Each test starts from a freshly created database.
        await TestDatabase.CreateAsync();
        var admin = await SystemUserAsync("sysadmin");
        // A customer and a non-system lawyer give the reset real data to remove.
        await AddCustomerAsync(admin, "شركة قبل التهيئة", await AddUserAsync("lawyer1", "lawyer"));

        // As MainWindow's reset button does, on a context from the factory.
        await CallAsync(Maintenance("DataResetService", TestDatabase.Open()), "FactoryResetAsync", false);

        // A new context reads what the reset left, not entities tracked by the context the reset
        // ran on.
        using (var db = TestDatabase.Open())
        {
            Assert.Equal(0, await db.Customers.CountAsync());
            Assert.False(await db.Users.IgnoreQueryFilters().AnyAsync(u => u.Username == "lawyer1"));
            Assert.True(await db.Countries.AnyAsync() && await db.Cities.AnyAsync() && await db.CustomerTypes.AnyAsync()
                        && await db.AuthorizedRelationTypes.AnyAsync() && await db.Services.AnyAsync());
            // Exactly the two system accounts remain, in name order; lawyer1 is gone with the
            // other data.
            Assert.Equal(new[] { "sysadmin", "sysroot" }, await db.Users.IgnoreQueryFilters().OrderBy(u => u.Username).Select(u => u.Username).ToListAsync());
            Assert.True(await db.Roles.AnyAsync(r => r.Name == "admin"));
            // The reseed skips the permission catalogue and the payment accounts, so App's readiness
            // check (sysadmin, an admin role and any permission) fails and the next start bootstraps.
            Assert.False(await db.Permissions.AnyAsync());
            Assert.False(await db.PaymentAccounts.AnyAsync());
        }

        // Runs the startup seeding as the next launch would, after the readiness check fails on
        // the missing permissions.
        await Bootstrapper.RunAsync();
        using (var db = TestDatabase.Open())
        {
            Assert.True(await db.Permissions.AnyAsync());
            Assert.True(await db.RolePermissions.AnyAsync(rp => rp.Role!.Name == "admin"));
            Assert.True(await db.PaymentAccounts.AnyAsync(a => a.IsDefault));
        }

        // Only sysroot's context carries the reset key MainWindow asks for (system users pass every
        // HasPermission, so its name check decides); the key never shows in UI lists.
        var root = await AuthContextExtensions.BuildAuthContextAsync((await SystemUserAsync("sysroot")).UserId);
        // Contexts come from the database here, so the permission lists reflect what the reseed
        // and bootstrap stored.
        var sysadmin = await AuthContextExtensions.BuildAuthContextAsync((await SystemUserAsync("sysadmin")).UserId);
        Assert.Contains(HiddenPermissions.System_DataFactoryReset, root!.Permissions);
        Assert.DoesNotContain(HiddenPermissions.System_DataFactoryReset, sysadmin!.Permissions);
        // The UI list is filtered even for sysroot, whose raw permissions do hold the key.
        Assert.DoesNotContain(HiddenPermissions.System_DataFactoryReset, root.EffectivePermissionsForUi());
    }

    [Fact]
    public async Task Backup_RefusesBlankPathMissingFolderNonServerDatabaseAndDemo_RestoreIsForSysrootAndAnExistingFile()
    {
        // CreateAsync returns the test folder, used as the place for backup files.
        var root = await TestDatabase.CreateAsync();
        var backup = Maintenance("DatabaseBackupService");
        // Local wrappers pass CancellationToken.None and await the private-or-public service
        // method through CallAsync, so thrown exceptions surface as their own types.
        Task Create(string path) => CallAsync(backup, "CreateBackupAsync", path, CancellationToken.None);
        Task Restore(string path, string? user) => CallAsync(backup, "RestoreBackupAsync", path, user, CancellationToken.None);

        // A whitespace-only path is refused as blank.
        await Assert.ThrowsAsync<ArgumentException>(() => Create(" "));
        // The folder "none" is never created, so the target's directory does not exist.
        await Assert.ThrowsAsync<DirectoryNotFoundException>(() => Create(Path.Combine(root, "none", "copy.zip")));
        // The local-client database is SQLite: SqlClient refuses its connection string (keyword
        // "Foreign Keys") before the database-name check, and nothing is written.
        await Assert.ThrowsAsync<ArgumentException>(() => Create(Path.Combine(root, "copy.zip")));
        // None of the refusals above leaves a partial backup file behind.
        Assert.Empty(Directory.GetFiles(root, "copy*"));

        var existing = Path.Combine(root, "old.zip");
        // Any existing file suffices, since every restore below is refused before its content is
        // read.
        File.WriteAllBytes(existing, new byte[] { 1 });
        // Only sysroot may restore; sysadmin is refused before any file work.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => Restore(existing, "sysadmin"));
        // sysroot's restore stops at its safety copy, before the database is opened.
        await Assert.ThrowsAsync<ArgumentException>(() => Restore(existing, "sysroot"));
        // Only the original file is left: the refused restores wrote no safety copy or other zip.
        Assert.Equal(new[] { existing }, Directory.GetFiles(root, "*.zip*"));
        // A blank path is still refused with ArgumentException when the user name is padded and in
        // mixed case.
        await Assert.ThrowsAsync<ArgumentException>(() => Restore("", " SysRoot "));
        await Assert.ThrowsAsync<FileNotFoundException>(() => Restore(Path.Combine(root, "missing.zip"), "sysroot"));

        // The edition is read from the environment, and the variable is process-wide; the finally
        // block restores LocalClient so later tests get the edition they expect.
        Environment.SetEnvironmentVariable("MELRINIX_EDITION", "Demo");
        try
        {
            const string demo = "خاصية النسخ الاحتياطي للبيانات غير متاحة في النسخة التجريبية.";
            Assert.Equal(demo, (await Assert.ThrowsAsync<InvalidOperationException>(() => Create(Path.Combine(root, "copy.zip")))).Message);
            // A restore first writes a safety copy, which the demo edition refuses too.
            Assert.Equal(demo, (await Assert.ThrowsAsync<InvalidOperationException>(() => Restore(existing, "sysroot"))).Message);
        }
        finally
        {
            Environment.SetEnvironmentVariable("MELRINIX_EDITION", "LocalClient");
        }
    }

    // ---------------------------------------------------------------- government transactions

    [Fact]
    public async Task GovernmentTransactions_LookupsScopedToTheLawyer_NextNumberCountsArchived_HistoryNewestFirst()
    {
        // Two lawyers, each with one customer, let the test show that lookups are limited to the
        // current lawyer's customers.
        await TestDatabase.CreateAsync();
        var admin = await SystemUserAsync("sysadmin");
        var lawyerA = await AddUserAsync("lawyerA", "lawyer");
        var lawyerB = await AddUserAsync("lawyerB", "lawyer");
        var mine = await AddCustomerAsync(admin, "شركة الأفق", lawyerA);
        await AddCustomerAsync(admin, "مؤسسة النخيل", lawyerB);

        int gtId;
        using (var db = TestDatabase.Open())
        {
            // Two earlier transactions of the customer, the later one archived (IsActive false).
            var gts = new[] { 1, 2 }.Select(i => new GovernmentTransaction
            {
                CustomerId = mine.Id, CustomerSequence = i, TransactionNumber = $"GT-{mine.Code}-{i}", IsActive = i == 1,
                AuthorityName = "وزارة العدل", CreatedAt = DateTime.UtcNow, CreatedByUserId = lawyerA
            }).ToArray();
            // Sequence 1 stays active and sequence 2 is archived, so the next-number preview has
            // to count archived transactions.
            db.GovernmentTransactions.AddRange(gts);
            await db.SaveChangesAsync();
            // The active transaction receives the history rows below.
            gtId = gts[0].Id;
        }

        // The view model reads the current context, so it sees only lawyerA's data.
        AuthContext.SetCurrent(Lawyer(lawyerA));
        var vm = Bare<GovernmentTransactionsViewModel>();
        // RefreshAsync's lookups, keeping the selected customer: it previews the next number.
        await CallAsync(vm, "RefreshLookupsAsync", (int?)mine.Id);
        // lawyerB's customer is filtered out, leaving a single entry.
        Assert.Equal(mine.Id, Assert.Single(vm.Customers).Id);
        Assert.Equal("المستخدم lawyerA", vm.Customers[0].PrimaryLawyerName);
        Assert.Equal(lawyerA, vm.SelectedAssignedUserId);
        // The number is filled asynchronously; this polls every 50 ms for at most 100 rounds,
        // about 5 s.
        for (var i = 0; i < 100 && string.IsNullOrEmpty(vm.TransactionNumber); i++)
            await Task.Delay(50);
        // Sequences 1 and 2 are taken, the archived one included, so the preview is 3.
        Assert.Equal($"GT-{mine.Code}-3", vm.TransactionNumber);

        // History rows as SaveAsync and DeleteTransactionAsync add them, read back by the editor.
        using (var db = TestDatabase.Open())
        {
            var gt = await db.GovernmentTransactions.SingleAsync(g => g.Id == gtId);
            // AddHistory is static, so it is invoked with a null target and the arguments are the
            // context, transaction, action, text, old value, new value and actor id.
            var add = typeof(GovernmentTransactionsViewModel).GetMethod("AddHistory", Any)!;
            add.Invoke(null, new object?[] { db, gt, "Created", "تم إنشاء المعاملة", null, "New", lawyerA });
            await db.SaveChangesAsync();
            // No actor id is given here, which is why this row shows the "not set" actor name
            // below.
            add.Invoke(null, new object?[] { db, gt, "Archived", "تم أرشفة المعاملة الحكومية", "True", "False", null });
            await db.SaveChangesAsync();
            // LoadHistoryAsync reads through the same context that just saved the rows.
            await CallAsync(vm, "LoadHistoryAsync", gtId, db);
        }
        // The archive row, added last, comes first: history is listed newest first.
        Assert.Equal(new[] { "أرشفة", "إنشاء" }, vm.HistoryItems.Select(h => h.ActionTypeDisplay));
        Assert.Equal(new[] { "غير محدد", "المستخدم lawyerA" }, vm.HistoryItems.Select(h => h.ActorName));
    }

    // ---------------------------------------------------------------- finance analytics

    [Fact]
    public async Task FinanceAnalytics_MonthlyChartScopedByRole_ActivityChart_AndCaseStatusSummary()
    {
        await TestDatabase.CreateAsync();
        var admin = await SystemUserAsync("sysadmin");
        AuthContext.SetCurrent(admin);
        var lawyerA = await AddUserAsync("lawyerA", "lawyer");
        var lawyerB = await AddUserAsync("lawyerB", "lawyer");
        var a = await AddCustomerAsync(admin, "شركة الأفق", lawyerA);
        var b = await AddCustomerAsync(admin, "مؤسسة النخيل", lawyerB);

        // m0 is the first day of the current month; mA and mB are the first days of the two months
        // before it, so the chart covers three months ending today.
        var m0 = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        var (mA, mB) = (m0.AddMonths(-2), m0.AddMonths(-1));
        int cash, serviceId;
        using (var db = TestDatabase.Open())
        {
            cash = await db.PaymentAccounts.Where(x => x.Type == PaymentAccountType.Cash).Select(x => x.Id).FirstAsync();
            serviceId = await db.Services.Select(s => s.Id).FirstAsync();
        }
        // A contract dated today for customer a supplies the single new contract in the current
        // month.
        await new ContractsService(TestDatabase.Open(), admin).CreateOrUpdateAsync(new ContractDto
        {
            CustomerId = a.Id, ServiceId = serviceId, Amount = 1000m, Installments = 1, CycleType = "شهري",
            StartDate = DateOnly.FromDateTime(DateTime.Today), FirstDueDate = DateOnly.FromDateTime(DateTime.Today)
        }, default);
        // 1000 is received from a ten days into mA and 400 from b ten days into mB, each at noon
        // so the time of day keeps it inside its month.
        foreach (var (customer, amount, at) in new[] { (a.Id, 1000m, mA.AddDays(9)), (b.Id, 400m, mB.AddDays(9)) })
            await new FinanceService(TestDatabase.Open()).CreateReceiptAsync(new FinanceService.CreateReceiptRequest
            { InvoiceNumber = "INV-" + amount, CustomerId = customer, Amount = amount, Method = PaymentMethod.Cash, PaymentAccountId = cash, ReceivedAtUtc = at.AddHours(12) });
        // A 300 expense for customer a falls in mB; a lawyer scoped to b's customer should not see
        // it.
        await new ExpenseVouchersService().CreateExpenseVoucherAsync(new ExpenseVoucher
        {
            VoucherNo = "EV-1", VoucherDate = mB.AddDays(4), Category = VoucherCategory.CustomerExpense, TotalAmount = 300m, CurrencyCode = "SAR",
            PaymentMethod = "نقدًا", PaymentAccountId = cash, CustomerId = a.Id, Description = "رسوم"
        });
        using (var db = TestDatabase.Open())
        {
            LegalCase Case(string no, LegalCaseStatus status, DateTime created) => new()
            {
                CaseNumber = no, CustomerId = a.Id, PrimaryLawyerUserId = lawyerA, CreatedByUserId = lawyerA, Status = status,
                CurrentStage = LegalCaseStage.Registration, CaseType = LegalCaseType.Commercial, Court = LegalCourtType.CommercialCourt,
                LitigationLevel = LitigationLevel.FirstInstance, City = "الرياض", Description = "مطالبة", OpenDate = created, CreatedAt = created
            };
            // Case 1 is created in mA and closed, the other two are created today, giving three
            // cases for the status summary.
            var cases = new[] { Case("1", LegalCaseStatus.Closed, mA.AddDays(2)), Case("2", LegalCaseStatus.UnderEnforcement, DateTime.Today), Case("3", LegalCaseStatus.Registered, DateTime.Today) };
            db.LegalCases.AddRange(cases);
            await db.SaveChangesAsync();
            // The closing is dated in mB, so the completed count falls in that month, not in the
            // month the case was created.
            db.LegalCaseStatusHistories.Add(new LegalCaseStatusHistory { LegalCaseId = cases[0].Id, Status = LegalCaseStatus.Closed, ChangedAt = mB.AddDays(3) });
            await db.SaveChangesAsync();
        }

        // The monthly chart from the scoped receipt and expense queries, as LoadFinanceAnalyticsAsync joins them.
        async Task<List<(decimal, decimal, double, double)>> ChartAsync(AuthContext auth)
        {
            // A fresh bare view model per call keeps one scope's chart rows from mixing with
            // another's.
            var vm = Bare<FinanceTabViewModel>();
            using var db = TestDatabase.Open();
            var receipts = await CallAsync(vm, "BuildScopedReceiptAnalyticsQueryAsync", db, auth);
            var expenses = await CallAsync(vm, "BuildScopedExpenseAnalyticsQueryAsync", db, auth);
            // The range runs from mA to today, so exactly three months are charted.
            await CallAsync(vm, "LoadAmountChartDataAsync", receipts, expenses, mA, DateTime.Today);
            Assert.Equal(new[] { mA, mB, m0 }.Select(m => m.ToString("MM/yyyy")), vm.FinanceChartItems.Select(c => c.MonthLabel));
            return vm.FinanceChartItems.Select(c => (c.Revenue, c.Expenses, c.RevenueBarHeight, c.ExpenseBarHeight)).ToList();
        }
        // Bar heights scale to the largest value in the chart at 150: 1000 gives 150, 400 gives
        // 400/1000*150 = 60 and 300 gives 45; a zero value still gets a 4-unit bar.
        Assert.Equal(new[] { (1000m, 0m, 150d, 4d), (400m, 300m, 60d, 45d), (0m, 0m, 4d, 4d) }, await ChartAsync(admin));
        // lawyerB sees only b's 400 receipt, which becomes the largest value and takes the full
        // 150; a's expense is outside the scope.
        Assert.Equal(new[] { (0m, 0m, 4d, 4d), (400m, 0m, 150d, 4d), (0m, 0m, 4d, 4d) }, await ChartAsync(Lawyer(lawyerB)));

        // Activity per month and the case-status summary, on the scoped queries LoadActivityStatsAsync passes.
        var stats = Bare<FinanceTabViewModel>();
        using (var db = TestDatabase.Open())
        {
            var customers = await CallAsync(stats, "BuildScopedCustomerQueryAsync", db, admin);
            var cases = await CallAsync(stats, "BuildScopedLegalCaseQueryAsync", db, admin);
            var contracts = await CallAsync(stats, "BuildScopedContractQueryAsync", db, admin);
            // Activity is counted per month between mA and today from the scoped customer, case
            // and contract queries.
            await CallAsync(stats, "LoadActivityChartAsync", mA, DateTime.Today, customers, cases, contracts, db);
            await CallAsync(stats, "LoadCaseStatusChartAsync", cases);
        }
        // Month mA has case 1 created, mB has its closing, and the current month has both
        // customers, cases 2 and 3 and the contract.
        Assert.Equal(new[] { (0, 1, 0, 0), (0, 0, 1, 0), (2, 2, 0, 1) },
            stats.ActivityChartItems.Select(x => (x.NewCustomers, x.NewCases, x.CompletedCases, x.NewContracts)));
        var now = stats.ActivityChartItems[2];
        // In the current month the largest count is 2, so 2 maps to 150, the single contract to 75
        // and the zero completed count to the minimum of 4.
        Assert.Equal((150d, 150d, 75d, 4d), (now.NewCustomersBarHeight, now.NewCasesBarHeight, now.NewContractsBarHeight, now.CompletedCasesBarHeight));
        // Each of the three cases lands in one group, so each group has 1 of 3, shown as 33.3
        // percent.
        Assert.Equal(new[] { ("نشطة", 1, 33.3m), ("منجزة / منتهية", 1, 33.3m), ("معلقة", 0, 0m), ("تحت التنفيذ", 1, 33.3m) },
            stats.CaseStatusSummaryItems.Select(x => (x.Label, x.Count, x.Percent)));
        // A group with no cases still gets a 6-unit bar.
        Assert.Equal(6d, stats.CaseStatusSummaryItems[2].BarWidth);

        // A closed case in the enforcement stage counts in both groups and leaves the active count alone.
        using (var db = TestDatabase.Open())
        {
            (await db.LegalCases.SingleAsync(c => c.CaseNumber == "1")).CurrentStage = LegalCaseStage.Enforcement;
            // Saving the stage change before building a new query lets the summary read the
            // updated row.
            await db.SaveChangesAsync();
            var overlap = Bare<FinanceTabViewModel>();
            await CallAsync(overlap, "LoadCaseStatusChartAsync", await CallAsync(overlap, "BuildScopedLegalCaseQueryAsync", db, admin));
            // The active group keeps its count of 1, while the enforcement group now counts case 2
            // and the closed case 1.
            Assert.Equal((1, 2), (overlap.CaseStatusSummaryItems[0].Count, overlap.CaseStatusSummaryItems[3].Count));
        }
    }
}
