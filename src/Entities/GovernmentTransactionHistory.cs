/*
 * One history entry of a government transaction: what happened, the old and new values, when,
 * and by whom.
 */
namespace IxreNor.Entities;

public class GovernmentTransactionHistory
{
    /// <summary>Primary key.</summary>
    public int Id { get; set; }

    /// <summary>The transaction the entry belongs to (deleted with it).</summary>
    public int GovernmentTransactionId { get; set; }

    /// <summary>The transaction the entry belongs to.</summary>
    public GovernmentTransaction? GovernmentTransaction { get; set; }

    /// <summary>Kind of action, e.g. Created or StatusChanged (required, max 64).</summary>
    public string ActionType { get; set; } = string.Empty;

    /// <summary>Readable description of the action (max 1000).</summary>
    public string? Description { get; set; }

    /// <summary>Value before the change (max 256).</summary>
    public string? PreviousValue { get; set; }

    /// <summary>Value after the change (max 256).</summary>
    public string? NewValue { get; set; }

    /// <summary>UTC time of the action (store default is the current time).</summary>
    public DateTime ActionAt { get; set; }

    /// <summary>The user who performed the action.</summary>
    public int? ActionByUserId { get; set; }

    /// <summary>The user who performed the action.</summary>
    public User? ActionByUser { get; set; }
}
