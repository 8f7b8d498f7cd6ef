/*
 * Drives a dialog that edits one user's role assignments. InitializeAsync runs first: it checks
 * once whether the current user may assign roles, then builds a role catalog from up to three
 * services, marks the roles the target user already holds, and fills RoleItems. The bulk commands
 * only flip IsSelected on those items. SaveAsync gathers the selected names and ids and hands them
 * to TrySaveUserRolesAsync, which finds a save method on the services by reflection and tries each
 * known name and signature in turn. A successful save raises CloseRequested with true; Cancel
 * raises it with false.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;                  
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using IxreNor.Common;
using IxreNor.Infrastructure.Auth;
using IxreNor.Services;

namespace IxreNor.ViewModels
{
    /// <summary>
    /// عارض تعيين الأدوار لمستخدم محدد.
    /// - تحميل كتالوج الأدوار عبر عدة مسارات Fallback (Roles → Users → Permissions).
    /// - تحديد الأدوار الحالية عبر RoleIds أو RoleNames مع خريطة Id→Name.
    /// - حفظ التعيينات عبر عدة واجهات (Users/Roles/Permissions) مع اختبار التوقيعات المحتملة.
    /// - التحقق من الصلاحيات (السماح للأدمن أو قائد الفريق).
    /// </summary>
    public sealed class AssignRolesDialogViewModel : BaseViewModel
    {
        #region صنف مساعد: RolePickItem

        /// <summary>
        /// One selectable row in the dialog. It is built only in InitializeAsync from a RoleInfo,
        /// and its Name and Id are what SaveAsync sends back when IsSelected is true.
        /// </summary>
        public sealed class RolePickItem : BaseViewModel
        {
            /// <summary>
            /// Holds 0 when the source role had no readable id, and SaveAsync drops ids that are
            /// not positive, so such a role can be saved only by name.
            /// </summary>
            public int Id { get; init; }

            private string _displayName = string.Empty;
            public string DisplayName
            {
                get => _displayName;
                set { _displayName = value; OnPropertyChanged(nameof(DisplayName)); }
            }

            private string? _description;
            public string? Description
            {
                get => _description;
                set { _description = value; OnPropertyChanged(nameof(Description)); }
            }

            private bool _isSelected;
            public bool IsSelected
            {
                get => _isSelected;
                // Raises the change notification on every set, even when the value is unchanged,
                // so each bulk command refreshes every row.
                set { _isSelected = value; OnPropertyChanged(nameof(IsSelected)); }
            }

            // يمكن أن يكون فارغًا (رول بلا اسم)
            public string Name { get; init; } = string.Empty;
        }

        #endregion

        #region صنف مساعد: RoleInfo (Id قابل للإلغاء)

        /// <summary>
        /// Intermediate shape for a role read by reflection from any service. Every field stays
        /// null when the source object lacks the matching property or its value has another type.
        /// </summary>
        private sealed class RoleInfo
        {
            public int? Id { get; set; }
            public string? Name { get; set; }
            public string? Display { get; set; }
            public string? Description { get; set; }
        }

        #endregion

        #region حقول

        // خدمات
        private readonly UsersService _usersService;
        /// <summary>
        /// Both optional services may be null; a null service is skipped in catalog loading and in
        /// the save search.
        /// </summary>
        private readonly RolesService? _rolesService;
        private readonly PermissionsService? _permissionsService;

        // حالة الواجهة
        private bool _isBusy;
        private string? _title;
        private string? _message;

        // الصلاحيات داخل الـ ViewModel
        private bool _canAssignRoles;

        // مرّر المستهدف (Setter أو بالمُنشئ)
        public int? TargetUserId { get; private set; }

        // للواجهات القديمة التي تستخدم SelectedUserId
        public int? SelectedUserId { get; private set; }

        // حقول إضافية لقبول قيم إضافية من النوافذ الخارجية / XAML
        public int? UserId { get; private set; }

        /// <summary>
        /// Setter إضافي مرن: يسمح لصفحات أخرى بتعيين TargetUserId.
        /// </summary>
        public void SetTargetUserId(int userId)
        {
            // TargetUserId comes first in EffectiveUserId, so once it is set it overrides
            // SelectedUserId, UserId and the constructor id.
            TargetUserId = userId;
            OnPropertyChanged(nameof(EffectiveUserId));
        }

        /// <summary>
        /// Setter إضافي لدعم استدعاءات XAML مثل Tag="{Binding UserId}"
        /// </summary>
        public void SetUserId(int userId)
        {
            // UserId ranks after TargetUserId and SelectedUserId. For example, with constructor id
            // 7 and SetUserId(12) called, EffectiveUserId is 12; with only the constructor id 7 it
            // is 7.
            UserId = userId;
            OnPropertyChanged(nameof(EffectiveUserId));
        }

        // المستخدم الفعّال المستعمل في التحميل والحفظ (يضم كل المصادر)
        private int EffectiveUserId => TargetUserId ?? SelectedUserId ?? UserId ?? (_ctorUserId > 0 ? _ctorUserId : 0);

        // المُنشئ القديم يبقى كما هو لتوافق النسخ السابقة
        public AssignRolesDialogViewModel(UsersService usersService, int userId, string? username = null)
            : this(usersService, rolesService: null, permissionsService: null, userId: userId, username: username)
        {
        }

        /// <summary>
        /// Last fallback for EffectiveUserId. A value of zero or below turns into 0, so both
        /// loading and saving stop with the no-target message.
        /// </summary>
        private readonly int _ctorUserId;
        private readonly string? _username;

        // قائمة الأدوار الظاهرة في الـ UI
        public ObservableCollection<RolePickItem> RoleItems { get; } = new();

        /// <summary>
        /// usersService is required and the other two are optional. Nothing is loaded here, so the
        /// caller must await InitializeAsync before the list or the save permission mean anything.
        /// </summary>
        public AssignRolesDialogViewModel(
            UsersService usersService,
            RolesService? rolesService,
            PermissionsService? permissionsService,
            int userId,
            string? username = null)
        {
            _usersService = usersService ?? throw new ArgumentNullException(nameof(usersService));
            _rolesService = rolesService;
            _permissionsService = permissionsService;
            _ctorUserId = userId;
            _username = username;

            // Save can run only while CanSave is true, which stays false until InitializeAsync has
            // run the permission check.
            SaveCommand = new RelayCommand(async _ => await SaveAsync(), _ => CanSave);
            CancelCommand = new RelayCommand(_ => RequestClose(false));
            SelectAllCommand = new RelayCommand(_ => SelectAll());
            ClearAllCommand = new RelayCommand(_ => ClearAll());
            ToggleAllCommand = new RelayCommand(_ => ToggleAll());
        }

        /// <summary>
        /// Besides its own value, this raises CanSave and asks WPF to re-query command state, so
        /// Save is disabled during a load or save without any extra call.
        /// </summary>
        public bool IsBusy
        {
            get => _isBusy;
            set
            {
                _isBusy = value;
                OnPropertyChanged(nameof(IsBusy));
                OnPropertyChanged(nameof(CanSave));
                CommandManager.InvalidateRequerySuggested();
            }
        }

        public string? Title
        {
            get => _title;
            set { _title = value; OnPropertyChanged(nameof(Title)); }
        }

        public string? Message
        {
            get => _message;
            set { _message = value; OnPropertyChanged(nameof(Message)); }
        }

        /// <summary>
        /// Always false before InitializeAsync, because _canAssignRoles starts false. It is also
        /// false while any load or save is running.
        /// </summary>
        public bool CanSave => !_isBusy && _canAssignRoles;

        public ICommand SaveCommand { get; }
        public ICommand CancelCommand { get; }
        public ICommand SelectAllCommand { get; }
        public ICommand ClearAllCommand { get; }
        public ICommand ToggleAllCommand { get; }

        #endregion

        #region تحميل البيانات

        /// <summary>
        /// Loads the dialog state. Any exception ends up as a Message rather than being thrown. The
        /// title includes the username only when one was supplied and is not blank.
        /// </summary>
        public async Task InitializeAsync()
        {
            Title = string.IsNullOrWhiteSpace(_username)
                ? "تعيين الأدوار للمستخدم"
                : $"تعيين الأدوار للمستخدم: {_username}";

            Message = null;

            // Setting busy disables Save for the whole load, and the finally block always clears
            // it, including on the early return.
            IsBusy = true;
            try
            {
                // تهيئة الصلاحيات
                _canAssignRoles = CheckAssignRolesPermission();
                // Sets the permission flag straight on the field, so CanSave has to be raised by
                // hand here for bindings to see the new value.
                OnPropertyChanged(nameof(CanSave));
                CommandManager.InvalidateRequerySuggested();

                // Cleared before the user-id check, so a dialog with no target shows an empty list
                // rather than stale rows.
                RoleItems.Clear();

                var uid = EffectiveUserId;
                // A target of 0 or below means no id source was ever given a positive value.
                if (uid <= 0)
                {
                    Message = "لا يوجد مستخدم مستهدف.";
                    return;
                }

                // كتالوج الأدوار (مع Fallback)
                var allRoles = await BuildRoleCatalogAsync();

                // الأدوار الحالية (تدعم RoleIds أو RoleNames)
                var currentRoleNames = await GetCurrentRoleNamesAsync(uid, allRoles);

                // Sorts by the display text, or by Name when display is null. A role with neither
                // sorts by a null key, which the default comparer places first.
                foreach (var r in allRoles
                    .OrderBy(x => x.Display ?? x.Name))
                {
                    // The display text falls back to the name, then to an empty string. A display
                    // made only of whitespace counts as missing here too.
                    var display = !string.IsNullOrWhiteSpace(r.Display) ? r.Display! : (r.Name ?? string.Empty);
                    // Preselection compares names case-insensitively through the set's comparer. A
                    // role with no name is never preselected, because the set only ever holds
                    // non-blank names. A missing id becomes 0.
                    RoleItems.Add(new RolePickItem
                    {
                        Id = r.Id ?? 0,
                        Name = r.Name ?? string.Empty,
                        DisplayName = display,
                        Description = r.Description,
                        IsSelected = currentRoleNames.Contains(r.Name ?? string.Empty)
                    });
                }
            }
            catch (Exception ex)
            {
                // Rows already added before the failure stay in RoleItems.
                Message = $"تعذّر تحميل الأدوار: {ex.Message}";
            }
            finally
            {
                IsBusy = false;
            }
        }

        #endregion

        #region الحفظ

        /// <summary>
        /// Saves the current selection. Every failure path shows a message box and leaves the
        /// dialog open; only success closes it.
        /// </summary>
        private async Task SaveAsync()
        {
            // Guards against a second invocation while one save is still awaiting.
            if (IsBusy) return;

            // حماية إضافية: لا تحاول الحفظ إن لم يكن مسموحًا
            if (!_canAssignRoles)
            {
                // Uses the flag cached by InitializeAsync; the current user's rights are not
                // checked again at save time.
                MessageBox.Show("ليس لديك صلاحية تعيين الأدوار. يُسمح بها للمدير أو قائد الفريق فقط.",
                                "صلاحيات غير كافية",
                                MessageBoxButton.OK,
                                MessageBoxImage.Warning);
                return;
            }

            IsBusy = true;
            Message = null;

            try
            {
                // The target is read again here, so a SetTargetUserId or SetUserId call made after
                // loading changes which user is saved.
                int uid = EffectiveUserId;
                if (uid <= 0)
                {
                    Message = "لا يوجد مستخدم مستهدف.";
                    MessageBox.Show(Message, "تعيين الأدوار", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // جهّز الحمولات: أسماء + معرّفات
                var roleNames = RoleItems.Where(x => x.IsSelected)
                                         .Select(x => x.Name)
                                         .Where(n => !string.IsNullOrWhiteSpace(n))
                                         .Distinct(StringComparer.OrdinalIgnoreCase)
                                         .ToList();

                // Both payloads come from the same selected rows. For example, rows (3, "Admin"),
                // (0, "admin") and (5, "") give names ["Admin"], because duplicates are dropped
                // ignoring case and blank names are removed, and ids [3, 5], because ids that are
                // not positive are removed.
                var roleIds = RoleItems.Where(x => x.IsSelected)
                                       .Select(x => x.Id)
                                       .Where(id => id > 0)
                                       .Distinct()
                                       .ToList();

                // جرّب واجهات متعدّدة (Users → Roles → Permissions)، ولكل واجهة تواقيع إسمية وIdية
                var result = await TrySaveUserRolesAsync(uid, roleNames, roleIds);
                // A false result carries the message from the service or from the exception; a
                // null message falls back to the generic one below.
                var success = result.success;
                var messageResult = result.message;

                if (!success)
                {
                    Message = messageResult ?? "تعذّر الحفظ.";
                    MessageBox.Show(Message, "تعيين الأدوار", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Raises CloseRequested with true only after the save method found reported
                // success.
                RequestClose(true);
            }
            catch (Exception ex)
            {
                Message = $"حدث خطأ أثناء الحفظ: {ex.Message}";
                MessageBox.Show(Message, "تعيين الأدوار", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs on every path, including the returns above, so Save is enabled again
                // whenever the dialog stays open.
                IsBusy = false;
            }
        }

        /// <summary>
        /// Select, clear and toggle all only change IsSelected on the loaded rows. Nothing is saved
        /// until Save runs, and an empty list returns at once.
        /// </summary>
        private void SelectAll()
        {
            if (!RoleItems.Any()) return;
            foreach (var it in RoleItems) it.IsSelected = true;
        }

        private void ClearAll()
        {
            if (!RoleItems.Any()) return;
            foreach (var it in RoleItems) it.IsSelected = false;
        }

        /// <summary>
        /// Inverts each row on its own, so with two of five selected, three are selected
        /// afterwards.
        /// </summary>
        private void ToggleAll()
        {
            if (!RoleItems.Any()) return;
            foreach (var it in RoleItems) it.IsSelected = !it.IsSelected;
        }

        #endregion

        #region حماية الاستدعاءات وعكس التوقيعات

        /// <summary>
        /// Tries RolesService.GetAllAsync, then a parameterless GetAssignableRolesAsync on
        /// UsersService, then GetAllRolesAsync on PermissionsService. A later stage runs only when
        /// the earlier ones produced no roles. Each stage swallows its own exceptions, and an empty
        /// list is a valid result.
        /// </summary>
        private async Task<List<RoleInfo>> BuildRoleCatalogAsync()
        {
            var result = new List<RoleInfo>();

            // 1) من RolesService مباشرة (لو متوفّر)
            try
            {
                if (_rolesService != null)
                {
                    // Roles added before an exception in this stage stay in the list, and since
                    // the count is then above zero the fallbacks below are skipped.
                    foreach (var r in ProjectToRoleInfoEnumerable(await _rolesService.GetAllAsync()))
                        result.Add(r);
                }
            }
            catch { }

            // 2) Fallback من UsersService.GetAssignableRolesAsync
            if (result.Count == 0)
            {
                try
                {
                    // Looked up by name only, including non-public methods. If the name is
                    // overloaded, the lookup throws an ambiguity exception, which the empty catch
                    // absorbs.
                    var mi = _usersService.GetType().GetMethod(
                        "GetAssignableRolesAsync",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                    if (mi != null)
                    {
                        // Passing null arguments means only a parameterless method can succeed;
                        // any other signature throws here and is swallowed.
                        var invokeResult = mi.Invoke(_usersService, null);

                        if (invokeResult is Task taskUser)
                        {
                            // The continuation may leave the UI thread, which is fine because
                            // nothing in this method touches the UI. InitializeAsync awaits this
                            // method normally and resumes on its own context before adding rows.
                            await taskUser.ConfigureAwait(false);
                            // The value is read by reflection because the generic type of the task
                            // is not known here. A task with no Result property yields null, and
                            // the projection then returns nothing.
                            var prop = taskUser.GetType().GetProperty("Result");
                            var rolesObj = prop?.GetValue(taskUser);
                            foreach (var r in ProjectToRoleInfoEnumerable(rolesObj)) result.Add(r);
                        }
                    }
                }
                catch { }
            }

            // 3) Fallback من PermissionsService.GetAllRolesAsync
            if (result.Count == 0 && _permissionsService != null)
            {
                try
                {
                    // Same reflective pattern as the UsersService stage, applied only when both
                    // earlier stages gave nothing.
                    var mi = _permissionsService.GetType().GetMethod(
                        "GetAllRolesAsync",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                    if (mi != null)
                    {
                        var invokeResult = mi.Invoke(_permissionsService, null);

                        if (invokeResult is Task taskPerm)
                        {
                            await taskPerm.ConfigureAwait(false);
                            var prop = taskPerm.GetType().GetProperty("Result");
                            var rolesObj = prop?.GetValue(taskPerm);
                            foreach (var r in ProjectToRoleInfoEnumerable(rolesObj)) result.Add(r);
                        }
                    }
                }
                catch { }
            }

            return result;
        }

        /// <summary>
        /// Lazily maps any enumerable of role-like objects to RoleInfo by reading the properties
        /// Id, Name, Description and DisplayName by name. Null items are skipped, and each property
        /// read fails on its own without dropping the item.
        /// </summary>
        private IEnumerable<RoleInfo> ProjectToRoleInfoEnumerable(object? rolesObj)
        {
            if (rolesObj is null) yield break;

            // A non-enumerable object yields nothing. A string would pass this check and be
            // enumerated as its characters.
            if (rolesObj is not IEnumerable en) yield break;

            foreach (var item in en)
            {
                if (item is null) continue;
                var t = item.GetType();

                int? id = null;
                string? name = null;
                string? display = null;
                string? description = null;

                try
                {
                    var idObj = t.GetProperty("Id")?.GetValue(item);
                    // An int id is used as is; anything else goes through its string form. For
                    // example, a long 4 becomes 4, while a value whose text is not an integer
                    // becomes null.
                    id = idObj is int i ? i : ConvertToNullableInt(idObj);
                }
                catch { }

                // Uses "as string", so a Name of any other type becomes null rather than being
                // converted.
                try { name = t.GetProperty("Name")?.GetValue(item) as string; } catch { }
                try { description = t.GetProperty("Description")?.GetValue(item) as string; } catch { }
                try { display = t.GetProperty("DisplayName")?.GetValue(item) as string; } catch { }

                // إن لم يوجد DisplayName، استخدم Description ثم Name
                if (string.IsNullOrWhiteSpace(display))
                    display = description! ;
                // Display falls back to Description, then Name. For example, DisplayName null,
                // Description "Can edit" and Name "Editor" give "Can edit"; with a blank
                // Description as well, the result is "Editor".
                if (string.IsNullOrWhiteSpace(display))
                    display = name;

                yield return new RoleInfo
                {
                    Id = id,
                    Name = name,
                    Description = description,
                    Display = display
                };
            }
        }

        /// <summary>
        /// Returns null for null input and for any value whose ToString is not an integer or is out
        /// of int range.
        /// </summary>
        private static int? ConvertToNullableInt(object? v)
        {
            try
            {
                if (v == null) return null;
                if (v is int i) return i;
                if (int.TryParse(v.ToString(), out var p)) return p;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Returns the target user's current role names as a case-insensitive set, or an empty set
        /// when nothing can be read. Any failure, including in GetForEditAsync, is swallowed and
        /// returns whatever was collected so far.
        /// </summary>
        private async Task<HashSet<string>> GetCurrentRoleNamesAsync(int userId, List<RoleInfo> catalog)
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                // A null edit model means no current roles, so nothing gets preselected.
                var model = await _usersService.GetForEditAsync(userId);
                if (model is null) return names;

                var t = model.GetType();

                // الخارطات المحتملة على النموذج: RoleNames / Roles / AssignedRoles / UserRoles
                var namePropCandidates = new[] { "RoleNames", "Roles", "AssignedRoles", "UserRoles" };
                // The first candidate property that yields at least one non-blank string wins. A
                // property whose items are not strings adds nothing, and the search moves on to
                // the next name.
                foreach (var propName in namePropCandidates)
                {
                    var p = t.GetProperty(propName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (p?.GetValue(model) is IEnumerable seq)
                    {
                        foreach (var x in seq)
                        {
                            // Only string items count here; role objects in such a list are
                            // ignored.
                            if (x is string s && !string.IsNullOrWhiteSpace(s))
                                names.Add(s);
                        }

                        // Stops at the first property that produced names, so later candidates are
                        // never combined with it.
                        if (names.Count > 0) return names;
                    }
                }

                // إن كانت الخصائص تُعيد Ids بدل الأسماء
                var idListCandidates = new[] { "RoleIds", "AssignedRoleIds", "UserRoleIds" };
                // Tried only when no name list produced anything. Ids are taken as ints or parsed
                // from their string form.
                foreach (var propName in idListCandidates)
                {
                    var p = t.GetProperty(propName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (p?.GetValue(model) is IEnumerable seq)
                    {
                        var ids = new List<int>();
                        foreach (var x in seq)
                        {
                            if (x is null) continue;
                            if (x is int i) ids.Add(i);
                            else if (int.TryParse(x.ToString(), out var parsed)) ids.Add(parsed);
                        }

                        if (ids.Count > 0)
                        {
                            foreach (var id in ids)
                            {
                                // Ids are turned into names through the catalog. For example,
                                // RoleIds [2, 9] with only role 2 "Editor" in the catalog gives
                                // {"Editor"}; id 9 is dropped.
                                var match = catalog.FirstOrDefault(x => (x.Id ?? -1) == id);
                                if (!string.IsNullOrWhiteSpace(match?.Name))
                                    names.Add(match!.Name!);
                            }

                            if (names.Count > 0) return names;
                        }
                    }
                }
            }
            catch { }

            return names;
        }

        /// <summary>
        /// The first method that exists with an exactly matching signature decides the outcome. Its
        /// failure is returned as is, and later candidates are not tried. The order is
        /// UsersService, then RolesService, then PermissionsService, and within each the name-list
        /// signatures come before the id-list ones.
        /// </summary>
        private async Task<(bool success, string? message)> TrySaveUserRolesAsync(int userId, List<string> roleNames, List<int> roleIds)
        {
            // 1) اختبر توقيعات مفضلة باسم الدالة + الأسماء كـ IEnumerable<string>
            var candidates = new List<(object target, string method, Type[] signature, object[] args)>
            {
                // UsersService
                (_usersService, "SetRolesAsync",      new[] { typeof(int), typeof(IEnumerable<string>) }, new object[] { userId, roleNames }),
                (_usersService, "AssignRolesAsync",   new[] { typeof(int), typeof(IEnumerable<string>) }, new object[] { userId, roleNames }),
                (_usersService, "SaveUserRolesAsync", new[] { typeof(int), typeof(IEnumerable<string>) }, new object[] { userId, roleNames }),
                (_usersService, "UpdateUserRolesAsync", new[] { typeof(int), typeof(IEnumerable<string>) }, new object[] { userId, roleNames }),

                // نفس الأسماء لكن بـ IEnumerable<int>
                (_usersService, "SetRolesAsync",      new[] { typeof(int), typeof(IEnumerable<int>) }, new object[] { userId, roleIds }),
                (_usersService, "AssignRolesAsync",   new[] { typeof(int), typeof(IEnumerable<int>) }, new object[] { userId, roleIds }),
                (_usersService, "SaveUserRolesAsync", new[] { typeof(int), typeof(IEnumerable<int>) }, new object[] { userId, roleIds }),
                (_usersService, "UpdateUserRolesAsync", new[] { typeof(int), typeof(IEnumerable<int>) }, new object[] { userId, roleIds })
            };

            // Null success means the method was not found, so the loop moves on; true or false
            // ends the search.
            foreach (var c in candidates)
            {
                var res = await TryInvokeResultMessageAsync(c.target, c.method, c.signature, c.args);
                if (res.success.HasValue) return (res.success.Value, res.message);
            }

            // 2) لو عندك RolesService
            if (_rolesService != null)
            {
                // Reached only when no UsersService candidate exists. The method names differ from
                // the UsersService ones.
                var candRoles = new List<(object target, string method, Type[] signature, object[] args)>
                {
                    (_rolesService, "SetUserRolesAsync",     new[] { typeof(int), typeof(IEnumerable<string>) }, new object[] { userId, roleNames }),
                    (_rolesService, "AssignUserRolesAsync",  new[] { typeof(int), typeof(IEnumerable<string>) }, new object[] { userId, roleNames }),
                    (_rolesService, "SaveUserRolesAsync",    new[] { typeof(int), typeof(IEnumerable<string>) }, new object[] { userId, roleNames }),

                    (_rolesService, "SetUserRolesAsync",     new[] { typeof(int), typeof(IEnumerable<int>) }, new object[] { userId, roleIds }),
                    (_rolesService, "AssignUserRolesAsync",  new[] { typeof(int), typeof(IEnumerable<int>) }, new object[] { userId, roleIds }),
                    (_rolesService, "SaveUserRolesAsync",    new[] { typeof(int), typeof(IEnumerable<int>) }, new object[] { userId, roleIds })
                };

                foreach (var c in candRoles)
                {
                    var res = await TryInvokeResultMessageAsync(c.target, c.method, c.signature, c.args);
                    if (res.success.HasValue) return (res.success.Value, res.message);
                }
            }

            // 3) لو عندك PermissionsService
            if (_permissionsService != null)
            {
                // Same candidates as RolesService, reached only when neither earlier service had a
                // matching method.
                var candPerms = new List<(object target, string method, Type[] signature, object[] args)>
                {
                    (_permissionsService, "SetUserRolesAsync",     new[] { typeof(int), typeof(IEnumerable<string>) }, new object[] { userId, roleNames }),
                    (_permissionsService, "AssignUserRolesAsync",  new[] { typeof(int), typeof(IEnumerable<string>) }, new object[] { userId, roleNames }),
                    (_permissionsService, "SaveUserRolesAsync",    new[] { typeof(int), typeof(IEnumerable<string>) }, new object[] { userId, roleNames }),

                    (_permissionsService, "SetUserRolesAsync",     new[] { typeof(int), typeof(IEnumerable<int>) }, new object[] { userId, roleIds }),
                    (_permissionsService, "AssignUserRolesAsync",  new[] { typeof(int), typeof(IEnumerable<int>) }, new object[] { userId, roleIds }),
                    (_permissionsService, "SaveUserRolesAsync",    new[] { typeof(int), typeof(IEnumerable<int>) }, new object[] { userId, roleIds })
                };

                foreach (var c in candPerms)
                {
                    var res = await TryInvokeResultMessageAsync(c.target, c.method, c.signature, c.args);
                    if (res.success.HasValue) return (res.success.Value, res.message);
                }
            }

            // Returned only when no candidate method exists on any available service. Nothing was
            // called in that case.
            return (false, "لم يتم العثور على واجهة حفظ مناسبة لتعيين الأدوار (UsersService/RolesService/PermissionsService).");
        }

        /// <summary>
        /// Returns (null, null) when the method does not exist, (false, message) when it throws,
        /// and otherwise a result read from a Succeeded/Message pair. Any other return value, or
        /// void, counts as (true, null).
        /// </summary>
        private static async Task<(bool? success, string? message)> TryInvokeResultMessageAsync(
            object target, string method, Type[] signature, object?[] args)
        {
            try
            {
                // The parameter types must match the given signature, so for example a method
                // taking List<string> is not found for IEnumerable<string>.
                var mi = target.GetType().GetMethod(
                    method,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    binder: null,
                    types: signature,
                    modifiers: null);

                // Null success is the "not found" signal that lets the caller try the next
                // candidate.
                if (mi == null) return (null, null);

                // A method that throws synchronously surfaces as TargetInvocationException, which
                // is unwrapped below.
                var invokeResult = mi.Invoke(target, args);

                if (invokeResult is Task t)
                {
                    // An exception stored in the task is rethrown here as itself, not wrapped, and
                    // the general catch handles it.
                    await t.ConfigureAwait(false);

                    // مثل Task<Result>
                    var resultProp = t.GetType().GetProperty("Result");
                    // The result is read by reflection because the task's generic type is unknown.
                    // A non-generic task gives no usable Succeeded property and falls through to
                    // success.
                    var resultObj = resultProp?.GetValue(t);
                    if (resultObj is bool rb) return (rb, null);

                    if (resultObj != null)
                    {
                        // Result(bool Succeeded, string Message)
                        var succP = resultObj.GetType().GetProperty("Succeeded");
                        var msgP = resultObj.GetType().GetProperty("Message");
                        var succ = succP?.GetValue(resultObj) as bool?;
                        var msg = msgP?.GetValue(resultObj) as string;

                        if (succ.HasValue) return (succ, msg);
                    }

                    // Completed tasks whose result has no boolean Succeeded property are reported
                    // as success with no message.
                    return (true, null);
                }
                else
                {
                    // نتيجة متزامنة
                    if (invokeResult != null)
                    {
                        // Result(bool Succeeded, string Message)
                        var succP = invokeResult.GetType().GetProperty("Succeeded");
                        var msgP = invokeResult.GetType().GetProperty("Message");
                        var succ = succP?.GetValue(invokeResult) as bool?;
                        var msg = msgP?.GetValue(invokeResult) as string;
                        // Checked before the tuple patterns because tuples have no Succeeded
                        // property and would otherwise be missed.
                        if (succ.HasValue) return (succ, msg);

                        // ValueTuple<bool, string>
                        if (invokeResult is ValueTuple<bool, string> vt)
                            return (vt.Item1, vt.Item2);

                        // Tuple<bool,string>
                        if (invokeResult is Tuple<bool, string> tt)
                            return (tt.Item1, tt.Item2);
                    }

                    // Reached for a void method (null result) or any unrecognised return type;
                    // both count as success.
                    return (true, null);
                }
            }
            catch (TargetInvocationException tie)
            {
                // The inner exception carries the service's own message; the wrapper's text is
                // used only when there is none.
                return (false, tie.InnerException?.Message ?? tie.Message);
            }
            catch (Exception ex)
            {
                // Also covers exceptions rethrown from awaited tasks and argument mismatches at
                // invoke time.
                return (false, ex.Message);
            }
        }

        #endregion

        #region أدوات مشتركة

        /// <summary>
        /// Grants assignment when any of four reflective checks on the current auth object returns
        /// true, tried in order: HasPermission for any permission name, HasAnyRole with the admin
        /// and team-lead lists, HasRole for each name, and finally a scan of the Roles property.
        /// Each check swallows its own errors, so a failing one just moves on to the next.
        /// </summary>
        private static bool CheckAssignRolesPermission()
        {
            // No current user means no permission, and Save stays disabled.
            var auth = AuthService.GetCurrentUser(); // AuthContext?
            if (auth is null) return false;

            var perms = new[] { "Users.AssignRoles", "Users.ManageRoles", "Users.EditRoles" };
            var adminNames = new[] { "Admin", "Administrator", "SystemAdmin", "مدير", "مديرالنظام", "مدير النظام" };
            var teamLeadNames = new[] { "TeamLead", "قائدفريق", "قائد الفريق" };

            try
            {
                // Only a HasPermission(string) overload is accepted, and a true result counts only
                // when the method returns a boxed bool.
                var hasPerm = auth.GetType().GetMethod("HasPermission",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null, new[] { typeof(string) }, null);

                if (hasPerm != null)
                {
                    foreach (var p in perms)
                        if (hasPerm.Invoke(auth, new object[] { p }) is bool b && b) return true;
                }
            }
            catch { }

            try
            {
                // Looked up by name alone, so an overloaded HasAnyRole throws an ambiguity
                // exception here and this check is skipped.
                var hasAnyRole = auth.GetType().GetMethod("HasAnyRole",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                if (hasAnyRole != null)
                {
                    var mi = hasAnyRole;
                    var ps = mi.GetParameters();

                    // Accepts a single parameter of string[] or of any type that a
                    // List<string> can be assigned to. Any other shape skips this check
                    // without invoking it.
                    if (ps.Length == 1 && ps[0].ParameterType == typeof(string[]))
                    {
                        if (mi.Invoke(auth, new object[] { adminNames }) is bool b1 && b1) return true;
                        if (mi.Invoke(auth, new object[] { teamLeadNames }) is bool b2 && b2) return true;
                    }
                    else if (ps.Length == 1 && ps[0].ParameterType.IsAssignableFrom(typeof(List<string>)))
                    {
                        if (mi.Invoke(auth, new object[] { adminNames.ToList() }) is bool b1 && b1) return true;
                        if (mi.Invoke(auth, new object[] { teamLeadNames.ToList() }) is bool b2 && b2) return true;
                    }
                }
            }
            catch { }

            try
            {
                // Each role name is tried separately, admin names first, and the first true result
                // wins.
                var hasRole = auth.GetType().GetMethod("HasRole",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null, new[] { typeof(string) }, null);

                if (hasRole != null)
                {
                    foreach (var rn in adminNames)
                        if (hasRole.Invoke(auth, new object[] { rn }) is bool b && b) return true;
                    foreach (var rn in teamLeadNames)
                        if (hasRole.Invoke(auth, new object[] { rn }) is bool b && b) return true;
                }
            }
            catch { }

            try
            {
                // Last check: reads a Roles property directly and matches its string items
                // loosely.
                var rolesProp = auth.GetType().GetProperty("Roles",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                if (rolesProp?.GetValue(auth) is IEnumerable seq)
                {
                    foreach (var x in seq)
                    {
                        if (x is string s)
                        {
                            // Strips everything except letters and digits, lowercases, and tests
                            // for equality. For example, "System Admin" becomes "systemadmin",
                            // which equals the normalized "SystemAdmin"; "TeamLeader" matches no name.
                            var norm = new string(s.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
                            bool isAdmin = adminNames.Any(m => norm == new string(m.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant());
                            bool isTL = teamLeadNames.Any(m => norm == new string(m.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant());
                            if (isAdmin || isTL) return true;
                        }
                    }
                }
            }
            catch { }

            // Reached when every check fails or throws, so the dialog loads read-only with Save
            // disabled.
            return false;
        }

        #endregion

        #region الإغلاق بالحوار

        /// <summary>
        /// The view subscribes to this to close itself; the argument is true after a successful
        /// save and false on cancel.
        /// </summary>
        public event EventHandler<bool>? CloseRequested;

        /// <summary>
        /// Does nothing when no handler is attached, so the dialog then stays open.
        /// </summary>
        private void RequestClose(bool dialogResult)
        {
            CloseRequested?.Invoke(this, dialogResult);
        }

        #endregion
    }
}
