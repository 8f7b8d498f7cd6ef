/*
 * Contracts, receipt vouchers, instalment payments, payment accounts and the dashboard's payments
 * due: ContractsService, FinanceService, PaymentsService and PaymentAccountsService on a
 * bootstrapped local-client database with lawyers and customers.
 */
using System.ComponentModel.DataAnnotations;
using IxreNor.Entities;
using IxreNor.Infrastructure.Auth;
using IxreNor.Models;
using IxreNor.Services;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace IxreNor.Tests;

/// <summary>
/// Each test builds a fresh database through SetupAsync, and no test depends on another's data.
/// Amounts come from NewContract: 1000 plus 15% VAT is 1150, so four instalments with no advance
/// are 287.5 each. ContractsService takes its AuthContext in the constructor. FinanceService,
/// PaymentsService and PaymentAccountsService take none, so the tests switch users with SignIn
/// before calling them.
/// </summary>
public class ContractsAndFinanceTests
{
    /// <summary>
    /// Ids of the seeded users, customers, the first service and one active cash and one active
    /// bank account. The tests use them as inputs and to check who may see what.
    /// </summary>
    private sealed record World(int Lawyer, int OtherLawyer, int Manager, int CustomerA, int CustomerB, int ServiceId, int CashId, int BankId);

    /// <summary>A fresh database with lawyer A (customer A), lawyer B (customer B) and a team lead over lawyer A.</summary>
    private static async Task<World> SetupAsync()
    {
        // Recreates the test database from scratch. Every later TestDatabase.Open call in the test
        // works on this same fresh store, which is why receipt and contract sequences restart at
        // 0001.
        await TestDatabase.CreateAsync();
        // The users are saved before the team and the customers because their generated Ids are
        // needed as foreign keys below.
        using var db = TestDatabase.Open();
        var users = new[] { "lawyer.a", "lawyer.b", "manager" }
            .Select(n => new User { Username = n, FullName = n, Email = n + "@x.sa", IsActive = true, CreatedAt = DateTime.UtcNow }).ToList();
        db.Users.AddRange(users);
        await db.SaveChangesAsync();
        var team = new Team { Name = "فريق", IsActive = true, CreatedAt = DateTime.UtcNow };
        db.Teams.Add(team);
        await db.SaveChangesAsync();
        db.TeamMembers.AddRange(
            new TeamMember { TeamId = team.Id, UserId = users[2].Id, IsLead = true, IsActive = true },
            new TeamMember { TeamId = team.Id, UserId = users[0].Id, IsActive = true });
        // Customer types and services are not created here, so the test relies on the bootstrapped
        // database holding at least one of each.
        var typeId = await db.CustomerTypes.Select(t => t.Id).FirstAsync();
        // Customer A (code C0001) belongs to lawyer A and customer B (code C0002) to lawyer B.
        // Each lawyer is both creator and primary lawyer, which is what the role-scoped searches
        // below filter on.
        var customers = new[] { ("C0001", users[0].Id), ("C0002", users[1].Id) }.Select(c => new Customer
        {
            Code = c.Item1, Name = "عميل " + c.Item1, CustomerTypeId = typeId, CountryIso2 = "SA",
            CreatedByUserId = c.Item2, PrimaryLawyerUserId = c.Item2, CreatedAt = DateTime.UtcNow, RegistrationDate = DateTime.UtcNow
        }).ToList();
        db.Customers.AddRange(customers);
        await db.SaveChangesAsync();
        // First throws if the bootstrapped accounts lack an active cash or an active bank account.
        // Every receipt in these tests needs one of the two.
        var accounts = await PaymentAccountsService.GetActiveOptionsAsync(db);
        return new World(users[0].Id, users[1].Id, users[2].Id, customers[0].Id, customers[1].Id,
            await db.Services.Select(s => s.Id).FirstAsync(),
            accounts.First(a => a.Type == PaymentAccountType.Cash).Id, accounts.First(a => a.Type == PaymentAccountType.Bank).Id);
    }

