/*
 * Hosts the roles and permissions editor and keeps its SelectedRole and ShowRolePicker dependency
 * properties in step with a PermissionsPageVM taken from the data context. The view attaches to
 * the view model's PropertyChanged on DataContextChanged or Loaded, pushes its own values down,
 * then initializes the view model on load. Changes flow both ways: property callbacks write into
 * the view model, and PropertyChanged writes back into the properties. A shared _syncing flag
 * stops a role change from bouncing between them.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using IxreNor.Services;
using IxreNor.ViewModels;

namespace IxreNor.Views
{
    public partial class PermissionsPage : UserControl
    {
        /// <summary>
        /// Binds two-way by default, so a binding on this property receives roles chosen inside the
        /// page without an explicit two-way mode.
        /// </summary>
        public static readonly DependencyProperty SelectedRoleProperty =
            DependencyProperty.Register(
                nameof(SelectedRole),
                typeof(RoleDto),
                typeof(PermissionsPage),
                new FrameworkPropertyMetadata(
                    default(RoleDto),
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    OnSelectedRoleChanged)
            );

        /// <summary>
        /// Defaults to true, so the embedded picker is shown unless the host sets it to false.
        /// </summary>
        public static readonly DependencyProperty ShowRolePickerProperty =
            DependencyProperty.Register(
                nameof(ShowRolePicker),
                typeof(bool),
                typeof(PermissionsPage),
                new PropertyMetadata(true, OnShowRolePickerChanged)
            );

        public RoleDto SelectedRole
        {
            get => (RoleDto)GetValue(SelectedRoleProperty);
            set => SetValue(SelectedRoleProperty, value);
        }

        /// <summary>
        /// When true, show the embedded role picker UI for standalone use.
        /// When false, hide it (tab-only usage) and rely on external SelectedRole.
        /// </summary>
        public bool ShowRolePicker
        {
            get => (bool)GetValue(ShowRolePickerProperty);
            set => SetValue(ShowRolePickerProperty, value);
        }

        private PermissionsPageVM _vm;
        /// <summary>
        /// True while a role change is being copied in either direction; the opposite callback sees
        /// it and returns instead of writing back.
        /// </summary>
        private bool _syncing;

        public PermissionsPage()
        {
            InitializeComponent();

            Loaded += PermissionsPage_Loaded;
            Unloaded += PermissionsPage_Unloaded;
            DataContextChanged += PermissionsPage_DataContextChanged;
        }

        /// <summary>
        /// The view model gets the host's picker setting and any external role before
        /// InitializeAsync runs, so initialization starts from the host's choices. A failure is
        /// shown in a warning message box rather than escaping this async void handler, and nothing
        /// happens when the data context is not a PermissionsPageVM.
        /// </summary>
        private async void PermissionsPage_Loaded(object sender, RoutedEventArgs e)
        {
            WireVm(DataContext as PermissionsPageVM);

            if (_vm != null)
            {
                _vm.ShowRolePicker = ShowRolePicker;

                // If external SelectedRole was set (tab usage), pass it down
                if (SelectedRole != null)
                    _vm.SelectedRole = SelectedRole;

                try
                {
                    await _vm.InitializeAsync();
                }
                catch (Exception)
                {
                    MessageBox.Show(
                        "تعذّر تحميل الصلاحيات. حاول مرة أخرى.",
                        "الأدوار والصلاحيات",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning
                    );
                }
            }
        }

        /// <summary>
        /// Dropping the subscription on unload lets the next Loaded wire the same view model again
        /// and rerun InitializeAsync, because WireVm only skips when _vm already matches.
        /// </summary>
        private void PermissionsPage_Unloaded(object sender, RoutedEventArgs e)
        {
            UnwireVm();
        }

        private void PermissionsPage_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            WireVm(e.NewValue as PermissionsPageVM);
        }

        /// <summary>
        /// Detaching the old view model first keeps only one PropertyChanged handler active. A data
        /// context that is not a PermissionsPageVM leaves the view unwired, and a null SelectedRole
        /// is not pushed, so it never clears a role the view model already holds.
        /// </summary>
        private void WireVm(PermissionsPageVM newVm)
        {
            if (ReferenceEquals(_vm, newVm)) return;

            if (_vm != null)
            {
                _vm.PropertyChanged -= VmOnPropertyChanged;
                _vm = null;
            }

            if (newVm != null)
            {
                _vm = newVm;
                _vm.PropertyChanged += VmOnPropertyChanged;

                _vm.ShowRolePicker = ShowRolePicker;
                if (SelectedRole != null)
                    _vm.SelectedRole = SelectedRole;
            }
        }

        private void UnwireVm()
        {
            if (_vm != null)
            {
                _vm.PropertyChanged -= VmOnPropertyChanged;
                _vm = null;
            }
        }

        private static void OnSelectedRoleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var view = (PermissionsPage)d;
            // Falls back to the data context when the view is not wired, for example after
            // Unloaded, so a role set then still reaches the view model.
            var vm = view._vm ?? view.DataContext as PermissionsPageVM;
            if (vm == null) return;

            if (view._syncing) return;

            // Example: a host sets role R, and this line writes R to the view model. The view
            // model's PropertyChanged then reaches VmOnPropertyChanged while _syncing is true and
            // returns, so R is not written back.
            view._syncing = true;
            try
            {
                vm.SelectedRole = e.NewValue as RoleDto;
            }
            finally
            {
                view._syncing = false;
            }
        }

        /// <summary>
        /// No guard is needed here, because the write-back in VmOnPropertyChanged compares values
        /// first and stops the echo of an identical value.
        /// </summary>
        private static void OnShowRolePickerChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var view = (PermissionsPage)d;
            var vm = view._vm ?? view.DataContext as PermissionsPageVM;
            if (vm == null) return;

            vm.ShowRolePicker = (bool)e.NewValue;
        }

        private void VmOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender is not PermissionsPageVM vm) return;

            if (e.PropertyName == nameof(PermissionsPageVM.SelectedRole))
            {
                if (_syncing) return;

                _syncing = true;
                try
                {
                    if (!Dispatcher.CheckAccess() || !Equals(SelectedRole, vm.SelectedRole))
                    {
                        // PropertyChanged may arrive off the UI thread, and dependency properties
                        // must be set on their owner's thread, so the write is marshalled
                        // synchronously through the Dispatcher.
                        if (!Dispatcher.CheckAccess())
                            Dispatcher.Invoke(() => { if (!Equals(SelectedRole, vm.SelectedRole)) SelectedRole = vm.SelectedRole; });
                        else
                            SelectedRole = vm.SelectedRole;
                    }
                }
                finally
                {
                    _syncing = false;
                }
            }
            else if (e.PropertyName == nameof(PermissionsPageVM.ShowRolePicker))
            {
                // Keep view in sync if VM toggles it; as above, the read and write are marshalled
                // through the Dispatcher when the change arrives off the UI thread.
                if (!Dispatcher.CheckAccess())
                    Dispatcher.Invoke(() => { if (!Equals(ShowRolePicker, vm.ShowRolePicker)) ShowRolePicker = vm.ShowRolePicker; });
                else if (!Equals(ShowRolePicker, vm.ShowRolePicker))
                    ShowRolePicker = vm.ShowRolePicker;
            }
        }
    }
}
