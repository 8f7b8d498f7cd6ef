/*
 * Opens one saved government transaction into the edit form, only when its customer is among those
 * the current user may access. It re-reads the signed-in user into the shared _authCtx field, then
 * fetches the row with that access filter applied. Next it reloads the lookup lists, fills the
 * form fields while _suppressWorkflowSync is raised, loads the history and switches tabs. IsBusy
 * stays true for the whole operation.
 */
using System.ComponentModel;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using IxreNor.Entities;
using IxreNor.Infrastructure;
using IxreNor.Models;
using IxreNor.Services;

namespace IxreNor.ViewModels;

public sealed partial class GovernmentTransactionsViewModel : INotifyPropertyChanged, IDisposable
{
    public async Task OpenTransactionAsync(GovernmentTransactionListItem? item, bool openForFollowUp)
    {
        // A missing item or non-positive id returns at once, before IsBusy is touched.
        if (item is null || item.Id <= 0)
            return;

        IsBusy = true;
        try
        {
            // The user is re-read on every open, so the access filter reflects the current sign-in
            // rather than an earlier one.
            _authCtx = AuthService.GetCurrentUser();
            using var db = AppDbContextFactory.CreateDbContext();

            // This stays an unexecuted query, so the Contains below becomes a subquery in the same
            // database call.
            var accessibleCustomerIds = BuildAccessibleCustomersQuery(db, _authCtx).Select(c => c.Id);
            // Only the form's columns are projected, without tracking, and DueDate comes back
            // under the name FollowUpDate.
            var entity = await db.GovernmentTransactions.AsNoTracking()
                .Where(g => g.Id == item.Id && accessibleCustomerIds.Contains(g.CustomerId))
                .Select(g => new
                {
                    g.Id,
                    g.CustomerId,
                    g.TransactionNumber,
                    g.ExternalReferenceNumber,
                    g.AuthorityName,
                    g.ServiceName,
                    g.RequestType,
                    g.Channel,
                    g.Priority,
                    g.CurrentStage,
                    g.Status,
                    g.AssignedUserId,
                    g.TransactionDate,
                    g.SubmittedAt,
                    FollowUpDate = g.DueDate,
                    g.Description,
                    g.Notes
                })
                .FirstOrDefaultAsync();

            // A nonexistent id and an inaccessible customer both produce null here, so both show
            // the same warning.
            if (entity is null)
            {
                MessageBox.Show("تعذر فتح المعاملة المطلوبة أو لا تملك صلاحية الوصول إليها.", "المعاملات الحكومية", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // تحميل القوائم قبل تعيين قيم الـ ComboBox كي تطابق عناصرها
            await RefreshLookupsAsync(entity.CustomerId);

            // The flag is cleared in finally even if a setter throws, and the workflow update runs
            // once at the end instead.
            _suppressWorkflowSync = true;
            try
            {
                IsEditMode = true;
                EditingTransactionId = entity.Id;
                SetSelectedCustomer(entity.CustomerId);

                TransactionNumber = entity.TransactionNumber ?? string.Empty;
                ExternalReferenceNumber = entity.ExternalReferenceNumber;
                AuthorityName = entity.AuthorityName;
                ServiceName = entity.ServiceName;
                // Enum values are handed over as their names, so the selected values are strings.
                SelectedRequestTypeValue = entity.RequestType.ToString();
                SelectedChannelValue = entity.Channel.ToString();
                SelectedPriorityValue = entity.Priority.ToString();
                SelectedStageValue = entity.CurrentStage.ToString();
                SelectedStatusValue = entity.Status.ToString();
                SelectedAssignedUserId = entity.AssignedUserId;
                TransactionDateValue = entity.TransactionDate;
                SubmittedAtDateValue = entity.SubmittedAt;
                FollowUpDateValue = entity.FollowUpDate;
                Description = entity.Description;
                Notes = entity.Notes;
            }
            finally
            {
                _suppressWorkflowSync = false;
            }

            // The history reuses the same context before the using disposes it.
            await LoadHistoryAsync(entity.Id, db);

            SaveStatusMessage = openForFollowUp ? "حدّث تاريخ المتابعة أو الحالة ثم اضغط حفظ" : "تم فتح المعاملة الحكومية";
            SelectedTabIndex = 1;
            OnWorkflowStateChanged();
        }
        catch (Exception ex)
        {
            // If an exception occurs after the assignments, the form can stay partly filled.
            MessageBox.Show(ex.Message, "المعاملات الحكومية", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // Runs on every path, including the early return when no row was found.
            IsBusy = false;
        }
    }
    /// <summary>
    /// Fills HistoryItems with the transaction's history rows, newest first, through the caller's
    /// context: local time, the action's Arabic label, the acting user's name and the description.
    /// </summary>
    private async Task LoadHistoryAsync(int transactionId, AppDbContext db)
    {
        var rows = await db.GovernmentTransactionHistories.AsNoTracking()
            .Where(h => h.GovernmentTransactionId == transactionId)
            .OrderByDescending(h => h.ActionAt).ThenByDescending(h => h.Id)
            .Select(h => new
            {
                h.ActionAt,
                h.ActionType,
                h.Description,
                ActorName = h.ActionByUser != null ? (h.ActionByUser.FullName ?? h.ActionByUser.Username) : null
            })
            .ToListAsync();

        HistoryItems.Clear();
        foreach (var h in rows)
        {
            HistoryItems.Add(new HistoryItem
            {
                ActionAtDisplay = DateTime.SpecifyKind(h.ActionAt, DateTimeKind.Utc).ToLocalTime().ToString("yyyy/MM/dd HH:mm", System.Globalization.CultureInfo.InvariantCulture),
                ActionTypeDisplay = GetHistoryActionDisplay(h.ActionType),
                ActorName = string.IsNullOrWhiteSpace(h.ActorName) ? "غير محدد" : h.ActorName,
                Description = h.Description ?? string.Empty
            });
        }
    }
}
