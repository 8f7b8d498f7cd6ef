/*
 * Lists powers of attorney for the WPF screen. It loads every permitted row once through the
 * service, fills in customer and lawyer names from the database, and sorts the rows newest first.
 * It then filters and pages them in memory into Items. Permissions come from an auth context
 * resolved after construction and decide both which commands are enabled and whether LoadAsync
 * queries at all. Text filters restart a debounce timer and only refilter in memory, while
 * ShowOnlyActive and Refresh reload from the database. A nested wizard view model handles add and
 * view/edit: this class resets or fills it, raises events asking for a tab switch, and reloads
 * when the wizard reports a save. Load and export share a semaphore so they run one at a time.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using IxreNor.Entities;
using IxreNor.Services;
using IxreNor.Views;
using IxreNor.Common;
using System.Windows.Input;
using System.Collections.ObjectModel;
using System.Globalization;
using RelayCommand = IxreNor.Common.RelayCommand;

namespace IxreNor.ViewModels
{
    /// <summary>
    /// ViewModel خاص بإدارة التوكيلات في الواجهة.
    /// الصلاحيات يتم قراءتها من AuthService.GetCurrentUser() بدون تعديل AuthService نفسه.
    /// تم دمج معالج التوكيلات (الويزارد) داخل الـ ViewModel، وإظهاره كتبويب مستقل
    /// عبر الأحداث:
    /// - RequestOpenWizardTab
    /// - RequestOpenListTab
    ///
    /// يدعم العرض/التعديل عبر اختيار عنصر:
    /// - {Binding ViewSelectedCommand}
    /// - أو CommandParameter مباشرة مع Row.Item
    /// </summary>
    public sealed class PowersOfAttorneyViewModel : INotifyPropertyChanged
    {
        private readonly AuthService _auth;
        /// <summary>
        /// Auth context read by ApplyUiPermissions and returned by the static service resolver
        /// through a lambda that captures this instance. It stays null until InitializeAuthAsync
        /// assigns it, so every permission flag starts false.
        /// </summary>
        private IxreNor.Infrastructure.Auth.AuthContext? _authCtx;

        // -------------------------------
        // صلاحيات العرض مقابل الصفحة
        // -------------------------------
        private bool _canView;
        private bool _canAdd;
        private bool _canEdit;
        private bool _canDelete;
        private bool _canExport;

        /// <summary>
        /// These flags are set only by ApplyUiPermissions and start false, so every command guarded
        /// by them is disabled until initialization completes.
        /// </summary>
        public bool CanView
        {
            get => _canView;
            private set => Set(ref _canView, value);
        }

        public bool CanAdd
        {
            get => _canAdd;
            private set => Set(ref _canAdd, value);
        }

        public bool CanEdit
        {
            get => _canEdit;
            private set => Set(ref _canEdit, value);
        }

        public bool CanDelete
        {
            get => _canDelete;
            private set => Set(ref _canDelete, value);
        }

        public bool CanExport
        {
            get => _canExport;
            private set => Set(ref _canExport, value);
        }

        /// <summary>
        /// Maps the auth context to the five flags in three tiers. No context grants nothing. Any
        /// system or admin flag, CanEditAll, or a sysadmin or admin role grants everything.
        /// Otherwise each flag follows its own PowersOfAttorney permission key.
        /// </summary>
        private void ApplyUiPermissions()
        {
            if (_authCtx is null)
            {
                CanView = CanAdd = CanEdit = CanDelete = CanExport = false;
                return;
            }

            if (_authCtx.IsSystem || _authCtx.IsAdmin || _authCtx.CanEditAll || _authCtx.HasRole("sysadmin") || _authCtx.HasRole("admin"))
            {
                CanView = CanAdd = CanEdit = CanDelete = CanExport = true;
                return;
            }

            bool view = _authCtx.Has("PowersOfAttorney.View");
            bool add = _authCtx.Has("PowersOfAttorney.Add");
            bool edit = _authCtx.Has("PowersOfAttorney.Edit");
            bool del = _authCtx.Has("PowersOfAttorney.Delete");
            bool export = _authCtx.Has("PowersOfAttorney.Export");

            CanView = view;
            // For example, holding Edit alone yields CanAdd and CanEdit true while CanView stays
            // false, so that user still cannot load the list.
            CanAdd = add || edit; // السماح بالإضافة إذا كان لديه تعديل
            CanEdit = edit;
            CanDelete = del;
            CanExport = export;
        }

        // -------------------------------
        // Wizard
        // -------------------------------
        private PowersOfAttorneyWizardViewModel _wizardVm;
        /// <summary>
        /// A single wizard instance is created in the constructor and reused for every add and
        /// edit. OnAddNew and OnViewSelected overwrite its fields rather than replacing it.
        /// </summary>
        public PowersOfAttorneyWizardViewModel WizardVm
        {
            get => _wizardVm;
            private set => Set(ref _wizardVm, value);
        }

        /// <summary>
        /// يُستدعى بعد الحفظ الناجح داخل الويزارد.
        /// </summary>
        public async Task NotifyWizardSavedAsync(int? powerId = null)
        {
            // The order is: clear edit state, reload from the database, reselect the saved row,
            // then ask for the list tab and a refresh. Any exception in these steps is swallowed.
            try
            {
                IsWizardEditing = false;
                WizardEditingPowerId = null;

                await LoadAsync();

                if (powerId.HasValue && powerId.Value > 0)
                {
                    try
                    {
                        // Searches the whole loaded list, not just the visible page, so the saved
                        // row is selected even when it sits on another page. A null or
                        // non-positive id skips reselection.
                        var found = _allItems.FirstOrDefault(x => x.Id == powerId.Value);
                        if (found != null) SelectedItem = found;
                    }
                    catch { }
                }

                RequestOpenListTab?.Invoke(this, EventArgs.Empty);
                RequestRefreshList?.Invoke(this, EventArgs.Empty);
            }
            catch { }
        }

        /// <summary>
        /// يُستدعى عند الإلغاء.
        /// </summary>
        public void NotifyWizardCancelled()
        {
            // Unlike the save path, this returns to the list without reloading, so the list keeps
            // what was loaded before the wizard opened.
            try
            {
                IsWizardEditing = false;
                WizardEditingPowerId = null;
                RequestOpenListTab?.Invoke(this, EventArgs.Empty);
            }
            catch { }
        }

        /// <summary>
        /// An async void event handler. The try/catch keeps an exception from escaping to the
        /// dispatcher.
        /// </summary>
        private async void WizardVm_RequestAfterSaved(object? sender, int savedId)
        {
            try
            {
                await NotifyWizardSavedAsync(savedId);
            }
            catch { }
        }

        private void WizardVm_RequestBackToList(object? sender, EventArgs e)
        {
            // رجوع إلى قائمة التوكيلات
            try
            {
                NotifyWizardCancelled();
            }
            catch { }
        }

        // -------------------------------
        // Events for MainWindow tabs
        // -------------------------------
        public event EventHandler? RequestOpenWizardTab;
        /// <summary>
        /// Raised with empty arguments; the subscriber decides which tab to show.
        /// </summary>
        public event EventHandler? RequestOpenListTab;
        // طلب تحديث القائمة
        public event EventHandler? RequestRefreshList;

        // -------------------------------
        // Service factory & ops
        // -------------------------------
        private Func<PowersOfAttorneyService> _serviceFactory = () => new PowersOfAttorneyService(IxreNor.Infrastructure.AppDbContextFactory.CreateDbContext());
        /// <summary>
        /// One-slot semaphore that serializes LoadAsync and ExportAsync, so a reload cannot replace
        /// _allItems or Items during an export and two loads never interleave. RunSearchAsync does
        /// not take it.
        /// </summary>
        private readonly SemaphoreSlim _ops = new(1, 1);

        // تحميل كل النتائج مرة واحدة ثم تصفية/ترقيم داخل الذاكرة
        private PowerOfAttorney[] _allItems = Array.Empty<PowerOfAttorney>();
        /// <summary>
        /// A DispatcherTimer, so its Tick and the search it starts run on the dispatcher of the
        /// thread that constructed this view model.
        /// </summary>
        private readonly DispatcherTimer _debounceTimer = new();

        /// <summary>
        /// Wires the wizard and the commands synchronously, then starts InitializeAuthAsync without
        /// awaiting it. The object is therefore usable before permissions are known, with every
        /// guarded command disabled until then.
        /// </summary>
        public PowersOfAttorneyViewModel()
        {
            _auth = new AuthService();

            Items = new ObservableCollection<PowerOfAttorney>();
            // Status choices for the filter. ApplyFiltersAndPaging matches the chosen one against
            // Status by exact, case-insensitive equality, not by substring.
            Statuses = new ObservableCollection<string> { "ساري", "منتهي", "ملغي" };

            // إنشاء تبويب الويزارد داخل نفس الـ ViewModel + ربط الأحداث
            WizardVm = new PowersOfAttorneyWizardViewModel(AuthService.GetCurrentUser());
            // Removing before adding keeps at most one subscription of each handler.
            WizardVm.RequestAfterSaved -= WizardVm_RequestAfterSaved;
            WizardVm.RequestAfterSaved += WizardVm_RequestAfterSaved;

            WizardVm.RequestBackToList -= WizardVm_RequestBackToList;
            WizardVm.RequestBackToList += WizardVm_RequestBackToList;

            // Commands
            RefreshCommand = new RelayCommand(async _ => await LoadAsync(), _ => CanView);
            // Flips the flag and then reloads. The ShowOnlyActive setter also starts a reload, and
            // the semaphore in LoadAsync runs the two loads one after the other.
            ToggleActiveFilterCommand = new RelayCommand(
    async _ =>
    {
        ShowOnlyActive = !ShowOnlyActive;
        await LoadAsync();
    },
    _ => CanView);
            AddNewCommand = new RelayCommand(_ => OnAddNew(), _ => CanAdd);
            SearchCommand = new RelayCommand(async _ => await RunSearchAsync(), _ => CanView);
            ClearFiltersCommand = new RelayCommand(_ => ClearFilters(), _ => CanView);

            // HasNext is checked again inside the body, so a stale enabled button cannot page past
            // the end. Changing Page refreshes the pager properties, then RunSearchAsync reslices
            // Items.
            NextPageCommand = new RelayCommand(async _ => { if (HasNext) { Page++; await RunSearchAsync(); } }, _ => HasNext && CanView);
            PrevPageCommand = new RelayCommand(async _ => { if (HasPrev) { Page--; await RunSearchAsync(); } }, _ => HasPrev && CanView);

            // Export requires rows on the current page. ExportAsync writes Items, which holds only
            // that page rather than the whole filtered list.
            ExportCommand = new RelayCommand(async _ => await ExportAsync(), _ => CanExport && Items.Count > 0);

            // عرض/تعديل عبر Row.Item
            // دعم CommandParameter مباشرة (Row.Item) مع fallback إلى SelectedItem
            ViewSelectedCommand = new RelayCommand(
                param => OnViewSelected(param as PowerOfAttorney),
                param => CanView && (param is PowerOfAttorney || SelectedItem != null));

            // CanDelete comes from the PowersOfAttorney.Delete permission.
            DeleteSelectedCommand = new RelayCommand(
                async param => await DeleteSelectedAsync(param as PowerOfAttorney ?? SelectedItem),
                param => CanDelete && (param is PowerOfAttorney || SelectedItem != null));

            // Each filter setter restarts this 420 ms timer, so filtering runs once, 420 ms after
            // the last change. Typing five characters 100 ms apart gives one search, not five.
            _debounceTimer.Interval = TimeSpan.FromMilliseconds(420);
            _debounceTimer.Tick += async (_, __) =>
            {
                // Stopped first so the tick fires once per burst of changes instead of repeating
                // every interval.
                _debounceTimer.Stop();
                await RunSearchAsync();
            };

            // The Page setter raises pager notifications. PageSize is a plain property without
            // change notification, so it is set here before any load uses it.
            Page = 1;
            PageSize = 20;

            IsWizardEditing = false;
            WizardEditingPowerId = null;

            // التهيئة:
            _ = InitializeAuthAsync();
        }

        /// <summary>
        /// Resolves the auth context in two steps: the current user's context, or, when that is
        /// null, one built from the database for the current user id. It then installs the service
        /// resolver, applies the UI flags and loads if viewing is allowed.
        /// </summary>
        private async Task InitializeAuthAsync()
        {
            try
            {
                // المصدر الأساسي للصلاحيات: AuthContext
                _authCtx = AuthService.GetCurrentUser();

                // محاولة بناء AuthContext من قاعدة البيانات عند الحاجة (للأدوار/الصلاحيات)
                if (_authCtx is null)
                {
                    // A user id of zero means nobody is signed in. The context then stays null and
                    // ApplyUiPermissions denies everything.
                    int userId = AuthService.GetCurrentUserIdOrZero();
                    _authCtx = userId > 0
                        ? await IxreNor.Infrastructure.Auth.AuthContextExtensions.BuildAuthContextAsync(userId)
                        : null;
                }

                // تهيئة resolver لفلترة النطاق حسب الصلاحيات (إن لم تُهيّأ من مكان آخر)
                if (PowersOfAttorneyService.ResolveAuthContext is null)
                {
                    // The service resolver is static and is set only while still empty, so the
                    // first view model to reach here supplies the context for all service calls.
                    // The lambda reads _authCtx at call time, not at assignment.
                    PowersOfAttorneyService.ResolveAuthContext = () => _authCtx;
                }

                // Flags must be applied before the check below, because LoadAsync refuses to query
                // without CanView.
                ApplyUiPermissions();

                _serviceFactory = () => new PowersOfAttorneyService(IxreNor.Infrastructure.AppDbContextFactory.CreateDbContext());

                // Loading only with CanView keeps the no-permission message box from appearing at
                // startup for users who cannot view.
                if (CanView)
                    await LoadAsync();
            }
            catch
            {
                // A failed initialization grants no rights: LoadAsync loads only if CanView was
                // already granted, and otherwise shows the no-permission message.
                await LoadAsync();
            }
        }

        #region Filters & Paging
        /// <summary>
        /// Defaults to true, so the first load asks the service for active rows only.
        /// </summary>
        private bool _showOnlyActive = true;

        public bool ShowOnlyActive
        {
            get => _showOnlyActive;
            set
            {
                // Only a real change reloads, because Set returns false for an equal value. This
                // reload goes to the database, unlike the text filters, which only refilter
                // _allItems.
                if (Set(ref _showOnlyActive, value))
                {
                    // إعادة التحميل عند تغيير الفلتر
                    _ = LoadAsync();
                }
            }
        }

        private string _query;
        /// <summary>
        /// This and the other filter texts below only restart the debounce timer when their value
        /// changes. The filtering itself runs later on _allItems, with no database call.
        /// </summary>
        public string Query
        {
            get => _query;
            set { if (Set(ref _query, value)) DebounceSearch(); }
        }

        private string _customerCode;
        public string CustomerCode
        {
            get => _customerCode;
            set { if (Set(ref _customerCode, value)) DebounceSearch(); }
        }

        private string _principalName;
        public string PrincipalName
        {
            get => _principalName;
            set { if (Set(ref _principalName, value)) DebounceSearch(); }
        }

        public ObservableCollection<string> Statuses { get; }

        private string _selectedStatus;
        public string SelectedStatus
        {
            get => _selectedStatus;
            set { if (Set(ref _selectedStatus, value)) DebounceSearch(); }
        }

        private string _issueDateFromText;
        /// <summary>
        /// The date filter texts accept only yyyy-MM-dd or yyyy/MM/dd. Anything else, including a
        /// half-typed date, leaves that bound unapplied instead of emptying the list.
        /// </summary>
        public string IssueDateFromText
        {
            get => _issueDateFromText;
            set { if (Set(ref _issueDateFromText, value)) DebounceSearch(); }
        }

        private string _issueDateToText;
        public string IssueDateToText
        {
            get => _issueDateToText;
            set { if (Set(ref _issueDateToText, value)) DebounceSearch(); }
        }

        private string _expiryDateFromText;
        public string ExpiryDateFromText
        {
            get => _expiryDateFromText;
            set { if (Set(ref _expiryDateFromText, value)) DebounceSearch(); }
        }

        private string _expiryDateToText;
        public string ExpiryDateToText
        {
            get => _expiryDateToText;
            set { if (Set(ref _expiryDateToText, value)) DebounceSearch(); }
        }

        /// <summary>
        /// Stop followed by Start resets the countdown to the full interval.
        /// </summary>
        private void DebounceSearch()
        {
            _debounceTimer.Stop();
            _debounceTimer.Start();
        }

        private int _page, _totalCount;

        /// <summary>
        /// Setting Page refreshes HasPrev, HasNext and PageInfo through UpdatePager. It does not
        /// reslice Items by itself.
        /// </summary>
        public int Page
        {
            get => _page;
            set { if (Set(ref _page, value)) UpdatePager(); }
        }

        public int PageSize { get; set; }

        /// <summary>
        /// Holds the count after filtering, not the number loaded. LoadAsync first sets it to the
        /// loaded count, and ApplyFiltersAndPaging then overwrites it with the filtered count.
        /// </summary>
        public int TotalCount
        {
            get => _totalCount;
            private set { if (Set(ref _totalCount, value)) UpdatePager(); }
        }

        public bool HasPrev => Page > 1;
        /// <summary>
        /// With PageSize 20 and 45 rows, page 2 has a next page (40 &lt; 45) and page 3 does not
        /// (60 is not below 45).
        /// </summary>
        public bool HasNext => (Page * PageSize) < TotalCount;
        /// <summary>
        /// The page count is the rounded-up quotient: (45 + 19) / 20 = 3 pages for 45 rows.
        /// </summary>
        public string PageInfo => $"الصفحة {Page} / {((TotalCount + PageSize - 1) / PageSize)} — السجلات: {TotalCount}";

        /// <summary>
        /// Needed because the three derived properties have no fields of their own and change
        /// whenever Page or TotalCount does.
        /// </summary>
        private void UpdatePager()
        {
            OnPropertyChanged(nameof(HasPrev));
            OnPropertyChanged(nameof(HasNext));
            OnPropertyChanged(nameof(PageInfo));
        }
        #endregion

        #region Bindable Props
        /// <summary>
        /// Holds only the current page. It is cleared and refilled on every ApplyFiltersAndPaging
        /// rather than replaced, so bindings keep the same collection instance.
        /// </summary>
        public ObservableCollection<PowerOfAttorney> Items { get; }

        private PowerOfAttorney _selectedItem;
        /// <summary>
        /// Changing the selection rewrites the four date texts from the entity while the
        /// synchronizing flag is set, so that refresh does not write back into the entity.
        /// </summary>
        public PowerOfAttorney SelectedItem
        {
            get => _selectedItem;
            set
            {
                if (Set(ref _selectedItem, value))
                {
                    SyncDatesFromEntityToUi();
                }
            }
        }

        private string _issueDateHijriText;
        /// <summary>
        /// The four date texts form two linked pairs. A user edit on one side converts the value,
        /// writes the entity's date and updates the other side through the handlers further down.
        /// </summary>
        public string IssueDateHijriText
        {
            get => _issueDateHijriText;
            set
            {
                if (Set(ref _issueDateHijriText, value))
                {
                    OnIssueDateHijriChanged();
                }
            }
        }

        private string _issueDateGregorianText;
        public string IssueDateGregorianText
        {
            get => _issueDateGregorianText;
            set
            {
                if (Set(ref _issueDateGregorianText, value))
                {
                    OnIssueDateGregorianChanged();
                }
            }
        }

        private string _expiryDateHijriText;
        public string ExpiryDateHijriText
        {
            get => _expiryDateHijriText;
            set
            {
                if (Set(ref _expiryDateHijriText, value))
                {
                    OnExpiryDateHijriChanged();
                }
            }
        }

        private string _expiryDateGregorianText;
        public string ExpiryDateGregorianText
        {
            get => _expiryDateGregorianText;
            set
            {
                if (Set(ref _expiryDateGregorianText, value))
                {
                    OnExpiryDateGregorianChanged();
                }
            }
        }

        private bool _isWizardEditing;
        /// <summary>
        /// True only while the wizard holds an existing row opened through OnViewSelected. Add,
        /// save and cancel reset it together with WizardEditingPowerId.
        /// </summary>
        public bool IsWizardEditing
        {
            get => _isWizardEditing;
            private set => Set(ref _isWizardEditing, value);
        }

        private int? _wizardEditingPowerId;
        public int? WizardEditingPowerId
        {
            get => _wizardEditingPowerId;
            private set => Set(ref _wizardEditingPowerId, value);
        }
        #endregion

        #region Commands
        /// <summary>
        /// Built once in the constructor; each CanExecute predicate reads the permission flags and,
        /// where relevant, paging or selection state.
        /// </summary>
        public ICommand RefreshCommand { get; }
        public ICommand ToggleActiveFilterCommand { get; }
        public ICommand AddNewCommand { get; }
        public ICommand SearchCommand { get; }
        public ICommand ClearFiltersCommand { get; }
        public ICommand NextPageCommand { get; }
        public ICommand PrevPageCommand { get; }
        public ICommand ExportCommand { get; }
        public ICommand ViewSelectedCommand { get; } // عرض/تعديل توكيل محدد
        public ICommand DeleteSelectedCommand { get; } // حذف توكيل محدد
        #endregion

        /// <summary>
        /// Deletes the chosen power of attorney after confirmation and reloads the list; a power
        /// that a case still names cannot be deleted, and the database error says so.
        /// </summary>
        private async Task DeleteSelectedAsync(PowerOfAttorney? item)
        {
            // Checks again here, independently of the command's CanExecute. Rows with Id 0 or less
            // are ignored.
            if (item == null || item.Id <= 0 || !CanDelete) return;
            // Nothing is deleted unless the user answers Yes.
            if (MessageBox.Show($"حذف التوكيل رقم {item.PowerNumber}؟", "التوكيلات",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
            try
            {
                // After a successful delete the whole list is reloaded from the database, which
                // also recounts the pages.
                await _serviceFactory().DeleteAsync(item.Id);
                await LoadAsync();
            }
            catch (Exception ex)
            {
                // Uses the inner exception's message when one exists, otherwise the outer one.
                MessageBox.Show("تعذّر حذف التوكيل.\n" + (ex.InnerException?.Message ?? ex.Message),
                    "التوكيلات", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        #region Load & Search
        /// <summary>
        /// Refuses without CanView. Holding _ops, it fetches rows through a new service and fills
        /// customer and lawyer display names using a second context. It then sorts the rows newest
        /// first into _allItems and lets ApplyFiltersAndPaging rebuild Items and the pager.
        /// </summary>
        public async Task LoadAsync()
        {
            if (!CanView)
            {
                MessageBox.Show("لا تملك صلاحية استعراض التوكيلات.", "التوكيلات",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Waits for any export or other load to finish. Released in finally, so a failed query
            // never leaves later loads blocked.
            await _ops.WaitAsync();
            try
            {
                // ثبّت resolver النطاق قبل أي استعلام
                if (PowersOfAttorneyService.ResolveAuthContext is null)
                {
                    // Ensures a resolver exists before the service query, even when
                    // InitializeAuthAsync did not install one.
                    PowersOfAttorneyService.ResolveAuthContext = () => _authCtx;
                }

                // نجلب كل النتائج وندير التصفية/الترقيم داخليًا
                var rows = await _serviceFactory().GetListAsync(
                     null,
                     ShowOnlyActive ? (bool?)true : null,
                     CancellationToken.None
                 );

                // عبّئ بيانات العميل + المحامي الرئيسي بشكل مباشر لتفادي NULL في العرض
                try
                {
                    // A separate short-lived context, disposed at the end of this block, serves
                    // the name lookups. There are two queries in all, one for customers and one
                    // for their lawyers, however many rows there are.
                    using var ctx = IxreNor.Infrastructure.AppDbContextFactory.CreateDbContext();

                    // Only distinct, positive customer ids are queried. When there are none, the
                    // rows keep whatever names the service returned.
                    var customerIds = rows
                        .Select(p => p.CustomerId)
                        .Where(id => id > 0)
                        .Distinct()
                        .ToList();

                    if (customerIds.Count > 0)
                    {
                        var customers = await ctx.Customers
                            .AsNoTracking()
                            .Where(c => customerIds.Contains(c.Id))
                            .Select(c => new { Id = c.Id, Name = c.Name, Code = c.Code, PrimaryLawyerUserId = c.PrimaryLawyerUserId })
                            .ToListAsync();

                        // Customers without a primary lawyer contribute no id, and their rows get
                        // an empty lawyer name below.
                        var lawyerIds = customers
                            .Where(c => c.PrimaryLawyerUserId.HasValue)
                            .Select(c => c.PrimaryLawyerUserId.Value)
                            .Distinct()
                            .ToList();

                        var lawyers = await ctx.Users
                            .AsNoTracking()
                            .Where(u => lawyerIds.Contains(u.Id))
                            .Select(u => new { u.Id, u.FullName })
                            .ToListAsync();

                        // Dictionaries turn the per-row matching into lookups instead of repeated
                        // scans.
                        var customerById = customers.ToDictionary(c => c.Id, c => c);
                        // A null FullName becomes an empty string, so rows never display null.
                        var lawyerNameById = lawyers.ToDictionary(l => l.Id, l => l.FullName ?? string.Empty);

                        foreach (var p in rows)
                        {
                            // A row whose customer was not found gets an empty name, code and
                            // lawyer, so the text filters treat those fields as blank.
                            if (customerById.TryGetValue(p.CustomerId, out var c))
                            {
                                p.CustomerName = c.Name ?? string.Empty;
                                p.CustomerCode = c.Code ?? string.Empty;

                                if (c.PrimaryLawyerUserId.HasValue && lawyerNameById.TryGetValue(c.PrimaryLawyerUserId.Value, out var lawyerName))
                                    p.PrimaryLawyerName = lawyerName;
                                else
                                    p.PrimaryLawyerName = string.Empty;
                            }
                            else
                            {
                                p.CustomerName = string.Empty;
                                p.CustomerCode = string.Empty;
                                p.PrimaryLawyerName = string.Empty;
                            }
                        }
                    }
                }
                catch
                {
                    // في حال فشل تعبئة البيانات الإضافية لا نكسر اللوحة
                }

                // Newest CreatedAt first. Filtering and paging keep this order, so page 1 shows
                // the most recent rows.
                _allItems = rows.OrderByDescending(x => x.CreatedAt).ToArray();

                TotalCount = _allItems.Length;
                if (Page <= 0) Page = 1;

                ApplyFiltersAndPaging();
            }
            catch (Exception ex)
            {
                // Failures of the main query or the sort land here. Enrichment failures were
                // already swallowed above and never reach this message.
                MessageBox.Show("تعذّر تحميل قائمة التوكيلات.\n" + ex.Message,
                    "التوكيلات", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                _ops.Release();
            }
        }

        /// <summary>
        /// Synchronous despite its Task return. It reapplies the in-memory filters to _allItems
        /// without taking _ops or touching the database, then returns a completed task.
        /// </summary>
        public Task RunSearchAsync()
        {
            ApplyFiltersAndPaging();
            return Task.CompletedTask;
        }

        private void ApplyFiltersAndPaging()
        {
            // Filters compose lazily on _allItems and run once at ToList. Each blank filter is
            // skipped.
            IEnumerable<PowerOfAttorney> q = _allItems.AsEnumerable();

            // Repeats the active filter in memory, so turning ShowOnlyActive off still needs a
            // reload to bring inactive rows into _allItems.
            if (ShowOnlyActive)
                q = q.Where(x => x.IsActive);

            var query = (Query ?? "").Trim();
            if (!string.IsNullOrWhiteSpace(query))
            {
                // Free text matches the power number, principal name or customer name as a
                // case-insensitive substring; null fields count as empty.
                q = q.Where(x =>
                    (x.PowerNumber ?? "").Contains(query, StringComparison.OrdinalIgnoreCase) ||
                    (x.PrincipalName ?? "").Contains(query, StringComparison.OrdinalIgnoreCase) ||
                    (x.CustomerName ?? "").Contains(query, StringComparison.OrdinalIgnoreCase));
            }

            var code = (CustomerCode ?? "").Trim();
            if (!string.IsNullOrWhiteSpace(code))
            {
                q = q.Where(x => (x.CustomerCode ?? "").Contains(code, StringComparison.OrdinalIgnoreCase));
            }

            var principal = (PrincipalName ?? "").Trim();
            if (!string.IsNullOrWhiteSpace(principal))
            {
                q = q.Where(x => (x.PrincipalName ?? "").Contains(principal, StringComparison.OrdinalIgnoreCase));
            }

            var st = (SelectedStatus ?? "").Trim();
            if (!string.IsNullOrWhiteSpace(st))
            {
                q = q.Where(x => string.Equals(x.Status ?? "", st, StringComparison.OrdinalIgnoreCase));
            }

            if (TryParseDateOnly(IssueDateFromText, out var issueFrom))
            {
                // Bounds are inclusive. The From bound compares the stored day with midnight, the
                // To bound with the last tick of its day. Rows without that date are dropped
                // whenever the bound is set.
                q = q.Where(x => x.IssueDate.HasValue && x.IssueDate.Value.Date >= issueFrom.ToDateTime(TimeOnly.MinValue));
            }

            if (TryParseDateOnly(IssueDateToText, out var issueTo))
            {
                q = q.Where(x => x.IssueDate.HasValue && x.IssueDate.Value.Date <= issueTo.ToDateTime(TimeOnly.MaxValue));
            }

            if (TryParseDateOnly(ExpiryDateFromText, out var expFrom))
            {
                q = q.Where(x => x.ExpiryDate.HasValue && x.ExpiryDate.Value.Date >= expFrom.ToDateTime(TimeOnly.MinValue));
            }

            if (TryParseDateOnly(ExpiryDateToText, out var expTo))
            {
                q = q.Where(x => x.ExpiryDate.HasValue && x.ExpiryDate.Value.Date <= expTo.ToDateTime(TimeOnly.MaxValue));
            }

            var filtered = q.ToList();

            // From here on TotalCount is the filtered count, which the pager properties use.
            TotalCount = filtered.Count;
            if (Page <= 0) Page = 1;
            // Clamps Page into the range 1 to pageCount. With 45 rows and PageSize 20, a Page of 5
            // becomes 3, and an empty result still allows page 1.
            var pageCount = Math.Max(1, (TotalCount + PageSize - 1) / PageSize);
            if (Page > pageCount) Page = pageCount;

            // Page 3 skips 40 rows and takes up to 20, giving the last 5.
            var pageItems = filtered.Skip((Page - 1) * PageSize).Take(PageSize).ToList();

            // Items is bound to the UI, so the refill runs on the application dispatcher; Invoke
            // blocks until it is done.
            Application.Current.Dispatcher.Invoke(() =>
            {
                Items.Clear();
                foreach (var it in pageItems) Items.Add(it);
            });
        }

        /// <summary>
        /// Accepts only the two invariant Gregorian forms after trimming. Blank or any other text
        /// returns false, and the caller then skips that bound.
        /// </summary>
        private static bool TryParseDateOnly(string text, out DateOnly value)
        {
            value = default;
            if (string.IsNullOrWhiteSpace(text)) return false;
            text = text.Trim();

            // صيغة ميلادي القياسية yyyy-MM-dd أو yyyy/MM/dd
            if (DateTime.TryParseExact(text, new[] { "yyyy-MM-dd", "yyyy/MM/dd" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
            {
                value = DateOnly.FromDateTime(dt);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Each setter that changes restarts the debounce timer, and the search below runs at once,
        /// so one more search follows after the timer interval.
        /// </summary>
        private void ClearFilters()
        {
            Query = null;
            CustomerCode = null;
            PrincipalName = null;
            SelectedStatus = null;
            IssueDateFromText = null;
            IssueDateToText = null;
            ExpiryDateFromText = null;
            ExpiryDateToText = null;
            Page = 1;
            _ = RunSearchAsync();
        }
        #endregion

        #region Export
        /// <summary>
        /// Holds _ops across the dialog and the write, so no load replaces Items while they are
        /// exported. Cancelling the dialog or leaving the file name blank returns without
        /// exporting, and finally still releases the semaphore.
        /// </summary>
        private async Task ExportAsync()
        {
            await _ops.WaitAsync();
            try
            {
                var sfd = new SaveFileDialog
                {
                    Title = "تصدير قائمة التوكيلات",
                    Filter = "Excel Workbook (*.xlsx)|*.xlsx",
                    FileName = $"PowersOfAttorney_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx",
                    DefaultExt = ".xlsx",
                    AddExtension = true,
                    OverwritePrompt = true
                };

                if (sfd.ShowDialog() != true || string.IsNullOrWhiteSpace(sfd.FileName))
                    return;

                var svc = _serviceFactory();
                // The message shows the path returned by the service rather than the one chosen in
                // the dialog.
                var path = await svc.ExportToExcelAsync(Items, sfd.FileName, default);

                MessageBox.Show(
                    "تم تصدير قائمة التوكيلات إلى ملف Excel.\n\n" + path,
                    "التوكيلات - تصدير",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "تعذّر تصدير التوكيلات إلى Excel.\n" + ex.Message,
                    "التوكيلات - تصدير",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                _ops.Release();
            }
        }
        #endregion

        #region Dates & Commands
        /// <summary>
        /// Raised only while SyncDatesFromEntityToUi writes the texts; the change handlers return
        /// early while it is set.
        /// </summary>
        private bool _isSynchronizingDates;

        /// <summary>
        /// With no selection, all four texts become empty. Otherwise the date helper produces
        /// display values from each stored Gregorian date and Hijri text, and the Gregorian side is
        /// formatted as yyyy-MM-dd. The flag is cleared in finally, including on the early return.
        /// </summary>
        private void SyncDatesFromEntityToUi()
        {
            _isSynchronizingDates = true;
            try
            {
                if (SelectedItem == null)
                {
                    IssueDateGregorianText = string.Empty;
                    IssueDateHijriText = string.Empty;
                    ExpiryDateGregorianText = string.Empty;
                    ExpiryDateHijriText = string.Empty;
                    return;
                }

                IxreNor.Common.PowerOfAttorneyDateHelper.ResolveForDisplay(
                    SelectedItem.IssueDate, SelectedItem.IssueDateHijri,
                    out var issueGreg, out var issueHijri);
                IssueDateGregorianText = issueGreg?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? string.Empty;
                IssueDateHijriText = issueHijri ?? string.Empty;

                IxreNor.Common.PowerOfAttorneyDateHelper.ResolveForDisplay(
                    SelectedItem.ExpiryDate, SelectedItem.ExpiryDateHijri,
                    out var expGreg, out var expHijri);
                ExpiryDateGregorianText = expGreg?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? string.Empty;
                ExpiryDateHijriText = expHijri ?? string.Empty;
            }
            finally
            {
                _isSynchronizingDates = false;
            }
        }

        /// <summary>
        /// Returns empty when the helper cannot format the date, which then clears the Hijri text.
        /// Slashes in the helper's text become dashes.
        /// </summary>
        private static string FormatHijri(DateTime gregorianDate)
        {
            if (IxreNor.Common.PowerOfAttorneyDateHelper.TryFormatHijri(gregorianDate, out string text))
                return text.Replace('/', '-'); // توحيد الفاصل
            return string.Empty;
        }

        private static bool TryParseGregorian(string text, out DateTime result)
        {
            return IxreNor.Common.PowerOfAttorneyDateHelper.TryParseGregorian(text, out result);
        }

        private static bool TryParseHijriToGregorian(string hijriText, out DateTime gregorian)
        {
            return IxreNor.Common.PowerOfAttorneyDateHelper.TryParseHijri(hijriText, out gregorian);
        }

        /// <summary>
        /// A blank Gregorian text clears the entity date and the Hijri text. Parsable text writes
        /// the entity and fills the Hijri text. Unparsable text changes nothing, so half-typed
        /// input leaves the stored date as it was.
        /// </summary>
        private void OnIssueDateGregorianChanged()
        {
            if (_isSynchronizingDates || SelectedItem == null) return;

            if (string.IsNullOrWhiteSpace(IssueDateGregorianText))
            {
                SelectedItem.IssueDate = null;
                IssueDateHijriText = string.Empty;
                return;
            }

            if (TryParseGregorian(IssueDateGregorianText, out var dt))
            {
                SelectedItem.IssueDate = dt;
                // Setting the Hijri text runs OnIssueDateHijriChanged, which may rewrite the
                // Gregorian text as yyyy-MM-dd. The exchange stops once a setter sees an unchanged
                // value.
                IssueDateHijriText = FormatHijri(dt);
            }
        }

        /// <summary>
        /// Mirror of the Gregorian handler: the Hijri text is the input, and the Gregorian text in
        /// yyyy-MM-dd is the output.
        /// </summary>
        private void OnIssueDateHijriChanged()
        {
            if (_isSynchronizingDates || SelectedItem == null) return;

            if (string.IsNullOrWhiteSpace(IssueDateHijriText))
            {
                SelectedItem.IssueDate = null;
                IssueDateGregorianText = string.Empty;
                return;
            }

            if (TryParseHijriToGregorian(IssueDateHijriText, out var gdt))
            {
                SelectedItem.IssueDate = gdt;
                IssueDateGregorianText = gdt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// The same rules as the issue-date pair, applied to ExpiryDate.
        /// </summary>
        private void OnExpiryDateGregorianChanged()
        {
            if (_isSynchronizingDates || SelectedItem == null) return;

            if (string.IsNullOrWhiteSpace(ExpiryDateGregorianText))
            {
                SelectedItem.ExpiryDate = null;
                ExpiryDateHijriText = string.Empty;
                return;
            }

            if (TryParseGregorian(ExpiryDateGregorianText, out var dt))
            {
                SelectedItem.ExpiryDate = dt;
                ExpiryDateHijriText = FormatHijri(dt);
            }
        }

        /// <summary>
        /// The same rules as the issue-date Hijri handler, applied to ExpiryDate.
        /// </summary>
        private void OnExpiryDateHijriChanged()
        {
            if (_isSynchronizingDates || SelectedItem == null) return;

            if (string.IsNullOrWhiteSpace(ExpiryDateHijriText))
            {
                SelectedItem.ExpiryDate = null;
                ExpiryDateGregorianText = string.Empty;
                return;
            }

            if (TryParseHijriToGregorian(ExpiryDateHijriText, out var gdt))
            {
                SelectedItem.ExpiryDate = gdt;
                ExpiryDateGregorianText = gdt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// فتح نموذج "إضافة توكيل جديد" داخل نفس الويزارد.
        /// يُستدعى عند الضغط على زر "إضافة توكيل".
        /// </summary>
        private async void OnAddNew()
        {
            // Repeats the CanAdd check and, unlike the disabled command, explains the refusal with
            // a message.
            if (!CanAdd)
            {
                MessageBox.Show("لا تملك صلاحية إضافة توكيل جديد.", "التوكيلات - إضافة",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // Resets every wizard field to a blank new record that is active and carries the
                // first Statuses entry as its status.
                IsWizardEditing = false;
                WizardEditingPowerId = null;

                WizardVm.HeaderTitle = "توكيل جديد";
                WizardVm.SelectedCustomer = null;
                WizardVm.CustomerId = null;
                WizardVm.SelectedLawyerName = string.Empty;
                WizardVm.IsActive = true;
                WizardVm.Status = "ساري";

                WizardVm.PowerNumber = null;
                WizardVm.PrincipalName = null;
                WizardVm.IssueDateText = null;
                WizardVm.IssueDateHijriText = null;
                WizardVm.ExpiryDateText = null;
                WizardVm.ExpiryDateHijriText = null;
                WizardVm.Notes = null;

                // Attachment clearing is wrapped separately, so a failure there does not stop the
                // tab from opening.
                try { WizardVm.Attachments.Clear(); } catch { }

                WizardVm.SaveStatusMessage = "جاهز للحفظ.";
                WizardVm.CanSave = true;

                // The tab is requested only after the reset, so it never shows the previous
                // record.
                RequestOpenWizardTab?.Invoke(this, EventArgs.Empty);
                await Task.CompletedTask;
            }
            catch (Exception ex)
            {
                MessageBox.Show("حدث خطأ أثناء تحضير نموذج إضافة التوكيل.\n" + ex.Message,
                    "التوكيلات - إضافة", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Takes the row from the command parameter and falls back to SelectedItem; when both are
        /// null it does nothing.
        /// </summary>
        private async void OnViewSelected(PowerOfAttorney item)
        {
            if (!CanView)
                return;

            if (item == null)
                item = SelectedItem;

            if (item == null)
                return;

            try
            {
                // حدّث SelectedItem أولاً
                SelectedItem = item;

                // حدّث رأس الويزارد والبيانات
                IsWizardEditing = true;
                // Edit state records which row the wizard holds; the save and cancel paths clear
                // it.
                WizardEditingPowerId = item.Id;

                // The wizard is filled before the tab opens, so the tab shows this row's data.
                await WizardVm.LoadFromEntityAsync(item);

                // A row without a power number is titled by its id, for example #12.
                var header = item.PowerNumber is null ? $"#{item.Id}" : item.PowerNumber;
                WizardVm.HeaderTitle = "عرض / تعديل التوكيل رقم " + header;
                WizardVm.SaveStatusMessage = "يمكنك الآن تعديل بيانات التوكيل ثم الضغط على حفظ.";
                WizardVm.CanSave = true;

                // افتح تبويب الويزارد
                RequestOpenWizardTab?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                MessageBox.Show("حدث خطأ أثناء فتح التوكيل المحدد.\n" + ex.Message,
                    "التوكيلات - عرض المحدد", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        #endregion

        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Compares with object.Equals, so strings compare by value and equal assignments raise
        /// nothing. Returns true only on a change, which the setters above test before running
        /// their side effects.
        /// </summary>
        private bool Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (Equals(field, value)) return false;
            field = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name)); return true;
        }
        /// <summary>
        /// Used for computed properties such as HasNext and PageInfo, which have no field to pass
        /// to Set.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        #endregion
    }
}
