/*
 * Loads the lookup lists a transactions screen depends on, using one database context and a series
 * of awaited queries. It reads the customer rows, then looks up primary-lawyer names and co-lawyer
 * names for those rows in bulk, then reads the user list. The bound Customers and Users
 * collections are rebuilt only after every query has finished. The catalogs and search filters
 * then run again, and the customer selection is re-established.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Threading;
using Microsoft.EntityFrameworkCore;
using QRCoder;
using IxreNor.Entities;
using IxreNor.Infrastructure;
using IxreNor.Models;
using IxreNor.Services;
using System.Text.Json;
using System.Text.Json.Serialization;
using ClosedXML.Excel;

namespace IxreNor.ViewModels
{
    public sealed partial class GovernmentTransactionsViewModel : INotifyPropertyChanged, IDisposable
    {
        private async Task RefreshLookupsAsync(int? preferredCustomerId = null)
        {
            // The auth context is read again on every load, and the customer query below assumes
            // it is not null.
            _authCtx = AuthService.GetCurrentUser();
            // One context serves all the queries, which are awaited one at a time because an EF
            // Core context does not allow concurrent operations.
            using var db = AppDbContextFactory.CreateDbContext();

            // Newest customers come first, and Id breaks ties between equal CreatedAt values so
            // the order stays stable.
            var customerRows = await BuildAccessibleCustomersQuery(db, _authCtx!)
                .AsNoTracking()
                .OrderByDescending(c => c.CreatedAt)
                .ThenByDescending(c => c.Id)
                .Select(c => new
                {
                    c.Id,
                    c.Code,
                    c.Name,
                    c.PrimaryLawyerUserId,
                    c.CreatedByUserId
                })
                .ToListAsync();

            // Null or non-positive lawyer ids are dropped, so they are never looked up and later
            // resolve to an empty name.
            var primaryLawyerIds = customerRows
                .Where(x => x.PrimaryLawyerUserId.HasValue && x.PrimaryLawyerUserId.Value > 0)
                .Select(x => x.PrimaryLawyerUserId!.Value)
                .Distinct()
                .ToList();

            var customerIds = customerRows
                .Select(x => x.Id)
                .Distinct()
                .ToList();

            // An empty id list skips the database round trip, and a blank FullName falls back to
            // Username.
            Dictionary<int, string> primaryLawyerNames = primaryLawyerIds.Count == 0
                ? new Dictionary<int, string>()
                : await db.Users
                    .AsNoTracking()
                    .Where(u => primaryLawyerIds.Contains(u.Id))
                    .Select(u => new
                    {
                        u.Id,
                        FullName = string.IsNullOrWhiteSpace(u.FullName) ? u.Username : u.FullName
                    })
                    .ToDictionaryAsync(x => x.Id, x => x.FullName);

            Dictionary<int, string> coLawyersBulk = new();
            if (customerIds.Count > 0)
            {
                // Like the other queries, this one falls back to Username when FullName is null or
                // blank.
                var coLawyerRows = await db.CustomerCoLawyers
                    .AsNoTracking()
                    .Where(x => customerIds.Contains(x.CustomerId))
                    .Select(x => new
                    {
                        x.CustomerId,
                        UserName = x.User != null
                            ? (string.IsNullOrWhiteSpace(x.User.FullName) ? x.User.Username : x.User.FullName)
                            : string.Empty
                    })
                    .ToListAsync();

                // Co-lawyer names are grouped per customer and joined with " ، ". Duplicates are
                // removed case-insensitively, so "Ali", "ali" and "Omar" become one "Ali" plus
                // "Omar".
                coLawyersBulk = coLawyerRows
                    .GroupBy(x => x.CustomerId)
                    .ToDictionary(
                        g => g.Key,
                        g => string.Join(
                            " ، ",
                            g.Where(x => !string.IsNullOrWhiteSpace(x.UserName))
                             .Select(x => x.UserName)
                             .Distinct(StringComparer.OrdinalIgnoreCase)));
            }

            // The list is sorted by the stored FullName, not by the displayed fallback name.
            var rows = await db.Users
                .AsNoTracking()
                .Where(u => u.IsActive && !u.IsSystem)
                .OrderBy(u => u.FullName)
                .ThenBy(u => u.Username)
                .Select(u => new UserLookupItem
                {
                    Id = u.Id,
                    FullName = string.IsNullOrWhiteSpace(u.FullName) ? u.Username : u.FullName
                })
                .ToListAsync();

            Customers.Clear();
            foreach (var customer in customerRows)
            {
                string? primaryLawyerName = null;

                if (customer.PrimaryLawyerUserId.HasValue &&
                    customer.PrimaryLawyerUserId.Value > 0)
                {
                    primaryLawyerNames.TryGetValue(customer.PrimaryLawyerUserId.Value, out primaryLawyerName);
                }

                // A customer without co-lawyers gets a null CoLawyersNames.
                coLawyersBulk.TryGetValue(customer.Id, out var coLawyerNames);

                Customers.Add(new CustomerLookupItem
                {
                    Id = customer.Id,
                    Code = customer.Code ?? string.Empty,
                    Name = customer.Name ?? string.Empty,
                    PrimaryLawyerUserId = customer.PrimaryLawyerUserId,
                    CreatedByUserId = customer.CreatedByUserId,
                    PrimaryLawyerName = primaryLawyerName ?? string.Empty,
                    CoLawyersNames = coLawyerNames
                });
            }

            Users.Clear();
            foreach (var user in rows)
            {
                Users.Add(user);
            }

            // Filtering runs after the refill so the visible lists match the new data and keep the
            // current search text.
            ReloadStaticCatalogs();
            FilterCustomers(CustomerLookupText);
            FilterAuthorities(AuthoritySearchText);
            FilterServices(ServiceSearchText);

            // A positive preferred id takes priority. Otherwise the current selection is looked up
            // again by Id so that it points at the rebuilt item.
            if (preferredCustomerId.HasValue && preferredCustomerId.Value > 0)
            {
                SetSelectedCustomer(preferredCustomerId.Value);
            }
            else if (SelectedCustomer != null)
            {
                SetSelectedCustomer(SelectedCustomer.Id);
            }
        }
    }
}
