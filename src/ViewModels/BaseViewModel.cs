/*
 * Base class of the view models: raises PropertyChanged for bound properties and sets a backing
 * field only when the value really changes.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace IxreNor.ViewModels
{
    public abstract class BaseViewModel : INotifyPropertyChanged
    {
        /// <summary>Raised when a bound property changes.</summary>
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>Raises PropertyChanged for the named property (the caller's by default).</summary>
        protected void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>Stores the value and raises PropertyChanged; false when it was already equal.</summary>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;
            field = value;
            OnPropertyChanged(name);
            return true;
        }
    }
}
