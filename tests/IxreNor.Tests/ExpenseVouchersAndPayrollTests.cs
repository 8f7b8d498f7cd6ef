/*
 * Expense vouchers, employees and payroll runs through
 * ExpenseVouchersService and PayrollService on a bootstrapped local-client database. The signed-in
 * user is set through AuthContext.SetCurrent, which AuthService.GetCurrentUser falls back to.
 */
using System.ComponentModel.DataAnnotations;
using IxreNor.Entities;
using IxreNor.Infrastructure;
using IxreNor.Infrastructure.Auth;
using IxreNor.Services;
using IxreNor.ViewModels;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace IxreNor.Tests;

/// <summary>
/// Drives ExpenseVouchersService and PayrollService against a fresh database in each test, and
/// checks the results by reopening contexts rather than by trusting the objects the services
/// return. Each test starts with TestDatabase.CreateAsync and then signs a seeded user in through
/// SignInAsync, which has to come before any service call that depends on the current user.
/// Vouchers go through one static service instance shared by all tests, while PayrollService is
/// built inside its test from an open context and the signed-in user's context. The helpers supply
/// account ids, customers, new vouchers and edit requests, so each test states only the data its
/// rules need.
/// </summary>
public class ExpenseVouchersAndPayrollTests
{
    /// <summary>
    /// The instance is built with no user, so it acts for whichever context SignInAsync set last;
    /// switching users midway in a test needs no new service.
    /// </summary>
    private static readonly ExpenseVouchersService Vouchers = new();

    /// <summary>Signs a seeded user in with the roles the database gives them.</summary>
    private static async Task<AuthContext> SignInAsync(string username)
    {
        using var db = TestDatabase.Open();
        // IgnoreQueryFilters lets the lookup reach seeded users that a global filter on Users
        // would hide. SingleAsync throws when the username is missing or repeated, so a wrong seed
        // name fails the test at once.
        var user = await db.Users.IgnoreQueryFilters().Include(u => u.UserRoles).ThenInclude(ur => ur.Role)
            .SingleAsync(u => u.Username == username);
        // Role is loaded by ThenInclude, which is why the null-forgiving access holds for every
        // role link returned here.
        var roles = user.UserRoles.Select(ur => ur.Role!.Name).ToList();
        // The admin flag is derived rather than stored: it is true when the role names include
        // "admin" or "sysadmin".
        var ctx = new AuthContext(user.Id, user.Username, user.FullName, true, user.IsSystem,
            roles.Contains("admin") || roles.Contains("sysadmin"), roles);
        // A later SignInAsync replaces this context, which is how the first test moves from the
        // sysadmin user to sysroot before editing.
        AuthContext.SetCurrent(ctx);
        return ctx;
    }

    private static async Task<int> AccountIdAsync(PaymentAccountType type)
    {
        using var db = TestDatabase.Open();
        // Only active accounts of the given type qualify. FirstAsync throws if the bootstrap
        // seeded none, so a missing cash or bank account fails here rather than inside a service.
        return await db.PaymentAccounts.Where(a => a.Type == type && a.IsActive).Select(a => a.Id).FirstAsync();
    }

    private static async Task<Customer> AddCustomerAsync(AppDbContext db, int userId)
    {
        // The code takes eight hex characters of a new GUID, so repeated calls in one database get
        // different codes; the customer type is simply the first one stored.
        var customer = new Customer
        {
            Code = "C-" + Guid.NewGuid().ToString("N")[..8], CustomerTypeId = await db.CustomerTypes.Select(t => t.Id).FirstAsync(),
            Name = "عميل الاختبار", IdOrRegNo = "1000000001", MobileDialCode = "+966", Mobile = "500000001",
            PhoneDialCode = "+966", Phone = "110000001", ShortAddress = "ABCD1234", BuildingNo = "1", Street = "شارع",
            SubNo = "1", District = "حي", PostalCode = "12345", City = "الرياض", CountryIso2 = "SA",
            CreatedAt = DateTime.UtcNow, RegistrationDate = DateTime.Today, CreatedByUserId = userId
        };
        db.Customers.Add(customer);
        await db.SaveChangesAsync();
        return customer;
    }

