/*
 * Holds the state behind an expense voucher entry form: number, date, type, amount, payee, payment
 * method and account. It saves them as one ExpenseVoucher through ExpenseVouchersService. The
 * chosen expense type decides which payee input applies: free text, a customer with an optional
 * legal case, or an employee. The chosen payment method narrows the account list to compatible
 * accounts. Customer, employee and account lists load asynchronously at construction, again after
 * a login change, and whenever the matching AppEvents fire; each reload keeps the current
 * selection by id if it still exists. Only users passing IsExpenseVoucherCreator can save, and
 * Dispose must be called to detach the AppEvents handlers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using IxreNor.Infrastructure.Auth;
using IxreNor.Services;
using IxreNor.Entities;
using IxreNor.Common;
using PaymentAccountOption = IxreNor.Services.PaymentAccountsService.PaymentAccountOption;

namespace IxreNor.ViewModels
{
    /// <summary>
    /// Nearly every setter calls CommandManager.InvalidateRequerySuggested so WPF asks CanSave
    /// again after each edit and enables or disables SaveCommand to match.
    /// </summary>
    public sealed class ExpenseVouchersTabViewModel : BaseViewModel, IDisposable
    {
        #region Service / Current user / Disposed / Loads

        /// <summary>
        /// Created once in the constructor and used for the voucher sequence, the customer,
        /// employee and legal case lookups, and the final insert.
        /// </summary>
        private readonly ExpenseVouchersService _service;
        /// <summary>
        /// Null until RefreshCurrentUserAsync or the CurrentUserChanged handler sets it; while
        /// null, CanCreateExpenseVoucher is false, ExpenseTypes stays empty and saving is blocked.
        /// </summary>
        private AuthContext? _currentUser;

        /// <summary>
        /// Makes Dispose run its unsubscription only once.
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// True while Save is running, so a second Save request is ignored until it finishes.
        /// </summary>
        private bool _isSaving;
        /// <summary>
        /// Gate for EnsureLookupsLoadedOnceAsync; the login-change handler resets it to false so
        /// the next call loads the lookups again for the new user.
        /// </summary>
        private bool _didLoadLookupsOnceAfterLogin;

        /// <summary>
        /// The enum the account filter and the save work from; _paymentMethod below only mirrors
        /// its display text.
        /// </summary>
        private PaymentMethod _selectedPaymentMethod;
        private decimal _totalAmount;
        /// <summary>
        /// Null means no account is selected, which makes CanSave and TryValidateBeforeSave fail.
        /// </summary>
        private int? _selectedPaymentAccountId;
        /// <summary>
        /// Receives the key passed to ApplyAutoKeyFilter and is saved as is with the voucher.
        /// </summary>
        private string? _internalNotes;

        #endregion

        #region Backing fields

        private string _voucherNo = string.Empty;
        private DateTime _voucherDate = DateTime.Today;
        private string _expenseType = string.Empty;
        /// <summary>
        /// Display text kept in step with SelectedPaymentMethod through ToDisplayString whenever
        /// the method changes.
        /// </summary>
        private string _paymentMethod = "نقداً";
        /// <summary>
        /// Validation only checks that this is not blank; Save writes the literal "SAR" into the
        /// entity rather than this value.
        /// </summary>
        private string _currencyCode = "SAR";
        /// <summary>
        /// Overwritten with the account name whenever SelectedPaymentAccountId matches an item in
        /// PaymentAccounts.
        /// </summary>
        private string _paidFromAccountName = "صندوق";
        /// <summary>
        /// Every active account from the last load; PaymentAccounts is rebuilt from this list on
        /// each method change so switching methods needs no new query.
        /// </summary>
        private readonly List<PaymentAccountsService.PaymentAccountOption> _allPaymentAccounts = new();

        private string _description = string.Empty;

        // Beneficiary (dynamic)
        private string _beneficiaryName = string.Empty;

        /// <summary>
        /// These four flags are set only by UpdateUIState, which leaves exactly one of the first
        /// three true; CanSave, TryValidateBeforeSave and Save read them to decide which payee
        /// value is required and kept.
        /// </summary>
        private bool _isBeneficiaryFreeText;
        private bool _isBeneficiaryCustomer;
        private bool _isBeneficiaryEmployee;
        private bool _isLegalCaseVisible;

        /// <summary>
        /// Shown above the payee input and also reused as the subject of the free-text validation
        /// message.
        /// </summary>
        private string _beneficiaryLabel = "الجهة المستفيدة";

        /// <summary>
        /// Mirrors of the selected lookup items' ids, written by the Selected* setters;
        /// ReloadLegalCasesByCustomerAsync reads _customerId to know which customer's cases to
        /// fetch.
        /// </summary>
        private int? _customerId;
        private int? _legalCaseId;
        private int? _employeeId;

        private LookupItem? _selectedCustomer;
        private LookupItem? _selectedLegalCase;
        private LookupItem? _selectedEmployee;

        #endregion

        #region Collections

        /// <summary>
        /// Filled only by SetupExpenseTypesBasedOnRole, and left empty for users without create
        /// permission.
        /// </summary>
        public ObservableCollection<string> ExpenseTypes { get; }
        /// <summary>
        /// Rebuilt by LoadPaymentAccountsAsync from the loaded accounts, so it is empty until
        /// accounts arrive, and CanSave fails while it is.
        /// </summary>
        public ObservableCollection<PaymentMethodOption> PaymentMethods { get; }
        public ObservableCollection<string> PaymentSources { get; }
        /// <summary>
        /// The subset of _allPaymentAccounts compatible with SelectedPaymentMethod, rebuilt by
        /// ApplyPaymentAccountFilter.
        /// </summary>
        public ObservableCollection<PaymentAccountsService.PaymentAccountOption> PaymentAccounts { get; }

        /// <summary>
        /// Rebuilt from scratch by LoadLookupsAsync with fresh LookupItem instances on every
        /// reload.
        /// </summary>
        public ObservableCollection<LookupItem> Customers { get; }
        /// <summary>
        /// Holds only the cases of the current customer; cleared when no customer is selected.
        /// </summary>
        public ObservableCollection<LookupItem> LegalCases { get; }
        public ObservableCollection<LookupItem> Employees { get; }

        #endregion

        #region Public properties (bindings)

        public string BeneficiaryLabel
        {
            get => _beneficiaryLabel;
            set { _beneficiaryLabel = value; OnPropertyChanged(nameof(BeneficiaryLabel)); }
        }

        /// <summary>
        /// Bound by the view to show the matching payee input; changed only through UpdateUIState.
        /// </summary>
        public bool IsBeneficiaryFreeText
        {
            get => _isBeneficiaryFreeText;
            set { _isBeneficiaryFreeText = value; OnPropertyChanged(nameof(IsBeneficiaryFreeText)); }
        }

        public bool IsBeneficiaryCustomer
        {
            get => _isBeneficiaryCustomer;
            set { _isBeneficiaryCustomer = value; OnPropertyChanged(nameof(IsBeneficiaryCustomer)); }
        }

        public bool IsBeneficiaryEmployee
        {
            get => _isBeneficiaryEmployee;
            set { _isBeneficiaryEmployee = value; OnPropertyChanged(nameof(IsBeneficiaryEmployee)); }
        }

        public bool IsLegalCaseVisible
        {
            get => _isLegalCaseVisible;
            set { _isLegalCaseVisible = value; OnPropertyChanged(nameof(IsLegalCaseVisible)); }
        }

        /// <summary>
        /// Used only in free-text mode; Save trims it into SupplierName and ignores it in the
        /// customer and employee modes.
        /// </summary>
        public string BeneficiaryName
        {
            get => _beneficiaryName;
            set { _beneficiaryName = value; OnPropertyChanged(nameof(BeneficiaryName)); CommandManager.InvalidateRequerySuggested(); }
        }

        /// <summary>
        /// Reference comparison means a reloaded list's new LookupItem with the same Id still
        /// counts as a change and refetches legal cases. CustomerId is updated before the reload is
        /// triggered, because the reload reads CustomerId, not this property.
        /// </summary>
        public LookupItem? SelectedCustomer
        {
            get => _selectedCustomer;
            set
            {
                if (ReferenceEquals(_selectedCustomer, value)) return;
                _selectedCustomer = value;
                CustomerId = _selectedCustomer?.Id;
                OnPropertyChanged(nameof(SelectedCustomer));
                // Any exception while scheduling the legal case reload is swallowed so a lookup
                // failure never blocks the selection itself.
                try { TriggerReloadLegalCases(); } catch { }
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// Raises no requery because a legal case is optional for saving; it is only carried into
        /// the voucher when IsLegalCaseVisible is true.
        /// </summary>
        public LookupItem? SelectedLegalCase
        {
            get => _selectedLegalCase;
            set
            {
                if (ReferenceEquals(_selectedLegalCase, value)) return;
                _selectedLegalCase = value;
                LegalCaseId = _selectedLegalCase?.Id;
                OnPropertyChanged(nameof(SelectedLegalCase));
            }
        }

        public LookupItem? SelectedEmployee
        {
            get => _selectedEmployee;
            set
            {
                if (ReferenceEquals(_selectedEmployee, value)) return;
                _selectedEmployee = value;
                EmployeeId = _selectedEmployee?.Id;
                OnPropertyChanged(nameof(SelectedEmployee));
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// Filled by GenerateAutoVoucherNumber after construction and after each save or cancel;
        /// the user may still edit it.
        /// </summary>
        public string VoucherNo
        {
            get => _voucherNo;
            set { _voucherNo = value; OnPropertyChanged(nameof(VoucherNo)); CommandManager.InvalidateRequerySuggested(); }
        }

        public DateTime VoucherDate
        {
            get => _voucherDate;
            set { _voucherDate = value; OnPropertyChanged(nameof(VoucherDate)); CommandManager.InvalidateRequerySuggested(); }
        }

        /// <summary>
        /// The equality guard skips UpdateUIState when the same type is set again, which is why
        /// callers that need the payee mode refreshed call UpdateUIState themselves. Changing the
        /// type does not clear previously chosen customer or employee ids; Save drops the ones that
        /// don't match the new mode.
        /// </summary>
        public string ExpenseType
        {
            get => _expenseType;
            set
            {
                if (_expenseType == value) return;
                _expenseType = value;
                OnPropertyChanged(nameof(ExpenseType));
                UpdateUIState();
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// Display text only; the saved voucher takes its method text from
        /// SelectedPaymentMethod.ToDisplayString.
        /// </summary>
        public string PaymentMethod
        {
            get => _paymentMethod;
            set { _paymentMethod = value; OnPropertyChanged(nameof(PaymentMethod)); CommandManager.InvalidateRequerySuggested(); }
        }

        /// <summary>
        /// Changing the method refilters the accounts and, with no preferred id, selects the new
        /// list's default account or else its first. If no account fits the method, the selection
        /// is cleared.
        /// </summary>
        public PaymentMethod SelectedPaymentMethod
        {
            get => _selectedPaymentMethod;
            set
            {
                if (_selectedPaymentMethod == value) return;
                _selectedPaymentMethod = value;
                PaymentMethod = value.ToDisplayString();
                OnPropertyChanged(nameof(SelectedPaymentMethod));
                ApplyPaymentAccountFilter();
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// A null id, or one not in the filtered list, leaves PaidFromAccountName unchanged; only a
        /// match copies the account's name.
        /// </summary>
        public int? SelectedPaymentAccountId
        {
            get => _selectedPaymentAccountId;
            set
            {
                if (_selectedPaymentAccountId == value) return;
                _selectedPaymentAccountId = value;
                var selected = PaymentAccounts.FirstOrDefault(x => x.Id == value);
                if (selected != null) PaidFromAccountName = selected.Name;
                OnPropertyChanged(nameof(SelectedPaymentAccountId));
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// Must be greater than zero for both CanSave and TryValidateBeforeSave.
        /// </summary>
        public decimal TotalAmount
        {
            get => _totalAmount;
            set { _totalAmount = value; OnPropertyChanged(nameof(TotalAmount)); CommandManager.InvalidateRequerySuggested(); }
        }

        public string CurrencyCode
        {
            get => _currencyCode;
            set { _currencyCode = value; OnPropertyChanged(nameof(CurrencyCode)); CommandManager.InvalidateRequerySuggested(); }
        }

        public string PaidFromAccountName
        {
            get => _paidFromAccountName;
            set { _paidFromAccountName = value; OnPropertyChanged(nameof(PaidFromAccountName)); CommandManager.InvalidateRequerySuggested(); }
        }

        public string Description
        {
            get => _description;
            set { _description = value; OnPropertyChanged(nameof(Description)); CommandManager.InvalidateRequerySuggested(); }
        }

        /// <summary>
        /// Written by the SelectedCustomer setter and read by ReloadLegalCasesByCustomerAsync; Save
        /// keeps it only in customer mode.
        /// </summary>
        public int? CustomerId
        {
            get => _customerId;
            set { _customerId = value; OnPropertyChanged(nameof(CustomerId)); }
        }

        /// <summary>
        /// Kept in the voucher only when IsLegalCaseVisible is true, and never required.
        /// </summary>
        public int? LegalCaseId
        {
            get => _legalCaseId;
            set { _legalCaseId = value; OnPropertyChanged(nameof(LegalCaseId)); }
        }

        public int? EmployeeId
        {
            get => _employeeId;
            set { _employeeId = value; OnPropertyChanged(nameof(EmployeeId)); }
        }

        /// <summary>
        /// Cancel sets this to an empty string, not null, so a voucher saved after a cancel stores
        /// an empty note unless ApplyAutoKeyFilter fills it.
        /// </summary>
        public string? InternalNotes
        {
            get => _internalNotes;
            set { _internalNotes = value; OnPropertyChanged(nameof(InternalNotes)); }
        }

        /// <summary>
        /// Executes Save; enabled only while CanSave returns true.
        /// </summary>
        public ICommand SaveCommand { get; }
        public ICommand CancelCommand { get; }

        // ✅ خصائص الصلاحيات (رُبطت بالواجهة)
        public bool CanCreateExpenseVoucher => IsExpenseVoucherCreator(_currentUser);
        #endregion

        #region Constructor

        /// <summary>
        /// The async starters here run in parallel, not in sequence: the user refresh, the
        /// number-then-lookups chain and the account load. Until the user refresh completes,
        /// _currentUser is null and the form shows no expense types.
        /// </summary>
        public ExpenseVouchersTabViewModel()
        {
            _service = new ExpenseVouchersService();

            ExpenseTypes = new ObservableCollection<string>();
            PaymentMethods = new ObservableCollection<PaymentMethodOption>();
            // Two fixed entries that nothing else in this class changes.
            PaymentSources = new ObservableCollection<string> { "صندوق", "بنك" };
            PaymentAccounts = new ObservableCollection<PaymentAccountsService.PaymentAccountOption>();

            Customers = new ObservableCollection<LookupItem>();
            LegalCases = new ObservableCollection<LookupItem>();
            Employees = new ObservableCollection<LookupItem>();

            // ✅ استرجاع المستخدم الحالي بصيغة متوافقة مع أي نسخة من AuthService
            _ = RefreshCurrentUserAsync();

            // CanSave is a lighter check than TryValidateBeforeSave, so Save validates again and
            // can still reject with a message.
            SaveCommand = new RelayCommand(_ => Save(), _ => CanSave());
            CancelCommand = new RelayCommand(_ => Cancel());
            // InitializeAsync is async void and swallows its own exceptions, so the constructor
            // neither waits for nor sees its failures.
            InitializeAsync();
            // The returned task is discarded; LoadPaymentAccountsAsync marshals its own UI updates
            // and swallows its errors.
            LoadPaymentAccountsAsync();

            // تحديث فوري عند تغيير العملاء/الموظفين/حسابات الصرف
            try
            {
                // Removing before adding keeps each handler attached at most once for this
                // instance. AppEvents holds the delegates, so this instance stays reachable and
                // reacts to events until Dispose removes them.
                AppEvents.CustomersChanged -= AppEvents_CustomersChanged;
                AppEvents.CustomersChanged += AppEvents_CustomersChanged;

                AppEvents.CustomerCreated -= AppEvents_CustomerCreated;
                AppEvents.CustomerCreated += AppEvents_CustomerCreated;

                AppEvents.EmployeesChanged -= AppEvents_EmployeesChanged;
                AppEvents.EmployeesChanged += AppEvents_EmployeesChanged;

                AppEvents.EmployeeCreated -= AppEvents_EmployeeCreated;
                AppEvents.EmployeeCreated += AppEvents_EmployeeCreated;

                AppEvents.PaymentAccountsChanged -= AppEvents_PaymentAccountsChanged;
                AppEvents.PaymentAccountsChanged += AppEvents_PaymentAccountsChanged;
            }
            catch { }
            try
            {
                AuthService.CurrentUserChanged += AuthService_CurrentUserChanged;
            }
            catch { }
        }

        // Runs on every login change: it stores the new user, rebuilds the type list for
        // that user's role, refreshes the payee mode and permission binding, then reloads
        // the lookups.
        private void AuthService_CurrentUserChanged(AuthContext? ctx)
        {
            try
            {
                _currentUser = ctx;
            }
            catch
            {
                _currentUser = null;
            }

            try
            {
                SetupExpenseTypesBasedOnRole();
                UpdateUIState();
                OnPropertyChanged(nameof(CanCreateExpenseVoucher));
            }
            catch { }

            // ✅ إعادة تحميل البيانات الأولية حسب الدور الجديد
            try
            {
                // Clearing the gate first makes EnsureLookupsLoadedOnceAsync actually
                // reload instead of returning early.
                _didLoadLookupsOnceAfterLogin = false;
                _ = EnsureLookupsLoadedOnceAsync();
            }
            catch { }

            try { CommandManager.InvalidateRequerySuggested(); } catch { }
        }

        // ✅ تحديث المستخدم مع توافق مع توقيعات AuthService المختلفة
        private async Task RefreshCurrentUserAsync()
        {
            // ConfigureAwait(true) resumes on the caller's context, normally the UI thread, which
            // the following updates to ExpenseTypes and bound properties need. Any failure leaves
            // the user null, which denies creation.
            try { _currentUser = await GetCurrentUserCompatAsync().ConfigureAwait(true); }
            catch { _currentUser = null; }

            try
            {
                // SetupExpenseTypesBasedOnRole may leave ExpenseType unchanged, and then the
                // setter skips UpdateUIState; the explicit call makes sure the payee flags match
                // the type anyway.
                SetupExpenseTypesBasedOnRole();
                UpdateUIState();
                OnPropertyChanged(nameof(CanCreateExpenseVoucher));
            }
            catch { }

            try { CommandManager.InvalidateRequerySuggested(); } catch { }
        }

        /// <summary>
        /// Finds the current user through reflection so it works with whichever shape AuthService
        /// exposes. It tries a public static parameterless GetCurrentUser, then a static
        /// AuthContext.Current property. Either may return an AuthContext directly or a Task whose
        /// Result is one, and null comes back when neither yields a context.
        /// </summary>
        private static async Task<AuthContext?> GetCurrentUserCompatAsync()
        {
            // 1) محاولة استعمال Method: AuthService.GetCurrentUser() (قد تكون async)
            try
            {
                var m = typeof(AuthService).GetMethod("GetCurrentUser", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                if (m != null)
                {
                    // Invoke with no arguments; an overloaded or parameterised GetCurrentUser
                    // throws here, and the catch moves on to the property attempt.
                    var res = m.Invoke(null, null);
                    if (res is AuthContext ctx) return ctx;
                    if (res is Task t)
                    {
                        // Resuming off the UI thread is fine here because only reflection follows;
                        // the caller's own await restores its context.
                        await t.ConfigureAwait(false);
                        // Result is read by reflection because the Task's generic type is not
                        // known here; a non-generic Task has no public Result, so pi is null and
                        // nothing is returned from this branch.
                        var pi = t.GetType().GetProperty("Result");
                        var val = pi?.GetValue(t);
                        if (val is AuthContext ctx2) return ctx2;
                    }
                }
            }
            catch { }

            // 2) محاولة استعمال Property: AuthContext.Current (إن وجدت)
            try
            {
                var p = typeof(AuthContext).GetProperty("Current", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                if (p != null)
                {
                    var val = p.GetValue(null);
                    if (val is AuthContext ctx3) return ctx3;
                    if (val is Task t2)
                    {
                        await t2.ConfigureAwait(false);
                        var pi2 = t2.GetType().GetProperty("Result");
                        var val2 = pi2?.GetValue(t2);
                        if (val2 is AuthContext ctx4) return ctx4;
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Orders the start-up work: the number first, then the customer and employee lists.
        /// Exceptions from either step are discarded.
        /// </summary>
        private async void InitializeAsync()
        {
            try
            {
                await GenerateAutoVoucherNumber().ConfigureAwait(true);

                // ✅ حمّل العملاء/الموظفين بعد توليد الرقم
                // حتى تظهر الأسماء في القوائم المنسدلة مباشرة
                await EnsureLookupsLoadedOnceAsync().ConfigureAwait(true);
            }
            catch (Exception)
            {
                // Error handled silently
            }
        }


/// <summary>
/// Builds the number as prefix, two-digit month, then the sequence the service returns for that
/// prefix and month. For example, in March 2025 with sequence 12 the result is "2503" + "12" = "250312".
/// The prefix is the last two digits of the current year, and it and the month come from the current
/// clock, not from VoucherDate. If the service throws, the fallback for March 2025 is "250350".
/// </summary>
private async Task GenerateAutoVoucherNumber()
{
    try
    {
        DateTime now = DateTime.Now;
        int prefixYear = now.Year % 100; // YYXXXX
        int month = now.Month;

        // ConfigureAwait(true) keeps the VoucherNo setter, and the property change it raises, on
        // the UI thread.
        var seq = await _service.GetNextVoucherSequenceAsync(prefixYear, month, CancellationToken.None).ConfigureAwait(true);
        VoucherNo = $"{prefixYear:D2}{month:D2}{seq}";
    }
    catch
    {
        // Fallback: YYMM50
        VoucherNo = (DateTime.Now.Year % 100).ToString("D2") + DateTime.Now.Month.ToString("D2") + "50";
    }
}

        /// <summary>
        /// Rebuilds ExpenseTypes for the current user: empty with a blank ExpenseType when creation
        /// is not allowed, otherwise the full fixed list with its first entry selected. Selecting
        /// through the ExpenseType setter lets UpdateUIState switch the payee mode to match.
        /// </summary>
        private void SetupExpenseTypesBasedOnRole()
        {
            // Clearing first means a user who logs in with fewer rights no longer sees the
            // previous user's types.
            ExpenseTypes.Clear();

            // ✅ تقييد على مستوى الواجهة
            if (!CanCreateExpenseVoucher)
            {
                ExpenseType = string.Empty;
                return;
            }

            // المحاسب + الإدمن يشوفون كل الأنواع
            ExpenseTypes.Add("مصروفات");
            ExpenseTypes.Add("مشتريات");
            ExpenseTypes.Add("سداد مورد");
            ExpenseTypes.Add("رواتب");
            ExpenseTypes.Add("عهدة");
            ExpenseTypes.Add("سلفة");
            ExpenseTypes.Add("مكافأة");
            ExpenseTypes.Add("مصاريف قضائية");
            ExpenseTypes.Add("مصاريف عملاء");
            ExpenseTypes.Add("إيجار");
            ExpenseTypes.Add("مصاريف حكومية");

            // The first entry becomes the default type; if it already was, the setter does nothing
            // and the caller's own UpdateUIState call sets the payee flags.
            if (ExpenseTypes.Count > 0)
                ExpenseType = ExpenseTypes[0];
        }

        /// <summary>
        /// Resets all four flags before the switch so only the chosen case's flag ends up true. Any
        /// unlisted or empty type falls to free text with the generic label. Only this method
        /// writes the label and flags.
        /// </summary>
        private void UpdateUIState()
        {
            IsBeneficiaryFreeText = false;
            IsBeneficiaryCustomer = false;
            IsBeneficiaryEmployee = false;
            IsLegalCaseVisible = false;

            switch (ExpenseType)
            {
                case "مصروفات":
                    BeneficiaryLabel = "الجهة المستفيدة"; IsBeneficiaryFreeText = true; break;

                case "مشتريات":
                case "سداد مورد":
                    BeneficiaryLabel = "اسم المورد"; IsBeneficiaryFreeText = true; break;

                case "إيجار":
                    BeneficiaryLabel = "اسم المؤجر"; IsBeneficiaryFreeText = true; break;

                case "مصاريف حكومية":
                    BeneficiaryLabel = "الجهة الحكومية"; IsBeneficiaryFreeText = true; break;

                // These four types need an employee from the Employees list instead of typed text.
                case "رواتب":
                case "عهدة":
                case "سلفة":
                case "مكافأة":
                    BeneficiaryLabel = "اسم الموظف"; IsBeneficiaryEmployee = true; break;

                // Customer mode with the legal case list shown; the case stays optional, and Save
                // keeps LegalCaseId only for this type.
                case "مصاريف قضائية":
                    BeneficiaryLabel = "اسم العميل";
                    IsBeneficiaryCustomer = true;
                    IsLegalCaseVisible = true;
                    break;

                // Customer mode without a legal case, so Save stores no LegalCaseId for this type
                // even if one is selected.
                case "مصاريف عملاء":
                    BeneficiaryLabel = "اسم العميل";
                    IsBeneficiaryCustomer = true;
                    break;

                default:
                    BeneficiaryLabel = "الجهة المستفيدة"; IsBeneficiaryFreeText = true; break;
            }
        }
        #endregion

        #region Validation / Save / Cancel

        /// <summary>
        /// Enables the Save button. It checks a subset of TryValidateBeforeSave's rules and leaves
        /// out date, currency and description, so the button can be enabled while Save still
        /// refuses with a message, for example when the description is empty.
        /// </summary>
        private bool CanSave()
        {
            if (!CanCreateExpenseVoucher) return false;
            if (_isSaving) return false;
            if (string.IsNullOrWhiteSpace(VoucherNo)) return false;
            if (string.IsNullOrWhiteSpace(ExpenseType)) return false;
            if (TotalAmount <= 0) return false;
            if (!SelectedPaymentAccountId.HasValue) return false;
            // The selected method must be among the methods built from loaded accounts; before
            // accounts arrive, PaymentMethods is empty, and this fails.
            if (!PaymentMethods.Any(x => x.Value == SelectedPaymentMethod)) return false;

            if (IsBeneficiaryFreeText && string.IsNullOrWhiteSpace(BeneficiaryName)) return false;
            if (IsBeneficiaryCustomer && !CustomerId.HasValue) return false;
            if (IsBeneficiaryEmployee && !EmployeeId.HasValue) return false;

            return true;
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure supplies the only message. With a zero
        /// amount and an empty description, the user sees the amount message, because amount is
        /// checked before description.
        /// </summary>
        private bool TryValidateBeforeSave(out string validationMessage)
        {
            validationMessage = string.Empty;

            if (!CanCreateExpenseVoucher)
            {
                validationMessage = "إضافة سندات الصرف متاحة للمحاسب والإدمن فقط.";
                return false;
            }
            if (string.IsNullOrWhiteSpace(VoucherNo))
            {
                validationMessage = "رقم السند مطلوب.";
                return false;
            }
            // default is DateTime.MinValue, the only date value rejected here.
            if (VoucherDate == default)
            {
                validationMessage = "تاريخ السند مطلوب.";
                return false;
            }
            if (string.IsNullOrWhiteSpace(ExpenseType))
            {
                validationMessage = "نوع الصرف مطلوب.";
                return false;
            }
            if (!SelectedPaymentAccountId.HasValue)
            {
                validationMessage = "حساب الصرف مطلوب.";
                return false;
            }
            if (!PaymentMethods.Any(x => x.Value == SelectedPaymentMethod))
            {
                validationMessage = "لا توجد طريقة دفع مفعّلة بحساب صرف مناسب.";
                return false;
            }
            if (TotalAmount <= 0)
            {
                validationMessage = "المبلغ يجب أن يكون أكبر من صفر.";
                return false;
            }
            if (string.IsNullOrWhiteSpace(CurrencyCode))
            {
                validationMessage = "العملة مطلوبة.";
                return false;
            }
            if (string.IsNullOrWhiteSpace(Description))
            {
                validationMessage = "الوصف مطلوب.";
                return false;
            }

            // الجهة المستفيدة (ديناميكياً حسب Label)
            if (IsBeneficiaryFreeText && string.IsNullOrWhiteSpace(BeneficiaryName))
            {
                // The message is built from the current label, so its subject follows the selected
                // expense type.
                validationMessage = $"{BeneficiaryLabel} مطلوب.";
                return false;
            }

            if (IsBeneficiaryCustomer && !CustomerId.HasValue)
            {
                validationMessage = "اسم العميل مطلوب.";
                return false;
            }

            if (IsBeneficiaryEmployee && !EmployeeId.HasValue)
            {
                validationMessage = "اسم الموظف مطلوب.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Runs from SaveCommand as async void. It validates, resolves the account again from the
        /// filtered list, rechecks method-account compatibility, builds the entity and awaits the
        /// insert. On success it shows a message and resets through Cancel; any exception,
        /// including a failed insert, shows an error box and keeps the form as entered.
        /// </summary>
        private async void Save()
        {
            if (_isSaving) return;
            _isSaving = true;
            try
            {
                if (!TryValidateBeforeSave(out var validationError))
                {
                    MessageBox.Show(validationError, "بيانات ناقصة", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Only a typed payee becomes SupplierName, trimmed; customer and employee modes
                // store none.
                var beneficiarySupplier =
                    IsBeneficiaryFreeText
                        ? (BeneficiaryName?.Trim())
                        : null;


                // The id is looked up in the current filtered list; if a reload has removed that
                // account, saving stops with the missing-account message.
                var selectedAccount = PaymentAccounts.FirstOrDefault(x => x.Id == SelectedPaymentAccountId);
                if (selectedAccount == null)
                {
                    MessageBox.Show("حساب الصرف مطلوب.", "بيانات ناقصة", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Rechecks compatibility at save time, against the account object just found,
                // using PaymentAccountsService.IsCompatible.
                if (!PaymentAccountsService.IsCompatible(SelectedPaymentMethod, selectedAccount.Type))
                {
                    MessageBox.Show(PaymentAccountsService.GetCompatibilityError(SelectedPaymentMethod), "بيانات غير متوافقة", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Payee ids are kept only for the active mode, so a customer or employee picked
                // under an earlier type is not saved. PaidFromAccountName and PaymentAccountName
                // both come from the resolved account, not from the bound text.
                var entity = new ExpenseVoucher
                {
                    VoucherNo = VoucherNo.Trim(),
                    VoucherDate = VoucherDate,
                    ExpenseType = ExpenseType.Trim(),
                    Category = ExpenseVoucherDetailsViewModel.MapExpenseType(ExpenseType.Trim()),
                    TotalAmount = TotalAmount,

                    CurrencyCode = "SAR",
                    PaymentMethod = SelectedPaymentMethod.ToDisplayString(),
                    PaidFromAccountName = selectedAccount.Name,
                    PaymentAccountId = selectedAccount.Id,
                    PaymentAccountName = selectedAccount.Name,

                    Description = Description.Trim(),

                    SupplierName = beneficiarySupplier,
                    CustomerId = IsBeneficiaryCustomer ? CustomerId : null,
                    EmployeeId = IsBeneficiaryEmployee ? EmployeeId : null,
                    LegalCaseId = IsLegalCaseVisible ? LegalCaseId : null,

                    InternalNotes = InternalNotes
                };

                // ConfigureAwait(true) keeps the message box and the Cancel reset on the UI
                // thread.
                await _service.CreateExpenseVoucherAsync(entity, CancellationToken.None).ConfigureAwait(true);

                MessageBox.Show("✅ تم حفظ سند الصرف بنجاح.", "سند صرف", MessageBoxButton.OK, MessageBoxImage.Information);
                // Clears the entry fields and requests a new number, so the same voucher number is
                // not reused for the next entry.
                Cancel();
            }
            catch (Exception ex)
            {
                MessageBox.Show("خطأ: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                _isSaving = false;
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// Resets the per-voucher inputs but keeps expense type, date and payment method. Clearing
        /// SelectedCustomer triggers a legal case reload that empties LegalCases.
        /// </summary>
        private void Cancel()
        {
            TotalAmount = 0;
            Description = string.Empty;
            InternalNotes = string.Empty;
            BeneficiaryName = string.Empty;

            SelectedCustomer = null;
            SelectedEmployee = null;
            SelectedLegalCase = null;
            // With no preferred id, this selects the default compatible account, or the first one,
            // for the current method.
            SelectDefaultPaymentAccount();

            // Not awaited, so VoucherNo changes a moment after Cancel returns.
            _ = GenerateAutoVoucherNumber();
        }
        #endregion

        #region Integration (AutoKey)
        // ✅ دالة لتطبيق الفلتر عند الانتقال من شاشة أخرى (مثل الرواتب)
        public void ApplyAutoKeyFilter(string autoKey)
        {
            // Lets another screen pass a linking key. The key is stored in InternalNotes and, if
            // the user's type list contains it, the salaries type is selected. A blank key changes
            // nothing.
            if (string.IsNullOrWhiteSpace(autoKey)) return;

            try
            {
                // تعبئة الحقل الخفي لربط القيد الآلي بالبيانات الأصلية
                InternalNotes = autoKey.Trim();
            }
            catch { }

            try
            {
                // تحويل النوع تلقائياً إلى رواتب لتسهيل عرض الجهة والطلبات
                if (ExpenseTypes != null && ExpenseTypes.Contains("رواتب"))
                {
                    // The type is switched only when ExpenseTypes contains it, which only happens
                    // for users allowed to create vouchers. Going through the setter moves the
                    // payee input to employee mode.
                    ExpenseType = "رواتب";
                }
            }
            catch { }

            try { CommandManager.InvalidateRequerySuggested(); } catch { }
        }
        #endregion


        #region Lookups loader

        /// <summary>
        /// إعادة تحميل قائمة العملاء من قاعدة البيانات (لا يفتح شاشة إدارة العملاء).
        /// مفيد بعد إضافة عميل جديد من شاشة مختلفة بدون إعادة تشغيل التطبيق.
        /// </summary>
        public async Task ReloadCustomersAsync()
        {
            // LoadLookupsAsync reloads employees as well as customers, and the selections are
            // restored by id afterwards.
            try
            {
                await LoadLookupsAsync().ConfigureAwait(true);
            }
            catch
            {
                // silent
            }
        }

        /// <summary>
        /// AppEvents may fire on any thread, so each handler only asks a Trigger method to reload
        /// on the UI dispatcher.
        /// </summary>
        private void AppEvents_CustomersChanged()
        {
            TriggerReloadCustomers();
        }

        private void AppEvents_CustomerCreated(IxreNor.Common.CustomerCreatedEvent evt)
        {
            // إذا الحدث جه من مكان ثاني (مثلاً شاشة العملاء)، خل القائمة تنحدث هنا
            TriggerReloadCustomers();
        }

        private void AppEvents_EmployeesChanged()
        {
            TriggerReloadEmployees();
        }

        private void AppEvents_EmployeeCreated(IxreNor.Common.EmployeeCreatedEvent evt)
        {
            TriggerReloadEmployees();
        }

        private void AppEvents_PaymentAccountsChanged()
        {
            TriggerReloadPaymentAccounts();
        }

        /// <summary>
        /// Runs the reload directly when already on the UI thread, or when no WPF Application
        /// exists. Otherwise it posts the reload asynchronously with BeginInvoke, so the event
        /// raiser does not wait for it.
        /// </summary>
        private void TriggerReloadCustomers()
        {
            var disp = System.Windows.Application.Current?.Dispatcher;
            if (disp == null || disp.CheckAccess())
            {
                _ = LoadLookupsAsync();
                return;
            }

            disp.BeginInvoke(new Action(() =>
            {
                try { _ = LoadLookupsAsync(); } catch { }
            }));
        }


        private void TriggerReloadEmployees()
        {
            var disp = System.Windows.Application.Current?.Dispatcher;
            if (disp == null || disp.CheckAccess())
            {
                _ = LoadLookupsAsync(); // يعيد تحميل العملاء + الموظفين
                return;
            }

            disp.BeginInvoke(new Action(() =>
            {
                try { _ = LoadLookupsAsync(); } catch { }
            }));
        }

        /// <summary>
        /// Account changes reload the full account list, the method list and the filtered
        /// selection, not only the accounts.
        /// </summary>
        private void TriggerReloadPaymentAccounts()
        {
            var disp = System.Windows.Application.Current?.Dispatcher;
            if (disp == null || disp.CheckAccess())
            {
                _ = LoadPaymentAccountsAsync();
                return;
            }

            disp.BeginInvoke(new Action(() =>
            {
                try { _ = LoadPaymentAccountsAsync(); } catch { }
            }));
        }

        /// <summary>
        /// Called from the SelectedCustomer setter, which may run on the UI thread or, through
        /// LoadLookupsAsync's dispatcher call, already inside it.
        /// </summary>
        private void TriggerReloadLegalCases()
        {
            var disp = System.Windows.Application.Current?.Dispatcher;
            if (disp == null || disp.CheckAccess())
            {
                _ = ReloadLegalCasesByCustomerAsync();
                return;
            }

            disp.BeginInvoke(new Action(() =>
            {
                try { _ = ReloadLegalCasesByCustomerAsync(); } catch { }
            }));
        }

        /// <summary>
        /// Replaces LegalCases with the cases of the current CustomerId. No customer, or an id of
        /// zero or less, empties the list and the selection. After a fetch, the previous case is
        /// selected again only if its id is in the new list, so switching customers normally drops
        /// the old case.
        /// </summary>
        private async Task ReloadLegalCasesByCustomerAsync()
        {
            try
            {
                var cid = CustomerId;

                if (!cid.HasValue || cid.Value <= 0)
                {
                    System.Windows.Application.Current?.Dispatcher?.Invoke(() =>
                    {
                        LegalCases.Clear();
                        SelectedLegalCase = null;
                        LegalCaseId = null;
                    });
                    return;
                }

                // No ConfigureAwait, so the method resumes on the context that started it; the
                // list updates below still go through Dispatcher.Invoke.
                var cases = await GetLegalCasesLiteByCustomerAsync(cid.Value);

                // A newer customer selection supersedes this result.
                if (CustomerId != cid) return;

                // Read after the fetch, so a case picked while the request was running is the one
                // kept if it exists in the result.
                var keepId = SelectedLegalCase?.Id;

                System.Windows.Application.Current?.Dispatcher?.Invoke(() =>
                {
                    LegalCases.Clear();
                    foreach (var lc in cases)
                        LegalCases.Add(new LookupItem(lc.Id, lc.DisplayName));

                    // If the old id is absent, FirstOrDefault returns null and the setter clears
                    // LegalCaseId too.
                    if (keepId.HasValue)
                        SelectedLegalCase = LegalCases.FirstOrDefault(x => x.Id == keepId.Value);
                });
            }
            catch
            {
                // silent
            }
        }


/// <summary>
/// Captures the selected ids before awaiting, fetches customers and then employees one after the
/// other, and rebuilds both lists in one dispatcher call. The rebuilt items are new instances, so
/// restoring a customer selection by id also reloads that customer's legal cases. An id that no
/// longer exists leaves the selection null.
/// </summary>
private async Task LoadLookupsAsync()
{
    try
    {
        var keepCusId = SelectedCustomer?.Id;
        var keepEmpId = SelectedEmployee?.Id;

        var cust = await GetCustomersLiteAsync();
        var emp = await GetEmployeesLiteAsync();


        // When Application.Current is null the lists are not touched at all; fetch failures arrive
        // here as empty lists, which clear the dropdowns.
        System.Windows.Application.Current?.Dispatcher?.Invoke(() =>
        {
            // العملاء
            Customers.Clear();
            foreach (var c in cust)
                Customers.Add(new LookupItem(c.Id, c.DisplayName));

            if (keepCusId.HasValue)
                SelectedCustomer = Customers.FirstOrDefault(x => x.Id == keepCusId.Value);

            // الموظفين
            Employees.Clear();
            foreach (var e in emp)
                Employees.Add(new LookupItem(e.Id, e.DisplayName));

            if (keepEmpId.HasValue)
                SelectedEmployee = Employees.FirstOrDefault(x => x.Id == keepEmpId.Value);
        });
    }
    catch (Exception)
    {
    }
}

        /// <summary>
        /// Loads the active accounts with a service instance of its own. It then rebuilds the
        /// method list, keeps the current method if it is still offered (otherwise the first
        /// offered method, or Cash when none), and refilters the accounts. ConfigureAwait(false)
        /// may resume off the UI thread, which is why all collection changes go through
        /// Dispatcher.Invoke.
        /// </summary>
        private async Task LoadPaymentAccountsAsync()
        {
            try
            {
                var service = new PaymentAccountsService();
                var list = await service.GetActiveOptionsAsync().ConfigureAwait(false);

                System.Windows.Application.Current?.Dispatcher?.Invoke(() =>
                {
                    // Captured before the lists change so the same account can be selected again
                    // if it survives the reload.
                    var keepId = SelectedPaymentAccountId;
                    _allPaymentAccounts.Clear();
                    _allPaymentAccounts.AddRange(list);

                    PaymentMethods.Clear();
                    foreach (var option in PaymentAccountsService.GetAvailablePaymentMethods(_allPaymentAccounts))
                        PaymentMethods.Add(option);

                    if (!PaymentMethods.Any(x => x.Value == SelectedPaymentMethod))
                    {
                        // Writing the field rather than the property avoids the setter's own
                        // refilter, which would run without keepId and could move the account
                        // selection; the single filter below uses keepId.
                        _selectedPaymentMethod = PaymentMethods.FirstOrDefault()?.Value ?? IxreNor.Entities.PaymentMethod.Cash;
                        PaymentMethod = _selectedPaymentMethod.ToDisplayString();
                        OnPropertyChanged(nameof(SelectedPaymentMethod));
                    }

                    ApplyPaymentAccountFilter(keepId);
                });
            }
            catch { }
        }

        /// <summary>
        /// Fills PaymentAccounts with the accounts PaymentAccountsService.GetCompatibleAccounts
        /// returns for the current method, then picks the preferred id, else the default account,
        /// else the first. For example, with preferred id 7 not compatible and account 3 marked
        /// default, account 3 is selected. With an empty list, the selection and account name are
        /// cleared.
        /// </summary>
        private void ApplyPaymentAccountFilter(int? preferredId = null)
        {
            var compatible = PaymentAccountsService.GetCompatibleAccounts(_allPaymentAccounts, SelectedPaymentMethod);
            PaymentAccounts.Clear();
            foreach (var account in compatible)
                PaymentAccounts.Add(account);

            var selected = preferredId.HasValue ? PaymentAccounts.FirstOrDefault(x => x.Id == preferredId.Value) : null;
            selected ??= PaymentAccounts.FirstOrDefault(x => x.IsDefault) ?? PaymentAccounts.FirstOrDefault();

            if (selected != null)
                SelectedPaymentAccountId = selected.Id;
            else
            {
                // A null account id makes CanSave false until a compatible account exists.
                SelectedPaymentAccountId = null;
                PaymentMethod = SelectedPaymentMethod.ToDisplayString();
                PaidFromAccountName = string.Empty;
            }
        }

        private void SelectDefaultPaymentAccount()
            => ApplyPaymentAccountFilter();

        /// <summary>
        /// The flag is set before awaiting, so callers arriving while a load is running return at
        /// once instead of loading twice. Because LoadLookupsAsync swallows failures, a failed load
        /// also counts as done until the next login resets the flag.
        /// </summary>
        public async Task EnsureLookupsLoadedOnceAsync()
        {
            if (_didLoadLookupsOnceAfterLogin) return;
            _didLoadLookupsOnceAfterLogin = true;
            await LoadLookupsAsync();
        }


        // ✅ تحميل العملاء بشكل قياسي (No Reflection)
        private async Task<IReadOnlyList<LookupDto>> GetCustomersLiteAsync()
        {
            // Maps the service rows to LookupDto. A null result or any exception yields an empty
            // list, so LoadLookupsAsync shows an empty dropdown and drops the selection instead of
            // failing.
            try
            {
                var result = await _service.GetCustomersLiteAsync();

                // تحويل النتيجة (DTO من الخدمة إلى DTO محلي) أو إرجاع قائمة فارغة
                return result?.Select(x => new LookupDto(x.Id, x.DisplayName)).ToList()
                       ?? new List<LookupDto>();
            }
            catch
            {
                // في حالة حدوث خطأ، نحافظ على استقرار الواجهة بإرجاع قائمة فارغة
                return new List<LookupDto>();
            }
        }

        // ✅ تحميل الموظفين بشكل قياسي (No Reflection)
        private async Task<IReadOnlyList<LookupDto>> GetEmployeesLiteAsync()
        {
            try
            {
                // Same mapping and empty-list fallback as the customer loader, for employees.
                var result = await _service.GetEmployeesLiteAsync();

                return result?.Select(x => new LookupDto(x.Id, x.DisplayName)).ToList()
                       ?? new List<LookupDto>();
            }
            catch
            {
                return new List<LookupDto>();
            }
        }

        // ✅ تحميل القضايا حسب العميل بشكل قياسي (No Reflection)
        private async Task<IReadOnlyList<LookupDto>> GetLegalCasesLiteByCustomerAsync(int customerId)
        {
            try
            {
                // Same mapping and fallback for one customer's cases; callers pass only positive
                // customer ids.
                var result = await _service.GetLegalCasesLiteByCustomerAsync(customerId);

                return result?.Select(x => new LookupDto(x.Id, x.DisplayName)).ToList()
                       ?? new List<LookupDto>();
            }
            catch
            {
                return new List<LookupDto>();
            }
        }
        #endregion

        #region Helpers

        /// <summary>
        /// قاعدة إضافة سندات الصرف: فقط المحاسب + الإدمن
        /// - Admin/System/CanEditAll => مسموح
        /// - HasRole("Finance.Accountant") أو "Accountant" => مسموح
        /// </summary>
        private static bool IsExpenseVoucherCreator(AuthContext? auth)
        {
            // Grants creation to any admin, system or CanEditAll context, otherwise only to a
            // context holding one of the accountant role names checked below; a null context is
            // always denied.
            if (auth is null) return false;

            // Admin / System / CanEditAll
            if (auth.IsAdmin || auth.IsSystem || auth.CanEditAll)
                return true;

            // الأدوار المسموحة: Accountant
            return auth.HasRole("Finance.Accountant") || auth.HasRole("accountant") || auth.HasRole("Accountant") || auth.HasRole("Finance.Accountant");
        }
        #endregion

        /// <summary>
        /// Detaches the five AppEvents handlers and the login handler added in the constructor so the shared events stop
        /// reaching this instance; repeated calls return at the _disposed check.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;

            try
            {
                AppEvents.CustomersChanged -= AppEvents_CustomersChanged;
                AppEvents.CustomerCreated -= AppEvents_CustomerCreated;
                AppEvents.EmployeesChanged -= AppEvents_EmployeesChanged;
                AppEvents.EmployeeCreated -= AppEvents_EmployeeCreated;
                AppEvents.PaymentAccountsChanged -= AppEvents_PaymentAccountsChanged;
                AuthService.CurrentUserChanged -= AuthService_CurrentUserChanged;
            }
            catch { }
}

/// <summary>
/// Private shape that lookup results are converted into before becoming LookupItem entries.
/// </summary>
private sealed record LookupDto(int Id, string DisplayName);


        /// <summary>
        /// Immutable id and display pair bound by the dropdowns. No equality override is shown, so
        /// instances compare by reference, which is why reloads restore selections by Id.
        /// </summary>
        public sealed class LookupItem
        {
            public LookupItem(int i, string d) { Id = i; DisplayName = d; }
            public int Id { get; }
            public string DisplayName { get; }
        }
    }
}
