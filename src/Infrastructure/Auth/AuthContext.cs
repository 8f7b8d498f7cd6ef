/*
 * Holds the signed-in user's identity, roles, permission keys and team memberships as an immutable
 * snapshot behind a static Current, and answers access questions from it. The constructor trims
 * the role and permission sets, drops blank entries and compares them without regard to case, then
 * adds permissions implied by roles. Most checks let IsSystem or IsAdmin pass first, then match
 * the canonical role keys plus the alternative spellings from HasRoleAlias.
 * CanViewClient, CanEditClient and CanAddClient test roles in a fixed order, so a user with
 * several roles is judged by the first role that matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace IxreNor.Infrastructure.Auth
{
    public sealed class AuthContext
    {
        /// <summary>
        /// Filled lazily with Empty() by Current; SetCurrent replaces it, and a null argument
        /// resets it to an empty context instead of leaving null.
        /// </summary>
        private static AuthContext? _current;

        public static class PermissionKeys
        {
            // Clients
            public static class Clients
            {
                public const string View = "Clients.View";
                public const string Edit = "Clients.Edit";
                public const string FinanceView = "Clients.Finance.View";
            }
        }

        /// <summary>
        /// Canonical role spellings; HasRole matches them without regard to case.
        /// </summary>
        public static class RoleKeys
        {
            public const string Admin = "Admin";
            public const string PrimaryLawyer = "Lawyer.Primary";
            public const string AssociateLawyer = "Lawyer.Associate";
            public const string CoLawyer = "Lawyer.Co";
            public const string Accountant = "Finance.Accountant";
            public const string TeamManager = "Team.Manager";
        }

        /// <summary>
        /// Before any sign-in this returns an inactive context with UserId 0, so checks deny
        /// instead of throwing.
        /// </summary>
        public static AuthContext Current => _current ?? (_current = Empty());
        public static void SetCurrent(AuthContext ctx) => _current = ctx ?? Empty();

        // Props
        public int UserId { get; init; }
        public string Username { get; init; } = string.Empty;
        public string FullName { get; init; } = string.Empty;
        public bool IsActive { get; init; } = true;
        public bool IsSystem { get; init; }
        public bool IsAdmin { get; init; }
        /// <summary>
        /// Only the default for object initializers; the constructor always sets it.
        /// </summary>
        public DateTime LoginAtUtc { get; init; } = DateTime.UtcNow;

        // Backward compatibility
        public int CurrentUserId => UserId;

        // Sets
        private readonly HashSet<string> _roles;
        private readonly HashSet<string> _permissions;
        private readonly HashSet<int> _teamIds;
        private readonly HashSet<int> _leadTeamIds;
        private readonly HashSet<int> _myTeamMemberIds;

        /// <summary>
        /// These expose the private sets themselves, typed read-only.
        /// </summary>
        public IReadOnlyCollection<string> Roles => _roles;
        public IReadOnlyCollection<string> Permissions => _permissions;
        public IReadOnlyCollection<int> TeamIds => _teamIds;
        public IReadOnlyCollection<int> LeadTeamIds => _leadTeamIds;
        public IReadOnlyCollection<int> MyTeamMemberIds => _myTeamMemberIds;

        /// <summary>
        /// True when the user leads at least one team; IsLeadOf answers for one specific team.
        /// </summary>
        public bool IsTeamLead => _leadTeamIds.Count > 0;

        // Shortcut flags
        public bool CanViewAll => IsSystem || IsAdmin;
        /// <summary>
        /// Same condition as CanViewAll; neither flag looks at roles or permissions.
        /// </summary>
        public bool CanEditAll => IsSystem || IsAdmin;

        /// <summary>
        /// HasPermission already passes System and Admin, and it matches "Org.Edit" without regard
        /// to case.
        /// </summary>
        public bool CanEditOrg => IsSystem || IsAdmin || HasPermission("Org.Edit");

        // Role aliases for broader compatibility
        private static readonly string[] AdminRoleAliases = new[] { "admin", "sysadmin", "administrator", "root", "system-admin", "AdminRole" };
        /// <summary>
        /// These arrays are read only through HasRoleAlias; because _roles ignores
        /// case, entries that differ only in case match the same roles.
        /// </summary>
        private static readonly string[] PrimaryLawyerRoleAliases = new[]
        {
            "lawyer","Lawyer","lawyer.primary","Lawyer.Primary"
        };
        private static readonly string[] AssociateLawyerRoleAliases = new[]
        {
            "lawyer.associate","Lawyer.Associate","associate_lawyer","AssociateLawyer"
        };
        private static readonly string[] CoLawyerRoleAliases = new[]
        {
            "CoLawyer","co_lawyer","lawyer_co","Lawyer.Co","Lawyer.CoLawyer"
        };

        /// <summary>
        /// An exact, case-insensitive match against the trimmed stored roles, with no alias lookup;
        /// the System and Admin flags do not make it true.
        /// </summary>
        public bool HasRole(string role) => !string.IsNullOrWhiteSpace(role) && _roles.Contains(role);
        /// <summary>
        /// Unlike HasRole, System and Admin pass without holding any role; blank entries are
        /// skipped, and a null or empty list denies.
        /// </summary>
        public bool InAnyRole(params string[] roles)
        {
            if (IsSystem || IsAdmin) return true;
            if (roles == null || roles.Length == 0) return false;
            foreach (var r in roles)
            {
                if (string.IsNullOrWhiteSpace(r)) continue;
                if (_roles.Contains(r)) return true;
            }
            return false;
        }
        /// <summary>
        /// Checks only primary-lawyer spellings, so associates and co-lawyers give false.
        /// </summary>
        public bool IsLawyer => HasRole("Lawyer.Primary") || HasRole("lawyer") || HasRole("Lawyer") || HasRole("lawyer.primary");
        /// <summary>
        /// Also accepts any PrimaryLawyerRoleAliases entry; for example, a user with only the role
        /// "lawyer" gives true.
        /// </summary>
        public bool IsPrimaryLawyer => HasRole("Lawyer.Primary") || HasRoleAlias("Lawyer.Primary");
        public bool IsAssociateLawyer => HasRole("Lawyer.Associate") || HasRoleAlias("Lawyer.Associate") || HasRole("lawyer.associate");
        public bool IsCoLawyer => HasRole("Lawyer.Co") || HasRoleAlias("Lawyer.Co") || HasRole("CoLawyer") || HasRole("co_lawyer") || HasRole("lawyer_co") || HasRole("Lawyer.Co");

        /// <summary>
        /// System and Admin pass first. For "Customers.View" in any casing, either an explicit
        /// grant or a primary-lawyer, associate, accountant or team-manager role or alias is
        /// enough; for example, a user whose only role is "accountant" gets true. Every other key
        /// needs an explicit entry in _permissions.
        /// </summary>
        public bool HasPermission(string key)
        {
            if (IsSystem || IsAdmin) return true;
            if (string.IsNullOrWhiteSpace(key)) return false;
            if (string.Equals(key, "Customers.View", StringComparison.OrdinalIgnoreCase))
            {
                if (_permissions.Contains(key)) return true;
                return HasRole("Lawyer.Primary") || HasRoleAlias("Lawyer.Primary")
                    || HasRole("Lawyer.Associate") || HasRoleAlias("Lawyer.Associate")
                    || HasRole("Finance.Accountant") || HasRoleAlias("Finance.Accountant")
                    || HasRole("Team.Manager") || HasRoleAlias("Team.Manager");
            }
            return _permissions.Contains(key);
        }

        /// <summary>
        /// Stops at the first granted key; blank keys are skipped, so ("", "Clients.View") is
        /// decided by "Clients.View" alone.
        /// </summary>
        public bool HasAny(params string[] keys)
        {
            if (IsSystem || IsAdmin) return true;
            if (keys == null || keys.Length == 0) return false;
            foreach (var k in keys)
                if (!string.IsNullOrWhiteSpace(k) && HasPermission(k)) return true;
            return false;
        }
        /// <summary>
        /// Unlike HasAny, a single blank key makes the answer false, and for a non-admin an empty
        /// list is also false.
        /// </summary>
        public bool HasAll(params string[] keys)
        {
            if (IsSystem || IsAdmin) return true;
            if (keys == null || keys.Length == 0) return false;
            foreach (var k in keys)
            {
                if (string.IsNullOrWhiteSpace(k)) return false;
                if (!HasPermission(k)) return false;
            }
            return true;
        }
        public bool Has(string key) => HasPermission(key);
        /// <summary>
        /// A null sequence is treated as empty, which gives false unless the user is System or
        /// Admin.
        /// </summary>
        public bool HasAnyFromEnumerable(IEnumerable<string> keys) => HasAny((keys ?? Array.Empty<string>()).ToArray());

        /// <summary>
        /// System and Admin count as members of every team id, whatever its value.
        /// </summary>
        public bool InTeam(int teamId)
        {
            if (IsSystem || IsAdmin) return true;
            return _teamIds.Contains(teamId);
        }
        public bool IsLeadOf(int teamId)
        {
            if (IsSystem || IsAdmin) return true;
            return _leadTeamIds.Contains(teamId);
        }

        /// <summary>
        /// The associate check runs before the accountant, manager and lawyer checks, so a user
        /// with both "Lawyer.Associate" and "Finance.Accountant" is denied. Only those two
        /// associate spellings are tested here; other alias spellings fall through to the later
        /// checks.
        /// </summary>
        public bool CanAccessFinanceSection()
        {
            if (IsSystem || IsAdmin || CanEditAll) return true;

            if (HasRole("Lawyer.Associate") || HasRole("lawyer.associate")) return false; // منع المشارك

            if (HasRole("Finance.Accountant") || HasRole("accountant") || HasRole("Finance.Accountant")) return true;
            if (HasRole("Team.Manager") || HasRole("team_manager") || HasRole("Manager")) return true;
            if (HasRole("Lawyer.Primary") || HasRole("Lawyer") || HasRole("lawyer") || HasRole("lawyer.primary")) return true;
            return false;
        }

        /// <summary>
        /// The first matching role decides: accountants see clients only in the finance section,
        /// primary lawyers only clients they own, associates only clients of their own teams
        /// outside finance, and managers or leads of the owner team see all. For example, with
        /// UserId 3, roles "Lawyer.Primary" and "Team.Manager", and ownerUserId 7, the result is
        /// false, because the lawyer branch returns before the manager check.
        /// </summary>
        public bool CanViewClient(int ownerUserId, int ownerTeamId, bool isFinanceSection)
        {
            if (IsSystem || IsAdmin) return true;
            if (HasRole("Finance.Accountant") || HasRoleAlias("Finance.Accountant"))
                return isFinanceSection;
            if (HasRole("Lawyer.Primary") || HasRoleAlias("Lawyer.Primary"))
                return ownerUserId == UserId;
            if (HasRole("Lawyer.Associate") || HasRoleAlias("Lawyer.Associate"))
                return !isFinanceSection && InTeam(ownerTeamId);
            if (IsTeamManager(ownerTeamId))
                return true;
            return false;
        }

        /// <summary>
        /// Uses the same role order as CanViewClient: accountants and associates never edit,
        /// primary lawyers edit only their own clients, and team managers or leads of the owner
        /// team edit; if no role matches, the result is false.
        /// </summary>
        public bool CanEditClient(int ownerUserId, int ownerTeamId)
        {
            if (IsSystem || IsAdmin) return true;
            if (HasRole("Finance.Accountant") || HasRoleAlias("Finance.Accountant"))
                return false;
            if (HasRole("Lawyer.Primary") || HasRoleAlias("Lawyer.Primary"))
                return ownerUserId == UserId;
            if (HasRole("Lawyer.Associate") || HasRoleAlias("Lawyer.Associate"))
                return false;
            if (IsTeamManager(ownerTeamId))
                return true;
            return false;
        }

        /// <summary>
        /// ownerTeamId matters only for the team-lead test; a primary lawyer may add clients to any
        /// team.
        /// </summary>
        public bool CanAddClient(int ownerTeamId)
        {
            if (IsSystem || IsAdmin) return true;
            if (HasRole("Finance.Accountant") || HasRoleAlias("Finance.Accountant"))
                return false;
            if (HasRole("Lawyer.Primary") || HasRoleAlias("Lawyer.Primary"))
                return true;
            if (HasRole("Lawyer.Associate") || HasRoleAlias("Lawyer.Associate"))
                return false;
            if (IsTeamManager(ownerTeamId))
                return true;
            return false;
        }

        /// <summary>
        /// Only System or Admin; the owner arguments are ignored.
        /// </summary>
        public bool CanDeleteClient(int ownerUserId, int ownerTeamId) => IsSystem || IsAdmin;

        /// <summary>
        /// Any team-manager role makes the user a manager of every team; otherwise the user must
        /// lead ownerTeamId, and IsLeadOf also passes System and Admin.
        /// </summary>
        private bool IsTeamManager(int ownerTeamId)
        {
            if (HasRole("Team.Manager") || HasRoleAlias("Team.Manager")) return true;
            return IsLeadOf(ownerTeamId);
        }

        // Alias checks
        private bool HasRoleAlias(string role)
        {
            // Maps a canonical key, in any casing, to its alternative spellings: Team.Manager and
            // Finance.Accountant use inline names, the lawyer and admin keys use the static
            // arrays, and any other key gives false.
            if (string.Equals(role, "Team.Manager", StringComparison.OrdinalIgnoreCase))
                return HasRole("team_manager") || HasRole("Manager");
            if (string.Equals(role, "Finance.Accountant", StringComparison.OrdinalIgnoreCase))
                return HasRole("accountant");
            if (string.Equals(role, "Lawyer.Primary", StringComparison.OrdinalIgnoreCase))
                return PrimaryLawyerRoleAliases.Any(alias => HasRole(alias));
            if (string.Equals(role, "Lawyer.Associate", StringComparison.OrdinalIgnoreCase))
                return AssociateLawyerRoleAliases.Any(alias => HasRole(alias));
            if (string.Equals(role, "Lawyer.Co", StringComparison.OrdinalIgnoreCase))
                return CoLawyerRoleAliases.Any(alias => HasRole(alias));
            if (string.Equals(role, "Admin", StringComparison.OrdinalIgnoreCase))
                return AdminRoleAliases.Any(alias => HasRole(alias));
            return false;
        }

        /// <summary>
        /// IsActive, IsSystem and IsAdmin are false and every set is empty, so every check denies.
        /// </summary>
        public static AuthContext Empty()
            => new AuthContext(0, string.Empty, string.Empty, false, false, false);

        // Uses the positional constructor (ensures consistent population of hidden extras)
        public AuthContext WithExtraPermissions(params string[] extraKeys)
        {
            // The concatenation is lazy, and the constructor copies it into a new set, so this
            // context stays unchanged; the constructor also removes duplicates and adds the
            // role-implied permissions again.
            var merged = _permissions.Concat(extraKeys ?? Array.Empty<string>());
            return new AuthContext(
                userId: this.UserId,
                username: this.Username,
                fullName: this.FullName,
                isActive: this.IsActive,
                isSystem: this.IsSystem,
                isAdmin: this.IsAdmin,
                roles: this._roles,
                permissions: merged,
                teamIds: this._teamIds,
                leadTeamIds: this._leadTeamIds,
                loginAtUtc: this.LoginAtUtc,
                teamMemberIds: this._myTeamMemberIds
            );
        }

        // Positional constructor; auto-adds implicitly-allowed hidden permissions
        public AuthContext(
            int userId,
            string username,
            string fullName,
            bool isActive,
            bool isSystem,
            bool isAdmin,
            IEnumerable<string>? roles = null,
            IEnumerable<string>? permissions = null,
            IEnumerable<int>? teamIds = null,
            IEnumerable<int>? leadTeamIds = null,
            DateTime? loginAtUtc = null,
            IEnumerable<int>? teamMemberIds = null)
        {
            UserId = userId;
            Username = username ?? string.Empty;
            FullName = fullName ?? string.Empty;
            IsActive = isActive;
            IsSystem = isSystem;
            IsAdmin = isAdmin;

            // For example, roles [" Lawyer.Primary ", "", null] become the single entry
            // "Lawyer.Primary".
            _roles = new HashSet<string>((roles ?? Enumerable.Empty<string>()).Select(r => (r ?? string.Empty).Trim()).Where(r => !string.IsNullOrWhiteSpace(r)), StringComparer.OrdinalIgnoreCase);
            _permissions = new HashSet<string>((permissions ?? Enumerable.Empty<string>()).Select(p => (p ?? string.Empty).Trim()).Where(p => !string.IsNullOrWhiteSpace(p)), StringComparer.OrdinalIgnoreCase);
            _teamIds = new HashSet<int>(teamIds ?? Enumerable.Empty<int>());
            _leadTeamIds = new HashSet<int>(leadTeamIds ?? Enumerable.Empty<int>());
            _myTeamMemberIds = new HashSet<int>(teamMemberIds ?? Enumerable.Empty<int>());
            // When loginAtUtc is null, the login time is the moment of construction.
            LoginAtUtc = loginAtUtc ?? DateTime.UtcNow;

            // --- Auto-grant hidden permissions based on roles (so المحامي/المحاسب لا يرى شاشة أقل)
            // Base: أي فاعل مالي/محامٍ/مدير فريق يحصل ضمنياً على Customers.View حتى لو لم تُسند الصلاحية في Bitmask
            if (IsSystem || IsAdmin || HasRole("Lawyer.Primary") || HasRoleAlias("Lawyer.Primary") ||
                HasRole("Lawyer.Associate") || HasRoleAlias("Lawyer.Associate") ||
                HasRole("Finance.Accountant") || HasRoleAlias("Finance.Accountant") ||
                HasRole("Team.Manager") || HasRoleAlias("Team.Manager"))
            {
                // Must run after _roles is filled, because the role checks read it; storing the
                // key also makes it appear in Permissions, not only pass HasPermission.
                _permissions.Add("Customers.View");
            }

            // Finance Accountant deserves explicit fine-grained payroll rights (in case Bitmask is stale)
            if (HasRole("Finance.Accountant") || HasRoleAlias("Finance.Accountant") ||
                HasRole("accountant") || HasRole("Finance.Accountant"))
            {
                // Added for accountants by the canonical role or the "accountant" alias; the
                // HashSet ignores keys that are already present.
                _permissions.Add("PayrollRuns.View");
                _permissions.Add("PayrollRuns.Create");
                _permissions.Add("PayrollRuns.Update");
                _permissions.Add("PayrollRuns.Post");
                _permissions.Add("PayrollRuns.Unpost");
                _permissions.Add("PayrollRuns.Delete");
            }
        }
    }
}
