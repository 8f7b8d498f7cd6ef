/*
 * Backs the role permission screen: a role list, one set of permission rows grouped by category in
 * a filtered view, and four commands. Choosing a role, directly or through InitializeAsync, loads
 * every active permission and marks as granted each one whose key is among the role's granted
 * keys. Text, category and action filters only change what the view shows. The granted/total
 * counter is recomputed from the visible rows whenever the filter, the rows or any row's IsGranted
 * changes. Checkbox edits, Grant all and Revoke all stay in memory until SaveAsync sends the
 * granted keys and reloads.
 */
#nullable enable

using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using IxreNor.Common;
using IxreNor.Services;

namespace IxreNor.ViewModels
{
    public sealed class PermissionsPageVM : BaseViewModel
    {
        private readonly RolesService _rolesService = new RolesService();
        private readonly PermissionsService _permService = new PermissionsService();

        private bool _showRolePicker = true;
        public bool ShowRolePicker
        {
            get => _showRolePicker;
            set
            {
                _showRolePicker = value;
                OnPropertyChanged(nameof(ShowRolePicker));
            }
        }

        public ObservableCollection<RoleDto> Roles { get; } = new ObservableCollection<RoleDto>();
        public ObservableCollection<string> Categories { get; } = new ObservableCollection<string>();
        public ObservableCollection<string> Actions { get; } = new ObservableCollection<string>();
        public ObservableCollection<PermissionRow> Permissions { get; } = new ObservableCollection<PermissionRow>();

        private RoleDto? _selectedRole;
        public RoleDto? SelectedRole
        {
            get => _selectedRole;
            set
            {
                // This compares references, not Ids: InitializeAsync builds fresh RoleDto objects,
                // so picking a role with the same Id again still counts as a change and reloads
                // its rows.
                if (!ReferenceEquals(_selectedRole, value))
                {
                    _selectedRole = value;
                    OnPropertyChanged(nameof(SelectedRole));
                    RaiseAllCanExecutes();

                    // Clearing the role empties the grid. Handlers are removed by hand first
                    // because Clear raises a Reset event whose OldItems is null, so
                    // Permissions_CollectionChanged cannot detach them.
                    if (_selectedRole == null)
                    {
                        // Detach handlers and clear safely
                        foreach (var p in Permissions)
                            p.PropertyChanged -= PermissionRow_PropertyChanged;

                        Permissions.Clear();
                        ApplyViewFilter();
                        UpdateCounter();
                    }
                    else
                    {
                        // The load is started without awaiting because a property setter cannot
                        // await.
                        _ = RefreshAsync();
                    }
                }
            }
        }

        private string? _searchText;
        public string? SearchText
        {
            get => _searchText;
            set
            {
                _searchText = value;
                OnPropertyChanged(nameof(SearchText));
                ApplyViewFilter();
            }
        }

        private string? _selectedCategory;
        public string? SelectedCategory
        {
            get => _selectedCategory;
            set
            {
                _selectedCategory = value;
                OnPropertyChanged(nameof(SelectedCategory));
                ApplyViewFilter();
            }
        }

        private string? _selectedAction;
        public string? SelectedAction
        {
            get => _selectedAction;
            set
            {
                _selectedAction = value;
                OnPropertyChanged(nameof(SelectedAction));
                ApplyViewFilter();
            }
        }

        /// <summary>
        /// This is the default view of Permissions, so any control bound to Permissions shares this
        /// grouping and filter.
        /// </summary>
        public ListCollectionView PermissionsView { get; }

        /// <summary>
        /// The text reads "granted / total" over the rows that pass the current filter, not over
        /// all loaded rows.
        /// </summary>
        private string _grantedCounterText = "0 / 0";
        public string GrantedCounterText
        {
            get => _grantedCounterText;
            private set
            {
                _grantedCounterText = value;
                OnPropertyChanged(nameof(GrantedCounterText));
            }
        }

