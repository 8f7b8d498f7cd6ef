/*
 * Hosts the contracts list and routes every way of opening a contract (toolbar button, row
 * double-click, or a call from another screen through the static entry points) into the view
 * model's edit or renew command, then switches InnerTabs to its second page. A static weak
 * reference remembers the instance most recently constructed, loaded or shown, so other screens
 * can reach it without keeping it alive. When that reference is dead, the main window's MainTabs
 * is scanned, and the contracts tab is selected if needed to force its content to be built. The
 * control listens to the view model's ContractSaved event to return to the list page. It rewires
 * that handler whenever DataContext changes and drops it on unload. Lookup lists refresh in the
 * background on load and on becoming visible, and the visibility refresh is limited to once per
 * sixty seconds.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using IxreNor.Models;

namespace IxreNor.Views
{
    public partial class ContractsTab : UserControl
    {
        /// <summary>
        /// Shared by all instances and set on construction, on Loaded and on becoming visible. It
        /// is weak so a closed tab can still be collected; a dead target sends the static opener
        /// back to searching MainTabs.
        /// </summary>
        private static WeakReference<ContractsTab>? _current;
        /// <summary>
        /// The view model currently subscribed for ContractSaved. AttachVm compares against it by
        /// reference, so the handler is never added twice.
        /// </summary>
        private ViewModels.ContractsViewModel? _vm;
        /// <summary>
        /// Stays false until the first lookup refresh completes without throwing. Until then each
        /// refresh passes force: true.
        /// </summary>
        private bool _autoRefreshedOnce;


        /// <summary>
        /// يفتح عقداً في الأداة الداخلية (عرض/تعديل) من أي مكان بالنوافذ الخارجية.
        /// يتم استخدامه من تبويب المدفوعات لفتح تعديل العقد.
        /// </summary>
        public static bool OpenContractExternally(int contractId)
            => OpenContractExternally(contractId, false);

        /// <summary>
        /// يفتح عملية «تجديد عقد» (نسخ) في الأداة الداخلية.
        /// </summary>
        public static bool OpenContractRenewalExternally(int contractId)
            => OpenContractExternally(contractId, true);

        /// <summary>
        /// Returns true when an instance was found and either OpenContractById ran (edit) or
        /// OpenRenewalById reported success (renewal). No main window, no matching tab, or any
        /// exception gives false. OpenContractById returns nothing, so true on the edit path only
        /// means a tab was reached.
        /// </summary>
        private static bool OpenContractExternally(int contractId, bool asRenewal)
        {
            try
            {
                ContractsTab? tab = null;
                TabItem? tabItem = null;
                var app = Application.Current;
                // Prefers the application's MainWindow, otherwise the first open MainWindow among
                // its windows. Both can be null, and then only a live static reference can
                // succeed.
                var main = (app?.MainWindow as MainWindow) ?? (app?.Windows?.OfType<MainWindow>().FirstOrDefault());
                // الأفضل: استخدم نسخة التبويب الحالية لو كانت موجودة
                if (_current != null && _current.TryGetTarget(out var existing) && existing != null)
                    tab = existing;
                else if (main != null)
                {
                    // MainTabs is looked up by name on the main window. If it is not found the
                    // scan is skipped and tab stays null.
                    var mainTabs = main.FindName("MainTabs") as System.Windows.Controls.TabControl;
                    if (mainTabs != null)
                    {
                        foreach (var obj in mainTabs.Items)
                        {
                            if (obj is not TabItem ti)
                                continue;

                            // الهدف الثابت: تبويب "العقود" حسب العنوان
                            var header = ti.Header as string;
                            // The first item whose string header contains the contracts title is
                            // remembered even when its content cannot be searched yet. That item
                            // is the one selected below to force its content to load.
                            if (!string.IsNullOrWhiteSpace(header) && header.Contains("العقود") && tabItem == null)
                                tabItem = ti;

                            // حالة قياسية: المحتوى هو ContractsTab مباشرة
                            if (ti.Content is ContractsTab cti)
                            {
                                // Direct content ends the scan, and the static reference is
                                // refreshed so later calls skip this loop while the instance
                                // lives.
                                tab = cti;
                                if (tabItem == null) tabItem = ti;
                                _current = new WeakReference<ContractsTab>(cti);
                                break;
                            }

                            // حالة لفّ داخلي: المحتوى UserControl/Decorator يحتوي ContractsTab بداخله
                            if (ti.Content is DependencyObject host)
                            {
                                // Content wrapped in another element is searched recursively.
                                // Content that is not realized yet may yield nothing here, which
                                // is the case the forced selection below handles.
                                var inner = FindChild<ContractsTab>(host);
                                if (inner != null)
                                {
                                    tab = inner;
                                    if (tabItem == null) tabItem = ti;
                                    _current = new WeakReference<ContractsTab>(inner);
                                    break;
                                }
                            }
                        }

                        // لو لم يُعثر على ContractsTab: نفتح التبويب بالقوة ثم نبحث في شجرة المحتوى
                        if (tab == null && tabItem != null)
                        {
                            // Selecting the item and running a layout pass builds its content
                            // synchronously, so the lookups that follow can find the ContractsTab.
                            mainTabs.SelectedItem = tabItem;
                            mainTabs.UpdateLayout();
                            if (tabItem.Content is ContractsTab ct)
                            {
                                tab = ct;
                                _current = new WeakReference<ContractsTab>(ct);
                            }
                            else if (tabItem.Content is DependencyObject host2)
                            {
                                var inner = FindChild<ContractsTab>(host2);
                                if (inner != null)
                                {
                                    tab = inner;
                                    _current = new WeakReference<ContractsTab>(inner);
                                }
                            }
                        }
                    }
                }

                if (tab != null)
                {
                    // تجديد: نفس التحميل + منطق العقد الجديد (تمديد المدة فقط)
                    if (asRenewal)
                        return tab.OpenRenewalById(contractId);

                    tab.OpenContractById(contractId);
                    return true;
                }
            }
            catch { }
            return false;
        }

/// <summary>
/// Start time of the last silent refresh, in UTC. MinValue makes the first visibility check exceed
/// 60 seconds.
/// </summary>
private DateTime _lastAutoRefreshAt = DateTime.MinValue;

        public ContractsTab()
        {
            InitializeComponent();


            // Keep a weak reference to the currently-open tab for cross-tab deep linking
            _current = new WeakReference<ContractsTab>(this);

            // Attaches to any DataContext present now. Later assignments are handled by the
            // DataContextChanged handler below.
            EnsureViewModel();


            // DataContext may be injected after construction by MainWindow
            this.DataContextChanged += (_, __) => AttachVm(this.DataContext as ViewModels.ContractsViewModel);

            // Detach events on unload (prevents accumulation across tab switches)
            this.Unloaded += (_, __) => AttachVm(null);




            // Unloaded detaches the view model, so every load must re-attach it. The refresh is
            // queued at Background priority, so it runs after the UI has rendered, and loading
            // ignores the 60-second limit.
            Loaded += (_, __) =>
            {
                // Refresh reference when the tab is loaded
                _current = new WeakReference<ContractsTab>(this);

                // DataContext قد يُحقن بعد الإنشاء
                EnsureViewModel();

                // تحديث صامت بعد ظهور الواجهة
                Dispatcher.BeginInvoke(new Action(RefreshLookupsSilently), System.Windows.Threading.DispatcherPriority.Background);
            };

            // Re-registers and re-attaches on every show. The refresh is queued only when more
            // than 60 seconds have passed since the last one started: shown 45 s after a refresh
            // does nothing, shown 61 s after queues one.
            IsVisibleChanged += (_, __) =>
            {
                // إذا ظهرت الأداة داخل التبويبات (خاصة عند العودة من تبويبات أخرى) نحدّث صامت بعد فترة
                if (IsVisible)
                {
                    // Always refresh reference when visible
                    _current = new WeakReference<ContractsTab>(this);
                        EnsureViewModel();

                    if ((DateTime.UtcNow - _lastAutoRefreshAt).TotalSeconds > 60)
                        Dispatcher.BeginInvoke(new Action(RefreshLookupsSilently), System.Windows.Threading.DispatcherPriority.Background);
                }
            };
        }





        private void EnsureViewModel()
        {
            AttachVm(this.DataContext as ViewModels.ContractsViewModel);
        }

        /// <summary>
        /// Moves the ContractSaved subscription from the old view model to the new one; passing
        /// null only unsubscribes. The same reference returns early, which keeps exactly one
        /// subscription.
        /// </summary>
        private void AttachVm(ViewModels.ContractsViewModel? vm)
        {
            if (ReferenceEquals(_vm, vm))
                return;

            try
            {
                if (_vm != null)
                    _vm.ContractSaved -= Vm_ContractSaved;
            }
            catch { }

            _vm = vm;

            try
            {
                if (_vm != null)
                    _vm.ContractSaved += Vm_ContractSaved;
            }
            catch { }
        }

        /// <summary>
        /// After a save, returns InnerTabs to the list page. It is posted through the dispatcher,
        /// so it runs on the UI thread after the current work, whichever thread raised the event.
        /// </summary>
        private void Vm_ContractSaved()
        {
            try
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    try { InnerTabs.SelectedIndex = 0; } catch { }
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
            catch { }
        }

        /// <summary>
        /// Opens the contract editor for a specific contract id inside this tab.
        /// Used for cross-tab navigation so users land directly on edit mode.
        /// </summary>
public void OpenContractById(int contractId)
        {
            try
            {
                // Ids of zero or below are ignored. The view model comes from this control's
                // DataContext or from the nearest ancestor that carries one.
                if (contractId <= 0) return;

                var vm = (this.DataContext as ViewModels.ContractsViewModel)
                         ?? FindAncestorDataContext<ViewModels.ContractsViewModel>(this);
                if (vm == null) return;


                // ✅ Make sure this tab is visible/active (cross-tab deep link)
                var mw = System.Windows.Window.GetWindow(this) as MainWindow;
                // Selects the enclosing TabItem only if it is one of MainTabs' own items. A
                // TabItem ancestor that belongs to another tab control is left unselected.
                if (mw != null)
                {
                    var mainTabs = mw.FindName("MainTabs") as System.Windows.Controls.TabControl;
                    if (mainTabs != null)
                    {
                        var tabItem = FindAncestor<System.Windows.Controls.TabItem>(this);
                        if (tabItem != null)
                        {
                            foreach (var o in mainTabs.Items)
                            {
                                if (ReferenceEquals(o, tabItem))
                                {
                                    mainTabs.SelectedItem = tabItem;
                                    break;
                                }
                            }
                        }
                    }
                }
                // 1) حدد العقد المطلوب
                var match = new ContractListItem { Id = contractId };
                // An id found in the loaded list reuses that row object, so the grid's selection
                // binding can match it. Otherwise a placeholder holding only the id is selected
                // and passed to the command.
                if (vm.Items != null && vm.Items.Count > 0)
                {
                    var found = vm.Items.FirstOrDefault(x => x.Id == contractId);
                    if (found != null) match = found;
                }

                vm.SelectedContract = match;

                // 2) افتح شاشة التعديل (تبقى في تبويب العقود)
                if (vm.OpenEditContractCommand?.CanExecute(match) == true)
                {
                    // InnerTabs moves to the editor page only when the command accepts the item.
                    // If CanExecute is false, nothing visible changes.
                    vm.OpenEditContractCommand.Execute(match);
                    try { InnerTabs.SelectedIndex = 1; } catch { }

                }
            }
            catch
            {
            }
        }

        
/// <summary>
/// فتح عملية «تجديد عقد» (نسخ) للعقد المحدد حسب المعرف.
/// </summary>
public bool OpenRenewalById(int contractId)
{
    try
    {
        // Same flow as OpenContractById, but it uses the renew command and reports whether the
        // command ran.
        if (contractId <= 0) return false;

        var vm = (this.DataContext as ViewModels.ContractsViewModel) ?? FindAncestorDataContext<ViewModels.ContractsViewModel>(this);
        if (vm == null) return false;

        // ✅ Ensure the outer tab is visible/active
        var mw = System.Windows.Window.GetWindow(this) as MainWindow;
        if (mw != null)
        {
            var mainTabs = mw.FindName("MainTabs") as System.Windows.Controls.TabControl;
            if (mainTabs != null)
            {
                var tabItem = FindAncestor<System.Windows.Controls.TabItem>(this);
                if (tabItem != null)
                {
                    foreach (var o in mainTabs.Items)
                    {
                        if (ReferenceEquals(o, tabItem))
                        {
                            mainTabs.SelectedItem = tabItem;
                            break;
                        }
                    }
                }
            }
        }

        // Same choice as in OpenContractById: the loaded row when present, otherwise a placeholder
        // with only the id.
        var match = vm.Items?.FirstOrDefault(x => x.Id == contractId)
                     ?? new ContractListItem { Id = contractId };

        vm.SelectedContract = match;

        if (vm.OpenRenewContractCommand?.CanExecute(match) == true)
        {
            vm.OpenRenewContractCommand.Execute(match);
            InnerTabs.SelectedIndex = 1; // إظهار العرض/التعديل في نفس التبويب
            return true;
        }

        return false;
    }
    catch
    {
        return false;
    }
}

private void ViewBtn_Click(object sender, RoutedEventArgs e)
        {
            // Reads the selection directly from the grid, then copies it into SelectedContract
            // before running the edit command.
            try
            {
                // تأكد من تمرير العقد المحدد إلى الـ ViewModel ثم تنفيذ الأمر.
                if (ContractsGrid == null || ContractsGrid.SelectedItem is not ContractListItem selected)
                {
                    System.Windows.MessageBox.Show("فضلاً اختر عقدًا أولاً.", "العقود", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                    return;
                }

                var vm = (this.DataContext as ViewModels.ContractsViewModel)
                         ?? FindAncestorDataContext<ViewModels.ContractsViewModel>(this);
                if (vm == null)
                    return;

                vm.SelectedContract = selected;

                if (vm.OpenEditContractCommand?.CanExecute(selected) == true)
                {
                    vm.OpenEditContractCommand.Execute(selected);
                    try { InnerTabs.SelectedIndex = 1; } catch { }
                }
            }
            catch
            {
            }
        }

        // فتح المدفوعات الخاصة بالعقد
        private void OpenPaymentsForContract_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The button's Tag is bound to its row item, so the clicked row's contract arrives
                // here. Ids of zero or below are ignored.
                if (sender is not System.Windows.Controls.Button btn) return;
                if (btn.Tag is not ContractListItem item || item.Id <= 0) return;

                var mw = System.Windows.Window.GetWindow(this) as MainWindow;
                if (mw == null) return;

                var mainTabs = mw.FindName("MainTabs") as System.Windows.Controls.TabControl;
                if (mainTabs == null) return;

                // The finance tab is found by name on the main window. Selecting it and running a
                // layout pass builds its content before FinanceTab is searched for.
                var finTabItem = mw.FindName("FinanceTabItem") as System.Windows.Controls.TabItem;
                if (finTabItem == null) return;

                mainTabs.SelectedItem = finTabItem;
                mainTabs.UpdateLayout();

                if (finTabItem.Content is not Views.FinanceTab finTab)
                    finTab = FindChild<Views.FinanceTab>(finTabItem);

                if (finTab == null) return;

                // The returned task is not awaited, so this handler returns immediately and the
                // surrounding catch does not see failures from that task.
                _ = finTab.OpenPaymentsForContractAsync(item.Id);
            }
            catch { }
        }


        private void ContractsGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                if (sender is not System.Windows.Controls.DataGrid grid)
                    return;

                // تجاهل الدبل كليك داخل خلايا الأزرار
                if (e.OriginalSource is System.Windows.DependencyObject dep)
                {
                    // Double-clicks inside a template column, such as the payments button column,
                    // are ignored, so clicking that button twice does not also open the editor.
                    var cell = FindAncestor<System.Windows.Controls.DataGridCell>(dep);
                    if (cell != null && cell.Column is System.Windows.Controls.DataGridTemplateColumn)
                        return;
                }

                // حدّث التحديد ثم افتح شاشة التعديل
                var row = System.Windows.Controls.ItemsControl.ContainerFromElement(grid, e.OriginalSource as System.Windows.DependencyObject) as System.Windows.Controls.DataGridRow;
                var item = row?.Item as ContractListItem;
                if (item == null)
                    return;

                var vm = (this.DataContext as ViewModels.ContractsViewModel)
                         ?? FindAncestorDataContext<ViewModels.ContractsViewModel>(this);
                if (vm == null)
                    return;

                vm.SelectedContract = item;

                if (vm.OpenEditContractCommand?.CanExecute(item) == true)
                {
                    vm.OpenEditContractCommand.Execute(item);
                    try { InnerTabs.SelectedIndex = 1; } catch { }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Refreshes tenant/property dropdown lists in the background (no focus handlers).
        /// </summary>
        private async void RefreshLookupsSilently()
        {
            try
            {
                // The timestamp is set before the await, so the 60-second limit counts from the
                // start of a refresh. A visibility change during a slow refresh therefore does not
                // queue another.
                _lastAutoRefreshAt = DateTime.UtcNow;

                var vm = (this.DataContext as ViewModels.ContractsViewModel)
                         ?? FindAncestorDataContext<ViewModels.ContractsViewModel>(this);
                if (vm == null)
                    return;

                // If this throws, the flag stays false and the next refresh forces again.
                await vm.SmartRefreshLookupsAsync(force: !_autoRefreshedOnce);
                _autoRefreshedOnce = true;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Depth-first search that tries visual children first, then logical children, and returns
        /// the first T below parent; parent itself never matches. The logical pass can find content
        /// that has no visual tree yet.
        /// </summary>
        private static T? FindChild<T>(DependencyObject? parent) where T : DependencyObject
        {
            if (parent == null) return null;

            if (parent is Visual || parent is System.Windows.Media.Media3D.Visual3D)
            {
                int count = VisualTreeHelper.GetChildrenCount(parent);
                for (int i = 0; i < count; i++)
                {
                    var child = VisualTreeHelper.GetChild(parent, i);
                    if (child is T t) return t;
                    var found = FindChild<T>(child);
                    if (found != null) return found;
                }
            }

            foreach (var obj in LogicalTreeHelper.GetChildren(parent))
            {
                if (obj is DependencyObject d)
                {
                    if (d is T t) return t;
                    var found = FindChild<T>(d);
                    if (found != null) return found;
                }
            }

            return null;
        }

        /// <summary>
        /// Walks upward from start, preferring the logical parent and falling back to the visual
        /// parent. Returns the first DataContext of type T, including start's own.
        /// </summary>
        private static T? FindAncestorDataContext<T>(DependencyObject start) where T : class
        {
            DependencyObject? current = start;
            while (current != null)
            {
                if (current is FrameworkElement fe && fe.DataContext is T match)
                    return match;

                current = LogicalTreeHelper.GetParent(current) ?? VisualTreeHelper.GetParent(current);
            }
            return null;
        }

        /// <summary>
        /// The same upward walk, returning the first element of type T, with start itself included.
        /// Used to find the enclosing TabItem or DataGridCell.
        /// </summary>
        private static T? FindAncestor<T>(DependencyObject start) where T : DependencyObject
        {
            DependencyObject? current = start;
            while (current != null)
            {
                if (current is T match)
                    return match;

                current = LogicalTreeHelper.GetParent(current) ?? VisualTreeHelper.GetParent(current);
            }
            return null;
        }
    }
}
