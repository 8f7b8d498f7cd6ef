/*
 * Drives the employees tab: it loads one page of employees from the database into Items, filtered
 * by a free-text query and an active/inactive status, and exposes commands to page, open
 * add/view/edit windows, generate a PDF statement for one employee and export the loaded rows to
 * Excel or CSV. Each command's CanExecute combines the IsBusy flag with permission getters that
 * read the injected AuthContext, or the current user from AuthService. They inspect that context
 * by reflection. Whenever IsBusy, the selection or the user context changes, the affected commands
 * are told to re-query CanExecute so bound buttons enable or disable. Every database action opens
 * and disposes its own DbContext.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using System.Reflection;
using System.Collections.Generic;
using ClosedXML.Excel;
using IxreNor.Common;
using IxreNor.Entities;
using IxreNor.Infrastructure;
using IxreNor.Views;
using IxreNor.Services;
using RelayCommand = IxreNor.Common.RelayCommand;

namespace IxreNor.ViewModels
{
    public sealed class EmployeesTabViewModel : BaseViewModel
    {
        /// <summary>
        /// Guards against overlapping database or export work; set only through the IsBusy property
        /// so command states stay in step.
        /// </summary>
        private bool _isBusy;
        private Employee? _selectedItem;

        /// <summary>
        /// Zero-based page number. The search, clear-filters and paging commands change it before
        /// calling SearchAsync, which uses it as the Skip offset in units of PageSize.
        /// </summary>
        private int _pageIndex;
        private const int PageSize = 25;
        /// <summary>
        /// Row count matching the current filters, from the last successful SearchAsync; drives
        /// PagerText and CanNextPage.
        /// </summary>
        private int _totalCount;

        // non-static user context for instance calls
        private IxreNor.Infrastructure.Auth.AuthContext? _auth;

        public EmployeesTabViewModel()
        {
            Items = new ObservableCollection<Employee>();

            // The three entries must match the literals that SearchAsync compares SelectedStatus
            // against: "All", "Active" and "Inactive"; "All" adds no status filter.
            StatusOptions = new ObservableCollection<string>
            {
                "الكل",
                "نشط",
                "غير نشط"
            };

            // Every command's CanExecute includes !IsBusy, which is why the IsBusy setter
            // re-raises CanExecuteChanged on all ten commands.
            RefreshCommand = new RelayCommand(async _ => await RefreshAsync(), _ => !IsBusy && CanViewTab);
            // A new search starts from the first page, so a narrower query is not paged past its end.
            SearchCommand = new RelayCommand(async _ => { _pageIndex = 0; await SearchAsync(); }, _ => !IsBusy && CanViewTab);
            ClearFiltersCommand = new RelayCommand(async _ => await ClearAndSearchAsync(), _ => !IsBusy && CanViewTab);
            // Paging buttons depend on _pageIndex and _totalCount, which are plain fields, so
            // SearchAsync re-raises their CanExecuteChanged after each load.
            PrevPageCommand = new RelayCommand(async _ => await PrevPageAsync(), _ => !IsBusy && _pageIndex > 0 && CanViewTab);
            NextPageCommand = new RelayCommand(async _ => await NextPageAsync(), _ => !IsBusy && CanNextPage && CanViewTab);

            AddEmployeeCommand = new RelayCommand(_ => AddEmployee(), _ => !IsBusy && CanAdd);
            // The view, edit and statement commands also need a selection, so the SelectedItem
            // setter re-raises these three.
            ViewSelectedCommand = new RelayCommand(_ => ViewSelected(), _ => !IsBusy && SelectedItem != null && CanViewSelected);
            EditSelectedCommand = new RelayCommand(_ => EditSelected(), _ => !IsBusy && SelectedItem != null && CanEditSelected);
            EmployeeStatementCommand = new RelayCommand(async _ => await EmployeeStatementAsync(), _ => !IsBusy && SelectedItem != null && CanEmployeeStatement);
            // Export is enabled only when the current page holds at least one row, since the
            // export writes Items and not the full filtered result.
            ExportCommand = new RelayCommand(async _ => await ExportAsync(), _ => !IsBusy && Items.Count > 0 && CanViewTab);

            // initial load (non-blocking fire-and-forget)
            try
            {
                // Runs before SetUserContext can be called, so the permission check inside
                // SearchAsync falls back to AuthService.GetCurrentUser(); with no current user the
                // tab starts empty. Errors during the query are caught and reported inside
                // SearchAsync itself.
                _ = SearchAsync();
            }
            catch
            {
                // ignore
            }
        }

        public ObservableCollection<Employee> Items { get; }

        public ObservableCollection<string> StatusOptions { get; }

        /// <summary>
        /// Replaces the user context used by all permission getters, then notifies the bindings and
        /// every command so the UI re-reads the rights. It does not reload the list; Refresh or
        /// Search does that. Each notification is wrapped so a handler that throws cannot stop the
        /// rest.
        /// </summary>
        public void SetUserContext(IxreNor.Infrastructure.Auth.AuthContext ctx)
        {
            _auth = ctx;

            try { OnPropertyChanged(nameof(CanViewTab)); } catch { }
            try { OnPropertyChanged(nameof(CanAdd)); } catch { }
            try { OnPropertyChanged(nameof(CanViewSelected)); } catch { }
            try { OnPropertyChanged(nameof(CanEditSelected)); } catch { }
            try { OnPropertyChanged(nameof(CanEmployeeStatement)); } catch { }

            try
            {
                if (RefreshCommand is RelayCommand rc) rc.RaiseCanExecuteChanged();
                if (SearchCommand is RelayCommand sc) sc.RaiseCanExecuteChanged();
                if (ClearFiltersCommand is RelayCommand cf) cf.RaiseCanExecuteChanged();
                if (PrevPageCommand is RelayCommand pp) pp.RaiseCanExecuteChanged();
                if (NextPageCommand is RelayCommand np) np.RaiseCanExecuteChanged();
                if (AddEmployeeCommand is RelayCommand ae) ae.RaiseCanExecuteChanged();
                if (ViewSelectedCommand is RelayCommand vs) vs.RaiseCanExecuteChanged();
                if (EditSelectedCommand is RelayCommand es) es.RaiseCanExecuteChanged();
                if (EmployeeStatementCommand is RelayCommand es2) es2.RaiseCanExecuteChanged();
                if (ExportCommand is RelayCommand ex) ex.RaiseCanExecuteChanged();
            }
            catch
            {
            }
        }

        // Public permission getters (instance)
        public bool CanViewTab
        {
            // Grants viewing when the context reports the "Employees.View" permission, or else
            // when it looks like an admin or an accountant. A missing context or any exception
            // yields false, so the tab fails closed.
            get
            {
                try
                {
                    var ctx = _auth ?? IxreNor.Services.AuthService.GetCurrentUser();
                    if (ctx == null) return false;
                    if (HasPermission(ctx, "Employees.View")) return true;
                    return IsAdminLike(ctx) || IsAccountant(ctx);
                }
                catch { return false; }
            }
        }

        /// <summary>
        /// Adding requires the "Employees.Add" permission or an admin-like context; the accountant
        /// role alone is not enough, unlike viewing.
        /// </summary>
        public bool CanAdd
        {
            get
            {
                try
                {
                    var ctx = _auth ?? IxreNor.Services.AuthService.GetCurrentUser();
                    if (ctx == null) return false;
                    if (HasPermission(ctx, "Employees.Add")) return true;
                    return IsAdminLike(ctx);
                }
                catch { return false; }
            }
        }

        /// <summary>
        /// Same rule as CanViewTab, but false while nothing is selected, so bound view controls
        /// stay disabled without a row.
        /// </summary>
        public bool CanViewSelected
        {
            get
            {
                try
                {
                    if (SelectedItem == null) return false;
                    var ctx = _auth ?? IxreNor.Services.AuthService.GetCurrentUser();
                    if (ctx == null) return false;
                    if (HasPermission(ctx, "Employees.View")) return true;
                    return IsAdminLike(ctx) || IsAccountant(ctx);
                }
                catch { return false; }
            }
        }

        public bool CanEditSelected
        {
            get
            {
                try
                {
                    if (SelectedItem == null) return false;
                    var ctx = _auth ?? IxreNor.Services.AuthService.GetCurrentUser();
                    if (ctx == null) return false;
                    // Editing takes the same right as adding; viewing alone does not allow it.
                    if (HasPermission(ctx, "Employees.Add")) return true;
                    return IsAdminLike(ctx);
                }
                catch { return false; }
            }
        }

        /// <summary>
        /// Defers to CanViewSelected, so anyone who may view an employee may also request that
        /// employee's statement.
        /// </summary>
        public bool CanEmployeeStatement
        {
            get
            {
                try
                {
                    if (SelectedItem == null) return false;
                    return CanViewSelected;
                }
                catch { return false; }
            }
        }

        // Helpers using reflection to avoid depending on exact AuthContext API
        private static bool HasPermission(IxreNor.Infrastructure.Auth.AuthContext ctx, string permissionKey)
        {
            // Resolves a permission in two stages. A public method named HasPermission is invoked
            // first, and its bool result is final, even when false. Only if that method is absent,
            // does not return a bool or throws is a Permissions collection searched. A blank key
            // is never granted.
            if (ctx == null || string.IsNullOrWhiteSpace(permissionKey)) return false;
            try
            {
                // GetMethod throws if HasPermission is overloaded. The catch then sends control to
                // the Permissions fallback.
                var mi = ctx.GetType().GetMethod("HasPermission");
                if (mi != null)
                {
                    var res = mi.Invoke(ctx, new object[] { permissionKey });
                    if (res is bool b) return b;
                }
            }
            catch { }

            try
            {
                var prop = ctx.GetType().GetProperty("Permissions");
                // The property must be an IEnumerable<string>; any other type makes val null and
                // the check returns false.
                var val = prop?.GetValue(ctx) as System.Collections.Generic.IEnumerable<string>;
                if (val != null)
                {
                    // Case-insensitive, so a stored "employees.view" satisfies a request for
                    // "Employees.View".
                    return val.Contains(permissionKey, StringComparer.OrdinalIgnoreCase);
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Tries several independent signs of administrative rights and returns true on the first
        /// that matches. Each check has its own try block, so a property that is absent or throws
        /// only skips that check. The order is IsAdmin, then a Roles entry "Admin", then the
        /// sysadmin/sysroot user names, then the CanEditAll or IsSystem flags.
        /// </summary>
        private static bool IsAdminLike(IxreNor.Infrastructure.Auth.AuthContext ctx)
        {
            if (ctx == null) return false;
            // check IsAdmin property
            try
            {
                var p = ctx.GetType().GetProperty("IsAdmin");
                if (p != null)
                {
                    var v = p.GetValue(ctx);
                    // Only a genuine true counts; a null or non-bool value lets the search move
                    // on.
                    if (v is bool b && b) return true;
                }
            }
            catch { }

            // check roles collection for name "Admin"
            try
            {
                var rolesProp = ctx.GetType().GetProperty("Roles");
                if (rolesProp != null)
                {
                    var rolesObj = rolesProp.GetValue(ctx) as System.Collections.IEnumerable;
                    if (rolesObj != null)
                    {
                        // Non-string role entries, such as role objects, are skipped, so only a
                        // collection of role names can match here.
                        foreach (var r in rolesObj)
                        {
                            if (r is string s && string.Equals(s, "Admin", StringComparison.OrdinalIgnoreCase))
                                return true;
                        }
                    }
                }
            }
            catch { }

            // check common system usernames (sysadmin / sysroot)
            try
            {
                var uname = ctx.GetType().GetProperty("Username")?.GetValue(ctx) as string;
                if (!string.IsNullOrWhiteSpace(uname))
                {
                    if (string.Equals(uname, "sysadmin", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(uname, "sysroot", StringComparison.OrdinalIgnoreCase))
                        return true;
                }

                // The same user-name test is repeated on a nested User object, for contexts that
                // keep the name there instead of on themselves.
                var user = ctx.GetType().GetProperty("User")?.GetValue(ctx);
                var userName = user?.GetType().GetProperty("Username")?.GetValue(user) as string;
                if (!string.IsNullOrWhiteSpace(userName))
                {
                    if (string.Equals(userName, "sysadmin", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(userName, "sysroot", StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            catch { }

            // check properties that might indicate global admin or system account
            try
            {
                var canEditAll = ctx.GetType().GetProperty("CanEditAll")?.GetValue(ctx);
                if (canEditAll is bool b1 && b1) return true;
                var isSystem = ctx.GetType().GetProperty("IsSystem")?.GetValue(ctx);
                if (isSystem is bool b2 && b2) return true;
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Matches either of two role names, ignoring case; like IsAdminLike, it reads a Roles
        /// collection of strings by reflection.
        /// </summary>
        private static bool IsAccountant(IxreNor.Infrastructure.Auth.AuthContext ctx)
        {
            if (ctx == null) return false;
            // If context exposes roles, check for known accountant identifiers
            try
            {
                var rolesProp = ctx.GetType().GetProperty("Roles");
                if (rolesProp != null)
                {
                    var rolesObj = rolesProp.GetValue(ctx) as System.Collections.IEnumerable;
                    if (rolesObj != null)
                    {
                        foreach (var r in rolesObj)
                        {
                            if (r is string s)
                            {
                                if (string.Equals(s, "Finance.Accountant", StringComparison.OrdinalIgnoreCase)) return true;
                                if (string.Equals(s, "accountant", StringComparison.OrdinalIgnoreCase)) return true;
                            }
                        }
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Changing the selection affects three permission getters and three commands that test
        /// SelectedItem. All of them are re-notified here so the view, edit and statement buttons
        /// follow the row the user picks.
        /// </summary>
        public Employee? SelectedItem
        {
            get => _selectedItem;
            set
            {
                // The equality test uses ==, so setting the same instance again raises no
                // notifications.
                if (_selectedItem == value) return;
                _selectedItem = value;
                OnPropertyChanged();
                try
                {
                    OnPropertyChanged(nameof(CanViewSelected));
                    OnPropertyChanged(nameof(CanEditSelected));
                    OnPropertyChanged(nameof(CanEmployeeStatement));
                }
                catch { }

                try
                {
                    if (ViewSelectedCommand is RelayCommand vs) vs.RaiseCanExecuteChanged();
                    if (EditSelectedCommand is RelayCommand es) es.RaiseCanExecuteChanged();
                    if (EmployeeStatementCommand is RelayCommand esc) esc.RaiseCanExecuteChanged();
                }
                catch { }
            }
        }

        private string _query = string.Empty;
        public string Query
        {
            get => _query;
            set
            {
                // Compared before null is turned into an empty string, so assigning null to an
                // empty query still raises PropertyChanged once.
                if (_query == value) return;
                _query = value ?? string.Empty;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Starts as "All", so the first load has no status filter. A null assignment also falls
        /// back to "All".
        /// </summary>
        private string _selectedStatus = "الكل";
        public string SelectedStatus
        {
            get => _selectedStatus;
            set
            {
                if (_selectedStatus == value) return;
                _selectedStatus = value ?? "الكل";
                OnPropertyChanged();

                try
                {
                    // Only refreshes the pager buttons. The new status takes effect on the next
                    // search, not immediately.
                    if (NextPageCommand is RelayCommand nc) nc.RaiseCanExecuteChanged();
                    if (PrevPageCommand is RelayCommand pc) pc.RaiseCanExecuteChanged();
                }
                catch { }
            }
        }

        public bool IsBusy
        {
            get => _isBusy;
            // Private, because only this class's own operations mark themselves busy and release
            // the flag in finally blocks.
            private set
            {
                if (_isBusy == value) return;
                _isBusy = value;
                OnPropertyChanged();

                try
                {
                    if (RefreshCommand is RelayCommand rc) rc.RaiseCanExecuteChanged();
                    if (SearchCommand is RelayCommand sc) sc.RaiseCanExecuteChanged();
                    if (ClearFiltersCommand is RelayCommand cf) cf.RaiseCanExecuteChanged();
                    if (PrevPageCommand is RelayCommand pp) pp.RaiseCanExecuteChanged();
                    if (NextPageCommand is RelayCommand np) np.RaiseCanExecuteChanged();
                    if (AddEmployeeCommand is RelayCommand ae) ae.RaiseCanExecuteChanged();
                    if (ViewSelectedCommand is RelayCommand vs) vs.RaiseCanExecuteChanged();
                    if (EditSelectedCommand is RelayCommand es) es.RaiseCanExecuteChanged();
                    if (EmployeeStatementCommand is RelayCommand esc) esc.RaiseCanExecuteChanged();
                    if (ExportCommand is RelayCommand ex) ex.RaiseCanExecuteChanged();
                }
                catch { }
            }
        }

        public System.Windows.Input.ICommand RefreshCommand { get; }
        public System.Windows.Input.ICommand SearchCommand { get; }
        public System.Windows.Input.ICommand ClearFiltersCommand { get; }
        public System.Windows.Input.ICommand PrevPageCommand { get; }
        public System.Windows.Input.ICommand NextPageCommand { get; }
        public System.Windows.Input.ICommand AddEmployeeCommand { get; }
        public System.Windows.Input.ICommand ViewSelectedCommand { get; }
        public System.Windows.Input.ICommand EditSelectedCommand { get; }
        public System.Windows.Input.ICommand EmployeeStatementCommand { get; }
        public System.Windows.Input.ICommand ExportCommand { get; }

        /// <summary>
        /// Builds the "Showing from-to of total" label. With _pageIndex 2, 10 rows loaded and
        /// _totalCount 60: from = 2*25+1 = 51, to = min(50+10, 60) = 60, giving "Showing 51-60 of
        /// 60". A zero count shows "0 of 0".
        /// </summary>
        public string PagerText
        {
            get
            {
                if (_totalCount <= 0) return $"إظهار 0 من 0";
                var from = (_pageIndex * PageSize) + 1;
                var to = Math.Min((_pageIndex * PageSize) + Items.Count, _totalCount);
                return $"إظهار {from}-{to} من {_totalCount}";
            }
        }

        private bool CanNextPage
        {
            get
            {
                if (_totalCount <= 0) return false;
                // True while rows remain beyond the current page. With page 0, 25 rows and a total
                // of 60: 25 < 60, so Next is enabled. On page 2 with 10 rows: 60 < 60 is false.
                return ((_pageIndex * PageSize) + Items.Count) < _totalCount;
            }
        }

        private async Task RefreshAsync()
        {
            await SearchAsync();
        }

        private async Task SearchAsync()
        {
            // A second call while a load, statement or other search is running is ignored rather
            // than queued, so it can return without loading anything.
            if (IsBusy) return;
            if (!CanViewTab) return;

            IsBusy = true;
            try
            {
                using var db = AppDbContextFactory.CreateDbContext();

                // AsNoTracking keeps the loaded Employee objects detached. They only feed the grid
                // and exports, and the context is disposed when the method ends.
                var q = db.Employees.AsNoTracking().AsQueryable();
                // The query is trimmed, so a text of only spaces applies no text filter.
                var text = (Query ?? string.Empty).Trim();

                if (!string.IsNullOrWhiteSpace(text))
                {
                    // A row matches when the text appears in any of name, phone, email or job
                    // title. The null checks keep nullable columns from failing the condition.
                    q = q.Where(e =>
                        (e.FullName != null && e.FullName.Contains(text)) ||
                        (e.Phone != null && e.Phone.Contains(text)) ||
                        (e.Email != null && e.Email.Contains(text)) ||
                        (e.JobTitle != null && e.JobTitle.Contains(text)));
                }

                if (SelectedStatus == "نشط") q = q.Where(e => e.IsActive);
                else if (SelectedStatus == "غير نشط") q = q.Where(e => !e.IsActive);

                // Counts the filtered set before paging, so the pager total reflects every match
                // and not just one page.
                _totalCount = await q.CountAsync();

                // Newest ids come first. The stable order is what makes Skip/Take pages consistent
                // between calls: page 1 skips 25 rows and takes the next 25.
                var list = await q.OrderByDescending(e => e.Id)
                    .Skip(_pageIndex * PageSize)
                    .Take(PageSize)
                    .ToListAsync();

                // Items is replaced in place rather than reassigned, because the property has only
                // a getter and the grid stays bound to this one collection.
                Items.Clear();
                foreach (var it in list) Items.Add(it);

                // PagerText and the command states depend on the new count and rows, so they are
                // refreshed only after Items has been refilled.
                OnPropertyChanged(nameof(PagerText));
                try
                {
                    if (NextPageCommand is RelayCommand nc) nc.RaiseCanExecuteChanged();
                    if (PrevPageCommand is RelayCommand pc) pc.RaiseCanExecuteChanged();
                    if (ExportCommand is RelayCommand ex) ex.RaiseCanExecuteChanged();
                    if (ViewSelectedCommand is RelayCommand vs) vs.RaiseCanExecuteChanged();
                    if (EditSelectedCommand is RelayCommand es) es.RaiseCanExecuteChanged();
                    if (AddEmployeeCommand is RelayCommand ae) ae.RaiseCanExecuteChanged();
                    if (EmployeeStatementCommand is RelayCommand esc) esc.RaiseCanExecuteChanged();
                }
                catch { }
            }
            catch (Exception ex)
            {
                try
                {
                    // A failed count or load reports the message and leaves Items as it was; the
                    // finally block still clears IsBusy.
                    System.Windows.MessageBox.Show($"تعذر تحميل الموظفين: {ex.Message}", "الموظفون", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                }
                catch { }
            }
            finally
            {
                IsBusy = false;
            }
        }

        private async Task ClearAndSearchAsync()
        {
            // Both filters and the page are reset before searching, so the reload shows the first
            // page of all employees.
            Query = string.Empty;
            SelectedStatus = "الكل";
            _pageIndex = 0;
            await SearchAsync();
        }

        private async Task PrevPageAsync()
        {
            // Repeats the command's CanExecute condition, because the method can be reached even
            // when the button state is stale.
            if (_pageIndex <= 0) return;
            _pageIndex--;
            await SearchAsync();
        }

        private async Task NextPageAsync()
        {
            // Guarded by the same test as the Next button, so the index never moves past the last
            // page that has rows.
            if (!CanNextPage) return;
            _pageIndex++;
            await SearchAsync();
        }

        private void AddEmployee()
        {
            if (!CanAdd) return;
            try
            {
                // The window is modal and owned by the main window when one exists, so it centres
                // over the app. Each of those settings is best-effort and cannot stop the dialog
                // from opening.
                var wnd = new AddEmployeeWindow();
                try { if (Application.Current != null && Application.Current.MainWindow != null) wnd.Owner = Application.Current.MainWindow; } catch { }
                try { wnd.WindowStartupLocation = WindowStartupLocation.CenterOwner; } catch { }

                var result = wnd.ShowDialog();
                // Only a true dialog result reloads the list. Cancel or close leaves the current
                // page as it is.
                if (result == true)
                {
                    // refresh list
                    try { _ = SearchAsync(); } catch { }
                }
            }
            catch (Exception ex)
            {
                try { System.Windows.MessageBox.Show($"تعذر فتح نافذة إضافة موظف: {ex.Message}", "الموظفون", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error); } catch { }
            }
        }

        private void ViewSelected()
        {
            if (SelectedItem == null) return;
            if (!CanViewSelected) return;
            try
            {
                // The add window is reused for viewing. Its data context is prepared from the
                // selected id before the window is shown.
                var wnd = new AddEmployeeWindow();
                try { if (Application.Current != null && Application.Current.MainWindow != null) wnd.Owner = Application.Current.MainWindow; } catch { }
                try { wnd.WindowStartupLocation = WindowStartupLocation.CenterOwner; } catch { }

                // Attempt to prepare the ViewModel for read-only view
                try
                {
                    if (wnd.DataContext != null)
                    {
                        // With the known view-model type, properties are set directly. Any other
                        // non-null data context is driven through dynamic binding with the same
                        // member names. Each step has its own try so one missing member does not
                        // skip the rest. A null data context opens the window unprepared.
                        if (wnd.DataContext is AddEmployeeWindowViewModel vm)
                        {
                            try { vm.EmployeeId = SelectedItem.Id; } catch { }
                            // Here the record is loaded first and the read-only flags are set
                            // after it. EditSelected sets its flags before loading.
                            try { vm.LoadForEdit(SelectedItem.Id); } catch { }
                            try { vm.IsReadOnly = true; } catch { }
                            try { vm.IsViewOnly = true; } catch { }
                        }
                        else
                        {
                            // try dynamic binding fallback
                            dynamic dyn = wnd.DataContext;
                            try { dyn.EmployeeId = SelectedItem.Id; } catch { }
                            try { dyn.LoadForEdit(SelectedItem.Id); } catch { }
                            try { dyn.IsReadOnly = true; } catch { }
                            try { dyn.IsViewOnly = true; } catch { }
                        }
                    }
                }
                catch { }

                // The dialog result is ignored, because viewing changes nothing and the list is
                // not reloaded.
                wnd.ShowDialog();
            }
            catch (Exception ex)
            {
                try { System.Windows.MessageBox.Show($"تعذر فتح عرض الموظف: {ex.Message}", "الموظفون", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error); } catch { }
            }
        }

        private void EditSelected()
        {
            if (SelectedItem == null) return;
            if (!CanEditSelected) return;
            try
            {
                var wnd = new AddEmployeeWindow();
                try { if (Application.Current != null && Application.Current.MainWindow != null) wnd.Owner = Application.Current.MainWindow; } catch { }
                try { wnd.WindowStartupLocation = WindowStartupLocation.CenterOwner; } catch { }

                // Prepare VM as editable form for selected employee
                try
                {
                    if (wnd.DataContext != null)
                    {
                        // Clears both read-only flags and then loads the selected employee, so the
                        // form opens editable with that employee's data.
                        if (wnd.DataContext is AddEmployeeWindowViewModel vm)
                        {
                            try { vm.EmployeeId = SelectedItem.Id; } catch { }
                            try { vm.IsReadOnly = false; } catch { }
                            try { vm.IsViewOnly = false; } catch { }
                            try { vm.LoadForEdit(SelectedItem.Id); } catch { }
                        }
                        else
                        {
                            dynamic dyn = wnd.DataContext;
                            try { dyn.EmployeeId = SelectedItem.Id; } catch { }
                            try { dyn.IsReadOnly = false; } catch { }
                            try { dyn.IsViewOnly = false; } catch { }
                            try { dyn.LoadForEdit(SelectedItem.Id); } catch { }
                        }
                    }
                }
                catch { }

                var result = wnd.ShowDialog();
                // A confirmed edit triggers a fire-and-forget reload. SearchAsync keeps
                // _pageIndex, so the user stays on the same page.
                if (result == true)
                {
                    try { _ = SearchAsync(); } catch { }
                }
            }
            catch (Exception ex)
            {
                try { System.Windows.MessageBox.Show($"تعذر فتح تعديل الموظف: {ex.Message}", "الموظفون", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error); } catch { }
            }
        }

        private async Task EmployeeStatementAsync()
        {
            if (IsBusy) return;

            // Captures the selection once, so changes to SelectedItem while the dialogs are open
            // do not change which employee the statement is for.
            var selectedEmployee = SelectedItem;
            if (selectedEmployee is null)
            {
                System.Windows.MessageBox.Show(
                    "فضلاً اختر موظفًا أولاً.",
                    "تنبيه",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
                return;
            }

            if (!CanEmployeeStatement)
            {
                return;
            }

            // The label shown in the period dialog is "Name (Id)", or "Employee #Id" when the name
            // is blank.
            var employeeDisplay = string.IsNullOrWhiteSpace(selectedEmployee.FullName)
                ? $"موظف #{selectedEmployee.Id}"
                : $"{selectedEmployee.FullName} ({selectedEmployee.Id})";

            var owner = System.Windows.Application.Current?.MainWindow;
            // Reuses the customer statement period dialog with an employee title. Both dates start
            // empty, so the user must pick the period.
            var periodDialog = new IxreNor.Views.Dialogs.CustomerStatementPeriodDialog(
                customerDisplayName: employeeDisplay,
                fromDate: null,
                toDate: null,
                statementTitle: "كشف حساب موظف")
            {
                Owner = owner
            };

            var ok = periodDialog.ShowDialog();
            // Both FromDate and ToDate must be set on a confirmed dialog; otherwise nothing is
            // generated.
            if (ok != true || periodDialog.FromDate is null || periodDialog.ToDate is null)
            {
                return;
            }

            // The default name pads the id to six digits and appends both dates as yyyyMMdd. Id 42
            // gives "EmployeeStatement_E000042_" followed by the two dates.
            var defaultPdfFileName =
                $"EmployeeStatement_E{selectedEmployee.Id:D6}_{periodDialog.FromDate.Value:yyyyMMdd}_{periodDialog.ToDate.Value:yyyyMMdd}.pdf";

            var dialog = new SaveFileDialog
            {
                Title = "حفظ كشف حساب الموظف",
                Filter = "PDF Files (*.pdf)|*.pdf",
                DefaultExt = ".pdf",
                AddExtension = true,
                FileName = defaultPdfFileName,
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
            };

            // The save dialog is parented to the main window when one exists, and otherwise shown
            // unowned.
            var result = owner != null ? dialog.ShowDialog(owner) : dialog.ShowDialog();
            if (result != true || string.IsNullOrWhiteSpace(dialog.FileName))
            {
                return;
            }

            // IsBusy is raised only after both dialogs are done, so it covers just the PDF
            // generation and not the time the user spends choosing.
            IsBusy = true;
            try
            {
                using var db = AppDbContextFactory.CreateDbContext();

                var statementService = new IxreNor.Services.EmployeeStatementService(db);
                var reqStmt = new IxreNor.Services.EmployeeStatementService.GenerateEmployeeStatementRequest
                {
                    EmployeeId = selectedEmployee.Id,
                    FromDate = periodDialog.FromDate.Value,
                    ToDate = periodDialog.ToDate.Value,
                    OutputFilePath = dialog.FileName,
                    Auth = _auth ?? IxreNor.Services.AuthService.GetCurrentUser() ?? IxreNor.Infrastructure.Auth.AuthContext.Current
                };

                await statementService.ExportPdfAsync(reqStmt);

                System.Windows.MessageBox.Show(
                    "تم إصدار كشف حساب الموظف بنجاح.\n\n" + dialog.FileName,
                    "نجاح",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
            }
            catch (UnauthorizedAccessException ex)
            {
                System.Windows.MessageBox.Show(
                    ex.Message,
                    "منع الوصول",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    $"تعذر إصدار كشف حساب الموظف: {ex.Message}",
                    "الموظفون",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Lets the user choose an .xlsx or .csv file and writes the rows loaded in Items, which is
        /// only the current page. It does not set IsBusy; the guards only stop it from starting
        /// while another operation runs.
        /// </summary>
        private async Task ExportAsync()
        {
            if (IsBusy) return;
            if (!CanViewTab) return;

            try
            {
                var dlg = new SaveFileDialog
                {
                    Title = "تصدير الموظفين",
                    Filter = "Excel Workbook (*.xlsx)|*.xlsx|CSV UTF-8 (*.csv)|*.csv",
                    DefaultExt = ".xlsx",
                    AddExtension = true,
                    OverwritePrompt = true,
                    FileName = $"Employees_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx"
                };

                bool? result;
                // A dialog that throws is treated like a cancel.
                try { result = dlg.ShowDialog(); } catch { result = false; }
                if (result != true) return;

                var path = dlg.FileName;
                if (string.IsNullOrWhiteSpace(path)) return;

                // The format follows the chosen file's extension. Only ".csv" (any case) writes
                // CSV; every other extension, including a typed name without .xlsx, produces an
                // Excel workbook.
                if (string.Equals(Path.GetExtension(path), ".csv", StringComparison.OrdinalIgnoreCase))
                {
                    await ExportEmployeesCsvAsync(path);
                }
                else
                {
                    ExportEmployeesExcel(path);
                }

                try { System.Windows.MessageBox.Show("تم التصدير بنجاح.", "الموظفون", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information); } catch { }
            }
            catch (Exception ex)
            {
                try { System.Windows.MessageBox.Show($"تعذر التصدير: {ex.Message}", "الموظفون", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error); } catch { }
            }
        }

        /// <summary>
        /// Quotes a field the usual CSV way: inner quotes are doubled, and the value is wrapped in
        /// quotes when it contains a comma, a quote or a line break. Example: Ali "Jr", HR becomes
        /// "Ali ""Jr"", HR". Null or empty gives an empty field.
        /// </summary>
        private static string EscapeCsv(string? s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var v = s.Replace("\"", "\"\"");
            if (v.Contains(",") || v.Contains("\"") || v.Contains("\n") || v.Contains("\r")) return "\"" + v + "\"";
            return v;
        }

        private async Task ExportEmployeesCsvAsync(string path)
        {
            var sb = new System.Text.StringBuilder();
            // Twelve header columns. Each row below must use the same order: id, name, phone, job
            // title, the four pay amounts, their total, email, hire date and status.
            sb.AppendLine("رقم الموظف,الاسم الكامل,الهاتف,المسمى الوظيفي,الراتب الأساسي,بدل السكن,بدل النقل,بدلات أخرى,إجمالي الباقة,البريد الإلكتروني,تاريخ التعيين,الحالة");

            foreach (var e in Items)
            {
                // The package total is the sum of base salary and the three allowances. For
                // example, 5000 + 1250 + 500 + 0 gives 6750.00.
                var pkg = e.BaseSalary + e.HousingAllowance + e.TransportationAllowance + e.OtherAllowances;
                sb.AppendLine(string.Join(",",
                    EscapeCsv(e.Id.ToString()),
                    EscapeCsv(e.FullName),
                    EscapeCsv(e.Phone),
                    EscapeCsv(e.JobTitle),
                    EscapeCsv(e.BaseSalary.ToString("0.00")),
                    EscapeCsv(e.HousingAllowance.ToString("0.00")),
                    EscapeCsv(e.TransportationAllowance.ToString("0.00")),
                    EscapeCsv(e.OtherAllowances.ToString("0.00")),
                    EscapeCsv(pkg.ToString("0.00")),
                    EscapeCsv(e.Email),
                    EscapeCsv(e.HireDate.ToString("yyyy-MM-dd")),
                    EscapeCsv(e.IsActive ? "نشط" : "غير نشط")));
            }

            // UTF8Encoding(true) writes a byte-order mark at the start of the file along with the
            // UTF-8 Arabic text. An existing file at the path is overwritten.
            await File.WriteAllTextAsync(path, sb.ToString(), new System.Text.UTF8Encoding(true));
        }

        private void ExportEmployeesExcel(string path)
        {
            using var wb = new XLWorkbook();
            var ws = wb.Worksheets.Add("الموظفون");
            // The sheet is laid out right-to-left to match the Arabic headers and values.
            ws.RightToLeft = true;

            var headers = new[]
            {
                "رقم الموظف","الاسم الكامل","الهاتف","المسمى الوظيفي","الراتب الأساسي","بدل السكن","بدل النقل","بدلات أخرى","إجمالي الباقة","البريد الإلكتروني","تاريخ التعيين","الحالة"
            };

            // Row 1 holds the twelve headers in the CSV's column order, styled bold, shaded and
            // centred.
            for (int i = 0; i < headers.Length; i++)
            {
                var c = ws.Cell(1, i + 1);
                c.Value = headers[i];
                c.Style.Font.Bold = true;
                c.Style.Fill.BackgroundColor = XLColor.FromHtml("#F6F6F6");
                c.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            }

            // Data starts on row 2, one row per loaded employee.
            int r = 2;
            foreach (var e in Items)
            {
                ws.Cell(r, 1).Value = e.Id;
                ws.Cell(r, 2).Value = e.FullName ?? string.Empty;
                ws.Cell(r, 3).Value = e.Phone ?? string.Empty;
                ws.Cell(r, 4).Value = e.JobTitle ?? string.Empty;
                ws.Cell(r, 5).Value = e.BaseSalary;
                ws.Cell(r, 6).Value = e.HousingAllowance;
                ws.Cell(r, 7).Value = e.TransportationAllowance;
                ws.Cell(r, 8).Value = e.OtherAllowances;
                ws.Cell(r, 9).Value = e.BaseSalary + e.HousingAllowance + e.TransportationAllowance + e.OtherAllowances;
                ws.Cell(r, 10).Value = e.Email ?? string.Empty;
                // A default (unset) hire date is written as an empty cell here, while the CSV
                // export prints it as written.
                ws.Cell(r, 11).Value = e.HireDate == default ? string.Empty : e.HireDate.ToString("yyyy-MM-dd");
                ws.Cell(r, 12).Value = e.IsActive ? "نشط" : "غير نشط";

                // Columns 5 to 9 are the four amounts and their total. They are stored as numbers
                // and displayed with thousands separators and two decimals, e.g. 6750 shows as
                // 6,750.00.
                for (int c = 5; c <= 9; c++)
                {
                    ws.Cell(r, c).Style.NumberFormat.Format = "#,##0.00";
                    ws.Cell(r, c).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                }

                r++;
            }

            // RangeUsed spans the header and data rows. It is null only for an empty sheet, and
            // the header row means that does not happen here.
            var used = ws.RangeUsed();
            if (used != null)
            {
                used.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                used.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
                used.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            }

            // Column widths are fitted after all values and formats are set, so they reflect the
            // final text. SaveAs then writes the workbook to the chosen path.
            ws.Columns().AdjustToContents();
            wb.SaveAs(path);
        }
    }
}
