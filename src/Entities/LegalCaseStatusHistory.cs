/*
 * One recorded change of a legal case's status: the new status, when it changed, who changed it
 * and an optional note.
 */
namespace IxreNor.Entities;

public class LegalCaseStatusHistory
{
    /// <summary>Primary key.</summary>
    public int Id { get; set; }

    /// <summary>The case whose status changed (deleted with it).</summary>
    public int LegalCaseId { get; set; }

    /// <summary>The case whose status changed.</summary>
    public LegalCase? LegalCase { get; set; }

    /// <summary>The status the case moved to (indexed).</summary>
    public LegalCaseStatus Status { get; set; }

    /// <summary>UTC time of the change (store default is the current time).</summary>
    public DateTime ChangedAt { get; set; }

    /// <summary>The user who made the change.</summary>
    public int? ChangedByUserId { get; set; }

    /// <summary>The user who made the change.</summary>
    public User? ChangedByUser { get; set; }

    /// <summary>Optional note on the change (max 1000).</summary>
    public string? Note { get; set; }
}