    /// <summary>
    /// A primary-role lawyer with no admin flags. Scoping by customer ownership is expected for
    /// this context.
    /// </summary>
    private static AuthContext Lawyer(int id) => new(id, "lawyer" + id, "lawyer", true, false, false, roles: new[] { "Lawyer.Primary" });
    /// <summary>
    /// User id 1 with the admin flags set. It sees every contract, 4 in the search test.
    /// </summary>
    private static AuthContext Admin() => new(1, "sysadmin", "admin", true, true, true);
    /// <summary>
    /// Sets the ambient current user and also returns it, so one call can sign in and hand the same
    /// context to ContractsService.
    /// </summary>
    private static AuthContext SignIn(AuthContext ctx) { AuthContext.SetCurrent(ctx); return ctx; }

    /// <summary>
    /// The start and first due date are three days ahead, so only the first monthly instalment
    /// falls inside the seven-day due-soon window. An advance also picks the cash account, because
    /// a non-zero advance needs an account for its receipt.
    /// </summary>
    private static ContractDto NewContract(World w, int customerId, decimal advance = 0) => new()
    {
        CustomerId = customerId, ServiceId = w.ServiceId, Amount = 1000m, VatRate = 15m, Installments = 4, CycleType = "شهري",
        StartDate = DateOnly.FromDateTime(DateTime.Today.AddDays(3)), FirstDueDate = DateOnly.FromDateTime(DateTime.Today.AddDays(3)),
        AdvancePayment = advance, AdvancePaymentAccountId = advance > 0 ? w.CashId : null, AutoCarryDifferences = true
    };

    /// <summary>
    /// Opens its own context each time so the rows read reflect what the services committed, not
    /// entities tracked by the service's context. Ordering by SequenceNo makes index 0 the first
    /// instalment.
    /// </summary>
    private static async Task<List<PaymentTransaction>> InstalmentsAsync(int contractId)
    {
        using var db = TestDatabase.Open();
        return await db.PaymentTransactions.Where(p => p.ContractId == contractId).OrderBy(p => p.SequenceNo).ToListAsync();
    }

