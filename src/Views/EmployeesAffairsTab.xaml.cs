/*
 * Hosts the Employees and Payroll Runs inner tabs and decides from the current user whether
 * Payroll Runs may be shown. CheckPermissions sets CanViewPayrollRunsTab, whose change
 * notification drives the tab's Visibility binding in the XAML, and moves the selection back to
 * the first tab when access is lost. TryEnsurePayrollRunsTabCreated builds the PayrollRunsTab only
 * when the tab is both permitted and selected. Both run on load and on user change, and creation
 * also runs on tab selection, always after the permission check.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using IxreNor.Infrastructure.Auth;
using IxreNor.Services;

namespace IxreNor.Views
{
    public partial class EmployeesAffairsTab : UserControl, INotifyPropertyChanged
    {
        private bool _canViewPayrollRunsTab;
        /// <summary>
        /// Bound through ElementName=Root to the Payroll Runs tab's Visibility; the setter raises
        /// PropertyChanged only on a real change.
        /// </summary>
        public bool CanViewPayrollRunsTab
        {
            get => _canViewPayrollRunsTab;
            set
            {
                if (_canViewPayrollRunsTab != value)
                {
                    _canViewPayrollRunsTab = value;
                    OnPropertyChanged();
                }
            }
        }

        public EmployeesAffairsTab()
        {
            InitializeComponent();

            Loaded += EmployeesAffairsTab_Loaded;
            Unloaded += EmployeesAffairsTab_Unloaded;

            // Lazy-create Payroll Runs only when its subtab becomes selected
            try
            {
                if (InnerTabs != null)
                {
                    // InnerTabs is assigned by InitializeComponent, so this subscription must come
                    // after it.
                    InnerTabs.SelectionChanged += InnerTabs_SelectionChanged;
                }
            }
            catch
            {
            }

            // Check permissions
            CheckPermissions();

            // Subscribe to auth changes
            AuthService.CurrentUserChanged += AuthService_CurrentUserChanged;
        }

        private void EmployeesAffairsTab_Loaded(object sender, RoutedEventArgs e)
        {
            AuthService.CurrentUserChanged -= AuthService_CurrentUserChanged;
            AuthService.CurrentUserChanged += AuthService_CurrentUserChanged;

            try
            {
                // Repeated on load because the user may have changed since construction; creation
                // follows so that an already selected Payroll Runs tab gets its content.
                CheckPermissions();
                TryEnsurePayrollRunsTabCreated();
            }
            catch
            {
            }
        }

        private void EmployeesAffairsTab_Unloaded(object sender, RoutedEventArgs e)
        {
            AuthService.CurrentUserChanged -= AuthService_CurrentUserChanged;
        }

        private void AuthService_CurrentUserChanged(AuthContext? ctx)
        {
            try
            {
                // The event may be raised off the UI thread and both calls touch controls, so they
                // run on the dispatcher; Invoke blocks the raiser until they finish.
                Dispatcher.Invoke(() =>
                {
                    CheckPermissions();
                    TryEnsurePayrollRunsTabCreated();
                });
            }
            catch
            {
            }
        }

        /// <summary>
        /// SelectionChanged bubbles up from nested selectors such as the employees DataGrid, so
        /// this also runs for their changes; the create method reads InnerTabs.SelectedItem itself
        /// and returns early unless Payroll Runs is selected.
        /// </summary>
        private void InnerTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (sender != InnerTabs)
                    return;

                // If user selects the Payroll Runs tab, create the PayrollRunsTab lazily
                TryEnsurePayrollRunsTabCreated();
            }
            catch
            {
            }
        }

        private void TryEnsurePayrollRunsTabCreated()
        {
            try
            {
                // Only create when permitted
                if (!CanViewPayrollRunsTab)
                    return;

                // Ensure UI references exist
                if (PayrollRunsTabItem == null)
                    return;

                if (PayrollRunsHost == null)
                    return;

                // Only create when the tab is selected
                var selectedTab = InnerTabs?.SelectedItem as TabItem;
                // Because of this check, a permitted user who never opens the tab never gets a
                // PayrollRunsTab instance.
                if (selectedTab != PayrollRunsTabItem)
                    return;

                // If already created, do nothing
                // (double-check to avoid re-instantiating)
                if (PayrollRunsHost.Content is PayrollRunsTab)
                    return;

                // Create the PayrollRunsTab and assign to the host
                PayrollRunsHost.Content = new PayrollRunsTab();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Grants access when any one of these holds: IsAdmin, an "Accountant" entry in Roles, or a
        /// "PayrollRuns.View" entry in Permissions. A null Roles or Permissions counts as not
        /// granted, and having no user or any exception denies access. On denial, the selection
        /// returns to index 0 (Employees) if Payroll Runs was selected. Content already placed in
        /// PayrollRunsHost is left as it is.
        /// </summary>
        private void CheckPermissions()
        {
            try
            {
                var user = AuthService.GetCurrentUser();
                if (user == null)
                {
                    CanViewPayrollRunsTab = false;
                    // If the currently selected inner tab is the Payroll Runs tab, switch to the first tab
                    try
                    {
                        if (InnerTabs?.SelectedItem == PayrollRunsTabItem)
                            InnerTabs.SelectedIndex = 0;
                    }
                    catch
                    {
                    }

                    return;
                }

                // Example: a non-admin whose Roles holds "Accountant" and whose Permissions is
                // null gets false || true || false = true.
                bool isAdmin = user.IsAdmin;
                bool isAccountant = user.Roles?.Contains("Accountant") ?? false;
                bool hasPermission = user.Permissions?.Contains("PayrollRuns.View") ?? false;

                CanViewPayrollRunsTab = isAdmin || isAccountant || hasPermission;

                if (!CanViewPayrollRunsTab)
                {
                    try
                    {
                        if (InnerTabs?.SelectedItem == PayrollRunsTabItem)
                            InnerTabs.SelectedIndex = 0;
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
                CanViewPayrollRunsTab = false;
                try
                {
                    if (InnerTabs?.SelectedItem == PayrollRunsTabItem)
                        InnerTabs.SelectedIndex = 0;
                }
                catch
                {
                }
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
