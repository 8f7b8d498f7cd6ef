/*
 * Backs the users tab. It loads a filtered, paged list of users from UsersService, gates each user
 * and role action on permission flags read from the current AuthContext, and edits a per-role
 * permission matrix. InitializeAsync must run first: it takes the auth context, computes the Can*
 * flags, loads the first page and queues a background load of roles and teams, which the role and
 * team commands otherwise load on demand through EnsureRolesAndTeamsLoadedAsync. Dialogs and
 * exports go through Func hooks that the view assigns; when an export hook is unset, the file is
 * written to an Exports folder under the application base directory. Many reads of AuthContext and
 * of list rows go by reflection, so a missing member yields a default instead of an exception.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

using IxreNor.Common;

using IxreNor.Helpers.Export;
using IxreNor.Infrastructure.Auth;
using IxreNor.Services;


namespace IxreNor.ViewModels
{
    /// <summary>
    /// Commands share state through the roles/teams loading flags and SelectedRoleForPermission,
    /// whose setter reloads the permission matrix whenever the selected instance changes.
    /// </summary>
    public class UsersTabViewModel : BaseViewModel
    {
        #region Services & DI context / Auth

        /// <summary>
        /// Null until InitializeAsync or SetUserContext assigns it; while it is null, IsAdminLike
        /// and HasPerm both return false, so every Can* flag ends up false.
        /// </summary>
        private AuthContext? _auth;
        /// <summary>
        /// Both services are created with the view model rather than passed in, so each instance
        /// holds its own pair.
        /// </summary>
        private readonly UsersService _usersService = new();
        private readonly RolesService _rolesService = new();
        /// <summary>
        /// Builds a throwaway DependencyObject only to read the designer flag; every loading path
        /// checks it first so the XAML designer never calls the services.
        /// </summary>
        private static bool IsInDesignMode()
        {
            return DesignerProperties.GetIsInDesignMode(new DependencyObject());
        }


        // permission keys
        private const string P_View = "Users.View";
        /// <summary>
        /// Each key is passed to HasPerm; when it is checked against a Permissions collection, the
        /// comparison ignores case.
        /// </summary>
        private const string P_Add = "Users.Add";
        private const string P_Edit = "Users.Edit";
        private const string P_SetActive = "Users.SetActive";
        private const string P_ResetPassword = "Users.ResetPassword";
        private const string P_AssignRoles = "Users.AssignRoles";
        private const string P_AssignTeams = "Users.AssignTeams";
        private const string P_Delete = "Users.Delete";
        private const string P_Export = "Users.Export";

        // visibility flags (XAML binds)
        public bool CanView { get; private set; }
        /// <summary>
        /// Assigned only in UpdatePermissionsFromAuth; these auto-properties raise no change
        /// notification themselves, so that method raises one for each flag after assigning them.
        /// </summary>
        public bool CanAdd { get; private set; }
        public bool CanEdit { get; private set; }
        public bool CanSetActive { get; private set; }
        public bool CanResetPassword { get; private set; }
        public bool CanAssignRoles { get; private set; }
        public bool CanAssignTeams { get; private set; }
        public bool CanDelete { get; private set; }
        public bool CanExport { get; private set; }

        #endregion

        #region Filters & State

        private string? _query;
        /// <summary>
        /// Setting the query does not search; LoadAsync reads it when a search, refresh or paging
        /// command runs, and a blank or whitespace-only value is sent as no text filter.
        /// </summary>
        public string? Query
        {
            get => _query;
            set
            {
                _query = value;
                OnPropertyChanged(nameof(Query));
            }
        }

        private RoleDto? _selectedRole;
        /// <summary>
        /// LoadAsync filters by the role's Name, not its Id; a null role means no role filter.
        /// </summary>
        public RoleDto? SelectedRole
        {
            get => _selectedRole;
            set
            {
                _selectedRole = value;
                OnPropertyChanged(nameof(SelectedRole));
            }
        }

        private TeamDto? _selectedTeam;
        public TeamDto? SelectedTeam
        {
            get => _selectedTeam;
            set
            {
                _selectedTeam = value;
                OnPropertyChanged(nameof(SelectedTeam));
            }
        }

        private string _selectedStatus = "الكل";
        /// <summary>
        /// Mapped to the IsActive filter in LoadAsync: the first StatusOptions entry gives null
        /// (all users), the second gives true, and any other string gives false.
        /// </summary>
        public string SelectedStatus      // "الكل" | "مفعّل" | "معطّل"
        {
            get => _selectedStatus;
            set
            {
                _selectedStatus = value;
                OnPropertyChanged(nameof(SelectedStatus));
            }
        }

        private UserListItem? _selectedUser;
        /// <summary>
        /// Used by every row command when its parameter is not a UserListItem; with both null the
        /// command does nothing.
        /// </summary>
        public UserListItem? SelectedUser
        {
            get => _selectedUser;
            set
            {
                _selectedUser = value;
                OnPropertyChanged(nameof(SelectedUser));
            }
        }

        private int _page = 1;
        /// <summary>
        /// One-based; the setter refreshes PagerText but does not reload, so the paging and search
        /// commands call LoadAsync after changing it.
        /// </summary>
        public int Page
        {
            get => _page;
            set
            {
                _page = value;
                OnPropertyChanged(nameof(Page));
                UpdatePagerText();
            }
        }

        private int _pageSize = 20;
        /// <summary>
        /// Changing the size does not reload or recompute PagerText; the new size takes effect on
        /// the next LoadAsync and Page or Total change.
        /// </summary>
        public int PageSize
        {
            get => _pageSize;
            set
            {
                _pageSize = value;
                OnPropertyChanged(nameof(PageSize));
            }
        }

        private int _total;
        /// <summary>
        /// Total row count for the current filters as reported by the search; NextPageCommand
        /// compares against it.
        /// </summary>
        public int Total
        {
            get => _total;
            set
            {
                _total = value;
                OnPropertyChanged(nameof(Total));
                UpdatePagerText();
            }
        }

        private string _pagerText = string.Empty;
        /// <summary>
        /// Read-only for the view; only UpdatePagerText writes it.
        /// </summary>
        public string PagerText
        {
            get => _pagerText;
            private set
            {
                _pagerText = value;
                OnPropertyChanged(nameof(PagerText));
            }
        }

        private void UpdatePagerText()
        {
            // Example: Page 3, PageSize 20, Total 45 gives from 41 and to Math.Min(60, 45) = 45,
            // shown as 41-45 of 45. With Total 0, from is 1 and to is 0, which is why the
            // no-results text replaces the range.
            int from = (Page - 1) * PageSize + 1;
            int to = Math.Min(Page * PageSize, Total);
            if (Total == 0)
            {
                PagerText = "لا توجد نتائج";
                return;
            }
            PagerText = $"إظهار {from}-{to} من {Total}";
        }

        #endregion

        #region Commands

        /// <summary>
        /// All commands are created once in the constructor and never replaced.
        /// </summary>
        public ICommand SearchCommand { get; }          // تطبيق الفلاتر
        public ICommand ClearFiltersCommand { get; }    // إلغاء
        public ICommand RefreshCommand { get; }         // تحديث
        public ICommand NextPageCommand { get; }
        public ICommand PrevPageCommand { get; }

        public ICommand AddUserCommand { get; }
        public ICommand EditUserCommand { get; }
        public ICommand ToggleActiveCommand { get; }
        public ICommand ResetPasswordCommand { get; }
        public ICommand AssignRolesCommand { get; }
        public ICommand AssignTeamsCommand { get; }

        public ICommand ExportExcelCommand { get; }
        public ICommand ExportPdfCommand { get; }

        #endregion

        #region Roles ضمن تبويب المستخدمون

        /// <summary>
        /// The role whose permissions the matrix shows; separate from SelectedRole, which only
        /// filters the user list.
        /// </summary>
        private RoleDto? _selectedRoleForPermission;

        /// <summary>
        /// _rolesAndTeamsLoaded becomes true only at the end of ReloadRolesAndTeamsAsync; role
        /// commands reset it to false to force the next load. _rolesAndTeamsLoading stops a second
        /// load from starting while one is running.
        /// </summary>
        private bool _rolesAndTeamsLoaded;
        private bool _rolesAndTeamsLoading;

        public RoleDto? SelectedRoleForPermission
        {
            get => _selectedRoleForPermission;
            set
            {
                // ReferenceEquals rather than Id equality, so a new RoleDto with the same Id (as
                // produced by a reload) still counts as a change and reloads the matrix;
                // EditRoleCommand depends on this.
                if (!ReferenceEquals(_selectedRoleForPermission, value))
                {
                    _selectedRoleForPermission = value;
                    OnPropertyChanged(nameof(SelectedRoleForPermission));
                    // Requery first so SaveRolePermissionsCommand, which needs a selected role,
                    // updates at once; the matrix load that follows is not awaited, and it catches
                    // its own errors and drops its result if the selection changes meanwhile.
                    System.Windows.Input.CommandManager.InvalidateRequerySuggested();

                    // عند اختيار دور جديد حمّل مصفوفة الصلاحيات الخاصة به
                    _ = LoadPermissionsMatrixForSelectedRoleAsync();
                }
            }
        }

        /// <summary>
        /// Role management commands; each permission check, where there is one, happens inside the
        /// handler rather than in CanExecute.
        /// </summary>
        public ICommand AddRoleCommand { get; }
        public ICommand EditRoleCommand { get; }
        public ICommand DeleteRoleCommand { get; }
        public ICommand SaveRolePermissionsCommand { get; }
        public ICommand SelectAllPermissionsCommand { get; }
        public ICommand ClearPermissionsSelectionCommand { get; }

        // افتح حوار الدور من تبويب المستخدمون
        public Func<int?, Task<bool?>>? OpenRoleDialogRequested { get; set; }


        /// <summary>
        /// Set by the view. Each dialog hook returns true when something changed, which makes the
        /// caller reload; an unset hook makes the command behave as if the dialog was cancelled.
        /// </summary>
        public Func<Task<bool?>>? OpenAddUserDialogRequested { get; set; }

        /// <summary>
        /// Receives the user's Id; a true result reloads the current page.
        /// </summary>
        public Func<int, Task<bool?>>? OpenAssignRolesDialogRequested { get; set; }
        public Func<int, Task<bool?>>? OpenAssignTeamsDialogRequested { get; set; }


        // ======= Dialog Openers (يطلبها تبويب المستخدمين) =======
        public Func<int, Task<bool?>>? OpenEditUserDialogRequested { get; set; }
        /// <summary>
        /// When set, an export hook replaces the built-in file export completely and receives the
        /// rows built from the visible page.
        /// </summary>
        public Func<IEnumerable<ExportUserRow>, Task<bool?>>? ExportExcelRequested { get; set; }
        public Func<IEnumerable<ExportUserRow>, Task<bool?>>? ExportPdfRequested { get; set; }


        // مصدر أسماء الأدوار لقوائم الفلاتر
        public ObservableCollection<RoleDto> Roles { get; } = new();
        /// <summary>
        /// Filled only by ReloadRolesAndTeamsAsync; Roles also supplies the choices for
        /// SelectedRoleForPermission.
        /// </summary>
        public ObservableCollection<TeamDto> Teams { get; } = new();

        // مصفوفة الصلاحيات (مثل صفحة الصلاحيات)
        public PermissionsPageVM PermissionsPageVM { get; }

        /// <summary>
        /// One row per built-in catalog permission; the view toggles IsGranted, and only Key of the
        /// granted rows is sent on save.
        /// </summary>
        public class PermissionMatrixItem : BaseViewModel
        {
            public int Id { get; init; }

            private bool _isGranted;
            public bool IsGranted
            {
                get => _isGranted;
                set
                {
                    _isGranted = value;
                    OnPropertyChanged(nameof(IsGranted));
                }
            }

            public string Key { get; init; } = string.Empty;
            public string DisplayName { get; init; } = string.Empty;
            public string Category { get; init; } = string.Empty;
            public string Action { get; init; } = string.Empty;
        }


        #endregion

        #region Lists

        /// <summary>
        /// These literals must match exactly the strings compared in LoadAsync and ClearFilters, or
        /// the status filter falls through to the inactive case.
        /// </summary>
        public ObservableCollection<string> StatusOptions { get; } = new(new[] { "الكل", "مفعّل", "معطّل" });
        /// <summary>
        /// Holds only the current page, so both exports cover just the visible rows.
        /// </summary>
        public ObservableCollection<UserListItem> Items { get; } = new();
        /// <summary>
        /// Cleared and rebuilt on each matrix load; SelectAll/Clear commands are enabled only while
        /// it has rows.
        /// </summary>
        public ObservableCollection<PermissionMatrixItem> PermissionsForSelectedRole { get; } = new();

        #endregion

        #region Ctor

        /// <summary>
        /// Only wires commands and creates the permissions page view model; no data is loaded until
        /// InitializeAsync runs.
        /// </summary>
        public UsersTabViewModel()
        {
            PermissionsPageVM = new PermissionsPageVM();
            // الأوامر
            SearchCommand = new RelayCommand(async _ => { Page = 1; await LoadAsync(); });
            // ClearFilters also resets Page to 1, so the reload starts at the first page.
            ClearFiltersCommand = new RelayCommand(async _ => { ClearFilters(); await LoadAsync(); });
            RefreshCommand = new RelayCommand(async _ => await LoadAsync());
            // More rows exist only while Page * PageSize < Total; for example Page 2, size 20,
            // Total 40 gives 40 < 40, so the page stays put.
            NextPageCommand = new RelayCommand(async _ => { if (Page * PageSize < Total) { Page++; await LoadAsync(); } });
            PrevPageCommand = new RelayCommand(async _ => { if (Page > 1) { Page--; await LoadAsync(); } });

            // CanExecute is always true here; AddUserAsync checks CanAdd itself and shows the
            // no-permission message instead.
            AddUserCommand = new RelayCommand(async _ => await AddUserAsync(), _ => true);
            // CanExecute follows the permission flags, which only change after
            // UpdatePermissionsFromAuth requeries; each handler checks its flag again.
            EditUserCommand = new RelayCommand(EditUser, _ => CanEdit);
            ToggleActiveCommand = new RelayCommand(ToggleActive, _ => CanSetActive);
            ResetPasswordCommand = new RelayCommand(ResetPassword, _ => CanResetPassword);
            AssignRolesCommand = new RelayCommand(async p => await AssignRolesAsync(p), _ => CanAssignRoles);
            AssignTeamsCommand = new RelayCommand(async p => await AssignTeamsAsync(p), _ => CanAssignTeams);

            // Export is enabled only with the permission, no export running and at least one
            // visible row; IsExporting and LoadAsync both requery so this stays current.
            ExportExcelCommand = new RelayCommand(async _ => await DoExportExcelAsync(), _ => CanExport && !IsExporting && Items.Any());
            ExportPdfCommand = new RelayCommand(async _ => await DoExportPdfAsync(), _ => CanExport && !IsExporting && Items.Any());

            AddRoleCommand = new RelayCommand(
            async _ =>
            {
                // Passing true seeds built-in roles, but only when this is the first load, since a
                // finished load makes the call return at once.
                await EnsureRolesAndTeamsLoadedAsync(true);

                // A missing hook yields false, so nothing is reloaded.
                var result = await (OpenRoleDialogRequested?.Invoke(null)
                              ?? Task.FromResult<bool?>(false));
                if (result == true)
                {
                    // Forces a reload now that a role may have been added; false skips seeding,
                    // which already ran.
                    _rolesAndTeamsLoaded = false;
                    await EnsureRolesAndTeamsLoadedAsync(false);

                    // Selects the first role only when none is selected, which through the setter
                    // also loads its matrix.
                    if (SelectedRoleForPermission == null && Roles.Count > 0)
                        SelectedRoleForPermission = Roles.First();
                }
            },
                _ => true);

            EditRoleCommand = new RelayCommand(
            async role =>
            {
                await EnsureRolesAndTeamsLoadedAsync(true);

                // A RoleDto passed as parameter takes priority over the current selection; with
                // neither, the command does nothing.
                int? roleId = (role as RoleDto)?.Id ?? SelectedRoleForPermission?.Id;
                if (roleId == null) return;
                var result = await (OpenRoleDialogRequested?.Invoke(roleId)
                              ?? Task.FromResult<bool?>(false));

                if (result == true)
                {
                    _rolesAndTeamsLoaded = false;
                    await EnsureRolesAndTeamsLoadedAsync(false);

                    // Looked up by Id because the reload created new RoleDto instances; assigning
                    // the new instance passes the setter's ReferenceEquals check and reloads the
                    // matrix.
                    var updated = Roles.FirstOrDefault(x => x.Id == roleId.Value);
                    if (updated != null)
                        SelectedRoleForPermission = updated; // Setter سيعيد تحميل المصفوفة
                }
            },
                _ => true);

            // CanExecute is always true; DeleteRole checks CanDelete and asks for confirmation
            // itself.
            DeleteRoleCommand = new RelayCommand(DeleteRole, _ => true);

            // Enabled only while a role is selected; the selection setter requeries so this
            // updates.
            SaveRolePermissionsCommand = new RelayCommand(
                async _ => await SaveRolePermissionsAsync(),
                _ => SelectedRoleForPermission != null);

            // Select-all and clear only change IsGranted locally; nothing is stored until
            // SaveRolePermissionsCommand runs.
            SelectAllPermissionsCommand = new RelayCommand(
                _ => SetAllPermissions(true),
                _ => PermissionsForSelectedRole.Any());

            ClearPermissionsSelectionCommand = new RelayCommand(
                _ => SetAllPermissions(false),
                _ => PermissionsForSelectedRole.Any());
        }
        #endregion

        #region Initialization

        /// <summary>
        /// Call once the view is ready. Order matters: the permission flags must exist before
        /// LoadAsync, which returns early without CanView.
        /// </summary>
        public async Task InitializeAsync()
        {
            if (IsInDesignMode())
                return;

            // Replaces any context given earlier through SetUserContext with the service's current
            // user.
            _auth = AuthService.GetCurrentUser();
            UpdatePermissionsFromAuth();   // ✅ هنا نحسب الصلاحيات

            // Without view permission no data is loaded and the background warm-up is not queued.
            if (!CanView) return;

            // Starts with an empty matrix; it fills only once a role is selected.
            PermissionsForSelectedRole.Clear();

            await LoadAsync();
            // Queued after the first page so loading roles and teams does not delay the user list.
            QueueSecondaryWarmup();
        }
        /// <summary>
        /// Public reload that ignores the loaded and loading flags. It remembers the selected
        /// filter role and team by Id and selects the matching new items afterwards, or null when
        /// they are gone.
        /// </summary>
        public async Task ReloadRolesAndTeamsAsync()
        {
            var prevRoleId = SelectedRole?.Id;
            var prevTeamId = SelectedTeam?.Id;

            // Both lists are cleared before their awaits, so bound lists are briefly empty while
            // data is fetched.
            Roles.Clear();
            var roles = await _rolesService.GetAllAsync();
            foreach (var r in roles)
                Roles.Add(new RoleDto(r.Id, r.Name, r.Description, r.IsActive, r.IsBuiltin));

            // Assigning null here clears the role filter when the previous role no longer exists.
            SelectedRole = Roles.FirstOrDefault(r => r.Id == prevRoleId);

            Teams.Clear();
            var teams = await _usersService.GetAllTeamsAsync();
            foreach (var t in teams)
                Teams.Add(t);

            SelectedTeam = Teams.FirstOrDefault(t => t.Id == prevTeamId);

            // Set only after both lists loaded; if either call throws, the flag stays false and a
            // later call tries again.
            _rolesAndTeamsLoaded = true;
        }

        /// <summary>
        /// Returns immediately when data is already loaded or a load is running; in the second case
        /// the caller continues without waiting for the data. Seeding runs before the reload only
        /// when includeBuiltinSeed is true.
        /// </summary>
        private async Task EnsureRolesAndTeamsLoadedAsync(bool includeBuiltinSeed)
        {
            if (IsInDesignMode()) return;
            if (_rolesAndTeamsLoaded || _rolesAndTeamsLoading) return;

            _rolesAndTeamsLoading = true;

            try
            {
                if (includeBuiltinSeed)
                    await _rolesService.EnsureBuiltinSeedAsync();

                await ReloadRolesAndTeamsAsync();
            }
            finally
            {
                // The finally clears the in-progress flag even after a failure, so a later call
                // can retry.
                _rolesAndTeamsLoading = false;
            }
        }
        /// <summary>
        /// Stops a second warm-up from being queued while one is pending; cleared when it finishes.
        /// </summary>
        private bool _secondaryWarmupQueued;

        private void QueueSecondaryWarmup()
        {
            if (IsInDesignMode()) return;
            // Skips queuing when data is already loaded or being loaded by a command.
            if (_secondaryWarmupQueued || _rolesAndTeamsLoaded || _rolesAndTeamsLoading) return;

            _secondaryWarmupQueued = true;
            // Not awaited, so InitializeAsync returns without waiting for roles and teams.
            _ = WarmupSecondaryDataAsync();
        }

        /// <summary>
        /// Failures are swallowed because the commands that need roles and teams load them again on
        /// demand.
        /// </summary>
        private async Task WarmupSecondaryDataAsync()
        {
            try
            {
                await EnsureRolesAndTeamsLoadedAsync(includeBuiltinSeed: true);
            }
            catch
            {
                // تجاهل: هذه بيانات ثانوية تُحمّل لاحقًا عند الحاجة
            }
            finally
            {
                _secondaryWarmupQueued = false;
            }
        }

        

        #endregion

        #region Public Hooks (Context & Perms)

        /// <summary>
        /// Replaces the auth context and recomputes the Can* flags; it does not reload the list, so
        /// a caller that gains view permission must load data separately.
        /// </summary>
        public void SetUserContext(AuthContext ctx)
        {
            _auth = ctx;
            UpdatePermissionsFromAuth();   // ✅ هنا نحسب الصلاحيات
        }

        /// <summary>
        /// Alias for SetUserContext.
        /// </summary>
        public void SetAuthContext(AuthContext ctx) => SetUserContext(ctx);

        /// <summary>
        /// Recomputes the flags from the current _auth, for example after its permissions change.
        /// </summary>
        public void RefreshPermissions() => UpdatePermissionsFromAuth();

        #endregion

        #region Data Load

        /// <summary>
        /// Each setter raises its own change notification, and the Page setter refreshes PagerText.
        /// </summary>
        private void ClearFilters()
        {
            Query = string.Empty;
            SelectedRole = null;
            SelectedTeam = null;
            SelectedStatus = "الكل";
            Page = 1;
        }

        /// <summary>
        /// Builds a filter from the current fields, fetches one page and replaces Items. Returns
        /// early in design mode or without CanView.
        /// </summary>
        private async Task LoadAsync()
        {
            if (IsInDesignMode()) return;
            if (!CanView) return;

            // Blank queries become null; the status literal decides IsActive as described on
            // SelectedStatus.
            var filters = new UserSearchFilter
            {
                Query = string.IsNullOrWhiteSpace(Query) ? null : Query,
                RoleName = SelectedRole?.Name,
                TeamId = SelectedTeam?.Id,
                IsActive = SelectedStatus == "الكل" ? (bool?)null : SelectedStatus == "مفعّل"
            };

            // The requested page can lie past the end when filters narrowed the results;
            // SearchCommand avoids this by resetting Page to 1 first.
            var page = await _usersService.SearchAsync(filters, Page, PageSize);

            // Items is cleared and refilled rather than replaced, so bindings to the collection
            // stay attached.
            Items.Clear();
            foreach (var it in page.Items)
            {
                // قبل العرض في الجدول نوحّد LastLoginAt إلى UTC
                NormalizeLastLoginForKsa(it);
                // Each row's LastLoginAt has already been converted to UTC in place before it is
                // added.
                Items.Add(it);
            }

            // The Total setter already refreshes PagerText; the explicit call after it does so
            // again.
            Total = page.Total;
            UpdatePagerText();
            // Requery so the export commands, which depend on Items.Any(), reflect the new page.
            CommandManager.InvalidateRequerySuggested();
        }

        #endregion
        /// <summary>
        /// _addingUserNow guards against a second run while the add dialog is still open, and the
        /// finally resets it even if the dialog throws.
        /// </summary>
        private async Task AddUserAsync()
        {

            if (!CanAdd) { ShowNoPerm(); return; }

            if (_addingUserNow) return;      // حماية من النقر المزدوج
            _addingUserNow = true;

            try
            {
                // With no hook the result is false, so nothing happens.
                bool? result = (OpenAddUserDialogRequested is not null)
                                ? await OpenAddUserDialogRequested()
                                : false;

                if (result == true)
                    await LoadAsync();
            }
            finally
            {
                _addingUserNow = false;
            }
        }
        /// <summary>
        /// Async void handler, so dialog and reload errors are caught here and shown in a message
        /// box.
        /// </summary>
        private async void EditUser(object? param)
        {
            if (!CanEdit)
            {
                ShowNoPerm();
                return;
            }

            // A row passed by the command wins over SelectedUser.
            var row = param as UserListItem ?? SelectedUser;
            if (row == null) return;

            // إن لم يُربط مُعيد فتح النافذة بعد، أظهر رسالة توضيحية
            if (OpenEditUserDialogRequested is null)
            {
                // Shown when the view has not assigned an edit hook, including the user's Id.
                System.Windows.MessageBox.Show(
                    $"شاشة تحرير المستخدم غير موصولة بعد. (UserId={row.Id})",
                    "المستخدمون",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            try
            {
                bool? result = await OpenEditUserDialogRequested(row.Id);
                if (result == true)
                    await LoadAsync();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("حدث خطأ: " + ex.Message, "المستخدمون",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Requests the opposite of the row's current IsActive and reloads on success so the list
        /// shows the stored state.
        /// </summary>
        private async void ToggleActive(object? param)
        {
            if (!CanSetActive) { ShowNoPerm(); return; }

            var row = param as UserListItem ?? SelectedUser;
            if (row == null) return;

            try
            {
                var res = await _usersService.SetActiveAsync(row.Id, !row.IsActive);
                // A failed result shows the service message, or a default text, and leaves the
                // list unchanged.
                if (!res.Succeeded)
                {
                    System.Windows.MessageBox.Show(res.Message ?? "تعذّر تغيير الحالة.", "المستخدمون",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                await LoadAsync();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("حدث خطأ: " + ex.Message, "المستخدمون",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Generates a new random password, sends it with the acting admin's Id, and on success
        /// shows the new password in the result message.
        /// </summary>
        private async void ResetPassword(object? param)
        {
            if (!CanResetPassword) { ShowNoPerm(); return; }

            var row = param as UserListItem ?? SelectedUser;
            if (row == null) return;

            try
            {
                // Identify the current user id to pass as the "actor" (admin performing the operation).
                int actorUserId = await IxreNor.Services.AuthService.GetEffectiveActorUserIdForAdminOpsAsync();
                // A non-positive actor Id is treated as lacking permission.
                if (actorUserId <= 0)
                {
                    ShowNoPerm();
                    return;
                }

                // The "N" format gives 32 hexadecimal digits without hyphens.
                var newPassword = Guid.NewGuid().ToString("N");
                var res = await _usersService.ResetPasswordByAdminAsync(actorUserId, row.Id, newPassword);
                if (!res.Succeeded)
                {
                    System.Windows.MessageBox.Show(res.Message ?? "تعذّرت العملية.", "المستخدمون",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else
                {
                    System.Windows.MessageBox.Show("تمت إعادة تعيين كلمة المرور بنجاح.\nكلمة المرور الجديدة: " + newPassword, "المستخدمون",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("حدث خطأ: " + ex.Message, "المستخدمون",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Loads roles before opening the assign-roles dialog and reloads the page only when the
        /// dialog reports true.
        /// </summary>
        private async Task AssignRolesAsync(object? param)
        {
            if (!CanAssignRoles)
            {
                ShowNoPerm();
                return;
            }

            var row = param as UserListItem ?? SelectedUser;
            if (row == null) return;

            // Makes sure Roles is filled before the dialog opens; if a load is already running,
            // this returns without waiting for it.
            await EnsureRolesAndTeamsLoadedAsync(true);

            var result = await (OpenAssignRolesDialogRequested?.Invoke(row.Id)
                          ?? Task.FromResult<bool?>(false));
            if (result == true)
            {
                await LoadAsync();
            }
        }

        /// <summary>
        /// Same flow as AssignRolesAsync, using the teams hook and permission.
        /// </summary>
        private async Task AssignTeamsAsync(object? param)
        {
            if (!CanAssignTeams) { ShowNoPerm(); return; }

            var row = param as UserListItem ?? SelectedUser;
            if (row == null) return;
            await EnsureRolesAndTeamsLoadedAsync(true);

            var result = await (OpenAssignTeamsDialogRequested?.Invoke(row.Id)
                          ?? Task.FromResult<bool?>(false));

            if (result == true)
                await LoadAsync();
        }


        /// <summary>
        /// Shared no-permission message used by every action that fails its permission check.
        /// </summary>
        private static void ShowNoPerm()
        {
            System.Windows.MessageBox.Show("ليس لديك الصلاحية لإتمام هذه العملية.", "صلاحيات غير كافية",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }


        /// <summary>
        /// Builds export rows from the visible page. LastLoginAt is read by reflection and may be a
        /// DateTime, DateTimeOffset or parseable string; it is treated as UTC and shifted three
        /// hours, so a UTC time of 21:30 is shown as 00:30 on the next day.
        /// </summary>
        private IEnumerable<ExportUserRow> BuildCurrentPageExportRows()
        {
            var list = new List<ExportUserRow>();
            foreach (var u in Items)
            {
                string lastKsa = "";
                try
                {
                    // الحقل في DB هو UTC، لذلك عند التصدير نحوله إلى KSA (+3)
                    DateTime? utc = null;

                    // Looked up by reflection so rows without the property simply export an empty
                    // date.
                    var pi = u.GetType().GetProperty("LastLoginAt",
                                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

                    if (pi != null)
                    {
                        var raw = pi.GetValue(u);

                        // A DateTime that is not marked UTC is relabelled as UTC without moving
                        // its clock value.
                        if (raw is DateTime dt)
                        {
                            // إن لم يكن UTC نعتبره UTC
                            utc = dt.Kind == DateTimeKind.Utc
                                      ? dt
                                      : DateTime.SpecifyKind(dt, DateTimeKind.Utc);
                        }
                        else if (raw is DateTimeOffset dto)
                        {
                            utc = dto.UtcDateTime;
                        }
                        else if (raw is string s && DateTimeOffset.TryParse(s, out var parsedOffset))
                        {
                            utc = parsedOffset.UtcDateTime;
                        }
                    }

                    // No usable value leaves the date cell empty.
                    if (utc.HasValue)
                    {
                        // A fixed three-hour offset, with no daylight-saving rule applied.
                        var ksa = utc.Value.AddHours(3);
                        // Formatted with the ar-SA culture, whose default calendar is used for the
                        // year, month and day digits.
                        lastKsa = ksa.ToString("yyyy/MM/dd HH:mm", new System.Globalization.CultureInfo("ar-SA"));
                    }
                }
                catch { /* تجاهل: مجرد تهيئة عرض */ }

                // Missing properties become empty strings, and a missing or unreadable IsActive
                // exports as the inactive text.
                list.Add(new ExportUserRow
                {
                    Username = SafeString(u, "Username"),
                    FullName = SafeString(u, "FullName"),
                    RolesCsv = SafeString(u, "RolesCsv"),
                    LastLoginAtKsa = lastKsa,   // القيمة المعروضة/المُصدّرة KSA
                    IsActiveText = SafeBool(u, "IsActive") ? "مفعّل" : "معطّل"
                });
            }
            // A materialized list, so the hook can enumerate it more than once.
            return list;
        }


        // أدوات قراءة خصائص بالاسم إن كان لديك DTO مختلف
        private static string SafeString(object obj, string prop)
        {
            // Returns the property's ToString(), or an empty string when the property is missing,
            // null or throws.
            try
            {
                var pi = obj.GetType().GetProperty(prop, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                var v = pi?.GetValue(obj);
                return v?.ToString() ?? "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Accepts a bool or a string that bool.TryParse understands; anything else, including a
        /// missing property, returns false.
        /// </summary>
        private static bool SafeBool(object obj, string prop)
        {
            try
            {
                var pi = obj.GetType().GetProperty(prop, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                var v = pi?.GetValue(obj);
                if (v is bool b) return b;
                if (v is string s && bool.TryParse(s, out var parsedBool)) return parsedBool;
                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// With ExportExcelRequested set, the rows go to the view's callback; otherwise the helper
        /// writes the file itself and its path is shown.
        /// </summary>
        private async Task DoExportExcelAsync()
        {
            if (!CanExport) { ShowNoPerm(); return; }
            if (!Items.Any())
            {
                MessageBox.Show("لا توجد بيانات ظاهرة للتصدير.", "تصدير", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Built before the branch but used only by the hook path; the built-in export passes
            // the raw Items instead.
            var rows = BuildCurrentPageExportRows();
            if (ExportExcelRequested != null)
            {
                // While true, both export commands are disabled through the setter's requery; the
                // finally resets it even if the callback throws.
                IsExporting = true;
                try
                {
                    // The view's callback picks the file and reports success or failure itself.
                    await (ExportExcelRequested(rows) ?? Task.FromResult<bool?>(false));
                }
                finally { IsExporting = false; }
                // Returns so the built-in export never runs after the hook.
                return;
            }

            IsExporting = true;
            try
            {
                var exportedBy = GetExportedByDisplayName();
                // An Exports folder next to the application; CreateDirectory does nothing when it
                // already exists.
                var outputDir = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory ?? "", "Exports");
                System.IO.Directory.CreateDirectory(outputDir);

                // Items are passed as plain objects, and the helper returns the path of the file
                // it wrote, which is shown to the user.
                var path = await ExportExcelHelper.ExportUsersAsync(
                    items: Items.Cast<object>().ToList(),
                    outputFolder: outputDir,
                    exportedByUserDisplayName: exportedBy,
                    utcNow: DateTime.UtcNow,
                    fileBaseName: "Users"
                );

                MessageBox.Show($"تم تصدير Excel بنجاح:\n{path}", "تصدير", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Any export error is shown instead of being rethrown, and IsExporting is still
                // reset by the finally.
                MessageBox.Show($"تعذّر تصدير Excel: {ex.Message}", "تصدير", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { IsExporting = false; }
        }

        /// <summary>
        /// Mirrors DoExportExcelAsync for PDF, adding an optional font file for the built-in path.
        /// </summary>
        private async Task DoExportPdfAsync()
        {
            if (!CanExport) { ShowNoPerm(); return; }
            if (!Items.Any())
            {
                MessageBox.Show("لا توجد بيانات ظاهرة للتصدير.", "تصدير", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var rows = BuildCurrentPageExportRows();

            if (ExportPdfRequested != null)
            {
                IsExporting = true;
                try
                {
                    // The view's callback picks the file and reports success or failure itself.
                    await (ExportPdfRequested(rows) ?? Task.FromResult<bool?>(false));
                }
                finally { IsExporting = false; }
                return;
            }

            IsExporting = true;
            try
            {
                var exportedBy = GetExportedByDisplayName();
                var outputDir = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory ?? "", "Exports");
                System.IO.Directory.CreateDirectory(outputDir);

                // Null when no bundled font file is found; the helper receives it as is.
                var fontPath = TryGetArabicFontIfAny();

                // Arguments are positional, so their order must match the helper's parameter list
                // exactly.
                var path = await ExportPdfHelper.ExportUsersAsync(
                    Items.ToList(),
                    outputDir,
                    exportedBy,
                    DateTime.UtcNow,
                    null,
                    null,
                    fontPath,
                    "Users",
                    null,
                    "تقرير المستخدمين",
                    null);

                MessageBox.Show($"تم تصدير PDF بنجاح:\n{path}", "تصدير", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"تعذّر تصدير PDF: {ex.Message}", "تصدير", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { IsExporting = false; }
        }

        // ====== Helpers ======
        private bool _isExporting;
        /// <summary>
        /// Double-click guard read and set only by AddUserAsync.
        /// </summary>
        private bool _addingUserNow;
        /// <summary>
        /// Exposed so the view can show progress; the private setter is the only way export state
        /// changes.
        /// </summary>
        public bool IsExporting
        {
            get => _isExporting;
            private set
            {
                // Changes only on a real transition, so repeated assignments raise no extra
                // notification or requery.
                if (_isExporting != value)
                {
                    _isExporting = value;
                    OnPropertyChanged(nameof(IsExporting));
                    System.Windows.Input.CommandManager.InvalidateRequerySuggested();
                }
            }
        }


        /// <summary>
        /// Tries, in order, the nested User's FullName, the context's FullName, the nested User's
        /// Username and the context's Username, and falls back to a generic label when all are
        /// empty or reflection throws.
        /// </summary>
        private string GetExportedByDisplayName()
        {
            try
            {
                if (_auth == null) return "مستخدم";
                var userProp = _auth.GetType().GetProperty("User")?.GetValue(_auth);
                string? full = userProp?.GetType().GetProperty("FullName")?.GetValue(userProp) as string
                              ?? _auth.GetType().GetProperty("FullName")?.GetValue(_auth) as string;
                if (!string.IsNullOrWhiteSpace(full)) return full!;
                string? un = userProp?.GetType().GetProperty("Username")?.GetValue(userProp) as string
                             ?? _auth.GetType().GetProperty("Username")?.GetValue(_auth) as string;
                return string.IsNullOrWhiteSpace(un) ? "مستخدم" : un!;
            }
            catch { return "مستخدم"; }
        }

        /// <summary>
        /// Returns the first file from the fixed candidate list that exists under Assets/Fonts, or
        /// null when the folder or every file is missing.
        /// </summary>
        private string? TryGetArabicFontIfAny()
        {
            try
            {
                var baseDir = AppDomain.CurrentDomain.BaseDirectory ?? "";
                var dir = System.IO.Path.Combine(baseDir, "Assets", "Fonts");
                if (!System.IO.Directory.Exists(dir)) return null;
                var candidates = new[] { "Cairo-Regular.ttf", "Cairo-Bold.ttf", "NotoSansArabic-Regular.ttf", "NotoSansArabic-Bold.ttf" };
                foreach (var f in candidates)
                {
                    var full = System.IO.Path.Combine(dir, f);
                    if (System.IO.File.Exists(full)) return full;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Prefers the role's Description for display and falls back to its Name, or an empty
        /// string.
        /// </summary>
        private static string GetRoleUiName(RoleDto r)
        {
            if (!string.IsNullOrWhiteSpace(r.Description))
                return r.Description!;
            return r.Name ?? string.Empty;
        }

        /// <summary>
        /// Async void handler: checks CanDelete, loads roles, confirms with the user, deletes, then
        /// reloads roles and clears the matrix when the deleted role was selected.
        /// </summary>
        private async void DeleteRole(object? role)
        {
            if (!CanDelete) { ShowNoPerm(); return; }

            await EnsureRolesAndTeamsLoadedAsync(true);

            // A RoleDto passed by the command wins over the role selected for the matrix.
            var r = (role as RoleDto) ?? SelectedRoleForPermission;
            if (r == null) return;

            string roleName = GetRoleUiName(r);
            var confirm = MessageBox.Show(
                $"هل تريد حذف الدور \"{roleName}\" ؟",
                "حذف دور",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            // Any answer other than Yes, including closing the box, cancels.
            if (confirm != MessageBoxResult.Yes) return;

            // The service returns a success flag and an optional message; on failure the message,
            // or a default text, is shown.
            var (ok, message) = await _rolesService.DeleteAsync(r.Id);
            if (!ok)
            {
                MessageBox.Show(message ?? "تعذّر حذف الدور.", "الأدوار",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Forces Roles to reload without the deleted role; seeding is skipped.
            _rolesAndTeamsLoaded = false;
            await EnsureRolesAndTeamsLoadedAsync(false);

            // The selection is cleared only when it was the deleted role; the setter already
            // clears the matrix for null, and the explicit Clear does the same.
            if (SelectedRoleForPermission != null && SelectedRoleForPermission.Id == r.Id)
            {
                SelectedRoleForPermission = null;
                PermissionsForSelectedRole.Clear();
                CommandManager.InvalidateRequerySuggested();
            }

            MessageBox.Show("تم حذف الدور بنجاح.", "الأدوار", MessageBoxButton.OK, MessageBoxImage.Information);
        }


        /// <summary>
        /// Saves the checked keys of the matrix for the selected role, then rebuilds the matrix
        /// from the stored grants so the view shows what was actually saved.
        /// </summary>
        private async Task SaveRolePermissionsAsync()
        {
            await EnsureRolesAndTeamsLoadedAsync(true);

            if (SelectedRoleForPermission == null)
            {
                System.Windows.MessageBox.Show("الرجاء اختيار دور أولًا.", "الأدوار والصلاحيات",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            try
            {
                var roleId = SelectedRoleForPermission.Id;
                // Only granted rows count, and keys differing only in case are sent once.
                var granted = PermissionsForSelectedRole
                    .Where(p => p.IsGranted)
                    .Select(p => p.Key)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // Falls back to 0 as the actor Id when no context is set.
                int actorUserId = _auth?.UserId ?? 0;
                var res = await _rolesService.SaveRolePermissionsAsync(roleId, granted, actorUserId);
                // Item1 is the success flag and Item2 the optional message; the message also
                // replaces the default success text.
                if (!res.Item1)
                {
                    System.Windows.MessageBox.Show(res.Item2 ?? "تعذر حفظ الصلاحيات.", "الأدوار والصلاحيات",
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    return;
                }

                await LoadPermissionsMatrixForSelectedRoleAsync();

                System.Windows.MessageBox.Show(res.Item2 ?? "تم حفظ الصلاحيات بنجاح.", "الأدوار والصلاحيات",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("خطأ أثناء الحفظ: " + ex.Message, "الأدوار والصلاحيات",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Changes IsGranted on every row; each setter notifies its own checkbox.
        /// </summary>
        private void SetAllPermissions(bool value)
        {
            foreach (var p in PermissionsForSelectedRole)
                p.IsGranted = value;
        }

        // دالة تحميل مصفوفة الصلاحيات للدور المحدد
        private async Task LoadPermissionsMatrixForSelectedRoleAsync()
        {
            // Captures the selection once, so the stale-result check below can compare instances.
            if (IsInDesignMode()) return;
            try
            {
                var role = SelectedRoleForPermission;
                if (role == null)
                {
                    PermissionsForSelectedRole.Clear();
                    CommandManager.InvalidateRequerySuggested();
                    return;
                }

                // Roles are loaded first, but the matrix itself depends only on the catalog and
                // the granted keys.
                await EnsureRolesAndTeamsLoadedAsync(true);

                var granted = await _rolesService.GetGrantedPermissionKeysAsync(role.Id);
                // Drops the result when the selection changed during the await; for example,
                // picking role A then role B quickly means A's keys arrive after B is selected and
                // are ignored.
                if (!ReferenceEquals(role, SelectedRoleForPermission)) return;
                // A null result is treated as no granted keys, giving a fully unchecked matrix.
                await BuildPermissionsMatrixAsync(granted ?? System.Array.Empty<string>());
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("خطأ أثناء تحميل صلاحيات الدور: " + ex.Message, "الأدوار والصلاحيات",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }
        // دالة بناء مصفوفة الصلاحيات بناءً على المفاتيح الممنوحة
        private Task BuildPermissionsMatrixAsync(string[] grantedKeys)
        {
            PermissionsForSelectedRole.Clear();

            // Rows come from the built-in catalog, not from stored grants, so a granted key
            // missing from the catalog gets no row and is not among the keys that
            // SaveRolePermissionsAsync sends.
            var allPerms = PermissionCatalog.GetBuiltinPermissions();
            // Keys are matched ignoring case.
            var grantedSet = new HashSet<string>(grantedKeys ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);

            // Sorted by Category, then Action, then Key, so rows of one category sit together.
            foreach (var p in allPerms.OrderBy(x => x.Category).ThenBy(x => x.Action).ThenBy(x => x.Key))
            {
                PermissionsForSelectedRole.Add(new PermissionMatrixItem
                {
                    Id = p.Id,
                    Key = p.Key,
                    DisplayName = p.DisplayName,
                    Category = p.Category,
                    Action = p.Action,
                    IsGranted = grantedSet.Contains(p.Key)
                });
            }

            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
            // Synchronous work returned as a completed task so callers can await it.
            return Task.CompletedTask; // لأن العمليات هنا محليه بدون تأخير UI
        }
        // قراءة أعمق من AuthContext: Roles & Permissions مع دعم SysAdmin + TeamLead

        private static bool IsAdminLike(AuthContext? ctx)
        {
            // Three checks in turn, each wrapped so a reflection error just moves on: an IsAdmin
            // bool, any string role that normalizes to one of the admin names, and finally the
            // username on the context or its nested User against a fixed list.
            if (ctx == null) return false;

            // 1) إن كانت خاصية IsAdmin موجودة
            try
            {
                var pi = ctx.GetType().GetProperty("IsAdmin");
                var val = pi?.GetValue(ctx);
                if (val is bool b && b) return true;
            }
            catch { }

            // 2) Roles collection (string roles)
            try
            {
                var rolesProp = ctx.GetType().GetProperty("Roles");
                if (rolesProp?.GetValue(ctx) is System.Collections.IEnumerable roles)
                {
                    foreach (var o in roles)
                    {
                        if (o is string rs)
                        {
                            // Normalization strips spaces and punctuation and lowercases, so a
                            // role stored as "System Admin" matches "systemadmin".
                            if (NormalizedMatchesAny(rs, "admin", "administrator", "systemadmin", "sysadmin",
                                "مدير", "مديرالنظام"))
                                return true;
                        }
                    }
                }
            }
            catch { }

            // 3) Username
            try
            {
                var uname = ctx.GetType().GetProperty("Username")?.GetValue(ctx) as string
                            ?? ctx.GetType().GetProperty("UserName")?.GetValue(ctx) as string;
                // Compared after Trim and ToLowerInvariant; a null username never matches.
                if (new[] { "sysadmin", "sysroot", "systemadmin" }.Contains(uname?.Trim().ToLowerInvariant())) return true;

                var usr = ctx.GetType().GetProperty("User")?.GetValue(ctx);
                if (usr != null)
                {
                    // The nested User is tried under several property names, and the first string
                    // found is compared.
                    var innerUsername = usr.GetType().GetProperty("Username")?.GetValue(usr) as string
                              ?? usr.GetType().GetProperty("UserName")?.GetValue(usr) as string
                              ?? usr.GetType().GetProperty("LoginName")?.GetValue(usr) as string
                              ?? usr.GetType().GetProperty("Name")?.GetValue(usr) as string;
                    if (new[] { "sysadmin", "sysroot", "systemadmin" }.Contains(innerUsername?.Trim().ToLowerInvariant())) return true;
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// True only when a string in Roles normalizes to one of the team-lead names, so "Team
        /// Lead" matches "teamlead".
        /// </summary>
        private static bool IsTeamLeadLike(AuthContext? ctx)
        {
            if (ctx == null) return false;
            try
            {
                var rolesProp = ctx.GetType().GetProperty("Roles");
                if (rolesProp?.GetValue(ctx) is System.Collections.IEnumerable roles)
                {
                    foreach (var o in roles)
                    {
                        if (o is string rs)
                        {
                            if (NormalizedMatchesAny(rs, "teamlead", "قائدفريق", "قائدالفريق"))
                                return true;
                        }
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Prefers a HasPermission method on the context; if it is missing, throws or returns a
        /// non-bool, falls back to a Permissions string collection checked ignoring case, and
        /// otherwise returns false.
        /// </summary>
        private static bool HasPerm(AuthContext? ctx, string key)
        {
            if (ctx == null || string.IsNullOrWhiteSpace(key)) return false;

            // 1) HasPermission(string)
            try
            {
                // GetMethod throws on overloads with this name; the catch then sends the check to
                // the Permissions collection.
                var mi = ctx.GetType().GetMethod("HasPermission");
                if (mi != null)
                {
                    var ret = mi.Invoke(ctx, new object[] { key });
                    if (ret is bool b) return b;
                }
            }
            catch { }

            // 2) Permissions collection
            try
            {
                var p = ctx.GetType().GetProperty("Permissions")?.GetValue(ctx) as IEnumerable<string>;
                if (p != null)
                    return p.Contains(key, StringComparer.OrdinalIgnoreCase);
            }
            catch { }

            return false;
        }


        /// <summary>
        /// An admin-like context gets every flag; otherwise each flag comes from HasPerm, and a
        /// team-lead-like context additionally gets CanAssignTeams only.
        /// </summary>
        private void UpdatePermissionsFromAuth()
        {
            if (IsAdminLike(_auth))
            {
                CanView = CanAdd = CanEdit = CanSetActive = CanResetPassword = CanAssignRoles = CanAssignTeams = CanDelete = CanExport = true;
            }
            else
            {
                CanView = HasPerm(_auth, P_View);
                CanAdd = HasPerm(_auth, P_Add);
                CanEdit = HasPerm(_auth, P_Edit);
                CanSetActive = HasPerm(_auth, P_SetActive);
                CanResetPassword = HasPerm(_auth, P_ResetPassword);
                CanAssignRoles = HasPerm(_auth, P_AssignRoles);
                CanAssignTeams = HasPerm(_auth, P_AssignTeams);
                CanDelete = HasPerm(_auth, P_Delete);
                CanExport = HasPerm(_auth, P_Export);
                if (!CanAssignTeams && IsTeamLeadLike(_auth))
                    CanAssignTeams = true; // قائد الفريق
            }

            // أبلغ الواجهة بالتغييرات
            OnPropertyChanged(nameof(CanView));
            // Every flag is announced even when unchanged, because the auto-properties raise
            // nothing themselves.
            OnPropertyChanged(nameof(CanAdd));
            OnPropertyChanged(nameof(CanEdit));
            OnPropertyChanged(nameof(CanSetActive));
            OnPropertyChanged(nameof(CanResetPassword));
            OnPropertyChanged(nameof(CanAssignRoles));
            OnPropertyChanged(nameof(CanAssignTeams));
            OnPropertyChanged(nameof(CanDelete));
            OnPropertyChanged(nameof(CanExport));
            // Requery so commands whose CanExecute reads these flags refresh their enabled state.
            CommandManager.InvalidateRequerySuggested();
        }
        // ------------------------------------------------------------
        // توحيد LastLoginAt إلى UTC قبل العرض
        // يدعم أي نوع في الخاصية: DateTime / DateTimeOffset / string / DateTime?
        // لا يحتاج تعديل الـ DTO UserListItem يدويًا.
        // ------------------------------------------------------------
        private static void NormalizeLastLoginForKsa(object? row)
        {
            // Converts the row's LastLoginAt to UTC in place, whatever its type. A null row, a
            // missing or unreadable property, or a null value leaves the row untouched, and any
            // reflection error is swallowed.
            if (row is null) return;

            try
            {
                var t = row.GetType();

                // اسم الخاصية في الـ DTO
                const string propName = "LastLoginAt";

                var pi = t.GetProperty(propName,
                    System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.NonPublic);

                if (pi == null || !pi.CanRead) return;

                var raw = pi.GetValue(row);
                if (raw == null) return;

                object? newValue = null;

                // An Unspecified DateTime is relabelled as UTC without shifting; a Local one is
                // converted to UTC; a UTC one is kept.
                if (raw is DateTime dt)
                {
                    // نعتبر القيم القادمة من SQL/EF أنها UTC إذا كان Kind غير محدد
                    if (dt.Kind == DateTimeKind.Unspecified)
                        dt = DateTime.SpecifyKind(dt, DateTimeKind.Utc);
                    else if (dt.Kind == DateTimeKind.Local)
                        dt = dt.ToUniversalTime();

                    newValue = dt;
                }
                else if (raw is DateTimeOffset dto)
                {
                    // For a DateTimeOffset value, the UTC result is stored as DateTimeOffset or as
                    // DateTime depending on the property's declared type; any other type leaves
                    // newValue null.
                    var utc = dto.ToUniversalTime();

                    // لو نوع الخاصية DateTimeOffset خزّن القيمة بتوقيت UTC
                    if (pi.PropertyType == typeof(DateTimeOffset) || pi.PropertyType == typeof(DateTimeOffset?))
                    {
                        newValue = utc;
                    }
                    // لو نوع الخاصية DateTime خزّن UTC كـ DateTime
                    else if (pi.PropertyType == typeof(DateTime) || pi.PropertyType == typeof(DateTime?))
                    {
                        newValue = utc.UtcDateTime;
                    }
                }
                else if (raw is string s)
                {
                    // Unparseable strings leave newValue null; parsed ones are stored as an ISO
                    // "O" string, a DateTime or a DateTimeOffset to match the property type.
                    if (DateTimeOffset.TryParse(s, out var parsed))
                    {
                        var utc = parsed.ToUniversalTime();

                        if (pi.PropertyType == typeof(string))
                            newValue = utc.UtcDateTime.ToString("O"); // ISO UTC
                        else if (pi.PropertyType == typeof(DateTime) || pi.PropertyType == typeof(DateTime?))
                            newValue = utc.UtcDateTime;
                        else if (pi.PropertyType == typeof(DateTimeOffset) || pi.PropertyType == typeof(DateTimeOffset?))
                            newValue = utc;
                    }
                }

                // لو الخاصية قابلة للتغيير: عدل القيمة مباشرة ليستهلكها الجدول بدون أي Converter
                if (newValue != null && pi.CanWrite)
                {
                    // Direct assignment when the property has a setter; the return skips the
                    // method fallback.
                    pi.SetValue(row, newValue);
                    return;
                }

                // إذا DTO غير قابل للتعديل (init-only)، نحاول استدعاء دالة Set/With إن كانت موجودة
                var setter = t.GetMethod($"Set{propName}",
                    System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.NonPublic) ??
                             t.GetMethod($"With{propName}",
                    System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.NonPublic);

                // Used when the property cannot be written, or when no new value was produced: a
                // SetLastLoginAt method is tried first, then WithLastLoginAt, each with its first
                // parameter.
                if (setter != null)
                {
                    var firstParameter = setter.GetParameters().FirstOrDefault();
                    if (firstParameter?.ParameterType is Type pt && pt != null)
                    {
                        object? arg = null;

                        // The argument is newValue if it has the parameter's type, then the raw
                        // value, then the current UTC time; a parameter of any other type gets no
                        // call.
                        if (pt == typeof(DateTime))
                            arg = (newValue as DateTime?) ?? (raw as DateTime?) ?? DateTime.UtcNow;
                        else if (pt == typeof(DateTime?))
                            arg = (newValue as DateTime?) ?? (raw as DateTime?) ?? DateTime.UtcNow;
                        else if (pt == typeof(DateTimeOffset))
                            arg = (newValue as DateTimeOffset?) ?? (raw as DateTimeOffset?) ?? DateTimeOffset.UtcNow;
                        else if (pt == typeof(DateTimeOffset?))
                            arg = (newValue as DateTimeOffset?) ?? (raw as DateTimeOffset?) ?? DateTimeOffset.UtcNow;
                        else if (pt == typeof(string))
                            arg = (newValue as string) ?? (raw as string) ?? DateTimeOffset.UtcNow.ToString("O");

                        if (arg != null)
                            setter.Invoke(row, new object[] { arg });
                    }
                }
            }
            catch
            {
                // لا نكسر واجهة المستخدم لو اختلف الـ DTO
            }
        }


        /// <summary>
        /// Keeps only letters and digits, Arabic ones included, and lowercases, so targets must
        /// already be lowercase without spaces or punctuation to ever match.
        /// </summary>
        internal static bool NormalizedMatchesAny(string? v, params string[] targets)
        {
            if (string.IsNullOrWhiteSpace(v)) return false;
            var norm = new string(v.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
            return targets.Any(t => norm == t);
        }
        // جدول التصدير (Users)
        public sealed class ExportUserRow
        {
            /// <summary>
            /// One flat text row per exported user; every field is preformatted, so the export
            /// hooks receive no raw dates or booleans.
            /// </summary>
            public string Username { get; init; } = string.Empty;
            public string FullName { get; init; } = string.Empty;
            public string RolesCsv { get; init; } = string.Empty;
            public string LastLoginAtKsa { get; init; } = string.Empty;
            public string IsActiveText { get; init; } = string.Empty;
        }
    }
}
