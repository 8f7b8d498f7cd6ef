/*
 * A file attached to a legal case, stored whole in the row with its name, content type, size,
 * upload time and uploading user.
 */
namespace IxreNor.Entities;

public class LegalCaseAttachment
{
    /// <summary>Primary key.</summary>
    public int Id { get; set; }

    /// <summary>The case the file belongs to (deleted with it).</summary>
    public int LegalCaseId { get; set; }

    /// <summary>The case the file belongs to.</summary>
    public LegalCase? LegalCase { get; set; }

    /// <summary>File name without path (required, max 256).</summary>
    public string FileName { get; set; } = string.Empty;

    /// <summary>MIME content type (optional, max 128).</summary>
    public string? ContentType { get; set; }

    /// <summary>File size in bytes.</summary>
    public long SizeBytes { get; set; }

    /// <summary>File contents (required).</summary>
    public byte[] FileData { get; set; } = Array.Empty<byte>();

    /// <summary>UTC upload time (store default is the current time).</summary>
    public DateTime CreatedAtUtc { get; set; }

    /// <summary>The uploading user (one-way link, no navigation).</summary>
    public int? CreatedByUserId { get; set; }
}
