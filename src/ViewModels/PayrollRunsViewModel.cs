/*
 * Drives the payroll runs screen. It loads runs through PayrollService into a master list, then
 * filters them into Runs. When the selected run changes, that run's lines are loaded into a master
 * row list, and the employee-name query filters that list into Lines and recomputes the totals.
 * Commands create, delete, post or unpost runs, and generate, edit, delete or export lines; each
 * rechecks IsBusy and a permission computed from the current AuthContext. Version counters paired
 * with one-slot semaphores let overlapping run refreshes and line loads discard stale results.
 * Payment accounts for posting reload whenever AppEvents signals a change, and Dispose detaches
 * the static event handlers.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using IxreNor.Common;
using IxreNor.Entities;           // PaymentMethod, PayrollRun, PayrollRunLine
using IxreNor.Infrastructure;      // AppDbContextFactory
using IxreNor.Infrastructure.Auth; // AuthContext
using IxreNor.Services;           // AuthService, PayrollService, PaymentAccountsService
using IxreNor.Views;          // EditPayrollLineWindow
using RelayCommand = IxreNor.Common.RelayCommand;
namespace IxreNor.ViewModels
{
    /// <summary>
    /// IDisposable is implemented because the constructor subscribes to static events on
    /// AuthService and AppEvents. Without calling Dispose, those static events keep a reference to
    /// the instance and keep invoking its handlers.
    /// </summary>
    public sealed class PayrollRunsViewModel : BaseViewModel, IDisposable
    {
        /// <summary>
        /// Static, so a listener receives the key raised by any instance. OpenRunVouchersAsync
        /// raises it with the run's AUTO:PAYROLL_RUN key before querying vouchers, so the listening
        /// screen can apply the same search.
        /// </summary>
        public static event Action<string>? OpenExpenseVouchersRequested;
        private bool _disposed;
        private string _errorMessage = string.Empty;
        private bool _isBusy;
        /// <summary>
        /// Incremented on every RefreshAsync call. A request whose number is no longer the latest
        /// discards its results and does not touch IsBusy.
        /// </summary>
        private int _refreshRunsVersion;
        /// <summary>
        /// Same scheme as the refresh counter, applied to LoadLinesForSelectedRunAsync. Each call
        /// takes a new number, and only the holder of the latest number may publish rows or clear
        /// IsBusy.
        /// </summary>
        private int _loadLinesVersion;
        /// <summary>
        /// Allows one refresh at a time, so only one run query is in flight. A waiting call that a
        /// newer call has superseded returns as soon as it gets the gate, without querying.
        /// </summary>
        private readonly SemaphoreSlim _refreshRunsGate = new(1, 1);
        private readonly SemaphoreSlim _loadLinesGate = new(1, 1);

        /// <summary>
        /// Null when no user could be read. HasPerm and IsAdminOrAccountant then return false, so
        /// every Can* property is false and the screen shows the no-view-permission message.
        /// </summary>
        private AuthContext? _auth;

        // ===== إنشاء مسير =====
        private int _newRunYear;
        private int _newRunMonth;
        /// <summary>
        /// The constructor sets this to the first day of the current month, alongside the current
        /// year and month. CreateRunAsync passes all three to PayrollService unchanged.
        /// </summary>
        private DateTime _newRunDate;
        private string _newTitle = string.Empty;
        private string _newNotes = string.Empty;

        // ===== ترحيل/إلغاء =====
        private string _postPaymentMethod = PaymentMethodExtensions.ToDisplayString(PaymentMethod.BankTransfer);
        private PaymentMethod _selectedPostPaymentMethod = PaymentMethod.BankTransfer;
        /// <summary>
        /// Null when no account is compatible with the chosen method. TogglePostedAsync passes it
        /// to PayrollService.PostAsync as it is.
        /// </summary>
        private int? _selectedPostPaymentAccountId;
        /// <summary>
        /// Every active account from the last load. PostPaymentAccounts holds only the subset that
        /// PaymentAccountsService reports as compatible with the selected method.
        /// </summary>
        private readonly List<PaymentAccountsService.PaymentAccountOption> _allPostPaymentAccounts = new();

        // ===== المسيرات =====
        private readonly ObservableCollection<PayrollRun> _allRuns;
        /// <summary>
        /// Written directly only by ClearDataForUnauthorizedState. Everywhere else it goes through
        /// the SelectedRun setter, so line loading and permission refresh follow each change.
        /// </summary>
        private PayrollRun? _selectedRun;

        // ===== الفلاتر =====
        private int? _filterYear;
        private int? _filterMonth;
        /// <summary>
        /// Must equal one of the PostedFilterItems strings exactly. ApplyRunsFilters compares
        /// against those literals, so any other value applies no posted filter and shows all runs.
        /// </summary>
        private string _selectedPostedFilter = "الكل";

        // ===== البنود =====
        public class PayrollRunLineRow : BaseViewModel
        {
            /// <summary>
            /// Each row is a display copy of one stored PayrollRunLine. Editing a row changes
            /// nothing in the database until EditSelectedLineAsync writes its values back.
            /// </summary>
            private int _id;
            private int _payrollRunId;
            private int _employeeId;
            private string _employeeName = "";
            private string _employeePhone = "";
            private decimal _basicSalary;
            private decimal _allowancesTotal;
            private decimal _rewardsTotal;
            private decimal _deductionsTotal;
            private decimal _advancesTotal;
            private decimal _custodySettlementTotal;
            private decimal _netAmount;
            private string _notes = "";

            public int Id { get => _id; set { _id = value; OnPropertyChanged(nameof(Id)); } }
            public int PayrollRunId { get => _payrollRunId; set { _payrollRunId = value; OnPropertyChanged(nameof(PayrollRunId)); } }
            public int EmployeeId { get => _employeeId; set { _employeeId = value; OnPropertyChanged(nameof(EmployeeId)); } }
            public string EmployeeName { get => _employeeName; set { _employeeName = value; OnPropertyChanged(nameof(EmployeeName)); } }
            public string EmployeePhone { get => _employeePhone; set { _employeePhone = value; OnPropertyChanged(nameof(EmployeePhone)); } }
            public decimal BasicSalary { get => _basicSalary; set { _basicSalary = value; OnPropertyChanged(nameof(BasicSalary)); } }
            public decimal AllowancesTotal { get => _allowancesTotal; set { _allowancesTotal = value; OnPropertyChanged(nameof(AllowancesTotal)); } }
            public decimal RewardsTotal { get => _rewardsTotal; set { _rewardsTotal = value; OnPropertyChanged(nameof(RewardsTotal)); } }
            /// <summary>
            /// The setter also raises DeductionsAndAdvancesTotal, because that computed property
            /// reads this value. AdvancesTotal does the same for the same reason.
            /// </summary>
            public decimal DeductionsTotal
            {
                get => _deductionsTotal;
                set { _deductionsTotal = value; OnPropertyChanged(nameof(DeductionsTotal)); OnPropertyChanged(nameof(DeductionsAndAdvancesTotal)); }
            }
            public decimal AdvancesTotal
            {
                get => _advancesTotal;
                set { _advancesTotal = value; OnPropertyChanged(nameof(AdvancesTotal)); OnPropertyChanged(nameof(DeductionsAndAdvancesTotal)); }
            }
            public decimal CustodySettlementTotal { get => _custodySettlementTotal; set { _custodySettlementTotal = value; OnPropertyChanged(nameof(CustodySettlementTotal)); } }
            public decimal NetAmount { get => _netAmount; set { _netAmount = value; OnPropertyChanged(nameof(NetAmount)); } }
            public string Notes { get => _notes; set { _notes = value; OnPropertyChanged(nameof(Notes)); } }
            /// <summary>
            /// Computed on every read and never stored. For example, deductions 150 and advances
            /// 500 give 650.
            /// </summary>
            public decimal DeductionsAndAdvancesTotal => DeductionsTotal + AdvancesTotal;

            // === Proration visibility (read-only) ===
            private DateTime? _hireDate;
            /// <summary>
            /// Stays zero when the run's year or month was out of range. IsProrated,
            /// PayableDaysText and ProrationPercentText all treat zero as "no proration data".
            /// </summary>
            private int _monthDays;
            private int _payableDays;
            private decimal _prorationFactor;
            private decimal _proratedBasicSalary;
            private decimal _proratedAllowancesTotal;

            public DateTime? HireDate
            {
                get => _hireDate;
                set { _hireDate = value; OnPropertyChanged(nameof(HireDate)); }
            }

            /// <summary>
            /// Raises every flag and text derived from the month length, so bound cells refresh
            /// even though the loader sets these values in an object initializer.
            /// </summary>
            public int MonthDays
            {
                get => _monthDays;
                set
                {
                    _monthDays = value;
                    OnPropertyChanged(nameof(MonthDays));
                    OnPropertyChanged(nameof(IsProrated));
                    OnPropertyChanged(nameof(ProrationBadge));
                    OnPropertyChanged(nameof(PayableDaysText));
                    OnPropertyChanged(nameof(ProrationPercentText));
                }
            }

            public int PayableDays
            {
                get => _payableDays;
                set
                {
                    _payableDays = value;
                    OnPropertyChanged(nameof(PayableDays));
                    OnPropertyChanged(nameof(IsProrated));
                    OnPropertyChanged(nameof(ProrationBadge));
                    OnPropertyChanged(nameof(PayableDaysText));
                }
            }

            /// <summary>
            /// Fraction of the month that is payable, from 0 to 1. The loader sets 1 for a full
            /// month and 0 when the hire date falls after the month ends.
            /// </summary>
            public decimal ProrationFactor
            {
                get => _prorationFactor;
                set
                {
                    _prorationFactor = value;
                    OnPropertyChanged(nameof(ProrationFactor));
                    OnPropertyChanged(nameof(ProrationPercentText));
                }
            }

            /// <summary>
            /// The loader fills this, and ProratedAllowancesTotal, with the same stored amounts it
            /// puts in BasicSalary and AllowancesTotal.
            /// </summary>
            public decimal ProratedBasicSalary
            {
                get => _proratedBasicSalary;
                set { _proratedBasicSalary = value; OnPropertyChanged(nameof(ProratedBasicSalary)); }
            }

            public decimal ProratedAllowancesTotal
            {
                get => _proratedAllowancesTotal;
                set { _proratedAllowancesTotal = value; OnPropertyChanged(nameof(ProratedAllowancesTotal)); }
            }

            // Helpers for UI (read-only)
            public bool IsProrated
            {
                // True when part of the month is unpaid. In a 30-day month, 0 payable days gives
                // true, 12 gives true and 30 gives false. A zero MonthDays always gives false.
                // CanEditSelectedLine and EditSelectedLineAsync refuse to edit rows where this is
                // true.
                get
                {
                    try
                    {
                        if (MonthDays <= 0) return false;
                        if (PayableDays <= 0) return true;
                        return PayableDays < MonthDays;
                    }
                    catch { return false; }
                }
            }

            /// <summary>
            /// Shows an hourglass for a prorated row and a check mark otherwise, following
            /// IsProrated.
            /// </summary>
            public string ProrationBadge => IsProrated ? "⏳" : "✅";

            /// <summary>
            /// For example, 12 payable days of a 30-day month shows "12/30". The text is empty when
            /// the month length is unknown.
            /// </summary>
            public string PayableDaysText
            {
                get
                {
                    if (MonthDays <= 0) return "";
                    return $"{PayableDays}/{MonthDays}";
                }
            }

            /// <summary>
            /// For example, factor 0.4 gives 40%. The N0 format rounds to a whole number and uses
            /// the current culture's group separator.
            /// </summary>
            public string ProrationPercentText
            {
                get
                {
                    try
                    {
                        if (MonthDays <= 0) return "";
                        decimal pct = ProrationFactor * 100m;
                        return $"{pct:N0}%";
                    }
                    catch { return ""; }
                }
            }
        }

        /// <summary>
        /// Holds every line of the selected run. Lines is the name-filtered view over it that the
        /// grid shows.
        /// </summary>
        private readonly ObservableCollection<PayrollRunLineRow> _allLines;
        private PayrollRunLineRow? _selectedLine;
        private bool _isLinesReadOnly = true;
        private string _selectedRunTitle = string.Empty;
        private string _linesEmployeeQuery = string.Empty;
        /// <summary>
        /// Count and totals describe the filtered Lines, not _allLines. ApplyLinesFiltersAndTotals
        /// recomputes them on each refilter.
        /// </summary>
        private int _linesCount;
        private decimal _totalBasic;
        private decimal _totalAllowances;
        private decimal _totalDeductions;
        private decimal _totalNet;

        // ===== Loading / Error =====
        public bool IsBusy
        {
            get => _isBusy;
            // Setting IsBusy re-raises every Can* property so permission-bound controls refresh.
            // The Can* properties do not read IsBusy themselves; each command checks IsBusy on
            // entry.
            private set
            {
                _isBusy = value;
                OnPropertyChanged(nameof(IsBusy));
                RefreshPermissions();
            }
        }

        public string ErrorMessage
        {
            get => _errorMessage;
            private set { _errorMessage = value; OnPropertyChanged(nameof(ErrorMessage)); }
        }
        // ===== Create Run =====
        public int NewRunYear { get => _newRunYear; set { _newRunYear = value; OnPropertyChanged(nameof(NewRunYear)); } }
        public int NewRunMonth { get => _newRunMonth; set { _newRunMonth = value; OnPropertyChanged(nameof(NewRunMonth)); } }
        public DateTime NewRunDate { get => _newRunDate; set { _newRunDate = value; OnPropertyChanged(nameof(NewRunDate)); } }
        public string NewTitle { get => _newTitle; set { _newTitle = value; OnPropertyChanged(nameof(NewTitle)); } }
        public string NewNotes { get => _newNotes; set { _newNotes = value; OnPropertyChanged(nameof(NewNotes)); } }

        public ObservableCollection<PayrollRun> Runs { get; }
        public PayrollRun? SelectedRun
        {
            get => _selectedRun;
            set
            {
                // Run ids are compared rather than references, because each refresh puts freshly
                // loaded PayrollRun instances into Runs and reselects by id. Comparing ids means a
                // refresh that keeps the same run does not clear and reload its lines.
                var old = _selectedRun?.Id;
                var @new = value?.Id;

                // The field is set before the load starts because LoadLinesForSelectedRunAsync
                // reads SelectedRun to decide which run to fetch. The load runs unawaited and
                // handles its own errors.
                _selectedRun = value;
                OnPropertyChanged(nameof(SelectedRun));
                OnPropertyChanged(nameof(IsRunSelected));
                OnPropertyChanged(nameof(HasLines));

                // مزامنة العنوان للعرض فقط
                SelectedRunTitle = _selectedRun?.Title ?? "";

                // ✅ حمّل البنود فقط عند تغيير المسير فعليًا
                if (old != @new)
                    _ = LoadLinesForSelectedRunAsync();

                RefreshPermissions();
            }
        }

        public bool IsRunSelected => SelectedRun != null;

        /// <summary>
        /// Reads the filtered Lines, so a name query that matches nobody makes HasLines false even
        /// when the run has lines.
        /// </summary>
        public bool HasLines => Lines != null && Lines.Count > 0;

        public ObservableCollection<PayrollRunLineRow> Lines { get; }
        public PayrollRunLineRow? SelectedLine
        {
            get => _selectedLine;
            set
            {
                _selectedLine = value;
                OnPropertyChanged(nameof(SelectedLine));
                RefreshPermissions();
            }
        }

        public string SelectedRunTitle
        {
            get => _selectedRunTitle;
            private set { _selectedRunTitle = value; OnPropertyChanged(nameof(SelectedRunTitle)); }
        }

        public string LinesEmployeeQuery
        {
            get => _linesEmployeeQuery;
            // Each change refilters the rows already in memory and recomputes the totals. No
            // database query runs.
            set
            {
                _linesEmployeeQuery = value;
                OnPropertyChanged(nameof(LinesEmployeeQuery));
                ApplyLinesFiltersAndTotals();
            }
        }

        public int LinesCount
        {
            get => _linesCount;
            private set { _linesCount = value; OnPropertyChanged(nameof(LinesCount)); }
        }

        public bool IsLinesReadOnly
        {
            get => _isLinesReadOnly;
            private set { _isLinesReadOnly = value; OnPropertyChanged(nameof(IsLinesReadOnly)); }
        }

        public decimal TotalBasic
        {
            get => _totalBasic;
            private set { _totalBasic = value; OnPropertyChanged(nameof(TotalBasic)); }
        }

        public decimal TotalAllowances
        {
            get => _totalAllowances;
            private set { _totalAllowances = value; OnPropertyChanged(nameof(TotalAllowances)); }
        }

        public decimal TotalDeductions
        {
            get => _totalDeductions;
            private set { _totalDeductions = value; OnPropertyChanged(nameof(TotalDeductions)); }
        }

        public decimal TotalNet
        {
            get => _totalNet;
            private set { _totalNet = value; OnPropertyChanged(nameof(TotalNet)); }
        }

        // ===== Post-time payment selection =====
        public string PostPaymentMethod
        {
            get => _postPaymentMethod;
            set { _postPaymentMethod = value; OnPropertyChanged(nameof(PostPaymentMethod)); }
        }

        public ObservableCollection<PaymentMethodOption> PostPaymentMethods { get; }

        public PaymentMethod SelectedPostPaymentMethod
        {
            get => _selectedPostPaymentMethod;
            // A real change refilters the account list. The selected account may then switch to
            // the default or first compatible account.
            set
            {
                if (_selectedPostPaymentMethod == value)
                    return;

                _selectedPostPaymentMethod = value;
                PostPaymentMethod = value.ToDisplayString();
                OnPropertyChanged(nameof(SelectedPostPaymentMethod));
                ApplyPostPaymentAccountFilter();
            }
        }

        public ObservableCollection<PaymentAccountsService.PaymentAccountOption> PostPaymentAccounts { get; }

        public int? SelectedPostPaymentAccountId
        {
            get => _selectedPostPaymentAccountId;
            set
            {
                if (_selectedPostPaymentAccountId == value)
                    return;

                _selectedPostPaymentAccountId = value;
                OnPropertyChanged(nameof(SelectedPostPaymentAccountId));
            }
        }

        /// <summary>
        /// Rebuilds PostPaymentAccounts from the accounts compatible with the selected method, then
        /// picks one. It takes preferredId if still listed, else the account marked default, else
        /// the first, else null. For example, if preferred 7 is gone and accounts 3 and 5 remain
        /// with 5 as default, it picks 5. The field is written directly, bypassing the setter's
        /// equality check, so the notification always fires.
        /// </summary>
        private void ApplyPostPaymentAccountFilter(int? preferredId = null)
        {
            var compatible = PaymentAccountsService.GetCompatibleAccounts(_allPostPaymentAccounts, SelectedPostPaymentMethod);

            PostPaymentAccounts.Clear();
            foreach (var account in compatible)
            {
                PostPaymentAccounts.Add(account);
            }

            var selected = preferredId.HasValue
                ? PostPaymentAccounts.FirstOrDefault(x => x.Id == preferredId.Value)
                : null;

            selected ??= PostPaymentAccounts.FirstOrDefault(x => x.IsDefault)
                        ?? PostPaymentAccounts.FirstOrDefault();

            _selectedPostPaymentAccountId = selected?.Id;
            OnPropertyChanged(nameof(SelectedPostPaymentAccountId));
        }

        // ===== Filters =====
        public int? FilterYear { get => _filterYear; set { _filterYear = value; OnPropertyChanged(nameof(FilterYear)); ApplyRunsFilters(); } }
        /// <summary>
        /// Each filter setter refilters at once. Null means no restriction on that field.
        /// </summary>
        public int? FilterMonth { get => _filterMonth; set { _filterMonth = value; OnPropertyChanged(nameof(FilterMonth)); ApplyRunsFilters(); } }

        public ObservableCollection<string> PostedFilterItems { get; }

        public string SelectedPostedFilter
        {
            get => _selectedPostedFilter;
            set { _selectedPostedFilter = value; OnPropertyChanged(nameof(SelectedPostedFilter)); ApplyRunsFilters(); }
        }

        // ===== Commands =====
        public ICommand RefreshCommand { get; }
        public ICommand CreateRunCommand { get; }
        public ICommand DeleteRunCommand { get; }
        public ICommand TogglePostedCommand { get; }

        public ICommand GenerateLinesCommand { get; }
        public ICommand AddLineCommand { get; }
        public ICommand EditLineCommand { get; }
        public ICommand DeleteLineCommand { get; }

        public ICommand ExportRunPdfCommand { get; }
        public ICommand ExportRunExcelCommand { get; }

        public ICommand OpenRunVouchersCommand { get; }

        /// <summary>
        /// Sets the new-run fields to the current month and reads the current user. It subscribes
        /// to user and payment-account change events and wires the commands. Finally it starts two
        /// loads without awaiting them: payment accounts always, and runs only when the user may
        /// view them. Backing fields are assigned directly, so no notification or refilter runs
        /// before the collections exist.
        /// </summary>
        public PayrollRunsViewModel()
        {
            var today = DateTime.Today;
            _newRunYear = today.Year;
            _newRunMonth = today.Month;
            _newRunDate = new DateTime(today.Year, today.Month, 1);

            Runs = new ObservableCollection<PayrollRun>();
            _allRuns = new ObservableCollection<PayrollRun>();

            Lines = new ObservableCollection<PayrollRunLineRow>();
            _allLines = new ObservableCollection<PayrollRunLineRow>();

            PostedFilterItems = new ObservableCollection<string> { "الكل", "مُرحّل فقط", "غير مُرحّل فقط" };

            PostPaymentMethods = new ObservableCollection<PaymentMethodOption>();
            PostPaymentAccounts = new ObservableCollection<PaymentAccountsService.PaymentAccountOption>();

            try
            {
                // If reading the user fails, _auth stays null, which denies every permission until
                // SetUserContext or the change event supplies a user.
                _auth = AuthService.GetCurrentUser();
            }
            catch
            {
                _auth = null;
            }

            // لتحديث أزرار الصلاحية فورًا عند تغيّر المستخدم
            try
            {
                // Removing before adding keeps the handler attached once even if this code runs
                // again for the same instance.
                AuthService.CurrentUserChanged -= AuthService_CurrentUserChanged;
                AuthService.CurrentUserChanged += AuthService_CurrentUserChanged;

                AppEvents.PaymentAccountsChanged -= AppEvents_PaymentAccountsChanged;
                AppEvents.PaymentAccountsChanged += AppEvents_PaymentAccountsChanged;
            }
            catch { }

            // No can-execute logic is passed. Each handler rechecks IsBusy and its own permission
            // on entry and reports refusals through ErrorMessage.
            RefreshCommand = new RelayCommand(async _ => await RefreshAsync());
            CreateRunCommand = new RelayCommand(async _ => await CreateRunAsync());
            DeleteRunCommand = new RelayCommand(async _ => await DeleteSelectedAsync());
            TogglePostedCommand = new RelayCommand(async _ => await TogglePostedAsync());

            GenerateLinesCommand = new RelayCommand(async _ => await GenerateLinesAsync());
            AddLineCommand = new RelayCommand(async _ => await AddLineAsync());
            EditLineCommand = new RelayCommand(async _ => await EditSelectedLineAsync());
            DeleteLineCommand = new RelayCommand(async _ => await DeleteSelectedLineAsync());

            ExportRunPdfCommand = new RelayCommand(async _ => await ExportRunPdfAsync());
            ExportRunExcelCommand = new RelayCommand(async _ => await ExportRunExcelAsync());

            OpenRunVouchersCommand = new RelayCommand(async _ => await OpenRunVouchersAsync());

            // Starts unawaited in every mode, including the designer. Any failure is swallowed
            // inside the method, leaving the lists empty.
            _ = LoadPostPaymentAccountsAsync();

            try
            {
                // The design-mode check keeps the XAML designer from querying the database when it
                // creates the view model.
                if (!DesignerProperties.GetIsInDesignMode(new DependencyObject()))
                {
                    if (CanViewRuns)
                        _ = RefreshAsync();
                    else
                        ErrorMessage = "ليست لديك صلاحية عرض المسيرات.";
                }
            }
            catch { }
        }

        /// <summary>
        /// Goes through Ui, so SetUserContext and the refresh it starts begin on the dispatcher
        /// thread, whichever thread raised the event.
        /// </summary>
        private void AuthService_CurrentUserChanged(AuthContext? ctx)
        {
            Ui(() =>
            {
                SetUserContext(ctx);
            });
        }

        /// <summary>
        /// Reloads the accounts on the dispatcher. The reload keeps the current account selection
        /// if it is still compatible.
        /// </summary>
        private void AppEvents_PaymentAccountsChanged()
        {
            Ui(() =>
            {
                _ = LoadPostPaymentAccountsAsync();
            });
        }

        /// <summary>تمرير المستخدم الحالي من MainWindow (اختياري).</summary>
        public void SetUserContext(AuthContext? ctx)
        {
            // Replaces the user, re-raises permissions, then either reloads runs or wipes all
            // shown data. A user without view permission therefore sees nothing left over from the
            // previous user.
            _auth = ctx;
            RefreshPermissions();

            try
            {
                if (CanViewRuns)
                    _ = RefreshAsync();
                else
                    ClearDataForUnauthorizedState("ليست لديك صلاحية عرض المسيرات.");
            }
            catch { }
        }

        // أعِد حساب صلاحيات الأزرار بشكل آمن
        public void RefreshPermissions()
        {
            // Only raises change notifications. Each Can* value is computed on read from _auth and
            // the current run and line selections.
            OnPropertyChanged(nameof(CanViewRuns));
            OnPropertyChanged(nameof(CanCreateRuns));
            OnPropertyChanged(nameof(CanDeleteSelected));
            OnPropertyChanged(nameof(CanTogglePostedSelected));
            OnPropertyChanged(nameof(CanViewLines));
            OnPropertyChanged(nameof(CanGenerateLines));
            OnPropertyChanged(nameof(CanCreateLines));
            OnPropertyChanged(nameof(CanEditSelectedLine));
            OnPropertyChanged(nameof(CanDeleteSelectedLine));
            OnPropertyChanged(nameof(CanExportRun));
            OnPropertyChanged(nameof(CanOpenRunVouchers));
        }

        // ------------------- حسابات الدفع عند الترحيل -------------------
        private async Task LoadPostPaymentAccountsAsync()
        {
            // Fetches active accounts away from the UI context (ConfigureAwait(false)). It then
            // rebuilds the method list, on the dispatcher, from the methods those accounts
            // support. If the current method is no longer offered, it falls back to the first
            // offered method, or Cash when none are. Any failure leaves the previous lists
            // untouched.
            try
            {
                var service = new PaymentAccountsService();
                var accounts = await service.GetActiveOptionsAsync(default).ConfigureAwait(false);

                Ui(() =>
                {
                    // Captured before the lists are cleared, because ApplyPostPaymentAccountFilter
                    // overwrites the selection. Passing it as preferred lets a reload keep the
                    // same account when it is still compatible.
                    var preferredId = SelectedPostPaymentAccountId;

                    _allPostPaymentAccounts.Clear();
                    _allPostPaymentAccounts.AddRange(accounts);

                    PostPaymentMethods.Clear();
                    foreach (var option in PaymentAccountsService.GetAvailablePaymentMethods(_allPostPaymentAccounts))
                    {
                        PostPaymentMethods.Add(option);
                    }

                    if (!PostPaymentMethods.Any(x => x.Value == SelectedPostPaymentMethod))
                    {
                        // Written to the field rather than through the setter, so the account
                        // refilter runs only once, in the ApplyPostPaymentAccountFilter call
                        // below.
                        _selectedPostPaymentMethod = PostPaymentMethods.FirstOrDefault()?.Value ?? PaymentMethod.Cash;
                        PostPaymentMethod = _selectedPostPaymentMethod.ToDisplayString();
                        OnPropertyChanged(nameof(SelectedPostPaymentMethod));
                    }

                    ApplyPostPaymentAccountFilter(preferredId);
                });
            }
            catch { }
        }

        /// <summary>
        /// Runs the action synchronously through the WPF dispatcher, and the caller waits until it
        /// finishes. Dispatcher.Invoke runs directly when already on the UI thread. With no current
        /// Application, the action runs on the calling thread.
        /// </summary>
        private static void Ui(Action action)
        {
            if (Application.Current?.Dispatcher != null)
            {
                Application.Current.Dispatcher.Invoke(action);
                return;
            }

            action();
        }

        // ------------------- الصلاحيات -------------------
        public bool CanViewRuns => HasPerm("PayrollRuns.View") || IsAdminOrAccountant();
        public bool CanCreateRuns => HasPerm("PayrollRuns.Create") || IsAdminOrAccountant();

        public bool CanDeleteSelected =>
            SelectedRun != null && !SelectedRun.IsPosted &&
            (HasPerm("PayrollRuns.Delete") || IsAdminOrAccountant());

        public bool CanTogglePostedSelected =>
            SelectedRun != null && (HasPerm("PayrollRuns.Post") || IsAdminOrAccountant());

        public bool CanViewLines => SelectedRun != null && (HasPerm("PayrollRuns.ViewLines") || IsAdminOrAccountant());

        public bool CanGenerateLines =>
            SelectedRun != null && !SelectedRun.IsPosted &&
            (HasPerm("PayrollRuns.GenerateLines") || IsAdminOrAccountant());

        public bool CanCreateLines =>
            SelectedRun != null && !SelectedRun.IsPosted &&
            (HasPerm("PayrollRuns.AddLine") || IsAdminOrAccountant());

        /// <summary>
        /// Rows where IsProrated is true cannot be edited, even by admin or accountant users.
        /// </summary>
        public bool CanEditSelectedLine =>
            SelectedRun != null && !SelectedRun.IsPosted && SelectedLine != null &&
            !SelectedLine.IsProrated &&
            (HasPerm("PayrollRuns.EditLine") || IsAdminOrAccountant());

        public bool CanDeleteSelectedLine =>
            SelectedRun != null && !SelectedRun.IsPosted && SelectedLine != null &&
            (HasPerm("PayrollRuns.DeleteLine") || IsAdminOrAccountant());

        public bool CanExportRun => SelectedRun != null && (HasPerm("PayrollRuns.Export") || IsAdminOrAccountant());

        /// <summary>
        /// Uses the view key rather than a separate voucher permission.
        /// </summary>
        public bool CanOpenRunVouchers => SelectedRun != null && (HasPerm("PayrollRuns.View") || IsAdminOrAccountant());

        /// <summary>
        /// A null user, a blank key or an exception from the auth context all count as denial.
        /// </summary>
        private bool HasPerm(string key)
        {
            try
            {
                if (_auth == null) return false;
                if (string.IsNullOrWhiteSpace(key)) return false;
                return _auth.HasPermission(key);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// System, admin and edit-all users pass, as do the accountant role names checked below.
        /// Any exception counts as denial.
        /// </summary>
        private bool IsAdminOrAccountant()
        {
            try
            {
                if (_auth == null) return false;
                if (_auth.IsSystem || _auth.IsAdmin || _auth.CanEditAll) return true;

                // أي صيغة مستخدمة في تطبيقك:
                if (_auth.HasRole("Finance.Accountant")) return true;
                if (_auth.HasRole("Accountant")) return true;
                if (_auth.HasRole("Finance.Accountant")) return true;

                return false;
            }
            catch
            {
                return false;
            }
        }

        // ============================================================
        // Error handling helpers
        // ============================================================
        private void ClearDataForUnauthorizedState(string message)
        {
            // Empties runs, lines, selections and totals by writing backing fields and raising
            // notifications by hand. This bypasses the SelectedRun, SelectedLine and query
            // setters, so no line load or refilter starts. The message is then shown through
            // ErrorMessage.
            Ui(() =>
            {
                try
                {
                    _allRuns.Clear();
                    Runs.Clear();

                    _allLines.Clear();
                    Lines.Clear();

                    _selectedRun = null;
                    _selectedLine = null;
                    _selectedRunTitle = string.Empty;
                    _linesCount = 0;
                    _totalBasic = 0m;
                    _totalAllowances = 0m;
                    _totalDeductions = 0m;
                    _totalNet = 0m;
                    _isLinesReadOnly = true;

                    OnPropertyChanged(nameof(SelectedRun));
                    OnPropertyChanged(nameof(SelectedLine));
                    OnPropertyChanged(nameof(SelectedRunTitle));
                    OnPropertyChanged(nameof(LinesCount));
                    OnPropertyChanged(nameof(TotalBasic));
                    OnPropertyChanged(nameof(TotalAllowances));
                    OnPropertyChanged(nameof(TotalDeductions));
                    OnPropertyChanged(nameof(TotalNet));
                    OnPropertyChanged(nameof(IsLinesReadOnly));
                    OnPropertyChanged(nameof(IsRunSelected));
                    OnPropertyChanged(nameof(HasLines));

                    ErrorMessage = message;
                    RefreshPermissions();
                }
                catch { }
            });
        }

        // ------------------- تحميل المسيرات (فلترة + ترتيب) -------------------
        public async Task RefreshAsync()
        {
            // Permission is checked before the gate, so an unauthorized call never waits behind a
            // running refresh.
            if (!CanViewRuns)
            {
                ClearDataForUnauthorizedState("ليست لديك صلاحية عرض المسيرات.");
                return;
            }

            // The number is taken before waiting on the gate. For example, calls 2 and 3 arrive
            // while call 1 is querying. After call 1 releases, call 2 sees that the latest number
            // is 3 and returns, so only call 3 queries.
            var requestVersion = Interlocked.Increment(ref _refreshRunsVersion);
            await _refreshRunsGate.WaitAsync();

            try
            {
                if (requestVersion != Volatile.Read(ref _refreshRunsVersion))
                    return;

                IsBusy = true;
                ErrorMessage = string.Empty;

                // Each refresh gets a fresh context. It is disposed when the try block ends, after
                // the dispatcher callback has finished, because Ui invokes synchronously.
                using var db = AppDbContextFactory.CreateDbContext();
                var service = new PayrollService(db, _auth);

                var runs = await service.GetRunsAsync();
                // Checked again after the query and inside the dispatcher callback, because a
                // newer request may start during either wait.
                if (requestVersion != Volatile.Read(ref _refreshRunsVersion))
                    return;

                Ui(() =>
                {
                    if (requestVersion != Volatile.Read(ref _refreshRunsVersion))
                        return;

                    _allRuns.Clear();
                    foreach (var r in runs)
                        _allRuns.Add(r);

                    ApplyRunsFilters();
                });
            }
            catch (UnauthorizedAccessException ex)
            {
                // Authorization failures from the service wipe the screen instead of showing a
                // load error.
                ClearDataForUnauthorizedState(ex.Message);
            }
            catch (Exception ex)
            {
                ErrorMessage = "خطأ في تحميل البيانات: " + ex.Message;
            }
            finally
            {
                // Only the latest request clears IsBusy, so an older request finishing late cannot
                // hide a newer one's busy state.
                if (requestVersion == Volatile.Read(ref _refreshRunsVersion))
                    IsBusy = false;

                _refreshRunsGate.Release();
            }
        }

        /// <summary>
        /// Rebuilds Runs from _allRuns with the year, month and posted filters. It then reselects
        /// the previous run by id or falls back to the first visible run. For example, if run 12 is
        /// selected and a month filter hides it, the first remaining run becomes selected and its
        /// lines load.
        /// </summary>
        private void ApplyRunsFilters()
        {
            Ui(() =>
            {
                try
                {
                    var keepId = _selectedRun?.Id;

                    Runs.Clear();

                    var query = _allRuns.AsEnumerable();

                    if (FilterYear.HasValue)
                        query = query.Where(x => x.RunYear == FilterYear.Value);

                    if (FilterMonth.HasValue)
                        query = query.Where(x => x.RunMonth == FilterMonth.Value);

                    if (SelectedPostedFilter == "مُرحّل فقط")
                        query = query.Where(x => x.IsPosted);

                    if (SelectedPostedFilter == "غير مُرحّل فقط")
                        query = query.Where(x => !x.IsPosted);

                    foreach (var r in query)
                        Runs.Add(r);

                    // An empty filtered list makes SelectedRun null, which clears the lines
                    // through the setter.
                    if (keepId.HasValue)
                        SelectedRun = Runs.FirstOrDefault(x => x.Id == keepId.Value) ?? Runs.FirstOrDefault();
                    else
                        SelectedRun = Runs.FirstOrDefault();
                }
                catch { }
            });
        }

        // ------------------- إنشاء مسير -------------------
        private async Task CreateRunAsync()
        {
            // A successful create clears all filters so the new run is visible, reloads the runs
            // and selects the new run by id. A blank title becomes a generated title with a
            // two-digit month, so month 3 shows as 03. On failure the message appears in
            // ErrorMessage and a message box, and nothing reloads.
            if (IsBusy) return;
            if (!CanCreateRuns)
            {
                ErrorMessage = "ليست لديك صلاحية إنشاء مسير رواتب.";
                return;
            }

            int newId = 0;
            try
            {
                IsBusy = true;
                ErrorMessage = "";

                var title = string.IsNullOrWhiteSpace(NewTitle)
                    ? $"مسير رواتب {NewRunYear}/{NewRunMonth:D2}"
                    : NewTitle.Trim();

                using var db = AppDbContextFactory.CreateDbContext();
                var service = new PayrollService(db, _auth);

                newId = await service.CreateRunAsync(NewRunYear, NewRunMonth, NewRunDate, title, NewNotes);
                // Only the notes are cleared after success. A typed title stays for the next run.
                NewNotes = "";
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
                MessageBox.Show(ex.Message, "خطأ في الإنشاء", MessageBoxButton.OK, MessageBoxImage.Error);
                IsBusy = false;
                return;
            }
            finally
            {
                IsBusy = false;
            }

            // إزالة الفلاتر بعد الخروج من Try/Catch
            FilterYear = null;
            FilterMonth = null;
            SelectedPostedFilter = "الكل";

            await RefreshAsync();

            Ui(() =>
            {
                // If the new id is not among the loaded runs, for example because the refresh
                // failed, the selection becomes null.
                SelectedRun = Runs.FirstOrDefault(x => x.Id == newId);
            });
        }

        // ------------------- حذف مسير -------------------
        private async Task DeleteSelectedAsync()
        {
            // Asks the user to confirm before deleting, and refuses posted runs through
            // CanDeleteSelected. After deletion the runs reload and Lines is emptied on the
            // dispatcher.
            if (IsBusy || SelectedRun == null) return;
            if (!CanDeleteSelected)
            {
                ErrorMessage = "ليست لديك صلاحية حذف هذا المسير.";
                return;
            }

            if (MessageBox.Show("هل أنت متأكد من حذف هذا المسير؟", "تأكيد الحذف", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            try
            {
                IsBusy = true;
                using var db = AppDbContextFactory.CreateDbContext();
                var service = new PayrollService(db, _auth);
                await service.DeleteRunAsync(SelectedRun.Id);
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
                IsBusy = false;
                return;
            }
            finally
            {
                IsBusy = false;
            }

            await RefreshAsync();
            Ui(() =>
            {
                Lines.Clear();
                OnPropertyChanged(nameof(HasLines));
                OnPropertyChanged(nameof(IsRunSelected));
            });
        }

        // ------------------- ترحيل/إلغاء -------------------
        private async Task TogglePostedAsync()
        {
            // A posted run is unposted. An unposted run is posted with the selected payment method
            // and account, which PayrollService receives as they are, including a null account id.
            // Afterwards the runs and lines both reload, so IsPosted-dependent permissions and
            // stored amounts refresh.
            if (IsBusy || SelectedRun == null) return;
            if (!CanTogglePostedSelected)
            {
                ErrorMessage = "ليست لديك صلاحية ترحيل أو إلغاء ترحيل هذا المسير.";
                return;
            }

            try
            {
                IsBusy = true;

                using var db = AppDbContextFactory.CreateDbContext();
                var service = new PayrollService(db, _auth);

                if (SelectedRun.IsPosted)
                {
                    await service.UnpostAsync(SelectedRun.Id);
                }
                else
                {
                    await service.PostAsync(
                        SelectedRun.Id,
                        SelectedPostPaymentMethod,
                        SelectedPostPaymentAccountId);
                }
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
                IsBusy = false;
                return;
            }
            finally
            {
                IsBusy = false;
            }

            await RefreshAsync();
            await LoadLinesForSelectedRunAsync();
        }

        // ------------------- توليد بنود -------------------
        private async Task GenerateLinesAsync()
        {
            // شرط منطقي للزر
            if (IsBusy || SelectedRun == null)
                return;

            // Generation refuses a run that already has even one line. Regenerating therefore
            // needs every line deleted first.
            if (!CanGenerateLines)
            {
                ErrorMessage = "ليست لديك صلاحية توليد بنود هذا المسير.";
                return;
            }

            try
            {
                IsBusy = true;
                ErrorMessage = "";

                using var db = AppDbContextFactory.CreateDbContext();

                // تحقق: لو البنود موجودة بالفعل
                var hasExisting = await db.PayrollRunLines
                    .AnyAsync(x => x.PayrollRunId == SelectedRun.Id);

                if (hasExisting)
                {
                    ErrorMessage = "يوجد بيانات بالفعل لهذا المسير.";
                    return;
                }

                // جلب النشطين
                var employees = await db.Employees
                    .Where(x => x.IsActive)
                    .ToListAsync();

                // Active employees are grouped by FullName and only the first of each group is
                // kept. Two active employees with the same full name therefore get one line
                // between them.
                var unique = employees
                    .GroupBy(x => x.FullName)
                    .Select(g => g.First())
                    .ToList();

                if (unique.Count == 0)
                {
                    ErrorMessage = "لا يوجد موظفين نشطين.";
                    return;
                }

                // Records ids already given a line in this call, so each id is added once.
                var existing = new HashSet<int>();

                // ✅ إحضار سلف الشهر للموظفين (ExpenseVouchers) مجمّعة حسب الموظف
                var monthStart = new DateTime(SelectedRun.RunYear, SelectedRun.RunMonth, 1);
                var nextMonthStart = monthStart.AddMonths(1);

                // Totals are summed per employee by the database. Employees with no advance
                // vouchers get 0 through the TryGetValue fallback below.
                var advancesByEmployeeId = await db.ExpenseVouchers
                    .AsNoTracking()
                    .Where(x =>
                        x.EmployeeId != null &&
                        x.Category == VoucherCategory.Advance &&
                        x.VoucherDate >= monthStart &&
                        x.VoucherDate < nextMonthStart)
                    .GroupBy(x => x.EmployeeId!.Value)
                    .Select(g => new { EmployeeId = g.Key, Total = g.Sum(x => x.TotalAmount) })
                    .ToDictionaryAsync(x => x.EmployeeId, x => x.Total);

                foreach (var e in unique)
                {
                    if (existing.Contains(e.Id))
                        continue;

                    existing.Add(e.Id);

                    // ✅ كل موظف مستقل بوضوح
                    // - السلف (من ExpenseVouchers الخاصة بالموظف خلال الشهر)
                    // - العهدة: لا تُحسب تلقائيًا (تبقى 0 ويمكن إدخالها يدويًا لاحقًا)
                    var adv = advancesByEmployeeId.TryGetValue(e.Id, out var a) ? a : 0m;

                    // Amounts are copied from the employee's current salary fields. Later changes
                    // to the employee do not alter a line that already exists.
                    var line = new PayrollRunLine
                    {
                        PayrollRunId = SelectedRun.Id,
                        EmployeeId = e.Id,

                        BaseSalary = e.BaseSalary,
                        HousingAllowance = e.HousingAllowance,
                        TransportationAllowance = e.TransportationAllowance,
                        OtherAllowances = e.OtherAllowances,

                        // ✅ القيم الافتراضية لكل موظف
                        AdvancesDeduction = adv,
                        CustodySettlementDeduction = 0m,

                        Notes = ""
                    };
                    // For example, base 3000, housing 750, transport 300 and other 0 give earnings
                    // of 4050. With a 500 advance and no custody settlement, net pay is 3550.
                    // Penalties, absence and social security are not set here.
                    line.TotalEarnings =
                        line.BaseSalary +
                        line.HousingAllowance +
                        line.TransportationAllowance +
                        line.OtherAllowances;

                    line.TotalDeductions =
                        line.AdvancesDeduction +
                        line.CustodySettlementDeduction
;
                    line.NetPay = line.TotalEarnings - line.TotalDeductions;

                    db.PayrollRunLines.Add(line);
                }

                // All new lines are saved in one SaveChanges call, which EF Core wraps in a
                // transaction on relational providers. A failure therefore leaves the run with no
                // generated lines.
                await db.SaveChangesAsync();
            }
            catch (Exception ex)
            {
                ErrorMessage = "خطأ: " + ex.Message;
                IsBusy = false;
                return;
            }
            finally
            {
                IsBusy = false;
            }

            // Runs only after success. The catch returns before this point, so failed generation
            // leaves the grid as it was.
            await LoadLinesForSelectedRunAsync();
        }


        // ------------------- تحميل بنود المسير المحدد -------------------
        private async Task LoadLinesForSelectedRunAsync()
        {
            // Captures the run id and a new version number at the start. Results are dropped if a
            // newer load has started or the selection has moved to another run by the time they
            // arrive. With no run selected, the lists are emptied without waiting for the gate.
            var currentRunId = SelectedRun?.Id;
            var requestVersion = Interlocked.Increment(ref _loadLinesVersion);

            if (!currentRunId.HasValue)
            {
                Ui(() =>
                {
                    Lines.Clear();
                    _allLines.Clear();
                    SelectedLine = null;
                    OnPropertyChanged(nameof(HasLines));
                    OnPropertyChanged(nameof(IsRunSelected));
                    RefreshPermissions();
                });

                return;
            }

            // One line load queries at a time. A load superseded while waiting returns at the
            // version check without querying.
            await _loadLinesGate.WaitAsync();

            try
            {
                if (requestVersion != Volatile.Read(ref _loadLinesVersion))
                    return;

                // تفريغ فوري حتى لا تظهر نتيجة دفعة قديمة
                Ui(() =>
                {
                    // The rows are cleared at once, so the grid never shows the previous run's
                    // lines while the query runs. The clear is skipped if the selection has
                    // already moved to another run.
                    var activeRunId = SelectedRun?.Id;
                    if (activeRunId != currentRunId)
                        return;

                    Lines.Clear();
                    _allLines.Clear();
                    SelectedLine = null;
                    OnPropertyChanged(nameof(HasLines));
                    OnPropertyChanged(nameof(IsRunSelected));
                    RefreshPermissions();

                    // IsBusy is set only when this load still matches the selected run. The
                    // finally block clears it only if this is still the latest load.
                    IsBusy = true;
                });

                using var db = AppDbContextFactory.CreateDbContext();

                // Employee is included for name, phone and hire date. Tracking is off because the
                // rows are display copies.
                var lines = await db.PayrollRunLines
                    .AsNoTracking()
                    .Include(x => x.Employee)
                    .Where(x => x.PayrollRunId == currentRunId.Value)
                    .ToListAsync();

                if (requestVersion != Volatile.Read(ref _loadLinesVersion))
                    return;

                Ui(() =>
                {
                    // Checked again on the dispatcher, because a newer load may start between the
                    // query finishing and this callback.
                    if (requestVersion != Volatile.Read(ref _loadLinesVersion))
                        return;

                    var activeRunId = SelectedRun?.Id;
                    if (activeRunId != currentRunId)
                        return;

                    _allLines.Clear();

                    // === Month-based proration info (read-only) ===
                    var runYear = SelectedRun?.RunYear ?? 0;
                    var runMonth = SelectedRun?.RunMonth ?? 0;

                    // monthEnd is midnight of the month's last day. For a 30-day month, monthEnd
                    // is monthStart plus 29 days. DaysInMonth gives 29 for a leap-year February.
                    DateTime monthStart = default;
                    DateTime monthEnd = default;
                    int monthDays = 0;

                    try
                    {
                        // An out-of-range year or month leaves monthDays at 0, which marks every
                        // row as not prorated.
                        if (runYear > 0 && runMonth >= 1 && runMonth <= 12)
                        {
                            monthStart = new DateTime(runYear, runMonth, 1);
                            monthDays = DateTime.DaysInMonth(runYear, runMonth);
                            monthEnd = monthStart.AddDays(monthDays - 1);
                        }
                    }
                    catch
                    {
                        monthStart = default;
                        monthEnd = default;
                        monthDays = 0;
                    }

                    foreach (var l in lines)
                    {
                        var hire = l.Employee?.HireDate;

                        // These defaults mean a full month. They apply when the hire date is
                        // unknown or falls on or before the first day.
                        int payableDays = monthDays;
                        decimal factor = 1m;

                        try
                        {
                            if (monthDays > 0 && hire.HasValue && monthStart != default)
                            {
                                var h = hire.Value.Date;

                                // Hired after the month ends: nothing is payable, the factor is 0,
                                // and IsProrated is true.
                                if (h > monthEnd)
                                {
                                    payableDays = 0;
                                    factor = 0m;
                                }
                                else if (h > monthStart && h <= monthEnd)
                                {
                                    // Hired during the month: the hire day counts as payable. For
                                    // example, in a 30-day month a hire on day 19 gives (30 - 19)
                                    // + 1 = 12 days and factor 12/30 = 0.4, shown as 12/30 and
                                    // 40%. A hire on day 1 falls to the full-month branch because
                                    // the comparison with monthStart is strict.
                                    payableDays = (monthEnd.Date - h).Days + 1;
                                    // The clamps keep the day count between 0 and the month
                                    // length.
                                    if (payableDays < 0) payableDays = 0;
                                    if (payableDays > monthDays) payableDays = monthDays;
                                    factor = monthDays > 0 ? (decimal)payableDays / (decimal)monthDays : 0m;
                                }
                                else
                                {
                                    payableDays = monthDays;
                                    factor = 1m;
                                }
                            }
                        }
                        catch
                        {
                            payableDays = monthDays;
                            factor = 1m;
                        }

                        // Allowances combine other, housing and transportation. NetAmount below
                        // comes straight from the stored NetPay, and the proration values here do
                        // not change it.
                        var basic = l.BaseSalary;
                        var allowances = l.OtherAllowances + l.HousingAllowance + l.TransportationAllowance;

                        var proratedBasic = basic;
                        var proratedAllowances = allowances;

                        // DeductionsTotal groups penalties, absence and social security. Advances
                        // and custody settlement keep their own columns.
                        _allLines.Add(new PayrollRunLineRow
                        {
                            Id = l.Id,
                            PayrollRunId = l.PayrollRunId,
                            EmployeeId = l.EmployeeId,
                            EmployeeName = l.Employee?.FullName ?? "غير معروف",
                            EmployeePhone = l.Employee?.Phone ?? "",

                            BasicSalary = basic,
                            AllowancesTotal = allowances,
                            RewardsTotal = l.Rewards,
                            DeductionsTotal = l.PenaltiesDeduction + l.AbsenceDeduction + l.SocialSecurityDeduction,
                            AdvancesTotal = l.AdvancesDeduction,
                            CustodySettlementTotal = l.CustodySettlementDeduction,
                            NetAmount = l.NetPay,
                            Notes = l.Notes ?? "",

                            HireDate = hire,
                            MonthDays = monthDays,
                            PayableDays = payableDays,
                            ProrationFactor = factor,
                            ProratedBasicSalary = proratedBasic,
                            ProratedAllowancesTotal = proratedAllowances
                        });
                    }

                    // Applies the current name query to the new rows and recomputes count and
                    // totals.
                    ApplyLinesFiltersAndTotals();

                    OnPropertyChanged(nameof(HasLines));
                    OnPropertyChanged(nameof(IsRunSelected));
                    RefreshPermissions();
                });
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
            }
            finally
            {
                if (requestVersion == Volatile.Read(ref _loadLinesVersion))
                    IsBusy = false;

                _loadLinesGate.Release();
            }
        }

        /// <summary>
        /// Rebuilds Lines from _allLines using a case-insensitive substring match on the trimmed
        /// name query, then recomputes count and totals over the visible rows. It must run on the
        /// UI thread; its callers are the query setter and the loader's dispatcher callback.
        /// </summary>
        private void ApplyLinesFiltersAndTotals()
        {
            try
            {
                var keepId = _selectedLine?.Id;

                Lines.Clear();

                var q = _allLines.AsEnumerable();

                if (!string.IsNullOrWhiteSpace(LinesEmployeeQuery))
                {
                    var filterText = LinesEmployeeQuery.Trim();
                    // The trimmed query matches any employee name that contains it, in any letter
                    // case.
                    q = q.Where(x => x.EmployeeName.Contains(filterText, StringComparison.OrdinalIgnoreCase));
                }

                // The selection is kept by id. If the selected line is filtered out, SelectedLine
                // becomes null.
                foreach (var x in q)
                    Lines.Add(x);

                // ✅ إعادة المؤشر تلقائيًا لمعرّف البند (Id)
                if (keepId.HasValue)
                    SelectedLine = Lines.FirstOrDefault(x => x.Id == keepId.Value);

                LinesCount = Lines.Count;
                TotalBasic = Lines.Sum(x => x.BasicSalary);
                // TotalAllowances sums basic, allowances and rewards for each row, so it reads as
                // gross earnings. TotalDeductions adds all three deduction columns. For example,
                // basic 3000, allowances 1050 and rewards 200 give 4250.
                TotalAllowances = Lines.Sum(x => x.BasicSalary + x.AllowancesTotal + x.RewardsTotal);
                TotalDeductions = Lines.Sum(x => x.DeductionsTotal + x.AdvancesTotal + x.CustodySettlementTotal);
                TotalNet = Lines.Sum(x => x.NetAmount);
            }
            catch { }
        }

        // ------------------- إضافة/تعديل/حذف بنود -------------------
        private async Task AddLineAsync()
        {
            // سنبقيها للتوافق في UI، لكن الحساب يتم من المسير
            await Task.CompletedTask;
        }

        /// <summary>
        /// Prorated rows are refused with a warning before the permission check. The dialog edits
        /// the selected row in place. When it is saved, the row's rewards, deductions, advances,
        /// custody settlement and notes are written to the stored line, its totals are recomputed
        /// and the lines reload; when it is cancelled, the lines reload and the edits are dropped.
        /// </summary>
        private async Task EditSelectedLineAsync()
        {
            if (IsBusy || SelectedRun == null || SelectedLine == null) return;

            if (SelectedLine.IsProrated)
            {
                MessageBox.Show(
                    "هذا البند محسوب بالأيام (بسبب تاريخ التعيين) ولا يُسمح بتعديله يدويًا.",
                    "تنبيه",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            if (!CanEditSelectedLine)
            {
                ErrorMessage = "ليست لديك صلاحية تعديل هذا البند.";
                return;
            }

            try
            {
                bool? result = false;
                // The dialog is modal and Ui invokes synchronously, so execution continues only
                // after the window closes.
                Ui(() =>
                {
                    var w = new EditPayrollLineWindow(SelectedLine!);
                    if (Application.Current.MainWindow != null)
                        w.Owner = Application.Current.MainWindow;
                    result = w.ShowDialog();
                });

                // The dialog edits the row in place, so a cancelled dialog reloads the lines from
                // the database instead of saving the row.
                if (result != true)
                {
                    await LoadLinesForSelectedRunAsync();
                    return;
                }

                IsBusy = true;

                using var db = AppDbContextFactory.CreateDbContext();
                // A tracked load, so SaveChanges updates only the columns assigned below. A line
                // that no longer exists is skipped.
                var line = await db.PayrollRunLines.FirstOrDefaultAsync(x => x.Id == SelectedLine.Id);
                if (line != null)
                {
                    line.Rewards = SelectedLine.RewardsTotal;
                    line.PenaltiesDeduction = SelectedLine.DeductionsTotal - line.AbsenceDeduction - line.SocialSecurityDeduction;
                    line.AdvancesDeduction = SelectedLine.AdvancesTotal;
                    line.CustodySettlementDeduction = SelectedLine.CustodySettlementTotal;
                    line.Notes = SelectedLine.Notes;

                    // Unlike generation, earnings here include rewards. For example, earnings 4050
                    // plus rewards 200 make 4250. With 100 in penalties and a 500 advance,
                    // deductions are 600 and net pay is 3650.
                    line.TotalEarnings = line.BaseSalary + line.HousingAllowance + line.TransportationAllowance + line.OtherAllowances + line.Rewards;

                    line.TotalDeductions =
                        line.PenaltiesDeduction +
                        line.AbsenceDeduction +
                        line.SocialSecurityDeduction +
                        line.AdvancesDeduction +
                        line.CustodySettlementDeduction;

                    line.NetPay = line.TotalEarnings - line.TotalDeductions;
                    await db.SaveChangesAsync();
                }
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
                IsBusy = false;
                return;
            }
            finally
            {
                IsBusy = false;
            }

            await LoadLinesForSelectedRunAsync();
        }

        private async Task DeleteSelectedLineAsync()
        {
            // No confirmation is asked before a line is deleted.
            if (IsBusy || SelectedLine == null) return;
            if (!CanDeleteSelectedLine)
            {
                ErrorMessage = "ليست لديك صلاحية حذف هذا البند.";
                return;
            }

            try
            {
                IsBusy = true;
                using var db = AppDbContextFactory.CreateDbContext();
                // حذف باستخدام المفتاح الأساسي فقط
                var stub = new PayrollRunLine { Id = SelectedLine.Id };
                // A key-only entity marked Deleted makes EF Core issue the DELETE without loading
                // the row first. If no row matches, SaveChanges throws a concurrency exception,
                // which is shown through ErrorMessage.
                db.Entry(stub).State = EntityState.Deleted;
                await db.SaveChangesAsync();
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
                IsBusy = false;
                return;
            }
            finally
            {
                IsBusy = false;
            }
            await LoadLinesForSelectedRunAsync();
        }

        // ------------------- التصدير -------------------
        private async Task ExportRunPdfAsync()
        {
            // The PDF and Excel exports differ only in the helper type name and file filter. Any
            // error from the dialog, reflection or helper appears in ErrorMessage.
            if (IsBusy || SelectedRun == null) return;

            try
            {
                await ExportInternalAsync("ExportPdfHelper", "PDF files (*.pdf)|*.pdf", ".pdf");
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
            }
        }

        private async Task ExportRunExcelAsync()
        {
            if (IsBusy || SelectedRun == null) return;

            try
            {
                await ExportInternalAsync("ExportExcelHelper", "Excel files (*.xlsx)|*.xlsx", ".xlsx");
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
            }
        }

        /// <summary>
        /// Asks for a target path, finds the helper type by simple name in this assembly, and calls
        /// its static ExportPayrollRunAsync. It prefers the (int, AuthContext) overload when a user
        /// is known and falls back to (int). If the helper returns a path to an existing file
        /// elsewhere, that file is copied over the chosen path.
        /// </summary>
        private async Task ExportInternalAsync(string helperName, string dialogFilter, string defaultExt)
        {
            bool? ok = null;

            var runId = SelectedRun!.Id;
            // The suggested name is PayrollRun_<id>_<date>_<time> plus the extension. For example,
            // run 42 gives PayrollRun_42_..._...pdf.
            var fileName = $"PayrollRun_{runId}_{DateTime.Now:yyyyMMdd_HHmmss}{defaultExt}";

            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Filter = dialogFilter,
                DefaultExt = defaultExt,
                FileName = fileName,
                AddExtension = true,
                OverwritePrompt = true
            };

            // Cancelling returns before IsBusy is set, so nothing else changes.
            Ui(() => ok = dlg.ShowDialog(Application.Current?.MainWindow));
            if (ok != true) return;

            var targetPath = dlg.FileName;

            try
            {
                IsBusy = true;

                // Types are matched by Name only, so the first type with that name in any
                // namespace of the assembly is used.
                var helperType = typeof(PayrollRunsViewModel)
                    .Assembly
                    .GetTypes()
                    .FirstOrDefault(x => x.Name == helperName);

                if (helperType == null)
                    throw new Exception("مكون التصدير " + helperName + " غير موجود.");

                // دعم النسختين:
                // 1) ExportXxxAsync(int) -> string path
                // 2) ExportXxxAsync(int, AuthContext) -> string path
                MethodInfo? m = null;

                if (_auth != null)
                    m = helperType.GetMethod("ExportPayrollRunAsync", new Type[] { typeof(int), typeof(AuthContext) });

                m ??= helperType.GetMethod("ExportPayrollRunAsync", new Type[] { typeof(int) });

                if (m == null)
                    throw new Exception("دالة التصدير غير موجودة.");

                object?[] args = m.GetParameters().Length == 1
                    ? new object?[] { runId }                 // compatible
                    : new object?[] { runId, _auth };          // with auth

                // Invoked with a null target, so only a static method works. An exception thrown
                // before the method returns its task arrives wrapped in TargetInvocationException.
                var result = m.Invoke(null, args);

                string? producedPath = null;

                // Task<string> is tested first because it is also a Task. A plain Task is awaited
                // and yields no path.
                if (result is Task<string> pathTask)
                    producedPath = await pathTask;
                else if (result is Task t)
                    await t;

                // لو الدالة أنتجت الملف في مكان مؤقت، انسخه إلى مسار الحفظ الذي اختاره المستخدم
                if (!string.IsNullOrWhiteSpace(producedPath) && File.Exists(producedPath) &&
                    !string.Equals(producedPath, targetPath, StringComparison.OrdinalIgnoreCase))
                {
                    // Replaces any file already at the chosen path. The save dialog has already
                    // asked the user before overwriting.
                    File.Copy(producedPath, targetPath, overwrite: true);
                }

                MessageBox.Show("تم التصدير بنجاح.", "تصدير", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Raises OpenExpenseVouchersRequested with the run's key, then lists vouchers whose
        /// InternalNotes contain that key, highest id first, in a message box. At most 25 voucher
        /// numbers are shown. For example, 30 matches show 25 lines followed by one line counting
        /// the remaining 5.
        /// </summary>
        private async Task OpenRunVouchersAsync()
        {
            if (IsBusy || SelectedRun == null) return;

            try
            {
                IsBusy = true;
                ErrorMessage = "";

                // ✅ إرسال بصمة الاستعلام قبل البحث ليتمكن شاشة سندات الصرف من تطبيقها
                var autoKey = $"AUTO:PAYROLL_RUN:{SelectedRun.Id}";
                // A failing listener cannot stop the voucher lookup.
                try { OpenExpenseVouchersRequested?.Invoke(autoKey); } catch { }

                // The only link between a voucher and a run is the key text inside InternalNotes,
                // matched as a substring in the query.
                using var db = AppDbContextFactory.CreateDbContext();

                // نحاول العثور على السندات المرتبطة بهذا المسير.
                // الربط: InternalNotes تحتوي على مفتاح المسير
                var ids = await db.ExpenseVouchers
                    .AsNoTracking()
                    .Where(x => x.InternalNotes != null &&
                                x.InternalNotes.Contains(autoKey))
                    .OrderByDescending(x => x.Id)
                    .Select(x => new { x.Id, x.VoucherNo })
                    .ToListAsync();

                if (ids.Count == 0)
                {
                    MessageBox.Show("لا توجد سندات مرتبطة بهذا المسير (أو لم يتم الترحيل بعد).",
                        "سندات المسير",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                // خيار بسيط بدون تعديل XAML: عرض قائمة نصية بأرقام السندات
                var lines = string.Join(Environment.NewLine,
                    ids.Take(25).Select(x => $"{x.VoucherNo} (#{x.Id})"));

                if (ids.Count > 25)
                    lines += Environment.NewLine + $"... ({ids.Count - 25} أخرى)";

                MessageBox.Show(lines, "سندات المسير", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Safe to call more than once. It detaches the static event handlers so the static events
        /// stop calling this instance, then disposes both gates.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;

            _disposed = true;

            AuthService.CurrentUserChanged -= AuthService_CurrentUserChanged;
            AppEvents.PaymentAccountsChanged -= AppEvents_PaymentAccountsChanged;

            try { _refreshRunsGate.Dispose(); } catch { }
            try { _loadLinesGate.Dispose(); } catch { }
        }
    }
}
