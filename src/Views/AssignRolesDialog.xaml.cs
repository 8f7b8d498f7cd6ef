/*
 * Shows a role-assignment window for one user account and binds it to an
 * AssignRolesDialogViewModel, which loads the role list and performs the save. The view model can
 * arrive three ways: through the userId constructor, through the UserId setter, or as a
 * DataContext set by the caller. DataContextChanged is the only place that attaches CloseRequested
 * and starts the one-time load, which _loadedOnce guards. On Loaded the window first uses
 * reflection over whatever auth object it can find to check that the current user holds an
 * assign-roles permission or an admin or team-lead role, and closes if not. User ids are pushed
 * into the view model by reflection, and Save commits grid edits before running SaveCommand.
 */
using System;
using System.Linq;
using System.Windows;

namespace IxreNor.Views
{
    // Wired to Views/AssignRolesDialog.xaml
    // Works with AssignRolesDialogViewModel (SaveCommand + CloseRequested event).
    public partial class AssignRolesDialog : Window
    {
        /// <summary>
        /// The view model currently attached. DataContextChanged keeps it in step and Unloaded
        /// clears it; it is null whenever DataContext is not an AssignRolesDialogViewModel.
        /// </summary>
        private ViewModels.AssignRolesDialogViewModel _vm;
        /// <summary>
        /// Set at the start of the first load attempt, so that DataContextChanged and Loaded
        /// together load at most once; Unloaded resets it.
        /// </summary>
        private bool _loadedOnce;
        /// <summary>
        /// User id from the constructor or the UserId setter; zero or less counts as unknown in
        /// GetEffectiveUserId.
        /// </summary>
        private int _userId;

        // Allow callers to either inject an existing ViewModel or pass the target user id.
        public int? TargetUserId { get; set; }
        /// <summary>
        /// Ranks below TargetUserId in GetEffectiveUserId. Like it, it is read only when a sync
        /// runs (UserId setter, DataContextChanged, Loaded), so setting it after the window has
        /// loaded changes nothing.
        /// </summary>
        public int? SelectedUserId { get; set; }

        public AssignRolesDialog()
        {
            InitializeComponent();
            // Loaded runs the permission check, so every path to a usable dialog passes through
            // it.
            Loaded += AssignRolesDialog_Loaded;
            Unloaded += AssignRolesDialog_Unloaded;
            // Subscribed here, before another constructor assigns DataContext, so that assignment
            // already attaches the view model.
            DataContextChanged += AssignRolesDialog_DataContextChanged;
        }

