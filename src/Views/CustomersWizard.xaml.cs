/*
 * Runs the client form's logic. It creates its view model from a type name, makes it the
 * DataContext, and mostly reaches loading, saving and lookup members through reflection, so a
 * member that is missing or throws gives null or false instead of an error. The host opens a
 * client through an OpenAsync overload or LoadFromListItemAsync, and the Loaded handler runs the
 * view model's one-time initialization. Every load and save path ends by recomputing
 * IsReadOnlyMode from the current AuthContext and then enabling or disabling the lawyer combo and
 * add buttons to match. A save keeps an overlay up for at least 700 ms, then runs the shared
 * completion path that shows the client number and raises SaveSucceeded and CancelRequested.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.EntityFrameworkCore;
using IxreNor.Common;
using IxreNor.Entities;
using IxreNor.Infrastructure;
using IxreNor.Infrastructure.Auth;
using IxreNor.Services;
using IxreNor.ViewModels;

namespace IxreNor.Views
{
    public partial class CustomersWizard : UserControl
    {
        /// <summary>
        /// Defaults to false. The Save button and the date picker read it, and
        /// EvaluateReadOnlyFromAuth assigns it on every one of its paths, so a value set by the
        /// host holds only until the next load, save or Loaded.
        /// </summary>
        public static readonly DependencyProperty IsReadOnlyModeProperty = DependencyProperty.Register(nameof(IsReadOnlyMode), typeof(bool), typeof(CustomersWizard), new PropertyMetadata(false));
        public bool IsReadOnlyMode
        {
            get => (bool)GetValue(IsReadOnlyModeProperty);
            set => SetValue(IsReadOnlyModeProperty, value);
        }
        public void EnableReadOnlyMode() => IsReadOnlyMode = true;
        public void SetReadOnly(bool readOnly) => IsReadOnlyMode = readOnly;

        /// <summary>
        /// CancelRequested fires on Cancel, on Save while read-only, and after every successful
        /// save, so the host closes the form in all three cases.
        /// </summary>
        public event EventHandler? CancelRequested;
        public event EventHandler? SaveSucceeded;

        /// <summary>
        /// Target of every reflective call. EnsureViewModelCreated only fills it while it is null,
        /// so if the host later replaces DataContext, the typed calls use the new DataContext while
        /// the reflective calls still use this object.
        /// </summary>
        private object? _vm;
        /// <summary>
        /// Keeps the static AppEvents subscriptions to one per instance, because Loaded and
        /// Unloaded can fire many times.
        /// </summary>
        private bool _appEventsHooked = false;
        private bool _isSaving;
        /// <summary>
        /// True while SaveButton_Click runs, so an OnSaved raised inside SaveAsync is ignored and
        /// the completion runs once, after the overlay is hidden.
        /// </summary>
        private bool _suppressImmediateSavedHandling;
        /// <summary>
        /// Together with _initializeTask, this makes InitializeAsync run at most once. Callers that
        /// overlap while it runs await the same task.
        /// </summary>
        private bool _hasInitialized;
        private Task? _initializeTask;
        private const int MinimumSavingIndicatorMilliseconds = 700;

        /// <summary>
        /// Static, so one resolver serves every instance. While it is unset or returns null,
        /// GetAuth falls back to AuthContext.Empty().
        /// </summary>
        public static System.Func<AuthContext>? ResolveAuthContext { get; set; }
        private static AuthContext GetAuth() => ResolveAuthContext?.Invoke() ?? AuthContext.Empty();

        public CustomersWizard()
        {
            InitializeComponent();

            // Type.GetType with a name that has no assembly part searches only the calling
            // assembly and the core library. If the type is not found there, _vm stays null until
            // EnsureViewModelCreated adopts a DataContext.
            _vm = TryCreateViewModel("IxreNor.ViewModels.CustomersViewModel");
            if (_vm is not null) DataContext = _vm;

            Loaded += CustomersWizard_Loaded;
            Unloaded += CustomersWizard_Unloaded;
            AddHandlersIfNeeded();
        }

        /// <summary>
        /// WPF raises Loaded again each time the control re-enters the tree. Subscriptions are
        /// therefore guarded or removed before they are added, and permissions are evaluated only
        /// after initialization so the reflected properties hold loaded data.
        /// </summary>
        private async void CustomersWizard_Loaded(object sender, RoutedEventArgs e)
        {
            CustomersWizard_Loaded_AppEvents(sender, e);
            await EnsureViewModelReadyAsync();

            if (DataContext is CustomersViewModel vm)
            {
                // Removing the handler before adding it keeps exactly one OnSaved subscription
                // across repeated Loaded events.
                vm.OnSaved -= Vm_OnSaved;
                vm.OnSaved += Vm_OnSaved;
                vm.Activate();
            }

            EvaluateReadOnlyFromAuth();
            ApplyReadonlyVisualStateIfNeeded();
        }

        /// <summary>
        /// Removes the OnSaved handler and the static AppEvents handlers of this control and of its
        /// view model, since a static event keeps a reference to them for as long as it stays
        /// subscribed; Loaded attaches them again.
        /// </summary>
        private void CustomersWizard_Unloaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is CustomersViewModel vm)
            {
                vm.OnSaved -= Vm_OnSaved;
                vm.Deactivate();
            }

            CustomersWizard_Unloaded_AppEvents(sender, e);
        }
        private void CustomersWizard_Loaded_AppEvents(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_appEventsHooked) return;
                AppEvents.UsersChanged += AppEvents_UsersChanged;
                AppEvents.UserCreated += AppEvents_UserCreated;
                _appEventsHooked = true;
            }
            catch { }
        }
        private void CustomersWizard_Unloaded_AppEvents(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!_appEventsHooked) return;
                AppEvents.UsersChanged -= AppEvents_UsersChanged;
                AppEvents.UserCreated -= AppEvents_UserCreated;
                _appEventsHooked = false;
            }
            catch { }
        }
        private void AppEvents_UsersChanged()
        {
            try
            {
                // AppEvents may fire on a worker thread. Dispatcher.Invoke blocks until the
                // refresh has run on the UI thread.
                if (!Dispatcher.CheckAccess())
                {
                    Dispatcher.Invoke(() => RefreshPrimaryLawyerListSafe());
                    return;
                }
                RefreshPrimaryLawyerListSafe();
            }
            catch { }
        }
        private void AppEvents_UserCreated(UserCreatedEvent evt)
        {
            try
            {
                if (!Dispatcher.CheckAccess())
                {
                    Dispatcher.Invoke(() => RefreshPrimaryLawyerListSafe());
                    return;
                }
                RefreshPrimaryLawyerListSafe();
            }
            catch { }
        }
        /// <summary>
        /// Tries the candidate method names in order and stops at the first one that exists and can
        /// be invoked. If a method throws during the invoke, the loop moves on to the next name.
        /// For example, a view model with only LoadLookupsAsync gets that method called. Afterwards
        /// the combo's collection views are refreshed. Every failure is swallowed.
        /// </summary>
        private void RefreshPrimaryLawyerListSafe()
        {
            try
            {
                var vm = DataContext as CustomersViewModel;
                if (vm is not null)
                {
                    var methodNames = new[]
                    {
                        "ReloadLawyersAsync", "LoadLawyersAsync", "RefreshLawyersAsync",
                        "ReloadUsersAsync", "LoadUsersAsync", "RefreshUsersAsync",
                        "LoadLookupsAsync", "ReloadLookupsAsync", "RefreshLookupsAsync",
                        "InitializeAsync"
                    };

                    foreach (var name in methodNames)
                    {
                        try
                        {
                            var mi = vm.GetType().GetMethod(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                            if (mi is null)
                                continue;

                            // A method with parameters receives an array of nulls of matching
                            // length, because no real arguments are available here.
                            var returned = mi.Invoke(
                                vm,
                                mi.GetParameters().Length == 0 ? null : new object[mi.GetParameters().Length]) as Task;

                            break;
                        }
                        catch { }
                    }
                }

                try
                {
                    if (PrimaryLawyerCombo is not null)
                    {
                        (PrimaryLawyerCombo.Items as CollectionView)?.Refresh();
                        var defaultView = CollectionViewSource.GetDefaultView(PrimaryLawyerCombo.ItemsSource);
                        defaultView?.Refresh();
                    }
                }
                catch { }
            }
            catch { }
        }

        private async void Vm_OnSaved(object? sender, EventArgs e)
        {
            if (_suppressImmediateSavedHandling)
                return;

            await CompleteSuccessfulSaveAsync();
        }

        /// <summary>
        /// Takes the code from LastSavedCode and, if it is blank, from the numbering counter. It
        /// shows a success message with or without that code, then resets the view model for a new
        /// entry, raises SaveSucceeded and then CancelRequested, and finally re-evaluates
        /// permissions for the now-empty form.
        /// </summary>
        private async Task CompleteSuccessfulSaveAsync()
        {
            try
            {
                string? code = (DataContext as CustomersViewModel)?.LastSavedCode;
                if (string.IsNullOrWhiteSpace(code))
                    code = await TryGetLastIssuedCustomerCodeAsync();

                if (!string.IsNullOrWhiteSpace(code))
                    System.Windows.MessageBox.Show($"تم حفظ العميل بنجاح.\nرقم العميل الجديد: {code}", "نجاح", MessageBoxButton.OK, MessageBoxImage.Information);
                else
                    System.Windows.MessageBox.Show("تم حفظ العميل بنجاح.", "نجاح", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch
            {
                // If building the message fails, the save still counts as done, so the plain
                // success text is shown.
                System.Windows.MessageBox.Show("تم حفظ العميل بنجاح.", "نجاح", MessageBoxButton.OK, MessageBoxImage.Information);
            }

            await CallVmIfExistsAsync("ResetForNewAsync");
            SaveSucceeded?.Invoke(this, EventArgs.Empty);

            try { CancelRequested?.Invoke(this, EventArgs.Empty); } catch { }

            EvaluateReadOnlyFromAuth();
            ApplyReadonlyVisualStateIfNeeded();
        }

        private void EnsureViewModelCreated()
        {
            // Prefers the existing _vm, then the current DataContext, and only then a new
            // instance.
            _vm ??= (DataContext ?? TryCreateViewModel("IxreNor.ViewModels.CustomersViewModel"));
            if (DataContext is null && _vm is not null)
                DataContext = _vm;

            if (DataContext is CustomersViewModel vm)
            {
                // The auth context is pushed on every call, so the next open uses whatever
                // ResolveAuthContext returns at that moment.
                try { vm.SetUserContext(GetAuth()); } catch { }
            }
        }
        private async Task EnsureViewModelReadyAsync()
        {
            EnsureViewModelCreated();
            if (_hasInitialized) return;
            // _initializeTask is cleared in the finally of InitializeViewModelOnceAsync. By then
            // _hasInitialized is already true, so later calls return early instead of starting a
            // new task.
            _initializeTask ??= InitializeViewModelOnceAsync();
            await _initializeTask.ConfigureAwait(true);
        }
        /// <summary>
        /// When the form is opened from the list, this runs the existing-client preparation in
        /// place of InitializeAsync. Setting _hasInitialized makes the next Loaded skip
        /// InitializeAsync. If the preparation throws, the flag stays false and Loaded still
        /// initializes.
        /// </summary>
        public async Task PrepareForListOpenAsync()
        {
            EnsureViewModelCreated();
            if (DataContext is CustomersViewModel vm)
            {
                try
                {
                    vm.SetUserContext(GetAuth());
                    await vm.PrepareForExistingCustomerAsync();
                    _hasInitialized = true;
                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// A failed InitializeAsync is swallowed but still marks the form initialized, so it is
        /// never retried for this instance.
        /// </summary>
        private async Task InitializeViewModelOnceAsync()
        {
            try
            {
                await CallVmIfExistsAsync("InitializeAsync");
            }
            catch
            {
            }
            finally
            {
                _hasInitialized = true;
                _initializeTask = null;
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            CancelRequested?.Invoke(this, EventArgs.Empty);
        }

        private async void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // In read-only mode Save simply closes the form.
            if (IsReadOnlyMode)
            {
                CancelRequested?.Invoke(this, EventArgs.Empty);
                return;
            }

            if (_isSaving)
                return;

            _isSaving = true;
            // Both flags are set before the first await. A second click during the save returns at
            // the check above, and OnSaved events from SaveAsync are held back.
            _suppressImmediateSavedHandling = true;
            var oldContent = SaveButton.Content;
            // This is taken before the render delay, so the 150 ms render pause counts toward the
            // 700 ms minimum.
            var savingStartedAt = DateTime.UtcNow;
            var saved = false;
            ShowSavingState(oldContent);

            try
            {
                // Gives WPF a chance to paint the overlay and wait cursor before SaveAsync starts.
                await RenderSavingStateAsync();
                var ok = await CallVmIfExistsAsync("SaveAsync");
                // True means the save succeeded. False or null shows the view model's Error text,
                // or a generic check-your-data warning when Error is blank.
                if (ok == true)
                {
                    saved = true;
                    await KeepSavingIndicatorVisibleAsync(savingStartedAt);
                }
                else
                {
                    if (DataContext is CustomersViewModel vm)
                        System.Windows.MessageBox.Show(string.IsNullOrWhiteSpace(vm.Error) ? "لم يتم الحفظ. تحقق من البيانات." : vm.Error, "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("حدث خطأ أثناء حفظ العميل:\n" + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs whether the save succeeds, fails or throws, so the button, the cursor and
                // the flags are always restored.
                HideSavingState(oldContent);
                _isSaving = false;
                _suppressImmediateSavedHandling = false;
            }

            // Runs after the finally, so the success message appears with the overlay already gone
            // and OnSaved handling enabled again.
            if (saved)
                await CompleteSuccessfulSaveAsync();
        }

        private void ShowSavingState(object? oldContent)
        {
            SaveButton.Content = "جاري الحفظ...";
            SaveButton.IsEnabled = false;
            CancelButton.IsEnabled = false;
            SavingOverlay.Visibility = Visibility.Visible;
            // Mouse.OverrideCursor applies to the whole application until HideSavingState clears
            // it.
            Mouse.OverrideCursor = Cursors.Wait;
        }

        private void HideSavingState(object? oldContent)
        {
            Mouse.OverrideCursor = null;
            SavingOverlay.Visibility = Visibility.Collapsed;
            // Falls back to the default Save label when the previous content was null.
            SaveButton.Content = oldContent ?? "حفظ";
            SaveButton.IsEnabled = true;
            CancelButton.IsEnabled = true;
        }

        private async Task RenderSavingStateAsync()
        {
            SavingOverlay.UpdateLayout();
            // Awaiting an empty operation at Render priority lets the pending layout and render
            // work run first. The 150 ms delay then gives extra time for the overlay to show.
            await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render);
            await Task.Delay(150);
        }

        /// <summary>
        /// Pads the overlay so it stays visible for at least 700 ms. For example, 150 ms of render
        /// delay plus 300 ms of SaveAsync gives 450 ms elapsed, so it waits 250 ms more. A save
        /// that already took 900 ms gives a negative remainder and no wait.
        /// </summary>
        private static async Task KeepSavingIndicatorVisibleAsync(DateTime startedAt)
        {
            var elapsedMs = (int)(DateTime.UtcNow - startedAt).TotalMilliseconds;
            var remainingMs = MinimumSavingIndicatorMilliseconds - elapsedMs;
            if (remainingMs > 0)
                await Task.Delay(remainingMs);
        }
        private void AddHandlersIfNeeded()
        {
        }
        public async Task<bool> OpenAsync(int customerId, bool isEdit)
        {
            IsReadOnlyMode = !isEdit;
            EnsureViewModelCreated();
            if (DataContext is CustomersViewModel vm1)
                vm1.BeginExistingCustomerLoad();

            // The ?? chain moves to the next loader only on null, which means that method is
            // missing or threw. A loader that returns false stops the chain, and the list-row path
            // below then retries.
            bool? loaded = await CallVmIfExistsAsync("LoadByIdAsync", new object[] { customerId })
                           ?? await CallVmIfExistsAsync("LoadAsync", new object[] { customerId })
                           ?? await CallVmIfExistsAsync("LoadForEditAsync", new object[] { customerId });

            // If none of the loaders reports true, a row built for the id is passed to
            // LoadFromListItemAsync.
            if (loaded != true)
            {
                var row = await BuildListRowByIdAsync(customerId);
                if (row is not null)
                    loaded = await LoadFromListItemAsync(row);
            }

            EvaluateReadOnlyFromAuth();
            ApplyReadonlyVisualStateIfNeeded();
            return loaded == true;
        }
        public async Task<bool> OpenAsync(long customerId, bool isEdit)
        {
            // Ids in int range, such as 42L, go through the int overload and its reflective
            // loaders. Larger ids rely only on the list-row path.
            if (customerId >= int.MinValue && customerId <= int.MaxValue)
                return await OpenAsync((int)customerId, isEdit);

            IsReadOnlyMode = !isEdit;
            EnsureViewModelCreated();

            if (DataContext is CustomersViewModel vm1)
                vm1.BeginExistingCustomerLoad();

            bool loaded = false;
            var row = await BuildListRowByIdAsync(customerId);
            if (row is not null)
                loaded = await LoadFromListItemAsync(row);

            EvaluateReadOnlyFromAuth();
            ApplyReadonlyVisualStateIfNeeded();
            return loaded;
        }

        /// <summary>
        /// Unlike the numeric overloads, this one has no list-row fallback, so it returns false
        /// unless one of the loaders returns true or a non-bool result.
        /// </summary>
        public async Task<bool> OpenAsync(Guid customerId, bool isEdit)
        {
            IsReadOnlyMode = !isEdit;
            EnsureViewModelCreated();
            if (DataContext is CustomersViewModel vm1)
                vm1.BeginExistingCustomerLoad();

            bool? loaded = await CallVmIfExistsAsync("LoadByIdAsync", new object[] { customerId })
                           ?? await CallVmIfExistsAsync("LoadAsync", new object[] { customerId })
                           ?? await CallVmIfExistsAsync("LoadForEditAsync", new object[] { customerId });

            EvaluateReadOnlyFromAuth();
            ApplyReadonlyVisualStateIfNeeded();
            return loaded == true;
        }

        /// <summary>
        /// Builds the list row that LoadFromListItemAsync expects for a client id: the Id, the
        /// client number (Code) and the name, read without tracking from the Customers table. It
        /// returns null for an id outside the positive int range, an unknown id, or any error.
        /// </summary>
        private static async Task<CustomerRowVm?> BuildListRowByIdAsync(long customerId)
        {
            if (customerId <= 0 || customerId > int.MaxValue)
                return null;

            try
            {
                var id = (int)customerId;
                await using var db = AppDbContextFactory.CreateDbContext();
                return await db.Set<Customer>()
                    .AsNoTracking()
                    .Where(c => c.Id == id)
                    .Select(c => new CustomerRowVm
                    {
                        Id = c.Id,
                        CustomerNumber = c.Code,
                        FullName = c.Name,
                        RegisterDate = c.RegistrationDate
                    })
                    .FirstOrDefaultAsync();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Passes the row to the view model's LoadFromListItemAsync when that method takes one
        /// parameter. Otherwise it invokes it with no arguments. A Task&lt;bool&gt; result decides
        /// the outcome, and any other Task or non-bool return counts as loaded. It returns false
        /// when there is no typed view model, no such method, or an exception.
        /// </summary>
        public async Task<bool> LoadFromListItemAsync(object listItem)
        {
            try
            {
                if (DataContext is CustomersViewModel vm)
                {
                    try { vm.SetUserContext(GetAuth()); } catch { }
                    var mi = vm.GetType().GetMethod("LoadFromListItemAsync", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                    if (mi is not null)
                    {
                        var loaded = true;
                        var returned = mi.Invoke(vm, mi.GetParameters().Length == 1 ? new object[] { listItem } : null);
                        if (returned is Task task)
                        {
                            await task.ConfigureAwait(true);
                            var resultProperty = task.GetType().GetProperty("Result");
                            if (resultProperty is not null && resultProperty.PropertyType == typeof(bool))
                                loaded = (bool)resultProperty.GetValue(task)!;
                        }
                        else if (returned is bool m)
                        {
                            loaded = m;
                        }

                        EvaluateReadOnlyFromAuth();
                        ApplyReadonlyVisualStateIfNeeded();

                        return loaded;
                    }
                    return false;
                }
            }
            catch { }
            return false;
        }

        private static object? TryCreateViewModel(string fullTypeName)
        {
            try
            {
                var t = Type.GetType(fullTypeName);
                if (t is null) return null;
                return Activator.CreateInstance(t);
            }
            catch { return null; }
        }

        /// <summary>
        /// Result contract: null means no view model, no such method, or an exception, including
        /// the ambiguous match that GetMethod throws for an overloaded name. False comes only from
        /// a bool or Task&lt;bool&gt; result that is false. Every other completed call gives true.
        /// </summary>
        private async Task<bool?> CallVmIfExistsAsync(string methodName)
        {
            if (_vm is null) return null;
            try
            {
                var mi = _vm.GetType().GetMethod(methodName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                if (mi is null) return null;
                var returned = mi.Invoke(_vm, null);
                if (returned is Task task)
                {
                    await task.ConfigureAwait(true);
                    // Task<bool> is recognised by a Result property of type bool. A plain Task has
                    // no such property and counts as success.
                    var resultProperty = task.GetType().GetProperty("Result");
                    if (resultProperty is not null && resultProperty.PropertyType == typeof(bool))
                        return (bool)resultProperty.GetValue(task)!;
                    return true;
                }
                if (returned is bool m) return m;
                return true;
            }
            catch { return null; }
        }
        private async Task<bool?> CallVmIfExistsAsync(string methodName, object[] args)
        {
            if (_vm is null) return null;
            try
            {
                var mi = _vm.GetType().GetMethod(methodName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                if (mi is null) return null;
                var paramCount = mi.GetParameters().Length;
                // If the argument count does not match, nulls are passed instead. For example, one
                // id sent to a two-parameter method becomes two nulls.
                var finalArgs = (args is not null && paramCount == args.Length) ? args : new object[paramCount];
                var returned = mi.Invoke(_vm, finalArgs);
                if (returned is Task task)
                {
                    await task.ConfigureAwait(true);
                    var resultProperty = task.GetType().GetProperty("Result");
                    if (resultProperty is not null && resultProperty.PropertyType == typeof(bool))
                        return (bool)resultProperty.GetValue(task)!;
                    return true;
                }
                if (returned is bool m) return m;
                return true;
            }
            catch { return null; }
        }
        /// <summary>
        /// Takes the next counter value minus one as the last issued code. For example, a peek of
        /// 15 shows code 14. A peek of 0 gives -1, which returns null, and values above
        /// int.MaxValue are clamped before formatting.
        /// </summary>
        private static async Task<string?> TryGetLastIssuedCustomerCodeAsync()
        {
            try
            {
                var current = await NumberingService.PeekNextCounterAsync();
                var last = current - 1L;
                if (last < 0)
                    return null;

                return NumberingService.FormatForDisplay((int)Math.Min(last, int.MaxValue), null);
            }
            catch
            {
                return null;
            }
        }

        // ===== الصلاحيات/أدوار =====
        private void EvaluateReadOnlyFromAuth()
        {
            // Decides edit rights in priority order. System, admin and edit-all users may edit.
            // Accountants and associate lawyers are read-only. Primary or generic lawyers may edit
            // new clients or clients they own. Team leads may edit new clients or those owned by
            // themselves or a team member. Everyone else, and every error, is read-only.
            try
            {
                var auth = GetAuth();

                if (auth.IsSystem || auth.IsAdmin || auth.CanEditAll)
                {
                    IsReadOnlyMode = false;
                    return;
                }

                // The owner is resolved in this order: PrimaryLawyerUserId,
                // SelectedPrimaryLawyerId, CreatedByUserId, then 0. For example, with no primary
                // lawyer and a selected lawyer 7, user 7 can edit and user 9 sees the client
                // read-only.
                int? primaryLawyerId = GetNullableIntFromVm("PrimaryLawyerUserId");
                int? selectedPrimaryLawyerId = GetNullableIntFromVm("SelectedPrimaryLawyerId");

                var createdBy = GetNullableIntFromVm("CreatedByUserId") ?? 0;
                // A missing or zero Id counts as a new client.
                var isNew = (GetNullableIntFromVm("Id") ?? 0) == 0;

                var isAccountant = auth.HasRole("Finance.Accountant");
                if (isAccountant || auth.HasRole("Lawyer.Associate"))
                {
                    IsReadOnlyMode = true;
                    return;
                }

                var isPrimaryLawyer = auth.HasRole("Lawyer.Primary");
                var isAssociate = auth.HasRole("Lawyer.Associate");
                // Matches the exact role name lawyer, ignoring case, for users who hold neither
                // lawyer sub-role.
                var isGenericLawyer = auth.Roles.Contains("lawyer", StringComparer.OrdinalIgnoreCase) && !isPrimaryLawyer && !isAssociate;

                if (isPrimaryLawyer || isGenericLawyer)
                {
                    if (isNew) { IsReadOnlyMode = false; return; }
                    var ownerId = primaryLawyerId ?? selectedPrimaryLawyerId ?? createdBy;
                    IsReadOnlyMode = ownerId != auth.UserId;
                    return;
                }

                if (auth.IsTeamLead)
                {
                    if (isNew) { IsReadOnlyMode = false; return; }
                    var ownerId = primaryLawyerId ?? selectedPrimaryLawyerId ?? createdBy;
                    // For example, a team lead with id 3 and team members {5, 8} can edit a client
                    // owned by 8 but not one owned by 9.
                    IsReadOnlyMode = !(ownerId == auth.UserId || auth.MyTeamMemberIds.Contains(ownerId));
                    return;
                }

                IsReadOnlyMode = true;
            }
            catch
            {
                IsReadOnlyMode = true;
            }
        }

        /// <summary>
        /// Reads the property from _vm. Non-int values go through Convert.ToInt32, so 5L gives 5
        /// and the string "12" gives 12. Values that cannot be converted, or a long outside int
        /// range, give null.
        /// </summary>
        private int? GetNullableIntFromVm(string propName)
        {
            try
            {
                if (_vm is null) return null;
                var pi = _vm.GetType().GetProperty(propName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                if (pi is null) return null;
                var val = pi.GetValue(_vm);
                if (val is null) return null;
                if (val is int i) return i;
                return Convert.ToInt32(val);
            }
            catch { return null; }
        }

        /// <summary>
        /// In read-only mode the two add buttons and the lawyer combo are disabled. Otherwise the
        /// add buttons are enabled, and the lawyer combo follows CanCreate for a new client and the
        /// staff-editor rule for an existing one.
        /// </summary>
        private void ApplyReadonlyVisualStateIfNeeded()
        {
            try
            {
                if (AddAuthorizedBtn is not null) AddAuthorizedBtn.IsEnabled = !IsReadOnlyMode;
                if (AddAttachmentButton is not null) AddAttachmentButton.IsEnabled = !IsReadOnlyMode;

                if (PrimaryLawyerCombo is not null)
                {
                    if (IsReadOnlyMode)
                    {
                        PrimaryLawyerCombo.IsEnabled = false;
                    }
                    else
                    {
                        var vmIsNew = false;
                        var vmCanCreate = false;
                        try
                        {
                            if (DataContext is CustomersViewModel vm)
                            {
                                vmIsNew = vm.Id == 0;
                                vmCanCreate = vm.CanCreate;
                            }
                        }
                        catch { }

                        var auth = GetAuth();
                        var isStaffEditor = auth.IsSystem || auth.IsAdmin || auth.IsTeamLead || auth.CanEditAll;

                        if (vmIsNew)
                        {
                            PrimaryLawyerCombo.IsEnabled = vmCanCreate;
                        }
                        else
                        {
                            // A primary lawyer who owns an existing client can edit its fields but
                            // cannot change its primary lawyer, because only system, admin, team
                            // lead or edit-all users pass this check.
                            PrimaryLawyerCombo.IsEnabled = isStaffEditor;
                        }
                    }
                }
            }
            catch { }
        }
        private void OnPickRegistrationDateClicked(object sender, RoutedEventArgs e)
        {
            if (IsReadOnlyMode)
                return;

            // Parsed with the current culture. If parsing fails, the picker starts at today's
            // date.
            if (!DateTime.TryParse(RegistrationDateBox.Text, out var current))
                current = DateTime.Today;

            var picker = new DatePicker
            {
                SelectedDate = current,
                Margin = new Thickness(0, 0, 0, 12)
            };

            var okBtn = new Button { Content = "موافق", Width = 80, Height = 30, Margin = new Thickness(0, 0, 8, 0) };
            var cancelBtn = new Button { Content = "إلغاء", Width = 80, Height = 30 };

            var btnPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            btnPanel.Children.Add(okBtn);
            btnPanel.Children.Add(cancelBtn);

            var content = new StackPanel
            {
                Margin = new Thickness(16),
                FlowDirection = FlowDirection.RightToLeft
            };
            content.Children.Add(picker);
            content.Children.Add(btnPanel);

            // The dialog is modal and owned by the host window. Any result other than OK,
            // including closing it from the title bar, leaves the text box and view model
            // unchanged.
            var win = new Window
            {
                Owner = Window.GetWindow(this),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Content = content,
                Width = 320,
                Height = 220,
                Title = "اختيار تاريخ التسجيل",
                FlowDirection = FlowDirection.RightToLeft,
                ResizeMode = ResizeMode.NoResize
            };

            okBtn.Click += (_, __) => { win.DialogResult = true; win.Close(); };
            cancelBtn.Click += (_, __) => { win.DialogResult = false; win.Close(); };

            var ok = win.ShowDialog() == true;
            if (ok && picker.SelectedDate.HasValue)
            {
                var d = picker.SelectedDate.Value;
                var ymd = d.ToString("yyyy-MM-dd");
                RegistrationDateBox.Text = ymd;

                // The same date is written to both view model properties, one as a DateTime and
                // one in the same yyyy-MM-dd text shown in the box.
                if (DataContext is CustomersViewModel vm)
                {
                    vm.RegistrationDate = d;
                    vm.RegistrationDateText = ymd;
                }
            }
        }
    }
}
