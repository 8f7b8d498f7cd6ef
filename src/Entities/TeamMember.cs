/*
 * Membership of a user in a team; the key is the (TeamId, UserId) pair. Marks team leads and
 * whether the membership is active.
 */
namespace IxreNor.Entities;

public class TeamMember
{
    /// <summary>The team (key part).</summary>
    public int TeamId { get; set; }

    /// <summary>The team.</summary>
    public Team? Team { get; set; }

    /// <summary>The member user (key part).</summary>
    public int UserId { get; set; }

    /// <summary>The member user.</summary>
    public User? User { get; set; }

    /// <summary>Whether the member leads the team.</summary>
    public bool IsLead { get; set; }

    /// <summary>UTC time the user joined (store default is the current time).</summary>
    public DateTime JoinedAt { get; set; }

    /// <summary>Whether the membership is active (store default true).</summary>
    public bool IsActive { get; set; }
}
