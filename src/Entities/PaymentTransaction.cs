/*
 * Holds the PaymentTransaction entity: one instalment of a contract's payment schedule, with its
 * sequence number, due date, amount due and amount paid, payment time, computed status, and the
 * fields that record a cancellation.
 */
namespace IxreNor.Entities;

/// <summary>
/// An instalment (scheduled payment) of a contract.
/// </summary>
public class PaymentTransaction
{
    /// <summary>Primary key.</summary>
    public int Id { get; set; }

    /// <summary>Contract the instalment belongs to.</summary>
    public int ContractId { get; set; }

    /// <summary>Instalment number within the contract (unique per contract).</summary>
    public int SequenceNo { get; set; }

    /// <summary>Due date.</summary>
    public DateTime DueDate { get; set; }

    /// <summary>Amount due.</summary>
    public decimal AmountDue { get; set; }

    /// <summary>Amount paid so far.</summary>
    public decimal AmountPaid { get; set; }

    /// <summary>Time the instalment became fully paid, if it is.</summary>
    public DateTime? PaidAt { get; set; }

    /// <summary>Computed payment status; not configured in the model, mapped by convention.</summary>
    public PaymentStatus Status { get; set; }

    /// <summary>Whether the instalment is canceled; defaults to false.</summary>
    public bool IsCanceled { get; set; }

    /// <summary>Time of cancellation, if canceled.</summary>
    public DateTime? CanceledAt { get; set; }

    /// <summary>Cancellation note.</summary>
    public string? CancelNote { get; set; }

    /// <summary>Free-text notes.</summary>
    public string? Notes { get; set; }

    /// <summary>Creation time (UTC).</summary>
    public DateTime CreatedAt { get; set; }

    /// <summary>Last update time (UTC), if any; not configured in the model, mapped by convention.</summary>
    public DateTime? UpdatedAt { get; set; }

    /// <summary>User who created the instalment, if known.</summary>
    public int? CreatedByUserId { get; set; }
}
