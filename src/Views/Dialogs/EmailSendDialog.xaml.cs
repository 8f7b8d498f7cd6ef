/*
 * Hosts an EmailSendDialogViewModel as its DataContext and closes when the view model raises
 * CloseRequested, passing the requested bool on as DialogResult. The parameterless constructor
 * leaves the dialog without a view model.
 */
using System.Windows;
using IxreNor.ViewModels;

namespace IxreNor.Views.Dialogs;

public partial class EmailSendDialog : Window
{
    public EmailSendDialog()
    {
        InitializeComponent();
    }

    public EmailSendDialog(EmailSendDialogViewModel viewModel) : this()
    {
        DataContext = viewModel;
        viewModel.CloseRequested += OnCloseRequested;
    }

    private void OnCloseRequested(bool dialogResult)
    {
        DialogResult = dialogResult;
        Close();
    }
}
