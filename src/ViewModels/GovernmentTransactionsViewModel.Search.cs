/*
 * Runs a single filtered, paged load of government transactions and publishes the result into the
 * view model's bound state. Each call gets a new cancellation source and version number in
 * `_searchCts` and `_searchVersion`, and cancels the run it replaces, so overlapping loads can be
 * told apart. The query starts from the customers that `BuildAccessibleCustomersQuery` allows,
 * adds each optional filter, counts the matches, and then fetches one ordered page. `Items`,
 * `TotalCount`, `SelectedItem`, `_authCtx` and `IsBusy` are touched only while `IsCurrentSearch`
 * still accepts this run's source and version.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using IxreNor.Entities;
using IxreNor.Infrastructure;
using IxreNor.Models;
using IxreNor.Services;

namespace IxreNor.ViewModels;

public sealed partial class GovernmentTransactionsViewModel : INotifyPropertyChanged, IDisposable
{
    private async Task RunSearchAsync(bool resetToFirstPage)
    {
        if (_isDisposed) return;
        // The page is reset before the query is built, so the `Skip` below already uses page 1.
        if (resetToFirstPage) Page = 1;

        var operationCts = new CancellationTokenSource();
        // The counter goes up on every call, so two runs always carry different versions. The new
        // source is stored before the old one is cancelled, which lets the older run see that it
        // has been replaced.
        var operationVersion = Interlocked.Increment(ref _searchVersion);
        var previousCts = _searchCts;
        _searchCts = operationCts;
        previousCts?.Cancel();

        var cancellationToken = operationCts.Token;
        IsBusy = true;

        try
        {
            var authCtx = AuthService.GetCurrentUser();
            using var db = AppDbContextFactory.CreateDbContext();

            // This stays an unexecuted `IQueryable`, so the `Contains` below becomes part of one
            // SQL statement rather than a list loaded into memory.
            var accessibleCustomerIds = BuildAccessibleCustomersQuery(db, authCtx)
                .Select(c => c.Id);

            // Rows are only read and projected, so no change tracking is needed.
            var query = db.GovernmentTransactions
                .AsNoTracking()
                .Where(g => accessibleCustomerIds.Contains(g.CustomerId));

            if (ShowOnlyActive)
                query = query.Where(g => g.IsActive);

            if (ShowOnlyOverdue)
            {
                // Today's date is captured once. A transaction due yesterday with a status other
                // than Completed, Rejected or Cancelled is overdue. One due today is not, because
                // the test is strictly earlier than today.
                var today = DateTime.Today;
                query = query.Where(g =>
                    g.DueDate.HasValue &&
                    g.DueDate.Value.Date < today &&
                    g.Status != GovernmentTransactionStatus.Completed &&
                    g.Status != GovernmentTransactionStatus.Rejected &&
                    g.Status != GovernmentTransactionStatus.Cancelled);
            }

            if (!string.IsNullOrWhiteSpace(Query))
            {
                // The trimmed text matches if any one of the six fields contains it. Each text
                // filter below adds its own `Where`, so all filters that are set must match
                // together.
                var q = Query.Trim();
                query = query.Where(g =>
                    (g.TransactionNumber != null && g.TransactionNumber.Contains(q)) ||
                    (g.ExternalReferenceNumber != null && g.ExternalReferenceNumber.Contains(q)) ||
                    (g.AuthorityName != null && g.AuthorityName.Contains(q)) ||
                    (g.ServiceName != null && g.ServiceName.Contains(q)) ||
                    (g.Customer != null && g.Customer.Name.Contains(q)) ||
                    (g.Customer != null && g.Customer.Code.Contains(q)));
            }

            if (!string.IsNullOrWhiteSpace(TransactionNumberFilter))
            {
                var q = TransactionNumberFilter.Trim();
                query = query.Where(g => g.TransactionNumber != null && g.TransactionNumber.Contains(q));
            }

            if (!string.IsNullOrWhiteSpace(CustomerCodeFilter))
            {
                var q = CustomerCodeFilter.Trim();
                query = query.Where(g => g.Customer != null && g.Customer.Code.Contains(q));
            }

            if (!string.IsNullOrWhiteSpace(CustomerNameFilter))
            {
                var q = CustomerNameFilter.Trim();
                query = query.Where(g => g.Customer != null && g.Customer.Name.Contains(q));
            }

            if (!string.IsNullOrWhiteSpace(AuthorityFilter))
            {
                var q = AuthorityFilter.Trim();
                query = query.Where(g => g.AuthorityName != null && g.AuthorityName.Contains(q));
            }

            // When the parse returns null, no status filter is applied; the same holds for stage
            // below.
            var statusFilter = ParseStatusOrNull(SelectedStatusFilter);
            if (statusFilter.HasValue)
                query = query.Where(g => g.Status == statusFilter.Value);

            var stageFilter = ParseStageOrNull(SelectedStageFilter);
            if (stageFilter.HasValue)
                query = query.Where(g => g.CurrentStage == stageFilter.Value);

            // A null, zero or negative id leaves the assignee filter off.
            if (SelectedAssignedUserFilterId is > 0)
                query = query.Where(g => g.AssignedUserId == SelectedAssignedUserFilterId!.Value);

            // Both date bounds are inclusive. A transaction with no `TransactionDate` is dropped
            // whenever either bound is set.
            var fromDate = ParseDateText(TransactionDateFromText);
            if (fromDate.HasValue)
                query = query.Where(g => g.TransactionDate.HasValue && g.TransactionDate.Value >= fromDate.Value);

            var toDate = ParseDateText(TransactionDateToText);
            if (toDate.HasValue)
                query = query.Where(g => g.TransactionDate.HasValue && g.TransactionDate.Value <= toDate.Value);

            // The count runs on the filtered query before paging, so `TotalCount` covers every
            // match and not just this page.
            var totalCount = await query.CountAsync();

            // Rows are sorted by `TransactionDate`, falling back to `CreatedAt`, and ties are
            // broken by `Id` so paging stays stable. For example, Page 3 with `PageSize` 50 skips
            // 100 rows and takes 50.
            var rows = await query
                .OrderByDescending(g => g.TransactionDate ?? g.CreatedAt)
                .ThenByDescending(g => g.Id)
                .Skip((Page - 1) * PageSize)
                .Take(PageSize)
                .Select(g => new
                {
                    g.Id,
                    g.CustomerId,
                    CustomerCode = g.Customer != null ? g.Customer.Code : string.Empty,
                    CustomerName = g.Customer != null ? g.Customer.Name : string.Empty,
                    g.TransactionNumber,
                    g.ExternalReferenceNumber,
                    g.AuthorityName,
                    g.ServiceName,
                    g.CurrentStage,
                    g.Status,
                    g.Priority,
                    AssignedUserName = g.AssignedUser != null ? g.AssignedUser.FullName ?? g.AssignedUser.Username : string.Empty,
                    g.TransactionDate,
                    FollowUpDate = g.DueDate,
                    g.UpdatedAt,
                    g.IsActive,
                    CustomerPrimaryLawyerUserId = g.Customer != null ? g.Customer.PrimaryLawyerUserId : (int?)null,
                    CustomerCreatedByUserId = g.Customer != null ? g.Customer.CreatedByUserId : 0
                })
                .ToListAsync();

            // The anonymous rows are mapped to list items in memory, after the database query has
            // finished.
            var rv = rows
                .Select(row => new GovernmentTransactionListItem
                {
                    Id = row.Id,
                    CustomerId = row.CustomerId,
                    CustomerCode = row.CustomerCode,
                    CustomerName = row.CustomerName,
                    TransactionNumber = row.TransactionNumber,
                    ExternalReferenceNumber = row.ExternalReferenceNumber,
                    AuthorityName = row.AuthorityName,
                    ServiceName = row.ServiceName,
                    CurrentStage = row.CurrentStage,
                    Status = row.Status,
                    Priority = row.Priority,
                    AssignedUserName = row.AssignedUserName,
                    TransactionDate = row.TransactionDate,
                    FollowUpDate = row.FollowUpDate,
                    UpdatedAt = row.UpdatedAt,
                    IsActive = row.IsActive,
                    CustomerPrimaryLawyerUserId = row.CustomerPrimaryLawyerUserId,
                    CustomerCreatedByUserId = row.CustomerCreatedByUserId,
                    StageDisplay = GetStageDisplay(row.CurrentStage),
                    StatusDisplay = GetStatusDisplay(row.Status),
                    CanEdit = true,
                    CanDelete = CanDeleteByCustomerOwnership(authCtx, row.CustomerPrimaryLawyerUserId, row.CustomerCreatedByUserId)
                })
                .ToList();

            // Results from a run that a newer call has replaced are thrown away here, before any
            // shared state changes.
            if (!IsCurrentSearch(operationCts, operationVersion)) return;

            // The user context is saved only together with the results it produced.
            _authCtx = authCtx;
            TotalCount = totalCount;
            Items.Clear();

            foreach (var r in rv)
            {
                Items.Add(r);
            }

            // The list now holds new item instances, so the selection is looked up again by `Id`.
            // It becomes null if that item is not on this page.
            if (SelectedItem != null)
                SelectedItem = Items.FirstOrDefault(x => x.Id == SelectedItem.Id);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested || _isDisposed)
        {
        }
        catch (Exception ex)
        {
            // Errors from a replaced run are ignored, so only the current load can report a
            // failure.
            if (!IsCurrentSearch(operationCts, operationVersion)) return;

            SaveStatusMessage = "تعذر تحميل قائمة المعاملات الحكومية";
            MessageBox.Show(ex.Message, "المعاملات الحكومية", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // Only the current run clears `_searchCts` and the busy flag. A replaced run leaves
            // them to the newer run that owns them.
            if (IsCurrentSearch(operationCts, operationVersion))
            {
                _searchCts = null;
                IsBusy = false;
            }

            // Each run always disposes its own source, whether or not it is still current.
            operationCts.Dispose();
        }
    }
}
