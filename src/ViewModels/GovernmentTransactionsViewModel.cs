/*
 * Backs a WPF screen for government transactions: a paged, filtered list and an editor for one
 * transaction. Each filter setter restarts a 420 ms dispatcher timer, and its tick runs one
 * search, so a burst of edits leads to a single query. EnsureInitializedAsync must run before
 * anything else. It captures the current user, loads the lookups and runs the first search, and
 * RefreshAsync and ShowListAsync go through it. In the editor, the date text/value pairs and the
 * authority and service name/search-text/selected-item triples update each other. Each setter
 * compares before it assigns, so the chained setters stop after one round.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using IxreNor.Common;
using IxreNor.Entities;
using IxreNor.Infrastructure.Auth;
using IxreNor.Models;
using IxreNor.Services;

namespace IxreNor.ViewModels
{
    public sealed partial class GovernmentTransactionsViewModel : INotifyPropertyChanged, IDisposable
    {
        private readonly SemaphoreSlim _ops = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Restarted by every filter change through DebounceSearch, with its interval set to 420 ms
        /// in the constructor. A DispatcherTimer raises Tick on the UI thread, so the search it
        /// starts can touch bound collections directly.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _debounceTimer = new System.Windows.Threading.DispatcherTimer();

        private CancellationTokenSource _searchCts;
        private int _searchVersion;
        /// <summary>
        /// Captured once in EnsureInitializedAsync. Until then, CanCreateTransactions falls back to
        /// AuthService.GetCurrentUser on every read.
        /// </summary>
        private AuthContext _authCtx;

        private bool _isBusy;
        private bool _isDisposed;
        /// <summary>
        /// Set only after both the lookups and the first search succeed. After a failed
        /// initialization it stays false, so a later call tries again.
        /// </summary>
        private bool _didInitialize;
        /// <summary>
        /// Set while initialization is awaiting. It makes a second caller return at once instead of
        /// starting a parallel initialization.
        /// </summary>
        private bool _isInitializing;
        /// <summary>
        /// While true, DebounceSearch returns without touching the timer. ClearFilters uses this to
        /// reset many filters without scheduling a search for each one.
        /// </summary>
        private bool _suppressAutoSearch;
        private bool _suppressWorkflowSync;

        /// <summary>
        /// Shared by HasNextPage and PageInfo, so the paging buttons and the page label always use
        /// the same page size.
        /// </summary>
        private const int PageSize = 20;

        public event PropertyChangedEventHandler PropertyChanged;

        #region Search State

        private int _page = 1;

        public ObservableCollection<GovernmentTransactionListItem> Items { get; } = new ObservableCollection<GovernmentTransactionListItem>();

        private int _selectedTabIndex;
        /// <summary>
        /// Switches between the list (0) and the editor (1), as set by ReturnToList and
        /// OpenNewTransaction.
        /// </summary>
        public int SelectedTabIndex
        {
            get => _selectedTabIndex;
            set => Set(ref _selectedTabIndex, value);
        }

        private GovernmentTransactionListItem _selectedItem;
        public GovernmentTransactionListItem SelectedItem
        {
            get => _selectedItem;
            set
            {
                // The derived flags and the command states are refreshed only when Set reports
                // that the selection actually changed.
                if (Set(ref _selectedItem, value))
                {
                    OnPropertyChanged(nameof(CanOpenSelected));
                    OnPropertyChanged(nameof(CanDeleteSelected));
                    TryInvalidateCommands();
                }
            }
        }

        /// <summary>
        /// An item with an Id of zero or less cannot be opened, even when it is selected.
        /// </summary>
        public bool CanOpenSelected => SelectedItem != null && SelectedItem.Id > 0;
        public bool CanDeleteSelected => SelectedItem != null && SelectedItem.CanDelete;

        /// <summary>
        /// The private setter clamps any value of zero or less to 1. For example, assigning 0 or -3
        /// stores 1, so the page index never goes below the first page.
        /// </summary>
        public int Page
        {
            get => _page;
            private set
            {
                if (value <= 0) value = 1;
                if (Set(ref _page, value))
                {
                    OnPropertyChanged(nameof(PageInfo));
                    OnPropertyChanged(nameof(CanPrevPage));
                    OnPropertyChanged(nameof(CanNextPage));
                }
            }
        }

        private int _totalCount;
        public int TotalCount
        {
            get => _totalCount;
            private set
            {
                // PageInfo, HasNextPage and the two Can*Page flags are computed from TotalCount,
                // so each of them is re-raised here.
                if (Set(ref _totalCount, value))
                {
                    OnPropertyChanged(nameof(PageInfo));
                    OnPropertyChanged(nameof(HasNextPage));
                    OnPropertyChanged(nameof(CanPrevPage));
                    OnPropertyChanged(nameof(CanNextPage));
                }
            }
        }

        /// <summary>
        /// True while records lie beyond the current page. For Page 2 and TotalCount 45, 40 &lt; 45
        /// gives true and a page 3 exists. With TotalCount 40, 40 &lt; 40 is false.
        /// </summary>
        public bool HasNextPage => Page * PageSize < TotalCount;
        /// <summary>
        /// Both paging flags include !IsBusy, so paging is disabled while an operation runs. The
        /// IsBusy setter re-raises them for that reason.
        /// </summary>
        public bool CanPrevPage => !IsBusy && Page > 1;
        public bool CanNextPage => !IsBusy && HasNextPage;

        public string PageInfo
        {
            get
            {
                // Casting to double avoids integer truncation: 45 / 20 as integers gives 2, while
                // Ceiling(2.25) gives 3. A count of zero or less shows one page instead of "of 0".
                var totalPages = TotalCount <= 0 ? 1 : (int)Math.Ceiling(TotalCount / (double)PageSize);
                return $"صفحة {Page} من {totalPages} - الإجمالي {TotalCount}";
            }
        }

        /// <summary>
        /// Every Can* flag depends on IsBusy. The setter re-raises all of them and invalidates the
        /// commands, so buttons grey out and come back in step with the busy state.
        /// </summary>
        public bool IsBusy
        {
            get => _isBusy;
            private set
            {
                if (Set(ref _isBusy, value))
                {
                    OnPropertyChanged(nameof(CanPrevPage));
                    OnPropertyChanged(nameof(CanNextPage));
                    OnPropertyChanged(nameof(CanCreateTransactions));
                    OnPropertyChanged(nameof(CanOpenSelected));
                    OnPropertyChanged(nameof(CanDeleteSelected));
                    OnPropertyChanged(nameof(CanSaveCurrent));
                    OnPropertyChanged(nameof(CanChangeSelectedCustomer));
                    TryInvalidateCommands();
                }
            }
        }

        /// <summary>
        /// The checks run in a fixed order, and the first match decides. Busy or no user denies.
        /// Admin-like or team-like allows, even for someone who is also an associate or co-lawyer.
        /// Associate or co-lawyer then denies before the primary-lawyer and lawyer check, so a user
        /// flagged both IsCoLawyer and IsLawyer is refused.
        /// </summary>
        public bool CanCreateTransactions
        {
            get
            {
                if (IsBusy)
                {
                    return false;
                }

                // Before initialization has captured _authCtx, the current user is looked up on
                // each read instead.
                var ctx = _authCtx ?? AuthService.GetCurrentUser();
                if (ctx == null)
                {
                    return false;
                }

                if (IsAdminLike(ctx))
                {
                    return true;
                }

                if (IsTeamLike(ctx))
                {
                    return true;
                }

                if (ctx.IsAssociateLawyer || ctx.IsCoLawyer)
                {
                    return false;
                }

                if (ctx.IsPrimaryLawyer || ctx.IsLawyer)
                {
                    return true;
                }

                // The last rule passes these permission names to ctx.HasAny, and its result
                // decides for users who matched no role rule above.
                return ctx.HasAny(
                    "GovernmentTransactions.Create",
                    "GovernmentTransactions.Manage",
                    "LegalTransactions.Government.Create",
                    "LegalTransactions.Government.Manage");
            }
        }

        private string _query;
        public string Query
        {
            get => _query;
            set
            {
                if (Set(ref _query, value))
                {
                    // Every filter setter below follows this pattern. A real change restarts the
                    // debounce countdown instead of searching at once, so typing several
                    // characters produces one search.
                    DebounceSearch();
                }
            }
        }

        private string _transactionNumberFilter;
        public string TransactionNumberFilter
        {
            get => _transactionNumberFilter;
            set
            {
                if (Set(ref _transactionNumberFilter, value))
                {
                    DebounceSearch();
                }
            }
        }

        private string _customerCodeFilter;
        public string CustomerCodeFilter
        {
            get => _customerCodeFilter;
            set
            {
                if (Set(ref _customerCodeFilter, value))
                {
                    DebounceSearch();
                }
            }
        }

        private string _customerNameFilter;
        public string CustomerNameFilter
        {
            get => _customerNameFilter;
            set
            {
                if (Set(ref _customerNameFilter, value))
                {
                    DebounceSearch();
                }
            }
        }

        private string _authorityFilter;
        public string AuthorityFilter
        {
            get => _authorityFilter;
            set
            {
                if (Set(ref _authorityFilter, value))
                {
                    DebounceSearch();
                }
            }
        }

        private string _selectedStatusFilter;
        public string SelectedStatusFilter
        {
            get => _selectedStatusFilter;
            set
            {
                if (Set(ref _selectedStatusFilter, value))
                {
                    DebounceSearch();
                }
            }
        }

        private string _selectedStageFilter;
        public string SelectedStageFilter
        {
            get => _selectedStageFilter;
            set
            {
                if (Set(ref _selectedStageFilter, value))
                {
                    DebounceSearch();
                }
            }
        }

        private int? _selectedAssignedUserFilterId;
        public int? SelectedAssignedUserFilterId
        {
            get => _selectedAssignedUserFilterId;
            set
            {
                if (Set(ref _selectedAssignedUserFilterId, value))
                {
                    DebounceSearch();
                }
            }
        }

        /// <summary>
        /// Both date-range filters are kept exactly as typed. No parsing or validation happens in
        /// these setters.
        /// </summary>
        private string _transactionDateFromText;
        public string TransactionDateFromText
        {
            get => _transactionDateFromText;
            set
            {
                if (Set(ref _transactionDateFromText, value))
                {
                    DebounceSearch();
                }
            }
        }

        private string _transactionDateToText;
        public string TransactionDateToText
        {
            get => _transactionDateToText;
            set
            {
                if (Set(ref _transactionDateToText, value))
                {
                    DebounceSearch();
                }
            }
        }

        /// <summary>
        /// Defaults to true, and ClearFilters restores true instead of false, so a cleared filter
        /// set still lists only active transactions.
        /// </summary>
        private bool _showOnlyActive = true;
        public bool ShowOnlyActive
        {
            get => _showOnlyActive;
            set
            {
                if (Set(ref _showOnlyActive, value))
                {
                    DebounceSearch();
                }
            }
        }

        private bool _showOnlyOverdue;
        public bool ShowOnlyOverdue
        {
            get => _showOnlyOverdue;
            set
            {
                if (Set(ref _showOnlyOverdue, value))
                {
                    DebounceSearch();
                }
            }
        }

        /// <summary>
        /// All commands are assigned once in the constructor. Their get-only properties keep the
        /// same instances for the bindings.
        /// </summary>
        public ICommand SearchCommand { get; }
        public ICommand ClearFiltersCommand { get; }
        public ICommand RefreshCommand { get; }
        public ICommand PrevPageCommand { get; }
        public ICommand NextPageCommand { get; }
        public ICommand NewTransactionCommand { get; }
        public ICommand OpenTransactionCommand { get; }
        public ICommand EditTransactionCommand { get; }
        public ICommand DeleteTransactionCommand { get; }
        public ICommand SaveTransactionCommand { get; }
        public ICommand BackToListCommand { get; }

        #endregion

        #region Editor State

        private bool _isEditMode;
        public bool IsEditMode
        {
            get => _isEditMode;
            private set
            {
                // EditorTitle, CanSaveCurrent and CanChangeSelectedCustomer depend on the mode, so
                // all three are re-raised and commands re-queried on a change.
                if (Set(ref _isEditMode, value))
                {
                    OnPropertyChanged(nameof(EditorTitle));
                    OnPropertyChanged(nameof(CanSaveCurrent));
                    OnPropertyChanged(nameof(CanChangeSelectedCustomer));
                    TryInvalidateCommands();
                }
            }
        }

        private int? _editingTransactionId;
        public int? EditingTransactionId
        {
            get => _editingTransactionId;
            // Ids of zero or less are stored as null. For example, 0 becomes null and 15 stays 15,
            // so a non-null value always means a positive Id.
            private set => Set(ref _editingTransactionId, value.HasValue && value.Value > 0 ? value : null);
        }

        public string EditorTitle => IsEditMode ? "إضافة / تعديل معاملة حكومية" : "إضافة معاملة حكومية";

        private string _saveStatusMessage;
        public string SaveStatusMessage
        {
            get => _saveStatusMessage;
            set => Set(ref _saveStatusMessage, value);
        }

        #endregion

        #region Editor Fields

        private CustomerLookupItem _selectedCustomer;
        public CustomerLookupItem SelectedCustomer
        {
            get => _selectedCustomer;
            set
            {
                // ApplySelectedCustomer runs only when the selection really changes. Reassigning
                // the same customer does not re-apply it.
                if (Set(ref _selectedCustomer, value))
                {
                    ApplySelectedCustomer(value);
                }
            }
        }

        private string _customerLookupText = string.Empty;
        public string CustomerLookupText
        {
            get => _customerLookupText;
            set
            {
                // Unlike the list filters, this refilters the customer lookup on every change,
                // with no debounce.
                if (Set(ref _customerLookupText, value))
                {
                    FilterCustomers(value);
                }
            }
        }

        private string _primaryLawyerDisplay = string.Empty;
        public string PrimaryLawyerDisplay
        {
            get => _primaryLawyerDisplay;
            private set => Set(ref _primaryLawyerDisplay, value);
        }

        private string _coLawyersDisplay = string.Empty;
        public string CoLawyersDisplay
        {
            get => _coLawyersDisplay;
            private set => Set(ref _coLawyersDisplay, value);
        }

        private string _transactionNumber = string.Empty;
        public string TransactionNumber
        {
            get => _transactionNumber;
            // The private setter means the transaction number can only be assigned from inside the
            // view model, never typed through a binding.
            private set => Set(ref _transactionNumber, value);
        }

        private string _externalReferenceNumber;
        public string ExternalReferenceNumber
        {
            get => _externalReferenceNumber;
            set => Set(ref _externalReferenceNumber, value);
        }

        private string _authorityName;
        public string AuthorityName
        {
            get => _authorityName;
            set
            {
                // This property, AuthoritySearchText and SelectedAuthorityItem mirror each other.
                // Each assignment is guarded by an ordinal comparison, so the mutual setter calls
                // stop once the values agree instead of recursing.
                if (Set(ref _authorityName, value))
                {
                    // A null name becomes an empty search text, so the search box never holds null
                    // because of this path.
                    var normalized = value ?? string.Empty;
                    if (!string.Equals(AuthoritySearchText, normalized, StringComparison.Ordinal))
                    {
                        AuthoritySearchText = normalized;
                    }

                    // A blank or whitespace-only name clears the selected item instead of
                    // selecting a blank entry. For example, "  " gives search text "  " and a null
                    // selection.
                    var normalizedSelectedItem = string.IsNullOrWhiteSpace(value) ? null : value;
                    if (!string.Equals(SelectedAuthorityItem, normalizedSelectedItem, StringComparison.Ordinal))
                    {
                        SelectedAuthorityItem = normalizedSelectedItem;
                    }
                }
            }
        }

        private string _serviceName;
        public string ServiceName
        {
            get => _serviceName;
            set
            {
                if (Set(ref _serviceName, value))
                {
                    var normalized = value ?? string.Empty;
                    if (!string.Equals(ServiceSearchText, normalized, StringComparison.Ordinal))
                    {
                        ServiceSearchText = normalized;
                    }

                    var normalizedSelectedItem = string.IsNullOrWhiteSpace(value) ? null : value;
                    if (!string.Equals(SelectedServiceItem, normalizedSelectedItem, StringComparison.Ordinal))
                    {
                        SelectedServiceItem = normalizedSelectedItem;
                    }
                }
            }
        }

        private string _selectedAuthorityItem;
        public string SelectedAuthorityItem
        {
            get => _selectedAuthorityItem;
            set
            {
                if (Set(ref _selectedAuthorityItem, value))
                {
                    // The picked item goes through NormalizeText before it is compared, and any
                    // difference is written back into AuthorityName. That setter then syncs the
                    // search text and re-checks this property, where the equal value ends the
                    // loop.
                    var normalized = NormalizeText(value);
                    if (!string.Equals(_authorityName, normalized, StringComparison.Ordinal))
                    {
                        AuthorityName = normalized;
                    }
                    else
                    {
                        // When the name already matches, the search text can still differ, for
                        // example after typing part of a value and then picking it. This branch
                        // still shows the picked value in the search box.
                        var normalizedText = normalized ?? string.Empty;
                        if (!string.Equals(AuthoritySearchText, normalizedText, StringComparison.Ordinal))
                        {
                            AuthoritySearchText = normalizedText;
                        }
                    }
                }
            }
        }

        private string _selectedServiceItem;
        public string SelectedServiceItem
        {
            get => _selectedServiceItem;
            set
            {
                // Mirrors SelectedAuthorityItem for services: it normalizes, writes back to
                // ServiceName if that differs, and otherwise only refreshes the search text.
                if (Set(ref _selectedServiceItem, value))
                {
                    var normalized = NormalizeText(value);
                    if (!string.Equals(_serviceName, normalized, StringComparison.Ordinal))
                    {
                        ServiceName = normalized;
                    }
                    else
                    {
                        var normalizedText = normalized ?? string.Empty;
                        if (!string.Equals(ServiceSearchText, normalizedText, StringComparison.Ordinal))
                        {
                            ServiceSearchText = normalizedText;
                        }
                    }
                }
            }
        }

        private string _authoritySearchText;
        public string AuthoritySearchText
        {
            get => _authoritySearchText;
            set
            {
                if (Set(ref _authoritySearchText, value))
                {
                    // Each change refilters the authority list. Because AuthorityName and
                    // SelectedAuthorityItem push into this property, choosing an item also
                    // refilters.
                    FilterAuthorities(value);
                }
            }
        }

        private string _serviceSearchText;
        public string ServiceSearchText
        {
            get => _serviceSearchText;
            set
            {
                if (Set(ref _serviceSearchText, value))
                {
                    FilterServices(value);
                }
            }
        }

        private string _selectedRequestTypeValue;
        public string SelectedRequestTypeValue
        {
            get => _selectedRequestTypeValue;
            set => Set(ref _selectedRequestTypeValue, value);
        }

        private string _selectedChannelValue;
        public string SelectedChannelValue
        {
            get => _selectedChannelValue;
            set => Set(ref _selectedChannelValue, value);
        }

        private string _selectedPriorityValue;
        public string SelectedPriorityValue
        {
            get => _selectedPriorityValue;
            set => Set(ref _selectedPriorityValue, value);
        }

        private string _selectedStageValue;
        public string SelectedStageValue
        {
            get => _selectedStageValue;
            set
            {
                if (Set(ref _selectedStageValue, value))
                {
                    // Stage changes go through OnWorkflowStateChanged so the workflow-dependent
                    // state follows the new stage.
                    OnWorkflowStateChanged();
                }
            }
        }

        private string _selectedStatusValue;
        public string SelectedStatusValue
        {
            get => _selectedStatusValue;
            set
            {
                if (Set(ref _selectedStatusValue, value))
                {
                    // SyncStageWithStatus runs before OnWorkflowStateChanged. Any stage change it
                    // makes is therefore in place when the workflow state is recomputed.
                    SyncStageWithStatus();
                    OnWorkflowStateChanged();
                }
            }
        }

        private int? _selectedAssignedUserId;
        public int? SelectedAssignedUserId
        {
            get => _selectedAssignedUserId;
            set => Set(ref _selectedAssignedUserId, value);
        }

        /// <summary>
        /// New transactions default to today. The matching text field below starts with the same
        /// date, so both halves agree from construction.
        /// </summary>
        private DateTime? _transactionDateValue = DateTime.Today;
        public DateTime? TransactionDateValue
        {
            get => _transactionDateValue;
            set
            {
                if (Set(ref _transactionDateValue, value))
                {
                    // After a value change, the paired text field is rewritten by reference and
                    // its property name raised. The text setter hands parsed input back through
                    // the value setter, and Set's equality check ends that round trip.
                    SyncDateTextFromValue(ref _transactionDateText, value, nameof(TransactionDateText));
                }
            }
        }

        private string _transactionDateText = ToDateText(DateTime.Today);
        public string TransactionDateText
        {
            get => _transactionDateText;
            set => SetDateText(ref _transactionDateText, value, parsed => TransactionDateValue = parsed);
        }

        private DateTime? _submittedAtDateValue;
        public DateTime? SubmittedAtDateValue
        {
            get => _submittedAtDateValue;
            set
            {
                if (Set(ref _submittedAtDateValue, value))
                {
                    SyncDateTextFromValue(ref _submittedAtDateText, value, nameof(SubmittedAtDateText));
                    // Unlike the transaction date, the submission and follow-up dates also feed
                    // OnWorkflowStateChanged.
                    OnWorkflowStateChanged();
                }
            }
        }

        private string _submittedAtDateText;
        public string SubmittedAtDateText
        {
            get => _submittedAtDateText;
            set => SetDateText(ref _submittedAtDateText, value, parsed => SubmittedAtDateValue = parsed);
        }

        private DateTime? _followUpDateValue;
        public DateTime? FollowUpDateValue
        {
            get => _followUpDateValue;
            set
            {
                if (Set(ref _followUpDateValue, value))
                {
                    SyncDateTextFromValue(ref _followUpDateText, value, nameof(FollowUpDateText));
                    OnWorkflowStateChanged();
                }
            }
        }

        private string _followUpDateText;
        public string FollowUpDateText
        {
            get => _followUpDateText;
            set => SetDateText(ref _followUpDateText, value, parsed => FollowUpDateValue = parsed);
        }

        private string _description;
        public string Description
        {
            get => _description;
            set => Set(ref _description, value);
        }

        private string _notes;
        public string Notes
        {
            get => _notes;
            set => Set(ref _notes, value);
        }

        /// <summary>
        /// Saving an existing transaction needs only a non-busy state. A new one also needs
        /// CanCreateTransactions, which is false while busy anyway.
        /// </summary>
        public bool CanSaveCurrent => !IsBusy && (IsEditMode || CanCreateTransactions);
        /// <summary>
        /// The customer can be changed only while creating. An existing transaction keeps its
        /// customer in the editor.
        /// </summary>
        public bool CanChangeSelectedCustomer => !IsBusy && !IsEditMode;

        #endregion

        #region Progress

        public double ProgressValue
        {
            get
            {
                // Stages map to 20, 40, 60, 80 and 100. Any value that ParseStage does not map to
                // a listed stage falls into the default arm and shows 20, the same as
                // Registration.
                var stage = ParseStage(SelectedStageValue);
                return stage switch
                {
                    GovernmentTransactionStage.Registration => 20,
                    GovernmentTransactionStage.Preparation => 40,
                    GovernmentTransactionStage.Submission => 60,
                    GovernmentTransactionStage.FollowUp => 80,
                    GovernmentTransactionStage.Closure => 100,
                    _ => 20
                };
            }
        }

        public string CurrentStageDisplay => GetStageDisplay(ParseStage(SelectedStageValue));
        public string CurrentStatusDisplay => GetStatusDisplay(ParseStatus(SelectedStatusValue));

        public string ClosureOutcomeDisplay
        {
            get
            {
                var status = ParseStatus(SelectedStatusValue);
                // Only Completed, Rejected and Cancelled report a final outcome. Every other
                // status shows the "still in follow-up" text.
                return status switch
                {
                    GovernmentTransactionStatus.Completed => "النتيجة: منجزة",
                    GovernmentTransactionStatus.Rejected => "النتيجة: مرفوضة",
                    GovernmentTransactionStatus.Cancelled => "النتيجة: ملغاة",
                    _ => "النتيجة: قيد المتابعة"
                };
            }
        }

        public string FollowUpAlert
        {
            get
            {
                var status = ParseStatus(SelectedStatusValue);
                // A closed status is checked first, so a closed transaction with a past follow-up
                // date shows as closed instead of overdue.
                if (IsClosedStatus(status))
                {
                    return "المعاملة مقفلة";
                }

                if (!FollowUpDateValue.HasValue)
                {
                    return "لا يوجد تاريخ متابعة محدد";
                }

                // Both sides are whole dates, so the time of day does not shift the count. With
                // today the 10th: the 7th gives -3, "overdue 3 days"; the 11th gives 1,
                // "tomorrow"; the 15th gives 5.
                var days = (FollowUpDateValue.Value.Date - DateTime.Today).Days;
                if (days < 0)
                {
                    return $"المعاملة متأخرة منذ {Math.Abs(days)} يوم";
                }

                if (days == 0)
                {
                    return "المتابعة اليوم";
                }

                if (days == 1)
                {
                    return "المتابعة غدًا";
                }

                return $"المتابعة بعد {days} أيام";
            }
        }

        #endregion

        #region Collections

        /// <summary>
        /// All collections are get-only and created once, so bindings always hold the same
        /// instances. Their contents can only be changed in place.
        /// </summary>
        public ObservableCollection<CustomerLookupItem> Customers { get; } = new ObservableCollection<CustomerLookupItem>();
        public ObservableCollection<CustomerLookupItem> FilteredCustomers { get; } = new ObservableCollection<CustomerLookupItem>();
        public ObservableCollection<UserLookupItem> Users { get; } = new ObservableCollection<UserLookupItem>();
        public ObservableCollection<string> Authorities { get; } = new ObservableCollection<string>();
        public ObservableCollection<string> FilteredAuthorities { get; } = new ObservableCollection<string>();
        public ObservableCollection<string> ServicesCatalog { get; } = new ObservableCollection<string>();
        public ObservableCollection<string> FilteredServicesCatalog { get; } = new ObservableCollection<string>();

        public ObservableCollection<OptionItem> RequestTypeOptions { get; } = new ObservableCollection<OptionItem>();
        public ObservableCollection<OptionItem> ChannelOptions { get; } = new ObservableCollection<OptionItem>();
        public ObservableCollection<OptionItem> PriorityOptions { get; } = new ObservableCollection<OptionItem>();
        public ObservableCollection<OptionItem> StageOptions { get; } = new ObservableCollection<OptionItem>();
        public ObservableCollection<OptionItem> StatusOptions { get; } = new ObservableCollection<OptionItem>();
        public ObservableCollection<HistoryItem> HistoryItems { get; } = new ObservableCollection<HistoryItem>();

        #endregion

        #region Constructor

        public GovernmentTransactionsViewModel()
        {
            // The constructor only prepares options, editor state, commands, the timer and event
            // subscriptions. No data is loaded until EnsureInitializedAsync is called.
            InitializeOptions();
            ResetEditor();

            // A manual search always goes back to page 1. The returned task is discarded, so the
            // command returns at once.
            SearchCommand = new RelayCommand(_ => { _ = RunSearchAsync(resetToFirstPage: true); });
            ClearFiltersCommand = new RelayCommand(_ => ClearFilters());
            RefreshCommand = new RelayCommand(_ => { _ = RefreshAsync(); }, _ => !IsBusy);
            PrevPageCommand = new RelayCommand(_ =>
            {
                // Page is changed before the search, and the search is told not to reset the page.
                if (Page > 1)
                {
                    Page--;
                    _ = RunSearchAsync(resetToFirstPage: false);
                }
            }, _ => CanPrevPage);

            // The guard repeats HasNextPage, so running the command directly, without CanExecute,
            // still cannot step past the last page.
            NextPageCommand = new RelayCommand(_ =>
            {
                if (HasNextPage)
                {
                    Page++;
                    _ = RunSearchAsync(resetToFirstPage: false);
                }
            }, _ => CanNextPage);

            NewTransactionCommand = new RelayCommand(_ => OpenNewTransaction(), _ => CanCreateTransactions && !IsBusy);
            // Both commands take the list item as the command parameter and test that same item in
            // CanExecute, so row buttons can act on rows other than SelectedItem.
            OpenTransactionCommand = new RelayCommand(async p => await OpenTransactionAsync(p as GovernmentTransactionListItem, false), p => CanOpenTransaction(p as GovernmentTransactionListItem));
            EditTransactionCommand = new RelayCommand(async p => await OpenTransactionAsync(p as GovernmentTransactionListItem, false), p => CanOpenTransaction(p as GovernmentTransactionListItem));
            DeleteTransactionCommand = new RelayCommand(async p => await DeleteTransactionAsync(p as GovernmentTransactionListItem), p => CanDeleteTransaction(p as GovernmentTransactionListItem));
            SaveTransactionCommand = new RelayCommand(async _ => await SaveAsync(), _ => CanSaveCurrent);
            BackToListCommand = new RelayCommand(_ => BackToList());

            // Each filter change pushes the search 420 ms past the latest edit.
            _debounceTimer.Interval = TimeSpan.FromMilliseconds(420);
            _debounceTimer.Tick += DebounceTimer_Tick;

            // These are static events. While subscribed, they keep this instance reachable and
            // call its handlers.
            AuthService.CurrentUserChanged += OnCurrentUserChanged;
            AppEvents.CustomersChanged += OnCustomersChanged;
            AppEvents.UsersChanged += OnUsersChanged;
            AppEvents.GovernmentTransactionsChanged += OnGovernmentTransactionsChanged;
            AppEvents.CustomerCreated += OnCustomerCreated;
        }

        #endregion

        #region Lifecycle

        public async Task EnsureInitializedAsync()
        {
            // A second caller during initialization returns at once without waiting. Code after
            // its await can therefore run before the lookups and the first search have finished.
            if (_didInitialize || _isInitializing || _isDisposed)
            {
                return;
            }

            _isInitializing = true;
            try
            {
                // The user is captured here and reused by CanCreateTransactions from now on.
                _authCtx = AuthService.GetCurrentUser();

                // Lookups load before the first search. Null means there is no selected customer
                // to keep.
                await RefreshLookupsAsync(null);
                await RunSearchAsync(resetToFirstPage: true);

                // Reached only when both awaits succeed. Any exception skips it, so initialization
                // can be retried.
                _didInitialize = true;
            }
            catch (Exception ex)
            {
                // Failures show a status line and a warning dialog instead of propagating to the
                // caller.
                SaveStatusMessage = "تعذر تهيئة شاشة المعاملات الحكومية";
                MessageBox.Show(ex.Message, "المعاملات الحكومية", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                // Cleared on every path, so one failure does not block later attempts.
                _isInitializing = false;
            }
        }

        /// <summary>
        /// async void is required by the Tick handler signature. Stopping first makes the timer
        /// fire once per burst of edits instead of repeating every 420 ms.
        /// </summary>
        private async void DebounceTimer_Tick(object sender, EventArgs e)
        {
            _debounceTimer.Stop();
            // The debounced search keeps the current page instead of returning to page 1.
            await RunSearchAsync(resetToFirstPage: false);
        }

        private async Task RefreshAsync()
        {
            // Before initialization, a refresh delegates to EnsureInitializedAsync, which already
            // loads lookups and searches. The early return avoids a second load.
            if (!_didInitialize)
            {
                await EnsureInitializedAsync();
                return;
            }

            // The selected customer's Id is passed so the reload can take it into account, and the
            // list then returns to page 1.
            await RefreshLookupsAsync(SelectedCustomer?.Id);
            await RunSearchAsync(resetToFirstPage: true);
        }

        private void DebounceSearch()
        {
            if (_suppressAutoSearch)
            {
                return;
            }

            // Stopping and starting restarts the countdown. For example, keystrokes 200 ms apart
            // keep pushing it back, and the search runs 420 ms after the last one.
            _debounceTimer.Stop();
            _debounceTimer.Start();
        }

        private void ClearFilters()
        {
            // Suppression is lifted in finally, so an exception during the resets cannot leave
            // auto-search switched off.
            _suppressAutoSearch = true;
            try
            {
                Query = null;
                TransactionNumberFilter = null;
                CustomerCodeFilter = null;
                CustomerNameFilter = null;
                AuthorityFilter = null;
                SelectedStatusFilter = null;
                SelectedStageFilter = null;
                SelectedAssignedUserFilterId = null;
                TransactionDateFromText = null;
                TransactionDateToText = null;
                ShowOnlyActive = true;
                ShowOnlyOverdue = false;
                // Page is reset directly here, because suppression blocks the search that the
                // filter setters would otherwise schedule.
                Page = 1;
            }
            finally
            {
                _suppressAutoSearch = false;
            }

            // A single search runs after all resets, instead of one per cleared filter.
            _ = RunSearchAsync(resetToFirstPage: true);
        }

        #endregion

        #region Tabs and Editor

        private void OpenNewTransaction()
        {
            // The editor is cleared before switching tabs, so the editor tab never shows the
            // previous transaction's fields.
            ResetEditor();
            SelectedTabIndex = 1;
            SaveStatusMessage = "إضافة معاملة حكومية جديدة";
        }

        private void BackToList()
        {
            ReturnToList(true);
        }

        /// <summary>
        /// When statusMessage is omitted it defaults to null, which clears any earlier save message
        /// on return.
        /// </summary>
        private void ReturnToList(bool resetEditor, string statusMessage = null)
        {
            if (resetEditor)
            {
                ResetEditor();
            }

            SelectedTabIndex = 0;
            SaveStatusMessage = statusMessage;
        }

        public async Task ShowListAsync(bool forceRefresh = false)
        {
            // Initialization comes first. If it runs here with forceRefresh set, it has already
            // searched, so the list is searched twice.
            await EnsureInitializedAsync();
            SelectedTabIndex = 0;

            if (forceRefresh)
            {
                await RunSearchAsync(resetToFirstPage: true);
            }
        }

        #endregion
    }
}
