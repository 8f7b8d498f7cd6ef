/*
 * Holds one receipt voucher as flat, display-ready values for export (the receipt voucher list
 * fills it from its grid rows). Strings default to empty rather than null, the payment method is
 * plain text, and every property can be set only at initialization.
 */
using System;

namespace IxreNor.Helpers.Export
{
    /// <summary>One receipt voucher row as written to the Excel sheet and the PDF table.</summary>
    public sealed class ReceiptVoucherExportRow
    {
        /// <summary>The receipt voucher number.</summary>
        public string ReceiptNumber { get; init; } = string.Empty;
        /// <summary>The number of the invoice (instalment) the receipt settles.</summary>
        public string InvoiceNumber { get; init; } = string.Empty;
        /// <summary>The paying customer's display name.</summary>
        public string CustomerName { get; init; } = string.Empty;
        /// <summary>The contract number the receipt belongs to.</summary>
        public string ContractNumber { get; init; } = string.Empty;
        /// <summary>The amount received.</summary>
        public decimal Amount { get; init; }
        /// <summary>The payment method as Arabic display text.</summary>
        public string PaymentMethod { get; init; } = string.Empty;
        /// <summary>The payment account the money went into.</summary>
        public string PaymentAccount { get; init; } = string.Empty;
        /// <summary>When the money was received.</summary>
        public DateTime ReceivedAt { get; init; }
        /// <summary>Free notes; empty when none.</summary>
        public string Notes { get; init; } = string.Empty;
    }
}
