/*
 * Builds the finance screen's contract and receipt queries, joining each row to its customer and
 * narrowing by the caller's role. The queries are returned unexecuted, so callers can still
 * compose them; only the team-member lookup is awaited here.
 */
using Microsoft.EntityFrameworkCore;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using IxreNor.Entities;
using IxreNor.Infrastructure;
using IxreNor.Infrastructure.Auth;

namespace IxreNor.ViewModels;

public partial class FinanceTabViewModel : BaseViewModel, IDisposable
{
    private static async Task<IQueryable<ContractAnalyticsRecord>> BuildScopedContractInfoQueryAsync(AuthContext auth, AppDbContext db)
    {
        // Inner join: contracts with no matching customer appear in no scope.
        var query = from contract in db.Contracts.AsNoTracking()
            join customer in db.Customers.AsNoTracking() on contract.CustomerId equals customer.Id
            select new ContractAnalyticsRecord { Contract = contract, Customer = customer };

        // Checks run in order and the first match wins, so an accountant who is also a lawyer sees
        // everything.
        if (IsAdminLike(auth) || IsAccountant(auth))
            return query;

        if (IsTeamManager(auth))
        {
            var teamUserIds = await GetActiveTeamUserIdsForLeadAsync(db, auth.UserId);
            // Customers with no primary lawyer are excluded; EF Core sends the ids as an IN list.
            return query.Where(x => x.Customer.PrimaryLawyerUserId != null &&
                                    teamUserIds.Contains(x.Customer.PrimaryLawyerUserId.Value));
        }

        if (IsLawyer(auth))
            return query.Where(x => x.Customer.PrimaryLawyerUserId == auth.UserId);

        // An always-false filter gives an empty result of the same query type instead of null.
        return query.Where(_ => false);
    }

    /// <summary>
    /// Mirrors the contract scoping for receipt vouchers; keep both in step.
    /// </summary>
    private static async Task<IQueryable<ReceiptAnalyticsRecord>> BuildScopedReceiptInfoQueryAsync(AuthContext auth, AppDbContext db)
    {
        var query = from rv in db.ReceiptVouchers.AsNoTracking()
            join cust in db.Customers.AsNoTracking() on rv.CustomerId equals cust.Id
            select new ReceiptAnalyticsRecord { Receipt = rv, Customer = cust };

        if (IsAdminLike(auth) || IsAccountant(auth))
            return query;

        if (IsTeamManager(auth))
        {
            var teamUserIds = await GetActiveTeamUserIdsForLeadAsync(db, auth.UserId);
            return query.Where(x => x.Customer.PrimaryLawyerUserId != null &&
                                    teamUserIds.Contains(x.Customer.PrimaryLawyerUserId.Value));
        }

        if (IsLawyer(auth))
            return query.Where(x => x.Customer.PrimaryLawyerUserId == auth.UserId);

        return query.Where(_ => false);
    }
}
