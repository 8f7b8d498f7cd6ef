/*
 * Creates a new internal task or, after SetEditTask, edits an existing one, using an AuthContext
 * the caller sets before showing the window. On Loaded it fills the user and team lists first. In
 * edit mode it then loads the task and preselects its recipients among those users. Saving
 * resolves recipient ids from the chosen mode, calls create or update, records the outcome in
 * WasSaved, WasCreated and SavedTaskId for the opener, and closes. The recipient mode decides
 * whether the team picker and the user list can be used.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using IxreNor.Infrastructure.Auth;
using IxreNor.Services;

namespace IxreNor.Views;

public partial class TaskEditorWindow : Window
{
    private readonly InternalTasksService _service = new();
    private AuthContext? _authContext;
    private int? _editTaskId;
    private bool _isSaving;
    /// <summary>
    /// Holds the status read when editing, sent back unchanged on update so this window never
    /// alters it; it stays Open for new tasks.
    /// </summary>
    private string _loadedStatus = "Open";

    public bool WasSaved { get; private set; }

    public bool WasCreated { get; private set; }

    /// <summary>
    /// Set only when a new task is created; edits leave it null.
    /// </summary>
    public int? SavedTaskId { get; private set; }

    public TaskEditorWindow()
    {
        InitializeComponent();
        Loaded += TaskEditorWindow_Loaded;
    }

    public void SetAuthContext(AuthContext context)
    {
        _authContext = context;
    }

    public void SetEditTask(int taskId)
    {
        _editTaskId = taskId;
    }

    private async void TaskEditorWindow_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // Both lists are filled before LoadForEditAsync, which selects recipients from the
            // items already in UsersList.
            UsersList.ItemsSource = await _service.GetAssignableUsersAsync();
            TeamBox.ItemsSource = await _service.GetTeamsAsync();
            UpdateRecipientModeState();

            if (_editTaskId.HasValue)
            {
                await LoadForEditAsync(_editTaskId.Value);
            }
            else
            {
                StatusText.Text = "اختر المستلمين ثم اضغط إرسال المهمة.";
            }
        }
        catch (Exception ex)
        {
            StatusText.Text = "تعذر تحميل بيانات المستلمين.";
            SaveButton.IsEnabled = !_editTaskId.HasValue;
            MessageBox.Show(ex.Message, "المهام", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void RecipientModeBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateRecipientModeState();
    }

    private void UpdateRecipientModeState()
    {
        // SelectionChanged fires while InitializeComponent applies the first mode item's
        // IsSelected, before TeamBox and UsersList exist, so those fields can still be null here.
        if (RecipientModeBox == null || TeamBox == null || UsersList == null)
        {
            return;
        }

        string mode = GetSelectedTag(RecipientModeBox);
        TeamBox.Visibility = mode == "Team" ? Visibility.Visible : Visibility.Collapsed;
        UsersList.IsEnabled = mode == "SelectedUsers";
        UsersList.Opacity = UsersList.IsEnabled ? 1 : 0.55;
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // Blocks a second click while the first save is awaiting. The flag is reset only on
        // failure, because success closes the window.
        if (_isSaving)
        {
            return;
        }

        try
        {
            _isSaving = true;
            SaveButton.IsEnabled = false;

            StatusText.Text = _editTaskId.HasValue ? "جاري حفظ التعديل..." : "جاري إرسال المهمة...";

            if (_authContext == null)
            {
                throw new InvalidOperationException("تعذر تحديد المستخدم الحالي.");
            }

            IReadOnlyList<int> recipientIds;
            string recipientMode = GetSelectedTag(RecipientModeBox);

            // AllUsers and Team ask the service for ids at save time. Team with no team chosen
            // falls through to whatever is selected in UsersList.
            if (recipientMode == "AllUsers")
            {
                recipientIds = await _service.GetAllActiveUserIdsAsync();
            }
            else if (recipientMode == "Team" && TeamBox.SelectedValue is int teamId)
            {
                recipientIds = await _service.GetTeamUserIdsAsync(teamId);
            }
            else
            {
                recipientIds = UsersList.SelectedItems
                    .OfType<InternalTaskUserOption>()
                    .Select(u => u.Id)
                    .ToList();
            }

            if (_editTaskId.HasValue)
            {
                await _service.UpdateAsync(_editTaskId.Value, new UpdateInternalTaskRequest
                {
                    Title = TitleBox.Text,
                    Description = DescriptionBox.Text,
                    Priority = GetSelectedTag(PriorityBox),
                    DueAt = DueDatePicker.SelectedDate,
                    RecipientUserIds = recipientIds,
                    Status = _loadedStatus
                }, _authContext);
            }
            else
            {
                SavedTaskId = await _service.CreateAsync(new CreateInternalTaskRequest
                {
                    Title = TitleBox.Text,
                    Description = DescriptionBox.Text,
                    Priority = GetSelectedTag(PriorityBox),
                    DueAt = DueDatePicker.SelectedDate,
                    RecipientUserIds = recipientIds
                }, _authContext);
                WasCreated = true;
            }

            WasSaved = true;
            // The outcome flags are set before closing, so the opener can read them even if
            // DialogResult cannot be set.
            CloseWithDialogResult(true);
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
            MessageBox.Show(ex.Message, "إرسال المهمة", MessageBoxButton.OK, MessageBoxImage.Warning);
            _isSaving = false;
            SaveButton.IsEnabled = true;
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        CloseWithDialogResult(false);
    }

    private void CloseWithDialogResult(bool result)
    {
        try
        {
            DialogResult = result;
        }
        catch (InvalidOperationException)
        {
            // Modeless requests may already be closing.
        }

        Close();
    }

    /// <summary>
    /// Throws when the service reports that the user cannot edit; the Loaded handler catches this
    /// and shows the message.
    /// </summary>
    private async Task LoadForEditAsync(int taskId)
    {
        if (_authContext == null)
        {
            return;
        }

        InternalTaskDetails details = await _service.GetDetailsAsync(taskId, _authContext.UserId);
        if (!details.CanEdit)
        {
            throw new InvalidOperationException("تعديل المهمة متاح فقط لمنشئ المهمة.");
        }

        Title = "تعديل مهمة";
        HeaderText.Text = "تعديل مهمة داخلية";
        SubHeaderText.Text = "عدّل بيانات المهمة أو المستلمين، وسيتم إشعار المستلمين بالتعديل.";
        SaveButton.Content = "حفظ التعديل";
        StatusText.Text = "راجع التعديل ثم اضغط حفظ التعديل.";
        TitleBox.Text = details.Title;
        DescriptionBox.Text = details.Description;
        // Only the date part is kept, so any time of day is dropped.
        DueDatePicker.SelectedDate = details.DueAt?.Date;
        _loadedStatus = details.Status;
        SelectComboByTag(PriorityBox, details.Priority);
        // Forced to SelectedUsers so the stored recipient ids appear as individual selections,
        // whatever mode the task was created with.
        SelectComboByTag(RecipientModeBox, "SelectedUsers");

        foreach (InternalTaskUserOption option in UsersList.Items.OfType<InternalTaskUserOption>())
        {
            if (details.RecipientUserIds.Contains(option.Id))
            {
                UsersList.SelectedItems.Add(option);
            }
        }

        UpdateRecipientModeState();
    }

    private static string GetSelectedTag(ComboBox box)
    {
        // Returns an empty string when nothing is selected, which Save treats as the
        // selected-users mode.
        return (box.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? string.Empty;
    }

    /// <summary>
    /// Matches tags case-insensitively and keeps the current selection when none matches. For
    /// example, priority "high" selects High, while an unknown value leaves Normal selected.
    /// </summary>
    private static void SelectComboByTag(ComboBox box, string tag)
    {
        foreach (ComboBoxItem item in box.Items.OfType<ComboBoxItem>())
        {
            if (string.Equals(item.Tag?.ToString(), tag, StringComparison.OrdinalIgnoreCase))
            {
                box.SelectedItem = item;
                return;
            }
        }
    }
}