    /// <summary>
    /// Every voucher defaults to the cash method text, so pairing it with the bank account is how
    /// the account-rules test provokes a refusal. The description and payee both carry the number,
    /// which the search checks later rely on.
    /// </summary>
    private static ExpenseVoucher NewVoucher(string no, VoucherCategory category, decimal amount, int accountId, string method = "نقدًا") => new()
    {
        VoucherNo = no, VoucherDate = DateTime.Today, Category = category, TotalAmount = amount, CurrencyCode = "SAR",
        PaymentMethod = method, PaymentAccountId = accountId, Description = "مصروف " + no, SupplierName = "مورد " + no
    };

    /// <summary>
    /// The voucher's own date, category, amount and customer are copied, so an edit changes only
    /// the description and the account, and a legal expense keeps its customer.
    /// </summary>
    private static ExpenseVouchersService.UpdateExpenseVoucherRequest EditOf(ExpenseVoucher v, int accountId, string description) => new()
    {
        VoucherDate = v.VoucherDate, Category = v.Category, TotalAmount = v.TotalAmount, Description = description,
        PaymentMethod = PaymentMethod.Cash, PaymentAccountId = accountId, CustomerId = v.CustomerId
    };

    [Fact]
    public async Task ExpenseVoucher_NumberedCreatedRaisesOldestOpenInstalment_PostedThenEditedBySysrootOnly()
    {
        await TestDatabase.CreateAsync();
        var admin = await SignInAsync("sysadmin");
        var cash = await AccountIdAsync(PaymentAccountType.Cash);

        // The ids are captured inside the using block so that later assertions can find the rows
        // through fresh contexts.
        int customerId, paidId, canceledId, oldestOpenId, laterOpenId;
        using (var db = TestDatabase.Open())
        {
            customerId = (await AddCustomerAsync(db, admin.UserId)).Id;
            var contract = new Contract
            {
                ContractNumber = "CT-1", CustomerId = customerId, ServiceId = await db.Services.Select(s => s.Id).FirstAsync(),
                Amount = 3000, TotalAmount = 3450, Installments = 4, CreatedAt = DateTime.UtcNow
            };
            db.Contracts.Add(contract);
            await db.SaveChangesAsync();
            PaymentTransaction Instalment(int seq, int monthsAhead, decimal paid, bool canceled = false) => new()
            {
                ContractId = contract.Id, SequenceNo = seq, DueDate = DateTime.Today.AddMonths(monthsAhead),
                AmountDue = 1000, AmountPaid = paid, IsCanceled = canceled, CreatedAt = DateTime.UtcNow
            };
            // Worked case: instalment 1 is fully paid, 2 is canceled, 3 has 400 of its 1000 paid
            // and is the oldest one still owing, and 4 falls due later. The customer's 1500
            // voucher should therefore land on 3 alone and raise it to 2500.
            var rows = new[] { Instalment(1, -3, 1000), Instalment(2, -2, 0, canceled: true), Instalment(3, -1, 400), Instalment(4, 1, 0) };
            db.PaymentTransactions.AddRange(rows);
            await db.SaveChangesAsync();
            (paidId, canceledId, oldestOpenId, laterOpenId) = (rows[0].Id, rows[1].Id, rows[2].Id, rows[3].Id);
        }

        // Numbering: an empty month starts at 50, the next follows the highest number stored.
        Assert.Equal(50, await Vouchers.GetNextVoucherSequenceAsync(25, 3));
        // The number is the year and month passed to GetNextVoucherSequenceAsync, 25 and 3,
        // followed by the sequence 50 it just returned.
        var voucher = NewVoucher("250350", VoucherCategory.LegalExpense, 1500, cash);
        voucher.CustomerId = customerId;
        // Clearing the payee leaves the customer as the only party named on this legal expense.
        voucher.SupplierName = null;
        await Vouchers.CreateExpenseVoucherAsync(voucher);
        Assert.Equal(51, await Vouchers.GetNextVoucherSequenceAsync(25, 3));
        // Past 99 the sequence keeps counting: 250399 is followed by 2503100, then 2503101.
        await Vouchers.CreateExpenseVoucherAsync(NewVoucher("250399", VoucherCategory.Rent, 10, cash));
        Assert.Equal(100, await Vouchers.GetNextVoucherSequenceAsync(25, 3));
        await Vouchers.CreateExpenseVoucherAsync(NewVoucher("2503100", VoucherCategory.Rent, 10, cash));
        // Getting 101 here shows that the highest sequence is compared as a number: compared as
        // text, 250399 sorts above 2503100 and would give 100 again.
        Assert.Equal(101, await Vouchers.GetNextVoucherSequenceAsync(25, 3));

        using (var db = TestDatabase.Open())
        {
            var saved = await db.ExpenseVouchers.SingleAsync(v => v.Id == voucher.Id);
            // A new voucher is expected to be Approved rather than Posted, stamped with the
            // signed-in user, and to carry the paying account's name on its own row.
            Assert.Equal(("Approved", admin.UserId, "الصندوق الرئيسي"), (saved.Status, saved.CreatedByUserId, saved.PaidFromAccountName));
            // Keying the due amounts by id lets each instalment be checked from one query.
            var due = await db.PaymentTransactions.ToDictionaryAsync(p => p.Id, p => p.AmountDue);
            Assert.Equal(2500m, due[oldestOpenId]);
            Assert.All(new[] { paidId, canceledId, laterOpenId }, id => Assert.Equal(1000m, due[id]));
            // The raised instalment's notes must name the voucher number, which ties the added
            // amount to its source.
            Assert.Contains("250350", (await db.PaymentTransactions.SingleAsync(p => p.Id == oldestOpenId)).Notes);
        }

        // The add form's labels take their category through the details view's mapping: «إيجار» is rent, and a
        // «مصاريف عملاء» voucher for the customer raises the same oldest open instalment.
        Assert.Equal(VoucherCategory.Rent, ExpenseVoucherDetailsViewModel.MapExpenseType("إيجار"));
        // The category comes from mapping the label text, as the form does. The 500 then lands on
        // the same instalment: 2500 plus 500 gives the 3000 checked next.
        var customerExpense = NewVoucher("250351", ExpenseVoucherDetailsViewModel.MapExpenseType("مصاريف عملاء"), 500, cash);
        customerExpense.CustomerId = customerId;
        customerExpense.SupplierName = null;
        await Vouchers.CreateExpenseVoucherAsync(customerExpense);
        using (var db = TestDatabase.Open())
            Assert.Equal(3000m, (await db.PaymentTransactions.SingleAsync(p => p.Id == oldestOpenId)).AmountDue);

        // Posting comes after the instalment checks, so the raise is expected when the voucher is
        // created, not when it is posted.
        await Vouchers.PostExpenseVoucherAsync(voucher.Id);
        using (var db = TestDatabase.Open())
        {
            var posted = await db.ExpenseVouchers.SingleAsync(v => v.Id == voucher.Id);
            Assert.True(posted.IsPosted);
            Assert.Equal(("Posted", admin.UserId), (posted.Status, posted.PostedByUserId));
        }
        // A voucher that is already posted cannot be posted again.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Vouchers.PostExpenseVoucherAsync(voucher.Id));

        // Editing is for sysroot alone, even for an admin; a legal expense names its customer, not a payee.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => Vouchers.UpdateExpenseVoucherAsync(voucher.Id, EditOf(voucher, cash, "معدل")));
        await SignInAsync("sysroot");
        // Spaces around the description are trimmed before it is stored, as the next check shows.
        await Vouchers.UpdateExpenseVoucherAsync(voucher.Id, EditOf(voucher, cash, "  معدل  "));
        using (var db = TestDatabase.Open())
            Assert.Equal("معدل", (await db.ExpenseVouchers.SingleAsync(v => v.Id == voucher.Id)).Description);
    }

