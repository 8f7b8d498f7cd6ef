/*
 * Holds one authorized person's form fields for two-way WPF binding. Every setter stores the value
 * and raises PropertyChanged with its own name, even when the value has not changed, so bound
 * controls refresh after any assignment. Dial code and nationality are held as the selected DTO
 * objects themselves rather than as IDs. RelationOptions supplies the list that a relation picker
 * chooses SelectedRelation from.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace IxreNor.ViewModels
{
    public class AuthorizedPersonViewModel : INotifyPropertyChanged
    {
        private string _fullName = string.Empty;
        /// <summary>
        /// Starts as null, unlike the text fields, which start empty. The selected dial code and
        /// nationality are also null until the user or a caller picks one.
        /// </summary>
        private string _selectedRelation;
        private string _nationalId = string.Empty;
        private Contracts.DialCodeDto _selectedDialCode;
        private string _mobile = string.Empty;
        private Contracts.NationalityDto _selectedNationality;
        private string _email = string.Empty;
        public event PropertyChangedEventHandler PropertyChanged;
        public string FullName { get => _fullName; set { _fullName = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FullName))); } }
        public string SelectedRelation { get => _selectedRelation; set { _selectedRelation = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedRelation))); } }
        public ObservableCollection<string> RelationOptions { get; set; } = new ObservableCollection<string>();

        public string NationalId { get => _nationalId; set { _nationalId = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NationalId))); } }
        public Contracts.DialCodeDto SelectedDialCode { get => _selectedDialCode; set { _selectedDialCode = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedDialCode))); } }
        public string Mobile { get => _mobile; set { _mobile = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Mobile))); } }
        public Contracts.NationalityDto SelectedNationality { get => _selectedNationality; set { _selectedNationality = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedNationality))); } }
        public string Email { get => _email; set { _email = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Email))); } }
    }
}
