/*
 * Rebuilds paid amounts for one contract's installments. Each tracked installment is first reset
 * to its baseline, then receipts linked to an installment are replayed in creation order, and
 * finally statuses are recomputed. Changes stay on the tracked entities, and nothing here saves
 * them.
 */
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using IxreNor.Entities;

namespace IxreNor.Services;

public sealed partial class FinanceService
{
    private async Task RecomputeNoTrackAsync(int contractId, IReadOnlyDictionary<int, PaymentBaseline> baseline, CancellationToken ct)
    {
        var contract = await _db.Contracts.FirstOrDefaultAsync(x => x.Id == contractId, ct);
        if (contract == null) return;

        var txs = await _db.PaymentTransactions
            .Where(x => x.ContractId == contractId)
            .OrderBy(x => x.DueDate).ThenBy(x => x.SequenceNo).ThenBy(x => x.Id)
            .ToListAsync(ct);

        var now = DateTime.UtcNow;

        foreach (var t in txs)
        {
            var b = baseline.TryGetValue(t.Id, out var found) ? found : null;

            t.AmountPaid = b?.AmountPaid ?? 0m;
            // The baseline date counts only when the installment is fully paid, and if the
            // baseline has no date, now is used.
            t.PaidAt = (t.AmountDue > 0m && t.AmountPaid >= t.AmountDue) ? (b?.PaidAt ?? now) : null;
            t.Status = t.IsCanceled ? PaymentStatus.Canceled : ComputeStatus(t, now);
        }

        var receipts = await _db.ReceiptVouchers.AsNoTracking()
            .Where(x => x.ContractId == contractId && x.PaymentTransactionId != null)
            .OrderBy(x => x.CreatedAt).ThenBy(x => x.Id)
            .Select(x => new { x.PaymentTransactionId, x.Amount, x.ReceivedAt })
            .ToListAsync(ct);

        foreach (var r in receipts)
        {
            // Receipts pointing at an installment outside this contract are skipped.
            var origin = txs.FirstOrDefault(t => t.Id == r.PaymentTransactionId);
            if (origin == null) continue;

            var remaining = r.Amount;

            // Carrying puts the origin first, then other non-canceled installments by due date.
            // For example, 150 against an origin owing 100 fills it and sends 50 to the earliest
            // other open installment. Without carrying, any surplus is dropped.
            IEnumerable<PaymentTransaction> targets = contract.AutoCarryDifferences
                ? txs.Where(x => !x.IsCanceled).OrderBy(x => x.Id == origin.Id ? 0 : 1).ThenBy(x => x.DueDate).ThenBy(x => x.SequenceNo).ThenBy(x => x.Id)
                : new[] { origin };

            foreach (var t in targets)
            {
                if (remaining <= 0m) break;

                var due = t.AmountDue - t.AmountPaid;
                if (due <= 0m) continue;

                var add = Math.Min(remaining, due);
                t.AmountPaid += add;
                remaining -= add;

                if (t.AmountDue > 0m && t.AmountPaid >= t.AmountDue)
                    t.PaidAt ??= r.ReceivedAt;
            }
        }

        foreach (var t in txs)
        {
            t.Status = t.IsCanceled ? PaymentStatus.Canceled : ComputeStatus(t, now);
            // Installments that are partial or unpaid lose any settlement date.
            if (t.Status != PaymentStatus.Paid) t.PaidAt = null;
        }
    }
}
