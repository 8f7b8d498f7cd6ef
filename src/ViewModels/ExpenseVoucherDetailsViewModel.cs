/*
 * Loads one expense voucher by id into bindable properties, lets a user with posting rights post
 * it, and lets only the user named sysroot switch into an edit mode where the financial fields can
 * be changed and saved through ExpenseVouchersService. Setting ExpenseId starts RefreshAsync,
 * which reads the voucher with its customer, employee, legal case and payment account, then fills
 * the lookup lists and the payment method and account lists. Edit mode changes what is loaded:
 * while editing, full customer and employee lists are queried; otherwise each list holds only the
 * stored value, so entering and leaving edit mode both end with a refresh. The flags
 * _loadingVoucher and _loadingPaymentAccounts stop property setters from clearing or refiltering
 * values while a load writes them, and a version counter drops legal case results that arrive
 * after a newer request.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.EntityFrameworkCore;
using IxreNor.Common;
using IxreNor.Entities;
using IxreNor.Infrastructure;
using IxreNor.Infrastructure.Auth;
using IxreNor.Services;

namespace IxreNor.ViewModels
{
    public sealed class ExpenseVoucherDetailsViewModel : BaseViewModel
    {
        private readonly ExpenseVouchersService _service = new();
        /// <summary>
        /// Unfiltered list of every account from the last load, plus a stored inactive account when
        /// there is one; PaymentAccounts is always rebuilt from this list by
        /// ApplyPaymentAccountFilter when the payment method changes.
        /// </summary>
        private readonly List<PaymentAccountsService.PaymentAccountOption> _allPaymentAccounts = new();

        /// <summary>
        /// Payment account stored on the voucher at the last refresh, kept so a reload of the
        /// account lists can still include it when it is inactive.
        /// </summary>
        private PaymentAccount? _storedPaymentAccount;

        /// <summary>
        /// Token source of the latest RefreshAsync; a new refresh cancels the previous one so its
        /// results are dropped in the OperationCanceledException handler instead of overwriting
        /// newer data.
        /// </summary>
        private CancellationTokenSource? _cts;
        /// <summary>
        /// True only while RefreshAsync writes loaded values; ExpenseType and SelectedCustomer
        /// setters check it so loading does not clear beneficiary fields or start an extra legal
        /// case query.
        /// </summary>
        private bool _loadingVoucher;
        /// <summary>
        /// True while LoadPaymentAccountsAsync runs; it makes the SelectedPaymentMethod setter skip
        /// its own filtering and makes a queued reload return early instead of overlapping.
        /// </summary>
        private bool _loadingPaymentAccounts;
        /// <summary>
        /// Incremented by each LoadLegalCasesAsync call; a call whose number is no longer the
        /// latest discards its query result.
        /// </summary>
        private int _referenceLoadVersion;

        private int _expenseId;
        private string _voucherNo = string.Empty;

        private string _expenseType = string.Empty;
        private bool _isPosted;
        private bool _isEditMode;

        private bool _isBeneficiaryFreeText;
        private bool _isBeneficiaryCustomer;
        private bool _isBeneficiaryEmployee;
        private bool _isLegalCaseVisible;

        private string _beneficiaryName = string.Empty;
        private string _beneficiaryLabel = "الجهة المستفيدة";

        private LookupOption? _selectedCustomer;
        private LookupOption? _selectedEmployee;
        private LookupOption? _selectedLegalCase;

        private decimal _amount;
        private PaymentMethod _selectedPaymentMethod;
        private int? _selectedPaymentAccountId;
        private DateTime? _voucherDate;
        private string _description;
        private string _internalNotes;

        private bool _isBusy;

        public ObservableCollection<LookupOption> Customers { get; } = new();
        public ObservableCollection<LookupOption> Employees { get; } = new();
        public ObservableCollection<LookupOption> LegalCases { get; } = new();
        public ObservableCollection<PaymentMethodOption> PaymentMethodOptions { get; } = new();
        public ObservableCollection<PaymentAccountsService.PaymentAccountOption> PaymentAccounts { get; } = new();

        private string _statusMessage = string.Empty;

        public ExpenseVoucherDetailsViewModel()
        {
            // These labels must match the cases in UpdateBeneficiaryState and MapExpenseType; a
            // label missing there falls to the free-text beneficiary and the GeneralExpense
            // category.
            ExpenseTypes = new ObservableCollection<string>
            {
                "مصروفات",
                "مشتريات",
                "سداد مورد",
                "رواتب",
                "عهدة",
                "سلفة",
                "مكافأة",
                "مصاريف قضائية",
                "مصاريف عملاء",
                "إيجار",
                "مصاريف حكومية"
            };

            // Each CanExecute predicate reads current state; WPF re-queries them when
            // InvalidateCommands calls CommandManager.InvalidateRequerySuggested, which the
            // setters of ExpenseId, IsPosted, IsEditMode and IsBusy do.
            RefreshCommand = new RelayCommand(async _ => await RefreshAsync(), _ => ExpenseId > 0 && !IsBusy);
            EditCommand = new RelayCommand(async _ => await StartEditAsync(), _ => CanStartEdit);
            CancelEditCommand = new RelayCommand(async _ => await CancelEditAsync(), _ => IsEditMode && !IsBusy);
            SaveCommand = new RelayCommand(async _ => await SaveAsync(), _ => ExpenseId > 0 && !IsBusy && CanEditFinance);
            PostCommand = new RelayCommand(async _ => await PostAsync(), _ => CanPostVoucher);

            try
            {
                // A user switch changes the result of every permission property, so both the bound
                // Can* values and the command states are refreshed.
                AuthService.CurrentUserChanged += OnCurrentUserChanged;
            }
            catch
            {
                // ignore
            }

            // تحديث القائمة إذا عدّل الأدمن طرق القبض/حسابات الصرف من الإعدادات.
            try
            {
                AppEvents.PaymentAccountsChanged -= AppEvents_PaymentAccountsChanged;
                AppEvents.PaymentAccountsChanged += AppEvents_PaymentAccountsChanged;
            }
            catch { }
        }

        private void OnCurrentUserChanged(AuthContext _)
        {
            NotifyPermissionsChanged();
            InvalidateCommands();
        }

        /// <summary>
        /// Attaches the two static handlers again after Deactivate; the details tab calls it when
        /// it is shown, and Deactivate when it leaves the screen, so a closed tab is not kept alive
        /// by the static events.
        /// </summary>
        public void Activate()
        {
            Deactivate();
            AuthService.CurrentUserChanged += OnCurrentUserChanged;
            AppEvents.PaymentAccountsChanged += AppEvents_PaymentAccountsChanged;
        }

        public void Deactivate()
        {
            AuthService.CurrentUserChanged -= OnCurrentUserChanged;
            AppEvents.PaymentAccountsChanged -= AppEvents_PaymentAccountsChanged;
        }

        /// <summary>
        /// Raised when payment methods or accounts are changed elsewhere; the reload keeps the
        /// current method and account where they still exist.
        /// </summary>
        private void AppEvents_PaymentAccountsChanged()
            => QueuePaymentAccountsReload();

        private void QueuePaymentAccountsReload()
        {
            // With no voucher loaded there is no selection to preserve and the lists are filled by
            // the next refresh anyway.
            if (ExpenseId <= 0) return;
            // The reload clears and fills ObservableCollections bound to the view, so it must run
            // on the UI thread; with no application dispatcher or when already on that thread it
            // runs at once, otherwise it is posted with BeginInvoke.
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                _ = ReloadPaymentAccountsPreservingSelectionAsync();
                return;
            }

            dispatcher.BeginInvoke(new Action(() => _ = ReloadPaymentAccountsPreservingSelectionAsync()));
        }

        private async Task ReloadPaymentAccountsPreservingSelectionAsync()
        {
            // A running load already rebuilds the lists, so a second one started now would only
            // interleave with it.
            if (_loadingPaymentAccounts) return;
            try
            {
                // Passes the current method and account id as preferences and the voucher's stored
                // account, so the list is built from the active accounts plus that stored account.
                await LoadPaymentAccountsAsync(
                    SelectedPaymentMethod,
                    SelectedPaymentAccountId,
                    _storedPaymentAccount,
                    CancellationToken.None).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                StatusMessage = "تعذّر تحديث قائمة حسابات الصرف: " + ex.Message;
            }
        }

        public int ExpenseId
        {
            get => _expenseId;
            set
            {
                // Assigning the same id does nothing, so no reload happens; a new id leaves edit
                // mode by writing the field directly and raising IsEditMode itself, then starts a
                // fire-and-forget refresh.
                if (_expenseId == value) return;
                _expenseId = value;
                _isEditMode = false;
                OnPropertyChanged();
                OnPropertyChanged(nameof(IsEditMode));
                NotifyPermissionsChanged();
                InvalidateCommands();
                _ = RefreshAsync();
            }
        }

        public bool IsPosted
        {
            get => _isPosted;
            private set
            {
                if (_isPosted == value) return;
                _isPosted = value;
                OnPropertyChanged();
                NotifyPermissionsChanged();
                InvalidateCommands();
            }
        }

        public bool IsEditMode
        {
            get => _isEditMode;
            private set
            {
                if (_isEditMode == value) return;
                _isEditMode = value;
                OnPropertyChanged();
                NotifyPermissionsChanged();
                InvalidateCommands();
            }
        }

        /// <summary>
        /// Only the sysroot user can enter edit mode, and only when a voucher is loaded, nothing is
        /// running and editing has not already started; posted vouchers are not excluded here, only
        /// warned about in StartEditAsync.
        /// </summary>
        public bool CanStartEdit =>
            ExpenseId > 0 &&
            !IsBusy &&
            !IsEditMode &&
            IsSysRootUser(AuthService.GetCurrentUser() ?? AuthContext.Current);

        /// <summary>
        /// CanEditVoucher, CanEditAllFields and IsReadOnlyMode all derive from CanEditFinance, so
        /// NotifyPermissionsChanged raises every one of them whenever edit mode or the user
        /// changes.
        /// </summary>
        public bool CanEditVoucher => CanEditFinance;

        public bool CanEditFinance
        {
            get
            {
                // The current user comes from AuthService first and falls back to
                // AuthContext.Current; the same lookup is used by every permission check in this
                // class.
                var auth = AuthService.GetCurrentUser() ?? AuthContext.Current;
                return IsEditMode && IsSysRootUser(auth);
            }
        }

        public bool CanEditAllFields => CanEditFinance;

        public bool IsReadOnlyMode => !CanEditFinance;

        public bool CanPostVoucher
        {
            get
            {
                // Posting needs a loaded voucher that is not yet posted and no running operation;
                // IsBusy raises this property itself because its setter is the one most often
                // flipped.
                if (ExpenseId <= 0 || IsBusy || IsPosted) return false;

                var auth = AuthService.GetCurrentUser() ?? AuthContext.Current;
                // An admin-like user may always post; anyone else needs the Finance.Payments.Post
                // permission.
                return auth != null && (IsAdminLike(auth) || auth.HasPermission("Finance.Payments.Post"));
            }
        }

        public string VoucherNo
        {
            get => _voucherNo;
            private set
            {
                // A null voucher number from the database is shown as an empty string.
                _voucherNo = value ?? string.Empty;
                OnPropertyChanged();
            }
        }

        public ObservableCollection<string> ExpenseTypes { get; }

        public string ExpenseType
        {
            get => _expenseType;
            set
            {
                if (_expenseType == value) return;
                _expenseType = value ?? string.Empty;
                OnPropertyChanged();
                // A user change of type clears values that the new type no longer uses; during
                // RefreshAsync the loaded values are kept because they arrive in a fixed order,
                // with the type set before the selections.
                UpdateBeneficiaryState(clearIncompatibleValues: !_loadingVoucher);
            }
        }

        public string BeneficiaryName
        {
            get => _beneficiaryName;
            set
            {
                _beneficiaryName = value ?? string.Empty;
                OnPropertyChanged();
            }
        }

        public string BeneficiaryLabel
        {
            get => _beneficiaryLabel;
            private set
            {
                _beneficiaryLabel = value;
                OnPropertyChanged();
            }
        }

        public bool IsBeneficiaryFreeText
        {
            get => _isBeneficiaryFreeText;
            private set
            {
                _isBeneficiaryFreeText = value;
                OnPropertyChanged();
            }
        }

        public bool IsBeneficiaryCustomer
        {
            get => _isBeneficiaryCustomer;
            private set
            {
                _isBeneficiaryCustomer = value;
                OnPropertyChanged();
            }
        }

        public bool IsBeneficiaryEmployee
        {
            get => _isBeneficiaryEmployee;
            private set
            {
                _isBeneficiaryEmployee = value;
                OnPropertyChanged();
            }
        }

        public bool IsLegalCaseVisible
        {
            get => _isLegalCaseVisible;
            private set
            {
                _isLegalCaseVisible = value;
                OnPropertyChanged();
            }
        }

        public LookupOption? SelectedCustomer
        {
            get => _selectedCustomer;
            set
            {
                if (_selectedCustomer == value) return;
                _selectedCustomer = value;
                OnPropertyChanged();
                // Picking another customer while editing reloads that customer's legal cases with
                // no preferred case, so the previous case selection is dropped; a null customer
                // empties the list. SelectedCustomer is compared by reference, since LookupOption
                // does not override equality.
                if (!_loadingVoucher && CanEditAllFields)
                    _ = LoadLegalCasesAsync(value?.Id, null, null);
            }
        }

        public LookupOption? SelectedEmployee
        {
            get => _selectedEmployee;
            set
            {
                if (_selectedEmployee == value) return;
                _selectedEmployee = value;
                OnPropertyChanged();
            }
        }

        public LookupOption? SelectedLegalCase
        {
            get => _selectedLegalCase;
            set
            {
                if (_selectedLegalCase == value) return;
                _selectedLegalCase = value;
                OnPropertyChanged();
            }
        }

        public decimal Amount
        {
            get => _amount;
            set
            {
                _amount = value;
                OnPropertyChanged();
            }
        }

        public PaymentMethod SelectedPaymentMethod
        {
            get => _selectedPaymentMethod;
            set
            {
                if (_selectedPaymentMethod == value) return;
                _selectedPaymentMethod = value;
                OnPropertyChanged();

                // When a load is writing the method, it filters afterwards with its own preferred
                // account id, so filtering here would pick an account too early.
                if (!_loadingPaymentAccounts)
                    ApplyPaymentAccountFilter();
            }
        }

        public int? SelectedPaymentAccountId
        {
            get => _selectedPaymentAccountId;
            set
            {
                if (_selectedPaymentAccountId == value) return;
                _selectedPaymentAccountId = value;
                OnPropertyChanged();
            }
        }

        public DateTime? VoucherDate
        {
            get => _voucherDate;
            set
            {
                _voucherDate = value;
                OnPropertyChanged();
            }
        }

        public string Description
        {
            get => _description;
            set
            {
                _description = value;
                OnPropertyChanged();
            }
        }

        public string InternalNotes
        {
            get => _internalNotes;
            set
            {
                _internalNotes = value;
                OnPropertyChanged();
            }
        }

        public string StatusMessage
        {
            get => _statusMessage;
            private set
            {
                _statusMessage = value;
                OnPropertyChanged();
            }
        }

        public bool IsBusy
        {
            get => _isBusy;
            private set
            {
                if (_isBusy == value) return;
                _isBusy = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(CanPostVoucher));
                InvalidateCommands();
            }
        }

        public ICommand RefreshCommand { get; }
        public ICommand EditCommand { get; }
        public ICommand CancelEditCommand { get; }
        public ICommand SaveCommand { get; }
        public ICommand PostCommand { get; }

        /// <summary>
        /// Order of the steps matters: the previous refresh is cancelled first, the voucher row is
        /// read without tracking, the payment method is resolved from it, then the scalar fields,
        /// lookup lists and payment lists are written inside the _loadingVoucher window.
        /// </summary>
        public async Task RefreshAsync()
        {
            if (ExpenseId <= 0) return;

            CancelOngoing();
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;

            try
            {
                IsBusy = true;
                StatusMessage = "جارٍ تحميل بيانات سند الصرف...";

                using var db = AppDbContextFactory.CreateDbContext();

                var entity = await db.ExpenseVouchers
                    .AsNoTracking()
                    .Include(v => v.Customer)
                    .Include(v => v.Employee)
                    .Include(v => v.LegalCase)
                    .Include(v => v.PaymentAccount)
                    .FirstOrDefaultAsync(x => x.Id == ExpenseId, ct);

                // A deleted or unknown id becomes an error message box rather than a silently
                // empty form.
                if (entity == null)
                    throw new InvalidOperationException("سند الصرف غير موجود.");

                // Resolved before any property is set so the account filter later starts from a
                // method that matches the stored account type.
                var storedMethod = ResolveStoredPaymentMethod(entity);
                _storedPaymentAccount = entity.PaymentAccount;

                _loadingVoucher = true;
                try
                {
                    VoucherNo = entity.VoucherNo;
                    ExpenseType = entity.ExpenseType;
                    BeneficiaryName = entity.SupplierName ?? string.Empty;
                    Amount = entity.TotalAmount;
                    VoucherDate = entity.VoucherDate;
                    Description = entity.Description;
                    InternalNotes = entity.InternalNotes;
                    // A voucher counts as posted if either the flag is set or its status text
                    // equals Posted in any letter case.
                    IsPosted = entity.IsPosted || string.Equals(entity.Status, "Posted", StringComparison.OrdinalIgnoreCase);

                    await LoadReferenceOptionsAsync(entity, ct);
                    await LoadPaymentAccountsAsync(storedMethod, entity.PaymentAccountId, entity.PaymentAccount, ct);
                }
                finally
                {
                    _loadingVoucher = false;
                }

                // Cleared only on success, so a failed load leaves its error text visible.
                StatusMessage = string.Empty;
            }
            catch (OperationCanceledException)
            {
                // ignore
            }
            catch (Exception ex)
            {
                StatusMessage = "تعذّر تحميل بيانات سند الصرف: " + ex.Message;
                MessageBox.Show(StatusMessage, "سند الصرف", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs for success, cancellation and failure alike, so permission bindings are
                // re-read in every case; only the newest refresh clears IsBusy and so re-enables
                // the commands.
                if (_cts?.Token == ct)
                {
                    IsBusy = false;
                }
                NotifyPermissionsChanged();
                InvalidateCommands();
            }
        }

        /// <summary>
        /// Runs inside RefreshAsync's _loadingVoucher window, so the choice between full lists and
        /// single stored entries follows the edit mode at refresh time.
        /// </summary>
        private async Task LoadReferenceOptionsAsync(ExpenseVoucher entity, CancellationToken ct)
        {
            using var db = AppDbContextFactory.CreateDbContext();

            // In edit mode all customers are listed by name; outside it the list holds only the
            // stored customer, named from the included navigation or a fixed fallback label, or is
            // empty when the voucher has none.
            var customers = CanEditAllFields
                ? await db.Customers
                    .AsNoTracking()
                    .OrderBy(x => x.Name)
                    .Select(x => new LookupOption { Id = x.Id, Display = x.Name ?? string.Empty })
                    .ToListAsync(ct)
                : entity.CustomerId.HasValue
                    ? new List<LookupOption>
                    {
                        new()
                        {
                            Id = entity.CustomerId.Value,
                            Display = entity.Customer?.Name ?? "عميل"
                        }
                    }
                    : new List<LookupOption>();

            // Same rule as customers: every employee by full name in edit mode, otherwise only the
            // stored employee or nothing.
            var employees = CanEditAllFields
                ? await db.Employees
                    .AsNoTracking()
                    .OrderBy(x => x.FullName)
                    .Select(x => new LookupOption { Id = x.Id, Display = x.FullName ?? string.Empty })
                    .ToListAsync(ct)
                : entity.EmployeeId.HasValue
                    ? new List<LookupOption>
                    {
                        new()
                        {
                            Id = entity.EmployeeId.Value,
                            Display = entity.Employee?.FullName ?? "موظف"
                        }
                    }
                    : new List<LookupOption>();

            Customers.Clear();
            foreach (var item in customers) Customers.Add(item);

            Employees.Clear();
            foreach (var item in employees) Employees.Add(item);

            // Selections are taken from the new collection so the bound combo boxes find the same
            // instances; backing fields are set directly so the SelectedCustomer setter does not
            // start a second legal case load.
            _selectedCustomer = entity.CustomerId.HasValue
                ? Customers.FirstOrDefault(x => x.Id == entity.CustomerId.Value)
                : null;

            _selectedEmployee = entity.EmployeeId.HasValue
                ? Employees.FirstOrDefault(x => x.Id == entity.EmployeeId.Value)
                : null;

            OnPropertyChanged(nameof(SelectedCustomer));
            OnPropertyChanged(nameof(SelectedEmployee));

            // The stored case and its number are passed as preferences, so the case still shows
            // even when the customer's case list does not contain it.
            await LoadLegalCasesAsync(entity.CustomerId, entity.LegalCaseId, entity.LegalCase?.CaseNumber, ct);
        }

        private async Task LoadLegalCasesAsync(
            int? customerId,
            int? preferredCaseId,
            string? preferredCaseNumber,
            CancellationToken ct = default)
        {
            // Example: choosing customer A takes number 1 and customer B then takes number 2; if
            // A's query finishes last it sees 1 ≠ 2 and returns without touching the list.
            var version = ++_referenceLoadVersion;
            var cases = new List<LookupOption>();

            // With no customer the list stays empty, so clearing the customer also empties the
            // cases.
            if (customerId.HasValue)
            {
                using var db = AppDbContextFactory.CreateDbContext();
                cases = await db.LegalCases
                    .AsNoTracking()
                    .Where(x => x.CustomerId == customerId.Value)
                    .OrderBy(x => x.CaseNumber)
                    .Select(x => new LookupOption { Id = x.Id, Display = x.CaseNumber })
                    .ToListAsync(ct);
            }

            // Checked after the await, since that is where a newer call can have started.
            if (version != _referenceLoadVersion) return;

            LegalCases.Clear();
            foreach (var item in cases) LegalCases.Add(item);

            _selectedLegalCase = preferredCaseId.HasValue
                ? LegalCases.FirstOrDefault(x => x.Id == preferredCaseId.Value)
                : null;

            // A preferred case not found in the queried list is appended as its own entry,
            // labelled by its case number or, without one, by its id, so a stored link is never
            // shown as blank.
            if (_selectedLegalCase == null && preferredCaseId.HasValue)
            {
                _selectedLegalCase = new LookupOption
                {
                    Id = preferredCaseId.Value,
                    Display = preferredCaseNumber ?? preferredCaseId.Value.ToString()
                };
                LegalCases.Add(_selectedLegalCase);
            }

            OnPropertyChanged(nameof(SelectedLegalCase));
        }

        /// <summary>
        /// Rebuilds the method options and the compatible account list from the active accounts,
        /// keeping the preferred method even if no active account supports it and selecting the
        /// preferred account when it survives the filter.
        /// </summary>
        private async Task LoadPaymentAccountsAsync(
            PaymentMethod preferredMethod,
            int? preferredAccountId,
            PaymentAccount? storedAccount,
            CancellationToken ct)
        {
            _loadingPaymentAccounts = true;

            try
            {
                using var db = AppDbContextFactory.CreateDbContext();

                // ConfigureAwait(true) keeps the continuation on the UI thread, which the
                // collection updates below require.
                var all = (await PaymentAccountsService.GetActiveOptionsAsync(db, ct)
                    .ConfigureAwait(true)).ToList();

                // لو كان السند محفوظًا على حساب غير نشط، نضيفه للقائمة حتى يظهر عند التعديل.
                if (storedAccount != null && all.All(x => x.Id != storedAccount.Id))
                {
                    all.Add(new PaymentAccountsService.PaymentAccountOption
                    {
                        Id = storedAccount.Id,
                        Name = storedAccount.Name + " (غير نشط - محفوظ بالسند)",
                        Type = storedAccount.Type,
                        BankName = storedAccount.BankName,
                        AccountNumber = storedAccount.AccountNumber,
                        Iban = storedAccount.Iban,
                        IsDefault = storedAccount.IsDefault,
                        SortOrder = storedAccount.SortOrder
                    });
                }

                _allPaymentAccounts.Clear();
                _allPaymentAccounts.AddRange(all);

                PaymentMethodOptions.Clear();
                foreach (var m in PaymentAccountsService.GetAvailablePaymentMethods(_allPaymentAccounts))
                    PaymentMethodOptions.Add(m);

                // Example: a voucher stored with a method that no active account offers still gets
                // that method as an option, so it is displayed and passes the method check in
                // TryValidateBeforeSave.
                if (PaymentMethodOptions.All(x => x.Value != preferredMethod))
                    PaymentMethodOptions.Add(new PaymentMethodOption(preferredMethod, preferredMethod.ToDisplayString()));

                // The field is written directly because the setter would filter without the
                // preferred account id.
                _selectedPaymentMethod = preferredMethod;
                OnPropertyChanged(nameof(SelectedPaymentMethod));

                ApplyPaymentAccountFilter(preferredAccountId);
            }
            finally
            {
                _loadingPaymentAccounts = false;
            }
        }

        /// <summary>
        /// Used both after a load, with an explicit preferred id, and after a user changes the
        /// method, where the current selection is the preference.
        /// </summary>
        private void ApplyPaymentAccountFilter(int? preferredAccountId = null)
        {
            var currentId = preferredAccountId ?? SelectedPaymentAccountId;
            var filtered = PaymentAccountsService.GetCompatibleAccounts(_allPaymentAccounts, SelectedPaymentMethod).ToList();

            PaymentAccounts.Clear();
            foreach (var account in filtered)
                PaymentAccounts.Add(account);

            // Example: account 7 is selected and the method changes to one whose compatible
            // accounts are 3 and 5, with 5 marked default; 7 is not found, so 5 is selected. With
            // no default, 3, the first, is used; with no compatible accounts the selection becomes
            // null.
            var selected = currentId.HasValue
                ? filtered.FirstOrDefault(x => x.Id == currentId.Value)
                : null;

            selected ??= filtered.FirstOrDefault(x => x.IsDefault)
                ?? filtered.FirstOrDefault();

            _selectedPaymentAccountId = selected?.Id;
            OnPropertyChanged(nameof(SelectedPaymentAccountId));
        }

        /// <summary>
        /// Guards again on CanEditFinance because the command predicate may be stale when the call
        /// arrives.
        /// </summary>
        private async Task SaveAsync()
        {
            if (ExpenseId <= 0 || !CanEditFinance) return;

            if (!TryValidateBeforeSave(out var validationMessage))
            {
                MessageBox.Show(validationMessage, "تحقق من البيانات", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // تحقق إضافي بسيط: لو تم اختيار حساب، نتأكد أنه بقي موجودًا في القائمة الحالية.
            var selectedAccount = PaymentAccounts.FirstOrDefault(x => x.Id == SelectedPaymentAccountId);
            // The id must belong to an account shown for the current method; an id left from
            // another filter fails here even though validation passed.
            if (selectedAccount == null)
            {
                MessageBox.Show("حساب الصرف مطلوب.", "تحقق من البيانات", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                IsBusy = true;
                StatusMessage = "جارٍ حفظ تعديلات سند الصرف...";

                // VoucherDate is known to have a value because validation rejects a missing date;
                // beneficiary fields are sent only for the kind the expense type uses and the
                // others go as null, so switching type also clears the old link on the server
                // side.
                await _service.UpdateExpenseVoucherAsync(
                    ExpenseId,
                    new ExpenseVouchersService.UpdateExpenseVoucherRequest
                    {
                        VoucherDate = VoucherDate!.Value,
                        Category = MapExpenseType(ExpenseType),
                        TotalAmount = Amount,
                        PaymentMethod = SelectedPaymentMethod,
                        PaymentAccountId = selectedAccount.Id,
                        Description = Description.Trim(),
                        SupplierName = IsBeneficiaryFreeText ? BeneficiaryName.Trim() : null,
                        CustomerId = IsBeneficiaryCustomer ? SelectedCustomer?.Id : null,
                        EmployeeId = IsBeneficiaryEmployee ? SelectedEmployee?.Id : null,
                        LegalCaseId = IsLegalCaseVisible ? SelectedLegalCase?.Id : null,
                        InternalNotes = InternalNotes
                    },
                    CancellationToken.None);

                // Other open views are told first, then edit mode ends and the refresh reloads the
                // saved values with the reduced lookup lists.
                AppEvents.RaiseExpenseVouchersChanged();
                IsEditMode = false;
                await RefreshAsync();

                // Set after the refresh because a successful refresh clears StatusMessage.
                StatusMessage = "تم حفظ تعديلات سند الصرف.";
                MessageBox.Show("تم حفظ تعديلات سند الصرف بنجاح.", "سند الصرف", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (UnauthorizedAccessException ex)
            {
                StatusMessage = ex.Message;
                MessageBox.Show(ex.Message, "صلاحيات غير كافية", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (System.ComponentModel.DataAnnotations.ValidationException ex)
            {
                StatusMessage = ex.Message;
                MessageBox.Show(ex.Message, "تحقق من البيانات", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                StatusMessage = "تعذّر حفظ سند الصرف: " + ex.Message;
                MessageBox.Show(StatusMessage, "سند الصرف", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsBusy = false;
                InvalidateCommands();
            }
        }

        /// <summary>
        /// A posted voucher gets a stronger warning; the dialog defaults to No so pressing Enter
        /// does not start editing.
        /// </summary>
        private async Task StartEditAsync()
        {
            if (!CanStartEdit) return;

            var message = IsPosted
                ? "هذا السند مُرحّل. تعديل بياناته سيؤثر مباشرة وبأثر رجعي على الأرصدة والتقارير."
                : "تعديل هذا السند سيؤثر مباشرة على الأرصدة والتقارير.";

            var confirm = MessageBox.Show(
                message + "\nهذه العملية متاحة لمستخدم sysroot فقط. هل تريد المتابعة؟",
                "تعديل سند الصرف",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No);

            if (confirm != MessageBoxResult.Yes) return;

            // The refresh after entering edit mode is what loads the full customer and employee
            // lists, since outside edit mode they hold only the stored values.
            IsEditMode = true;
            await RefreshAsync();
        }

        private async Task CancelEditAsync()
        {
            if (!IsEditMode) return;
            // Leaving edit mode and refreshing discards unsaved changes by reloading the stored
            // voucher.
            IsEditMode = false;
            await RefreshAsync();
        }

        public async Task PostAsync()
        {
            if (!CanPostVoucher) return;

            try
            {
                // RefreshAsync also resets IsBusy in its finally, and PostAsync resets it again
                // after the message box.
                IsBusy = true;
                await _service.PostExpenseVoucherAsync(ExpenseId);
                await RefreshAsync();
                MessageBox.Show("تم ترحيل السند بنجاح.", "ترحيل سند الصرف", MessageBoxButton.OK, MessageBoxImage.Information);
                // Wrapped on its own so a failing listener does not turn a completed post into a
                // failure message.
                try { AppEvents.RaiseCustomersChanged(); } catch { }
            }
            catch (Exception ex)
            {
                MessageBox.Show("تعذّر ترحيل السند:\n" + ex.Message, "ترحيل سند الصرف", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsBusy = false;
                NotifyPermissionsChanged();
                InvalidateCommands();
            }
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure wins, so the user sees one message at
        /// a time; the date is checked before SaveAsync dereferences it.
        /// </summary>
        private bool TryValidateBeforeSave(out string message)
        {
            message = string.Empty;

            if (IsPosted && !IsSysRootUser(AuthService.GetCurrentUser() ?? AuthContext.Current))
            {
                message = "لا يمكن تعديل سند صرف مُرحّل.";
                return false;
            }

            if (!VoucherDate.HasValue)
            {
                message = "تاريخ سند الصرف مطلوب.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(ExpenseType))
            {
                message = "نوع الصرف مطلوب.";
                return false;
            }

            if (Amount <= 0)
            {
                message = "المبلغ يجب أن يكون أكبر من صفر.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(Description))
            {
                message = "البيان أو الوصف مطلوب.";
                return false;
            }

            // The selected method must be one of the listed options, which always include the
            // method the voucher was loaded with.
            if (PaymentMethodOptions.All(x => x.Value != SelectedPaymentMethod))
            {
                message = "طريقة الدفع غير متاحة.";
                return false;
            }

            if (!SelectedPaymentAccountId.HasValue)
            {
                message = "حساب الصرف مطلوب.";
                return false;
            }

            // The message reuses the label chosen for the current type, so it names the supplier,
            // landlord or other party the form is asking for.
            if (IsBeneficiaryFreeText && string.IsNullOrWhiteSpace(BeneficiaryName))
            {
                message = $"{BeneficiaryLabel} مطلوب.";
                return false;
            }

            if (IsBeneficiaryCustomer && SelectedCustomer == null)
            {
                message = "العميل مطلوب لهذا النوع من الصرف.";
                return false;
            }

            if (IsBeneficiaryEmployee && SelectedEmployee == null)
            {
                message = "الموظف مطلوب لهذا النوع من الصرف.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Resets all four flags, then sets the label and flags for the current type; unknown or
        /// empty types use the free-text beneficiary with the generic label.
        /// </summary>
        private void UpdateBeneficiaryState(bool clearIncompatibleValues)
        {
            IsBeneficiaryFreeText = false;
            IsBeneficiaryCustomer = false;
            IsBeneficiaryEmployee = false;
            IsLegalCaseVisible = false;

            switch (ExpenseType)
            {
                case "مشتريات":
                case "سداد مورد":
                    BeneficiaryLabel = "اسم المورد";
                    IsBeneficiaryFreeText = true;
                    break;

                case "إيجار":
                    BeneficiaryLabel = "اسم المؤجر";
                    IsBeneficiaryFreeText = true;
                    break;

                case "مصاريف حكومية":
                    BeneficiaryLabel = "الجهة الحكومية";
                    IsBeneficiaryFreeText = true;
                    break;

                case "رواتب":
                case "عهدة":
                case "سلفة":
                case "مكافأة":
                    BeneficiaryLabel = "اسم الموظف";
                    IsBeneficiaryEmployee = true;
                    break;

                case "مصاريف قضائية":
                    BeneficiaryLabel = "اسم العميل";
                    IsBeneficiaryCustomer = true;
                    IsLegalCaseVisible = true;
                    break;

                case "مصاريف عملاء":
                    BeneficiaryLabel = "اسم العميل";
                    IsBeneficiaryCustomer = true;
                    break;

                default:
                    BeneficiaryLabel = "الجهة المستفيدة";
                    IsBeneficiaryFreeText = true;
                    break;
            }

            // Clearing goes through the public setters, so a cleared customer also reloads legal
            // cases in edit mode and the view is notified of each change.
            if (!clearIncompatibleValues) return;

            if (!IsBeneficiaryFreeText)
                BeneficiaryName = string.Empty;

            // A cleared customer also clears the legal case, since cases are listed per customer.
            if (!IsBeneficiaryCustomer)
            {
                SelectedCustomer = null;
                SelectedLegalCase = null;
            }

            if (!IsBeneficiaryEmployee)
                SelectedEmployee = null;

            // This covers the customer-expense type, which keeps the customer but has no case
            // field.
            if (!IsLegalCaseVisible)
                SelectedLegalCase = null;
        }

        /// <summary>
        /// Reads the stored method text and, when the voucher has an account, checks it against the
        /// account type; a parse failure or a method that the account type does not allow gives the
        /// method mapped from the account type.
        /// </summary>
        private static PaymentMethod ResolveStoredPaymentMethod(ExpenseVoucher entity)
        {
            PaymentMethod? parsed = null;
            try { parsed = PaymentMethodExtensions.FromDisplayString(entity.PaymentMethod); } catch { }

            // قد يكون النص غامض بعد التوسعة (آخر تحويل)؛ نصحّح الطريقة إذا كانت متناقضة مع نوع الحساب.
            if (entity.PaymentAccount != null)
            {
                var fromType = PaymentAccountsService.MapTypeToPaymentMethod(entity.PaymentAccount.Type);
                if (parsed == null || !PaymentAccountsService.IsCompatible(parsed.Value, entity.PaymentAccount.Type))
                    return fromType;
            }

            // Without an account the parsed method is kept; when parsing failed this is the enum
            // default.
            return parsed.GetValueOrDefault();
        }

        /// <summary>
        /// Turns the displayed type label into the category sent to the service; any label not
        /// listed, including the general one, maps to GeneralExpense.
        /// </summary>
        public static VoucherCategory MapExpenseType(string expenseType)
            => expenseType switch
            {
                "عهدة" => VoucherCategory.CustodyHandover,
                "رواتب" => VoucherCategory.SalaryPayment,
                "سداد مورد" => VoucherCategory.SupplierPayment,
                "مشتريات" => VoucherCategory.Purchases,
                "مكافأة" => VoucherCategory.Bonus,
                "مصاريف قضائية" => VoucherCategory.LegalExpense,
                "مصاريف عملاء" => VoucherCategory.CustomerExpense,
                "إيجار" => VoucherCategory.Rent,
                "مصاريف حكومية" => VoucherCategory.GovernmentExpense,
                "سلفة" => VoucherCategory.Advance,
                _ => VoucherCategory.GeneralExpense
            };

        /// <summary>
        /// All permission properties are computed, so nothing raises them except this method and
        /// the CanPostVoucher call in the IsBusy setter.
        /// </summary>
        private void NotifyPermissionsChanged()
        {
            OnPropertyChanged(nameof(CanStartEdit));
            OnPropertyChanged(nameof(CanEditVoucher));
            OnPropertyChanged(nameof(CanEditFinance));
            OnPropertyChanged(nameof(CanEditAllFields));
            OnPropertyChanged(nameof(IsReadOnlyMode));
            OnPropertyChanged(nameof(CanPostVoucher));
        }

        private void CancelOngoing()
        {
            // Cancels only; the old source is replaced by RefreshAsync right after this call.
            try { _cts?.Cancel(); } catch { }
        }

        /// <summary>
        /// The username is trimmed and compared ignoring case, so " SysRoot " also matches; a null
        /// user or username never matches.
        /// </summary>
        private static bool IsSysRootUser(AuthContext? auth)
            => auth != null && string.Equals(auth.Username?.Trim(), "sysroot", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Any one of the flags or role names is enough for a user to count as admin-like.
        /// </summary>
        private static bool IsAdminLike(AuthContext auth)
            => auth.IsAdmin ||
               auth.IsSystem ||
               auth.CanEditAll ||
               auth.HasRole("sysadmin") ||
               auth.HasRole("admin") ||
               auth.HasRole("AdminRole") ||
               auth.HasRole("administrator") ||
               auth.HasRole("root") ||
               auth.HasRole("system-admin") ||
               auth.HasRole("Admin");

        /// <summary>
        /// Static because CommandManager.InvalidateRequerySuggested asks WPF to re-run the
        /// CanExecute of all commands at once.
        /// </summary>
        private static void InvalidateCommands()
        {
            try { CommandManager.InvalidateRequerySuggested(); }
            catch { }
        }

        /// <summary>
        /// Display item for customers, employees and legal cases; it has no equality override, so
        /// selections must be instances taken from the bound collections.
        /// </summary>
        public sealed class LookupOption
        {
            public int Id { get; init; }
            public string Display { get; init; } = string.Empty;
        }
    }
}