        // Exposed ICommand properties
        public ICommand RefreshCommand { get; }
        public ICommand SaveCommand { get; }
        public ICommand GrantAllCommand { get; }
        public ICommand RevokeAllCommand { get; }

        // Keep RelayCommand references to call RaiseCanExecuteChanged
        private readonly RelayCommand _refreshCmd;
        private readonly RelayCommand _saveCmd;
        private readonly RelayCommand _grantAllCmd;
        private readonly RelayCommand _revokeAllCmd;

        public PermissionsPageVM()
        {
            PermissionsView = (ListCollectionView)CollectionViewSource.GetDefaultView(Permissions);
            // Rows are grouped by their Category string, and rows with equal Category values fall
            // into one group.
            PermissionsView.GroupDescriptions.Add(new PropertyGroupDescription(nameof(PermissionRow.Category)));

            _refreshCmd = new RelayCommand(async _ => await RefreshAsync(), _ => SelectedRole != null);
            // Save is enabled only with a selected role and at least one loaded row; Grant all and
            // Revoke all need rows but no role.
            _saveCmd = new RelayCommand(async _ => await SaveAsync(), _ => SelectedRole != null && Permissions.Any());
            _grantAllCmd = new RelayCommand(_ => SetAll(true), _ => Permissions.Any());
            _revokeAllCmd = new RelayCommand(_ => SetAll(false), _ => Permissions.Any());

            RefreshCommand = _refreshCmd;
            SaveCommand = _saveCmd;
            GrantAllCommand = _grantAllCmd;
            RevokeAllCommand = _revokeAllCmd;

            // This keeps the counter and the command states in step with every Add, Remove or
            // Clear on Permissions.
            Permissions.CollectionChanged += Permissions_CollectionChanged;
        }

        public async Task InitializeAsync()
        {
            // The Id is captured before Roles is cleared so the same role can be found again in
            // the fresh list.
            var oldSelectedId = SelectedRole?.Id;

            var roles = await _rolesService.GetAllAsync();
            Roles.Clear();
            foreach (var r in roles)
                Roles.Add(new RoleDto(r.Id, r.Name, r.Description, r.IsActive, r.IsBuiltin));

            // Preserve selection when possible. With the picker hidden the host drives
            // SelectedRole (UsersTab binds it to its own role list), so its instance is kept: a
            // fresh copy from this list would be written back into the host's selection.
            if (!ShowRolePicker)
            {
            }
            else if (oldSelectedId.HasValue)
            {
                // If the old Id is gone, the first role is chosen; if the list is empty, the
                // result is null and the setter clears the grid. Example: with Id 4 selected and a
                // reload returning Ids 1 and 2, role 1 becomes selected.
                SelectedRole = Roles.FirstOrDefault(x => x.Id == oldSelectedId.Value) ?? Roles.FirstOrDefault();
            }
            else if (SelectedRole == null && Roles.Any())
            {
                SelectedRole = Roles.First();
            }

            var categories = await _permService.GetCategoriesAsync();
            Categories.Clear();
            foreach (var c in categories) Categories.Add(c);

            var actions = await _permService.GetActionsAsync();
            Actions.Clear();
            foreach (var a in actions) Actions.Add(a);

            // Ensure commands reflect state after initialization
            RaiseAllCanExecutes();

            // With no roles, the filter and a 0 / 0 counter are still applied, so the empty grid
            // is consistent.
            if (SelectedRole != null)
                await RefreshAsync();
            else
            {
                // Keep view usable even if no role selected
                ApplyViewFilter();
                UpdateCounter();
            }
        }