    [Fact]
    public async Task Contract_WithVatInstalmentsAndAdvance_ThenUpdatedAndRenewed()
    {
        var w = await SetupAsync();
        var auth = SignIn(Lawyer(w.Lawyer));
        // A 150 advance on 1000 plus 15% VAT.
        var dto = NewContract(w, w.CustomerA, advance: 150m);
        // CreateOrUpdateAsync writes generated values back into the DTO: number, VAT, total, Id
        // and the advance receipt's Id. The asserts below read them from dto.
        await new ContractsService(TestDatabase.Open(), auth).CreateOrUpdateAsync(dto, default);

        // The customer code, the current UTC year and a per-customer sequence. This is the
        // customer's first contract, so the sequence is 0001.
        Assert.Equal($"C0001-{DateTime.UtcNow.Year}-0001", dto.ContractNumber);
        // 15% of 1000 is 150, and the total is 1000 + 150 = 1150.
        Assert.Equal(150m, dto.VatAmount);
        Assert.Equal(1150m, dto.TotalAmount);
        using (var db = TestDatabase.Open())
        {
            var receipt = await db.ReceiptVouchers.SingleAsync();
            Assert.Equal(dto.AdvanceReceiptVoucherId, receipt.Id);
            // The advance becomes a receipt on the cash account. Its invoice number is derived
            // from the contract number with a CN- prefix and an -ADV suffix.
            Assert.Equal((150m, w.CashId, "CN-" + dto.ContractNumber + "-ADV"), (receipt.Amount, receipt.PaymentAccountId!.Value, receipt.InvoiceNumber));
            // Receipt numbers are RV, six digits (year and month, as the payment test pins down)
            // and a sequence; this is the first receipt in the fresh database.
            Assert.Matches(@"^RV\d{6}-0001$", receipt.ReceiptNumber);
        }
        // (1150 - 150) over 4 monthly instalments from the first due date.
        var first = DateTime.Today.AddDays(3);
        var rows = await InstalmentsAsync(dto.Id);
        // 1150 - 150 = 1000, spread as 1000 / 4 = 250 per instalment.
        Assert.Equal(new[] { 250m, 250m, 250m, 250m }, rows.Select(r => r.AmountDue));
        Assert.Equal(Enumerable.Range(0, 4).Select(i => first.AddMonths(i)), rows.Select(r => r.DueDate));

        // Editing the schedule re-spreads the unpaid instalments; the advance receipt is not repeated.
        var edit = await new ContractsService(TestDatabase.Open(), auth).GetByIdAsync(dto.Id, default);
        // Four monthly instalments from the first due date give an end date one day before the
        // fifth month: first + 4 months - 1 day.
        Assert.Equal(first.AddMonths(4).AddDays(-1), edit.EndDate!.Value.ToDateTime(TimeOnly.MinValue));
        edit.Installments = 5;
        await new ContractsService(TestDatabase.Open(), auth).CreateOrUpdateAsync(edit, default);
        // With no payments made, the same 1000 is re-spread over five instalments: 1000 / 5 = 200.
        Assert.Equal(Enumerable.Repeat(200m, 5), (await InstalmentsAsync(dto.Id)).Select(r => r.AmountDue));
        // Still the single advance receipt from creation.
        using (var db = TestDatabase.Open())
            Assert.Equal(1, await db.ReceiptVouchers.CountAsync());

        // Renewal: numbered after the root, starts the day after the end, and closes the source.
        var svc = new ContractsService(TestDatabase.Open(), auth);
        // The draft is numbered from the root contract's number with R and a five-digit renewal
        // sequence. The root itself counts as 1, so the first renewal is R00002.
        var draft = await svc.GetRenewalDraftAsync(dto.Id, default);
        Assert.Equal(dto.ContractNumber + "-R00002", draft.ContractNumber);
        // After the edit to five instalments the contract ends at first + 5 months - 1 day, so the
        // renewal starts one day later.
        Assert.Equal(DateOnly.FromDateTime(first.AddMonths(5)), draft.StartDate);
        // Saving the draft creates the new contract and closes the source.
        await svc.CreateOrUpdateAsync(draft, default);
        using (var db = TestDatabase.Open())
        {
            var source = await db.Contracts.SingleAsync(c => c.Id == dto.Id);
            // The source gets the renewed status and stops being tracked on the dashboard.
            Assert.Equal(("مجدد", false), (source.Status, source.TrackInDashboard));
            var renewed = await db.Contracts.SingleAsync(c => c.RenewedFromContractId == dto.Id);
            // The renewal carries sequence 2, points back to the root, and copies the
            // five-instalment schedule.
            Assert.Equal((2, dto.Id, 5), (renewed.RenewalSequence, renewed.RenewalRootContractId!.Value, await db.PaymentTransactions.CountAsync(p => p.ContractId == renewed.Id)));
        }
        // A source that has already been renewed no longer yields a renewal draft.
        await Assert.ThrowsAsync<InvalidOperationException>(() => new ContractsService(TestDatabase.Open(), auth).GetRenewalDraftAsync(dto.Id, default));

        // A contract without VAT keeps rate 0, its instalments add up to its amount, and its renewal keeps rate 0.
        var noVat = NewContract(w, w.CustomerA);
        // With rate 0 and no advance, the two instalments must sum to exactly the 1000 amount.
        noVat.VatRate = 0m;
        noVat.Installments = 2;
        await new ContractsService(TestDatabase.Open(), auth).CreateOrUpdateAsync(noVat, default);
        var noVatRenewal = await new ContractsService(TestDatabase.Open(), auth).GetRenewalDraftAsync(noVat.Id, default);
        await new ContractsService(TestDatabase.Open(), auth).CreateOrUpdateAsync(noVatRenewal, default);
        foreach (var id in new[] { noVat.Id, noVatRenewal.Id })
        {
            using var db = TestDatabase.Open();
            Assert.Equal(0m, (await db.Contracts.SingleAsync(c => c.Id == id)).VatRate);
            // 1000 over 2 instalments with no VAT or advance, checked for both the contract and
            // its renewal.
            Assert.Equal(1000m, (await InstalmentsAsync(id)).Sum(r => r.AmountDue));
        }
    }

