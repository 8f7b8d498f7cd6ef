/*
 * The data shapes UsersService exchanges with its screens: the save outcome, a page of results,
 * the user list row and its search filter, the create and update requests, the edit model, and
 * the team rows (a team with its member count, and one membership with its lead flag).
 */
using System;
using System.Collections.Generic;

namespace IxreNor.Services
{
    /// <summary>Outcome of a user write: success with the affected user's id, or failure with a message.</summary>
    public sealed class SaveResult
    {
        /// <summary>True when the write was saved.</summary>
        public bool Succeeded { get; init; }
        /// <summary>The failure message (null on success).</summary>
        public string? Message { get; init; }
        /// <summary>The id of the user written (0 on failure).</summary>
        public int Id { get; init; }

        /// <summary>A success carrying the id of the user written.</summary>
        public static SaveResult Ok(int id) => new() { Succeeded = true, Id = id };
        /// <summary>A failure carrying the message shown to the user.</summary>
        public static SaveResult Fail(string message) => new() { Succeeded = false, Message = message };
    }

    /// <summary>One page of results with the total count of all matches.</summary>
    public sealed record PagedResult<T>(IReadOnlyList<T> Items, int Total, int Page, int PageSize);

    /// <summary>One row of the users list; RolesCsv joins the user's role names (the exports read it by that name).</summary>
    public sealed record UserListItem(
        int Id,
        string Username,
        string FullName,
        string? Phone,
        string Email,
        bool IsActive,
        string RolesCsv,
        DateTime? LastLoginAt,
        DateTime CreatedAt);

    /// <summary>Filters of the users search; a null or blank value adds no condition.</summary>
    public sealed class UserSearchFilter
    {
        /// <summary>Text matched in username, full name, e-mail or phone.</summary>
        public string? Query { get; set; }
        /// <summary>Only users holding the role of this name.</summary>
        public string? RoleName { get; set; }
        /// <summary>Only members of this team.</summary>
        public int? TeamId { get; set; }
        /// <summary>Only active (true) or inactive (false) users.</summary>
        public bool? IsActive { get; set; }
    }

    /// <summary>A new user's account data, password, roles (by name) and teams.</summary>
    public sealed class UserCreateRequest
    {
        /// <summary>Login name.</summary>
        public string Username { get; set; } = string.Empty;
        /// <summary>Full name.</summary>
        public string? FullName { get; set; }
        /// <summary>Mobile number (05######## or +9665########).</summary>
        public string? Phone { get; set; }
        /// <summary>E-mail address.</summary>
        public string? Email { get; set; }
        /// <summary>Initial password, checked against the password policy.</summary>
        public string Password { get; set; } = string.Empty;
        /// <summary>Whether the account may sign in.</summary>
        public bool IsActive { get; set; } = true;
        /// <summary>Whether the user must change the password at first sign-in.</summary>
        public bool MustChangePassword { get; set; }
        /// <summary>Free notes.</summary>
        public string? Notes { get; set; }
        /// <summary>Names of the roles to assign.</summary>
        public List<string>? RoleNames { get; set; }
        /// <summary>Teams to join, each with its lead flag.</summary>
        public List<TeamMembershipDto>? Teams { get; set; }
    }

    /// <summary>The editable account fields of an existing user.</summary>
    public sealed class UserUpdateRequest
    {
        /// <summary>The user's id.</summary>
        public int Id { get; set; }
        /// <summary>Login name.</summary>
        public string? Username { get; set; }
        /// <summary>Full name.</summary>
        public string? FullName { get; set; }
        /// <summary>E-mail address.</summary>
        public string? Email { get; set; }
        /// <summary>Mobile number (optional).</summary>
        public string? Phone { get; set; }
        /// <summary>Whether the account may sign in.</summary>
        public bool IsActive { get; set; }
    }

    /// <summary>A user as read for editing, with role names and team memberships.</summary>
    public sealed record UserEditModel(
        int Id,
        string Username,
        string FullName,
        string? Phone,
        string Email,
        bool IsActive,
        string? Notes,
        IReadOnlyList<string> RoleNames,
        IReadOnlyList<TeamMembershipDto> Teams);

    /// <summary>An active team with the count of its active members.</summary>
    public sealed record TeamDto(int Id, string Name, string? Description, int MembersCount);

    /// <summary>A user's membership of one team and whether the user leads it.</summary>
    public sealed record TeamMembershipDto(int TeamId, bool IsLead);
}
