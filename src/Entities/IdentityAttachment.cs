/*
 * Holds the IdentityAttachment entity: a file stored with the office identity settings, such as
 * the logo, the seal or any other document. The category ("Logo", "Seal", "Other") tells screens
 * which attachment to use for branding. IdentityBrandProvider finds this type by its full name.
 */
namespace IxreNor.Entities;

/// <summary>
/// A file attached to the office identity settings (logo, seal or other document).
/// </summary>
public class IdentityAttachment
{
    /// <summary>Primary key.</summary>
    public int Id { get; set; }

    /// <summary>Identity settings row the file belongs to.</summary>
    public int IdentitySettingsId { get; set; }

    /// <summary>Navigation to the identity settings row.</summary>
    public IdentitySettings? IdentitySettings { get; set; }

    /// <summary>Original file name.</summary>
    public string FileName { get; set; } = string.Empty;

    /// <summary>MIME content type.</summary>
    public string ContentType { get; set; } = string.Empty;

    /// <summary>Category: "Logo", "Seal" or "Other".</summary>
    public string Category { get; set; } = string.Empty;

    /// <summary>Optional notes.</summary>
    public string? Notes { get; set; }

    /// <summary>File content.</summary>
    public byte[] FileBytes { get; set; } = Array.Empty<byte>();

    /// <summary>File size in bytes.</summary>
    public long FileSize { get; set; }

    /// <summary>Whether the attachment is active.</summary>
    public bool IsActive { get; set; }

    /// <summary>When the attachment was added (UTC).</summary>
    public DateTime CreatedAt { get; set; }

    /// <summary>When the attachment was last changed (UTC), if ever.</summary>
    public DateTime? UpdatedAt { get; set; }
}