    [Fact]
    public async Task Contract_Attachments_AndSearchWithPagingAndRoleScope()
    {
        var w = await SetupAsync();
        // Admin creates all four contracts so that the ownership filter alone decides what each
        // searcher sees.
        SignIn(Admin());
        // Three contracts for customer A (lawyer A) and one for customer B (lawyer B).
        foreach (var customerId in new[] { w.CustomerA, w.CustomerA, w.CustomerA, w.CustomerB })
            await new ContractsService(TestDatabase.Open(), Admin()).CreateOrUpdateAsync(NewContract(w, customerId), default);

        // A new service and context per call, so each search runs under only the given user.
        Task<ContractsSearchResult> Search(AuthContext a, int page = 1, int size = 20)
            => new ContractsService(TestDatabase.Open(), a).SearchAsync(new ContractsSearchRequest { Page = page, PageSize = size }, default);
        var lawyerA = Lawyer(w.Lawyer);
        var page2 = await Search(lawyerA, page: 2, size: 2);
        // Lawyer A owns 3 contracts. With pages of 2, page 2 holds the remaining 1, while
        // TotalCount still reports all 3.
        Assert.Equal((3, 1), (page2.TotalCount, page2.Items.Count));
        // Lawyer B sees only customer B's contract.
        Assert.Equal(1, (await Search(Lawyer(w.OtherLawyer))).TotalCount);
        // The manager leads the team containing lawyer A, so the manager sees lawyer A's 3
        // contracts and not lawyer B's.
        Assert.Equal(3, (await Search(new AuthContext(w.Manager, "manager", "m", true, false, false, roles: new[] { "Team.Manager" }))).TotalCount);
        Assert.Equal(4, (await Search(Admin())).TotalCount);
        // An associate with no matching user or customers gets an empty result rather than an
        // error.
        Assert.Equal(0, (await Search(new AuthContext(99, "x", "x", true, false, false, roles: new[] { "Lawyer.Associate" }))).TotalCount);

        // Attachments: upload, duplicate name refused, rename, list with size, delete.
        var contractId = page2.Items[0].Id;
        var svc = new ContractsService(TestDatabase.Open(), lawyerA);
        // The stored size is the byte length, 3 here, which the listing checks below.
        var attId = await svc.UploadAttachmentAsync(contractId, "عقد.pdf", "application/pdf", new byte[] { 1, 2, 3 }, default);
        // A second upload with the same file name on the same contract is refused, whatever its
        // content.
        await Assert.ThrowsAsync<InvalidOperationException>(() => svc.UploadAttachmentAsync(contractId, "عقد.pdf", "application/pdf", new byte[] { 9 }, default));
        await svc.RenameAttachmentAsync(attId, "نسخة.pdf", default);
        var listed = Assert.Single(await svc.ListAttachmentsAsync(contractId, default));
        // The rename keeps the content, so the size stays 3.
        Assert.Equal(("نسخة.pdf", 3L), (listed.FileName, listed.Size));
        // GetByIdAsync exposes the same attachment list as ListAttachmentsAsync.
        Assert.Equal(3L, Assert.Single((await svc.GetByIdAsync(contractId, default)).Attachments).Size);
        // Another lawyer neither sees the contract nor touches its attachments.
        await Assert.ThrowsAsync<KeyNotFoundException>(() => new ContractsService(TestDatabase.Open(), Lawyer(w.OtherLawyer)).DeleteAttachmentAsync(attId, default));
        // Lawyer B's failed delete above left the attachment in place, so lawyer A's delete here
        // still finds it.
        await svc.DeleteAttachmentAsync(attId, default);
        Assert.Empty(await svc.ListAttachmentsAsync(contractId, default));
    }

