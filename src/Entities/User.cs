/*
 * An application user account: login name, contact details, password hash and salt, lockout
 * counters, and the role and team links. System accounts (IsSystem) are hidden by a query filter.
 */
namespace IxreNor.Entities;

public class User
{
    /// <summary>Primary key.</summary>
    public int Id { get; set; }

    /// <summary>Unique login name (max 64).</summary>
    public string Username { get; set; } = string.Empty;

    /// <summary>Full display name (max 200).</summary>
    public string FullName { get; set; } = string.Empty;

    /// <summary>Optional phone number (max 32, indexed, not unique).</summary>
    public string? Phone { get; set; }

    /// <summary>Unique e-mail address (max 254).</summary>
    public string Email { get; set; } = string.Empty;

    /// <summary>Whether the account may sign in.</summary>
    public bool IsActive { get; set; }

    /// <summary>Marks a hidden system account, excluded by the global query filter.</summary>
    public bool IsSystem { get; set; }

    /// <summary>Forces a password change at the next sign-in.</summary>
    public bool MustChangePassword { get; set; }

    /// <summary>Password hash produced by PasswordHasher.</summary>
    public byte[] PasswordHash { get; set; } = Array.Empty<byte>();

    /// <summary>Salt used with the password hash.</summary>
    public byte[] Salt { get; set; } = Array.Empty<byte>();

    /// <summary>Consecutive failed sign-in attempts.</summary>
    public int FailedLoginCount { get; set; }

    /// <summary>UTC time until which the account stays locked, if locked.</summary>
    public DateTime? LockoutEndAt { get; set; }

    /// <summary>UTC time of the last successful sign-in.</summary>
    public DateTime? LastLoginAt { get; set; }

    /// <summary>Free-text notes about the user.</summary>
    public string? Notes { get; set; }

    /// <summary>UTC creation time (store default is the current time).</summary>
    public DateTime CreatedAt { get; set; }

    /// <summary>Roles held by the user.</summary>
    public ICollection<UserRole> UserRoles { get; set; } = new List<UserRole>();

    /// <summary>Team memberships of the user.</summary>
    public ICollection<TeamMember> TeamMemberships { get; set; } = new List<TeamMember>();
}
