/*
 * A file attached to an internal task message, stored whole in the row with its name, content
 * type and size.
 */
namespace IxreNor.Entities;

public class InternalTaskMessageAttachment
{
    /// <summary>Primary key.</summary>
    public int Id { get; set; }

    /// <summary>The message the file is attached to.</summary>
    public int InternalTaskMessageId { get; set; }

    /// <summary>The message the file is attached to.</summary>
    public InternalTaskMessage? InternalTaskMessage { get; set; }

    /// <summary>File name without path (max 260).</summary>
    public string FileName { get; set; } = string.Empty;

    /// <summary>MIME content type (max 120).</summary>
    public string ContentType { get; set; } = string.Empty;

    /// <summary>File contents.</summary>
    public byte[] FileBytes { get; set; } = Array.Empty<byte>();

    /// <summary>File size in bytes.</summary>
    public long FileSize { get; set; }

    /// <summary>UTC upload time (store default is the current time).</summary>
    public DateTime CreatedAt { get; set; }
}
