/*
 * Backs the role add/edit dialog. The view calls InitializeAsync to fill the form and the
 * permission rows. For a new role every row starts ungranted; for an existing role the rows that
 * role already holds start ticked. SaveCommand runs SaveAsync, which creates or updates the role
 * through RolesService and then writes the ticked permission keys through PermissionsService. It
 * finishes by raising CloseRequested, and the two services are the only stores it touches. The
 * Arabic name is sent as the role description and read back from it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using IxreNor.Common;
using IxreNor.Services;
using IxreNor.Infrastructure.Auth;

namespace IxreNor.ViewModels
{
    public class RoleDialogViewModel : BaseViewModel
    {
        private readonly RolesService _rolesService;
        private readonly PermissionsService _permissionsService;

        /// <summary>
        /// Null means a new role. Once set, the dialog is in edit mode.
        /// </summary>
        private int? _id;
        private string _nameEn = string.Empty;
        private string _nameAr = string.Empty;
        private string? _description;
        private bool _isActive = true;
        private bool _isBuiltin;
        private string _message = string.Empty;
        private bool _isBusy;

        /// <summary>
        /// The argument is true only after the role and its permission grants have gone through the
        /// save path. It is false on cancel, on a missing role and on the Admin refusal.
        /// </summary>
        public event EventHandler<bool>? CloseRequested;

        // ====== Props ======
        public int? Id
        {
            get => _id;
            // Changing Id also changes IsEditMode and Title, so both are announced. Assigning the
            // new id after a create is what turns the dialog into edit mode.
            private set
            {
                if (_id == value) return;
                _id = value;
                OnPropertyChanged(nameof(Id));
                OnPropertyChanged(nameof(IsEditMode));
                OnPropertyChanged(nameof(Title));
            }
        }
        /// <summary>
        /// Zero means no actor was supplied. In that case the current signed-in user is used, and
        /// zero remains only if nobody is signed in.
        /// </summary>
        public int ActorUserId { get; set; }
        public string NameEn
        {
            get => _nameEn;
            set
            {
                if (_nameEn == value) return;
                // The equality check runs before the null fallback. Setting null over an empty
                // value still stores empty and still raises the notifications.
                _nameEn = value ?? string.Empty;
                OnPropertyChanged(nameof(NameEn));
                OnPropertyChanged(nameof(Name));
                OnPropertyChanged(nameof(DisplayNameForUI));
                RaiseCanExec();
            }
        }

        public string NameAr
        {
            get => _nameAr;
            set
            {
                if (_nameAr == value) return;
                _nameAr = value ?? string.Empty;
                OnPropertyChanged(nameof(NameAr));
                OnPropertyChanged(nameof(DisplayNameForUI));
                RaiseCanExec();
            }
        }
        /// <summary>
        /// This is an alias for NameEn. Writing either one updates the same field.
        /// </summary>
        public string Name
        {
            get => NameEn;
            set => NameEn = value;
        }
        /// <summary>
        /// Shows the Arabic name when it has non-blank text, otherwise the English name. For
        /// example, NameAr "  " with NameEn "Sales" shows "Sales".
        /// </summary>
        public string DisplayNameForUI
            => !string.IsNullOrWhiteSpace(NameAr) ? NameAr : NameEn;
        public string? Description
        {
            get => _description;
            set
            {
                _description = value;
                OnPropertyChanged(nameof(Description));
            }
        }

        public bool IsActive
        {
            get => _isActive;
            set
            {
                _isActive = value;
                OnPropertyChanged(nameof(IsActive));
            }
        }

        public bool IsBuiltin
        {
            get => _isBuiltin;
            set
            {
                _isBuiltin = value;
                OnPropertyChanged(nameof(IsBuiltin));
            }
        }

        public bool IsEditMode => Id.HasValue;
        // Dialog title
        public string Title => IsEditMode ? "تعديل الدور" : "إضافة دور";

        public string Message
        {
            get => _message;
            set { _message = value; OnPropertyChanged(nameof(Message)); }
        }

        public bool IsBusy
        {
            get => _isBusy;
            // Re-queries the save command, so the button stays disabled while a load or save is
            // running.
            set { _isBusy = value; OnPropertyChanged(nameof(IsBusy)); RaiseCanExec(); }
        }
        /// <summary>
        /// Rows are rebuilt from the active permissions on each load. Each row's IsGranted is what
        /// gets saved.
        /// </summary>
        public ObservableCollection<RolePermissionRow> Permissions { get; }
        // ====== Commands ======
        private readonly RelayCommand _saveCmd;
        public System.Windows.Input.ICommand SaveCommand => _saveCmd;
        public System.Windows.Input.ICommand CancelCommand { get; }

        // ====== ctor ======
        public RoleDialogViewModel(
            RolesService rolesService,
            PermissionsService permissionsService,
            int? roleId = null,
            int actorUserId = 0)
        {
            _rolesService = rolesService ?? throw new ArgumentNullException(nameof(rolesService));
            _permissionsService = permissionsService ?? throw new ArgumentNullException(nameof(permissionsService));
            Permissions = new ObservableCollection<RolePermissionRow>();
            Id = roleId;

            // The constructor argument wins. A zero falls back to the current user, and
            // SavePermissionsAsync repeats this fallback in case the property was changed later.
            ActorUserId = actorUserId == 0
                ? (AuthService.GetCurrentUser()?.UserId ?? 0)
                : actorUserId;

            // Save is enabled only when nothing is busy and CanSave passes.
            _saveCmd = new RelayCommand(
                async _ => await SaveAsync(),
                _ => !IsBusy && CanSave()   // ✅ أهم شيء
            );

            CancelCommand = new RelayCommand(_ => RequestClose(false));
        }

        /// <summary>
        /// Raises both the command's own event and WPF's requery. Any exception from either call is
        /// swallowed, so a property setter never throws because of it.
        /// </summary>
        private void RaiseCanExec()
        {
            try { _saveCmd.RaiseCanExecuteChanged(); } catch { }
            try { CommandManager.InvalidateRequerySuggested(); } catch { }
        }

        /// <summary>
        /// Both names must have non-blank text. In edit mode a role whose English name is "Admin",
        /// in any letter case, can never be saved. A new role with that name is still allowed.
        /// </summary>
        private bool CanSave()
        {
            if (string.IsNullOrWhiteSpace(NameEn) || string.IsNullOrWhiteSpace(NameAr)) return false;

            // ✅ Admin لا يُعدّل
            if (IsEditMode && string.Equals(NameEn, "Admin", StringComparison.OrdinalIgnoreCase))
                return false;

            return true;
        }
        /// <summary>
        /// Should be awaited once after construction, before the dialog is used.
        /// </summary>
        public async Task InitializeAsync()
        {
            // The new-role path runs outside the try block and never sets IsBusy. Any error while
            // loading permissions here reaches the caller.
            if (!IsEditMode)
            {
                // ✅ async new => لازم نحمل قائمة الصلاحيات أيضاً
                NameEn = string.Empty;
                NameAr = string.Empty;
                await LoadPermissionsForNewAsync();
                return;
            }

            try
            {
                IsBusy = true;
                Message = string.Empty;

                // ✅ اجلب بيانات الدور عبر Service فقط
                var role = await _rolesService.GetByIdAsync(Id!.Value);

                // A missing role shows a warning and closes with false. The finally block still
                // clears IsBusy.
                if (role == null)
                {
                    MessageBox.Show("الدور غير موجود.", "الأدوار",
                                    MessageBoxButton.OK, MessageBoxImage.Warning);
                    RequestClose(false);
                    return;
                }

                NameEn = role.Name ?? string.Empty; // ✅ يفترض role.Name يساوي NameEn من قاعدة البيانات
                // The Arabic name is rebuilt from the trimmed description. This pairs with
                // SaveAsync, which stores NameAr as the description.
                NameAr = string.IsNullOrWhiteSpace(role.Description) ? string.Empty : role.Description.Trim();
                Description = role.Description;
                IsActive = role.IsActive;
                IsBuiltin = role.IsBuiltin;
                await LoadPermissionsForExistingAsync(Id!.Value);
            }
            catch (Exception)
            {
                Message = "حدث خطأ أثناء التحميل.";
                MessageBox.Show(Message, "الأدوار",
                                MessageBoxButton.OK, MessageBoxImage.Warning);
                RequestClose(false);
            }
            finally
            {
                IsBusy = false;
            }
        }
        /// <summary>
        /// SaveAsync repeats the blank-name checks from CanSave so that a direct call also shows a
        /// warning. It returns early on either one without touching IsBusy.
        /// </summary>
        private async Task SaveAsync()
        {
            // ✅ IMPORTANT: Name is EN for DB, AR for UI
            if (string.IsNullOrWhiteSpace(NameEn))
            {
                MessageBox.Show("الاسم الإنجليزي مطلوب (للتخزين).", "الأدوار",
                                MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (string.IsNullOrWhiteSpace(NameAr))
            {
                MessageBox.Show("الاسم العربي مطلوب (للعرض).", "الأدوار",
                                MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                IsBusy = true;
                Message = string.Empty;

                // The trimmed Arabic name is what is stored as the description. The Description
                // property is never sent.
                var desc = NameAr?.Trim();

                if (!IsEditMode)
                {
                    // On failure the service message, or a default, is shown. The dialog stays
                    // open so the user can retry.
                    var (ok, msg, newId) = await _rolesService.CreateAsync(
                        NameEn.Trim(), desc, IsActive, IsBuiltin);

                    if (!ok)
                    {
                        Message = msg ?? "تعذّر إنشاء الدور.";
                        MessageBox.Show(Message, "الأدوار",
                                        MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    // Setting Id switches the dialog to edit mode before the grants are written. A
                    // retry after a failed grant save would therefore update the role rather than
                    // create it again.
                    Id = newId;
                    // SavePermissionsAsync only reports failure through Message and a message box.
                    // The close with true below runs either way.
                    await SavePermissionsAsync(Id.Value);
                    RequestClose(true);
                }
                else
                {
                    // Mirrors the CanSave rule, so an Admin role is refused here even if the
                    // command is invoked directly.
                    if (string.Equals(NameEn, "Admin", StringComparison.OrdinalIgnoreCase))
                    {
                        MessageBox.Show("لا يمكن تعديل خصائص/صلاحيات دور Admin من هنا.", "الأدوار",
                                        MessageBoxButton.OK, MessageBoxImage.Information);
                        RequestClose(false);
                        return;
                    }

                    var (ok, msg) = await _rolesService.UpdateAsync(
                        Id!.Value, NameEn.Trim(), desc, IsActive, IsBuiltin);

                    if (!ok)
                    {
                        Message = msg ?? "تعذّر حفظ التعديلات.";
                        MessageBox.Show(Message, "الأدوار",
                                        MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    await SavePermissionsAsync(Id!.Value);
                    RequestClose(true);
                }
            }
            catch (Exception)
            {
                // Any exception only sets Message. The dialog stays open and the finally block
                // clears IsBusy.
                Message = "حدث خطأ أثناء الحفظ.";
            }
            finally
            {
                IsBusy = false;
            }
        }

        private void RequestClose(bool ok) => CloseRequested?.Invoke(this, ok);
        /// <summary>
        /// Every active permission becomes a row with IsGranted false.
        /// </summary>
        private async Task LoadPermissionsForNewAsync()
        {
            Permissions.Clear();

            var all = await _permissionsService.GetPermissionsAsync(new PermissionSearchFilter
            {
                OnlyActive = true
            });

            foreach (var p in all)
            {
                Permissions.Add(new RolePermissionRow
                {
                    Category = p.Category,
                    Action = p.Action,
                    DisplayName = p.DisplayName,
                    Key = p.Key,
                    IsGranted = false
                });
            }
        }

        /// <summary>
        /// Builds rows only for active permissions. Granted keys that match no active permission
        /// get no row and are left out of the next save.
        /// </summary>
        private async Task LoadPermissionsForExistingAsync(int roleId)
        {
            Permissions.Clear();

            var all = await _permissionsService.GetPermissionsAsync(new PermissionSearchFilter
            {
                OnlyActive = true
            });

            var grantedKeys = await _permissionsService.GetGrantedKeysAsync(roleId);

            // Matching ignores letter case, and a null result counts as no grants. For example, a
            // granted key "roles.edit" ticks a row whose key is "Roles.Edit".
            var grantedSet = new HashSet<string>(
                grantedKeys ?? Array.Empty<string>(),
                StringComparer.OrdinalIgnoreCase
            );

            foreach (var p in all)
            {
                Permissions.Add(new RolePermissionRow
                {
                    Category = p.Category,
                    Action = p.Action,
                    DisplayName = p.DisplayName,
                    Key = p.Key,
                    IsGranted = grantedSet.Contains(p.Key)
                });
            }
        }

        /// <summary>
        /// Collects the keys of ticked rows, removing duplicates while ignoring case, so "A.b" and
        /// "a.B" count as one key. The sequence is lazy and is evaluated when the service
        /// enumerates it. On success, Message takes the service text or a default.
        /// </summary>
        private async Task SavePermissionsAsync(int roleId)
        {
            // نحفظ فقط اللي IsGranted = true
            var grantedKeys = Permissions
                .Where(x => x.IsGranted)
                .Select(x => x.Key)
                .Distinct(StringComparer.OrdinalIgnoreCase);

            int actorId = ActorUserId == 0
                ? (AuthService.GetCurrentUser()?.UserId ?? 0)
                : ActorUserId;

            var (ok, msg) = await _permissionsService.SaveRoleGrantsAsync(roleId, grantedKeys, actorId);

            if (!ok)
            {
                Message = msg ?? "تعذر حفظ الصلاحيات.";
                MessageBox.Show(Message, "الأدوار", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // (اختياري) تحديث رسالة النجاح
            Message = msg ?? "تم حفظ الصلاحيات بنجاح.";
        }


    }
    /// <summary>
    /// One permission in the dialog's list. Only IsGranted raises change notifications. The other
    /// properties are set once when the row is built.
    /// </summary>
    public class RolePermissionRow : BaseViewModel
    {
        public string Category { get; set; } = string.Empty;
        public string Action { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string Key { get; set; } = string.Empty;

        private bool _isGranted;
        /// <summary>
        /// Raises a notification only on a real change, so setting the same value again does not
        /// refresh the binding.
        /// </summary>
        public bool IsGranted
        {
            get => _isGranted;
            set { if (_isGranted != value) { _isGranted = value; OnPropertyChanged(nameof(IsGranted)); } }
        }
    }
}
