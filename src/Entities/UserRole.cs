/*
 * Link row assigning a role to a user; the key is the (UserId, RoleId) pair.
 */
namespace IxreNor.Entities;

public class UserRole
{
    /// <summary>The user holding the role (key part).</summary>
    public int UserId { get; set; }

    /// <summary>The user.</summary>
    public User? User { get; set; }

    /// <summary>The role held (key part).</summary>
    public int RoleId { get; set; }

    /// <summary>The role.</summary>
    public Role? Role { get; set; }
}
