/*
 * A user reduced to id and display name, for pickers (lawyers, team members).
 */
namespace IxreNor.Models
{
    /// <summary>A user's id and display name.</summary>
    public sealed class UserLiteDto
    {
        /// <summary>The user's id.</summary>
        public int Id { get; set; }
        /// <summary>Full name, or the username when the full name is blank.</summary>
        public string FullName { get; set; } = string.Empty;
    }
}