        public async Task RefreshAsync()
        {
            var role = SelectedRole;
            // This is the same teardown as the SelectedRole setter, so a refresh with no role
            // leaves an empty grid, a 0 / 0 counter and disabled Save and Refresh commands.
            if (role == null)
            {
                // Detach handlers and clear safely
                foreach (var p in Permissions)
                    p.PropertyChanged -= PermissionRow_PropertyChanged;

                Permissions.Clear();
                ApplyViewFilter();
                UpdateCounter();
                RaiseAllCanExecutes();
                return;
            }

            var roleId = role.Id;
            // Only active permissions get rows, so a granted key whose permission is inactive is
            // not among the keys the next save sends.
            var all = await _permService.GetPermissionsAsync(new PermissionSearchFilter { OnlyActive = true });
            var grantedKeysArray = await _permService.GetGrantedKeysAsync(roleId);

            // A newer selection started its own load, so these results belong to a role no longer shown.
            if (!ReferenceEquals(SelectedRole, role)) return;

            // A null result counts as no grants. Keys match ignoring case, so a granted
            // "Users.Edit" marks the permission keyed "users.edit".
            var granted = new System.Collections.Generic.HashSet<string>(grantedKeysArray ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);

            // Detach existing row handlers before clearing (defensive)
            foreach (var p in Permissions)
                p.PropertyChanged -= PermissionRow_PropertyChanged;

            // Every row is rebuilt, so unsaved checkbox changes are lost on refresh.
            Permissions.Clear();
            foreach (var p in all)
            {
                var row = new PermissionRow
                {
                    Id = p.Id,
                    Key = p.Key,
                    DisplayName = p.DisplayName,
                    Category = p.Category,
                    Action = p.Action,
                    IsGranted = granted.Contains(p.Key)
                };

                row.PropertyChanged += PermissionRow_PropertyChanged;
                Permissions.Add(row);
            }

            ApplyViewFilter();
            UpdateCounter();
            RaiseAllCanExecutes();
        }

