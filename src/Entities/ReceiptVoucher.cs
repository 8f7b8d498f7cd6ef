/*
 * Holds the ReceiptVoucher entity: money received from a customer, optionally against a contract
 * and one of its instalments, with the payment method, the account it went into, and snapshot
 * texts (customer name, contract number, instalment) kept as they were when the receipt was made.
 */
namespace IxreNor.Entities;

/// <summary>
/// A receipt voucher (money received).
/// </summary>
public class ReceiptVoucher
{
    /// <summary>Primary key.</summary>
    public int Id { get; set; }

    /// <summary>Receipt number; required and unique.</summary>
    public string ReceiptNumber { get; set; } = string.Empty;

    /// <summary>Invoice number; required, may repeat.</summary>
    public string InvoiceNumber { get; set; } = string.Empty;

    /// <summary>Paying customer.</summary>
    public int CustomerId { get; set; }

    /// <summary>Contract paid against, if any.</summary>
    public int? ContractId { get; set; }

    /// <summary>Instalment paid against, if any.</summary>
    public int? PaymentTransactionId { get; set; }

    /// <summary>Legal case the receipt relates to, if any; not configured in the model, mapped by convention.</summary>
    public int? LegalCaseId { get; set; }

    /// <summary>Navigation to the legal case.</summary>
    public LegalCase? LegalCase { get; set; }

    /// <summary>Amount received.</summary>
    public decimal Amount { get; set; }

    /// <summary>Payment method.</summary>
    public PaymentMethod Method { get; set; }

    /// <summary>Display text of the payment method.</summary>
    public string MethodText { get; set; } = string.Empty;

    /// <summary>Account the money went into, if any.</summary>
    public int? PaymentAccountId { get; set; }

    /// <summary>Navigation to the payment account.</summary>
    public PaymentAccount? PaymentAccount { get; set; }

    /// <summary>Name of the payment account, as stored at the time.</summary>
    public string? PaymentAccountName { get; set; }

    /// <summary>Time the money was received.</summary>
    public DateTime ReceivedAt { get; set; }

    /// <summary>Free-text notes.</summary>
    public string? Notes { get; set; }

    /// <summary>Customer name as it was when the receipt was made.</summary>
    public string? CustomerName { get; set; }

    /// <summary>Contract number as it was when the receipt was made.</summary>
    public string? ContractNumber { get; set; }

    /// <summary>Description of the instalment paid, if any.</summary>
    public string? InstallmentText { get; set; }

    /// <summary>Creation time (UTC).</summary>
    public DateTime CreatedAt { get; set; }

    /// <summary>User who created the receipt, if known.</summary>
    public int? CreatedByUserId { get; set; }
}
