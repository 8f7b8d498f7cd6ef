/*
 * Closes the dialog when its RoleDialogViewModel raises CloseRequested, passing the event's bool
 * on as the DialogResult. The model is attached on Loaded and on DataContextChanged and tracked in
 * _vm so only one handler is ever attached. It is detached when the window closes.
 */
using System;
using System.Windows;
using System.Windows.Input;
using IxreNor.ViewModels;

namespace IxreNor.Views
{
    public partial class RoleDialog : Window
    {
        private RoleDialogViewModel? _vm;

        public RoleDialog()
        {
            InitializeComponent();

            Loaded += OnLoaded;
            Closed += OnClosed;
            DataContextChanged += OnDataContextChanged;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            WireVm(DataContext as RoleDialogViewModel);
        }

        private void OnClosed(object? sender, EventArgs e)
        {
            UnwireVm();
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // في حال تغيّر DataContext بعد Loaded (نادراً، لكن آمن)
            WireVm(e.NewValue as RoleDialogViewModel);
        }

        private void WireVm(RoleDialogViewModel? newVm)
        {
            // Loaded and DataContextChanged can both deliver the same model; returning here keeps
            // CloseRequested from being handled twice.
            if (ReferenceEquals(_vm, newVm))
                return;

            // افصل القديم
            if (_vm is not null)
            {
                _vm.CloseRequested -= VmOnCloseRequested;
                _vm = null;
            }

            // اربط الجديد
            if (newVm is not null)
            {
                _vm = newVm;
                _vm.CloseRequested += VmOnCloseRequested;
            }
        }

        private void UnwireVm()
        {
            if (_vm is null)
                return;

            // After Closed, the model's event no longer reaches this window.
            _vm.CloseRequested -= VmOnCloseRequested;
            _vm = null;
        }

        private void VmOnCloseRequested(object? sender, bool ok)
        {
            SafeClose(ok);
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // ✅ X يعتبر إلغاء
            SafeClose(false);
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                // DragMove throws unless the left button is held, so a failure is ignored and the
                // window stays put.
                try { DragMove(); } catch { }
            }
        }

        private void SafeClose(bool ok)
        {
            try
            {
                // Setting DialogResult throws when the window was not opened with ShowDialog; that
                // is ignored and Close in finally still runs, so the window closes either way.
                DialogResult = ok;
            }
            catch
            {
                // ignore
            }
            finally
            {
                try
                {
                    Close(); // بعد DialogResult
                }
                catch
                {
                    // ignore
                }
            }
        }
    }
}
