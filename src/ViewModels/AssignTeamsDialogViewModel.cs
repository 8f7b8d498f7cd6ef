/*
 * Loads a target user's teams and the users who can be picked, tracks which users are checked, and
 * saves the checked users as that user's team members. InitializeAsync must run first. It checks
 * the current user's rights through reflection probes, then builds TeamItems with the target's
 * current teams and lead flags. It then builds AllUsers, pre-checked from current members, and
 * wires each item so that SelectedUsersPreview and CanSave are recomputed. Team choices passed in
 * before loading wait in _pendingSelected until TeamItems exist, and GetSelectedTeams reads them
 * back. SaveAsync sends only user ids and raises CloseRequested(true) on success.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reflection; // <-- عشان GetMethod و Binding
using System.Threading.Tasks;
using System.Windows; // <-- عشان MessageBox
using System.Windows.Input;
using IxreNor.Common;
using IxreNor.Services;
using IxreNor.Entities;
namespace IxreNor.ViewModels
{
    /// <summary>
    /// VM لنافذة "تعيين الفِرَق".
    /// يعرض فرق النظام والمستخدمين القابلين للاختيار،
    /// ويتيح اختيار الفِرَق + تحديد قائد الفريق، واختيار أعضاء الفريق.
    /// - فرض الصلاحية: المدير أو قائد الفريق فقط.
    /// </summary>
    public sealed class AssignTeamsDialogViewModel : BaseViewModel
    {
        // ===== Item model للعرض =====
        public sealed class TeamPickItem : BaseViewModel
        {
            /// <summary>
            /// Id is matched against TeamMembershipDto.TeamId in ApplySelectedTeams and
            /// GetSelectedTeams. The setters below notify even when the value is unchanged, and
            /// nothing subscribes to team items, so team edits never refresh CanSave or the
            /// preview.
            /// </summary>
            public int Id { get; init; }

            private string _description;
            public string Description
            {
                get => _description;
                set { _description = value; OnPropertyChanged(); }
            }

            public int MembersCount
            {
                get => _membersCount;
                set { _membersCount = value; OnPropertyChanged(); }
            }
            private int _membersCount;

            public bool IsSelected
            {
                get => _isSelected;
                set { _isSelected = value; OnPropertyChanged(); }
            }
            private bool _isSelected;

            public bool IsLead
            {
                get => _isLead;
                set { _isLead = value; OnPropertyChanged(); }
            }
            private bool _isLead;

            public string Note
            {
                get => _note;
                set { _note = value; OnPropertyChanged(); }
            }
            private string _note;

            public string Name { get; init; } = string.Empty;
        }

        // ===== نقطة إغلاق للـ View =====
        public event EventHandler<bool>? CloseRequested;
        /// <summary>
        /// Without a subscriber nothing happens. true is raised only after a successful save, and
        /// false only from Cancel.
        /// </summary>
        private void RequestClose(bool dialogResult) => CloseRequested?.Invoke(this, dialogResult);

        // ===== حقول عامة =====
        public int? TargetUserId { get; private set; }
        public int? SelectedUserId { get; private set; }
        public int? UserId { get; private set; }

        /// <summary>
        /// TargetUserId wins over every other source in EffectiveUserId. InitializeAsync reads
        /// EffectiveUserId once, so call this before loading for the loaded lists to match.
        /// </summary>
        public void SetTargetUserId(int userId)
        {
            TargetUserId = userId;
            OnPropertyChanged(nameof(EffectiveUserId));
        }

        /// <summary>
        /// Consulted only when both TargetUserId and SelectedUserId are null.
        /// </summary>
        public void SetUserId(int userId)
        {
            UserId = userId;
            OnPropertyChanged(nameof(EffectiveUserId));
        }

        /// <summary>
        /// Fallback order, for example: Target and Selected null, UserId 7 gives 7. All three null
        /// with constructor id 12 gives 12. Constructor id 0 or negative gives 0, which loading and
        /// saving treat as no target.
        /// </summary>
        private int EffectiveUserId => TargetUserId ?? SelectedUserId ?? UserId ?? (_userId > 0 ? _userId : 0);

        public ObservableCollection<TeamPickItem> TeamItems { get; } = new();

        public string TargetUsername { get; set; } = string.Empty;

        /// <summary>
        /// Replaced wholesale during loading. The setter does not notify, so the code raises the
        /// AllUsers change itself afterwards.
        /// </summary>
        public ObservableCollection<UserPickItem> AllUsers { get; set; } = new();
        /// <summary>
        /// Rebuilt as a new collection on every selection change rather than edited in place, so
        /// each rebuild is followed by an explicit PropertyChanged.
        /// </summary>
        public ObservableCollection<UserPickItem> SelectedUsersPreview { get; set; } = new();

        // ===== الحقول الداخلية =====
        private readonly UsersService _usersService;
        /// <summary>
        /// Constructor id, used only as the last fallback of EffectiveUserId.
        /// </summary>
        private readonly int _userId;
        /// <summary>
        /// Feeds the window title and is the final fallback for TargetUsername.
        /// </summary>
        private readonly string? _username;

        // تخزين مؤقت لاختيارات الفِرَق الواردة قبل تحميل الفِرَق
        private List<TeamMembershipDto>? _pendingSelected;

        /// <summary>
        /// Set only in InitializeAsync. Until loading runs, CanSave stays false and SaveAsync
        /// refuses.
        /// </summary>
        private bool _canAssignTeams = false;
        private bool _isBusy;
        public bool IsBusy
        {
            get => _isBusy;
            // Also refreshes CanSave and asks WPF to re-query CanExecute, so Save greys out during
            // loading and saving.
            set { _isBusy = value; OnPropertyChanged(); OnPropertyChanged(nameof(CanSave)); CommandManager.InvalidateRequerySuggested(); }
        }

        private string? _title;
        public string? Title
        {
            get => _title;
            set { _title = value; OnPropertyChanged(); }
        }

        private string? _message;
        public string? Message
        {
            get => _message;
            set { _message = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Needs an idle dialog, the permission, and at least one checked user other than the
        /// target. Example: target 5 with only user 5 checked gives false; users 5 and 8 checked
        /// gives true.
        /// </summary>
        public bool CanSave => !_isBusy && _canAssignTeams && AllUsers.Any(u => u.IsSelected && u.Id != EffectiveUserId);

        // ===== الأوامر =====
        public ICommand SaveCommand { get; }
        public ICommand CancelCommand { get; }
        public ICommand SelectAllCommand { get; }
        public ICommand ClearAllCommand { get; }
        public ICommand ToggleAllCommand { get; }

        // ===== ctor =====
        public AssignTeamsDialogViewModel(UsersService usersService, int userId, string? username = null)
        {
            _usersService = usersService ?? throw new ArgumentNullException(nameof(usersService));
            _userId = userId;
            _username = username;
            // CanSave is the CanExecute predicate. WPF re-evaluates it when
            // InvalidateRequerySuggested is called, which is why every selection path calls it.
            SaveCommand = new RelayCommand(async _ => await SaveAsync(), _ => CanSave);
            // Closes with false without calling any service.
            CancelCommand = new RelayCommand(_ => RequestClose(false));
            SelectAllCommand = new RelayCommand(_ => SelectAll());
            ClearAllCommand = new RelayCommand(_ => ClearAll());
            ToggleAllCommand = new RelayCommand(_ => ToggleAll());
        }

        // ===== تحميل البيانات =====
        public async Task InitializeAsync()
        {
            // The title uses the constructor username, not the name loaded from the service.
            Title = string.IsNullOrWhiteSpace(_username)
                ? "تعيين الفِرَق للمستخدم"
                : $"تعيين الفِرَق للمستخدم: {_username}";
            Message = null;
            // Set before the try block so the finally clause always clears it, even on an early
            // return.
            IsBusy = true;

            try
            {
                // 0) صلاحية التعيين (المدير أو قائد الفريق)
                _canAssignTeams = CheckAssignTeamsPermission();
                // The permission is evaluated before the target check, so the Save state reflects
                // the caller's rights even when loading stops early.
                OnPropertyChanged(nameof(CanSave));
                CommandManager.InvalidateRequerySuggested();

                // 1) فرق النظام
                TeamItems.Clear();

                // Read once here. Later calls to SetTargetUserId or SetUserId do not reload the
                // lists.
                var uid = EffectiveUserId;
                // Returns with TeamItems empty and AllUsers untouched. The finally clause still
                // clears IsBusy.
                if (uid <= 0)
                {
                    Message = "لا يوجد مستخدم مستهدف.";
                    return;
                }

                // A null result is treated as no teams.
                var allTeams = await _usersService.GetAllTeamsAsync() ?? Array.Empty<TeamDto>();
                var edit = await _usersService.GetForEditAsync(uid);

                // Maps TeamId to IsLead for the target's current teams. A duplicate TeamId makes
                // ToDictionary throw, which the catch below reports as a load failure.
                var current = edit?.Teams?
                              .ToDictionary(t => t.TeamId, t => t.IsLead)
                              ?? new Dictionary<int, bool>();

                // Teams are sorted by name. TryGetValue leaves isLead false for teams the target
                // is not in, and only current teams start selected.
                foreach (var t in allTeams.OrderBy(x => x.Name))
                {
                    current.TryGetValue(t.Id, out var isLead);
                    TeamItems.Add(new TeamPickItem
                    {
                        Id = t.Id,
                        Name = t.Name ?? string.Empty,
                        Description = t.Description ?? string.Empty,
                        MembersCount = t.MembersCount,
                        IsSelected = current.ContainsKey(t.Id),
                        IsLead = isLead,
                        Note = string.Empty
                    });
                }

                // The users listed are those returned for this target, or every non-system user
                // when none are. Pre-checking comes from the member ids of the target's teams and
                // never includes the target.
                var users = await _usersService.GetUsersForTeamPickAsync(uid);
                if (users.Count == 0)
                {
                    users = await _usersService.GetAllUsersAsync();
                }

                // Get IDs of users belonging to the current manager's teams
                var currentMemberIds = await _usersService.GetTeamMemberIdsForManagerAsync(uid);

                // 2) قائمة المستخدمين (القابلة للاختيار)
                AllUsers = new ObservableCollection<UserPickItem>(users.Select(u => new UserPickItem
                {
                    Id = u.Id,
                    FullName = !string.IsNullOrWhiteSpace(u.FullName) ? (u.FullName ?? string.Empty) : (u.Username ?? string.Empty),
                    IsSelected = currentMemberIds.Contains(u.Id) && u.Id != uid
                }));

                // Detaching before attaching leaves each item with exactly one handler. For
                // freshly created items the removal does nothing.
                foreach (var u in AllUsers)
                {
                    // تجنّب ربط متعدد عند إعادة التحميل — أزِل ثم اربط
                    u.PropertyChanged -= OnUserPickItemPropertyChanged;
                    u.PropertyChanged += OnUserPickItemPropertyChanged;
                }

                // Needed because the AllUsers setter raises no notification.
                OnPropertyChanged(nameof(AllUsers));
                // The initial preview holds the pre-checked users only. The target may still be
                // listed, but it starts unchecked.
                SelectedUsersPreview = new ObservableCollection<UserPickItem>(AllUsers.Where(x => x.IsSelected));
                OnPropertyChanged(nameof(SelectedUsersPreview));
                OnPropertyChanged(nameof(CanSave));
                // Filled only when the caller left it blank. The order is the loaded full name,
                // the loaded username, the constructor username, then an empty string.
                if (string.IsNullOrWhiteSpace(TargetUsername))
                    TargetUsername = !string.IsNullOrWhiteSpace(edit?.FullName) ? edit!.FullName! : (edit?.Username ?? _username ?? string.Empty);

                // إذا كانت هناك اختيارات فِرَق واردة قبل التحميل، طبّقها الآن
                if (_pendingSelected != null && _pendingSelected.Count > 0)
                {
                    // A non-empty pending list overrides the memberships just loaded from the
                    // service. An empty pending list is skipped, so the service state stays.
                    ApplySelectedTeams(_pendingSelected);
                }
            }
            catch (Exception ex)
            {
                // A failure at any step lands here, and whatever was filled before it stays
                // visible.
                Message = $"تعذّر تحميل الفِرَق: {ex.Message}";
            }
            finally
            {
                IsBusy = false;
            }
        }

        // ===== SAVE =====
        private async Task SaveAsync()
        {
            // Stops a second save, such as a double click, while one is running.
            if (IsBusy)
                return;

            // A refusal shows a warning box and leaves Message unchanged.
            if (!_canAssignTeams)
            {
                System.Windows.MessageBox.Show(
                    "ليس لديك صلاحية تعيين الفِرَق. يُسمح بها للمدير أو قائد الفريق فقط.",
                    "صلاحيات غير كافية",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
                return;
            }

            IsBusy = true;
            Message = null;

            try
            {
                // Recomputed here, so it reflects any id set after loading.
                var uid = EffectiveUserId;
                if (uid <= 0)
                {
                    Message = "لا يوجد مستخدم مستهدف.";
                    System.Windows.MessageBox.Show(Message, "تعيين الفِرَق",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // المستخدمون المختارون
                var selectedUserIds = AllUsers
                    .Where(x => x.IsSelected)
                    .Select(x => x.Id)
                    .ToList();

                // لا نسمح للمستخدم بأن يكون عضواً في فريقه نفسه
                selectedUserIds.RemoveAll(id => id == uid);

                // Only user ids are sent, and the target is removed first. Example: checked 3, 5
                // and 9 with target 5 sends [3, 9]. Team selections and lead flags are not saved
                // here; the caller reads them through GetSelectedTeams.
                var result = await _usersService.SaveTeamMembersAsync(uid, selectedUserIds);
                if (!result.Success)
                {
                    // Falls back to a fixed text when the service gives no message.
                    Message = result.Message ?? "تعذّر الحفظ.";
                    System.Windows.MessageBox.Show(Message, "تعيين الفِرَق",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // تم الحفظ بنجاح -> أغلق النافذة
                RequestClose(true);
            }
            catch (Exception ex)
            {
                // The dialog stays open, so the user can retry.
                Message = $"حدث خطأ أثناء الحفظ: {ex.Message}";
                System.Windows.MessageBox.Show(Message, "تعيين الفِرَق",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                IsBusy = false;
            }
        }

        // ===== أوامر مساعدة =====
        private void SelectAll()
        {
            // Checks every user, the target included, though CanSave and SaveAsync both ignore the
            // target. Each assignment also fires the item handler, so the preview is rebuilt per
            // item and once more after the loop.
            if (AllUsers.Any())
            {
                foreach (var u in AllUsers)
                    u.IsSelected = true;
                SelectedUsersPreview = new ObservableCollection<UserPickItem>(AllUsers.Where(x => x.IsSelected));
                OnPropertyChanged(nameof(SelectedUsersPreview));
                OnPropertyChanged(nameof(CanSave));
                CommandManager.InvalidateRequerySuggested();
            }

            // Selects every team but leaves lead flags as they were.
            if (TeamItems.Any())
            {
                foreach (var t in TeamItems)
                    t.IsSelected = true;
            }
        }

        private void ClearAll()
        {
            if (AllUsers.Any())
            {
                foreach (var u in AllUsers)
                    u.IsSelected = false;
                // Empty directly, since no user remains checked.
                SelectedUsersPreview = new ObservableCollection<UserPickItem>();
                OnPropertyChanged(nameof(SelectedUsersPreview));
                OnPropertyChanged(nameof(CanSave));
                CommandManager.InvalidateRequerySuggested();
            }

            if (TeamItems.Any())
            {
                foreach (var t in TeamItems)
                {
                    t.IsSelected = false;
                    // Clearing also drops leadership, so a fully cleared dialog reports no teams
                    // and no leads.
                    t.IsLead = false; // أزل القيادة عند المسح الشامل
                }
            }
        }

        /// <summary>
        /// Inverts each flag. Example: A checked and B unchecked becomes A unchecked and B checked.
        /// </summary>
        private void ToggleAll()
        {
            if (AllUsers.Any())
            {
                foreach (var u in AllUsers)
                    u.IsSelected = !u.IsSelected;
                SelectedUsersPreview = new ObservableCollection<UserPickItem>(AllUsers.Where(x => x.IsSelected));
                OnPropertyChanged(nameof(SelectedUsersPreview));
                OnPropertyChanged(nameof(CanSave));
                CommandManager.InvalidateRequerySuggested();
            }

            // Lead flags are not touched, so a deselected team can keep IsLead true.
            // GetSelectedTeams skips it because it filters on IsSelected.
            if (TeamItems.Any())
            {
                foreach (var t in TeamItems)
                    t.IsSelected = !t.IsSelected;
            }
        }

        /// <summary>
        /// Id and FullName are init-only. Only IsSelected changes, and its notification drives
        /// OnUserPickItemPropertyChanged.
        /// </summary>
        public sealed class UserPickItem : BaseViewModel
        {
            private bool _isSelected;
            public int Id { get; init; }
            public bool IsSelected
            {
                get => _isSelected;
                set
                {
                    _isSelected = value;
                    OnPropertyChanged(nameof(IsSelected));
                }
            }
            public string FullName { get; init; } = string.Empty;
        }

        /// <summary>
        /// واجهة عامة ترجع الفِرَق المختارة (id + isLead) للاستخدام من EditUserWindow.
        /// </summary>
        public IEnumerable<TeamMembershipDto> GetSelectedTeams()
        {
            // ToList gives the caller a snapshot that later ticks in the dialog do not alter.
            return TeamItems
                .Where(t => t.IsSelected)
                .Select(t => new TeamMembershipDto(t.Id, t.IsLead))
                .ToList();
        }

        /// <summary>
        /// قبل الإظهار في نافذة EditUser، تمرَّر الاختيارات الحالية.
        /// إن لم تكن الفِرَق محمّلة بعد، يُخزَّن الاختيار و يُطبَّق بعد InitializeAsync.
        /// </summary>
        public void SetSelectedTeams(IEnumerable<TeamMembershipDto>? teams)
        {
            // A null input becomes an empty list. It is stored even after loading, so a later
            // InitializeAsync applies it again if it is non-empty.
            var list = teams?.ToList() ?? new List<TeamMembershipDto>();
            _pendingSelected = list;

            // Before loading, the choice is only stored.
            if (!TeamItems.Any())
                return;

            // After loading, it is applied at once. Here an empty list deselects every team,
            // unlike the pending path in InitializeAsync, which skips empty lists.
            ApplySelectedTeams(list);
            OnPropertyChanged(nameof(CanSave));
            CommandManager.InvalidateRequerySuggested();
        }

        private void ApplySelectedTeams(IEnumerable<TeamMembershipDto> list)
        {
            // For duplicate team ids the last entry wins. Example: [(4, false), (4, true)] maps
            // team 4 to lead = true.
            var map = list
                .GroupBy(x => x.TeamId)
                .ToDictionary(g => g.Key, g => g.Last().IsLead);

            // The list is treated as the whole selection, not a change: any team missing from it
            // is deselected and loses its lead flag.
            foreach (var item in TeamItems)
            {
                if (map.TryGetValue(item.Id, out var lead))
                {
                    item.IsSelected = true;
                    item.IsLead = lead;
                }
                else
                {
                    item.IsSelected = false;
                    item.IsLead = false;
                }
            }
        }

        private void OnUserPickItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only IsSelected changes matter. The rebuild keeps the preview and CanSave in step
            // with single clicks.
            if (e.PropertyName == nameof(UserPickItem.IsSelected))
            {
                SelectedUsersPreview =
                    new ObservableCollection<UserPickItem>(AllUsers.Where(x => x.IsSelected));

                OnPropertyChanged(nameof(SelectedUsersPreview));
                OnPropertyChanged(nameof(CanSave));
                CommandManager.InvalidateRequerySuggested();
            }
        }

        // === Permission checks ===
        /// <summary>
        /// يتحقق إن كان المستخدم الحالي يملك صلاحية تعيين الفِرَق:
        /// - المدير (IsAdmin أو أدوار/صلاحيات باسم معروف)
        /// - قائد الفريق (IsTeamLead أو أدوار/صلاحيات باسم معروف)
        /// يُبحث في المستخدم الحالي عن واحدة من الآتي:
        /// - HasPermission(string)
        /// - IsAdmin / IsTeamLead (خصائص)
        /// - HasRole(string) أو HasAnyRole(string[])
        /// - Roles (مجموعة نصوص)
        /// </summary>
        private static bool CheckAssignTeamsPermission()
        {
            // The user type is not referenced directly; each probe below looks members up by name.
            // A missing current user means no permission.
            var user = AuthService.GetCurrentUser();
            if (user is null) return false;

            // أسماء محتملة للصلاحيات
            var assignPerms = new[] { "Users.AssignTeams", "Users.AssignTeam", "Users.ManageTeams" };
            var adminRoles = new[] { "Admin", "Administrator", "SystemAdmin", "مدير", "مديرالنظام", "مدير النظام" };
            var leadRoles = new[] { "TeamLead", "قائدفريق", "قائد الفريق" };
            var managerRoles = new[] { "team_manager", "TeamManager", "manager", "مدير فريق", "مديرالفريق", "مدير" };

            // HasPermission(string)
            try
            {
                // Looks for HasPermission(string) and returns true on the first name that yields
                // true. Results that are not bool count as no.
                var mi = user.GetType().GetMethod("HasPermission", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(string) }, null);
                if (mi != null)
                {
                    foreach (var p in assignPerms)
                    {
                        if (mi.Invoke(user, new object[] { p }) is bool ok && ok) return true;
                    }
                }
            }
            catch { /* ignore */ }

            // HasAnyRole / HasRole / Roles
            try
            {
                // The lookup is by name only, so overloads make GetMethod throw
                // AmbiguousMatchException. The catch then skips to the next probe.
                var miAny = user.GetType().GetMethod("HasAnyRole", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (miAny != null)
                {
                    var pi = miAny.GetParameters();
                    // A string[] parameter receives all three role lists. Any other enumerable
                    // parameter receives only the admin and lead lists.
                    if (pi.Length == 1 && pi[0].ParameterType == typeof(string[]))
                    {
                        if (miAny.Invoke(user, new object[] { adminRoles }) is bool ok1 && ok1) return true;
                        if (miAny.Invoke(user, new object[] { leadRoles }) is bool ok2 && ok2) return true;
                        if (miAny.Invoke(user, new object[] { managerRoles }) is bool ok3 && ok3) return true;
                    }
                    else if (pi.Length == 1 && typeof(System.Collections.IEnumerable).IsAssignableFrom(pi[0].ParameterType))
                    {
                        if (miAny.Invoke(user, new object[] { adminRoles }) is bool ok1 && ok1) return true;
                        if (miAny.Invoke(user, new object[] { leadRoles }) is bool ok2 && ok2) return true;
                    }
                }
            }
            catch { /* ignore */ }

            try
            {
                // Tries every admin, lead and manager name in turn through HasRole(string).
                var miSingle = user.GetType().GetMethod("HasRole", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(string) }, null);
                if (miSingle != null)
                {
                    foreach (var r in adminRoles)
                        if (miSingle.Invoke(user, new object[] { r }) is bool ok && ok) return true;
                    foreach (var r in leadRoles)
                        if (miSingle.Invoke(user, new object[] { r }) is bool ok && ok) return true;
                    foreach (var r in managerRoles)
                        if (miSingle.Invoke(user, new object[] { r }) is bool ok && ok) return true;
                }
            }
            catch { /* ignore */ }

            // خصائص صريحة كاحتياط
            try
            {
                // IsAdmin / IsTeamLead
                var isAdminProp = user.GetType().GetProperty("IsAdmin", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                // Counts only when the property is declared bool. An exception from either
                // property ends this probe.
                if (isAdminProp?.PropertyType == typeof(bool) && (bool)isAdminProp.GetValue(user)!) return true;

                var isLeadProp = user.GetType().GetProperty("IsTeamLead", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (isLeadProp?.PropertyType == typeof(bool) && (bool)isLeadProp.GetValue(user)!) return true;
            }
            catch { /* ignore */ }

            // خاصية Roles كمجموعة نصوص
            try
            {
                // Last probe: each role string is compared loosely against the known names.
                var rolesProp = user.GetType().GetProperty("Roles", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (rolesProp?.GetValue(user) is System.Collections.IEnumerable roles)
                {
                    foreach (var r in roles)
                    {
                        if (r is string s)
                        {
                            // Keeps letters and digits and lowercases, then does an equality test
                            // against each normalized known name. Example: "Team_Manager"
                            // becomes "teammanager", which equals "teammanager", so it passes.
                            var norm = new string(s.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
                            if (adminRoles.Any(m => norm == new string(m.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant()) ||
                                leadRoles.Any(m => norm == new string(m.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant()) ||
                                managerRoles.Any(m => norm == new string(m.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant()))
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            catch { /* ignore */ }

            // Reached only when no probe found a match or every probe threw.
            return false;
        }
    }
}
