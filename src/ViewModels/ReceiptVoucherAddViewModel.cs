/*
 * Backs the screen that records a receipt voucher: it loads the customers the current user may
 * see, the chosen customer's contracts, the next unpaid installment of the chosen contract and the
 * active collection accounts, then validates the voucher and hands it to FinanceService. Selection
 * flows one way: SelectedCustomer fills CustomerId and starts the contract load, and
 * SelectedContract fills ContractId and starts the installment load. SelectedPaymentMethod narrows
 * the account list that SelectedPaymentAccountId picks from. Database work runs off the UI thread,
 * and every result is applied through the application Dispatcher. A version counter and the stored
 * installment task let SaveAsync wait for installment loads and reject stale ones.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using IxreNor.Common;
using IxreNor.Entities;
using IxreNor.Helpers;
using IxreNor.Infrastructure;
using IxreNor.Infrastructure.Auth;
using IxreNor.Services;

namespace IxreNor.ViewModels
{
    /// <summary>
    /// Raises PropertyChanged for each settable property so WPF bindings follow it. It implements
    /// IDisposable only to detach the AppEvents handlers; every query opens and disposes its own
    /// database context.
    /// </summary>
    public sealed class ReceiptVoucherAddViewModel : System.ComponentModel.INotifyPropertyChanged, IDisposable
    {
        private int _customerId;
        private int? _contractId;
        private int? _paymentTransactionId;
        private decimal _amount;
        private string _notes;
        /// <summary>
        /// Held by reference: the setter compares with ReferenceEquals, so assigning a different
        /// object with the same Id still counts as a change and reruns the selection logic.
        /// </summary>
        private CustomerOption? _selectedCustomer;
        private Entities.Contract? _selectedContract;
        private bool _isPaymentMethodDropDownOpen;
        /// <summary>
        /// True only while code clears PaymentMethodSearchText itself, so that clearing from code
        /// does not pop the account drop-down open the way typing does.
        /// </summary>
        private bool _suppressPaymentMethodSearchOpen;
        private PaymentMethod _selectedPaymentMethod;
        private int? _selectedPaymentAccountId;
        /// <summary>
        /// Set only by the advance-payment constructor and never reset, not even by ClearFields.
        /// While true, contract selection never loads an installment and never zeroes Amount, and
        /// invoice defaults get the -ADV suffix.
        /// </summary>
        private bool _suppressInstallmentAutoFill;
        /// <summary>
        /// Account name, display or type text passed to the advance constructor; each account
        /// reload looks it up again, so the preference still applies when the first reload arrives
        /// after construction.
        /// </summary>
        private string? _preferredPaymentAccountText;
        /// <summary>
        /// Incremented whenever the contract changes or the form is cleared; an installment result
        /// is applied only if the version it started with is still current. Example: contract A
        /// starts load 1, the user picks B which starts load 2, then A's answer arrives and is
        /// dropped because 1 differs from 2.
        /// </summary>
        private int _installmentLoadVersion;
        /// <summary>
        /// The installment load started for the current contract, or a completed task when none is
        /// pending; SaveAsync awaits it so the installment link is settled before saving.
        /// </summary>
        private Task _installmentLoadTask = Task.CompletedTask;
        /// <summary>
        /// Set when the last installment query threw; SaveAsync refuses to save a contract voucher
        /// while it is true.
        /// </summary>
        private bool _installmentLoadFailed;
        /// <summary>
        /// Tracks whether the AppEvents handlers are attached, so Activate and Deactivate can be
        /// called repeatedly without subscribing or unsubscribing twice.
        /// </summary>
        private bool _eventsActive;
        private bool _disposed;

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        [Required, MaxLength(64)]
        public string InvoiceNumber
        {
            get => _invoiceNumber;
            set { _invoiceNumber = value; OnPropertyChanged(); }
        }

        [Required]
        public int CustomerId
        {
            get => _customerId;
            set { _customerId = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Null or 0 means no contract; several checks test (ContractId ?? 0) &gt; 0 rather than
        /// HasValue.
        /// </summary>
        public int? ContractId
        {
            get => _contractId;
            set { _contractId = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Id of the linked installment; it stays null for advance payments and for contracts with
        /// nothing left to pay.
        /// </summary>
        public int? PaymentTransactionId
        {
            get => _paymentTransactionId;
            set { _paymentTransactionId = value; OnPropertyChanged(); }
        }

        public string InstallmentDisplay
        {
            get => _installmentDisplay;
            set { _installmentDisplay = value; OnPropertyChanged(); }
        }

        [Range(0.01, double.MaxValue)]
        public decimal Amount
        {
            get => _amount;
            set { _amount = value; OnPropertyChanged(); }
        }

        public string Method
        {
            get => _method;
            set { _method = value; OnPropertyChanged(); }
        }

        public DateTime? ReceivedAt
        {
            get => _receivedAt;
            set { _receivedAt = value; OnPropertyChanged(); }
        }

        [MaxLength(1000)]
        public string? Notes
        {
            get => _notes;
            set { _notes = value; OnPropertyChanged(); }
        }

        public string CustomerName
        {
            get => _customerName;
            set { _customerName = value; OnPropertyChanged(); }
        }

        public string ContractNumber
        {
            get => _contractNumber;
            set { _contractNumber = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Filled only by LoadCustomersAsync, which replaces the whole list on the UI thread.
        /// </summary>
        public ObservableCollection<CustomerOption> Customers { get; } = new();
        public CustomerOption? SelectedCustomer
        {
            get => _selectedCustomer;
            set
            {
                // Writing back the same object, as bindings do, would otherwise reset the
                // contract, installment and amount again.
                if (ReferenceEquals(_selectedCustomer, value))
                    return;

                _selectedCustomer = value;
                OnPropertyChanged();
                OnSelectedCustomerChanged();
            }
        }

        public ObservableCollection<Entities.Contract> CustomerContracts { get; } = new();
        public Entities.Contract? SelectedContract
        {
            get => _selectedContract;
            set
            {
                if (ReferenceEquals(_selectedContract, value))
                    return;

                _selectedContract = value;
                OnPropertyChanged();
                OnSelectedContractChanged();
            }
        }

        /// <summary>
        /// Method choices, rebuilt on every account reload from whatever active accounts were
        /// returned.
        /// </summary>
        public ObservableCollection<PaymentMethodOption> PaymentMethodOptions { get; } = new();

        // Dynamic payment accounts/methods depend on received method and wallet accounts.
        // Cash must stay the hardcoded locked account; wallet/card/bank appear only when active accounts exist.
        private readonly List<PaymentAccountsService.PaymentAccountOption> _allPaymentAccounts = new();
        /// <summary>
        /// Holds only the accounts compatible with SelectedPaymentMethod. ApplyPaymentAccountFilter
        /// rebuilds it, and SaveAsync requires the chosen account id to be present here.
        /// </summary>
        public ObservableCollection<PaymentAccountsService.PaymentAccountOption> PaymentMethods { get; } = new();

        /// <summary>
        /// The default view over PaymentMethods, further narrowed by PaymentMethodsFilter using the
        /// search text.
        /// </summary>
        public System.ComponentModel.ICollectionView PaymentMethodsView { get; }

        public bool IsPaymentMethodDropDownOpen
        {
            get => _isPaymentMethodDropDownOpen;
            set
            {
                if (_isPaymentMethodDropDownOpen == value) return;
                _isPaymentMethodDropDownOpen = value;
                OnPropertyChanged();
            }
        }

        public string PaymentMethodSearchText
        {
            get => _paymentMethodSearchText;
            set
            {
                if (_paymentMethodSearchText == value) return;
                // Null is stored as an empty string, so the filter and the equality check above
                // always compare against a string.
                _paymentMethodSearchText = value ?? string.Empty;
                OnPropertyChanged();
                // Typing opens the drop-down so matches are visible; code that clears the text
                // sets the suppress flag to avoid this.
                if (!_suppressPaymentMethodSearchOpen)
                    IsPaymentMethodDropDownOpen = true;

                // Refresh reruns PaymentMethodsFilter over every account; any exception is
                // swallowed so a keystroke never fails.
                try { PaymentMethodsView.Refresh(); } catch { }
            }
        }

        private string _paymentMethodSearchText = string.Empty;

        public PaymentMethod SelectedPaymentMethod
        {
            get => _selectedPaymentMethod;
            set
            {
                if (_selectedPaymentMethod == value)
                    return;

                _selectedPaymentMethod = value;
                OnPropertyChanged();
                // Changing the method at once rebuilds PaymentMethods and reselects an account,
                // since an account of the previous method may no longer be compatible.
                ApplyPaymentAccountFilter();
            }
        }

        public int? SelectedPaymentAccountId
        {
            get => _selectedPaymentAccountId;
            set
            {
                if (_selectedPaymentAccountId == value)
                    return;

                _selectedPaymentAccountId = value;
                // The follow-up runs only for an id in the current method-filtered list; a null
                // id, or one outside the list, is stored and announced without touching Method,
                // the search text or the drop-down.
                if (PaymentMethods.FirstOrDefault(x => x.Id == value) != null)
                {
                    // Keep the user's selected method and only update account/search state.
                    Method = SelectedPaymentMethod.ToDisplayString();
                    try
                    {
                        // Clearing the search here must not reopen the drop-down that is closed
                        // two lines below.
                        _suppressPaymentMethodSearchOpen = true;
                        PaymentMethodSearchText = string.Empty;
                    }
                    finally { _suppressPaymentMethodSearchOpen = false; }
                    IsPaymentMethodDropDownOpen = false;
                }
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Computed once from the signed-in user at construction and used as SaveCommand's
        /// CanExecute; a later change of user or roles does not reach this instance.
        /// </summary>
        public bool CanCreate { get; }
        public ICommand SaveCommand { get; }
        public ICommand LoadCustomerAndContractDisplayCommand { get; }
        public ICommand ClearCommand { get; }

        private string _invoiceNumber = string.Empty;
        private string _installmentDisplay = string.Empty;
        /// <summary>
        /// Initial Method text only; the first account filter replaces it with
        /// SelectedPaymentMethod's display text.
        /// </summary>
        private string _method = "نقدًا";
        /// <summary>
        /// DateTime.Today is local midnight with Local kind; ToUtcOrNow converts it when saving.
        /// </summary>
        private DateTime? _receivedAt = DateTime.Today;
        private string _customerName = "";
        private string _contractNumber = "";

        public ReceiptVoucherAddViewModel()
        {
            var auth = AuthService.GetCurrentUser();
            CanCreate = EvaluateCanCreate(auth);

            // GetDefaultView returns the view WPF shares for this collection, so a control bound
            // to PaymentMethods is filtered by PaymentMethodsFilter as well.
            PaymentMethodsView = System.Windows.Data.CollectionViewSource.GetDefaultView(PaymentMethods);
            PaymentMethodsView.Filter = PaymentMethodsFilter;

            SaveCommand = new RelayCommand(async _ => await SaveAsync(), _ => CanCreate);
            LoadCustomerAndContractDisplayCommand = new RelayCommand(async _ => await LoadDisplayAsync());
            ClearCommand = new RelayCommand(_ => ClearFields());

            // Both loads start without being awaited; each catches its own exceptions and applies
            // results through the Dispatcher, so construction returns before any data arrives.
            _ = LoadPaymentAccountsAsync();
            _ = LoadCustomersAsync();
            // Once subscribed, the instance stays reachable from AppEvents until Deactivate or
            // Dispose detaches it.
            Activate();
        }

        public void Activate()
        {
            if (_disposed || _eventsActive)
                return;

            AppEvents.CustomersChanged += AppEvents_CustomersChanged;
            AppEvents.CustomerCreated += AppEvents_CustomerCreated;
            AppEvents.PaymentAccountsChanged += AppEvents_PaymentAccountsChanged;
            _eventsActive = true;
        }

        /// <summary>
        /// Does not mark the instance disposed, so Activate can subscribe again later, for example
        /// when the screen is shown again.
        /// </summary>
        public void Deactivate()
        {
            if (!_eventsActive)
                return;

            AppEvents.CustomersChanged -= AppEvents_CustomersChanged;
            AppEvents.CustomerCreated -= AppEvents_CustomerCreated;
            AppEvents.PaymentAccountsChanged -= AppEvents_PaymentAccountsChanged;
            _eventsActive = false;
        }

        /// <summary>
        /// Public entry points so the owning window can force a reload.
        /// </summary>
        public Task RefreshCustomersAsync() => LoadCustomersAsync();
        public Task RefreshPaymentAccountsAsync() => LoadPaymentAccountsAsync();

        private void AppEvents_CustomersChanged() => QueueCustomersReload();
        private void AppEvents_CustomerCreated(CustomerCreatedEvent _) => QueueCustomersReload();
        private void AppEvents_PaymentAccountsChanged() => QueuePaymentAccountsReload();

        /// <summary>
        /// AppEvents may be raised from any thread. On the UI thread, or with no Application at
        /// all, the reload starts directly; otherwise BeginInvoke queues it without blocking the
        /// thread that raised the event.
        /// </summary>
        private void QueueCustomersReload()
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is null || dispatcher.CheckAccess())
            {
                _ = LoadCustomersAsync();
                return;
            }

            _ = dispatcher.BeginInvoke(new Action(() => _ = LoadCustomersAsync()));
        }

        /// <summary>
        /// Same marshalling as QueueCustomersReload, applied to the account reload.
        /// </summary>
        private void QueuePaymentAccountsReload()
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is null || dispatcher.CheckAccess())
            {
                _ = LoadPaymentAccountsAsync();
                return;
            }

            _ = dispatcher.BeginInvoke(new Action(() => _ = LoadPaymentAccountsAsync()));
        }

        /// <summary>
        /// Opens the form for an advance payment on a known customer and contract. The
        /// parameterless constructor runs first, so the customer and account loads are already
        /// started when these fields are set. When the customer list arrives, LoadCustomersAsync
        /// matches CustomerId, and the selection logic keeps ContractId because no contract object
        /// is selected yet. The contract load then selects the contract in advance mode.
        /// </summary>
        public ReceiptVoucherAddViewModel(int customerId, string customerName, int contractId, string contractNumber, decimal advanceAmount, string notes = "دفعة مقدمة", string? advanceMethodText = null)
            : this()
        {
            // Set before any other field so that selection callbacks arriving later neither zero
            // the supplied amount nor start an installment load.
            _suppressInstallmentAutoFill = true;
            CustomerId = customerId;
            CustomerName = customerName ?? string.Empty;

            ContractId = contractId;
            ContractNumber = contractNumber ?? string.Empty;

            // On a new instance InvoiceNumber is still empty, so contract number 77 yields
            // CN-77-ADV.
            if (string.IsNullOrWhiteSpace(InvoiceNumber) && !string.IsNullOrWhiteSpace(ContractNumber))
                InvoiceNumber = $"CN-{ContractNumber}-ADV";

            Amount = advanceAmount;
            ReceivedAt = DateTime.Today;
            Notes = string.IsNullOrWhiteSpace(notes) ? "دفعة مقدمة" : notes;

            // Advance payments are never linked to an installment.
            PaymentTransactionId = null;
            InstallmentDisplay = "دفعة مقدمة";

            if (!string.IsNullOrWhiteSpace(advanceMethodText))
            {
                var norm = (advanceMethodText ?? "").Trim();
                // Stored so that LoadPaymentAccountsAsync can look the account up again when the
                // account list arrives.
                _preferredPaymentAccountText = norm;
                // If user chose a specific account earlier, preserve it.
                var acc = _allPaymentAccounts.FirstOrDefault(x =>
                    string.Equals((x.Name ?? "").Trim(), norm, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals((x.Display ?? "").Trim(), norm, StringComparison.OrdinalIgnoreCase));

                // The account list is usually still empty here because its load has only just
                // started. In that case the text becomes the Method and search text, and the
                // reload below resolves it from _preferredPaymentAccountText.
                if (acc is not null)
                {
                    SelectedPaymentAccountId = acc.Id;
                }
                else
                {
                    Method = norm;
                    PaymentMethodSearchText = norm;
                    // Any exception from the mapping leaves the current method unchanged.
                    try { SelectedPaymentMethod = PaymentMethodHelper.MapDisplayToEnum(norm); } catch { }
                }

                // Reloads accounts so the preferred text is matched against a fresh list.
                _ = LoadPaymentAccountsAsync();
            }
        }

        /// <summary>
        /// Keeps an account when the normalized search text is blank or occurs anywhere in the
        /// normalized join of display, name, type, bank name, account number and IBAN. Example:
        /// typing part of an IBAN matches that account even when its name differs. Any exception
        /// keeps the item visible rather than emptying the list.
        /// </summary>
        private bool PaymentMethodsFilter(object obj)
        {
            try
            {
                if (obj is not PaymentAccountsService.PaymentAccountOption account)
                    return false;

                var query = StringSearchHelper.NormalizeArabicForSearch(PaymentMethodSearchText);
                if (string.IsNullOrWhiteSpace(query))
                    return true;

                var display = StringSearchHelper.NormalizeArabicForSearch($"{account.Display} {account.Name} {account.TypeDisplay} {account.BankName} {account.AccountNumber} {account.Iban}");
                return display.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Picks the first account still visible under the search filter, so the user can accept
        /// the top match. Selecting it also clears the search and closes the drop-down through the
        /// SelectedPaymentAccountId setter. Returns false when nothing is visible or an exception
        /// occurs.
        /// </summary>
        public bool TrySelectFirstPaymentMethod()
        {
            try
            {
                if (PaymentMethodsView is null)
                    return false;

                var first = PaymentMethodsView
                    .Cast<object>()
                    .OfType<PaymentAccountsService.PaymentAccountOption>()
                    .FirstOrDefault();

                if (first is null)
                    return false;

                SelectedPaymentAccountId = first.Id;
                return true;
            }
            catch
            {
                return false;
            }
        }

        #region Payment dynamic methods/accounts

        /// <summary>
        /// Fetches the active accounts, then on the UI thread rebuilds the method options,
        /// reconciles the selected method with any preferred account, refilters and picks an
        /// account. Any failure leaves the previous lists and selection as they were.
        /// </summary>
        private async Task LoadPaymentAccountsAsync()
        {
            try
            {
                var svc = new PaymentAccountsService();
                // ConfigureAwait(false) lets the continuation run off the UI thread, which is why
                // every collection change below goes through Dispatcher.Invoke; Invoke blocks this
                // thread until the update is applied.
                var list = await svc.GetActiveOptionsAsync(CancellationToken.None).ConfigureAwait(false);

                // UI thread updates
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    // Captured before ApplyPaymentAccountFilter rebuilds PaymentMethods and
                    // overwrites the selection, so the user's account can be restored if it is
                    // still compatible.
                    var currentId = SelectedPaymentAccountId;

                    _allPaymentAccounts.Clear();
                    _allPaymentAccounts.AddRange(list);

                    var methods = PaymentAccountsService.GetAvailablePaymentMethods(_allPaymentAccounts);
                    PaymentMethodOptions.Clear();
                    foreach (var option in methods)
                        PaymentMethodOptions.Add(option);

                    // Matches the preferred text, ignoring case, against each account's name,
                    // display text or type text; the first match wins.
                    var preferredText = (_preferredPaymentAccountText ?? string.Empty).Trim();
                    var preferredAccount = string.IsNullOrWhiteSpace(preferredText)
                        ? null
                        : _allPaymentAccounts.FirstOrDefault(x => string.Equals(x.Name, preferredText, StringComparison.OrdinalIgnoreCase)
                                                              || string.Equals(x.Display, preferredText, StringComparison.OrdinalIgnoreCase)
                                                              || string.Equals(x.TypeDisplay, preferredText, StringComparison.OrdinalIgnoreCase));

                    // Writes the backing field, not the setter, so ApplyPaymentAccountFilter runs
                    // once below with the right preferred id instead of once per change.
                    if (preferredAccount != null && !PaymentAccountsService.IsCompatible(SelectedPaymentMethod, preferredAccount.Type))
                    {
                        _selectedPaymentMethod = preferredAccount.Method;
                        OnPropertyChanged(nameof(SelectedPaymentMethod));
                    }

                    // If selected method is not available anymore => default to Cash option (first).
                    if (!PaymentMethodOptions.Any(x => x.Value == SelectedPaymentMethod))
                    {
                        // Falls back to the first offered method, or Cash when no options were
                        // built.
                        _selectedPaymentMethod = PaymentMethodOptions.FirstOrDefault()?.Value ?? PaymentMethod.Cash;
                        OnPropertyChanged(nameof(SelectedPaymentMethod));
                    }

                    // The current id wins over the preferred one: if the user already chose
                    // account 5 and it is still compatible, it stays selected.
                    ApplyPaymentAccountFilter(currentId ?? preferredAccount?.Id);

                    // Accountant "نقداً" must be the hardcoded CASH account.
                    // Default account preference: IsDefault cash account, otherwise hardcoded Cash account.
                    var defAcc =
                        (currentId is null
                            ? null
                            : PaymentMethods.FirstOrDefault(x => x.Id == currentId.Value))
                        ?? (preferredAccount is null ? null : PaymentMethods.FirstOrDefault(x => x.Id == preferredAccount.Id))
                        ?? PaymentMethods.FirstOrDefault(x => x.IsDefault && x.Type == PaymentAccountType.Cash)
                        ?? PaymentMethods.FirstOrDefault(x => x.Type == PaymentAccountType.Cash)
                        ?? PaymentMethods.FirstOrDefault();

                    // The fallback order is the current account if still listed, then the
                    // preferred account, then the default cash account, then any cash account,
                    // then the first one. If the pick equals the id the filter already stored, the
                    // setter returns at its equality check and leaves Method and the search as the
                    // filter set them.
                    if (defAcc is not null)
                        SelectedPaymentAccountId = defAcc.Id;
                });
            }
            catch
            {
                // ignore; fallback stays
            }
        }

        /// <summary>
        /// Rebuilds PaymentMethods with the accounts compatible with SelectedPaymentMethod, then
        /// reselects: the preferred or current id if still listed, else the account marked
        /// IsDefault, else the first, else none. Example: switching from cash to bank while a cash
        /// account is selected drops it and selects the default bank account.
        /// </summary>
        private void ApplyPaymentAccountFilter(int? preferredId = null)
        {
            var currentId = preferredId ?? SelectedPaymentAccountId;

            var filtered = PaymentAccountsService.GetCompatibleAccounts(_allPaymentAccounts, SelectedPaymentMethod).ToList();
            PaymentMethods.Clear();
            foreach (var a in filtered) PaymentMethods.Add(a);

            var sel = currentId is null
                ? null
                : filtered.FirstOrDefault(x => x.Id == currentId.Value);

            if (sel is null)
            {
                sel = filtered.FirstOrDefault(x => x.IsDefault)
                      ?? filtered.FirstOrDefault();
            }

            // Writes the backing field directly so the setter's search clearing and drop-down
            // closing do not run, then raises PropertyChanged by hand.
            _selectedPaymentAccountId = sel?.Id;
            // Method text always follows the selected method after a filter, whatever text it held
            // before.
            Method = SelectedPaymentMethod.ToDisplayString();
            OnPropertyChanged(nameof(SelectedPaymentAccountId));

            try { PaymentMethodsView.Refresh(); } catch { }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// A null user gets false. The associate denial is checked before anything else, so a user
        /// holding both an associate role and, say, a reception role still cannot create. Admins,
        /// system users, users with CanEditAll and the listed role names are allowed; anyone else
        /// is not.
        /// </summary>
        private bool EvaluateCanCreate(AuthContext? auth)
        {
            if (auth is null) return false;

            // Allowed:
            // - sys.admin
            // - Finance.Accountant (customer role)
            // - Reception (customer role)
            // - Team.Manager (customer role)
            // - Lawyer.Primary (customer role)

            // Explicitly denied:
            if (auth.HasRole("Lawyer.Associate") || auth.HasRole("lawyer.associate")) return false;

            if (auth.IsAdmin || auth.CanEditAll || auth.IsSystem) return true;

            if (auth.HasRole("Finance.Accountant") || auth.HasRole("accountant") || auth.HasRole("Finance.Accountant")) return true;
            if (auth.HasRole("reception") || auth.HasRole("Reception") || auth.HasRole("receptionist")) return true;
            if (auth.HasRole("Team.Manager") || auth.HasRole("team_manager") || auth.HasRole("Manager")) return true;
            if (auth.HasRole("Lawyer.Primary") || auth.HasRole("Lawyer") || auth.HasRole("lawyer")) return true;

            return false;
        }

        /// <summary>
        /// Loads the id and name of the visible customers, ordered by name, and replaces Customers
        /// on the UI thread. It then reselects the entry for CustomerId, so a preset or previously
        /// chosen customer survives a reload triggered by AppEvents.
        /// </summary>
        private async Task LoadCustomersAsync()
        {
            try
            {
                await using var db = AppDbContextFactory.CreateDbContext();

                var auth = AuthService.GetCurrentUser();
                var q = db.Customers.AsNoTracking();

                // Non-admin: limit to customers where user is primary lawyer (matches Customer add list style)
                if (auth != null && !auth.IsAdmin && !auth.IsSystem &&
                    !auth.HasRole("Finance.Accountant") && !auth.HasRole("accountant") && !auth.HasRole("Finance.Accountant"))
                {
                    // Only users matching one of these lawyer role names are narrowed to customers
                    // whose PrimaryLawyerUserId equals their UserId; other users who pass the
                    // outer check, such as reception or team managers, keep the full list.
                    if (auth.HasRole("Lawyer.Primary") || auth.HasRole("Lawyer.Primary") || auth.HasRole("lawyer.primary") || auth.HasRole("lawyer"))
                        q = q.Where(c => c.PrimaryLawyerUserId == auth.UserId);
                }

                // Projects to Id and Name only, since the picker needs nothing else.
                var list = await q
                    .OrderBy(c => c.Name)
                    .Select(c => new { c.Id, c.Name })
                    .ToListAsync()
                    .ConfigureAwait(false);

                Application.Current?.Dispatcher.Invoke(() =>
                {
                    Customers.Clear();
                    foreach (var c in list)
                        Customers.Add(new CustomerOption { Id = c.Id, Name = c.Name ?? "" });

                    // CustomerId 0 means no customer, so no reselection is attempted.
                    if (CustomerId > 0)
                    {
                        var match = Customers.FirstOrDefault(x => x.Id == CustomerId);
                        if (match != null)
                        {
                            // When the same customer is already selected, the fresh object is
                            // swapped in through the backing field. The setter's reference check
                            // therefore never runs OnSelectedCustomerChanged, which would wipe the
                            // contract, installment and amount.
                            if (SelectedCustomer?.Id != match.Id)
                                SelectedCustomer = match;
                            else
                            {
                                // Ensure header name stays synced
                                _selectedCustomer = match;
                                OnPropertyChanged(nameof(SelectedCustomer));
                            }
                        }
                    }
                });
            }
            catch
            {
                // intentionally ignored
            }
        }

        /// <summary>
        /// Mirrors the selected customer into CustomerId and CustomerName and starts loading its
        /// contracts; on null it clears the whole customer, contract and installment context.
        /// </summary>
        private void OnSelectedCustomerChanged()
        {
            // Keep compatibility with existing fields/commands
            if (SelectedCustomer is null)
            {
                CustomerId = 0;
                CustomerName = "";
                CustomerContracts.Clear();
                // Setting SelectedContract to null also runs OnSelectedContractChanged, which
                // bumps the installment version so any pending result is dropped.
                SelectedContract = null;
                PaymentTransactionId = null;
                InstallmentDisplay = "";
                if (!_suppressInstallmentAutoFill)
                    Amount = 0m;

                return;
            }

            CustomerId = SelectedCustomer.Id;
            CustomerName = SelectedCustomer.Display;

            // If we have an existing ContractId from where the voucher was opened, try to keep it.
            if (!((SelectedContract is null) && ((ContractId ?? 0) > 0)))
            {
                SelectedContract = null;
                ContractId = null;
                ContractNumber = "";
                PaymentTransactionId = null;
                InstallmentDisplay = "";

                // Reset amount only when the caller is using normal installment auto-fill.
                if (!_suppressInstallmentAutoFill)
                    Amount = 0m;
            }

            // Load contracts for this customer
            CustomerContracts.Clear();
            // Started without awaiting; the contract list and any preset selection are applied
            // later on the UI thread.
            _ = LoadContractsForCustomerAsync(SelectedCustomer.Id);
        }

        /// <summary>
        /// Replaces CustomerContracts with the customer's contracts, newest id first, and resolves
        /// a preset ContractId into SelectedContract. If the preset id is not among them, the
        /// contract, the installment and, outside advance mode, the amount are cleared.
        /// </summary>
        private async Task LoadContractsForCustomerAsync(int customerId)
        {
            try
            {
                await using var db = AppDbContextFactory.CreateDbContext();
                var contracts = await db.Contracts
                    .AsNoTracking()
                    .Where(c => c.CustomerId == customerId)
                    .OrderByDescending(c => c.Id)
                    .ToListAsync()
                    .ConfigureAwait(false);

                Application.Current?.Dispatcher.Invoke(() =>
                {
                    // Dropped when another customer was selected while this query ran.
                    if (SelectedCustomer?.Id != customerId)
                        return;

                    CustomerContracts.Clear();
                    foreach (var c in contracts)
                        CustomerContracts.Add(c);

                    // Keep sync (selection from window startup)
                    if ((ContractId ?? 0) > 0 && SelectedContract is null)
                    {
                        var match = CustomerContracts.FirstOrDefault(x => x.Id == ContractId!.Value);
                        if (match != null)
                            SelectedContract = match;
                        else
                        {
                            // If not found (different user permission), clear the contract context
                            ContractId = null;
                            ContractNumber = "";
                            PaymentTransactionId = null;
                            InstallmentDisplay = "";

                            // Reset amount only in normal auto-fill context.
                            if (!_suppressInstallmentAutoFill)
                                Amount = 0m;
                        }
                    }
                });
            }
            catch { }
        }

        /// <summary>
        /// Copies the contract into ContractId and ContractNumber and decides the installment. In
        /// normal mode it zeroes Amount, shows a loading text and starts a versioned load of the
        /// next unpaid installment. In advance mode it bumps the version to drop any pending load
        /// and shows the advance label. Deselecting bumps the version and clears the contract
        /// fields.
        /// </summary>
        private void OnSelectedContractChanged()
        {
            if (SelectedContract is null)
            {
                // The bump makes any in-flight load discard its result, and the completed task
                // means SaveAsync has nothing to wait for.
                _installmentLoadVersion++;
                _installmentLoadTask = Task.CompletedTask;
                _installmentLoadFailed = false;

                ContractId = null;
                ContractNumber = "";
                PaymentTransactionId = null;
                InstallmentDisplay = "";

                // Reset amount only in normal auto-fill context.
                // In the advance payment window, the caller supplies the advance amount.
                if (!_suppressInstallmentAutoFill)
                    Amount = 0m;

                return;
            }

            ContractId = SelectedContract.Id;
            ContractNumber = SelectedContract.ContractNumber ?? string.Empty;

            // Load next pending installment for this contract and autofill amount/installment/invoice (only if empty)
            PaymentTransactionId = null;
            // Only an empty invoice number is filled, so a number typed by the user is kept.
            // Example: contract number 77 gives 77 normally and CN-77-ADV in advance mode.
            if (string.IsNullOrWhiteSpace(InvoiceNumber) && !string.IsNullOrWhiteSpace(ContractNumber))
                InvoiceNumber = _suppressInstallmentAutoFill ? $"CN-{ContractNumber}-ADV" : ContractNumber;

            // Normal vouchers start from 0 until the first installment is loaded.
            // This prevents keeping a stale value like 150000 from a previous context.
            if (!_suppressInstallmentAutoFill)
            {
                Amount = 0m;
                InstallmentDisplay = "جارٍ تحميل القسط...";
                _installmentLoadFailed = false;
                // The incremented value is both stored and passed to the load, so only this load
                // can apply its result.
                var loadVersion = ++_installmentLoadVersion;
                _installmentLoadTask = LoadFirstInstallmentForContractAsync(SelectedContract.Id, loadVersion);
            }
            else
            {
                _installmentLoadVersion++;
                _installmentLoadTask = Task.CompletedTask;
                _installmentLoadFailed = false;
                PaymentTransactionId = null;
                // Advance payment: PaymentTransactionId remains null, amount is supplied by caller
                InstallmentDisplay = "دفعة مقدمة";
            }
        }

        /// <summary>
        /// Queries the next unpaid, non-canceled installment of the contract and, if the load is
        /// still current, links it and fills Amount with its remainder. Example: two installments
        /// of 1000 each with 1000 and 400 paid; the first is excluded and the second is picked, so
        /// Amount becomes 600.
        /// </summary>
        private async Task LoadFirstInstallmentForContractAsync(int contractId, int loadVersion)
        {
            // Advance mode never links an installment, even if a load was somehow started.
            if (_suppressInstallmentAutoFill)
                return;

            try
            {
                await using var db = AppDbContextFactory.CreateDbContext();
                // Always pick the NEXT PENDING installment (earliest due-date with remaining amount).
                // Do NOT fall back to the installment with the largest remaining, otherwise it may jump from #1 to later installments.
                var q = db.PaymentTransactions
                    .AsNoTracking()
                    .Where(x => x.ContractId == contractId && x.IsCanceled == false && x.AmountDue > x.AmountPaid)
                    .OrderBy(x => x.DueDate)
                    .ThenBy(x => x.SequenceNo)
                    .Select(x => new
                    {
                        x.Id,
                        x.SequenceNo,
                        x.DueDate,
                        x.AmountDue,
                        x.AmountPaid
                    });

                // Takes the earliest due date, with ties broken by SequenceNo.
                var inst = await q.FirstOrDefaultAsync().ConfigureAwait(false);

                Application.Current?.Dispatcher.Invoke(() =>
                {
                    // Dropped when a newer load started, the selected contract changed or advance
                    // mode is on, so a slow answer cannot overwrite a newer selection.
                    if (loadVersion != _installmentLoadVersion || SelectedContract?.Id != contractId || _suppressInstallmentAutoFill)
                        return;

                    _installmentLoadFailed = false;

                    if (inst != null)
                    {
                        var remaining = inst.AmountDue - inst.AmountPaid;
                        if (remaining < 0) remaining = 0;

                        PaymentTransactionId = inst.Id;

                        // Receipt voucher must default to the remaining amount for that installment.
                        Amount = remaining;

                        // The 0.## format drops trailing zeros, so a remainder of 600.00 shows as
                        // 600.
                        InstallmentDisplay = $"قسط {inst.SequenceNo} - متبقي {remaining:0.##}";
                    }
                    else
                    {
                        // No pending installment leaves the link null, and SaveAsync then refuses
                        // to save a normal contract voucher.
                        PaymentTransactionId = null;

                        // No pending installment => do not autofill stale values.
                        Amount = 0m;

                        InstallmentDisplay = "لا يوجد قسط متبق";
                    }
                });
            }
            catch
            {
                // The failure is applied under the same staleness checks, and the flag it sets
                // blocks saving until a contract is selected again.
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    if (loadVersion != _installmentLoadVersion || SelectedContract?.Id != contractId || _suppressInstallmentAutoFill)
                        return;

                    _installmentLoadFailed = true;
                    PaymentTransactionId = null;
                    Amount = 0m;
                    InstallmentDisplay = "تعذر تحميل القسط";
                });
            }
        }
        /// <summary>
        /// Rereads the customer name and contract number for the current ids; a missing row, an id
        /// of 0 or no ContractId yields empty text. After a successful save ClearFields has already
        /// zeroed the ids, so both end up empty.
        /// </summary>
        private async Task LoadDisplayAsync()
        {
            try
            {
                await using var db = AppDbContextFactory.CreateDbContext();

                var cust = await db.Customers.AsNoTracking().FirstOrDefaultAsync(x => x.Id == CustomerId);
                CustomerName = cust?.Name ?? "";

                var con = ContractId.HasValue
                    ? await db.Contracts.AsNoTracking().FirstOrDefaultAsync(x => x.Id == ContractId.Value)
                    : null;

                ContractNumber = con?.ContractNumber ?? "";
            }
            catch
            {
                // intentionally ignored
            }
        }

        #endregion

        /// <summary>
        /// Null becomes the current UTC time and a UTC value is returned unchanged; Local and
        /// Unspecified values are both treated as local time and converted. Example: local midnight
        /// in a UTC+3 zone becomes 21:00 UTC on the previous day.
        /// </summary>
        private static DateTime ToUtcOrNow(DateTime? localDateTimeOrUnspecified)
        {
            if (localDateTimeOrUnspecified is null)
                return DateTime.UtcNow;

            var dt = localDateTimeOrUnspecified.Value;
            if (dt.Kind == DateTimeKind.Utc)
                return dt;

            if (dt.Kind == DateTimeKind.Unspecified)
                dt = DateTime.SpecifyKind(dt, DateTimeKind.Local);

            return dt.ToUniversalTime();
        }

        /// <summary>
        /// Validates in order: the installment link for normal contract vouchers, the invoice
        /// number default, the customer, the amount and the collection account; the first failing
        /// check shows a warning and returns without saving. On success it shows the receipt
        /// number, clears the form, raises ReceiptCreated from the saved record and refreshes the
        /// display fields.
        /// </summary>
        private async Task SaveAsync()
        {
            try
            {
                // Only normal vouchers with a contract need an installment; advance vouchers and
                // vouchers without a contract skip these checks.
                if (!_suppressInstallmentAutoFill && ContractId.HasValue)
                {
                    var contractIdBeingSaved = ContractId.Value;
                    // Waits for the pending installment load. The contract id is captured first
                    // because the user may pick another contract while waiting.
                    await _installmentLoadTask;

                    if (ContractId != contractIdBeingSaved)
                    {
                        MessageBox.Show(
                            "تم تغيير العقد أثناء تحميل القسط. تحقق من العقد والقسط ثم أعد الحفظ.",
                            "تحقق",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                        return;
                    }

                    if (_installmentLoadFailed)
                    {
                        MessageBox.Show(
                            "تعذر تحميل أقساط العقد، لذلك لم يتم حفظ السند دون رابط قسط. أعد اختيار العقد وحاول مرة أخرى.",
                            "تعذر تحميل القسط",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                        return;
                    }

                    if (!PaymentTransactionId.HasValue)
                    {
                        MessageBox.Show(
                            "لا يوجد قسط متبقٍ يمكن ربط السند به. استخدم سندًا بدون عقد أو مسار الدفعة المقدمة عند الحاجة.",
                            "القسط مطلوب",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                        return;
                    }
                }

                // Examples: contract number 77 gives 77, or CN-77-ADV in advance mode; with only
                // ContractId 12 it gives CN-12 or CN-12-ADV. Without a contract it is RV- followed
                // by the UTC time as year, month, day, hour, minute and second digits.
                if (string.IsNullOrWhiteSpace(InvoiceNumber))
                {
                    // Default: use contract number if available, otherwise generate a unique number
                    if (!string.IsNullOrWhiteSpace(ContractNumber))
                        InvoiceNumber = _suppressInstallmentAutoFill ? $"CN-{ContractNumber}-ADV" : ContractNumber;
                    else if (ContractId != null && ContractId > 0)
                        InvoiceNumber = _suppressInstallmentAutoFill ? $"CN-{ContractId}-ADV" : $"CN-{ContractId}";
                    else
                        InvoiceNumber = $"RV-{DateTime.UtcNow:yyyyMMddHHmmss}";
                }

                if (string.IsNullOrWhiteSpace(InvoiceNumber))
                {
                    MessageBox.Show("رقم الفاتورة مطلوب.", "تحقق", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // CustomerId is 0 whenever no customer is selected, including after ClearFields.
                if (CustomerId <= 0)
                {
                    MessageBox.Show("العميل مطلوب.", "تحقق", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                if (Amount <= 0m)
                {
                    MessageBox.Show("المبلغ يجب أن يكون أكبر من صفر.", "تحقق", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The account must be in the current method-filtered PaymentMethods, so a stored
                // id whose account the filter removed is rejected here.
                var paymentAccount = PaymentMethods.FirstOrDefault(x => x.Id == SelectedPaymentAccountId);
                if (paymentAccount is null)
                {
                    MessageBox.Show("حساب التحصيل مطلوب.", "تحقق", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                var method = SelectedPaymentMethod;
                var methodText = method.ToDisplayString();
                // Fills a blank Method text for display; the request itself sends the enum and
                // methodText.
                if (string.IsNullOrWhiteSpace(Method))
                    Method = methodText;

                await using var db = AppDbContextFactory.CreateDbContext();
                // Each save uses its own context, disposed when SaveAsync leaves this scope.
                var svc = new FinanceService(db);

                // The invoice number is trimmed, and blank notes or installment text are sent as
                // null.
                var created = await svc.CreateReceiptAsync(new FinanceService.CreateReceiptRequest
                {
                    InvoiceNumber = InvoiceNumber?.Trim() ?? "",
                    CustomerId = CustomerId,
                    ContractId = ContractId,
                    PaymentTransactionId = PaymentTransactionId,
                    Amount = Amount,
                    Method = method,
                    PaymentAccountId = paymentAccount.Id,
                    PaymentAccountName = paymentAccount.Name,
                    ReceivedAtUtc = ToUtcOrNow(ReceivedAt),
                    Notes = string.IsNullOrWhiteSpace(Notes) ? null : Notes,
                    CustomerName = CustomerName,
                    ContractNumber = ContractNumber,
                    InstallmentText = string.IsNullOrWhiteSpace(InstallmentDisplay) ? null : InstallmentDisplay,
                    MethodText = methodText
                }, CancellationToken.None);

                MessageBox.Show($"تم إنشاء سند القبض رقم: {created.ReceiptNumber}", "تم الحفظ بنجاح", MessageBoxButton.OK, MessageBoxImage.Information);

                // The form is cleared before the event is raised, so the event is filled from the
                // saved record rather than from the now-empty fields.
                ClearFields();

                // Notify other open screens (Payment accounts & cash drawer + lists) to refresh.
                AppEvents.RaiseReceiptCreated(new ReceiptCreatedEvent
                {
                    ReceiptVoucherId = created.Id,
                    ReceiptNumber = created.ReceiptNumber,
                    InvoiceNumber = created.InvoiceNumber,
                    CustomerId = created.CustomerId,
                    ContractId = created.ContractId,
                    PaymentTransactionId = created.PaymentTransactionId,
                    Amount = created.Amount,
                    ReceivedAtUtc = created.ReceivedAt,
                    CreatedAtUtc = created.CreatedAt
                });

                // Resets the header names to match the cleared ids.
                await LoadDisplayAsync();
            }
            catch (UnauthorizedAccessException ex)
            {
                // A failure thrown before ClearFields leaves the entered values in place for
                // correction; permission and validation errors from the service get their own
                // captions.
                MessageBox.Show("صلاحيات غير كافية.\n" + ex.Message, "فشل", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (ValidationException ex)
            {
                MessageBox.Show("تعذّر إتمام العملية.\n" + ex.Message, "فشل", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                MessageBox.Show("تعذّر إتمام العملية.\n" + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Resets the form to an empty voucher. The version bump comes first so any pending
        /// installment result is dropped, and the completed task means the next SaveAsync does not
        /// wait on it. _suppressInstallmentAutoFill and the loaded account list are kept, so an
        /// advance window stays in advance mode.
        /// </summary>
        private void ClearFields()
        {
            _installmentLoadVersion++;
            _installmentLoadTask = Task.CompletedTask;
            _installmentLoadFailed = false;
            InvoiceNumber = "";
            CustomerId = 0;
            ContractId = null;
            PaymentTransactionId = null;
            InstallmentDisplay = "";
            Amount = 0m;
            Notes = "";
            ReceivedAt = DateTime.Today;
            CustomerName = "";
            ContractNumber = "";
            // Clearing the selections runs their change handlers, which clear the same contract
            // and installment fields once more.
            SelectedCustomer = null;
            SelectedContract = null;
            CustomerContracts.Clear();
            // The suppress flag keeps the cleared search from reopening the drop-down, which is
            // closed at the end.
            try { _suppressPaymentMethodSearchOpen = true; PaymentMethodSearchText = ""; } finally { _suppressPaymentMethodSearchOpen = false; }
            // Falls back to the first offered method. ApplyPaymentAccountFilter is then called
            // explicitly because the setter skips filtering when that method was already selected.
            SelectedPaymentMethod = PaymentMethodOptions.FirstOrDefault()?.Value ?? PaymentMethod.Cash;
            ApplyPaymentAccountFilter();
            IsPaymentMethodDropDownOpen = false;
        }

        private void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));

        /// <summary>
        /// Marks the instance disposed before detaching, so a later Activate call cannot subscribe
        /// again.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;

            _disposed = true;
            Deactivate();
        }

        // UI helper class (inside ViewModel, per existing code style)
        public sealed class CustomerOption
        {
            /// <summary>
            /// Fixed after creation by init accessors; Display shows a dash in place of a blank
            /// name so the picker never shows an empty row.
            /// </summary>
            public int Id { get; init; }
            public string Name { get; init; } = "";
            public string Display => !string.IsNullOrWhiteSpace(Name) ? Name : "—";
        }
    }
}
