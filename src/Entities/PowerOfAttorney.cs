/*
 * Holds the PowerOfAttorney entity: a power of attorney granted by a customer, with its unique
 * number, principal, Gregorian and Hijri issue/expiry dates, status label, attachments and audit
 * fields. A few display-only properties (customer name and code, primary lawyer name) are filled in
 * memory by the list screen and are not stored.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace IxreNor.Entities;

/// <summary>
/// A power of attorney held for a customer.
/// </summary>
public class PowerOfAttorney
{
    /// <summary>Primary key.</summary>
    public int Id { get; set; }

    /// <summary>Customer who granted the power of attorney.</summary>
    public int CustomerId { get; set; }

    /// <summary>Navigation to the customer.</summary>
    public Customer? Customer { get; set; }

    /// <summary>Power of attorney number; required and unique.</summary>
    public string PowerNumber { get; set; } = string.Empty;

    /// <summary>Name of the principal, if different from the customer.</summary>
    public string? PrincipalName { get; set; }

    /// <summary>Issue date (Gregorian, date only).</summary>
    public DateTime? IssueDate { get; set; }

    /// <summary>Issue date as entered in the Hijri calendar.</summary>
    public string? IssueDateHijri { get; set; }

    /// <summary>Expiry date (Gregorian, date only).</summary>
    public DateTime? ExpiryDate { get; set; }

    /// <summary>Expiry date as entered in the Hijri calendar.</summary>
    public string? ExpiryDateHijri { get; set; }

    /// <summary>Status label; defaults to "ساري" (in force).</summary>
    public string Status { get; set; } = "ساري";

    /// <summary>Free-text notes.</summary>
    public string? Notes { get; set; }

    /// <summary>Whether the record is active; defaults to true.</summary>
    public bool IsActive { get; set; } = true;

    /// <summary>Whether the expiry shows on the dashboard; not configured in the model, mapped by convention.</summary>
    public bool TrackInDashboard { get; set; } = true;

    /// <summary>Creation time (UTC).</summary>
    public DateTime CreatedAt { get; set; }

    /// <summary>User who created the record, if known.</summary>
    public int? CreatedByUserId { get; set; }

    /// <summary>Last update time (UTC), if any.</summary>
    public DateTime? UpdatedAt { get; set; }

    /// <summary>User who last updated the record, if known.</summary>
    public int? UpdatedByUserId { get; set; }

    /// <summary>Attached files.</summary>
    public ICollection<PowerOfAttorneyAttachment> Attachments { get; set; } = new List<PowerOfAttorneyAttachment>();

    /// <summary>Customer name for display; filled in memory, not stored.</summary>
    [NotMapped]
    public string? CustomerName { get; set; }

    /// <summary>Customer code for display; filled in memory, not stored.</summary>
    [NotMapped]
    public string? CustomerCode { get; set; }

    /// <summary>Primary lawyer's name for display; filled in memory, not stored.</summary>
    [NotMapped]
    public string? PrimaryLawyerName { get; set; }
}
