/*
 * Holds the Service entity: a legal service offered by the office (e.g. contract drafting) that
 * contracts refer to, with an active flag and a display order.
 */
namespace IxreNor.Entities;

/// <summary>
/// A service offered by the office and chosen on contracts.
/// </summary>
public class Service
{
    /// <summary>Primary key.</summary>
    public int Id { get; set; }

    /// <summary>Service name; required and unique.</summary>
    public string ServiceName { get; set; } = string.Empty;

    /// <summary>Whether the service is active; defaults to true.</summary>
    public bool IsActive { get; set; } = true;

    /// <summary>Display order; defaults to 0.</summary>
    public int OrderIndex { get; set; }

    /// <summary>Creation time (UTC).</summary>
    public DateTime CreatedAt { get; set; }
}
