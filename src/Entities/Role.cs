/*
 * A security role: unique name, description (which holds the Arabic display name), flags, and
 * its links to users and permissions.
 */
namespace IxreNor.Entities;

public class Role
{
    /// <summary>Primary key.</summary>
    public int Id { get; set; }

    /// <summary>Unique role name (max 64).</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Optional description, used as the Arabic display name (max 256).</summary>
    public string? Description { get; set; }

    /// <summary>Whether the role can be assigned.</summary>
    public bool IsActive { get; set; }

    /// <summary>Marks a role seeded by the application.</summary>
    public bool IsBuiltin { get; set; }

    /// <summary>UTC creation time.</summary>
    public DateTime CreatedAt { get; set; }

    /// <summary>Users holding this role.</summary>
    public ICollection<UserRole> UserRoles { get; set; } = new List<UserRole>();

    /// <summary>Permissions granted to this role.</summary>
    public ICollection<RolePermission> RolePermissions { get; set; } = new List<RolePermission>();
}
