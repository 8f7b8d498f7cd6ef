/*
 * The contract editor's view model as the contracts screen drives it, without WPF:
 * ContractsWizardViewModel.Recalc (VAT, total, end date, remainder after the advance payment and
 * the instalment amount) and SaveAsync through ContractsService (a new contract with its advance
 * receipt and instalments, an edit that keeps the advance date, a renewal, and the refusals).
 * The finance tab's analytics, the voucher lists and the payments view model touch WPF
 * (CommandManager, CollectionViewSource, Dispatcher) on every path, so they are not tested here.
 */
using IxreNor.Entities;
using IxreNor.Infrastructure.Auth;
using IxreNor.Models;
using IxreNor.Services;
using IxreNor.ViewModels;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace IxreNor.Tests;

public class ContractsFinanceUiTests
{
    /// <summary>
    /// Carries what each test needs after setup: the signed-in lawyer's auth context for the
    /// services, the customer to pick in the editor, and the id of the first service the contract
    /// lookups return.
    /// </summary>
    private sealed record World(AuthContext Lawyer, int CustomerId, string CustomerName, int ServiceId);

    /// <summary>A fresh database with one lawyer and his customer, the lawyer signed in.</summary>
    private static async Task<World> SetupAsync()
    {
        // Every test starts from TestDatabase.CreateAsync, so ids and sequences begin afresh and
        // counts such as the single contract or the single receipt voucher below hold.
        await TestDatabase.CreateAsync();
        using var db = TestDatabase.Open();
        var user = new User { Username = "lawyer.a", FullName = "المحامي أ", Email = "a@x.sa", IsActive = true, CreatedAt = DateTime.UtcNow };
        db.Users.Add(user);
        await db.SaveChangesAsync();
        // The customer takes whichever customer type is read first, and names the same user as its
        // creator and primary lawyer, which is what lets that lawyer save contracts for it.
        var customer = new Customer
        {
            Code = "C0001", Name = "عميل أ", CustomerTypeId = await db.CustomerTypes.Select(t => t.Id).FirstAsync(), CountryIso2 = "SA",
            CreatedByUserId = user.Id, PrimaryLawyerUserId = user.Id, CreatedAt = DateTime.UtcNow, RegistrationDate = DateTime.UtcNow
        };
        db.Customers.Add(customer);
        await db.SaveChangesAsync();
        var lookups = await new ContractsService(db).GetLookupsAsync();
        var auth = new AuthContext(user.Id, user.Username, user.FullName, true, false, false, roles: new[] { "Lawyer.Primary" });
        // SetCurrent sets a process-wide current context; the editor's service factory below also
        // passes w.Lawyer to each ContractsService it builds.
        AuthContext.SetCurrent(auth);
        return new World(auth, customer.Id, customer.Name, lookups.Services.First().Id);
    }

    /// <summary>
    /// The factory gives each call its own ContractsService over a freshly opened context, and
    /// readOnly is passed through to the editor, where it decides CanSave.
    /// </summary>
    private static ContractsWizardViewModel Wizard(World w, ContractDto dto, bool readOnly = false)
        => new(dto, null, () => new ContractsService(TestDatabase.Open(), w.Lawyer), null, readOnly);

    /// <summary>Waits for the editor's payment accounts, which it loads in the background.</summary>
    private static async Task AccountsLoadedAsync(ContractsWizardViewModel vm)
    {
        // Polls every 25 ms, at most 200 times, which is about five seconds, before
        // Assert.NotEmpty fails the test.
        for (var i = 0; i < 200 && vm.AdvancePaymentMethods.Count == 0; i++)
            await Task.Delay(25);
        Assert.NotEmpty(vm.AdvancePaymentMethods);
        await Task.Delay(50);
    }

    private static async Task<Service> ServiceAsync(int id)
    {
        using var db = TestDatabase.Open();
        // AsNoTracking returns a Service that is not tied to this context, which is disposed when
        // the method returns, before the test hands the entity to the editor.
        return await db.Services.AsNoTracking().SingleAsync(s => s.Id == id);
    }

