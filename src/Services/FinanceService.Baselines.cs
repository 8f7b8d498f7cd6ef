/*
 * Builds, for each instalment of one contract, a baseline whose paid amount has receipt-voucher
 * coverage removed, leaving only the part receipts do not explain. Instalments and linked receipts
 * are read untracked. Receipts fill a per-instalment coverage tally, and that tally is then
 * subtracted from each recorded AmountPaid.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.SqlClient;
using IxreNor.Entities;
using IxreNor.Infrastructure.Auth;

namespace IxreNor.Services;

public sealed partial class FinanceService
{
    /// <summary>
    /// يحسب لكل دفعة المبلغ المدفوع بعد استبعاد ما غطته سندات القبض. كل سند يُطبَّق أولاً على دفعته الأصلية.
    /// إذا كان ترحيل الفروقات مفعلاً (AutoCarryDifferences = true) يُوزَّع الباقي على الدفعات غير الملغاة بالترتيب، وإلا يُطبَّق على الدفعة الأصلية فقط.
    /// </summary>
    private async Task<Dictionary<int, PaymentBaseline>> GetBaselinesAsync(int contractId, CancellationToken ct = default)
    {
        var contract = await _db.Contracts.AsNoTracking().FirstOrDefaultAsync(x => x.Id == contractId, ct);
        // An unknown contract yields an empty map rather than throwing.
        if (contract == null)
            return new Dictionary<int, PaymentBaseline>();

        var payments = await _db.PaymentTransactions
            .AsNoTracking()
            .Where(x => x.ContractId == contractId)
            .OrderBy(x => x.DueDate)
            .ThenBy(x => x.SequenceNo)
            .ThenBy(x => x.Id)
            .ToListAsync(ct);

        // ترتيب الإيصالات زمنياً لربطها بالدفعات بالترتيب الكرونولوجي
        var chronological = await _db.ReceiptVouchers
            .AsNoTracking()
            .Where(x => x.ContractId == contractId && x.PaymentTransactionId != null)
            .OrderBy(x => x.CreatedAt)
            .ThenBy(x => x.Id)
            .Select(x => new { x.PaymentTransactionId, x.Amount, x.ReceivedAt })
            .ToListAsync(ct);

        // The tally starts at zero for every instalment, canceled ones included, so the lookups
        // below never miss a key.
        var receiptAmounts = payments.ToDictionary(x => x.Id, _ => (decimal)0);

        foreach (var receipt in chronological)
        {
            // A receipt tied to a canceled instalment, or to one outside this contract, is skipped
            // whole and nothing of it is carried.
            var origin = payments.FirstOrDefault(x => x.Id == receipt.PaymentTransactionId && !x.IsCanceled);
            if (origin is null) continue;

            var remainingReceipt = receipt.Amount;
            // With carrying on, the origin sorts first, then the rest by due date, sequence and
            // id; e.g. a 700 receipt on an instalment owing 500 fills it and puts 200 on the
            // earliest open one.
            var targets = contract.AutoCarryDifferences
                ? payments
                    .Where(x => !x.IsCanceled)
                    .OrderBy(x => x.Id == origin.Id ? 0 : 1)
                    .ThenBy(x => x.DueDate)
                    .ThenBy(x => x.SequenceNo)
                    .ThenBy(x => x.Id)
                : (IEnumerable<PaymentTransaction>)new[] { origin };

            foreach (var target in targets)
            {
                if (remainingReceipt <= 0)
                    break;

                // Coverage is capped by AmountDue, not AmountPaid, so no instalment absorbs more
                // than it owes; receipt left over after all targets is dropped.
                var remainingTarget = target.AmountDue - receiptAmounts[target.Id];
                if (remainingTarget <= 0)
                    continue;

                var applied = Math.Min(remainingReceipt, remainingTarget);
                receiptAmounts[target.Id] += applied;
                remainingReceipt -= applied;
            }
        }

        // The subtraction is clamped at zero, so a fully covered instalment reports 0 paid rather
        // than a negative amount.
        return payments.ToDictionary(
            x => x.Id,
            x => new PaymentBaseline
            {
                AmountPaid = Math.Max(0m, x.AmountPaid - receiptAmounts[x.Id]),
                PaidAt = x.PaidAt
            });
    }
}
