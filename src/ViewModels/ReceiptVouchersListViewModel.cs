/*
 * Shows receipt vouchers one page at a time for a WPF list view and gates every action on the
 * signed-in user's roles. The constructor subscribes to user changes, computes permissions, builds
 * the paging commands and starts a first load. LoadAsync is the single path to data: it cancels
 * any earlier load, re-checks permissions, asks FinanceService for one page inside a short-lived
 * DbContext, and rebuilds Items as display rows with text fallbacks and times shifted from UTC by
 * three hours. Permission setters, IsBusy and the paging properties raise change notifications
 * that refresh bound text and command enablement. Dispose unsubscribes from AuthService and
 * cancels any pending load.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using IxreNor.Common;
using IxreNor.Entities;
using IxreNor.Infrastructure;
using IxreNor.Infrastructure.Auth;
using IxreNor.Services;

namespace IxreNor.ViewModels
{
    // ViewModel list for ReceiptVouchersListView.
    // Uses FinanceService.SearchReceiptVouchersAsync (paging at DB level).

    public class ReceiptVouchersListViewModel : BaseViewModel, IDisposable
    {
        // ===== Disposed =====
        private bool _disposed;

        // ===== Design Mode =====
        private static readonly bool IsDesignMode =
            DesignerProperties.GetIsInDesignMode(new DependencyObject());

        // ===== Accepted Admin aliases =====
        private static readonly string[] AdminAliases =
        {
            "Admin","admin","sysadmin","administrator","root","system-admin","AdminRole"
        };

        // ===== Permissions =====
        private bool _canViewReceipts;
        private bool _canCreateReceipt;
        private bool _canEditReceipt;
        private bool _canDeleteReceipt;
        private bool _canExportReceipts;
        private bool _isLoggedIn;
        private bool _canExportFinance;

        // ===== Data =====
        private readonly ObservableCollection<ReceiptVoucherRow> _items = new();
        /// <summary>
        /// The same collection instance is exposed for the whole lifetime and is only cleared and
        /// refilled, so a bound list keeps following it.
        /// </summary>
        public ObservableCollection<ReceiptVoucherRow> Items => _items;

        private string _query = "";
        private bool _isBusy;

        /// <summary>
        /// Zero-based page number; DisplayFrom and DisplayTo add one where needed for the text
        /// shown to the user.
        /// </summary>
        private int _pageIndex;
        private int _pageSize = 20;
        private int _totalCount;

        /// <summary>
        /// Holds the token source of the current load; LoadAsync cancels it and replaces it each
        /// time, so only the newest load runs unhindered.
        /// </summary>
        private CancellationTokenSource? _cts;

        public ReceiptVouchersListViewModel()
        {
            // Returns before subscribing to events or building commands, so in the designer the
            // commands stay null and no database call is made.
            if (IsDesignMode)
            {
                // Simple design-only sample data
                _items.Add(new ReceiptVoucherRow
                {
                    Id = 1,
                    ReceiptNumber = "RV-0001",
                    InvoiceNumber = "INV-0001",
                    CustomerName = "عميل تجريبي",
                    ContractNumber = "CT-0001",
                    Amount = 1000,
                    Method = "نقدًا",
                    ReceivedAt = DateTime.Now,
                    Notes = "سند تجريبي للعرض في المصمم فقط"
                });
                TotalCount = 1;
                StatusMessage = "وضع التصميم (Design Mode).";
                return;
            }

            // Subscribe to auth-changes so the ViewModel reacts immediately if permissions change from another module
            try
            {
                // Removing before adding keeps exactly one registration of this handler even if
                // the constructor path subscribes twice.
                AuthService.CurrentUserChanged -= OnCurrentUserChanged;
                AuthService.CurrentUserChanged += OnCurrentUserChanged;
            }
            catch { /* تجاهل لو ما فيه أحداث */ }

            // Evaluate permissions dynamically at runtime
            UpdateAuthState();

            // ===== Commands =====
            SearchCommand = new RelayCommand(async _ =>
            {
                // A new search can change the total, so paging restarts at the first page before
                // loading.
                PageIndex = 0;
                await LoadAsync();
            },
            _ => IsLoggedIn && CanViewReceipts && !IsBusy);

            ClearCommand = new RelayCommand(async _ =>
            {
                // Clear empties the filter, returns to the first page and reloads the full list.
                Query = "";
                PageIndex = 0;
                await LoadAsync();
            },
            _ => IsLoggedIn && CanViewReceipts && !IsBusy);

            NextCommand = new RelayCommand(async _ =>
            {
                // Moves forward only while rows remain beyond this page: with PageIndex 1,
                // PageSize 20 and TotalCount 45, 2*20=40 is less than 45, so page 2 loads rows
                // 41–45; with TotalCount 40 the test fails and nothing happens.
                if ((PageIndex + 1) * PageSize < TotalCount)
                {
                    PageIndex++;
                    await LoadAsync();
                }
            },
            _ => IsLoggedIn && CanViewReceipts && !IsBusy &&
                 (PageIndex + 1) * PageSize < TotalCount);

            // Stops at the first page; the same test in CanExecute disables the button there.
            PrevCommand = new RelayCommand(async _ =>
            {
                if (PageIndex > 0)
                {
                    PageIndex--;
                    await LoadAsync();
                }
            },
            _ => IsLoggedIn && CanViewReceipts && !IsBusy &&
                 PageIndex > 0);

            // Reloads the current page with the current query, for example after data changed
            // elsewhere.
            RefreshCommand = new RelayCommand(async _ =>
            {
                await LoadAsync();
            },
            _ => IsLoggedIn && CanViewReceipts && !IsBusy);

            // Initial UI message based on auth state
            if (!IsLoggedIn)
            {
                // UpdateAuthState has already written a message when no user is signed in, so this
                // only fills the text if it is still empty.
                if (string.IsNullOrWhiteSpace(StatusMessage))
                    StatusMessage = "غير مسجّل الدخول. الرجاء تسجيل الدخول لعرض سندات القبض.";
            }
            else if (!CanViewReceipts)
            {
                if (string.IsNullOrWhiteSpace(StatusMessage))
                    StatusMessage = "لا تملك صلاحية عرض سندات القبض.";
            }
            else
            {
                StatusMessage = "اضغط (بحث) لعرض سندات القبض.";
            }

            // Start loading (will early-return if permissions are missing)
            _ = LoadAsync();
        }

        /// <summary>
        /// The event may be raised off the UI thread, so all work is posted to the dispatcher; the
        /// context argument is ignored and the user is re-read from AuthService.
        /// </summary>
        private void OnCurrentUserChanged(AuthContext? ctx)
        {
            try
            {
                Application.Current?.Dispatcher?.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        UpdateAuthState();
                        // IsAuthorized and IsReadOnlyMode are computed from other properties and
                        // have no setters, so their changes must be announced here by hand.
                        OnPropertyChanged(nameof(IsAuthorized));
                        OnPropertyChanged(nameof(IsReadOnlyMode));

                        // Clear data if permission was removed while showing the screen
                        if (!IsLoggedIn || !CanViewReceipts)
                        {
                            // When view rights are lost, any running load is cancelled and the
                            // visible rows and count are wiped so no data stays on screen.
                            CancelOngoing();
                            _items.Clear();
                            TotalCount = 0;
                        }
                        else
                        {
                            _ = LoadAsync();
                        }
                    }
                    catch { /* تجاهل */ }
                }));
            }
            catch { }
        }

        /// <summary>
        /// Used only when the service supplies no method text; an enum value without a mapping
        /// falls back to its enum name.
        /// </summary>
        private static string MapMethodToArabic(PaymentMethod method) => method switch
        {
            PaymentMethod.Cash         => "نقدًا",
            PaymentMethod.BankTransfer => "تحويل بنكي",
            PaymentMethod.POS          => "نقطة بيع",
            PaymentMethod.Check        => "شيك",
            PaymentMethod.EWallet      => "محفظة إلكترونية",
            _                          => method.ToString()
        };

        /// <summary>
        /// Cancelling a source that has already been cancelled or disposed must not break the
        /// caller, so any exception is swallowed.
        /// </summary>
        private void CancelOngoing()
        {
            try { _cts?.Cancel(); } catch { /* تجاهل */ }
        }

        /// <summary>
        /// Opens a fresh DbContext per page request and disposes it when the search finishes; a
        /// blank or whitespace query is sent as null so the service applies no filter, and other
        /// text is trimmed.
        /// </summary>
        private async Task<FinanceService.ReceiptVouchersSearchResult> QueryPageAsync(
            int pageIndex, int pageSize, string? query, CancellationToken ct)
        {
            using var db = AppDbContextFactory.CreateDbContext();
            var finance = new FinanceService(db);

            var req = new FinanceService.ReceiptVouchersSearchRequest
            {
                Query     = string.IsNullOrWhiteSpace(query) ? null : query.Trim(),
                PageIndex = pageIndex,
                PageSize  = pageSize
            };

            return await finance.SearchReceiptVouchersAsync(req, ct);
        }

        // ======== Role checks ========
        private static bool IsAdminLike(AuthContext? auth)
        {
            // Flag checks come first; the alias scan below catches role names such as "ADMIN" or
            // "Root", because each comparison ignores case.
            if (auth is null) return false;
            if (auth.IsAdmin || auth.IsSystem || auth.CanEditAll || auth.HasRole("Admin")) return true;

            return auth.Roles
                      .Any(r => !string.IsNullOrWhiteSpace(r) &&
                                AdminAliases.Any(a => string.Equals(r, a, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// A user counts as an accountant when any of these role names matches through HasRole.
        /// </summary>
        private static bool IsAccountant(AuthContext? auth)
            => auth != null &&
               (auth.HasRole("Finance.Accountant") ||
                auth.HasRole("accountant") ||
                auth.HasRole("Accountant") ||
                auth.HasRole("Finance.Accountant") ||
                auth.HasRole("finance") ||
                auth.HasRole("Finance") ||
                auth.HasRole("accounting"));

        /// <summary>
        /// A user counts as a team manager when any of these role names matches, including the
        /// plain "Manager".
        /// </summary>
        private static bool IsTeamManager(AuthContext? auth)
            => auth != null &&
               (auth.HasRole("Team.Manager") ||
                auth.HasRole("team_manager") ||
                auth.HasRole("TeamManager") ||
                auth.HasRole("Team.Manager") ||
                auth.HasRole("Manager"));

        /// <summary>
        /// An admin-like user is never treated as an associate, even if a role name contains the
        /// associate marker.
        /// </summary>
        private static bool IsAssociateLawyer(AuthContext? auth)
        {
            if (auth is null) return false;
            if (IsAdminLike(auth)) return false;

            if (auth.HasRole("Lawyer.Associate") || auth.HasRole("lawyer.associate"))
                return true;

            // Substring matching means a role such as "Senior-Associate" also counts; the second
            // test looks for the Arabic marker text with ordinal comparison.
            return auth.Roles.Any(r =>
                !string.IsNullOrWhiteSpace(r) &&
                (r.IndexOf("associate", StringComparison.OrdinalIgnoreCase) >= 0
                 || r.Contains("مساعد", StringComparison.Ordinal)));
        }

        /// <summary>
        /// Primary lawyer means the IsLawyer flag is set and the associate test fails, so an
        /// associate lawyer never counts as primary.
        /// </summary>
        private static bool IsPrimaryLawyer(AuthContext? auth)
            => auth != null && auth.IsLawyer && !IsAssociateLawyer(auth);

        /// <summary>
        /// Order decides the result: the associate exclusion comes before the accountant and
        /// manager checks, so a user holding both an accountant role and an "associate" role is
        /// denied, while an admin-like user is allowed before the exclusion is reached.
        /// </summary>
        private static bool ComputeCanViewReceipts(AuthContext? auth)
        {
            if (auth is null) return false;

            if (IsAdminLike(auth))   return true;
            if (IsAssociateLawyer(auth)) return false;
            if (IsAccountant(auth))      return true;
            if (IsTeamManager(auth))     return true;
            if (IsPrimaryLawyer(auth))   return true;

            return false;
        }

        /// <summary>
        /// Same ladder and outcome as viewing; kept separate so create rights can diverge from view
        /// rights.
        /// </summary>
        private static bool ComputeCanCreateReceipt(AuthContext? auth)
        {
            if (auth is null) return false;

            if (IsAdminLike(auth))     return true;
            if (IsAssociateLawyer(auth)) return false;
            if (IsAccountant(auth))      return true;
            if (IsTeamManager(auth))     return true;
            if (IsPrimaryLawyer(auth))   return true;

            return false;
        }

        /// <summary>
        /// The team-manager check returns false before the primary-lawyer check runs, so a team
        /// manager who is also a lawyer cannot edit, while a plain primary lawyer can.
        /// </summary>
        private static bool ComputeCanEditReceipt(AuthContext? auth)
        {
            if (auth is null) return false;

            if (IsAdminLike(auth))      return true;
            if (IsAssociateLawyer(auth)) return false;
            if (IsAccountant(auth))      return true;
            if (IsTeamManager(auth))     return false;   // keep read-only for team manager
            if (IsPrimaryLawyer(auth))   return true;

            return false;
        }

        /// <summary>
        /// Deletion is limited to admin-like users; every other role gets false.
        /// </summary>
        private static bool ComputeCanDeleteReceipt(AuthContext? auth)
        {
            if (auth is null) return false;

            return IsAdminLike(auth);
        }

        /// <summary>
        /// Export follows view rights; the associate test here repeats the exclusion already
        /// applied inside ComputeCanViewReceipts.
        /// </summary>
        private static bool ComputeCanExportReceipts(AuthContext? auth)
        {
            if (auth is null) return false;

            // Anyone who can view receipts can export, except associate lawyers.
            if (!ComputeCanViewReceipts(auth))     return false;
            if (IsAssociateLawyer(auth))           return false;

            return true;
        }

        /// <summary>
        /// Re-reads the current user on every call; the constructor, the user-change handler and
        /// each load rely on this to keep every flag in step.
        /// </summary>
        private void UpdateAuthState()
        {
            var auth = AuthService.GetCurrentUser();
            if (auth is null)
            {
                IsLoggedIn        = false;
                CanViewReceipts   = false;
                CanCreateReceipt  = false;
                CanEditReceipt    = false;
                CanDeleteReceipt  = false;
                CanExportReceipts = false;
                CanExportFinance  = false;
                StatusMessage = "غير مسجّل الدخول. الرجاء تسجيل الدخول لعرض سندات القبض.";
                return;
            }

            // Every permission is gated on canView, so a user who cannot view gets no other right
            // even if a single Compute method would allow it.
            var canView = ComputeCanViewReceipts(auth);
            CanViewReceipts   = canView;
            CanCreateReceipt  = canView && ComputeCanCreateReceipt(auth);
            CanEditReceipt    = canView && ComputeCanEditReceipt(auth);
            CanDeleteReceipt  = canView && ComputeCanDeleteReceipt(auth);
            CanExportReceipts = canView && ComputeCanExportReceipts(auth);
            // Finance export is the same flag as receipt export.
            CanExportFinance  = CanExportReceipts;
            // IsLoggedIn mirrors view rights here, so a signed-in user without view rights reports
            // false and the command guards disable everything.
            IsLoggedIn        = canView;

            // Losing view rights wipes the list at once rather than waiting for the next load.
            if (!canView)
            {
                StatusMessage = "لا تملك صلاحية الوصول إلى سندات القبض.";
                _items.Clear();
                TotalCount = 0;
            }
        }

        // ========== Properties ==========

        public bool CanViewReceipts
        {
            get => _canViewReceipts;
            // Each permission setter skips equal values to avoid extra notifications, then asks
            // WPF to re-query CanExecute so buttons follow the new rights.
            private set
            {
                if (_canViewReceipts == value) return;
                _canViewReceipts = value;
                OnPropertyChanged();
                InvalidateCommands();
            }
        }

        public bool CanCreateReceipt
        {
            get => _canCreateReceipt;
            private set
            {
                if (_canCreateReceipt == value) return;
                _canCreateReceipt = value;
                OnPropertyChanged();
                InvalidateCommands();
            }
        }

        public bool CanEditReceipt
        {
            get => _canEditReceipt;
            private set
            {
                if (_canEditReceipt == value) return;
                _canEditReceipt = value;
                OnPropertyChanged();
                InvalidateCommands();
            }
        }

        public bool CanDeleteReceipt
        {
            get => _canDeleteReceipt;
            private set
            {
                if (_canDeleteReceipt == value) return;
                _canDeleteReceipt = value;
                OnPropertyChanged();
                InvalidateCommands();
            }
        }

        public bool CanExportReceipts
        {
            get => _canExportReceipts;
            private set
            {
                if (_canExportReceipts == value) return;
                _canExportReceipts = value;
                OnPropertyChanged();
                InvalidateCommands();
            }
        }

        public bool IsLoggedIn
        {
            get => _isLoggedIn;
            private set
            {
                if (_isLoggedIn == value) return;
                _isLoggedIn = value;
                OnPropertyChanged();
                InvalidateCommands();
            }
        }

        public bool CanExportFinance
        {
            get => _canExportFinance;
            private set
            {
                if (_canExportFinance == value) return;
                _canExportFinance = value;
                OnPropertyChanged();
                InvalidateCommands();
            }
        }

        /// <summary>
        /// Both are derived and raise no notifications of their own; OnCurrentUserChanged raises
        /// them explicitly.
        /// </summary>
        public bool IsAuthorized => CanViewReceipts;
        public bool IsReadOnlyMode => !CanCreateReceipt;

        private string _statusMessage = "";
        public string StatusMessage
        {
            get => _statusMessage;
            private set
            {
                if (_statusMessage == value) return;
                _statusMessage = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Part of every command's CanExecute, so flipping it both starts and ends the window in
        /// which buttons are disabled during a load.
        /// </summary>
        public bool IsBusy
        {
            get => _isBusy;
            set
            {
                if (_isBusy == value) return;
                _isBusy = value;
                OnPropertyChanged();
                InvalidateCommands();
            }
        }

        /// <summary>
        /// DisplayFrom, DisplayTo and PageText depend on the page number, so each is re-announced
        /// whenever it changes.
        /// </summary>
        public int PageIndex
        {
            get => _pageIndex;
            private set
            {
                if (_pageIndex == value) return;
                _pageIndex = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(DisplayFrom));
                OnPropertyChanged(nameof(DisplayTo));
                OnPropertyChanged(nameof(PageText));
            }
        }

        public int PageSize
        {
            get => _pageSize;
            private set
            {
                if (_pageSize == value) return;
                _pageSize = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(DisplayFrom));
                OnPropertyChanged(nameof(DisplayTo));
                OnPropertyChanged(nameof(PageText));
            }
        }

        /// <summary>
        /// Public setter; also re-announces the derived paging text, but only when the value
        /// actually changes.
        /// </summary>
        public int TotalCount
        {
            get => _totalCount;
            set
            {
                if (_totalCount == value) return;
                _totalCount = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(DisplayFrom));
                OnPropertyChanged(nameof(DisplayTo));
                OnPropertyChanged(nameof(PageText));
            }
        }

        // Display state text
        public int DisplayFrom
        {
            // With PageIndex 2, PageSize 20 and TotalCount 45 this gives 41; an empty result shows
            // 0 instead of 1.
            get => TotalCount == 0 ? 0 : (PageIndex * PageSize) + 1;
            set { }
        }

        public int DisplayTo
        {
            // Capped by the total, so the same example shows 45 instead of 60; with TotalCount 0
            // it is 0.
            get => Math.Min((PageIndex + 1) * PageSize, TotalCount);
            set { }
        }

        /// <summary>
        /// Built from the two bounds and the total, for example 41–45 of 45.
        /// </summary>
        public string PageText => $"إظهار {DisplayFrom}–{DisplayTo} من {TotalCount}";

        // ========== Commands ==========

        public ICommand SearchCommand { get; }
        public ICommand ClearCommand { get; }
        public ICommand NextCommand { get; }
        public ICommand PrevCommand { get; }
        public ICommand RefreshCommand { get; }

        // ========== Queries / filters ==========

        public string Query
        {
            get => _query;
            set
            {
                // Changing the text does not reload; the user must run Search, Clear or Refresh.
                if (_query != value)
                {
                    _query = value;
                    OnPropertyChanged();
                }
            }
        }

        // ========== Data loading ==========

        private async Task LoadAsync()
        {
            // Cancelling first makes an older request end with OperationCanceledException, which
            // is caught below without a message.
            CancelOngoing();
            var cts = new CancellationTokenSource();
            _cts = cts;
            var ct = cts.Token;

            try
            {
                IsBusy = true;
                // Permissions are re-evaluated on every load, so a revoked user is stopped even if
                // no change event arrived.
                UpdateAuthState();

                // Enforce ViewModel-level view permission
                if (!IsLoggedIn || !CanViewReceipts)
                {
                    _items.Clear();
                    TotalCount = 0;
                    return;
                }

                StatusMessage = "جارِ التحميل...";

                // Uses the current PageIndex, PageSize and Query at call time; the token lets a
                // newer load abandon this one.
                var result = await QueryPageAsync(PageIndex, PageSize, Query, ct);
                if (result.TotalCount > 0 && PageIndex * PageSize >= result.TotalCount)
                {
                    PageIndex = (result.TotalCount - 1) / PageSize;
                    result = await QueryPageAsync(PageIndex, PageSize, Query, ct);
                }

                TotalCount = result.TotalCount;

                _items.Clear();
                foreach (var row in result.Items)
                {
                    // Method text supplied by the service wins; only when it is blank is the enum
                    // mapped to an Arabic label.
                    var txt = (row.MethodText ?? string.Empty).Trim();

                    // Blank contract numbers and blank payment accounts get placeholder text, so
                    // the grid never shows empty cells for them.
                    _items.Add(new ReceiptVoucherRow
                    {
                        Id            = row.Id,
                        ReceiptNumber = row.ReceiptNumber,
                        InvoiceNumber = row.InvoiceNumber,
                        CustomerName  = row.CustomerName,
                        ContractNumber = string.IsNullOrWhiteSpace(row.ContractNumber)
                            ? "بدون عقد"
                            : row.ContractNumber,
                        Amount = row.Amount,
                        Method = string.IsNullOrWhiteSpace(txt)
                            ? MapMethodToArabic(row.Method)
                            : txt,
                        PaymentAccount = string.IsNullOrWhiteSpace(row.PaymentAccountName)
                            ? "—"
                            : row.PaymentAccountName,
                        ReceivedAt = ToKsaFromStoredUtc(row.ReceivedAt),
                        Notes      = row.Notes
                    });
                }

                // The message reports the full match count, not the number of rows on this page.
                if (TotalCount == 0)
                    StatusMessage = "لا توجد بيانات.";
                else
                    StatusMessage = $"تم التحميل. {TotalCount} سجل.";

                // Raised again because the TotalCount setter stays silent when the new total
                // equals the old one, yet the page may have changed.
                OnPropertyChanged(nameof(DisplayFrom));
                OnPropertyChanged(nameof(DisplayTo));
                OnPropertyChanged(nameof(PageText));
            }
            catch (OperationCanceledException) { /* ignored */ }
            catch (Exception ex)
            {
                // The error dialog appears only while the user may still view; the status text and
                // the cleared list apply in every case.
                if (IsLoggedIn && CanViewReceipts)
                {
                    MessageBox.Show("تعذّر تحميل سندات القبض.\n" + ex.Message,
                        "سندات القبض", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                StatusMessage = "تعذّر التحميل: " + ex.Message;
                _items.Clear();
                TotalCount = 0;
            }
            finally
            {
                // Runs on success, failure, cancellation and the early permission return alike,
                // re-enabling the commands unless a newer load has taken over.
                if (ReferenceEquals(_cts, cts))
                    IsBusy = false;
            }
        }

        /// <summary>
        /// Asks CommandManager to raise RequerySuggested so bound commands re-evaluate; any
        /// exception is ignored.
        /// </summary>
        private static void InvalidateCommands()
        {
            try { CommandManager.InvalidateRequerySuggested(); } catch { /* تجاهل */ }
        }

        /// <summary>Call from the view when data may have changed (e.g. after add); reloads from page 1.
        /// Scheduled on the UI dispatcher.</summary>
        public void ReloadFromFirstPage()
        {
            try
            {
                // Posted to the dispatcher so callers on any thread can trigger it; the disposed
                // check inside stops a reload queued just before Dispose.
                Application.Current?.Dispatcher?.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        if (_disposed) return;
                        PageIndex = 0;
                        _ = LoadAsync();
                    }
                    catch { /* تجاهل */ }
                }));
            }
            catch { }
        }

        // تحويل الوقت المخزّن بتوقيت UTC إلى توقيت السعودية (+3 ساعات) للعرض.
        private static DateTime ToKsaFromStoredUtc(DateTime value)
        {
            // The default value is returned unchanged, so an unset date is not shifted by three
            // hours.
            if (value == default) return value;

            // Local values are converted to UTC, and Unspecified values are assumed to be UTC
            // already, which is how stored times arrive.
            var utc = value.Kind == DateTimeKind.Utc ? value :
                      value.Kind == DateTimeKind.Local ? value.ToUniversalTime() :
                      DateTime.SpecifyKind(value, DateTimeKind.Utc);
            // Adds a fixed three hours with no daylight rule, for example 21:30 UTC becomes 00:30
            // the next day; the result is marked Unspecified because it is no longer UTC.
            return DateTime.SpecifyKind(utc.AddHours(3), DateTimeKind.Unspecified);
        }

        // ===== DISPOSE: unsubscribe + cancel pending loads =====
        public void Dispose()
        {
            // Repeat calls do nothing, so the view may call Dispose more than once.
            if (_disposed) return;
            _disposed = true;

            // Unsubscribing is essential because AuthService would otherwise keep this instance
            // reachable and keep sending it user changes.
            try { AuthService.CurrentUserChanged -= OnCurrentUserChanged; } catch { }

            try
            {
                CancelOngoing();
                // Cancels the pending load before disposing its source, and clears the field so
                // later cancels have nothing to act on.
                _cts?.Dispose();
                _cts = null;
            }
            catch { }
        }

        // ===== Row model =====

        public class ReceiptVoucherRow
        {
            /// <summary>
            /// Flat display model that LoadAsync fills from each search result row, with fallbacks
            /// and time conversion already applied.
            /// </summary>
            public int Id { get; set; }
            public string ReceiptNumber { get; set; } = "";
            public string InvoiceNumber { get; set; } = "";
            public string CustomerName { get; set; } = "";
            public string ContractNumber { get; set; } = "";
            public decimal Amount { get; set; }
            public string Method { get; set; } = "";  // Arabic text for display
            /// <summary>
            /// Read-only alias that returns Method.
            /// </summary>
            public string MethodText => Method;
            public string PaymentAccount { get; set; } = "";
            public DateTime ReceivedAt { get; set; }
            public string? Notes { get; set; }
        }
    }
}
