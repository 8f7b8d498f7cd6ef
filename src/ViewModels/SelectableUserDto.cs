/*
 * A user entry in a pick list. Only IsSelected raises PropertyChanged, so bound check boxes stay
 * in sync. Id and FullName raise nothing, so bindings do not show later changes to them.
 */
using System.ComponentModel;

namespace IxreNor.ViewModels
{
    public class SelectableUserDto : INotifyPropertyChanged
    {
        private bool _isSelected;

        public event PropertyChangedEventHandler PropertyChanged;

        public int Id { get; set; }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                _isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }

        public string FullName { get; set; } = string.Empty;
    }
}
