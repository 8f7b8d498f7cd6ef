/*
 * Shows one task fetched from InternalTasksService for the signed-in user. LoadDetailsAsync
 * rebuilds every visible part from that fetch, and it runs on Loaded and again after a sent reply
 * or a save in the editor. Picked reply files are read into memory and held in _uploads until a
 * reply is sent. Attachments are downloaded to the temp folder and opened by the shell. Archiving
 * asks first, then closes this window with a true DialogResult.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using System.Windows.Media;
using Microsoft.Win32;
using IxreNor.Infrastructure.Auth;
using IxreNor.Services;

namespace IxreNor.Views;

public partial class TaskDetailsWindow : Window
{
    private readonly int _taskId;
    private readonly AuthContext _authContext;
    private readonly InternalTasksService _service = new();
    /// <summary>
    /// Files picked for the next reply, with their full contents already read, kept after a failed
    /// send so the user can retry without picking them again.
    /// </summary>
    private readonly List<InternalTaskAttachmentUpload> _uploads = new();
    private InternalTaskDetails? _details;

    public TaskDetailsWindow(int taskId, AuthContext authContext)
    {
        InitializeComponent();
        _taskId = taskId;
        _authContext = authContext;
        Loaded += TaskDetailsWindow_Loaded;
    }

    private async void TaskDetailsWindow_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            await LoadDetailsAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "المهام", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Every label, the message list and the edit and archive buttons are reset from the server's
    /// copy instead of being patched locally. Edit and archive are shown only when the service
    /// reports CanEdit.
    /// </summary>
    private async Task LoadDetailsAsync()
    {
        _details = await _service.GetDetailsAsync(_taskId, _authContext.UserId);
        TitleText.Text = _details.Title;
        MetaText.Text = $"الحالة: {_details.StatusAr} | الأولوية: {_details.PriorityAr} | المرسل: {_details.CreatedByName} | المستلمون: {_details.RecipientsText}";
        DescriptionText.Text = string.IsNullOrWhiteSpace(_details.Description) ? "لا توجد تفاصيل إضافية." : _details.Description;
        MessagesList.ItemsSource = _details.Messages;
        EditButton.Visibility = _details.CanEdit ? Visibility.Visible : Visibility.Collapsed;
        ArchiveButton.Visibility = _details.CanEdit ? Visibility.Visible : Visibility.Collapsed;
        UpdateReplyScopeLabels(_details.CanEdit);
        UpdateProgressStepper(_details);
        StatusText.Text = _details.Messages.Count == 0 ? "لا توجد ردود بعد." : $"عدد الردود: {_details.Messages.Count}";
    }

    private async void SendReply_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // ToList gives the request its own list, so clearing _uploads below does not empty it.
            // The clearing runs only after the await succeeds, so a failure keeps the text and
            // files in place.
            await _service.AddReplyAsync(new ReplyInternalTaskRequest
            {
                TaskId = _taskId,
                Body = ReplyBodyBox.Text,
                Scope = GetSelectedTag(ReplyScopeBox),
                Attachments = _uploads.ToList()
            }, _authContext);

            ReplyBodyBox.Clear();
            _uploads.Clear();
            UploadList.ItemsSource = null;
            StatusText.Text = "تم إرسال الرد.";
            await LoadDetailsAsync();
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
            MessageBox.Show(ex.Message, "رد المهمة", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void AddAttachment_Click(object sender, RoutedEventArgs e)
    {
        OpenFileDialog dialog = new()
        {
            Multiselect = true,
            Title = "اختر مرفقات الرد"
        };

        if (dialog.ShowDialog(this) != true) return;

        foreach (string path in dialog.FileNames)
        {
            FileInfo file = new(path);
            if (!file.Exists) continue;
            // The limit is 10 * 1024 * 1024 = 10,485,760 bytes, so a 12,000,000-byte file is
            // reported and skipped while the other picked files are still added.
            if (file.Length > 10 * 1024 * 1024)
            {
                MessageBox.Show($"المرفق {file.Name} أكبر من 10MB.", "المرفقات", MessageBoxButton.OK, MessageBoxImage.Warning);
                continue;
            }

            // The whole file is read now, so later changes on disk do not reach the reply; the
            // content type is always the generic binary one.
            _uploads.Add(new InternalTaskAttachmentUpload(file.Name, "application/octet-stream", File.ReadAllBytes(path)));
        }

        UploadList.ItemsSource = null;
        UploadList.ItemsSource = _uploads.Select(u => u.FileName).ToList();
    }

    private async void OpenAttachment_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if ((sender as FrameworkElement)?.DataContext is not InternalTaskAttachmentItem attachment) return;

            InternalTaskAttachmentDownload file = await _service.GetAttachmentAsync(attachment.Id, _authContext.UserId);
            // Invalid file-name characters act as separators and each run of them becomes one
            // underscore: "a:b.txt" becomes "a_b.txt" and "a::b" becomes "a_b".
            string safeName = string.Join("_", file.FileName.Split(Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries));
            // The attachment id keeps same-named files from different attachments apart; opening
            // the same attachment again overwrites its earlier temp copy.
            string path = Path.Combine(Path.GetTempPath(), $"MelrinixTask_{attachment.Id}_{safeName}");
            File.WriteAllBytes(path, file.Bytes);

            Process.Start(new ProcessStartInfo(path)
            {
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "فتح المرفق", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void Edit_Click(object sender, RoutedEventArgs e)
    {
        TaskEditorWindow editor = new()
        {
            Owner = this
        };
        editor.SetAuthContext(_authContext);
        // Auth must be set before ShowDialog, because the editor loads the task in its Loaded
        // handler and skips that without auth.
        editor.SetEditTask(_taskId);

        // WasSaved is checked as well, since the editor records a save even when setting its
        // DialogResult fails.
        if (editor.ShowDialog() == true || editor.WasSaved)
        {
            try
            {
                await LoadDetailsAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "المهام", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }

    private async void Archive_Click(object sender, RoutedEventArgs e)
    {
        MessageBoxResult result = MessageBox.Show(
            "هل تريد أرشفة هذه المهمة؟ ستختفي من القوائم النشطة.",
            "أرشفة المهمة",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes) return;

        try
        {
            await _service.ArchiveAsync(_taskId, _authContext);
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "أرشفة المهمة", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private static string GetSelectedTag(ComboBox box)
    {
        // With nothing selected, the reply goes to the creator only.
        return (box.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "CreatorOnly";
    }

    /// <summary>
    /// Only the first item's text changes and its tag stays AllParticipants, so a creator's reply
    /// goes to the recipients and a recipient's reply goes to the sender and the other recipients.
    /// </summary>
    private void UpdateReplyScopeLabels(bool currentUserIsCreator)
    {
        if (ReplyScopeBox.Items.Count == 0) return;

        if (ReplyScopeBox.Items[0] is ComboBoxItem allUsersItem)
        {
            allUsersItem.Content = currentUserIsCreator ? "رد للمستلمين" : "رد للمرسل";
        }
    }

    private void UpdateProgressStepper(InternalTaskDetails details)
    {
        int currentStep = GetProgressStep(details);
        ProgressStatusText.Text = $"الحالة الحالية: {details.StatusAr}";

        ApplyStep(StepCircleOpen, StepLabelOpen, 1, currentStep);
        ApplyStep(StepCircleRead, StepLabelRead, 2, currentStep);
        ApplyStep(StepCircleInProgress, StepLabelInProgress, 3, currentStep);
        ApplyStep(StepCircleWaitingReply, StepLabelWaitingReply, 4, currentStep);
        ApplyStep(StepCircleCompleted, StepLabelCompleted, 5, currentStep);
    }

    /// <summary>
    /// Cancelled shows as step 1. Any other unlisted status shows step 2 once someone has read the
    /// task, otherwise step 1.
    /// </summary>
    private static int GetProgressStep(InternalTaskDetails details)
    {
        return details.Status switch
        {
            "Completed" => 5,
            "WaitingReply" => 4,
            "InProgress" => 3,
            "Cancelled" => 1,
            _ => details.HasAnyRead ? 2 : 1
        };
    }

    /// <summary>
    /// Steps up to currentStep are drawn complete, and the step equal to it is filled. Example:
    /// currentStep 3 gives steps 1 and 2 an active border and label, step 3 a filled circle with a
    /// white number, and steps 4 and 5 muted.
    /// </summary>
    private static void ApplyStep(Border circle, TextBlock label, int step, int currentStep)
    {
        SolidColorBrush active = BrushFrom("#D4A900");
        SolidColorBrush dark = BrushFrom("#071026");
        SolidColorBrush muted = BrushFrom("#9AA3B4");
        SolidColorBrush mutedBorder = BrushFrom("#566074");
        SolidColorBrush white = Brushes.White;

        bool isComplete = step <= currentStep;
        bool isCurrent = step == currentStep;

        circle.BorderBrush = isComplete ? active : mutedBorder;
        circle.Background = isCurrent ? active : dark;
        label.Foreground = isComplete ? active : muted;

        if (circle.Child is TextBlock number)
        {
            number.Foreground = isCurrent ? white : isComplete ? active : muted;
        }
    }

    private static SolidColorBrush BrushFrom(string color)
    {
        return new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
    }
}
