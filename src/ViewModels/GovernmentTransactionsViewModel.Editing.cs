/*
 * Handles the write side of the government-transactions screen: opening a record by id, saving the
 * editor, archiving, resetting the editor, checking its input and keeping workflow stage in line
 * with status. SaveAsync and DeleteTransactionAsync both await the _ops gate and release it in
 * finally, so only one runs at a time. IsBusy is held for that whole span and disables the open
 * and delete commands. Each save or archive re-reads the current user, opens a fresh context,
 * writes history rows with the entity, reruns the search from page one and raises AppEvents.
 * ResetEditor and SyncStageWithStatus share _suppressWorkflowSync, which stops the status-to-stage
 * sync from running while the other is still assigning fields.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using IxreNor.Common;
using IxreNor.Entities;
using IxreNor.Infrastructure;
using IxreNor.Infrastructure.Auth;
using IxreNor.Models;
using IxreNor.Services;

namespace IxreNor.ViewModels
{
    public sealed partial class GovernmentTransactionsViewModel : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Ignores non-positive ids. The list item passed on is built here and carries only Id and
        /// CanEdit = true. Initialization is awaited first, so the open runs after the screen's
        /// setup is done.
        /// </summary>
        public async Task OpenTransactionByIdExternallyAsync(int transactionId)
        {
            if (transactionId <= 0)
            {
                return;
            }

            await EnsureInitializedAsync();

            await OpenTransactionAsync(new GovernmentTransactionListItem
            {
                Id = transactionId,
                CanEdit = true
            }, true);
        }

        /// <summary>
        /// Command predicate: false while an operation holds IsBusy, or for a null item or one with
        /// a non-positive Id.
        /// </summary>
        private bool CanOpenTransaction(GovernmentTransactionListItem item)
        {
            return !IsBusy && item != null && item.Id > 0;
        }

        /// <summary>
        /// Same checks as CanOpenTransaction, and the row's own CanDelete flag must also be set.
        /// </summary>
        private bool CanDeleteTransaction(GovernmentTransactionListItem item)
        {
            return !IsBusy && item != null && item.Id > 0 && item.CanDelete;
        }

        /// <summary>
        /// A search is current only if the view model is not disposed, its token source is still
        /// the one in _searchCts and the version it captured still matches. Starting a newer search
        /// replaces one or both, so the older search's results fail this test. Volatile.Read makes
        /// sure the latest version number is read.
        /// </summary>
        private bool IsCurrentSearch(CancellationTokenSource searchCts, int searchVersion)
        {
            return !_isDisposed && ReferenceEquals(_searchCts, searchCts) && Volatile.Read(ref _searchVersion) == searchVersion;
        }

        private async Task SaveAsync()
        {
            if (!CanSaveCurrent)
            {
                return;
            }

            // Validation runs before the gate is taken, so an invalid editor shows its message
            // without setting IsBusy.
            var validationMessage = ValidateEditor();
            if (!string.IsNullOrWhiteSpace(validationMessage))
            {
                MessageBox.Show(validationMessage, "المعاملات الحكومية", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Every return after this point passes through finally, which clears IsBusy and
            // releases the gate.
            await _ops.WaitAsync();

            IsBusy = true;

            try
            {
                // The user is re-read on each save, so customer access is checked against the
                // current login.
                _authCtx = AuthService.GetCurrentUser();

                using var db = AppDbContextFactory.CreateDbContext();
                // This only builds a query, and nothing runs here. It is used as a subquery both
                // in the access check and in the lookup of an existing record.
                var accessibleCustomerIds = BuildAccessibleCustomersQuery(db, _authCtx).Select(c => c.Id);

                var customerId = SelectedCustomer?.Id ?? 0;
                // A missing customer (id 0) and a customer outside the user's access are both
                // refused with the same message.
                if (customerId <= 0 || !await accessibleCustomerIds.ContainsAsync(customerId))
                {
                    MessageBox.Show("العميل المختار غير متاح لك.", "المعاملات الحكومية", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // actorId is null when there is no user or the user id is 0, so history and
                // CreatedByUserId are left empty.
                int? actorId = (_authCtx?.UserId ?? 0) > 0 ? _authCtx.UserId : null;
                var editingTransactionId = EditingTransactionId ?? 0;
                var isNew = editingTransactionId <= 0;

                GovernmentTransaction entity;
                if (isNew)
                {
                    entity = new GovernmentTransaction
                    {
                        CustomerId = customerId,
                        CreatedAt = DateTime.UtcNow,
                        CreatedByUserId = actorId,
                        IsActive = true
                    };

                    db.GovernmentTransactions.Add(entity);
                }
                else
                {
                    // The record loads only if its stored customer is accessible. Customer is
                    // included with it.
                    var existing = await db.GovernmentTransactions
                        .Include(g => g.Customer)
                        .FirstOrDefaultAsync(g => g.Id == editingTransactionId && accessibleCustomerIds.Contains(g.CustomerId));

                    // When the edited record is gone or no longer accessible, the save quietly
                    // becomes a create. The editor leaves edit mode, and the new entity gets a
                    // fresh number below.
                    if (existing == null)
                    {
                        IsEditMode = false;
                        EditingTransactionId = null;
                        isNew = true;

                        entity = new GovernmentTransaction
                        {
                            CustomerId = customerId,
                            CreatedAt = DateTime.UtcNow,
                            CreatedByUserId = actorId,
                            IsActive = true
                        };

                        db.GovernmentTransactions.Add(entity);
                    }
                    else
                    {
                        entity = existing;
                    }
                }

                // These values are captured before the editor overwrites the entity, so the
                // history block can compare old and new.
                var oldStage = entity.CurrentStage;
                var oldStatus = entity.Status;
                var oldAssignedUserId = entity.AssignedUserId;
                var oldFollowUpDate = entity.DueDate;
                var oldSubmittedAt = entity.SubmittedAt;
                var oldAuthorityName = entity.AuthorityName;
                var oldServiceName = entity.ServiceName;
                var oldExternalReferenceNumber = entity.ExternalReferenceNumber;
                var oldDescription = entity.Description;
                var oldNotes = entity.Notes;

                // A number is assigned to new records, to records moved to another customer, and
                // to records missing a sequence or number. Otherwise the existing number is kept.
                if (isNew || entity.CustomerId != customerId || entity.CustomerSequence <= 0 || string.IsNullOrWhiteSpace(entity.TransactionNumber))
                {
                    // When the customer has no Code, its id in invariant form is used instead,
                    // e.g. 42 gives "42".
                    var customerCode = await db.Customers
                        .Where(c => c.Id == customerId)
                        .Select(c => c.Code)
                        .FirstOrDefaultAsync() ?? customerId.ToString(CultureInfo.InvariantCulture);

                    // This takes the highest sequence among this customer's other transactions,
                    // leaving out the one being edited. Archived rows are counted too. Casting to
                    // int? makes an empty set give null, which becomes 0. Existing sequences 1, 2
                    // and 5 give 6. A customer's first transaction gets 1.
                    var nextSequence = await db.GovernmentTransactions
                        .Where(g => g.CustomerId == customerId && (editingTransactionId <= 0 || g.Id != editingTransactionId))
                        .Select(g => (int?)g.CustomerSequence)
                        .MaxAsync() ?? 0;

                    nextSequence += 1;

                    entity.CustomerId = customerId;
                    entity.CustomerSequence = nextSequence;
                    entity.TransactionNumber = BuildTransactionNumber(customerCode, nextSequence);
                }

                entity.ExternalReferenceNumber = NormalizeText(ExternalReferenceNumber);
                entity.AuthorityName = NormalizeText(AuthorityName);
                entity.ServiceName = NormalizeText(ServiceName);
                entity.RequestType = ParseRequestType(SelectedRequestTypeValue);
                entity.Channel = ParseChannel(SelectedChannelValue);
                entity.Priority = ParsePriority(SelectedPriorityValue);
                entity.CurrentStage = ParseStage(SelectedStageValue);
                entity.Status = ParseStatus(SelectedStatusValue);
                entity.AssignedUserId = SelectedAssignedUserId;
                // Only the date part of each picker value is stored, and null stays null.
                entity.TransactionDate = TransactionDateValue?.Date;
                entity.SubmittedAt = SubmittedAtDateValue?.Date;
                entity.DueDate = FollowUpDateValue?.Date;
                // A closed status keeps the existing completion date if the record was already
                // closed, and otherwise sets today's local date. Any other status clears
                // CompletedAt.
                entity.CompletedAt = IsClosedStatus(entity.Status)
                    ? (IsClosedStatus(oldStatus) && entity.CompletedAt.HasValue ? entity.CompletedAt : DateTime.Today)
                    : null;
                entity.Description = NormalizeText(Description);
                entity.Notes = NormalizeText(Notes);
                entity.UpdatedAt = DateTime.UtcNow;

                if (isNew)
                {
                    // A new record gets a single Created row. Its old value is null and its new
                    // value is the status name.
                    AddHistory(db, entity, "Created", $"تم إنشاء المعاملة الحكومية رقم {entity.TransactionNumber}", null, entity.Status.ToString(), actorId);
                }
                else
                {
                    var hasChanges = false;

                    // Each tracked workflow field that changed gets its own history row, holding
                    // both raw values and a readable message.
                    if (oldStatus != entity.Status)
                    {
                        AddHistory(db, entity, "StatusChanged", $"تم تغيير الحالة من {GetStatusDisplay(oldStatus)} إلى {GetStatusDisplay(entity.Status)}", oldStatus.ToString(), entity.Status.ToString(), actorId);
                    }

                    if (oldStage != entity.CurrentStage)
                    {
                        AddHistory(db, entity, "StageChanged", $"تم تغيير المرحلة من {GetStageDisplay(oldStage)} إلى {GetStageDisplay(entity.CurrentStage)}", oldStage.ToString(), entity.CurrentStage.ToString(), actorId);
                    }

                    if (oldAssignedUserId != entity.AssignedUserId)
                    {
                        var oldAssignedDisplay = ResolveUserName(oldAssignedUserId);
                        var newAssignedDisplay = ResolveUserName(entity.AssignedUserId);
                        AddHistory(db, entity, "AssignmentChanged", $"تم تغيير المسؤول من {oldAssignedDisplay} إلى {newAssignedDisplay}", oldAssignedUserId?.ToString(), entity.AssignedUserId?.ToString(), actorId);
                    }

                    if (oldFollowUpDate != entity.DueDate)
                    {
                        AddHistory(db, entity, "FollowUpDateChanged", $"تم تحديث تاريخ المتابعة إلى {FormatDateDisplay(entity.DueDate)}", ToDateText(oldFollowUpDate), ToDateText(entity.DueDate), actorId);
                    }

                    if (oldSubmittedAt != entity.SubmittedAt)
                    {
                        AddHistory(db, entity, "SubmittedAtChanged", $"تم تحديث تاريخ التقديم إلى {FormatDateDisplay(entity.SubmittedAt)}", ToDateText(oldSubmittedAt), ToDateText(entity.SubmittedAt), actorId);
                    }

                    // These five text fields are compared ordinally after normalization. Any
                    // difference gives one generic Updated row and no row per field.
                    if (!string.Equals(oldAuthorityName, entity.AuthorityName, StringComparison.Ordinal) ||
                        !string.Equals(oldServiceName, entity.ServiceName, StringComparison.Ordinal) ||
                        !string.Equals(oldExternalReferenceNumber, entity.ExternalReferenceNumber, StringComparison.Ordinal) ||
                        !string.Equals(oldDescription, entity.Description, StringComparison.Ordinal) ||
                        !string.Equals(oldNotes, entity.Notes, StringComparison.Ordinal))
                    {
                        hasChanges = true;
                    }

                    // An Updated row is also written when none of the five workflow fields
                    // changed. So a save that only changes RequestType, Channel, Priority or
                    // TransactionDate, or changes nothing, still logs an Updated row. A save that
                    // only changes status logs just StatusChanged.
                    if (hasChanges || (oldStatus == entity.Status && oldStage == entity.CurrentStage && oldAssignedUserId == entity.AssignedUserId && oldFollowUpDate == entity.DueDate && oldSubmittedAt == entity.SubmittedAt))
                    {
                        AddHistory(db, entity, "Updated", "تم تحديث بيانات المعاملة الحكومية", null, null, actorId);
                    }
                }

                // Id and TransactionNumber are read after SaveChangesAsync, because a new entity
                // gets its Id from that call.
                await db.SaveChangesAsync();
                var savedTransactionId = entity.Id;
                var savedTransactionNumber = entity.TransactionNumber ?? string.Empty;
                var saveMessage = string.IsNullOrWhiteSpace(savedTransactionNumber)
                    ? "تم حفظ المعاملة الحكومية بنجاح"
                    : $"تم حفظ المعاملة الحكومية رقم {savedTransactionNumber} بنجاح";

                // The list is refreshed from the first page before selection. If the saved record
                // is not in the refreshed Items, SelectedItem becomes null.
                await RunSearchAsync(resetToFirstPage: true);

                SelectedItem = Items.FirstOrDefault(x => x.Id == savedTransactionId);
                ReturnToList(true, saveMessage);
                AppEvents.RaiseGovernmentTransactionsChanged();
            }
            catch (Exception ex)
            {
                // On any error the message is shown. ReturnToList is skipped, so the editor keeps
                // the user's input.
                MessageBox.Show(ex.Message, "المعاملات الحكومية", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                IsBusy = false;
                _ops.Release();
            }
        }

        private async Task DeleteTransactionAsync(GovernmentTransactionListItem item)
        {
            if (item == null || item.Id <= 0)
            {
                return;
            }

            // The row's CanDelete flag is checked again here, so calling this directly still
            // refuses when the flag is false.
            if (!item.CanDelete)
            {
                MessageBox.Show("ليس لديك صلاحية حذف هذه المعاملة.", "المعاملات الحكومية", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Confirmation comes before the gate is taken, so the prompt never holds IsBusy.
            if (MessageBox.Show("هل تريد حذف المعاملة الحكومية المحددة؟ سيتم إخفاؤها من القائمة فقط.", "حذف معاملة حكومية", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }

            await _ops.WaitAsync();

            IsBusy = true;

            try
            {
                _authCtx = AuthService.GetCurrentUser();

                using var db = AppDbContextFactory.CreateDbContext();
                var entity = await db.GovernmentTransactions.FirstOrDefaultAsync(g => g.Id == item.Id);
                // If the row no longer exists, the method returns without a message. finally still
                // releases the gate.
                if (entity == null)
                {
                    return;
                }

                // The row is not removed. Setting IsActive to false hides it, as the confirmation
                // text says, and the Archived history row records the change as the strings "True"
                // to "False".
                entity.IsActive = false;
                entity.UpdatedAt = DateTime.UtcNow;

                AddHistory(db, entity, "Archived", "تم أرشفة المعاملة الحكومية", true.ToString(), false.ToString(), _authCtx?.UserId);

                await db.SaveChangesAsync();

                // The editor is cleared only if the archived record is the one open in it.
                if (EditingTransactionId == item.Id)
                {
                    ResetEditor();
                }

                SaveStatusMessage = "تم حذف المعاملة الحكومية من القائمة";
                // Tab 0 is shown before the search runs, so the refreshed list is what the user
                // sees.
                SelectedTabIndex = 0;
                await RunSearchAsync(resetToFirstPage: true);
                AppEvents.RaiseGovernmentTransactionsChanged();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "المعاملات الحكومية", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                IsBusy = false;
                _ops.Release();
            }
        }

        private void ResetEditor()
        {
            // While this flag is set, SyncStageWithStatus returns at once. Stage and status
            // defaults are therefore taken as given, and no submission date is stamped.
            _suppressWorkflowSync = true;
            try
            {
                IsEditMode = false;
                EditingTransactionId = null;
                SelectedCustomer = null;
                CustomerLookupText = string.Empty;
                PrimaryLawyerDisplay = string.Empty;
                CoLawyersDisplay = string.Empty;
                TransactionNumber = string.Empty;
                SelectedAuthorityItem = null;
                SelectedServiceItem = null;
                AuthoritySearchText = string.Empty;
                ServiceSearchText = string.Empty;
                ExternalReferenceNumber = null;
                AuthorityName = null;
                ServiceName = null;
                SelectedRequestTypeValue = GovernmentTransactionRequestType.Submission.ToString();
                SelectedChannelValue = GovernmentTransactionChannel.ElectronicPortal.ToString();
                SelectedPriorityValue = GovernmentTransactionPriority.Normal.ToString();
                SelectedStageValue = GovernmentTransactionStage.Registration.ToString();
                SelectedStatusValue = GovernmentTransactionStatus.Draft.ToString();
                SelectedAssignedUserId = null;
                TransactionDateValue = DateTime.Today;
                SubmittedAtDateValue = null;
                FollowUpDateValue = null;
                Description = null;
                Notes = null;
                HistoryItems.Clear();
            }
            finally
            {
                _suppressWorkflowSync = false;
            }

            // The filters and workflow notifications run after the flag is cleared. They use the
            // now-empty search texts, so every lookup list is shown unfiltered again.
            FilterCustomers(CustomerLookupText);
            FilterAuthorities(AuthoritySearchText);
            FilterServices(ServiceSearchText);
            OnWorkflowStateChanged();
        }

        /// <summary>
        /// Returns the first failing rule's message, or null when all pass. Checks run in order:
        /// customer, authority name, then each date. For each date, the check that its typed text
        /// parses comes before the year check. Only the transaction date is required. Any year
        /// before 1900 is refused.
        /// </summary>
        private string ValidateEditor()
        {
            if (SelectedCustomer == null || SelectedCustomer.Id <= 0)
            {
                return "اختر العميل أولًا.";
            }

            if (string.IsNullOrWhiteSpace(AuthorityName))
            {
                return "الجهة الحكومية مطلوبة.";
            }

            if (HasInvalidDateText(TransactionDateText))
            {
                return "تاريخ المعاملة غير صحيح.";
            }

            if (!TransactionDateValue.HasValue)
            {
                return "تاريخ المعاملة مطلوب.";
            }

            if (TransactionDateValue.HasValue && TransactionDateValue.Value.Year < 1900)
            {
                return "تاريخ المعاملة غير صحيح.";
            }

            if (HasInvalidDateText(SubmittedAtDateText))
            {
                return "تاريخ التقديم غير صحيح.";
            }

            if (SubmittedAtDateValue.HasValue && SubmittedAtDateValue.Value.Year < 1900)
            {
                return "تاريخ التقديم غير صحيح.";
            }

            if (HasInvalidDateText(FollowUpDateText))
            {
                return "تاريخ المتابعة غير صحيح.";
            }

            if (FollowUpDateValue.HasValue && FollowUpDateValue.Value.Year < 1900)
            {
                return "تاريخ المتابعة غير صحيح.";
            }

            return null;
        }

        /// <summary>
        /// Runs only when the flag is clear, and sets the flag while it writes. The stage and
        /// submission-date assignments below therefore cannot call back into this method.
        /// </summary>
        private void SyncStageWithStatus()
        {
            if (_suppressWorkflowSync)
            {
                return;
            }

            _suppressWorkflowSync = true;

            try
            {
                var parsedStatus = ParseStatus(SelectedStatusValue);
                // Stage is always replaced by the one mapped from status, so a stage chosen by
                // hand does not survive a status change.
                SelectedStageValue = MapStageFromStatus(parsedStatus).ToString();

                // Submitted, processing, waiting and closed statuses all imply the transaction was
                // submitted. An empty submission date becomes today, and a date already entered is
                // kept.
                if (parsedStatus is GovernmentTransactionStatus.Submitted or
                    GovernmentTransactionStatus.UnderProcessing or
                    GovernmentTransactionStatus.WaitingForDocuments or
                    GovernmentTransactionStatus.WaitingForResponse ||
                    IsClosedStatus(parsedStatus))
                {
                    if (!SubmittedAtDateValue.HasValue)
                    {
                        SubmittedAtDateValue = DateTime.Today;
                    }
                }
            }
            finally
            {
                _suppressWorkflowSync = false;
            }
        }

        /// <summary>
        /// These properties are computed from workflow fields, so they get change notices whenever
        /// those fields change.
        /// </summary>
        private void OnWorkflowStateChanged()
        {
            OnPropertyChanged(nameof(ProgressValue));
            OnPropertyChanged(nameof(CurrentStageDisplay));
            OnPropertyChanged(nameof(CurrentStatusDisplay));
            OnPropertyChanged(nameof(FollowUpAlert));
            OnPropertyChanged(nameof(ClosureOutcomeDisplay));
        }

        /// <summary>
        /// Each option's Value is the enum member name, which the Parse methods read back during
        /// save. Labels come from the display helpers.
        /// </summary>
        private void InitializeOptions()
        {
            FillOptions(RequestTypeOptions, Enum.GetValues<GovernmentTransactionRequestType>().Select(x => new OptionItem
            {
                Value = x.ToString(),
                Label = GetRequestTypeDisplay(x)
            }));

            FillOptions(ChannelOptions, Enum.GetValues<GovernmentTransactionChannel>().Select(x => new OptionItem
            {
                Value = x.ToString(),
                Label = GetChannelDisplay(x)
            }));

            FillOptions(PriorityOptions, Enum.GetValues<GovernmentTransactionPriority>().Select(x => new OptionItem
            {
                Value = x.ToString(),
                Label = GetPriorityDisplay(x)
            }));

            FillOptions(StageOptions, Enum.GetValues<GovernmentTransactionStage>().Select(x => new OptionItem
            {
                Value = x.ToString(),
                Label = GetStageDisplay(x)
            }));

            FillOptions(StatusOptions, Enum.GetValues<GovernmentTransactionStatus>().Select(x => new OptionItem
            {
                Value = x.ToString(),
                Label = GetStatusDisplay(x)
            }));
        }

        /// <summary>
        /// Both collections are cleared and refilled in place, so bindings keep the same instances.
        /// </summary>
        private void ReloadStaticCatalogs()
        {
            Authorities.Clear();
            foreach (var authority in GovernmentAuthoritiesCatalog.GetAll())
            {
                Authorities.Add(authority);
            }

            ServicesCatalog.Clear();
            foreach (var service in GetServicesCatalog())
            {
                ServicesCatalog.Add(service);
            }
        }

        /// <summary>
        /// Refills the bound collection in place rather than replacing it, so existing bindings
        /// keep working.
        /// </summary>
        private static void FillOptions(ObservableCollection<OptionItem> target, System.Collections.Generic.IEnumerable<OptionItem> items)
        {
            target.Clear();
            foreach (var item in items)
            {
                target.Add(item);
            }
        }

        /// <summary>
        /// A non-positive id clears the selection. An id not found in Customers leaves the current
        /// selection unchanged.
        /// </summary>
        private void SetSelectedCustomer(int customerId)
        {
            if (customerId <= 0)
            {
                SelectedCustomer = null;
                return;
            }

            var customer = Customers.FirstOrDefault(x => x.Id == customerId);
            if (customer != null)
            {
                SelectedCustomer = customer;
            }
        }
    }
}
