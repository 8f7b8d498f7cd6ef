/*
 * Loads expense vouchers one page at a time through ExpenseVouchersService and maps each one to a
 * flat ExpenseVoucherRow for display. It then filters the rows by posted state in memory and fills
 * the bound Items collection. Every path that changes the view ends in LoadDataAsync: the
 * commands, the posting filter setter, the AutoKey methods and the two AppEvents handlers. They
 * all share _pageIndex, Query and _internalNotesFilter, which must be set before that call. IsBusy
 * makes a load started during another one return at once. Dispose detaches the static event
 * handlers.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using System.Windows.Input;
using IxreNor.Common;
using IxreNor.Services;
using IxreNor.Entities;

namespace IxreNor.ViewModels
{
    /// <summary>
    /// ViewModel لعرض قائمة سندات الصرف
    /// </summary>
    public class ExpenseVouchersListViewModel : BaseViewModel, IDisposable
    {
        private readonly ExpenseVouchersService _expenseService;
        private bool _disposed = false;

        private bool _isBusy;
        private int _totalCount;
        /// <summary>
        /// Page number counted from 1; every load reads it, so callers change it before calling
        /// LoadDataAsync.
        /// </summary>
        private int _pageIndex = 1;
        /// <summary>
        /// Rows per page; the paging properties and the Next check divide or multiply by it, so it
        /// must stay above zero.
        /// </summary>
        private int _pageSize = 50;
        /// <summary>
        /// Set only by the AutoKey methods and cleared by ClearCommand; passed to the service as
        /// internalNotesFilter.
        /// </summary>
        private string _internalNotesFilter = string.Empty;
        private string _query = string.Empty;
        private string _statusMessage = string.Empty;
        /// <summary>
        /// Must equal one of the PostingFilterOptions strings to filter anything; any other value
        /// shows every row, the same as the first option.
        /// </summary>
        private string _selectedPostingFilter = "الكل"; // فلتر حالة الترحيل

        public ObservableCollection<ExpenseVoucherRow> Items { get; set; } = new ObservableCollection<ExpenseVoucherRow>();

        public ExpenseVouchersListViewModel()
        {
            _expenseService = new ExpenseVouchersService();
            
            // إضافة خيارات فلتر الترحيل
            PostingFilterOptions = new ObservableCollection<string>
            {
                "الكل",
                "المُرحّل",
                "غير مُرحّل"
            };
            _selectedPostingFilter = "الكل";

            // تعريف الأوامر
            SearchCommand = new RelayCommand(async _ =>
            {
                // A new search restarts at page 1 so the page offset cannot fall beyond a shorter
                // result.
                _pageIndex = 1;
                await LoadDataAsync();
            });

            ClearCommand = new RelayCommand(async _ =>
            {
                // Query and the notes filter are cleared before SelectedPostingFilter because that
                // setter may start its own load, which must already see the cleared values. That
                // load sets IsBusy before its first await, so the explicit load below usually
                // returns at once.
                Query = string.Empty;
                _internalNotesFilter = string.Empty;
                SelectedPostingFilter = "الكل";
                _pageIndex = 1;
                await LoadDataAsync();
            });

            RefreshCommand = new RelayCommand(async _ => await LoadDataAsync());

            NextCommand = new RelayCommand(async _ =>
            {
                // Example with 50 rows per page and TotalCount 120: page 2 gives 100 < 120, so
                // Next moves to page 3. Page 3 gives 150, so Next is disabled there.
                if ((_pageIndex * _pageSize) < TotalCount)
                {
                    _pageIndex++;
                    await LoadDataAsync();
                }
            }, _ => (_pageIndex * _pageSize) < TotalCount);

            PrevCommand = new RelayCommand(async _ =>
            {
                if (_pageIndex > 1)
                {
                    _pageIndex--;
                    await LoadDataAsync();
                }
            }, _ => _pageIndex > 1);

            // الاشتراك في أحداث إنشاء سند الصرف
            try
            {
                // AppEvents members are static, so these subscriptions keep this view model alive
                // until Dispose removes them. Removing first keeps at most one copy of each
                // handler.
                AppEvents.ExpenseVoucherCreated -= OnExpenseVoucherCreated;
                AppEvents.ExpenseVoucherCreated += OnExpenseVoucherCreated;
                AppEvents.ExpenseVouchersChanged -= OnExpenseVouchersChanged;
                AppEvents.ExpenseVouchersChanged += OnExpenseVouchersChanged;
            }
            catch { }

            // تحميل البيانات عند التهيئة
            _ = LoadDataAsync();
        }

        /// <summary>
        /// Events may be raised off the UI thread. Dispatcher.Invoke runs the reload where the
        /// bound Items can change, and it blocks the raiser until LoadDataAsync reaches its first
        /// await. With no current Application, nothing reloads.
        /// </summary>
        private void OnExpenseVoucherCreated(ExpenseVoucherCreatedEvent evt)
        {
            // تحديث القائمة عند إنشاء سند صرف جديد
            System.Windows.Application.Current?.Dispatcher?.Invoke(() =>
            {
                _pageIndex = 1;
                _ = LoadDataAsync();
            });
        }

        /// <summary>
        /// معالج حدث تغيير في السندات
        /// </summary>
        private void OnExpenseVouchersChanged()
        {
            // Unlike a creation, a general change reloads the current page rather than jumping
            // back to page 1.
            System.Windows.Application.Current?.Dispatcher?.Invoke(() =>
            {
                _ = LoadDataAsync();
            });
        }
        
        /// <summary>
        /// تطبيق فلتر البحث المرتبط بالقيد اليومي استناداً إلى مفتاح التدقيق (AutoKey)
        /// </summary>
        public void ApplyAutoKeyFilter(string autoKey)
        {
            // Null or blank keys leave the current filters and page untouched.
            if (string.IsNullOrWhiteSpace(autoKey)) return;
            try
            {
                var key = autoKey.Trim();
                // The key filters on the internal notes only: the general query stays as it
                // is, because a voucher's number, payee and description never hold the key.
                _internalNotesFilter = key;
                _pageIndex = 1;
                _ = LoadDataAsync();
            }
            catch { /* تجاهل أي خطأ في الفلترة */ }
        }
        
        /// <summary>
        /// واجهة بسيطة متوافقة مع الاستدعاءات السابقة - تستقبل AutoKey للتصفية على الملاحظات الداخلية
        /// </summary>
        public void SetAutoKeyFilter(string autoKey)
        {
            // استدعاء الوظيفة الداخلية
            ApplyAutoKeyFilter(autoKey);
        }

        public void ApplyInternalNotesFilter(string autoKey)
        {
            ApplyAutoKeyFilter(autoKey);
        }
        
        public void Dispose()
        {
            // A second Dispose call does nothing.
            if (_disposed) return;
            _disposed = true;
            try
            {
                AppEvents.ExpenseVoucherCreated -= OnExpenseVoucherCreated;
                AppEvents.ExpenseVouchersChanged -= OnExpenseVouchersChanged;
            }
            catch { }
        }

        // قنوات UI
        public string Query
        {
            get => _query;
            set { _query = value; OnPropertyChanged(nameof(Query)); }
        }

        public bool IsBusy
        {
            get => _isBusy;
            set
            {
                _isBusy = value;
                OnPropertyChanged(nameof(IsBusy));
                // Asks WPF to re-query CanExecute so Next and Prev enable or disable as a load
                // starts and ends.
                CommandManager.InvalidateRequerySuggested();
            }
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set { _statusMessage = value; OnPropertyChanged(nameof(StatusMessage)); }
        }

        public int TotalCount
        {
            get => _totalCount;
            set
            {
                _totalCount = value;
                OnPropertyChanged(nameof(TotalCount));
                // The paging texts derive from TotalCount, so they are refreshed together with it.
                OnPropertyChanged(nameof(DisplayFrom));
                OnPropertyChanged(nameof(DisplayTo));
                OnPropertyChanged(nameof(PageText));
            }
        }

        public string SelectedPostingFilter
        {
            get => _selectedPostingFilter;
            set
            {
                // Reselecting the same option does not reload or reset the page.
                if (_selectedPostingFilter == value) return;
                _selectedPostingFilter = value;
                OnPropertyChanged(nameof(SelectedPostingFilter));
                _pageIndex = 1;
                _ = LoadDataAsync();
            }
        }

        public ObservableCollection<string> PostingFilterOptions { get; }

        /// <summary>
        /// With 50 rows per page on page 2 and TotalCount 120 this gives 51, and DisplayTo gives
        /// min(100, 120) = 100.
        /// </summary>
        public int DisplayFrom => TotalCount == 0 ? 0 : ((_pageIndex - 1) * _pageSize + 1);
        public int DisplayTo => Math.Min(_pageIndex * _pageSize, TotalCount);
        /// <summary>
        /// Ceiling(120 / 50) = 3 gives page 2 of 3. When TotalCount is 0, Math.Max still reports
        /// page 1 of 1.
        /// </summary>
        public string PageText => $"صفحة {_pageIndex} من {Math.Max(1, (int)Math.Ceiling((double)TotalCount / _pageSize))}";
        
        public bool IsLoggedIn => true; // متاح دائماً

        // الأوامر
        public ICommand SearchCommand { get; }
        public ICommand ClearCommand { get; }
        public ICommand RefreshCommand { get; }
        public ICommand NextCommand { get; }
        public ICommand PrevCommand { get; }

        /// <summary>
        /// تحميل البيانات من قاعدة البيانات
        /// </summary>
        public async Task LoadDataAsync()
        {
            // Returns without loading if a load is already running, so a filter or page change
            // made meanwhile is not fetched until the next load.
            if (IsBusy) return;

            try
            {
                IsBusy = true;
                StatusMessage = "جاري تحميل البيانات...";
                // Items are cleared before the fetch, so the list stays empty if the call fails.
                Items.Clear();

                // Every matching voucher is fetched (one page of unlimited size): the posting
                // filter and the paging below run in memory over the whole result, so asking the
                // service for page _pageIndex as well would page twice and leave pages 2+ empty.
                var (vouchers, totalCount) = await _expenseService.GetExpenseVouchersPagedAsync(
                    1,
                    int.MaxValue,
                    searchQuery: Query,
                    internalNotesFilter: _internalNotesFilter
                );

                // Payee falls back from SupplierName to the customer name ("client" if it is not
                // loaded), then the employee name, then "not specified". The method shows the
                // payment account name when present, else PaymentMethod, else cash. A voucher
                // counts as posted if IsPosted is set or Status equals Posted in any letter case.
                var rows = vouchers
                    .Select(v => new ExpenseVoucherRow
                    {
                        Id = v.Id,
                        VoucherNumber = v.VoucherNo ?? "-",
                        SupplierName = v.SupplierName ?? (v.CustomerId != null ? (v.Customer?.Name ?? "عميل") : 
                                      (v.EmployeeId != null ? (v.Employee?.FullName ?? "موظف") : "غير محدد")),
                        ContractNumber = v.LegalCaseId != null ? (v.LegalCase?.CaseNumber ?? "-") : "-",
                        Amount = v.TotalAmount,
                        Method = string.IsNullOrWhiteSpace(v.PaymentAccountName)
                            ? (v.PaymentMethod ?? "نقداً")
                            : v.PaymentAccountName,
                        Date = v.VoucherDate,
                        Notes = v.Description ?? "",
                        IsPosted = v.IsPosted || string.Equals(v.Status, "Posted", StringComparison.OrdinalIgnoreCase)
                    });

                // The posting filter runs here in memory, after the service call, not in the
                // service query.
                var filtered = ApplyPostingFilter(rows).ToList();
                // TotalCount takes the number of filtered rows, not the totalCount the service
                // returned, and it drives paging and the Next check.
                TotalCount = filtered.Count;

                // Example: on page 2 with 50 rows per page, rows 50 to 99 of the filtered list are
                // taken.
                foreach (var r in filtered
                    .Skip((_pageIndex - 1) * _pageSize)
                    .Take(_pageSize))
                {
                    Items.Add(r);
                }

                if (TotalCount == 0)
                {
                    StatusMessage = "لا توجد سندات لعرضها.";
                }
                else
                {
                    StatusMessage = $"تم تحميل {Items.Count} سند (إجمالي {TotalCount}).";
                }

                // These are raised again because _pageIndex may have changed even when TotalCount
                // kept its value.
                OnPropertyChanged(nameof(DisplayFrom));
                OnPropertyChanged(nameof(DisplayTo));
                OnPropertyChanged(nameof(PageText));
                CommandManager.InvalidateRequerySuggested();
            }
            catch (Exception ex)
            {
                // Failures are shown as a status message and never rethrown, which keeps the
                // fire-and-forget callers from losing exceptions.
                StatusMessage = $"حدث خطأ أثناء تحميل البيانات: {ex.Message}";
            }
            finally
            {
                // Always cleared so that later loads are not blocked by the guard.
                IsBusy = false;
            }
        }

        private IEnumerable<ExpenseVoucherRow> ApplyPostingFilter(IEnumerable<ExpenseVoucherRow> rows)
        {
            // A null sequence yields an empty result instead of throwing.
            if (rows == null) return Enumerable.Empty<ExpenseVoucherRow>();

            return SelectedPostingFilter switch
            {
                "المُرحّل" => rows.Where(x => x.IsPosted),
                "غير مُرحّل" => rows.Where(x => !x.IsPosted),
                _ => rows
            };
        }

        // صف سند الصرف كما يعرض في الواجهة
        public class ExpenseVoucherRow
        {
            public int Id { get; set; }
            public string VoucherNumber { get; set; } = string.Empty;
            public string SupplierName { get; set; } = string.Empty;
            public string ContractNumber { get; set; } = string.Empty;
            public decimal Amount { get; set; }
            public string Method { get; set; } = string.Empty;
            public DateTime Date { get; set; }
            public string Notes { get; set; } = string.Empty;
            public bool IsPosted { get; set; }
        }
    }
}