        public AssignRolesDialog(int userId, string username = null)
            : this()
        {
            // Stored before DataContext is set because the DataContextChanged handler reads it
            // through GetEffectiveUserId while syncing.
            _userId = userId;
            try
            {
                // Because of this(), the change handler fires at once, attaching CloseRequested
                // and starting the role load before Loaded runs the permission check. If
                // construction fails, DataContext stays null, and Loaded tries again with the same
                // id when it is positive.
                DataContext = new ViewModels.AssignRolesDialogViewModel(new Services.UsersService(), userId, username);
            }
            catch (Exception ex)
            {
                MessageBox.Show("تعذّر تهيئة نموذج الأدوار:\n" + ex.Message, "خطأ",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // Some callers set a UserId property instead of using the constructor or DataContext injection.
        public int UserId
        {
            get => _userId;
            set
            {
                // If TargetUserId or SelectedUserId is also set, those win when syncing, so the
                // view model receives them rather than this id.
                _userId = value;
                // If VM was not created via constructor, create one now to be resilient to call order.
                if (_vm == null)
                {
                    try
                    {
                        // Setting DataContext triggers the change handler, which syncs the id and
                        // starts loading; the sync on the next line then runs again with the same
                        // id.
                        DataContext = new ViewModels.AssignRolesDialogViewModel(new Services.UsersService(), _userId);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("تعذّر تهيئة نموذج الأدوار:\n" + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                TrySyncUserIdIntoVm();
            }
        }

        /// <summary>
        /// Handles every DataContext change, including view models created inside this class, so
        /// this is the only place the CloseRequested subscription is made.
        /// </summary>
        private void AssignRolesDialog_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Detach previous VM if any
            if (_vm != null)
            {
                // Unsubscribed first so that a replaced view model can no longer close this
                // window.
                _vm.CloseRequested -= Vm_CloseRequested;
            }

            _vm = e.NewValue as ViewModels.AssignRolesDialogViewModel;

            // Attach to new VM if provided
            if (_vm != null)
            {
                _vm.CloseRequested += Vm_CloseRequested;
                // The sync comes before the load starts, so the view model already holds the
                // effective id when InitializeAsync runs.
                TrySyncUserIdIntoVm();

                // Start initialization without awaiting it.
                _ = TryInitializeOnceAsync();
            }
        }

        /// <summary>
        /// Runs after DataContextChanged, so on the constructor path the load may already be
        /// running; the await below then returns at once because _loadedOnce is set.
        /// </summary>
        private async void AssignRolesDialog_Loaded(object sender, RoutedEventArgs e)
        {
            // Permission gate: only admins or team leads may assign roles.
            if (!CanAssignRoles())
            {
                MessageBox.Show("ليس لديك الصلاحية لتعيين الأدوار. يُسمح بها للمدير أو قائد الفريق فقط.",
                    "صلاحيات غير كافية", MessageBoxButton.OK, MessageBoxImage.Warning);

                // Setting DialogResult throws InvalidOperationException when the window was opened
                // with Show rather than ShowDialog, so it is guarded and Close still runs.
                try { DialogResult = false; } catch { }
                Close();
                return;
            }

            // If caller provided IDs without DataContext/VM, create a VM now.
            EnsureVmCreatedFromKnownUserId();
            // Covers the case where the view model existed before TargetUserId or SelectedUserId
            // were assigned after construction.
            TrySyncUserIdIntoVm();

            await TryInitializeOnceAsync();
        }

        private async System.Threading.Tasks.Task TryInitializeOnceAsync()
        {
            // With no view model nothing is marked as loaded, so a later call made once the view
            // model appears still loads.
            if (_vm == null) return;

            // Only initialize once
            if (_loadedOnce) return;
            // The flag is set before the await, so a failed load shows its error once and is not
            // retried until Unloaded resets the flag.
            _loadedOnce = true;

            try
            {
                // Load roles only if the VM has none yet.
                if (_vm.RoleItems == null || _vm.RoleItems.Count == 0)
                {
                    // Errors from this load surface through the catch below, including those from
                    // the unawaited call in DataContextChanged.
                    await _vm.InitializeAsync();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "تعذّر تهيئة نافذة الأدوار:\n" + ex.Message,
                    "خطأ",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// On a later Loaded, _vm is null, so EnsureVmCreatedFromKnownUserId builds a new view
        /// model whenever an effective id is known.
        /// </summary>
        private void AssignRolesDialog_Unloaded(object sender, RoutedEventArgs e)
        {
            if (_vm != null)
            {
                _vm.CloseRequested -= Vm_CloseRequested;
            }

            _vm = null;
            _loadedOnce = false; // allow re-init if the dialog is reused
        }

        private void Vm_CloseRequested(object? sender, bool ok)
        {
            // ok becomes the ShowDialog result; the guards cover a non-modal window and a window
            // that is already closing.
            try { DialogResult = ok; } catch { }
            try { Close(); } catch { }
        }

        private void Header_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // DragMove throws unless the left mouse button is down, hence the guard.
            try { DragMove(); } catch { }
        }

        // Commit DataGrid edits when the selected cell changes or when the edit ends.
        // This ensures single-click checkbox edits are pushed into the ViewModel/collection
        // before any Save action is executed.
        private void RolesGrid_CurrentCellChanged(object sender, EventArgs e)
        {
            // Moving to another cell commits the previous one, so a checkbox toggled by a click
            // reaches its item as soon as another cell is clicked.
            TryCommitEdits(sender as System.Windows.Controls.DataGrid);
        }

        private void RolesGrid_CellEditEnding(object sender, System.Windows.Controls.DataGridCellEditEndingEventArgs e)
        {
            // CellEditEnding can fire before on-screen binding updates flush; commit on a later dispatcher pass.
            Dispatcher.InvokeAsync(() => TryCommitEdits(sender as System.Windows.Controls.DataGrid), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Accepts null because the handlers pass sender through an as-cast. The cell is committed
        /// before the row, and any exception is discarded, so a failed commit leaves the edit
        /// pending rather than stopping the caller.
        /// </summary>
        private static void TryCommitEdits(System.Windows.Controls.DataGrid dg)
        {
            try
            {
                if (dg == null) return;

                // First, end any in-progress cell edit (gets it into the row/binding pipeline).
                dg.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Cell, true);

                // Then, commit the row edit (flushes it into the bound source collection when possible).
                dg.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, true);
            }
            catch
            {
                // Swallow/no-op: binding scenarios vary between ObservableCollection vs ICollectionView and editable DataGrids.
            }
        }

        private async void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            if (_vm == null) return;

            // Move focus out of the DataGrid / current editing InputBox before saving,
            // so any pending keyboard edits (like Space/Enter) are flushed into bindings.
            try
            {
                // sender is the Save button, so this finds the focused element in the button's
                // focus scope and tabs away from it; the cast would throw for a sender that is not
                // a DependencyObject, and the catch absorbs that.
                if (System.Windows.Input.FocusManager.GetFocusedElement(System.Windows.Input.FocusManager.GetFocusScope((DependencyObject)sender)) is FrameworkElement fe)
                    fe.MoveFocus(new System.Windows.Input.TraversalRequest(System.Windows.Input.FocusNavigationDirection.Next));
            }
            catch { }

            // One-click: commit any in-progress DataGrid edits (checkbox toggles often remain in edit mode),
            // then save; if the command is not ready yet, yield to the dispatcher and try once more.
            TryCommitEdits(RolesGrid);
            // When SaveCommand is missing or CanExecute is false, the else branch waits for one
            // Background-priority dispatcher pass, which lets queued work such as the deferred
            // commit from CellEditEnding run, then checks again. A second refusal ends the click
            // with no message.
            if (_vm?.SaveCommand is System.Windows.Input.ICommand cmd && cmd.CanExecute(null))
            {
                // Reports only exceptions thrown while Execute runs within this call.
                try { cmd.Execute(null); }
                catch (Exception ex) { MessageBox.Show("حدث خطأ أثناء الحفظ:\n" + ex.Message, "تعيين الأدوار", MessageBoxButton.OK, MessageBoxImage.Error); }
            }
            else
            {
                await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Background);

                if (_vm?.SaveCommand is System.Windows.Input.ICommand cmd2 && cmd2.CanExecute(null))
                {
                    try { cmd2.Execute(null); }
                    catch (Exception ex) { MessageBox.Show("حدث خطأ أثناء الحفظ:\n" + ex.Message, "تعيين الأدوار", MessageBoxButton.OK, MessageBoxImage.Error); }
                }
            }
        }

        /// <summary>
        /// Shared by the header ✕ and the footer close button; both report a false dialog result.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            try { DialogResult = false; } catch { }
            try { Close(); } catch { }
        }

        // Helpers
        private int? ExtractUserIdFromTagOrDataContext()
        {
            // Tag is tried before DataContext. For example, a Tag of the string "42" returns 42,
            // while a non-numeric string falls through to the DataContext search.
            try
            {
                // From Tag if a dialog-host or caller passed an int/string.
                if (Tag is int tid) return tid;
                if (Tag is string tstr && int.TryParse(tstr, out var parsedTagId)) return parsedTagId;
            }
            catch { }

            try
            {
                // From DataContext (view/ViewModel not yet wired)
                var dc = DataContext;
                // The attached view model is skipped, so only a foreign DataContext, such as a
                // user object set by the caller, is probed.
                if (dc != null && !ReferenceEquals(dc, _vm))
                {
                    var t = dc.GetType();
                    // Prefers a TargetUser property, then SelectedUser, then the object itself. A
                    // property that exists but holds null also falls through, so a user record
                    // placed directly in DataContext yields its own Id.
                    var prop = t.GetProperty("TargetUser")?.GetValue(dc)
                               ?? t.GetProperty("SelectedUser")?.GetValue(dc)
                               ?? dc;
                    var idVal = prop?.GetType().GetProperty("Id")?.GetValue(prop);
                    // Only an int Id counts; a long or string Id yields null.
                    if (idVal is int ii) return ii;
                }
            }
            catch { }

            return null;
        }

        private int? GetEffectiveUserId()
        {
            // The id is taken in this order: TargetUserId, then SelectedUserId, then a positive
            // _userId, then Tag or DataContext. For example, TargetUserId null, SelectedUserId 7
            // and _userId 3 give 7.
            return TargetUserId
                   ?? SelectedUserId
                   ?? (_userId > 0 ? _userId : (int?)null)
                   ?? ExtractUserIdFromTagOrDataContext();
        }

        private void EnsureVmCreatedFromKnownUserId()
        {
            // If a VM already exists via constructor injection, we are done.
            if (_vm != null) return;

            var id = GetEffectiveUserId();
            // A missing, zero or negative id leaves the window without a view model, so Save does
            // nothing.
            if (id is not int uid || uid <= 0) return;

            try
            {
                // Assigning DataContext runs the change handler, which attaches the view model and
                // starts its load; when Loaded calls TryInitializeOnceAsync afterwards, it finds
                // _loadedOnce already set.
                DataContext = new ViewModels.AssignRolesDialogViewModel(new Services.UsersService(), uid);
            }
            catch (Exception ex)
            {
                MessageBox.Show("تعذّر تهيئة نموذج الأدوار:\n" + ex.Message, "خطأ",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void TrySyncUserIdIntoVm()
        {
            if (_vm == null) return;
            var id = GetEffectiveUserId();
            if (id is not int uid || uid <= 0) return;

            // Names are looked up in the order TargetUserId, UserId, SelectedUserId, including
            // non-public ones, and only the first one found is tried. If that property is
            // read-only or its setter throws, the code moves on to a SetTargetUserId or SetUserId
            // method taking one int.
            var vmType = _vm.GetType();
            // Try the common property/method names used by view models to accept a target user.
            var prop = vmType.GetProperty("TargetUserId", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                       ?? vmType.GetProperty("UserId", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                       ?? vmType.GetProperty("SelectedUserId", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

            if (prop != null && prop.CanWrite)
            {
                try { prop.SetValue(_vm, uid); return; } catch { }
            }

            var setter = vmType.GetMethod("SetTargetUserId", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, new[] { typeof(int) }, null)
                         ?? vmType.GetMethod("SetUserId", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, new[] { typeof(int) }, null);
            if (setter != null)
            {
                // A failure here is ignored, and the view model keeps whatever id it was
                // constructed with.
                try { setter.Invoke(_vm, new object[] { uid }); } catch { }
            }
        }

        // --- Permission helpers ---

        // Locate an auth context object without hard dependency on a specific type/namespace.
        // It's flexible about where the runtime stored/exposed it (Resources, Properties, static Type, etc.).
        private static object TryGetAuthContext()
        {
            // 1) App.Resources["AuthContext"]
            try
            {
                // Sources are tried in order and the first non-null object wins; each sits in its
                // own try, so a failing source moves on to the next.
                if (Application.Current?.Resources is { } res &&
                    res.Contains("AuthContext"))
                {
                    var obj = res["AuthContext"];
                    if (obj != null) return obj;
                }
            }
            catch { }

            // 2) App.Properties["AuthContext"]
            try
            {
                if (Application.Current?.Properties is { } props &&
                    props.Contains("AuthContext"))
                {
                    var obj = props["AuthContext"];
                    if (obj != null) return obj;
                }
            }
            catch { }

            // 3) Static provider: IxreNor.Infrastructure.Auth.AuthContext.Current (or Instance)
            try
            {
                // Given a namespace-qualified name without an assembly name, Type.GetType searches
                // only the calling assembly and the core library.
                var authType = Type.GetType("IxreNor.Infrastructure.Auth.AuthContext");
                if (authType != null)
                {
                    // Static properties named Current, then Instance, are tried before fields with
                    // the same names.
                    var prop = authType.GetProperty("Current", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)
                               ?? authType.GetProperty("Instance", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
                    if (prop != null)
                    {
                        var val = prop.GetValue(null);
                        if (val != null) return val;
                    }

                    var field = authType.GetField("Current", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)
                                ?? authType.GetField("Instance", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
                    if (field != null)
                    {
                        var val = field.GetValue(null);
                        if (val != null) return val;
                    }
                }
            }
            catch { }

            // 4) MainWindow.DataContext when its type looks like an auth context
            try
            {
                // Matched by type name only, so any main-window DataContext whose class name
                // contains Auth, in any case, is used.
                if (Application.Current?.MainWindow?.DataContext is { } mainDc &&
                    mainDc.GetType().Name.Contains("Auth", StringComparison.OrdinalIgnoreCase))
                {
                    return mainDc;
                }
            }
            catch { }

            // 5) Service fallback
            try
            {
                // Whatever this returns becomes the object probed in CanAssignRoles, so its
                // methods or Roles property decide the outcome.
                return IxreNor.Services.AuthService.GetCurrentUser();
            }
            catch { }

            return null;
        }

        // Check via auth context or current user roles to decide if caller can assign roles.
        private static bool CanAssignRoles()
        {
            // With no auth object the check fails and Loaded closes the window.
            var auth = TryGetAuthContext();
            if (auth == null) return false;

            // Four strategies follow in order. The first one that yields true grants access, and
            // an exception in one strategy only skips to the next.
            var modern = new[] { "Users.AssignRoles", "Users.ManageRoles", "Users.EditRoles" };
            var admin = new[] { "Admin", "Administrator", "SystemAdmin", "مدير", "مديرالنظام", "مدير النظام" };
            var lead = new[] { "TeamLead", "قائدفريق", "قائد الفريق" };

            // Try HasPermission("...") with any of the modern permission keys
            try
            {
                // Requires an exact HasPermission(string) signature; any result other than a bool
                // true counts as no.
                var mHasPerm = auth.GetType().GetMethod("HasPermission", new[] { typeof(string) });
                if (mHasPerm != null)
                {
                    foreach (var perm in modern)
                    {
                        var ok = mHasPerm.Invoke(auth, new object[] { perm });
                        if (ok is bool b && b) return true;
                    }
                }
            }
            catch { }

            // Try HasAnyRole(string[]) or an overload taking any IEnumerable
            try
            {
                // Looked up by name alone, so an overloaded HasAnyRole makes GetMethod throw
                // AmbiguousMatchException and this strategy is skipped.
                var mAny = auth.GetType().GetMethod("HasAnyRole");
                if (mAny != null)
                {
                    // A) preferred: HasAnyRole(string[])
                    var pars = mAny.GetParameters();
                    if (pars.Length == 1 && pars[0].ParameterType == typeof(string[]))
                    {
                        var okAdmin = mAny.Invoke(auth, new object[] { admin });
                        if (okAdmin is bool b && b) return true;

                        var okLead = mAny.Invoke(auth, new object[] { lead });
                        if (okLead is bool b2 && b2) return true;
                    }
                    else
                    {
                        // B) fallback: a single parameter assignable from IEnumerable
                        if (pars.Length == 1 && typeof(System.Collections.IEnumerable).IsAssignableFrom(pars[0].ParameterType))
                        {
                            var okAdmin = mAny.Invoke(auth, new object[] { admin });
                            if (okAdmin is bool b && b) return true;

                            var okLead = mAny.Invoke(auth, new object[] { lead });
                            if (okLead is bool b2 && b2) return true;
                        }
                    }
                }
            }
            catch { }

            // Try HasRole("...") with specific admin/team-lead aliases
            try
            {
                // Every admin alias is tried before any team-lead alias, with one call per name.
                var mHasRole = auth.GetType().GetMethod("HasRole", new[] { typeof(string) });
                if (mHasRole != null)
                {
                    foreach (var r in admin)
                    {
                        var ok = mHasRole.Invoke(auth, new object[] { r });
                        if (ok is bool b && b) return true;
                    }
                    foreach (var r in lead)
                    {
                        var ok = mHasRole.Invoke(auth, new object[] { r });
                        if (ok is bool b && b) return true;
                    }
                }
            }
            catch { }

            // Last resort: inspect a roles collection property if one is exposed (e.g., CurrentUser.Roles)
            try
            {
                // Only string entries are examined; role objects of other types are ignored.
                var roles = auth.GetType().GetProperty("Roles")?.GetValue(auth) as System.Collections.IEnumerable;
                if (roles != null)
                {
                    foreach (var r in roles)
                    {
                        if (r is string s)
                        {
                            // Drops every character that is not a letter or digit, lowercases the
                            // rest, then checks whether it equals any alias normalized the same way.
                            // For example, "Team-Lead" becomes "teamlead" and matches TeamLead,
                            // while "SystemAdministrator" matches no alias.
                            var norm = new string(s.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
                            if (admin.Any(m => norm == new string(m.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant()) ||
                                lead.Any(m => norm == new string(m.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant()))
                                return true;
                        }
                    }
                }
            }
            catch { }

            // Reached when no strategy found a match, which leads Loaded to close the dialog.
            return false;
        }
    }
}
