/*
 * Drives a WPF contracts page. It holds the search filters, the paged result list, the lookup
 * lists for lawyers, services and customers, and a ContractsWizardViewModel that holds either a
 * blank add form or an opened contract. Filter setters restart a 420 ms debounce timer whose tick
 * runs RunSearchAsync, which builds a ContractsSearchRequest, calls ContractsService.SearchAsync
 * and copies the page into Items on the UI thread. Permissions are resolved asynchronously after
 * construction: InitializeAuthAsync loads an AuthContext, rebuilds the service factory around it,
 * sets CanAdd and CanEdit, and only then builds the default wizard and runs the first search.
 * Search, lookup refresh, export, opening a wizard and saving all take the single-slot _ops
 * semaphore, so they run one at a time; follow-up calls started without awaiting wait for that
 * slot.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using ClosedXML.Excel;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using IxreNor.Common;
using IxreNor.Entities;
using IxreNor.Infrastructure;
using IxreNor.Infrastructure.Auth;
using IxreNor.Models;
using IxreNor.Services;
using IxreNor.ViewModels;

namespace IxreNor.ViewModels
{
    public sealed class ContractsViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Passed to every ContractsWizardViewModel this page creates; the permission data itself
        /// comes from the static AuthService calls in InitializeAuthAsync and CanEditRow.
        /// </summary>
        private readonly AuthService _auth;

        // ===================== ضوابط الصلاحيات في الصفحة =====================
        private AuthContext? _authCtx;
        /// <summary>
        /// Set only by ApplyUiPermissions for an associate lawyer with no add or edit permission,
        /// and combined with !CanAdd when the default and add forms decide whether to open
        /// read-only.
        /// </summary>
        private bool _isAssociateReadOnly;

        /// <summary>
        /// Creates a fresh ContractsService with its own DbContext on each call. Until
        /// InitializeAuthAsync replaces it, the service gets a null auth context, and the
        /// constructor's first lookup refresh is started while this version is in place.
        /// </summary>
        private Func<ContractsService> _serviceFactory = () => new ContractsService(AppDbContextFactory.CreateDbContext(), null);
        /// <summary>
        /// Single-slot gate shared by search, lookup refresh, export, wizard opening and save, so
        /// only one of them talks to the service or rewrites the bound collections at a time. A
        /// method that starts another of these without awaiting it leaves that call waiting until
        /// the gate is released.
        /// </summary>
        private readonly SemaphoreSlim _ops = new(1, 1);

        /// <summary>
        /// Token source of the latest search; each new RunSearchAsync cancels the previous one, so
        /// a search still waiting for _ops or for the service gives way to the newer request.
        /// </summary>
        private CancellationTokenSource? _searchCts;

        /// <summary>
        /// Item type of the Customers list, shown through Display, which returns the name
        /// unchanged.
        /// </summary>
        public sealed record CustomerLite(int Id, string Name)
        {
            public string Display => Name;
        }

        /// <summary>
        /// Sets up collections, commands and the debounce timer synchronously, then starts two
        /// tasks without awaiting them: a lookup refresh under the initial auth-less service
        /// factory, and InitializeAuthAsync, which later applies permissions, builds the default
        /// wizard and runs the first search.
        /// </summary>
        public ContractsViewModel()
        {
            _auth = new AuthService();

            // تعبئة أولية سريعة للقوائم المنسدلة
            Statuses = new ObservableCollection<string>(new[] { "جديد", "ساري", "مغلق", "مجدد", "ملغي" });
            // Lawyers and Customers start empty and are filled by SmartRefreshLookupsAsync.
            Lawyers = new ObservableCollection<UserLiteDto>();
            Customers = new ObservableCollection<CustomerLite>();

            _ = SmartRefreshLookupsAsync(force: true);

            // أوامر
            SearchCommand = new RelayCommand(_ => _ = RunSearchAsync(), _ => true);
            ClearFiltersCommand = new RelayCommand(_ => ClearFilters(), _ => true);
            // Refresh forces the search back to page 1.
            RefreshCommand = new RelayCommand(_ => _ = RunSearchAsync(true), _ => true);
            // Paging changes Page first and then searches without force, so the new page number is
            // kept; HasNext and HasPrev decide whether the buttons are enabled.
            NextPageCommand = new RelayCommand(_ => { Page++; _ = RunSearchAsync(); }, _ => HasNext);
            PrevPageCommand = new RelayCommand(_ => { Page--; _ = RunSearchAsync(); }, _ => HasPrev);
            // Export is enabled only while the current page has rows; ExportAsync checks the count
            // again after taking _ops.
            ExportCommand = new RelayCommand(async _ => await ExportAsync(), _ => Items.Count > 0);

            OpenAddContractCommand = new RelayCommand(_ => OpenWizardForAdd(), _ => CanAdd);
            // Edit is always enabled; whether the opened form can be changed is decided per row by
            // CanEditRow.
            OpenEditContractCommand = new RelayCommand(row => OpenWizardForEdit(row as ContractListItem), _ => true);
            OpenRenewContractCommand = new RelayCommand(row => OpenWizardForRenewal(row as ContractListItem), _ => CanAdd);

            // Save is enabled only while a wizard exists and reports CanSave.
            SaveCommand = new RelayCommand(async _ => await SaveAsync(), _ => WizardVm != null && WizardVm.CanSave);
            CloseWizardCommand = new RelayCommand(_ => CloseWizardFromUi(), _ => true);

            // Each filter change restarts this 420 ms timer, so several quick keystrokes produce
            // one search, 420 ms after the last change. The tick stops the timer first so it fires
            // once per burst.
            _debounceTimer.Interval = TimeSpan.FromMilliseconds(420);
            _debounceTimer.Tick += async (_, __) =>
            {
                _debounceTimer.Stop();
                await RunSearchAsync();
            };

            // Set after the commands exist; the Page setter raises the pager notifications, and
            // PageSize feeds the HasNext and PageInfo arithmetic.
            Page = 1;
            PageSize = 20;

            // تجهيز _authCtx مرة واحدة (بدون async داخل المُنشئ)
            _ = InitializeAuthAsync();
        }
        

        /// <summary>
        /// Runs once from the constructor. It prefers the signed-in user's context; otherwise it
        /// builds one from the current user id, and leaves _authCtx null when that id is zero or
        /// negative, which ApplyUiPermissions treats as full access. The order matters: the factory
        /// is swapped before permissions and the default wizard are built, so that wizard and the
        /// following lookup refresh and search use the auth-aware service.
        /// </summary>
        private async Task InitializeAuthAsync()
        {
            try
            {
                // 1) هل الموظف داخل النظام الآن؟
                var current = AuthService.GetCurrentUser();
                // A missing user or a non-positive UserId counts as no session here.
                if (current == null || current.UserId <= 0)
                {
                    // 2) إن لم يكن current موجود، حاول جلب UserId ثم تحميل صلاحياته
                    var userId = AuthService.GetCurrentUserIdOrZero();
                    _authCtx = (userId > 0)
                        ? await AuthContextExtensions.BuildAuthContextAsync(userId)
                        : null;
                }
                else
                {
                    _authCtx = current;
                }

                // بعد تجهيز الصلاحيات:
                _serviceFactory = () => new ContractsService(AppDbContextFactory.CreateDbContext(), _authCtx);

                ApplyUiPermissions();                 // يظهر/يخفي وفق الصلاحيات
                EnsureDefaultWizardVm(force: true);   // تجهيز فورم "عقد جديد" افتراضيًا

                // ثم تحديث اللوك-أب والبحث
                await SmartRefreshLookupsAsync(force: true);
                // force resets the page to 1 for the first search.
                await RunSearchAsync(force: true);
            }
            catch
            {
                // fallback: لو صار خطأ، جرّب على الأقل تعبئة الفورم
                EnsureDefaultWizardVm(force: true);
                // When the failure came before ApplyUiPermissions, CanAdd is still false, so the
                // fallback form opens read-only; when it came before the factory swap, these calls
                // still use the auth-less service.
                _ = SmartRefreshLookupsAsync(force: true);
                await RunSearchAsync(force: true);
            }
        }

        /// <summary>
        /// Turns _authCtx into CanAdd and CanEdit through checks in a fixed order: no context
        /// grants everything; an admin-like context grants everything; a primary lawyer, a team
        /// manager, or a holder of Contracts.EditAll or Contracts.Manage gets everything; otherwise
        /// Contracts.Add and Contracts.Edit decide, except that an associate with none of them
        /// becomes read-only and an accountant loses both. Example: the accountant role plus
        /// Contracts.Add ends with CanAdd false, but the same user who also has the Lawyer role
        /// gets full access, because the primary-lawyer check runs first.
        /// </summary>
        private void ApplyUiPermissions()
        {
            // قاعدة مرجعية درجات التحكم:
            // - صلاحية الإضافة: يُسمح عند وجود الصلاحية مع الأدوار المسموح لها
            // - العرض: متاح لجميع من يملك صلاحية العرض المطلوبة
            // - (معلومة) Associate: عرض فقط

            bool canAdd = false;
            bool canEdit = false;
            // Reset on every call so an earlier associate result does not linger.
            _isAssociateReadOnly = false;

            if (_authCtx == null)
            {
                // لو ما فيه جلسة أو auth معطّل: اسمح بكل شيء
                canAdd = true;
                canEdit = true;
            }
            else
            {
                // حالات الإدارة: admin/sysadmin → كل شيء مسموح
                if (IsAdminLike(_authCtx))
                {
                    canAdd = true;
                    canEdit = true;
                }
                else
                {
                    var isPrimary = IsPrimaryLawyer(_authCtx);
                    var isManager = IsTeamManager(_authCtx);
                    var isAssoc = IsAssociateLawyer(_authCtx);
                    var isAccountant = IsAccountant(_authCtx);

                    // صلاحيات تحرير على مستوى المورد أو عمومية تعطي Edit لأي عقد
                    var hasEditAll = _authCtx.HasAny("Contracts.EditAll", "Contracts.Manage");

                    // صلاحيات إضافة/تحرير عامة
                    var hasAdd = _authCtx.Has("Contracts.Add");
                    var hasEdit = _authCtx.Has("Contracts.Edit");

                    // حالات أدوار خاصة: مدير فريق / محامي أساسي → وصولهم كامل في هذه الصفحة
                    if (isPrimary || isManager || hasEditAll)
                    {
                        canAdd = true;
                        canEdit = true;
                    }
                    else
                    {
                        // محامي منتسب: قراءة فقط بشكل افتراضي (ما لم توجد صلاحية تعديل/إضافة عامة)
                        if (isAssoc && !hasEditAll && !hasEdit && !hasAdd)
                        {
                            canAdd = false;
                            canEdit = false;
                            _isAssociateReadOnly = true;
                        }
                        else
                        {
                            // Inside this branch hasEditAll is already false, so only
                            // Contracts.Add and Contracts.Edit decide the outcome here.
                            canAdd = hasEditAll || hasAdd;
                            canEdit = hasEditAll || hasEdit;
                        }                       

                        // محاسب: لا نضيف/نحرر افتراضيًا رغم أنه يرى العقود
                        if (isAccountant)
                        {
                            // Runs after the associate check and overrides it, so the accountant
                            // role removes add and edit even when Contracts.Add or Contracts.Edit
                            // is held; it does not set the read-only flag.
                            canAdd = false;
                            canEdit = false;
                        }
                    }
                }
            }

            // The backing fields are written directly because CanAdd and CanEdit have no setters,
            // so the change notifications below are raised by hand.
            _canAdd = canAdd;
            _canEdit = canEdit;

            // تحديث الأزرار
            OnPropertyChanged(nameof(CanAdd));
            OnPropertyChanged(nameof(CanEdit));
        }

        /// <summary>
        /// True for system or admin contexts, contexts flagged CanEditAll, or the sysadmin and
        /// admin roles.
        /// </summary>
        private static bool IsAdminLike(AuthContext ctx)
        {
            return ctx.IsSystem || ctx.IsAdmin || ctx.CanEditAll
                   || ctx.HasRole("sysadmin")
                   || ctx.HasRole("admin");
        }

        /// <summary>
        /// The role is checked under several spellings and casings, including the plain Lawyer
        /// role.
        /// </summary>
        private static bool IsPrimaryLawyer(AuthContext ctx)
        {
            return ctx.HasRole("Lawyer.Primary") || ctx.HasRole("lawyer") || ctx.HasRole("Lawyer")
                   || ctx.HasRole("lawyer.primary") || ctx.HasRole("Lawyer.Primary");
        }

        private static bool IsAssociateLawyer(AuthContext ctx)
        {
            return ctx.HasRole("Lawyer.Associate") || ctx.HasRole("lawyer.associate");
        }

        private static bool IsAccountant(AuthContext ctx)
        {
            return ctx.HasRole("Finance.Accountant") || ctx.HasRole("accountant") || ctx.HasRole("Finance.Accountant");
        }

        /// <summary>
        /// A team manager counts under any of three role names, including the plain Manager role.
        /// </summary>
        private static bool IsTeamManager(AuthContext ctx)
        {
            return ctx.HasRole("Team.Manager") || ctx.HasRole("team_manager") || ctx.HasRole("Manager");
        }


        // فورم "عقد جديد" افتراضي عند الدخول
        private void EnsureDefaultWizardVm(bool force)
        {
            // Without force an existing wizard is kept; every caller in this class passes force:
            // true, so the form is always rebuilt.
            if (!force && WizardVm is not null)
                return;

            // Clearing the selection detaches the list selection from a form that creates a new
            // contract.
            SelectedContract = null;
            OnPropertyChanged(nameof(SelectedContract));

            // Defaults for a new contract: 15 percent VAT, start today, no advance, monthly cycle,
            // one installment, no first due date, 7 grace days, differences carried forward and
            // holidays counted as normal days. OpenWizardForAdd builds an identical set of values.
            var dto = new ContractDto
            {
                VatRate = 15m,
                StartDate = DateOnly.FromDateTime(DateTime.Today),
                AdvancePayment = 0m,
                CycleType = "شهري",
                Installments = 1,
                FirstDueDate = null,
                GraceDays = 7,
                AutoCarryDifferences = true,
                CountHolidaysAsNormalDays = true
            };

            // قراءة فقط إذا موظف مرتبط بمحامي منتسب (بدون صلاحية تعديل عامة)
            var isAssociateReadOnly = _isAssociateReadOnly || !CanAdd;

            // مرّر service, auth, وعلم القراءة فقط
            WizardVm = new ContractsWizardViewModel(dto, this, _serviceFactory, _auth, isAssociateReadOnly)
            {
                HeaderTitle = "إضافة عقد"
            };
            // WizardVm has a private setter without notification, so every assignment is followed
            // by a manual PropertyChanged. The wizard keeps whichever _serviceFactory delegate was
            // current when it was created.
            OnPropertyChanged(nameof(WizardVm));

            // Fills the new wizard's services and reselects its customer once _ops is free.
            _ = SmartRefreshLookupsAsync(force: true);

            // Resets the open flag and content while WizardVm itself stays set.
            IsWizardOpen = false;
            WizardContent = null;
            // Asks WPF to re-evaluate CanExecute so Save and the other buttons reflect the new
            // wizard; any exception from this is swallowed.
            try { CommandManager.InvalidateRequerySuggested(); } catch { }
        }

        // زر X يستدعي الإغلاق
        private void CloseWizardFromUi()
        {
            // Closing from the X button never throws into the UI; any failure in CloseWizard is
            // ignored.
            try { CloseWizard(); } catch { }
        }

        // ============================ UI State ============================
        private string? _query;
        public string? Query
        {
            get => _query;
            set
            {
                // Only a real change, as reported by Set, restarts the debounce, so assigning the
                // same text again does not search; the other filters follow the same pattern.
                if (Set(ref _query, value))
                    DebounceSearch();
            }
        }

        private string? _customerCode;
        public string? CustomerCode
        {
            get => _customerCode;
            set
            {
                if (Set(ref _customerCode, value))
                    DebounceSearch();
            }
        }

        public ObservableCollection<UserLiteDto> Lawyers { get; }
        private int? _selectedLawyerId;
        public int? SelectedLawyerId
        {
            get => _selectedLawyerId;
            set
            {
                if (Set(ref _selectedLawyerId, value))
                    DebounceSearch();
            }
        }

        /// <summary>
        /// Fixed status list set in the constructor, not loaded from the service.
        /// </summary>
        public ObservableCollection<string> Statuses { get; }
        private string? _selectedStatus;
        public string? SelectedStatus
        {
            get => _selectedStatus;
            set
            {
                if (Set(ref _selectedStatus, value))
                    DebounceSearch();
            }
        }

        private string? _startDateFromText;
        public string? StartDateFromText
        {
            get => _startDateFromText;
            set
            {
                // The text is kept as typed and parsed only when the search runs, see
                // ParseDateOrNull.
                if (Set(ref _startDateFromText, value))
                    DebounceSearch();
            }
        }

        private string? _startDateToText;
        public string? StartDateToText
        {
            get => _startDateToText;
            set
            {
                if (Set(ref _startDateToText, value))
                    DebounceSearch();
            }
        }

        private int _page;
        public int Page
        {
            get => _page;
            // Unlike the filters, changing Page does not schedule a search; callers run
            // RunSearchAsync themselves. UpdatePager runs even when the value is unchanged.
            set { Set(ref _page, value); UpdatePager(); }
        }

        public int PageSize { get; set; }

        private int _totalCount;
        public int TotalCount
        {
            get => _totalCount;
            // Set only from search results; each assignment refreshes the pager state.
            private set { Set(ref _totalCount, value); UpdatePager(); }
        }

        public bool HasPrev => Page > 1;
        /// <summary>
        /// Example: page 2, size 20, total 45 gives 40 &lt; 45, so a next page exists; on page 3,
        /// 60 &lt; 45 is false.
        /// </summary>
        public bool HasNext => Page * PageSize < TotalCount;
        /// <summary>
        /// The page count rounds up: (45 + 19) / 20 = 3. With no records it reads page 1 of 0.
        /// PageSize must stay positive because it is a divisor here; the constructor sets 20.
        /// </summary>
        public string PageInfo => $"الصفحة {Page} / {((TotalCount + PageSize - 1) / PageSize)} — السجلات: {TotalCount}";

        private void UpdatePager()
        {
            OnPropertyChanged(nameof(HasPrev));
            OnPropertyChanged(nameof(HasNext));
            OnPropertyChanged(nameof(PageInfo));
        }

        /// <summary>
        /// Holds only the current page of results, replaced wholesale by each search; both exports
        /// read from it.
        /// </summary>
        public ObservableCollection<ContractListItem> Items { get; } = new();

        private ContractListItem? _selectedContract;
        public ContractListItem? SelectedContract
        {
            get => _selectedContract;
            set => Set(ref _selectedContract, value);
        }

        // ============================ Wizard state ============================
        private bool _isWizardOpen;
        public bool IsWizardOpen
        {
            get => _isWizardOpen;
            set => Set(ref _isWizardOpen, value);
        }

        private object? _wizardContent;
        public object? WizardContent
        {
            get => _wizardContent;
            set => Set(ref _wizardContent, value);
        }

        /// <summary>
        /// Null before InitializeAuthAsync builds the first form and briefly inside CloseWizard;
        /// otherwise the default add form or a form for an opened contract.
        /// </summary>
        public ContractsWizardViewModel? WizardVm { get; private set; }

        /// <summary>
        /// Written only by ApplyUiPermissions; false until permissions are applied.
        /// </summary>
        private bool _canAdd;
        public bool CanAdd => _canAdd;

        private bool _canEdit;
        public bool CanEdit => _canEdit;

        // =============================== Commands ===============================
        public ICommand SearchCommand { get; }
        public ICommand ClearFiltersCommand { get; }
        public ICommand RefreshCommand { get; }
        public ICommand NextPageCommand { get; }
        public ICommand PrevPageCommand { get; }
        public ICommand ExportCommand { get; }

        public ICommand OpenAddContractCommand { get; }
        public ICommand OpenEditContractCommand { get; }
        public ICommand OpenRenewContractCommand { get; }
        public ICommand SaveCommand { get; }
        public ICommand CloseWizardCommand { get; }

        // ============================ Search logic ============================
        private readonly DispatcherTimer _debounceTimer = new();

        /// <summary>
        /// Restarting the timer postpones the pending search by another full interval.
        /// </summary>
        private void DebounceSearch()
        {
            _debounceTimer.Stop();
            _debounceTimer.Start();
        }

        /// <summary>
        /// Refreshes the page after a save: awaits a search reset to page 1, starts a lookup
        /// refresh without awaiting it, then raises ContractSaved. Each step has its own try so a
        /// failure in one does not skip the next; the second one catches only exceptions thrown
        /// before the refresh's first await, because its task is not awaited.
        /// </summary>
        internal async Task NotifyContractSavedAsync()
        {
            try
            {
                await RunSearchAsync(force: true);
            }
            catch
            {
                // ignore
            }

            try
            {
                _ = SmartRefreshLookupsAsync(force: false);
            }
            catch
            {
                // ignore
            }

            try
            {
                ContractSaved?.Invoke();
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Loads lawyers, services and customers through one service instance while holding _ops,
        /// and writes them into the bound collections on the UI thread. After each reload it
        /// reselects the wizard's current service and customer by id, so the selection points to an
        /// object in the new list. refreshCustomers false skips the customer list.
        /// </summary>
        public async Task SmartRefreshLookupsAsync(bool force = false, bool refreshCustomers = true)
        {
            await _ops.WaitAsync();
            try
            {
                // The service is created after the gate is taken, so it uses whichever factory is
                // current at that moment.
                var svc = _serviceFactory();

                var lookups = await svc.GetLookupsAsync();

                // Dispatcher.Invoke blocks until the UI thread has applied the changes, so the
                // lists are complete before the customer step begins.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    Lawyers.Clear();
                    foreach (var l in lookups.Lawyers)
                        Lawyers.Add(l);

                    if (WizardVm is not null)
                    {
                        WizardVm.Services.Clear();
                        foreach (var s in lookups.Services)
                            WizardVm.Services.Add(s);

                        // A contract whose service id is zero or negative keeps its current
                        // selection; an id not found in the new list also leaves SelectedService
                        // unchanged.
                        if (WizardVm.Contract is not null && WizardVm.Contract.ServiceId > 0)
                        {
                            var curSvc = lookups.Services.FirstOrDefault(x => x.Id == WizardVm.Contract.ServiceId);
                            if (curSvc is not null)
                                WizardVm.SelectedService = curSvc;
                        }
                    }
                });

                if (refreshCustomers)
                {
                    // Read before the await so the reselection targets the customer chosen when
                    // the refresh started.
                    var currentCustomerId = WizardVm?.Contract?.CustomerId;

                    var list = await svc.GetCustomersLiteAsync();
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        Customers.Clear();
                        foreach (var (Id, Name) in list)
                            Customers.Add(new CustomerLite(Id, Name));

                        // Unlike the service, an id missing from the new customer list sets
                        // SelectedCustomer to null.
                        if (WizardVm is not null && currentCustomerId.HasValue && currentCustomerId.Value > 0)
                        {
                            var curCust = Customers.FirstOrDefault(c => c.Id == currentCustomerId.Value);
                            WizardVm.SelectedCustomer = curCust;
                        }
                    });
                }
            }
            finally
            {
                _ops.Release();
            }
        }
        public ObservableCollection<CustomerLite> Customers { get; }

        /// <summary>
        /// Runs the filtered search for the current Page; force resets Page to 1 first, as after a
        /// save or a refresh. The previous search is cancelled and a new token created before
        /// waiting on _ops, so superseded searches queued behind the gate return without querying.
        /// Cancellation is silent; any other error shows a message box and leaves the previous
        /// Items and TotalCount in place.
        /// </summary>
        public async Task RunSearchAsync(bool force = false)
        {
            // Stops a pending debounce so the timer does not repeat a search that is already
            // running.
            _debounceTimer.Stop();

            if (force && Page != 1)
                Page = 1;

            _searchCts?.Cancel();
            _searchCts = new CancellationTokenSource();
            var ct = _searchCts.Token;

            // A search cancelled while waiting returns here without releasing the gate, since it
            // never held it.
            try { await _ops.WaitAsync(ct); }
            catch (OperationCanceledException) { return; }
            try
            {
                var svc = _serviceFactory();

                var req = new ContractsSearchRequest
                {
                    Query = Query,
                    CustomerCode = CustomerCode,
                    LawyerId = SelectedLawyerId,
                    Status = SelectedStatus,
                    StartDateFrom = ParseDateOrNull(StartDateFromText),
                    StartDateTo = ParseDateOrNull(StartDateToText),
                    Page = Page,
                    PageSize = PageSize
                };

                var result = await svc.SearchAsync(req, ct);

                // Setting TotalCount refreshes HasNext, HasPrev and PageInfo through its setter.
                TotalCount = result.TotalCount;

                Application.Current.Dispatcher.Invoke(() =>
                {
                    Items.Clear();
                    foreach (var it in result.Items)
                        Items.Add(it);
                });
            }
            catch (OperationCanceledException) { /* canceled */ }
            catch (Exception ex)
            {
                MessageBox.Show("تعذّر تحميل العقود.\n" + ex.Message, "العقود", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                _ops.Release();
            }
        }

        /// <summary>
        /// Accepts only a four-digit year, two-digit month and two-digit day separated by hyphens,
        /// after trimming; any other form, such as one using slashes, yields null, so that bound of
        /// the date range is left out of the search without any message.
        /// </summary>
        private static DateOnly? ParseDateOrNull(string? text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            return DateOnly.TryParseExact(text.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture,
                                          DateTimeStyles.None, out var d) ? d : null;
        }

        /// <summary>
        /// Each setter that actually changes restarts the debounce, so one search runs after the
        /// last of them; if every filter was already empty, nothing is scheduled even when Page is
        /// reset below.
        /// </summary>
        private void ClearFilters()
        {
            Query = null;
            CustomerCode = null;
            SelectedLawyerId = null;
            SelectedStatus = null;
            StartDateFromText = null;
            StartDateToText = null;
            if (Page != 1) Page = 1;
        }

        // ============================ Export ============================
        private async Task ExportAsync()
        {
            // The gate is held for the whole export, including while the save dialog is open, so
            // searches and refreshes wait until it finishes.
            await _ops.WaitAsync();
            try
            {
                // Checked again under the gate because the command's own check may no longer hold.
                if (Items.Count == 0)
                {
                    MessageBox.Show("لا توجد بيانات ظاهرة للتصدير.", "تصدير العقود", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                var dlg = new Microsoft.Win32.SaveFileDialog
                {
                    Title = "تصدير قائمة العقود",
                    Filter = "Excel Workbook (*.xlsx)|*.xlsx|CSV UTF-8 (*.csv)|*.csv",
                    FileName = $"Contracts_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx",
                    DefaultExt = ".xlsx",
                    AddExtension = true,
                    OverwritePrompt = true
                };

                // ShowDialog returns false or null when the dialog is cancelled; only true
                // continues.
                var ok = dlg.ShowDialog();
                if (ok != true) return;

                var path = dlg.FileName;
                var ext = Path.GetExtension(path)?.ToLowerInvariant();

                // Only a .csv extension produces CSV; any other extension, including one typed by
                // hand, produces an Excel workbook at that path.
                if (string.Equals(ext, ".csv", StringComparison.OrdinalIgnoreCase))
                {
                    await ExportContractsCsvAsync(path);
                }
                else
                {
                    ExportContractsExcel(path);
                }

                MessageBox.Show("تم تصدير العقود بنجاح.\n\n" + path, "تصدير العقود", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("تعذّر تصدير العقود.\n" + ex.Message, "تصدير العقود", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                _ops.Release();
            }
        }

        /// <summary>
        /// Writes the current page as CSV with a UTF-8 byte order mark, one header line and one
        /// line per row, each field escaped by C. It has ten columns; the Excel export adds
        /// separate amount and VAT columns. Dates use a fixed year-month-day form and totals two
        /// decimals, both with invariant culture, so the output does not depend on the machine's
        /// locale.
        /// </summary>
        private async Task ExportContractsCsvAsync(string path)
        {
            // FileMode.Create replaces an existing file; FileShare.Read lets other processes read
            // it while it is written.
            await using var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
            await using var sw = new StreamWriter(fs, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));

            await sw.WriteLineAsync("رقم العقد,كود العميل,اسم العميل,الخدمة,تاريخ البداية,أول استحقاق,الإجمالي,الحالة,المحامي الأساسي,تاريخ الإنشاء");

            foreach (var row in Items)
            {
                // Missing dates become empty fields through C, and an unset CreatedAt (the type's
                // default value) is written as empty too.
                var fields = new[]
                {
                    C(row.ContractNumber),
                    C(row.CustomerCode),
                    C(row.CustomerName),
                    C(row.ServiceName),
                    C(row.StartDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
                    C(row.FirstDueDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
                    C(row.TotalAmount.ToString("0.00", CultureInfo.InvariantCulture)),
                    C(row.Status),
                    C(row.PrimaryLawyerName),
                    C(row.CreatedAt == default ? "" : row.CreatedAt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))
                };

                await sw.WriteLineAsync(string.Join(",", fields));
            }
        }

        /// <summary>
        /// Builds a right-to-left sheet with a bold, shaded header in row 1 and one row per item
        /// from row 2. Amount, VAT and total are written as numbers and shown with thousands
        /// separators and two decimals, while dates are written as text. Borders go on the used
        /// range, columns are sized to their contents, and the workbook is saved to path.
        /// </summary>
        private void ExportContractsExcel(string path)
        {
            using var wb = new XLWorkbook();
            var ws = wb.Worksheets.Add("العقود");
            ws.RightToLeft = true;

            string[] headers =
            {
        "رقم العقد", "كود العميل", "اسم العميل", "الخدمة", "تاريخ البداية",
        "أول استحقاق", "المبلغ", "الضريبة", "الإجمالي", "الحالة",
        "المحامي الأساسي", "تاريخ الإنشاء"
    };

            for (int c = 0; c < headers.Length; c++)
            {
                var cell = ws.Cell(1, c + 1);
                cell.Value = headers[c];
                cell.Style.Font.Bold = true;
                cell.Style.Fill.BackgroundColor = XLColor.FromHtml("#F6F6F6");
                cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            }

            // r tracks the sheet row; data starts below the header.
            int r = 2;
            foreach (var row in Items)
            {
                ws.Cell(r, 1).Value = row.ContractNumber;
                ws.Cell(r, 2).Value = row.CustomerCode;
                ws.Cell(r, 3).Value = row.CustomerName;
                ws.Cell(r, 4).Value = row.ServiceName;
                ws.Cell(r, 5).Value = row.StartDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? string.Empty;
                ws.Cell(r, 6).Value = row.FirstDueDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? string.Empty;
                ws.Cell(r, 7).Value = row.Amount;
                ws.Cell(r, 8).Value = row.VatAmount;
                ws.Cell(r, 9).Value = row.TotalAmount;
                ws.Cell(r, 10).Value = row.Status;
                ws.Cell(r, 11).Value = row.PrimaryLawyerName;
                ws.Cell(r, 12).Value = (XLCellValue)(row.CreatedAt == default ? string.Empty : row.CreatedAt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                r++;
            }

            // Columns 7 to 9 are amount, VAT and total.
            ws.Columns(7, 9).Style.NumberFormat.Format = "#,##0.00";

            // RangeUsed can return null for an empty sheet; here the header row is always present.
            var used = ws.RangeUsed();
            if (used != null)
            {
                used.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                used.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
                used.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            }

            ws.Columns().AdjustToContents();
            wb.SaveAs(path);
        }

        /// <summary>
        /// Escapes one CSV field: null or empty becomes empty, embedded quotes are doubled, and the
        /// field is wrapped in quotes when it contains a comma, quote or line break. Example: a,"b"
        /// becomes "a,""b""".
        /// </summary>
        internal static string C(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;

            var v = value.Replace("\"", "\"\"");
            if (v.Contains(',') || v.Contains('"') || v.Contains('\n') || v.Contains('\r'))
                return "\"" + v + "\"";

            return v;
        }

        // ============================ فتح وإغلاق السويزارد ============================
        private void OpenWizardForAdd()
        {
            // Repeats the command's CanAdd check in case the command state has not been
            // re-evaluated.
            if (!CanAdd)
            {
                MessageBox.Show("صلاحية الإضافة غير متاحة.", "العقود");
                return;
            }

            SelectedContract = null;
            OnPropertyChanged(nameof(SelectedContract));

            var dto = new ContractDto
            {
                VatRate = 15m,
                StartDate = DateOnly.FromDateTime(DateTime.Today),
                AdvancePayment = 0m,
                CycleType = "شهري",
                Installments = 1,
                FirstDueDate = null,
                GraceDays = 7,
                AutoCarryDifferences = true,
                CountHolidaysAsNormalDays = true
            };

            // قراءة فقط إذا موظف مرتبط بمحامي منتسب (بدون صلاحية تعديل عامة)
            var isAssociateReadOnly = _isAssociateReadOnly || !CanAdd;

            WizardVm = new ContractsWizardViewModel(dto, this, _serviceFactory, _auth, isAssociateReadOnly)
            {
                HeaderTitle = "إضافة عقد"
            };
            OnPropertyChanged(nameof(WizardVm));

            IsWizardOpen = false;
            WizardContent = null;

            // Fills the new form's service list once _ops is free.
            _ = SmartRefreshLookupsAsync(force: true);
            try { CommandManager.InvalidateRequerySuggested(); } catch { }
        }

        /// <summary>
        /// focusAttachments is false when called from OpenEditContractCommand, which passes only
        /// the row. A null row, for example a command parameter that is not a ContractListItem,
        /// does nothing.
        /// </summary>
        private void OpenWizardForEdit(ContractListItem? row, bool focusAttachments = false)
        {
            if (row is null) return;
            _ = OpenWizardForEditAsync(row, focusAttachments);
        }

        /// <summary>
        /// Requires CanAdd before starting, because a renewal creates a new contract.
        /// </summary>
        private void OpenWizardForRenewal(ContractListItem? row)
        {
            if (row is null) return;

            if (!CanAdd)
            {
                MessageBox.Show("صلاحية إضافة العقود مطلوبة لإتمام التجديد.", "تجديد العقد", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            _ = OpenWizardForRenewalAsync(row);
        }

        /// <summary>
        /// Loads a renewal draft for the row from the service and opens it in a wizard that is
        /// never forced read-only, since the CanAdd check already ran. The header shows the old and
        /// the new contract numbers. Errors show a warning and leave the current wizard in place.
        /// </summary>
        private async Task OpenWizardForRenewalAsync(ContractListItem row)
        {
            await _ops.WaitAsync();
            try
            {
                SelectedContract = row;
                OnPropertyChanged(nameof(SelectedContract));

                var svc = _serviceFactory();
                var dto = await svc.GetRenewalDraftAsync(row.Id, CancellationToken.None);

                WizardVm = new ContractsWizardViewModel(dto, this, _serviceFactory, _auth, false)
                {
                    HeaderTitle = "تجديد العقد " + dto.RenewedFromContractNumber + " ← " + dto.ContractNumber
                };
                OnPropertyChanged(nameof(WizardVm));

                IsWizardOpen = false;
                WizardContent = null;

                _ = SmartRefreshLookupsAsync(force: true);
                try { CommandManager.InvalidateRequerySuggested(); } catch { }
            }
            catch (Exception ex)
            {
                MessageBox.Show("تعذّر تجهيز تجديد العقد.\n" + ex.Message, "تجديد العقد", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                _ops.Release();
            }
        }

        /// <summary>
        /// Decides whether an opened contract can be changed, in order: no auth context, a system,
        /// admin or edit-all context, or the page-level CanEdit grant all allow it; otherwise the
        /// row can be changed only when its customer's primary lawyer is the current user. No
        /// current user id, or any database error, means read-only.
        /// </summary>
        private bool CanEditRow(ContractListItem row)
        {
            // give EditAll by global permission
            if (_authCtx == null) return true; // auth disabled
            if (_authCtx.IsSystem || _authCtx.IsAdmin || _authCtx.CanEditAll) return true;
            if (_canEdit) return true; // global grant

            try
            {
                // check if contract belongs to current user as primary
                var userId = AuthService.GetCurrentUserIdOrZero();
                if (userId <= 0) return false;

                // Opens its own DbContext and runs synchronously, inside OpenWizardForEditAsync
                // while _ops is held.
                using var db = AppDbContextFactory.CreateDbContext();
                // The contract is joined to its customer; a contract id with no match gives false.
                var isPrimary = db.Contracts.AsNoTracking()
                    .Where(c => c.Id == row.Id)
                    .Join(db.Customers.AsNoTracking(), c => c.CustomerId, cu => cu.Id, (c, cu) => new { Contract = c, Customer = cu })
                    .Any(x => x.Customer.PrimaryLawyerUserId == userId);

                if (isPrimary) return true;
            }
            catch { /* ignore */ }

            return false;
        }

        /// <summary>
        /// Loads the full contract by id, then builds its wizard, read-only when CanEditRow
        /// refuses. Any failure shows a message and keeps the previous wizard.
        /// </summary>
        private async Task OpenWizardForEditAsync(ContractListItem row, bool focusAttachments)
        {
            await _ops.WaitAsync();
            try
            {
                SelectedContract = row;
                OnPropertyChanged(nameof(SelectedContract));

                var svc = _serviceFactory();
                var dto = await svc.GetByIdAsync(row.Id, CancellationToken.None);

                // Determine if we should force read-only for this contract
                var forceReadOnly = !CanEditRow(row);

                WizardVm = new ContractsWizardViewModel(
                    dto,
                    this,
                    _serviceFactory,
                    _auth,
                    forceReadOnly)
                {
                    HeaderTitle = "تعديل عقد " + dto.ContractNumber
                };

                // إن كان الفتح من زر "الملفات المرفقة"، نفعّل التركيز في الـ VM
                if (focusAttachments)
                    WizardVm.FocusAttachments = true;

                // Notified after FocusAttachments is set, so bindings receive a wizard that is
                // already flagged.
                OnPropertyChanged(nameof(WizardVm));

                IsWizardOpen = false;
                WizardContent = null;

                _ = SmartRefreshLookupsAsync(force: true);

                try { CommandManager.InvalidateRequerySuggested(); } catch { }
            }
            catch (Exception ex)
            {
                MessageBox.Show("تعذّر فتح العقد.\n" + ex.Message, "العقود");
            }
            finally
            {
                _ops.Release();
            }
        }

        // =============================  حفظ  =============================
        private async Task SaveAsync()
        {
            // The read-only check runs before the gate is taken, so a read-only form never waits
            // on _ops.
            if (WizardVm is null) return;

            if (WizardVm.IsReadOnlyMode)
            {
                MessageBox.Show("وضع القراءة فقط: لا يمكن الحفظ.", "العقود");
                return;
            }

            await _ops.WaitAsync();
            try
            {
                // Saving is delegated to the wizard; an exception from it shows an error and keeps
                // the wizard open.
                await WizardVm.SaveAsync();

                // only show success + close wizard if save truly succeeded
                if (!WizardVm.LastSaveSucceeded)
                    return;

                // A failed save returns above and leaves the wizard open with its input; only
                // success reaches this message and the close.
                MessageBox.Show("تم الحفظ بنجاح.", "العقود");

                // CloseWizard replaces the form with a fresh default add form.
                CloseWizard();
                // Both follow-ups start without being awaited; they wait for _ops, which this
                // method holds until its finally block runs.
                _ = RunSearchAsync(true);
                _ = SmartRefreshLookupsAsync(false);
            }
            catch (Exception ex)
            {
                MessageBox.Show("تعذّر إتمام العملية.\n" + ex.Message, "العقود");
            }
            finally
            {
                _ops.Release();
            }
        }

        // مهم: يُستدعى من ContractsWizardViewModel → CloseWizardCommand
        internal void RequestCloseWizardFromChild()
        {
            CloseWizard();
        }

        /// <summary>
        /// Lets the wizard clean up first, resets the wizard and selection state, and immediately
        /// builds a new default add form, so WizardVm is null only within this method. Cleanup
        /// errors are ignored so closing always proceeds.
        /// </summary>
        private void CloseWizard()
        {
            // notify child wizard to cleanup temporary folders before closing
            try { WizardVm?.CleanupOnClose(); } catch { }

            IsWizardOpen = false;
            WizardContent = null;

            SelectedContract = null;
            OnPropertyChanged(nameof(SelectedContract));

            WizardVm = null;
            OnPropertyChanged(nameof(WizardVm));

            EnsureDefaultWizardVm(force: true);

            try { CommandManager.InvalidateRequerySuggested(); }
            catch { }
        }

        // =============================== Utils ===============================
        public event PropertyChangedEventHandler? PropertyChanged;
        
        /// <summary>
        /// Raised by NotifyContractSavedAsync after the list has been refreshed.
        /// </summary>
        public event Action? ContractSaved;

        /// <summary>
        /// Stores value and raises PropertyChanged with the calling property's name only when
        /// object.Equals reports a difference; the return value lets the filter setters schedule a
        /// search only on real changes.
        /// </summary>
        private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
        {
            if (Equals(field, value)) return false;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            return true;
        }

        /// <summary>
        /// Used for properties that are not set through Set, such as WizardVm, CanAdd and CanEdit.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
