/*
 * Asks a yes/no question. Its title, message and button captions are dependency properties with
 * Arabic defaults, bound in XAML to the window itself, so callers set them before ShowDialog.
 * Confirm or Enter closes with DialogResult true, and Cancel or Escape closes with false.
 */
using System.Windows;
using System.Windows.Input;

namespace IxreNor.Views.Dialogs;

public partial class MelrinixConfirmationDialog : Window
{
    /// <summary>
    /// The XAML binds Window.Title to DialogTitle, so setting DialogTitle changes the caption bar.
    /// The code never sets Title directly.
    /// </summary>
    public static readonly DependencyProperty DialogTitleProperty =
        DependencyProperty.Register(nameof(DialogTitle), typeof(string), typeof(MelrinixConfirmationDialog),
            new PropertyMetadata("تأكيد"));

    public static readonly DependencyProperty MessageProperty =
        DependencyProperty.Register(nameof(Message), typeof(string), typeof(MelrinixConfirmationDialog),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty ConfirmTextProperty =
        DependencyProperty.Register(nameof(ConfirmText), typeof(string), typeof(MelrinixConfirmationDialog),
            new PropertyMetadata("نعم"));

    public static readonly DependencyProperty CancelTextProperty =
        DependencyProperty.Register(nameof(CancelText), typeof(string), typeof(MelrinixConfirmationDialog),
            new PropertyMetadata("لا"));

    public string DialogTitle
    {
        get => (string)GetValue(DialogTitleProperty);
        set => SetValue(DialogTitleProperty, value);
    }

    public string Message
    {
        get => (string)GetValue(MessageProperty);
        set => SetValue(MessageProperty, value);
    }

    public string ConfirmText
    {
        get => (string)GetValue(ConfirmTextProperty);
        set => SetValue(ConfirmTextProperty, value);
    }

    public string CancelText
    {
        get => (string)GetValue(CancelTextProperty);
        set => SetValue(CancelTextProperty, value);
    }

    public MelrinixConfirmationDialog()
    {
        InitializeComponent();
    }

    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // PreviewKeyDown reaches the window before the focused control sees the key, so Enter
        // confirms even when the Cancel button has focus. Marking the key handled keeps it from
        // reaching that button.
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            DialogResult = true;
            Close();
        }
        else if (e.Key == Key.Escape)
        {
            e.Handled = true;
            DialogResult = false;
            Close();
        }
    }
}
