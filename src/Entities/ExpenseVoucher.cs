/*
 * Holds the ExpenseVoucher entity: money paid out by the office, with its category, amount,
 * payment method text and paying account, the optional customer, legal case or employee it
 * concerns, supplier and invoice details, and the approval status and posting fields.
 */
namespace IxreNor.Entities;

/// <summary>
/// An expense voucher (money paid out).
/// </summary>
public class ExpenseVoucher
{
    /// <summary>Primary key.</summary>
    public int Id { get; set; }

    /// <summary>Voucher number; required and unique.</summary>
    public string VoucherNo { get; set; } = string.Empty;

    /// <summary>Voucher date.</summary>
    public DateTime VoucherDate { get; set; }

    /// <summary>Expense category.</summary>
    public VoucherCategory Category { get; set; }

    /// <summary>Expense type label chosen on the form; not configured in the model, mapped by convention.</summary>
    public string? ExpenseType { get; set; }

    /// <summary>Total amount paid.</summary>
    public decimal TotalAmount { get; set; }

    /// <summary>Currency code, e.g. "SAR".</summary>
    public string CurrencyCode { get; set; } = string.Empty;

    /// <summary>Payment method as display text.</summary>
    public string PaymentMethod { get; set; } = string.Empty;

    /// <summary>Name of the account paid from.</summary>
    public string PaidFromAccountName { get; set; } = string.Empty;

    /// <summary>Payment account paid from, if linked.</summary>
    public int? PaymentAccountId { get; set; }

    /// <summary>Navigation to the payment account.</summary>
    public PaymentAccount? PaymentAccount { get; set; }

    /// <summary>Name of the payment account, as stored at the time.</summary>
    public string? PaymentAccountName { get; set; }

    /// <summary>Description of the expense.</summary>
    public string Description { get; set; } = string.Empty;

    /// <summary>Supplier or free-text beneficiary name.</summary>
    public string? SupplierName { get; set; }

    /// <summary>Supplier invoice number.</summary>
    public string? InvoiceNo { get; set; }

    /// <summary>Supplier invoice date (date only).</summary>
    public DateTime? InvoiceDate { get; set; }

    /// <summary>Kind of salary payment, for salary vouchers.</summary>
    public string? SalaryPaymentKind { get; set; }

    /// <summary>Customer the expense concerns, if any.</summary>
    public int? CustomerId { get; set; }

    /// <summary>Navigation to the customer.</summary>
    public Customer? Customer { get; set; }

    /// <summary>Legal case the expense concerns, if any.</summary>
    public int? LegalCaseId { get; set; }

    /// <summary>Navigation to the legal case.</summary>
    public LegalCase? LegalCase { get; set; }

    /// <summary>Employee the expense concerns, if any.</summary>
    public int? EmployeeId { get; set; }

    /// <summary>Navigation to the employee.</summary>
    public Employee? Employee { get; set; }

    /// <summary>Approval status text (e.g. "Approved", "Posted"); required, no store default.</summary>
    public string Status { get; set; } = string.Empty;

    /// <summary>Whether the voucher is posted; defaults to false.</summary>
    public bool IsPosted { get; set; }

    /// <summary>Posting time in UTC, if posted.</summary>
    public DateTime? PostedAtUtc { get; set; }

    /// <summary>User who posted the voucher, if posted.</summary>
    public int? PostedByUserId { get; set; }

    /// <summary>Internal notes.</summary>
    public string? InternalNotes { get; set; }

    /// <summary>Creation time in UTC.</summary>
    public DateTime CreatedAtUtc { get; set; }

    /// <summary>User who created the voucher.</summary>
    public int CreatedByUserId { get; set; }

    /// <summary>Navigation to the creating user.</summary>
    public User? CreatedByUser { get; set; }
}
