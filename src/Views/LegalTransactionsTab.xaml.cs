/*
 * Hosts the cases list, the case wizard and the government-transactions view, and talks to their
 * view models almost entirely by member name through reflection, so a missing or mismatched member
 * makes that step do nothing instead of failing. Requests to open a case, possibly with a hearing
 * session to focus, are queued in fields and retried on dispatcher passes until the wizard's view
 * model reports the case as loaded. One wizard view model instance is kept and reused, so cases
 * preloaded into it are the ones the wizard shows. The add-case tab's visibility is worked out
 * again whenever the signed-in user, certain host view-model properties or the loaded state
 * change. Row menu actions export case or session reports to PDF through
 * LegalCaseReportExportHelper and hand them to an e-mail dialog or a WhatsApp chat link.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Media;
using System.Windows.Input;

using IxreNor.ViewModels;
using IxreNor.Services;
using IxreNor.Helpers.Export;
using IxreNor.Models;
using IxreNor.Views.Dialogs;

namespace IxreNor.Views
{
    public partial class LegalTransactionsTab : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// WPF raises Loaded again each time the control re-enters the visual tree, for example
        /// when a parent tab is reselected. This flag makes OnLoaded run its pending-open
        /// processing and initial search only the first time; later loads restore the
        /// subscriptions that OnUnloaded removed.
        /// </summary>
        private bool _didLoadOnce = false;

        /// <summary>
        /// The host view model that is currently attached. Only TryAttachVm replaces it, and it
        /// unwires the previous instance's events before doing so.
        /// </summary>
        private LegalTransactionsViewModel _vm;
        /// <summary>
        /// Re-entrancy guard for the DataContext handler, so a DataContext change raised while a
        /// view model is being attached is ignored rather than attaching in a nested call.
        /// </summary>
        private bool _isHandlingDataContextChanged;

        /// <summary>
        /// Records of the reflection-made subscription to the host's open-case event: the object,
        /// the event and the delegate that was actually added. UnwireVmOpenCaseEvent removes
        /// exactly that delegate from that object, even after _vm points at another instance.
        /// </summary>
        private bool _didWireVmOpenCaseEvent = false;
        private object _wiredVmObj = null;
        private EventInfo _wiredVmEventInfo = null;
        private Delegate _wiredVmDelegate = null;

        /// <summary>
        /// Same record-keeping for the wizard view model's back-to-list event, so the subscription
        /// can be removed from the instance it was added to when the wizard view model changes or
        /// the control unloads.
        /// </summary>
        private bool _didWireWizardBackEvent;
        private object _wiredWizardVmObj;
        private EventInfo _wiredWizardBackEventInfo;
        private Delegate _wiredWizardBackDelegate;

        /// <summary>
        /// The PropertyChanged handler is a lambda, and a lambda can only be unsubscribed through
        /// the same delegate instance, so it is kept together with the object it was attached to.
        /// </summary>
        private bool _didWireVmPropertyChanged;
        private INotifyPropertyChanged _wiredVmNotify;
        private PropertyChangedEventHandler _wiredVmPropertyChangedHandler;

        /// <summary>
        /// AuthService.CurrentUserChanged is static, so this handler stays reachable from the
        /// service until OnUnloaded removes it through the stored delegate.
        /// </summary>
        private bool _didWireAuthCurrentUserChanged;
        private Action<IxreNor.Infrastructure.Auth.AuthContext> _authCurrentUserChangedHandler;
        /// <summary>
        /// The single wizard view model that is reused across opens.
        /// TryPreloadCaseIntoPersistentWizardVmAsync loads cases into it, and the wizard control is
        /// pointed at it, so preloaded data is what the user sees.
        /// </summary>
        private LegalCasesWizardViewModel _casesWizardVm;
        /// <summary>
        /// Case and session for a pending "focus this hearing" request. The two are always set
        /// together by SetPendingSessionFocusRequest or cleared together. They are read after the
        /// case has loaded, and they are cleared when the session is selected, on return to the
        /// list, or on unload.
        /// </summary>
        private int? _pendingSessionFocusCaseId;
        private int? _pendingSessionFocusSessionId;
        /// <summary>
        /// The queued external open request. It holds a case id, an optional session id, an attempt
        /// counter that TryProcessPendingExternalOpenRequestAsync caps at 12, and a flag that stops
        /// two processing passes from overlapping while one of them is suspended at an await.
        /// </summary>
        private int? _pendingExternalOpenCaseId;
        private int? _pendingExternalOpenSessionId;
        private int _pendingExternalOpenAttempt;
        private bool _isProcessingPendingExternalOpen;

        /// <summary>
        /// Each opened case moves through QueueExternalCaseOpenRequest and then through retries
        /// until TryOpenCaseInWizardByIdAsync succeeds. The constructor calls InitializeComponent
        /// first so that the named tabs and the wizard exist before anything looks them up.
        /// </summary>
        public LegalTransactionsTab()
        {
            InitializeComponent();

            // When no DataContext has come in by this point, the control creates its own host view
            // model so that the markup bindings on Items, SelectedCase and the tab indexes have a
            // source.
            if (!(DataContext is LegalTransactionsViewModel))
            {
                DataContext = new LegalTransactionsViewModel();
            }

            // DataContext was set before the change handler was subscribed, so that change is
            // never reported. The view model is therefore attached explicitly here.
            TryAttachVm(DataContext as LegalTransactionsViewModel);

            // Removing the handler before adding it keeps the subscription count at exactly one,
            // whatever was attached before.
            this.DataContextChanged -= LegalTransactionsTab_DataContextChanged;
            this.DataContextChanged += LegalTransactionsTab_DataContextChanged;

            Loaded += OnLoaded;
            Unloaded += OnUnloaded;

            // The user-change subscription is made once per construction. OnUnloaded removes it
            // together with the view-model subscriptions.
            try { TryWireAuthCurrentUserChangedOnce(); } catch { }
        }

        /// <summary>
        /// Drops every event subscription and the session-focus request, each in its own try so
        /// that one failed removal does not block the others. A queued external open request is
        /// left in place.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            try { UnwireVmOpenCaseEvent(); }
            catch { }

            try { UnwireWizardBackEvent(); }
            catch { }

            try { UnwireVmPropertyChanged(); }
            catch { }

            try { UnwireAuthCurrentUserChanged(); }
            catch { }

            try { ClearPendingSessionFocusRequest(); }
            catch { }
        }

        /// <summary>
        /// Attaches whatever view model the new DataContext holds. A value that is not a
        /// LegalTransactionsViewModel becomes null, which unwires the old handlers and leaves none
        /// in place.
        /// </summary>
        private void LegalTransactionsTab_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (_isHandlingDataContextChanged) return;

            _isHandlingDataContextChanged = true;
            try
            {
                TryAttachVm(e.NewValue as LegalTransactionsViewModel);
            }
            finally
            {
                _isHandlingDataContextChanged = false;
            }
        }

        /// <summary>
        /// Resolves the shared wizard view model in a fixed order: the cached instance, then a
        /// wizard view model exposed by the host view model, then the one the wizard control
        /// already holds, and finally a new instance. Whichever is found is cached, so every later
        /// call returns the same object. The result is null only when something outside the inner
        /// tries throws.
        /// </summary>
        private LegalCasesWizardViewModel EnsureCasesWizardViewModelInstance()
        {
            try
            {
                if (_casesWizardVm != null)
                    return _casesWizardVm;

                try
                {
                    // When _vm is null this finds nothing and the search moves on to the wizard
                    // control.
                    var hostVm = TryExtractHostWizardVm(_vm);
                    if (hostVm != null)
                    {
                        _casesWizardVm = hostVm;
                        return _casesWizardVm;
                    }
                }
                catch { }

                try
                {
                    var wizardObj = FindCasesWizard();
                    var existingVm = wizardObj != null ? TryGetWizardViewModel(wizardObj) as LegalCasesWizardViewModel : null;

                    if (existingVm != null)
                    {
                        _casesWizardVm = existingVm;
                        return _casesWizardVm;
                    }
                }
                catch { }

                // The newly created instance is cached here but not bound to the wizard.
                // ApplyPersistentWizardVmToView or TryOpenCaseInWizardByIdAsync assigns it to the
                // wizard's DataContext.
                _casesWizardVm = new LegalCasesWizardViewModel();
                return _casesWizardVm;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Makes the wizard control display the shared view model and subscribes to that view
        /// model's back-to-list event. This runs on attach and on first load, so the wizard is
        /// bound before any case is opened.
        /// </summary>
        private void ApplyPersistentWizardVmToView()
        {
            try
            {
                var persistentVm = EnsureCasesWizardViewModelInstance();
                if (persistentVm == null)
                    return;

                var wizardObj = FindCasesWizard() as FrameworkElement;
                // The assignment happens only when the reference differs, so a wizard that is
                // already bound keeps its DataContext untouched.
                if (wizardObj != null && !ReferenceEquals(wizardObj.DataContext, persistentVm))
                    wizardObj.DataContext = persistentVm;

                try { TryWireWizardBackEventOnce(persistentVm); }
                catch { }
            }
            catch { }
        }

        /// <summary>
        /// Swaps the host view model. Handlers are removed from the stored objects first, then _vm
        /// changes and the new instance is wired. Attaching the same instance again does nothing. A
        /// null vm is allowed: it leaves no host subscriptions, and the permission check then
        /// relies on AuthService alone.
        /// </summary>
        private void TryAttachVm(LegalTransactionsViewModel vm)
        {
            if (ReferenceEquals(_vm, vm))
                return;

            try { UnwireVmOpenCaseEvent(); }
            catch { }

            try { UnwireVmPropertyChanged(); }
            catch { }

            _vm = vm;

            try { TryWireVmOpenCaseEventOnce(); }
            catch { }

            try { TryWireVmPropertyChangedOnce(); }
            catch { }

            // Binding the wizard comes before the permission check, because the check reads the
            // edit state that the host and the wizard share.
            try { ApplyPersistentWizardVmToView(); }
            catch { }

            // ✅ تأكيد تطبيق صلاحية تبويب الإضافة/التعديل دائماً
            try { ApplyCasesAddPermissionUi(); }
            catch { }
        }

        // ==========================================================
        // ✅ 0) حماية محلية: التحكم بالتبويب من الـUI (إضافة/تعديل)
        // - هذا يمنع تجاوز الصلاحية من الواجهة
        // ==========================================================
        private void ApplyCasesAddPermissionUi()
        {
            // The add tab is shown and enabled when the host's NewCaseCommand can execute, or when
            // AuthService grants adding, or when an existing case is being edited. Example: an
            // associate lawyer editing case 42 gets false from the command and false from roles,
            // but IsEditingExistingCaseNow returns true, so the tab stays visible. When none of
            // the three holds, the tab is collapsed and the cases list is selected instead.
            try
            {
                // الحصول على TabItem الخاص بـ "إضافة قضية"
                TabItem addTab = FindCasesAddCaseTabItem();
                if (addTab == null)
                    return;

                bool canByVm = false;
                try
                {
                    if (_vm != null)
                    {
                        var cmdObj = TryGetProperty(_vm, "NewCaseCommand");
                        if (cmdObj is ICommand cmd)
                        {
                            // A CanExecute that throws is treated as not allowed. A missing
                            // command or a non-command value leaves canByVm false, and the role
                            // check decides.
                            try { canByVm = cmd.CanExecute(null); } catch { canByVm = false; }
                        }
                    }
                }
                catch { canByVm = false; }

                // لو الـVM ما عندها منطق، نعتمد على AuthService كـ fallback
                if (!canByVm)
                {
                    try { canByVm = DetermineCanAddCasesForCurrentUser(); }
                    catch { canByVm = false; }
                }

                // ✅ السماح بوضع التعديل (حتى لو السماحية مقيّدة)
                var isEditingByVm = IsEditingExistingCaseNow();

                // Editing grants the tab only for opening existing cases.
                // QueueExternalCaseOpenRequest sets the edit state before selecting the tab, so
                // this evaluation does not collapse the tab it just opened.
                var shouldEnableAddTab = canByVm || isEditingByVm;

                addTab.IsEnabled = shouldEnableAddTab;
                addTab.Visibility = shouldEnableAddTab ? Visibility.Visible : Visibility.Collapsed;

                // لو المستخدم فتح إضافة قضية بدون صلاحية (ومو وضع تعديل) نُعيد التحديد للأساسي
                if (!shouldEnableAddTab)
                {
                    var casesTabsLocal = CasesTabs;
                    if (casesTabsLocal != null)
                    {
                        // Either test detects that the add tab is selected. Index 1 is the add
                        // tab's position in the markup, and index 0 is the cases list.
                        if (ReferenceEquals(casesTabsLocal.SelectedItem, addTab) || casesTabsLocal.SelectedIndex == 1)
                            casesTabsLocal.SelectedIndex = 0;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the tab named in the markup when that field is set. Otherwise it picks the first
        /// tab in CasesTabs whose trimmed header equals, by ordinal comparison, the header the
        /// markup gives the add tab. It returns null when no tab matches.
        /// </summary>
        private TabItem FindCasesAddCaseTabItem()
        {
            try
            {
                if (AddCaseTab != null)
                    return AddCaseTab;

                var casesTabs = CasesTabs;
                if (casesTabs == null) return null;

                foreach (var o in casesTabs.Items)
                {
                    if (o is TabItem ti)
                    {
                        var h = ti.Header?.ToString()?.Trim() ?? string.Empty;
                        if (string.Equals(h, "إضافة قضية", StringComparison.Ordinal))
                            return ti;
                    }
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reports editing only when an edit flag is true and an edit case id is positive. Each ??
        /// chain stops at the first property that exists and has the right type, even if its value
        /// is false. Example: IsCaseEditMode false and IsEditMode true yields false, because
        /// IsCaseEditMode already answered.
        /// </summary>
        private bool IsEditingExistingCaseNow()
        {
            try
            {
                // If the host view model is not attached, the DataContext is read instead, so the
                // check still works during the window before attachment.
                var vm = _vm ?? DataContext;
                if (vm == null) return false;

                // ✅ الأولوية لـ VM.IsCaseEditMode (أهم علم من LegalTransactionsViewModel)
                var isCaseEditMode = TryGetBoolProperty(vm, "IsCaseEditMode")
                                     ?? TryGetBoolProperty(vm, "IsEditMode")
                                     ?? TryGetBoolProperty(vm, "IsEditingCase")
                                     ?? TryGetBoolProperty(vm, "IsEditing")
                                     ?? false;

                // نحاول نجيب EditCaseId / EditingCaseId / CurrentCaseId من الـVM
                var editCaseId = TryGetIntFromObject(vm, "EditCaseId")
                               ?? TryGetIntFromObject(vm, "EditingCaseId")
                               ?? TryGetIntFromObject(vm, "CurrentCaseId")
                               ?? 0;

                return isCaseEditMode && editCaseId > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Decides add permission from the current AuthService user by calling HasRole, HasAny and
        /// HasPermission through reflection, so any member that is missing counts as not granted.
        /// The order of checks matters. Admin-like and team-like users are allowed before roles are
        /// examined, so an associate who is also a team lead may add. The associate refusal comes
        /// before the lawyer grants, so a user who holds both associate and plain lawyer roles is
        /// refused.
        /// </summary>
        private static bool DetermineCanAddCasesForCurrentUser()
        {
            try
            {
                var ctx = AuthService.GetCurrentUser();
                if (ctx == null) return false;

                // ✅ المدير/النظام
                if (IsAdminLike(ctx)) return true;

                // ✅ مدير الفريق
                if (IsTeamLike(ctx)) return true;

                // ✅ المحامي المساعد: ممنوع الإضافة
                if (TryInvokeBoolMethodWithString(ctx, "HasRole", "Lawyer.Associate")) return false;
                // Each role name is tried in two casings, so the result does not depend on whether
                // HasRole compares case-sensitively.
                if (TryInvokeBoolMethodWithString(ctx, "HasRole", "lawyer.associate")) return false;

                // ✅✅ المحامي الأساسي/الرئيسي: مسموح الإضافة
                if (TryInvokeBoolMethodWithString(ctx, "HasRole", "Lawyer.Primary")) return true;
                if (TryInvokeBoolMethodWithString(ctx, "HasRole", "lawyer.primary")) return true;

                // ✅ أي محامي "عادي" (بدون associate) يُسمح له بالإضافة
                if (TryInvokeBoolMethodWithString(ctx, "HasRole", "lawyer")) return true;
                if (TryInvokeBoolMethodWithString(ctx, "HasRole", "Lawyer")) return true;

                // ✅ صلاحيات إضافة عامة (fallback إضافي)
                if (TryInvokeBoolMethodWithStringArray(ctx, "HasAny", new[]
                    { "LegalCases.Add", "LegalCases.Create", "LegalCases.Manage", "LegalCases.Write" }))
                    return true;

                if (TryInvokeBoolMethodWithString(ctx, "HasPermission", "LegalCases.Add")) return true;
                if (TryInvokeBoolMethodWithString(ctx, "HasPermission", "LegalCases.Create")) return true;
                if (TryInvokeBoolMethodWithString(ctx, "HasPermission", "LegalCases.Manage")) return true;

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Admin-like means any of the IsSystem, IsAdmin or CanEditAll flags is true, or an admin
        /// role, or one of the listed permissions. A flag that is missing or not a bool compares
        /// unequal to true and counts as false.
        /// </summary>
        private static bool IsAdminLike(object ctx)
        {
            try
            {
                if (ctx == null) return false;

                var isSys = TryGetBoolProperty(ctx, "IsSystem") == true;
                var isAdmin = TryGetBoolProperty(ctx, "IsAdmin") == true;
                var canEditAll = TryGetBoolProperty(ctx, "CanEditAll") == true;
                if (isSys || isAdmin || canEditAll) return true;

                if (TryInvokeBoolMethodWithString(ctx, "HasRole", "sysadmin")) return true;
                if (TryInvokeBoolMethodWithString(ctx, "HasRole", "SysAdmin")) return true;
                if (TryInvokeBoolMethodWithString(ctx, "HasRole", "admin")) return true;
                if (TryInvokeBoolMethodWithString(ctx, "HasRole", "Admin")) return true;
                if (TryInvokeBoolMethodWithString(ctx, "HasRole", "administrator")) return true;
                if (TryInvokeBoolMethodWithString(ctx, "HasRole", "Administrator")) return true;

                if (TryInvokeBoolMethodWithStringArray(ctx, "HasAny", new[]
                {
                    "LegalCases.EditAll",
                    "LegalCases.Manage", "LegalCases.Add",
                    "Customers.Manage"
                }))
                    return true;

                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// Team-like means the IsTeamLead flag, one of three manager role names, or a team or
        /// case-management permission. Since LegalCases.Add is in this list too, a plain add
        /// permission also takes this path.
        /// </summary>
        private static bool IsTeamLike(object ctx)
        {
            try
            {
                if (ctx == null) return false;

                var isTeamLead = TryGetBoolProperty(ctx, "IsTeamLead") == true;
                if (isTeamLead) return true;

                if (TryInvokeBoolMethodWithString(ctx, "HasRole", "team_manager")) return true;
                if (TryInvokeBoolMethodWithString(ctx, "HasRole", "TeamManager")) return true;
                if (TryInvokeBoolMethodWithString(ctx, "HasRole", "manager")) return true;

                if (TryInvokeBoolMethodWithStringArray(ctx, "HasAny", new[]
                {
                    "Team.Manage", "LegalCases.Add", "LegalCases.Manage"
                }))
                    return true;

                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns null when the object is null, when the property is missing or not a bool, when
        /// its value is null, or when reading it throws. Callers rely on this to chain alternative
        /// property names with ??. Non-public properties are searched as well.
        /// </summary>
        private static bool? TryGetBoolProperty(object obj, string propName)
        {
            try
            {
                var pi = obj.GetType().GetProperty(propName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                if (pi == null) return null;
                var val = pi.GetValue(obj);
                if (val == null) return null;
                if (val is bool b) return b;
                return null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Invokes the first instance method with this exact name that returns bool and takes a
        /// single string, and ignores other overloads. It returns false when there is no such
        /// method, when the call throws, or when the result is false, so the permission checks
        /// above read "unavailable" as "not granted".
        /// </summary>
        private static bool TryInvokeBoolMethodWithString(object obj, string methodName, string arg)
        {
            try
            {
                var m = obj.GetType()
                    .GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic)
                    .FirstOrDefault(mi =>
                    {
                        if (!string.Equals(mi.Name, methodName, StringComparison.Ordinal)) return false;
                        if (mi.ReturnType != typeof(bool)) return false;
                        var ps = mi.GetParameters();
                        return ps.Length == 1 && ps[0].ParameterType == typeof(string);
                    });

                if (m == null) return false;

                var res = m.Invoke(obj, new object[] { arg });
                return res is bool b && b;
            }
            catch { return false; }
        }

        /// <summary>
        /// Same as the single-string form, but it matches a single string[] parameter. The array is
        /// wrapped in an object[] so that Invoke passes it as the one argument; passed directly,
        /// its elements would be taken as separate arguments.
        /// </summary>
        private static bool TryInvokeBoolMethodWithStringArray(object obj, string methodName, string[] args)
        {
            try
            {
                var m = obj.GetType()
                    .GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic)
                    .FirstOrDefault(mi =>
                    {
                        if (!string.Equals(mi.Name, methodName, StringComparison.Ordinal)) return false;
                        if (mi.ReturnType != typeof(bool)) return false;
                        var ps = mi.GetParameters();
                        return ps.Length == 1 && ps[0].ParameterType == typeof(string[]);
                    });

                if (m == null) return false;

                var res = m.Invoke(obj, new object[] { args });
                return res is bool b && b;
            }
            catch { return false; }
        }

        // ==========================================================
        // ✅ 2) تشغيل المنع تلقائياً عند تغيّر المستخدم
        // ==========================================================
        private void TryWireAuthCurrentUserChangedOnce()
        {
            // The handler ignores the user it receives and posts ApplyCasesAddPermissionUi to this
            // control's dispatcher at Background priority. The check therefore runs on the UI
            // thread, whichever thread raises the event, and after pending binding work. Any
            // earlier handler is removed first so only one is subscribed.
            try
            {
                if (_didWireAuthCurrentUserChanged) return;

                UnwireAuthCurrentUserChanged();

                _authCurrentUserChangedHandler = (ctx) =>
                {
                    try
                    {
                        Dispatcher.InvokeAsync(() =>
                        {
                            try { ApplyCasesAddPermissionUi(); }
                            catch { }
                        }, DispatcherPriority.Background);
                    }
                    catch { }
                };

                AuthService.CurrentUserChanged -= _authCurrentUserChangedHandler;
                AuthService.CurrentUserChanged += _authCurrentUserChangedHandler;

                _didWireAuthCurrentUserChanged = true;
            }
            catch { }
        }

        /// <summary>
        /// The finally block clears the stored handler and flag even if removal throws, so the next
        /// wiring attempt starts from a clean state.
        /// </summary>
        private void UnwireAuthCurrentUserChanged()
        {
            try
            {
                if (_authCurrentUserChangedHandler != null)
                {
                    try { AuthService.CurrentUserChanged -= _authCurrentUserChangedHandler; }
                    catch { }
                }
            }
            catch
            {
            }
            finally
            {
                _authCurrentUserChangedHandler = null;
                _didWireAuthCurrentUserChanged = false;
            }
        }

        /// <summary>
        /// Finds the host's OpenCaseForEditRequested event by name and binds one of two handler
        /// shapes to it. The Action&lt;int&gt;-style method is tried first, then the (sender, int)
        /// form. CreateDelegate throws when a method does not match the event's delegate type, and
        /// that moves on to the next shape. When neither matches, no subscription is made.
        /// </summary>
        private void TryWireVmOpenCaseEventOnce()
        {
            try
            {
                if (_vm == null) return;

                var vmObj = (object)_vm;

                var evInfo = vmObj.GetType().GetEvent(
                    "OpenCaseForEditRequested",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance
                );

                if (evInfo == null) return;

                // Any earlier subscription is removed through the stored records before a new one
                // is built, so switching view models never leaves two live handlers.
                UnwireVmOpenCaseEvent();

                Delegate del = null;

                try
                {
                    del = Delegate.CreateDelegate(
                        evInfo.EventHandlerType,
                        this,
                        this.GetType().GetMethod(
                            nameof(Vm_OpenCaseForEditRequested_ActionInt),
                            BindingFlags.Instance | BindingFlags.NonPublic
                        )
                    );
                }
                catch
                {
                    del = null;
                }

                if (del == null)
                {
                    try
                    {
                        del = Delegate.CreateDelegate(
                            evInfo.EventHandlerType,
                            this,
                            this.GetType().GetMethod(
                                nameof(Vm_OpenCaseForEditRequested_EventHandlerInt),
                                BindingFlags.Instance | BindingFlags.NonPublic
                            )
                        );
                    }
                    catch
                    {
                        del = null;
                    }
                }

                if (del == null)
                    return;

                // Delegates with the same target and method compare equal, so this removal drops a
                // copy of this handler that was already on the event before the add.
                try { evInfo.RemoveEventHandler(vmObj, del); } catch { }
                try { evInfo.AddEventHandler(vmObj, del); } catch { }

                _wiredVmObj = vmObj;
                _wiredVmEventInfo = evInfo;
                _wiredVmDelegate = del;
                _didWireVmOpenCaseEvent = true;
            }
            catch
            {
            }
        }

        private void UnwireVmOpenCaseEvent()
        {
            try
            {
                if (_wiredVmObj != null && _wiredVmEventInfo != null && _wiredVmDelegate != null)
                {
                    try { _wiredVmEventInfo.RemoveEventHandler(_wiredVmObj, _wiredVmDelegate); }
                    catch { }
                }
            }
            catch
            {
            }
            finally
            {
                _wiredVmObj = null;
                _wiredVmEventInfo = null;
                _wiredVmDelegate = null;
                _didWireVmOpenCaseEvent = false;
            }
        }

        /// <summary>
        /// Listens on the host view model for a set of property names, compared case-insensitively,
        /// that affect edit state, the auth context, busy state or tab indexes. An empty name,
        /// which INotifyPropertyChanged uses for "all properties", also triggers. Each matching
        /// change posts one Background pass that recomputes add-tab access and asks the wizard to
        /// apply the host's edit request.
        /// </summary>
        private void TryWireVmPropertyChangedOnce()
        {
            try
            {
                if (_vm == null) return;

                var notify = _vm as INotifyPropertyChanged;
                if (notify == null) return;

                UnwireVmPropertyChanged();

                _wiredVmNotify = notify;
                _wiredVmPropertyChangedHandler = new PropertyChangedEventHandler((s, e) =>
                {
                    try
                    {
                        var pn = e?.PropertyName ?? string.Empty;
                        if (string.IsNullOrWhiteSpace(pn) ||
                            string.Equals(pn, "AuthContext", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(pn, "IsCasesBusy", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(pn, "CanViewGovernmentTransactionsTab", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(pn, "IsCaseEditMode", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(pn, "IsEditMode", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(pn, "EditCaseId", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(pn, "EditingCaseId", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(pn, "CasesSelectedTabIndex", StringComparison.OrdinalIgnoreCase))
                        {
                            Dispatcher.InvokeAsync(() =>
                            {
                                try { ApplyCasesAddPermissionUi(); }
                                catch { }

                                try { ApplyHostEditRequestToCasesWizard(); }
                                catch { }

                            }, DispatcherPriority.Background);
                        }
                    }
                    catch { }
                });

                notify.PropertyChanged += _wiredVmPropertyChangedHandler;
                _didWireVmPropertyChanged = true;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Calls the wizard control's parameterless ApplyHostEditRequestNow by name. When the
        /// wizard or the method is absent, nothing happens.
        /// </summary>
        private void ApplyHostEditRequestToCasesWizard()
        {
            try
            {
                var wizardObj = FindCasesWizard();
                if (wizardObj == null) return;

                TryInvokeNoArgMethod(wizardObj, "ApplyHostEditRequestNow");
            }
            catch
            {
            }
        }

        /// <summary>
        /// The finally block resets the stored subscription even when removal throws, so
        /// TryWireVmPropertyChangedOnce can wire again cleanly.
        /// </summary>
        private void UnwireVmPropertyChanged()
        {
            try
            {
                if (_wiredVmNotify != null && _wiredVmPropertyChangedHandler != null)
                {
                    try { _wiredVmNotify.PropertyChanged -= _wiredVmPropertyChangedHandler; }
                    catch { }
                }
            }
            catch
            {
            }
            finally
            {
                _wiredVmNotify = null;
                _wiredVmPropertyChangedHandler = null;
                _didWireVmPropertyChanged = false;
            }
        }

        /// <summary>
        /// Subscribes to the wizard view model's RequestBackToCasesList event through reflection.
        /// It tries an Action-style handler first and an (object, EventArgs) handler second. The
        /// previous wizard subscription is removed first, so moving to another wizard view model
        /// never leaves the old one able to send the screen back to the list.
        /// </summary>
        private void TryWireWizardBackEventOnce(object wizardVm)
        {
            try
            {
                if (wizardVm == null) return;

                var vmObj = wizardVm;
                var evInfo = vmObj.GetType().GetEvent(
                    "RequestBackToCasesList",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance
                );

                if (evInfo == null) return;

                UnwireWizardBackEvent();

                Delegate del = null;

                try
                {
                    del = Delegate.CreateDelegate(
                        evInfo.EventHandlerType,
                        this,
                        this.GetType().GetMethod(
                            nameof(Wizard_RequestBackToCasesList_Action),
                            BindingFlags.Instance | BindingFlags.NonPublic
                        )
                    );
                }
                catch
                {
                    del = null;
                }

                if (del == null)
                {
                    try
                    {
                        del = Delegate.CreateDelegate(
                            evInfo.EventHandlerType,
                            this,
                            this.GetType().GetMethod(
                                nameof(Wizard_RequestBackToCasesList_EventHandler),
                                BindingFlags.Instance | BindingFlags.NonPublic
                            )
                        );
                    }
                    catch
                    {
                        del = null;
                    }
                }

                if (del == null)
                    return;

                try { evInfo.RemoveEventHandler(vmObj, del); } catch { }
                try { evInfo.AddEventHandler(vmObj, del); } catch { }

                _wiredWizardVmObj = vmObj;
                _wiredWizardBackEventInfo = evInfo;
                _wiredWizardBackDelegate = del;
                _didWireWizardBackEvent = true;
            }
            catch
            {
            }
        }

        private void UnwireWizardBackEvent()
        {
            try
            {
                if (_wiredWizardVmObj != null && _wiredWizardBackEventInfo != null && _wiredWizardBackDelegate != null)
                {
                    try { _wiredWizardBackEventInfo.RemoveEventHandler(_wiredWizardVmObj, _wiredWizardBackDelegate); }
                    catch { }
                }
            }
            catch
            {
            }
            finally
            {
                _wiredWizardVmObj = null;
                _wiredWizardBackEventInfo = null;
                _wiredWizardBackDelegate = null;
                _didWireWizardBackEvent = false;
            }
        }

        /// <summary>
        /// These two adapters exist only so that one of them matches the event's delegate type.
        /// Both lead to the same return-to-list sequence.
        /// </summary>
        private void Wizard_RequestBackToCasesList_Action()
        {
            Wizard_RequestBackToCasesList_Internal();
        }

        private void Wizard_RequestBackToCasesList_EventHandler(object sender, EventArgs e)
        {
            Wizard_RequestBackToCasesList_Internal();
        }

        /// <summary>
        /// Returning to the list runs in four stages. First, on the dispatcher, it selects the list
        /// tabs, clears every edit flag and id on the host, and drops the session focus. Next it
        /// resets the same wizard view model to a blank case and lets the wizard re-read host
        /// state. Then it reloads the list with a forced search. Last, it reselects the tabs and
        /// re-evaluates permission. The method is async void, so every failure is caught inside.
        /// </summary>
        private async void Wizard_RequestBackToCasesList_Internal()
        {
            try
            {
                await Dispatcher.InvokeAsync(() =>
                {
                    try
                    {
                        var innerTabsLocal = InnerTabs;
                        if (innerTabsLocal != null)
                            innerTabsLocal.SelectedIndex = 0;

                        var casesTabsLocal = CasesTabs;
                        if (casesTabsLocal != null)
                            casesTabsLocal.SelectedIndex = 0;

                        if (_vm != null)
                        {
                            TrySetProperty(_vm, "IsCaseEditMode", false);
                            TrySetProperty(_vm, "IsEditMode", false);
                            TrySetProperty(_vm, "IsEditingCase", false);
                            TrySetProperty(_vm, "IsEditing", false);

                            // TrySetIntProperty covers int, int?, long and long? properties. The
                            // null write that follows leaves a nullable property empty rather than
                            // 0.
                            try { TrySetIntProperty(_vm, "EditCaseId", 0); } catch { }
                            try { TrySetProperty(_vm, "EditCaseId", null); } catch { }

                            try { TrySetIntProperty(_vm, "EditingCaseId", 0); } catch { }
                            try { TrySetProperty(_vm, "EditingCaseId", null); } catch { }

                            try { TrySetIntProperty(_vm, "CurrentCaseId", 0); } catch { }
                            try { TrySetProperty(_vm, "CurrentCaseId", null); } catch { }
                        }

                        // A session focus that is still pending must not be applied to whatever
                        // case is opened next.
                        ClearPendingSessionFocusRequest();

                    }
                    catch { }
                }, DispatcherPriority.Background);

                // ✅ نفس الكائن + ClearForm للمعالج فقط — بدون إنشاء ViewModel جديد
                try
                {
                    // The wizard view model is reset in place rather than replaced, so the shared
                    // instance and its event subscriptions stay valid for the next open.
                    var wizardObj = FindCasesWizard();
                    var wizardVm = wizardObj != null ? TryGetWizardViewModel(wizardObj) : null;
                    if (wizardVm != null)
                    {
                        TryResetWizardToNewCase(wizardVm);
                        if (wizardVm is LegalCasesWizardViewModel existingWizardVm)
                            _casesWizardVm = existingWizardVm;

                        try
                        {
                            if (wizardObj is FrameworkElement wizardElement &&
                                _casesWizardVm != null &&
                                !ReferenceEquals(wizardElement.DataContext, _casesWizardVm))
                            {
                                wizardElement.DataContext = _casesWizardVm;
                            }
                        }
                        catch { }

                        try
                        {
                            if (wizardObj != null)
                                TryInvokeNoArgMethod(wizardObj, "ApplyHostEditRequestNow");
                        }
                        catch { }
                    }
                }
                catch { }

                // force: true asks for a refresh even if the list already holds rows, so edits
                // made in the wizard are shown.
                if (_vm != null)
                    await TryRunSearchAsyncByReflection(_vm, force: true);

                // Tab selection is applied again after the search because the bound selected-index
                // properties may have changed while it ran. Permission is re-evaluated now that
                // edit mode is off, which can hide the add tab for users without add rights.
                await Dispatcher.InvokeAsync(() =>
                {
                    try
                    {
                        var innerTabsLocal = InnerTabs;
                        if (innerTabsLocal != null)
                            innerTabsLocal.SelectedIndex = 0;

                        var casesTabsLocal = CasesTabs;
                        if (casesTabsLocal != null)
                            casesTabsLocal.SelectedIndex = 0;

                        try { ApplyCasesAddPermissionUi(); }
                        catch { }
                    }
                    catch { }
                }, DispatcherPriority.Background);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Handler shapes that TryWireVmOpenCaseEventOnce can bind, depending on the delegate type
        /// of the host's event.
        /// </summary>
        private void Vm_OpenCaseForEditRequested_ActionInt(int caseId)
        {
            Vm_OpenCaseForEditRequested_Internal(caseId);
        }

        private void Vm_OpenCaseForEditRequested_EventHandlerInt(object sender, int caseId)
        {
            Vm_OpenCaseForEditRequested_Internal(caseId);
        }

        /// <summary>
        /// Case ids of zero or less are ignored. Valid ids take the same queued path as external
        /// callers, so a host request also gets retries.
        /// </summary>
        private void Vm_OpenCaseForEditRequested_Internal(int caseId)
        {
            try
            {
                if (caseId <= 0) return;
                QueueExternalCaseOpenRequest(caseId, null);
            }
            catch { }
        }

        /// <summary>
        /// Writes edit mode and the case id under every alternative property name the host might
        /// use, and skips names it lacks. IsEditingExistingCaseNow and ShouldRunInitialCasesSearch
        /// read these same names, so this state keeps the add tab visible and stops the initial
        /// list search.
        /// </summary>
        private void EnsureHostEditState(int caseId)
        {
            try
            {
                if (_vm == null) return;

                TrySetProperty(_vm, "IsCaseEditMode", true);
                TrySetProperty(_vm, "IsEditMode", true);
                TrySetProperty(_vm, "IsEditingCase", true);
                TrySetProperty(_vm, "IsEditing", true);

                TrySetIntProperty(_vm, "EditCaseId", caseId);
                TrySetIntProperty(_vm, "EditingCaseId", caseId);
                TrySetIntProperty(_vm, "CurrentCaseId", caseId);
            }
            catch { }
        }

        /// <summary>
        /// OpenCaseExternally, OpenSelectedCaseExternally and OpenCaseById behave the same: a
        /// positive id is queued with no session to focus.
        /// </summary>
        public void OpenCaseExternally(int caseId)
        {
            try
            {
                if (caseId <= 0)
                    return;

                QueueExternalCaseOpenRequest(caseId, null);
            }
            catch { }
        }

        public void OpenSelectedCaseExternally(int caseId)
        {
            try
            {
                if (caseId <= 0)
                    return;

                QueueExternalCaseOpenRequest(caseId, null);
            }
            catch { }
        }

        public void OpenCaseById(int caseId)
        {
            try
            {
                if (caseId <= 0)
                    return;

                QueueExternalCaseOpenRequest(caseId, null);
            }
            catch { }
        }

        /// <summary>
        /// Both ids must be positive. A session id of zero rejects the whole call rather than
        /// opening the case without focus, unlike RequestOpenCase.
        /// </summary>
        public void OpenCaseForSessionUpdateExternally(int caseId, int sessionId)
        {
            try
            {
                if (caseId <= 0 || sessionId <= 0)
                    return;

                QueueExternalCaseOpenRequest(caseId, sessionId);
            }
            catch { }
        }

        public void OpenGovernmentTransactionsListExternally()
        {
            try
            {
                // Null with attempt 0 means "show the list": the scheduled pass calls
                // ShowListExternallyAsync rather than opening a transaction.
                ScheduleGovernmentTransactionsOpen(null, 0);
            }
            catch { }
        }

        public void OpenGovernmentTransactionExternally(int transactionId)
        {
            try
            {
                if (transactionId <= 0)
                    return;

                ScheduleGovernmentTransactionsOpen(transactionId, 0);
            }
            catch { }
        }

        /// <summary>
        /// Retries on dispatcher passes until the government view can be found, for at most seven
        /// passes (attempts 0 to 6). The eighth scheduling call returns at once. The first pass
        /// runs at Loaded priority and later ones at ContextIdle. Each pass selects the tab and
        /// forces layout so the view can be created, then resolves it. A null view or an exception
        /// reschedules. The open or show call is started without being awaited.
        /// </summary>
        private void ScheduleGovernmentTransactionsOpen(int? transactionId, int attempt)
        {
            try
            {
                if (attempt > 6)
                    return;

                Dispatcher.BeginInvoke((Action)(() =>
                {
                    try
                    {
                        SelectGovernmentTransactionsTab();

                        try
                        {
                            // Forcing layout right after the tab switch gives the selected tab's
                            // content a chance to be created within this pass, so it can be
                            // resolved without waiting for another pass.
                            UpdateLayout();
                            InnerTabs?.UpdateLayout();
                        }
                        catch
                        {
                        }

                        var gvTab = ResolveGovernmentTransactionsView();
                        if (gvTab == null)
                        {
                            ScheduleGovernmentTransactionsOpen(transactionId, attempt + 1);
                            return;
                        }

                        if (transactionId.HasValue && transactionId.Value > 0)
                            gvTab.OpenTransactionExternallyAsync(transactionId.Value);
                        else
                            gvTab.ShowListExternallyAsync(true);
                    }
                    catch
                    {
                        ScheduleGovernmentTransactionsOpen(transactionId, attempt + 1);
                    }
                }), attempt == 0 ? DispatcherPriority.Loaded : DispatcherPriority.ContextIdle);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Sets the host's bound InnerSelectedTabIndex and also selects the tab on the control
        /// directly, so the switch happens whether or not the two-way binding is active.
        /// </summary>
        private void SelectGovernmentTransactionsTab()
        {
            try
            {
                try
                {
                    if (_vm != null)
                        TrySetIntProperty(_vm, "InnerSelectedTabIndex", 1);
                }
                catch
                {
                }

                if (InnerTabs == null)
                    return;

                if (GovernmentTransactionsHostTab != null)
                    InnerTabs.SelectedItem = GovernmentTransactionsHostTab;
                else if (InnerTabs.Items.Count > 1)
                    InnerTabs.SelectedIndex = 1;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Looks for the government view in this order: the field named in the markup, the host
        /// tab's content, a descendant of that content, and finally any descendant of this control.
        /// </summary>
        private GovernmentTransactionsTab ResolveGovernmentTransactionsView()
        {
            try
            {
                if (GovernmentTransactionsView != null)
                    return GovernmentTransactionsView;

                if (GovernmentTransactionsHostTab?.Content is GovernmentTransactionsTab directView)
                    return directView;

                if (GovernmentTransactionsHostTab?.Content is DependencyObject hostContent)
                {
                    var nestedView = FindDescendant<GovernmentTransactionsTab>(hostContent);
                    if (nestedView != null)
                        return nestedView;
                }

                return FindDescendant<GovernmentTransactionsTab>(this);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The first load binds the wizard view model, applies permission before any data arrives,
        /// and processes an open request queued before load. The initial search runs only when
        /// nothing is pending, and permission is applied again at the end. Example: case 7 is
        /// queued before load and opened successfully. The request is cleared, but the host is now
        /// in edit mode for 7, so ShouldRunInitialCasesSearch returns false and the list is not
        /// loaded.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            try { TryWireVmOpenCaseEventOnce(); }
            catch { }

            try { TryWireVmPropertyChangedOnce(); }
            catch { }

            try { TryWireAuthCurrentUserChangedOnce(); }
            catch { }

            if (_didLoadOnce)
            {
                try { ApplyPersistentWizardVmToView(); }
                catch { }

                try { ApplyCasesAddPermissionUi(); }
                catch { }

                return;
            }
            _didLoadOnce = true;

            try { ApplyPersistentWizardVmToView(); }
            catch { }

            // ✅ مهم: أول تفعيل للصلاحية قبل تحميل القضايا
            try { ApplyCasesAddPermissionUi(); }
            catch { }

            try
            {
                await TryProcessPendingExternalOpenRequestAsync();
            }
            catch
            {
            }

            var vm = _vm;
            // The view model is read into a local before the check so that the awaited search runs
            // on the same instance that was checked.
            if (!_pendingExternalOpenCaseId.HasValue && vm != null && ShouldRunInitialCasesSearch())
            {
                await TryRunSearchAsyncByReflection(vm, force: true);
            }

            // ✅ إعادة تطبيق لضمان الثبات بعد تحميل VM
            try { ApplyCasesAddPermissionUi(); }
            catch { }
        }

        /// <summary>
        /// Skips the initial search when an open is pending, when the host is in edit mode or has
        /// an edit case id, when it reports IsCasesBusy, or when Items or CasesItems is a non-empty
        /// collection. A sequence that is not a collection counts as empty. If the check throws,
        /// the search runs whenever a view model is attached.
        /// </summary>
        private bool ShouldRunInitialCasesSearch()
        {
            try
            {
                if (_vm == null) return false;
                if (_pendingExternalOpenCaseId.HasValue && _pendingExternalOpenCaseId.Value > 0)
                    return false;

                var isEditMode = TryGetBoolProperty(_vm, "IsCaseEditMode")
                              ?? TryGetBoolProperty(_vm, "IsEditMode")
                              ?? TryGetBoolProperty(_vm, "IsEditingCase")
                              ?? TryGetBoolProperty(_vm, "IsEditing")
                              ?? false;

                var editCaseId = TryGetIntFromObject(_vm, "EditCaseId")
                              ?? TryGetIntFromObject(_vm, "EditingCaseId")
                              ?? TryGetIntFromObject(_vm, "CurrentCaseId")
                              ?? 0;

                if (isEditMode || editCaseId > 0)
                    return false;

                var isBusy = TryGetBoolProperty(_vm, "IsCasesBusy");
                if (isBusy == true)
                    return false;

                var items = (TryGetProperty(_vm, "Items")
                          ?? TryGetProperty(_vm, "CasesItems")) as IEnumerable;
                if (items is ICollection collection && collection.Count > 0)
                    return false;

                return true;
            }
            catch
            {
                return _vm != null;
            }
        }

        /// <summary>
        /// Runs the host's list search. RunSearchAsync taking a bool (passed force) or no
        /// parameters is preferred. Otherwise it tries, in reflection order, any method whose
        /// lowercase name contains "search" or "load" and has one of those two signatures, moving
        /// to the next candidate when one throws. Returned tasks are awaited, a non-task result
        /// still counts as success, and false means nothing could run.
        /// </summary>
        private static async Task<bool> TryRunSearchAsyncByReflection(object vm, bool force)
        {
            try
            {
                var t = vm.GetType();

                var m = t.GetMethod("RunSearchAsync",
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.NonPublic);

                if (m != null)
                {
                    var ps = m.GetParameters();
                    if (ps.Length == 1 && ps[0].ParameterType == typeof(bool))
                    {
                        var task = m.Invoke(vm, new object[] { force }) as Task;
                        if (task != null) await task;
                        return true;
                    }

                    if (ps.Length == 0)
                    {
                        var task = m.Invoke(vm, Array.Empty<object>()) as Task;
                        if (task != null) await task;
                        return true;
                    }
                }

                var methods = t.GetMethods(System.Reflection.BindingFlags.Public |
                                           System.Reflection.BindingFlags.Instance |
                                           System.Reflection.BindingFlags.NonPublic);

                foreach (var mi in methods)
                {
                    var nm = (mi.Name ?? string.Empty).ToLowerInvariant();
                    if (!nm.Contains("search") && !nm.Contains("load")) continue;

                    var ps = mi.GetParameters();

                    if (ps.Length == 1 && ps[0].ParameterType == typeof(bool))
                    {
                        try
                        {
                            var task = mi.Invoke(vm, new object[] { force }) as Task;
                            if (task != null) await task;
                            return true;
                        }
                        catch { }
                    }

                    if (ps.Length == 0)
                    {
                        try
                        {
                            var task = mi.Invoke(vm, Array.Empty<object>()) as Task;
                            if (task != null) await task;
                            return true;
                        }
                        catch { }
                    }
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Forces the add tab visible and enabled whatever the user's add rights. It is used only
        /// after EnsureHostEditState, so the next ApplyCasesAddPermissionUi sees edit mode and
        /// keeps the tab shown.
        /// </summary>
        private void EnsureCasesWizardTabAccessibleForEdit()
        {
            try
            {
                var addTab = FindCasesAddCaseTabItem();
                if (addTab == null)
                    return;

                addTab.Visibility = Visibility.Visible;
                addTab.IsEnabled = true;
            }
            catch
            {
            }
        }

        /// <summary>
        /// A non-positive id on either side clears the request, so the two fields are never half
        /// set.
        /// </summary>
        private void SetPendingSessionFocusRequest(int caseId, int sessionId)
        {
            if (caseId <= 0 || sessionId <= 0)
            {
                ClearPendingSessionFocusRequest();
                return;
            }

            _pendingSessionFocusCaseId = caseId;
            _pendingSessionFocusSessionId = sessionId;
        }

        /// <summary>
        /// Queues an open request and starts processing it. Edit state is written first so that the
        /// tab change, whose CasesSelectedTabIndex notification triggers a permission pass, is
        /// judged as editing and not collapsed. The tabs are switched through the host's indexes
        /// and on the controls directly. A newer request replaces an older one and resets the
        /// attempt count to 0, and the first processing pass is posted at Loaded priority.
        /// </summary>
        private void QueueExternalCaseOpenRequest(int caseId, int? sessionId = null)
        {
            try
            {
                if (caseId <= 0)
                    return;

                EnsureHostEditState(caseId);

                try
                {
                    if (_vm != null)
                    {
                        TrySetIntProperty(_vm, "InnerSelectedTabIndex", 0);
                        TrySetIntProperty(_vm, "CasesSelectedTabIndex", 1);
                    }
                }
                catch { }

                try
                {
                    EnsureCasesWizardTabAccessibleForEdit();

                    if (InnerTabs != null)
                        InnerTabs.SelectedIndex = 0;

                    if (CasesTabs != null)
                    {
                        if (AddCaseTab != null)
                            CasesTabs.SelectedItem = AddCaseTab;
                        else if (CasesTabs.Items.Count > 1)
                            CasesTabs.SelectedIndex = 1;
                    }
                }
                catch { }

                if (sessionId.HasValue && sessionId.Value > 0)
                    SetPendingSessionFocusRequest(caseId, sessionId.Value);
                else
                    ClearPendingSessionFocusRequest();

                _pendingExternalOpenCaseId = caseId;
                // A session id of zero or less is stored as null, so the request means "open the
                // case without focusing a session".
                _pendingExternalOpenSessionId = sessionId.HasValue && sessionId.Value > 0 ? sessionId.Value : (int?)null;
                _pendingExternalOpenAttempt = 0;

                // A synchronous layout pass gives the wizard tab a chance to be created before the
                // first processing attempt looks for it.
                try { UpdateLayout(); }
                catch { }

                RetryPendingExternalOpenAfterRender();
            }
            catch { }
        }

        private void ClearPendingExternalOpenRequest()
        {
            _pendingExternalOpenCaseId = null;
            _pendingExternalOpenSessionId = null;
            _pendingExternalOpenAttempt = 0;
        }

        /// <summary>
        /// Makes one attempt to open the queued case, then schedules the next attempt if this one
        /// did not succeed. The counter is raised before the work, so passes that start with counts
        /// 0 to 11 run, and the thirteenth entry finds 12 and drops the request. An entry that
        /// returns early because another pass is running does not reschedule; the running pass
        /// reschedules itself if it fails.
        /// </summary>
        private async Task TryProcessPendingExternalOpenRequestAsync()
        {
            if (_isProcessingPendingExternalOpen)
                return;

            try
            {
                if (!_pendingExternalOpenCaseId.HasValue || _pendingExternalOpenCaseId.Value <= 0)
                    return;

                if (_pendingExternalOpenAttempt >= 12)
                {
                    ClearPendingExternalOpenRequest();
                    return;
                }

                _isProcessingPendingExternalOpen = true;

                var caseId = _pendingExternalOpenCaseId.Value;
                var sessionId = _pendingExternalOpenSessionId;

                EnsureHostEditState(caseId);
                _pendingExternalOpenAttempt++;

                try
                {
                    // Loading into the shared wizard view model can begin before the wizard
                    // control is ready, so TryOpenCaseInWizardByIdAsync often only has to confirm
                    // it.
                    await TryPreloadCaseIntoPersistentWizardVmAsync(caseId);
                }
                catch { }

                if (!IsLoaded)
                {
                    try
                    {
                        // Empty callbacks at Loaded and then Render priority act as awaits until
                        // the dispatcher has worked through pending load and render work.
                        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Loaded);
                        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render);
                    }
                    catch { }
                }

                if (await TryOpenCaseInWizardByIdAsync(caseId, sessionId))
                {
                    ClearPendingExternalOpenRequest();
                    return;
                }
            }
            catch
            {
            }
            finally
            {
                // The guard is cleared before rescheduling, so the retry posted below is not
                // refused as overlapping.
                _isProcessingPendingExternalOpen = false;
            }

            RetryPendingExternalOpenAfterRender();
        }

        /// <summary>
        /// Puts the shared wizard view model into edit mode for the case and loads it.
        /// LoadForEditAsync is tried first, and LoadCaseAsync is used if the first one throws. A
        /// case that is already loaded is not reloaded. The result is true only when
        /// IsWizardVmLoadedForCase confirms the data.
        /// </summary>
        private async Task<bool> TryPreloadCaseIntoPersistentWizardVmAsync(int caseId)
        {
            try
            {
                if (caseId <= 0)
                    return false;

                var wizardVm = EnsureCasesWizardViewModelInstance();
                if (wizardVm == null)
                    return false;

                if (IsWizardVmLoadedForCase(wizardVm, caseId))
                    return true;

                try
                {
                    wizardVm.IsCaseEditMode = true;
                    wizardVm.IsEditMode = true;
                    wizardVm.EditingLegalCaseId = caseId;
                    wizardVm.EditCaseId = caseId;
                }
                catch { }

                try
                {
                    await wizardVm.LoadForEditAsync(caseId);
                }
                catch
                {
                    try
                    {
                        await wizardVm.LoadCaseAsync(caseId);
                    }
                    catch
                    {
                    }
                }

                return IsWizardVmLoadedForCase(wizardVm, caseId);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Posts the next processing attempt. The first one runs at Loaded priority with no delay.
        /// Later ones run at ContextIdle after 40 ms for counts 1 to 3 and 75 ms from count 4. Over
        /// a full run of failures that adds 3 × 40 + 9 × 75 = 795 ms of delay before the request is
        /// dropped. The lambda is async void, so its failures are caught inside.
        /// </summary>
        private void RetryPendingExternalOpenAfterRender()
        {
            try
            {
                Dispatcher.BeginInvoke((Action)(async () =>
                {
                    try
                    {
                        if (_pendingExternalOpenAttempt > 0)
                            await Task.Delay(_pendingExternalOpenAttempt >= 4 ? 75 : 40);
                    }
                    catch
                    {
                    }

                    try
                    {
                        await TryProcessPendingExternalOpenRequestAsync();
                    }
                    catch
                    {
                    }
                }), _pendingExternalOpenAttempt == 0 ? DispatcherPriority.Loaded : DispatcherPriority.ContextIdle);
            }
            catch
            {
            }
        }

        private void ClearPendingSessionFocusRequest()
        {
            _pendingSessionFocusCaseId = null;
            _pendingSessionFocusSessionId = null;
        }

        /// <summary>
        /// True only when a complete focus request exists for this same case, so a request left
        /// over for another case is never applied here.
        /// </summary>
        private bool HasPendingSessionFocusRequestForCase(int caseId)
        {
            return caseId > 0 && _pendingSessionFocusCaseId.HasValue && _pendingSessionFocusSessionId.HasValue &&
                   _pendingSessionFocusCaseId.Value == caseId && _pendingSessionFocusSessionId.Value > 0;
        }

        /// <summary>
        /// Treats the wizard view model as loaded when its case id, taken from the first of three
        /// properties that yields a value, equals caseId and it also carries content. The content
        /// can be a positive CustomerId, a selected customer with a positive Id, or a non-blank
        /// CaseNumber. Example: EditingLegalCaseId 7, CustomerId 0, no selected customer and an
        /// empty CaseNumber gives false, because only the id has been set.
        /// </summary>
        private static bool IsWizardVmLoadedForCase(object wizardVm, int caseId)
        {
            try
            {
                if (wizardVm == null || caseId <= 0)
                    return false;

                var loadedCaseId = TryGetIntFromObject(wizardVm, "EditingLegalCaseId")
                                 ?? TryGetIntFromObject(wizardVm, "LegalCaseId")
                                 ?? TryGetIntFromObject(wizardVm, "EditCaseId")
                                 ?? 0;

                if (loadedCaseId != caseId)
                    return false;

                var customerId = TryGetIntFromObject(wizardVm, "CustomerId");
                if (customerId > 0)
                    return true;

                var selectedCustomer = TryGetProperty(wizardVm, "SelectedCustomer");
                var selectedCustomerId = TryGetIntFromObject(selectedCustomer, "Id");
                if (selectedCustomerId > 0)
                    return true;

                var caseNumber = Convert.ToString(TryGetProperty(wizardVm, "CaseNumber"), CultureInfo.InvariantCulture);
                return !string.IsNullOrWhiteSpace(caseNumber);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// True only while the wizard reports busy, through IsBusy or else IsLoadingCase, and its
        /// case id is either still 0 or the requested case. A view model that is busy with another
        /// case returns false, so waiting stops.
        /// </summary>
        private static bool IsWizardVmStillLoadingCase(object wizardVm, int caseId)
        {
            try
            {
                if (wizardVm == null || caseId <= 0)
                    return false;

                var loadedCaseId = TryGetIntFromObject(wizardVm, "EditingLegalCaseId")
                                 ?? TryGetIntFromObject(wizardVm, "LegalCaseId")
                                 ?? TryGetIntFromObject(wizardVm, "EditCaseId")
                                 ?? 0;

                var isBusy = TryGetBoolProperty(wizardVm, "IsBusy")
                          ?? TryGetBoolProperty(wizardVm, "IsLoadingCase")
                          ?? false;

                return isBusy && (loadedCaseId == 0 || loadedCaseId == caseId);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Polls until the wizard reports the case as loaded. Each round yields to the dispatcher,
        /// at Background priority first and Render after that, then sleeps 50 ms while busy or 25
        /// ms otherwise. If the wizard is idle, polling stops after 21 checks, about half a second.
        /// If it stays busy, polling can go on for all 120 rounds, roughly six seconds plus
        /// dispatcher time.
        /// </summary>
        private async Task<bool> WaitForWizardVmReadyAsync(object wizardVm, int caseId, int attempts = 120)
        {
            try
            {
                if (IsWizardVmLoadedForCase(wizardVm, caseId))
                    return true;

                for (var i = 0; i < attempts; i++)
                {
                    try
                    {
                        await Dispatcher.InvokeAsync(() => { }, i == 0 ? DispatcherPriority.Background : DispatcherPriority.Render);
                    }
                    catch { }

                    if (IsWizardVmLoadedForCase(wizardVm, caseId))
                        return true;

                    var stillLoading = IsWizardVmStillLoadingCase(wizardVm, caseId);
                    if (!stillLoading && i >= 20)
                        break;

                    try { await Task.Delay(stillLoading ? 50 : 25); }
                    catch { }
                }

                return IsWizardVmLoadedForCase(wizardVm, caseId);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Opens a case in the wizard and returns true once its data is confirmed. The steps are:
        /// set edit state and the focus request, select the add tab, wait for the wizard to be
        /// created, bind the shared view model, mark it as editing the case, then try up to three
        /// ways of getting it loaded. The result only says whether the case loaded. A failed
        /// session focus leaves that request pending.
        /// </summary>
        private async Task<bool> TryOpenCaseInWizardByIdAsync(int caseId, int? targetSessionId = null)
        {
            try
            {
                if (caseId <= 0)
                    return false;

                EnsureHostEditState(caseId);

                if (targetSessionId.HasValue && targetSessionId.Value > 0)
                    SetPendingSessionFocusRequest(caseId, targetSessionId.Value);
                else
                    ClearPendingSessionFocusRequest();
                EnsureCasesWizardTabAccessibleForEdit();
                SelectCasesAddCaseTab();

                try { UpdateLayout(); }
                catch { }

                // These passes let the newly selected tab finish loading and rendering its content
                // before the wizard is looked up and read.
                try
                {
                    await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Loaded);
                    await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render);
                }
                catch { }

                // One extra Background and Render round is given before the open is declared
                // impossible on this attempt.
                var wizardObj = FindCasesWizard();
                if (wizardObj == null)
                {
                    try
                    {
                        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);
                        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render);
                    }
                    catch { }

                    wizardObj = FindCasesWizard();
                }

                if (wizardObj == null)
                    return false;

                // The shared instance is preferred so that data preloaded into it is what the
                // wizard control displays.
                var preferredWizardVm = EnsureCasesWizardViewModelInstance();

                try
                {
                    if (wizardObj is FrameworkElement wizardElement &&
                        preferredWizardVm != null &&
                        !ReferenceEquals(wizardElement.DataContext, preferredWizardVm))
                    {
                        wizardElement.DataContext = preferredWizardVm;
                    }
                }
                catch { }

                var wizardVm = preferredWizardVm ?? TryGetWizardViewModel(wizardObj) as LegalCasesWizardViewModel;
                if (wizardVm == null)
                    return false;

                _casesWizardVm = wizardVm;

                // Edit mode and the case id are written under every name the wizard might use.
                // This lets ApplyHostEditRequestNow and the readiness checks recognize the target
                // case even before loading has begun.
                try
                {
                    TrySetProperty(wizardVm, "IsCaseEditMode", true);
                    TrySetProperty(wizardVm, "IsEditMode", true);
                    TrySetProperty(wizardVm, "IsEditing", true);
                    TrySetProperty(wizardVm, "IsEdit", true);

                    TrySetIntProperty(wizardVm, "EditingLegalCaseId", caseId);
                    TrySetIntProperty(wizardVm, "LegalCaseId", caseId);
                    TrySetIntProperty(wizardVm, "EditCaseId", caseId);
                }
                catch { }

                try { TryWireWizardBackEventOnce(wizardVm); }
                catch { }

                // Loading is escalated in three stages. First it waits, since a preload may
                // already be running. If that fails, the wizard control applies the host edit
                // request and the wait is repeated. If that still fails, a load method on the view
                // model is called directly and the wait is repeated again.
                var caseOpened = false;
                var applyHostTriggered = false;

                try
                {
                    caseOpened = await WaitForWizardVmReadyAsync(wizardVm, caseId);
                }
                catch
                {
                    caseOpened = false;
                }

                try
                {
                    if (!caseOpened)
                        applyHostTriggered = wizardObj != null && TryInvokeNoArgMethod(wizardObj, "ApplyHostEditRequestNow");
                }
                catch
                {
                    applyHostTriggered = false;
                }

                if (applyHostTriggered)
                {
                    try
                    {
                        // The view model is read again in case the wizard's DataContext changed,
                        // though the shared instance always wins when one exists.
                        wizardVm = preferredWizardVm ?? TryGetWizardViewModel(wizardObj) as LegalCasesWizardViewModel ?? wizardVm;
                        caseOpened = await WaitForWizardVmReadyAsync(wizardVm, caseId);
                    }
                    catch
                    {
                        caseOpened = false;
                    }
                }

                try
                {
                    await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);
                }
                catch { }

                if (!caseOpened)
                {
                    wizardVm = preferredWizardVm ?? TryGetWizardViewModel(wizardObj) as LegalCasesWizardViewModel ?? wizardVm;
                    caseOpened = await TryInvokeWizardLoadMethodAsync(wizardVm, caseId);

                    if (caseOpened)
                    {
                        try
                        {
                            caseOpened = await WaitForWizardVmReadyAsync(wizardVm, caseId);
                        }
                        catch
                        {
                            caseOpened = false;
                        }
                    }
                }

                if (!caseOpened)
                    return false;

                // Session focus runs only after the case has loaded, and only after another Loaded
                // and Render round, so the wizard's sessions part has had time to appear.
                if (HasPendingSessionFocusRequestForCase(caseId))
                {
                    try
                    {
                        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Loaded);
                        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render);
                    }
                    catch
                    {
                    }

                    wizardVm = preferredWizardVm ?? TryGetWizardViewModel(wizardObj) as LegalCasesWizardViewModel ?? wizardVm;
                    await TryApplyPendingSessionFocusAsync(wizardVm, caseId);
                }

                try { ApplyCasesAddPermissionUi(); }
                catch { }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Selects the pending session inside the wizard's sessions view model. It returns true
        /// when nothing is pending. Otherwise it waits up to six rounds for SessionsVm to appear,
        /// then makes up to four load-and-select tries with a dispatcher yield and 25 ms between
        /// them. The request is cleared only on success, so false leaves it pending.
        /// </summary>
        private async Task<bool> TryApplyPendingSessionFocusAsync(object wizardVm, int caseId)
        {
            try
            {
                if (!HasPendingSessionFocusRequestForCase(caseId))
                    return true;

                var sessionId = _pendingSessionFocusSessionId.GetValueOrDefault();
                if (sessionId <= 0)
                    return true;

                object? sessionsVm = null;

                for (var attempt = 0; attempt < 6; attempt++)
                {
                    try
                    {
                        if (wizardVm != null)
                            sessionsVm = TryGetProperty(wizardVm, "SessionsVm");
                    }
                    catch
                    {
                        sessionsVm = null;
                    }

                    if (sessionsVm != null)
                        break;

                    try
                    {
                        await Dispatcher.InvokeAsync(() => { }, attempt == 0 ? DispatcherPriority.Background : DispatcherPriority.Render);
                    }
                    catch
                    {
                    }

                    try
                    {
                        await Task.Delay(25);
                    }
                    catch
                    {
                    }
                }

                if (sessionsVm == null)
                    return false;

                for (var attempt = 0; attempt < 4; attempt++)
                {
                    if (await TryLoadAndSelectSessionOnSessionsVmAsync(sessionsVm, caseId, sessionId))
                    {
                        ClearPendingSessionFocusRequest();
                        return true;
                    }

                    try
                    {
                        await Dispatcher.InvokeAsync(() => { }, attempt == 0 ? DispatcherPriority.Background : DispatcherPriority.Render);
                    }
                    catch
                    {
                    }

                    try
                    {
                        await Task.Delay(25);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Selection is tried in order. First LoadSessionsAndSelectSessionAsync with both ids,
        /// confirmed by SelectSessionById or by SelectedSession.Id. Then LoadSessionsAsync for the
        /// case followed by SelectSessionById. Last, a check of whether SelectedSession.Id already
        /// equals the session.
        /// </summary>
        private static async Task<bool> TryLoadAndSelectSessionOnSessionsVmAsync(object sessionsVm, int caseId, int sessionId)
        {
            try
            {
                if (sessionsVm == null || caseId <= 0 || sessionId <= 0)
                    return false;

                if (await TryInvokeAsyncMethodWithTwoInts(sessionsVm, "LoadSessionsAndSelectSessionAsync", caseId, sessionId))
                {
                    if (TryInvokeBoolMethodWithInt(sessionsVm, "SelectSessionById", sessionId))
                        return true;

                    var selectedId = TryGetIntFromObject(TryGetProperty(sessionsVm, "SelectedSession"), "Id");
                    if (selectedId.HasValue && selectedId.Value == sessionId)
                        return true;
                }

                if (await TryInvokeAsyncMethodWithInt(sessionsVm, "LoadSessionsAsync", caseId))
                {
                    if (TryInvokeBoolMethodWithInt(sessionsVm, "SelectSessionById", sessionId))
                        return true;
                }

                var selectedFallbackId = TryGetIntFromObject(TryGetProperty(sessionsVm, "SelectedSession"), "Id");
                if (selectedFallbackId.HasValue && selectedFallbackId.Value == sessionId)
                    return true;
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Success means the method exists with one int parameter and either returned a task that
        /// completed without throwing or returned nothing. Any other non-null return value counts
        /// as failure, and so does an exception, whether thrown at invocation or by the awaited
        /// task.
        /// </summary>
        private static async Task<bool> TryInvokeAsyncMethodWithInt(object obj, string methodName, int value)
        {
            try
            {
                var mi = obj.GetType().GetMethod(
                    methodName,
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.NonPublic);

                if (mi == null) return false;

                var ps = mi.GetParameters();
                if (ps.Length != 1 || ps[0].ParameterType != typeof(int))
                    return false;

                var result = mi.Invoke(obj, new object[] { value });
                if (result is Task task)
                {
                    await task;
                    return true;
                }

                return result == null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Same success rules as the single-int form, for a method whose two parameters are both
        /// int.
        /// </summary>
        private static async Task<bool> TryInvokeAsyncMethodWithTwoInts(object obj, string methodName, int firstValue, int secondValue)
        {
            try
            {
                var mi = obj.GetType().GetMethod(
                    methodName,
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.NonPublic);

                if (mi == null) return false;

                var ps = mi.GetParameters();
                if (ps.Length != 2)
                    return false;

                if (ps[0].ParameterType != typeof(int) || ps[1].ParameterType != typeof(int))
                    return false;

                var result = mi.Invoke(obj, new object[] { firstValue, secondValue });
                if (result is Task task)
                {
                    await task;
                    return true;
                }

                return result == null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// True only when a one-int method with this name exists and returns true. A missing
        /// method, another signature or an exception gives false.
        /// </summary>
        private static bool TryInvokeBoolMethodWithInt(object obj, string methodName, int value)
        {
            try
            {
                var mi = obj.GetType().GetMethod(
                    methodName,
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.NonPublic);

                if (mi == null) return false;

                var ps = mi.GetParameters();
                if (ps.Length != 1 || ps[0].ParameterType != typeof(int))
                    return false;

                var result = mi.Invoke(obj, new object[] { value });
                return result is bool b && b;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the wizard field named in the markup, or null when it is not set.
        /// </summary>
        private object GetCasesWizardByNameFirst()
        {
            try
            {
                var wizardByName = CasesWizard;
                if (wizardByName != null)
                    return wizardByName;

                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Finds the wizard control. The named field comes first. After that, only the first tab
        /// whose trimmed header equals the add-tab header is examined: its content, a descendant of
        /// its content, a descendant of the tab, and finally content whose type name contains
        /// LegalCasesWizard. It returns null if that tab holds none of these.
        /// </summary>
        private object FindCasesWizard()
        {
            var wizardObj = GetCasesWizardByNameFirst();
            if (wizardObj != null)
                return wizardObj;

            var casesTabs = CasesTabs;
            if (casesTabs == null)
                return null;

            foreach (var item in casesTabs.Items)
            {
                if (item is TabItem ti)
                {
                    var header = ti.Header?.ToString()?.Trim();
                    if (header == "إضافة قضية")
                    {
                        try
                        {
                            if (ti.Content is LegalCasesWizard wizard)
                                return wizard;
                        }
                        catch
                        {
                        }

                        try
                        {
                            if (ti.Content is DependencyObject depObj)
                            {
                                var wizard = FindDescendant<LegalCasesWizard>(depObj);
                                if (wizard != null)
                                    return wizard;
                            }
                        }
                        catch
                        {
                        }

                        try
                        {
                            var wizard = FindDescendant<LegalCasesWizard>(ti);
                            if (wizard != null)
                                return wizard;
                        }
                        catch
                        {
                        }

                        try
                        {
                            if (ti.Content != null)
                            {
                                var typeName = ti.Content.GetType().Name ?? string.Empty;
                                if (typeName.IndexOf("LegalCasesWizard", StringComparison.OrdinalIgnoreCase) >= 0)
                                    return ti.Content;
                            }
                        }
                        catch
                        {
                        }

                        return null;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Reads the view model from a wizard-like object: a non-null ViewModel property first,
        /// then the DataContext of a FrameworkElement, then a DataContext property found by
        /// reflection for other objects. It returns null if none yields a value.
        /// </summary>
        private static object TryGetWizardViewModel(object wizardObj)
        {
            try
            {
                if (wizardObj == null) return null;

                try
                {
                    var viewModelProp = wizardObj.GetType().GetProperty(
                        "ViewModel",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                    if (viewModelProp != null)
                    {
                        var value = viewModelProp.GetValue(wizardObj);
                        if (value != null)
                            return value;
                    }
                }
                catch
                {
                }

                try
                {
                    if (wizardObj is FrameworkElement fe && fe.DataContext != null)
                        return fe.DataContext;
                }
                catch
                {
                }

                try
                {
                    var dcProp = wizardObj.GetType().GetProperty(
                        "DataContext",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                    if (dcProp != null)
                    {
                        var value = dcProp.GetValue(wizardObj);
                        if (value != null)
                            return value;
                    }
                }
                catch
                {
                }

                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the host itself if it is a wizard view model. Otherwise it returns the value of
        /// the first property, from the listed names, that holds a LegalCasesWizardViewModel.
        /// Properties of other types, or that throw when read, are skipped.
        /// </summary>
        private static LegalCasesWizardViewModel TryExtractHostWizardVm(object hostObj)
        {
            try
            {
                if (hostObj == null) return null;

                if (hostObj is LegalCasesWizardViewModel direct)
                    return direct;

                var props = new[]
                {
                    "LegalCasesWizardVm",
                    "LegalCasesWizardVM",
                    "LegalCasesWizardViewModel",
                    "CasesWizardVm",
                    "CasesWizardVM",
                    "CasesWizardViewModel",
                    "WizardVm",
                    "WizardVM",
                    "WizardViewModel"
                };

                foreach (var p in props)
                {
                    try
                    {
                        var pi = hostObj.GetType().GetProperty(
                            p,
                            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                        if (pi == null) continue;

                        if (pi.GetValue(hostObj) is LegalCasesWizardViewModel x)
                            return x;
                    }
                    catch
                    {
                    }
                }

                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Calls every reset method the wizard view model has, not only the first one found, then
        /// clears the edit flags and ids. Each id is written as null and then as 0, so a nullable
        /// id ends at 0 rather than null. IsWizardVmLoadedForCase treats 0 as "no case".
        /// </summary>
        private static void TryResetWizardToNewCase(object wizardVm)
        {
            try
            {
                TryInvokeNoArgMethod(wizardVm, "ClearForm");
                TryInvokeNoArgMethod(wizardVm, "ResetForNewCase");
                TryInvokeNoArgMethod(wizardVm, "Reset");

                TrySetProperty(wizardVm, "IsCaseEditMode", false);
                TrySetProperty(wizardVm, "IsEditMode", false);
                TrySetProperty(wizardVm, "IsEditing", false);
                TrySetProperty(wizardVm, "IsEdit", false);

                try { TrySetProperty(wizardVm, "EditingLegalCaseId", null); } catch { }
                try { TrySetIntProperty(wizardVm, "EditingLegalCaseId", 0); } catch { }

                try { TrySetProperty(wizardVm, "LegalCaseId", null); } catch { }
                try { TrySetIntProperty(wizardVm, "LegalCaseId", 0); } catch { }

                try { TrySetProperty(wizardVm, "EditCaseId", null); } catch { }
                try { TrySetIntProperty(wizardVm, "EditCaseId", 0); } catch { }
            }
            catch
            {
            }
        }

        /// <summary>
        /// True when a parameterless method with this name exists and runs without throwing. A
        /// missing method, a method that takes parameters, several overloads with this name, or an
        /// exception inside the call all give false.
        /// </summary>
        private static bool TryInvokeNoArgMethod(object obj, string methodName)
        {
            try
            {
                var mi = obj.GetType().GetMethod(
                    methodName,
                    BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);

                if (mi == null) return false;
                if (mi.GetParameters().Length != 0) return false;

                mi.Invoke(obj, Array.Empty<object>());
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The add tab is selected by reference when the field exists, and by index 1 otherwise.
        /// The selection is skipped when CasesTabs holds a single tab.
        /// </summary>
        private void SelectCasesAddCaseTab()
        {
            if (InnerTabs != null)
                InnerTabs.SelectedIndex = 0;

            if (CasesTabs != null && CasesTabs.Items.Count > 1)
            {
                if (AddCaseTab != null)
                    CasesTabs.SelectedItem = AddCaseTab;
                else
                    CasesTabs.SelectedIndex = 1;
            }
        }

        /// <summary>
        /// Unlike OpenCaseForSessionUpdateExternally, this accepts a missing or non-positive
        /// session id and simply opens the case without focus. A non-positive case id is ignored
        /// inside the queue method.
        /// </summary>
        public void RequestOpenCase(int caseId, int? sessionId = null)
        {
            QueueExternalCaseOpenRequest(caseId, sessionId);
        }

        /// <summary>
        /// Loads a case through the first available method. Four known names are tried in order,
        /// and each must take one int and return a task or nothing. After that, any one-int method
        /// whose lowercase name contains "case" is invoked, moving to the next when one throws. A
        /// returned task is awaited, and true means a call completed.
        /// </summary>
        private async Task<bool> TryInvokeWizardLoadMethodAsync(object wizardVm, int caseId)
        {
            try
            {
                if (TryInvokeWizardMethod(wizardVm, "LoadForEditAsync", caseId, out var task1))
                {
                    if (task1 != null) await task1;
                    return true;
                }

                if (TryInvokeWizardMethod(wizardVm, "LoadCaseForEditAsync", caseId, out var task2))
                {
                    if (task2 != null) await task2;
                    return true;
                }

                if (TryInvokeWizardMethod(wizardVm, "LoadCaseAsync", caseId, out var task3))
                {
                    if (task3 != null) await task3;
                    return true;
                }

                if (TryInvokeWizardMethod(wizardVm, "LoadExistingCaseAsync", caseId, out var task4))
                {
                    if (task4 != null) await task4;
                    return true;
                }

                var methods = wizardVm.GetType().GetMethods(
                    BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic)
                    .Where(m => m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType == typeof(int));

                foreach (var mi in methods)
                {
                    var name = (mi.Name ?? string.Empty).ToLowerInvariant();
                    if (!name.Contains("case")) continue;

                    try
                    {
                        var task = mi.Invoke(wizardVm, new object[] { caseId }) as Task;
                        if (task != null) await task;
                        return true;
                    }
                    catch
                    {
                    }
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reports whether a one-int method with this name ran. It returns true with the task when
        /// the method returns a Task, and true with a null task when it returns nothing. Any other
        /// return value, a missing method, a different signature or an exception gives false.
        /// </summary>
        private static bool TryInvokeWizardMethod(object vm, string methodName, int caseId, out Task task)
        {
            task = null;

            try
            {
                var mi = vm.GetType().GetMethod(
                    methodName,
                    BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);

                if (mi == null) return false;

                var ps = mi.GetParameters();
                if (ps.Length != 1 || ps[0].ParameterType != typeof(int))
                    return false;

                var result = mi.Invoke(vm, new object[] { caseId });
                if (result is Task t)
                {
                    task = t;
                    return true;
                }

                return result == null;
            }
            catch
            {
                return false;
            }
        }

        // ==========================================================
        // ✅ Fallback UI: فتح القضية حتى لو الـ VM ما استخدم الحدث أو Command
        // ==========================================================
        private object ResolveSelectedCaseForOpen(object sender, LegalTransactionsViewModel vm)
        {
            // Chooses the case to open from three sources: the row the clicked element belongs to,
            // then the grid selection, then the host's SelectedCase. Only objects with a positive
            // case id qualify, so a sender whose DataContext is the host view model falls through
            // to the grid selection.
            try
            {
                var fromSender = sender != null ? TryGetRowItemFromSender(sender) : null;
                if (IsCaseRowObject(fromSender))
                    return fromSender;

                try
                {
                    if (IsCaseRowObject(CasesGrid?.SelectedItem))
                        return CasesGrid.SelectedItem;
                }
                catch
                {
                }

                var vmSelected = TryGetProperty(vm, "SelectedCase");
                if (IsCaseRowObject(vmSelected))
                    return vmSelected;

                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Opens the chosen row directly, without going through the queue. SelectedCase is written
        /// first so the host's selection matches the case being edited. This path is started once
        /// and has no retry loop.
        /// </summary>
        private void OpenCaseFromUiFallback(object sender)
        {
            try
            {
                var vm = DataContext as LegalTransactionsViewModel;
                if (vm == null) return;

                var selected = ResolveSelectedCaseForOpen(sender, vm);
                if (!IsCaseRowObject(selected))
                    return;

                TrySetProperty(vm, "SelectedCase", selected);
                TryOpenWizardDirectFallback(selected);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The sender is the grid, whose DataContext is the host view model, so the case is taken
        /// from the grid selection. The event is marked handled even when no case could be opened.
        /// </summary>
        private void CasesGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                OpenCaseFromUiFallback(sender);
                e.Handled = true;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Used both by the toolbar button, where the case comes from the grid selection, and by
        /// the row menu's open item, where the case comes from the CommandParameter bound to the
        /// row.
        /// </summary>
        private void CasesActions_Open_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                OpenCaseFromUiFallback(sender);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Opens the row's context menu on a normal click. Setting PlacementTarget first positions
        /// the menu at the button, and marking the event handled keeps the click from reaching the
        /// row underneath.
        /// </summary>
        private void CasesActions_MenuButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button button && button.ContextMenu != null)
                {
                    button.ContextMenu.PlacementTarget = button;
                    button.ContextMenu.IsOpen = true;
                    e.Handled = true;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Selects the row on the host and executes EditCaseCommand, or failing that the first
        /// command whose name contains both "edit" and "case". Whatever happens with the commands,
        /// the wizard is then opened directly for that row.
        /// </summary>
        private void CasesActions_Edit_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var vm = DataContext as LegalTransactionsViewModel;
                if (vm == null) return;

                var target = TryGetRowItemFromSender(sender) ?? TryGetProperty(vm, "SelectedCase");
                if (target != null) TrySetProperty(vm, "SelectedCase", target);

                if (TryExecuteCommand(vm, "EditCaseCommand", target))
                {
                    // ✅ يوجهنا للتبويب ويمرّر معرف القضية للمعالج
                    TryOpenWizardDirectFallback(target);
                    return;
                }

                if (TryExecuteFirstMatchingCommand(vm, new[] { "edit", "case" }, target))
                {
                    TryOpenWizardDirectFallback(target);
                    return;
                }

                // fallback
                TryOpenWizardDirectFallback(target);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The case number is trimmed. A row without one shows an information box, and any
        /// exception, including one from the clipboard, shows an error box with its message.
        /// </summary>
        private void CasesActions_CopyNumber_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var target = TryGetRowItemFromSender(sender)
                          ?? CasesGrid?.SelectedItem;

                var caseNumber = TryGetStringFromObject(target, "CaseNumber");
                if (string.IsNullOrWhiteSpace(caseNumber))
                {
                    MessageBox.Show("لا يوجد رقم قضية لنسخه.", "نسخ رقم القضية", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                Clipboard.SetText(caseNumber);
            }
            catch (Exception ex)
            {
                MessageBox.Show("تعذر نسخ رقم القضية: " + ex.Message, "نسخ رقم القضية", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Tries DeleteCaseCommand first and then the first command whose name contains both
        /// "delete" and "case", each with the row and then with null. When neither can execute,
        /// nothing happens.
        /// </summary>
        private void CasesActions_Delete_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var vm = DataContext as LegalTransactionsViewModel;
                if (vm == null) return;

                var target = TryGetRowItemFromSender(sender) ?? TryGetProperty(vm, "SelectedCase");
                if (target != null) TrySetProperty(vm, "SelectedCase", target);

                if (TryExecuteCommand(vm, "DeleteCaseCommand", target))
                    return;

                TryExecuteFirstMatchingCommand(vm, new[] { "delete", "case" }, target);
            }
            catch
            {
            }
        }

        /// <summary>
        /// These menu handlers are async void and await methods that catch their own exceptions, so
        /// a failed export shows a message instead of reaching the dispatcher.
        /// </summary>
        private async void CasesActions_CaseReportPdf_Click(object sender, RoutedEventArgs e)
        {
            await ExportCaseReportFromUiAsync(sender, LegalCaseReportKind.Case);
        }

        private async void CasesActions_SessionsReportPdf_Click(object sender, RoutedEventArgs e)
        {
            await ExportCaseReportFromUiAsync(sender, LegalCaseReportKind.Sessions);
        }

        private async void CasesActions_SendEmailCaseReport_Click(object sender, RoutedEventArgs e)
        {
            await SendCaseReportEmailFromUiAsync(sender, LegalCaseReportKind.Case);
        }

        private async void CasesActions_SendEmailSessionsReport_Click(object sender, RoutedEventArgs e)
        {
            await SendCaseReportEmailFromUiAsync(sender, LegalCaseReportKind.Sessions);
        }

        /// <summary>
        /// Builds the case model, exports the PDF to the temp folder, reads it back as the
        /// attachment and opens the e-mail dialog. The load and the export set a wait cursor, and
        /// the finally block always clears it, including on errors and cancels.
        /// </summary>
        private async Task SendCaseReportEmailFromUiAsync(object sender, LegalCaseReportKind kind)
        {
            try
            {
                var model = await LoadCaseReportModelFromUiAsync(sender);
                if (model == null)
                    return;

                var filePath = await ExportCaseReportToTempAsync(model, kind);
                var attachment = await BuildCaseReportEmailAttachmentAsync(filePath, kind);
                await OpenCaseReportEmailDialogAsync(model, kind, attachment);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "تعذر تجهيز إرسال بريد إلكتروني للقضية:\n" + ex.Message,
                    "إرسال بريد إلكتروني",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        private async void CasesActions_SendWhatsAppCaseReport_Click(object sender, RoutedEventArgs e)
        {
            await SendCaseReportWhatsAppFromUiAsync(sender, LegalCaseReportKind.Case);
        }

        private async void CasesActions_SendWhatsAppSessionsReport_Click(object sender, RoutedEventArgs e)
        {
            await SendCaseReportWhatsAppFromUiAsync(sender, LegalCaseReportKind.Sessions);
        }

        /// <summary>
        /// Builds the same temp PDF as the e-mail path and a greeting message that names the report
        /// and case number, then hands both to the WhatsApp launcher. DisplayText shows "-" when
        /// the case number is blank.
        /// </summary>
        private async Task SendCaseReportWhatsAppFromUiAsync(object sender, LegalCaseReportKind kind)
        {
            try
            {
                var model = await LoadCaseReportModelFromUiAsync(sender);
                if (model == null)
                    return;

                var filePath = await ExportCaseReportToTempAsync(model, kind);

                var reportName = kind == LegalCaseReportKind.Sessions ? "تقرير الجلسات" : "تقرير القضية";
                var messageText = "السلام عليكم ورحمة الله وبركاته،" + Environment.NewLine + Environment.NewLine
                    + $"تم تجهيز {reportName} رقم القضية {DisplayText(model.CaseNumber)}." + Environment.NewLine
                    + "يرجى إرفاق الملف المحدد من المجلد المفتوح." + Environment.NewLine + Environment.NewLine
                    + "مع خالص التحية،";

                OpenCaseReportWhatsApp(model, filePath, messageText);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "تعذر فتح واتساب لتقرير القضية:\n" + ex.Message,
                    "إرسال واتساب",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// The save dialog is shown before the wait cursor is set, so cancelling leaves the cursor
        /// untouched. After a successful export the file is shown in Explorer. Any failure shows an
        /// error box, and the cursor is cleared in finally.
        /// </summary>
        private async Task ExportCaseReportFromUiAsync(object sender, LegalCaseReportKind kind)
        {
            try
            {
                var model = await LoadCaseReportModelFromUiAsync(sender);
                if (model == null)
                    return;

                var filePath = PromptCaseReportSavePath(model, kind);
                if (string.IsNullOrWhiteSpace(filePath))
                    return;

                Mouse.OverrideCursor = Cursors.Wait;
                await LegalCaseReportExportHelper.ExportPdfAsync(
                    model,
                    kind,
                    filePath,
                    exportedByDisplayName: GetExportedByDisplayName());

                MessageBox.Show(
                    "تم إنشاء التقرير بنجاح.\n\n" + filePath,
                    "تقرير القضايا",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                ShowFileInExplorer(filePath);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "تعذر إنشاء التقرير:\n" + ex.Message,
                    "تقرير القضايا",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Resolves the case from the clicked row or the grid selection and loads its report model
        /// with a new database context, which is disposed even when loading throws. When no id can
        /// be found it shows a message and returns null, so callers only need to stop. The wait
        /// cursor set here is cleared by the caller.
        /// </summary>
        private async Task<LegalCaseReportModel> LoadCaseReportModelFromUiAsync(object sender)
        {
            var target = TryGetRowItemFromSender(sender)
                      ?? CasesGrid?.SelectedItem;

            var caseId = TryGetCaseIdFromObject(target);
            if (caseId == null || caseId.Value <= 0)
            {
                MessageBox.Show(
                    "تعذر تحديد القضية من الصف.",
                    "تقرير القضايا",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return null;
            }

            Mouse.OverrideCursor = Cursors.Wait;

            var db = Infrastructure.AppDbContextFactory.CreateDbContext();

            try
            {
                return await LegalCaseReportExportHelper.LoadAsync(db, caseId.Value);
            }
            finally
            {
                if (db != null)
                    await db.DisposeAsync();
            }
        }

        /// <summary>
        /// Returns the chosen path, or null when the dialog is cancelled. Passing the owning window
        /// makes the dialog modal to it, and the default name comes from the same helper the temp
        /// export uses.
        /// </summary>
        private string PromptCaseReportSavePath(LegalCaseReportModel model, LegalCaseReportKind kind)
        {
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = kind == LegalCaseReportKind.Sessions ? "حفظ تقرير الجلسات" : "حفظ تقرير القضية",
                Filter = "PDF Files (*.pdf)|*.pdf",
                DefaultExt = ".pdf",
                AddExtension = true,
                OverwritePrompt = true,
                FileName = LegalCaseReportExportHelper.BuildDefaultFileName(model, kind),
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
            };

            var owner = Window.GetWindow(this);
            var result = owner != null ? dlg.ShowDialog(owner) : dlg.ShowDialog();
            return result == true ? dlg.FileName : null;
        }

        /// <summary>
        /// Writes the PDF to a fixed subfolder of the user's temp directory, which is created if
        /// missing. The file name depends only on the model and report kind, so exporting the same
        /// case and kind again targets the same path.
        /// </summary>
        private async Task<string> ExportCaseReportToTempAsync(LegalCaseReportModel model, LegalCaseReportKind kind)
        {
            Mouse.OverrideCursor = Cursors.Wait;

            var tempDir = Path.Combine(Path.GetTempPath(), "MelrinixReports");
            Directory.CreateDirectory(tempDir);

            var filePath = Path.Combine(tempDir, LegalCaseReportExportHelper.BuildDefaultFileName(model, kind));
            await LegalCaseReportExportHelper.ExportPdfAsync(
                model,
                kind,
                filePath,
                exportedByDisplayName: GetExportedByDisplayName());

            return filePath;
        }

        /// <summary>
        /// The whole PDF is read into memory as the attachment bytes. It is marked selected and
        /// required, matching the dialog settings that hide the attachment selection controls.
        /// </summary>
        private static async Task<EmailAttachmentOption> BuildCaseReportEmailAttachmentAsync(string filePath, LegalCaseReportKind kind)
        {
            return new EmailAttachmentOption
            {
                DisplayName = kind == LegalCaseReportKind.Sessions
                    ? "تقرير الجلسات PDF"
                    : "تقرير القضية PDF",
                Category = "PDF",
                FileName = Path.GetFileName(filePath),
                MimeType = "application/pdf",
                FileBytes = await File.ReadAllBytesAsync(filePath),
                IsSelected = true,
                IsRequired = true
            };
        }

        /// <summary>
        /// Runs synchronously and returns a completed task. With no recipient e-mails it shows a
        /// message and stops. The wait cursor is cleared before the modal dialog so the user can
        /// interact with it. The message is handed to the composer service only when the dialog
        /// confirms, a result exists and at least one attachment remains.
        /// </summary>
        private Task OpenCaseReportEmailDialogAsync(LegalCaseReportModel model, LegalCaseReportKind kind, EmailAttachmentOption attachment)
        {
            var recipients = BuildCaseReportEmailRecipients(model);
            if (recipients.Count == 0)
            {
                MessageBox.Show(
                    "لا يوجد بريد إلكتروني مسجل للعميل أو المفوضين.",
                    "إرسال بريد إلكتروني",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return Task.CompletedTask;
            }

            var reportName = kind == LegalCaseReportKind.Sessions ? "تقرير جلسات القضية" : "تقرير القضية";
            var subject = reportName + " رقم " + DisplayText(model.CaseNumber);
            var bodyText = "السلام عليكم ورحمة الله وبركاته،" + Environment.NewLine + Environment.NewLine
                + $"مرفق لكم {reportName} رقم {DisplayText(model.CaseNumber)}." + Environment.NewLine + Environment.NewLine
                + "مع خالص التحية،";

            var vm = new EmailSendDialogViewModel(
                recipients,
                new[] { attachment },
                defaultSubject: subject,
                defaultBody: bodyText)
            {
                HeaderInstruction = "راجع المستلمين والتقرير المرفق، ثم اضغط \"فتح البريد\" لإنشاء الرسالة في برنامج البريد.",
                AttachmentSectionTitle = "التقرير المرفق",
                AttachmentHelpText = "هذا التقرير مرفق ثابت وجاهز للإرسال. لا يحتاج اختيار أو تحديد.",
                ConfirmButtonText = "فتح البريد",
                ShowAttachmentSelectionControls = false,
                StatusMessage = "راجع المستلمين ثم اضغط فتح البريد."
            };

            var dialog = new EmailSendDialog(vm)
            {
                Owner = Window.GetWindow(this)
            };

            Mouse.OverrideCursor = null;

            if (dialog.ShowDialog() == true && vm.Result != null)
            {
                if (vm.Result.Attachments == null || vm.Result.Attachments.Count == 0)
                {
                    MessageBox.Show(
                        "لم يتم اختيار مرفق التقرير.",
                        "إرسال بريد إلكتروني",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return Task.CompletedTask;
                }

                Mouse.OverrideCursor = null;
                new EmailComposerService().OpenInOutlook(vm.Result);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Lists the customer first, as the primary recipient, followed by each authorized person
        /// who has an e-mail. All are preselected, and blank names get generic labels. Entries with
        /// blank e-mail are skipped. Duplicate addresses are not merged, so an address shared by
        /// the customer and an authorized person appears twice.
        /// </summary>
        private static List<EmailRecipientOption> BuildCaseReportEmailRecipients(LegalCaseReportModel model)
        {
            var items = new List<EmailRecipientOption>();

            if (!string.IsNullOrWhiteSpace(model.CustomerEmail))
            {
                items.Add(new EmailRecipientOption
                {
                    DisplayName = string.IsNullOrWhiteSpace(model.CustomerName) ? "العميل" : model.CustomerName,
                    Email = model.CustomerEmail,
                    IsPrimary = true,
                    IsSelected = true,
                    Tag = "Customer"
                });
            }

            foreach (var recipient in model.AuthorizedRecipients)
            {
                if (string.IsNullOrWhiteSpace(recipient.Email))
                    continue;

                items.Add(new EmailRecipientOption
                {
                    DisplayName = string.IsNullOrWhiteSpace(recipient.DisplayName) ? "مفوض" : recipient.DisplayName,
                    Email = recipient.Email,
                    IsPrimary = false,
                    IsSelected = true,
                    Tag = "AuthorizedPerson"
                });
            }

            return items;
        }

        /// <summary>
        /// Requires a customer mobile that normalizes to something non-empty, showing a message
        /// otherwise. The PDF is selected in Explorer first so it can be attached by hand, and the
        /// file name is appended to the message. The message is escaped with Uri.EscapeDataString
        /// into WhatsApp's click-to-chat URL, which the shell opens with its registered handler.
        /// </summary>
        private void OpenCaseReportWhatsApp(LegalCaseReportModel model, string filePath, string messageText)
        {
            if (string.IsNullOrWhiteSpace(model.CustomerMobile))
            {
                MessageBox.Show(
                    "لا يوجد رقم جوال/واتساب مسجل للعميل.",
                    "إرسال واتساب",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            var phone = NormalizeSaudiPhoneForWhatsApp(model.CustomerMobile);
            if (string.IsNullOrWhiteSpace(phone))
            {
                MessageBox.Show(
                    "تعذر تنسيق رقم الجوال لاستخدامه في واتساب.",
                    "إرسال واتساب",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            ShowFileInExplorer(filePath);

            var finalMessage = (messageText ?? string.Empty).Trim()
                             + Environment.NewLine
                             + Environment.NewLine
                             + "اسم الملف: " + Path.GetFileName(filePath) + Environment.NewLine
                             + "تم فتح مكان الملف، يرجى إرفاقه داخل واتساب.";

            var url = "https://wa.me/" + phone + "?text=" + Uri.EscapeDataString(finalMessage);

            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }

        /// <summary>
        /// Reduces a number to digits and prefixes 966 where the shape allows. "+966 50 123 4567"
        /// and "00966501234567" both become "966501234567", since the digits start with 966 and
        /// have 11 or more. "0501234567" (10 digits with a leading 0) becomes "966501234567", and
        /// "501234567" (9 digits starting with 5) gets 966 prepended. Any other digits, such as
        /// "12345", are returned unchanged. The result is empty only when there are no digits.
        /// </summary>
        private static string NormalizeSaudiPhoneForWhatsApp(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return string.Empty;

            var digits = new string(raw.Where(char.IsDigit).ToArray());
            if (string.IsNullOrWhiteSpace(digits))
                return string.Empty;

            if (digits.StartsWith("00", StringComparison.Ordinal))
                digits = digits.Substring(2);

            if (digits.StartsWith("966", StringComparison.Ordinal) && digits.Length >= 11)
                return digits;

            if (digits.StartsWith("0", StringComparison.Ordinal) && digits.Length == 10)
                return "966" + digits.Substring(1);

            if (digits.StartsWith("5", StringComparison.Ordinal) && digits.Length == 9)
                return "966" + digits;

            return digits;
        }

        /// <summary>
        /// Opens Explorer with the file selected. The path is quoted so that spaces survive. A
        /// missing file, or a failure to start Explorer, does nothing.
        /// </summary>
        private static void ShowFileInExplorer(string filePath)
        {
            try
            {
                if (!File.Exists(filePath))
                    return;

                Process.Start(new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = "/select,\"" + filePath + "\"",
                    UseShellExecute = true
                });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Prefers the user's full name and then the username. When there is no user, both are
        /// blank, or reading them throws, it returns the fixed application label.
        /// </summary>
        private static string GetExportedByDisplayName()
        {
            try
            {
                var current = AuthService.GetCurrentUser();
                if (current == null)
                    return "وثيق";

                if (!string.IsNullOrWhiteSpace(current.FullName))
                    return current.FullName;

                if (!string.IsNullOrWhiteSpace(current.Username))
                    return current.Username;
            }
            catch
            {
            }

            return "وثيق";
        }

        /// <summary>
        /// Blank values render as "-" so that generated text never has an empty gap where the case
        /// number belongs.
        /// </summary>
        private static string DisplayText(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "-" : value.Trim();
        }

        /// <summary>
        /// Opens the row's case directly. Any session focus is cleared first, since a row open
        /// never targets a session. The open is started without awaiting and runs once, without the
        /// queue's retries.
        /// </summary>
        private void TryOpenWizardDirectFallback(object selectedRowOrCase)
        {
            try
            {
                var caseId = TryGetCaseIdFromObject(selectedRowOrCase);
                if (caseId == null || caseId.Value <= 0) return;

                ClearPendingSessionFocusRequest();
                EnsureHostEditState(caseId.Value);

                _ = TryOpenCaseInWizardByIdAsync(caseId.Value);
            }
            catch { }
        }

        /// <summary>
        /// The first property that exists and converts wins, even when its value is 0. Example: a
        /// row with Id 0 and LegalCaseId 15 yields 0, so IsCaseRowObject rejects it.
        /// </summary>
        private static int? TryGetCaseIdFromObject(object obj)
        {
            try
            {
                return TryGetIntFromObject(obj, "Id")
                      ?? TryGetIntFromObject(obj, "LegalCaseId")
                      ?? TryGetIntFromObject(obj, "CaseId");
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A case row is any object whose case id resolves to a positive number. Null, the host
        /// view model and unrelated objects are all rejected.
        /// </summary>
        private static bool IsCaseRowObject(object obj)
        {
            try
            {
                var id = TryGetCaseIdFromObject(obj);
                return (id.GetValueOrDefault() > 0);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads an int property by name and converts it. int values are returned as they are, and
        /// long values are narrowed with an overflow check; for example, 3,000,000,000 throws and
        /// becomes null. Anything else is formatted with the invariant culture and parsed, so the
        /// string " 42 " gives 42. Missing, null or unparseable values give null.
        /// </summary>
        private static int? TryGetIntFromObject(object obj, string propName)
        {
            try
            {
                if (obj == null) return null;

                var prop = obj.GetType().GetProperty(
                    propName,
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

                if (prop == null) return null;

                var value = prop.GetValue(obj);
                if (value == null) return null;

                if (value is int i)
                    return i;

                if (value is int?)
                    return ((int?)value);

                if (value is long lng)
                    return checked((int)lng);

                if (value is long?)
                {
                    var nlng = ((long?)value);
                    if (nlng.HasValue)
                        return checked((int)nlng.Value);
                }

                try
                {
                    var s = Convert.ToString(value, CultureInfo.InvariantCulture);
                    if (!string.IsNullOrWhiteSpace(s) &&
                        int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var x))
                        return x;
                }
                catch
                {
                }

                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Only string values count; other types give null. Blank strings also give null, and
        /// non-blank ones are returned trimmed.
        /// </summary>
        private static string TryGetStringFromObject(object obj, string propName)
        {
            try
            {
                if (obj == null) return null;

                var prop = obj.GetType().GetProperty(
                    propName,
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

                if (prop == null) return null;

                var value = prop.GetValue(obj) as string;
                return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A menu item's CommandParameter, bound to its row, is checked first. Otherwise the
        /// DataContext of any FrameworkElement sender is used. Either way only a case-row object is
        /// returned.
        /// </summary>
        private static object TryGetRowItemFromSender(object sender)
        {
            try
            {
                if (sender is MenuItem mi)
                {
                    var p = mi.CommandParameter;
                    if (IsCaseRowObject(p)) return p;
                }

                if (sender is FrameworkElement fe)
                {
                    var dc = fe.DataContext;
                    return IsCaseRowObject(dc) ? dc : null;
                }

                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns null for a missing property, a null object or a getter that throws. A property
        /// that exists but holds null also gives null, so callers cannot tell the two apart.
        /// </summary>
        private static object TryGetProperty(object obj, string propName)
        {
            try
            {
                var pi = obj.GetType().GetProperty(
                    propName,
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.NonPublic);
                if (pi == null) return null;
                return pi.GetValue(obj);
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns false without writing when the property is missing or has no setter. A value of
        /// the wrong type makes SetValue throw, which also gives false.
        /// </summary>
        private static bool TrySetProperty(object obj, string propName, object value)
        {
            try
            {
                var pi = obj.GetType().GetProperty(
                    propName,
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.NonPublic);
                if (pi == null) return false;
                if (!pi.CanWrite) return false;
                pi.SetValue(obj, value);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Writes an int into int, int?, long or long? properties, widening where needed. Any other
        /// property type is left untouched and reported as false.
        /// </summary>
        private static bool TrySetIntProperty(object obj, string propName, int value)
        {
            try
            {
                var pi = obj.GetType().GetProperty(
                    propName,
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.NonPublic);

                if (pi == null) return false;
                if (!pi.CanWrite) return false;

                var t = pi.PropertyType;

                if (t == typeof(int))
                {
                    pi.SetValue(obj, value);
                    return true;
                }

                if (t == typeof(int?))
                {
                    pi.SetValue(obj, (int?)value);
                    return true;
                }

                if (t == typeof(long))
                {
                    pi.SetValue(obj, (long)value);
                    return true;
                }

                if (t == typeof(long?))
                {
                    pi.SetValue(obj, (long?)value);
                    return true;
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Runs the command with the given parameter when it accepts it, and with null otherwise.
        /// False means the property is missing, is not a command, or the command refuses both.
        /// </summary>
        private static bool TryExecuteCommand(object vm, string commandPropName, object parameter)
        {
            try
            {
                var cmdObj = TryGetProperty(vm, commandPropName) as ICommand;
                if (cmdObj == null) return false;

                if (cmdObj.CanExecute(parameter))
                {
                    cmdObj.Execute(parameter);
                    return true;
                }

                if (cmdObj.CanExecute(null))
                {
                    cmdObj.Execute(null);
                    return true;
                }

                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// Scans all command properties and requires every fragment to appear in the lowercase
        /// property name. For example, {"edit","case"} matches both EditCaseCommand and
        /// CaseEditCommand. GetProperties returns properties in no guaranteed order. The first
        /// match that can execute, with the parameter or with null, is run.
        /// </summary>
        private static bool TryExecuteFirstMatchingCommand(object vm, string[] cmdNameContains, object parameter)
        {
            try
            {
                var t = vm.GetType();
                var props = t.GetProperties(
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.NonPublic);

                foreach (var pi in props)
                {
                    if (!typeof(ICommand).IsAssignableFrom(pi.PropertyType))
                        continue;

                    var name = (pi.Name ?? string.Empty).ToLowerInvariant();

                    var match = true;
                    foreach (var k in cmdNameContains)
                    {
                        if (!name.Contains(k)) { match = false; break; }
                    }
                    if (!match) continue;

                    object? cmdObj = null;
                    try { cmdObj = pi.GetValue(vm); } catch { cmdObj = null; }

                    if (cmdObj is ICommand cmd)
                    {
                        if (cmd.CanExecute(parameter))
                        {
                            cmd.Execute(parameter);
                            return true;
                        }

                        if (cmd.CanExecute(null))
                        {
                            cmd.Execute(null);
                            return true;
                        }
                    }
                }

                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// Depth-first search that includes the root itself. Visual children are searched first,
        /// then logical children. The logical walk reaches content that has no visual tree yet,
        /// such as an unselected tab's content. Logical children that are not DependencyObjects,
        /// for example strings, are skipped.
        /// </summary>
        private static T FindDescendant<T>(DependencyObject root) where T : DependencyObject
        {
            if (root is T match) return match;

            try
            {
                var count = VisualTreeHelper.GetChildrenCount(root);
                for (int i = 0; i < count; i++)
                {
                    var child = VisualTreeHelper.GetChild(root, i);
                    var found = FindDescendant<T>(child);
                    if (found != null) return found;
                }
            }
            catch { }

            try
            {
                foreach (var child in LogicalTreeHelper.GetChildren(root))
                {
                    if (child is DependencyObject d)
                    {
                        var found = FindDescendant<T>(d);
                        if (found != null) return found;
                    }
                }
            }
            catch { }

            return null;
        }
    }
}
