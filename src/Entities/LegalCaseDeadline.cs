/*
 * A deadline tracked for a legal case: a title, a due date and whether it has been handled.
 */
namespace IxreNor.Entities;

public class LegalCaseDeadline
{
    /// <summary>Primary key.</summary>
    public int Id { get; set; }

    /// <summary>The case the deadline belongs to (deleted with it).</summary>
    public int LegalCaseId { get; set; }

    /// <summary>The case the deadline belongs to.</summary>
    public LegalCase? LegalCase { get; set; }

    /// <summary>Short title (required, max 200).</summary>
    public string Title { get; set; } = string.Empty;

    /// <summary>Due date (date only).</summary>
    public DateTime DueDate { get; set; }

    /// <summary>Whether the deadline has been dealt with.</summary>
    public bool IsHandled { get; set; }

    /// <summary>Optional notes (max 1000).</summary>
    public string? Notes { get; set; }
}