        private async Task SaveAsync()
        {
            var role = SelectedRole;
            if (role == null) return;

            // Only ticked rows are sent, including rows hidden by the current filter, and keys
            // that differ only in case are sent once.
            var keys = Permissions.Where(x => x.IsGranted).Select(x => x.Key).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            var user = AuthService.GetCurrentUser();
            // With no signed-in user, the grants are recorded with 0 as the granting user.
            int grantedBy = user?.UserId ?? 0;
            var res = await _permService.SaveRoleGrantsAsync(role.Id, keys, grantedBy);

            // On failure the rows keep their unsaved state, and the service message, or a fallback
            // text, is shown as a warning.
            if (!res.ok)
            {
                MessageBox.Show(res.message ?? "تعذر حفظ الصلاحيات.", "الأدوار والصلاحيات", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The grid is reloaded from the services before the confirmation, so it shows what was
            // stored.
            await RefreshAsync();
            MessageBox.Show(res.message ?? "تم حفظ الصلاحيات بنجاح.", "الأدوار والصلاحيات", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// This acts on every loaded row, not just the visible ones: with a filter showing 3 of 20
        /// rows, Revoke all still clears all 20.
        /// </summary>
        private void SetAll(bool value)
        {
            foreach (var p in Permissions)
                p.IsGranted = value;

            // Rows whose IsGranted already equals value raise no event, so the counter is
            // refreshed here explicitly as well.
            UpdateCounter();
            RaiseAllCanExecutes();
        }

        /// <summary>
        /// Installs a predicate that reads the current SearchText, SelectedCategory and
        /// SelectedAction each time it runs, then re-evaluates the view and the counter.
        /// </summary>
        private void ApplyViewFilter()
        {
            // Use a predicate that handles null search text gracefully
            PermissionsView.Filter = o =>
            {
                if (o is not PermissionRow row) return false;

                // Blank search text counts as no search. Otherwise the trimmed text must appear,
                // ignoring case, in the display name, key, category or action; for example " edit
                // " matches DisplayName "Edit users".
                if (!string.IsNullOrWhiteSpace(SearchText))
                {
                    var q = SearchText.Trim();
                    var match =
                        (!string.IsNullOrEmpty(row.DisplayName) && row.DisplayName.Contains(q, StringComparison.OrdinalIgnoreCase)) ||
                        (!string.IsNullOrEmpty(row.Key) && row.Key.Contains(q, StringComparison.OrdinalIgnoreCase)) ||
                        (!string.IsNullOrEmpty(row.Category) && row.Category.Contains(q, StringComparison.OrdinalIgnoreCase)) ||
                        (!string.IsNullOrEmpty(row.Action) && row.Action.Contains(q, StringComparison.OrdinalIgnoreCase));
                    if (!match) return false;
                }

                // Category and action filters need an exact, case-sensitive match, and an empty or
                // blank selection means all.
                if (!string.IsNullOrWhiteSpace(SelectedCategory) &&
                    !string.Equals(row.Category, SelectedCategory, StringComparison.Ordinal))
                    return false;

                if (!string.IsNullOrWhiteSpace(SelectedAction) &&
                    !string.Equals(row.Action, SelectedAction, StringComparison.Ordinal))
                    return false;

                return true;
            };

            PermissionsView.Refresh();
            UpdateCounter();
        }

        private void UpdateCounter()
        {
            // Enumerating the view counts only the rows that passed the filter. Example: 20 rows,
            // 5 of them shown, 2 of those ticked gives "2 / 5".
            int total = PermissionsView.Cast<object>().Count();
            int granted = PermissionsView.Cast<object>().OfType<PermissionRow>().Count(x => x.IsGranted);
            GrantedCounterText = $"{granted} / {total}";
        }

        /// <summary>
        /// Attaches IsGranted listeners to added rows and detaches them from removed rows. A Clear
        /// carries no OldItems, so callers detach before clearing.
        /// </summary>
        private void Permissions_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
            {
                foreach (var oldRow in e.OldItems.OfType<PermissionRow>())
                    oldRow.PropertyChanged -= PermissionRow_PropertyChanged;
            }

            if (e.NewItems != null)
            {
                foreach (var newRow in e.NewItems.OfType<PermissionRow>())
                    newRow.PropertyChanged += PermissionRow_PropertyChanged;
            }

            // Make sure CanExecute state for commands is recalculated after collection changes
            RaiseAllCanExecutes();
            UpdateCounter();
        }

        /// <summary>
        /// Only IsGranted changes affect the counter.
        /// </summary>
        private void PermissionRow_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(PermissionRow.IsGranted))
            {
                UpdateCounter();
            }
        }

        /// <summary>
        /// Helper to call RaiseCanExecuteChanged on each RelayCommand and refresh CommandManager as a fallback.
        /// </summary>
        private void RaiseAllCanExecutes()
        {
            // A failure while raising one command's event is swallowed, so the remaining commands
            // and the CommandManager still get refreshed.
            try { _refreshCmd.RaiseCanExecuteChanged(); } catch { /* ignore if not applicable */ }
            try { _saveCmd.RaiseCanExecuteChanged(); } catch { }
            try { _grantAllCmd.RaiseCanExecuteChanged(); } catch { }
            try { _revokeAllCmd.RaiseCanExecuteChanged(); } catch { }

            // As a fallback also invalidate the command manager so any WPF command bindings refresh
            try { CommandManager.InvalidateRequerySuggested(); } catch { }
        }

        /// <summary>
        /// Each instance is one permission in the grid. Only IsGranted can change and raise
        /// notifications; the other fields are fixed when the row is built.
        /// </summary>
        public sealed class PermissionRow : BaseViewModel
        {
            public int Id { get; init; }
            public string Key { get; init; } = string.Empty;
            public string DisplayName { get; init; } = string.Empty;
            public string Category { get; init; } = string.Empty;
            public string Action { get; init; } = string.Empty;

            private bool _isGranted;
            public bool IsGranted
            {
                get => _isGranted;
                set
                {
                    // Raising only on an actual change keeps SetAll and checkbox toggles from
                    // firing extra counter updates.
                    if (_isGranted != value)
                    {
                        _isGranted = value;
                        OnPropertyChanged(nameof(IsGranted));
                    }
                }
            }
        }
    }
}
