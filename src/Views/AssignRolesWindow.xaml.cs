/*
 * Shows every role from UsersService as a tickable list and hands the ticked role names back to
 * the caller when the operator saves. The window owns a private view model and binds it as
 * DataContext. On Loaded the view model fetches the roles and ticks those the caller preselected.
 * Save, Cancel, select-all and clear-all all act on its items. Closing goes through the view
 * model's CloseRequested event, which the window answers by copying the ticked names into
 * SelectedRoleNames and setting DialogResult.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using IxreNor.Services;

namespace IxreNor.Views
{
    public partial class AssignRolesWindow : Window
    {
        // Selected role names after save
        public List<string> SelectedRoleNames { get; private set; } = new List<string>();

        /// <summary>
        /// Created at field initialisation, so the same instance exists before the constructor runs
        /// and before any caller sets NamesSelected.
        /// </summary>
        private readonly Vm _vm = new(new UsersService());

        // names provided by caller to preselect
        private IEnumerable<string>? _namesSelected;

        public AssignRolesWindow()
        {
            InitializeComponent();

            // bind DataContext
            DataContext = _vm;

            // load on open
            Loaded += async (_, __) =>
            {
                // LoadAsync already catches its own load failures; this catch puts anything else
                // into Message instead of letting it escape the async event handler.
                try { await _vm.LoadAsync(_namesSelected); }
                catch (Exception ex) { _vm.Message = ex.Message; }
            };
        }

        // Caller API: set preselected roles then Show/ShowDialog
        public IEnumerable<string>? NamesSelected
        {
            get => _namesSelected;
            set
            {
                // Both steps are needed: the stored value is what LoadAsync uses when the window
                // loads, and ApplyPreselection only has an effect once items exist.
                _namesSelected = value;
                _vm?.ApplyPreselection(value);
            }
        }

        // Alternative method
        public void SetSelected(IEnumerable<string> names)
        {
            _namesSelected = names;
            _vm?.ApplyPreselection(names);
        }

        // UI events
        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws when the left button is no longer pressed; the drag is simply
            // skipped then.
            try { DragMove(); } catch { /* ignore */ }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult throws on a window not opened with ShowDialog; the catch lets
            // Close still run in that case.
            try { DialogResult = false; } catch { /* ignore */ }
            Close();
        }

        protected override void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);

            // attach close handler
            if (DataContext is Vm vm)
            {
                // Removing before adding keeps exactly one subscription if this runs more than
                // once.
                vm.CloseRequested -= VmOnCloseRequested;
                vm.CloseRequested += VmOnCloseRequested;
            }
        }

        private void VmOnCloseRequested(object? sender, bool ok)
        {
            if (ok && DataContext is Vm vm)
            {
                // Runs only on save; on cancel SelectedRoleNames keeps its previous value, an
                // empty list at first. Duplicates differing only in case collapse to the first
                // one, so ticked "Admin" and "admin" give one entry.
                SelectedRoleNames = vm.Items
                    .Where(i => i.IsSelected)
                    .Select(i => i.Name)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                try { DialogResult = true; } catch { /* ignore */ }
            }
            else
            {
                try { DialogResult = false; } catch { /* ignore */ }
            }
            Close();
        }

        // ---------- Local ViewModel ----------

        public sealed class RolePick : INotifyPropertyChanged
        {
            /// <summary>
            /// One row in the list; IsSelected is the only property that changes after creation,
            /// and it is what the checkboxes bind to.
            /// </summary>
            public int Id { get; init; }
            public string Name { get; init; } = "";
            public string Display { get; init; } = "";
            public bool IsActive { get; init; }
            public bool IsBuiltin { get; init; }

            private bool _isSelected;
            public bool IsSelected
            {
                get => _isSelected;
                // Raises PropertyChanged only on a real change, so SetAll over already ticked rows
                // notifies nothing.
                set { if (_isSelected != value) { _isSelected = value; OnChanged(); } }
            }

            public event PropertyChangedEventHandler? PropertyChanged;
            private void OnChanged([System.Runtime.CompilerServices.CallerMemberName] string? p = null)
                => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
        }

        private sealed class Vm : INotifyPropertyChanged
        {
            private readonly UsersService _users;

            public ObservableCollection<RolePick> Items { get; } = new();
            private bool _isBusy;
            public bool IsBusy { get => _isBusy; set { _isBusy = value; OnChanged(); } }

            private string? _message;
            public string? Message { get => _message; set { _message = value; OnChanged(); } }

            /// <summary>
            /// Save stays disabled while loading or when no roles were loaded; a fresh RelayCommand
            /// is built on every read, with its CanExecute re-evaluated through CommandManager.
            /// </summary>
            public ICommand SaveCmd => new RelayCommand(_ => RequestClose(true),
                                                        _ => !IsBusy && Items.Any());
            public ICommand CancelCmd => new RelayCommand(_ => RequestClose(false));

            public ICommand SelectAllCmd => new RelayCommand(_ => SetAll(true), _ => Items.Any());
            public ICommand ClearAllCmd => new RelayCommand(_ => SetAll(false), _ => Items.Any());

            // tells the window to close
            public event EventHandler<bool>? CloseRequested;

            public Vm(UsersService users) { _users = users; }

            /// <summary>
            /// Items is cleared first so a reload replaces rows rather than appending. Preselection
            /// matching is by Name and ignores case: preselected ["admin", " "] becomes the set
            /// {"admin"}, so a role named "Admin" starts ticked.
            /// </summary>
            public async Task LoadAsync(IEnumerable<string>? preselected)
            {
                IsBusy = true; Message = null;
                try
                {
                    Items.Clear();
                    var all = await _users.GetAllRolesAsync();
                    var selected = new HashSet<string>((preselected ?? Array.Empty<string>())
                                                       .Where(s => !string.IsNullOrWhiteSpace(s)),
                                                       StringComparer.OrdinalIgnoreCase);

                    // The sort key is the same text shown as Display, so the list order matches
                    // what the operator reads.
                    foreach (var r in all.OrderBy(r => string.IsNullOrWhiteSpace(r.Description) ? r.Name : r.Description))
                    {
                        var display = string.IsNullOrWhiteSpace(r.Description) ? r.Name : r.Description;
                        Items.Add(new RolePick
                        {
                            Id = r.Id,
                            Name = r.Name,
                            Display = display ?? r.Name,
                            IsActive = r.IsActive,
                            IsBuiltin = r.IsBuiltin,
                            IsSelected = selected.Contains(r.Name)
                        });
                    }
                }
                catch (Exception ex)
                {
                    // IsBusy is still reset by the finally block, which re-enables the commands.
                    Message = "تعذّر تحميل الأدوار: " + ex.Message;
                }
                finally { IsBusy = false; }
            }

            public void ApplyPreselection(IEnumerable<string>? pre)
            {
                // Skipped until items exist, because LoadAsync applies the stored preselection
                // itself. Otherwise every row is overwritten, so roles not named become unticked.
                if (pre == null || !Items.Any()) return;
                var set = new HashSet<string>(pre.Where(s => !string.IsNullOrWhiteSpace(s)), StringComparer.OrdinalIgnoreCase);
                foreach (var it in Items) it.IsSelected = set.Contains(it.Name);
            }

            private void SetAll(bool v) { foreach (var it in Items) it.IsSelected = v; }
            /// <summary>
            /// The view model only signals; the window decides DialogResult and reads the ticked
            /// names.
            /// </summary>
            private void RequestClose(bool ok) => CloseRequested?.Invoke(this, ok);

            public event PropertyChangedEventHandler? PropertyChanged;
            private void OnChanged([System.Runtime.CompilerServices.CallerMemberName] string? p = null)
                => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
        }
    }

    // Simple ICommand implementation (local to file)
    internal sealed class RelayCommand : ICommand
    {
        private readonly Action<object?> _exec;
        private readonly Predicate<object?>? _can;
        public RelayCommand(Action<object?> execute, Predicate<object?>? canExecute = null)
        { _exec = execute; _can = canExecute; }

        /// <summary>
        /// With no predicate the command is always executable.
        /// </summary>
        public bool CanExecute(object? parameter) => _can?.Invoke(parameter) ?? true;
        public void Execute(object? parameter) => _exec(parameter);
        public event EventHandler? CanExecuteChanged
        {
            // Forwarding to RequerySuggested makes WPF re-check CanExecute on its own input and
            // focus changes, so the commands never raise the event themselves.
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }
    }
}
