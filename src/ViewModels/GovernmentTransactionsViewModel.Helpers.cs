/*
 * Helper logic for the government-transactions view model: it keeps the assigned lawyer and a
 * previewed transaction number in step with the selected customer, filters the lookup lists behind
 * the pickers, limits customer queries by the caller's role, converts between date text and date
 * values, and maps enum values to Arabic labels. Selecting a customer runs ApplySelectedCustomer,
 * which starts an unawaited preview query. That query writes TransactionNumber only if the same
 * customer is still selected when it finishes. App-wide event handlers do nothing before
 * initialization or after Dispose, swallow their exceptions, and are unhooked by Dispose, which
 * also cancels any pending search.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using Microsoft.EntityFrameworkCore;
using System.Windows.Input;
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
        /// Copies the customer's lawyer names into the display fields, possibly replaces the
        /// assignee, and in create mode refreshes the number preview. A null customer clears both
        /// display fields and leaves the assignee unchanged.
        /// </summary>
        private void ApplySelectedCustomer(CustomerLookupItem? customer)
        {
            PrimaryLawyerDisplay = customer?.PrimaryLawyerName ?? string.Empty;
            CoLawyersDisplay = customer?.CoLawyersNames ?? string.Empty;

            // The assignee is replaced when creating, or when the current assignee is missing or
            // non-positive. Example: in create mode with assignee 7 and primary lawyer 12, the
            // assignee becomes 12. In edit mode with assignee 7, it stays 7.
            if (customer != null && (SelectedAssignedUserId is null || SelectedAssignedUserId <= 0 || !IsEditMode))
            {
                // A primary lawyer id of zero or less becomes null, so an invalid id is never
                // selected.
                SelectedAssignedUserId = customer.PrimaryLawyerUserId is > 0
                    ? customer.PrimaryLawyerUserId
                    : null;
            }

            // The task is discarded, so nothing waits for it; the preview method catches its own
            // query failures.
            if (!IsEditMode)
                _ = RefreshTransactionNumberPreviewAsync(customer);
        }

        /// <summary>
        /// The next number is the highest CustomerSequence for the customer plus one. Example:
        /// stored sequences 1, 2 and 5 give max 5, so the preview is sequence 6, shown as
        /// "GT-&lt;code&gt;-6". A customer with no transactions gets sequence 1.
        /// </summary>
        private async Task RefreshTransactionNumberPreviewAsync(CustomerLookupItem? customer)
        {
            if (_isDisposed || IsEditMode) return;

            if (customer == null || customer.Id <= 0)
            {
                TransactionNumber = string.Empty;
                return;
            }

            try
            {
                using var db = AppDbContextFactory.CreateDbContext();

                // Projecting to int? makes MaxAsync return null on an empty set instead of
                // throwing.
                var lastSequence = await db.GovernmentTransactions
                    .AsNoTracking()
                    .Where(g => g.CustomerId == customer.Id)
                    .Select(g => (int?)g.CustomerSequence)
                    .MaxAsync();

                var nextSequence = (lastSequence ?? 0) + 1;

                // This re-check runs after the await. If the user picked another customer or
                // entered edit mode during the query, the result is dropped instead of overwriting
                // the newer state.
                if (SelectedCustomer?.Id == customer.Id && !IsEditMode)
                    TransactionNumber = BuildTransactionNumber(customer.Code, nextSequence);
            }
            catch
            {
                // On any query failure the preview falls back to sequence 1, again only for the
                // customer that is still selected.
                if (SelectedCustomer?.Id == customer.Id && !IsEditMode)
                    TransactionNumber = BuildTransactionNumber(customer.Code, 1);
            }
        }

        /// <summary>
        /// Rebuilds FilteredCustomers from Customers. Matching is a case-insensitive substring test
        /// on code, name or display text. Blank search text keeps every customer, and only the
        /// first 100 in source order are shown.
        /// </summary>
        private void FilterCustomers(string? searchText)
        {
            FilteredCustomers.Clear();

            IEnumerable<CustomerLookupItem> filtered = Customers.AsEnumerable();
            var text = searchText?.Trim();

            if (!string.IsNullOrWhiteSpace(text))
            {
                filtered = filtered.Where(x =>
                    (x.Code?.Contains(text, StringComparison.OrdinalIgnoreCase) ?? false) ||
                    (x.Name?.Contains(text, StringComparison.OrdinalIgnoreCase) ?? false) ||
                    (x.Display?.Contains(text, StringComparison.OrdinalIgnoreCase) ?? false));
            }

            foreach (var item in filtered.Take(100))
                FilteredCustomers.Add(item);
        }

        /// <summary>
        /// Rebuilds FilteredAuthorities and puts the current free-text AuthorityName first if it is
        /// not already listed, so a typed value stays selectable. Example: AuthorityName " X " is
        /// trimmed to "X" and inserted at index 0. If the search text does not match "X", it is
        /// filtered out again. At most 120 items are shown.
        /// </summary>
        private void FilterAuthorities(string? searchText)
        {
            FilteredAuthorities.Clear();

            // A copy is taken so the insert never changes Authorities itself.
            var source = Authorities.ToList();
            var currentValue = NormalizeText(AuthorityName);

            if (!string.IsNullOrWhiteSpace(currentValue) &&
                !source.Any(x => string.Equals(x, currentValue, StringComparison.OrdinalIgnoreCase)))
            {
                source.Insert(0, currentValue);
            }

            IEnumerable<string> filtered = source;
            var text = searchText?.Trim();

            if (!string.IsNullOrWhiteSpace(text))
            {
                filtered = source.Where(x => x.Contains(text, StringComparison.OrdinalIgnoreCase));
            }

            foreach (var item in filtered.Take(120))
                FilteredAuthorities.Add(item);
        }

        /// <summary>
        /// Works like the authority filter over ServicesCatalog, with the current ServiceName put
        /// first when it is absent, and a cap of 80 items.
        /// </summary>
        private void FilterServices(string? searchText)
        {
            FilteredServicesCatalog.Clear();

            var source = ServicesCatalog.ToList();
            var currentValue = NormalizeText(ServiceName);

            if (!string.IsNullOrWhiteSpace(currentValue) &&
                !source.Any(x => string.Equals(x, currentValue, StringComparison.OrdinalIgnoreCase)))
            {
                source.Insert(0, currentValue);
            }

            IEnumerable<string> filtered = source;
            var text = searchText?.Trim();

            if (!string.IsNullOrWhiteSpace(text))
            {
                filtered = source.Where(x => x.Contains(text, StringComparison.OrdinalIgnoreCase));
            }

            foreach (var item in filtered.Take(80))
                FilteredServicesCatalog.Add(item);
        }

        /// <summary>
        /// Returns a composable query that EF Core translates to SQL, so the role limits apply on
        /// the server. Admin-like callers see everything. Team-like callers see customers whose
        /// primary lawyer, creator or any co-lawyer is themselves or a team member. Everyone else
        /// sees only customers tied to themselves in one of those three ways.
        /// </summary>
        private static IQueryable<Customer> BuildAccessibleCustomersQuery(AppDbContext db, AuthContext ctx)
        {
            var query = db.Customers.AsQueryable();

            // An unknown or non-positive user gets an always-empty query rather than null, so
            // callers can still chain onto it.
            if (ctx == null || ctx.UserId <= 0)
                return query.Where(_ => false);

            if (IsAdminLike(ctx))
                return query;

            var userId = ctx.UserId;
            // A null team list becomes empty, and the caller is always added; the set removes
            // duplicates. EF Core translates Contains over this local set into a SQL membership
            // test.
            var ownerIds = new HashSet<int>(ctx.MyTeamMemberIds ?? Array.Empty<int>()) { userId };

            if (IsTeamLike(ctx))
            {
                return query.Where(c =>
                    (c.PrimaryLawyerUserId.HasValue && ownerIds.Contains(c.PrimaryLawyerUserId.Value)) ||
                    ownerIds.Contains(c.CreatedByUserId) ||
                    c.CoLawyers.Any(cl => ownerIds.Contains(cl.UserId)));
            }

            return query.Where(c =>
                (c.PrimaryLawyerUserId == userId) ||
                (c.CreatedByUserId == userId) ||
                c.CoLawyers.Any(cl => cl.UserId == userId));
        }

        /// <summary>
        /// Any one of the system, admin or edit-all flags grants unrestricted access.
        /// </summary>
        private static bool IsAdminLike(AuthContext? ctx)
        {
            if (ctx == null) return false;
            return ctx.IsSystem || ctx.IsAdmin || ctx.CanEditAll;
        }

        /// <summary>
        /// Team-like means the team-lead flag or any of several role-name spellings, each checked
        /// through HasRole.
        /// </summary>
        private static bool IsTeamLike(AuthContext? ctx)
        {
            if (ctx == null) return false;
            return ctx.IsTeamLead ||
                   ctx.HasRole("Team.Manager") ||
                   ctx.HasRole("team_manager") ||
                   ctx.HasRole("TeamManager") ||
                   ctx.HasRole("manager");
        }

        /// <summary>
        /// Admin-like and team-like callers get true for any customer, whatever its owners. Other
        /// callers get true only as the primary lawyer or the creator; co-lawyer status alone is
        /// not enough here.
        /// </summary>
        private static bool CanDeleteByCustomerOwnership(AuthContext? ctx, int? primaryLawyerUserId, int createdByUserId)
        {
            if (ctx == null) return false;

            if (IsAdminLike(ctx)) return true;
            if (IsTeamLike(ctx)) return true;

            return (primaryLawyerUserId.HasValue && primaryLawyerUserId.Value == ctx.UserId) ||
                   (createdByUserId == ctx.UserId);
        }

        /// <summary>
        /// Example: code " AB 12 " becomes "AB12", and sequence 3 gives "GT-AB12-3". A blank code
        /// gives "GT-CUSTOMER-&lt;n&gt;". Only space characters are removed; other whitespace
        /// inside the code stays.
        /// </summary>
        private static string BuildTransactionNumber(string customerCode, int sequence)
        {
            var safeCode = string.IsNullOrWhiteSpace(customerCode)
                ? "CUSTOMER"
                : customerCode.Trim().Replace(" ", string.Empty);

            return $"GT-{safeCode}-{sequence}";
        }

        /// <summary>
        /// Queues a history row on the context without saving, so the caller's SaveChanges must
        /// follow. The row is linked through the navigation property, so EF Core fills the foreign
        /// key on save even when the transaction itself is new and has no id yet. The timestamp is
        /// UTC.
        /// </summary>
        private static void AddHistory(
            AppDbContext db,
            GovernmentTransaction entity,
            string actionType,
            string description,
            string? previousValue,
            string? newValue,
            int? actorId)
        {
            db.GovernmentTransactionHistories.Add(new GovernmentTransactionHistory
            {
                GovernmentTransaction = entity,
                ActionType = actionType,
                Description = description,
                PreviousValue = previousValue,
                NewValue = newValue,
                ActionAt = DateTime.UtcNow,
                ActionByUserId = actorId
            });
        }

        /// <summary>
        /// Looks up the name in the already loaded Users list, with no database call. A null,
        /// non-positive or unknown id gives the unspecified label.
        /// </summary>
        private string ResolveUserName(int? userId)
        {
            if (!userId.HasValue || userId.Value <= 0)
                return "غير محدد";

            var user = Users.FirstOrDefault(x => x.Id == userId.Value);
            return user == null ? "غير محدد" : user.FullName;
        }

        /// <summary>
        /// Blank or whitespace text becomes null, so empty input is stored as no value rather than
        /// an empty string.
        /// </summary>
        private static string? NormalizeText(string? value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        /// <summary>
        /// Handles a text-bound date in one direction: normalize the text, stop if it is unchanged,
        /// raise the text change, then push the parsed date. Text that cannot be parsed is kept as
        /// typed, while the date value becomes null.
        /// </summary>
        private void SetDateText(ref string? field, string? value, Action<DateTime?> assignDateValue, [System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            var normalized = NormalizeText(value);
            if (EqualityComparer<string?>.Default.Equals(field, normalized))
                return;

            field = normalized;
            OnPropertyChanged(propertyName);
            assignDateValue(ParseDateText(normalized));
        }

        /// <summary>
        /// Handles the reverse direction, from date value to text. It never calls back into the
        /// date setter, so a value change cannot loop back through SetDateText.
        /// </summary>
        private void SyncDateTextFromValue(ref string? field, DateTime? value, string propertyName)
        {
            var normalized = ToDateText(value);
            if (EqualityComparer<string?>.Default.Equals(field, normalized))
                return;

            field = normalized;
            OnPropertyChanged(propertyName);
        }

        /// <summary>
        /// True only for non-blank text that fails to parse. Blank text counts as valid and simply
        /// means no date.
        /// </summary>
        private static bool HasInvalidDateText(string? value)
            => !string.IsNullOrWhiteSpace(value) && ParseDateText(value) is null;

        private static string? ToDateText(DateTime? value)
            => value?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        /// <summary>
        /// Tries the exact invariant "yyyy-MM-dd" form first. If that fails, a lenient parse runs,
        /// and .Date drops any time part, so text with a time still yields a date.
        /// </summary>
        private static DateTime? ParseDateText(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;

            if (DateTime.TryParseExact(
                value.Trim(),
                "yyyy-MM-dd",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var exact))
            {
                return exact.Date;
            }

            // This fallback uses the current thread culture, so which extra formats are accepted
            // depends on the machine's settings.
            if (DateTime.TryParse(value, out var parsed))
                return parsed.Date;

            return null;
        }

        /// <summary>
        /// Display uses slashes, while editable text uses dashes; a missing date shows the
        /// unspecified label.
        /// </summary>
        private static string FormatDateDisplay(DateTime? value)
            => value.HasValue ? value.Value.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture) : "غير محدد";

        /// <summary>
        /// Derives the stage from the status. Processing and both waiting statuses map to FollowUp,
        /// the three terminal statuses map to Closure, and unknown values map to Registration.
        /// </summary>
        private static GovernmentTransactionStage MapStageFromStatus(GovernmentTransactionStatus status)
        {
            return status switch
            {
                GovernmentTransactionStatus.Draft => GovernmentTransactionStage.Registration,
                GovernmentTransactionStatus.ReadyForSubmission => GovernmentTransactionStage.Preparation,
                GovernmentTransactionStatus.Submitted => GovernmentTransactionStage.Submission,
                GovernmentTransactionStatus.UnderProcessing => GovernmentTransactionStage.FollowUp,
                GovernmentTransactionStatus.WaitingForDocuments => GovernmentTransactionStage.FollowUp,
                GovernmentTransactionStatus.WaitingForResponse => GovernmentTransactionStage.FollowUp,
                GovernmentTransactionStatus.Completed => GovernmentTransactionStage.Closure,
                GovernmentTransactionStatus.Rejected => GovernmentTransactionStage.Closure,
                GovernmentTransactionStatus.Cancelled => GovernmentTransactionStage.Closure,
                _ => GovernmentTransactionStage.Registration
            };
        }

        /// <summary>
        /// Closed means exactly the three statuses that map to the Closure stage.
        /// </summary>
        private static bool IsClosedStatus(GovernmentTransactionStatus status)
        {
            return status is
                GovernmentTransactionStatus.Completed or
                GovernmentTransactionStatus.Rejected or
                GovernmentTransactionStatus.Cancelled;
        }

        /// <summary>
        /// Enum.TryParse matches member names case-sensitively and also accepts numeric strings,
        /// even undefined numbers. Null, blank or unmatched text falls back to Registration.
        /// </summary>
        private static GovernmentTransactionStage ParseStage(string? value)
            => Enum.TryParse<GovernmentTransactionStage>(value, out var parsed)
                ? parsed
                : GovernmentTransactionStage.Registration;

        /// <summary>
        /// Returns null instead of a default, so callers can tell an absent or unknown value from a
        /// real stage.
        /// </summary>
        private static GovernmentTransactionStage? ParseStageOrNull(string? value)
            => Enum.TryParse<GovernmentTransactionStage>(value, out var parsed)
                ? parsed
                : null;

        /// <summary>
        /// Unmatched status text falls back to Draft.
        /// </summary>
        private static GovernmentTransactionStatus ParseStatus(string? value)
            => Enum.TryParse<GovernmentTransactionStatus>(value, out var parsed)
                ? parsed
                : GovernmentTransactionStatus.Draft;

        /// <summary>
        /// Returns null on failure, like ParseStageOrNull.
        /// </summary>
        private static GovernmentTransactionStatus? ParseStatusOrNull(string? value)
            => Enum.TryParse<GovernmentTransactionStatus>(value, out var parsed)
                ? parsed
                : null;

        private static GovernmentTransactionRequestType ParseRequestType(string? value)
            => Enum.TryParse<GovernmentTransactionRequestType>(value, out var parsed)
                ? parsed
                : GovernmentTransactionRequestType.Submission;

        private static GovernmentTransactionChannel ParseChannel(string? value)
            => Enum.TryParse<GovernmentTransactionChannel>(value, out var parsed)
                ? parsed
                : GovernmentTransactionChannel.ElectronicPortal;

        private static GovernmentTransactionPriority ParsePriority(string? value)
            => Enum.TryParse<GovernmentTransactionPriority>(value, out var parsed)
                ? parsed
                : GovernmentTransactionPriority.Normal;

        /// <summary>
        /// Arabic label per stage; a value without a case falls back to its enum name.
        /// </summary>
        private static string GetStageDisplay(GovernmentTransactionStage value)
        {
            return value switch
            {
                GovernmentTransactionStage.Registration => "القيد",
                GovernmentTransactionStage.Preparation => "التجهيز",
                GovernmentTransactionStage.Submission => "التقديم",
                GovernmentTransactionStage.FollowUp => "المتابعة",
                GovernmentTransactionStage.Closure => "الإقفال",
                _ => value.ToString()
            };
        }

        private static string GetStatusDisplay(GovernmentTransactionStatus value)
        {
            return value switch
            {
                GovernmentTransactionStatus.Draft => "مسودة",
                GovernmentTransactionStatus.ReadyForSubmission => "جاهزة للتقديم",
                GovernmentTransactionStatus.Submitted => "تم التقديم",
                GovernmentTransactionStatus.UnderProcessing => "تحت الإجراء",
                GovernmentTransactionStatus.WaitingForDocuments => "بانتظار مستندات",
                GovernmentTransactionStatus.WaitingForResponse => "بانتظار رد",
                GovernmentTransactionStatus.Completed => "منجزة",
                GovernmentTransactionStatus.Rejected => "مرفوضة",
                GovernmentTransactionStatus.Cancelled => "ملغاة",
                _ => value.ToString()
            };
        }

        private static string GetRequestTypeDisplay(GovernmentTransactionRequestType value)
        {
            return value switch
            {
                GovernmentTransactionRequestType.Submission => "تقديم",
                GovernmentTransactionRequestType.Renewal => "تجديد",
                GovernmentTransactionRequestType.Amendment => "تعديل",
                GovernmentTransactionRequestType.Inquiry => "استعلام",
                GovernmentTransactionRequestType.FollowUp => "متابعة",
                GovernmentTransactionRequestType.Objection => "اعتراض",
                GovernmentTransactionRequestType.Appeal => "تظلم",
                GovernmentTransactionRequestType.Cancellation => "إلغاء",
                GovernmentTransactionRequestType.Closure => "إقفال",
                _ => value.ToString()
            };
        }

        private static string GetChannelDisplay(GovernmentTransactionChannel value)
        {
            return value switch
            {
                GovernmentTransactionChannel.ElectronicPortal => "بوابة إلكترونية",
                GovernmentTransactionChannel.InPerson => "حضوري",
                GovernmentTransactionChannel.Email => "بريد إلكتروني",
                GovernmentTransactionChannel.OfficialLetter => "خطاب رسمي",
                GovernmentTransactionChannel.IntegratedSystem => "تكامل مباشر",
                _ => value.ToString()
            };
        }

        private static string GetPriorityDisplay(GovernmentTransactionPriority value)
        {
            return value switch
            {
                GovernmentTransactionPriority.Normal => "عادية",
                GovernmentTransactionPriority.High => "عالية",
                GovernmentTransactionPriority.Urgent => "عاجلة",
                _ => value.ToString()
            };
        }

        /// <summary>
        /// These keys must match the actionType strings passed to AddHistory; any other key, or
        /// null, gets a generic action label.
        /// </summary>
        private static string GetHistoryActionDisplay(string? value)
        {
            return value switch
            {
                "Created" => "إنشاء",
                "Updated" => "تحديث",
                "StatusChanged" => "تغيير الحالة",
                "StageChanged" => "تغيير المرحلة",
                "AssignmentChanged" => "تغيير المسؤول",
                "FollowUpDateChanged" => "تحديث المتابعة",
                "SubmittedAtChanged" => "تحديث التقديم",
                "Archived" => "أرشفة",
                _ => "إجراء"
            };
        }

        /// <summary>
        /// A fixed list of service names, with a new array on each call.
        /// </summary>
        private static IReadOnlyList<string> GetServicesCatalog()
        {
            return new[]
            {
                "إصدار ترخيص",
                "تجديد ترخيص",
                "تعديل بيانات",
                "تحديث سجل",
                "رفع اعتراض",
                "رفع تظلم",
                "استعلام",
                "متابعة طلب",
                "إصدار شهادة",
                "إصدار خطاب",
                "توثيق عقد",
                "تسجيل منشأة",
                "إلغاء خدمة",
                "إقفال ملف",
                "إضافة نشاط",
                "نقل ملكية",
                "استكمال نواقص",
                "اعتماد مستند",
                "فتح ملف حكومي",
                "طلب موافقة"
            };
        }

        /// <summary>
        /// Stores the new auth context, then updates CanCreateTransactions and command states
        /// before any await, so the UI reflects the user at once. The first call runs
        /// initialization; later calls refresh. Exceptions are swallowed because an unhandled
        /// exception in an async void method would be rethrown on the dispatcher.
        /// </summary>
        private async void OnCurrentUserChanged(AuthContext ctx)
        {
            _authCtx = ctx;

            OnPropertyChanged(nameof(CanCreateTransactions));
            TryInvalidateCommands();

            try
            {
                if (!_didInitialize)
                {
                    await EnsureInitializedAsync();
                    return;
                }

                await RefreshAsync();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Lookups are reloaded before the search, keeping the current customer id, so search
        /// results bind against fresh lookup lists.
        /// </summary>
        private async void OnCustomersChanged()
        {
            if (_isDisposed || !_didInitialize) return;

            try
            {
                await RefreshLookupsAsync(SelectedCustomer?.Id);
                await RunSearchAsync(true);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Only delegates to OnCustomersChanged; the completed-task await just satisfies the async
        /// signature.
        /// </summary>
        private async void OnCustomerCreated(CustomerCreatedEvent _)
        {
            OnCustomersChanged();
            await Task.CompletedTask;
        }

        /// <summary>
        /// User changes affect lookups only, so no new search is run.
        /// </summary>
        private async void OnUsersChanged()
        {
            if (_isDisposed || !_didInitialize) return;

            try
            {
                await RefreshLookupsAsync(SelectedCustomer?.Id);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reruns the search; the true argument is passed to RunSearchAsync unchanged.
        /// </summary>
        private async void OnGovernmentTransactionsChanged()
        {
            if (_isDisposed || !_didInitialize) return;

            try
            {
                await RunSearchAsync(true);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns whether the value changed, so callers can chain side effects only on a real
        /// change.
        /// </summary>
        private bool Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;

            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        /// <summary>
        /// Asks WPF to re-evaluate CanExecute on all commands; any exception is ignored.
        /// </summary>
        private static void TryInvalidateCommands()
        {
            try
            {
                CommandManager.InvalidateRequerySuggested();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Dispose is idempotent. It stops the debounce timer and detaches its handler, cancels any
        /// pending search, and unsubscribes from the static events, whose publishers would
        /// otherwise keep this instance alive.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed) return;
            _isDisposed = true;

            _debounceTimer.Stop();
            _debounceTimer.Tick -= DebounceTimer_Tick;

            // The field is cleared before Cancel, so any code reading _searchCts afterwards sees
            // null rather than a cancelled source.
            var cts = _searchCts;
            _searchCts = null;

            cts?.Cancel();

            AuthService.CurrentUserChanged -= OnCurrentUserChanged;
            AppEvents.CustomersChanged -= OnCustomersChanged;
            AppEvents.UsersChanged -= OnUsersChanged;
            AppEvents.GovernmentTransactionsChanged -= OnGovernmentTransactionsChanged;
            AppEvents.CustomerCreated -= OnCustomerCreated;

            _ops.Dispose();
        }

        public sealed class OptionItem
        {
            public string Value { get; set; } = string.Empty;
            public string Label { get; set; } = string.Empty;
        }

        public sealed class UserLookupItem
        {
            public int Id { get; set; }
            public string FullName { get; set; } = string.Empty;
        }

        public sealed class CustomerLookupItem
        {
            public int Id { get; set; }
            public string Code { get; set; } = string.Empty;
            public string Name { get; set; } = string.Empty;
            public string PrimaryLawyerName { get; set; } = string.Empty;
            public int? PrimaryLawyerUserId { get; set; }
            public int CreatedByUserId { get; set; }
            public string? CoLawyersNames { get; set; }

            /// <summary>
            /// Example: code "C7" and name "N" give "C7 - N"; a blank code shows the name alone.
            /// </summary>
            public string Display =>
                string.IsNullOrWhiteSpace(Code) ? Name : $"{Code} - {Name}";
        }

        public sealed class HistoryItem
        {
            public string ActionAtDisplay { get; set; } = string.Empty;
            public string ActionTypeDisplay { get; set; } = string.Empty;
            public string ActorName { get; set; } = string.Empty;
            public string Description { get; set; } = string.Empty;
        }
    }
}
