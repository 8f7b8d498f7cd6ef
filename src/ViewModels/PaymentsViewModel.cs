/*
 * Lists scheduled installments and lets permitted users collect one or jump to its contract. The
 * filter text boxes bind to string properties that keep parsed nullable ids in step, and the page
 * fields recompute the pager text whenever they change. UpdateAuthState sets IsLoggedIn,
 * IsAuthorized and IsReadOnlyMode from the current user's roles; every command's CanExecute reads
 * these flags together with IsBusy. LoadAsync cancels any earlier load. It then either pages on
 * the server or, for users limited to their own clients, fetches every match, filters it by
 * allowed contract ids and pages the result locally. Collecting an installment picks an account,
 * asks for confirmation, creates a receipt through FinanceService and then reloads.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using IxreNor.Entities;
using IxreNor.Infrastructure;
using IxreNor.Infrastructure.Auth;
using IxreNor.Services;
using IxreNor.Views;
using IxreNor.Views.Dialogs;
using RelayCommand = IxreNor.Common.RelayCommand;

namespace IxreNor.ViewModels
{
    /// <summary>
    /// Bound as the data context of the payments view; the constructor wires the commands,
    /// subscribes to user changes and starts the first load.
    /// </summary>
    public sealed class PaymentsViewModel : BaseViewModel
    {
        private string _query = "";
        public string Query
        {
            get => _query;
            set
            {
                if (_query != value)
                {
                    _query = value;
                    OnPropertyChanged(nameof(Query));
                }
            }
        }

        private string _customerIdText = "";
        /// <summary>
        /// A null value is stored as an empty string, and the text is then parsed into CustomerId,
        /// so text that is not a number clears the id filter but stays visible. Example: typing "
        /// 42 " when CustomerId was null sets CustomerId to 42, whose setter rewrites the text to
        /// "42".
        /// </summary>
        public string CustomerIdText
        {
            get => _customerIdText;
            set
            {
                if (_customerIdText == value) return;
                _customerIdText = value ?? "";
                OnPropertyChanged(nameof(CustomerIdText));
                CustomerId = TryParseNullableInt(_customerIdText);
            }
        }

        private string _contractIdText = "";
        public string ContractIdText
        {
            get => _contractIdText;
            set
            {
                if (_contractIdText == value) return;
                _contractIdText = value ?? "";
                OnPropertyChanged(nameof(ContractIdText));
                ContractId = TryParseNullableInt(_contractIdText);
            }
        }

        private int? _customerId;
        /// <summary>
        /// Writes the id back into CustomerIdText only when the text differs. The equality guards
        /// on both sides stop the two setters from calling each other forever.
        /// </summary>
        public int? CustomerId
        {
            get => _customerId;
            set
            {
                if (_customerId == value) return;
                _customerId = value;
                OnPropertyChanged(nameof(CustomerId));
                var txt = value?.ToString() ?? "";
                if (_customerIdText != txt && (value is not null || TryParseNullableInt(_customerIdText) is not null))
                {
                    _customerIdText = txt;
                    OnPropertyChanged(nameof(CustomerIdText));
                }
            }
        }

        private int? _contractId;
        /// <summary>
        /// Mirrors CustomerId: changing the id rewrites ContractIdText, for example when
        /// ApplyContractFilterAsync sets it from code.
        /// </summary>
        public int? ContractId
        {
            get => _contractId;
            set
            {
                if (_contractId == value) return;
                _contractId = value;
                OnPropertyChanged(nameof(ContractId));
                var txt = value?.ToString() ?? "";
                if (_contractIdText != txt && (value is not null || TryParseNullableInt(_contractIdText) is not null))
                {
                    _contractIdText = txt;
                    OnPropertyChanged(nameof(ContractIdText));
                }
            }
        }

        private int _pageIndex;
        /// <summary>
        /// Zero-based page number. It is sent to the service as PageIndex + 1 and is used directly
        /// in the local Skip on the filtered path.
        /// </summary>
        public int PageIndex
        {
            get => _pageIndex;
            private set
            {
                if (_pageIndex == value) return;
                _pageIndex = value;
                OnPropertyChanged(nameof(PageIndex));
                UpdatePagerDerived();
            }
        }

        private int _pageSize = 20;
        public int PageSize
        {
            get => _pageSize;
            private set
            {
                if (_pageSize == value) return;
                _pageSize = value;
                OnPropertyChanged(nameof(PageSize));
                UpdatePagerDerived();
            }
        }

        private int _totalCount;
        /// <summary>
        /// Total matching rows. On the filtered path this is the number of rows left after the
        /// contract filter, not the count the service reports.
        /// </summary>
        public int TotalCount
        {
            get => _totalCount;
            private set
            {
                if (_totalCount == value) return;
                _totalCount = value;
                OnPropertyChanged(nameof(TotalCount));
                UpdatePagerDerived();
            }
        }

        private string _displayFrom = "0";
        public string DisplayFrom
        {
            get => _displayFrom;
            set
            {
                if (_displayFrom != value)
                {
                    _displayFrom = value;
                    OnPropertyChanged(nameof(DisplayFrom));
                }
            }
        }

        /// <summary>
        /// Last row number shown, capped at the total. Example: PageIndex 2, PageSize 20,
        /// TotalCount 45 gives min(60, 45) = 45, and UpdatePagerDerived gives DisplayFrom 41.
        /// </summary>
        public int DisplayTo => Math.Min(((PageIndex + 1) * PageSize), TotalCount);
        public string PageText => $"إظهار {DisplayFrom}–{DisplayTo} من {TotalCount}";

        /// <summary>
        /// Called from the PageIndex, PageSize and TotalCount setters. It refreshes the derived
        /// pager values, and DisplayFrom is 0 rather than 1 when there are no rows.
        /// </summary>
        private void UpdatePagerDerived()
        {
            var from = (TotalCount == 0) ? 0 : (PageIndex * PageSize) + 1;
            DisplayFrom = from.ToString();
            OnPropertyChanged(nameof(DisplayTo));
            OnPropertyChanged(nameof(PageText));
        }

        private bool _isBusy;
        /// <summary>
        /// Changing this re-queries every command, so the buttons turn off while a load or a
        /// collection is running.
        /// </summary>
        public bool IsBusy
        {
            get => _isBusy;
            private set
            {
                if (_isBusy != value)
                {
                    _isBusy = value;
                    OnPropertyChanged(nameof(IsBusy));
                    InvalidateCommands();
                }
            }
        }

        private bool _isLoggedIn;
        public bool IsLoggedIn
        {
            get => _isLoggedIn;
            private set
            {
                if (_isLoggedIn != value)
                {
                    _isLoggedIn = value;
                    OnPropertyChanged(nameof(IsLoggedIn));
                    InvalidateCommands();
                }
            }
        }

        private bool _isAuthorized;
        public bool IsAuthorized
        {
            get => _isAuthorized;
            private set
            {
                if (_isAuthorized != value)
                {
                    _isAuthorized = value;
                    OnPropertyChanged(nameof(IsAuthorized));
                    InvalidateCommands();
                }
            }
        }

        private bool _isReadOnlyMode;
        /// <summary>
        /// True for accountants and for anyone unauthorized. Only PayInstallmentCommand and
        /// PayInstallmentAsync check it.
        /// </summary>
        public bool IsReadOnlyMode
        {
            get => _isReadOnlyMode;
            private set
            {
                if (_isReadOnlyMode != value)
                {
                    _isReadOnlyMode = value;
                    OnPropertyChanged(nameof(IsReadOnlyMode));
                }
            }
        }

        private string _statusMessage = "";
        public string StatusMessage
        {
            get => _statusMessage;
            private set
            {
                if (_statusMessage != value)
                {
                    _statusMessage = value;
                    OnPropertyChanged(nameof(StatusMessage));
                }
            }
        }

        private PaymentRow? _selectedItem;
        public PaymentRow? SelectedItem
        {
            get => _selectedItem;
            set
            {
                if (!Equals(_selectedItem, value))
                {
                    _selectedItem = value;
                    OnPropertyChanged(nameof(SelectedItem));
                }
            }
        }

        public ObservableCollection<PaymentRow> Items { get; } = new();

        public ICommand SearchCommand { get; }
        public ICommand ClearCommand { get; }
        public ICommand NextCommand { get; }
        public ICommand PrevCommand { get; }
        public ICommand RefreshCommand { get; }
        public ICommand ViewDetailsCommand { get; }
        public ICommand PayInstallmentCommand { get; }

        /// <summary>
        /// Replaced on every LoadAsync, so only the newest load holds a token that has not been
        /// cancelled.
        /// </summary>
        private CancellationTokenSource? _cts;

        private bool _didWireAuthChanged;

        /// <summary>
        /// UpdateAuthState runs first so the permission flags are set before the commands and the
        /// first load read them. Removing the handler before adding it keeps this instance
        /// subscribed at most once to the static event.
        /// </summary>
        public PaymentsViewModel()
        {
            UpdateAuthState();

            try
            {
                if (!_didWireAuthChanged)
                {
                    AuthService.CurrentUserChanged -= AuthService_CurrentUserChanged;
                    AuthService.CurrentUserChanged += AuthService_CurrentUserChanged;
                    _didWireAuthChanged = true;
                }
            }
            catch
            {
            }

            // A new search always restarts at the first page, because the old PageIndex may be
            // past the end of the new result.
            SearchCommand = new RelayCommand(async _ =>
            {
                PageIndex = 0;
                await LoadAsync();
            }, _ => IsLoggedIn && IsAuthorized && !IsBusy);

            // Setting the text properties also clears CustomerId and ContractId through their
            // setters, so the reload runs with no filters.
            ClearCommand = new RelayCommand(async _ =>
            {
                Query = "";
                CustomerIdText = "";
                ContractIdText = "";
                PageIndex = 0;
                await LoadAsync();
            }, _ => IsLoggedIn && IsAuthorized && !IsBusy);

            NextCommand = new RelayCommand(async _ =>
            {
                // Checked again in the handler as well as in CanExecute. Example: PageIndex 1,
                // PageSize 20, TotalCount 45 gives 40 < 45, so page 2 loads; with TotalCount 40
                // the button is disabled.
                if (((PageIndex + 1) * PageSize) < TotalCount)
                {
                    PageIndex++;
                    await LoadAsync();
                }
            }, _ => IsLoggedIn && IsAuthorized && !IsBusy && ((PageIndex + 1) * PageSize) < TotalCount);

            PrevCommand = new RelayCommand(async _ =>
            {
                if (PageIndex > 0)
                {
                    PageIndex--;
                    await LoadAsync();
                }
            }, _ => IsLoggedIn && IsAuthorized && !IsBusy && PageIndex > 0);

            RefreshCommand = new RelayCommand(async _ => await LoadAsync(), _ => IsLoggedIn && IsAuthorized && !IsBusy);

            // Uses the row passed by a row button, or the selected row when there is none. It
            // writes a summary to the status line and then opens the contract, and a successful
            // open overwrites that summary.
            ViewDetailsCommand = new RelayCommand(p =>
            {
                var row = (p as PaymentRow) ?? SelectedItem;
                if (row is null)
                {
                    StatusMessage = "لم يتم تحديد سجل.";
                    return;
                }

                StatusMessage =
                    $"تفاصيل القسط #{row.Id} — عقد: {row.ContractNumber}، عميل: {row.CustomerName}، مستحق: {row.AmountDue:0.##}، " +
                    $"مدفوع: {row.AmountPaid:0.##}" +
                    (row.DueAt.HasValue ? $", تاريخ الاستحقاق: {row.DueAt:yyyy-MM-dd}" : "") +
                    (row.PaidAt.HasValue ? $", تاريخ السداد: {row.PaidAt:yyyy-MM-dd}" : "") +
                    (!string.IsNullOrWhiteSpace(row.StatusText) ? $", الحالة: {row.StatusText}" : "");

                OpenContractInUi(row);
            }, _ => IsLoggedIn && IsAuthorized && !IsBusy);

            // PayInstallmentAsync checks the row and read-only mode again, because the command may
            // run with a null row.
            PayInstallmentCommand = new RelayCommand(async p =>
            {
                var row = (p as PaymentRow) ?? SelectedItem;
                await PayInstallmentAsync(row);
            }, _ => IsLoggedIn && IsAuthorized && !IsBusy && !IsReadOnlyMode);

            // Starts the first load without awaiting it. LoadAsync catches its own errors, so this
            // call does not fault.
            _ = LoadAsync();
        }

        /// <summary>
        /// Cancelling makes the earlier load's pending SearchAsync end with
        /// OperationCanceledException, which LoadAsync catches without touching the list.
        /// </summary>
        private void CancelOngoing()
        {
            try { _cts?.Cancel(); } catch { }
        }

        /// <summary>
        /// The event may be raised off the UI thread. Dispatcher.Invoke re-enters this method
        /// synchronously on the UI thread before any bound property is changed. Losing access
        /// clears the list, but gaining access does not reload it.
        /// </summary>
        private void AuthService_CurrentUserChanged(AuthContext ctx)
        {
            try
            {
                var disp = System.Windows.Application.Current?.Dispatcher;
                if (disp is not null && !disp.CheckAccess())
                {
                    disp.Invoke(() => AuthService_CurrentUserChanged(ctx));
                    return;
                }

                UpdateAuthState();

                if (!IsLoggedIn || !IsAuthorized)
                {
                    Items.Clear();
                    TotalCount = 0;
                }

                InvalidateCommands();
            }
            catch
            {
            }
        }

        /// <summary>
        /// The checks run in a fixed order and the first match wins. Associate lawyers are denied
        /// before accountant or admin checks run; accountants get read-only access even if they
        /// also hold a lawyer role; admin-like users, team managers and primary lawyers get full
        /// access. Any other logged-in user is denied. Example: roles "accountant" and "Lawyer"
        /// give IsAuthorized true and IsReadOnlyMode true.
        /// </summary>
        private void UpdateAuthState()
        {
            var auth = AuthService.GetCurrentUser();
            IsLoggedIn = auth is not null && auth.UserId > 0;

            if (!IsLoggedIn)
            {
                IsAuthorized = false;
                IsReadOnlyMode = true;
                StatusMessage = "غير مسجّل الدخول. الرجاء تسجيل الدخول لعرض الدفعات.";
                return;
            }

            if (IsAssociateLawyer(auth))
            {
                IsAuthorized = false;
                IsReadOnlyMode = true;
                StatusMessage = "ليست لديك صلاحية لعرض الدفعات.";
                return;
            }

            if (IsAccountant(auth))
            {
                IsAuthorized = true;
                IsReadOnlyMode = true;
                StatusMessage = "";
                return;
            }

            if (IsAdminLike(auth) || IsTeamManager(auth) || IsPrimaryLawyer(auth))
            {
                IsAuthorized = true;
                IsReadOnlyMode = false;
                StatusMessage = "";
                return;
            }

            IsAuthorized = false;
            IsReadOnlyMode = true;
            StatusMessage = "ليست لديك صلاحية لعرض الدفعات.";
        }

        /// <summary>
        /// Public so other views can trigger a reload. Each call cancels the load before it and
        /// takes its own token, so a quick run of searches leaves only the last one to fill Items.
        /// </summary>
        public async Task LoadAsync()
        {
            CancelOngoing();
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;

            try
            {
                IsBusy = true;

                // Captured for the scope decision below. UpdateAuthState reads the current user
                // again on its own.
                var auth = AuthService.GetCurrentUser();
                UpdateAuthState();

                if (!IsLoggedIn)
                {
                    Items.Clear();
                    TotalCount = 0;
                    return;
                }

                if (!IsAuthorized)
                {
                    Items.Clear();
                    TotalCount = 0;
                    return;
                }

                // A short-lived context per load, disposed when the method returns, including on
                // the early returns below.
                using var db = new AppDbContext();
                var service = new PaymentsService(db);

                // Reached only by authorized users who are neither admin-like nor accountants, so
                // in practice team managers and primary lawyers. Their rows are limited to
                // contracts of their own or their team's clients.
                if (RequiresDirectFinancialScope(auth))
                {
                    var allowedContractIds = await GetDirectFinancialContractIdsAsync(db, auth, ct);
                    Items.Clear();

                    if (allowedContractIds.Count == 0)
                    {
                        TotalCount = 0;
                        StatusMessage = "لا توجد بيانات.";
                        return;
                    }

                    // Pulls the service's matches in pages of 200, starting at page 1, and keeps
                    // only rows whose contract is allowed. It stops on an empty page or once
                    // fetchPage * 200 reaches the service's TotalCount. Example: a TotalCount of
                    // 450 reads pages 1 to 3, since 600 >= 450.
                    var filteredRows = new List<PaymentRow>();
                    int fetchPage = 1;
                    while (true)
                    {
                        var fetch = new PaymentsService.PaymentSearchParams(
                            Query: string.IsNullOrWhiteSpace(Query) ? null : Query.Trim(),
                            CustomerId: CustomerId,
                            ContractId: ContractId,
                            DueFrom: null,
                            DueTo: null,
                            Status: (PaymentsService.PaymentStatusFilter?)null,
                            Page: fetchPage,
                            PageSize: 200
                        );

                        var fetched = await service.SearchAsync(fetch, ct);
                        if (fetched.Items.Count == 0)
                        {
                            break;
                        }

                        foreach (var dto in fetched.Items)
                        {
                            if (!allowedContractIds.Contains(dto.ContractId))
                            {
                                continue;
                            }

                            filteredRows.Add(new PaymentRow
                            {
                                Id = dto.Id,
                                ContractNumber = dto.ContractNumber,
                                CustomerName = dto.CustomerName,
                                AmountDue = dto.AmountDue,
                                AmountPaid = dto.AmountPaid,
                                DueAt = dto.DueDate,
                                PaidAt = dto.PaidAt,
                                Notes = dto.Notes,
                                ContractId = dto.ContractId,
                                Status = dto.ComputedStatus,
                                StatusText = StatusToArabic(dto.ComputedStatus)
                            });
                        }

                        if ((fetchPage * 200) >= fetched.TotalCount)
                        {
                            break;
                        }

                        fetchPage++;
                    }

                    // Paging happens here over the filtered list, so the pager's counts match what
                    // this user can see.
                    TotalCount = filteredRows.Count;
                    if (TotalCount > 0 && PageIndex * PageSize >= TotalCount)
                    {
                        PageIndex = (TotalCount - 1) / PageSize;
                    }
                    foreach (var row in filteredRows.Skip(PageIndex * PageSize).Take(PageSize))
                    {
                        Items.Add(row);
                    }

                    StatusMessage = TotalCount == 0 ? "لا توجد بيانات." : $"تم التحميل. {TotalCount} سجل.";
                    return;
                }

                // The unrestricted path lets the service page directly. The service's pages start
                // at 1, hence PageIndex + 1.
                var p = new PaymentsService.PaymentSearchParams(
                    Query: string.IsNullOrWhiteSpace(Query) ? null : Query.Trim(),
                    CustomerId: CustomerId,
                    ContractId: ContractId,
                    DueFrom: null,
                    DueTo: null,
                    Status: (PaymentsService.PaymentStatusFilter?)null,
                    Page: PageIndex + 1,
                    PageSize: PageSize
                );

                var pr = await service.SearchAsync(p, ct);
                if (pr.TotalCount > 0 && PageIndex * PageSize >= pr.TotalCount)
                {
                    PageIndex = (pr.TotalCount - 1) / PageSize;
                    pr = await service.SearchAsync(p with { Page = PageIndex + 1 }, ct);
                }

                // Set before the rows are filled so the pager text updates first. Items is cleared
                // only after the search succeeds.
                TotalCount = pr.TotalCount;

                Items.Clear();

                foreach (var dto in pr.Items)
                {
                    Items.Add(new PaymentRow
                    {
                        Id = dto.Id,
                        ContractNumber = dto.ContractNumber,
                        CustomerName = dto.CustomerName,
                        AmountDue = dto.AmountDue,
                        AmountPaid = dto.AmountPaid,
                        DueAt = dto.DueDate,
                        PaidAt = dto.PaidAt,
                        Notes = dto.Notes,
                        ContractId = dto.ContractId,
                        Status = dto.ComputedStatus,
                        StatusText = StatusToArabic(dto.ComputedStatus)
                    });
                }

                StatusMessage = TotalCount == 0 ? "لا توجد بيانات." : $"تم التحميل. {TotalCount} سجل.";
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // The error box is shown only to users who can still see the view; the list is
                // cleared either way.
                if (IsLoggedIn && IsAuthorized)
                {
                    MessageBox.Show("تعذّر تحميل الدفعات/الأقساط.\n" + ex.Message, "الدفعات", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                Items.Clear();
                TotalCount = 0;
                StatusMessage = "تعذّر التحميل.";
            }
            finally
            {
                // Runs on every exit path, including early returns and cancellation; only the
                // newest load enables the commands again.
                if (_cts?.Token == ct)
                {
                    IsBusy = false;
                }
            }
        }

        /// <summary>
        /// Lets another view show one contract's installments. It clears the customer and text
        /// filters first. A non-positive id removes the contract filter, so 0 lists every contract.
        /// </summary>
        public async Task ApplyContractFilterAsync(int contractId)
        {
            CustomerId = null;
            Query = string.Empty;
            ContractId = contractId > 0 ? contractId : null;
            PageIndex = 0;
            await LoadAsync();
        }

        /// <summary>
        /// Guards run in order: a row is required, read-only users are refused, and a row with
        /// nothing left to pay is refused. Only then are accounts loaded, the picker shown and a
        /// confirmation asked. The receipt always covers the full remaining amount.
        /// </summary>
        private async Task PayInstallmentAsync(PaymentRow? row)
        {
            if (row is null)
            {
                StatusMessage = "لم يتم تحديد قسط للتحصيل.";
                return;
            }

            if (IsReadOnlyMode)
            {
                MessageBox.Show("وضع القراءة فقط: لا يمكن تحصيل الأقساط من هذا المستخدم.", "تحصيل القسط", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Example: AmountDue 1000 and AmountPaid 1000 give AmountRemaining 0, so nothing is
            // collected.
            if (row.AmountRemaining <= 0)
            {
                MessageBox.Show("هذا القسط مسدد بالكامل أو لا يوجد مبلغ متبقٍ لتحصيله.", "تحصيل القسط", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                // Held during the dialogs so no other command runs meanwhile. The LoadAsync call
                // at the end also clears it in its own finally.
                IsBusy = true;

                var accountService = new PaymentAccountsService();
                var accounts = await accountService.GetActiveOptionsAsync();
                if (accounts.Count == 0)
                {
                    MessageBox.Show("لا توجد وسائل دفع نشطة.", "تحصيل القسط", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var picker = new PaymentAccountPickerDialog(accounts, row.AmountRemaining)
                {
                    Owner = System.Windows.Application.Current?.MainWindow
                };

                // Cancelling the picker, or closing it without choosing an account, ends the flow
                // quietly.
                if (picker.ShowDialog() != true || picker.SelectedAccount is null)
                {
                    return;
                }

                var selectedAccount = picker.SelectedAccount;

                var confirm = MessageBox.Show(
                    $"سيتم إنشاء سند قبض بقيمة {row.AmountRemaining.ToString("N2", CultureInfo.CurrentCulture)} ريال سعودي للقسط رقم {row.Id} ضمن العقد {row.ContractNumber}.\n" +
                    $"طريقة السداد: {PaymentMethodExtensions.ToDisplayString(picker.SelectedMethod)}\n" +
                    $"حساب التحصيل: {selectedAccount.Name}\n" +
                    $"هل تريد المتابعة؟",
                    "تحصيل القسط",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (confirm != MessageBoxResult.Yes)
                {
                    return;
                }

                using var db = new AppDbContext();

                // The contract is read from the database instead of trusting the row, because the
                // receipt needs its customer id and number.
                var contract = await db.Contracts.AsNoTracking().FirstOrDefaultAsync(c => c.Id == row.ContractId);
                if (contract is null)
                {
                    MessageBox.Show("تعذّر العثور على العقد المرتبط بهذا القسط.", "تحصيل القسط", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // The customer may be missing; CustomerName is then null in the request.
                var customer = await db.Customers.AsNoTracking().FirstOrDefaultAsync(c => c.Id == contract.CustomerId);

                var finance = new FinanceService(db);
                var req = new FinanceService.CreateReceiptRequest
                {
                    InvoiceNumber = string.IsNullOrWhiteSpace(contract.ContractNumber)
                        ? contract.Id.ToString()
                        : contract.ContractNumber,
                    CustomerId = contract.CustomerId,
                    ContractId = contract.Id,
                    PaymentTransactionId = row.Id,
                    Amount = row.AmountRemaining,
                    Method = picker.SelectedMethod,
                    PaymentAccountId = selectedAccount.Id,
                    PaymentAccountName = selectedAccount.Name,
                    ReceivedAtUtc = DateTime.UtcNow,
                    Notes = $"سداد قسط من الدفعات المجدولة.",
                    CustomerName = customer?.Name,
                    ContractNumber = contract.ContractNumber,
                    InstallmentText = $"القسط #{row.Id}",
                    MethodText = PaymentMethodExtensions.ToDisplayString(picker.SelectedMethod)
                };

                // A permission refusal raised here as UnauthorizedAccessException gets its own
                // message box below; every other failure gets the general one.
                await finance.CreateReceiptAsync(req);

                // Reloading shows the installment's new paid state. The success message is set
                // after the reload so the load's own status text does not replace it.
                await LoadAsync();
                StatusMessage = "تم إنشاء سند قبض وتحديث حالة القسط.";
            }
            catch (UnauthorizedAccessException ex)
            {
                MessageBox.Show("ليست لديك صلاحية لتحصيل هذا القسط.\n" + ex.Message, "تحصيل القسط", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception ex)
            {
                MessageBox.Show("تعذّر تحصيل القسط.\n" + ex.Message, "تحصيل القسط", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Finds the main window, its tab control named MainTabs and the first tab holding a
        /// ContractsTab, then selects that tab and asks it to open the contract. Any missing piece
        /// ends the method quietly, and exceptions are swallowed.
        /// </summary>
        private void OpenContractInUi(PaymentRow row)
        {
            try
            {
                if (row is null || row.ContractId <= 0) return;

                var hostWindow =
                    System.Windows.Application.Current?.MainWindow as MainWindow
                    ?? System.Windows.Application.Current?.Windows?.OfType<MainWindow>()?.FirstOrDefault();

                if (hostWindow is null) return;

                var tabControl = hostWindow.FindName("MainTabs") as System.Windows.Controls.TabControl;
                if (tabControl is null) return;

                ContractsTab? contractsTab = null;
                System.Windows.Controls.TabItem? contractsTabItem = null;

                // A ContractsTab may be the tab's direct content or nested inside it, so the first
                // case is tested directly and the second searched.
                foreach (var obj in tabControl.Items)
                {
                    if (obj is not System.Windows.Controls.TabItem ti) continue;

                    if (ti.Content is ContractsTab ct)
                    {
                        contractsTab = ct;
                        contractsTabItem = ti;
                        break;
                    }

                    if (ti.Content is System.Windows.DependencyObject content)
                    {
                        var nestedContractsTab = FindChild<ContractsTab>(content);
                        if (nestedContractsTab is not null)
                        {
                            contractsTab = nestedContractsTab;
                            contractsTabItem = ti;
                            break;
                        }
                    }
                }

                if (contractsTab is null || contractsTabItem is null) return;

                tabControl.SelectedItem = contractsTabItem;
                contractsTab.OpenContractById(row.ContractId);

                StatusMessage = $"تم فتح العقد #{row.ContractNumber} (Id={row.ContractId}).";
            }
            catch
            {
            }
        }

        /// <summary>
        /// Depth-first search that returns the first TChild found. It walks the visual tree first,
        /// then the logical tree. The logical pass can reach content of tabs that are not selected,
        /// which WPF has not yet added to the visual tree.
        /// </summary>
        private static TChild? FindChild<TChild>(System.Windows.DependencyObject? parent)
            where TChild : System.Windows.DependencyObject
        {
            if (parent is null) return null;

            var count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);

                if (child is TChild tc) return tc;

                var found = FindChild<TChild>(child);
                if (found is not null) return found;
            }

            foreach (var obj in System.Windows.LogicalTreeHelper.GetChildren(parent))
            {
                if (obj is not System.Windows.DependencyObject dobj) continue;

                if (dobj is TChild tc) return tc;

                var found = FindChild<TChild>(dobj);
                if (found is not null) return found;
            }

            return null;
        }

        /// <summary>
        /// Asks WPF to re-evaluate CanExecute for commands listening to
        /// CommandManager.RequerySuggested.
        /// </summary>
        private static void InvalidateCommands()
        {
            try { CommandManager.InvalidateRequerySuggested(); } catch { }
        }

        /// <summary>
        /// Blank text gives null. Otherwise the trimmed text is parsed, and any failure gives null.
        /// Example: "-5" gives -5, while "12a" or a value beyond int range gives null.
        /// </summary>
        private static int? TryParseNullableInt(string? text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;

            return int.TryParse(text.Trim(), out var v) ? v : null;
        }

        /// <summary>
        /// Any status not listed maps to an empty string, which the details summary then leaves
        /// out.
        /// </summary>
        private static string StatusToArabic(PaymentStatus status) => status switch
        {
            PaymentStatus.NotYetDue => "غير مستحقة بعد",
            PaymentStatus.DueToday => "مستحقة اليوم",
            PaymentStatus.Due => "مستحقة",
            PaymentStatus.Overdue => "متأخرة",
            PaymentStatus.PartiallyPaid => "مدفوعة جزئيًا",
            PaymentStatus.Paid => "مدفوعة بالكامل",
            PaymentStatus.Canceled => "ملغاة",
            _ => string.Empty
        };

        private static bool RequiresDirectFinancialScope(AuthContext auth)
        {
            return auth is not null && !IsAdminLike(auth) && !IsAccountant(auth);
        }

        /// <summary>
        /// Returns the ids of contracts whose customer has the user as primary lawyer or creator,
        /// or, for team managers, a team member as primary lawyer. An empty set makes LoadAsync
        /// show no data. Example: manager 7 with team [12, 15] gets contracts of customers whose
        /// primary lawyer is 7, 12 or 15, or who were created by 7.
        /// </summary>
        private static async Task<HashSet<int>> GetDirectFinancialContractIdsAsync(AppDbContext db, AuthContext auth, CancellationToken ct)
        {
            var result = new HashSet<int>();
            if (auth is null || IsAdminLike(auth) || IsAccountant(auth))
            {
                return result;
            }

            int actorUserId = auth.UserId;
            if (actorUserId <= 0) return result;

            // The list stays empty for anyone who is not a team manager, and that makes the team
            // condition in the query false.
            var teamUserIds = IsTeamManager(auth) && auth.MyTeamMemberIds is not null
                ? auth.MyTeamMemberIds.Distinct().ToList()
                : new List<int>();

            var allowedCustomerIds = await db.Customers.AsNoTracking()
                .Where(c =>
                    c.PrimaryLawyerUserId == actorUserId
                    || c.CreatedByUserId == actorUserId
                    || (teamUserIds.Count > 0 && c.PrimaryLawyerUserId.HasValue && teamUserIds.Contains(c.PrimaryLawyerUserId.Value)))
                .Select(c => c.Id)
                .Distinct()
                .ToListAsync(ct);

            if (allowedCustomerIds.Count == 0)
            {
                return result;
            }

            // Two queries: allowed customers first, then their contracts. Returning a HashSet
            // makes the per-row Contains check in LoadAsync cheap.
            var contractIds = await db.Contracts.AsNoTracking()
                .Where(c => allowedCustomerIds.Contains(c.CustomerId))
                .Select(c => c.Id)
                .Distinct()
                .ToListAsync(ct);

            foreach (var id in contractIds)
            {
                result.Add(id);
            }

            return result;
        }

        /// <summary>
        /// True when any admin, system or edit-all flag is set, or when any of several admin role
        /// spellings is present.
        /// </summary>
        private static bool IsAdminLike(AuthContext auth)
        {
            if (auth is null) return false;
            return auth.IsAdmin
                || auth.IsSystem
                || auth.CanEditAll
                || auth.HasRole("Admin")
                || auth.HasRole("admin")
                || auth.HasRole("sysadmin")
                || auth.HasRole("administrator")
                || auth.HasRole("root")
                || auth.HasRole("system-admin")
                || auth.HasRole("AdminRole");
        }

        /// <summary>
        /// Team managers are matched by several role spellings, including plain "Manager".
        /// </summary>
        private static bool IsTeamManager(AuthContext auth)
        {
            if (auth is null) return false;
            return auth.HasRole("Team.Manager")
                || auth.HasRole("team_manager")
                || auth.HasRole("TeamManager")
                || auth.HasRole("team.manager")
                || auth.HasRole("Manager");
        }

        private static bool IsAccountant(AuthContext auth)
        {
            if (auth is null) return false;
            return auth.HasRole("Finance.Accountant")
                || auth.HasRole("accountant")
                || auth.HasRole("Finance.Accountant");
        }

        /// <summary>
        /// Admin-like users are never treated as associates, so an admin who also holds an
        /// associate role keeps full access.
        /// </summary>
        private static bool IsAssociateLawyer(AuthContext auth)
        {
            if (auth is null) return false;
            return !IsAdminLike(auth)
                && (auth.HasRole("Lawyer.Associate")
                    || auth.HasRole("lawyer.associate"));
        }

        /// <summary>
        /// Primary lawyers are matched by plain "Lawyer"/"lawyer" as well as by the
        /// "Lawyer.Primary" spellings.
        /// </summary>
        private static bool IsPrimaryLawyer(AuthContext auth)
        {
            if (auth is null) return false;
            return auth.HasRole("Lawyer.Primary")
                || auth.HasRole("Lawyer")
                || auth.HasRole("lawyer")
                || auth.HasRole("lawyer.primary");
        }

        /// <summary>
        /// One grid row, built from a service result and not changed after creation. ContractId
        /// drives the scope filter, the contract lookup and opening the contract.
        /// </summary>
        public sealed class PaymentRow
        {
            public int Id { get; init; }
            public string ContractNumber { get; init; } = "";
            public string CustomerName { get; init; } = "";
            public decimal AmountDue { get; init; }
            public decimal AmountPaid { get; init; }
            /// <summary>
            /// Clamped at zero, so an overpaid row gives 0 and not a negative amount. Example: due
            /// 500 and paid 650 gives 0.
            /// </summary>
            public decimal AmountRemaining => Math.Max(0, AmountDue - AmountPaid);
            public DateTime? DueAt { get; init; }
            public DateTime? PaidAt { get; init; }
            public string? Notes { get; init; }
            public PaymentStatus Status { get; init; }
            public string StatusText { get; init; } = "";
            public int ContractId { get; init; }
        }
    }
}
