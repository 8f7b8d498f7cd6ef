/*
 * Hosts the customer list and the add-customer wizard in one tab control and coordinates them at
 * run time. On Loaded it finds the tab control, both tabs and both hosted views by walking the
 * visual tree, passes the current user to the wizard, and subscribes to tab selection and wizard
 * events; Unloaded removes those subscriptions. The first time the add tab is selected in a
 * session, it checks the database and, only when there are no customers and no numbering settings,
 * shows a numbering dialog, after which the wizard reloads its next customer code. A save or
 * cancel in the wizard switches back to the list tab, and a save also asks the list to refresh
 * itself by trying known method names through reflection.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.EntityFrameworkCore;
using IxreNor.Entities;
using IxreNor.Infrastructure;
using IxreNor.Services;
using IxreNor.ViewModels;

namespace IxreNor.Views;

public partial class CustomersTab : UserControl
{
    /// <summary>
    /// Guards the SelectionChanged subscription so that repeated Loaded events add the handler only
    /// once; Unloaded clears it.
    /// </summary>
    private bool _handlersHooked;
    /// <summary>
    /// Set on every outcome of the numbering check, whether it returned early, showed the dialog or
    /// failed, so each instance checks at most once.
    /// </summary>
    private bool _firstCheckDone;
    /// <summary>
    /// Static, so the numbering check starts at most once per process, even when several instances
    /// of this control exist.
    /// </summary>
    private static bool _numberingWindowShownThisSession;
    /// <summary>
    /// Static re-entry guard that stays true while the check awaits, so another selection change
    /// during that await cannot start a second check.
    /// </summary>
    private static bool _isOpeningNumberingWindow;
    /// <summary>
    /// When no tab was selected at subscription, swallows the first SelectionChanged that arrives
    /// after subscribing, so the initial selection made while the tabs load does not count as the
    /// user opening the add tab.
    /// </summary>
    private bool _ignoreFirstSelectionChange = true;

    /// <summary>
    /// Cached references filled lazily by EnsureReferences; each stays null if its lookup fails and
    /// is retried on the next call.
    /// </summary>
    private TabControl? _mainTabs;
    private TabItem? _addTab;

    /// <summary>
    /// The wizard view instance, found by type name, whose DataContext receives the user context
    /// and the reload-code call.
    /// </summary>
    private FrameworkElement? _customersWizardHost;
    private TabItem? _listTab;
    private FrameworkElement? _customersListHost;

    /// <summary>
    /// The wizard's view model, taken from the wizard's DataContext; it stays null when that
    /// DataContext is not a CustomersViewModel.
    /// </summary>
    private CustomersViewModel? _vm;
    /// <summary>
    /// True only after both wizard events were subscribed to a resolved wizard, so a failed lookup
    /// is retried on the next Loaded.
    /// </summary>
    private bool _wizardEventsHooked;

    public CustomersTab()
    {
        InitializeComponent();

        // Bootstrapping lives in Loaded (NOT in constructor)
        Loaded += OnLoaded;
        // Loaded and Unloaded can fire several times as the control leaves and re-enters the tree,
        // so each handler below is written to be safe to repeat.
        Unloaded += OnUnloaded;
    }

    /// <summary>
    /// Runs on every load: it resolves references, pushes the current user to the wizard, then
    /// wires events. Every step is guarded so that one missing part does not stop the others.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Resolve internal refs once (but safe if called more than once)
        EnsureReferences();

        // PRO: make the wizard a child VM-owner
        try
        {
            // The user is read once per load and captured, so the resolver below keeps returning
            // this value until the next Loaded replaces it.
            var ctx = AuthService.GetCurrentUser();

            // Give wizard a resolver (events can't be static)
            try { CustomersWizard.ResolveAuthContext = () => ctx; } catch { }

            // Hook VM context if wizard host is found
            if (_customersWizardHost is FrameworkElement wizFe)
            {
                // The wizard's DataContext is used as the view model; if it is another type, no
                // user context is set and nothing else changes.
                _vm = wizFe.DataContext as CustomersViewModel;
                if (_vm != null)
                {
                    _vm.SetUserContext(ctx);
                }
            }
        }
        catch { }

        // Wire wizard events (SaveSucceeded / Cancel)
        TryHookCustomersWizardEvents();

        // Hook selection changed once per lifetime without double-subscribe
        if (_mainTabs != null && !_handlersHooked)
        {
            // SelectionChanged is a routed event, so selections bubbling up from selectors inside
            // either tab also reach this handler; the SelectedItem check in the handler limits the
            // work to the moment the add tab is current.
            _ignoreFirstSelectionChange = _mainTabs.SelectedItem == null;
            _mainTabs.SelectionChanged += MainTabs_SelectionChanged;
            _handlersHooked = true;
        }
    }

    /// <summary>
    /// Mirrors OnLoaded so a later load subscribes again without duplicating handlers; the cached
    /// element references are kept.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (_mainTabs != null && _handlersHooked)
        {
            _mainTabs.SelectionChanged -= MainTabs_SelectionChanged;
            _handlersHooked = false;
        }

        // Unhook wizard events
        TryUnhookCustomersWizardEvents();
    }

    /// <summary>
    /// The handler is async void, so the static guard flags, not awaiting, are what prevent
    /// overlapping numbering checks.
    /// </summary>
    private async void MainTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_mainTabs == null || _addTab == null)
            return;

        // Skip first time (when tab is initially loaded)
        if (_ignoreFirstSelectionChange)
        {
            // Only the very first event is skipped; after that, every event where the add tab is
            // selected reaches the guards below.
            _ignoreFirstSelectionChange = false;
            return;
        }

        // Equals compares against the cached tab, so if the add tab was never resolved the early
        // return above already left.
        if (!Equals(_mainTabs.SelectedItem, _addTab))
            return;

        // First time: open numbering window if no settings exist
        if (!_numberingWindowShownThisSession && !_firstCheckDone && !_isOpeningNumberingWindow)
        {
            // The session flag is set before awaiting, so even a check that fails or finds nothing
            // to do is never repeated in this process.
            _numberingWindowShownThisSession = true;
            _isOpeningNumberingWindow = true;
            try
            {
                await EnsureCustomerNumberingAsync();
            }
            finally
            {
                _isOpeningNumberingWindow = false;
            }
        }
    }

    // ------------------------- DB / Numbering settings check -------------------------
    private async System.Threading.Tasks.Task EnsureCustomerNumberingAsync()
    {
        // Checked again because EnsureCustomerNumberingAsync can be entered after an earlier call
        // on this instance has already finished.
        if (_firstCheckDone)
            return;

        // Let the UI settle before checking
        await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.ContextIdle);

        // Run ALL VM/EF/DI work on UI thread (EF DbContext is not thread-safe)
        await RunOnUiAsync(async () =>
        {
            // Declared outside the try so the finally block can always reset the static flag that
            // was set below, even when a later step throws.
            PropertyInfo? allowOpenProp = null;
            try
            {
                bool needSetup;
                using (var db = AppDbContextFactory.CreateDbContext())
                {
                    // قراءة خفيفة (No Tracking)
                    bool hasCustomers = await db.Set<Customer>().AsNoTracking().AnyAsync();
                    bool hasSettings = await db.Set<CustomerNumberingSettings>().AsNoTracking().AnyAsync();

                    // Setup is requested only when both tables are empty: with no customers and no
                    // settings the dialog opens, while one existing customer or one settings row
                    // skips it.
                    needSetup = !hasSettings && !hasCustomers;
                }

                if (!needSetup)
                {
                    _firstCheckDone = true;
                    return;
                }

                // May be null when the control is not inside a window; the dialog then opens
                // without an owner.
                var owner = Window.GetWindow(this);

                // Activate AllowOpenNow flag
                var wndType = Type.GetType("IxreNor.Views.CustomerNumberingWindow");
                if (wndType == null)
                {
                    _firstCheckDone = true;
                    return;
                }

                // The static flag is set before the window is created, so the window's own code
                // can see it while it is being constructed and shown.
                allowOpenProp = wndType.GetProperty("AllowOpenNow", BindingFlags.Public | BindingFlags.Static);
                allowOpenProp?.SetValue(null, true);

                // Requires a public parameterless constructor; if construction throws, the catch
                // below marks the check as done.
                var dlg = Activator.CreateInstance(wndType) as Window;
                if (dlg == null)
                {
                    _firstCheckDone = true;
                    return;
                }

                dlg.Owner = owner;
                dlg.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                dlg.ShowInTaskbar = false;

                // Auto refresh when numbering settings are saved
                var evt = wndType.GetEvent("NumberingSettingsSaved", BindingFlags.Instance | BindingFlags.Public);
                if (evt != null)
                {
                    // The lambda's signature matches EventHandler and is re-bound below to the
                    // event's real delegate type; if the two signatures are incompatible,
                    // CreateDelegate throws and the whole check ends in the catch.
                    EventHandler handler = (_, __) =>
                    {
                        InvokeReloadNextCustomerCode();
                    };
                    // handler.Target is the closure object, so the converted delegate still calls
                    // InvokeReloadNextCustomerCode on this instance.
                    var converted = Delegate.CreateDelegate(evt.EventHandlerType!, handler.Target, handler.Method);
                    evt.AddEventHandler(dlg, converted);
                }

                // ShowDialog blocks until the window closes; if the window raises the saved event
                // and then returns true, the next code is reloaded twice.
                var ok = dlg.ShowDialog();
                // Marked done only after the dialog closes, so the check counts as complete
                // whatever the user chose.
                _firstCheckDone = true;

                // ShowDialog returns a nullable bool, so a null or false result (closed or
                // cancelled) skips the reload.
                if (ok == true)
                {
                    InvokeReloadNextCustomerCode();
                }
            }
            catch
            {
                _firstCheckDone = true;
            }
            finally
            {
                // Ensure numbering window flag is reset
                try
                {
                    // Resets the static flag on every path, including early returns that happened
                    // before the window was created.
                    allowOpenProp?.SetValue(null, false);
                }
                catch
                {
                }

                // Close numbering window if still open
                try
                {
                    // Closes any numbering window still visible, which matters when an exception
                    // left one open; after a normal ShowDialog the dialog is already closed and
                    // nothing matches.
                    foreach (Window w in Application.Current.Windows)
                    {
                        if (w?.GetType().FullName == "IxreNor.Views.CustomerNumberingWindow" && w.IsVisible)
                        {
                            w.Close();
                        }
                    }
                }
                catch
                {
                }
            }
        });
    }

    // ------------------------- Find child/control helpers -------------------------
    private void EnsureReferences()
    {
        // Searches the visual tree depth-first from this control; the first TabControl found is
        // the one declared in the markup.
        if (_mainTabs == null)
            _mainTabs = FindDescendant<TabControl>(this);

        if (_mainTabs != null && _addTab == null)
        {
            // Items declared as TabItem are used directly, while data items are mapped to their
            // generated container, which is null until that container exists.
            _addTab = _mainTabs.Items
                .OfType<object>()
                .Select(i => i as TabItem ?? _mainTabs.ItemContainerGenerator.ContainerFromItem(i) as TabItem)
                .FirstOrDefault(t =>
                {
                    // Matches the add tab's header from the markup exactly, or any header
                    // containing its first word, so the first tab whose header contains that word
                    // wins.
                    var h = t?.Header?.ToString()?.Trim() ?? "";
                    return h == "إضافة عميل" || h.Contains("إضافة");
                });
        }

        if (_mainTabs != null && _listTab == null)
        {
            _listTab = _mainTabs.Items
                .OfType<object>()
                .Select(i => i as TabItem ?? _mainTabs.ItemContainerGenerator.ContainerFromItem(i) as TabItem)
                .FirstOrDefault(t =>
                {
                    var h = t?.Header?.ToString()?.Trim() ?? "";
                    return h == "قائمة العملاء" || h.Contains("قائمة");
                });
        }

        // Find wizard host
        if (_customersWizardHost == null)
            _customersWizardHost = FindCustomersWizardHost();

        // Find list host
        if (_customersListHost == null)
            _customersListHost = FindCustomersListHost();
    }

    private FrameworkElement? FindCustomersWizardHost()
    {
        // Without the add tab resolved, no search is made and the host stays null until a later
        // EnsureReferences call.
        if (_addTab == null)
            return null;

        // إن كان داخل AddTab
        if (_addTab.Content is FrameworkElement feDirect && IsCustomersWizard(feDirect))
            return feDirect;

        if (_addTab.Content is DependencyObject addRoot)
        {
            var found = FindDescendant<FrameworkElement>(addRoot, IsCustomersWizard);
            if (found != null)
                return found;
        }

        // fallback: ابحث في الشجرة كلها
        if (_mainTabs != null)
        {
            // The fallback walks the tab control's visual tree, which holds only the selected
            // tab's content, so it finds the wizard only while the add tab is showing.
            var found = FindDescendant<FrameworkElement>(_mainTabs, IsCustomersWizard);
            if (found != null)
                return found;
        }

        return null;
    }

    private FrameworkElement? FindCustomersListHost()
    {
        if (_listTab == null)
            return null;

        // إن كان داخل ListTab
        if (_listTab.Content is FrameworkElement feDirect && IsCustomersListView(feDirect))
            return feDirect;

        if (_listTab.Content is DependencyObject listRoot)
        {
            var found = FindDescendant<FrameworkElement>(listRoot, IsCustomersListView);
            if (found != null)
                return found;
        }

        // fallback: ابحث في الشجرة كلها
        if (_mainTabs != null)
        {
            var found = FindDescendant<FrameworkElement>(_mainTabs, IsCustomersListView);
            if (found != null)
                return found;
        }

        return null;
    }

    // Robust type check (handles renamed name resolution differences)
    private static bool IsCustomersWizard(FrameworkElement fe)
    {
        // Matching on the short name alone accepts any type called CustomersWizard, whatever its
        // namespace.
        var t = fe.GetType();
        return t.FullName == "IxreNor.Views.CustomersWizard" || t.Name == "CustomersWizard";
    }

    // Robust type check for CustomersListView
    private static bool IsCustomersListView(FrameworkElement fe)
    {
        var t = fe.GetType();
        return t.FullName == "IxreNor.Views.CustomersListView" || t.Name == "CustomersListView";
    }

    // ------------------------- Wizard API: reload next code -------------------------
    private void InvokeReloadNextCustomerCode()
    {
        try
        {
            // The reload is called on whatever object is the wizard's DataContext, not on the
            // cached _vm, so it works for any view model that has the method.
            var vmObj = _customersWizardHost?.DataContext;
            if (vmObj == null)
                return;

            // Runtime “Duck Call” to avoid Assembly.Load issues
            var m = vmObj.GetType().GetMethod(
                "ReloadNextCustomerCode",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

            // The method is invoked with no arguments, so a version that takes parameters, or
            // overloads that make GetMethod ambiguous, throw and are swallowed without any reload.
            m?.Invoke(vmObj, null);
        }
        catch
        {
        }
    }

    // ------------------------- UI-thread helpers -------------------------
    /// <summary>
    /// Ensures the provided delegate is executed on the UI thread.
    /// If already on UI thread, executes synchronously.
    /// Otherwise dispatches to UI thread and awaits completion.
    /// </summary>
    private System.Threading.Tasks.Task RunOnUiAsync(Func<System.Threading.Tasks.Task> action)
    {
        // On the UI thread the delegate runs directly and its own Task is returned, so exceptions
        // surface through that Task.
        if (Dispatcher.CheckAccess())
            return action();

        // The completion source bridges the dispatched async lambda: the returned Task finishes
        // only when the action's own Task finishes.
        var tcs = new System.Threading.Tasks.TaskCompletionSource<object?>();
        // Send is the highest dispatcher priority, so the work runs ahead of other queued UI work
        // on the dispatcher thread.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Send, new Func<System.Threading.Tasks.Task>(async () =>
        {
            try
            {
                await action();
                tcs.SetResult(null);
            }
            catch (Exception ex)
            {
                tcs.SetException(ex);
            }
        }));

        return tcs.Task;
    }

    // ------------------------- Wizard events wiring -------------------------
    private void TryHookCustomersWizardEvents()
    {
        try
        {
            // The flag makes this a no-op after a successful hook, while EnsureReferences below
            // lets a late-appearing wizard still be found.
            if (_wizardEventsHooked)
                return;

            EnsureReferences();

            if (_customersWizardHost == null)
                return;

            // Events are inside CustomersWizard: SaveSucceeded, CancelRequested
            var wiz = _customersWizardHost as CustomersWizard;
            if (wiz == null && _customersWizardHost.GetType().FullName == "IxreNor.Views.CustomersWizard")
            {
                wiz = (CustomersWizard)(object)_customersWizardHost;
            }

            if (wiz != null)
            {
                // Removing before adding keeps exactly one subscription per event, even if this
                // runs again on the same wizard.
                wiz.SaveSucceeded -= CustomersWizard_SaveSucceeded;
                wiz.SaveSucceeded += CustomersWizard_SaveSucceeded;

                wiz.CancelRequested -= CustomersWizard_CancelRequested;
                wiz.CancelRequested += CustomersWizard_CancelRequested;

                // Set only when a wizard was actually subscribed, so a missing wizard leaves the
                // flag false and the next Loaded tries again.
                _wizardEventsHooked = true;
            }
        }
        catch
        {
        }
    }

    private void TryUnhookCustomersWizardEvents()
    {
        try
        {
            if (!_wizardEventsHooked)
                return;

            if (_customersWizardHost == null)
            {
                // With no host to unsubscribe from, the flag is still cleared so a later load can
                // hook a wizard found then.
                _wizardEventsHooked = false;
                return;
            }

            var wiz = _customersWizardHost as CustomersWizard;
            if (wiz == null && _customersWizardHost.GetType().FullName == "IxreNor.Views.CustomersWizard")
                wiz = (CustomersWizard)(object)_customersWizardHost;

            if (wiz != null)
            {
                wiz.SaveSucceeded -= CustomersWizard_SaveSucceeded;
                wiz.CancelRequested -= CustomersWizard_CancelRequested;
            }

            _wizardEventsHooked = false;
        }
        catch
        {
        }
    }

    /// <summary>
    /// After a save, it switches to the list tab, yields until the dispatcher is idle so the tab
    /// switch is processed, then refreshes the list; all failures are swallowed.
    /// </summary>
    private async void CustomersWizard_SaveSucceeded(object? sender, EventArgs e)
    {
        try
        {
            EnsureReferences();

            // PRO UX: كل ما ينجح الحفظ -> رجّع المستخدم لجدول العملاء
            SwitchToCustomersListTab();

            // PRO: بعد الحفظ -> تحديث شاشة العملاء (Refresh) بدون انتظار المستخدم يضغط الزر الأخضر
            try { await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.ContextIdle); } catch { }
            // References are resolved again inside the refresh, so a list host that could not be
            // found earlier gets another chance.
            RefreshCustomersListNow();
        }
        catch { }
    }

    /// <summary>
    /// A cancel only switches tabs and does not refresh the list.
    /// </summary>
    private void CustomersWizard_CancelRequested(object? sender, EventArgs e)
    {
        try
        {
            EnsureReferences();
            SwitchToCustomersListTab();
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Setting SelectedItem raises SelectionChanged, which returns early here because the add tab
    /// is no longer selected.
    /// </summary>
    private void SwitchToCustomersListTab()
    {
        try
        {
            if (_mainTabs == null)
                return;

            // Prefer resolved ListTab reference
            if (_listTab == null)
            {
                // As a fallback, resolve references again (main tabs may not have been known at Loaded time)
                EnsureReferences();
                if (_listTab == null)
                    return;
            }

            // Nothing happens when the list tab cannot be resolved, so the add tab stays selected.
            _mainTabs.SelectedItem = _listTab;
        }
        catch { }
    }

    /// <summary>
    /// Tries three refresh targets in order: a static method on the list type, an instance method
    /// on the list host, then a method on the host's DataContext. Any returned Task is discarded
    /// without awaiting, so errors inside an async refresh are not seen here.
    /// </summary>
    private void RefreshCustomersListNow()
    {
        try
        {
            EnsureReferences();

            // 1) Try to refresh static entry (if CustomersListView exposes a static method)
            try
            {
                // An assembly-unqualified name is resolved only in the calling assembly and the
                // core library; a null result skips this stage.
                var listType = Type.GetType("IxreNor.Views.CustomersListView");
                if (listType != null)
                {
                    foreach (var mName in new[] { "RefreshNow", "RefreshAsync", "ReloadAsync", "ReloadCustomersAsync", "RefreshCustomersAsync", "LoadAsync", "Reload" })
                    {
                        try
                        {
                            var m = listType.GetMethod(mName, BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
                            if (m == null) continue;
                            // Methods with parameters get an array of nulls, one per parameter; if
                            // Invoke throws, the next name is tried, and the first call that
                            // succeeds ends this stage.
                            var ret = m.Invoke(null, m.GetParameters().Length == 0 ? null : new object?[m.GetParameters().Length]);
                            _ = ret as System.Threading.Tasks.Task;
                            break;
                        }
                        catch { }
                    }
                }
            }
            catch { /* no static refresh */ }

            // 2) If list host exposes a refresh method, call it (safe, duck-typed)
            if (_customersListHost != null)
            {
                // The host names include "Refresh", which the static and DataContext lists do not.
                foreach (var mName in new[] { "RefreshNow", "RefreshAsync", "ReloadAsync", "ReloadCustomersAsync", "RefreshCustomersAsync", "LoadAsync", "Reload", "Refresh" })
                {
                    try
                    {
                        var method = _customersListHost.GetType().GetMethod(mName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        if (method == null) continue;
                        var parameters = method.GetParameters();
                        // A successful call returns from the whole method, so the DataContext
                        // stage below runs only when no host method was found or every call threw.
                        var invokeResult = method.Invoke(_customersListHost, parameters.Length == 0 ? null : new object?[parameters.Length]);
                        _ = invokeResult as System.Threading.Tasks.Task; // fire-and-forget
                        return;
                    }
                    catch { }
                }
            }

            // 3) If list host has a view model, try to call common refresh methods
            if (_customersListHost != null)
            {
                try
                {
                    // Reached only when the host had no callable refresh method; the same
                    // first-success rule picks one method from this list.
                    var vmObj = _customersListHost.DataContext;
                    if (vmObj != null)
                    {
                        foreach (var mName in new[] { "RefreshAsync", "ReloadAsync", "ReloadCustomersAsync", "RefreshCustomersAsync", "LoadAsync", "LoadCustomersAsync", "SearchAsync", "Reload" })
                        {
                            try
                            {
                                var m = vmObj.GetType().GetMethod(mName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                                if (m == null) continue;
                                var ret = m.Invoke(vmObj, m.GetParameters().Length == 0 ? null : new object?[m.GetParameters().Length]);
                                _ = ret as System.Threading.Tasks.Task;
                                break;
                            }
                            catch { }
                        }
                    }
                }
                catch { }
            }
        }
        catch
        {
            // Silent fail for any refresh error
        }
    }

    /// <summary>
    /// Public entry point that forwards to the list view with its default preferEdit (edit,
    /// unless the user's role is read-only) and turns any exception into false.
    /// </summary>
    public static bool OpenCustomerExternally(int customerId)
    {
        try
        {
            return CustomersListView.OpenCustomerExternally(customerId);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Depth-first, pre-order search: each child is tested before its own descendants and before
    /// its later siblings, the root itself is never tested, and the first match wins.
    /// </summary>
    private static T? FindDescendant<T>(DependencyObject root, Func<T, bool>? match = null) where T : DependencyObject
    {
        if (root == null) return null;

        int count = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);

            // With no predicate, the first element of type T is returned; with one, non-matching
            // elements of type T are still searched inside.
            if (child is T t)
            {
                if (match == null || match(t))
                    return t;
            }

            // Recursion goes through every child, not only those of type T, so matches nested
            // inside other element types are found.
            var found = FindDescendant(child, match);
            if (found != null)
                return found;
        }
        return null;
    }
}