    [Fact]
    public async Task Instalment_PaidInPartAndInFull_ReceiptsNumbered_DuplicateRefused_UpdateAndDeleteRebuild()
    {
        var w = await SetupAsync();
        SignIn(Lawyer(w.Lawyer));
        var dto = NewContract(w, w.CustomerA);
        await new ContractsService(TestDatabase.Open(), Lawyer(w.Lawyer)).CreateOrUpdateAsync(dto, default);
        // The first instalment: 287.5, due in three days.
        var first = (await InstalmentsAsync(dto.Id))[0];

        // A partial payment of 100 by bank transfer into the bank account.
        var part = await new FinanceService(TestDatabase.Open()).PayInstallmentAsync(new FinanceService.PayInstallmentRequest
        { PaymentTransactionId = first.Id, Amount = 100m, Method = PaymentMethod.BankTransfer, PaymentAccountId = w.BankId });
        var partly = (await InstalmentsAsync(dto.Id))[0];
        Assert.Equal((100m, PaymentStatus.PartiallyPaid), (partly.AmountPaid, partly.Status));
        // No Amount is given, so the remaining balance is paid: 287.5 - 100 = 187.5.
        var full = await new FinanceService(TestDatabase.Open()).PayInstallmentAsync(new FinanceService.PayInstallmentRequest
        { PaymentTransactionId = first.Id, Method = PaymentMethod.BankTransfer, PaymentAccountId = w.BankId });
        // The receipt numbering uses the current UTC year and month plus a sequence; the two
        // payments get 0001 and 0002.
        Assert.Matches($@"^RV{DateTime.UtcNow:yyyyMM}-0001$", part.ReceiptNumber);
        Assert.Matches($@"^RV{DateTime.UtcNow:yyyyMM}-0002$", full.ReceiptNumber);
        Assert.Equal((187.5m, w.BankId), (full.Amount, full.PaymentAccountId!.Value));
        var paid = (await InstalmentsAsync(dto.Id))[0];
        // 100 + 187.5 = 287.5 covers the instalment, so its status becomes Paid.
        Assert.Equal((287.5m, PaymentStatus.Paid), (paid.AmountPaid, paid.Status));
        // A fully paid instalment refuses another payment.
        await Assert.ThrowsAsync<ValidationException>(() => new FinanceService(TestDatabase.Open()).PayInstallmentAsync(
            new FinanceService.PayInstallmentRequest { PaymentTransactionId = first.Id, Method = PaymentMethod.Cash, PaymentAccountId = w.CashId }));

        // A receipt on the second instalment; the same receipt sent again is not recorded twice.
        var second = (await InstalmentsAsync(dto.Id))[1];
        // An invoice-numbered receipt tied to a customer, contract and instalment.
        var req = new FinanceService.CreateReceiptRequest
        {
            InvoiceNumber = "INV-7", CustomerId = w.CustomerA, ContractId = dto.Id, PaymentTransactionId = second.Id,
            Amount = 200m, Method = PaymentMethod.Cash, PaymentAccountId = w.CashId
        };
        var receipt = await new FinanceService(TestDatabase.Open()).CreateReceiptAsync(req);
        // Sending the identical request again returns the first receipt's Id instead of creating a
        // new one.
        Assert.Equal(receipt.Id, (await new FinanceService(TestDatabase.Open()).CreateReceiptAsync(req)).Id);
        // Only one 200 is counted, not 400, which confirms the repeated request was not recorded.
        Assert.Equal(200m, (await InstalmentsAsync(dto.Id))[1].AmountPaid);
        var status = await new PaymentsService(TestDatabase.Open()).GetByIdAsync(second.Id);
        // 200 of 287.5 paid.
        Assert.Equal(PaymentStatus.PartiallyPaid, status!.ComputedStatus);
        // The receipts list: the customer's lawyer finds it, another lawyer does not.
        var search = new FinanceService.ReceiptVouchersSearchRequest { Query = "INV-7" };
        // The search matches on the invoice number, and lawyer A, who is still signed in, finds
        // the receipt.
        Assert.Equal(receipt.Id, Assert.Single((await new FinanceService(TestDatabase.Open()).SearchReceiptVouchersAsync(search)).Items).Id);
        SignIn(Lawyer(w.OtherLawyer));
        // Lawyer B is not the customer's lawyer, so the same query finds nothing.
        Assert.Equal(0, (await new FinanceService(TestDatabase.Open()).SearchReceiptVouchersAsync(search)).TotalCount);

        // sysroot edits the amount: the instalments are rebuilt from the receipts.
        using (var db = TestDatabase.Open())
        {
            // IgnoreQueryFilters bypasses any global filters on Users so that the bootstrapped
            // sysroot account is found.
            var root = await db.Users.IgnoreQueryFilters().SingleAsync(u => u.Username == "sysroot");
            SignIn(new AuthContext(root.Id, "sysroot", "root", true, true, true));
        }
        // Raising the amount to 287.5 makes the second instalment fully paid. Paid amounts are
        // recomputed from the receipts, not adjusted by the difference.
        await new FinanceService(TestDatabase.Open()).UpdateReceiptAsync(receipt.Id, new FinanceService.UpdateReceiptRequest
        {
            InvoiceNumber = "INV-7", CustomerId = w.CustomerA, ContractId = dto.Id, PaymentTransactionId = second.Id,
            Amount = 287.5m, Method = PaymentMethod.Cash, PaymentAccountId = w.CashId
        });
        // The new amount replaces the old 200 rather than adding to it.
        Assert.Equal(287.5m, (await InstalmentsAsync(dto.Id))[1].AmountPaid);
        // Only the account changes: the receipt is stored on the new account.
        var till = await new PaymentAccountsService().SaveAsync(new PaymentAccountsService.SavePaymentAccountRequest { Name = "صندوق الفرع", Type = PaymentAccountType.Cash });
        // Builds the same receipt on the new till account, with only the contract varying between
        // the two calls below.
        FinanceService.UpdateReceiptRequest Edit(int contractId) => new()
        {
            InvoiceNumber = "INV-7", CustomerId = w.CustomerA, ContractId = contractId, PaymentTransactionId = second.Id,
            Amount = 287.5m, Method = PaymentMethod.Cash, PaymentAccountId = till.Id
        };
        // A new cash account is compatible with the Cash method, so the update is accepted and the
        // returned receipt carries the new account.
        Assert.Equal(till.Id, (await new FinanceService(TestDatabase.Open()).UpdateReceiptAsync(receipt.Id, Edit(dto.Id))).PaymentAccountId);
        // Moved to another contract: the old one no longer counts it, and the new one keeps a payment made without a receipt.
        var other = NewContract(w, w.CustomerA);
        await new ContractsService(TestDatabase.Open(), Lawyer(w.Lawyer)).CreateOrUpdateAsync(other, default);
        // Sets 50 directly on the other contract's first instalment, as a payment without any
        // receipt, to check it survives the rebuild.
        using (var db = TestDatabase.Open())
        {
            (await db.PaymentTransactions.OrderBy(p => p.SequenceNo).FirstAsync(p => p.ContractId == other.Id)).AmountPaid = 50m;
            await db.SaveChangesAsync();
        }
        // Moving the receipt rebuilds both contracts' paid amounts.
        await new FinanceService(TestDatabase.Open()).UpdateReceiptAsync(receipt.Id, Edit(other.Id));
        // The old contract's second instalment loses the receipt's 287.5 and drops to 0. The other
        // contract keeps its receipt-less 50; the moved receipt, which still names the first
        // contract's instalment, is not added to it.
        Assert.Equal((0m, 50m), ((await InstalmentsAsync(dto.Id))[1].AmountPaid, (await InstalmentsAsync(other.Id))[0].AmountPaid));
        // Deleting returns true when a receipt was removed.
        Assert.True(await new FinanceService(TestDatabase.Open()).DeleteReceiptAsync(receipt.Id));
        // The first instalment is still covered by its two receipts (100 + 187.5); the second has
        // no receipt left.
        Assert.Equal(new[] { 287.5m, 0m }, (await InstalmentsAsync(dto.Id)).Take(2).Select(r => r.AmountPaid));
    }

