/*
 * Hosts the finance screen's nested tabs and reacts to application-wide voucher events by
 * switching tabs and reloading lists on the UI thread. On load it creates a view model if none was
 * given and records that it owns it. For authorized users it starts the analytics loads, and it
 * subscribes to the static AppEvents. On unload it unsubscribes and disposes only an owned view
 * model. Public methods let other screens open a contract's payments, open the expense voucher
 * list with a refresh, or search expense vouchers by automatic number.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Threading.Tasks;
using IxreNor.Common;
using IxreNor.ViewModels;

namespace IxreNor.Views
{
    public partial class FinanceTab : UserControl
    {
        /// <summary>
        /// Set only when the Loaded handler created the view model itself; disposal in Unloaded and
        /// DataContextChanged is gated on it.
        /// </summary>
        private bool _ownsDataContext;

        public FinanceTab()
        {
            InitializeComponent();
            // Setup happens in Loaded, not the constructor, so a DataContext supplied by the
            // parent is present before deciding whether to create one.
            this.Loaded += FinanceTab_Loaded;
            this.DataContextChanged += FinanceTab_DataContextChanged;
            this.Unloaded += FinanceTab_Unloaded;
        }

        private void FinanceTab_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // إذا لم نُمرر DataContext من الخارج، ننشئه هنا ونملكه
                if (this.DataContext == null)
                {
                    this.DataContext = new FinanceTabViewModel();
                    _ownsDataContext = true;
                }

                // Trigger analytics and activity load if authorized
                if (this.DataContext is FinanceTabViewModel vm && vm.CanViewFinanceReports)
                {
                    // Both loads are called without awaiting, so Loaded returns at once; users
                    // without CanViewFinanceReports skip them.
                    vm.LoadFinanceAnalyticsAsync();
                    vm.LoadActivityStatsAsync();
                }

                // Subscribe to global app events
                IxreNor.Common.AppEvents.ExpenseVoucherCreated -= OnExpenseVoucherCreated;
                // Removing before adding keeps a single subscription when Loaded fires again after
                // the control re-enters the visual tree. The events are static, so their handlers
                // reference this control until removed.
                IxreNor.Common.AppEvents.ExpenseVoucherCreated += OnExpenseVoucherCreated;
                
                IxreNor.Common.AppEvents.ReceiptCreated -= OnReceiptCreated;
                IxreNor.Common.AppEvents.ReceiptCreated += OnReceiptCreated;
                
                IxreNor.Common.AppEvents.ReceiptsChanged -= OnReceiptsChanged;
                IxreNor.Common.AppEvents.ReceiptsChanged += OnReceiptsChanged;
            }
            catch { }
        }

        private void FinanceTab_Unloaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Releases the static events' references to this control; a later Loaded
                // subscribes again.
                IxreNor.Common.AppEvents.ExpenseVoucherCreated -= OnExpenseVoucherCreated;
                IxreNor.Common.AppEvents.ReceiptCreated -= OnReceiptCreated;
                IxreNor.Common.AppEvents.ReceiptsChanged -= OnReceiptsChanged;

                // نتخلص فقط إذا كنا نملك الـ VM بأنفسنا
                if (_ownsDataContext && DataContext is IDisposable d)
                {
                    _ownsDataContext = false;
                    ClearValue(DataContextProperty);
                    d.Dispose();
                }
                // Reset after disposal so the same owned object is not disposed a second time by a
                // later Unloaded.
                _ownsDataContext = false;
            }
            catch { }
        }

        private void OnExpenseVoucherCreated(IxreNor.Common.ExpenseVoucherCreatedEvent obj)
        {
            try
            {
                // Invoke runs the tab switch synchronously on the dispatcher, so a raiser on
                // another thread waits until the switch completes.
                Dispatcher.Invoke(() =>
                {
                    if (FinanceTabs == null) return;

                    foreach (var item in FinanceTabs.Items)
                    {
                        // The tab is found by exact header text, so renaming that header in XAML
                        // stops this switch. Index 0 selects the first inner tab.
                        if (item is TabItem tab && tab.Header?.ToString() == "سندات الصرف")
                        {
                            FinanceTabs.SelectedItem = tab;
                            if (tab.Content is TabControl innerTabs)
                            {
                                innerTabs.SelectedIndex = 0;
                            }
                            break;
                        }
                    }
                });
            }
            catch { }
        }

        private void OnReceiptCreated(IxreNor.Common.ReceiptCreatedEvent obj)
        {
            try
            {
                Dispatcher.Invoke(() =>
                {
                    if (FinanceTabs == null) return;

                    foreach (var item in FinanceTabs.Items)
                    {
                        if (item is TabItem tab && tab.Header?.ToString() == "سندات القبض")
                        {
                            FinanceTabs.SelectedItem = tab;
                            
                            if (tab.Content is TabControl innerTabs)
                            {
                                innerTabs.SelectedIndex = 0;
                                // Forces the newly selected inner tab's content to be generated,
                                // so SelectedContent holds the list view when it is checked.
                                innerTabs.UpdateLayout();
                                
                                if (innerTabs.SelectedContent is IxreNor.Views.ReceiptVouchersListTab listTab &&
                                    listTab.DataContext is IxreNor.ViewModels.ReceiptVouchersListViewModel vm)
                                {
                                    // Clearing the query before reloading from the first page
                                    // keeps an earlier search from hiding the new receipt.
                                    vm.Query = string.Empty;
                                    vm.ReloadFromFirstPage();
                                }
                            }
                            break;
                        }
                    }
                });
            }
            catch { }
        }

        private void OnReceiptsChanged()
        {
            try
            {
                Dispatcher.Invoke(() =>
                {
                    if (FinanceTabs == null) return;

                    foreach (var item in FinanceTabs.Items)
                    {
                        if (item is TabItem tab && tab.Header?.ToString() == "سندات القبض")
                        {
                            // Unlike the creation handler, this leaves tab selection alone. It
                            // reloads only the first receipt list view found among the inner tabs,
                            // then stops.
                            if (tab.Content is not TabControl innerTabs) return;

                            foreach (var subItem in innerTabs.Items)
                            {
                                if (subItem is TabItem subTab && subTab.Content is IxreNor.Views.ReceiptVouchersListTab listTab)
                                {
                                    if (listTab.DataContext is IxreNor.ViewModels.ReceiptVouchersListViewModel vm)
                                    {
                                        vm.ReloadFromFirstPage();
                                        return;
                                    }
                                }
                            }
                        }
                    }
                });
            }
            catch { }
        }

        /// <summary>
        /// Opens the "دفعات المشاريع" tab and applies a Contract ID filter.
        /// </summary>
        public async Task OpenPaymentsForContractAsync(int contractId)
        {
            // Zero and negative ids are ignored.
            if (contractId <= 0) return;

            try
            {
                if (FinanceTabs == null || PaymentsTabItem == null || PaymentsView == null)
                    return;

                FinanceTabs.SelectedItem = PaymentsTabItem;
                // Layout is forced so the payments view is realized before its DataContext is
                // read.
                FinanceTabs.UpdateLayout();

                if (PaymentsView.DataContext is not IxreNor.ViewModels.PaymentsViewModel vm)
                    return;

                // Exceptions from the filter are swallowed below, so an awaiting caller sees
                // normal completion either way.
                await vm.ApplyContractFilterAsync(contractId);
            }
            catch { }
        }

        /// <summary>
        /// فتح تاب «سندات الصرف» خارجياً
        /// </summary>
        public bool OpenExpenseVouchersTabExternally()
        {
            try
            {
                // When called off the UI thread, the call is re-posted to the dispatcher and true
                // is returned at once, before the switch has run or could fail.
                if (!Dispatcher.CheckAccess())
                {
                    Dispatcher.BeginInvoke(() => OpenExpenseVouchersTabExternally());
                    return true;
                }

                // False here means one of the named XAML elements is null.
                if (FinanceTabs == null || ExpenseVouchersMainTab == null || ExpenseVouchersTabs == null || ExpenseVouchersListTabItem == null)
                    return false;

                FinanceTabs.SelectedItem = ExpenseVouchersMainTab;
                // Selects the main tab and then its list sub-tab. The list view model's refresh
                // command then runs once, only if it can execute.
                ExpenseVouchersTabs.SelectedItem = ExpenseVouchersListTabItem;

                // نطلب Refresh مرة واحدة
                if (ExpenseVouchersListView?.DataContext is ExpenseVouchersListViewModel vm && vm.RefreshCommand.CanExecute(null))
                    vm.RefreshCommand.Execute(null);

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// فلترة بالرقم التلقائي
        /// </summary>
        public void ApplyAutoKeyFilter(string autoKey)
        {
            if (string.IsNullOrWhiteSpace(autoKey)) return;

            try
            {
                // Runs synchronously on the UI thread. Any missing tab, inner tab control or list
                // view ends the lambda quietly, leaving whatever selection was already made.
                Dispatcher.Invoke(() =>
                {
                    if (FinanceTabs == null) return;

                    TabItem target = null;

                    foreach (var item in FinanceTabs.Items)
                    {
                        if (item is TabItem ti &&
                            ti.Header?.ToString() == "سندات الصرف")
                        {
                            target = ti;
                            break;
                        }
                    }

                    if (target == null) return;

                    FinanceTabs.SelectedItem = target;

                    if (target.Content is not TabControl innerTabs) return;

                    innerTabs.SelectedIndex = 0;

                    if (innerTabs.SelectedContent is not ExpenseVouchersListTab listTab) return;

                    if (listTab.DataContext is ExpenseVouchersListViewModel vm)
                    {
                        // The trimmed key becomes the list query and the search command runs it,
                        // so " 1024 " searches for "1024".
                        vm.Query = autoKey.Trim();

                        var cmd = vm.SearchCommand;
                        if (cmd != null && cmd.CanExecute(null))
                            cmd.Execute(null);
                    }
                });
            }
            catch { }
        }

        private void FinanceTab_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            try
            {
                // إذا كان لدينا ملكية على الـ VM القديم، نتخلص منه قبل تركه
                if (_ownsDataContext && e.OldValue is IDisposable oldDisposable)
                {
                    // A failure while disposing the old view model is swallowed so the context
                    // change still completes.
                    try { oldDisposable.Dispose(); } catch { }
                }

                // إذا تم تمرير DataContext من الخارج، نلغي الملكية
                if (_ownsDataContext)
                {
                    _ownsDataContext = false;
                }
            }
            catch { }
        }
    }
}
