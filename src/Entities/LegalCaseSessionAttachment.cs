/*
 * A file attached to a case session, stored whole in the row with its name, content type, notes,
 * an active flag used for soft deletion, the upload time and the uploading user.
 */
namespace IxreNor.Entities;

public class LegalCaseSessionAttachment
{
    /// <summary>Primary key.</summary>
    public int Id { get; set; }

    /// <summary>The session the file belongs to (deleted with it).</summary>
    public int LegalCaseSessionId { get; set; }

    /// <summary>The session the file belongs to.</summary>
    public LegalCaseSession? LegalCaseSession { get; set; }

    /// <summary>File name without path (required, max 256).</summary>
    public string FileName { get; set; } = string.Empty;

    /// <summary>MIME content type (required, max 128).</summary>
    public string ContentType { get; set; } = string.Empty;

    /// <summary>File contents (required).</summary>
    public byte[] FileBytes { get; set; } = Array.Empty<byte>();

    /// <summary>Optional notes (max 512).</summary>
    public string? Notes { get; set; }

    /// <summary>False once the attachment is removed (store default true).</summary>
    public bool IsActive { get; set; } = true;

    /// <summary>UTC upload time (store default is the current time).</summary>
    public DateTime CreatedAt { get; set; }

    /// <summary>The uploading user.</summary>
    public int? CreatedByUserId { get; set; }

    /// <summary>The uploading user.</summary>
    public User? CreatedByUser { get; set; }
}