    [Fact]
    public async Task ExpenseVoucher_AccountRulesOnCreateAndEdit()
    {
        await TestDatabase.CreateAsync();
        await SignInAsync("sysroot");
        var cash = await AccountIdAsync(PaymentAccountType.Cash);
        var bank = await AccountIdAsync(PaymentAccountType.Bank);

        // An unknown method text takes the method of the chosen account.
        var fromBank = NewVoucher("250450", VoucherCategory.Rent, 900, bank, method: "؟");
        await Vouchers.CreateExpenseVoucherAsync(fromBank);
        using (var db = TestDatabase.Open())
            Assert.Equal(PaymentMethod.BankTransfer.ToDisplayString(), (await db.ExpenseVouchers.SingleAsync(v => v.Id == fromBank.Id)).PaymentMethod);

        // A method the account cannot carry, or no account, is refused and nothing is stored.
        await Assert.ThrowsAsync<ValidationException>(() => Vouchers.CreateExpenseVoucherAsync(NewVoucher("250451", VoucherCategory.Rent, 900, bank)));
        // With account id 0 no account is chosen, and creation is refused even though the method
        // text would otherwise follow the account.
        await Assert.ThrowsAsync<ValidationException>(() => Vouchers.CreateExpenseVoucherAsync(NewVoucher("250452", VoucherCategory.Rent, 900, 0, method: "؟")));
        // Only the bank voucher exists, so neither refused call left a row behind.
        using (var db = TestDatabase.Open())
            Assert.Equal(1, await db.ExpenseVouchers.CountAsync());

        // Edits: a general expense needs its payee, a customer expense its customer.
        ExpenseVouchersService.UpdateExpenseVoucherRequest Edit(VoucherCategory category) => new()
            { VoucherDate = DateTime.Today, Category = category, TotalAmount = 5, Description = "x", PaymentMethod = PaymentMethod.Cash, PaymentAccountId = cash };
        // The edit requests carry neither a payee nor a customer, so each category fails on its
        // own missing party with its own message.
        Assert.Equal("اسم المستفيد أو الجهة مطلوب.",
            (await Assert.ThrowsAsync<ValidationException>(() => Vouchers.UpdateExpenseVoucherAsync(fromBank.Id, Edit(VoucherCategory.GeneralExpense)))).Message);
        Assert.Equal("العميل مطلوب لهذا النوع من الصرف.",
            (await Assert.ThrowsAsync<ValidationException>(() => Vouchers.UpdateExpenseVoucherAsync(fromBank.Id, Edit(VoucherCategory.CustomerExpense)))).Message);
    }

