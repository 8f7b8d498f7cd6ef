/*
 * Updates a stored receipt voucher inside one database transaction and returns its new state as a
 * DTO. Admin-like callers may relink the voucher to another customer, contract or installment,
 * which is validated as a chain: the contract must belong to the customer and the installment to
 * the contract. Other callers must resend the same links and invoice number. After the voucher is
 * saved, every contract linked through an installment, before or after the edit, has its payments
 * rebuilt. The commit comes last.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;
using IxreNor.Entities;
using IxreNor.Infrastructure.Auth;

namespace IxreNor.Services;

public sealed partial class FinanceService
{
    /// <summary>
    /// Any exception before CommitAsync leaves the transaction uncommitted, and the await using
    /// disposal rolls it back.
    /// </summary>
    public async Task<ReceiptVoucherDto> UpdateReceiptAsync(UpdateReceiptRequest req, AuthContext auth, CancellationToken ct = default)
    {
        bool isAdminLike = IsAdminLike(auth);
        await using var tx = await _db.Database.BeginTransactionAsync(ct);

        ReceiptVoucher voucher = await _db.ReceiptVouchers
            .FirstOrDefaultAsync(x => x.Id == req.Id, ct)
            ?? throw new InvalidOperationException("السند غير موجود.");

        // The edit permission is checked against the voucher's stored customer, before any field
        // changes.
        await EnsureEditOnCustomerAllowedAsync(auth, voucher.CustomerId, ct);

        // The old links are kept before the voucher is overwritten, so a contract the voucher is
        // leaving still gets its payments rebuilt.
        int? oldContractId = voucher.ContractId;
        int? oldTxId = voucher.PaymentTransactionId;

        Customer customer;
        Contract? contract = null;
        PaymentTransaction? installment = null;

        if (isAdminLike)
        {
            // The lookups here use AsNoTracking because only the Id, name and number values are
            // copied into the tracked voucher.
            customer = await _db.Customers
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.Id == req.CustomerId, ct)
                ?? throw new ValidationException("العميل المحدد غير موجود.");

            if (req.ContractId != null)
            {
                contract = await _db.Contracts
                    .AsNoTracking()
                    .FirstOrDefaultAsync(x => x.Id == req.ContractId.Value, ct)
                    ?? throw new ValidationException("العقد المحدد غير موجود.");

                if (contract.CustomerId != customer.Id)
                    throw new ValidationException("العقد لا يتبع العميل المحدد.");
            }

            // An installment requires a contract. Choosing one without ContractId is rejected even
            // if the installment exists.
            if (req.PaymentTransactionId != null)
            {
                if (contract is null)
                    throw new ValidationException("لا يمكن اختيار قسط دون تحديد عقد.");

                installment = await _db.PaymentTransactions
                    .AsNoTracking()
                    .FirstOrDefaultAsync(x => x.Id == req.PaymentTransactionId.Value, ct)
                    ?? throw new ValidationException("القسط المحدد غير موجود.");

                if (installment.ContractId != contract.Id)
                    throw new ValidationException("القسط لا يتبع العقد المحدد.");

                if (installment.IsCanceled)
                    throw new ValidationException("لا يمكن ربط سند القبض بقسط ملغى.");
            }

            string invoiceNumber = req.InvoiceNumber.Trim();

            // Uniqueness is enforced only for vouchers not tied to an installment. The matching
            // scope is same customer, same contract or both without one, and same trimmed invoice
            // number, excluding this voucher. Example: customer 5, no contract, invoice "A-1"
            // already on another voucher, so the update fails.
            bool duplicate = req.PaymentTransactionId == null &&
                             await _db.ReceiptVouchers
                                 .AsNoTracking()
                                 .AnyAsync(x =>
                                     x.Id != voucher.Id &&
                                     x.CustomerId == customer.Id &&
                                     x.ContractId == req.ContractId &&
                                     x.PaymentTransactionId == null &&
                                     x.InvoiceNumber == invoiceNumber, ct);

            if (duplicate)
                throw new ValidationException("يوجد سند قبض آخر بنفس رقم الفاتورة للعميل والعقد المحددين.");

            voucher.InvoiceNumber = invoiceNumber;
            voucher.CustomerId = customer.Id;
            voucher.CustomerName = customer.Name ?? string.Empty;
            voucher.ContractId = contract?.Id;
            voucher.ContractNumber = contract?.ContractNumber ?? string.Empty;
            voucher.PaymentTransactionId = installment?.Id;
            // The installment is shown by its sequence number, or null when none is linked.
            voucher.InstallmentText = installment is null ? null : installment.SequenceNo.ToString();
            // A null ReceivedAtUtc keeps the existing receipt time.
            voucher.ReceivedAt = req.ReceivedAtUtc ?? voucher.ReceivedAt;
        }
        else
        {
            // موظف الإدارة/المحاسبة: يسمح فقط بتعديل الحقول المالية (المبلغ/طريقة الدفع/ملاحظات)
            // مع منع تغيير العميل/العقد/القسط/رقم الفاتورة.
            if (req.CustomerId != voucher.CustomerId ||
                req.ContractId != voucher.ContractId ||
                req.PaymentTransactionId != voucher.PaymentTransactionId ||
                !string.Equals(req.InvoiceNumber.Trim(), voucher.InvoiceNumber, StringComparison.Ordinal))
            {
                throw new UnauthorizedAccessException("تعديل العميل أو العقد أو القسط أو رقم الفاتورة متاح للإدارة فقط.");
            }
        }

        voucher.Amount = req.Amount;

        // The normalized method is computed first because the account lookup is validated against
        // it.
        PaymentMethod method = NormalizePaymentMethod(req.Method, req.MethodText);
        PaymentAccount account = await PaymentAccountsService.RequireActiveCompatibleAccountAsync(_db, req.PaymentAccountId, method, ct).ConfigureAwait(false);

        voucher.Method = method;
        voucher.Notes = string.IsNullOrWhiteSpace(req.Notes) ? null : req.Notes.Trim();
        string methodTextNorm = NormalizeMethodText(req.MethodText);
        // When the caller's method text is blank after normalizing, the Arabic label of the method
        // is stored instead.
        voucher.MethodText = string.IsNullOrWhiteSpace(methodTextNorm)
            ? MapMethodToArabic(method)
            : methodTextNorm;
        voucher.PaymentAccountId = account.Id;
        voucher.PaymentAccountName = account.Name;

        // Only contracts linked through an installment are rebuilt. The HashSet makes a contract
        // rebuild once when it is both the old and new target. Example: moving from an installment
        // of contract 7 to one of contract 9 rebuilds 7 and 9; staying on contract 7 rebuilds only
        // 7.
        var affectedContractIds = new HashSet<int>();
        if (oldTxId.HasValue && oldContractId.HasValue)
            affectedContractIds.Add(oldContractId.Value);

        if (voucher.PaymentTransactionId.HasValue && voucher.ContractId.HasValue)
            affectedContractIds.Add(voucher.ContractId.Value);

        var baselinesByContract = new Dictionary<int, Dictionary<int, PaymentBaseline>>();

        // The baselines are captured before the first SaveChanges, so they reflect each contract
        // as it was before this edit is written.
        foreach (int contractId in affectedContractIds)
        {
            baselinesByContract[contractId] =
                await CaptureNonReceiptPaymentBaselineAsync(contractId, ct);
        }

        await _db.SaveChangesAsync(ct);

        foreach (int contractId in affectedContractIds)
        {
            // The rebuild runs after the voucher changes are saved, and each contract receives the
            // baseline captured for it.
            await RebuildContractPaymentsAsync(
                contractId,
                baselinesByContract[contractId],
                ct);
        }

        // The second save is needed only when a rebuild ran.
        if (affectedContractIds.Count > 0)
            await _db.SaveChangesAsync(ct);

        await tx.CommitAsync(ct);

        // The DTO is filled from the tracked voucher after commit, so it carries the saved values.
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
            PaymentAccountId = voucher.PaymentAccountId,
            PaymentAccountName = voucher.PaymentAccountName,
            ReceivedAt = voucher.ReceivedAt,
            Notes = voucher.Notes,
            CreatedAt = voucher.CreatedAt,
            CreatedByUserId = voucher.CreatedByUserId,
            CustomerName = voucher.CustomerName,
            ContractNumber = voucher.ContractNumber,
            InstallmentText = voucher.InstallmentText,
            MethodText = voucher.MethodText
        };
    }
}
