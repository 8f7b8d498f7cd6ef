/*
 * The authorization scope of ContractsService and its picker lookups. Customers in scope: all for
 * admin-like users and accountants; otherwise those the user created, is primary lawyer of or is a
 * co-lawyer on, plus those whose primary lawyer is an active member of a team the user actively
 * leads. Contracts in scope are those of the customers in scope. No signed-in user sees nothing.
 */
using Microsoft.EntityFrameworkCore;
using IxreNor.Entities;
using IxreNor.Infrastructure.Auth;
using IxreNor.Models;

namespace IxreNor.Services
{
    public sealed partial class ContractsService
    {
        /// <summary>Lawyers and active services for the contracts list filter and the editor.</summary>
        public sealed class ContractsLookups
        {
            public IReadOnlyList<UserLiteDto> Lawyers { get; init; } = Array.Empty<UserLiteDto>();
            public IReadOnlyList<Service> Services { get; init; } = Array.Empty<Service>();
        }

        /// <summary>
        /// Active users by name as lawyers, and the active services in display order (the three
        /// default services are seeded first when the table is empty).
        /// </summary>
        public async Task<ContractsLookups> GetLookupsAsync()
        {
            await EnsureSeedServicesAsync();

            var lawyers = await _db.Users.AsNoTracking()
                .Where(u => u.IsActive)
                .OrderBy(u => u.FullName)
                .Select(u => new UserLiteDto { Id = u.Id, FullName = u.FullName })
                .ToListAsync();

            var services = await _db.Services.AsNoTracking()
                .Where(s => s.IsActive)
                .OrderBy(s => s.OrderIndex).ThenBy(s => s.ServiceName)
                .ToListAsync();

            return new ContractsLookups { Lawyers = lawyers, Services = services };
        }

        /// <summary>
        /// Contracts of the customers in the user's scope, untracked, with the customer and/or the
        /// service loaded when asked.
        /// </summary>
        private IQueryable<Contract> BuildContractsQueryForAuth(bool includeCustomer, bool includeService)
        {
            IQueryable<Contract> q = _db.Contracts.AsNoTracking();
            if (includeCustomer) q = q.Include(c => c.Customer);
            if (includeService) q = q.Include(c => c.Service);

            if (_auth != null && SeesAllCustomers(_auth))
                return q;

            var customerIds = BuildCustomersQueryForAuth().Select(c => c.Id);
            return q.Where(c => customerIds.Contains(c.CustomerId));
        }

        /// <summary>The customers the user may see and contract for, untracked.</summary>
        private IQueryable<Customer> BuildCustomersQueryForAuth()
        {
            var q = _db.Customers.AsNoTracking();
            if (_auth == null)
                return q.Where(_ => false);
            if (SeesAllCustomers(_auth))
                return q;

            var uid = _auth.UserId;
            var teamUserIds = LedTeamMemberIds(uid);
            return q.Where(c =>
                c.CreatedByUserId == uid
                || c.PrimaryLawyerUserId == uid
                || _db.CustomerCoLawyers.Any(l => l.CustomerId == c.Id && l.UserId == uid)
                || (c.PrimaryLawyerUserId != null && teamUserIds.Contains(c.PrimaryLawyerUserId.Value)));
        }

        /// <summary>
        /// True when the given lawyer is an active member of a team that the signed-in user
        /// actively leads; false without a user or a lawyer.
        /// </summary>
        private async Task<bool> IsTeamManagerOverLawyerAsync(int? lawyerUserId, CancellationToken ct)
        {
            if (_auth == null || !lawyerUserId.HasValue)
                return false;

            var lawyerId = lawyerUserId.Value;
            return await LedTeamMemberIds(_auth.UserId).AnyAsync(id => id == lawyerId, ct);
        }

        /// <summary>Active members of the teams the user actively leads (as a query).</summary>
        private IQueryable<int> LedTeamMemberIds(int leadUserId)
        {
            var ledTeamIds = _db.TeamMembers
                .Where(t => t.UserId == leadUserId && t.IsLead && t.IsActive)
                .Select(t => t.TeamId);
            return _db.TeamMembers
                .Where(t => t.IsActive && ledTeamIds.Contains(t.TeamId))
                .Select(t => t.UserId);
        }

        /// <summary>Admin-like users and accountants are not limited to their own customers.</summary>
        private static bool SeesAllCustomers(AuthContext a)
            => IsAdminLike(a) || a.CanViewAll || a.HasRole("Finance.Accountant") || a.HasRole("accountant");
    }
}
