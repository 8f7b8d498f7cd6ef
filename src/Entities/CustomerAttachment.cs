/*
 * Holds the CustomerAttachment entity: a file stored in the database for one customer, with its
 * name, content type, bytes and creation time. Attachments go with their customer on delete.
 */
namespace IxreNor.Entities;

/// <summary>
/// A file attached to a customer.
/// </summary>
public class CustomerAttachment
{
    /// <summary>Primary key.</summary>
    public int Id { get; set; }

    /// <summary>Customer the file belongs to.</summary>
    public int CustomerId { get; set; }

    /// <summary>Navigation to the customer.</summary>
    public Customer? Customer { get; set; }

    /// <summary>File name.</summary>
    public string FileName { get; set; } = string.Empty;

    /// <summary>MIME content type.</summary>
    public string ContentType { get; set; } = string.Empty;

    /// <summary>File content.</summary>
    public byte[] Bytes { get; set; } = Array.Empty<byte>();

    /// <summary>When the file was added (UTC).</summary>
    public DateTime CreatedAt { get; set; }
}
