/*
 * Link row granting a permission to a role; the key is the (RoleId, PermissionId) pair.
 */
namespace IxreNor.Entities;

public class RolePermission
{
    /// <summary>The role receiving the grant (key part).</summary>
    public int RoleId { get; set; }

    /// <summary>The role.</summary>
    public Role? Role { get; set; }

    /// <summary>The permission granted (key part).</summary>
    public int PermissionId { get; set; }

    /// <summary>The permission.</summary>
    public Permission? Permission { get; set; }
}
