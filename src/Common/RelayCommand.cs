/*
 * Implements WPF ICommand over a delegate that may be synchronous or asynchronous. The four
 * constructors wrap their arguments into one Func<object?, Task> and one predicate, so Execute
 * always awaits a task. While a run is in progress the command reports it cannot execute, which
 * blocks re-entry, and exceptions from the run are caught and written only to debug output.
 * CanExecuteChanged is tied to CommandManager, so WPF requeries on its own schedule or when
 * RaiseCanExecuteChanged is called.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Input;

namespace IxreNor.Common
{
    public sealed class RelayCommand : ICommand
    {
        private readonly Func<object?, bool> _can;
        private readonly Func<object?, Task> _runAsync;
        private bool _isExecuting;

        public RelayCommand(Action<object?> run, Func<object?, bool>? can = null)
        {
            if (run is null)
                throw new ArgumentNullException(nameof(run));

            _runAsync = parameter =>
            {
                run(parameter);
                return Task.CompletedTask;
            };
            _can = can ?? (_ => true);
        }

        public RelayCommand(Func<object?, Task> runAsync, Func<object?, bool>? can = null)
        {
            _runAsync = runAsync ?? throw new ArgumentNullException(nameof(runAsync));
            _can = can ?? (_ => true);
        }

        public RelayCommand(Action run, Func<bool>? can = null)
        {
            if (run is null)
                throw new ArgumentNullException(nameof(run));

            _runAsync = _ =>
            {
                run();
                return Task.CompletedTask;
            };
            // The parameterless predicate ignores the command parameter, and a null predicate
            // makes the command always executable.
            _can = _ => can?.Invoke() ?? true;
        }

        public RelayCommand(Func<Task> runAsync, Func<bool>? can = null)
        {
            if (runAsync is null)
                throw new ArgumentNullException(nameof(runAsync));

            _runAsync = _ => runAsync();
            _can = _ => can?.Invoke() ?? true;
        }

        public bool CanExecute(object? parameter)
        {
            // The busy flag is checked before the predicate, so during a run bound controls are
            // disabled and a second Execute call returns early.
            if (_isExecuting)
                return false;
            return _can(parameter);
        }

        /// <summary>
        /// Being async void, the run cannot be awaited by the caller, so every exception has to be
        /// handled here; a cancellation is dropped without any output.
        /// </summary>
        public async void Execute(object? parameter)
        {
            if (!CanExecute(parameter))
                return;

            try
            {
                // The flag is set before the await, so a click during the asynchronous part sees
                // CanExecute false; the finally block clears it even after a failure.
                _isExecuting = true;
                RaiseCanExecuteChanged();
                await _runAsync(parameter);
            }
            catch (OperationCanceledException)
            {
                // User cancelled a workflow — keep UI responsive.
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex);
            }
            finally
            {
                _isExecuting = false;
                RaiseCanExecuteChanged();
            }
        }

        public event EventHandler? CanExecuteChanged
        {
            // Handlers are attached to the static RequerySuggested event, so any requery WPF
            // triggers also notifies this command's listeners.
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public void RaiseCanExecuteChanged() => CommandManager.InvalidateRequerySuggested();
    }
}
