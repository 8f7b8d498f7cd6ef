/*
 * Hosts the main tabbed window and decides, from the signed-in user's AuthContext, which sections,
 * buttons and header details appear. The constructor wires static routing events, two timers and
 * tab selection, and then a deferred background pass sets the reset and backup buttons and the
 * header user name. On the first Loaded event the tab items are resolved once, visibility is
 * computed through reflection-based role, flag and permission probes, and some section views are
 * built at once while finance, employees affairs and tasks wait for first selection. Per-tab
 * loaded flags and cached view models are shared by the Ensure helpers, the selection handler and
 * the public routing methods, so each tab keeps a single view. Closed detaches every handler and
 * stops both timers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using Microsoft.Data.SqlClient;
using IxreNor.Controls;
using IxreNor.Infrastructure;
using IxreNor.Infrastructure.Auth;
using IxreNor.Infrastructure.Maintenance;
using IxreNor.Infrastructure.Runtime;
using IxreNor.ViewModels;
using IxreNor.Services;

// ✅ مهم: حتى يكون الكلاس Window هو MainWindow داخل namespace Views
namespace IxreNor.Views
{
    public partial class MainWindow : Window
    {
        // ✅ Design-mode guard
        private static bool IsDesignMode => DesignerProperties.GetIsInDesignMode(new DependencyObject());

        /// <summary>
        /// Per-tab flags that are set once a view has been attached to its TabItem. The selection
        /// handler reads them to avoid rebuilding a view, and SyncExistingTabStates sets them for
        /// views that are already present when the window loads.
        /// </summary>
        private bool _contractsLoaded;
        private bool _financeLoaded;
        private bool _powersOfAttorneyLoaded;
        private bool _legalTransactionsLoaded;
        private bool _employeesAffairsLoaded;
        /// <summary>
        /// Loaded can be raised more than once for the same window, for example when it re-enters
        /// the visual tree, so this flag makes the role and tab setup in Window_Loaded run only the
        /// first time.
        /// </summary>
        private bool _didWindowLoadedOnce;
        /// <summary>
        /// Guards against overlapping checks: Window_Loaded and the 15-second tick both call
        /// CheckServerConnectionAsync, and a slow CanConnectAsync can still be awaiting when the
        /// next tick fires.
        /// </summary>
        private bool _serverConnectionCheckRunning;
        /// <summary>
        /// Remembers that the loss message was already shown, so one outage produces one loss
        /// message and one restored message instead of a box on every failing tick.
        /// </summary>
        private bool _serverConnectionLossNotified;
        private readonly DispatcherTimer _serverConnectionTimer = new DispatcherTimer();
        /// <summary>
        /// Background priority lets input and rendering run before the badge poll whenever both are
        /// queued on the dispatcher.
        /// </summary>
        private readonly DispatcherTimer _tasksBadgeTimer = new DispatcherTimer(DispatcherPriority.Background);
        private bool _tasksBadgeRefreshRunning;
        /// <summary>
        /// Cached header control, resolved from the generated HdrSecondary field or by a tree
        /// search. It stays null until EnsureSecondaryHeaderReady or UpdateBranding has found it.
        /// </summary>
        private SecondaryHeader _secondaryHeader;
        private UsersTabViewModel _usersTabVm;
        /// <summary>
        /// One ContractsViewModel shared by every contracts view this window builds or adopts, so
        /// its state survives if the view is found again or rebuilt.
        /// </summary>
        private ContractsViewModel _contractsVm;
        private TabItem _paymentsTabItemInFinance;      // حفظ عنصر تبويب المالية
        private TabItem _contractsTabItem;              // حفظ عنصر تبويب العقود
        private TabItem _financeTabItem;                // حفظ عنصر تبويب المالية
        private TabItem _powersOfAttorneyTabItem;       // حفظ عنصر تبويب التوكيلات
        private TabItem _legalTransactionsTabItem;      // حفظ عنصر تبويب المعاملات القانونية
        private TabItem _tasksTabItem;                  // تبويب المهام الداخلية
        private TabItem _employeesAffairsTabItem;       // حفظ عنصر تبويب شؤون الموظفين
        /// <summary>
        /// Built on the first backup click and then reused, so anything entered in it survives
        /// while the overlay is hidden.
        /// </summary>
        private DatabaseBackupView _databaseBackupView;  // واجهة النسخ الاحتياطي (تُنشأ عند الحاجة)
        /// <summary>
        /// InitializeComponent must run first so the named XAML elements exist. In the designer the
        /// constructor stops right after it, so no static events, timers or deferred work are
        /// attached there.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            if (IsDesignMode)
                return;

            // ✅ ربط Router فتح سندات الصرف (مع فلتر)
            try
            {
                // Static events hold a reference to this window until MainWindow_Closed removes
                // the handlers. Removing before adding leaves exactly one subscription from this
                // instance even if this code runs twice.
                PayrollRunsViewModel.OpenExpenseVouchersRequested -= PayrollRunsViewModel_OpenExpenseVouchersRequested;
                PayrollRunsViewModel.OpenExpenseVouchersRequested += PayrollRunsViewModel_OpenExpenseVouchersRequested;

                TasksTab.UnreadCountChanged -= TasksTab_UnreadCountChanged;
                TasksTab.UnreadCountChanged += TasksTab_UnreadCountChanged;

                Closed -= MainWindow_Closed;
                Closed += MainWindow_Closed;
            }
            catch { }

            // ✅ افتح النافذة بالحجم الكبير (تعبئة الشاشة) مع بقاء الأزرار الطبيعية للنافذة.
            WindowState = WindowState.Maximized;


            // ✅ اربط الحدث هنا (أفضل من الغرق في XAML)
            Loaded -= Window_Loaded;
            Loaded += Window_Loaded;

            // The connection timer gets its interval and handler only in server database mode. It
            // is started in Window_Loaded, and in local mode it never ticks.
            if (AppDbContextFactory.IsServerDatabaseMode)
            {
                _serverConnectionTimer.Interval = TimeSpan.FromSeconds(15);
                _serverConnectionTimer.Tick -= ServerConnectionTimer_Tick;
                _serverConnectionTimer.Tick += ServerConnectionTimer_Tick;
            }

            // The badge timer is configured for every database mode here but started only in
            // Window_Loaded, after the first layout pass.
            _tasksBadgeTimer.Interval = TimeSpan.FromSeconds(20);
            _tasksBadgeTimer.Tick -= TasksBadgeTimer_Tick;
            _tasksBadgeTimer.Tick += TasksBadgeTimer_Tick;

            // ✅ عند تغيير التبويب: حمّل التبويب الخامل عند أول فتح (Lazy Loading)
            if (FindName("MainTabs") is TabControl tabs)
            {
                tabs.SelectionChanged -= MainTabs_SelectionChanged;
                tabs.SelectionChanged += MainTabs_SelectionChanged;
            }

            // Deferred pass, queued at Background priority with a 300 ms delay, that sets the two
            // buttons and the header user name. Window_Loaded later assigns the same buttons from
            // its own rules, so whichever of the two runs last decides what is shown. Any
            // exception is swallowed so the window still opens.
            Dispatcher.InvokeAsync(async () =>
            {
                try
                {
                    await System.Threading.Tasks.Task.Delay(300);

                    // The result can be null when neither AuthService nor the application
                    // properties hold a user. Every helper below treats a null context as having
                    // no roles.
                    var ctx = TryGetAuthContext();

    // ✅ زر التهيئة (المصنع) للـ SysRoot فقط (أو إكس مينو يدوي بدون Context)
    bool canFactoryReset = IsSysroot(ctx) || (ctx == null);
    // With a null context the reset button is shown here as well. The click handler checks again
    // with IsSysroot and the hidden reset permission, and both of those return false for a null
    // context.
    FactoryResetButton.Visibility = canFactoryReset ? Visibility.Visible : Visibility.Collapsed;

    // ✅ زر النسخ الاحتياطي للمديرين و SysRoot
    BackupButton.Visibility = CanUseBackup(ctx) ? Visibility.Visible : Visibility.Collapsed;

    // أضف رأس ثانوي ثابت (بدون تغيير تصميم الشاشة الحالية)
    EnsureSecondaryHeaderReady();

    // GetUserDisplayName returns an empty string for a null context, so the header then shows no
    // name.
    if (_secondaryHeader != null)
    {
        _secondaryHeader.CurrentUserName = GetUserDisplayName(ctx);
    }
                }
                catch { }
            }, DispatcherPriority.Background);
        }

        /// <summary>
        /// Undoes the wiring made by the constructor and by EnsureSecondaryHeaderReady. Each group
        /// sits in its own try block, so a failure in one group does not skip the others. Stopping
        /// the timers here keeps ticks from running against a closed window.
        /// </summary>
        private void MainWindow_Closed(object sender, EventArgs e)
        {
            try
            {
                PayrollRunsViewModel.OpenExpenseVouchersRequested -= PayrollRunsViewModel_OpenExpenseVouchersRequested;
                TasksTab.UnreadCountChanged -= TasksTab_UnreadCountChanged;
                if (_secondaryHeader != null)
                    _secondaryHeader.TasksBellClicked -= SecondaryHeader_TasksBellClicked;
            }
            catch { }

            try
            {
                Loaded -= Window_Loaded;
                _serverConnectionTimer.Stop();
                _serverConnectionTimer.Tick -= ServerConnectionTimer_Tick;
                _tasksBadgeTimer.Stop();
                _tasksBadgeTimer.Tick -= TasksBadgeTimer_Tick;
            }
            catch { }

            try
            {
                if (FindName("MainTabs") is TabControl tabs)
                    tabs.SelectionChanged -= MainTabs_SelectionChanged;
            }
            catch { }
        }

        /// <summary>
        /// Entry point for the static payroll event. The key is passed straight to the router, and
        /// exceptions are dropped so they never return to the code that raised the event.
        /// </summary>
        private void PayrollRunsViewModel_OpenExpenseVouchersRequested(string autoKey)
        {
            // نفس آلية Router
            try { OpenExpenseVouchersByAutoKey(autoKey); } catch { }
        }

        /// <summary>
        /// استدعاء بعد الحفظ: افتح تبويب المالية + تبويب (سندات الصرف) + طبّق فلتر AutoKey.
        /// </summary>
        public void OpenExpenseVouchersByAutoKey(string autoKey)
        {
            // All steps below need the generated tab fields and live views, which do not exist in
            // the designer.
            if (IsDesignMode)
                return;

            try
            {
                // A blank key returns silently with no message, so callers receive no feedback for
                // an empty key.
                if (string.IsNullOrWhiteSpace(autoKey))
                    return;

                // 1) تأكد من وجود تبويب المالية
                if (_financeTabItem == null)
                    _financeTabItem = FindFinanceTabItem();

                // No finance tab was found by header text or by a contained FinanceTab. The key is
                // added to the message so the user can still look up the voucher by hand.
                if (_financeTabItem == null)
                {
                    MessageBox.Show("تعذر العثور على تبويب المالية.\nKEY: " + autoKey, "Router",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // 2) حمّل داخل التبويب (إن لم يكن محملاً)
                var finance = EnsureFinanceTabCreated();
                // The finance view is built before the outer tab is selected. FindChild also walks
                // the logical tree, which lets it reach the inner controls of a view that has not
                // been rendered yet.
                if (finance == null)
                {
                    MessageBox.Show("تم فتح المالية ولكن لم يتم العثور على FinanceTab داخلها.\nKEY: " + autoKey, "Router",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // 3) افتح تبويب المالية (تأكيد)
                try
                {
                    // FindName and the generated MainTabs field point to the same control. If the
                    // first path throws, the catch repeats the assignment through the field.
                    if (FindName("MainTabs") is TabControl mainTabs)
                        mainTabs.SelectedItem = _financeTabItem;
                    else
                        MainTabs.SelectedItem = _financeTabItem;
                }
                catch
                {
                    try { MainTabs.SelectedItem = _financeTabItem; } catch { }
                }

                // 4) جد TabControl داخل FinanceTab
                var innerTabs = FindChild<TabControl>(finance);
                // FindChild returns the first TabControl found depth-first inside the finance
                // view, searching visual children before logical ones, so the outermost tab strip
                // of that view is the one expected here.
                if (innerTabs == null)
                {
                    MessageBox.Show("تم فتح المالية ولكن لم يتم العثور على التبويبات الداخلية.\nKEY: " + autoKey, "Router",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // 5) جد TabItem (سندات الصرف) على أساس العنوان
                TabItem target = null;

                // Walks the inner items in order and takes the first TabItem whose trimmed string
                // header contains one of the four voucher or expense phrases. Headers that are not
                // strings, such as custom header content, are skipped.
                foreach (var it in innerTabs.Items)
                {
                    if (it is not TabItem ti) continue;

                    var header = ti.Header as string;
                    if (string.IsNullOrWhiteSpace(header)) continue;

                    var h = header.Trim();
                    if (h.Contains("سندات الصرف") || h.Contains("سند صرف") || h.Contains("مصروف") || h.Contains("مصروفات"))
                    {
                        target = ti;
                        break;
                    }
                }

                // When no header matches, the inner selection is left unchanged and every lookup
                // below is skipped, because each requires target, so control ends at the final
                // information message.
                if (target != null)
                    innerTabs.SelectedItem = target;

                // 6) طبّق الفلتر (نحاول على المحتوى الحالي)
                try
                {
                    // أحياناً التبويب مباشرة ContentControl ويحتوي ExpenseVouchersTab
if (target != null)
{
    // First attempt: the matched tab holds an ExpenseVouchersTab, either as direct content or
    // somewhere inside it. A successful filter ends the method.
    ExpenseVouchersTab evTab =
        (target.Content as ExpenseVouchersTab) ??
        FindChild<ExpenseVouchersTab>(target);

                        if (evTab != null)
                        {
                            evTab.ApplyAutoKeyFilter(autoKey);
                            return;
                        }
                    }
                }
                catch { }

                // ✅ إن لم يتم العثور عليه، حاول داخل TabControl الخاص بالسندات (Add / List)
                try
                {
                    if (target != null)
{
    // Second attempt: the matched tab holds its own TabControl. Its first item is selected and
    // treated as the voucher list.
    var evHost =
        (target.Content as TabControl) ??
        FindChild<TabControl>(target);

                        if (evHost != null)
                        {
                            // افتح تبويب قائمة السندات إن أمكن (غالباً أول تبويب)
                            try { evHost.SelectedIndex = 0; } catch { }

                            TabItem listTab = null;
                            try
                            {
                                if (evHost.Items.Count > 0)
                                    listTab = evHost.Items[0] as TabItem;
                            }
                            catch { listTab = null; }

                            // If the first item is not a TabItem, the whole inner TabControl is
                            // searched for the list view; otherwise the list view is taken from
                            // that item's content or its descendants.
                            var listView =
                                (listTab == null)
                                    ? FindChild<ExpenseVouchersListTab>(evHost)
                                    : (listTab.Content as ExpenseVouchersListTab) ?? FindChild<ExpenseVouchersListTab>(listTab);

                            if (listView != null)
                            {
                                listView.ApplyAutoKeyFilter(autoKey);
                                return;
                            }
                        }
                    }
                }
                catch { }

                // ✅ نسخة مباشرة من سندات الصرف داخل نفس التبويب
                try
                {
                    if (target != null)
{
    var evView =
        (target.Content as ExpenseVouchersTab) ??
        FindChild<ExpenseVouchersTab>(target);

                        if (evView != null)
                        {
                            evView.ApplyAutoKeyFilter(autoKey);
                            return;
                        }
                    }
                }
                catch { }

                // Reached when no voucher tab matched or none of the attempts found a view that
                // could take the filter. The outer tab is still left on finance.
                MessageBox.Show(
                    "تم فتح المالية. لم يتم العثور على واجهة سندات الصرف (ExpenseVouchersTab) لتطبيق الفلتر.\nKEY: " + autoKey,
                    "Router",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Failures that no inner step catches end up here, and the exception text is shown
                // with the Router caption.
                MessageBox.Show("فشل Router.\n" + ex.Message, "Router", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// async void because it is an event handler. In server mode the first connection check is
        /// awaited before any tab setup, so role-based visibility waits until CanConnectAsync
        /// returns, which can take as long as the connection timeout.
        /// </summary>
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (IsDesignMode)
                return;

            // ✅ منع التكرار
            if (_didWindowLoadedOnce)
                return;

            _didWindowLoadedOnce = true;

            if (AppDbContextFactory.IsServerDatabaseMode)
            {
                // The timer starts before the first check is awaited. A tick that arrives while
                // that check is still running finds the running flag set and returns at once.
                _serverConnectionTimer.Start();
                await CheckServerConnectionAsync();
            }

            // The badge timer starts in both database modes. Each tick re-reads the current user,
            // so a later sign-in is picked up on the next 20-second tick.
            _tasksBadgeTimer.Start();
            try
            {
                var ctx = TryGetAuthContext();
// ------------------------------
// Find TabItems بالاسم (مصدر واحد فقط)
// ------------------------------
_contractsTabItem = FindByName<TabItem>("ContractsTabItem");
// Finance is found by its header text or by a contained FinanceTab rather than by name. Every
// later finance lookup goes through the same helper, so all of them agree on which tab it is.
_financeTabItem = FindFinanceTabItem();
_powersOfAttorneyTabItem = FindByName<TabItem>("PowersOfAttorneyTabItem");
_legalTransactionsTabItem = FindByName<TabItem>("LegalTransactionsTabItem");
_tasksTabItem = FindByName<TabItem>("TasksTabItem");
_employeesAffairsTabItem = FindByName<TabItem>("EmployeesAffairsTabItem");

// Must follow the field lookups above, because it inspects those fields to mark views that already
// exist as loaded.
SyncExistingTabStates();

// إخفاء تبويب الحوالات الرئيسي
var paymentsTab = FindByName<TabItem>("PaymentsTabItem");
// The standalone payments tab is collapsed for every user, including administrators, and no code
// below makes it visible again.
if (paymentsTab != null)
    paymentsTab.Visibility = Visibility.Collapsed;

// تحميل كسول آمن: لا تبنِ واجهات الأقسام الثقيلة ولا الاتصالات قبل دخول صاحب التبويب الفعلي.
PrepareLazyTab(_employeesAffairsTabItem);
_employeesAffairsLoaded = false;

// Fallback when no user context is available: every main section except employees affairs is made
// visible, and dashboard, contracts and finance keep their XAML default. The branch returns early,
// so the role checks below, which call methods directly on ctx, never run with a null context.
if (ctx == null)
{
    // fallback
    UsersTabItem.Visibility = Visibility.Visible;
    IdentityTabItem.Visibility = Visibility.Visible;
    CustomersTabItem.Visibility = Visibility.Visible;
    PowersOfAttorneyTabItem.Visibility = Visibility.Visible;
    LegalTransactionsTabItem.Visibility = Visibility.Visible;
    TasksTabItem.Visibility = Visibility.Visible;
    if (_employeesAffairsTabItem != null) _employeesAffairsTabItem.Visibility = Visibility.Collapsed;

            // The reset button is shown again here for the null context. Backup is always hidden,
            // because CanUseBackup needs a context.
            FactoryResetButton.Visibility = Visibility.Visible;
            BackupButton.Visibility = Visibility.Collapsed;
            EnsureValidSelectedTab();

            EnsureSecondaryHeaderReady();
            if (_secondaryHeader != null)
            {
                _secondaryHeader.CurrentUserName = string.Empty;
            }
            // In this branch the users setup and the tasks badge are awaited one after another. In
            // the role branch they are queued on the dispatcher instead.
            await EnsureUsersTabBoundAndInitializedAsync(null);
            EnsureTasksTabCreated(null);
            // With a null argument, RefreshTasksBadgeAsync falls back to AuthContext.Current. If
            // that also has no positive UserId, the badge is set to zero and the tab header shows
            // no count.
            await RefreshTasksBadgeAsync(null);

            // ✅ تحديث لوحة التحكم
            try
            {
                if (FindName("DashboardView") is DashboardTab dashboard &&
                    dashboard.DataContext is DashboardViewModel dashboardVm)
                {
                    // Runs only when the dashboard view's DataContext is a DashboardViewModel.
                    // Passing default gives a token that never cancels, so the refresh runs to
                    // completion or throws into the empty catch.
                    await dashboardVm.RefreshAsync(default);
                }
            }
            catch (Exception) { }

            // Powers of attorney and legal transactions are built immediately in this branch.
            // Contracts is not built here, so it waits for its first selection.
            EnsurePowersOfAttorneyTabCreated();
            EnsureLegalTransactionsTabCreated();
            return;
}

// ------------------------------
// صلاحيات مطابقة لأسماء الرتب
// ------------------------------
bool isAdmin =
    IsAdmin(ctx) ||
    IsSysroot(ctx) ||
    GetBoolProp(ctx, "CanEditAll") ||
    GetBoolProp(ctx, "IsSystem");

// isAdmin, computed just above, combines the IsAdmin and IsSysroot checks with two boolean
// properties read by reflection. It turns on every section below except where a role explicitly
// excludes it.
bool showUsers =
    isAdmin ||
    HasPermission(ctx, "Users.View");

bool showIdentity =
    isAdmin ||
    GetBoolProp(ctx, "IsTeamLead") ||
    HasRole(ctx, "Lawyer.Primary") ||
    HasRole(ctx, "Lawyer.Associate") ||
    HasRole(ctx, "Team.Manager") ||
    HasPermission(ctx, "Identity.View");

// ctx.HasAny is called directly here, which relies on the null-context branch above having already
// returned.
bool showCustomers =
    isAdmin ||
    GetBoolProp(ctx, "IsTeamLead") ||
    HasRole(ctx, "Lawyer.Primary") ||
    HasRole(ctx, "Lawyer.Associate") ||
    HasRole(ctx, "Finance.Accountant") ||
    ctx.HasAny(new[] { "Customers.View", "Clients.View" });

// لوحة التحكم: متاحة فقط للقيادة والمدير والمحامي الأساسي والمحاسبة.
bool isAssociateLawyer = HasRole(ctx, "Lawyer.Associate") || HasRole(ctx, "lawyer.associate");
// Every HasRole call is an exact match against the Roles strings, ignoring case, so each role
// group lists the spellings it accepts; the primary group also accepts a plain Lawyer role.
bool isPrimaryLawyer = HasRole(ctx, "Lawyer.Primary") || HasRole(ctx, "Lawyer") || HasRole(ctx, "lawyer") || HasRole(ctx, "lawyer.primary");
bool isAccountant = HasRole(ctx, "Finance.Accountant") || HasRole(ctx, "accountant") || HasRole(ctx, "Finance.Accountant");
bool isManager = HasRole(ctx, "Team.Manager") || HasRole(ctx, "team_manager") || HasRole(ctx, "Manager");

// Associate lawyers are shut out of the dashboard even when another flag applies. For example, a
// user with IsAdmin true who also holds Lawyer.Associate gets showDashboard = !true && (...) =
// false, and the same rule applies to finance.
bool showDashboard = !isAssociateLawyer && (
    isAdmin ||
    isManager || isAccountant || isPrimaryLawyer);

// Contracts, unlike dashboard and finance, includes associate lawyers, so an associate sees
// contracts, powers of attorney and legal transactions but neither dashboard nor finance.
bool showContracts = isAdmin || isPrimaryLawyer || isManager || isAssociateLawyer;

bool showFinance = !isAssociateLawyer && (
    isAdmin ||
    isManager || isAccountant || isPrimaryLawyer);

// Also calls ctx.HasPermission directly instead of going through the reflection-based
// HasPermission helper.
bool showPowersOfAttorney =
    isAdmin ||
    isPrimaryLawyer || isManager || isAssociateLawyer ||
    ctx.HasPermission("PowersOfAttorney.View");

bool showLegalTransactions =
    isAdmin ||
    isPrimaryLawyer || isManager || isAssociateLawyer ||
    ctx.HasAny(new[] { "LegalTransactions.View", "LegalCases.View", "Cases.View" });

// Employees affairs is limited to admins and accountants. Its view is built only when the tab is
// first selected.
bool showEmployeesAffairs =
    isAdmin ||
    isAccountant;

// ------------------------------
// تطبيق الظهور
// ------------------------------
UsersTabItem.Visibility = showUsers ? Visibility.Visible : Visibility.Collapsed;
IdentityTabItem.Visibility = showIdentity ? Visibility.Visible : Visibility.Collapsed;
CustomersTabItem.Visibility = showCustomers ? Visibility.Visible : Visibility.Collapsed;
// The generated fields are null-checked here, although the first three assignments above use their
// fields without a check.
if (DashboardTabItem != null) DashboardTabItem.Visibility = showDashboard ? Visibility.Visible : Visibility.Collapsed;
if (_contractsTabItem != null) _contractsTabItem.Visibility = showContracts ? Visibility.Visible : Visibility.Collapsed;
if (_financeTabItem != null) _financeTabItem.Visibility = showFinance ? Visibility.Visible : Visibility.Collapsed;
if (_employeesAffairsTabItem != null) _employeesAffairsTabItem.Visibility = showEmployeesAffairs ? Visibility.Visible : Visibility.Collapsed;
if (PowersOfAttorneyTabItem != null) PowersOfAttorneyTabItem.Visibility = showPowersOfAttorney ? Visibility.Visible : Visibility.Collapsed;
if (LegalTransactionsTabItem != null) LegalTransactionsTabItem.Visibility = showLegalTransactions ? Visibility.Visible : Visibility.Collapsed;
// The tasks tab is visible to every signed-in user. Its content is built lazily by
// EnsureTasksTabCreated.
if (TasksTabItem != null) TasksTabItem.Visibility = Visibility.Visible;

            // ✅ تأكد من إنشاء تبويب العقود
if (showContracts && _contractsTabItem != null)
{
    // Contracts is built at load when allowed. This sets _contractsLoaded, so the later selection
    // of that tab does nothing more.
    try { EnsureContractsTabCreated(); }
    catch { }
}

// ✅ فتح فوري للتوكيلات والمعاملات القانونية بدون تأخير
if (showPowersOfAttorney)
    EnsurePowersOfAttorneyTabCreated();

// Both views are built now whenever the user may see them, whichever tab is selected first.
if (showLegalTransactions)
    EnsureLegalTransactionsTabCreated();

// The reset button now depends only on the sysroot user-name check, replacing whatever the
// deferred constructor pass set.
FactoryResetButton.Visibility = IsSysroot(ctx) ? Visibility.Visible : Visibility.Collapsed;
                BackupButton.Visibility = CanUseBackup(ctx) ? Visibility.Visible : Visibility.Collapsed;

// إذا التاب الافتراضي مخفي
EnsureValidSelectedTab();

// أضف رأس ثانوي ثابت (بدون تغيير تصميم الشاشة الحالية)
EnsureSecondaryHeaderReady();

// The header is resolved and the bell handler attached before the display name is written, because
// the name needs the cached control.
if (_secondaryHeader != null)
{
    _secondaryHeader.CurrentUserName = GetUserDisplayName(ctx);
}

            // Queued at Background so the rest of Loaded goes on without waiting. The tasks
            // returned by these callbacks are not awaited here, and failures are caught inside the
            // two methods.
            Dispatcher.InvokeAsync(() => EnsureUsersTabBoundAndInitializedAsync(ctx), DispatcherPriority.Background);
            Dispatcher.InvokeAsync(async () => await RefreshTasksBadgeAsync(ctx), DispatcherPriority.Background);

_paymentsTabItemInFinance = _financeTabItem;

        // ✅ تحديث لوحة التحكم
        try
        {
            // The dashboard refresh is the last step of the role branch, after all visibility and
            // header updates. Its exceptions are ignored.
            if (FindName("DashboardView") is DashboardTab dashboard &&
                dashboard.DataContext is DashboardViewModel dashboardVm)
            {
                await dashboardVm.RefreshAsync(default);
            }
        }
        catch (Exception) { }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Drives lazy loading: choosing a main tab for the first time builds its view, and
        /// choosing any main tab hides the backup overlay.
        /// </summary>
        private void MainTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (IsDesignMode)
                return;

            try
            {
                // SelectionChanged bubbles, so TabControls inside the tab views raise it here too.
                // The OriginalSource check below keeps only changes made on MainTabs itself.
                if (sender is not TabControl tabs)
                    return;

                // تجاهل أحداث التبويبات الداخلية
                if (e.OriginalSource is not TabControl source || !ReferenceEquals(source, tabs))
                    return;

                if (tabs.SelectedItem is not TabItem selected)
                    return;

                // BackupHost covers the tab content in the same grid row, so leaving it visible
                // would hide whichever tab was just chosen.
                HideBackupHost();

                if (_contractsTabItem != null && ReferenceEquals(selected, _contractsTabItem) && !_contractsLoaded)
                    EnsureContractsTabCreated();

                if (_financeTabItem != null && ReferenceEquals(selected, _financeTabItem) && !_financeLoaded)
                    EnsureFinanceTabCreated();

                // Employees affairs has no Ensure helper. The flag is set before the view is
                // created, so the view is built at most once even if its constructor throws.
                if (_employeesAffairsTabItem != null && ReferenceEquals(selected, _employeesAffairsTabItem) && !_employeesAffairsLoaded)
                {
                    _employeesAffairsLoaded = true;
                    _employeesAffairsTabItem.Content = new EmployeesAffairsTab();
                }

                // No loaded flag is checked for these two, because their Ensure helpers return
                // early on their own once a view is present.
                if (_powersOfAttorneyTabItem != null && ReferenceEquals(selected, _powersOfAttorneyTabItem))
                    EnsurePowersOfAttorneyTabCreated();

                if (_legalTransactionsTabItem != null && ReferenceEquals(selected, _legalTransactionsTabItem))
                    EnsureLegalTransactionsTabCreated();

                // Runs on every selection of the tasks tab, so an existing tasks view also has its
                // auth context refreshed each time it is opened.
                if (_tasksTabItem != null && ReferenceEquals(selected, _tasksTabItem))
                    EnsureTasksTabCreated(TryGetAuthContext());
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Clears any content the tab already has so it starts empty and is filled on first
        /// selection. A null tab is ignored.
        /// </summary>
        private static void PrepareLazyTab(TabItem tab)
        {
            if (tab == null)
                return;

            if (tab.Content != null)
                tab.Content = null;
        }

        /// <summary>
        /// async void timer handler. The check catches its own connection errors, so nothing
        /// escapes except from the message boxes.
        /// </summary>
        private async void ServerConnectionTimer_Tick(object sender, EventArgs e)
        {
            await CheckServerConnectionAsync();
        }

        /// <summary>
        /// Opens a fresh context for each check and disposes it afterwards, and any exception
        /// counts as disconnected. For example, tick 1 fails, so the flag is set and the loss box
        /// appears; tick 2 also fails and shows nothing; tick 3 succeeds, so the flag clears and
        /// the restored box appears.
        /// </summary>
        private async Task CheckServerConnectionAsync()
        {
            if (!AppDbContextFactory.IsServerDatabaseMode || _serverConnectionCheckRunning)
                return;

            _serverConnectionCheckRunning = true;
            bool connected = false;
            try
            {
                using (var db = AppDbContextFactory.CreateDbContext())
                {
                    connected = await db.Database.CanConnectAsync();
                }
            }
            catch (Exception)
            {
                connected = false;
            }
            finally
            {
                _serverConnectionCheckRunning = false;
            }

            // The notified flag is set before the modal box opens. A modal box keeps pumping
            // dispatcher messages, so further ticks can run while it is open, and the flag stops
            // them from stacking more boxes.
            if (!connected && !_serverConnectionLossNotified)
            {
                _serverConnectionLossNotified = true;
                MessageBox.Show(this,
                    "انقطع الاتصال بقاعدة بيانات الخادم. لم يتم حفظ العملية الحالية، ولن ينتقل البرنامج إلى قاعدة بيانات محلية. تحقق من اتصال الإنترنت أو الشبكة ثم أعد المحاولة.",
                    "انقطاع اتصال الخادم",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error,
                    MessageBoxResult.OK,
                    MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
            }
            else if (connected && _serverConnectionLossNotified)
            {
                _serverConnectionLossNotified = false;
                MessageBox.Show(this,
                    "تمت استعادة الاتصال بقاعدة بيانات الخادم. يمكنك إعادة تنفيذ العملية التي لم تُحفظ.",
                    "تمت استعادة الاتصال",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information,
                    MessageBoxResult.OK,
                    MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
            }
        }

        /// <summary>
        /// The demo check comes before the permission check, so demo users always get the demo
        /// message. Permission is read from the current context on every click, not from the
        /// button's visibility.
        /// </summary>
        private void BackupButton_Click(object sender, RoutedEventArgs e)
        {
            if (IsDesignMode)
                return;

            if (AppRuntimeOptions.IsDemoEdition)
            {
                MessageBox.Show("خاصية النسخ الاحتياطي للبيانات غير متاحة في النسخة التجريبية.", "النسخة التجريبية",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (!CanUseBackup(TryGetAuthContext()))
            {
                MessageBox.Show("صلاحية مرفوضة. النسخ الاحتياطي متاح فقط للأدمن و SysAdmin.", "مرفوض",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (_databaseBackupView == null)
                _databaseBackupView = new DatabaseBackupView();

            // The host shares the tab content row, and its white background covers the tabs until
            // the next main-tab selection calls HideBackupHost.
            BackupHost.Content = _databaseBackupView;
            BackupHost.Visibility = Visibility.Visible;
            _databaseBackupView.Focus();
        }

        private void HideBackupHost()
        {
            try
            {
                if (BackupHost != null)
                    BackupHost.Visibility = Visibility.Collapsed;
            }
            catch { }
        }

        /// <summary>
        /// Adopts views that are already present in the tab items: it marks them loaded, takes the
        /// contracts view model, and gives powers of attorney or legal transactions a view model
        /// when they have none. Each tab is handled in its own try block.
        /// </summary>
        private void SyncExistingTabStates()
        {
            try
            {
                if (_contractsTabItem?.Content is ContractsTab contractsView)
                {
                    _contractsLoaded = true;
                    if (contractsView.DataContext is ContractsViewModel contractsVm)
                        _contractsVm = contractsVm;
                }
            }
            catch { }

            try
            {
                if (_financeTabItem?.Content is FinanceTab)
                    _financeLoaded = true;
            }
            catch { }

            try
            {
                if (_powersOfAttorneyTabItem?.Content is PowersOfAttorneyTab powersView)
                {
                    _powersOfAttorneyLoaded = true;
                    if (powersView.DataContext == null)
                        powersView.DataContext = new PowersOfAttorneyViewModel();
                }
            }
            catch { }

            try
            {
                if (_legalTransactionsTabItem?.Content is LegalTransactionsTab legalView)
                {
                    _legalTransactionsLoaded = true;
                    if (legalView.DataContext == null)
                        legalView.DataContext = new LegalTransactionsViewModel();
                }
            }
            catch { }

            try
            {
                if (_employeesAffairsTabItem?.Content is EmployeesAffairsTab)
                    _employeesAffairsLoaded = true;
            }
            catch { }
        }

        /// <summary>
        /// Wraps FindName so a lookup failure or a wrong type both come back as null.
        /// </summary>
        private T FindByName<T>(string name) where T : class
        {
            try
            {
                return FindName(name) as T;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Binds the first UsersTab found anywhere in the window to one shared view model. The user
        /// context is set before InitializeAsync, and permissions are refreshed after it finishes.
        /// Every call repeats the load on the same view model.
        /// </summary>
        private async Task EnsureUsersTabBoundAndInitializedAsync(AuthContext ctx)
        {
            if (IsDesignMode)
                return;

            try
            {
                var usersView = FindChild<UsersTab>(this);
                if (usersView == null)
                    return;

                if (_usersTabVm == null)
                    _usersTabVm = new UsersTabViewModel();

                usersView.DataContext = _usersTabVm;
                _usersTabVm.SetUserContext(ctx);
                await _usersTabVm.InitializeAsync();
                _usersTabVm.RefreshPermissions();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Returns the tasks view, reusing an existing one or creating it. In both cases the
        /// context is set from the argument, then TryGetAuthContext, then AuthContext.Current,
        /// taking the first that is not null. It returns null in the designer, when the tab is
        /// missing, or on any exception.
        /// </summary>
        private TasksTab EnsureTasksTabCreated(AuthContext ctx)
        {
            if (IsDesignMode)
                return null;

            try
            {
                if (_tasksTabItem == null)
                    _tasksTabItem = FindByName<TabItem>("TasksTabItem");

                if (_tasksTabItem == null)
                    return null;

                var existing = (_tasksTabItem.Content as TasksTab) ?? FindChild<TasksTab>(_tasksTabItem);
                if (existing != null)
                {
                    existing.SetAuthContext(ctx ?? TryGetAuthContext() ?? AuthContext.Current);
                    if (!ReferenceEquals(_tasksTabItem.Content, existing))
                        _tasksTabItem.Content = existing;
                    return existing;
                }

                var view = new TasksTab();
                view.SetAuthContext(ctx ?? TryGetAuthContext() ?? AuthContext.Current);
                _tasksTabItem.Content = view;
                return view;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Can be called many times: the remove-then-add pattern keeps exactly one bell handler. It
        /// is called from the constructor pass, from Loaded and from every badge refresh.
        /// </summary>
        private void EnsureSecondaryHeaderReady()
        {
            try
            {
                if (_secondaryHeader == null)
                    _secondaryHeader = HdrSecondary ?? FindChild<SecondaryHeader>(this);

                if (_secondaryHeader == null)
                    return;

                _secondaryHeader.TasksBellClicked -= SecondaryHeader_TasksBellClicked;
                _secondaryHeader.TasksBellClicked += SecondaryHeader_TasksBellClicked;
            }
            catch { }
        }

        /// <summary>
        /// Writes the count to both the header bell and the tasks tab header. For example, 3 unread
        /// gives a tab header with "(3)" appended, and 0 gives the plain header. A missing user or
        /// a UserId of 0 or below resets both to zero without querying.
        /// </summary>
        private async Task RefreshTasksBadgeAsync(AuthContext ctx)
        {
            if (IsDesignMode)
                return;

            try
            {
                EnsureSecondaryHeaderReady();

                if (ctx == null)
                    ctx = TryGetAuthContext() ?? AuthContext.Current;

                if (ctx == null || ctx.UserId <= 0)
                {
                    _secondaryHeader?.SetTasksUnreadCount(0);
                    if (TasksTabItem != null)
                        TasksTabItem.Header = "المهام";
                    return;
                }

                int unread = await new InternalTasksService().GetUnreadCountAsync(ctx.UserId);
                _secondaryHeader?.SetTasksUnreadCount(unread);
                if (TasksTabItem != null)
                    TasksTabItem.Header = unread > 0 ? $"المهام ({unread})" : "المهام";
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Static event, so an unread change raised by any TasksTab triggers a refresh in this
        /// window, using the context read at that moment.
        /// </summary>
        private async void TasksTab_UnreadCountChanged(object sender, EventArgs e)
        {
            await RefreshTasksBadgeAsync(TryGetAuthContext());
        }

        /// <summary>
        /// Skips a tick while the previous refresh is still awaiting. Refreshes started by
        /// UnreadCountChanged do not check this flag, so they can run alongside a tick.
        /// </summary>
        private async void TasksBadgeTimer_Tick(object sender, EventArgs e)
        {
            if (_tasksBadgeRefreshRunning)
                return;

            try
            {
                _tasksBadgeRefreshRunning = true;
                await RefreshTasksBadgeAsync(TryGetAuthContext());
            }
            finally
            {
                _tasksBadgeRefreshRunning = false;
            }
        }

        /// <summary>
        /// The view is built before the tab is selected, so ShowUnreadAsync runs on a view that is
        /// already set up. Errors are shown to the user rather than swallowed.
        /// </summary>
        private async void SecondaryHeader_TasksBellClicked(object sender, EventArgs e)
        {
            try
            {
                var ctx = TryGetAuthContext() ?? AuthContext.Current;
                var tasksView = EnsureTasksTabCreated(ctx);

                if (_tasksTabItem != null)
                    MainTabs.SelectedItem = _tasksTabItem;

                if (tasksView != null)
                    await tasksView.ShowUnreadAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "المهام", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// An existing contracts view keeps its own ContractsViewModel, which then becomes the
        /// shared one if none is cached yet. A view without one gets the shared model. A new view
        /// is always bound to the shared model.
        /// </summary>
        private void EnsureContractsTabCreated()
        {
            if (IsDesignMode)
                return;

            try
            {
                if (_contractsTabItem == null)
                    _contractsTabItem = FindByName<TabItem>("ContractsTabItem");

                if (_contractsTabItem == null)
                    return;

                var existing = (_contractsTabItem.Content as ContractsTab) ?? FindChild<ContractsTab>(_contractsTabItem);
                if (existing != null)
                {
                    _contractsLoaded = true;

                    if (existing.DataContext is ContractsViewModel existingVm)
                    {
                        if (_contractsVm == null)
                            _contractsVm = existingVm;
                    }
                    else
                    {
                        if (_contractsVm == null)
                            _contractsVm = new ContractsViewModel();
                        existing.DataContext = _contractsVm;
                    }

                    if (!ReferenceEquals(_contractsTabItem.Content, existing))
                        _contractsTabItem.Content = existing;
                    return;
                }

                if (_contractsLoaded && _contractsTabItem.Content is ContractsTab)
                    return;

                _contractsLoaded = true;
                var view = new ContractsTab();
                if (_contractsVm == null)
                    _contractsVm = new ContractsViewModel();
                view.DataContext = _contractsVm;
                _contractsTabItem.Content = view;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Returns the finance view so callers can reach its inner tabs. The loaded flag is set
        /// before construction, and null is returned in the designer, when the tab is missing, or
        /// when construction throws.
        /// </summary>
        private FinanceTab EnsureFinanceTabCreated()
        {
            if (IsDesignMode)
                return null;

            try
            {
                if (_financeTabItem == null)
                    _financeTabItem = FindFinanceTabItem();

                if (_financeTabItem == null)
                    return null;

                var existing = (_financeTabItem.Content as FinanceTab) ?? FindChild<FinanceTab>(_financeTabItem);
                if (existing != null)
                {
                    _financeLoaded = true;
                    if (!ReferenceEquals(_financeTabItem.Content, existing))
                        _financeTabItem.Content = existing;
                    return existing;
                }

                _financeLoaded = true;
                var view = new FinanceTab();
                _financeTabItem.Content = view;
                return view;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// A call from another thread is queued onto the dispatcher and returns true at once, so in
        /// that case true means queued, not opened. On the UI thread the result comes from
        /// FinanceTab.OpenExpenseVouchersTabExternally.
        /// </summary>
        public bool OpenExpenseVouchersList()
        {
            if (IsDesignMode)
                return false;

            try
            {
                if (!Dispatcher.CheckAccess())
                {
                    Dispatcher.BeginInvoke(new Action(() => OpenExpenseVouchersList()));
                    return true;
                }

                if (_financeTabItem == null)
                    _financeTabItem = FindFinanceTabItem();

                if (_financeTabItem == null)
                    return false;

                var finance = EnsureFinanceTabCreated();
                if (finance == null)
                    return false;

                MainTabs.SelectedItem = _financeTabItem;
                return finance.OpenExpenseVouchersTabExternally();
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// A blank name leaves the current tenant name in place. The logo is first decoded with
        /// BitmapDecoder and its first frame copied into a WriteableBitmap; if decoding throws, a
        /// BitmapImage is tried; if both fail, a transparent placeholder is used. OnLoad caching
        /// reads all bytes before the stream is disposed, and Freeze makes the image usable from
        /// other threads.
        /// </summary>
        public void UpdateBranding(string arabicName, byte[] logoBytes)
        {
            try
            {
                if (_secondaryHeader == null)
                    _secondaryHeader = FindChild<SecondaryHeader>(this);

                if (_secondaryHeader == null)
                    return;

                if (!string.IsNullOrWhiteSpace(arabicName))
                    _secondaryHeader.TenantName = arabicName;

                if (logoBytes != null && logoBytes.Length != 0)
                {
                    ImageSource logo = null;
                    using (var stream = new MemoryStream(logoBytes, false))
                    {
                        try
                        {
                            var decoder = BitmapDecoder.Create(stream,
                                BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile,
                                BitmapCacheOption.OnLoad);

                            if (decoder.Frames != null && decoder.Frames.Count > 0)
                            {
                                var bitmap = new WriteableBitmap(decoder.Frames[0]);
                                bitmap.Freeze();
                                logo = bitmap;
                            }
                        }
                        catch
                        {
                            try
                            {
                                stream.Position = 0;
                                var image = new BitmapImage();
                                image.BeginInit();
                                image.CacheOption = BitmapCacheOption.OnLoad;
                                image.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                                image.StreamSource = stream;
                                image.EndInit();
                                image.Freeze();
                                logo = image;
                            }
                            catch
                            {
                                logo = null;
                            }
                        }
                    }

                    _secondaryHeader.TenantLogoSource = logo ?? CreateTransparentPlaceholder();
                    // LogoPreviewImage is set only when the BitmapImage fallback produced the
                    // logo. A logo from the WriteableBitmap path is not a BitmapImage, so the
                    // preview is set to null.
                    _secondaryHeader.LogoPreviewImage = logo as BitmapImage;
                }
                else
                {
                    _secondaryHeader.TenantLogoSource = CreateTransparentPlaceholder();
                }
            }
            catch (Exception)
            {
                if (_secondaryHeader != null)
                    _secondaryHeader.TenantLogoSource = CreateTransparentPlaceholder();
            }
        }

        /// <summary>
        /// Builds a 1x1 Bgra32 bitmap. The stride is 4, one pixel times four bytes, and the zeroed
        /// pixel has alpha 0, so it draws as fully transparent while still giving the header a
        /// non-null image.
        /// </summary>
        private static ImageSource CreateTransparentPlaceholder()
        {
            var bitmap = new WriteableBitmap(1, 1, 96d, 96d, PixelFormats.Bgra32, null);
            var pixels = new byte[4];
            bitmap.WritePixels(new Int32Rect(0, 0, 1, 1), pixels, 4, 0);
            bitmap.Freeze();
            return bitmap;
        }

        private static ImageSource BytesToBitmapImage(byte[] bytes)
        {
            try
            {
                using (var stream = new MemoryStream(bytes, false))
                {
                    var image = new BitmapImage();
                    image.BeginInit();
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                    image.StreamSource = stream;
                    image.EndInit();
                    image.Freeze();
                    return image;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Depth-first search that returns the first descendant of type T; the parent itself is
        /// never returned. Visual children are searched first, then logical children, so content
        /// elements that are not visual are also reached, and a subtree can be visited twice.
        /// Returns null for a null parent or when nothing matches.
        /// </summary>
        private static T FindChild<T>(DependencyObject parent) where T : DependencyObject
        {
            if (parent == null)
                return null;

            if (parent is Visual || parent is Visual3D)
            {
                int count = VisualTreeHelper.GetChildrenCount(parent);
                for (int i = 0; i < count; i++)
                {
                    var child = VisualTreeHelper.GetChild(parent, i);
                    if (child is T typedChild)
                        return typedChild;

                    var nested = FindChild<T>(child);
                    if (nested != null)
                        return nested;
                }
            }

            foreach (var logical in LogicalTreeHelper.GetChildren(parent))
            {
                if (logical is DependencyObject logicalChild)
                {
                    if (logicalChild is T typedLogical)
                        return typedLogical;

                    var nestedLogical = FindChild<T>(logicalChild);
                    if (nestedLogical != null)
                        return nestedLogical;
                }
            }

            return null;
        }

        /// <summary>
        /// Tries AuthService first, then an AuthContext stored under the "AuthContext" key in
        /// Application.Properties. Exceptions from either source are ignored, and the result is
        /// null when both fail.
        /// </summary>
        private AuthContext TryGetAuthContext()
        {
            try
            {
                var current = AuthService.GetCurrentUser();
                if (current != null)
                    return current;
            }
            catch { }

            try
            {
                var props = Application.Current?.Properties;
                if (props != null && props.Contains("AuthContext") && props["AuthContext"] is AuthContext stored)
                    return stored;
            }
            catch { }

            return null;
        }

        private static string GetPermissionKeyFromCatalog(string nestedTypeName, string constName)
        {
            if (string.IsNullOrWhiteSpace(nestedTypeName))
                return null;
            if (string.IsNullOrWhiteSpace(constName))
                return null;

            try
            {
                var assembly = typeof(MainWindow).Assembly;
                var catalogType =
                    assembly.GetType("IxreNor.Infrastructure.Auth.PermissionCatalog", false, false) ??
                    assembly.GetType("IxreNor.Infrastructure.Seed.PermissionCatalog", false, false) ??
                    assembly.GetTypes().FirstOrDefault(t => string.Equals(t.Name, "PermissionCatalog", StringComparison.Ordinal));

                if (catalogType == null)
                    return null;

                var nested = catalogType.GetNestedType(nestedTypeName, BindingFlags.Public | BindingFlags.NonPublic);
                if (nested == null)
                    return null;

                var field = nested.GetField(constName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (field == null)
                    return null;

                var value = field.GetValue(null) as string;
                return string.IsNullOrWhiteSpace(value) ? null : value;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Calls the context's own HasPermission method through reflection when it returns a bool.
        /// If the lookup throws, for example because the name is overloaded and GetMethod cannot
        /// choose, it falls back to searching a Permissions string sequence, ignoring case.
        /// </summary>
        private static bool HasPermission(AuthContext ctx, string permissionKey)
        {
            if (ctx == null || string.IsNullOrWhiteSpace(permissionKey))
                return false;

            try
            {
                var method = ctx.GetType().GetMethod("HasPermission");
                if (method != null && method.Invoke(ctx, new object[] { permissionKey }) is bool allowed)
                    return allowed;
            }
            catch { }

            try
            {
                if (ctx.GetType().GetProperty("Permissions")?.GetValue(ctx) is IEnumerable<string> permissions)
                    return permissions.Contains(permissionKey, StringComparer.OrdinalIgnoreCase);
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Reads a bool property by name and returns false when the property is missing, throws, or
        /// is not a bool.
        /// </summary>
        private static bool GetBoolProp(AuthContext ctx, string propName)
        {
            if (ctx == null)
                return false;

            try
            {
                if (ctx.GetType().GetProperty(propName)?.GetValue(ctx) is bool value)
                    return value;
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Exact role match ignoring case. Items in Roles that are not strings are skipped, and a
        /// missing Roles property gives false.
        /// </summary>
        private static bool HasRole(AuthContext ctx, string role)
        {
            if (ctx == null || string.IsNullOrWhiteSpace(role))
                return false;

            try
            {
                if (ctx.GetType().GetProperty("Roles")?.GetValue(ctx) is IEnumerable roles)
                {
                    foreach (var item in roles)
                    {
                        if (item is string r && r.Equals(role, StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Looks for the sysroot name on the context, then on its User, then on its CurrentUser.
        /// Within each object the ?? chain stops at the first non-null string, so an empty Username
        /// means UserName and LoginName are never read for that object.
        /// </summary>
        private static bool IsSysroot(AuthContext ctx)
        {
            if (ctx == null)
                return false;

            try
            {
                var ctxType = ctx.GetType();
                var userName =
                    ctxType.GetProperty("Username")?.GetValue(ctx) as string ??
                    ctxType.GetProperty("UserName")?.GetValue(ctx) as string ??
                    ctxType.GetProperty("LoginName")?.GetValue(ctx) as string;

                if (IsSysrootUserName(userName))
                    return true;

                var user = ctxType.GetProperty("User")?.GetValue(ctx);
                if (user != null)
                {
                    var userType = user.GetType();
                    var name =
                        userType.GetProperty("Username")?.GetValue(user) as string ??
                        userType.GetProperty("UserName")?.GetValue(user) as string ??
                        userType.GetProperty("LoginName")?.GetValue(user) as string ??
                        userType.GetProperty("Name")?.GetValue(user) as string;

                    if (IsSysrootUserName(name))
                        return true;
                }

                var currentUser = ctxType.GetProperty("CurrentUser")?.GetValue(ctx);
                if (currentUser != null)
                {
                    var currentType = currentUser.GetType();
                    var name =
                        currentType.GetProperty("Username")?.GetValue(currentUser) as string ??
                        currentType.GetProperty("UserName")?.GetValue(currentUser) as string ??
                        currentType.GetProperty("LoginName")?.GetValue(currentUser) as string ??
                        currentType.GetProperty("Name")?.GetValue(currentUser) as string;

                    if (IsSysrootUserName(name))
                        return true;
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// True for an IsAdmin flag set to true, an Admin role ignoring case, or a Username equal
        /// to sysadmin, ignoring case, on the context or its User. Each probe has its own try
        /// block, so a failing probe does not block the next.
        /// </summary>
        private static bool IsAdmin(AuthContext ctx)
        {
            if (ctx == null)
                return false;

            try
            {
                if (ctx.GetType().GetProperty("IsAdmin")?.GetValue(ctx) is bool adminFlag && adminFlag)
                    return true;
            }
            catch { }

            try
            {
                if (ctx.GetType().GetProperty("Roles")?.GetValue(ctx) is IEnumerable roles)
                {
                    foreach (var item in roles)
                    {
                        if (item is string r && string.Equals(r, "Admin", StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                }
            }
            catch { }

            try
            {
                if (ctx.GetType().GetProperty("Username")?.GetValue(ctx) is string userName &&
                    string.Equals(userName, "sysadmin", StringComparison.OrdinalIgnoreCase))
                    return true;

                var user = ctx.GetType().GetProperty("User")?.GetValue(ctx);
                if (user?.GetType().GetProperty("Username")?.GetValue(user) is string nestedName &&
                    string.Equals(nestedName, "sysadmin", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            catch { }

            return false;
        }

        /// <summary>
        /// A null context never gets backup. Otherwise admin, sysroot or the IsSystem flag is
        /// enough, and failing those, one of four admin role names.
        /// </summary>
        private static bool CanUseBackup(AuthContext ctx)
        {
            if (ctx == null)
                return false;

            if (IsAdmin(ctx) || IsSysroot(ctx) || GetBoolProp(ctx, "IsSystem"))
                return true;

            return HasRole(ctx, "SysAdmin") || HasRole(ctx, "sysadmin") || HasRole(ctx, "system-admin") || HasRole(ctx, "administrator");
        }

        /// <summary>
        /// Only acts when the selected tab is hidden: it then selects the first visible tab in item
        /// order. If nothing is selected, or no tab is visible, selection is left as it is.
        /// </summary>
        private void EnsureValidSelectedTab()
        {
            try
            {
                if (FindName("MainTabs") is not TabControl tabs)
                    return;

                if (tabs.SelectedItem is TabItem selected && selected.Visibility != Visibility.Visible)
                {
                    foreach (var item in tabs.Items)
                    {
                        if (item is TabItem tab && tab.Visibility == Visibility.Visible)
                        {
                            tabs.SelectedItem = tab;
                            break;
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Both the sysroot name and the hidden reset permission must hold, and the user must
        /// confirm, before any data is touched. The service receives a newly created DbContext from
        /// the factory.
        /// </summary>
        private async void FactoryResetButton_Click(object sender, RoutedEventArgs e)
        {
            if (IsDesignMode)
                return;

            try
            {
                var ctx = TryGetAuthContext();
                if (!IsSysroot(ctx) || !HasPermission(ctx, "Hidden.System.DataFactoryReset"))
                {
                    MessageBox.Show("صلاحية مرفوضة. هذا الإجراء متاح لحساب sysroot فقط.", "مرفوض",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                if (MessageBox.Show("سيتم حذف جميع البيانات وإعادة زرع الأساسيات (دور Admin والمستخدمون النظاميون).\nهل أنت متأكد؟",
                        "تأكيد إعادة التهيئة", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                    return;

                var resetService = new DataResetService(AppDbContextFactory.CreateDbContext());
                await resetService.FactoryResetAsync(false);

                MessageBox.Show("تمت إعادة التهيئة بنجاح. يُفضّل إعادة تشغيل التطبيق.", "نجاح",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Timeouts get their own message; any other failure gets a generic one with no
                // exception details.
                MessageBox.Show(
                    IsSqlTimeout(ex)
                        ? "فشلت عملية إعادة التهيئة بسبب انتهاء مهلة تنفيذ أوامر قاعدة البيانات.\n\nتم رفع المهلة في هذه النسخة، وإذا تكرر الخطأ فتأكد من استقرار الاتصال بالخادم ثم أعد المحاولة."
                        : "فشلت عملية إعادة التهيئة.\n\nتم تسجيل التفاصيل للمطور.",
                    "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Walks the whole InnerException chain, so a SqlException wrapped by EF Core is still
        /// found. It matches the error number SqlClient reports for timeouts.
        /// </summary>
        private static bool IsSqlTimeout(Exception ex)
        {
            for (var current = ex; current != null; current = current.InnerException)
            {
                if (current is SqlException sqlEx && sqlEx.Number == -2)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Order of preference: the context's FullName, then the User's FullName or Name, then the
        /// User's login, then the context's own login. Each result is trimmed, and an empty string
        /// is returned when nothing is set.
        /// </summary>
        private static string GetUserDisplayName(AuthContext ctx)
        {
            if (ctx == null)
                return string.Empty;

            try
            {
                var fullName = ctx.GetType().GetProperty("FullName")?.GetValue(ctx) as string;
                if (!string.IsNullOrWhiteSpace(fullName))
                    return fullName.Trim();
            }
            catch { }

            try
            {
                var user = ctx.GetType().GetProperty("User")?.GetValue(ctx);
                if (user != null)
                {
                    var userType = user.GetType();
                    var name =
                        userType.GetProperty("FullName")?.GetValue(user) as string ??
                        userType.GetProperty("Name")?.GetValue(user) as string;
                    if (!string.IsNullOrWhiteSpace(name))
                        return name.Trim();

                    var login =
                        userType.GetProperty("Username")?.GetValue(user) as string ??
                        userType.GetProperty("UserName")?.GetValue(user) as string;
                    if (!string.IsNullOrWhiteSpace(login))
                        return login.Trim();
                }
            }
            catch { }

            try
            {
                var userName =
                    ctx.GetType().GetProperty("Username")?.GetValue(ctx) as string ??
                    ctx.GetType().GetProperty("UserName")?.GetValue(ctx) as string;
                if (!string.IsNullOrWhiteSpace(userName))
                    return userName.Trim();
            }
            catch { }

            return string.Empty;
        }

        /// <summary>
        /// Returns the first main tab whose header contains the finance text or that already
        /// contains a FinanceTab. Returns null when MainTabs has no such item or the walk throws.
        /// </summary>
        private TabItem FindFinanceTabItem()
        {
            try
            {
                foreach (var item in MainTabs.Items)
                {
                    if (item is not TabItem tab)
                        continue;

                    var header = tab.Header as string;
                    if (!string.IsNullOrWhiteSpace(header) && header.Trim().Contains("المالية"))
                        return tab;

                    if (FindChild<FinanceTab>(tab) != null)
                        return tab;
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Same adopt-or-create pattern as contracts, except each view gets its own view model.
        /// Only a newly created view gets the RequestOpenWizardTab handler; an adopted view is left
        /// without it.
        /// </summary>
        private void EnsurePowersOfAttorneyTabCreated()
        {
            if (IsDesignMode)
                return;

            try
            {
                if (_powersOfAttorneyTabItem == null)
                    _powersOfAttorneyTabItem = FindByName<TabItem>("PowersOfAttorneyTabItem");

                if (_powersOfAttorneyTabItem == null)
                    return;

                var existing = (_powersOfAttorneyTabItem.Content as PowersOfAttorneyTab) ?? FindChild<PowersOfAttorneyTab>(_powersOfAttorneyTabItem);
                if (existing != null)
                {
                    _powersOfAttorneyLoaded = true;
                    if (existing.DataContext == null)
                        existing.DataContext = new PowersOfAttorneyViewModel();
                    if (!ReferenceEquals(_powersOfAttorneyTabItem.Content, existing))
                        _powersOfAttorneyTabItem.Content = existing;
                    return;
                }

                if (_powersOfAttorneyLoaded && _powersOfAttorneyTabItem.Content is PowersOfAttorneyTab)
                    return;

                _powersOfAttorneyLoaded = true;
                var view = new PowersOfAttorneyTab();
                var vm = new PowersOfAttorneyViewModel();
                view.DataContext = vm;

                // فتح تبويب (إضافة توكيل) عند الطلب
                vm.RequestOpenWizardTab += (_, __) =>
                {
                    try
                    {
                        // InnerTabs is looked up in the view's own name scope, and the first tab
                        // whose header contains the add-power-of-attorney text is selected.
                        if (view.FindName("InnerTabs") is TabControl innerTabs)
                        {
                            foreach (var item in innerTabs.Items)
                            {
                                if (item is TabItem tab && tab.Header is string header && header.Contains("إضافة توكيل"))
                                {
                                    innerTabs.SelectedItem = tab;
                                    break;
                                }
                            }
                        }
                    }
                    catch { }
                };

                _powersOfAttorneyTabItem.Content = view;
            }
            catch (Exception) { }
        }

        private void EnsureLegalTransactionsTabCreated()
        {
            if (IsDesignMode)
                return;

            try
            {
                if (_legalTransactionsTabItem == null)
                    _legalTransactionsTabItem = FindByName<TabItem>("LegalTransactionsTabItem");

                if (_legalTransactionsTabItem == null)
                    return;

                var existing = (_legalTransactionsTabItem.Content as LegalTransactionsTab) ?? FindChild<LegalTransactionsTab>(_legalTransactionsTabItem);
                if (existing != null)
                {
                    _legalTransactionsLoaded = true;
                    if (existing.DataContext == null)
                        existing.DataContext = new LegalTransactionsViewModel();
                    if (!ReferenceEquals(_legalTransactionsTabItem.Content, existing))
                        _legalTransactionsTabItem.Content = existing;
                    return;
                }

                if (_legalTransactionsLoaded && _legalTransactionsTabItem.Content is LegalTransactionsTab)
                    return;

                _legalTransactionsLoaded = true;
                var view = new LegalTransactionsTab();
                // The view may set its own DataContext when constructed. It is kept if it is
                // already a LegalTransactionsViewModel and replaced otherwise.
                if (view.DataContext is not LegalTransactionsViewModel)
                    view.DataContext = new LegalTransactionsViewModel();
                _legalTransactionsTabItem.Content = view;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Selects finance, then the add-receipt inner tab, and fills its view model as an advance
        /// payment for the contract. Any missing piece along the way makes it return silently with
        /// nothing filled.
        /// </summary>
        public void OpenAdvanceReceiptForContract(int contractId, int customerId, string contractNumber, string customerName, decimal advanceAmount)
        {
            if (IsDesignMode)
                return;

            try
            {
                if (_financeTabItem == null)
                    _financeTabItem = FindFinanceTabItem();

                if (_financeTabItem == null)
                    return;

                var finance = EnsureFinanceTabCreated();
                if (finance == null)
                    return;

                MainTabs.SelectedItem = _financeTabItem;

                var innerTabs = FindChild<TabControl>(finance);
                if (innerTabs == null)
                    return;

                ReceiptVoucherAddTab receiptView = null;
                foreach (var item in innerTabs.Items)
                {
                    if (item is not TabItem tab)
                        continue;

                    var header = tab.Header as string;
                    if (!string.IsNullOrWhiteSpace(header) && header.Contains("إضافة سند قبض"))
                    {
                        innerTabs.SelectedItem = tab;
                        receiptView = (tab.Content as ReceiptVoucherAddTab) ?? FindChild<ReceiptVoucherAddTab>(tab);
                        break;
                    }
                }

                if (receiptView == null)
                    return;

                if (receiptView.DataContext is ReceiptVoucherAddViewModel vm)
                {
                    vm.CustomerId = customerId;
                    vm.CustomerName = customerName ?? string.Empty;
                    vm.ContractId = contractId;
                    vm.ContractNumber = contractNumber ?? string.Empty;
                    // Clearing the payment link ties the receipt to the contract only. The date is
                    // today's local date, and existing notes are overwritten.
                    vm.PaymentTransactionId = null;
                    vm.Amount = advanceAmount;
                    vm.ReceivedAt = DateTime.Today;
                    vm.Notes = "دفعة مقدمة";

                    // An invoice number the user already typed is kept. Otherwise the contract
                    // number is used, or the id when the number is blank: contract 42 with no
                    // number gives ADV-42.
                    if (string.IsNullOrWhiteSpace(vm.InvoiceNumber))
                    {
                        var reference = string.IsNullOrWhiteSpace(contractNumber) ? contractId.ToString() : contractNumber;
                        vm.InvoiceNumber = "ADV-" + reference;
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Trims the value and compares ignoring case, so " SysRoot " matches and a null or blank
        /// value does not.
        /// </summary>
        internal static bool IsSysrootUserName(string value)
        {
            return !string.IsNullOrWhiteSpace(value) &&
                   string.Equals(value.Trim(), "sysroot", StringComparison.OrdinalIgnoreCase);
        }
    }
}
