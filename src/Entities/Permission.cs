/*
 * A permission that roles can be granted: unique key, display name, category and action, with
 * flags and the grant links to roles.
 */
namespace IxreNor.Entities;

public class Permission
{
    /// <summary>Primary key.</summary>
    public int Id { get; set; }

    /// <summary>Unique permission key (max 128).</summary>
    public string Key { get; set; } = string.Empty;

    /// <summary>Human-readable name (max 128).</summary>
    public string DisplayName { get; set; } = string.Empty;

    /// <summary>Grouping category (max 64).</summary>
    public string Category { get; set; } = string.Empty;

    /// <summary>Action within the category (max 32).</summary>
    public string Action { get; set; } = string.Empty;

    /// <summary>Optional description (max 256).</summary>
    public string? Description { get; set; }

    /// <summary>Marks a permission seeded by the application.</summary>
    public bool IsBuiltin { get; set; }

    /// <summary>Whether the permission is in use.</summary>
    public bool IsActive { get; set; }

    /// <summary>UTC creation time.</summary>
    public DateTime CreatedAt { get; set; }

    /// <summary>Roles granted this permission.</summary>
    public ICollection<RolePermission> RolePermissions { get; set; } = new List<RolePermission>();
}