    [Fact]
    public async Task PaymentsDueSoon_AndCancelledInstalmentDropsOut()
    {
        // Admin is signed in because PaymentsService and FinanceService check the ambient user.
        var w = await SetupAsync();
        SignIn(Admin());
        var dto = NewContract(w, w.CustomerA);
        await new ContractsService(TestDatabase.Open(), Admin()).CreateOrUpdateAsync(dto, default);
        var first = (await InstalmentsAsync(dto.Id))[0];

        // Within seven days only the first instalment is due (three days ahead). The second is a
        // month later.
        var due = Assert.Single(await new PaymentsService(TestDatabase.Open()).GetPaymentsDueSoonAsync(7));
        // The lawyer's full name equals the username from SetupAsync. The amount is the full 287.5
        // instalment.
        Assert.Equal((first.Id, "lawyer.a", 287.5m), (due.PaymentTransactionId, due.PrimaryLawyerFullName, due.AmountDue));

        // The note is given with surrounding spaces, and the stored note is expected trimmed.
        await new PaymentsService(TestDatabase.Open()).CancelAsync(new PaymentsService.CancelPaymentRequest { PaymentTransactionId = first.Id, CancelNote = " إلغاء " });
        var cancelled = await new PaymentsService(TestDatabase.Open()).GetByIdAsync(first.Id);
        Assert.Equal((PaymentStatus.Canceled, "إلغاء"), (cancelled!.ComputedStatus, cancelled.CancelNote));
        // A cancelled instalment no longer counts as due soon.
        Assert.Empty(await new PaymentsService(TestDatabase.Open()).GetPaymentsDueSoonAsync(7));
        // The search's status filter: the cancelled instalment alone is cancelled, and it is not among those not yet due.
        Task<PaymentsService.PaymentSearchResult> ByStatus(PaymentsService.PaymentStatusFilter status) =>
            new PaymentsService(TestDatabase.Open()).SearchAsync(new PaymentsService.PaymentSearchParams(ContractId: dto.Id, Status: status));
        // Among this contract's instalments, only the cancelled one matches the Canceled filter.
        Assert.Equal(first.Id, Assert.Single((await ByStatus(PaymentsService.PaymentStatusFilter.Canceled)).Items).Id);
        Assert.DoesNotContain((await ByStatus(PaymentsService.PaymentStatusFilter.NotYetDue)).Items, i => i.Id == first.Id);
        // A cancelled instalment refuses payment, as a paid one does.
        await Assert.ThrowsAsync<ValidationException>(() => new FinanceService(TestDatabase.Open()).PayInstallmentAsync(
            new FinanceService.PayInstallmentRequest { PaymentTransactionId = first.Id, Method = PaymentMethod.Cash, PaymentAccountId = w.CashId }));
        // Associates see no finance data.
        SignIn(new AuthContext(w.OtherLawyer, "assoc", "a", true, false, false, roles: new[] { "Lawyer.Associate" }));
        // The associate role is refused outright with an exception, not given an empty list.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => new PaymentsService(TestDatabase.Open()).GetPaymentsDueSoonAsync(7));
    }

