/*
 * Two nested data holders carry a read-only voucher list and a payment's paid amount with an
 * optional date.
 */
namespace IxreNor.Services;

public sealed partial class FinanceService
{
    public sealed partial class ReceiptVouchersSearchResult
    {
        /// <summary>
        /// Starts as an empty array, so an unset list reads as empty rather than null.
        /// </summary>
        public IReadOnlyList<ReceiptVoucherDto> Items { get; init; } = Array.Empty<ReceiptVoucherDto>();
    }

    private sealed class PaymentBaseline
    {
        public decimal AmountPaid { get; init; }

        public DateTime? PaidAt { get; init; }
    }
}
