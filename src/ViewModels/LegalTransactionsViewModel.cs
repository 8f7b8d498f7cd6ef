/*
 * Backs the cases screen with filters, paging, role checks and export. Every filter setter
 * restarts a 420 ms DispatcherTimer, and its tick runs RunSearchAsync. RunSearchAsync cancels the
 * older search, takes the shared _ops semaphore, asks LegalTransactionsService for one page,
 * precomputes per-row permissions and refills Items. Permission checks read AuthContext through
 * reflection and keep per-case results in two locked dictionaries. Those dictionaries are rebuilt
 * for each page and cleared when the signed-in user changes. Delete and PDF export also take _ops,
 * so none of them overlaps a search.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Collections;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using IxreNor.Common;
using IxreNor.Infrastructure;
using IxreNor.Infrastructure.Auth;
using IxreNor.Models;
using IxreNor.Services;
using Microsoft.Win32;
using IxreNor.Helpers.Export;
using IxreNor.Entities;


namespace IxreNor.ViewModels
{

	public sealed class LegalTransactionsViewModel : INotifyPropertyChanged
	{
		// -------------------- Auth / User --------------------

		/// <summary>
		/// UserId of the currently logged-in user (0 if not logged-in).
		/// </summary>
		public int CurrentUserId => AuthService.GetCurrentUserIdOrZero();

		private readonly AuthService _auth;

		/// <summary>
		/// Snapshot of the signed-in user used by every permission check; when still null, checks
		/// fall back to AuthService.GetCurrentUser() on each call.
		/// </summary>
		private AuthContext? _authCtx;
		public AuthContext? AuthContext => _authCtx;
		/// <summary>
		/// Both flags only ever go from false to true, so InitializeAuthAsync runs its body and its
		/// initial search at most once per instance.
		/// </summary>
		private bool _didInitializeAuth;
		private bool _didRunInitialSearch;
		private bool _canViewGovernmentTransactionsTab;
		public bool CanViewGovernmentTransactionsTab
		{
			get => _canViewGovernmentTransactionsTab;
			private set => Set(ref _canViewGovernmentTransactionsTab, value);
		}
		/// <summary>
		/// Recomputed on every read rather than stored, so it reflects the current user only when
		/// someone raises PropertyChanged for it (busy changes and RefreshAuthDependentState do).
		/// </summary>
		public bool CanAddCases
		{
			get
			{
				try
				{
					return !IsCasesBusy && (DetermineCanAddCases());
				}
				catch
				{
					return false;
				}
			}
		}
		/// <summary>
		/// Carries the case id to whoever hosts the edit form; exceptions thrown by subscribers are
		/// swallowed in RaiseOpenCaseForEditRequested.
		/// </summary>
		public event Action<int>? OpenCaseForEditRequested;

		private void RaiseOpenCaseForEditRequested(int caseId)
		{
			try { OpenCaseForEditRequested?.Invoke(caseId); }
			catch { }
		}

		// -------------------- UI (Outer + Inner Tabs) --------------------

		private int _innerSelectedTabIndex;
		public int InnerSelectedTabIndex
		{
			get => _innerSelectedTabIndex;
			set => Set(ref _innerSelectedTabIndex, value);
		}

		private int _casesSelectedTabIndex;
		public int CasesSelectedTabIndex
		{
			get => _casesSelectedTabIndex;
			set => Set(ref _casesSelectedTabIndex, value);
		}

		private bool _isCaseEditMode;
		public bool IsCaseEditMode
		{
			get => _isCaseEditMode;
			set => Set(ref _isCaseEditMode, value);
		}

		private int? _editCaseId;
		public int? EditCaseId
		{
			get => _editCaseId;
			set => Set(ref _editCaseId, value);
		}

		// -------------------- Cases Busy / Commands gating --------------------

		private bool _isCasesBusy;
		public bool IsCasesBusy
		{
			get => _isCasesBusy;
			set
			{
				// Set returns true only on a real change, so the dependent flags are re-raised
				// once per busy transition. Items is refilled while busy is true, so
				// CanExportCases picks up the new count when busy turns false.
				if (Set(ref _isCasesBusy, value))
				{
					OnPropertyChanged(nameof(CanPrevCasesPage));
					OnPropertyChanged(nameof(CanNextCasesPage));
					OnPropertyChanged(nameof(CanExportCases));
					OnPropertyChanged(nameof(CanRefreshCases));
					OnPropertyChanged(nameof(CanViewSelectedCase));
					OnPropertyChanged(nameof(CanAddCases));

					// RelayCommand CanExecute results are only re-queried when WPF is told to, so
					// buttons stay stale without this call.
					try { CommandManager.InvalidateRequerySuggested(); } catch { }
				}
			}
		}

		public bool CanPrevCasesPage => !IsCasesBusy && HasPrev;
		public bool CanNextCasesPage => !IsCasesBusy && HasNext;
		public bool CanExportCases => !IsCasesBusy && Items.Count > 0;
		public bool CanRefreshCases => !IsCasesBusy;
		/// <summary>
		/// Goes through the cached permission check; on a cache miss this can run database queries
		/// during binding evaluation.
		/// </summary>
		public bool CanViewSelectedCase => !IsCasesBusy && SelectedCase != null && DetermineCanViewOrEditCaseCached(SelectedCase);


		// -------------------- Aliases (Legacy / XAML compatibility) --------------------

		public ObservableCollection<LegalTransactionListItem> CasesItems => Items;

		private LegalTransactionListItem? _selectedItem;
		public LegalTransactionListItem? SelectedItem
		{
			get => _selectedItem;
			set
			{
				// A new selection changes whether View/Open can run, so the command state and
				// CanViewSelectedCase are refreshed only when the value actually changed.
				if (Set(ref _selectedItem, value))
				{
					try { CommandManager.InvalidateRequerySuggested(); }
					catch { }
					OnPropertyChanged(nameof(CanViewSelectedCase));
				}
			}
		}


		// Optional single-selection alias (kept for templates/commands that still bind SelectedCase)

		public LegalTransactionListItem? SelectedCase
		{
			get => SelectedItem;
			set => SelectedItem = value;
		}

		private string? _query;

		/// <summary>
		/// General text search. Setting it triggers a debounced search.
		/// </summary>


		public string? Query
		{
			get => _query;
			set
			{
				// CasesQuery is an alias over the same field, so it is raised too so that controls
				// bound to either name update.
				if (Set(ref _query, value))
				{
					OnPropertyChanged(nameof(CasesQuery));
					DebounceSearch();
				}
			}
		}

		private string? _customerCode;

		/// <summary>
		/// Customer code filter. Setting it triggers a debounced search.
		/// </summary>


		public string? CustomerCode
		{
			get => _customerCode;
			set
			{
				if (Set(ref _customerCode, value))
				{
					OnPropertyChanged(nameof(CaseCustomerCode));
					DebounceSearch();
				}
			}
		}

		private int? _selectedLawyerId;
		public int? SelectedLawyerId
		{
			get => _selectedLawyerId;
			set
			{
				if (Set(ref _selectedLawyerId, value)) DebounceSearch();
			}
		}

		private string? _selectedStatus;

		/// <summary>
		/// Case status filter (e.g., Draft/Open/Closed).
		/// </summary>
		public string? SelectedStatus
		{
			get => _selectedStatus;
			set
			{
				if (Set(ref _selectedStatus, value))
				{
					OnPropertyChanged(nameof(SelectedCaseStatus));
					DebounceSearch();
				}
			}
		}

		private string? _selectedCaseType;
		public string? SelectedCaseType
		{
			get => _selectedCaseType;
			set { if (Set(ref _selectedCaseType, value)) DebounceSearch(); }
		}

		private string? _selectedCourtType;
		public string? SelectedCourtType
		{
			get => _selectedCourtType;
			set { if (Set(ref _selectedCourtType, value)) DebounceSearch(); }
		}

		private string? _startDateFromText;

		/// <summary>
		/// Start date (from) filter as text (nullable). Setting triggers search (debounced).
		/// </summary>


		public string? StartDateFromText
		{
			get => _startDateFromText;
			set
			{
				if (Set(ref _startDateFromText, value))
				{
					OnPropertyChanged(nameof(CaseOpenDateFromText));
					DebounceSearch();
				}
			}
		}

		private string? _startDateToText;

		/// <summary>
		/// Start date (to) filter as text (nullable). Setting triggers search (debounced).
		/// </summary>


		public string? StartDateToText
		{
			get => _startDateToText;
			set
			{
				if (Set(ref _startDateToText, value))
				{
					OnPropertyChanged(nameof(CaseOpenDateToText));
					DebounceSearch();
				}
			}
		}

		private bool? _showOnlyActiveCases;
		public bool? ShowOnlyActiveCases
		{
			get => _showOnlyActiveCases;
			set
			{
				if (Set(ref _showOnlyActiveCases, value))
					DebounceSearch();
			}
		}

		// -------------------- Cases Filters (UI Bindings) --------------------

		/// <summary>
		/// Alias for General Query (Cases tab filter box).
		/// </summary>
		public string? CasesQuery
		{
			get => Query;
			set => Query = value;
		}

		private string? _caseNumber;

		/// <summary>
		/// Case number filter (Cases tab). Setting triggers debounced search.
		/// </summary>


		public string? CaseNumber
		{
			get => _caseNumber;
			set
			{
				if (Set(ref _caseNumber, value))
					DebounceSearch();
			}
		}

		/// <summary>
		/// Alias for CustomerCode (Cases tab filter box).
		/// </summary>
		public string? CaseCustomerCode
		{
			get => CustomerCode;
			set => CustomerCode = value;
		}

		private string? _caseCustomerName;

		/// <summary>
		/// Customer name filter (Cases tab). Setting triggers debounced search.
		/// </summary>


		public string? CaseCustomerName
		{
			get => _caseCustomerName;
			set
			{
				if (Set(ref _caseCustomerName, value))
					DebounceSearch();
			}
		}

		private string? _courtName;

		/// <summary>
		/// Court name filter (Cases tab). Setting triggers debounced search.
		/// </summary>


		public string? CourtName
		{
			get => _courtName;
			set
			{
				if (Set(ref _courtName, value))
					DebounceSearch();
			}
		}
		/// <summary>
		/// Kept empty by this class; only bindings read it.
		/// </summary>
		public ObservableCollection<string> CaseTypes { get; } = new();
		public ObservableCollection<string> CourtTypes { get; } = new();

		/// <summary>
		/// Alias collection for statuses (Cases tab).
		/// </summary>
		public ObservableCollection<string> CaseStatuses => Statuses;

		/// <summary>
		/// Alias for SelectedStatus (Cases tab).
		/// </summary>
		public string? SelectedCaseStatus
		{
			get => SelectedStatus;
			set => SelectedStatus = value;
		}

		/// <summary>
		/// Alias for StartDateFromText (if template names it case-open date).
		/// </summary>
		public string? CaseOpenDateFromText
		{
			get => StartDateFromText;
			set => StartDateFromText = value;
		}

		/// <summary>
		/// Alias for StartDateToText (if template names it case-open date).
		/// </summary>
		public string? CaseOpenDateToText
		{
			get => StartDateToText;
			set => StartDateToText = value;
		}
		private int _totalCount;


		/// <summary>
		/// UpdatePager runs even when Set reports no change, so the pager text is always
		/// re-announced after a page assignment.
		/// </summary>
		public int Page
		{
			get => _page;
			set
			{
				Set(ref _page, value);
				UpdatePager();
			}
		}

		public int TotalCount
		{
			get => _totalCount;
			private set
			{
				Set(ref _totalCount, value);
				UpdatePager();
			}
		}

		public bool HasPrev => Page > 1;
		/// <summary>
		/// Example: Page 2, PageSize 20, TotalCount 45 gives 40 &lt; 45, so there is a next page;
		/// on Page 3, 60 &lt; 45 is false.
		/// </summary>
		public bool HasNext => (Page * PageSize) < TotalCount;

		/// <summary>
		/// The page count is a ceiling division: (45 + 20 - 1) / 20 = 3 pages for 45 records at 20
		/// per page.
		/// </summary>
		public string PageInfo => $"الصفحة {Page} / {((TotalCount + PageSize - 1) / PageSize)} — السجلات: {TotalCount}";

		/// <summary>
		/// Alias for pager info (Cases tab).
		/// </summary>
		public string CasesPageInfo => PageInfo;
		public ICommand SearchCasesCommand { get; }
		public ICommand ClearCasesFiltersCommand { get; }
		public ICommand RefreshCasesCommand { get; }
		public ICommand PrevCasesPageCommand { get; }
		public ICommand NextCasesPageCommand { get; }
		public ICommand ExportCasesCommand { get; }
		public ICommand ViewSelectedCaseCommand { get; }

		/// <summary>
		/// Alias kept for any older templates that bind OpenSelectedCaseCommand.
		/// </summary>
		public ICommand OpenSelectedCaseCommand { get; }
		public ICommand NewCaseCommand { get; }
		public ICommand EditCaseCommand { get; }

		public ICommand DeleteCaseCommand { get; }
		public ICommand CopyCaseNumberCommand { get; }
		public ICommand ExportCustomerPdfCommand { get; }
		public ICommand BackToCasesListCommand { get; }

		/// <summary>
		/// Until InitializeAuthAsync or a user change replaces it, services are built with a null
		/// auth context; each call creates a fresh service and DbContext.
		/// </summary>
		private Func<LegalTransactionsService> _serviceFactory = () => new LegalTransactionsService(AppDbContextFactory.CreateDbContext(), null);
		/// <summary>
		/// A single-slot semaphore shared by search, delete and export, so at most one of them
		/// touches the database or Items at a time.
		/// </summary>
		private readonly SemaphoreSlim _ops = new(1, 1);
		public ObservableCollection<UserLiteDto> Lawyers { get; } = new();
		/// <summary>
		/// Fixed status values offered in the filter; the chosen string is passed unchanged as
		/// SearchRequest.Status.
		/// </summary>
		public ObservableCollection<string> Statuses { get; } = new(new[] { "جديد", "ساري", "مغلق", "ملغي" });
		public ObservableCollection<CustomerLite> Customers { get; } = new();
		public ObservableCollection<LegalTransactionListItem> Items { get; } = new();

		private int _page = 1;
		public int PageSize { get; set; } = 20;

		private readonly System.Windows.Threading.DispatcherTimer _debounceTimer = new();
		/// <summary>
		/// Token source of the newest search; RunSearchAsync swaps it out and cancels the older
		/// one, and clears it only if it still owns it.
		/// </summary>
		private CancellationTokenSource? _searchCts;
		/// <summary>
		/// Incremented atomically per search; a result is applied only while its number is still
		/// the latest.
		/// </summary>
		private int _searchSequence;

		// Cache to prevent repeated per-row DB queries while rendering the Cases DataGrid.
		private readonly System.Collections.Generic.Dictionary<int, bool> _caseAccessCache = new();
		private readonly object _caseAccessLock = new();
		/// <summary>
		/// Per-case delete permission, guarded by its own lock; unlike the access cache it stores
		/// both true and false entries.
		/// </summary>
		private readonly System.Collections.Generic.Dictionary<int, bool> _caseDeleteCache = new();
		private readonly object _caseDeleteLock = new();

		public LegalTransactionsViewModel()
		{
			_auth = new AuthService();
			try
			{
				// The event is static, so removing before adding keeps this instance from being
				// registered twice.
				AuthService.CurrentUserChanged -= AuthService_CurrentUserChanged;
				AuthService.CurrentUserChanged += AuthService_CurrentUserChanged;
			}
			catch { }

			SearchCasesCommand = new RelayCommand(_ => _ = RunSearchAsync(force: true));
			ClearCasesFiltersCommand = new RelayCommand(_ => ClearFilters());
			RefreshCasesCommand = new RelayCommand(_ => _ = RunSearchAsync(force: true), _ => CanRefreshCases);

			// The page number changes first, so the search that follows requests the new page.
			PrevCasesPageCommand = new RelayCommand(_ => { Page--; _ = RunSearchAsync(); }, _ => CanPrevCasesPage);
			NextCasesPageCommand = new RelayCommand(_ => { Page++; _ = RunSearchAsync(); }, _ => CanNextCasesPage);

			ExportCasesCommand = new RelayCommand(async _ => await ExportPdfListAsync(), _ => CanExportCases);
			BackToCasesListCommand = new RelayCommand(_ => BackToCasesList());

			// The row comes from the command parameter, falling back to the current selection. Ids
			// must be positive and pass the cached view/edit check before the edit tab (index 1)
			// is shown and the host is asked to open the case.
			ViewSelectedCaseCommand = new RelayCommand(p =>
			{
				try
				{
					var row = (p as LegalTransactionListItem) ?? SelectedCase;
					if (row != null && row.Id > 0 && DetermineCanViewOrEditCaseCached(row))
					{
						SelectedCase = row;
						IsCaseEditMode = true;
						EditCaseId = row.Id;
						CasesSelectedTabIndex = 1;
						RaiseOpenCaseForEditRequested(row.Id);
					}
				}
				catch { }
			}, _ => CanViewSelectedCase);


			OpenSelectedCaseCommand = new RelayCommand(p =>
			{
				try
				{
					var row = (p as LegalTransactionListItem) ?? SelectedCase;
					if (row != null && row.Id > 0 && DetermineCanViewOrEditCaseCached(row))
					{
						SelectedCase = row;
						IsCaseEditMode = true;
						EditCaseId = row.Id;
						CasesSelectedTabIndex = 1;
						RaiseOpenCaseForEditRequested(row.Id);
					}
				}
				catch { }
			}, _ => CanViewSelectedCase);

			// The add check is reapplied here, so the command cannot run while busy or for a user
			// without add rights.
			NewCaseCommand = new RelayCommand(_ => OpenNewCase(), _ => !IsCasesBusy && DetermineCanAddCases());
			EditCaseCommand = new RelayCommand(r => EditCaseAsync(r as LegalTransactionListItem), r => r is LegalTransactionListItem x && DetermineCanViewOrEditCaseCached(x));
			// The cached check decides button state; DeleteCaseAsync repeats it and then re-checks
			// without the cache before deleting.
			DeleteCaseCommand = new RelayCommand(async r =>
			{
				try
				{
					await DeleteCaseAsync(r as LegalTransactionListItem);
				}
				catch (Exception ex)
				{
					MessageBox.Show("تعذر حذف القضية:\n" + ex.Message, "حذف قضية", MessageBoxButton.OK, MessageBoxImage.Error);
				}
			}, r => r is LegalTransactionListItem x && DetermineCanDeleteCaseCached(x));
			CopyCaseNumberCommand = new RelayCommand(r => CopyCaseNumber(r as LegalTransactionListItem), r => r is LegalTransactionListItem);
			ExportCustomerPdfCommand = new RelayCommand(async _ => await ExportPdfForCustomerAsync());


			// Each filter change restarts this interval, so typing fires one search 420 ms after
			// the last keystroke.
			_debounceTimer.Interval = TimeSpan.FromMilliseconds(420);
			_debounceTimer.Tick += async (_, __) =>
			{
				_debounceTimer.Stop();
				try { await RunSearchAsync(); }
				catch { }
			};
			// Load current user for permission checks (View vs Edit for non-admin users)
			
			  // fire-and-forget
			_ = InitializeAuthAsync();




		}

		/// <summary>
		/// Captures the current user, rebuilds the service factory with it and refreshes role-based
		/// flags before the first forced search. The view's Loaded handler also starts a search;
		/// whichever starts later supersedes the other through the sequence counter.
		/// </summary>
		private async Task InitializeAuthAsync()
		{
			if (_didInitializeAuth)
				return;

			_didInitializeAuth = true;
			_authCtx = AuthService.GetCurrentUser();
			_serviceFactory = () => new LegalTransactionsService(AppDbContextFactory.CreateDbContext(), _authCtx);
			RefreshAuthDependentState();
			// The lawyer filter's list comes from the service's lookups.
			try
			{
				var lookups = await _serviceFactory().GetLookupsAsync();
				Lawyers.Clear();
				foreach (var lawyer in lookups.Lawyers)
					Lawyers.Add(lawyer);
			}
			catch { }
			if (!_didRunInitialSearch)
			{
				_didRunInitialSearch = true;
				await RunSearchAsync(force: true);
			}
		}

		/// <summary>
		/// On a user switch, both permission caches are emptied, because entries were computed for
		/// the previous user. Role-dependent bindings are refreshed and a forced search reloads the
		/// list under the new user's scope.
		/// </summary>
		private void AuthService_CurrentUserChanged(AuthContext ctx)
		{
			try
			{
				_authCtx = ctx;
				_serviceFactory = () => new LegalTransactionsService(AppDbContextFactory.CreateDbContext(), _authCtx);

				try
				{
					lock (_caseAccessLock)
					{
						_caseAccessCache.Clear();
					}
				}
				catch { }

				try
				{
					lock (_caseDeleteLock)
					{
						_caseDeleteCache.Clear();
					}
				}
				catch { }
				// Invoke on UI Dispatcher (prevents cross-thread update crashes)
				try
				{
					// The event may be raised off the UI thread, so bound-property notifications
					// are marshalled to the dispatcher; if that throws they run on the calling
					// thread.
					System.Windows.Application.Current?.Dispatcher?.Invoke(() =>
					{
						RefreshAuthDependentState();
					});
				}
				catch
				{
					// Fallback in case Dispatcher isn't available for some reason
					RefreshAuthDependentState();
				}

				// Marks the initial search as done so a later InitializeAuthAsync does not repeat
				// it.
				_didRunInitialSearch = true;
				_ = RunSearchAsync(true);
			}
			catch { }
		}

		/// <summary>
		/// Re-raises every permission-sensitive property and assigns
		/// CanViewGovernmentTransactionsTab, which notifies only if its value changed.
		/// </summary>
		private void RefreshAuthDependentState()
		{
			try
			{

				OnPropertyChanged(nameof(AuthContext));
				OnPropertyChanged(nameof(CurrentUserId));
				OnPropertyChanged(nameof(CanAddCases));
				CanViewGovernmentTransactionsTab = DetermineCanViewGovernmentTransactionsTab();

				OnPropertyChanged(nameof(CanViewSelectedCase));
				OnPropertyChanged(nameof(CanPrevCasesPage));
				OnPropertyChanged(nameof(CanNextCasesPage));
				OnPropertyChanged(nameof(CanExportCases));
				OnPropertyChanged(nameof(CanRefreshCases));

				try { CommandManager.InvalidateRequerySuggested(); } catch { }
			}
			catch { }
		}

		/// <summary>
		/// Stop then Start restarts the countdown, so only the last change in a burst reaches the
		/// tick handler.
		/// </summary>
		private void DebounceSearch()
		{
			Page = 1;
			_debounceTimer.Stop();
			_debounceTimer.Start();
		}

		/// <summary>
		/// Trims each text filter and joins the non-blank ones with spaces. Example: Query " 12 ",
		/// CaseNumber null, CaseCustomerName "Ali", CourtName "" gives "12 Ali"; all blank gives
		/// null.
		/// </summary>
		private string? BuildEffectiveQuery()
		{
			// Supports both: top-level Query box + Cases fields (caseNumber/customerName/courtName).
			var parts = new System.Collections.Generic.List<string>();

			if (!string.IsNullOrWhiteSpace(Query))
				parts.Add(Query!.Trim());

			if (!string.IsNullOrWhiteSpace(CaseNumber))
				parts.Add(CaseNumber!.Trim());

			if (!string.IsNullOrWhiteSpace(CaseCustomerName))
				parts.Add(CaseCustomerName!.Trim());

			if (!string.IsNullOrWhiteSpace(CourtName))
				parts.Add(CourtName!.Trim());

			if (parts.Count == 0) return null;

			// simple join to keep service-agnostic behavior
			return string.Join(" ", parts.Where(x => !string.IsNullOrWhiteSpace(x)));
		}

		/// <summary>The date filters are typed as yyyy-MM-dd; other text leaves that end open.</summary>
		private static DateOnly? ParseDateOrNull(string? text)
		{
			if (string.IsNullOrWhiteSpace(text)) return null;
			return DateOnly.TryParseExact(text.Trim(), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
										  System.Globalization.DateTimeStyles.None, out var d) ? d : null;
		}

		/// <summary>
		/// Several calls may overlap. Each cancels the one before it, waits for _ops, and applies
		/// its page only if it is still the newest. The force argument does not change this path.
		/// </summary>
		public async Task RunSearchAsync(bool force = false)
		{
			// Stops a pending debounce tick so it does not start a second search right after this
			// one.
			_debounceTimer.Stop();

			// The new token source is published before the old one is cancelled, so a finishing
			// older search already sees it no longer owns _searchCts.
			var currentCts = new CancellationTokenSource();
			var currentSearchSequence = Interlocked.Increment(ref _searchSequence);
			var previousCts = _searchCts;
			_searchCts = currentCts;

			try { previousCts?.Cancel(); } catch { }
			try { previousCts?.Dispose(); } catch { }

			CancellationToken ct = currentCts.Token;
			var lockTaken = false;

			try
			{
				// Busy is raised before waiting on the semaphore, so paging and refresh buttons
				// disable while a search queues behind a delete or export.
				IsCasesBusy = true;
				await _ops.WaitAsync(ct);
				lockTaken = true;

				var req = new LegalTransactionsSearchRequest
				{
					Query = BuildEffectiveQuery(),
					CustomerCode = CustomerCode,
					LawyerId = SelectedLawyerId,
					Status = SelectedStatus,
					CaseType = SelectedCaseType,
					CourtType = SelectedCourtType,
					Page = Page,
					PageSize = PageSize,
					CanViewAll = DetermineCanViewAllCases(),
					ShowOnlyActiveCases = ShowOnlyActiveCases,
					StartDateFrom = ParseDateOrNull(StartDateFromText),
					StartDateTo = ParseDateOrNull(StartDateToText)
				};

				// The request carries CanViewAll only for admin-like users, so other users get a
				// page scoped by the service.
				var result = await _serviceFactory().SearchAsync(req, ct);
				ct.ThrowIfCancellationRequested();

				// A newer search started while this one awaited the service; its results win, so
				// this page is dropped untouched.
				if (currentSearchSequence != _searchSequence || !ReferenceEquals(_searchCts, currentCts))
					return;

				TotalCount = result.TotalCount;

				// Performance + correctness:
				// Precompute per-row permissions ONCE for the currently loaded page,
				// and avoid per-row DB hits inside DataGrid template bindings.
				try
				{
					// Fills the permission caches before the rows reach the grid, so row buttons
					// read cached values instead of querying per row.
					await PrecomputeCaseAccessForPageAsync(result.Items, ct);
				}
				catch (OperationCanceledException) when (ct.IsCancellationRequested)
				{
					return;
				}
				catch
				{
					// If permissions precompute fails, still show results.
				}

				// The precompute step swallows its own cancellation, so this check is what stops a
				// superseded search before Items is replaced.
				ct.ThrowIfCancellationRequested();

				if (currentSearchSequence != _searchSequence || !ReferenceEquals(_searchCts, currentCts))
					return;

				// The collection is refilled in place rather than replaced, because bindings hold
				// this same ObservableCollection instance.
				Items.Clear();
				foreach (var it in result.Items)
					Items.Add(it);

				OnPropertyChanged(nameof(CanViewSelectedCase));

				try { CommandManager.InvalidateRequerySuggested(); } catch { }
			}
			catch (OperationCanceledException) when (ct.IsCancellationRequested)
			{
				// ignore
			}
			finally
			{
				if (lockTaken)
				{
					try { _ops.Release(); }
					catch { }
				}
				// Only the search that still owns _searchCts clears busy. An older search
				// finishing late therefore never unlocks the UI while a newer one runs.
				if (ReferenceEquals(_searchCts, currentCts))
				{
					_searchCts = null;
					if (currentSearchSequence == _searchSequence)
					{
						IsCasesBusy = false;
					}
				}

				try { currentCts.Dispose(); }
				catch { }
			}
		}


		/// <summary>
		/// Each assignment that changes a value restarts the debounce timer, so clearing a dozen
		/// filters still yields a single search.
		/// </summary>
		private void ClearFilters()
		{
			Query = null;
			CustomerCode = null;
			SelectedLawyerId = null;
			SelectedStatus = null;
			SelectedCaseType = null;
			SelectedCourtType = null;
			StartDateFromText = null;
			StartDateToText = null;
			ShowOnlyActiveCases = null;

			// Case-specific
			CaseNumber = null;
			CaseCustomerName = null;
			CourtName = null;
		}


		/// <summary>
		/// Also raises the CasesPageInfo alias, which has no setter of its own to notify.
		/// </summary>
		private void UpdatePager()
		{
			OnPropertyChanged(nameof(HasPrev));
			OnPropertyChanged(nameof(HasNext));
			OnPropertyChanged(nameof(PageInfo));
			OnPropertyChanged(nameof(CasesPageInfo));
		}

		/// <summary>
		/// Clearing EditCaseId and edit mode before switching to tab 1 shows that tab as a blank
		/// new case.
		/// </summary>
		private void OpenNewCase()
		{
			IsCaseEditMode = false;
			EditCaseId = null;
			SelectedCase = null;
			CasesSelectedTabIndex = 1; // new
		}

		private void OpenDetails(LegalTransactionListItem? row)
		{
			if (row == null) return;

			SelectedCase = row;
		}
		/// <summary>
		/// A null row leaves edit mode. A row the user may not open shows a warning and changes
		/// nothing. Otherwise the screen enters edit mode for that id and raises
		/// OpenCaseForEditRequested when the id is positive.
		/// </summary>
		private async Task EditCaseAsync(LegalTransactionListItem? row)
		{
			if (row == null)
			{
				IsCaseEditMode = false;
				EditCaseId = null;
				return;
			}

			if (!DetermineCanViewOrEditCaseCached(row))
			{
				MessageBox.Show("ليس لديك صلاحية فتح/تعديل هذه القضية.",
					"صلاحيات", MessageBoxButton.OK, MessageBoxImage.Warning);
				return;
			}

			// Switch UI into edit mode (left list visible too)
			IsCaseEditMode = true;
			EditCaseId = row.Id;
			CasesSelectedTabIndex = 1; // edit

			try
			{
				if (row.Id > 0)
					RaiseOpenCaseForEditRequested(row.Id);
			}
			catch { }

			await Task.CompletedTask;
		}
		private void BackToCasesList()
		{
			CasesSelectedTabIndex = 0;
			SelectedCase = null;
			IsCaseEditMode = false;
			EditCaseId = null;
		}

		/// <summary>
		/// Flow: cached permission check, yes/no confirmation, then _ops is taken and permission is
		/// re-checked without the cache. Only then is the LegalCase entity removed. A case already
		/// gone is skipped silently.
		/// </summary>
		private async Task DeleteCaseAsync(LegalTransactionListItem? row)
		{
			if (row == null) return;

			// Enforce permission in the ViewModel (not just UI button visibility)
			if (!DetermineCanDeleteCaseCached(row))
			{
				MessageBox.Show(
					"ليس لديك صلاحية حذف هذه القضية.",
					"صلاحيات",
					MessageBoxButton.OK,
					MessageBoxImage.Warning);
				return;
			}

			if (MessageBox.Show("هل تريد حذف القضية المحددة؟", "حذف قضية", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
				return;

			// Waiting here without a token means a delete queues behind any running search or
			// export.
			await _ops.WaitAsync();
			try
			{
				using var db = AppDbContextFactory.CreateDbContext();

				// Bypasses the cache so a stale true entry cannot authorise the delete.
				if (!DetermineCanDeleteCase(row))
				{
					MessageBox.Show(
						"ليس لديك صلاحية حذف هذه القضية.",
						"صلاحيات",
						MessageBoxButton.OK,
						MessageBoxImage.Warning);
					return;
				}

				var entity = await db.Set<LegalCase>().FirstOrDefaultAsync(x => x.Id == row.Id);
				if (entity != null)
				{
					db.Remove(entity);
					await db.SaveChangesAsync();
				}


				// The deleted id's entries are evicted so a reused or re-listed id is recomputed.
				try
				{
					lock (_caseAccessLock)
					{
						if (_caseAccessCache.ContainsKey(row.Id))
							_caseAccessCache.Remove(row.Id);
					}
				}
				catch { }


				try
				{
					lock (_caseDeleteLock)
					{
						if (_caseDeleteCache.ContainsKey(row.Id))
							_caseDeleteCache.Remove(row.Id);
					}
				}
				catch { }
				// The refresh is started without awaiting; it queues on _ops and runs once the
				// finally block releases it.
				_ = RunSearchAsync(true);
			}
			finally
			{
				_ops.Release();
			}
		}

		/// <summary>
		/// A null CaseNumber copies an empty string.
		/// </summary>
		private void CopyCaseNumber(LegalTransactionListItem? row)
		{
			if (row == null) return;
			Clipboard.SetText(row.CaseNumber ?? "");
		}

		/// <summary>
		/// Exports exactly the rows currently shown, i.e. the current page after filters. Nothing
		/// happens if the list is empty or the dialog is cancelled.
		/// </summary>
		private async Task ExportPdfListAsync()
		{
			if (Items.Count == 0)
			{
				MessageBox.Show("لا توجد قضايا ظاهرة للتصدير.", "تصدير القضايا", MessageBoxButton.OK, MessageBoxImage.Information);
				return;
			}

			// The suggested file name uses local time, while the report itself receives UTC.
			var dlg = new SaveFileDialog
			{
				Title = "تصدير قائمة القضايا",
				Filter = "PDF (*.pdf)|*.pdf",
				FileName = $"LegalCases_{DateTime.Now:yyyyMMdd_HHmmss}.pdf",
				DefaultExt = ".pdf",
				AddExtension = true,
				OverwritePrompt = true
			};

			if (dlg.ShowDialog() != true)
				return;

			// Holding _ops keeps a search from clearing Items while the snapshot below is taken
			// and written.
			await _ops.WaitAsync();
			try
			{
				await ExportPdfHelper.ExportLegalTransactionsAsync(
					items: Items.ToList(),
					outputFilePath: dlg.FileName,
					exportedByUserDisplayName: GetExportedByDisplayName(),
					utcNow: DateTime.UtcNow,
					officeName: null,
					reportTitle: "تقرير القضايا",
					reportSubTitle: "قائمة القضايا الظاهرة حسب الفلاتر الحالية"
				);

				MessageBox.Show("تم تصدير القضايا بنجاح.\n\n" + dlg.FileName, "تصدير القضايا", MessageBoxButton.OK, MessageBoxImage.Information);
			}
			catch (Exception ex)
			{
				MessageBox.Show("تعذر تصدير القضايا:\n" + ex.Message, "تصدير القضايا", MessageBoxButton.OK, MessageBoxImage.Error);
			}
			finally
			{
				_ops.Release();
			}
		}

		private async Task ExportPdfForCustomerAsync()
		{
			
			await Task.CompletedTask;
		}




		/// <summary>
		/// Display name used in export footer/stamps. Uses AuthService when available.
		/// </summary>
		private string GetExportedByDisplayName()
		{
			// Prefers the full name, then the username, both trimmed, and falls back to the
			// operating-system account name when neither is set or reading fails.
			try
			{
				var ctx = _authCtx ?? AuthService.GetCurrentUser();
				if (!string.IsNullOrWhiteSpace(ctx?.FullName)) return ctx.FullName.Trim();
				if (!string.IsNullOrWhiteSpace(ctx?.Username)) return ctx.Username.Trim();
			}
			catch { }
			return Environment.UserName;
		}

		/// <summary>
		/// Any failure resolves to false, so the service is asked for a scoped list rather than all
		/// cases.
		/// </summary>
		private bool DetermineCanViewAllCases()
		{
			// Only admin-like users can view all cases
			try
			{
				var ctx = _authCtx ?? AuthService.GetCurrentUser();
				return IsAdminLike(ctx);
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// UI gating for showing government transactions tab.
		/// Default: Admin/Team (and primary lawyer-ish roles) can see it.
		/// </summary>
		private bool DetermineCanViewGovernmentTransactionsTab()
		{
			// Rules (in order):
			// 1) Admin can view everything
			// 2) Team lead can view everything (service scopes results)
			// 3) Lawyer / primary lawyer can view (their cases)
			try
			{
				// Grants in order: admin-like, team-like, IsLawyer or IsPrimaryLawyer flags,
				// lawyer role keys in two casings. Last comes the RoleKeys.PrimaryLawyer constant
				// read from AuthContext by reflection. Everything else, including errors, is
				// false.
				var ctx = _authCtx ?? AuthService.GetCurrentUser();
				if (IsAdminLike(ctx)) return true;
				if (IsTeamLike(ctx)) return true;

				// Primary lawyer (role key best effort)
				if (ctx != null)
				{
					// Prefer computed flags (they are populated from scoped roles + assignments)
					if ((TryGetBoolProperty(ctx, "IsLawyer") == true) ||
						(TryGetBoolProperty(ctx, "IsPrimaryLawyer") == true))
						return true;

					if (TryInvokeBoolMethodWithString(ctx, "HasRole", "lawyer")) return true;
					if (TryInvokeBoolMethodWithString(ctx, "HasRole", "Lawyer")) return true;
					if (TryInvokeBoolMethodWithString(ctx, "HasRole", "lawyer.primary")) return true;
					if (TryInvokeBoolMethodWithString(ctx, "HasRole", "Lawyer.Primary")) return true;

					try
					{
						// Reads the nested RoleKeys.PrimaryLawyer constant so a role key with
						// another spelling still matches.
						var primaryLawyerKey = TryGetStringStaticField(typeof(AuthContext), "RoleKeys.PrimaryLawyer");
						if (!string.IsNullOrWhiteSpace(primaryLawyerKey) && TryInvokeBoolMethodWithString(ctx, "HasRole", primaryLawyerKey))
							return true;
					}
					catch { }


				}


				return false;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Requires a positive user id. Admin-like and team-like users pass first. The associate
		/// and co-lawyer refusals come before the lawyer grants, so a user holding both "CoLawyer"
		/// and "Lawyer" roles cannot add. Permission names are tried last, first as one HasAny
		/// array, then one by one through HasPermission.
		/// </summary>
		private bool DetermineCanAddCases()
		{
			try
			{
				var ctx = _authCtx ?? AuthService.GetCurrentUser();
				if ((ctx?.UserId ?? 0) <= 0) return false;

				// Admin can always add
				if (IsAdminLike(ctx)) return true;
				if (IsTeamLike(ctx)) return true;

				if (ctx != null)
				{
					// Only PRIMARY lawyer can ADD cases.
					// Co-lawyer is explicitly forbidden.
					if (TryInvokeBoolMethodWithString(ctx, "HasRole", "Lawyer.Associate")) return false;
					// These refusals return immediately; moving them below the lawyer checks would
					// let co-lawyers add cases.
					if (TryInvokeBoolMethodWithString(ctx, "HasRole", "lawyer.associate")) return false;

					if (TryInvokeBoolMethodWithString(ctx, "HasRole", "CoLawyer")) return false;
					if (TryInvokeBoolMethodWithString(ctx, "HasRole", "co_lawyer")) return false;
					if (TryInvokeBoolMethodWithString(ctx, "HasRole", "lawyer_co")) return false;
					if (TryInvokeBoolMethodWithString(ctx, "HasRole", "Lawyer.Co")) return false;

					// Primary lawyer (explicit)
					if (TryInvokeBoolMethodWithString(ctx, "HasRole", "Lawyer.Primary")) return true;
					if (TryInvokeBoolMethodWithString(ctx, "HasRole", "lawyer.primary")) return true;

					// Fallback: some setups use a generic lawyer role.
					// We allow it ONLY if it's not the co-lawyer role (already checked above).
					if (TryInvokeBoolMethodWithString(ctx, "HasRole", "lawyer")) return true;
					// A generic lawyer role grants adding only because the co-lawyer roles were
					// already rejected above.
					if (TryInvokeBoolMethodWithString(ctx, "HasRole", "Lawyer")) return true;

					// Optional permission-based gating (case management)
					if (TryInvokeBoolMethodWithStringArray(ctx, "HasAny", new[] { "Cases.Add", "Cases.Create", "Cases.Manage", "Cases.Write", "LegalCases.Add", "LegalCases.Create", "LegalCases.Manage", "LegalCases.Write" }))
						return true;

					if (TryInvokeBoolMethodWithString(ctx, "HasPermission", "Cases.Add")) return true;
					if (TryInvokeBoolMethodWithString(ctx, "HasPermission", "Cases.Create")) return true;
					if (TryInvokeBoolMethodWithString(ctx, "HasPermission", "Cases.Manage")) return true;
					if (TryInvokeBoolMethodWithString(ctx, "HasPermission", "LegalCases.Add")) return true;
					if (TryInvokeBoolMethodWithString(ctx, "HasPermission", "LegalCases.Create")) return true;
					if (TryInvokeBoolMethodWithString(ctx, "HasPermission", "LegalCases.Manage")) return true;
				}

				return false;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Invalid rows and signed-out users are refused, and admin-like users are allowed, before
		/// the cache is consulted. Otherwise a cached answer is returned, or
		/// DetermineCanViewOrEditCase runs and its result is stored under the case id.
		/// </summary>
		private bool DetermineCanViewOrEditCaseCached(LegalTransactionListItem? row)
		{
			try
			{
				if (row == null) return false;
				if (row.Id <= 0) return false;

				var ctx = _authCtx ?? AuthService.GetCurrentUser();
				var userId = ctx?.UserId ?? 0;
				if (userId <= 0) return false;

				// Admins never read or fill the cache, so their answer cannot be shadowed by an
				// entry stored for another user.
				if (IsAdminLike(ctx)) return true;

				// Cache hit
				lock (_caseAccessLock)
				{
					if (_caseAccessCache.TryGetValue(row.Id, out var cached))
						return cached;
				}

				// Cache miss: compute and store
				var computed = DetermineCanViewOrEditCase(row);

				// The lock is released during the computation, so two callers may compute the same
				// id; both write the same value, last one wins.
				lock (_caseAccessLock)
				{
					_caseAccessCache[row.Id] = computed;
				}

				return computed;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Same cache pattern as the view/edit check, backed by DetermineCanDeleteCase and the
		/// delete dictionary.
		/// </summary>
		private bool DetermineCanDeleteCaseCached(LegalTransactionListItem? row)
		{
			try
			{
				if (row == null) return false;
				if (row.Id <= 0) return false;

				var ctx = _authCtx ?? AuthService.GetCurrentUser();
				var userId = ctx?.UserId ?? 0;
				if (userId <= 0) return false;

				if (IsAdminLike(ctx)) return true;

				lock (_caseDeleteLock)
				{
					if (_caseDeleteCache.TryGetValue(row.Id, out var cached))
						return cached;
				}

				var computed = DetermineCanDeleteCase(row);

				lock (_caseDeleteLock)
				{
					_caseDeleteCache[row.Id] = computed;
				}

				return computed;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Prefetch and cache can-edit/can-delete permissions for the CURRENT PAGE only.
		/// This avoids running CanEdit/CanDelete per-row with DB hits
		/// inside DataGrid button bindings.
		/// </summary>
		private async Task PrecomputeCaseAccessForPageAsync(System.Collections.Generic.IReadOnlyList<LegalTransactionListItem> items, CancellationToken ct)
		{
			// Rebuilds both caches for one page. For a non-admin, ownership comes from the row:
			// the primary lawyer id, else the creator id. Owners and team leads of the owner get
			// view and delete. Co-lawyers of the row's customer get view only. Every exception is
			// swallowed, so this never throws.
			try
			{
				var ctx = _authCtx ?? AuthService.GetCurrentUser();
				var userId = ctx?.UserId ?? 0;

				// If not logged in, leave caches as they are
				if (userId <= 0)
				{
					// Signed-out users and pages with no positive ids return early, so the caches
					// keep their previous contents.
					return;
				}

				// Admin => can view/edit/delete everything on this page (no DB needed)
				if (IsAdminLike(ctx))
				{
					// Admins are marked true for every row in both caches without a database
					// query.
					lock (_caseAccessLock)
					{
						_caseAccessCache.Clear();
						foreach (var it in items)
						{
							try
							{
								if (it == null || it.Id <= 0) continue;
								_caseAccessCache[it.Id] = true;
							}
							catch { }
						}
					}
					lock (_caseDeleteLock)
					{
						_caseDeleteCache.Clear();
						foreach (var it in items)
						{
							try
							{
								if (it == null || it.Id <= 0) continue;
								_caseDeleteCache[it.Id] = true;
							}
							catch { }
						}
					}
					return;
				}

				// Nothing to compute on an empty page
				if (items.Where(x => x != null && x.Id > 0).Select(x => x.Id).Distinct().ToList().Count == 0)
					return;

				// Map each case to its customer id (skip rows without CustomerId)
				var customerIdByCaseId = new System.Collections.Generic.Dictionary<int, int>();
				// Example: a row with ClientId 3 and no CustomerId maps to 3; a row whose customer
				// id is null or 0 gets no entry and cannot qualify as a co-lawyer case.
				foreach (var it in items)
				{
					try
					{
						if (it == null || it.Id <= 0) continue;

						var customerId = TryGetIntPropFromRow(it, "CustomerId")
									  ?? TryGetIntPropFromRow(it, "ClientId")
									  ?? TryGetIntPropFromRow(it, "CustomerID")
									  ?? TryGetIntPropFromRow(it, "ClientID");

						if (customerId.HasValue && customerId.Value > 0)
							customerIdByCaseId[it.Id] = customerId.Value;
					}
					catch { }
				}

				// Resolve ownership (PrimaryLawyerUserId / CreatedByUserId) from the row DTO first.
				// This avoids per-row DB hits and prevents name/ID mismatches.
				var ownerIdByCaseId = new System.Collections.Generic.Dictionary<int, int>();
				foreach (var it in items)
				{
					try
					{
						if (it == null || it.Id <= 0) continue;

						// The primary lawyer takes precedence over the creator; both zero or
						// missing means no owner and no owner-based grant.
						var primaryUserId = TryGetIntPropFromRow(it, "PrimaryLawyerUserId")
										  ?? TryGetIntPropFromRow(it, "PrimaryLawyerId")
										  ?? TryGetIntPropFromRow(it, "LawyerId");

						var createdByUserId = TryGetIntPropFromRow(it, "CreatedByUserId")
									   ?? TryGetIntPropFromRow(it, "CreatedById")
									   ?? TryGetIntPropFromRow(it, "CreatorUserId");

						var ownerId = 0;
						if (primaryUserId.HasValue && primaryUserId.Value > 0)
							ownerId = primaryUserId.Value;
						else if (createdByUserId.HasValue && createdByUserId.Value > 0)
							ownerId = createdByUserId.Value;	

						if (ownerId > 0)
							ownerIdByCaseId[it.Id] = ownerId;
					}
					catch { }
				}

				// Collect unique customer ids
				var customerIds = customerIdByCaseId.Values
					.Where(x => x > 0)
					.Distinct()
					.ToList();

				// One context per page, disposed when the method exits.
				await using var db = AppDbContextFactory.CreateDbContext();

				// Customers on this page where the current user is a co-lawyer
				var coLawyerCustomerIds = new System.Collections.Generic.HashSet<int>();

				try
				{
					if (customerIds.Count > 0)
					{
						// A single query finds which of this page's customers list the current
						// user as co-lawyer; if it fails, the set stays empty and no co-lawyer
						// grants are made.
						var rows = await db.Set<CustomerCoLawyer>()
							.AsNoTracking()
							.Where(x => customerIds.Contains(x.CustomerId) && x.UserId == userId)
							.Select(x => x.CustomerId)
							.Distinct()
							.ToListAsync(ct);

						foreach (var cid in rows)
						{
							if (cid > 0) coLawyerCustomerIds.Add(cid);
						}
					}
				}
				catch
				{
					// ignore
				}

				// Compute
				var isTeam = false;
				// Evaluated once per page instead of once per row.
				try { isTeam = IsTeamLike(ctx); } catch { isTeam = false; }

				var allowedIds = new System.Collections.Generic.HashSet<int>();
				var cacheDelete = new System.Collections.Generic.Dictionary<int, bool>();

				foreach (var it in items)
				{
					try
					{
						if (it == null || it.Id <= 0) continue;

						// Owner allowed
						var allowed = false;

						// Owner = PrimaryLawyerUserId (preferred) or CreatedByUserId (fallback)

						var allowedDelete = false;

						// Example with user 7: owner 7 gives view and delete; owner 9 in the
						// user's team (team lead) also gives both. Owner 9 with customer 3 linked
						// to user 7 gives view only. Owner 9 with no link gives neither.
						if (ownerIdByCaseId.TryGetValue(it.Id, out var ownerIdFromRow) && ownerIdFromRow > 0)
						{
							if (ownerIdFromRow == userId)
							{
								allowed = true;
								allowedDelete = true;
							}
							else if (isTeam)
							{
								try
								{
									if (IsOwnerInMyTeam(ctx, ownerIdFromRow))
									{
										allowed = true;
										allowedDelete = true;
									}
								}
								catch { }
							}
						}

						// Co-lawyer allowed
						if (!allowed && customerIdByCaseId.TryGetValue(it.Id, out var rowCustomerId) && rowCustomerId > 0 && coLawyerCustomerIds.Contains(rowCustomerId))
						{
							allowed = true;
						}

						if (allowed)
						{
							allowedIds.Add(it.Id);
						}

						// Only granted deletes are stored; a refused row misses the cache and is
						// rechecked through DetermineCanDeleteCase.
						if (allowedDelete)
							cacheDelete[it.Id] = true;
					}
					catch
					{
						// ignore per-row
					}
				}

				// Commit to shared caches
				lock (_caseAccessLock)
				{
					// The access cache stores only granted ids. A refused row misses the cache
					// later and is rechecked through DetermineCanViewOrEditCase, which may find
					// access through the customer record.
					_caseAccessCache.Clear();
					foreach (var id in allowedIds)
						_caseAccessCache[id] = true;
				}
				lock (_caseDeleteLock)
				{
					_caseDeleteCache.Clear();
					foreach (var kv in cacheDelete)
						_caseDeleteCache[kv.Key] = kv.Value;
				}
			}
			catch
			{
				// ignore page precompute failure
			}
		}

		/// <summary>
		/// Checks in order: signed-in user, admin-like, valid row, and the row's owner (self or
		/// team member). Next the customer id comes from the row or the LegalCase entity. Then the
		/// customer's primary lawyer or creator (self or team member), and last a co-lawyer link.
		/// It runs synchronous queries, which is why callers cache it.
		/// </summary>
		private bool DetermineCanViewOrEditCase(LegalTransactionListItem? row)
		{
			try
			{
				var ctx = _authCtx ?? AuthService.GetCurrentUser();
				var userId = ctx?.UserId ?? 0;
				if (userId <= 0) return false;

				if (IsAdminLike(ctx)) return true;

				if (row == null) return false;
				if (row.Id <= 0) return false;

				// 1) Fast path: use row OWNER fields only (no DB hit)
				try
				{
					// Answers from row data alone when the owner matches, skipping every query
					// below.
					var primaryUserId = TryGetIntPropFromRow(row, "PrimaryLawyerUserId")
									  ?? TryGetIntPropFromRow(row, "PrimaryLawyerId")
									  ?? TryGetIntPropFromRow(row, "LawyerId");

					var createdByUserId = TryGetIntPropFromRow(row, "CreatedByUserId")
								   ?? TryGetIntPropFromRow(row, "CreatedById")
								   ?? TryGetIntPropFromRow(row, "CreatorUserId");

					var ownerId = 0;
					if (primaryUserId.HasValue && primaryUserId.Value > 0)
						ownerId = primaryUserId.Value;
					else if (createdByUserId.HasValue && createdByUserId.Value > 0)
						ownerId = createdByUserId.Value;

					if (ownerId > 0)
					{
						if (ownerId == userId)
							return true;

						if (IsTeamLike(ctx) && IsOwnerInMyTeam(ctx, ownerId))
							return true;
					}
				}
				catch { }

				// Resolve customerId (support nullable + alternative names)
				var customerId =
					TryGetIntPropFromRow(row, "CustomerId") ??
					TryGetIntPropFromRow(row, "ClientId") ??
					TryGetIntPropFromRow(row, "CustomerID") ??
					TryGetIntPropFromRow(row, "ClientID");

				// Opened here and disposed at method exit, covering the case, customer and link
				// lookups.
				using var db = AppDbContextFactory.CreateDbContext();

				// Fallback: if list DTO didn't include CustomerId, load it from LegalCase via reflection
				if (!customerId.HasValue || customerId.Value <= 0)
				{
					// The CustomerId property is read by reflection, so a missing property leaves
					// customerId unresolved and leads to refusal.
					try
					{
						// Query raw entity to read CustomerId even if list DTO doesn't have it
						var caseEntity = db.Set<LegalCase>().AsNoTracking().FirstOrDefault(x => x.Id == row.Id);
						if (caseEntity != null)
						{
							var p = caseEntity.GetType().GetProperty("CustomerId", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
							if (p != null)
							{
								var v = p.GetValue(caseEntity);
								if (v is int vi) customerId = vi;
								else if ((v as int?) is int vn) customerId = vn;
							}
						}
					}
					catch { }
				}

				// No resolvable customer means no ownership to test, so access is refused.
				if (!customerId.HasValue || customerId.Value <= 0)
				{
					return false; // cannot resolve customer -> fail safe
				}

				var customer = db.Set<Customer>()
					.AsNoTracking()
					.FirstOrDefault(x => x.Id == customerId.Value);

				if (customer == null)
				{
					return false; // fail safe
				}

				// Safe reflection access for sensitive fields
				int? primaryLawyer = null;
				int created = 0;

				try { primaryLawyer = customer.PrimaryLawyerUserId; }
				catch { primaryLawyer = null; }

				// A long creator id outside int range makes the checked cast throw, and created
				// stays 0, which matches no signed-in user.
				try
				{
					var p = customer.GetType().GetProperty("CreatedByUserId", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
					if (p != null)
					{
						var v = p.GetValue(customer);

						if (v is int vi) created = vi;
						else if ((v as int?) is int vin) created = vin;
						else if (v is long vl) created = checked((int)vl);
						else if ((v as long?) is long vln) created = checked((int)vln);
					}
				}
				catch { created = 0; }

				// Ownership: Primary lawyer OR creator
				if ((primaryLawyer.HasValue && primaryLawyer.Value == userId) || created == userId)
					return true;

				try
				{
					if (IsTeamLike(ctx))
					{
						// The team check uses the primary lawyer when set, otherwise the creator;
						// a zero owner skips it.
						var ownerId = (primaryLawyer.HasValue && primaryLawyer.Value > 0) ? primaryLawyer.Value : created;
						if (ownerId > 0 && IsOwnerInMyTeam(ctx, ownerId))
							return true;
					}
				}
				catch { }

				if (customerId.HasValue)
				{
					// Co-lawyer (link table exists?)
					try
					{
						// Only the view/edit path consults the link table; DetermineCanDeleteCase
						// has no such step, so co-lawyers can open but not delete.
						if (IsCoLawyerLinkExistsDynamic(db, customerId.Value, userId))
							return true;
					}
					catch
					{
						// If name not found or something goes wrong, we fail safe (no access)
					}

				}

				return false;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Mirrors DetermineCanViewOrEditCase step for step except that no co-lawyer link is
		/// consulted, so only admins, owners, creators and their team leads may delete.
		/// </summary>
		private bool DetermineCanDeleteCase(LegalTransactionListItem? row)
		{
			try
			{
				var ctx = _authCtx ?? AuthService.GetCurrentUser();
				var userId = ctx?.UserId ?? 0;
				if (userId <= 0) return false;

				if (IsAdminLike(ctx)) return true;

				if (row == null) return false;
				if (row.Id <= 0) return false;

				// 1) Fast path: use row OWNER fields only (no DB hit)
				try
				{
					var primaryUserId = TryGetIntPropFromRow(row, "PrimaryLawyerUserId")
									  ?? TryGetIntPropFromRow(row, "PrimaryLawyerId")
									  ?? TryGetIntPropFromRow(row, "LawyerId");

					var createdByUserId = TryGetIntPropFromRow(row, "CreatedByUserId")
								   ?? TryGetIntPropFromRow(row, "CreatedById")
								   ?? TryGetIntPropFromRow(row, "CreatorUserId");

					var ownerId = 0;
					if (primaryUserId.HasValue && primaryUserId.Value > 0)
						ownerId = primaryUserId.Value;
					else if (createdByUserId.HasValue && createdByUserId.Value > 0)
						ownerId = createdByUserId.Value;

					if (ownerId > 0)
					{
						// Owner is allowed to delete
						if (ownerId == userId)
							return true;

						// Team lead allowed for team owners
						if (IsTeamLike(ctx) && IsOwnerInMyTeam(ctx, ownerId))
							return true;
					}
				}
				catch { }

				// Resolve customerId (support nullable + alternative names)
				var customerId =
					TryGetIntPropFromRow(row, "CustomerId") ??
					TryGetIntPropFromRow(row, "ClientId") ??
					TryGetIntPropFromRow(row, "CustomerID") ??
					TryGetIntPropFromRow(row, "ClientID");

				using var db = AppDbContextFactory.CreateDbContext();

				// If list DTO didn't include CustomerId, load it from LegalCase via reflection (works even if nullable)
				if (!customerId.HasValue || customerId.Value <= 0)
				{
					try
					{
						var caseEntity = db.Set<LegalCase>().AsNoTracking().FirstOrDefault(x => x.Id == row.Id);
						if (caseEntity != null)
						{
							var p = caseEntity.GetType().GetProperty("CustomerId", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
							if (p != null)
							{
								var v = p.GetValue(caseEntity);
								if (v is int vi) customerId = vi;
								else if ((v as int?) is int vn) customerId = vn;
							}
						}
					}
					catch { }
				}

				if (!customerId.HasValue || customerId.Value <= 0)
					return false;

				var customer = db.Set<Customer>()
					.AsNoTracking()
					.FirstOrDefault(x => x.Id == customerId.Value);

				if (customer == null)
					return false;

				// Safe reflection access for sensitive fields
				int? primaryLawyer = null;
				int created = 0;

				try { primaryLawyer = customer.PrimaryLawyerUserId; }
				catch { primaryLawyer = null; }

				try
				{
					var p = customer.GetType().GetProperty("CreatedByUserId", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
					if (p != null)
					{
						var v = p.GetValue(customer);

						if (v is int vi) created = vi;
						else if ((v as int?) is int vin) created = vin;
						else if (v is long vl) created = checked((int)vl);
						else if ((v as long?) is long vln) created = checked((int)vln);
					}
				}
				catch { created = 0; }

				// Delete allowed for primary lawyer OR creator
				if ((primaryLawyer.HasValue && primaryLawyer.Value == userId) || created == userId)
					return true;

				// Team lead can delete cases for customers owned by (or created by) team members
				try
				{
					if (IsTeamLike(ctx))
					{
						var ownerId = (primaryLawyer.HasValue && primaryLawyer.Value > 0) ? primaryLawyer.Value : created;
						if (ownerId > 0 && IsOwnerInMyTeam(ctx, ownerId))
							return true;
					}
				}
				catch { }

				return false;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Reads an int? property from a DTO row (nullable-safe).
		/// </summary>
		private static int? TryGetIntPropFromRow(object row, string propName)
		{
			// Reads a named instance property by reflection and returns it as int?. Example: a
			// long 42 returns 42. A long 3000000000 overflows the checked cast and returns null,
			// so the caller's ?? chain moves on to the next candidate name. Missing properties and
			// other types also return null.
			try
			{
				if (row == null) return null;
				var p = row.GetType().GetProperty(propName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
				if (p == null) return null;

				var v = p.GetValue(row);
				if (v == null) return null;

				if (v is int i) return i;
				if ((v as int?) is int ni) return ni;

				// Defensive: some mappings may produce long
				if (v is long l) return checked((int)l);
				if ((v as long?) is long nl) return checked((int)nl);

				return null;
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Dynamically detects the customer-user link table (no hard dependency on an entity name)
		/// and checks if (customerId,userId) exists.
		/// </summary>
		private static bool IsCoLawyerLinkExistsDynamic(AppDbContext db, int customerId, int userId)
		{
			// Looks for a customer/user link entity by CLR type name, then asks the database
			// whether a row with this customer id and user id exists. Non-positive ids and any
			// failure, such as an entity without CustomerId or UserId columns, return false.
			try
			{
				if (db == null) return false;
				if (customerId <= 0 || userId <= 0) return false;

				// candidate entity names to search in EF model (tolerant to naming)
				var candidates = new[]
				{
					"CustomerCoLawyer","CustomerCoLawyers","CustomerLawyer","CustomerLawyerLink","CustomerLawyerLinks",
					"CustomerSharedLawyer","CustomerSharedLawyers","CustomerLawyerAssignment","CustomerLawyerAssignments"
				};

				// Both loops run for each entity type in model order, so an earlier type whose
				// name merely contains a candidate wins over a later exact match. Example:
				// "CustomerLawyerLinkHistory" contains "CustomerLawyerLink".
				var et = db.Model.GetEntityTypes().FirstOrDefault(x =>
				{
					try
					{
						var name = x.ClrType?.Name ?? string.Empty;
						if (string.IsNullOrWhiteSpace(name)) return false;

						foreach (var c in candidates)
						{
							if (string.Equals(name, c, StringComparison.OrdinalIgnoreCase))
								return true;
						}

						foreach (var c in candidates)
						{
							if (!string.IsNullOrWhiteSpace(c) &&
								name.IndexOf(c, StringComparison.OrdinalIgnoreCase) >= 0)
								return true;
						}

						return false;
					}
					catch { return false; }
				});

				if (et == null || et.ClrType == null)
					return false;

				// get DbSet via reflection: db.Set<ClrType>()
				if (InvokeDbSetByType(db, et.ClrType) is not System.Linq.IQueryable untypedQuery)
					return false;

				// Queryable.Cast<T>() to get a typed query
				var castMethod = typeof(Queryable).GetMethods()
					.FirstOrDefault(m => m.Name == "Cast" && m.IsGenericMethodDefinition && m.GetParameters().Length == 1);
				// Cast<T> turns the untyped set into IQueryable<T>, so a typed Any<T> with a
				// lambda can be applied to it.
				if (castMethod == null)
					return false;

				if (castMethod.MakeGenericMethod(et.ClrType).Invoke(null, new object[] { untypedQuery }) is not System.Linq.IQueryable typed)
					return false;

				// Build: x => x.CustomerId == customerId && x.UserId == userId
				var param = System.Linq.Expressions.Expression.Parameter(et.ClrType, "x");
				// The predicate is built from expression trees because the entity type is only
				// known at runtime.
				var customerEquals = MakeIntPropEquals(param, "CustomerId", customerId);
				var userEquals = MakeIntPropEquals(param, "UserId", userId);
				var body = System.Linq.Expressions.Expression.AndAlso(customerEquals, userEquals);
				var lambda = System.Linq.Expressions.Expression.Lambda(typeof(Func<,>).MakeGenericType(et.ClrType, typeof(bool)), body, param);

				// Queryable.Any<T>(query, predicate) runs in the database
				var anyMethod = typeof(Queryable).GetMethods()
					.FirstOrDefault(m => m.Name == "Any" && m.IsGenericMethodDefinition && m.GetParameters().Length == 2);
				if (anyMethod == null)
					return false;

				// Any<T> executes the query immediately and synchronously; a non-bool result
				// counts as no link.
				var result = anyMethod.MakeGenericMethod(et.ClrType).Invoke(null, new object[] { typed, lambda });
				return result is bool b && b;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Looks for the public, generic, parameterless Set&lt;T&gt;() and calls it closed over the type. It
		/// returns null if none exists or the call throws, which makes the caller report no link.
		/// </summary>
		private static object? InvokeDbSetByType(Microsoft.EntityFrameworkCore.DbContext db, System.Type entityClrType)
		{
			try
			{
				if (db == null) return null;
				if (entityClrType == null) return null;

				var m = typeof(Microsoft.EntityFrameworkCore.DbContext)
					.GetMethods(BindingFlags.Instance | BindingFlags.Public)
					.FirstOrDefault(mm => mm.Name == "Set" && mm.IsGenericMethodDefinition && mm.GetParameters().Length == 0);

				if (m == null) return null;

				return m.MakeGenericMethod(entityClrType).Invoke(db, null);
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Builds EF.Property&lt;int?&gt;(x, propName) ?? 0, converts it to int and compares it
		/// with value. A null column becomes 0, and callers pass only positive ids, so null never
		/// matches.
		/// </summary>
		private static System.Linq.Expressions.Expression MakeIntPropEquals(System.Linq.Expressions.ParameterExpression param, string propName, int value)
		{
			var prop = System.Linq.Expressions.Expression.Constant(propName);

			// call EF.Property<int?>(x, "PropName") with EXPLICIT generic type argument
			var efPropertyGeneric = typeof(Microsoft.EntityFrameworkCore.EF)
				.GetMethods(BindingFlags.Static | BindingFlags.Public)
				.First(m => m.Name == "Property"
							&& m.IsGenericMethodDefinition
							&& m.GetParameters().Length == 2)
				.MakeGenericMethod(typeof(int?));

			// EF.Property only has meaning inside a query the provider translates; this expression
			// is not meant to be compiled and run in memory.
			var propValue = System.Linq.Expressions.Expression.Call(efPropertyGeneric, param, prop);

			// coalesce null to 0
			var coalesced = System.Linq.Expressions.Expression.Coalesce(
				propValue,
				System.Linq.Expressions.Expression.Constant(0, typeof(int?))
			);

			// (int)coalesced == value
			var asInt = System.Linq.Expressions.Expression.Convert(coalesced, typeof(int));
			var rightConst = System.Linq.Expressions.Expression.Constant(value, typeof(int));

			return System.Linq.Expressions.Expression.Equal(asInt, rightConst);
		}

		/// <summary>
		/// True if IsSystem, IsAdmin or CanEditAll is exactly true, or HasRole accepts one of the
		/// admin spellings. A missing member counts as false, so this works whatever AuthContext
		/// exposes.
		/// </summary>
		private static bool IsAdminLike(AuthContext? ctx)
		{
			try
			{
				if (ctx == null) return false;

				var isSystem = TryGetBoolProperty(ctx, "IsSystem") == true;
				var isAdmin = TryGetBoolProperty(ctx, "IsAdmin") == true;
				var canEditAll = TryGetBoolProperty(ctx, "CanEditAll") == true;

				if (isSystem || isAdmin || canEditAll)
					return true;

				// Role key aliases (supports different seed naming)
				if (TryInvokeBoolMethodWithString(ctx, "HasRole", "sysadmin")) return true;
				if (TryInvokeBoolMethodWithString(ctx, "HasRole", "SysAdmin")) return true;
				if (TryInvokeBoolMethodWithString(ctx, "HasRole", "admin")) return true;
				if (TryInvokeBoolMethodWithString(ctx, "HasRole", "Admin")) return true;
				if (TryInvokeBoolMethodWithString(ctx, "HasRole", "administrator")) return true;
				if (TryInvokeBoolMethodWithString(ctx, "HasRole", "Administrator")) return true;

				return false;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// True for the IsTeamLead flag, three role spellings, or the RoleKeys.TeamManager constant
		/// when AuthContext defines one; null context or errors give false.
		/// </summary>
		private static bool IsTeamLike(AuthContext? ctx)
		{
			try
			{
				if (ctx == null) return false;

				// Preferred: computed flag from auth context
				if (TryGetBoolProperty(ctx, "IsTeamLead") == true)
					return true;

				// Default role keys used in our RBAC seed
				if (TryInvokeBoolMethodWithString(ctx, "HasRole", "team_manager")) return true;
				if (TryInvokeBoolMethodWithString(ctx, "HasRole", "TeamManager")) return true;
				if (TryInvokeBoolMethodWithString(ctx, "HasRole", "manager")) return true;

				try
				{
					var teamMgrKey = TryGetStringStaticField(typeof(AuthContext), "RoleKeys.TeamManager");
					if (!string.IsNullOrWhiteSpace(teamMgrKey) && TryInvokeBoolMethodWithString(ctx, "HasRole", teamMgrKey))
						return true;
				}
				catch { }


				return false;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// MyTeamMemberIds must be readable as IEnumerable&lt;int&gt;; any other type makes the
		/// cast yield null and the answer false. The ids are scanned linearly.
		/// </summary>
		private static bool IsOwnerInMyTeam(AuthContext? ctx, int ownerId)
		{
			try
			{
				if (ctx == null) return false;
				if (ownerId <= 0) return false;

				var p = ctx.GetType().GetProperty("MyTeamMemberIds", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
				if (p == null) return false;

				var v = p.GetValue(ctx) as System.Collections.Generic.IEnumerable<int>;
				if (v != null)
				{
					foreach (var id in v)
						if (id == ownerId)
							return true;
				}

				return false;
			}
			catch
			{
				return false;
			}
		}
		/// <summary>
		/// Accepts exactly one dot. Example: "RoleKeys.TeamManager" finds nested type RoleKeys on
		/// the given type and returns its static string field TeamManager. Constants are static
		/// fields, so they are read the same way; other paths give null.
		/// </summary>
		private static string? TryGetStringStaticField(System.Type type, string fullFieldPath)
		{
			try
			{
				// fullFieldPath example: "RoleKeys.TeamManager"
				var parts = fullFieldPath.Split('.');
				if (parts.Length != 2)
					return null;

				var typeName = parts[0];      // RoleKeys
				var fieldName = parts[1];     // TeamManager

				var nestedType = type.GetNestedType(typeName, BindingFlags.Public | BindingFlags.NonPublic);
				if (nestedType == null)
					return null;

				var field = nestedType.GetField(fieldName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
				if (field == null)
					return null;

				return field.GetValue(null) as string;
			}
			catch
			{
				return null;
			}
		}
		/// <summary>
		/// Returns null for a missing property, a null value or a non-bool value, which is why
		/// callers compare the result with true.
		/// </summary>
		private static bool? TryGetBoolProperty(object obj, string propName)
		{
			try
			{
				var p = obj.GetType().GetProperty(propName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
				if (p == null) return null;

				var v = p.GetValue(obj);
				if (v == null) return null;
				if (v is bool b) return b;

				return null;
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// GetMethod by name alone throws when the method is overloaded, which lands in the catch
		/// and returns false. The method must take exactly one string, and anything but a true bool
		/// result counts as false.
		/// </summary>
		private static bool TryInvokeBoolMethodWithString(object obj, string methodName, string arg)
		{
			try
			{
				var m = obj.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
				if (m == null) return false;

				var ps = m.GetParameters();
				if (ps.Length != 1 || ps[0].ParameterType != typeof(string)) return false;

				var v = m.Invoke(obj, new object[] { arg });
				return v is bool b && b;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// The single parameter must be exactly string[]; a params string[] signature qualifies
		/// because its parameter type is string[].
		/// </summary>
		private static bool TryInvokeBoolMethodWithStringArray(object obj, string methodName, string[] args)
		{
			try
			{
				var m = obj.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
				if (m == null) return false;

				var ps = m.GetParameters();
				if (ps.Length != 1) return false;
				if (ps[0].ParameterType != typeof(string[])) return false;

				var v = m.Invoke(obj, new object[] { args });
				return v is bool b && b;
			}
			catch
			{
				return false;
			}
		}

		// -------------------- INotifyPropertyChanged --------------------

		public event PropertyChangedEventHandler? PropertyChanged;

		/// <summary>
		/// Object.Equals skips no-op writes. CallerMemberName raises the notification under the
		/// calling property's name, and the bool result lets setters run follow-up work only on a
		/// real change.
		/// </summary>
		private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
		{
			if (Equals(field, value)) return false;
			field = value;
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
			return true;
		}

		/// <summary>
		/// Used for computed and alias properties that have no backing field for Set to compare.
		/// </summary>
		private void OnPropertyChanged([CallerMemberName] string? name = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
		}

		// Simple customer DTO for the ComboBox
		public sealed record CustomerLite(int Id, string Name)
		{
			/// <summary>
			/// Display mirrors Name, so a ComboBox can bind to a display member separately from the
			/// record's value.
			/// </summary>
			public string Display => Name;
		}
	}

}
