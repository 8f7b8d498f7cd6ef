/*
 * Holds the PowerOfAttorneyAttachment entity: a file stored in the database row and attached to
 * a power of attorney.
 */
namespace IxreNor.Entities;

/// <summary>
/// A file attached to a power of attorney.
/// </summary>
public class PowerOfAttorneyAttachment
{
    /// <summary>Primary key.</summary>
    public int Id { get; set; }

    /// <summary>Owning power of attorney.</summary>
    public int PowerOfAttorneyId { get; set; }

    /// <summary>Navigation to the owning power of attorney.</summary>
    public PowerOfAttorney? PowerOfAttorney { get; set; }

    /// <summary>File name.</summary>
    public string FileName { get; set; } = string.Empty;

    /// <summary>MIME content type.</summary>
    public string ContentType { get; set; } = string.Empty;

    /// <summary>File contents.</summary>
    public byte[] Bytes { get; set; } = Array.Empty<byte>();

    /// <summary>Creation time (UTC).</summary>
    public DateTime CreatedAt { get; set; }
}
