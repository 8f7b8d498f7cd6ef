/*
 * Code-behind for the customer list screen. Each change to a search filter restarts a 450 ms
 * debounce, and only when it fires does the view model's SearchCommand run. The View, Edit and
 * Statement buttons are shown or hidden by role. One customer wizard is built once, hosted in an
 * overlay and driven only through reflection. Every open follows the same order: show the loading
 * state, wait for any background warmup, call the wizard's open method, then either reveal the
 * wizard or hide the overlay; the _isOpeningCustomer flag stops two opens from overlapping. Row
 * menu actions resolve the customer id, with a lookup by Code when the row id is missing, then
 * export a statement PDF, compose an Outlook message with a signature block, or launch a WhatsApp
 * link. A static entry point lets other screens find this view in the main window's tabs and open
 * a customer through it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.EntityFrameworkCore;
using IxreNor.Contracts.Services;
using IxreNor.Entities;
using IxreNor.Infrastructure;
using IxreNor.Infrastructure.Auth;
using IxreNor.Models;
using IxreNor.Services;
using IxreNor.ViewModels;
using IxreNor.Views.Dialogs;
using IxreNor.Helpers.Qr;
using Microsoft.Win32;
using System.Threading.Tasks;

namespace IxreNor.Views
{
    public partial class CustomersListView : UserControl
    {
        /// <summary>
        /// Static, so it is shared by every instance of this view. It is set from outside this
        /// class, and EnsureWizardLoadedAsync also copies it onto CustomersWizard when the wizard
        /// is first built.
        /// </summary>
        public static Func<AuthContext>? ResolveAuthContext { get; set; }
        /// <summary>
        /// Falls back to AuthContext.Empty() when no resolver is set or the resolver returns null.
        /// Every role check below therefore runs against a real object and never against null.
        /// </summary>
        private static AuthContext GetAuth()
          => ResolveAuthContext?.Invoke() ?? AuthContext.Empty();

        /// <summary>
        /// A single timer, reused for the life of the control. Vm_PropertyChanged restarts it on
        /// each filter change, so SearchCommand runs once, 450 ms after the last change in a burst
        /// of typing.
        /// </summary>
        private DispatcherTimer? _debounceTimer;
        /// <summary>
        /// The Tick handler is kept in a field so that exactly the same delegate can be detached
        /// later. A lambda created anew on each call could never be unsubscribed, and handlers
        /// would pile up.
        /// </summary>
        private EventHandler? _debounceTickHandler;
        /// <summary>
        /// Makes the view model refresh on the first Loaded only. Later Loaded events, such as
        /// returning to the tab, do not reload the grid; RefreshNow and its siblings do that on
        /// demand.
        /// </summary>
        private bool _didInitialRefresh;
        /// <summary>
        /// Re-entrancy guard shared by OpenCustomerRowAsync and OpenCustomerFromExternal. While it
        /// is set, further open requests return at once, and WarmUpCustomerWizardCoreAsync skips
        /// its work.
        /// </summary>
        private bool _isOpeningCustomer;
        /// <summary>
        /// The warmup that is currently running, or null. Open paths await it before touching the
        /// wizard, so an open never races the background preparation of the same wizard instance.
        /// </summary>
        private Task? _wizardWarmupTask;
        /// <summary>
        /// Holds the view model this control is actually subscribed to. It is kept apart from Vm
        /// because, once DataContext has changed, Vm already points at the new object and the old
        /// one could no longer be unsubscribed.
        /// </summary>
        private System.ComponentModel.INotifyPropertyChanged? _wiredVmNotify;

        /// <summary>
        /// Null whenever DataContext is not a CustomersListViewModel. That is why every caller goes
        /// through the null-conditional operator.
        /// </summary>
        private CustomersListViewModel? Vm => DataContext as CustomersListViewModel;
        // ---------------- Wizard (Hosted) fields ----------------
        private FrameworkElement? _wizardInstance;
        /// <summary>
        /// Reflection metadata cached by EnsureWizardLoadedAsync on the first build. All later
        /// calls into the wizard go through these fields instead of typed calls, so a member that
        /// the wizard lacks is simply left null.
        /// </summary>
        private Type? _wizardType;
        private EventInfo? _evSaved;
        private EventInfo? _evCanceled;
        private MethodInfo? _miSetReadOnly;
        /// <summary>
        /// The OpenAsync overloads are looked up by exact parameter types.
        /// Wizard_OpenBySelectionAsync tries the int overload first, then the long one, before
        /// falling back to LoadFromListItemAsync.
        /// </summary>
        private MethodInfo? _miOpenByIdIntBool;
        private MethodInfo? _miOpenByIdLongBool;
        private MethodInfo? _miOpenByIdGuidBool;
        private MethodInfo? _miLoadFromList;

        public CustomersListView()
        {
            // Builds the named elements from the XAML. It must run before EnsureDebounceTimer and
            // the handlers below, which refer to those elements.
            InitializeComponent();

            ICustomersService svc = new CustomersService();
            ILookupService lookup = new LookupService();

            // The services and view model are created directly here. DataContext is assigned
            // before DataContextChanged is subscribed, so this first assignment does not raise the
            // handler; the first subscription happens in Loaded through RewireVmPropertyChanged
            // instead.
            DataContext = new CustomersListViewModel(svc, lookup);

            // Debounce: 450ms
            EnsureDebounceTimer();

            // Loaded and Unloaded can fire many times as the hosting tab is shown and hidden. The
            // handlers are therefore written to be safe to repeat.
            Loaded += CustomersListView_Loaded;
            Unloaded += CustomersListView_Unloaded;
            DataContextChanged += CustomersListView_DataContextChanged;
        }


        /// <summary>
        /// Idempotent: it creates the timer and the handler only once, and it leaves exactly one
        /// Tick subscription no matter how often it runs.
        /// </summary>
        private void EnsureDebounceTimer()
        {
            if (_debounceTimer == null)
            {
                _debounceTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(450)
                };
            }

            // Ensure we never keep multiple Tick handlers attached when Loaded/Unloaded runs multiple times.
            if (_debounceTickHandler == null)
            {
                // The timer is stopped first so that each burst of filter changes gives a single
                // search. Any exception from SearchCommand is swallowed, so a failed search never
                // escapes the dispatcher callback.
                _debounceTickHandler = (_, __) =>
                {
                    _debounceTimer?.Stop();
                    try
                    {
                        Vm?.SearchCommand?.Execute(null);
                    }
                    catch
                    {
                        // ignore
                    }
                };
            }

            // Removing first makes the add below give exactly one subscription even if the handler
            // is already attached. Removing a handler that is not attached does nothing.
            try { _debounceTimer.Tick -= _debounceTickHandler; } catch { }
            _debounceTimer.Tick += _debounceTickHandler;
        }

        /// <summary>
        /// Moves the PropertyChanged subscription from whatever view model was wired before to the
        /// current Vm. If DataContext is no longer a CustomersListViewModel, nothing stays
        /// subscribed.
        /// </summary>
        private void RewireVmPropertyChanged()
        {
            try
            {
                if (_wiredVmNotify != null)
                {
                    try { _wiredVmNotify.PropertyChanged -= Vm_PropertyChanged; } catch { }
                }

                // Records the new target even when it is null. A later Unloaded or rewire then has
                // nothing stale to detach.
                _wiredVmNotify = Vm;
                if (_wiredVmNotify != null)
                {
                    // The remove before the add guards against a double subscription when this
                    // runs twice for the same view model, for example on DataContextChanged
                    // followed by Loaded.
                    _wiredVmNotify.PropertyChanged -= Vm_PropertyChanged;
                    _wiredVmNotify.PropertyChanged += Vm_PropertyChanged;
                }
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Keeps the debounce wiring following the view model when the host swaps DataContext after
        /// construction.
        /// </summary>
        private void CustomersListView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            try { RewireVmPropertyChanged(); } catch { }
        }


        // ---------------- Public helpers (for tab auto-refresh) ----------------

        public void RefreshNow()
        {
            // RefreshNow, RefreshAsync, ReloadAsync and Reload all do the same thing: they execute
            // RefreshCommand and swallow failures. They exist so that tab hosts can call whichever
            // name they expect.
            try { Vm?.RefreshCommand?.Execute(null); } catch { }
        }
/// <summary>
/// Returns an already completed task as soon as the command has been started. Awaiting it does not
/// wait for the grid data to arrive.
/// </summary>
public Task RefreshAsync()
{
    try { Vm?.RefreshCommand?.Execute(null); } catch { }
    return Task.CompletedTask;
}


        /// <summary>
        /// Same behaviour as RefreshAsync: the returned task completes at once and does not track
        /// the refresh.
        /// </summary>
        public Task ReloadAsync()
        {
            try { Vm?.RefreshCommand?.Execute(null); } catch { }
            return Task.CompletedTask;
        }

        public void Reload()
        {
            try { Vm?.RefreshCommand?.Execute(null); } catch { }
        }

        /// <summary>
        /// Runs every time the view is shown. It re-attaches the debounce handler that Unloaded
        /// removed, reapplies role-based button visibility and resubscribes to the view model.
        /// </summary>
        private void CustomersListView_Loaded(object sender, RoutedEventArgs e)
        {
            EnsureDebounceTimer();

            // Ensure UI reflects current authorization (unit scope filtering is enforced at the service layer).
            ApplyAuthUi();
            // Needed because Unloaded drops the subscription. Without this, a control that has
            // been hidden and shown again would stop searching as the user types.
            RewireVmPropertyChanged();

            try
            {
                // The flag is set before the command runs, so a throwing refresh is not retried on
                // every later Loaded.
                if (!_didInitialRefresh)
                {
                    _didInitialRefresh = true;
                    Vm?.RefreshCommand?.Execute(null);
                }
            }
            catch
            {
                // ignore
            }

            // Warmup the customer wizard after this page is already visible.
            // This makes the first open of an existing customer smoother because the
            // wizard type and its reflection metadata are already prepared in background.
            try
            {
                // ContextIdle priority lets the list render and settle before the wizard is built.
                // Warmup errors are swallowed, so they cannot disturb the visible list.
                Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(() =>
                {
                    try { _ = WarmUpCustomerWizardAsync(); } catch { }
                }));
            }
            catch
            {
                // ignore
            }
        }
        /// <summary>
        /// Detaches both the view model subscription and the Tick handler and stops the timer. The
        /// next Loaded restores all three, so a hidden tab does no debounced searching.
        /// </summary>
        private void CustomersListView_Unloaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_wiredVmNotify != null)
                {
                    try { _wiredVmNotify.PropertyChanged -= Vm_PropertyChanged; } catch { }
                }
            }
            catch
            {
                // ignore
            }
            finally
            {
                // Cleared in finally so that a later rewire never tries to detach from a view
                // model left over from this control's last time on screen.
                _wiredVmNotify = null;
            }

            if (_debounceTimer != null)
            {
                // Detach to avoid accumulating handlers if the tab is reopened.
                try
                {
                    if (_debounceTickHandler != null)
                        _debounceTimer.Tick -= _debounceTickHandler;
                }
                catch { }

                _debounceTimer.Stop();
            }
        }

        /// <summary>
        /// Puts the overlay into its loading state, then gives WPF one render pass. The loading
        /// panel is drawn before the slow wizard work starts.
        /// </summary>
        private async Task RenderCustomerOpeningStateAsync()
        {
            ShowCustomerOpeningState();

            // Let WPF render the small header/card/loading panel before the heavy wizard visual
            // and business data start loading. This removes the frozen/white gap after click.
            try
            {
                // Yielding at Render priority resumes this method only after layout and rendering
                // have run. Without it, the loading panel would not appear until the wizard had
                // finished loading.
                await Dispatcher.Yield(DispatcherPriority.Render);
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Overlay visible, loading panel visible, wizard host Hidden. Hidden rather than Collapsed
        /// keeps the wizard in layout while it is invisible, so the user sees only the loading card
        /// on a white background.
        /// </summary>
        private void ShowCustomerOpeningState()
        {
            try
            {
                if (WizardOverlay != null)
                    WizardOverlay.Visibility = Visibility.Visible;

                if (CustomersWizardHost != null)
                    CustomersWizardHost.Visibility = Visibility.Hidden;

                if (WizardLoadingPanel != null)
                    WizardLoadingPanel.Visibility = Visibility.Visible;
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// The final state of a successful open: loading panel collapsed and wizard host and
        /// overlay both visible.
        /// </summary>
        private void ShowCustomerWizardContent()
        {
            try
            {
                if (WizardLoadingPanel != null)
                    WizardLoadingPanel.Visibility = Visibility.Collapsed;

                if (CustomersWizardHost != null)
                    CustomersWizardHost.Visibility = Visibility.Visible;

                if (WizardOverlay != null)
                    WizardOverlay.Visibility = Visibility.Visible;
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Used after a failed open. The host is reset to Visible so the next open starts from a
        /// known state, and collapsing the overlay shows the list again.
        /// </summary>
        private void HideCustomerWizardOverlay()
        {
            try
            {
                if (WizardLoadingPanel != null)
                    WizardLoadingPanel.Visibility = Visibility.Collapsed;

                if (CustomersWizardHost != null)
                    CustomersWizardHost.Visibility = Visibility.Visible;

                if (WizardOverlay != null)
                    WizardOverlay.Visibility = Visibility.Collapsed;
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Single-flight wrapper: a second caller that arrives while warmup is running awaits the
        /// same task instead of starting another. Any exception from the core is rethrown to every
        /// awaiter.
        /// </summary>
        private async Task WarmUpCustomerWizardAsync()
        {
            if (_wizardWarmupTask != null)
            {
                await _wizardWarmupTask;
                return;
            }

            var task = WarmUpCustomerWizardCoreAsync();
            _wizardWarmupTask = task;

            try
            {
                await task;
            }
            finally
            {
                // Clears the field only if it still refers to this run. A warmup started by
                // someone else after this one finished is then not discarded by mistake.
                if (ReferenceEquals(_wizardWarmupTask, task))
                    _wizardWarmupTask = null;
            }
        }

        /// <summary>
        /// Builds the wizard in read-only mode and lets it prepare its own data, without opening a
        /// customer and without making the overlay visible.
        /// </summary>
        private async Task WarmUpCustomerWizardCoreAsync()
        {
            // Skips the warmup if an open is already under way, because that open builds and
            // configures the wizard itself and warmup must not switch its read-only mode
            // underneath it.
            if (_isOpeningCustomer || (WizardOverlay != null && WizardOverlay.Visibility == Visibility.Visible))
                return;

            // Build the wizard shell in background from the list view.
            // Do NOT raise SaveSucceeded / CancelRequested, and do NOT open an edit session here.
            // Important: warmup MUST keep the wizard HIDDEN, otherwise it can show the
            // middle "old wizard" card while the user is still on the customers list.
            await EnsureWizardLoadedAsync(readOnly: true);

            // EnsureWizardLoadedAsync leaves both fields null after it has shown an error, so
            // there is nothing to prepare.
            if (_wizardInstance == null || _wizardType == null)
                return;

            // Looked up by name on every warmup rather than cached. If the wizard has no such
            // method, or the method does not return a Task, there is nothing to await.
            var prepareTask = _wizardType
                .GetMethod("PrepareForListOpenAsync", BindingFlags.Public | BindingFlags.Instance)?
                .Invoke(_wizardInstance, null) as Task;

            if (prepareTask != null)
                await prepareTask.ConfigureAwait(true);
        }

        /// <summary>
        /// Waits for any warmup in progress and then sets the requested read-only mode. The order
        /// matters: setting the mode first could be overwritten by a warmup that is still running
        /// in read-only mode.
        /// </summary>
        private async Task EnsureWizardReadyForOpenAsync(bool readOnly)
        {
            if (_wizardWarmupTask != null)
                await _wizardWarmupTask.ConfigureAwait(true);

            await EnsureWizardLoadedAsync(readOnly);
        }
        /// <summary>
        /// Only the text and lookup filters listed below go through the debounce. Any other
        /// property change on the view model is ignored here.
        /// </summary>
        private void Vm_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Debounce for text filters; pagination & status changes trigger elsewhere
            switch (e.PropertyName)
            {
                case nameof(CustomersListViewModel.Query):
                case nameof(CustomersListViewModel.SelectedCustomerType):
                case nameof(CustomersListViewModel.SelectedCountry):
                case nameof(CustomersListViewModel.PrimaryLawyerId):
                case nameof(CustomersListViewModel.NationalityIso2):
                case nameof(CustomersListViewModel.SelectedNationality):
                case nameof(CustomersListViewModel.AssociateLawyerId):
                case nameof(CustomersListViewModel.CountryIso2):
                    // Stop and then Start restarts the full 450 ms interval. Typing one letter
                    // every 200 ms therefore gives a single search 450 ms after the last letter.
                    _debounceTimer?.Stop();
                    _debounceTimer?.Start();
                    break;
            }
        }

        /// <summary>
        /// Double-click sends read-only roles to View and everyone else to Edit. Both handlers read
        /// SelectedCustomer, and the grid's two-way binding has already set it by the time the
        /// double-click arrives.
        /// </summary>
        private void DataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Accountant and Lawyer.Associate cannot open the Edit wizard;
            // they open the read-only "View" wizard instead.
            var auth = GetAuth();
            // The same two roles are checked again in OpenCustomerRowAsync, so Edit is refused
            // even when this check is bypassed.
            if (auth.HasRole("Finance.Accountant") || auth.HasRole("Lawyer.Associate"))
            {
                ViewCustomer_Click(sender, new RoutedEventArgs());
                return;
            }

            // sender is the grid, not a row element. EditCustomer_Click ignores sender and uses
            // the view model's selection.
            EditCustomer_Click(sender, new RoutedEventArgs());
        }

        // --------------------------- Row Actions: Edit / View / Copy / PDF ---------------------------

        private void ApplyAuthUi()
        {
            // Apply read/edit enforcement at the UI layer (works with the Role->Grant RBAC model).
            // Key rules in your sector:
            // - Lawyer is Primary/Associate only.
            // - Associate lawyers must still be able to open the Read-only wizard (view mode).
            // - Accountant deep-reads; therefore Accountant must NOT see the Edit button.
            var auth = GetAuth();

            // Edit button is hidden for the read-only roles: Finance.Accountant and Lawyer.Associate.
            if (EditBtn != null)
            {
                // This value is true for the two read-only roles, and for them the button is
                // collapsed. For every other user the Edit button stays visible.
                bool isReadOnlyRole =
                    auth.HasRole("Finance.Accountant") ||
                    auth.HasRole("Lawyer.Associate");

                EditBtn.Visibility = isReadOnlyRole
                    ? Visibility.Collapsed
                    : Visibility.Visible;
            }

            // View button visibility: everyone who can read this screen can try to open the View wizard,
            // and the service layer still enforces deep-read vs shared-lite masking.
            if (ViewBtn != null)
            {
                // A user with none of these grants or roles sees no View button, though
                // double-click can still reach the view path.
                bool canSeeView =
                    auth.CanViewAll ||
                    auth.CanEditAll ||
                    auth.IsAdmin ||
                    auth.IsTeamLead ||
                    auth.HasRole("Lawyer.Primary") ||
                    auth.HasRole("Lawyer.Associate") ||
                    auth.HasRole("Finance.Accountant");

                ViewBtn.Visibility = canSeeView ? Visibility.Visible : Visibility.Collapsed;
            }

            // Customer statement/export is sensitive.
            // Allow only: Admin/System, Team Lead, Manager, Supervisor(CanViewAll) and the primary lawyer.
            if (StatementBtn != null)
            {
                // Several spellings of the manager and lawyer roles are listed, so the button
                // shows whichever spelling the role store uses. A user matching none of them does
                // not get the statement button.
                bool canSeeStatement =
                    auth.CanViewAll ||
                    auth.IsAdmin ||
                    auth.IsSystem ||
                    auth.IsTeamLead ||
                    auth.HasRole("Team.Manager") ||
                    auth.HasRole("TeamManager") ||
                    auth.HasRole("team_manager") ||
                    auth.HasRole("manager") ||
                    auth.HasRole("Lawyer.Primary")
                    || auth.HasRole("lawyer")
                    || auth.HasRole("Lawyer")
                    || auth.HasRole("lawyer.primary");

                StatementBtn.Visibility = canSeeStatement ? Visibility.Visible : Visibility.Collapsed;
            }
        }


        // -------- External open support (for "الموكلين الذين أديرهم" tab) --------

        /// <summary>
        /// Opens the customer wizard directly from outside the customers list tab.
        /// This is used by the left detail panel ("Managed Customers") so that clicking a case/client
        /// can open the customer quickly in Edit or View mode without needing to manually navigate
        /// to the Customers page and search again.
        /// </summary>
        /// <param name="customerId">The customer Id to open.</param>
        /// <param name="preferEdit">True = Edit (unless Finance.Accountant or Lawyer.Associate), False = View.</param>
        public static bool OpenCustomerExternally(int customerId, bool preferEdit = true)
        {
            // Activates the customers tab, switches its inner tabs to the list and then asks the
            // list view to open the customer. It returns false at the first step it cannot
            // complete, and on any exception. A true result means only that the open was started.
            try
            {
                // Ids of zero or below are treated as not available throughout this class.
                if (customerId <= 0) return false;

                // Prefers Application.MainWindow but also scans all open windows, in case
                // MainWindow points at another window type.
                var main = System.Windows.Application.Current?.MainWindow as MainWindow
                           ?? System.Windows.Application.Current?.Windows?.OfType<MainWindow>()?.FirstOrDefault();
                if (main == null) return false;

                var mainTabs = main.FindName("MainTabs") as TabControl;
                if (mainTabs == null) return false;

                CustomersTab? customersTab = null;
                TabItem? customersTabItem = null;

                // Each tab is first checked for a CustomersTab as its direct content, then by
                // searching the tab content's visual and logical trees. The first match wins.
                foreach (var item in mainTabs.Items)
                {
                    if (item is not TabItem ti) continue;

                    if (ti.Content is CustomersTab ct)
                    {
                        customersTab = ct;
                        customersTabItem = ti;
                        break;
                    }

                    if (ti.Content is DependencyObject dobj)
                    {
                        var found = FindDescendant<CustomersTab>(dobj, _ => true);
                        if (found != null)
                        {
                            customersTab = found;
                            customersTabItem = ti;
                            break;
                        }
                    }
                }

                if (customersTab == null || customersTabItem == null) return false;

                // Selecting the tab makes WPF generate its content. The layout updates below make
                // sure the inner tab controls exist before they are searched.
                mainTabs.SelectedItem = customersTabItem;
                try
                {
                    main.UpdateLayout();
                    customersTab.UpdateLayout();
                    // Invoking an empty action at Background priority blocks until the dispatcher
                    // has run all queued work above that priority, including the layout and
                    // loading of the tab that was just selected.
                    main.Dispatcher.Invoke(() => { }, DispatcherPriority.Background);
                }
                catch
                {
                    // ignore
                }

                // Finds the inner TabControl by its headers. If none is found, the search below
                // still looks for the list view in whatever is currently shown.
                var innerTabs = FindCustomersInnerTabs(customersTab);
                if (innerTabs != null)
                {
                    // An item may be a TabItem or a data item whose container must be fetched from
                    // the generator. The first header that IsCustomersListTabHeader accepts is
                    // chosen.
                    var listTab = innerTabs.Items.OfType<object>()
                        .Select(i => i as TabItem ?? innerTabs.ItemContainerGenerator.ContainerFromItem(i) as TabItem)
                        .FirstOrDefault(t => IsCustomersListTabHeader(t?.Header?.ToString()?.Trim() ?? string.Empty));

                    if (listTab != null)
                    {
                        innerTabs.SelectedItem = listTab;
                        try
                        {
                            innerTabs.UpdateLayout();
                            customersTab.UpdateLayout();
                            main.UpdateLayout();
                        }
                        catch
                        {
                            // ignore
                        }
                    }
                }

                // The list view may not exist yet if its tab has only just been selected. The
                // retry below first lets the dispatcher reach Loaded priority.
                var listView = FindDescendant<CustomersListView>(customersTab, _ => true);
                if (listView == null)
                {
                    try
                    {
                        // A second synchronous pump at Loaded priority, so that controls created
                        // by the earlier layout pass have joined the tree before the second
                        // search.
                        main.Dispatcher.Invoke(() =>
                        {
                            try
                            {
                                customersTab.UpdateLayout();
                                main.UpdateLayout();
                            }
                            catch
                            {
                                // ignore
                            }
                        }, DispatcherPriority.Loaded);
                    }
                    catch
                    {
                        // ignore
                    }

                    listView = FindDescendant<CustomersListView>(customersTab, _ => true);
                }

                if (listView == null) return false;

                var auth = GetAuth();
                // The role rule is applied here, before the instance method is called. preferEdit
                // = true still opens read-only for Finance.Accountant or Lawyer.Associate.
                var readOnlyRole = auth.HasRole("Finance.Accountant") || auth.HasRole("Lawyer.Associate");
                var openForEdit = preferEdit && !readOnlyRole;

                // OpenCustomerFromExternal is async void, so this call returns as soon as the open
                // starts. Its failures are reported inside it and never reach this method's catch.
                listView.OpenCustomerFromExternal(customerId, openForEdit);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Same flow as OpenCustomerRowAsync, but the caller has already decided whether to edit,
        /// and the grid row is looked up only to give the wizard a fallback.
        /// </summary>
        private async void OpenCustomerFromExternal(int customerId, bool isEdit)
        {
            // A request that arrives while another open is running is dropped silently, with no
            // message.
            if (_isOpeningCustomer) return;
            _isOpeningCustomer = true;

            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                // The id is checked after the guard has been set. The finally block then still
                // restores the cursor and clears the flag.
                if (customerId <= 0) return;

                // Show the wizard first so the user gets immediate feedback.
                await RenderCustomerOpeningStateAsync();

                await EnsureWizardReadyForOpenAsync(readOnly: !isEdit);

                // Try to find the corresponding row object so the wizard can hydrate safely.
                object? rowObj = null;
                try
                {
                    // Matches rows by a reflected Id property of type int, long or numeric string.
                    // If no row matches, rowObj stays null, and the LoadFromListItemAsync fallback
                    // cannot be used.
                    if (Vm?.Items != null)
                    {
                        foreach (var it in Vm.Items)
                        {
                            if (it == null) continue;
                            var tp = it.GetType();
                            var idProp = tp.GetProperty("Id");
                            if (idProp == null) continue;

                            var id = idProp.GetValue(it);
                            if (id is int ii && ii == customerId) { rowObj = it; break; }
                            if (id is long ll && (int)ll == customerId) { rowObj = it; break; }
                            if (id is string ss && int.TryParse(ss, out var ii2) && ii2 == customerId) { rowObj = it; break; }
                        }
                    }
                }
                catch { rowObj = null; }

                // A false result, or an exception from any step above, leaves the list visible
                // again. Only a false result shows the warning; an exception closes the overlay
                // with no message.
                var opened = await Wizard_OpenBySelectionAsync(customerId, isEdit, rowObj);
                if (opened)
                {
                    ShowCustomerWizardContent();
                    return;
                }
                else
                {
                    HideCustomerWizardOverlay();
                    _ = MessageBox.Show("تعذّر تحميل بيانات العميل.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch
            {
                HideCustomerWizardOverlay();
            }
            finally
            {
                Mouse.OverrideCursor = null;
                _isOpeningCustomer = false;
            }
        }


        /// <summary>
        /// Calls a method by name if the target has one. Any parameters are passed as null, and a
        /// return value that is not a Task is treated as already complete. Failures are swallowed
        /// and count as completion.
        /// </summary>
        private Task InvokeTaskMethodIfExists(object target, string methodName)
        {
            try
            {
                var mi = target.GetType().GetMethod(methodName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (mi == null) return Task.CompletedTask;

                var args = mi.GetParameters().Length == 0 ? null : new object[mi.GetParameters().Length];
                var result = mi.Invoke(target, args);
                if (result is Task t) return t;
            }
            catch
            {
                // ignore
            }
            return Task.CompletedTask;
        }


        /// <summary>
        /// The ⋯ button in each row opens its own context menu on a left click instead of needing a
        /// right click.
        /// </summary>
        private void CustomerActions_MenuButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn || btn.ContextMenu == null)
                return;

            // Setting PlacementTarget anchors the menu to this row's button before it is opened.
            btn.ContextMenu.PlacementTarget = btn;
            btn.ContextMenu.IsOpen = true;
        }

        /// <summary>
        /// The row comes from the menu item's CommandParameter. It is made the grid selection first
        /// so that the row being opened is also the highlighted one.
        /// </summary>
        private async void CustomerActions_View_Click(object sender, RoutedEventArgs e)
        {
            var row = TryGetCustomerRow(sender);
            if (row == null)
            {
                MessageBox.Show("تعذّر تحديد العميل من الصف.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            SetSelectedCustomer(row);
            await OpenCustomerRowAsync(row, isEdit: false);
        }

        /// <summary>
        /// Edit is requested, but OpenCustomerRowAsync still downgrades the open to read-only for
        /// the restricted roles.
        /// </summary>
        private async void CustomerActions_Edit_Click(object sender, RoutedEventArgs e)
        {
            var row = TryGetCustomerRow(sender);
            if (row == null)
            {
                MessageBox.Show("تعذّر تحديد العميل من الصف.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            SetSelectedCustomer(row);
            await OpenCustomerRowAsync(row, isEdit: true);
        }

        /// <summary>
        /// The code is trimmed before it is copied. A missing or blank code shows a warning instead
        /// of putting an empty string on the clipboard.
        /// </summary>
        private void CustomerActions_CopyCode_Click(object sender, RoutedEventArgs e)
        {
            var row = TryGetCustomerRow(sender);
            var code = row?.Code?.Trim();
            if (string.IsNullOrWhiteSpace(code))
            {
                MessageBox.Show("رقم العميل غير متاح للنسخ.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            Clipboard.SetText(code);
        }

        /// <summary>
        /// Uses the save dialog path, so the user picks the file location and is told when the
        /// export succeeds.
        /// </summary>
        private async void CustomerActions_StatementPdf_Click(object sender, RoutedEventArgs e)
        {
            var row = TryGetCustomerRow(sender);
            if (row == null)
            {
                MessageBox.Show("تعذّر تحديد العميل من الصف.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            SetSelectedCustomer(row);
            await ExportCustomerStatementAsync(row, useSaveDialog: true);
        }

        /// <summary>
        /// Exports the statement to the temp folder, reads the file back into memory as a required
        /// attachment, and collects recipients from the customer and the customer's authorized
        /// persons. The result is handed to EmailComposerService.
        /// </summary>
        private async void CustomerActions_SendStatementEmail_Click(object sender, RoutedEventArgs e)
        {
            var row = TryGetCustomerRow(sender);
            if (row == null)
            {
                MessageBox.Show("تعذّر تحديد العميل من الصف.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            SetSelectedCustomer(row);

            try
            {
                // A null path means the user cancelled the period dialog or the export failed and
                // its own message has already been shown, so this handler stays silent.
                var statementPath = await ExportCustomerStatementAsync(row, useSaveDialog: false);
                if (string.IsNullOrWhiteSpace(statementPath))
                    return;

                // IsRequired together with ShowAttachmentSelectionControls = false means the user
                // cannot take the statement out of the message.
                var statementAttachment = new EmailAttachmentOption
                {
                    DisplayName = "كشف الحساب PDF",
                    Category = "PDF",
                    FileName = Path.GetFileName(statementPath),
                    MimeType = "application/pdf",
                    FileBytes = await File.ReadAllBytesAsync(statementPath),
                    IsSelected = true,
                    IsRequired = true
                };

                // AuthorizedPersons is loaded eagerly because BuildCustomerEmailRecipients reads
                // it by reflection. Without the Include, that navigation would not be filled on
                // this no-tracking query.
                using (var db = AppDbContextFactory.CreateDbContext())
                {
                    var resolvedId = await ResolveCustomerIdForOpenAsync(row, row.Id);
                    var customer = await db.Customers
                        .AsNoTracking()
                        .Include(c => c.AuthorizedPersons)
                        .FirstOrDefaultAsync(c => c.Id == resolvedId);

                    if (customer == null)
                    {
                        MessageBox.Show("لم يتم العثور على بيانات العميل في قاعدة البيانات.", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }

                    // With no customer e-mail and no authorized person that has an e-mail, the
                    // list is empty and no dialog is opened.
                    var recipients = BuildCustomerEmailRecipients(customer);
                    if (recipients.Count == 0)
                    {
                        MessageBox.Show("لا يوجد بريد إلكتروني مسجل للعميل أو المفوضين.", "إرسال كشف الحساب بالبريد", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    var emailSubject = "كشف حساب العميل " + DisplayText(row.Name);
                    var emailBody =
                        "السلام عليكم ورحمة الله وبركاته،" + Environment.NewLine + Environment.NewLine +
                        "مرفق لكم كشف حساب العميل " + DisplayText(row.Name) + "." + Environment.NewLine + Environment.NewLine +
                        "مع خالص التحية،";

                    // The same dialog as the general e-mail action, but relabelled for a single
                    // fixed statement attachment.
                    var vm = new EmailSendDialogViewModel(
                        recipients,
                        new[] { statementAttachment },
                        emailSubject,
                        emailBody)
                    {
                        HeaderInstruction = "راجع المستلمين وكشف الحساب المرفق، ثم اضغط \"فتح البريد\" لإنشاء الرسالة في برنامج البريد.",
                        AttachmentSectionTitle = "كشف الحساب المرفق",
                        AttachmentHelpText = "كشف الحساب مرفق ثابت وجاهز للإرسال. لا يحتاج اختيار أو تحديد.",
                        ConfirmButtonText = "فتح البريد",
                        ShowAttachmentSelectionControls = false,
                        StatusMessage = "راجع المستلمين ثم اضغط فتح البريد."
                    };

                    var dlg = new IxreNor.Views.Dialogs.EmailSendDialog(vm)
                    {
                        Owner = Window.GetWindow(this)
                    };

                    // The export has already cleared the cursor. Clearing it again makes sure the
                    // modal dialog is never shown with a wait cursor.
                    Mouse.OverrideCursor = null;

                    if (dlg.ShowDialog() == true && vm.Result != null)
                    {
                        // This path gives the result to EmailComposerService. It does not go
                        // through this class's OpenEmailInOutlook or BuildHtmlBody.
                        var composer = new IxreNor.Services.EmailComposerService();
                        composer.OpenInOutlook(vm.Result);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "تعذّر تجهيز إرسال كشف الحساب بالبريد."
                    + "\n\n"
                    + ex.Message,
                    "إرسال كشف الحساب بالبريد",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }


        /// <summary>
        /// Loads the customer's mobile number and opens a WhatsApp chat with a prefilled text.
        /// There is no attachment; passing a null file path stops Explorer from being opened.
        /// </summary>
        private async void CustomerActions_SendWhatsApp_Click(object sender, RoutedEventArgs e)
        {
            var row = TryGetCustomerRow(sender);
            if (row == null)
            {
                MessageBox.Show("تعذّر تحديد العميل من الصف.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            SetSelectedCustomer(row);

            try
            {
                // Mobile is preferred over phone. An empty result makes OpenCustomerWhatsApp show
                // its warning instead of launching anything.
                var rawPhone = await LoadCustomerMobileAsync(await ResolveCustomerIdForOpenAsync(row, row.Id));
                var message =
                    "السلام عليكم ورحمة الله وبركاته،" + Environment.NewLine + Environment.NewLine +
                    "مراسلة بخصوص العميل " + DisplayText(row.Name) + "." + Environment.NewLine + Environment.NewLine +
                    "مع خالص التحية،";

                OpenCustomerWhatsApp(rawPhone, message, null);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "تعذّر فتح واتساب للعميل."
                    + "\n\n"
                    + ex.Message,
                    "إرسال واتساب",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// WhatsApp links cannot carry files. The statement is therefore exported to the temp
        /// folder, selected in Explorer for the user to attach by hand, and named in the message
        /// text.
        /// </summary>
        private async void CustomerActions_SendStatementWhatsApp_Click(object sender, RoutedEventArgs e)
        {
            var row = TryGetCustomerRow(sender);
            if (row == null)
            {
                MessageBox.Show("تعذّر تحديد العميل من الصف.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            SetSelectedCustomer(row);

            try
            {
                // No save dialog is shown. The file lands in the MelrinixReports temp folder under
                // its default name.
                var statementPath = await ExportCustomerStatementAsync(row, useSaveDialog: false);
                if (string.IsNullOrWhiteSpace(statementPath))
                    return;

                var rawPhone = await LoadCustomerMobileAsync(await ResolveCustomerIdForOpenAsync(row, row.Id));
                var message =
                    "السلام عليكم ورحمة الله وبركاته،" + Environment.NewLine + Environment.NewLine +
                    "تم تجهيز كشف حساب العميل " + DisplayText(row.Name) + "." + Environment.NewLine +
                    "تم فتح مكان الملف، يرجى إرفاقه داخل واتساب." + Environment.NewLine + Environment.NewLine +
                    "اسم الملف: " + Path.GetFileName(statementPath) + Environment.NewLine + Environment.NewLine +
                    "مع خالص التحية،";

                // The statement path is passed on, so Explorer opens with the file selected before
                // the browser opens the chat.
                OpenCustomerWhatsApp(rawPhone, message, statementPath);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "تعذّر تجهيز إرسال كشف الحساب عبر واتساب."
                    + "\n\n"
                    + ex.Message,
                    "إرسال كشف الحساب واتساب",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }


        /// <summary>
        /// The shared open path for the View and Edit buttons, the row menu and double-click. It
        /// resolves the id, applies role limits, shows the loading state, prepares the wizard and
        /// opens it, then reveals the wizard or restores the list.
        /// </summary>
        private async Task OpenCustomerRowAsync(CustomerRowVm row, bool isEdit)
        {
            if (_isOpeningCustomer) return;
            _isOpeningCustomer = true;

            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                int id;
                try
                {
                    // Uses the row id when it is positive and otherwise looks the customer up by
                    // code. If the lookup throws, the raw row id is used as it stands.
                    id = await ResolveCustomerIdForOpenAsync(row, row.Id);
                }
                catch
                {
                    id = row.Id;
                }

                // Zero means neither the row id nor the code lookup gave a customer. The method
                // returns through finally, so the guard and cursor are still reset.
                if (id <= 0)
                {
                    MessageBox.Show("تعذّر فتح العميل: رقم العميل غير متاح في الصف الحالي.",
                        "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var auth = GetAuth();

                // Role sector enforcement:
                // Accountant and Lawyer.Associate: read-only only (never open edit wizard).
                var accountantReadOnly = auth.HasRole("Finance.Accountant");
                var associateReadOnly = auth.HasRole("Lawyer.Associate");

                // Edit happens only when it was requested and the user has neither read-only role.
                // For example, Lawyer.Associate with isEdit = true gives allowEdit = false.
                bool allowEdit = isEdit && !accountantReadOnly && !associateReadOnly;

                // Render an immediate opening state before heavy wizard data/lookups start.
                await RenderCustomerOpeningStateAsync();

                // Read-only mode is set on the wizard before it loads the customer, so even a
                // wizard that is already warm shows the right mode from the first frame.
                await EnsureWizardReadyForOpenAsync(readOnly: !allowEdit);

                // Open wizard by selection (read or edit).
                var opened = await Wizard_OpenBySelectionAsync(id, allowEdit, row);
                // On success the overlay keeps covering the list until the wizard raises
                // SaveSucceeded or CancelRequested.
                if (opened)
                {
                    ShowCustomerWizardContent();
                    return;
                }
                else
                {
                    HideCustomerWizardOverlay();
                    MessageBox.Show("تعذّر تحميل بيانات العميل.", "تنبيه",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }
            catch
            {
                HideCustomerWizardOverlay();
                MessageBox.Show("تعذّر تحميل بيانات العميل.", "تنبيه",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            finally
            {
                Mouse.OverrideCursor = null;
                _isOpeningCustomer = false;
            }
        }

        /// <summary>
        /// Returns rowId when it is positive. Otherwise it reads CustomerNumber, or Code if that is
        /// blank, from the row by reflection and looks up the matching customer's Id. For example,
        /// rowId = 0 and Code "C-17" gives the Id of the first customer whose Code equals "C-17",
        /// or 0 if there is none. Every failure returns 0.
        /// </summary>
        private async Task<int> ResolveCustomerIdForOpenAsync(object rowObj, int rowId)
        {
            try
            {
                if (rowId > 0) return rowId;

                // Some grids yield Id=0 if the query doesn't project Id. Use a stable fallback: CustomerNumber/Code.
                string? code = null;
                try
                {
                    var tp = rowObj.GetType();
                    // CustomerNumber is tried first and Code only if it is blank. Both are read by
                    // name, so either property may be missing from the row type.
                    var pNumber = tp.GetProperty("CustomerNumber");
                    if (pNumber != null)
                        code = pNumber.GetValue(rowObj) as string;

                    if (string.IsNullOrWhiteSpace(code))
                    {
                        var pCode = tp.GetProperty("Code");
                        if (pCode != null)
                            code = pCode.GetValue(rowObj) as string;
                    }
                }
                catch
                {
                    code = null;
                }

                if (string.IsNullOrWhiteSpace(code))
                    return 0;

                // A short-lived context for this one query, disposed when the method returns.
                await using var db = AppDbContextFactory.CreateDbContext();
                var found = await db.Customers
                    .AsNoTracking()
                    .Where(c => c.Code == code)
                    .Select(c => c.Id)
                    .FirstOrDefaultAsync();

                // FirstOrDefaultAsync over an int projection returns 0 when no customer has the
                // code. That matches the "not found" value the callers check for.
                return found;
            }
            catch
            {
                return 0;
            }
        }
        // --------------------------- Row Actions: Edit / View / Statement ---------------------------

        private async void ViewCustomer_Click(object sender, RoutedEventArgs e)
        {
            // The toolbar buttons act on the grid's current selection rather than a row passed in.
            // Double-click also arrives here with the grid as sender.
            var row = (DataContext as CustomersListViewModel)?.SelectedCustomer;
            if (row == null)
            {
                MessageBox.Show("فضلاً اختر عميلًا أولاً.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            await OpenCustomerRowAsync(row, isEdit: false);
        }

        private async void EditCustomer_Click(object sender, RoutedEventArgs e)
        {
            var row = (DataContext as CustomersListViewModel)?.SelectedCustomer;
            if (row == null)
            {
                MessageBox.Show("فضلاً اختر عميلًا أولاً.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            await OpenCustomerRowAsync(row, isEdit: true);
        }

        /// <summary>
        /// Statement export for the selected row through the save dialog. It stays reachable only
        /// while StatementBtn is visible for the user's roles.
        /// </summary>
        private async void StatementButton_Click(object sender, RoutedEventArgs e)
        {
            var row = (DataContext as CustomersListViewModel)?.SelectedCustomer;
            if (row == null)
            {
                MessageBox.Show("فضلاً اختر عميلًا أولاً.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            await ExportCustomerStatementAsync(row, useSaveDialog: true);
        }

        /// <summary>
        /// Resolves the id, asks for a period, picks an output path and calls
        /// CustomerStatementService.ExportPdfAsync. It returns the written path, or null on cancel,
        /// on any failure, or when access is refused; every null case other than cancel has already
        /// shown a message.
        /// </summary>
        private async Task<string?> ExportCustomerStatementAsync(CustomerRowVm row, bool useSaveDialog)
        {
            if (row == null)
                return null;

            int customerId;
            try
            {
                customerId = await ResolveCustomerIdForOpenAsync(row, row.Id);
            }
            catch
            {
                customerId = row.Id;
            }

            if (customerId <= 0)
            {
                MessageBox.Show("تعذّر تحديد العميل لإصدار كشف الحساب.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return null;
            }

            // For example, Name "Ali" with Code "C-17" gives "Ali (C-17)". No name but a code
            // gives the code alone, and neither gives "عميل #" followed by the id.
            var displayName = string.IsNullOrWhiteSpace(row.Name)
                ? (string.IsNullOrWhiteSpace(row.Code) ? $"عميل #{customerId}" : row.Code)
                : $"{row.Name} ({row.Code})";

            var owner = Window.GetWindow(this);
            var periodDlg = new CustomerStatementPeriodDialog(displayName) { Owner = owner };

            // Cancelling, or closing the dialog without both dates, ends the export quietly with
            // null.
            if (periodDlg.ShowDialog() != true ||
                periodDlg.FromDate == null ||
                periodDlg.ToDate == null)
            {
                return null;
            }

            // Without a code, the id is zero-padded to six digits: id 42 gives "C000042", and so
            // "Statement_C000042_<from yyyyMMdd>_<to yyyyMMdd>.pdf".
            var codePart = string.IsNullOrWhiteSpace(row.Code) ? $"C{customerId:D6}" : row.Code.Trim();
            var defaultFileName =
                $"Statement_{codePart}_{periodDlg.FromDate.Value:yyyyMMdd}_{periodDlg.ToDate.Value:yyyyMMdd}.pdf";

            string outputPath;

            // The save dialog is used for the plain export. The send paths skip it and write to a
            // fixed temp folder instead.
            if (useSaveDialog)
            {
                var sfd = new Microsoft.Win32.SaveFileDialog
                {
                    Title = "حفظ كشف الحساب",
                    Filter = "PDF Files (*.pdf)|*.pdf",
                    DefaultExt = ".pdf",
                    AddExtension = true,
                    FileName = defaultFileName,
                    InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
                };

                // Owning the dialog by the host window keeps it modal over the right window. If
                // there is no host window, the parameterless overload is used.
                var dialogResult = owner != null
                    ? sfd.ShowDialog(owner)
                    : sfd.ShowDialog();

                if (dialogResult != true || string.IsNullOrWhiteSpace(sfd.FileName))
                    return null;

                outputPath = sfd.FileName;
            }
            else
            {
                // CreateDirectory does nothing if the folder already exists. A repeated export for
                // the same code and period reuses the same path.
                var tempFolder = Path.Combine(Path.GetTempPath(), "MelrinixReports");
                Directory.CreateDirectory(tempFolder);
                outputPath = Path.Combine(tempFolder, defaultFileName);
            }

            try
            {
                // The wait cursor covers only the database and PDF work. The finally block clears
                // it on every exit.
                Mouse.OverrideCursor = Cursors.Wait;

                await using (var db = AppDbContextFactory.CreateDbContext())
                {
                    var service = new CustomerStatementService(db);
                    var auth = GetAuth();

                    // Auth is passed on so that the service can apply its own access rules. Any
                    // refusal comes back as UnauthorizedAccessException and is handled below.
                    await service.ExportPdfAsync(
                        new CustomerStatementService.GenerateCustomerStatementRequest
                        {
                            CustomerId = customerId,
                            FromDate = periodDlg.FromDate.Value,
                            ToDate = periodDlg.ToDate.Value,
                            OutputFilePath = outputPath,
                            Auth = auth,
                            ExportedByDisplayName = string.IsNullOrWhiteSpace(auth.FullName) ? auth.Username : auth.FullName
                        });

                    // The success message appears only in save-dialog mode. The send paths go
                    // straight on to their next step with the returned path.
                    if (useSaveDialog)
                    {
                        MessageBox.Show($"تم إصدار كشف الحساب بنجاح.\n\n{outputPath}", "نجاح",
                            MessageBoxButton.OK, MessageBoxImage.Information);
                    }

                    return outputPath;
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                // The service's message is shown as it is, as a warning rather than an error, and
                // the export counts as cancelled.
                MessageBox.Show(ex.Message, "منع الوصول", MessageBoxButton.OK, MessageBoxImage.Warning);
                return null;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"تعذّر إصدار كشف الحساب.\n\n{ex.Message}", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
                return null;
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// The general e-mail action. It builds recipients from the customer and the customer's
        /// authorized persons, offers every active identity attachment except logos and QR images,
        /// and opens the result through this class's OpenEmailInOutlook with the office signature.
        /// </summary>
        private async void SendEmail_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var rowObj = TryGetCustomerRow(sender);
                if (rowObj == null)
                {
                    MessageBox.Show("تعذّر تحديد العميل من الصف.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                SetSelectedCustomer(rowObj);

                var customerId = 0;
                try
                {
                    customerId = await ResolveCustomerIdForOpenAsync(rowObj, rowObj.Id);
                }
                catch
                {
                    customerId = rowObj.Id;
                }

                if (customerId <= 0)
                {
                    MessageBox.Show("تعذّر قراءة رقم العميل من الصف المحدد.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                using (var db = AppDbContextFactory.CreateDbContext())
                {
                    var customer = await db.Customers
                        .AsNoTracking()
                        .Include(c => c.AuthorizedPersons)
                        .FirstOrDefaultAsync(c => c.Id == customerId);

                    if (customer == null)
                    {
                        MessageBox.Show("لم يتم العثور على بيانات العميل في قاعدة البيانات.", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }

                    // Builds the same recipient list that BuildCustomerEmailRecipients produces:
                    // the customer first, marked primary and selected, then each authorized person
                    // that has an e-mail.
                    var recipients = new List<EmailRecipientOption>();

                    // Customer primary email
                    var customerName = customer.GetType().GetProperty("Name")?.GetValue(customer) as string;
                    var email = customer.GetType().GetProperty("Email")?.GetValue(customer) as string;

                    if (!string.IsNullOrWhiteSpace(email))
                    {
                        var opt = new EmailRecipientOption
                        {
                            DisplayName = string.IsNullOrWhiteSpace(customerName) ? "العميل" : customerName!,
                            Email = email!,
                            IsPrimary = true,
                            IsSelected = true
                        };
                        TrySetRecipientTag(opt, "Customer");
                        recipients.Add(opt);
                    }

                    // Authorized persons (delegates) emails
                    AddAuthorizedRecipientsFromCustomer(customer, recipients);

                    // Attachments from Identity settings
                    var attachments = new List<EmailAttachmentOption>();

                    try
                    {
                        // Only the first IdentitySettings row is used. With no settings row, the
                        // attachment list stays empty but the dialog still opens.
                        var settings = await db.IdentitySettings
                            .AsNoTracking()
                            .FirstOrDefaultAsync();

                        if (settings != null)
                        {
                            var list = await db.IdentityAttachments
                                .AsNoTracking()
                                .Where(a => a.IdentitySettingsId == settings.Id)
                                .ToListAsync();

                            foreach (var a in list)
                            {
                                var t = a.GetType();

                                // Attachments with no file content are skipped before any other
                                // check.
                                var fileBytes = t.GetProperty("FileBytes")?.GetValue(a) as byte[];
                                if (fileBytes == null || fileBytes.Length == 0)
                                    continue;

                                // Apply IsActive only if property exists and is bool
                                bool isActive = true;
                                // An attachment is dropped only when a bool IsActive property
                                // exists and is false. Without that property, every attachment
                                // with content is kept.
                                var pActive = t.GetProperty("IsActive");
                                if (pActive != null && pActive.PropertyType == typeof(bool))
                                {
                                    var v = pActive.GetValue(a);
                                    if (v is bool b) isActive = b;
                                }
                                if (!isActive) continue;

                                var category = t.GetProperty("Category")?.GetValue(a) as string;
                                var fileName = t.GetProperty("FileName")?.GetValue(a) as string;
                                var contentType = t.GetProperty("ContentType")?.GetValue(a) as string;
                                var notes = t.GetProperty("Notes")?.GetValue(a) as string;

                                // Skip QR and logo attachments (must not appear in recipients/attachments UI)
                                var isQr =
                                    (category != null && category.IndexOf("qr", StringComparison.OrdinalIgnoreCase) >= 0);

                                // QR is detected only in the category. Logo is detected in the
                                // category, in English or Arabic, or from "logo" in the file name.
                                // Both kinds are kept out of the list because OpenEmailInOutlook
                                // embeds them in the signature itself.
                                var isLogo =
                                    (category != null && (category.IndexOf("logo", StringComparison.OrdinalIgnoreCase) >= 0 || category.IndexOf("شعار", StringComparison.OrdinalIgnoreCase) >= 0))
                                    || (fileName != null && fileName.IndexOf("logo", StringComparison.OrdinalIgnoreCase) >= 0);

                                if (isQr || isLogo)
                                    continue;

                                // The display name falls back from Notes to FileName to Category
                                // to a generic label. For example, with no notes and a file name
                                // "terms.pdf", the entry is shown as "terms.pdf".
                                var safeName =
                                    !string.IsNullOrWhiteSpace(notes) ? notes! :
                                    !string.IsNullOrWhiteSpace(fileName) ? fileName! :
                                    !string.IsNullOrWhiteSpace(category) ? category! :
                                    "مرفق";

                                var mime =
                                    !string.IsNullOrWhiteSpace(contentType) ? contentType! :
                                    "application/octet-stream";

                                // When there is no file name, the display name plus ".bin" is
                                // used, so Outlook still receives a file with an extension.
                                var fname =
                                    !string.IsNullOrWhiteSpace(fileName) ? fileName! :
                                    (safeName + ".bin");

                                attachments.Add(new EmailAttachmentOption
                                {
                                    DisplayName = safeName,
                                    Category = string.IsNullOrWhiteSpace(category) ? "Identity" : category!,
                                    FileName = fname,
                                    MimeType = mime,
                                    FileBytes = fileBytes,
                                    IsSelected = true
                                });
                            }
                        }
                    }
                    catch
                    {
                        // ignore load attachment errors
                    }

                    var subject = "مراسلة بخصوص العميل " + (string.IsNullOrWhiteSpace(customerName) ? customerId.ToString() : customerName!);
                    var body =
                        "السلام عليكم ورحمة الله وبركاته،" + Environment.NewLine + Environment.NewLine +
                        "يرجى الاطلاع على التفاصيل المرفقة." + Environment.NewLine + Environment.NewLine +
                        "مع خالص التحية،";

                    // Every attachment starts selected. The dialog lets the user clear some before
                    // confirming.
                    var vm = new EmailSendDialogViewModel(recipients, attachments, subject, body);

                    var window = Window.GetWindow(this);
                    var dlg = new IxreNor.Views.Dialogs.EmailSendDialog(vm) { Owner = window };
                    var result = dlg.ShowDialog();

                    if (result == true && vm.Result != null)
                    {
                        // Runs only when the user confirmed and the dialog produced a request.
                        // Cancelling does nothing.
                        OpenEmailInOutlook(vm.Result);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("حدث خطأ أثناء تجهيز نافذة البريد: " + ex.Message, "خطأ",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }


        /// <summary>
        /// Customer e-mail first as the primary recipient, then authorized persons. The result is
        /// empty when nobody has an e-mail.
        /// </summary>
        private List<EmailRecipientOption> BuildCustomerEmailRecipients(object customer)
        {
            var recipients = new List<EmailRecipientOption>();

            var customerName = customer.GetType().GetProperty("Name")?.GetValue(customer) as string;
            var email = customer.GetType().GetProperty("Email")?.GetValue(customer) as string;

            if (!string.IsNullOrWhiteSpace(email))
            {
                var opt = new EmailRecipientOption
                {
                    DisplayName = string.IsNullOrWhiteSpace(customerName) ? "العميل" : customerName!,
                    Email = email!,
                    IsPrimary = true,
                    IsSelected = true
                };

                TrySetRecipientTag(opt, "Customer");
                recipients.Add(opt);
            }

            AddAuthorizedRecipientsFromCustomer(customer, recipients);
            return recipients;
        }


        /// <summary>
        /// Menu items carry the row through CommandParameter, which the XAML binds to the row
        /// itself. Other elements fall back to their DataContext. Anything else gives null, which
        /// callers show as a warning.
        /// </summary>
        private static CustomerRowVm? TryGetCustomerRow(object sender)
        {
            try
            {
                if (sender is MenuItem mi)
                    return mi.CommandParameter as CustomerRowVm;

                if (sender is FrameworkElement fe)
                    return fe.DataContext as CustomerRowVm;
            }
            catch
            {
                // ignore
            }

            return null;
        }

        /// <summary>
        /// Writing the view model's SelectedCustomer moves the grid selection through the two-way
        /// binding.
        /// </summary>
        private void SetSelectedCustomer(CustomerRowVm row)
        {
            try
            {
                if (Vm != null)
                    Vm.SelectedCustomer = row;
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Builds a dial code plus number, preferring the mobile fields. For example,
        /// MobileDialCode "+966" with Mobile "501234567" gives "+966501234567". If both mobile
        /// parts are empty, the phone parts are used; with no customer, an empty string is
        /// returned.
        /// </summary>
        private async Task<string> LoadCustomerMobileAsync(int customerId)
        {
            if (customerId <= 0)
                return string.Empty;

            await using var db = AppDbContextFactory.CreateDbContext();

            var row = await db.Customers
                .AsNoTracking()
                .Where(c => c.Id == customerId)
                .Select(c => new
                {
                    c.MobileDialCode,
                    c.Mobile,
                    c.PhoneDialCode,
                    c.Phone
                })
                .FirstOrDefaultAsync();

            if (row == null)
                return string.Empty;

            // Interpolating null parts gives empty text, so a customer with no mobile fields
            // yields "" and moves on to the phone fields.
            var mobile = $"{row.MobileDialCode}{row.Mobile}".Trim();
            if (!string.IsNullOrWhiteSpace(mobile))
                return mobile;

            return $"{row.PhoneDialCode}{row.Phone}".Trim();
        }

        /// <summary>
        /// Normalizes the number, optionally shows the file in Explorer, then opens a wa.me link
        /// through the shell, which hands it to the default browser or registered handler.
        /// </summary>
        private void OpenCustomerWhatsApp(string rawPhone, string? message, string? filePath)
        {
            var normalizedPhone = NormalizeSaudiPhoneForWhatsApp(rawPhone);
            if (string.IsNullOrWhiteSpace(normalizedPhone))
            {
                MessageBox.Show("لا يوجد رقم جوال/واتساب صالح للعميل.", "إرسال واتساب", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Explorer is opened first so that the file is ready to drag into the chat once it
            // opens.
            if (!string.IsNullOrWhiteSpace(filePath))
                ShowFileInExplorer(filePath);

            // EscapeDataString percent-encodes the message, including Arabic text and line breaks,
            // so the whole message survives as the text query value.
            var url = $"https://wa.me/{normalizedPhone}?text={Uri.EscapeDataString(message ?? string.Empty)}";

            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }

        /// <summary>
        /// Keeps only the digits, drops a leading "00", then turns local forms into the 966 form.
        /// "0501234567" becomes "966501234567", "501234567" becomes "966501234567",
        /// "00966501234567" becomes "966501234567", and any other digit string is returned as it
        /// is.
        /// </summary>
        private static string NormalizeSaudiPhoneForWhatsApp(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return string.Empty;

            var digits = new string(raw.Where(char.IsDigit).ToArray());
            if (string.IsNullOrWhiteSpace(digits))
                return string.Empty;

            if (digits.StartsWith("00", StringComparison.Ordinal))
                digits = digits[2..];

            // Already in international form. Numbers of 11 digits or more that start with 966 are
            // left untouched.
            if (digits.StartsWith("966", StringComparison.Ordinal) && digits.Length >= 11)
                return digits;

            // A 10-digit number with a leading 0: the 0 is replaced by 966.
            if (digits.StartsWith("0", StringComparison.Ordinal) && digits.Length == 10)
                return "966" + digits[1..];

            // A 9-digit number starting with 5: 966 is added in front.
            if (digits.StartsWith("5", StringComparison.Ordinal) && digits.Length == 9)
                return "966" + digits;

            // Other lengths and prefixes pass through digits-only, so numbers from other countries
            // still produce a link.
            return digits;
        }

        /// <summary>
        /// Opens Explorer with the file selected. A missing file, or a failure to start Explorer,
        /// is ignored, and the WhatsApp link still opens.
        /// </summary>
        private static void ShowFileInExplorer(string filePath)
        {
            try
            {
                if (!File.Exists(filePath))
                    return;

                Process.Start(new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = $"/select,\"{filePath}\"",
                    UseShellExecute = true
                });
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Used in subjects and messages so that a missing name shows as "-" rather than an empty
        /// gap.
        /// </summary>
        private static string DisplayText(string? value)
        {
            return string.IsNullOrWhiteSpace(value) ? "-" : value.Trim();
        }

        /// <summary>
        /// Sets a public writable Tag property if EmailRecipientOption has one. Otherwise it does
        /// nothing.
        /// </summary>
        private void TrySetRecipientTag(EmailRecipientOption option, string tagValue)
        {
            try
            {
                var pTag = option.GetType().GetProperty("Tag", BindingFlags.Public | BindingFlags.Instance);
                if (pTag != null && pTag.CanWrite)
                    pTag.SetValue(option, tagValue);
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Finds the first of several collection property names that exists on the customer and
        /// adds each item that has an e-mail as a selected, non-primary recipient. Any failure
        /// leaves the recipients gathered so far.
        /// </summary>
        private void AddAuthorizedRecipientsFromCustomer(object customer, List<EmailRecipientOption> recipients)
        {
            try
            {
                var customerType = customer.GetType();

                // The first property name that exists wins even if its value is null, in which
                // case no delegates are added and the later names are not tried.
                var candidateNames = new[] { "AuthorizedPersons", "AuthorizedDelegates", "AuthorizedContacts", "AuthorizedRepresentatives" };

                var pList = candidateNames
                    .Select(n => customerType.GetProperty(n, BindingFlags.Public | BindingFlags.Instance))
                    .FirstOrDefault(p => p != null);

                if (pList == null) return;

                var value = pList.GetValue(customer) as System.Collections.IEnumerable;
                if (value == null) return;

                foreach (var item in value)
                {
                    if (item == null) continue;
                    var t = item.GetType();

                    // Email is preferred over EmailAddress. Items with no e-mail are skipped.
                    var pEmail = t.GetProperty("Email") ?? t.GetProperty("EmailAddress");
                    var email = pEmail?.GetValue(item) as string;
                    if (string.IsNullOrWhiteSpace(email)) continue;

                    // Tries FullName, then NameAr, then Name, falling back to a generic label.
                    var pName = t.GetProperty("FullName") ?? t.GetProperty("NameAr") ?? t.GetProperty("Name");
                    var name = pName?.GetValue(item) as string ?? "مفوض";

                    // Optional relation label (if exists)
                    var relation = t.GetProperty("Relation")?.GetValue(item) as string;
                    // With a relation, the display name becomes "name - (relation)".
                    if (!string.IsNullOrWhiteSpace(relation))
                        name = $"{name} - ({relation})";

                    var opt = new EmailRecipientOption
                    {
                        DisplayName = name,
                        Email = email!,
                        IsPrimary = false,
                        IsSelected = true
                    };
                    TrySetRecipientTag(opt, "AuthorizedPerson");
                    recipients.Add(opt);
                }
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Builds the HTML body from three parts: each body line as its own paragraph, a list of
        /// attachment file names, and a signature table with contact details on one side and the
        /// cid-referenced logo and QR on the other. Every value taken from data is HTML-encoded.
        /// </summary>
        private string BuildHtmlBody(EmailCompositionRequest request,
            string? officeName,
            string? phone,
            string? mobile,
            string? email,
            string? website,
            string? logoCid,
            string? qrCid)
        {
            var sb = new StringBuilder();

            sb.Append("<html><body dir=\"rtl\" style=\"font-family:'Cairo','Noto Sans Arabic','Segoe UI',sans-serif; font-size:13px;\">");

            if (!string.IsNullOrWhiteSpace(request.Body))
            {
                // Line endings are normalized to "\n" before splitting, so CRLF text does not
                // leave stray "\r" characters or empty paragraphs.
                var bodyText = request.Body.Replace("\r\n", "\n").Replace("\r", "\n");
                var paragraphs = bodyText.Split('\n');

                foreach (var p in paragraphs)
                {
                    if (string.IsNullOrWhiteSpace(p))
                    {
                        // Blank lines become a non-breaking-space paragraph, so the spacing
                        // between paragraphs is kept in the HTML.
                        sb.Append("<p>&nbsp;</p>");
                    }
                    else
                    {
                        sb.Append("<p>");
                        sb.Append(WebUtility.HtmlEncode(p));
                        sb.Append("</p>");
                    }
                }
            }

            // Only file names are listed here. The files themselves are attached separately by
            // OpenEmailInOutlook.
            if (request.Attachments != null && request.Attachments.Count > 0)
            {
                sb.Append("<hr/>");
                sb.Append("<p>المرفقات المرسلة مع هذه الرسالة:</p>");
                sb.Append("<ul>");
                foreach (var att in request.Attachments)
                {
                    sb.Append("<li>");
                    sb.Append(WebUtility.HtmlEncode(att.FileName ?? "Attachment"));
                    sb.Append("</li>");
                }
                sb.Append("</ul>");
            }

            // The signature table is left out entirely when every contact field and both image
            // cids are empty.
            var hasTable =
                !string.IsNullOrWhiteSpace(officeName) ||
                !string.IsNullOrWhiteSpace(phone) ||
                !string.IsNullOrWhiteSpace(mobile) ||
                !string.IsNullOrWhiteSpace(email) ||
                !string.IsNullOrWhiteSpace(website) ||
                !string.IsNullOrWhiteSpace(logoCid) ||
                !string.IsNullOrWhiteSpace(qrCid);

            if (hasTable)
            {
                sb.Append("<hr/>");
                sb.Append("<table style=\"width:100%; direction:rtl; font-size:12px;\">");
                sb.Append("<tr>");

                // Right: contact details
                sb.Append("<td style=\"vertical-align:top; text-align:right;\">");
                if (!string.IsNullOrWhiteSpace(officeName))
                {
                    sb.Append("<div style=\"font-weight:bold; font-size:14px; margin-bottom:4px;\">");
                    sb.Append(WebUtility.HtmlEncode(officeName));
                    sb.Append("</div>");
                }
                if (!string.IsNullOrWhiteSpace(phone))
                {
                    sb.Append("<div>هاتف: ");
                    sb.Append(WebUtility.HtmlEncode(phone));
                    sb.Append("</div>");
                }
                if (!string.IsNullOrWhiteSpace(mobile))
                {
                    sb.Append("<div>جوال: ");
                    sb.Append(WebUtility.HtmlEncode(mobile));
                    sb.Append("</div>");
                }
                if (!string.IsNullOrWhiteSpace(email))
                {
                    sb.Append("<div>البريد الإلكتروني: <a href=\"mailto:");
                    sb.Append(WebUtility.HtmlEncode(email));
                    sb.Append("\">");
                    sb.Append(WebUtility.HtmlEncode(email));
                    sb.Append("</a></div>");
                }
                if (!string.IsNullOrWhiteSpace(website))
                {
                    var url = website.Trim();
                    if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                        !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    {
                        url = "https://" + url;
                    }
                    sb.Append("<div>الموقع الإلكتروني: <a href=\"");
                    sb.Append(WebUtility.HtmlEncode(url));
                    sb.Append("\">");
                    sb.Append(WebUtility.HtmlEncode(url));
                    sb.Append("</a></div>");
                }
                sb.Append("</td>");

                // Left: logo + QR
                sb.Append("<td style=\"width:320px; vertical-align:top; text-align:left; padding-right:10px;\">");
                // The cid values must match those OpenEmailInOutlook set on the embedded
                // attachments, or the images will not show. A null cid means that image failed or
                // was absent, and its img tag is left out.
                if (!string.IsNullOrWhiteSpace(logoCid))
                {
                    sb.Append("<div style=\"text-align:center; margin-bottom:6px;\">");
                    sb.Append("<img src=\"cid:");
                    sb.Append(WebUtility.HtmlEncode(logoCid));
                    sb.Append("\" width=\"192\" style=\"max-width:192px;\" />");
                    sb.Append("</div>");
                }
                if (!string.IsNullOrWhiteSpace(qrCid))
                {
                    sb.Append("<div style=\"text-align:center;\">");
                    sb.Append("<img src=\"cid:");
                    sb.Append(WebUtility.HtmlEncode(qrCid));
                    sb.Append("\" width=\"288\" height=\"288\" style=\"max-width:288px; max-height:288px;\" />");
                    sb.Append("</div>");
                }
                sb.Append("</td>");

                sb.Append("</tr>");
                sb.Append("</table>");
            }

            sb.Append("</body></html>");

            return sb.ToString();
        }

        /// <summary>
        /// Loads the signature data, creates an Outlook mail item through COM late binding, adds
        /// recipients and attachments, embeds the logo and QR under generated cids, sets the HTML
        /// body and shows the compose window. Nothing is sent automatically.
        /// </summary>
        private void OpenEmailInOutlook(EmailCompositionRequest request)
        {
            try
            {
                // Recipients are checked before Outlook is started, so an empty To list never
                // creates a mail item.
                if (request.To == null || request.To.Count == 0)
                {
                    System.Windows.MessageBox.Show("لا يوجد مستلم محدد للبريد.", "تنبيه",
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                    return;
                }

                string? officeName = null;
                string? phone = null;
                string? mobile = null;
                string? emailSig = null;
                string? website = null;
                byte[]? logoBytes = null;
                string? logoContentType = null;
                byte[]? qrBytes = null;
                string qrContentType = "image/png";

                // Settings errors are swallowed. The message is then built without a signature,
                // and its body and attachments are unaffected.
                try
                {
                    using (var context = IxreNor.Infrastructure.AppDbContextFactory.CreateDbContext())
                    {
                        var settings = context.IdentitySettings
                            .AsNoTracking()
                            .FirstOrDefault();

                        if (settings != null)
                        {
                            // The Arabic office name is preferred, with the English name used when
                            // it is blank.
                            officeName = !string.IsNullOrWhiteSpace(settings.ArabicName)
                                ? settings.ArabicName
                                : settings.EnglishName;

                            phone = settings.Phone;
                            mobile = settings.Mobile;
                            emailSig = settings.Email;
                            website = settings.WebsiteUrl;

                            // Logo (optional)
                            if (settings.LogoBytes != null && settings.LogoBytes.Length > 0)
                            {
                                logoBytes = settings.LogoBytes;
                                logoContentType = string.IsNullOrWhiteSpace(settings.LogoContentType)
                                    ? "image/png"
                                    : settings.LogoContentType;
                            }

                            // QR: prefer the stored unified QR, otherwise generate the unified VCard (includes social links)
                            if (settings.UnifiedQrPng != null && settings.UnifiedQrPng.Length > 0)
                            {
                                qrBytes = settings.UnifiedQrPng;
                                qrContentType = "image/png";
                            }
                            else
                            {
                                // Used only when no unified QR image is stored: a vCard PNG is
                                // generated from the contact fields and the social links listed
                                // below.
                                qrBytes = IxreNor.Helpers.Qr.QrService.GenerateVCardPng(
                                    officeName,
                                    phone,
                                    mobile,
                                    emailSig,
                                    website,
                                    12,
                                    QRCoder.QRCodeGenerator.ECCLevel.Q,
                                    new[]
                                    {
                                        settings.WhatsAppUrl,
                                        settings.TwitterUrl,
                                        settings.FacebookUrl,
                                        settings.LinkedInUrl,
                                        settings.YouTubeUrl,
                                        settings.InstagramUrl,
                                        settings.TelegramUrl,
                                        settings.TikTokUrl
                                    });
                                qrContentType = "image/png";
                            }

                            // A logo attachment (Category/FileName contains "logo" or "شعار") takes precedence over the settings logo
                            var logoCandidate = context.IdentityAttachments
                                .AsNoTracking()
                                .Where(a => a.IdentitySettingsId == settings.Id)
                                .ToList()
                                .OrderByDescending(a => a.Id)
                                .FirstOrDefault(a =>
                                    (!string.IsNullOrWhiteSpace(a.Category) &&
                                     (a.Category.IndexOf("logo", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                      a.Category.IndexOf("شعار", StringComparison.OrdinalIgnoreCase) >= 0))
                                    || (!string.IsNullOrWhiteSpace(a.FileName) &&
                                        a.FileName.IndexOf("logo", StringComparison.OrdinalIgnoreCase) >= 0));

                            // A non-empty logo attachment replaces the settings logo. The filter
                            // runs in memory after ToList, and among matching attachments the one
                            // with the highest Id is chosen.
                            if (logoCandidate != null && logoCandidate.FileBytes != null && logoCandidate.FileBytes.Length > 0)
                            {
                                logoBytes = logoCandidate.FileBytes;
                                logoContentType = !string.IsNullOrWhiteSpace(logoCandidate.ContentType)
                                    ? logoCandidate.ContentType
                                    : "image/png";
                            }
                        }
                    }
                }
                catch
                {
                    // ignore DB errors for signature info
                }

                // Create Outlook mail item via late binding
                Type? outlookType = Type.GetTypeFromProgID("Outlook.Application");
                // A null result means no COM class is registered under that ProgID, which the
                // message below reports as Outlook not being found on this machine.
                if (outlookType == null)
                {
                    System.Windows.MessageBox.Show("تعذّر العثور على برنامج Outlook على هذا الجهاز.", "خطأ",
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    return;
                }

                // dynamic gives late-bound COM calls, so no Outlook interop assembly is
                // referenced.
                dynamic outlook = Activator.CreateInstance(outlookType)!;

                // 0 = olMailItem
                dynamic mail = outlook.CreateItem(0);


                // Recipients
                foreach (var to in request.To)
                {
                    // Blank addresses are skipped. Each address is added as a recipient and then
                    // given its recipient type.
                    if (string.IsNullOrWhiteSpace(to)) continue;
                    var r = mail.Recipients.Add(to);
                    r.Type = 1; // olTo
                }

                if (request.Cc != null)
                {
                    foreach (var cc in request.Cc)
                    {
                        if (string.IsNullOrWhiteSpace(cc)) continue;
                        var r2 = mail.Recipients.Add(cc);
                        r2.Type = 2; // olCC
                    }
                }

                // A null subject is set as an empty string rather than passed to COM as null.
                mail.Subject = request.Subject ?? string.Empty;

                // Temporary directory for attachments and inline images
                var tempDir = Path.Combine(Path.GetTempPath(), "MelrinixEmail");
                // Every attachment is written to this folder under a unique name, because Outlook
                // attaches files from disk.
                Directory.CreateDirectory(tempDir);

                if (request.Attachments != null)
                {
                    foreach (var att in request.Attachments)
                    {
                        // Attachments with no content are skipped and are not added to the
                        // message.
                        if (att.FileBytes == null || att.FileBytes.Length == 0)
                            continue;

                        // When the file name has no extension, one is taken from the MIME type.
                        // "image/png" gives ".png", "application/pdf" gives ".pdf", and an unknown
                        // type gives ".bin".
                        var ext = Path.GetExtension(att.FileName);
                        if (string.IsNullOrWhiteSpace(ext))
                        {
                            if (!string.IsNullOrWhiteSpace(att.MimeType) && att.MimeType.Contains("png", StringComparison.OrdinalIgnoreCase))
                                ext = ".png";
                            else if (!string.IsNullOrWhiteSpace(att.MimeType) && att.MimeType.Contains("jpeg", StringComparison.OrdinalIgnoreCase))
                                ext = ".jpg";
                            else if (!string.IsNullOrWhiteSpace(att.MimeType) && att.MimeType.Contains("pdf", StringComparison.OrdinalIgnoreCase))
                                ext = ".pdf";
                            else
                                ext = ".bin";
                        }

                        var displayName = string.IsNullOrWhiteSpace(att.FileName)
                            ? "Attachment" + ext
                            : att.FileName;

                        // A GUID file name keeps two attachments with the same name from
                        // overwriting each other on disk. The user-facing name is passed to
                        // Outlook separately.
                        var tempPath = Path.Combine(tempDir, Guid.NewGuid().ToString("N") + ext);
                        File.WriteAllBytes(tempPath, att.FileBytes);

                        mail.Attachments.Add(tempPath, Type.Missing, Type.Missing, displayName);
                        try { File.Delete(tempPath); } catch { }
                    }
                }

                // Signature (logo + QR) as embedded images (row below attachments)
                string? logoCid = null;
                string? qrCid = null;

                try
                {
                    // Logo and QR are embedded only when their bytes exist. If either step throws,
                    // both cids that are still null are left out of the HTML.
                    if (logoBytes != null && logoBytes.Length > 0)
                    {
                        var ext = ".png";
                        if (!string.IsNullOrWhiteSpace(logoContentType))
                        {
                            if (logoContentType.Contains("jpeg", StringComparison.OrdinalIgnoreCase) ||
                                logoContentType.Contains("jpg", StringComparison.OrdinalIgnoreCase))
                                ext = ".jpg";
                            else if (logoContentType.Contains("png", StringComparison.OrdinalIgnoreCase))
                                ext = ".png";
                        }

                        // The extension follows the logo's content type, defaulting to ".png".
                        var logoPath = Path.Combine(tempDir, "logo_" + Guid.NewGuid().ToString("N") + ext);
                        File.WriteAllBytes(logoPath, logoBytes);

                        dynamic logoAttachment = mail.Attachments.Add(logoPath, Type.Missing, Type.Missing, "Logo");
                        try { File.Delete(logoPath); } catch { }
                        // A fresh cid for every message. It is stored on the attachment through
                        // its PropertyAccessor below and referenced by BuildHtmlBody in the img
                        // source.
                        logoCid = "logo-" + Guid.NewGuid().ToString("N");

                        dynamic logoPA = logoAttachment.PropertyAccessor;
                        logoPA.SetProperty("http://schemas.microsoft.com/mapi/proptag/0x3712001E", logoCid);
                        logoPA.SetProperty("http://schemas.microsoft.com/mapi/proptag/0x7FFE000B", true);
                    }

                    if (qrBytes != null && qrBytes.Length > 0)
                    {
                        var ext = ".png";
                        if (!string.IsNullOrWhiteSpace(qrContentType) &&
                            qrContentType.Contains("jpeg", StringComparison.OrdinalIgnoreCase))
                        {
                            ext = ".jpg";
                        }

                        var qrPath = Path.Combine(tempDir, "qr_" + Guid.NewGuid().ToString("N") + ext);
                        File.WriteAllBytes(qrPath, qrBytes);

                        dynamic qrAttachment = mail.Attachments.Add(qrPath, Type.Missing, Type.Missing, "QR");
                        try { File.Delete(qrPath); } catch { }
                        qrCid = "qr-" + Guid.NewGuid().ToString("N");

                        dynamic qrPA = qrAttachment.PropertyAccessor;
                        qrPA.SetProperty("http://schemas.microsoft.com/mapi/proptag/0x3712001E", qrCid);
                        qrPA.SetProperty("http://schemas.microsoft.com/mapi/proptag/0x7FFE000B", true);
                    }
                }
                catch
                {
                    // If signature images fail, still send the email body
                }

                // The body is built after the images are attached, so it only refers to cids that
                // were actually set.
                var html = BuildHtmlBody(request, officeName, phone, mobile, emailSig, website, logoCid, qrCid);
                mail.HTMLBody = html;

                try
                {
                    // Display(false) opens the compose window without blocking this UI thread.
                    mail.Display(false); // false = non-modal
                }
                catch (Exception exCompose)
                {
                    System.Windows.MessageBox.Show("تعذّر عرض نافذة البريد في Outlook.\n\nتفاصيل الخطأ: " + exCompose.Message, "خطأ",
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("تعذّر فتح برنامج Outlook أو إنشاء الرسالة: " + ex.Message, "خطأ",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }


        // =================== Wizard (Hosted) Logic ===================
        private void CustomersWizardHost_SaveSucceeded(object? sender, EventArgs e)
        {
            // Wizard saved -> hide overlay -> refresh current tab grid
            if (WizardOverlay != null) WizardOverlay.Visibility = Visibility.Collapsed;
            // A save hides the overlay and refreshes the grid, so any edits show up in the list.
            var vm = DataContext as CustomersListViewModel;
            try
            {
                vm?.RefreshCommand?.Execute(null);
            }
            catch { }
        }

        /// <summary>
        /// Cancel only hides the overlay. The grid is not refreshed, since nothing was saved.
        /// </summary>
        private void CustomersWizardHost_CancelRequested(object? sender, EventArgs e)
        {
            if (WizardOverlay != null) WizardOverlay.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Builds the wizard on the first call. It puts the wizard in the host, wires its events,
        /// caches its methods, and then applies the read-only mode on every call. When setup fails,
        /// an error is shown and the wizard fields stay null.
        /// </summary>
        private async Task EnsureWizardLoadedAsync(bool readOnly)
        {
            // Build wizard once. CustomersWizard is expected to be lightweight and internally guarded.
            if (_wizardInstance == null)
            {
                _wizardType = typeof(CustomersWizard);
                if (_wizardType == null)
                {
                    MessageBox.Show("تعذّر تحميل معالج العملاء (CustomersWizard). تأكد من توفره في المشروع.", "خطأ",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                try
                {
                    // Propagate resolver (so Wizard behaves even if Wizard.ResolveAuthContext wasn't set).
                    CustomersWizard.ResolveAuthContext = ResolveAuthContext;
                }
                catch { }

                // Created with the parameterless constructor. Failing to cast to FrameworkElement
                // leaves the wizard unusable and shows an error.
                _wizardInstance = Activator.CreateInstance(_wizardType) as FrameworkElement;
                if (_wizardInstance == null)
                {
                    MessageBox.Show("تعذّر إنشاء معالج العملاء.", "خطأ",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // Once in the host, the wizard lives there for the life of this view and is reused
                // for every later open.
                CustomersWizardHost.Content = _wizardInstance;

                // Wire events via reflection (SaveSucceeded, CancelRequested)
                _evSaved = _wizardType.GetEvent("SaveSucceeded");
                _evCanceled = _wizardType.GetEvent("CancelRequested");

                if (_evSaved != null)
                {
                    EventHandler handler = CustomersWizardHost_SaveSucceeded;
                    // CreateDelegate adapts the EventHandler method to the event's declared
                    // delegate type, so the wizard may declare its events with a custom but
                    // compatible delegate.
                    var del = Delegate.CreateDelegate(_evSaved.EventHandlerType!, handler.Target, handler.Method);
                    _evSaved.AddEventHandler(_wizardInstance, del);
                }
                if (_evCanceled != null)
                {
                    EventHandler handler = CustomersWizardHost_CancelRequested;
                    var del = Delegate.CreateDelegate(_evCanceled.EventHandlerType!, handler.Target, handler.Method);
                    _evCanceled.AddEventHandler(_wizardInstance, del);
                }

                // SetReadOnly is looked up by name only. The invoke below assumes it takes a
                // single bool.
                _miSetReadOnly = _wizardType.GetMethod("SetReadOnly", BindingFlags.Public | BindingFlags.Instance);
                _miOpenByIdIntBool = _wizardType.GetMethod("OpenAsync", BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(int), typeof(bool) }, null);
                _miOpenByIdLongBool = _wizardType.GetMethod("OpenAsync", BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(long), typeof(bool) }, null);
                _miOpenByIdGuidBool = _wizardType.GetMethod("OpenAsync", BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(Guid), typeof(bool) }, null);
                _miLoadFromList = _wizardType.GetMethod("LoadFromListItemAsync", BindingFlags.Public | BindingFlags.Instance);
            }

            // Role sector enforcement even if an external caller forgets:
            // - Accountant: always NOT edit (read-only)
            // - Lawyer.Associate: always read-only
            try { _miSetReadOnly?.Invoke(_wizardInstance, new object[] { readOnly }); } catch { }

            // Everything above runs synchronously. The method is async only to fit the awaiting
            // callers.
            await Task.CompletedTask;
        }

        /// <summary>
        /// Tries OpenAsync(int, bool), then OpenAsync(long, bool), then LoadFromListItemAsync with
        /// the row object. It returns the first result, false when no method fits, and retries the
        /// row fallback once if an earlier call throws.
        /// </summary>
        private async Task<bool> Wizard_OpenBySelectionAsync(int rowId, bool isEdit, object? fallbackRow)
        {
            if (_wizardInstance == null) return false;

            try
            {
                // Prefer OpenAsync(Id, isEdit)
                if (_miOpenByIdIntBool != null)
                {
                    var t = _miOpenByIdIntBool.Invoke(_wizardInstance, new object[] { rowId, isEdit }) as Task;
                    // A method that returns no Task counts as opened at once.
                    if (t == null) return true; // method exists and returned nothing
                    return await AwaitOpenResultAsync(t);
                }

                if (_miOpenByIdLongBool != null)
                {
                    var t = _miOpenByIdLongBool.Invoke(_wizardInstance, new object[] { (long)rowId, isEdit }) as Task;
                    if (t == null) return true;
                    return await AwaitOpenResultAsync(t);
                }

                // Fallback: try LoadFromListItemAsync(object) if it exists
                if (_miLoadFromList != null && fallbackRow != null)
                {
                    // Reached only when neither OpenAsync overload exists. It needs a row object,
                    // so an open from outside with no matching grid row cannot use it.
                    var t2 = _miLoadFromList.Invoke(_wizardInstance, new object[] { fallbackRow }) as Task;
                    if (t2 == null) return true;
                    return await AwaitOpenResultAsync(t2);
                }
            }
            catch
            {
                // last resort: fallback
                try
                {
                    // Runs only after an exception from the attempts above. A second failure is
                    // swallowed, and the result is false.
                    if (_miLoadFromList != null && fallbackRow != null)
                    {
                        var t2 = _miLoadFromList.Invoke(_wizardInstance, new object[] { fallbackRow }) as Task;
                        if (t2 == null) return true;
                        return await AwaitOpenResultAsync(t2);
                    }
                }
                catch { }
            }

            return false;
        }


        /// <summary>
        /// Awaits the task, then reads its runtime type. A bool Result is returned as it is. Every
        /// other task, whatever its Result type or with none at all, counts as success.
        /// </summary>
        private static async Task<bool> AwaitOpenResultAsync(Task task)
        {
            await task.ConfigureAwait(true);

            var resultProp = task.GetType().GetProperty("Result");
            if (resultProp == null)
                return true;

            if (resultProp.PropertyType == typeof(bool))
                return (bool)resultProp.GetValue(task)!;

            return true;
        }

        // --------------------------- Helpers ---------------------------

        private static bool IsCustomersListTabHeader(string? header)
        {
            // Matches the exact list header or any header containing the word "قائمة".
            var h = (header ?? string.Empty).Trim();
            return h == "قائمة العملاء" || h.Contains("قائمة");
        }

        private static bool IsCustomersAddTabHeader(string? header)
        {
            // The counterpart for the add-customer tab header. It matches any header containing
            // "إضافة".
            var h = (header ?? string.Empty).Trim();
            return h == "إضافة عميل" || h.Contains("إضافة");
        }

        /// <summary>
        /// Returns the first TabControl under the customers tab that has a list or add header, or
        /// null if none does.
        /// </summary>
        private static TabControl? FindCustomersInnerTabs(CustomersTab customersTab)
        {
            try
            {
                var tabControls = FindDescendants<TabControl>(customersTab).ToList();

                foreach (var tc in tabControls)
                {
                    try
                    {
                        var items = tc.Items.OfType<object>()
                            .Select(i => i as TabItem ?? tc.ItemContainerGenerator.ContainerFromItem(i) as TabItem)
                            .Where(t => t != null)
                            .ToList();

                        // The null check above allows the null-forgiving operator. Header text is
                        // read through ToString, so non-text headers match only if their ToString
                        // contains the word.
                        var hasCustomersList = items.Any(t => IsCustomersListTabHeader(t!.Header?.ToString()));
                        var hasCustomersAdd = items.Any(t => IsCustomersAddTabHeader(t!.Header?.ToString()));

                        if (hasCustomersList || hasCustomersAdd)
                            return tc;
                    }
                    catch
                    {
                        // ignore this tab control
                    }
                }
            }
            catch
            {
                // ignore
            }

            return null;
        }

        /// <summary>
        /// Depth-first search that tries the visual children first and then the logical children,
        /// returning the first node that matches. The root itself is checked first.
        /// </summary>
        private static T? FindDescendant<T>(DependencyObject? root, Func<T, bool>? match = null) where T : DependencyObject
        {
            if (root == null)
                return null;

            if (root is T typed)
            {
                if (match == null || match(typed))
                    return typed;
            }

            try
            {
                var childCount = VisualTreeHelper.GetChildrenCount(root);
                for (var i = 0; i < childCount; i++)
                {
                    var child = VisualTreeHelper.GetChild(root, i);

                    if (child is T direct && (match == null || match(direct)))
                        return direct;

                    var nested = FindDescendant<T>(child, match);
                    if (nested != null)
                        return nested;
                }
            }
            catch
            {
                // ignore visual tree traversal errors
            }

            try
            {
                foreach (var obj in LogicalTreeHelper.GetChildren(root))
                {
                    if (obj is not DependencyObject child)
                        continue;

                    if (child is T direct && (match == null || match(direct)))
                        return direct;

                    var nested = FindDescendant<T>(child, match);
                    if (nested != null)
                        return nested;
                }
            }
            catch
            {
                // ignore logical tree traversal errors
            }

            return null;
        }

        /// <summary>
        /// Collects every descendant of type T, the root included, from both the visual and logical
        /// trees, each at most once.
        /// </summary>
        private static IEnumerable<T> FindDescendants<T>(DependencyObject? root) where T : DependencyObject
        {
            var results = new List<T>();
            if (root == null) return results;

            var seen = new HashSet<DependencyObject>();
            CollectDescendants(root, seen, results);
            return results;
        }

        private static void CollectDescendants<T>(DependencyObject? root, HashSet<DependencyObject> seen, List<T> results) where T : DependencyObject
        {
            if (root == null) return;
            // The visual and logical trees overlap. The seen set stops a node from being visited,
            // or added, twice.
            if (!seen.Add(root)) return;

            if (root is T typed)
                results.Add(typed);

            try
            {
                var childCount = VisualTreeHelper.GetChildrenCount(root);
                for (var i = 0; i < childCount; i++)
                {
                    DependencyObject? child = null;
                    try
                    {
                        child = VisualTreeHelper.GetChild(root, i);
                    }
                    catch
                    {
                        child = null;
                    }

                    if (child != null)
                        CollectDescendants(child, seen, results);
                }
            }
            catch
            {
                // ignore
            }

            try
            {
                foreach (var obj in LogicalTreeHelper.GetChildren(root))
                {
                    if (obj is DependencyObject child)
                        CollectDescendants(child, seen, results);
                }
            }
            catch
            {
                // ignore
            }
        }
    }
}
