/*
 * Records instalment payments and edits or deletes receipt vouchers, keeping each contract's
 * PaymentTransaction rows (AmountPaid, PaidAt) in line with the vouchers linked to them.
 * PayInstallmentAsync adds directly to one instalment and writes a new voucher with a generated RV
 * number. UpdateReceiptAsync and DeleteReceiptAsync instead recompute a whole contract: they
 * capture a baseline of the paid amount not explained by vouchers, save the voucher change, and
 * then rebuild each instalment as that baseline plus the current voucher sums. The payment and
 * update paths run inside an EF Core execution strategy with one explicit transaction. Permission
 * helpers read the current user from AuthService and match usernames or role names.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;
using IxreNor.Entities;
using IxreNor.Infrastructure;
using IxreNor.Infrastructure.Auth;

namespace IxreNor.Services;

/// <summary>
/// تدفّق النقد العام:
/// دفع قسط متأخر أو جزئي مباشرةً من لوحة التحكم.
/// يستخدم ExecutionStrategy (retry on transient SQL failures).
/// </summary>
public sealed partial class FinanceService
{
    /// <summary>
    /// The one context shared by every method. Tracked entities changed across several awaits are
    /// written by the next SaveChangesAsync, and an EF Core context does not support overlapping
    /// operations, so calls on one instance must not run in parallel.
    /// </summary>
    private readonly AppDbContext _db;

    public FinanceService(AppDbContext db) => _db = db;

    // ─── دفع قسط مباشرةً من لوحة التحكم ───────────────────────────────

    /// <summary>
    /// دفع قسط متأخر أو جزئي من لوحة التحكم.
    /// تنفيذ كامل داخل ExecutionStrategy + transaction واحد.
    /// </summary>
    public async Task<ReceiptVoucherDto> PayInstallmentAsync(
        PayInstallmentRequest req, CancellationToken ct = default)
    {
        // Input is checked before the strategy starts, so bad requests fail without opening a
        // transaction and are never retried.
        ValidatePayInstallment(req);

        // With a retrying strategy, EF Core needs a user-opened transaction to live inside
        // ExecuteAsync, so the whole lambda (transaction, reads and writes) is replayed as one
        // unit after a transient failure.
        var strategy = _db.Database.CreateExecutionStrategy();

        return await strategy.ExecuteAsync(async () =>
        {
            // await using disposes the transaction; if neither commit nor rollback was reached,
            // disposal rolls it back.
            await using var tx = await _db.Database.BeginTransactionAsync(ct);
            try
            {
                // One timestamp serves the instalment and contract UpdatedAt, the status
                // computation and the default ReceivedAt, so all of them agree.
                var now = DateTime.UtcNow;

                // 1) جلب القسط
                var pt = await _db.PaymentTransactions
                    .FirstOrDefaultAsync(x => x.Id == req.PaymentTransactionId, ct);

                // A ValidationException goes through the catch below, which rolls back and
                // rethrows; it is not a transient error, so the strategy does not retry it.
                if (pt == null)
                    throw new ValidationException("القسط غير موجود.");

                if (pt.IsCanceled)
                    throw new ValidationException("لا يمكن السداد: القسط ملغي.");

                // An instalment counts as settled once it is within 0.0001 of AmountDue. For
                // example, AmountDue 500 with AmountPaid 499.99995 is rejected here as already
                // paid.
                if (pt.AmountPaid >= pt.AmountDue - 0.0001m)
                    throw new ValidationException("هذا القسط مسدد بالكامل مسبقًا.");

                // 2) حساب المتبقي
                var remaining = pt.AmountDue - pt.AmountPaid;

                // عند الدفع الكامل — استخدم المتبقي بالضبط لتجنب الفروق العشرية
                var amount = req.Amount.HasValue
                    ? Math.Min(req.Amount.Value, remaining)
                    : remaining;

                // amount above was capped at the remainder. For example, AmountDue 1000,
                // AmountPaid 800 and a requested 300 give amount 200, so the excess 100 is not
                // recorded anywhere.
                if (amount <= 0)
                    throw new ValidationException("المبلغ غير صالح للدفع.");

                // 3) تحديث المبلغ المدفوع
                pt.AmountPaid += amount;
                // AmountPaid is raised before ComputeStatus runs, because the status is derived
                // from the new total.
                pt.UpdatedAt = now;

                // 4) حساب الحالة الجديدة
                var newStatus = ComputeStatus(pt, now);

                // 5) تحديث العقد
                var contract = await _db.Contracts
                    .FirstOrDefaultAsync(x => x.Id == pt.ContractId, ct);

                // For example, AmountDue 1000 and AmountPaid now 400 give PartiallyPaid whatever
                // the due date; a total of 1000 gives Paid.
                pt.Status = newStatus;

                // The contract only gets a new UpdatedAt here; none of its amounts change on this
                // path.
                if (contract != null)
                {
                    contract.UpdatedAt = now;
                }

                // 6) سند قبض
                var actor = AuthService.GetCurrentUser();
                // The number is chosen by querying existing vouchers inside this same transaction,
                // counting this month's prefix.
                var receiptNo = await GenerateNextReceiptNumberAsync(ct);
                // The customer is found through the contract, and its name is stored on the
                // voucher as text alongside the ids.
                var customer = await _db.Customers
                    .FirstOrDefaultAsync(x => x.Id == contract.CustomerId, ct);

                var method = req.Method;
                // Because the text argument is null, NormalizeMethodText returns an empty string,
                // which is not one of the standard labels, so the display always comes from
                // MapMethodToArabic(method).
                var methodDisplay = BuildMethodDisplay(method, null, null);

                // ReceiptNumber and InvoiceNumber both take the generated number. CreatedByUserId
                // is null when the current user's id is 0, and InstallmentText combines the
                // sequence number with the due date as yyyy-MM-dd.
                var voucher = new ReceiptVoucher
                {
                    ReceiptNumber = receiptNo,
                    InvoiceNumber = receiptNo,
                    CustomerId = contract.CustomerId,
                    ContractId = pt.ContractId,
                    PaymentTransactionId = pt.Id,
                    Amount = amount,
                    Method = method,
                    MethodText = methodDisplay,
                    PaymentAccountId = req.PaymentAccountId,
                    PaymentAccountName = null,
                    ReceivedAt = req.ReceivedAtUtc ?? now,
                    Notes = string.IsNullOrWhiteSpace(req.Notes) ? null : req.Notes.Trim(),
                    CustomerName = customer?.Name,
                    ContractNumber = contract?.ContractNumber,
                    InstallmentText =
                        $"قسط #{pt.SequenceNo} — تاريخ الاستحقاق: {pt.DueDate:yyyy-MM-dd}",
                    CreatedByUserId = actor.UserId == 0 ? null : actor.UserId,
                };

                _db.ReceiptVouchers.Add(voucher);

                // One save writes the instalment, the contract stamp and the new voucher together
                // inside the transaction; after it, voucher.Id holds any store-generated key that
                // the DTO reads.
                await _db.SaveChangesAsync(ct);
                await tx.CommitAsync(ct);

                // CreatedAt is not set on this path, so the DTO carries whatever value the entity
                // holds after the save.
                return new ReceiptVoucherDto
                {
                    Id = voucher.Id,
                    ReceiptNumber = voucher.ReceiptNumber,
                    InvoiceNumber = voucher.InvoiceNumber,
                    CustomerId = voucher.CustomerId,
                    ContractId = voucher.ContractId,
                    PaymentTransactionId = voucher.PaymentTransactionId,
                    Amount = voucher.Amount,
                    Method = voucher.Method,
                    MethodText = voucher.MethodText,
                    PaymentAccountId = voucher.PaymentAccountId,
                    PaymentAccountName = voucher.PaymentAccountName,
                    ReceivedAt = voucher.ReceivedAt,
                    Notes = voucher.Notes,
                    CustomerName = voucher.CustomerName,
                    ContractNumber = voucher.ContractNumber,
                    InstallmentText = voucher.InstallmentText,
                    CreatedAt = voucher.CreatedAt,
                    CreatedByUserId = voucher.CreatedByUserId,
                };
            }
            catch
            {
                // The rollback comes before the rethrow so that the strategy sees the original
                // exception and, for transient errors, can replay the lambda from a clean state.
                await tx.RollbackAsync(ct);
                throw;
            }
        });
    }

    // ─── Receipt creation ────────────────────────────────────────────────────

    public async Task<ReceiptVoucherDto> UpdateReceiptAsync(
        int id, UpdateReceiptRequest req, CancellationToken ct = default)
    {
        // A non-positive id is rejected before any database work.
        if (id <= 0)
            throw new ValidationException("معرّف السند غير صالح.");

        ValidateUpdate(req);
        var auth = AuthService.GetCurrentUser();
        // Returns only when IsSysRootUser holds for the current user; anyone else, including no
        // user, gets UnauthorizedAccessException before the database is touched.
        EnsureCanEditReceipt(auth);
        var isSysRoot = IsSysRootUser(auth);

        // Same pattern as PayInstallmentAsync: a retryable strategy wrapping one explicit
        // transaction, with rollback and rethrow on any failure.
        return await _db.Database.CreateExecutionStrategy().ExecuteAsync(async () =>
        {
            await using var tx = await _db.Database.BeginTransactionAsync(ct);

            try
            {
                var v = await _db.ReceiptVouchers
                    .FirstOrDefaultAsync(x => x.Id == id, ct);

                // Unknown ids raise ValidationException here, whereas DeleteReceiptAsync returns
                // false for them.
                if (v == null)
                    throw new ValidationException("سند القبض غير موجود.");

                // Customer must remain same as original (system never transfers customer ownership).
                if (v.CustomerId != req.CustomerId)
                    throw new ValidationException("لا يمكن تغيير العميل في سند القبض.");

                // Only admin/admin-like can modify invoice number.
                var newInvoice = string.IsNullOrWhiteSpace(req.InvoiceNumber)
                    ? v.InvoiceNumber
                    : req.InvoiceNumber.Trim();

                // The comparison ignores case, so changing only the letter case of the invoice
                // number counts as unchanged both here and in invoiceChanged below.
                if (!isSysRoot && !string.Equals(newInvoice, v.InvoiceNumber, StringComparison.OrdinalIgnoreCase))
                    throw new ValidationException("تعديل رقم الفاتورة مسموح للإدارة فقط.");

                // The request's instalment id falls back to the voucher's own; at most it fills an
                // empty link (see below) and never re-links a voucher that already has one.
                var paymentTxId = req.PaymentTransactionId ?? v.PaymentTransactionId;
                var previousAmount = v.Amount;
                var previousReceivedAt = v.ReceivedAt;
                var customerChanged = v.CustomerId != req.CustomerId;
                var contractChanged = v.ContractId != req.ContractId;
                var methodChanged = v.Method != req.Method;
                var invoiceChanged = !string.Equals(newInvoice, v.InvoiceNumber, StringComparison.OrdinalIgnoreCase);
                // Amounts that differ by at most 0.0001 count as equal.
                var amountChanged = Math.Abs(previousAmount - req.Amount) > 0.0001m;
                // A null request date counts as the stored date, and differences of a millisecond
                // or less are ignored.
                var receivedAtChanged = Math.Abs((previousReceivedAt - (req.ReceivedAtUtc ?? previousReceivedAt)).TotalSeconds) > 0.001d;
                var accountChanged = v.PaymentAccountId != req.PaymentAccountId;
                // Any one of these flags triggers a full rewrite of the voucher and a rebuild of
                // the affected contracts; a change of Notes alone does not.
                var financeImpactChanged =
                    customerChanged ||
                    contractChanged ||
                    methodChanged ||
                    invoiceChanged ||
                    amountChanged ||
                    receivedAtChanged ||
                    accountChanged;

                PaymentAccount? accountForBalance = null;

                // The account is looked up only when an id is supplied. An unknown id is rejected
                // even if nothing else changes, and its Name is later stored as
                // PaymentAccountName.
                if (req.PaymentAccountId.HasValue)
                {
                    accountForBalance = await _db.PaymentAccounts
                        .FirstOrDefaultAsync(x => x.Id == req.PaymentAccountId.Value, ct);

                    if (accountForBalance == null)
                        throw new ValidationException("حساب التحصيل غير موجود.");
                }

                // These stay empty when no rebuild is needed; RebuildContractPaymentsAsync treats
                // a missing entry as a zero baseline.
                Dictionary<int, PaymentBaseline> baseline = new();
                Dictionary<int, PaymentBaseline> previousContractBaseline = new();
                // 0 stands for no contract; both the capture and the rebuild return at once for
                // ids of 0 or less.
                var previousContractId = v.ContractId ?? 0;

                if (financeImpactChanged)
                {
                    // Each contract gets its own baseline; a receipt moved to another contract
                    // leaves the old contract to be rebuilt as well.
                    baseline = await CaptureNonReceiptPaymentBaselineAsync(req.ContractId ?? 0, ct);
                    // Baselines are read before the edited voucher is saved, so the stored voucher
                    // amounts are subtracted out. Example: AmountPaid 700 with linked vouchers
                    // summing 500 gives a baseline of 200; editing a 300 voucher down to 100
                    // leaves vouchers summing 300, so the rebuild sets AmountPaid to 200 + 300 =
                    // 500.
                    if (contractChanged)
                        previousContractBaseline = await CaptureNonReceiptPaymentBaselineAsync(previousContractId, ct);

                    // The link is filled only when the voucher had none.
                    if (!v.PaymentTransactionId.HasValue)
                        v.PaymentTransactionId = paymentTxId;

                    v.CustomerId = req.CustomerId;
                    v.ContractId = req.ContractId;
                    v.Amount = req.Amount;
                    v.Method = req.Method;
                    // Only MethodText is defaulted from the enum; Method is stored exactly as
                    // requested and is not passed through NormalizePaymentMethod.
                    v.MethodText = string.IsNullOrWhiteSpace(req.MethodText)
                        ? MapMethodToArabic(req.Method)
                        : req.MethodText.Trim();
                    v.PaymentAccountId = req.PaymentAccountId;
                    v.PaymentAccountName = accountForBalance?.Name;
                    // A null request date keeps the stored ReceivedAt. In this branch a blank note
                    // clears Notes to null.
                    v.ReceivedAt = req.ReceivedAtUtc ?? previousReceivedAt;
                    v.Notes = string.IsNullOrWhiteSpace(req.Notes) ? null : req.Notes.Trim();
                }
                else
                {
                    // With no financial change, a blank note keeps the existing Notes instead of
                    // clearing it.
                    v.Notes = string.IsNullOrWhiteSpace(req.Notes) ? v.Notes : req.Notes.Trim();
                }

                if (isSysRoot || financeImpactChanged)
                {
                    // InvoiceNumber and ReceiptNumber are kept identical whenever either is
                    // written.
                    v.InvoiceNumber = newInvoice;
                    v.ReceiptNumber = newInvoice;
                }

                if (financeImpactChanged)
                {
                    // The rebuild reads the receipt totals from the database, so the edited
                    // voucher is saved first (inside the transaction).
                    await _db.SaveChangesAsync(ct);
                    // The voucher's current contract is rebuilt against its own baseline. When the
                    // voucher moved, the old contract is rebuilt as well, so the moved amount no
                    // longer counts there.
                    await RebuildContractPaymentsAsync(v.ContractId ?? 0, baseline, ct);
                    if (contractChanged)
                        await RebuildContractPaymentsAsync(previousContractId, previousContractBaseline, ct);
                }

                // This second save writes the rebuilt instalments and contract, or only the note
                // and invoice edits when no rebuild ran.
                await _db.SaveChangesAsync(ct);
                await tx.CommitAsync(ct);

                // CustomerName, ContractNumber and InstallmentText are returned as stored; this
                // method never reassigns them.
                return new ReceiptVoucherDto
                {
                    Id = v.Id,
                    ReceiptNumber = v.ReceiptNumber,
                    InvoiceNumber = v.InvoiceNumber,
                    CustomerId = v.CustomerId,
                    ContractId = v.ContractId,
                    PaymentTransactionId = v.PaymentTransactionId,
                    Amount = v.Amount,
                    Method = v.Method,
                    MethodText = v.MethodText,
                    PaymentAccountId = v.PaymentAccountId,
                    PaymentAccountName = v.PaymentAccountName,
                    ReceivedAt = v.ReceivedAt,
                    Notes = v.Notes,
                    CustomerName = v.CustomerName,
                    ContractNumber = v.ContractNumber,
                    InstallmentText = v.InstallmentText,
                    CreatedAt = v.CreatedAt,
                    CreatedByUserId = v.CreatedByUserId,
                };
            }
            catch
            {
                await tx.RollbackAsync(ct);
                throw;
            }
        });
    }

    /// <summary>
    /// Returns false, without throwing, for a non-positive or unknown id. It uses no explicit
    /// transaction or execution strategy, so the removal and the rebuild are written by two
    /// separate SaveChangesAsync calls.
    /// </summary>
    public async Task<bool> DeleteReceiptAsync(int id, CancellationToken ct = default)
    {
        if (id <= 0)
            return false;

        // Only admin-like users pass; the check runs before the voucher is loaded.
        EnsureCanDeleteReceipt(AuthService.GetCurrentUser());

        var voucher = await _db.ReceiptVouchers
            .FirstOrDefaultAsync(x => x.Id == id, ct);

        if (voucher == null)
            return false;

        // The contract's instalments are rebuilt without the deleted receipt, as on update.
        var baseline = await CaptureNonReceiptPaymentBaselineAsync(voucher.ContractId ?? 0, ct);

        // The baseline above was captured while the voucher still existed, so its amount was
        // subtracted out; the rebuild then adds back only the remaining vouchers. Example:
        // AmountPaid 600 from vouchers of 400 and 200 gives a baseline of 0, and deleting the 400
        // voucher rebuilds AmountPaid as 200.
        _db.ReceiptVouchers.Remove(voucher);
        await _db.SaveChangesAsync(ct);

        await RebuildContractPaymentsAsync(voucher.ContractId ?? 0, baseline, ct);
        await _db.SaveChangesAsync(ct);
        return true;
    }

    /// <summary>
    /// A no-tracking read with no permission check; it returns null when no voucher has the id.
    /// </summary>
    public async Task<ReceiptVoucherDto?> GetByIdAsync(int id, CancellationToken ct = default)
    {
        var v = await _db.ReceiptVouchers.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == id, ct);

        if (v == null)
            return null;

        return new ReceiptVoucherDto
        {
            Id = v.Id,
            ReceiptNumber = v.ReceiptNumber,
            InvoiceNumber = v.InvoiceNumber,
            CustomerId = v.CustomerId,
            ContractId = v.ContractId,
            PaymentTransactionId = v.PaymentTransactionId,
            Amount = v.Amount,
            Method = v.Method,
            MethodText = v.MethodText,
            PaymentAccountId = v.PaymentAccountId,
            PaymentAccountName = v.PaymentAccountName,
            ReceivedAt = v.ReceivedAt,
            Notes = v.Notes,
            CustomerName = v.CustomerName,
            ContractNumber = v.ContractNumber,
            InstallmentText = v.InstallmentText,
            CreatedAt = v.CreatedAt,
            CreatedByUserId = v.CreatedByUserId,
        };
    }

    // ----------------------------
    // Helpers
    // ----------------------------

    private async Task<Dictionary<int, PaymentBaseline>> CaptureNonReceiptPaymentBaselineAsync(
        int contractId,
        CancellationToken ct)
    {
        // No contract means no baseline, and every instalment is later treated as baseline 0.
        if (contractId <= 0)
            return new Dictionary<int, PaymentBaseline>();

        // Reads the stored values without tracking, so the snapshot reflects the database and not
        // any pending edits in the context.
        var transactions = await _db.PaymentTransactions
            .AsNoTracking()
            .Where(x => x.ContractId == contractId)
            .Select(x => new { x.Id, x.AmountPaid, x.AmountDue, x.PaidAt })
            .ToListAsync(ct);

        // The sum of voucher amounts per linked instalment, grouped in the database; vouchers with
        // no instalment are excluded.
        var receiptTotals = await _db.ReceiptVouchers
            .AsNoTracking()
            .Where(x => x.ContractId == contractId && x.PaymentTransactionId != null)
            .GroupBy(x => x.PaymentTransactionId!.Value)
            .Select(group => new
            {
                TransactionId = group.Key,
                Amount = group.Sum(x => x.Amount)
            })
            .ToListAsync(ct);

        // For each instalment, the baseline is AmountPaid minus its voucher total, floored at 0.
        // PaidAt is kept only when that baseline alone settles the instalment. Example: AmountDue
        // 1000, AmountPaid 1000 and vouchers 0 keep PaidAt; with vouchers 400, the baseline is 600
        // and PaidAt becomes null.
        return transactions.ToDictionary(
            tx => tx.Id,
            tx =>
            {
                var receiptAmount = receiptTotals
                    .Where(x => x.TransactionId == tx.Id)
                    .Sum(x => x.Amount);

                var baselinePaid = tx.AmountPaid - receiptAmount;

                return new PaymentBaseline
                {
                    AmountPaid = Math.Max(0m, baselinePaid),
                    PaidAt = baselinePaid + 0.0001m > tx.AmountDue
                        ? tx.PaidAt
                        : null
                };
            });
    }

    /// <summary>
    /// Loads the instalments tracked and changes them in memory; the caller's next SaveChangesAsync
    /// writes them. Voucher sums are queried from the database, so voucher edits must already be
    /// saved.
    /// </summary>
    private async Task RebuildContractPaymentsAsync(
        int contractId,
        IReadOnlyDictionary<int, PaymentBaseline> baseline,
        CancellationToken ct)
    {
        if (contractId <= 0)
            return;

        var transactions = await _db.PaymentTransactions
            .Where(x => x.ContractId == contractId)
            .ToListAsync(ct);

        var receiptTotals = await _db.ReceiptVouchers
            .Where(x => x.ContractId == contractId && x.PaymentTransactionId != null)
            .GroupBy(x => x.PaymentTransactionId!.Value)
            .Select(group => new
            {
                TransactionId = group.Key,
                Amount = group.Sum(x => x.Amount),
                LatestReceivedAt = group.Max(x => x.ReceivedAt)
            })
            .ToListAsync(ct);

        foreach (var tx in transactions)
        {
            // Instalments missing from the baseline, such as those of a contract that was never
            // captured, start from 0.
            if (!baseline.TryGetValue(tx.Id, out var baselineState))
                baselineState = new PaymentBaseline();

            var receiptGroup = receiptTotals.FirstOrDefault(x => x.TransactionId == tx.Id);
            var receiptAmount = receiptGroup?.Amount ?? 0m;
            // Both parts are floored at 0 before adding, and the total is then capped at
            // AmountDue. For example, a baseline of 200 and vouchers of 900 on AmountDue 1000 give
            // 1000.
            var settledAmount = Math.Max(0m, baselineState.AmountPaid) + Math.Max(0m, receiptAmount);

            tx.AmountPaid = Math.Min(tx.AmountDue, settledAmount);
            // A settled instalment takes the latest voucher ReceivedAt, falling back to the
            // baseline PaidAt when it has no vouchers. Only AmountPaid, PaidAt and UpdatedAt
            // change in this loop.
            tx.PaidAt = tx.AmountPaid + 0.0001m >= tx.AmountDue
                ? receiptGroup?.LatestReceivedAt ?? baselineState.PaidAt
                : null;
            tx.UpdatedAt = DateTime.UtcNow;
        }

        var contract = await _db.Contracts
            .FirstOrDefaultAsync(x => x.Id == contractId, ct);

        if (contract != null)
        {
            // VAT is recomputed from the contract amount floored at 0; for example, Amount 10000
            // at VatRate 15 gives 1500.
            contract.VatAmount = Math.Max(0m, contract.Amount) * (contract.VatRate / 100m);
            contract.UpdatedAt = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Numbers have the form RV, then the UTC year and month, a dash and a four-digit sequence.
    /// With 12 vouchers already under this month's prefix, it tries sequence 13, then up to 17,
    /// returning the first one not in use. D4 only pads, so sequences past 9999 get more digits.
    /// After five taken candidates, the suffix becomes the day and time down to milliseconds.
    /// </summary>
    private async Task<string> GenerateNextReceiptNumberAsync(CancellationToken ct)
    {
        // RVYYYYMM-0001
        var now = DateTime.UtcNow;
        var prefix = $"RV{now:yyyyMM}-";

        var monthCount = await _db.ReceiptVouchers.AsNoTracking()
            .CountAsync(x => x.ReceiptNumber.StartsWith(prefix), ct);

        for (var attempt = 0; attempt < 5; attempt++)
        {
            var seq = monthCount + 1 + attempt;
            var candidate = $"{prefix}{seq:D4}";
            var exists = await _db.ReceiptVouchers.AsNoTracking()
                .AnyAsync(x => x.ReceiptNumber == candidate, ct);
            if (!exists) return candidate;
        }

        // last resort
        return $"{prefix}{now:ddHHmmssfff}";
    }

    /// <summary>
    /// The checks run in order: canceled, then Paid (only when AmountDue is positive), then
    /// PartiallyPaid, then by due date. Only calendar dates are compared, so an unpaid instalment
    /// due today is DueToday at any hour of that UTC day.
    /// </summary>
    private static PaymentStatus ComputeStatus(PaymentTransaction pt, DateTime nowUtc)
    {
        if (pt.IsCanceled) return PaymentStatus.Canceled;

        var today = nowUtc.Date;
        var due = pt.DueDate.Date;

        if (pt.AmountDue > 0m && pt.AmountPaid >= pt.AmountDue)
            return PaymentStatus.Paid;

        if (pt.AmountPaid > 0m && pt.AmountPaid < pt.AmountDue)
            return PaymentStatus.PartiallyPaid;

        if (due > today) return PaymentStatus.NotYetDue;
        if (due == today) return PaymentStatus.DueToday;
        return PaymentStatus.Overdue;
    }

    /// <summary>
    /// Only the five standard labels that NormalizeMethodText can produce are used as given; any
    /// other text, including empty, falls back to the enum's label.
    /// </summary>
    private static string BuildMethodDisplay(
        PaymentMethod method,
        string? methodText,
        string? paymentAccountName)
    {
        var normalized = NormalizeMethodText(methodText);
        var isStandard =
            normalized is "نقدًا" or "تحويل بنكي" or "نقطة بيع" or "شيك" or "محفظة إلكترونية";

        return isStandard
            ? normalized
            : MapMethodToArabic(method);
    }

    /// <summary>
    /// The first matching group wins, so the order matters. For example, "bank card" contains
    /// "bank" and maps to the transfer label, not the point-of-sale one. Text that matches no group
    /// comes back trimmed but otherwise unchanged.
    /// </summary>
    private static string NormalizeMethodText(string? methodText)
    {
        if (string.IsNullOrWhiteSpace(methodText))
            return string.Empty;

        var value = methodText.Trim();

        if (
            value.Contains("تحويل", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("bank", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("transfer", StringComparison.OrdinalIgnoreCase)
        )
            return "تحويل بنكي";

        if (
            value.Contains("شيك", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("check", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("cheque", StringComparison.OrdinalIgnoreCase)
        )
            return "شيك";

        if (
            value.Contains("بطاقة", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("نقطة", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("pos", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("card", StringComparison.OrdinalIgnoreCase)
        )
            return "نقطة بيع";

        if (
            value.Contains("محفظة", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("wallet", StringComparison.OrdinalIgnoreCase)
        )
            return "محفظة إلكترونية";

        if (
            value.Contains("نقد", StringComparison.OrdinalIgnoreCase) ||
            value.Contains("cash", StringComparison.OrdinalIgnoreCase)
        )
            return "نقدًا";

        return value;
    }

    /// <summary>
    /// Text that normalizes to one of the five labels overrides the enum; blank or unrecognized
    /// text keeps the given method.
    /// </summary>
    private static PaymentMethod NormalizePaymentMethod(PaymentMethod method, string? methodText)
    {
        if (string.IsNullOrWhiteSpace(methodText))
            return method;

        var normalizedText = NormalizeMethodText(methodText);

        if (string.Equals(normalizedText, "تحويل بنكي", StringComparison.OrdinalIgnoreCase))
            return PaymentMethod.BankTransfer;

        if (string.Equals(normalizedText, "شيك", StringComparison.OrdinalIgnoreCase))
            return PaymentMethod.Check;

        if (string.Equals(normalizedText, "نقطة بيع", StringComparison.OrdinalIgnoreCase))
            return PaymentMethod.POS;

        if (string.Equals(normalizedText, "محفظة إلكترونية", StringComparison.OrdinalIgnoreCase))
            return PaymentMethod.EWallet;

        if (string.Equals(normalizedText, "نقدًا", StringComparison.OrdinalIgnoreCase))
            return PaymentMethod.Cash;

        return method;
    }

    /// <summary>
    /// Values outside the five known cases fall back to the enum member's name.
    /// </summary>
    private static string MapMethodToArabic(PaymentMethod method) => method switch
    {
        PaymentMethod.Cash => "نقدًا",
        PaymentMethod.BankTransfer => "تحويل بنكي",
        PaymentMethod.POS => "نقطة بيع",
        PaymentMethod.Check => "شيك",
        PaymentMethod.EWallet => "محفظة إلكترونية",
        _ => method.ToString(),
    };

    /// <summary>
    /// Decided by username alone: after trimming, it must equal sysroot, ignoring case. Roles play
    /// no part.
    /// </summary>
    private static bool IsSysRootUser(AuthContext? auth) =>
        auth != null &&
        string.Equals(auth.Username?.Trim(), "sysroot", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True when any of the three flags is set or when the user holds any one of the listed role
    /// names.
    /// </summary>
    private static bool IsAdminLike(AuthContext? auth) =>
        auth != null && (
            auth.IsAdmin ||
            auth.IsSystem ||
            auth.CanEditAll ||
            auth.HasRole("sysadmin") ||
            auth.HasRole("admin") ||
            auth.HasRole("AdminRole") ||
            auth.HasRole("administrator") ||
            auth.HasRole("root") ||
            auth.HasRole("system-admin")
        );

    /// <summary>
    /// Role-name checks; a null context is never an accountant.
    /// </summary>
    private static bool IsAccountant(AuthContext? auth) =>
        auth != null && (
            auth.HasRole("Finance.Accountant") ||
            auth.HasRole("accountant") ||
            auth.HasRole("Finance.Accountant")
        );

    private static bool IsReception(AuthContext? auth) =>
        auth != null && (
            auth.HasRole("reception") ||
            auth.HasRole("Reception") ||
            auth.HasRole("receptionist")
        );

    private static bool IsAssociateLawyer(AuthContext? auth) =>
        auth != null && (
            auth.HasRole("Lawyer.Associate") ||
            auth.HasRole("lawyer.associate") ||
            auth.HasRole("Lawyer.Associate")
        );

    /// <summary>
    /// Any of these role names counts, including the plain Lawyer and lawyer.
    /// </summary>
    private static bool IsPrimaryLawyer(AuthContext? auth) =>
        auth != null && (
            auth.HasRole("Lawyer.Primary") ||
            auth.HasRole("Lawyer") ||
            auth.HasRole("lawyer") ||
            auth.HasRole("lawyer.primary")
        );

    /// <summary>
    /// Finds the teams the user actively leads. If there are none, the result is just the user.
    /// Otherwise it is the distinct active members of those teams, with the lead added if not
    /// already there.
    /// </summary>
    private async Task<List<int>> GetActiveTeamUserIdsForLeadAsync(int leadUserId, CancellationToken ct)
    {
        var leadTeamIds = await _db.TeamMembers
            .AsNoTracking()
            .Where(tm => tm.UserId == leadUserId && tm.IsLead && tm.IsActive)
            .Select(tm => tm.TeamId)
            .ToListAsync(ct);

        if (leadTeamIds.Count == 0)
            return new List<int> { leadUserId };

        var teamUserIds = await _db.TeamMembers
            .AsNoTracking()
            .Where(tm => leadTeamIds.Contains(tm.TeamId) && tm.IsActive)
            .Select(tm => tm.UserId)
            .Distinct()
            .ToListAsync(ct);

        if (!teamUserIds.Contains(leadUserId))
            teamUserIds.Add(leadUserId);

        return teamUserIds;
    }

    /// <summary>
    /// Roles are tried in order: admin-like, accountant, reception, team manager roles, primary
    /// lawyer. The first match returns, and anything else throws.
    /// </summary>
    private static void EnsureCanCreateReceipt(AuthContext? auth)
    {
        if (auth == null)
            throw new UnauthorizedAccessException("غير مسجّل الدخول.");

        if (IsAdminLike(auth))
            return;

        if (IsAccountant(auth))
            return;

        if (IsReception(auth))
            return;

        if (auth.HasRole("Team.Manager") || auth.HasRole("team_manager") || auth.HasRole("Manager"))
            return;

        if (IsPrimaryLawyer(auth))
            return;

        throw new UnauthorizedAccessException("ليست لديك صلاحية لإنشاء سند قبض.");
    }

    /// <summary>
    /// Editing is limited to the sysroot username; admin flags and roles are not consulted.
    /// </summary>
    private static void EnsureCanEditReceipt(AuthContext? auth)
    {
        if (auth == null)
            throw new UnauthorizedAccessException("غير مسجّل الدخول.");

        if (IsSysRootUser(auth))
            return;

        throw new UnauthorizedAccessException("تعديل سندات القبض متاح لمستخدم sysroot فقط.");
    }

    /// <summary>
    /// Deleting needs an admin-like flag or role.
    /// </summary>
    private static void EnsureCanDeleteReceipt(AuthContext? auth)
    {
        if (auth == null)
            throw new UnauthorizedAccessException("غير مسجّل الدخول.");

        if (IsAdminLike(auth))
            return;

        throw new UnauthorizedAccessException("لا تملك صلاحية حذف سندات القبض.");
    }

    /// <summary>
    /// Admin, accountant and reception users may act on any customer. A team manager may act only
    /// when the customer's primary lawyer is in one of the teams they lead. A user holding both
    /// manager and lawyer roles is decided in the manager branch and never reaches the lawyer
    /// check.
    /// </summary>
    private async Task EnsureCreateOnCustomerAllowedAsync(
        AuthContext? auth, int customerId, CancellationToken ct)
    {
        if (auth == null)
            throw new UnauthorizedAccessException("غير مسجّل الدخول.");

        if (IsAdminLike(auth)) return;
        if (IsAccountant(auth)) return;
        if (IsReception(auth)) return;

        if (auth.HasRole("Team.Manager") || auth.HasRole("team_manager") || auth.HasRole("Manager"))
        {
            var teamUserIds = await GetActiveTeamUserIdsForLeadAsync(auth.UserId, ct);

            var allowedInTeam = await _db.Customers.AsNoTracking().AnyAsync(
                c => c.Id == customerId
                     && c.PrimaryLawyerUserId != null
                     && teamUserIds.Contains(c.PrimaryLawyerUserId.Value), ct);

            if (allowedInTeam)
                return;

            throw new UnauthorizedAccessException(
                "لا يمكنك إنشاء سند قبض لعميل ليس ضمن نطاق عملاء فريقك.");
        }

        if (IsPrimaryLawyer(auth))
        {
            var allowedPrimary = await _db.Customers.AsNoTracking().AnyAsync(
                c => c.Id == customerId && c.PrimaryLawyerUserId == auth.UserId, ct);

            if (allowedPrimary)
                return;

            throw new UnauthorizedAccessException(
                "لا يمكنك إنشاء سند قبض لعميل ليس ضمن نطاق عملائك.");
        }

        throw new UnauthorizedAccessException("ليست لديك صلاحية.");
    }

    /// <summary>
    /// Unlike creation, reception and team managers have no branch here, so they are refused.
    /// </summary>
    private async Task EnsureEditOnCustomerAllowedAsync(
        AuthContext? auth, int customerId, CancellationToken ct)
    {
        if (auth == null)
            throw new UnauthorizedAccessException("غير مسجّل الدخول.");

        if (IsAdminLike(auth)) return;
        if (IsAccountant(auth)) return;

        if (IsPrimaryLawyer(auth))
        {
            var me = auth.UserId;

            var allowed = await _db.Customers.AsNoTracking().AnyAsync(
                c => c.Id == customerId && c.PrimaryLawyerUserId == me, ct);

            if (allowed)
                return;

            throw new UnauthorizedAccessException(
                "لا يمكنك تعديل سند قبض لعميل ليس ضمن نطاق عملائك.");
        }

        throw new UnauthorizedAccessException("لا تملك صلاحية تعديل سندات القبض.");
    }

    /// <summary>
    /// These checks repeat in code some of the attribute rules on CreateReceiptRequest, so they
    /// apply even where no annotation validator runs.
    /// </summary>
    private static void ValidateCreate(CreateReceiptRequest r)
    {
        if (r == null) throw new ArgumentNullException(nameof(r));

        if (string.IsNullOrWhiteSpace(r.InvoiceNumber))
            throw new ValidationException("رقم الفاتورة مطلوب.");

        if (r.CustomerId <= 0)
            throw new ValidationException("العميل مطلوب.");

        if (r.ContractId.HasValue && r.ContractId.Value <= 0)
            throw new ValidationException("رقم العقد غير صالح.");

        if (r.Amount <= 0)
            throw new ValidationException("المبلغ يجب أن يكون أكبر من صفر.");

        if (!Enum.IsDefined(typeof(PaymentMethod), r.Method))
            throw new ValidationException("طريقة الدفع غير صالحة.");
    }

    /// <summary>
    /// The 64-character limit is checked after trimming, matching the MaxLength on the request.
    /// </summary>
    private static void ValidateUpdate(UpdateReceiptRequest r)
    {
        if (r == null)
            throw new ArgumentNullException(nameof(r));

        if (string.IsNullOrWhiteSpace(r.InvoiceNumber))
            throw new ValidationException("رقم الفاتورة مطلوب.");

        if (r.InvoiceNumber.Trim().Length > 64)
            throw new ValidationException("رقم الفاتورة يتجاوز الحد المسموح.");

        if (r.CustomerId <= 0)
            throw new ValidationException("العميل مطلوب.");

        if (r.ContractId.HasValue && r.ContractId.Value <= 0)
            throw new ValidationException("رقم العقد غير صالح.");

        if (r.PaymentTransactionId.HasValue && r.PaymentTransactionId.Value <= 0)
            throw new ValidationException("رقم القسط غير صالح.");

        if (r.Amount <= 0)
            throw new ValidationException("المبلغ يجب أن يكون أكبر من صفر.");

        if (!Enum.IsDefined(typeof(PaymentMethod), r.Method))
            throw new ValidationException("طريقة الدفع غير صالحة.");
    }
    // ─── validation ────────────────────────────────────────────────────

    private static void ValidatePayInstallment(PayInstallmentRequest r)
    {
        // Amount may be null, which means pay the full remainder; only a supplied non-positive
        // value is rejected.
        if (r == null) throw new ArgumentNullException(nameof(r));

        if (r.PaymentTransactionId <= 0)
            throw new ValidationException("رقم القسط مطلوب.");

        if (r.Amount.HasValue && r.Amount.Value <= 0)
            throw new ValidationException("المبلغ يجب أن يكون أكبر من صفر.");

        if (!Enum.IsDefined(typeof(PaymentMethod), r.Method))
            throw new ValidationException("طريقة الدفع غير صالحة.");
    }



    /// <summary>
    /// The attributes are DataAnnotations metadata and take effect only where a validator reads
    /// them; ValidateCreate enforces the core rules in code.
    /// </summary>
    public sealed class CreateReceiptRequest
    {
        [Required, MaxLength(64)]
        public string InvoiceNumber { get; set; } = string.Empty;

        [Required]
        public int CustomerId { get; set; }

        public int? ContractId { get; set; }

        public int? PaymentTransactionId { get; set; }

        [Range(0.01, double.MaxValue)]
        public decimal Amount { get; set; }

        [Required]
        public PaymentMethod Method { get; set; }

        public int? PaymentAccountId { get; set; }

        [MaxLength(128)]
        public string? PaymentAccountName { get; set; }

        public DateTime? ReceivedAtUtc { get; set; }

        [MaxLength(1000)]
        public string? Notes { get; set; }

        [MaxLength(256)]
        public string? CustomerName { get; set; }

        [MaxLength(64)]
        public string? ContractNumber { get; set; }

        [MaxLength(256)]
        public string? InstallmentText { get; set; }

        [MaxLength(64)]
        public string? MethodText { get; set; }
    }

    /// <summary>
    /// UpdateReceiptAsync takes the voucher id as a separate argument. CustomerId must equal the
    /// stored voucher's customer, or the update is rejected.
    /// </summary>
    public sealed class UpdateReceiptRequest
    {
        /// <summary>The receipt to change; read by the UpdateReceiptAsync(request, auth) overload.</summary>
        public int Id { get; set; }

        [Required, MaxLength(64)]
        public string InvoiceNumber { get; set; } = string.Empty;

        public int CustomerId { get; set; }

        public int? ContractId { get; set; }

        public int? PaymentTransactionId { get; set; }

        [Range(0.01, double.MaxValue)]
        public decimal Amount { get; set; }

        [Required]
        public PaymentMethod Method { get; set; }

        public int? PaymentAccountId { get; set; }

        [MaxLength(128)]
        public string? PaymentAccountName { get; set; }

        public DateTime? ReceivedAtUtc { get; set; }

        [MaxLength(1000)]
        public string? Notes { get; set; }

        [MaxLength(64)]
        public string? MethodText { get; set; }
    }

    // ─── request/response من اللوحة ────────────────────────────────────

    public sealed class PayInstallmentRequest
    {
        /// <summary>معرّف القسط في PaymentTransaction المطلوب دفعه.</summary>
        [Required]
        public int PaymentTransactionId { get; set; }

        /// <summary>
        /// المبلغ المدفوع. إذا كان null → يُستخدم المبلغ المستحق كاملاً
        /// (أي: AmountDue - AmountPaid المتبقي).
        /// </summary>
        [Range(0.01, double.MaxValue)]
        public decimal? Amount { get; set; }

        [Required]
        public PaymentMethod Method { get; set; }

        /// <summary>
        /// PayInstallmentAsync copies this id onto the voucher without looking the account up, and
        /// leaves PaymentAccountName null.
        /// </summary>
        public int? PaymentAccountId { get; set; }

        /// <summary>
        /// When null, the voucher's ReceivedAt is the server's UTC time at payment.
        /// </summary>
        public DateTime? ReceivedAtUtc { get; set; }

        [MaxLength(1000)]
        public string? Notes { get; set; }
    }
    
    /// <summary>
    /// Init-only result, filled field for field from the voucher entity in each of the three
    /// methods that return it.
    /// </summary>
    public sealed class ReceiptVoucherDto
    {
        public int Id { get; init; }
        public string ReceiptNumber { get; init; } = string.Empty;
        public string InvoiceNumber { get; init; } = string.Empty;
        public int CustomerId { get; init; }
        public int? ContractId { get; init; }
        public int? PaymentTransactionId { get; init; }
        public decimal Amount { get; init; }
        public PaymentMethod Method { get; init; }
        public string MethodText { get; init; } = string.Empty;
        public int? PaymentAccountId { get; init; }
        public string? PaymentAccountName { get; init; }
        public DateTime ReceivedAt { get; init; }
        public string? Notes { get; init; }
        public string CustomerName { get; init; } = string.Empty;
        public string ContractNumber { get; init; } = string.Empty;
        public string? InstallmentText { get; init; }
        public DateTime CreatedAt { get; init; }
        public int? CreatedByUserId { get; init; }
    }

    /// <summary>
    /// Every filter is optional; paging defaults to PageIndex 0 and PageSize 20.
    /// </summary>
    public sealed class ReceiptVouchersSearchRequest
    {
        public string? Query { get; init; }
        public int? CustomerId { get; init; }
        public int? ContractId { get; init; }
        public PaymentMethod? Method { get; init; }
        public int? PaymentAccountId { get; init; }
        public DateTime? FromUtc { get; init; }
        public DateTime? ToUtc { get; init; }
        public int PageIndex { get; init; } = 0;
        public int PageSize { get; init; } = 20;
    }

    public sealed partial class ReceiptVouchersSearchResult
    {
        public int TotalCount { get; init; }
    }
} // FinanceService
