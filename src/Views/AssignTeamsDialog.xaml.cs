/*
 * Hosts a team-assignment view model for one user and closes immediately unless the current auth
 * context reports an admin or team-lead role, or a team-assignment permission. On Loaded it
 * ensures a view model exists and runs that check. If the check passes, it subscribes to the view
 * model's CloseRequested, pushes the target user id into it and starts its loading routine. The id
 * push and the loading call locate the view model's members by name through reflection. A
 * DataContext change rewires and resyncs, and closing unsubscribes. The auth context is found by
 * probing several application-wide sources in turn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using IxreNor.Services;
using IxreNor.ViewModels;

namespace IxreNor.Views
{
    public partial class AssignTeamsDialog : Window
    {
        /// <summary>
        /// Takes precedence over SelectedUserId when the id is pushed into the view model.
        /// </summary>
        public int? TargetUserId { get; set; }

        public int? SelectedUserId { get; set; }

        /// <summary>
        /// The view model currently subscribed to, kept so the handler can be removed from the same
        /// instance later.
        /// </summary>
        private AssignTeamsDialogViewModel? _vm;

        public AssignTeamsDialog()
        {
            InitializeComponent();

            Loaded += OnLoaded;
            DataContextChanged += OnDataContextChanged;
            this.Closed += OnClosed;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // A caller-supplied view model is kept; otherwise one is built with user id 0, and the
            // real id is pushed in afterwards by SyncUserIdIntoVm. An id held by the Tag or by the
            // DataContext being replaced is kept as SelectedUserId first.
            if (DataContext is not AssignTeamsDialogViewModel)
            {
                SelectedUserId ??= ExtractUserIdFromTagOrDataContext();
                DataContext = new AssignTeamsDialogViewModel(new UsersService(), userId: 0);
            }

            // The check runs before any wiring or loading, so a denied user never triggers the
            // view model's load.
            if (!CanAssignTeam())
            {
                MessageBox.Show("ليس لديك الصلاحية لتعيين الفِرَق. يُسمح بها للمدير أو قائد الفريق فقط.",
                                "صلاحيات غير كافية",
                                MessageBoxButton.OK,
                                MessageBoxImage.Warning);
                // DialogResult can only be set on a modally shown window; Close runs either way.
                try { DialogResult = false; } catch { }
                Close();
                return;
            }

            // Assigning DataContext above already wired it through OnDataContextChanged; wiring
            // again is harmless because WireVm removes before it adds.
            WireVm(DataContext as AssignTeamsDialogViewModel);
            SyncUserIdIntoVm();
            TryInvokeInitOnVm();
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The old view model is unsubscribed first so its CloseRequested can no longer close
            // this window.
            UnwireVm();
            WireVm(e.NewValue as AssignTeamsDialogViewModel);
            SyncUserIdIntoVm();
        }

        private void OnClosed(object? sender, EventArgs e)
        {
            UnwireVm();
        }

        private void WireVm(AssignTeamsDialogViewModel? vm)
        {
            _vm = vm;
            if (_vm != null)
            {
                _vm.CloseRequested -= Vm_CloseRequested;
                _vm.CloseRequested += Vm_CloseRequested;
            }
        }

        private void UnwireVm()
        {
            if (_vm != null)
            {
                _vm.CloseRequested -= Vm_CloseRequested;
                _vm = null;
            }
        }

        /// <summary>
        /// Same DialogResult guard as on the denied path, so a non-modal window still closes.
        /// </summary>
        private void Vm_CloseRequested(object? sender, bool dialogResult)
        {
            try { DialogResult = dialogResult; } catch { }
            Close();
        }

        public List<TeamMembershipDto> SelectedTeams
        {
            // Reads return a new list and an empty one when there is no view model or it returns
            // null; a value set before a view model is wired is dropped.
            get => _vm?.GetSelectedTeams()?.ToList() ?? new List<TeamMembershipDto>();
            set => _vm?.SetSelectedTeams(value);
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try { DragMove(); } catch { /* ignore */ }
        }

        private static void TryCommitEdits(DataGrid? dg)
        {
            try
            {
                if (dg == null) return;

                // Cell first, then row, so a pending edit reaches the bound item before the row is
                // committed.
                dg.CommitEdit(DataGridEditingUnit.Cell, true);
                dg.CommitEdit(DataGridEditingUnit.Row, true);
            }
            catch { }
        }

        private void TeamsGrid_CurrentCellChanged(object? sender, EventArgs e)
        {
            // Committing on every cell move pushes checkbox and text edits to the item at once
            // rather than when the row loses focus.
            TryCommitEdits(sender as DataGrid);
        }

        private void TeamsGrid_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
        {
            // Deferred to Background priority so the commit runs after the current edit-ending
            // work has finished, not inside it.
            Dispatcher.InvokeAsync(() =>
            {
                TryCommitEdits(sender as DataGrid);
            }, System.Windows.Threading.DispatcherPriority.Background);
        }

        private void SyncUserIdIntoVm()
        {
            if (_vm == null)
                return;

            // Order of preference: with TargetUserId null and SelectedUserId 7 the id is 7; with
            // both null it comes from Tag or DataContext.
            var desired = TargetUserId ?? SelectedUserId ?? ExtractUserIdFromTagOrDataContext();
            if (desired == null)
                return;

            var vmt = _vm.GetType();

            // The first property found among these names is used; if it is missing, read-only or
            // rejects the value, setter methods taking one int are tried next.
            var prop = vmt.GetProperty("TargetUserId", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic)
                    ?? vmt.GetProperty("UserId", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic)
                    ?? vmt.GetProperty("SelectedUserId", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            if (prop != null && prop.CanWrite)
            {
                try { prop.SetValue(_vm, desired.Value); return; }
                catch { }
            }

            var setMethod = vmt.GetMethod("SetTargetUserId", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(int) }, null)
                         ?? vmt.GetMethod("SetUserId", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(int) }, null);
            if (setMethod != null)
            {
                try { setMethod.Invoke(_vm, new object[] { desired.Value }); }
                catch { }
            }
        }

        private int? ExtractUserIdFromTagOrDataContext()
        {
            try
            {
                // Tag may hold the id as an int or as digits, so "42" yields 42.
                if (Tag is int tagInt) return tagInt;
                if (Tag is string s && int.TryParse(s, out var ts)) return ts;
            }
            catch { }

            try
            {
                if (DataContext is object dc && dc != _vm)
                {
                    var dct = dc.GetType();
                    var nested = dct.GetProperty("TargetUser")?.GetValue(dc)
                              ?? dct.GetProperty("SelectedUser")?.GetValue(dc)
                              ?? dc;
                    var idProp = nested?.GetType().GetProperty("Id")?.GetValue(nested);
                    if (idProp is int i) return i;
                }
            }
            catch { }

            return null;
        }

        private void TryInvokeInitOnVm()
        {
            if (_vm == null)
                return;

            var vmt = _vm.GetType();

            try
            {
                // InitializeAsync is preferred over LoadAsync, and only parameterless versions
                // match. The returned task is not awaited, so this catch sees only exceptions
                // thrown before the method's first await.
                var init = vmt.GetMethod("InitializeAsync", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null, Type.EmptyTypes, null)
                        ?? vmt.GetMethod("LoadAsync", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                if (init != null)
                {
                    init.Invoke(_vm, null);
                }
            }
            catch { }
        }

        /// <summary>
        /// Sources are tried in a fixed order and the first non-null one wins: application
        /// resources, then application properties, then a static member of a named type, then the
        /// main window's DataContext. An exception in one source just moves on to the next.
        /// </summary>
        private static object? TryGetAuthContext()
        {
            try
            {
                if (Application.Current?.Resources != null && Application.Current.Resources.Contains("AuthContext"))
                {
                    var ctx = Application.Current.Resources["AuthContext"];
                    if (ctx != null) return ctx;
                }
            }
            catch { }

            try
            {
                if (Application.Current?.Properties != null && Application.Current.Properties.Contains("AuthContext"))
                {
                    var ctx = Application.Current.Properties["AuthContext"];
                    if (ctx != null) return ctx;
                }
            }
            catch { }

            try
            {
                // Without an assembly name, Type.GetType searches only the calling assembly and
                // the core library.
                var ty = System.Type.GetType("IxreNor.Infrastructure.Auth.AuthContext");
                if (ty != null)
                {
                    // A property is preferred over a field, and "Current" over "Instance".
                    var prop = ty.GetProperty("Current", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic)
                            ?? ty.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
                    if (prop != null)
                    {
                        var val = prop.GetValue(null);
                        if (val != null) return val;
                    }
                    var fld = ty.GetField("Current", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic)
                           ?? ty.GetField("Instance", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
                    if (fld != null)
                    {
                        var val = fld.GetValue(null);
                        if (val != null) return val;
                    }
                }
            }
            catch { }

            try
            {
                if (Application.Current?.MainWindow is System.Windows.FrameworkElement fe && fe.DataContext is object mvm)
                {
                    // The main window's DataContext counts only when its type name contains
                    // "Auth", ignoring case.
                    if (mvm.GetType().Name.IndexOf("Auth", StringComparison.OrdinalIgnoreCase) >= 0)
                        return mvm;
                }
            }
            catch { }

            return null;
        }

        private static bool InvokeHasAnyRole(object auth, MethodInfo mi, string[] roles)
        {
            // Only single-parameter methods are called; a parameter of type string[] or any
            // IEnumerable-compatible type receives the array, any other shape counts as no match.
            var ps = mi.GetParameters();

            if (ps.Length == 1 && ps[0].ParameterType == typeof(string[]))
            {
                var r = mi.Invoke(auth, new object[] { roles });
                return r is bool b && b;
            }

            if (ps.Length == 1 && typeof(System.Collections.IEnumerable).IsAssignableFrom(ps[0].ParameterType))
            {
                var r = mi.Invoke(auth, new object[] { roles });
                return r is bool b && b;
            }

            return false;
        }

        private static bool InvokeHasRole(object auth, MethodInfo mi, string role)
        {
            // Any result that is not a bool true, including null, counts as not having the role.
            var r = mi.Invoke(auth, new object[] { role });
            return r is bool b && b;
        }

        private static bool InvokeHasPermission(object auth, MethodInfo mi, string perm)
        {
            var r = mi.Invoke(auth, new object[] { perm });
            return r is bool b && b;
        }

        // Allowed for admins and team leads
        private bool CanAssignTeam()
        {
            // With no auth context at all, access is denied.
            var auth = TryGetAuthContext();
            if (auth == null)
                return false;

            // Each group lists the English name and its localized spellings, so a user holding any
            // one of them qualifies.
            string[] adminRoles = new[] { "Admin", "مدير" };
            string[] leadRoles  = new[] { "TeamLead", "قائد فريق", "قائد الفريق" };

            // HasAnyRole(string[])
            var miAny = auth.GetType().GetMethod("HasAnyRole", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            if (miAny != null)
            {
                try
                {
                    // Any exception during these calls abandons this strategy and falls through to
                    // HasRole.
                    if (InvokeHasAnyRole(auth, miAny, adminRoles)) return true;
                    if (InvokeHasAnyRole(auth, miAny, leadRoles))  return true;
                }
                catch { }
            }

            // HasRole(string)
            var miRole = auth.GetType().GetMethod("HasRole", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(string) }, null);
            if (miRole != null)
            {
                try
                {
                    // Admin names are checked before lead names, and the first match grants
                    // access.
                    foreach (var r in adminRoles)
                        if (InvokeHasRole(auth, miRole, r)) return true;

                    foreach (var r in leadRoles)
                        if (InvokeHasRole(auth, miRole, r)) return true;
                }
                catch { }
            }

            // HasPermission(string)
            var miPerm = auth.GetType().GetMethod("HasPermission", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(string) }, null);
            if (miPerm != null)
            {
                try
                {
                    // Permission names are tried in this order, and the first one the context
                    // grants is enough.
                    foreach (var p in new[] { "Users.AssignTeam", "Users.AssignTeams", "Users.ManageTeams" })
                        if (InvokeHasPermission(auth, miPerm, p)) return true;
                }
                catch { }
            }

            // Denied by default when no strategy exists or none returned true.
            return false;
        }
    }
}
