/*
 * Holds the PayrollRun entity: one payroll sheet for a year and month, with its lines (one per
 * employee) and the posted flag that marks it as paid out through expense vouchers.
 */
namespace IxreNor.Entities;

/// <summary>
/// A monthly payroll run (payroll sheet).
/// </summary>
public class PayrollRun
{
    /// <summary>Primary key.</summary>
    public int Id { get; set; }

    /// <summary>Payroll year, e.g. 2025.</summary>
    public int RunYear { get; set; }

    /// <summary>Payroll month, 1 to 12.</summary>
    public int RunMonth { get; set; }

    /// <summary>Date of the run (stored as a date without time).</summary>
    public DateTime RunDate { get; set; }

    /// <summary>Optional title.</summary>
    public string? Title { get; set; }

    /// <summary>Optional notes.</summary>
    public string? Notes { get; set; }

    /// <summary>Whether the run has been posted; defaults to false.</summary>
    public bool IsPosted { get; set; }

    /// <summary>Creation time in UTC.</summary>
    public DateTime CreatedAtUtc { get; set; }

    /// <summary>User who created the run, if known.</summary>
    public int? CreatedByUserId { get; set; }

    /// <summary>The run's lines, one per employee.</summary>
    public ICollection<PayrollRunLine> Lines { get; set; } = new List<PayrollRunLine>();
}
