/*
 * Loads every team into a list of checkable rows, marks the rows that match a membership list
 * supplied by the caller, and on save turns the checked rows back into that list. Callers pass the
 * current memberships through SetSelectedTeams, show the window modally, and read SelectedTeams
 * after a true DialogResult. The window is its own DataContext, so the grid, the note and the
 * error text bind directly to its properties. Preselection needs both the memberships and the
 * loaded rows, so it runs from whichever of SetSelectedTeams or Window_Loaded comes second.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using IxreNor.Services;

namespace IxreNor.Views
{
    public partial class AssignTeamsWindow : Window, System.ComponentModel.INotifyPropertyChanged
    {
        private string? _headerNote;
        public string? HeaderNote { get => _headerNote; set { _headerNote = value; OnPropertyChanged(nameof(HeaderNote)); } }

        private string? _message;
        public string? Message { get => _message; set { _message = value; OnPropertyChanged(nameof(Message)); } }

        /// <summary>
        /// Its own service instance, used here only to fetch the team list.
        /// </summary>
        private readonly UsersService _users = new();

        /// <summary>الفِرَق المحددة مسبقاً (قائمة العضوية)</summary>
        public List<TeamMembershipDto> SelectedTeams { get; set; } = new();

        /// <summary>جميع الفِرَق مع حالة التحديد والدور الإشرافي لكل فريق</summary>
        public ObservableCollection<TeamPick> TeamPicks { get; } = new();

        public AssignTeamsWindow()
        {
            InitializeComponent();
            DataContext = this;
        }

        public void SetSelectedTeams(IEnumerable<TeamMembershipDto> teams)
        {
            // A null argument becomes an empty list. If the rows already exist, the marks are
            // applied now. Otherwise Window_Loaded applies them after loading.
            SelectedTeams = (teams ?? Array.Empty<TeamMembershipDto>()).ToList();
            if (TeamPicks.Count > 0) ApplyPreselection();
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // ApplyPreselection can only mark rows that exist, so loading is awaited first.
            await LoadTeamsAsync();
            ApplyPreselection();
        }

        private async System.Threading.Tasks.Task LoadTeamsAsync()
        {
            try
            {
                Message = null;
                // The rows are cleared before the fetch, so a failed fetch leaves an empty grid
                // with the error text instead of old rows.
                TeamPicks.Clear();
                var teams = await _users.GetAllTeamsAsync();
                // A null result counts as no teams. Rows are ordered by name and all start
                // unchecked, because memberships are applied separately.
                foreach (var t in (teams ?? Array.Empty<TeamDto>()).OrderBy(t => t.Name))
                {
                    // A team with no name gets a label built from its Id, so no row is blank.
                    TeamPicks.Add(new TeamPick
                    {
                        Id           = t.Id,
                        Name         = t.Name          ?? $"فريق رقم {t.Id}",
                        Description  = t.Description   ?? "",
                        MembersCount = t.MembersCount,
                        IsSelected   = false,
                        IsLead       = false
                    });
                }
            }
            catch (Exception ex)
            {
                Message = "تعذّر تحميل الفِرَق: " + ex.Message;
            }
        }

        private void ApplyPreselection()
        {
            if (SelectedTeams == null || SelectedTeams.Count == 0 || TeamPicks.Count == 0) return;
            // ToDictionary throws if two memberships share a TeamId. Memberships whose team has no
            // row are ignored.
            var map = SelectedTeams.ToDictionary(x => x.TeamId, x => x.IsLead);
            foreach (var tp in TeamPicks)
            {
                // Rows that are not in the map are left untouched, so this only adds checks and
                // never clears one.
                if (map.TryGetValue(tp.Id, out var isLead))
                {
                    tp.IsSelected = true;
                    tp.IsLead     = isLead;
                }
            }
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Only checked rows are kept, and a lead flag on an unchecked row is dropped: rows
                // A (checked, lead) and B (unchecked, lead) give just A with IsLead true.
                SelectedTeams = TeamPicks
                    .Where(p => p.IsSelected)
                    .Select(p => new TeamMembershipDto(p.Id, p.IsLead))
                    .ToList();

                // On a modal window, setting DialogResult also closes it. On a non-modal one it
                // throws, the catch absorbs the exception, and the finally block still closes the
                // window.
                DialogResult = true;
            }
            catch { /* ignore */ }
            finally
            {
                try { Close(); } catch { }
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult throws unless the window was opened with ShowDialog, hence the
            // guard. Close runs either way.
            try { DialogResult = false; } catch { }
            Close();
        }

        private void SelectAll_Click(object sender, RoutedEventArgs e)
        {
            foreach (var p in TeamPicks) p.IsSelected = true;
        }

        private void ClearAll_Click(object sender, RoutedEventArgs e)
        {
            // Unlike SelectAll and ToggleAll, this also clears lead flags. A row unchecked by
            // toggling keeps its lead mark for when it is checked again.
            foreach (var p in TeamPicks) { p.IsSelected = false; p.IsLead = false; }
        }

        private void ToggleAll_Click(object sender, RoutedEventArgs e)
        {
            foreach (var p in TeamPicks) p.IsSelected = !p.IsSelected;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            try { DialogResult = false; } catch { }
            Close();
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The window has no system title bar, so the header strip serves as the drag handle.
            // DragMove needs the left button to be held down.
            if (e.ButtonState == MouseButtonState.Pressed)
                try { DragMove(); } catch { }
        }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? p = null)
            => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(p));

        // ── نموذج عرض الفريق ────────────────────────────────────────
        public sealed class TeamPick : System.ComponentModel.INotifyPropertyChanged
        {
            public int    Id           { get; set; }
            public string Name         { get; set; } = "";
            public string Description  { get; set; } = "";
            public int    MembersCount { get; set; }

            private bool _isSelected;
            public bool IsSelected
            {
                get => _isSelected;
                // A notification is raised only when the value really changes, which keeps grid
                // edits and bulk loops from sending redundant notifications.
                set { if (_isSelected != value) { _isSelected = value; OnPropertyChanged(nameof(IsSelected)); } }
            }

            private bool _isLead;
            public bool IsLead
            {
                get => _isLead;
                set { if (_isLead != value) { _isLead = value; OnPropertyChanged(nameof(IsLead)); } }
            }

            public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
            private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? p = null)
                => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(p));
        }
    }
}