    [Fact]
    public async Task Payroll_RunProRatesAndDeducts_PostMakesTaggedVouchers_UnpostAndDeleteRules()
    {
        await TestDatabase.CreateAsync();
        var admin = await SignInAsync("sysadmin");
        var cash = await AccountIdAsync(PaymentAccountType.Cash);

        // The counter gives each employee a distinct phone number.
        var phones = 0;
        Employee Emp(string name, decimal salary, DateTime hired, bool active = true) => new()
        {
            FullName = name, Phone = $"05000000{++phones}", Email = name + "@x.sa", JobTitle = "محامٍ", BaseSalary = salary,
            HousingAllowance = salary / 6, TransportationAllowance = 300, HireDate = hired, IsActive = active
        };
        // Worked figures: housing is a sixth of the base, so 9000 gives 1500, and transport is 300
        // for everyone. The inactive employee has to be left out of the run.
        Employee veteran = Emp("أحمد", 9000, new DateTime(2020, 1, 5)), newcomer = Emp("خالد", 9000, new DateTime(2025, 4, 11)),
            indebted = Emp("سعيد", 300, new DateTime(2020, 1, 5)), inactive = Emp("فهد", 5000, new DateTime(2020, 1, 5), active: false);
        using (var db = TestDatabase.Open())
        {
            db.Employees.AddRange(veteran, newcomer, indebted, inactive);
            await db.SaveChangesAsync();
        }

        // April's posted advances and custody handovers are deducted; unposted or other months' are not.
        async Task<ExpenseVoucher> ForEmployee(string no, VoucherCategory category, decimal amount, Employee e, DateTime date, bool post = true)
        {
            var v = NewVoucher(no, category, amount, cash);
            (v.EmployeeId, v.VoucherDate) = (e.Id, date);
            await Vouchers.CreateExpenseVoucherAsync(v);
            // Posting is optional so that one advance can stay unposted and show that unposted
            // vouchers are not deducted.
            if (post) await Vouchers.PostExpenseVoucherAsync(v.Id);
            return v;
        }
        await ForEmployee("250401", VoucherCategory.Advance, 1000, veteran, new DateTime(2025, 4, 3));
        await ForEmployee("250402", VoucherCategory.CustodyHandover, 200, veteran, new DateTime(2025, 4, 30));
        await ForEmployee("250403", VoucherCategory.Advance, 500, veteran, new DateTime(2025, 4, 9), post: false);
        await ForEmployee("250501", VoucherCategory.Advance, 700, veteran, new DateTime(2025, 5, 1));
        // Worked case: a base of 300, housing of 50 and transport of 300 make 650 in earnings
        // against a 2000 advance, so the net is -1350.
        await ForEmployee("250404", VoucherCategory.Advance, 2000, indebted, new DateTime(2025, 4, 15));

        using var payrollDb = TestDatabase.Open();
        // The run works through payrollDb, which stays open for the rest of the test, and acts as
        // the sysadmin context signed in above.
        var payroll = new PayrollService(payrollDb, admin);
        var runId = await payroll.CreateRunAsync(2025, 4, title: "رواتب أبريل");
        // A second run for the same year and month is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => payroll.CreateRunAsync(2025, 4));

        var lines = (await payroll.GetRunAsync(runId))!.Lines.ToDictionary(l => l.EmployeeId);
        // Three lines and not four: the inactive employee gets no line.
        Assert.Equal(new[] { veteran.Id, newcomer.Id, indebted.Id }.Order(), lines.Keys.Order());
        // The veteran earns 9000 + 1500 + 300 = 10800, minus the 1000 posted advance and the 200
        // custody handover, which gives 9600; the unposted 500 and the next month's 700 are not
        // deducted.
        Assert.Equal((9000m, 1500m, 1000m, 200m, 9600m), (lines[veteran.Id].BaseSalary, lines[veteran.Id].HousingAllowance,
            lines[veteran.Id].AdvancesDeduction, lines[veteran.Id].CustodySettlementDeduction, lines[veteran.Id].NetPay));
        // Hired on the 11th of a 30-day month: 20 days paid.
        Assert.Equal((6000m, 1000m, 200m, 7200m), (lines[newcomer.Id].BaseSalary, lines[newcomer.Id].HousingAllowance,
            lines[newcomer.Id].TransportationAllowance, lines[newcomer.Id].NetPay));
        // A negative net pay is kept on the line instead of being refused or cut to zero.
        Assert.True(lines[indebted.Id].NetPay < 0);

        // Posting: one salary voucher per line with positive pay, tagged with the run; a posted run stays.
        await payroll.PostAsync(runId, PaymentMethod.Cash, cash);
        // The key is the run tag that PostAsync writes at the start of each voucher's
        // InternalNotes, so it also serves as the list filter below.
        var autoKey = $"AUTO:PAYROLL_RUN:{runId}";
        using (var db = TestDatabase.Open())
        {
            var salaries = await db.ExpenseVouchers.Where(v => v.Category == VoucherCategory.SalaryPayment).OrderBy(v => v.TotalAmount).ToListAsync();
            // Only two salary vouchers are made: the indebted employee's negative line produces
            // none.
            Assert.Equal(new[] { 7200m, 9600m }, salaries.Select(v => v.TotalAmount));
            Assert.Equal($"{autoKey}|EMP:{veteran.Id}", salaries[1].InternalNotes);
            // The voucher number joins the run's year and month, the run id and the employee id.
            Assert.Equal($"PAY-202504-{runId}-E{veteran.Id}", salaries[1].VoucherNo);
        }
        Assert.True((await payroll.GetRunAsync(runId))!.IsPosted);
        // A posted run cannot be deleted.
        await Assert.ThrowsAsync<InvalidOperationException>(() => payroll.DeleteRunAsync(runId));

        // The list: the auto-key filter finds the run's vouchers, paged; the search matches numbers and payees.
        var page2 = await Vouchers.GetExpenseVouchersPagedAsync(2, 1, null, autoKey);
        Assert.Equal(2, page2.TotalCount);
        Assert.Single(page2.Items);
        var page1 = await Vouchers.GetExpenseVouchersPagedAsync(1, 1, null, autoKey);
        Assert.NotEqual(page1.Items[0].Id, page2.Items[0].Id);
        // "2504" matches the four voucher numbers 250401 to 250404 and both PAY-202504 salary
        // vouchers, which makes 6; 250501 does not match.
        Assert.Equal(6, (await Vouchers.GetExpenseVouchersPagedAsync(1, 10, "2504")).TotalCount);
        // The search text is trimmed, and its only match is the veteran's 9600 salary voucher.
        var byPayee = await Vouchers.GetExpenseVouchersPagedAsync(1, 10, " أحمد ");
        Assert.Equal(9600m, Assert.Single(byPayee.Items).TotalAmount);

        // Unposting removes exactly the run's vouchers; then the run can be deleted with its lines.
        await payroll.UnpostAsync(runId);
        using (var db = TestDatabase.Open())
        {
            Assert.False(await db.ExpenseVouchers.AnyAsync(v => v.InternalNotes != null && v.InternalNotes.Contains(autoKey)));
            // The five left are the employee vouchers created before the run, the unposted one
            // included.
            Assert.Equal(5, await db.ExpenseVouchers.CountAsync());
        }
        // Once unposted, the run can be deleted, and its lines go with it.
        await payroll.DeleteRunAsync(runId);
        using (var db = TestDatabase.Open())
            Assert.False(await db.PayrollRunLines.AnyAsync() || await db.PayrollRuns.AnyAsync());
    }
}