    [Fact]
    public async Task PaymentAccount_CompatibilityRules_AndStatementWithRunningBalance()
    {
        var w = await SetupAsync();
        SignIn(Admin());
        // An opening balance of 1000, dated two months back, so it falls before the statement
        // period.
        var account = await new PaymentAccountsService().SaveAsync(new PaymentAccountsService.SavePaymentAccountRequest
        { Name = "بنك الرياض", Type = PaymentAccountType.Bank, OpeningBalance = 1000m, OpeningBalanceDate = DateTime.Today.AddMonths(-2) });

        // Check is accepted for a bank account and refused for a cash account.
        Assert.True(PaymentAccountsService.IsCompatible(PaymentMethod.Check, PaymentAccountType.Bank));
        Assert.False(PaymentAccountsService.IsCompatible(PaymentMethod.Check, PaymentAccountType.Cash));
        var receiptInto = (decimal amount, DateTime at, PaymentMethod m) => new FinanceService(TestDatabase.Open()).CreateReceiptAsync(new FinanceService.CreateReceiptRequest
        { InvoiceNumber = "INV-" + amount, CustomerId = w.CustomerA, Amount = amount, Method = m, PaymentAccountId = account.Id, ReceivedAtUtc = at });
        // Cash into a bank account is rejected before anything is saved, so the statement below
        // does not include this 50.
        var refused = await Assert.ThrowsAsync<ValidationException>(() => receiptInto(50m, DateTime.UtcNow, PaymentMethod.Cash));
        Assert.Equal(PaymentAccountsService.GetCompatibilityError(PaymentMethod.Cash), refused.Message);

        // The statement period runs from ten days ago to today. Entries before it fold into the
        // opening balance.
        var from = DateTime.Today.AddDays(-10);
        await receiptInto(400m, from.AddDays(-5), PaymentMethod.BankTransfer);   // before the period
        await receiptInto(500m, from.AddDays(2), PaymentMethod.Check);
        using (var db = TestDatabase.Open())
        {
            // Any existing user serves as the voucher creator.
            var by = await db.Users.Select(u => u.Id).FirstAsync();
            // An expense of 150 before the period and one of 200 inside it, both paid from this
            // account.
            db.ExpenseVouchers.AddRange(new[] { (from.AddDays(-3), 150m, "EV-1"), (from.AddDays(4), 200m, "EV-2") }.Select(e => new ExpenseVoucher
            {
                VoucherNo = e.Item3, VoucherDate = e.Item1, TotalAmount = e.Item2, CurrencyCode = "SAR", PaymentMethod = "تحويل بنكي",
                PaidFromAccountName = "بنك الرياض", PaymentAccountId = account.Id, Description = "مصروف", Status = "مرحل", CreatedByUserId = by
            }));
            await db.SaveChangesAsync();
        }

        // Built from the account's opening balance, its receipts and its expense vouchers.
        var st = await new PaymentAccountsService().BuildStatementAsync(account.Id, from, DateTime.Today);
        // Opening balance 1000 + 400 - 150 = 1250. Inside the period 500 comes in and 200 goes
        // out, closing at 1250 + 500 - 200 = 1550.
        Assert.Equal((1250m, 500m, 200m, 1550m), (st.OpeningBalance, st.TotalIn, st.TotalOut, st.ClosingBalance));
        // A running balance per line: 1250 at the start, then 1250 + 500 = 1750, then 1750 - 200 =
        // 1550.
        Assert.Equal(new[] { 1250m, 1750m, 1550m }, st.Lines.Select(l => l.Balance));
        // The opening-balance line first, then the receipt and the expense in date order: day 2,
        // then day 4.
        Assert.Equal(new[] { "رصيد بداية المدة", "سند قبض", "سند صرف" }, st.Lines.Select(l => l.ReferenceType));
    }
}