    [Fact]
    public async Task Recalc_Vat_Total_EndDate_Remainder_InstalmentAmount()
    {
        var w = await SetupAsync();
        var vm = Wizard(w, new ContractDto
        {
            Amount = 1000m, VatRate = 15m, Installments = 4, CycleType = "شهري", StartDateText = "2026-01-10", AdvancePayment = 150m
        });

        // Worked numbers: 1000 at 15% gives VAT 150 and a total of 1150; the total minus the 150
        // advance leaves 1000, which four instalments split as 250 each.
        vm.Recalc();
        Assert.Equal((150m, 1150m), (vm.Contract.VatAmount, vm.Contract.TotalAmount));
        Assert.Equal(new DateOnly(2026, 1, 10), vm.Contract.StartDate);
        // Four monthly instalments from 10 January: the contract ends the day before 10 May.
        Assert.Equal(("2026-05-09", new DateOnly(2026, 5, 9)), (vm.Contract.EndDateText, vm.Contract.EndDate!.Value));
        Assert.Equal((1000m, 250m), (vm.RemainingAfterAdvance, vm.InstallmentAmount));

        // Cents are rounded; quarterly cycle; no advance.
        vm.Contract.Amount = 999.99m;
        vm.Contract.AdvancePayment = 0m;
        vm.Contract.Installments = 3;
        vm.Contract.CycleType = "ربع سنوي";
        vm.Recalc();
        // 999.99 at 15% is 149.9985, rounded to 150.00, so the total is 1149.99; with no advance
        // the whole total is split three ways as 383.33, and three quarterly cycles from 10
        // January end on 9 October.
        Assert.Equal((150.00m, 1149.99m), (vm.Contract.VatAmount, vm.Contract.TotalAmount));
        Assert.Equal((1149.99m, 383.33m), (vm.RemainingAfterAdvance, vm.InstallmentAmount));
        Assert.Equal("2026-10-09", vm.Contract.EndDateText);

        // No VAT at a zero rate; no instalments count becomes one; an advance above the total leaves nothing.
        vm.Contract.VatRate = 0m;
        vm.Contract.Installments = 0;
        vm.Contract.AdvancePayment = 2000m;
        vm.Recalc();
        // The 2000 advance is larger than the 999.99 total, so the remainder stops at 0 instead of
        // going negative, and the instalment amount is 0.
        Assert.Equal((0m, 999.99m, 1), (vm.Contract.VatAmount, vm.Contract.TotalAmount, vm.Contract.Installments));
        Assert.Equal((0m, 0m), (vm.RemainingAfterAdvance, vm.InstallmentAmount));
    }

    [Fact]
    public async Task SaveAsync_NewContract_WithAdvanceReceiptAndInstalments_ThenEditedAndRenewed()
    {
        var w = await SetupAsync();
        // The start date follows the run's clock, so the due dates and the saved advance date are
        // compared with values computed from today, not with fixed days.
        var start = DateTime.Today.AddDays(3);
        var vm = Wizard(w, new ContractDto
        {
            Amount = 1000m, VatRate = 15m, Installments = 4, CycleType = "شهري", AutoCarryDifferences = true,
            StartDateText = start.ToString("yyyy-MM-dd"), FirstDueDateText = start.ToString("yyyy-MM-dd"),
            AdvancePayment = 150m, AdvancePaymentDateText = DateTime.Today.ToString("yyyy-MM-dd")
        });
        await AccountsLoadedAsync(vm);
        // The cash account is found by its type, because the account ids come from the seeded
        // data.
        var cash = vm.AdvancePaymentMethods.First(a => a.Type == PaymentAccountType.Cash);
        vm.SelectedCustomer = new ContractsViewModel.CustomerLite(w.CustomerId, w.CustomerName);
        vm.SelectedService = await ServiceAsync(w.ServiceId);
        vm.SelectedAdvancePaymentAccountId = cash.Id;
        // Picking the customer and the account in the editor writes their ids into the Contract
        // that SaveAsync sends to the service.
        Assert.Equal((w.CustomerId, cash.Id), (vm.Contract.CustomerId, vm.Contract.AdvancePaymentAccountId!.Value));

        await vm.SaveAsync();

        Assert.True(vm.LastSaveSucceeded, vm.SaveStatusMessage);
        // The first contract's number is the customer code C0001, the current UTC year and the
        // sequence 0001.
        Assert.Equal($"C0001-{DateTime.UtcNow.Year}-0001", vm.Contract.ContractNumber);
        Assert.Contains(vm.Contract.ContractNumber, vm.SaveStatusMessage);
        using (var db = TestDatabase.Open())
        {
            var contract = await db.Contracts.SingleAsync();
            Assert.Equal((150m, 1150m), (contract.VatAmount, contract.TotalAmount));
            var receipt = await db.ReceiptVouchers.SingleAsync();
            // The cast to int? lets the receipt id be compared with the nullable
            // AdvanceReceiptVoucherId inside the tuple.
            Assert.Equal((contract.AdvanceReceiptVoucherId, 150m, cash.Id), ((int?)receipt.Id, receipt.Amount, receipt.PaymentAccountId!.Value));
            var rows = await db.PaymentTransactions.Where(p => p.ContractId == contract.Id).OrderBy(p => p.SequenceNo).ToListAsync();
            // (1150 − 150) / 4 gives 250 per instalment; the first due date equals the start
            // because FirstDueDateText was set to it, and each later one is a month further on.
            Assert.Equal(new[] { 250m, 250m, 250m, 250m }, rows.Select(r => r.AmountDue));
            Assert.Equal(Enumerable.Range(0, 4).Select(i => start.AddMonths(i)), rows.Select(r => r.DueDate));
        }

        // Edit: five instalments; the advance receipt is not issued again and its date stays.
        var id = vm.Contract.Id;
        // Loading through GetByIdAsync builds the editor the way an existing contract is opened,
        // so IsRenewalMode must be false.
        var edit = Wizard(w, await new ContractsService(TestDatabase.Open(), w.Lawyer).GetByIdAsync(id, default));
        await AccountsLoadedAsync(edit);
        Assert.False(edit.IsRenewalMode);
        edit.Contract.Installments = 5;
        await edit.SaveAsync();
        Assert.True(edit.LastSaveSucceeded, edit.SaveStatusMessage);
        Assert.Equal(start.AddMonths(5).AddDays(-1).ToString("yyyy-MM-dd"), edit.Contract.EndDateText);
        using (var db = TestDatabase.Open())
        {
            // The same 1000 remainder over five instalments gives 200 each, and a single receipt
            // voucher shows that the advance was not issued a second time.
            Assert.Equal(Enumerable.Repeat(200m, 5), await db.PaymentTransactions.Where(p => p.ContractId == id).OrderBy(p => p.SequenceNo).Select(p => p.AmountDue).ToListAsync());
            Assert.Equal(1, await db.ReceiptVouchers.CountAsync());
            Assert.Equal(DateTime.Today, (await db.Contracts.SingleAsync()).AdvancePaymentDate);
        }

        // Renewal from the draft: a new contract, the source marked renewed.
        var renew = Wizard(w, await new ContractsService(TestDatabase.Open(), w.Lawyer).GetRenewalDraftAsync(id, default));
        await AccountsLoadedAsync(renew);
        Assert.True(renew.IsRenewalMode);
        await renew.SaveAsync();
        Assert.True(renew.LastSaveSucceeded, renew.SaveStatusMessage);
        Assert.Equal(vm.Contract.ContractNumber + "-R00002", renew.Contract.ContractNumber);
        using (var db = TestDatabase.Open())
        {
            Assert.Equal("مجدد", (await db.Contracts.SingleAsync(c => c.Id == id)).Status);
            Assert.Equal(id, (await db.Contracts.SingleAsync(c => c.Id == renew.Contract.Id)).RenewedFromContractId);
        }
    }

