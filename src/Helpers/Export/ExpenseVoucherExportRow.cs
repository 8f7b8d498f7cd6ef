/*
 * Holds one expense voucher as flat, display-ready values for export. Strings default to empty
 * rather than null, payment method and status are plain text, and every property can be set only
 * at initialization.
 */
using System;

namespace IxreNor.Helpers.Export
{
    public sealed class ExpenseVoucherExportRow
    {
        public string VoucherNumber { get; init; } = string.Empty;
        public DateTime VoucherDate { get; init; }
        public string BeneficiaryName { get; init; } = string.Empty;
        public decimal Amount { get; init; }
        public string ReferenceNumber { get; init; } = string.Empty;
        public string PaymentMethod { get; init; } = string.Empty;
        public string StatusText { get; init; } = string.Empty;
        public string Notes { get; init; } = string.Empty;
    }
}
