/*
 * Holds the Contract entity: a customer's contract for a service, with its amounts and VAT, the
 * advance payment and the receipt voucher issued for it, the instalment schedule settings, the
 * status label, dashboard tracking, and the links that chain renewed contracts together.
 */
namespace IxreNor.Entities;

/// <summary>
/// A service contract with a customer.
/// </summary>
public class Contract
{
    /// <summary>Primary key.</summary>
    public int Id { get; set; }

    /// <summary>Contract number; required and unique.</summary>
    public string ContractNumber { get; set; } = string.Empty;

    /// <summary>Position in a renewal chain; defaults to 1.</summary>
    public int RenewalSequence { get; set; } = 1;

    /// <summary>Contract this one renews, if any.</summary>
    public int? RenewedFromContractId { get; set; }

    /// <summary>Navigation to the contract this one renews.</summary>
    public Contract? RenewedFromContract { get; set; }

    /// <summary>First contract of the renewal chain, if any.</summary>
    public int? RenewalRootContractId { get; set; }

    /// <summary>Navigation to the first contract of the renewal chain.</summary>
    public Contract? RenewalRootContract { get; set; }

    /// <summary>Customer the contract belongs to.</summary>
    public int CustomerId { get; set; }

    /// <summary>Navigation to the customer.</summary>
    public Customer? Customer { get; set; }

    /// <summary>Service the contract covers.</summary>
    public int ServiceId { get; set; }

    /// <summary>Navigation to the service.</summary>
    public Service? Service { get; set; }

    /// <summary>Amount before VAT.</summary>
    public decimal Amount { get; set; }

    /// <summary>VAT rate in percent; defaults to 15.</summary>
    public decimal VatRate { get; set; } = 15m;

    /// <summary>VAT amount.</summary>
    public decimal VatAmount { get; set; }

    /// <summary>Total amount including VAT.</summary>
    public decimal TotalAmount { get; set; }

    /// <summary>Advance payment amount.</summary>
    public decimal AdvancePayment { get; set; }

    /// <summary>Advance payment method, if recorded.</summary>
    public PaymentMethod? AdvancePaymentMethod { get; set; }

    /// <summary>Display text of the advance payment method.</summary>
    public string? AdvancePaymentMethodText { get; set; }

    /// <summary>Payment account that received the advance payment, if any.</summary>
    public int? AdvancePaymentAccountId { get; set; }

    /// <summary>Name of that payment account, as stored at the time.</summary>
    public string? AdvancePaymentAccountName { get; set; }

    /// <summary>Reference of the advance payment (e.g. transfer number).</summary>
    public string? AdvancePaymentRef { get; set; }

    /// <summary>Date of the advance payment.</summary>
    public DateTime? AdvancePaymentDate { get; set; }

    /// <summary>Notes for the advance payment receipt.</summary>
    public string? AdvanceReceiptNotes { get; set; }

    /// <summary>Receipt voucher issued for the advance payment, if any.</summary>
    public int? AdvanceReceiptVoucherId { get; set; }

    /// <summary>Instalment cycle label; defaults to "شهري" (monthly).</summary>
    public string CycleType { get; set; } = "شهري";

    /// <summary>Number of instalments; defaults to 1.</summary>
    public int Installments { get; set; } = 1;

    /// <summary>Due date of the first instalment (date only).</summary>
    public DateTime? FirstDueDate { get; set; }

    /// <summary>Grace days after a due date; defaults to 7.</summary>
    public int GraceDays { get; set; } = 7;

    /// <summary>Whether rounding and payment differences carry to other instalments; defaults to true.</summary>
    public bool AutoCarryDifferences { get; set; } = true;

    /// <summary>Whether holidays count as normal days; defaults to true.</summary>
    public bool CountHolidaysAsNormalDays { get; set; } = true;

    /// <summary>Start date (date only).</summary>
    public DateTime? StartDate { get; set; }

    /// <summary>End date (date only).</summary>
    public DateTime? EndDate { get; set; }

    /// <summary>Status label; defaults to "جديد" (new).</summary>
    public string Status { get; set; } = "جديد";

    /// <summary>Whether the contract shows on the dashboard; defaults to true.</summary>
    public bool TrackInDashboard { get; set; } = true;

    /// <summary>Free-text notes.</summary>
    public string? Notes { get; set; }

    /// <summary>Creation time (UTC).</summary>
    public DateTime CreatedAt { get; set; }

    /// <summary>Last update time (UTC), if any; not configured in the model, mapped by convention.</summary>
    public DateTime? UpdatedAt { get; set; }

    /// <summary>User who created the contract, if known.</summary>
    public int? CreatedByUserId { get; set; }
}