    [Fact]
    public async Task SaveAsync_Refusals_ReportedWithoutSaving()
    {
        var w = await SetupAsync();
        // The DTO sets no customer, service or cycle type, so the first refusal is the one for the
        // missing customer.
        var dto = new ContractDto { Amount = 500m, VatRate = 15m, Installments = 2, StartDateText = "2026-03-01" };

        var noCustomer = Wizard(w, dto);
        await AccountsLoadedAsync(noCustomer);
        await noCustomer.SaveAsync();
        Assert.False(noCustomer.LastSaveSucceeded);
        Assert.Equal("اختر العميل.", noCustomer.SaveStatusMessage);

        noCustomer.SelectedCustomer = new ContractsViewModel.CustomerLite(w.CustomerId, w.CustomerName);
        // Once the customer and service are set, a day/month/year start date fails the yyyy-MM-dd
        // format and becomes the reported message.
        noCustomer.Contract.StartDateText = "01/03/2026";
        noCustomer.SelectedService = await ServiceAsync(w.ServiceId);
        await noCustomer.SaveAsync();
        Assert.Equal("تاريخ البداية غير صحيح (yyyy-MM-dd).", noCustomer.SaveStatusMessage);

        // With readOnly set, CanSave is false and SaveAsync reports no success; the test does not
        // wait for the accounts here.
        var readOnly = Wizard(w, new ContractDto { CustomerId = w.CustomerId, ServiceId = w.ServiceId, Amount = 500m }, readOnly: true);
        Assert.False(readOnly.CanSave);
        await readOnly.SaveAsync();
        Assert.False(readOnly.LastSaveSucceeded);

        // The service's own refusal (another lawyer's customer) arrives as a message, not an exception.
        var stranger = new AuthContext(999, "x", "x", true, false, false, roles: new[] { "Lawyer.Primary" });
        var foreign = new ContractsWizardViewModel(new ContractDto { CustomerId = w.CustomerId, ServiceId = w.ServiceId, Amount = 500m, Installments = 1 },
            null, () => new ContractsService(TestDatabase.Open(), stranger), null, false);
        await AccountsLoadedAsync(foreign);
        await foreign.SaveAsync();
        Assert.False(foreign.LastSaveSucceeded);
        Assert.StartsWith("تعذّر حفظ العقد", foreign.SaveStatusMessage);

        using var db = TestDatabase.Open();
        // Counting last confirms that none of the four refused attempts wrote a contract.
        Assert.Equal(0, await db.Contracts.CountAsync());
    }
}
