/*
 * Holds the PaymentAccount entity: a cash box, bank account, POS terminal or e-wallet that
 * receipts are collected into and expenses are paid from, with its bank details, opening balance,
 * default/active flags and sort order.
 */
namespace IxreNor.Entities;

/// <summary>
/// A payment account (cash box, bank, POS, e-wallet).
/// </summary>
public class PaymentAccount
{
    /// <summary>Primary key.</summary>
    public int Id { get; set; }

    /// <summary>Account name; required and unique.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Kind of account.</summary>
    public PaymentAccountType Type { get; set; }

    /// <summary>Bank name, for bank accounts.</summary>
    public string? BankName { get; set; }

    /// <summary>Account number.</summary>
    public string? AccountNumber { get; set; }

    /// <summary>IBAN.</summary>
    public string? Iban { get; set; }

    /// <summary>Opening balance.</summary>
    public decimal OpeningBalance { get; set; }

    /// <summary>Date of the opening balance (date only).</summary>
    public DateTime OpeningBalanceDate { get; set; }

    /// <summary>Whether the account is active; defaults to true.</summary>
    public bool IsActive { get; set; } = true;

    /// <summary>Whether this is the default account of its type; defaults to false.</summary>
    public bool IsDefault { get; set; }

    /// <summary>Sort order; defaults to 0.</summary>
    public int SortOrder { get; set; }

    /// <summary>Free-text notes.</summary>
    public string? Notes { get; set; }

    /// <summary>Creation time in UTC.</summary>
    public DateTime CreatedAtUtc { get; set; }

    /// <summary>Last update time in UTC, if any.</summary>
    public DateTime? UpdatedAtUtc { get; set; }

    /// <summary>Receipt vouchers collected into this account.</summary>
    public ICollection<ReceiptVoucher> ReceiptVouchers { get; set; } = new List<ReceiptVoucher>();

    /// <summary>Expense vouchers paid from this account.</summary>
    public ICollection<ExpenseVoucher> ExpenseVouchers { get; set; } = new List<ExpenseVoucher>();
}
