/*
 * A team of users with a unique name, optional description, active flag and its member rows.
 */
namespace IxreNor.Entities;

public class Team
{
    /// <summary>Primary key.</summary>
    public int Id { get; set; }

    /// <summary>Unique team name (max 150).</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Optional description (max 500).</summary>
    public string? Description { get; set; }

    /// <summary>Whether the team is active.</summary>
    public bool IsActive { get; set; }

    /// <summary>UTC creation time.</summary>
    public DateTime CreatedAt { get; set; }

    /// <summary>Membership rows of the team.</summary>
    public ICollection<TeamMember> Members { get; set; } = new List<TeamMember>();
}
