/*
 * Tells the user that a registered case was opened and explains the next step, using a fixed
 * Arabic Message dependency property that the XAML binds to through its Window ancestor. There is
 * nothing to choose: the Continue button, Enter and Escape all close it with DialogResult true, so
 * the caller cannot tell how it was dismissed.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace IxreNor.Views.Dialogs;

public partial class CaseFollowUpOpenedDialog : Window
{
    public static readonly DependencyProperty MessageProperty =
        DependencyProperty.Register(nameof(Message), typeof(string), typeof(CaseFollowUpOpenedDialog),
            new PropertyMetadata(string.Empty));

    public string Message
    {
        get => (string)GetValue(MessageProperty);
        set => SetValue(MessageProperty, value);
    }

    public CaseFollowUpOpenedDialog()
    {
        InitializeComponent();

        Message =
            "تم فتح القضية المسجلة بنجاح." + Environment.NewLine + Environment.NewLine +
            "يمكنك الآن استكمال بياناتها وإضافة الجلسة الأولى." + Environment.NewLine +
            "بعد حفظ الجلسة الأولى سيتم تحويل حالة القضية تلقائيًا إلى مفتوحة.";
    }

    private void ContinueButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key is Key.Escape or Key.Enter)
        {
            e.Handled = true;
            DialogResult = true;
            Close();
        }
    }
}
