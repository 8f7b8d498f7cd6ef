using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using IxreNor.Infrastructure.Auth;
using IxreNor.Services;

namespace IxreNor.Views;

public partial class TasksTab : UserControl
{
    public static event EventHandler? UnreadCountChanged;

    private readonly InternalTasksService _service = new();
    private readonly ObservableCollection<InternalTaskListItem> _rows = [];
    private AuthContext? _authContext;
    private bool _showingSent;
    private bool _showingUnread;

    public TasksTab()
    {
        InitializeComponent();
        TasksGrid.ItemsSource = _rows;
        Loaded += TasksTab_Loaded;
        Unloaded += TasksTab_Unloaded;
        AuthService.CurrentUserChanged -= AuthService_CurrentUserChanged;
        AuthService.CurrentUserChanged += AuthService_CurrentUserChanged;
    }

    public void SetAuthContext(AuthContext context)
    {
        if (context?.UserId > 0)
            _authContext = context;
    }

    public async Task ShowUnreadAsync()
    {
        _showingSent = false;
        _showingUnread = true;
        await RefreshAsync();
        SelectFirstTaskIfAvailable();
    }

    public async Task RefreshAsync()
    {
        try
        {
            _authContext ??= AuthContext.Current;
            var auth = ResolveAuthContext();
            if (auth == null || auth.UserId <= 0)
                return;

            var rows = _showingSent
                ? await _service.GetSentAsync(auth.UserId)
                : await _service.GetInboxAsync(auth.UserId, _showingUnread);
            _rows.Clear();
            foreach (var row in rows)
                _rows.Add(row);

            InboxButton.Style = (Style)FindResource(!_showingSent && !_showingUnread ? "Btn.Primary" : "Btn.Secondary");
            UnreadButton.Style = (Style)FindResource(_showingUnread ? "Btn.Primary" : "Btn.Secondary");
            SentButton.Style = (Style)FindResource(_showingSent ? "Btn.Primary" : "Btn.Secondary");
            DetailsText.Text = _rows.Count == 0 ? "لا توجد مهام في هذا العرض." : "اختر مهمة لعرض التفاصيل.";
            UnreadCountChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "المهام", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void TasksTab_Loaded(object sender, RoutedEventArgs e)
    {
        AuthService.CurrentUserChanged -= AuthService_CurrentUserChanged;
        AuthService.CurrentUserChanged += AuthService_CurrentUserChanged;
        await RefreshAsync();
    }

    private void TasksTab_Unloaded(object sender, RoutedEventArgs e)
    {
        AuthService.CurrentUserChanged -= AuthService_CurrentUserChanged;
    }

    private async void AuthService_CurrentUserChanged(AuthContext context)
    {
        SetAuthContext(context);
        await RefreshAsync();
    }

    private async void NewTask_Click(object sender, RoutedEventArgs e)
    {
        var auth = ResolveAuthContext();
        var dialog = new TaskEditorWindow
        {
            Owner = Window.GetWindow(this)
        };
        dialog.SetAuthContext(auth);

        if (dialog.ShowDialog() == true || dialog.WasSaved)
        {
            if (dialog.WasCreated)
            {
                _showingSent = true;
                _showingUnread = false;
            }
            await RefreshAsync();
            SelectTaskIfAvailable(dialog.SavedTaskId);
        }
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        await RefreshAsync();
    }

    private async void Inbox_Click(object sender, RoutedEventArgs e)
    {
        _showingSent = false;
        _showingUnread = false;
        await RefreshAsync();
    }

    private async void Unread_Click(object sender, RoutedEventArgs e)
    {
        await ShowUnreadAsync();
    }

    private async void Sent_Click(object sender, RoutedEventArgs e)
    {
        _showingSent = true;
        _showingUnread = false;
        await RefreshAsync();
    }

    private void TasksGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (TasksGrid.SelectedItem is not InternalTaskListItem item)
            return;

        DetailsText.Text =
            $"العنوان: {item.Title}\n" +
            $"الأولوية: {item.PriorityAr} | الحالة: {item.StatusAr}\n" +
            $"المرسل: {item.CreatedByName}\n" +
            $"المستلمون: {item.RecipientsText}\n\n" +
            (string.IsNullOrWhiteSpace(item.Description) ? "لا توجد تفاصيل إضافية." : item.Description);
    }

    private async void MarkRead_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not InternalTaskListItem item)
            return;

        var auth = ResolveAuthContext();
        if (auth == null)
            return;

        try
        {
            await _service.MarkReadAsync(item.Id, auth.UserId);
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "المهام", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void Details_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not InternalTaskListItem item)
            return;

        var auth = ResolveAuthContext();
        if (auth == null)
            return;

        var window = new TaskDetailsWindow(item.Id, auth)
        {
            Owner = Window.GetWindow(this)
        };
        window.ShowDialog();
        await RefreshAsync();
    }

    private async void Complete_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not InternalTaskListItem item)
            return;

        try
        {
            var auth = ResolveAuthContext();
            if (auth == null)
                return;

            await _service.CompleteAsync(item.Id, auth.UserId);
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "إنجاز المهمة", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void SelectFirstTaskIfAvailable()
    {
        if (_rows.Count == 0)
            return;

        TasksGrid.SelectedIndex = 0;
        TasksGrid.ScrollIntoView(_rows[0]);
        TasksGrid.Focus();
    }

    private void SelectTaskIfAvailable(int? taskId)
    {
        if (taskId.HasValue)
        {
            for (int i = 0; i < _rows.Count; i++)
            {
                if (_rows[i].Id == taskId.Value)
                {
                    TasksGrid.SelectedIndex = i;
                    TasksGrid.ScrollIntoView(_rows[i]);
                    TasksGrid.Focus();
                    return;
                }
            }
        }

        SelectFirstTaskIfAvailable();
    }

    private AuthContext? ResolveAuthContext()
    {
        var context = AuthService.GetCurrentUser();
        if (context?.UserId > 0)
            _authContext = context;
        else if (_authContext?.UserId > 0)
            context = _authContext;
        else if (AuthContext.Current.UserId > 0)
        {
            _authContext = AuthContext.Current;
            context = _authContext;
        }

        if (context?.UserId > 0)
            return context;

        MessageBox.Show(
            "تعذر تحديد المستخدم الحالي. سجّل الخروج ثم الدخول مرة أخرى.",
            "المهام",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
        return null;
    }
}
