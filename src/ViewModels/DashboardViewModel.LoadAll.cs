/*
 * Loads every dashboard list in one pass, guarded against overlapping runs. It clears the bound
 * collections, then fills the pending-session, expense-voucher, session radar and case follow-up
 * (LoadPendingDashboardItemsAsync) and government-transaction (LoadAllGovernmentTransactionsFollowUpsAsync)
 * lists through the internal loaders. It then builds the expiring contract,
 * expiring power of attorney and payments-due-soon lists here, each narrowed to what the current
 * user may see and tagged with the responsible lawyer's short name and colour brush. One database
 * context is shared by these steps and disposed when the method ends. A missing permission in one
 * section leaves only that list empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using IxreNor.Infrastructure;
using IxreNor.Infrastructure.Auth;
using IxreNor.Entities;
using IxreNor.Services;

namespace IxreNor.ViewModels
{
    public partial class DashboardViewModel : BaseViewModel
    {
        /// <summary>
        /// Returns at once if a load is already running, so overlapping calls never fill the lists
        /// twice; the finally block resets the flag, so the next call can run even after a failure.
        /// </summary>
        public async Task LoadAsync(CancellationToken cancellationToken = default)
        {
            if (IsLoading)
                return;

            try
            {
                IsLoading = true;

                // One context serves the contract, power of attorney and payment sections and the
                // expense, upcoming-session and government loaders, and it is disposed when the
                // method returns. The session-tracking loader gets its own service instead.
                using var context = AppDbContextFactory.CreateDbContext();

                var currentUser = AuthService.GetCurrentUser();
                var trackingService = new LegalCaseSessionService();

                // Every collection is emptied before anything is added, so a reload replaces items
                // rather than appending duplicates. A section that later fails or is denied stays
                // empty, not stale.
                ExpiringContracts.Clear();
                PaymentsDueSoon.Clear();
                ExpiringPowersOfAttorney.Clear();
                UpcomingSessions.Clear();
                SessionsToday.Clear();
                SessionsUpcoming.Clear();
                SessionsActionRequired.Clear();
                ReservedForJudgmentFollowUps.Clear();
                PostJudgmentDecisionFollowUps.Clear();
                AppealDeadlines.Clear();
                EnforcementFollowUps.Clear();
                GovernmentTransactionsFollowUps.Clear();
                PendingLawyerSessionUpdates.Clear();
                AdminPendingSessionAlerts.Clear();
                AdminPendingExpenseVoucherAlerts.Clear();

                // The pending lists are filled first: LoadPendingDashboardItemsAsync reads them to
                // mark and group the sessions. It fills the session radar (for the chosen period),
                // the registered and struck-out case follow-ups, the case workflow cards and the
                // appeal deadlines.
                await LoadPendingSessionTrackingInternal(trackingService, currentUser, cancellationToken);
                await LoadPendingExpenseVoucherTrackingInternal(context, currentUser, cancellationToken);
                await LoadPendingDashboardItemsAsync(currentUser, context, cancellationToken);
                await LoadAllGovernmentTransactionsFollowUpsAsync(context, currentUser, cancellationToken);
                // Runs only after the session loaders above, so the countdowns are computed over
                // the freshly loaded session items.
                RefreshAllSessionCountdowns();

                // The window is inclusive on both ends, from 30 days back to 30 days ahead. If
                // today is day 0, a power of attorney expiring on day -30 or day +30 is shown,
                // while day 31 is not. Contracts use only the upper bound.
                var today = DateTime.Today;
                var expiringFrom = today.AddDays(-30);
                var expiringTo = today.AddDays(30);

                try
                {
                    var contractsService = new ContractsService(context, currentUser);
                    var expiringContracts = await contractsService.GetExpiringContractsAsync(30, cancellationToken);

                    // Get tracked contract IDs
                    var trackedContractIdsForDashboard = await context.Contracts
                        .AsNoTracking()
                        .Where(c => c.TrackInDashboard)
                        .Select(c => c.Id)
                        .ToListAsync(cancellationToken);

                    // Keeps only contracts flagged for dashboard tracking whose end date falls on
                    // or before the upper bound, ordered soonest first. The tracked-id list is
                    // loaded fully and matched in memory against the service result.
                    foreach (var item in expiringContracts
                        .Where(c => trackedContractIdsForDashboard.Contains(c.ContractId) && c.EndDate.Date <= expiringTo)
                        .OrderBy(c => c.EndDate)
                        .ToList())
                    {
                        // The lawyer name may be null. The stored full name falls back to an empty
                        // string, while the short name and brush are built from the raw value.
                        var lawyerFullName = item.PrimaryLawyerFullName;
                        var lawyerShortName = BuildShortLawyerName(lawyerFullName);
                        var lawyerBrush = GetLawyerColorBrush(lawyerFullName);
                        ExpiringContracts.Add(new ExpiringContractItem
                        {
                            ContractId = item.ContractId,
                            CustomerId = item.CustomerId,
                            ContractNumber = item.ContractNumber,
                            CustomerName = item.CustomerName,
                            EndDate = item.EndDate,
                            PrimaryLawyerFullName = lawyerFullName ?? string.Empty,
                            PrimaryLawyerShortName = lawyerShortName,
                            PrimaryLawyerColorBrush = lawyerBrush
                        });
                    }
                }
                catch (UnauthorizedAccessException)
                {
                    // Non-admin users might not have CanViewContracts permission.
                    // This is expected, not an error - just means dashboard won't show contracts.
                }

                // This section has its own catch, so a denied permission here does not stop the
                // payments section from loading.
                try
                {
                    // PowersOfAttorney must be filtered in SQL (not just in memory).
                    // Relying on an in-memory filter can return PoAs from other lawyers.
                    var poaQuery = context.PowersOfAttorney
                        .AsNoTracking()
                        .Include(p => p.Customer)
                        .Where(p => p.ExpiryDate != null &&
                                    p.ExpiryDate.Value.Date >= expiringFrom &&
                                    p.ExpiryDate.Value.Date <= expiringTo &&
                                    p.IsActive &&
                                    p.TrackInDashboard);

                    // Fail-safe: non-admin/sysadmin users see only their own customers' POAs.
                    var auth = currentUser;
                    // With no user the id is 0, and every role check is false because of the
                    // null-conditional comparisons.
                    var userId = auth?.UserId ?? 0;
                    // Any single flag or role is enough for system-level visibility, and then no
                    // owner filter is added to the query.
                    var isSysRole =
                        auth?.IsSystem == true ||
                        (auth?.IsAdmin == true) ||
                        (auth?.CanEditAll == true) ||
                        (auth?.HasRole("sysadmin") == true) ||
                        (auth?.HasRole("admin") == true);

                    // The owner filter is added whenever the user is not system-level; without a
                    // positive id it matches nothing.
                    if (!isSysRole)
                    {
                        // A power of attorney belongs to the user if its customer's primary lawyer
                        // is the user. A customer with no primary lawyer belongs to its creator.
                        // Records whose customer did not load are excluded.
                        poaQuery = poaQuery.Where(p =>
                            userId > 0 &&
                            p.Customer != null &&
                            (p.Customer.PrimaryLawyerUserId == userId ||
                             (p.Customer.PrimaryLawyerUserId == null && p.Customer.CreatedByUserId == userId)));
                    }

                    // Sorts by expiry date in SQL, so the collection is filled soonest-expiring
                    // first.
                    var powersOfAttorney = await poaQuery
                        .OrderBy(p => p.ExpiryDate)
                        .ToListAsync(cancellationToken);

                    // Uses the same primary-lawyer-else-creator rule as the filter. For example,
                    // customers with primary lawyers 5 and 5 and one with no primary lawyer
                    // created by user 9 give the ids [5, 9]. Non-positive ids are dropped.
                    var lawyerIds = powersOfAttorney
                        .Select(p => p.Customer)
                        .Where(c => c != null)
                        .Select(c => c!.PrimaryLawyerUserId ?? c!.CreatedByUserId)
                        .Where(id => id > 0)
                        .Distinct()
                        .ToList();

                    // Stays empty when there are no ids, which skips the user query. Each later
                    // lookup then simply leaves the lawyer name null.
                    var lawyersById = new Dictionary<int, string>();
                    if (lawyerIds.Count > 0)
                    {
                        // One query fetches all needed lawyers. When the full name is blank, the
                        // username is used as the display name instead.
                        lawyersById = await context.Users
                            .AsNoTracking()
                            .Where(u => lawyerIds.Contains(u.Id))
                            .Select(u => new { u.Id, u.FullName, u.Username })
                            .ToDictionaryAsync(
                                x => x.Id,
                                x => string.IsNullOrWhiteSpace(x.FullName) ? x.Username : x.FullName,
                                cancellationToken);
                    }
                    
                    foreach (var item in powersOfAttorney)
                    {
                        // A missing customer or customer name falls back to a label built from the
                        // customer id. A missing power number falls back to the record id prefixed
                        // with "#".
                        var customerName = item.Customer?.Name?.Trim() ?? $"عميل #{item.CustomerId}";
                        var powerNumber = item.PowerNumber ?? $"#{item.Id}";
                        var principalName = item.PrincipalName ?? string.Empty;

                        // Get lawyer name from Customer.PrimaryLawyerUserId
                        string? lawyerFullName = null;
                        if (item.Customer != null)
                        {
                            // Resolves the lawyer by the same rule used when collecting the ids,
                            // so any id that passed the positive check has an entry if the user
                            // row exists.
                            var lawyerId = item.Customer.PrimaryLawyerUserId ?? item.Customer.CreatedByUserId;
                            if (lawyerId > 0 && lawyersById.TryGetValue(lawyerId, out var lawyerName))
                            {
                                lawyerFullName = lawyerName;
                            }
                        }

                        var lawyerShortName = BuildShortLawyerName(lawyerFullName);
                        var lawyerBrush = GetLawyerColorBrush(lawyerFullName);

                        // The query already excluded null expiry dates, so ExpiryDate always has a
                        // value at this point.
                        ExpiringPowersOfAttorney.Add(new ExpiringPowerOfAttorneyItem
                        {
                            PowerOfAttorneyId = item.Id,
                            CustomerId = item.CustomerId,
                            PowerNumber = powerNumber,
                            CustomerName = customerName,
                            PrincipalName = principalName,
                            ExpiryDate = item.ExpiryDate!.Value,
                            Status = item.Status ?? string.Empty,
                            PrimaryLawyerFullName = lawyerFullName ?? string.Empty,
                            PrimaryLawyerShortName = lawyerShortName,
                            PrimaryLawyerColorBrush = lawyerBrush
                        });
                    }
                }
                catch (UnauthorizedAccessException)
                {
                    // Non-admin users might not have CanViewPowersOfAttorney permission.
                    // This is expected, not an error - just means dashboard won't show POAs.
                }

                // The service receives only the context, not the user, so visibility for payments
                // is applied below in memory.
                try
                {
                    var paymentsService = new PaymentsService(context);

                    // Mirror contracts security: Admin/SysAdmin are "all", others are limited.
                    var canSeeAllFinancialData = IsAdminLike(currentUser);
                    // These customer ids are consulted only when the user cannot see all financial
                    // data.
                    var directFinancialCustomerIds = await GetDirectFinancialCustomerIdsAsync(context, currentUser, cancellationToken);

                    // Requests payments due within 7 days, a narrower horizon than the 30 days
                    // used for contracts and powers of attorney.
                    var upcomingPayments = await paymentsService.GetPaymentsDueSoonAsync(7, cancellationToken);

                    // Keeps a payment when the user sees everything or its customer is in the
                    // direct set. Ties on due date are ordered by contract number, so the list
                    // order stays stable.
                    foreach (var item in upcomingPayments
                        .Where(p => canSeeAllFinancialData || directFinancialCustomerIds.Contains(p.CustomerId))
                        .OrderBy(p => p.DueDate)
                        .ThenBy(p => p.ContractNumber)
                        .ToList())
                    {
                        // The displayed status is derived here from the due date and the amounts,
                        // not read from the service item.
                        var paymentStatus = ComputePaymentStatusSnapshot(item.DueDate, item.AmountDue, item.AmountPaid);
                        var lawyerFullName = item.PrimaryLawyerFullName;
                        var lawyerShortName = BuildShortLawyerName(lawyerFullName);
                        var lawyerBrush = GetLawyerColorBrush(lawyerFullName);
                        PaymentsDueSoon.Add(new PaymentDueSoonItem
                        {
                            PaymentId = item.PaymentTransactionId,
                            ContractId = item.ContractId,
                            CustomerId = item.CustomerId,
                            ContractNumber = item.ContractNumber,
                            CustomerName = item.CustomerName,
                            DueDate = item.DueDate,
                            AmountDue = item.AmountDue,
                            AmountPaid = item.AmountPaid,
                            Status = paymentStatus,
                            PrimaryLawyerFullName = lawyerFullName ?? string.Empty,
                            PrimaryLawyerShortName = lawyerShortName,
                            PrimaryLawyerColorBrush = lawyerBrush,
                            InvoiceNumber = item.InvoiceNumber ?? string.Empty
                        });
                    }
                }
                catch (UnauthorizedAccessException)
                {
                    // Non-admin users might not have CanViewPayments permission.
                    // This is expected, not an error - just means dashboard won't show payments.
                }

                // Runs after every list is filled, including ones left empty by a denied section,
                // so the preview reflects the final contents.
                UpdateDashboardPreviewState();
            }
            catch (Exception)
            {
                // Only permission denials are swallowed, inside each section. Any other exception
                // reaches the caller, after the finally block clears the loading flag.
                throw; // Re-throw so caller knows something went wrong
            }
            finally
            {
                IsLoading = false;
            }
        }
    }
}
