/*
 * Holds the ContractAttachment entity: a file stored in the database row and attached to a
 * contract.
 */
namespace IxreNor.Entities;

/// <summary>
/// A file attached to a contract.
/// </summary>
public class ContractAttachment
{
    /// <summary>Primary key.</summary>
    public int Id { get; set; }

    /// <summary>Owning contract.</summary>
    public int ContractId { get; set; }

    /// <summary>Navigation to the owning contract.</summary>
    public Contract? Contract { get; set; }

    /// <summary>File name.</summary>
    public string FileName { get; set; } = string.Empty;

    /// <summary>MIME content type.</summary>
    public string ContentType { get; set; } = string.Empty;

    /// <summary>File contents.</summary>
    public byte[] Bytes { get; set; } = Array.Empty<byte>();

    /// <summary>Creation time (UTC).</summary>
    public DateTime CreatedAt { get; set; }
}
