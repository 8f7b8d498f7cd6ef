/*
 * Hosts the payroll runs tab and connects its view model to the signed-in user and to expense
 * voucher navigation. Loaded creates a view model if none was supplied. Both Loaded and
 * DataContextChanged then subscribe once to the view model's static voucher request event and push
 * the current AuthContext. The context is reapplied only when the user key or the context object
 * changes, while permissions are recomputed on every push. Voucher requests are routed by
 * reflection to the first navigation method that the main window, its data context or an
 * application resource exposes, and do nothing if none is found.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using IxreNor.Infrastructure.Auth;
using IxreNor.Services;
using IxreNor.ViewModels;

namespace IxreNor.Views
{
    public partial class PayrollRunsTab : UserControl
    {
        /// <summary>
        /// Ensures the fallback view model is created at most once, even though Loaded fires each
        /// time the tab is shown again.
        /// </summary>
        private bool _didInitOnce;
        /// <summary>
        /// True once SetUserContext has been called for the current context and view model; cleared
        /// when either changes, so the next push applies it again.
        /// </summary>
        private bool _didRefreshAfterContext;
        /// <summary>
        /// Trimmed user name of the last context seen, compared case-insensitively; null when there
        /// is no user or no readable name property.
        /// </summary>
        private string _lastContextKey;
        /// <summary>
        /// Last AuthContext object seen, compared by reference, so a new context object for the
        /// same user still triggers a reapply.
        /// </summary>
        private AuthContext _lastAppliedContext;
        /// <summary>
        /// Set together with _ownedVm only when Loaded had to create the view model itself.
        /// </summary>
        private bool _ownsViewModel;
        private PayrollRunsViewModel _ownedVm;
        /// <summary>
        /// Per-instance guard for the static event subscription in WireOpenVouchersEventOnce.
        /// </summary>
        private bool _didWireOpenVouchersEvent;

        // ====== Design-time detection ======
        private static bool IsDesignMode
        {
            // Uses a throwaway DependencyObject because the property is static and has no element
            // instance to query.
            get
            {
                // Works across C#/WPF versions
                return DesignerProperties.GetIsInDesignMode(new DependencyObject());
            }
        }

        public PayrollRunsTab()
        {
            InitializeComponent();

            try
            {
                // Force Gregorian calendar + ISO date formatting for payroll DatePickers
                try
                {
                    // GetCultureInfo returns a read-only cached culture, so it is cloned before
                    // its calendar and patterns are changed; assigning them on the original would
                    // throw.
                    var greg = (CultureInfo)CultureInfo.GetCultureInfo("ar-SA").Clone();
                    greg.DateTimeFormat.Calendar = new GregorianCalendar();
                    greg.DateTimeFormat.ShortDatePattern = "yyyy-MM-dd";
                    greg.DateTimeFormat.LongDatePattern = "yyyy-MM-dd";
                    // Only this control's resources change; the thread and application cultures
                    // are left as they are.
                    Resources["PayrollGregorianCulture"] = greg;
                }
                catch { }

                // Avoid side-effects in DesignTime (prevents VS designer crashes)
                if (IsDesignMode) return;

                // Handlers are attached only at run time, so the designer never creates a view
                // model or reads the signed-in user.
                Loaded += PayrollRunsTab_Loaded;
                Unloaded += PayrollRunsTab_Unloaded;
                DataContextChanged += PayrollRunsTab_DataContextChanged;
            }
            catch { /* silent */ }
        }

        // ==================== Lifecycle ====================

        private void PayrollRunsTab_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (IsDesignMode) return;


                // Runs once per control instance; later Loaded events only re-check the event
                // wiring and push the context again.
                if (!_didInitOnce)
                {
                    _didInitOnce = true;

                    // If no VM is provided (e.g., opened non-modal), create one
                    if (DataContext == null)
                    {
                        // A supplied DataContext is never replaced; the view creates its own only
                        // when nothing has been assigned by the time it loads.
                        var vm = new PayrollRunsViewModel();
                        _ownsViewModel = true;
                        _ownedVm = vm;
                        // Assigning here raises DataContextChanged, which already pushes the user
                        // context. If AuthService then returns the same object, the push below
                        // finds the same key and object and only refreshes permissions.
                        DataContext = vm;
                    }
                }

                WireOpenVouchersEventOnce();

                // IMPORTANT: Push context AFTER we know DataContext exists
                TryPushUserContextIntoViewModel();
            }
            catch { /* silent */ }
        }

        /// <summary>
        /// Removes the static voucher event handler and clears its guard, so a later Loaded
        /// subscribes again; the other guards keep their values and the view model is not recreated.
        /// </summary>
        private void PayrollRunsTab_Unloaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (IsDesignMode) return;

                try { PayrollRunsViewModel.OpenExpenseVouchersRequested -= PayrollRunsViewModel_OpenExpenseVouchersRequested; } catch { }
                _didWireOpenVouchersEvent = false;
            }
            catch { /* silent */ }
        }

        private void PayrollRunsTab_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            try
            {
                if (IsDesignMode) return;

                // Reset guards when a NEW VM instance is assigned
                if (!ReferenceEquals(e.OldValue, e.NewValue))
                {
                    // Clearing both guards forces the next push to call SetUserContext on the new
                    // view model, even when the signed-in user has not changed.
                    _didRefreshAfterContext = false;
                    _lastAppliedContext = null;
                }

                // Wiring happens once per instance, so calling it here as well as from Loaded adds
                // no second subscription.
                WireOpenVouchersEventOnce();

                TryPushUserContextIntoViewModel();
            }
            catch { /* silent */ }
        }

        // ==================== User Context Push (auto) ====================

        private void TryPushUserContextIntoViewModel()
        {
            try
            {
                // Does nothing until a PayrollRunsViewModel is the data context, so a null or
                // different DataContext leaves the guards untouched.
                if (DataContext is not PayrollRunsViewModel vm) return;

                AuthContext ctx = null;
                // A failing lookup is treated as no signed-in user, and null is then passed to
                // SetUserContext.
                try { ctx = AuthService.GetCurrentUser(); } catch { ctx = null; }

                // Only (re)apply when context actually changes
                var k = GetContextKey(ctx);
                // Either a different user key or a different context object resets the guard. For
                // example, the same AuthContext returned on a second Loaded leaves the guard set,
                // so only RefreshPermissions runs, while a new object for the same user calls
                // SetUserContext again.
                if (!string.Equals(k, _lastContextKey, StringComparison.OrdinalIgnoreCase)
                    || !ReferenceEquals(ctx, _lastAppliedContext))
                {
                    _lastContextKey = k;
                    _lastAppliedContext = ctx;
                    _didRefreshAfterContext = false;
                }

                if (!_didRefreshAfterContext)
                {
                    vm.SetUserContext(ctx);
                    _didRefreshAfterContext = true;
                }

                // Recompute permission flags
                try { vm.RefreshPermissions(); } catch { }
            }
            catch { /* silent */ }
        }

        /// <summary>
        /// Builds the comparison key by reading Username, then UserName, then LoginName through
        /// reflection and returning the first non-blank value trimmed, so " admin " becomes
        /// "admin". The lookup is case-sensitive, hence the separate Username and UserName
        /// attempts; null is returned for a null context or when none of these holds text.
        /// </summary>
        private static string GetContextKey(AuthContext ctx)
        {
            if (ctx == null) return null;

            try
            {
                var usernameProp = ctx.GetType().GetProperty("Username");
                var name = usernameProp?.GetValue(ctx) as string;
                if (!string.IsNullOrWhiteSpace(name)) return name.Trim();
            }
            catch { }

            try
            {
                var usernameProp = ctx.GetType().GetProperty("UserName");
                var name = usernameProp?.GetValue(ctx) as string;
                if (!string.IsNullOrWhiteSpace(name)) return name.Trim();
            }
            catch { }

            try
            {
                var loginProp = ctx.GetType().GetProperty("LoginName");
                var login = loginProp?.GetValue(ctx) as string;
                if (!string.IsNullOrWhiteSpace(login)) return login.Trim();
            }
            catch { }

            // With a null key on both sides, the reference check in
            // TryPushUserContextIntoViewModel alone decides whether the context changed.
            return null;
        }


        // ==================== Navigation to Expense Vouchers ====================

        private void WireOpenVouchersEventOnce()
        {
            try
            {
                // The flag is set before subscribing, so a failure below is not retried on later
                // calls.
                if (_didWireOpenVouchersEvent) return;
                _didWireOpenVouchersEvent = true;

                // Avoid double-subscription
                try { PayrollRunsViewModel.OpenExpenseVouchersRequested -= PayrollRunsViewModel_OpenExpenseVouchersRequested; } catch { }
                // OpenExpenseVouchersRequested is static, so each tab instance adds its own
                // handler and every subscribed tab receives each request. The removal above only
                // drops this instance's earlier handler.
                try { PayrollRunsViewModel.OpenExpenseVouchersRequested += PayrollRunsViewModel_OpenExpenseVouchersRequested; } catch { }
            }
            catch { /* silent */ }
        }

        /// <summary>
        /// Blank or whitespace keys are ignored; any other key is passed unchanged to the
        /// navigation search.
        /// </summary>
        private void PayrollRunsViewModel_OpenExpenseVouchersRequested(string autoKey)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(autoKey)) return;
                TryNavigateToExpenseVouchers(autoKey);
            }
            catch { /* silent */ }
        }

        /// <summary>
        /// Best-effort navigation to Expense Vouchers tab.
        /// Tries multiple common navigation shapes/patterns without hard-coupling.
        /// </summary>
        private static void TryNavigateToExpenseVouchers(string autoKey)
        {
            try
            {
                // 1) If there's a known MainWindow with a DataContext that has a known method
                var main = System.Windows.Application.Current?.MainWindow;
                // Without a main window nothing is searched, not even application resources.
                if (main == null) return;

                // Common patterns: try reflection calls safely
                if (TryInvokeKnownOpenVouchers(main, autoKey)) return;
                // Search order is the main window, then its data context, then every
                // application-level resource value; the first target that accepts the call ends
                // the search.
                if (main.DataContext != null && TryInvokeKnownOpenVouchers(main.DataContext, autoKey)) return;

                // 2) Try Application.Current.Resources lookup
                try
                {
                    var res = System.Windows.Application.Current?.Resources;
                    if (res != null)
                    {
                        // Every resource value is offered the request in turn, and the loop
                        // returns at the first one that handles it.
                        foreach (var key in res.Keys)
                        {
                            var val = res[key];
                            if (val == null) continue;
                            if (TryInvokeKnownOpenVouchers(val, autoKey)) return;
                        }
                    }
                }
                catch { }

                // 3) Silent fallback: do nothing (UI still works if user navigates manually)
            }
            catch { /* silent */ }
        }

        /// <summary>
        /// Looks for public methods that take exactly one string, in this order:
        /// OpenExpenseVouchersTab, NavigateToExpenseVouchers, OpenExpenseVouchers. It invokes the
        /// first one found with autoKey. Failing that, it reads a Navigation, Navigator, Router or
        /// Nav property and repeats the search on its value. Any exception, including one thrown
        /// inside the invoked method or an ambiguous member match, yields false, so the caller
        /// moves on to its next candidate.
        /// </summary>
        private static bool TryInvokeKnownOpenVouchers(object target, string autoKey)
        {
            try
            {
                if (target == null) return false;

                var t = target.GetType();

                // Method: OpenExpenseVouchersTab(string)
                var m1 = t.GetMethod("OpenExpenseVouchersTab", new[] { typeof(string) });
                if (m1 != null) { m1.Invoke(target, new object[] { autoKey }); return true; }

                // Method: NavigateToExpenseVouchers(string)
                var m2 = t.GetMethod("NavigateToExpenseVouchers", new[] { typeof(string) });
                if (m2 != null) { m2.Invoke(target, new object[] { autoKey }); return true; }

                // Method: OpenExpenseVouchers(string)
                var m3 = t.GetMethod("OpenExpenseVouchers", new[] { typeof(string) });
                if (m3 != null) { m3.Invoke(target, new object[] { autoKey }); return true; }

                // Property: Navigation/Navigator/Router/Nav (try common names)
                var navProp =
                    t.GetProperty("Navigation") ??
                    t.GetProperty("Navigator") ??
                    t.GetProperty("Router") ??
                    t.GetProperty("Nav");

                if (navProp != null)
                {
                    var nav = navProp.GetValue(target);
                    // The search recurses as deep as navigation properties chain; a null property
                    // value ends this branch.
                    if (nav != null && TryInvokeKnownOpenVouchers(nav, autoKey)) return true;
                }

                return false;
            }
            catch
            {
                return false;
            }
        }
    }
}
