/*
 * Code-behind for the users tab. It attaches dialog and export callbacks to the UsersTabViewModel,
 * shows or hides the Assign Roles and Assign Team buttons according to the current auth context,
 * and keeps the user list reloaded. Most collaborators (dialog windows, their view-models, export
 * helpers, the auth context) are found at runtime by type or member name through reflection, so a
 * missing member usually falls through to the next candidate. When a dialog closes with true, the
 * code raises AppEvents.RaiseUsersChanged, invalidates "lookup.lawyers" and calls
 * QueueUsersRefresh, which merges bursts of requests into one Background-priority reload. Heavy
 * InitializeAsync runs once per view-model instance, only while the control is loaded and visible,
 * and is tracked by _initializedVm and _initializingVm.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Media;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using IxreNor.Common;
using IxreNor.Services;
using IxreNor.ViewModels;
using IxreNor.Views;
using IxreNor.Infrastructure.Configuration;

using System.Windows.Data;
using System.Windows.Markup;

namespace IxreNor.Views
{
    public partial class UsersTab : UserControl
    {
        // Hooks
        private bool _addClickHooked;
        /// <summary>
        /// Each of these flags records that the matching Click handler was attached in the
        /// constructor, so a second attempt does not subscribe twice.
        /// </summary>
        private bool _assignClickHooked;
        private bool _assignRolesClickHooked;
        /// <summary>
        /// True while this instance is subscribed to the static AppEvents. Loaded sets it and
        /// Unloaded clears it, so repeated Loaded events (such as when the sidebar re-attaches the
        /// tab) add only one handler. Unsubscribing on Unloaded keeps the static events from
        /// calling into a detached control.
        /// </summary>
        private bool _appEventsHooked;

        // ✅ منع التكرار: Refresh عند المهام/السماح
        private bool _refreshingUsersNow;
        /// <summary>
        /// These two flags merge refresh requests. _refreshQueued means one Background dispatcher
        /// item is pending, and _refreshingUsersNow means a reload is running; while either is
        /// true, new requests are dropped. Both flags are touched only on the UI thread, because
        /// QueueUsersRefresh moves itself there first.
        /// </summary>
        private bool _refreshQueued;

        // ✅ Init once per ViewModel
        private UsersTabViewModel? _initializedVm;
        /// <summary>
        /// _initializedVm is the view-model whose InitializeAsync finished while it was still the
        /// DataContext; _initializingVm is the one whose InitializeAsync is in flight. Both are
        /// compared by reference, so assigning a new view-model instance starts initialization
        /// again.
        /// </summary>
        private UsersTabViewModel? _initializingVm;

        /// <summary>
        /// Order matters: InitializeComponent builds the named elements that FindName needs, and
        /// the event subscriptions must exist before the control is loaded or shown.
        /// </summary>
        public UsersTab()
        {
            InitializeComponent();

            // أزرار الهيدر داخل UsersTab
            if (!_assignClickHooked)
            {
                // Permissions are checked here at construction and again on every Loaded, because
                // the auth context may only become available after the tab is built.
                if (FindName("AssignTeamButton") is Button assignBtn)
                {
                    assignBtn.Click += OnAssignTeamClick;
                    _assignClickHooked = true;
                    ApplyAssignTeamButtonPermissions(assignBtn);
                }
            }

            if (!_assignRolesClickHooked)
            {
                if (FindName("AssignRolesButton") is Button assignRolesBtn)
                {
                    assignRolesBtn.Click += OnAssignRolesClick;
                    _assignRolesClickHooked = true;
                    ApplyAssignRolesButtonPermissions(assignRolesBtn);
                }
            }

            // ✅ إعادة تحميل البيانات عند العودة لصفحة المستخدمين / أو بعد فتح سماح
            Loaded += UsersTab_Loaded_AppEvents;
            // Loaded subscribes to the app-wide user events and Unloaded unsubscribes, so the tab
            // reacts to user changes only while it is in the visual tree.
            Unloaded += UsersTab_Unloaded_AppEvents;

            // كل Initialize هنا UI فقط
            Loaded += UsersTab_Loaded_Initialize;

            // DataContext يتغير فقط
            DataContextChanged += UsersTab_DataContextChanged;

            // ✅ IMPORTANT: refresh when UsersTab becomes visible (sidebar switching)
            IsVisibleChanged += UsersTab_IsVisibleChanged;

            // إذا الـ VM موجود وقت الإنشاء
            if (DataContext is UsersTabViewModel vm0)
            {
                // This covers a DataContext that already exists at construction. Later assignments
                // go through UsersTab_DataContextChanged, which wires the same callbacks again.
                WireVmCallbacks(vm0);
                WireExportCallbacks(vm0);
            }

            // Riyadh time conversion for LastLoginAt
            HookUsersGridForRiyadhTime();
        }

        // ===================== AppEvents =====================
        private void UsersTab_Loaded_AppEvents(object sender, RoutedEventArgs e)
        {
            try
            {
                // This guard makes the handler idempotent. Without it, each extra Loaded would add
                // another handler, and one UsersChanged event would queue several reloads.
                if (_appEventsHooked) return;

                // The static events hold a reference to this control until the matching
                // unsubscription in UsersTab_Unloaded_AppEvents.
                AppEvents.UsersChanged += AppEvents_UsersChanged;
                AppEvents.UserCreated += AppEvents_UserCreated;

                _appEventsHooked = true;
            }
            catch { }
        }

        private void UsersTab_Unloaded_AppEvents(object sender, RoutedEventArgs e)
        {
            try
            {
                // If Unloaded fires without a matching subscription, this returns early so nothing
                // is removed twice.
                if (!_appEventsHooked) return;

                AppEvents.UsersChanged -= AppEvents_UsersChanged;
                AppEvents.UserCreated -= AppEvents_UserCreated;

                _appEventsHooked = false;
            }
            catch { }
        }

        /// <summary>
        /// The handler can run on any thread the raiser uses; QueueUsersRefresh moves the reload
        /// onto the dispatcher. The lookup invalidation has its own try so a failure there still
        /// lets the refresh be queued.
        /// </summary>
        private void AppEvents_UsersChanged()
        {
            try
            {
                try { LookupService.Invalidate("lookup.lawyers"); } catch { }
                QueueUsersRefresh();
            }
            catch { }
        }

        /// <summary>
        /// The event payload is not read. Creating a user gets the same response as a general users
        /// change.
        /// </summary>
        private void AppEvents_UserCreated(UserCreatedEvent evt)
        {
            try
            {
                try { LookupService.Invalidate("lookup.lawyers"); } catch { }
                QueueUsersRefresh();
            }
            catch { }
        }

        // ✅ ربط Callbacks مرة واحدة
        private void WireVmCallbacks(UsersTabViewModel vm)
        {
            // ShowDialog blocks until the window closes and returns true only when the dialog set
            // DialogResult to true; false or null leaves everything unchanged. The result is
            // wrapped in Task.FromResult because the view-model expects an async delegate that
            // returns bool?.
            vm.OpenAddUserDialogRequested = async () =>
            {
                var dlg = new AddUserWindow
                {
                    Owner = Window.GetWindow(this),
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };

                var ok = dlg.ShowDialog();

                if (ok == true)
                {
                    // While this tab is loaded it is also a subscriber, so this raise runs
                    // AppEvents_UsersChanged, which queues the refresh. The explicit
                    // QueueUsersRefresh below then returns early because _refreshQueued is already
                    // true, so only one reload happens.
                    AppEvents.RaiseUsersChanged();

                    try { LookupService.Invalidate("lookup.lawyers"); } catch { }

                    QueueUsersRefresh(); // ✅ يبقى متزامن، وأوسع من مجرد الفلتر
                }

                return await Task.FromResult(ok);
            };

            // The roles dialog type is looked up by name under two candidate names. If neither
            // exists, the user hears the Hand system sound and the callback reports false without
            // opening anything.
            vm.OpenAssignRolesDialogRequested = async (int userId) =>
            {
                Window? dlg =
                    TryCreateWindow("IxreNor.Views.AssignRolesDialog")
                    ?? TryCreateWindow("IxreNor.Views.AssignRolesWindow");

                if (dlg == null)
                {
                    SystemSounds.Hand.Play();
                    return await Task.FromResult<bool?>(false);
                }

                dlg.Owner = Window.GetWindow(this);
                dlg.WindowStartupLocation = WindowStartupLocation.CenterOwner;

                // The id reaches the dialog through a writable id property, a setter method or the
                // window's Tag, whichever TryPassUserIdToDialog finds first.
                TryPassUserIdToDialog(dlg, userId);

                var ok = dlg.ShowDialog();

                // Unlike the add, edit and team paths, this path does not raise UsersChanged, so
                // other subscribers are not notified of a role change.
                if (ok == true)
                {
                    try { LookupService.Invalidate("lookup.lawyers"); } catch { }
                    // ✅ refresh once
                    QueueUsersRefresh();
                }

                return await Task.FromResult(ok);
            };

            // EditUserWindow takes the user id in its constructor. No startup location is set
            // here, so the window uses its own default.
            vm.OpenEditUserDialogRequested = async (int userId) =>
            {
                var dlg = new EditUserWindow(userId)
                {
                    Owner = Window.GetWindow(this)
                };

                var ok = dlg.ShowDialog();

                if (ok == true)
                {
                    AppEvents.RaiseUsersChanged();

                    try { LookupService.Invalidate("lookup.lawyers"); } catch { }

                    QueueUsersRefresh();
                }

                return await Task.FromResult(ok);
            };

            // The id is passed twice: first as a property, method or Tag on the dialog, then into
            // the view-model that EnsureAssignTeamsVm may build. The username comes from the
            // grid's current selection.
            vm.OpenAssignTeamsDialogRequested = async (int userId) =>
            {
                var dlg = new AssignTeamsDialog
                {
                    Owner = Window.GetWindow(this),
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };

                TryPassUserIdToDialog(dlg, userId);
                // This must run after TryPassUserIdToDialog. That call may have written the id
                // into the dialog's Tag, which EnsureAssignTeamsVm reads when the id it receives
                // is not positive. EnsureAssignTeamsVm may also replace the dialog's DataContext.
                EnsureAssignTeamsVm(dlg, userId, TryExtractUsernameFromGrid());

                var ok = dlg.ShowDialog();

                if (ok == true)
                {
                    // ✅ إذا قام بتغيير حالة المستخدم من هناك: تحديث المكونات الأخرى فوراً
                    AppEvents.RaiseUsersChanged();
                    try { LookupService.Invalidate("lookup.lawyers"); } catch { }

                    QueueUsersRefresh();
                }

                return await Task.FromResult(ok);
            };

            // Role add (null id) or edit from the roles and permissions tab: RoleDialog over a
            // RoleDialogViewModel, which saves the role and its permission grants. The view model
            // loads once the window is shown, so a missing role can close it through
            // CloseRequested. The view model reloads its role list when this returns true.
            vm.OpenRoleDialogRequested = async (int? roleId) =>
            {
                var roleVm = new RoleDialogViewModel(new RolesService(), new PermissionsService(), roleId);
                var dlg = new RoleDialog
                {
                    Owner = Window.GetWindow(this),
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    DataContext = roleVm
                };

                dlg.Loaded += async (_, _) =>
                {
                    try { await roleVm.InitializeAsync(); }
                    catch (Exception ex)
                    {
                        MessageBox.Show("تعذّر تحميل بيانات الدور: " + ex.Message, "الأدوار",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                };

                var ok = dlg.ShowDialog();
                return await Task.FromResult(ok);
            };
        }

        // ===================== Export wiring =====================
        private void WireExportCallbacks(UsersTabViewModel vm)
        {
            // Excel
            vm.ExportExcelRequested = async (rows) =>
            {
                try
                {
                    var ok = await DoExportExcelAsync(vm);
                    // The drop-down is unchecked once the export returns, whether it succeeded,
                    // was cancelled or found no rows. If the export throws, the catch below shows
                    // the error and the drop-down keeps its state.
                    CloseExportPopupIfAny();
                    return ok;
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"تعذر تصدير Excel: {ex.Message}", "تصدير",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }
            };

            // PDF
            vm.ExportPdfRequested = async (rows) =>
            {
                // This mirrors the Excel callback, using DoExportPdfAsync and its own error
                // caption.
                try
                {
                    var ok = await DoExportPdfAsync(vm);
                    CloseExportPopupIfAny();
                    return ok;
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"تعذر تصدير PDF: {ex.Message}", "تصدير",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }
            };
        }

        /// <summary>
        /// Unchecks the ExportDropDown toggle, so any popup bound to its IsChecked closes with it.
        /// A missing element is simply ignored.
        /// </summary>
        private void CloseExportPopupIfAny()
        {
            try
            {
                if (FindName("ExportDropDown") is ToggleButton tb)
                    tb.IsChecked = false;
            }
            catch { }
        }

        /// <summary>
        /// Uses the first of these property names that exists on the auth object. If that property
        /// holds null, blank or a non-string value, later names are not tried and the Windows
        /// account name is used. Example: an auth object with DisplayName = "" and Username = "x"
        /// produces Environment.UserName, not "x".
        /// </summary>
        private static string GetExporterDisplayName()
        {
            try
            {
                // حاول من AuthContext (مرن)
                var auth = TryGetAuthContext();
                if (auth != null)
                {
                    var p =
                        auth.GetType().GetProperty("DisplayName")
                        ?? auth.GetType().GetProperty("FullName")
                        ?? auth.GetType().GetProperty("Username")
                        ?? auth.GetType().GetProperty("UserName")
                        ?? auth.GetType().GetProperty("Name");

                    var v = p?.GetValue(auth) as string;
                    if (!string.IsNullOrWhiteSpace(v))
                        return v;
                }
            }
            catch { }

            return Environment.UserName;
        }

        /// <summary>
        /// Tries the configured office logo first, but only if the file exists on disk. Next it
        /// tries Assets/Brand/logo.png under the application base directory. It returns null when
        /// neither is found, and the export helpers receive that null as-is.
        /// </summary>
        private static string? ResolveBrandLogoPath()
        {
            try
            {
                var configured = ConfigStore.EffectiveOfficeLogoPath;
                if (!string.IsNullOrWhiteSpace(configured) && File.Exists(configured))
                    return configured;
            }
            catch { }

            try
            {
                var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "Brand", "logo.png");
                if (File.Exists(path)) return path;
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Tries a fixed absolute path first, then the same application-relative
        /// Assets/Brand/logo.png that ResolveBrandLogoPath uses. With no configured logo, header
        /// and footer therefore resolve to the same file.
        /// </summary>
        private static string? ResolveFooterLogoPath()
        {
            string footerLogoPath = @"E:\melrinixV1.1\IxreNor\Assets\Brand\logo.png";

            try
            {
                if (File.Exists(footerLogoPath))
                    return footerLogoPath;
            }
            catch { }

            try
            {
                var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "Brand", "logo.png");
                if (File.Exists(path))
                    return path;
            }
            catch { }

            return null;
        }

        /// <summary>
        /// The stamp is UTC with minute precision, in the form UsersExport_yyyyMMdd_HHmm.xlsx. Two
        /// exports in the same minute suggest the same name, and the save dialog then asks before
        /// overwriting.
        /// </summary>
        private static string SuggestedFileName(string baseName, string ext)
        {
            var stamp = DateTime.UtcNow.ToString("yyyyMMdd_HHmm", System.Globalization.CultureInfo.InvariantCulture);
            return $"{baseName}_{stamp}{ext}";
        }

        // ✅ الجوهر: استدعاء ExportUsersAsync عبر Reflection بشكل مرن
        private async Task<bool?> DoExportExcelAsync(UsersTabViewModel vm)
        {
            // An empty or missing list is reported before any file dialog opens, so no file is
            // created.
            if (vm == null || vm.Items == null || vm.Items.Count == 0)
            {
                MessageBox.Show("لا توجد بيانات ظاهرة للتصدير.", "تصدير",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }

            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                AddExtension = true,
                DefaultExt = ".xlsx",
                Filter = "Excel Workbook (*.xlsx)|*.xlsx",
                FileName = SuggestedFileName("UsersExport", ".xlsx"),
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
            };

            // Cancelling the save dialog returns false without showing a message.
            if (dlg.ShowDialog(Window.GetWindow(this)) != true)
                return false;

            // The exporter name and logo paths are resolved only after a file has been chosen, so
            // a cancelled export does no file-system probing.
            var exporter = GetExporterDisplayName();
            var logo = ResolveBrandLogoPath();
            var footerLogo = ResolveFooterLogoPath();

            try
            {
                // The helper class is located by full name. If it is absent, the exception below
                // is caught by the outer catch and shown to the user as an export failure.
                var t =
                    Type.GetType("IxreNor.Helpers.Export.ExportExcelHelper")
                    ?? Assembly.GetExecutingAssembly().GetType("IxreNor.Helpers.Export.ExportExcelHelper");

                if (t == null)
                    throw new InvalidOperationException("ExportExcelHelper غير موجود.");

                // Every public static overload named ExportUsersAsync is a candidate. The first
                // one whose shape fits and whose Invoke does not throw is used.
                var candidates = t.GetMethods(BindingFlags.Public | BindingFlags.Static)
                    .Where(m => m.Name == "ExportUsersAsync")
                    .ToList();

                if (candidates.Count == 0)
                    throw new InvalidOperationException("لم يتم العثور على ExportUsersAsync داخل ExportExcelHelper.");

                // Rows are passed as a List<object> copy. A helper parameter typed as a specific
                // IEnumerable<T> cannot accept that list, so Invoke throws an ArgumentException,
                // the empty catch swallows it, and the loop tries the next overload.
                var rowsAsObjects = vm.Items.Cast<object>().ToList();

                object? taskObj = null;
                var invoked = false;

                foreach (var m in candidates)
                {
                    var ps = m.GetParameters();

                    try
                    {
                        // IEnumerable, path, exportedBy, [generatedUtc], [logoPath], [footerLogoPath], [ct]
                        if (ps.Length >= 3 &&
                            typeof(IEnumerable).IsAssignableFrom(ps[0].ParameterType) &&
                            ps[1].ParameterType == typeof(string) &&
                            ps[2].ParameterType == typeof(string))
                        {
                            // Optional arguments are filled by position: the 4th gets the
                            // generation time in UTC, the 5th the logo, the 6th the footer logo
                            // and the 7th null. For a value-type parameter such as a
                            // CancellationToken, Invoke passes the default value for null.
                            // Example: a 5-parameter overload receives rows, path, exporter,
                            // DateTime.UtcNow and logo.
                            object?[] args = new object?[ps.Length];
                            args[0] = rowsAsObjects;
                            args[1] = dlg.FileName;
                            args[2] = exporter;
                            if (ps.Length > 3) args[3] = DateTime.UtcNow;
                            if (ps.Length > 4) args[4] = logo;
                            if (ps.Length > 5) args[5] = footerLogo;
                            if (ps.Length > 6) args[6] = null;

                            // For an async helper, Invoke returns the Task without waiting for it.
                            // The break keeps the first successful call.
                            taskObj = m.Invoke(null, args);
                            invoked = true;
                            break;
                        }
                    }
                    catch
                    {
                        // جرّب التوقيع التالي (بدون رمي من هنا)
                    }
                }

                // Awaiting here sends exceptions thrown inside the helper's async body to the
                // catch below, which then shows the failure instead of the success message.
                if (!invoked)
                    throw new InvalidOperationException("تعذر استدعاء ExportUsersAsync داخل ExportExcelHelper.");

                if (taskObj is Task taskExport)
                    await taskExport;

                MessageBox.Show("تم تصدير Excel بنجاح.", "تصدير",
                    MessageBoxButton.OK, MessageBoxImage.Information);

                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"تعذر تنفيذ التصدير عبر ExportExcelHelper: {ex.Message}", "تصدير",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        /// <summary>
        /// The PDF export follows the same steps as the Excel export. The difference is that each
        /// matching overload is first given the live vm.Items collection, and if that Invoke
        /// throws, the same overload is tried again with a List&lt;object&gt; copy before moving to
        /// the next candidate.
        /// </summary>
        private async Task<bool?> DoExportPdfAsync(UsersTabViewModel vm)
        {
            if (vm == null || vm.Items == null || vm.Items.Count == 0)
            {
                MessageBox.Show("لا توجد بيانات ظاهرة للتصدير.", "تصدير",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }

            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                AddExtension = true,
                DefaultExt = ".pdf",
                Filter = "PDF document (*.pdf)|*.pdf",
                FileName = SuggestedFileName("UsersExport", ".pdf"),
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
            };

            if (dlg.ShowDialog(Window.GetWindow(this)) != true)
                return false;

            var exporter = GetExporterDisplayName();
            var logo = ResolveBrandLogoPath();
            var footerLogo = ResolveFooterLogoPath();

            try
            {
                var t =
                    Type.GetType("IxreNor.Helpers.Export.ExportPdfHelper")
                    ?? Assembly.GetExecutingAssembly().GetType("IxreNor.Helpers.Export.ExportPdfHelper");

                if (t == null)
                    throw new InvalidOperationException("ExportPdfHelper غير موجود.");

                var candidates = t.GetMethods(BindingFlags.Public | BindingFlags.Static)
                    .Where(m => m.Name == "ExportUsersAsync")
                    .ToList();

                if (candidates.Count == 0)
                    throw new InvalidOperationException("لم يتم العثور على ExportUsersAsync داخل ExportPdfHelper.");

                // محاولة 1: توقيع مطابق (ObservableCollection)
                var rowsOC = vm.Items;
                // The copy is built in advance so the retry in the catch block can use it without
                // touching vm.Items again.
                var rowsAsObjects = vm.Items.Cast<object>().ToList();

                object? taskObj = null;
                var invoked = false;

                foreach (var m in candidates)
                {
                    var ps = m.GetParameters();

                    try
                    {
                        if (ps.Length >= 3 &&
                            typeof(IEnumerable).IsAssignableFrom(ps[0].ParameterType) &&
                            ps[1].ParameterType == typeof(string) &&
                            ps[2].ParameterType == typeof(string))
                        {
                            object?[] args = new object?[ps.Length];
                            // The first attempt passes the view-model's own collection, so a
                            // helper parameter typed as that collection, or an interface it
                            // implements, binds on the first try.
                            args[0] = rowsOC;
                            args[1] = dlg.FileName;
                            args[2] = exporter;
                            if (ps.Length > 3) args[3] = DateTime.UtcNow;
                            if (ps.Length > 4) args[4] = logo;
                            if (ps.Length > 5) args[5] = footerLogo;
                            if (ps.Length > 6) args[6] = null;

                            taskObj = m.Invoke(null, args);
                            invoked = true;
                            break;
                        }
                    }
                    catch
                    {
                        // محاولة ثانية: IEnumerable<object>
                        try
                        {
                            // The same positional filling is used as in the first attempt, with
                            // only the rows argument changed.
                            object?[] args2 = new object?[ps.Length];
                            args2[0] = rowsAsObjects;
                            args2[1] = dlg.FileName;
                            args2[2] = exporter;
                            if (ps.Length > 3) args2[3] = DateTime.UtcNow;
                            if (ps.Length > 4) args2[4] = logo;
                            if (ps.Length > 5) args2[5] = footerLogo;
                            if (ps.Length > 6) args2[6] = null;

                            taskObj = m.Invoke(null, args2);
                            invoked = true;
                            break;
                        }
                        catch
                        {
                            // تجربة التوقيع التالي
                        }
                    }
                }

                // As with Excel, awaiting the returned Task sends errors from the helper's async
                // body to the catch below.
                if (!invoked)
                    throw new InvalidOperationException("تعذر استدعاء ExportUsersAsync داخل ExportPdfHelper.");

                if (taskObj is Task taskPdf)
                    await taskPdf;

                MessageBox.Show("تم تصدير PDF بنجاح.", "تصدير",
                    MessageBoxButton.OK, MessageBoxImage.Information);

                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"تعذر تنفيذ التصدير عبر ExportPdfHelper: {ex.Message}", "تصدير",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        // ===================== Buttons: Add + Assign Teams =====================

        private void OnAddUserClick(object sender, RoutedEventArgs e) => OpenAddUserDialog();
        /// <summary>
        /// Permission is checked again at click time because the button state was set at
        /// construction or Loaded, and the auth context may have changed since. A denied click only
        /// plays the Exclamation sound.
        /// </summary>
        private void OnAssignTeamClick(object sender, RoutedEventArgs e) { if (!CanAssignTeam()) { System.Media.SystemSounds.Exclamation.Play(); return; } OpenAssignTeamsDialog(); }
        private void OnAssignRolesClick(object sender, RoutedEventArgs e) { if (!CanAssignRoles()) { System.Media.SystemSounds.Exclamation.Play(); return; } OpenAssignRolesDialog(); }

        /// <summary>
        /// This synchronous path does the same as the view-model callback. GetValueOrDefault treats
        /// a null dialog result as false.
        /// </summary>
        private void OpenAddUserDialog()
        {
            var dlg = new AddUserWindow 
            { 
                Owner = Window.GetWindow(this), 
                WindowStartupLocation = WindowStartupLocation.CenterOwner 
            };
            var ok = dlg.ShowDialog();

            if (ok.GetValueOrDefault())
            {
                IxreNor.Common.AppEvents.RaiseUsersChanged();
                try { LookupService.Invalidate("lookup.lawyers"); } catch { }
                QueueUsersRefresh();
            }
        }

        /// <summary>
        /// The selected grid row supplies the user. The id stays 0 when nothing is selected or the
        /// row has no int Id, UserId or TargetUserId property.
        /// </summary>
        private void OpenAssignTeamsDialog()
        {
            object? selectedUser = null;
            int userId = 0;

            try
            {
                if (FindName("UsersGrid") is DataGrid grid)
                {
                    selectedUser = grid.SelectedItem;
                    userId = TryExtractUserId(selectedUser);
                }
            }
            catch { }

            var dlg = new AssignTeamsDialog
            {
                Owner = Window.GetWindow(this),
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            // The id is passed only when positive. The row object is always offered, and that call
            // does nothing for null. With no selection, EnsureAssignTeamsVm gets 0 and a null
            // username and can only recover an id from the dialog's Tag.
            if (userId > 0) TryPassUserIdToDialog(dlg, userId);
            TryPassSelectedUserToDialog(dlg, selectedUser);
            EnsureAssignTeamsVm(dlg, userId, TryExtractUsername(selectedUser));

            var ok = dlg.ShowDialog();

            if (ok.GetValueOrDefault())
            {
                IxreNor.Common.AppEvents.RaiseUsersChanged();
                try { LookupService.Invalidate("lookup.lawyers"); } catch { }
                QueueUsersRefresh();
            }
        }

        /// <summary>
        /// Same selection lookup as the teams path, but the dialog window is created by name
        /// through TryCreateWindow.
        /// </summary>
        private void OpenAssignRolesDialog()
        {
            int userId = 0;
            object? selectedUser = null;

            try
            {
                if (FindName("UsersGrid") is DataGrid grid)
                {
                    selectedUser = grid.SelectedItem;
                    userId = TryExtractUserId(selectedUser);
                }
            }
            catch { }

            Window? dlg =
                TryCreateWindow("IxreNor.Views.AssignRolesDialog")
                ?? TryCreateWindow("IxreNor.Views.AssignRolesWindow");

            if (dlg == null)
            {
                SystemSounds.Hand.Play();
                return;
            }

            dlg.Owner = Window.GetWindow(this);
            dlg.WindowStartupLocation = WindowStartupLocation.CenterOwner;

            // The row object is passed only when no positive id was found. For example, a row
            // whose Id is a long gives userId 0, so the whole row is handed to the dialog instead.
            if (userId > 0) TryPassUserIdToDialog(dlg, userId);
            else TryPassSelectedUserToDialog(dlg, selectedUser);

            var ok = dlg.ShowDialog();

            if (ok.GetValueOrDefault())
            {
                IxreNor.Common.AppEvents.RaiseUsersChanged();
                try { LookupService.Invalidate("lookup.lawyers"); } catch { }
                QueueUsersRefresh();
            }
        }

        /// <summary>
        /// Gives the teams dialog a view-model that knows the user. It reuses a DataContext of the
        /// expected type when there is one; otherwise it builds a new AssignTeamsDialogViewModel
        /// from the UsersService and the id; as a last resort it updates whatever DataContext the
        /// dialog has. Every failure is swallowed, so the dialog still opens.
        /// </summary>
        private void EnsureAssignTeamsVm(Window dlg, int userId, string? username)
        {
            try
            {
                if (userId <= 0)
                {
                    // Falls back to an id left in the window's Tag, such as one written by
                    // TryPassUserIdToDialog. Both a boxed int and a numeric string are accepted;
                    // for example, a Tag of "42" gives 42.
                    var tag = dlg.Tag;
                    if (tag is int tInt) userId = tInt;
                    else if (dlg.Tag is string ts && int.TryParse(ts, out var t2)) userId = t2;
                }

                var existing = dlg.DataContext;
                // This is a name-only lookup. If it returns null, both the reuse and construction
                // branches are skipped and only the generic fallback at the end runs.
                var dlgType = Type.GetType("IxreNor.ViewModels.AssignTeamsDialogViewModel");

                // An existing view-model of the right type keeps its state: it only receives the
                // id, and its InitializeAsync or LoadAsync is called.
                if (existing != null && dlgType != null && dlgType.IsInstanceOfType(existing))
                {
                    TrySetUserIdOnExistingVm(existing, userId);
                    TryInvokeVmInitialize(existing);
                    return;
                }

                // A new view-model can only be built when a UsersService instance can be found
                // through the tab's view-model or the application resources.
                var usersService = ResolveUsersService();
                if (usersService != null && dlgType != null)
                {
                    // An exact-signature lookup is tried first. If it finds nothing, the first
                    // public constructor whose first parameter accepts the service and whose
                    // second parameter is int is used.
                    var ctor =
                        dlgType.GetConstructor(new[] { usersService.GetType(), typeof(int), typeof(string) }) ??
                        dlgType.GetConstructor(new[] { usersService.GetType(), typeof(int), typeof(string).GetType() });

                    if (ctor == null)
                    {
                        foreach (var c in dlgType.GetConstructors())
                        {
                            var ps = c.GetParameters();
                            if (ps.Length >= 2 && ps[0].ParameterType.IsAssignableFrom(usersService.GetType()) && ps[1].ParameterType == typeof(int))
                            {
                                ctor = c;
                                break;
                            }
                        }
                    }

                    if (ctor != null)
                    {
                        object? vm;
                        // The three-argument call may pass a null username. If it throws, for
                        // example because the constructor has only two parameters, it is retried
                        // with two arguments only when the constructor really takes two; otherwise
                        // no view-model is made.
                        try { vm = ctor.Invoke(new object[] { usersService, userId, username! }); }
                        catch { vm = ctor.GetParameters().Length == 2 ? ctor.Invoke(new object[] { usersService, userId }) : null; }

                        if (vm != null)
                        {
                            // The new view-model replaces the dialog's DataContext before the
                            // dialog is shown, so its bindings resolve against it from the start.
                            dlg.DataContext = vm;
                            TryInvokeVmInitialize(vm);
                            return;
                        }
                    }
                }

                // Reached when construction was not possible. Any non-null DataContext, whatever
                // its type, gets the id and an initialize call.
                if (existing != null)
                {
                    TrySetUserIdOnExistingVm(existing, userId);
                    TryInvokeVmInitialize(existing);
                }
            }
            catch { }
        }

        /// <summary>
        /// Looks through every instance property, then every field, public or not, on the tab's
        /// view-model, and returns the first value whose runtime type name is exactly
        /// IxreNor.Services.UsersService; a subclass does not match. Next it checks the
        /// "UsersService" application resource. A property getter that throws ends the whole search
        /// through the outer catch, which returns null.
        /// </summary>
        private object? ResolveUsersService()
        {
            try
            {
                var vmObj = this.DataContext;
                if (vmObj != null)
                {
                    foreach (var p in vmObj.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    {
                        var v = p.CanRead ? p.GetValue(vmObj) : null;
                        if (v != null && v.GetType().FullName == "IxreNor.Services.UsersService")
                            return v;
                    }

                    foreach (var f in vmObj.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    {
                        var v = f.GetValue(vmObj);
                        if (v != null && v.GetType().FullName == "IxreNor.Services.UsersService")
                            return v;
                    }
                }

                if (Application.Current?.Resources != null && Application.Current.Resources.Contains("UsersService"))
                {
                    var v = Application.Current.Resources["UsersService"];
                    if (v != null && v.GetType().FullName == "IxreNor.Services.UsersService")
                        return v;
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Prefers a parameterless InitializeAsync over LoadAsync, public or not. The returned Task
        /// is not awaited, so loading can continue after the dialog opens, and exceptions from the
        /// async body do not reach this catch.
        /// </summary>
        private static void TryInvokeVmInitialize(object vm)
        {
            try
            {
                var mi =
                    vm.GetType().GetMethod("InitializeAsync", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) ??
                    vm.GetType().GetMethod("LoadAsync", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);

                if (mi == null) return;

                mi.Invoke(vm, null);
            }
            catch { }
        }

        /// <summary>
        /// Ids of 0 or less are ignored. A writable TargetUserId, UserId or SelectedUserId property
        /// is used first, in that order. A setter method is tried only when no writable property
        /// was found.
        /// </summary>
        private static void TrySetUserIdOnExistingVm(object vm, int userId)
        {
            if (userId <= 0) return;

            try
            {
                var t = vm.GetType();
                var p = t.GetProperty("TargetUserId", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                        ?? t.GetProperty("UserId", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                        ?? t.GetProperty("SelectedUserId", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                if (p != null && p.CanWrite)
                {
                    p.SetValue(vm, userId);
                    return;
                }

                var m = t.GetMethod("SetTargetUserId", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(int) }, null)
                        ?? t.GetMethod("SetUserId", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(int) }, null);

                if (m != null)
                {
                    _ = m.Invoke(vm, new object[] { userId });
                }
            }
            catch { }
        }

        /// <summary>
        /// Reads the username from the grid's current selection and returns null when nothing is
        /// selected.
        /// </summary>
        private string? TryExtractUsernameFromGrid()
        {
            try
            {
                if (FindName("UsersGrid") is DataGrid grid && grid.SelectedItem != null)
                    return TryExtractUsername(grid.SelectedItem);
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Only the first of these property names found on the row is considered. If it is not a
        /// string, null is returned without trying the later names. Example: a row with both
        /// Username and Email returns Username.
        /// </summary>
        private static string? TryExtractUsername(object? selectedUser)
        {
            if (selectedUser == null) return null;

            try
            {
                var t = selectedUser.GetType();
                var p = t.GetProperty("Username")
                        ?? t.GetProperty("UserName")
                        ?? t.GetProperty("Login")
                        ?? t.GetProperty("Email");

                if (p != null && p.PropertyType == typeof(string))
                    return p.GetValue(selectedUser) as string;
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Id must hold a boxed int; a long or string Id falls through to UserId, then
        /// TargetUserId. The result is 0 when none of them yields an int, and callers treat 0 as no
        /// selection.
        /// </summary>
        private static int TryExtractUserId(object? selectedUser)
        {
            try
            {
                if (selectedUser == null) return 0;

                var t = selectedUser.GetType();

                if (t.GetProperty("Id", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(selectedUser) is int id0)
                    return id0;

                var pUserId = t.GetProperty("UserId", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                             ?? t.GetProperty("TargetUserId", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                if (pUserId?.GetValue(selectedUser) is int id1)
                    return id1;
            }
            catch { }

            return 0;
        }

        /// <summary>
        /// The type is searched by name in three places. It must derive from Window and have a
        /// public parameterless constructor. Any failure, including an exception from the window's
        /// own constructor, returns null.
        /// </summary>
        private static Window? TryCreateWindow(string fullTypeName)
        {
            try
            {
                var t = Type.GetType(fullTypeName)
                        ?? Assembly.GetExecutingAssembly().GetType(fullTypeName)
                        ?? Application.Current?.GetType().Assembly?.GetType(fullTypeName);

                if (t == null) return null;
                if (!typeof(Window).IsAssignableFrom(t)) return null;

                return Activator.CreateInstance(t) as Window;
            }
            catch { return null; }
        }

        /// <summary>
        /// The target is the dialog's DataContext when set, otherwise the window itself. The order
        /// is a writable TargetUser or SelectedUser property, then SetTargetUser(object), then the
        /// window's Tag. A SetValue that throws, such as on a type mismatch, moves on to the next
        /// option.
        /// </summary>
        private static void TryPassSelectedUserToDialog(Window dlg, object? selectedUser)
        {
            if (selectedUser == null) return;

            var target = dlg.DataContext ?? (object)dlg;
            var tType = target.GetType();

            var pTarget = tType.GetProperty("TargetUser", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                          ?? tType.GetProperty("SelectedUser", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

            if (pTarget != null && pTarget.CanWrite)
            {
                try { pTarget.SetValue(target, selectedUser); return; } catch { }
            }

            var m = tType.GetMethod("SetTargetUser", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(object) }, null);
            if (m != null)
            {
                try
                {
                    _ = m.Invoke(target, new object[] { selectedUser });
                    return;
                }
                catch { }
            }

            // The Tag is always set on the window, even when the earlier lookups ran against its
            // DataContext.
            var pTag = dlg.GetType().GetProperty("Tag", BindingFlags.Instance | BindingFlags.Public);
            if (pTag != null && pTag.CanWrite)
            {
                try { pTag.SetValue(dlg, selectedUser); } catch { }
            }
        }

        /// <summary>
        /// Works like TryPassSelectedUserToDialog but passes an int id and does not check it. The
        /// view-model callbacks call it with whatever id they received; the click handlers pass
        /// only positive ids.
        /// </summary>
        private static void TryPassUserIdToDialog(Window dlg, int userId)
        {
            var target = dlg.DataContext ?? (object)dlg;
            var tType = target.GetType();

            var pTarget = tType.GetProperty("TargetUserId", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                          ?? tType.GetProperty("UserId", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                          ?? tType.GetProperty("SelectedUserId", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

            if (pTarget != null && pTarget.CanWrite)
            {
                try { pTarget.SetValue(target, userId); return; } catch { }
            }

            var m = tType.GetMethod("SetTargetUserId", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(int) }, null)
                    ?? tType.GetMethod("SetUserId", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(int) }, null);

            if (m != null)
            {
                try
                {
                    _ = m.Invoke(target, new object[] { userId });
                    return;
                }
                catch { }
            }

            var pTag = dlg.GetType().GetProperty("Tag", BindingFlags.Instance | BindingFlags.Public);
            if (pTag != null && pTag.CanWrite)
            {
                try { pTag.SetValue(dlg, userId); } catch { }
            }
        }

        // ===================== Permissions (Admin/TeamLead) =====================

        private void ApplyAssignTeamButtonPermissions(Button assignBtn)
        {
            // A user without the right sees no button at all: it is both disabled and collapsed.
            var allowed = CanAssignTeam();
            assignBtn.IsEnabled = allowed;
            assignBtn.Visibility = allowed ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ApplyAssignRolesButtonPermissions(Button assignRolesBtn)
        {
            var allowed = CanAssignRoles();
            assignRolesBtn.IsEnabled = allowed;
            assignRolesBtn.Visibility = allowed ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// ✅ تعيين الفريق مسموح فقط للمدير (Admin) أو قائد الفريق (TeamLead)
        /// </summary>
        private bool CanAssignTeam()
        {
            var auth = TryGetAuthContext();
            if (auth == null) return false;

            // admin check (عدة صيغات محتملة)
            var adminRoles = new[] { "Admin", "مدير" };
            // English and Arabic spellings are both listed, because the match is left entirely to
            // the auth object's own comparison.
            var teamLeadRoles = new[] { "TeamLead", "قائد فريق", "قائد الفريق" };

            // Reflection helpers (مرن)
            var mi = auth.GetType().GetMethod("HasAnyRole", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (mi != null)
            {
                try
                {
                    if (InvokeHasAnyRole(auth, mi, adminRoles)) return true;
                    if (InvokeHasAnyRole(auth, mi, teamLeadRoles)) return true;
                }
                catch { }
            }

            var miHasRole = auth.GetType().GetMethod("HasRole", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(string) }, null);
            if (miHasRole != null)
            {
                try
                {
                    foreach (var r in adminRoles) if (InvokeHasRole(auth, miHasRole, r)) return true;
                    foreach (var r in teamLeadRoles) if (InvokeHasRole(auth, miHasRole, r)) return true;
                }
                catch { }
            }

            var miPerm = auth.GetType().GetMethod("HasPermission", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(string) }, null);
            if (miPerm != null)
            {
                try
                {
                    // These permission codes are checked only after both role checks have failed.
                    foreach (var p in new[] { "Users.AssignTeam", "Users.AssignTeams", "Users.ManageTeams" })
                        if (InvokeHasPermission(auth, miPerm, p)) return true;
                }
                catch { }
            }

            return false;
        }

        /// <summary>
        /// ✅ منح الصلاحيات مسموح فقط للمدير (Admin) أو قائد الفريق (TeamLead)
        /// </summary>
        private bool CanAssignRoles()
        {
            var auth = TryGetAuthContext();
            if (auth == null) return false;

            var adminRoles = new[] { "Admin", "مدير", "مدير النظام", "مديرالنظام" };
            var teamLeadRoles = new[] { "TeamLead", "قائد فريق", "قائدالفريق", "قائد الفريق" };
 
            var permCodes = new[] { "Users.AssignRoles", "Users.ManageRoles", "Users.EditRoles" };

            var miPerm = auth.GetType().GetMethod("HasPermission", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(string) }, null);
            if (miPerm != null)
            {
                try
                {
                    foreach (var p in permCodes)
                        if (InvokeHasPermission(auth, miPerm, p)) return true;
                }
                catch { }
            }

            // HasAnyRole(string[] | IEnumerable<string>) or HasRole(string)
            var miHasAny = auth.GetType().GetMethod("HasAnyRole", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (miHasAny != null)
            {
                try
                {
                    if (InvokeHasAnyRole(auth, miHasAny, adminRoles)) return true;
                    if (InvokeHasAnyRole(auth, miHasAny, teamLeadRoles)) return true;
                }
                catch { }
            }

            var miHasRole = auth.GetType().GetMethod("HasRole", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(string) }, null);
            if (miHasRole != null)
            {
                try
                {
                    foreach (var r in adminRoles) if (InvokeHasRole(auth, miHasRole, r)) return true;
                    foreach (var r in teamLeadRoles) if (InvokeHasRole(auth, miHasRole, r)) return true;
                }
                catch { }
            }

            return false;
        }

        /// <summary>
        /// The string[] is passed as-is. It binds to a string[] parameter, or to an interface it
        /// implements such as IEnumerable&lt;string&gt;. A parameter typed as List&lt;string&gt;
        /// makes Invoke throw, and the caller's catch moves to its next stage. A non-bool return
        /// counts as false.
        /// </summary>
        private static bool InvokeHasAnyRole(object auth, MethodInfo mi, string[] roles)
        {
            var ps = mi.GetParameters();
            if (ps.Length == 1 && ps[0].ParameterType == typeof(string[]))
            {
                var r = mi.Invoke(auth, new object[] { roles });
                return r is bool b && b;
            }

            // IEnumerable<string>
            if (ps.Length == 1 && typeof(IEnumerable).IsAssignableFrom(ps[0].ParameterType))
            {
                var r = mi.Invoke(auth, new object[] { roles });
                return r is bool b && b;
            }

            return false;
        }

        /// <summary>
        /// Only a boxed true counts; any other return value, including null, is treated as no role.
        /// </summary>
        private static bool InvokeHasRole(object auth, MethodInfo mi, string role)
        {
            var r = mi.Invoke(auth, new object[] { role });
            return r is bool b && b;
        }

        /// <summary>
        /// Same rule as InvokeHasRole: only a boxed true grants the permission.
        /// </summary>
        private static bool InvokeHasPermission(object auth, MethodInfo mi, string perm)
        {
            var r = mi.Invoke(auth, new object[] { perm });
            return r is bool b && b;
        }

        /// <summary>
        /// Returns the first non-null candidate from four sources: the "AuthContext" application
        /// resource, the "AuthContext" entry in Application.Properties, a static Current or
        /// Instance property or field on the AuthContext type, and finally the main window's
        /// DataContext. Null makes every permission check return false.
        /// </summary>
        private static object? TryGetAuthContext()
        {
            try
            {
                if (Application.Current?.Resources != null && Application.Current.Resources.Contains("AuthContext"))
                {
                    var v = Application.Current.Resources["AuthContext"];
                    if (v != null) return v;
                }
            }
            catch { }

            try
            {
                if (Application.Current?.Properties != null && Application.Current.Properties.Contains("AuthContext"))
                {
                    var v = Application.Current.Properties["AuthContext"];
                    if (v != null) return v;
                }
            }
            catch { }

            try
            {
                var t = Type.GetType("IxreNor.Infrastructure.Auth.AuthContext");
                if (t != null)
                {
                    var p = t.GetProperty("Current", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                            ?? t.GetProperty("Instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);

                    if (p != null)
                    {
                        var v = p.GetValue(null);
                        if (v != null) return v;
                    }

                    var f = t.GetField("Current", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                            ?? t.GetField("Instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);

                    if (f != null)
                    {
                        var v = f.GetValue(null);
                        if (v != null) return v;
                    }
                }
            }
            catch { }

            try
            {
                if (Application.Current?.MainWindow is FrameworkElement fe)
                {
                    var dc = fe.DataContext;
                    if (dc != null)
                    {
                        // Matches by type name only. For example, a DataContext type named
                        // SessionAuthViewModel would be accepted, while MainViewModel would not.
                        var n = dc.GetType().Name ?? "";
                        if (n.Contains("Auth", StringComparison.OrdinalIgnoreCase))
                            return dc;
                    }
                }
            }
            catch { }

            return null;
        }

        // ===================== Riyadh time adjustments =====================

        /// <summary>
        /// Converts UTC DateTime (assumed) to DateTime local tz: UTC+03 (Riyadh).
        /// If the underlying source is DateTime with Kind=Utc, standard conversion works.
        /// </summary>
        private sealed class KsaTimeConverter : IValueConverter
        {
            // UTC+03 fixed (Riyadh)
            private static readonly TimeZoneInfo RiyadhTz = ResolveRiyadhTimeZone();

            /// <summary>
            /// Tries the Windows zone id, then the IANA id. If neither resolves, a custom zone with
            /// a fixed offset of +03:00 and no daylight-saving rules is used. The static field is
            /// filled once, the first time the converter class is used.
            /// </summary>
            private static TimeZoneInfo ResolveRiyadhTimeZone()
            {
                try { return TimeZoneInfo.FindSystemTimeZoneById("Arabian Standard Time"); } catch { }
                try { return TimeZoneInfo.FindSystemTimeZoneById("Asia/Riyadh"); } catch { }
                return TimeZoneInfo.CreateCustomTimeZone(
                    "KSA-Fallback-UTC+03",
                    TimeSpan.FromHours(3),
                    "KSA (UTC+03) Fallback",
                    "KSA (+03)");
            }
            /// <summary>
            /// Only the DateTime Kind decides the conversion. Utc values move to Riyadh time, so
            /// 21:30 UTC shows as 00:30 on the next day. Local values are first turned into UTC.
            /// Unspecified values are returned unchanged. A DateTimeOffset becomes its UtcDateTime,
            /// whose Kind is Utc, and is converted. Other types pass through untouched.
            /// </summary>
            public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
            {
                if (value == null) return null;

                DateTime dt;
                if (value is DateTime d) dt = d;
                else if (value is DateTimeOffset dto) dt = dto.UtcDateTime;
                else return value; // leave as-is

                try
                {
                    if (dt.Kind == DateTimeKind.Utc)
                        return TimeZoneInfo.ConvertTimeFromUtc(dt, RiyadhTz);

                    if (dt.Kind == DateTimeKind.Local)
                        return TimeZoneInfo.ConvertTimeFromUtc(dt.ToUniversalTime(), RiyadhTz);

                    // Unspecified: leave as-is
                    return dt;
                }
                catch
                {
                    return dt;
                }
            }

            public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
            {
                // Display-only converter
                return value;
            }
        }

        /// <summary>
        /// Removing the handler before adding it leaves exactly one subscription, even though this
        /// runs from both the constructor and every Loaded.
        /// </summary>
        private void HookUsersGridForRiyadhTime()
        {
            try
            {
                var grid = FindName("UsersGrid") as DataGrid;
                if (grid == null) return;

                // Avoid double-hooking
                grid.AutoGeneratingColumn -= Grid_AutoGeneratingColumn_RiyadhTime;
                grid.AutoGeneratingColumn += Grid_AutoGeneratingColumn_RiyadhTime;
            }
            catch { }
        }

        private void Grid_AutoGeneratingColumn_RiyadhTime(object? sender, DataGridAutoGeneratingColumnEventArgs e)
        {
            try
            {
                // Target DateTime columns (LastLoginAt) — fails safe.
                var pt = e.PropertyType;
                if (!(pt == typeof(DateTime) || pt == typeof(DateTime?)))
                    return;

                // For auto-generated columns, Column may be a DataGridTextColumn-like.
                if (e.Column is not DataGridTextColumn tc)
                    return;

                // Keep binding path; inject converter with Riyadh fix (unless already set).
                if (tc.Binding is System.Windows.Data.Binding b && b.Converter == null)
                {
                    // A converter that is already set is left alone. ConverterCulture also governs
                    // StringFormat, so the '/' placeholder in the format is replaced by that
                    // culture's date separator.
                    b.Converter = new KsaTimeConverter();
                    b.ConverterCulture = new System.Globalization.CultureInfo("ar-EG");
                    b.StringFormat = "yyyy/MM/dd HH:mm";
                }

                // Center-align with Arabic language
                var ts = new Style(typeof(TextBlock));
                ts.Setters.Add(new Setter(TextBlock.LanguageProperty, System.Windows.Markup.XmlLanguage.GetLanguage("ar-EG")));
                ts.Setters.Add(new Setter(TextBlock.HorizontalAlignmentProperty, HorizontalAlignment.Center));
                tc.ElementStyle = ts;
            }
            catch { }
        }

        // If the column "Last login" is explicitly defined in XAML, the converter can be applied here as well.
        private void ApplyRiyadhFixForExplicitLastLoginColumn()
        {
            try
            {
                var grid = FindName("UsersGrid") as DataGrid;
                if (grid == null) return;

                foreach (var col in grid.Columns)
                {
                    if (col is not DataGridTextColumn tc) continue;

                    // Header may be a string or localized object.
                    string header = tc.Header as string ?? "";
                    var isLastLogin = header.Contains("آخر دخول", StringComparison.OrdinalIgnoreCase)
                                      || (tc.Binding is System.Windows.Data.Binding bb &&
                                          (bb.Path?.Path?.Equals("LastLoginAt", StringComparison.OrdinalIgnoreCase) ?? false));

                    if (!isLastLogin) continue;

                    // The null-converter check stops repeated runs, on Loaded and on every
                    // DataContext change, from stacking converters. The element style, however, is
                    // replaced on each run.
                    if (tc.Binding is System.Windows.Data.Binding b && b.Converter == null)
                    {
                        b.Converter = new KsaTimeConverter();
                        b.ConverterCulture = new System.Globalization.CultureInfo("ar-EG");
                        b.StringFormat = "yyyy/MM/dd HH:mm";
                    }

                    var ts = new Style(typeof(TextBlock));
                    ts.Setters.Add(new Setter(TextBlock.LanguageProperty, System.Windows.Markup.XmlLanguage.GetLanguage("ar-EG")));
                    ts.Setters.Add(new Setter(TextBlock.HorizontalAlignmentProperty, HorizontalAlignment.Center));
                    tc.ElementStyle = ts;
                }
            }
            catch { }
        }

        // ===================== Initialize (UI only) =====================
        private void UsersTab_Loaded_Initialize(object? sender, RoutedEventArgs e)
        {
            // Permissions are re-evaluated on every Loaded, so a login change since construction
            // is reflected the next time the tab is shown.
            try
            {
                if (FindName("AssignTeamButton") is Button a)
                    ApplyAssignTeamButtonPermissions(a);

                if (FindName("AssignRolesButton") is Button ar)
                    ApplyAssignRolesButtonPermissions(ar);

                // keep grid conversions active
                HookUsersGridForRiyadhTime();
                ApplyRiyadhFixForExplicitLastLoginColumn();
            }
            catch { }

            // ✅ UI init once per VM (sidebar smoothness)
            QueueUsersVmInitialize();
        }

        /// <summary>
        /// The callbacks are wired again on every change; property assignment replaces the previous
        /// delegates, so nothing piles up. Heavy loading is not started here but deferred to
        /// QueueUsersVmInitialize, which waits until the tab is loaded and visible.
        /// </summary>
        private void UsersTab_DataContextChanged(object? sender, DependencyPropertyChangedEventArgs e)
        {
            try
            {
                // When the new view-model is neither done nor in flight, the initialized marker is
                // cleared. Example: switching from view-model A, already initialized, to B clears
                // the marker, so switching back to A later runs A's InitializeAsync again.
                if (e.NewValue is UsersTabViewModel vm)
                {
                    // نعيد ربط callbacks دائماً (Dialogs calls)
                    WireVmCallbacks(vm);
                    // Export callbacks follow the same rule: they are reassigned on each
                    // DataContext change and replace the earlier delegates.
                    WireExportCallbacks(vm);

                    // ✅ التهيئة الثقيلة مرة واحدة فقط لكل VM (في _Loaded/_IsVisibleChanged)
                    if (!ReferenceEquals(_initializedVm, vm) && !ReferenceEquals(_initializingVm, vm))
                        _initializedVm = null;
                }

                // Re-applies the Riyadh time formatting to explicit LastLoginAt columns whenever
                // the DataContext changes.
                ApplyRiyadhFixForExplicitLastLoginColumn();

                // لا نحمل داخل DataContextChanged.
                // ✅ بدل ذلك: عند Loaded/Visible (جوار UI)، وإلا إذا عاد للمشاهدة لاحقاً نسوي refresh إذا كانت القائمة فاضية.
                QueueUsersVmInitialize();
            }
            catch { }
        }

        private void UsersTab_IsVisibleChanged(object? sender, DependencyPropertyChangedEventArgs e)
        {
            try
            {
                // Becoming visible queues initialization. If the view-model is already initialized
                // but its list is empty, one extra refresh is queued. Example: a view-model that
                // loaded zero users gets reloaded when the tab is shown again.
                if (IsVisible)
                {
                    QueueUsersVmInitialize();

                    // ✅ إذا تم التهيئة مسبقاً (ولأي سبب القائمة فاضية) نعمل Refresh مرة واحدة.
                    if (DataContext is UsersTabViewModel vm
                        && ReferenceEquals(_initializedVm, vm)
                        && vm.Items != null && vm.Items.Count == 0)
                    {
                        QueueUsersRefresh();
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Marshals to the UI thread, then requires the control to be loaded and visible and the
        /// view-model to be neither done nor in flight. The actual work is posted at ContextIdle
        /// priority, so it runs after pending layout, rendering and input. Loaded, visibility and
        /// DataContext changes can each post an item before any runs, which is why
        /// EnsureUsersVmInitializedAsync checks again.
        /// </summary>
        private void QueueUsersVmInitialize()
        {
            try
            {
                if (!Dispatcher.CheckAccess())
                {
                    _ = Dispatcher.BeginInvoke(new Action(QueueUsersVmInitialize));
                    return;
                }

                if (!IsLoaded || !IsVisible)
                    return;

                var vmObj = DataContext;
                if (vmObj is not UsersTabViewModel vm)
                    return;

                if (ReferenceEquals(_initializedVm, vm) || ReferenceEquals(_initializingVm, vm))
                    return;

                // نؤجل التحميل بعد الرندر مباشرة
                _ = Dispatcher.BeginInvoke(new Action(async () =>
                {
                    await EnsureUsersVmInitializedAsync(vm);
                }), DispatcherPriority.ContextIdle);
            }
            catch { }
        }

        /// <summary>
        /// The in-flight marker is set before the first await, so other queued items for the same
        /// view-model return early. The initialized marker is set only if the view-model is still
        /// the DataContext when loading ends. On failure it stays unset, so the next Loaded or
        /// visibility change tries again.
        /// </summary>
        private async Task EnsureUsersVmInitializedAsync(UsersTabViewModel vm)
        {
            if (ReferenceEquals(_initializedVm, vm) || ReferenceEquals(_initializingVm, vm))
                return;

            _initializingVm = vm;
            try
            {
                await vm.InitializeAsync();

                // ✅ عيّن initialized فقط إذا ما زال نفس الـ VM هو الحالي
                if (ReferenceEquals(this.DataContext, vm))
                    _initializedVm = vm;
            }
            catch
            {
                // ترك _initializedVm كما هو (أو null) حتى تحاول مرة أخرى لاحقاً
            }
            finally
            {
                // The marker is cleared only if it still points at this view-model, so a newer
                // in-flight initialization keeps its own marker.
                if (ReferenceEquals(_initializingVm, vm))
                    _initializingVm = null;
            }
        }

        // ===================== Queue Refresh (متزامن + أقل تكرار) =====================
        private void QueueUsersRefresh()
        {
            try
            {
                if (!Dispatcher.CheckAccess())
                {
                    _ = Dispatcher.BeginInvoke(new Action(QueueUsersRefresh));
                    return;
                }

                if (_refreshQueued || _refreshingUsersNow)
                    return;

                _refreshQueued = true;

                _ = Dispatcher.BeginInvoke(new Action(async () =>
                {
                    _refreshQueued = false;
                    await RefreshUsersListSafeAsync();
                }), DispatcherPriority.Background);
            }
            catch { }
        }

        // ✅ واجهة موحّدة: إن كان عندك VM يدعم LoadAsync/Refresh تشتغل مباشرة، وإن لا تبقى إعادة بناء المصدر
        private async Task RefreshUsersListSafeAsync()
        {
            if (_refreshingUsersNow) return;
            _refreshingUsersNow = true;

            try
            {
                // 1) VM path
                if (DataContext is UsersTabViewModel vm)
                {
                    // VM has LoadAsync()
                    try
                    {
                        // The lookup uses reflection, so a non-public LoadAsync is found too. When
                        // LoadAsync returns a Task, the Task is awaited.
                        var miLoad = vm.GetType().GetMethod("LoadAsync", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                        if (miLoad != null)
                        {
                            if (miLoad.Invoke(vm, null) is Task tLoad)
                                await tLoad;
                            return;
                        }
                    }
                    catch { }

                    // VM has RefreshCommand
                    try
                    {
                        // ICommand.Execute returns void, so any asynchronous work the command
                        // starts is not awaited. Task.Yield only lets pending dispatcher work run
                        // before the busy flag is cleared.
                        if (vm.RefreshCommand != null)
                        {
                            if (vm.RefreshCommand.CanExecute(null))
                                vm.RefreshCommand.Execute(null);
                            else
                                return;

                            // give the UI a chance to settle
                            await Task.Yield();
                            return;
                        }
                    }
                    catch { }

                    // fallback: VM may have InitializeAsync (heavy) – لا نستدعه من Queue لكن احتفظناه كآخر خيار
                    try
                    {
                        // InitializeAsync is reached only when the view-model has neither
                        // LoadAsync nor a RefreshCommand.
                        var miInit = vm.GetType().GetMethod("InitializeAsync", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                        if (miInit != null)
                        {
                            if (miInit.Invoke(vm, null) is Task tInit)
                                await tInit;
                            return;
                        }
                    }
                    catch { }
                }

                // 2) Non-VM fallback (UserControl methods)
                var names = new[] { "ReloadAsync", "RefreshAsync", "Reload", "Refresh", "SearchAsync", "Search" };
                // The names are tried in order on this control's own type, and only parameterless
                // overloads count. A method that throws moves the search to the next name.
                foreach (var n in names)
                {
                    var mi = this.GetType().GetMethod(n, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                    if (mi == null) continue;

                    try
                    {
                        if (mi.Invoke(this, null) is Task t)
                            await t;
                        return;
                    }
                    catch { }
                }

                // 3) Last-resort: force refresh of the underlying collection view (no Reset / no ItemsSource reassign)
                try
                {
                    if (FindName("UsersGrid") is DataGrid grid)
                    {
                        // This re-applies sorting, filtering and grouping to the rows already
                        // loaded, without reassigning ItemsSource. It does not fetch new data.
                        grid.Items.Refresh();

                        // Optional: if underlying is ICollectionView, refresh it as well
                        var view = CollectionViewSource.GetDefaultView(grid.ItemsSource);
                        // CollectionViewSource.GetDefaultView may return null for a null
                        // ItemsSource, hence the null-conditional call.
                        view?.Refresh();
                    }
                }
                catch { }
            }
            finally
            {
                // Clearing the flag in finally means a failed or partial reload never blocks later
                // refreshes.
                _refreshingUsersNow = false;
            }
        }
    }
}
