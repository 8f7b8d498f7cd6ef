/*
 * Drives a receipt-voucher details form. Setting ReceiptId loads the receipt through
 * FinanceService and copies its values into bindable properties. It then fills the reference lists
 * in a cascade: customers, then that customer's contracts, then that contract's installments, and
 * finally the active collection accounts filtered by payment method. Editing requires the sysroot
 * username, a Yes confirmation and a reload in edit mode, which widens the lists to full choice
 * sets. SaveAsync checks the input locally, sends an UpdateReceiptRequest, reapplies the returned
 * DTO and raises a receipts-changed event. Three shared fields coordinate the async loads: the
 * _loadingReferences and _loadingPaymentAccounts flags keep loaders from re-triggering cascades,
 * and the _referenceLoadVersion counter discards results from stale loads.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using IxreNor.Common;
using IxreNor.Entities;
using IxreNor.Infrastructure;
using IxreNor.Infrastructure.Auth;
using IxreNor.Services;
using Microsoft.EntityFrameworkCore;
using EF = Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions;

namespace IxreNor.ViewModels
{
    public sealed class ReceiptVoucherDetailsViewModel : BaseViewModel
    {
        public int ReceiptId
        {
            get => _receiptId;
            // Assigning the same id does nothing. A new id always drops edit mode before
            // reloading, so another receipt never opens editable. The reload is fire-and-forget,
            // so its errors reach the user only through RefreshAsync's status message and message
            // box. If a load is already running, the new id is loaded once that load finishes.
            set
            {
                if (_receiptId == value)
                    return;

                _receiptId = value;
                _isEditMode = false;
                OnPropertyChanged(nameof(ReceiptId));
                OnPropertyChanged(nameof(IsEditMode));
                NotifyPermissionsChanged();
                InvalidateCommands();
                _ = RefreshAsync();
            }
        }

        public bool IsEditMode
        {
            get => _isEditMode;
            // Each change re-raises the derived permission properties and requeries commands, so
            // enabled states bound to them follow edit mode.
            private set
            {
                if (_isEditMode == value)
                    return;

                _isEditMode = value;
                OnPropertyChanged(nameof(IsEditMode));
                NotifyPermissionsChanged();
                InvalidateCommands();
            }
        }

        /// <summary>
        /// تعديل السند المالي لمستخدم sysroot فقط.
        /// المحامي/المحامي المنتسب/المحاسب/المستخدم العام يعرضون السند بدون تعديل.
        /// </summary>
        public bool CanStartEdit =>
            ReceiptId > 0 &&
            !IsBusy &&
            !IsEditMode &&
            IsSysRootUser(AuthService.GetCurrentUser() ?? AuthContext.Current);

        public bool CanEditFinance
        {
            // Re-reads the current user on every get, falling back to AuthContext.Current when
            // AuthService returns null. Bindings only see a change when NotifyPermissionsChanged
            // raises the property again.
            get
            {
                var auth = AuthService.GetCurrentUser() ?? AuthContext.Current;
                return IsEditMode && IsSysRootUser(auth);
            }
        }

        // توافق مع الواجهات القديمة داخل نفس الملف.
        public bool CanEditAllFields => CanEditFinance;
        public bool IsReadOnlyMode => !CanEditFinance;

        public string ReceiptNumber
        {
            get => _receiptNumber;
            private set { _receiptNumber = value; OnPropertyChanged(nameof(ReceiptNumber)); }
        }

        public string InvoiceNumber
        {
            get => _invoiceNumber;
            // Null is stored as empty, so the blank check and Trim in SaveAsync never receive
            // null.
            set { _invoiceNumber = value ?? string.Empty; OnPropertyChanged(nameof(InvoiceNumber)); }
        }

        public int CustomerId
        {
            get => _customerId;
            private set { _customerId = value; OnPropertyChanged(nameof(CustomerId)); }
        }

        public string CustomerName
        {
            get => _customerName;
            private set { _customerName = value ?? string.Empty; OnPropertyChanged(nameof(CustomerName)); }
        }

        public int? ContractId
        {
            get => _contractId;
            private set { _contractId = value; OnPropertyChanged(nameof(ContractId)); }
        }

        public string ContractNumber
        {
            get => _contractNumber;
            private set { _contractNumber = value ?? string.Empty; OnPropertyChanged(nameof(ContractNumber)); }
        }

        public int? PaymentTransactionId
        {
            get => _paymentTransactionId;
            private set { _paymentTransactionId = value; OnPropertyChanged(nameof(PaymentTransactionId)); }
        }

        public decimal Amount
        {
            get => _amount;
            set { _amount = value; OnPropertyChanged(nameof(Amount)); }
        }

        public DateTime? ReceivedAt
        {
            get => _receivedAt;
            set { _receivedAt = value; OnPropertyChanged(nameof(ReceivedAt)); }
        }

        public string Notes
        {
            get => _notes;
            // Unlike the other strings, Notes is not coerced and may hold null. SaveAsync sends
            // blank notes as null.
            set { _notes = value; OnPropertyChanged(nameof(Notes)); }
        }

        public string StatusMessage
        {
            get => _statusMessage;
            private set { _statusMessage = value; OnPropertyChanged(nameof(StatusMessage)); }
        }

        public CustomerOption? SelectedCustomer
        {
            get => _selectedCustomer;
            // Loaders assign _selectedCustomer directly and bypass this setter. Here the
            // comparison is by reference, so a different instance with the same id still counts as
            // a change. A selection made in edit mode, outside a reference load, reloads contracts
            // with no preferred contract. That selects the no-contract row, which in turn resets
            // the installment to the unlinked row.
            set
            {
                if (ReferenceEquals(_selectedCustomer, value))
                    return;

                _selectedCustomer = value;
                CustomerId = value?.Id ?? 0;
                CustomerName = value?.Name ?? string.Empty;
                OnPropertyChanged(nameof(SelectedCustomer));

                if (!_loadingReferences && CanEditAllFields)
                    _ = LoadContractsForCustomerAsync(CustomerId, null, null);
            }
        }

        public ContractOption? SelectedContract
        {
            get => _selectedContract;
            // A user change in edit mode reloads installments with no preferred id, so the
            // installment link resets to the unlinked row.
            set
            {
                if (ReferenceEquals(_selectedContract, value))
                    return;

                _selectedContract = value;
                ContractId = value?.Id;
                ContractNumber = value?.ContractNumber ?? string.Empty;
                OnPropertyChanged(nameof(SelectedContract));

                if (!_loadingReferences && CanEditAllFields)
                    _ = LoadInstallmentsForContractAsync(ContractId, null);
            }
        }

        public InstallmentOption? SelectedInstallment
        {
            get => _selectedInstallment;
            // Only mirrors the option's id into PaymentTransactionId; nothing further loads from
            // an installment choice.
            set
            {
                if (ReferenceEquals(_selectedInstallment, value))
                    return;

                _selectedInstallment = value;
                PaymentTransactionId = value?.Id;
                OnPropertyChanged(nameof(SelectedInstallment));
            }
        }

        public PaymentMethod SelectedPaymentMethod
        {
            get => _selectedPaymentMethod;
            // A user change refilters the cached _allPaymentAccounts without a database query. The
            // current account is kept only if it is compatible with the new method. The guard
            // skips this while LoadPaymentAccountsAsync runs, because that loader applies the
            // filter itself with its preferred values.
            set
            {
                if (_selectedPaymentMethod == value)
                    return;

                _selectedPaymentMethod = value;
                OnPropertyChanged(nameof(SelectedPaymentMethod));

                if (!_loadingPaymentAccounts)
                    ApplyPaymentAccountFilter();
            }
        }

        public int? SelectedPaymentAccountId
        {
            get => _selectedPaymentAccountId;
            // Holds an id, not an option. SaveAsync resolves it against the filtered
            // PaymentAccounts list, so an id that is missing there fails the account check.
            set
            {
                if (_selectedPaymentAccountId == value)
                    return;

                _selectedPaymentAccountId = value;
                OnPropertyChanged(nameof(SelectedPaymentAccountId));
            }
        }

        public ObservableCollection<CustomerOption> Customers { get; } = new();
        public ObservableCollection<ContractOption> CustomerContracts { get; } = new();
        public ObservableCollection<InstallmentOption> ContractInstallments { get; } = new();
        public ObservableCollection<PaymentMethodOption> PaymentMethodOptions { get; } = new();
        /// <summary>
        /// Unfiltered snapshot of active accounts from the last load. PaymentAccounts is rebuilt
        /// from it for the current method.
        /// </summary>
        private readonly System.Collections.Generic.List<PaymentAccountsService.PaymentAccountOption> _allPaymentAccounts = new();
        public ObservableCollection<PaymentAccountsService.PaymentAccountOption> PaymentAccounts { get; } = new();

        public bool IsBusy
        {
            get => _isBusy;
            // No equality short-circuit: every assignment raises the change and requeries. It
            // doubles as a guard against re-entry for RefreshAsync and the command predicates.
            private set
            {
                _isBusy = value;
                OnPropertyChanged(nameof(IsBusy));
                InvalidateCommands();
            }
        }

        public ICommand RefreshCommand { get; }
        public ICommand EditCommand { get; }
        public ICommand CancelEditCommand { get; }
        public ICommand SaveCommand { get; }

        public ReceiptVoucherDetailsViewModel()
        {
            // The CanExecute predicates are evaluated by the WPF requery cycle, which
            // InvalidateCommands forces after state changes. Save needs CanEditFinance, which
            // already implies edit mode and the sysroot user.
            RefreshCommand = new RelayCommand(async _ => await RefreshAsync(), _ => ReceiptId > 0 && !IsBusy);
            EditCommand = new RelayCommand(async _ => await StartEditAsync(), _ => CanStartEdit);
            CancelEditCommand = new RelayCommand(async _ => await CancelEditAsync(), _ => IsEditMode && !IsBusy);
            SaveCommand = new RelayCommand(async _ => await SaveAsync(), _ => ReceiptId > 0 && CanEditFinance && !IsBusy);

            try
            {
                // Removing before adding attaches the handler at most once per instance, even if
                // this registration runs again.
                AppEvents.PaymentAccountsChanged -= AppEvents_PaymentAccountsChanged;
                AppEvents.PaymentAccountsChanged += AppEvents_PaymentAccountsChanged;
            }
            catch
            {
                // الشاشة لا تعتمد على تسجيل الحدث لتعمل، لكن التحديث المباشر يحسّن UX.
            }
        }

        /// <summary>
        /// Attaches the static handler again after Deactivate; the details tab calls it when it is
        /// shown, and Deactivate when it leaves the screen, so a closed tab is not kept alive by
        /// the static event.
        /// </summary>
        public void Activate()
        {
            Deactivate();
            AppEvents.PaymentAccountsChanged += AppEvents_PaymentAccountsChanged;
        }

        public void Deactivate() => AppEvents.PaymentAccountsChanged -= AppEvents_PaymentAccountsChanged;

        private void AppEvents_PaymentAccountsChanged()
        {
            QueuePaymentAccountsReload();
        }

        private void QueuePaymentAccountsReload()
        {
            // Events that arrive before a receipt is loaded are ignored.
            if (ReceiptId <= 0)
                return;

            // The event may be raised on any thread. Off the UI thread the reload is posted with
            // BeginInvoke, so the observable collections change on the dispatcher. With no
            // Application dispatcher it runs inline.
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher is null || dispatcher.CheckAccess())
            {
                _ = ReloadPaymentAccountsPreservingSelectionAsync();
                return;
            }

            dispatcher.BeginInvoke(new Action(() => _ = ReloadPaymentAccountsPreservingSelectionAsync()));
        }

        private async System.Threading.Tasks.Task ReloadPaymentAccountsPreservingSelectionAsync()
        {
            // Skips if a payment-account load is already running. It passes the current method and
            // account id, so both survive when they are still offered after the refresh.
            if (_loadingPaymentAccounts)
                return;

            try
            {
                await LoadPaymentAccountsAsync(SelectedPaymentMethod, SelectedPaymentAccountId);
            }
            catch (Exception ex)
            {
                StatusMessage = "تعذّر تحديث قائمة حسابات التحصيل: " + ex.Message;
            }
        }

        public async System.Threading.Tasks.Task RefreshAsync()
        {
            if (ReceiptId <= 0)
                return;

            if (IsBusy)
            {
                _refreshPending = true;
                return;
            }

            try
            {
                IsBusy = true;
                StatusMessage = "جارٍ تحميل بيانات السند...";

                // Each load uses its own DbContext, disposed when the method returns.
                await using var db = AppDbContextFactory.CreateDbContext();
                var finance = new FinanceService(db);
                var dto = await finance.GetByIdAsync(ReceiptId);

                // A missing receipt becomes an exception, so it takes the same error path as a
                // query failure.
                if (dto is null)
                    throw new InvalidOperationException("السند غير موجود.");

                await ApplyDtoAsync(dto);
                StatusMessage = string.Empty;
            }
            catch (Exception ex)
            {
                StatusMessage = "تعذّر تحميل بيانات السند: " + ex.Message;
                MessageBox.Show(StatusMessage, "سند القبض", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsBusy = false;
                NotifyPermissionsChanged();
                InvalidateCommands();

                if (_refreshPending)
                {
                    _refreshPending = false;
                    await RefreshAsync();
                }
            }
        }

        private async System.Threading.Tasks.Task StartEditAsync()
        {
            if (!CanStartEdit)
                return;

            // The default button is No, so pressing Enter on the dialog does not open edit mode.
            var confirm = MessageBox.Show(
                "سيتم فتح السند المالي للتعديل بواسطة مستخدم sysroot.\n" +
                "أي تعديل سيؤثر مباشرة على الأرصدة والتقارير المرتبطة. هل تريد المتابعة؟",
                "تعديل سند القبض",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No);

            if (confirm != MessageBoxResult.Yes)
                return;

            // Edit mode is set before the reload because LoadCustomersAsync reads
            // CanEditAllFields. It chooses between the full customer list and a single entry, so
            // this order is what fills the editable choices.
            IsEditMode = true;
            await RefreshAsync();
        }

        private async System.Threading.Tasks.Task CancelEditAsync()
        {
            if (!IsEditMode)
                return;

            // Form fields are bound straight to the properties, so reloading from the database is
            // how unsaved edits are discarded.
            IsEditMode = false;
            await RefreshAsync();
        }

        private async System.Threading.Tasks.Task ApplyDtoAsync(FinanceService.ReceiptVoucherDto dto)
        {
            // Scalar values are copied first, so the form shows the receipt even if a later list
            // load throws.
            ReceiptNumber = dto.ReceiptNumber;
            InvoiceNumber = dto.InvoiceNumber;
            CustomerId = dto.CustomerId;
            CustomerName = dto.CustomerName;
            ContractId = dto.ContractId;
            ContractNumber = dto.ContractNumber ?? string.Empty;
            PaymentTransactionId = dto.PaymentTransactionId;
            Amount = dto.Amount;
            ReceivedAt = dto.ReceivedAt;
            Notes = dto.Notes;

            // While this flag is set, the SelectedCustomer and SelectedContract setters start no
            // cascade of their own. The three loads below run strictly in sequence.
            _loadingReferences = true;
            try
            {
                await LoadCustomersAsync(dto.CustomerId, dto.CustomerName);
                // Version trace: with the counter at 4, this contracts load takes 5. Its own
                // installment reload with no preference then takes 6. The next line takes 7 and is
                // the load that selects the receipt's installment.
                await LoadContractsForCustomerAsync(dto.CustomerId, dto.ContractId, dto.ContractNumber);
                await LoadInstallmentsForContractAsync(dto.ContractId, dto.PaymentTransactionId);
            }
            finally
            {
                _loadingReferences = false;
            }

            // Runs outside _loadingReferences on purpose, since payment accounts have their own
            // flag. An exception here, such as having no active accounts, propagates to the
            // caller.
            await LoadPaymentAccountsAsync(dto.Method, dto.PaymentAccountId, dto.PaymentAccountName);
        }

        private async System.Threading.Tasks.Task LoadCustomersAsync(int preferredCustomerId, string preferredCustomerName)
        {
            await using var db = AppDbContextFactory.CreateDbContext();

            // In view mode no query runs and the list holds only the receipt's own customer. In
            // edit mode every customer is loaded, ordered by name.
            var customers = CanEditAllFields
                ? await EF.ToListAsync(db.Customers
                        .AsNoTracking()
                        .OrderBy(x => x.Name)
                        .Select(x => new CustomerOption
                        {
                            Id = x.Id,
                            Name = x.Name ?? string.Empty
                        }))
                : new System.Collections.Generic.List<CustomerOption>
                {
                    new()
                    {
                        Id = preferredCustomerId,
                        Name = preferredCustomerName
                    }
                };

            Customers.Clear();
            foreach (var item in customers)
                Customers.Add(item);

            // Assigns the field directly, so no contracts cascade starts from here.
            _selectedCustomer = Customers.FirstOrDefault(x => x.Id == preferredCustomerId);
            // If the receipt's customer is not in the results, a synthetic option is appended so
            // the combo still shows it. An id of 0 leaves no selection, and SaveAsync then rejects
            // the form.
            if (_selectedCustomer is null && preferredCustomerId > 0)
            {
                _selectedCustomer = new CustomerOption { Id = preferredCustomerId, Name = preferredCustomerName };
                Customers.Add(_selectedCustomer);
            }

            CustomerId = _selectedCustomer?.Id ?? preferredCustomerId;
            CustomerName = _selectedCustomer?.Name ?? preferredCustomerName;
            OnPropertyChanged(nameof(SelectedCustomer));
        }

        private async System.Threading.Tasks.Task LoadContractsForCustomerAsync(int customerId, int? preferredContractId, string? preferredContractNumber)
        {
            // Takes a version ticket from the counter shared with installment loads. A later call
            // of either kind makes this call's results stale.
            var version = ++_referenceLoadVersion;
            // The list always starts with an Id-null row meaning no contract. With customerId of 0
            // or less, only that row is offered.
            var contracts = new System.Collections.Generic.List<ContractOption>
            {
                new()
                {
                    Id = null,
                    ContractNumber = string.Empty
                }
            };

            if (customerId > 0)
            {
                await using var db = AppDbContextFactory.CreateDbContext();
                contracts.AddRange(await EF.ToListAsync(db.Contracts
                    .AsNoTracking()
                    .Where(x => x.CustomerId == customerId)
                    .OrderByDescending(x => x.CreatedAt)
                    .ThenBy(x => x.ContractNumber)
                    .Select(x => new ContractOption
                    {
                        Id = x.Id,
                        ContractNumber = x.ContractNumber
                    })));
            }

            // A newer load started during the query, so these results are dropped; the installment
            // reload at the end is skipped too.
            if (version != _referenceLoadVersion)
                return;

            CustomerContracts.Clear();
            foreach (var item in contracts)
                CustomerContracts.Add(item);

            _selectedContract = preferredContractId.HasValue
                ? CustomerContracts.FirstOrDefault(x => x.Id == preferredContractId.Value)
                : CustomerContracts.FirstOrDefault(x => x.Id is null);

            // A preferred contract missing from this customer's list is appended as a synthetic
            // row, so the stored link still displays.
            if (_selectedContract is null && preferredContractId.HasValue)
            {
                _selectedContract = new ContractOption
                {
                    Id = preferredContractId,
                    ContractNumber = preferredContractNumber ?? string.Empty
                };
                CustomerContracts.Add(_selectedContract);
            }

            ContractId = _selectedContract?.Id;
            ContractNumber = _selectedContract?.ContractNumber ?? string.Empty;
            OnPropertyChanged(nameof(SelectedContract));

            // Selecting a contract always resets installments to the unlinked row. ApplyDtoAsync
            // re-runs the installment load afterwards to restore the stored one.
            await LoadInstallmentsForContractAsync(ContractId, null);
        }

        private async System.Threading.Tasks.Task LoadInstallmentsForContractAsync(int? contractId, int? preferredInstallmentId)
        {
            // Shares _referenceLoadVersion with contract loads, so only the most recent contract
            // or installment load writes its list.
            var version = ++_referenceLoadVersion;
            var installments = new System.Collections.Generic.List<InstallmentOption>
            {
                new() { Id = null }
            };

            if (contractId.HasValue)
            {
                await using var db = AppDbContextFactory.CreateDbContext();
                installments.AddRange(await EF.ToListAsync(db.PaymentTransactions
                    .AsNoTracking()
                    .Where(x => x.ContractId == contractId.Value && (!x.IsCanceled || x.Id == preferredInstallmentId))
                    .OrderBy(x => x.SequenceNo)
                    .ThenBy(x => x.DueDate)
                    .Select(x => new InstallmentOption
                    {
                        Id = x.Id,
                        SequenceNo = x.SequenceNo,
                        DueDate = x.DueDate,
                        AmountDue = x.AmountDue,
                        AmountPaid = x.AmountPaid,
                        IsCanceled = x.IsCanceled
                    })));
            }

            if (version != _referenceLoadVersion)
                return;

            ContractInstallments.Clear();
            foreach (var item in installments)
                ContractInstallments.Add(item);

            // A preferred id not present in the list is not appended here. In that case the
            // selection is null and PaymentTransactionId becomes null.
            _selectedInstallment = preferredInstallmentId.HasValue
                ? ContractInstallments.FirstOrDefault(x => x.Id == preferredInstallmentId.Value)
                : ContractInstallments.FirstOrDefault(x => x.Id is null);

            PaymentTransactionId = _selectedInstallment?.Id;
            OnPropertyChanged(nameof(SelectedInstallment));
        }

        private async System.Threading.Tasks.Task LoadPaymentAccountsAsync(PaymentMethod preferredMethod, int? preferredAccountId, string? preferredAccountName = null)
        {
            // The flag stays set until finally, so SelectedPaymentMethod changes and event-driven
            // reloads are suppressed during the load.
            _loadingPaymentAccounts = true;
            try
            {
                var paymentAccountsService = new PaymentAccountsService();
                var accounts = await paymentAccountsService.GetActiveOptionsAsync();
                _allPaymentAccounts.Clear();
                _allPaymentAccounts.AddRange(accounts);

                PaymentMethodOptions.Clear();
                // The offered methods are derived only from the active accounts just fetched.
                foreach (var method in PaymentAccountsService.GetAvailablePaymentMethods(_allPaymentAccounts))
                    PaymentMethodOptions.Add(method);

                // When no active account exists, the method list is left empty and this exception
                // reaches the caller. The flag is still cleared in finally.
                if (PaymentMethodOptions.Count == 0)
                    throw new System.ComponentModel.DataAnnotations.ValidationException("لا توجد حسابات تحصيل نشطة. فعّل حسابًا من شاشة الحسابات ووسائل التحصيل.");

                // The preferred method is kept only when it is offered. For example, if the
                // receipt's method has no active account, the first offered method is chosen and
                // accounts are filtered for it.
                _selectedPaymentMethod = PaymentMethodOptions.Any(x => x.Value == preferredMethod)
                    ? preferredMethod
                    : PaymentMethodOptions[0].Value;
                OnPropertyChanged(nameof(SelectedPaymentMethod));

                ApplyPaymentAccountFilter(preferredAccountId, preferredAccountName);
            }
            finally
            {
                _loadingPaymentAccounts = false;
            }
        }

        /// <summary>
        /// تطابق الحسابات مع وسيلة التحصيل:
        /// نقداً = صندوق، تحويل = بنك/محفظة، شيك = حساب شيكات عند الوجود.
        /// </summary>
        private void ApplyPaymentAccountFilter(int? preferredAccountId = null, string? preferredAccountName = null)
        {
            // Selection order: the explicit preferred id, else the current selection. If that id
            // is not compatible, a trimmed, case-insensitive name match follows, then the default
            // account, then the first compatible one, else null. For example, with stored id 12
            // absent and a stored name of " cash a " matching account 3 "Cash A", account 3 is
            // selected.
            var currentId = preferredAccountId ?? SelectedPaymentAccountId;
            var compatible = PaymentAccountsService
                .GetCompatibleAccounts(_allPaymentAccounts, SelectedPaymentMethod)
                .ToList();

            PaymentAccounts.Clear();
            foreach (var item in compatible)
                PaymentAccounts.Add(item);

            var selected = currentId.HasValue
                ? compatible.FirstOrDefault(x => x.Id == currentId.Value)
                : null;

            if (selected is null)
            {
                selected = !string.IsNullOrWhiteSpace(preferredAccountName)
                    ? compatible.FirstOrDefault(x => string.Equals(x.Name, preferredAccountName.Trim(), StringComparison.OrdinalIgnoreCase))
                    : null;

                selected ??= compatible.FirstOrDefault(x => x.IsDefault) ?? compatible.FirstOrDefault();
            }

            // The field is assigned directly, so the change is raised even when the id is
            // unchanged.
            _selectedPaymentAccountId = selected?.Id;
            OnPropertyChanged(nameof(SelectedPaymentAccountId));
        }

        private async System.Threading.Tasks.Task SaveAsync()
        {
            // The local checks below run in order. Each shows a warning and returns before IsBusy
            // is set and before any database access.
            if (ReceiptId <= 0 || !CanEditFinance)
                return;

            if (CustomerId <= 0)
            {
                MessageBox.Show("العميل مطلوب.", "تحقق", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (string.IsNullOrWhiteSpace(InvoiceNumber))
            {
                MessageBox.Show("رقم الفاتورة مطلوب.", "تحقق", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (Amount <= 0)
            {
                MessageBox.Show("المبلغ يجب أن يكون أكبر من صفر.", "تحقق", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!ReceivedAt.HasValue)
            {
                MessageBox.Show("تاريخ الاستلام مطلوب.", "تحقق", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Resolved from the filtered list, so an account that is incompatible with the chosen
            // method fails here.
            var selectedAccount = PaymentAccounts.FirstOrDefault(x => x.Id == SelectedPaymentAccountId);
            if (selectedAccount is null)
            {
                MessageBox.Show("حساب التحصيل مطلوب.", "تحقق", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                IsBusy = true;
                StatusMessage = "جارٍ حفظ تعديلات السند...";

                await using var db = AppDbContextFactory.CreateDbContext();
                var finance = new FinanceService(db);
                // The invoice number is trimmed, and blank notes are sent as null. ReceivedAt is
                // passed as ReceivedAtUtc without any conversion in this method.
                var request = new FinanceService.UpdateReceiptRequest
                {
                    InvoiceNumber = InvoiceNumber.Trim(),
                    CustomerId = CustomerId,
                    ContractId = ContractId,
                    PaymentTransactionId = PaymentTransactionId,
                    Amount = Amount,
                    Method = SelectedPaymentMethod,
                    PaymentAccountId = selectedAccount.Id,
                    PaymentAccountName = selectedAccount.Name,
                    Notes = string.IsNullOrWhiteSpace(Notes) ? null : Notes.Trim(),
                    MethodText = SelectedPaymentMethod.ToDisplayString(),
                    ReceivedAtUtc = ReceivedAt.Value
                };

                var updated = await finance.UpdateReceiptAsync(ReceiptId, request);
                // Reapplied while still in edit mode, so the lists reload with full choices before
                // edit mode ends below.
                await ApplyDtoAsync(updated);

                // Edit mode ends only after a successful update and reapply. On any failure the
                // form stays editable, so the input can be corrected.
                IsEditMode = false;
                // Notifies AppEvents subscribers that receipt data changed.
                AppEvents.RaiseReceiptsChanged();
                StatusMessage = "تم حفظ تعديلات السند.";
                MessageBox.Show("تم حفظ سند القبض وتحديث الأرصدة المرتبطة بنجاح.", "سند القبض", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (UnauthorizedAccessException ex)
            {
                // Authorization and validation errors from the service are shown verbatim; all
                // other errors get a generic prefix.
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
                StatusMessage = "تعذّر حفظ السند: " + ex.Message;
                MessageBox.Show(StatusMessage, "سند القبض", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsBusy = false;
                InvalidateCommands();
            }
        }

        private void NotifyPermissionsChanged()
        {
            // These are computed properties with no setter, so they must be raised by hand
            // whenever ReceiptId, IsEditMode or IsBusy changes.
            OnPropertyChanged(nameof(CanStartEdit));
            OnPropertyChanged(nameof(CanEditFinance));
            OnPropertyChanged(nameof(CanEditAllFields));
            OnPropertyChanged(nameof(IsReadOnlyMode));
        }

        private static bool IsSysRootUser(AuthContext? auth)
            => string.Equals(auth?.Username?.Trim(), "sysroot", StringComparison.OrdinalIgnoreCase);

        private static void InvalidateCommands()
        {
            // Forces WPF to re-run every command's CanExecute; any exception thrown here is
            // swallowed.
            try { CommandManager.InvalidateRequerySuggested(); }
            catch { /* تجاهل أثناء الإغلاق */ }
        }

        public sealed class CustomerOption
        {
            public int Id { get; init; }
            public string Name { get; init; } = string.Empty;
            public string Display => Name;
        }

        /// <summary>
        /// A null Id is the no-contract row, which shows a fixed label instead of a number.
        /// </summary>
        public sealed class ContractOption
        {
            public int? Id { get; init; }
            public string ContractNumber { get; init; } = string.Empty;
            public string Display => Id.HasValue ? ContractNumber : "بدون عقد";
        }

        public sealed class InstallmentOption
        {
            public int? Id { get; init; }
            public int SequenceNo { get; init; }
            public DateTime? DueDate { get; init; }
            public decimal AmountDue { get; init; }
            public decimal AmountPaid { get; init; }
            public bool IsCanceled { get; init; }
            /// <summary>
            /// A null Id shows the unlinked label. Amounts use N2: sequence 3 with 1500 due and 500
            /// paid shows 1,500.00 and 500.00 in the current culture, plus a canceled marker when
            /// flagged.
            /// </summary>
            public string Display
            {
                get
                {
                    if (!Id.HasValue)
                        return "بدون ربط بقسط";

                    var status = IsCanceled ? " - ملغى" : string.Empty;
                    return $"القسط {SequenceNo} - مستحق {AmountDue:N2} - مدفوع {AmountPaid:N2}{status}";
                }
            }
        }

        private int _receiptId;
        private bool _isEditMode;
        private int _customerId;
        private int? _contractId;
        private int? _paymentTransactionId;
        private decimal _amount;
        private DateTime? _receivedAt;
        /// <summary>
        /// No initializer, so Notes starts as null until a DTO is applied.
        /// </summary>
        private string _notes;
        private string _receiptNumber = string.Empty;
        private string _invoiceNumber = string.Empty;
        private string _customerName = string.Empty;
        private string _contractNumber = string.Empty;
        private string _statusMessage = string.Empty;
        private CustomerOption? _selectedCustomer;
        private ContractOption? _selectedContract;
        private InstallmentOption? _selectedInstallment;
        private PaymentMethod _selectedPaymentMethod;
        private int? _selectedPaymentAccountId;
        private bool _isBusy;
        private bool _refreshPending;
        /// <summary>
        /// Set only while ApplyDtoAsync fills the reference lists; it stops the selection setters
        /// from starting cascades.
        /// </summary>
        private bool _loadingReferences;
        private bool _loadingPaymentAccounts;
        /// <summary>
        /// Incremented by every contract and installment load. Only equality is compared, so
        /// wrap-around in unchecked arithmetic does not change the staleness check.
        /// </summary>
        private int _referenceLoadVersion;
    }
}
