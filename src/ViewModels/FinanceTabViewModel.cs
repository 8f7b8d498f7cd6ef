/*
 * Backs the finance tab: it holds the analytics and activity periods, the totals and counts with
 * their formatted texts, a receipt entry form, and a searchable payment method list. Totals and
 * counts have private setters, and each setter also raises change for the text property built from
 * it. The two refresh commands run the loaders, and the busy flags drive whether those commands
 * can execute. Permissions are not stored: they are worked out from the current user on every
 * read. A subscription to AuthService.CurrentUserChanged re-raises them and swaps in a fresh
 * ExpenseVouchersTabVM.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using Microsoft.Data.SqlClient;
using IxreNor.Entities;   // للوصول إلى DbContext + Entities
using IxreNor.Infrastructure.Auth;
using IxreNor.Services;
using IxreNor.ViewModels;
using IxreNor.Common;
using IxreNor.Helpers;

namespace IxreNor.ViewModels
{
    public partial class FinanceTabViewModel : BaseViewModel, IDisposable
    {
        private bool _disposed;
        private decimal _financeTotalRevenue;
        private decimal _financeTotalExpenses;
        private decimal _financeNetProfit;
        private int _financeRevenueCount;
        private int _financeExpenseCount;
        private bool _isFinanceAnalyticsBusy;
        private int _newCustomersCount;
        private int _newCasesCount;
        private int _completedCasesCount;
        private int _newContractsCount;
        private decimal _averageRevenuePerNewCustomer;
        private bool _isActivityStatsBusy;
        private bool _isPaymentMethodDropDownOpen;
        private PaymentMethod _selectedPaymentMethod;
        private string? _expenseType;
        private string? _query;
        private string _displayFrom;
        private string _displayTo;
        private int _totalCount;
        private string _pageText;
        private bool _isBusy;
        private string? _customerIdText;
        private string? _contractIdText;
        /// <summary>
        /// The default analytics period runs from the first day of the current year up to today.
        /// Both ends are taken once, when the instance is built, so a view model kept open past
        /// midnight keeps the old end date until it is changed.
        /// </summary>
        private DateTime? _financeAnalyticsFromDate = new DateTime(DateTime.Today.Year, 1, 1);
        private DateTime? _financeAnalyticsToDate = DateTime.Today;
        private string _financeAnalyticsStatusMessage = string.Empty;
        /// <summary>
        /// The activity period has the same defaults but is held apart from the finance period, so
        /// the two date pickers can differ.
        /// </summary>
        private DateTime? _activityStatsFromDate = new DateTime(DateTime.Today.Year, 1, 1);
        private DateTime? _activityStatsToDate = DateTime.Today;
        private string _activityStatsStatusMessage = string.Empty;
        /// <summary>
        /// Starts with the same fallback label that the ActivityOfficeName setter uses for blank
        /// input, so ActivityStatsTitle reads the same before and after an empty office name is
        /// loaded.
        /// </summary>
        private string _activityOfficeName = "المكتب";

        public string Title => "المالية";

        // جزء إدارة سندات الصرف
        public ExpenseVouchersTabViewModel ExpenseVouchersTabVM { get; private set; }

        /// <summary>
        /// These collections are get-only, so bindings keep one instance for the life of the view
        /// model; new data has to be cleared and added into them rather than assigned.
        /// </summary>
        public ObservableCollection<FinanceChartItem> FinanceChartItems { get; } = new ObservableCollection<FinanceChartItem>();
        public ObservableCollection<FinanceRankingItem> TopRevenueItems { get; } = new ObservableCollection<FinanceRankingItem>();
        public ObservableCollection<FinanceRankingItem> TopExpenseItems { get; } = new ObservableCollection<FinanceRankingItem>();
        public ObservableCollection<ActivityChartItem> ActivityChartItems { get; } = new ObservableCollection<ActivityChartItem>();
        public ObservableCollection<CaseStatusSummaryItem> CaseStatusSummaryItems { get; } = new ObservableCollection<CaseStatusSummaryItem>();

        // ===== Permissions =====
        public bool CanViewFinance => ComputeCanView(AuthService.GetCurrentUser() ?? AuthContext.Current);
        public bool CanCreateReceipt => ComputeCanCreateReceipt(AuthService.GetCurrentUser() ?? AuthContext.Current);
        public bool CanCreateExpense => ComputeCanCreateExpense(AuthService.GetCurrentUser() ?? AuthContext.Current);
        public bool CanEditFinance => ComputeCanEditFinance(AuthService.GetCurrentUser() ?? AuthContext.Current);
        public bool CanExportFinance => ComputeCanExportFinance(AuthService.GetCurrentUser() ?? AuthContext.Current);
        public bool CanViewFinanceReports => ComputeCanViewFinanceReports(AuthService.GetCurrentUser() ?? AuthContext.Current);
        /// <summary>
        /// IsAuthorized, IsReadOnlyMode and StatusMessage are built from CanViewFinance and
        /// CanCreateReceipt, so any code that raises the base permissions must also raise these
        /// three, as OnCurrentUserChanged does.
        /// </summary>
        public bool IsAuthorized => CanViewFinance;
        public bool IsReadOnlyMode => !CanCreateReceipt;
        public string StatusMessage => CanViewFinance ? string.Empty : "لا تملك صلاحية الوصول إلى تبويب المالية.";

        /// <summary>
        /// The setter also raises FinanceAnalyticsPeriodText because that text is built from this
        /// date. No check keeps the start before the end.
        /// </summary>
        public DateTime? FinanceAnalyticsFromDate
        {
            get => _financeAnalyticsFromDate;
            set
            {
                if (_financeAnalyticsFromDate == value)
                    return;

                _financeAnalyticsFromDate = value;
                OnPropertyChanged(nameof(FinanceAnalyticsFromDate));
                OnPropertyChanged(nameof(FinanceAnalyticsPeriodText));
            }
        }

        public DateTime? FinanceAnalyticsToDate
        {
            get => _financeAnalyticsToDate;
            set
            {
                if (_financeAnalyticsToDate == value)
                    return;

                _financeAnalyticsToDate = value;
                OnPropertyChanged(nameof(FinanceAnalyticsToDate));
                OnPropertyChanged(nameof(FinanceAnalyticsPeriodText));
            }
        }

        /// <summary>
        /// The private setter limits updates to this class. The equality guard skips a notification
        /// when a reload yields the same total, and the second notification keeps the bound
        /// formatted text in step.
        /// </summary>
        public decimal FinanceTotalRevenue
        {
            get => _financeTotalRevenue;
            private set
            {
                if (_financeTotalRevenue == value)
                    return;

                _financeTotalRevenue = value;
                OnPropertyChanged(nameof(FinanceTotalRevenue));
                OnPropertyChanged(nameof(FinanceTotalRevenueText));
            }
        }

        public decimal FinanceTotalExpenses
        {
            get => _financeTotalExpenses;
            private set
            {
                if (_financeTotalExpenses == value)
                    return;

                _financeTotalExpenses = value;
                OnPropertyChanged(nameof(FinanceTotalExpenses));
                OnPropertyChanged(nameof(FinanceTotalExpensesText));
            }
        }

        /// <summary>
        /// Net profit drives three bound values: the number, its formatted text and the
        /// profit-or-loss label, which can flip when the sign changes.
        /// </summary>
        public decimal FinanceNetProfit
        {
            get => _financeNetProfit;
            private set
            {
                if (_financeNetProfit == value)
                    return;

                _financeNetProfit = value;
                OnPropertyChanged(nameof(FinanceNetProfit));
                OnPropertyChanged(nameof(FinanceNetProfitText));
                OnPropertyChanged(nameof(FinanceNetProfitLabel));
            }
        }

        /// <summary>
        /// Both the revenue and expense counts feed FinanceOperationsText, so each setter raises
        /// it.
        /// </summary>
        public int FinanceRevenueCount
        {
            get => _financeRevenueCount;
            private set
            {
                if (_financeRevenueCount == value)
                    return;

                _financeRevenueCount = value;
                OnPropertyChanged(nameof(FinanceRevenueCount));
                OnPropertyChanged(nameof(FinanceOperationsText));
            }
        }

        public int FinanceExpenseCount
        {
            get => _financeExpenseCount;
            private set
            {
                if (_financeExpenseCount == value)
                    return;

                _financeExpenseCount = value;
                OnPropertyChanged(nameof(FinanceExpenseCount));
                OnPropertyChanged(nameof(FinanceOperationsText));
            }
        }

        /// <summary>
        /// CommandManager.InvalidateRequerySuggested makes WPF ask CanExecute again at once.
        /// RefreshFinanceAnalyticsCommand therefore greys out as soon as the flag turns on and
        /// comes back when it turns off, without waiting for user input.
        /// </summary>
        public bool IsFinanceAnalyticsBusy
        {
            get => _isFinanceAnalyticsBusy;
            private set
            {
                if (_isFinanceAnalyticsBusy == value)
                    return;

                _isFinanceAnalyticsBusy = value;
                OnPropertyChanged(nameof(IsFinanceAnalyticsBusy));
                CommandManager.InvalidateRequerySuggested();
            }
        }

        public string FinanceAnalyticsStatusMessage
        {
            get => _financeAnalyticsStatusMessage;
            private set
            {
                if (_financeAnalyticsStatusMessage == value)
                    return;

                _financeAnalyticsStatusMessage = value;
                OnPropertyChanged(nameof(FinanceAnalyticsStatusMessage));
            }
        }

        /// <summary>
        /// All money texts go through FormatMoney, so one change there changes every amount shown
        /// on the tab.
        /// </summary>
        public string FinanceTotalRevenueText => FormatMoney(FinanceTotalRevenue);
        public string FinanceTotalExpensesText => FormatMoney(FinanceTotalExpenses);
        public string FinanceNetProfitText => FormatMoney(FinanceNetProfit);
        /// <summary>
        /// Zero counts as profit: 0 gives the profit wording and -0.01 gives the loss wording.
        /// FinanceNetProfitText shows the signed amount beside it.
        /// </summary>
        public string FinanceNetProfitLabel => FinanceNetProfit >= 0m ? "صافي الربح" : "صافي الخسارة";
        /// <summary>
        /// N0 groups digits in the current culture. For example, 1234 revenues and 56 expenses show
        /// as "1,234" and "56" under an English culture.
        /// </summary>
        public string FinanceOperationsText => $"{FinanceRevenueCount:N0} إيراد / {FinanceExpenseCount:N0} مصروف";
        /// <summary>
        /// A cleared date picker leaves the field null, but the text then shows today for that end,
        /// so the text can differ from the stored value.
        /// </summary>
        public string FinanceAnalyticsPeriodText => $"من {(FinanceAnalyticsFromDate ?? DateTime.Today):yyyy/MM/dd} إلى {(FinanceAnalyticsToDate ?? DateTime.Today):yyyy/MM/dd}";

        /// <summary>
        /// Like the finance dates, this setter raises only the date and ActivityStatsPeriodText;
        /// clearing the counts for a new period is left to the loader.
        /// </summary>
        public DateTime? ActivityStatsFromDate
        {
            get => _activityStatsFromDate;
            set
            {
                if (_activityStatsFromDate == value)
                    return;

                _activityStatsFromDate = value;
                OnPropertyChanged(nameof(ActivityStatsFromDate));
                OnPropertyChanged(nameof(ActivityStatsPeriodText));
            }
        }

        public DateTime? ActivityStatsToDate
        {
            get => _activityStatsToDate;
            set
            {
                if (_activityStatsToDate == value)
                    return;

                _activityStatsToDate = value;
                OnPropertyChanged(nameof(ActivityStatsToDate));
                OnPropertyChanged(nameof(ActivityStatsPeriodText));
            }
        }

        public int NewCustomersCount
        {
            get => _newCustomersCount;
            private set
            {
                if (_newCustomersCount == value)
                    return;

                _newCustomersCount = value;
                OnPropertyChanged(nameof(NewCustomersCount));
                OnPropertyChanged(nameof(NewCustomersText));
            }
        }

        public int NewCasesCount
        {
            get => _newCasesCount;
            private set
            {
                if (_newCasesCount == value)
                    return;

                _newCasesCount = value;
                OnPropertyChanged(nameof(NewCasesCount));
                OnPropertyChanged(nameof(NewCasesText));
            }
        }

        /// <summary>
        /// The completion rate depends on this count, so the setter also raises
        /// CaseCompletionRateText.
        /// </summary>
        public int CompletedCasesCount
        {
            get => _completedCasesCount;
            private set
            {
                if (_completedCasesCount == value)
                    return;

                _completedCasesCount = value;
                OnPropertyChanged(nameof(CompletedCasesCount));
                OnPropertyChanged(nameof(CompletedCasesText));
                OnPropertyChanged(nameof(CaseCompletionRateText));
            }
        }

        public int NewContractsCount
        {
            get => _newContractsCount;
            private set
            {
                if (_newContractsCount == value)
                    return;

                _newContractsCount = value;
                OnPropertyChanged(nameof(NewContractsCount));
                OnPropertyChanged(nameof(NewContractsText));
            }
        }

        /// <summary>
        /// Only stored and formatted here; the average is worked out by whatever code assigns it.
        /// </summary>
        public decimal AverageRevenuePerNewCustomer
        {
            get => _averageRevenuePerNewCustomer;
            private set
            {
                if (_averageRevenuePerNewCustomer == value)
                    return;

                _averageRevenuePerNewCustomer = value;
                OnPropertyChanged(nameof(AverageRevenuePerNewCustomer));
                OnPropertyChanged(nameof(AverageRevenuePerNewCustomerText));
            }
        }

        /// <summary>
        /// Same pattern as IsFinanceAnalyticsBusy: the requery makes RefreshActivityStatsCommand
        /// disable itself while stats load.
        /// </summary>
        public bool IsActivityStatsBusy
        {
            get => _isActivityStatsBusy;
            private set
            {
                if (_isActivityStatsBusy == value)
                    return;

                _isActivityStatsBusy = value;
                OnPropertyChanged(nameof(IsActivityStatsBusy));
                CommandManager.InvalidateRequerySuggested();
            }
        }

        public string ActivityStatsStatusMessage
        {
            get => _activityStatsStatusMessage;
            private set
            {
                if (_activityStatsStatusMessage == value)
                    return;

                _activityStatsStatusMessage = value;
                OnPropertyChanged(nameof(ActivityStatsStatusMessage));
            }
        }

        /// <summary>
        /// The setter normalizes before it compares: null or whitespace becomes the default label
        /// and other text is trimmed. So "  X " after "X" raises nothing, and the property never
        /// holds blank text.
        /// </summary>
        public string ActivityOfficeName
        {
            get => _activityOfficeName;
            private set
            {
                string normalized = string.IsNullOrWhiteSpace(value) ? "المكتب" : value.Trim();
                if (_activityOfficeName == normalized)
                    return;

                _activityOfficeName = normalized;
                OnPropertyChanged(nameof(ActivityOfficeName));
                OnPropertyChanged(nameof(ActivityStatsTitle));
            }
        }

        /// <summary>
        /// The title is the fixed prefix plus the normalized office name, so it is never just the
        /// prefix with a blank tail.
        /// </summary>
        public string ActivityStatsTitle => "نشاط " + ActivityOfficeName;
        public string ActivityStatsPeriodText => $"من {(ActivityStatsFromDate ?? DateTime.Today):yyyy/MM/dd} إلى {(ActivityStatsToDate ?? DateTime.Today):yyyy/MM/dd}";
        public string NewCustomersText => NewCustomersCount.ToString("N0");
        public string NewCasesText => NewCasesCount.ToString("N0");
        public string CompletedCasesText => CompletedCasesCount.ToString("N0");
        public string NewContractsText => NewContractsCount.ToString("N0");
        public string AverageRevenuePerNewCustomerText => FormatMoney(AverageRevenuePerNewCustomer);
        /// <summary>
        /// Rate = completed / (new + completed) × 100, rounded to one decimal. With new 3 and
        /// completed 1 the total is 4, giving 25.0%. With new 1 and completed 2 it gives 66.666…,
        /// which rounds to 66.7%. A zero total returns the literal "0%" before the division, so
        /// dividing by zero cannot happen. That case shows no decimal place, unlike the N1 path.
        /// </summary>
        public string CaseCompletionRateText
        {
            get
            {
                int total = NewCasesCount + CompletedCasesCount;
                if (total <= 0)
                    return "0%";

                decimal rate = Math.Round((decimal)CompletedCasesCount / total * 100m, 1);
                return $"{rate:N1}%";
            }
        }

        // ✅ ComboBox قابل للكتابة - مصدر واحد لطرق الدفع + إمكانية الفلترة + إغلاق القائمة بعد الاختيار
        public ICollectionView PaymentMethodsView { get; }
        /// <summary>
        /// The only source for PaymentMethodsView. It is filled once in the constructor, skipping
        /// helper items whose Display is blank, so the list never shows empty rows.
        /// </summary>
        private readonly ObservableCollection<PaymentMethodHelper.PaymentMethodItem> _paymentMethods = new();
        /// <summary>
        /// Kept non-null so the filter always gets a string to normalize.
        /// </summary>
        private string _paymentMethodSearchText = string.Empty;
        /// <summary>
        /// Bound two-way to the combo box. The view model opens it when search text is typed and
        /// closes it after a selection; the user can also toggle it.
        /// </summary>
        public bool IsPaymentMethodDropDownOpen
        {
            get => _isPaymentMethodDropDownOpen;
            set
            {
                if (_isPaymentMethodDropDownOpen != value)
                {
                    _isPaymentMethodDropDownOpen = value;
                    OnPropertyChanged(nameof(IsPaymentMethodDropDownOpen));
                }
            }
        }

        /// <summary>
        /// Null is stored as empty, but the guard compares the raw value, so assigning null while
        /// the text is already empty still raises a notification and refreshes the view. Refresh
        /// makes the view run its Filter predicate again with the new text; exceptions from it are
        /// swallowed. The dropdown only opens on non-blank text, so clearing the text never reopens
        /// it.
        /// </summary>
        public string? PaymentMethodSearchText
        {
            get => _paymentMethodSearchText;
            set
            {
                if (_paymentMethodSearchText != value)
                {
                    _paymentMethodSearchText = value ?? string.Empty;
                    OnPropertyChanged(nameof(PaymentMethodSearchText));
                    try { PaymentMethodsView?.Refresh(); } catch { /* ignore */ }

                    // فتح القائمة تلقائياً عند وجود نص
                    if (!string.IsNullOrWhiteSpace(_paymentMethodSearchText))
                        IsPaymentMethodDropDownOpen = true;
                }
            }
        }

        /// <summary>
        /// The order matters. The display text is copied into Method first, then the dropdown
        /// closes, then the search text is cleared. Clearing it runs the PaymentMethodSearchText
        /// setter, which refreshes the filter so the full list shows the next time the dropdown
        /// opens, while its blank-text check keeps the dropdown closed.
        /// </summary>
        public PaymentMethod SelectedPaymentMethod
        {
            get => _selectedPaymentMethod;
            set
            {
                if (_selectedPaymentMethod != value)
                {
                    _selectedPaymentMethod = value;
                    OnPropertyChanged(nameof(SelectedPaymentMethod));

                    // عند اختيار طريقة من القائمة — حدث الحقل النصي (Method) وأغلق القائمة
                    Method = PaymentMethodHelper.MapEnumToDisplay(_selectedPaymentMethod);
                    IsPaymentMethodDropDownOpen = false;

                    // مسح نص البحث بعد الاختيار
                    if (!string.IsNullOrWhiteSpace(PaymentMethodSearchText))
                        PaymentMethodSearchText = string.Empty;
                }
            }
        }

        private string _voucherNo = string.Empty;
        public string VoucherNo
        {
            get => _voucherNo;
            set
            {
                if (_voucherNo != value)
                {
                    _voucherNo = value;
                    OnPropertyChanged(nameof(VoucherNo));
                }
            }
        }

        /// <summary>
        /// The reference comparison means handing back the same collection raises nothing. Null is
        /// replaced with an empty collection so bindings never see null.
        /// </summary>
        private ObservableCollection<string> _expenseTypes = new ObservableCollection<string>();
        public ObservableCollection<string> ExpenseTypes
        {
            get => _expenseTypes;
            set
            {
                if (!ReferenceEquals(_expenseTypes, value))
                {
                    _expenseTypes = value ?? new ObservableCollection<string>();
                    OnPropertyChanged(nameof(ExpenseTypes));
                }
            }
        }
        /// <summary>
        /// Free text that is not checked against ExpenseTypes. The constructor sets it to the first
        /// entry when it is blank.
        /// </summary>
        public string? ExpenseType
        {
            get => _expenseType;
            set
            {
                if (_expenseType != value)
                {
                    _expenseType = value;
                    OnPropertyChanged(nameof(ExpenseType));
                }
            }
        }

        public string? Query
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

        public string DisplayTo
        {
            get => _displayTo;
            set
            {
                if (_displayTo != value)
                {
                    _displayTo = value;
                    OnPropertyChanged(nameof(DisplayTo));
                }
            }
        }

        public int TotalCount
        {
            get => _totalCount;
            set
            {
                if (_totalCount != value)
                {
                    _totalCount = value;
                    OnPropertyChanged(nameof(TotalCount));
                }
            }
        }

        public string PageText
        {
            get => _pageText;
            set
            {
                if (_pageText != value)
                {
                    _pageText = value;
                    OnPropertyChanged(nameof(PageText));
                }
            }
        }

        /// <summary>
        /// Unlike the two analytics busy flags, this setter does not invalidate command requery, so
        /// commands whose CanExecute read it would not update at once.
        /// </summary>
        public bool IsBusy
        {
            get => _isBusy;
            set
            {
                if (_isBusy != value)
                {
                    _isBusy = value;
                    OnPropertyChanged(nameof(IsBusy));
                }
            }
        }

        public string? CustomerIdText
        {
            get => _customerIdText;
            set
            {
                if (_customerIdText != value)
                {
                    _customerIdText = value;
                    OnPropertyChanged(nameof(CustomerIdText));
                }
            }
        }

        public string? ContractIdText
        {
            get => _contractIdText;
            set
            {
                if (_contractIdText != value)
                {
                    _contractIdText = value;
                    OnPropertyChanged(nameof(ContractIdText));
                }
            }
        }

        /// <summary>
        /// Typed as object, so the collection accepts rows of any type and the view decides how to
        /// show them.
        /// </summary>
        public ObservableCollection<object> Items { get; } = new ObservableCollection<object>();

        // خصائص مُضافة
        public ObservableCollection<object> Customers { get; } = new ObservableCollection<object>();
        public ObservableCollection<object> CustomerContracts { get; } = new ObservableCollection<object>();

        private object? _selectedCustomer;
        /// <summary>
        /// Equals is used rather than a reference check, so a selection of a type with value
        /// equality does not re-notify when an equal copy is assigned.
        /// </summary>
        public object? SelectedCustomer
        {
            get => _selectedCustomer;
            set
            {
                if (!Equals(_selectedCustomer, value))
                {
                    _selectedCustomer = value;
                    OnPropertyChanged(nameof(SelectedCustomer));
                }
            }
        }

        private object? _selectedContract;
        public object? SelectedContract
        {
            get => _selectedContract;
            set
            {
                if (!Equals(_selectedContract, value))
                {
                    _selectedContract = value;
                    OnPropertyChanged(nameof(SelectedContract));
                }
            }
        }

        /// <summary>
        /// All commands are created once in the constructor and exposed get-only, so bindings never
        /// need a PropertyChanged for them.
        /// </summary>
        public ICommand RefreshCommand { get; }
        public ICommand SaveCommand { get; }
        public ICommand ClearCommand { get; }
        public ICommand LoadCustomerAndContractDisplayCommand { get; }
        public ICommand SearchCommand { get; }
        public ICommand PrevCommand { get; }
        public ICommand NextCommand { get; }
        public ICommand ViewDetailsCommand { get; }
        public ICommand PayInstallmentCommand { get; }
        public ICommand RefreshFinanceAnalyticsCommand { get; }
        public ICommand RefreshActivityStatsCommand { get; }

        private string? _invoiceNumber;
        public string? InvoiceNumber { get => _invoiceNumber; set { if (_invoiceNumber != value) { _invoiceNumber = value; OnPropertyChanged(nameof(InvoiceNumber)); } } }

        private string? _customerId;
        public string? CustomerId { get => _customerId; set { if (_customerId != value) { _customerId = value; OnPropertyChanged(nameof(CustomerId)); } } }

        private string? _contractId;
        public string? ContractId { get => _contractId; set { if (_contractId != value) { _contractId = value; OnPropertyChanged(nameof(ContractId)); } } }

        private string? _paymentTransactionId;
        public string? PaymentTransactionId { get => _paymentTransactionId; set { if (_paymentTransactionId != value) { _paymentTransactionId = value; OnPropertyChanged(nameof(PaymentTransactionId)); } } }

        private decimal _amount;
        public decimal Amount { get => _amount; set { if (_amount != value) { _amount = value; OnPropertyChanged(nameof(Amount)); } } }

        // Method نص عرض (نسخة من SelectedPaymentMethod)
        private string? _method;
        /// <summary>
        /// Display text for the payment method. SelectedPaymentMethod writes it through
        /// PaymentMethodHelper.MapEnumToDisplay, but setting it directly does not change
        /// SelectedPaymentMethod, so typed text can differ from the selected value.
        /// </summary>
        public string? Method
        {
            get => _method;
            set
            {
                if (_method != value)
                {
                    _method = value;
                    OnPropertyChanged(nameof(Method));
                }
            }
        }

        // تاريخ الاستلام
        private DateTime? _receivedAt = DateTime.Today;
        /// <summary>
        /// Defaults to the date the view model was built and may be cleared to null by the date
        /// picker.
        /// </summary>
        public DateTime? ReceivedAt
        {
            get => _receivedAt;
            set
            {
                if (_receivedAt != value)
                {
                    _receivedAt = value;
                    OnPropertyChanged(nameof(ReceivedAt));
                }
            }
        }
 
        private string? _notes;
        public string? Notes { get => _notes; set { if (_notes != value) { _notes = value; OnPropertyChanged(nameof(Notes)); } } }

        private string? _customerName;
        public string? CustomerName { get => _customerName; set { if (_customerName != value) { _customerName = value; OnPropertyChanged(nameof(CustomerName)); } } }

        private string? _contractNumber;
        public string? ContractNumber { get => _contractNumber; set { if (_contractNumber != value) { _contractNumber = value; OnPropertyChanged(nameof(ContractNumber)); } } }

        /// <summary>
        /// Step order matters: the payment list is filled before the view and filter are made over
        /// it, and the initial payment method is set last among the form defaults, so its setter
        /// works against a ready view.
        /// </summary>
        public FinanceTabViewModel()
        {
            // Instantiate the expense-related VM as a separate concern
            ExpenseVouchersTabVM = new ExpenseVouchersTabViewModel();

            // تهيئة ComboBox للمالية: تحميل العناصر من الـ Helper
            try
            {
                // If the helper throws partway, the exception is swallowed and the list keeps
                // whatever was added so far, possibly nothing.
                _paymentMethods.Clear();
                foreach (var it in PaymentMethodHelper.Items)
                {
                    // نتجاهل الصفوف التي تعرض نصاً فارغاً
                    if (!string.IsNullOrWhiteSpace(it.Display))
                        _paymentMethods.Add(it);
                }
            }
            catch { /* ignore helper failures */ }

            // ✅ CollectionView يدعم الفلترة السهلة
            PaymentMethodsView = CollectionViewSource.GetDefaultView(_paymentMethods);

            // ✅ فلتر مبسط: عرض الكل إذا البحث فارغ، وإلا مطابقة تحتوي النص (Contains) بدون اعتماد على StartsWith الصارم
            try
            {
                // The predicate hides anything that is not a PaymentMethodItem. It normalizes both
                // the search text and the item's Display with NormalizeArabicForSearch, then
                // matches a substring while ignoring case, so text typed from the middle of a name
                // still matches. If normalizing throws, the item is shown rather than hidden.
                PaymentMethodsView.Filter = o =>
                {
                    try
                    {
                        if (o is not PaymentMethodHelper.PaymentMethodItem mi) return false;
                        // The search text is normalized again for every item on each Refresh, so a
                        // list of n items normalizes it n times per keystroke.
                        var needle = StringSearchHelper.NormalizeArabicForSearch(PaymentMethodSearchText); // لتوحيد الحقل
                        if (string.IsNullOrWhiteSpace(needle)) return true; // أظهر الكل افتراضياً
                        var hay = StringSearchHelper.NormalizeArabicForSearch(mi.Display);
                        return hay.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
                    }
                    catch { return true; }
                };
            }
            catch { /* ignore */ }
            // _expenseTypes starts as an empty collection, so on a new instance this branch always
            // assigns the three default types and ExpenseType becomes the first of them.
            try
            {
                // ✅ التأكد من وجود قائمة أنواع افتراضية إن كانت فارغة
                if (ExpenseTypes == null || ExpenseTypes.Count == 0)
                {
                    ExpenseTypes = new ObservableCollection<string>(new[] { "Expenses", "Payroll", "Other" });
                }

                // تعيين نوع افتراضي إن لم يكن محدد
                if (string.IsNullOrWhiteSpace(ExpenseType))
                {
                    ExpenseType = ExpenseTypes.FirstOrDefault();
                }
            }
            catch { /* ignore */ }

            try
            {
                // Removing before adding keeps at most one subscription from this instance to the
                // static event.
                AuthService.CurrentUserChanged -= OnCurrentUserChanged;
                AuthService.CurrentUserChanged += OnCurrentUserChanged;
            }
            catch { /* ignore */ }

            // ✅ إذا كان المستخدم موجوداً بالفعل عند إنشاء الـ VM حمل البيانات تلقائياً
            try
            {
                // Customers are reloaded only when a user with a positive id is already signed in.
                // BeginInvoke defers the reload until after construction, on the UI thread; if
                // there is no Application or dispatcher, the call is skipped.
                var current = AuthService.GetCurrentUser();
                if (current != null && current.UserId > 0)
                {
                    Application.Current?.Dispatcher?.BeginInvoke(new Action(() =>
                    {
                        // ExpenseVouchersTabVM is read when the callback runs, so if the user
                        // changed in between, the replacement instance is the one reloaded.
                        try { ExpenseVouchersTabVM.ReloadCustomersAsync(); } catch { }
                    }));
                }
            }
            catch { /* ignore */ }

            // Going through the setter rather than the field also fills Method with the display
            // text and closes the dropdown.
            SelectedPaymentMethod = PaymentMethod.Cash;

            RefreshCommand = new RelayCommand(_ => { });
            // CanExecute needs both view and receipt-create permission, and it is re-evaluated
            // after a user change through the requery in OnCurrentUserChanged.
            SaveCommand = new RelayCommand(
                _ => { },
                _ => CanViewFinance && CanCreateReceipt);
            ClearCommand = new RelayCommand(_ => ClearForm());
            // Builds display strings only from the typed ids: CustomerId "42" gives the customer
            // label with "#42", and ContractId "7" gives "CTR-7". A blank id sets its display to
            // null.
            LoadCustomerAndContractDisplayCommand = new RelayCommand(_ =>
            {
                if (!string.IsNullOrWhiteSpace(CustomerId)) CustomerName = $"عميل #{CustomerId}"; else CustomerName = null;
                if (!string.IsNullOrWhiteSpace(ContractId)) ContractNumber = $"CTR-{ContractId}"; else ContractNumber = null;
            });

            // أوامر التنقل والعمليات
            SearchCommand = new RelayCommand(_ => { });
            PrevCommand = new RelayCommand(_ => { });
            NextCommand = new RelayCommand(_ => { });
            ViewDetailsCommand = new RelayCommand(_ => { });
            PayInstallmentCommand = new RelayCommand(_ => { });
            // CanExecute reads CanViewFinanceReports, which re-resolves the user, and
            // IsFinanceAnalyticsBusy, whose setter triggers a requery, so the button tracks both
            // without further wiring.
            RefreshFinanceAnalyticsCommand = new RelayCommand(
                async _ => await LoadFinanceAnalyticsAsync(),
                _ => CanViewFinanceReports && !IsFinanceAnalyticsBusy);
            // Guarded the same way as the finance analytics command, but with its own busy flag,
            // so the two sections can refresh at the same time.
            RefreshActivityStatsCommand = new RelayCommand(
                async _ => await LoadActivityStatsAsync(),
                _ => CanViewFinanceReports && !IsActivityStatsBusy);
        }

        /// <summary>
        /// Runs on every user change, including sign-out with a null or zero-id context. The steps
        /// are: re-raise permission properties, requery commands, replace the voucher view model,
        /// then reload customers for a signed-in user. The outer catch keeps a failure here from
        /// propagating to the event's raiser.
        /// </summary>
        private void OnCurrentUserChanged(AuthContext? ctx)
        {
            try
            {
                // 1) حدّثي تلقائياً خصائص الصلاحيات في هذا الـVM حتى تظهر/تختفي العناصر بدون إعادة فتح
                OnPropertyChanged(nameof(CanViewFinance));
                OnPropertyChanged(nameof(CanCreateReceipt));
                OnPropertyChanged(nameof(CanCreateExpense));
                OnPropertyChanged(nameof(CanEditFinance));
                OnPropertyChanged(nameof(CanExportFinance));
                OnPropertyChanged(nameof(CanViewFinanceReports));
                OnPropertyChanged(nameof(IsAuthorized));
                OnPropertyChanged(nameof(IsReadOnlyMode));
                OnPropertyChanged(nameof(StatusMessage));

                // تحديث أوامر الواجهة
                try { CommandManager.InvalidateRequerySuggested(); } catch { }

                // If the UI contains a separate VM for expenses/vouchers (ExpenseVouchersTabVM),
                // safely recreate it so its permissions and internal VM state reflect the new user.
                try
                {
                    // The new instance is built and published before the old one is disposed, so
                    // bindings move to the new view model first and never point at a disposed one.
                    // Failures while disposing are swallowed.
                    var old = ExpenseVouchersTabVM;
                    ExpenseVouchersTabVM = new ExpenseVouchersTabViewModel();
                    OnPropertyChanged(nameof(ExpenseVouchersTabVM));
                    try { old?.Dispose(); } catch { }
                }
                catch { }

                // 4) إذا كان الحدث تسجيل دخول أو تغيير مستخدم، تأكدي من إعادة تحميل بيانات العملاء في ExpenseVouchersTabVM
                if (ctx != null && ctx.UserId > 0)
                {
                    // Only a context with a positive UserId triggers the reload, so after sign-out
                    // the fresh voucher view model stays without customers. The call is queued on
                    // the dispatcher rather than run inline.
                    Application.Current?.Dispatcher?.BeginInvoke(new Action(() =>
                    {
                        try { ExpenseVouchersTabVM.ReloadCustomersAsync(); } catch { }
                    }));
                }
            }
            catch
            {
                // لا تعطّل الواجهة إذا فشلت معالجة التغيير
            }
        }
    }
}
