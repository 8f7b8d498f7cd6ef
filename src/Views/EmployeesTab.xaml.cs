/*
 * Gives the employees list a view model on first load, pushes the signed-in user's context into it
 * and refreshes once per distinct context. Loaded and DataContextChanged both call
 * TryPushUserContextIntoViewModel. That method tracks the last context by key and by instance, so
 * repeated calls skip the refresh. No handlers are attached in design mode.
 */
using System;
using System.ComponentModel;
using System.Windows;
using IxreNor.ViewModels;
using IxreNor.Infrastructure.Auth;
using IxreNor.Services;

namespace IxreNor.Views
{
    public partial class EmployeesTab : System.Windows.Controls.UserControl
    {
        private bool _didInitOnce;

        private bool _didRefreshAfterContext;
        private string? _lastContextKey;
        private AuthContext? _lastAppliedContext;

        private static bool IsDesignMode => DesignerProperties.GetIsInDesignMode(new DependencyObject());

        public EmployeesTab()
        {
            InitializeComponent();

            try
            {
                if (IsDesignMode)
                    return;

                Loaded += EmployeesTab_Loaded;
                DataContextChanged += EmployeesTab_DataContextChanged;
            }
            catch
            {
            }
        }

        private void EmployeesTab_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                if (IsDesignMode)
                    return;

                // Loaded can fire each time the control re-enters the visual tree, for example
                // when its tab is reselected; this flag limits setup to the first time.
                if (_didInitOnce)
                    return;
                _didInitOnce = true;

                // Assigning DataContext here raises DataContextChanged, which already pushes the
                // context and refreshes; the call below then finds _didRefreshAfterContext true
                // and does nothing.
                if (DataContext == null)
                    DataContext = new EmployeesTabViewModel();

                TryPushUserContextIntoViewModel();
            }
            catch
            {
            }
        }

        private void EmployeesTab_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            try
            {
                if (IsDesignMode)
                    return;

                // A new view model has to receive the context and a refresh, so the tracking is
                // cleared.
                if (!ReferenceEquals(e.OldValue, e.NewValue))
                {
                    _didRefreshAfterContext = false;
                    _lastAppliedContext = null;
                }

                TryPushUserContextIntoViewModel();
            }
            catch
            {
            }
        }

        private void TryPushUserContextIntoViewModel()
        {
            try
            {
                if (DataContext is not EmployeesTabViewModel vm)
                    return;

                AuthContext ctx;
                try
                {
                    ctx = AuthService.GetCurrentUser();
                }
                catch
                {
                    // A failed lookup is treated as no user: the key becomes null and the null
                    // context is still passed to the view model.
                    ctx = null!;
                }

                string? key = GetContextKey(ctx);
                // A different key (case ignored) or a different context instance starts a new
                // refresh. For example, "Admin" then "admin" on the same instance does not, but a
                // fresh instance with an equal key does.
                if (!string.Equals(key, _lastContextKey, StringComparison.OrdinalIgnoreCase) ||
                    !ReferenceEquals(ctx, _lastAppliedContext))
                {
                    _lastContextKey = key;
                    _lastAppliedContext = ctx;
                    _didRefreshAfterContext = false;
                }

                if (_didRefreshAfterContext)
                    return;

                try { vm.SetUserContext(ctx); } catch { }
                try { vm.RefreshCommand?.Execute(null); } catch { }

                _didRefreshAfterContext = true;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads the first non-blank value among Username, UserName and LoginName by reflection and
        /// trims it, so " admin " gives "admin". A missing property or blank value moves on to the
        /// next name, and the result is null when none applies.
        /// </summary>
        private static string? GetContextKey(AuthContext? ctx)
        {
            if (ctx is null) return null;

            try
            {
                var pInfo = ctx.GetType().GetProperty("Username");
                var v = pInfo?.GetValue(ctx) as string;
                if (!string.IsNullOrWhiteSpace(v)) return v!.Trim();
            }
            catch { }

            try
            {
                var pInfo = ctx.GetType().GetProperty("UserName");
                var v = pInfo?.GetValue(ctx) as string;
                if (!string.IsNullOrWhiteSpace(v)) return v!.Trim();
            }
            catch { }

            try
            {
                var pInfo = ctx.GetType().GetProperty("LoginName");
                var v = pInfo?.GetValue(ctx) as string;
                if (!string.IsNullOrWhiteSpace(v)) return v!.Trim();
            }
            catch { }

            return null;
        }
    }
}
