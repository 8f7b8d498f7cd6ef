/*
 * Code-behind for the government transactions tab. It makes sure a GovernmentTransactionsViewModel
 * is the DataContext, initialises it once on first load, and passes grid double-clicks and the row
 * menu's open and delete actions to the view model's commands. The report actions share one path:
 * the row comes from the clicked menu item or the grid selection, its report model is loaded
 * through a short-lived database context, and the PDF is written either to a path the user picks
 * or to a temp folder for the email dialog or a WhatsApp chat. The loading and temp-export helpers
 * turn on the wait cursor, and each calling flow's finally block turns it off. The date buttons
 * open a small dialog built in code and write the chosen date back to the view model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using IxreNor.Infrastructure;
using IxreNor.Models;
using IxreNor.ViewModels;

namespace IxreNor.Views
{
    public partial class GovernmentTransactionsTab : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Stops initialisation from running twice. WPF raises Loaded again each time the control
        /// is added back to the visual tree, for example when its hosting tab is selected again.
        /// </summary>
        private bool _didLoadOnce;

        public GovernmentTransactionsTab()
        {
            InitializeComponent();

            // Keeps a view model that is already set and creates a default one only otherwise.
            // Every handler below returns early if the DataContext is anything else.
            if (DataContext is not IxreNor.ViewModels.GovernmentTransactionsViewModel)
            {
                DataContext = new IxreNor.ViewModels.GovernmentTransactionsViewModel();
            }

            // Initialisation waits for Loaded rather than running in the constructor, so the async
            // call can be awaited from an event handler.
            Loaded += GovernmentTransactionsTab_Loaded;
        }

        private async void GovernmentTransactionsTab_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_didLoadOnce)
                return;

            // The flag is set before the await. A second Loaded raised while initialisation is
            // still running therefore returns at once instead of starting it again.
            _didLoadOnce = true;

            if (DataContext is not IxreNor.ViewModels.GovernmentTransactionsViewModel vm)
            {
                return;
            }

            await vm.EnsureInitializedAsync();
        }

        /// <summary>
        /// Opens whatever row is bound to SelectedItem; because the grid's SelectedItem is bound
        /// two-way, that is the row the user double-clicked. CanExecute is checked first, so a
        /// command that cannot run for the item is skipped without an error.
        /// </summary>
        private void TransactionsGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (DataContext is not IxreNor.ViewModels.GovernmentTransactionsViewModel vm)
            {
                return;
            }

            if (vm.OpenTransactionCommand.CanExecute(vm.SelectedItem))
            {
                vm.OpenTransactionCommand.Execute(vm.SelectedItem);
            }
        }

        /// <summary>
        /// A ContextMenu on a button normally opens only on right-click; this opens it on a left
        /// click. PlacementTarget must be set so the popup appears next to this button, and Handled
        /// stops the click from bubbling up to the grid. Any exception leaves the menu closed.
        /// </summary>
        private void GovernmentActions_MenuButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is Button btn && btn.ContextMenu != null)
                {
                    btn.ContextMenu.PlacementTarget = btn;
                    btn.ContextMenu.IsOpen = true;
                    e.Handled = true;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Puts the row into SelectedItem before running the command. The view model and the
        /// two-way bound grid then both point at the row the menu was opened for, not at an earlier
        /// selection.
        /// </summary>
        private void GovernmentActions_Open_Click(object sender, RoutedEventArgs e)
        {
            var row = TryGetGovernmentTransactionRow(sender);
            if (row == null)
                return;

            if (DataContext is not IxreNor.ViewModels.GovernmentTransactionsViewModel vm)
                return;

            vm.SelectedItem = row;

            if (vm.OpenTransactionCommand.CanExecute(row))
            {
                vm.OpenTransactionCommand.Execute(row);
            }
        }

        /// <summary>
        /// Same order as Open: the menu's row becomes the selection first, then the delete command
        /// decides whether it can run.
        /// </summary>
        private void GovernmentActions_Delete_Click(object sender, RoutedEventArgs e)
        {
            var row = TryGetGovernmentTransactionRow(sender);
            if (row == null)
                return;

            if (DataContext is not IxreNor.ViewModels.GovernmentTransactionsViewModel vm)
                return;

            vm.SelectedItem = row;

            if (vm.DeleteTransactionCommand.CanExecute(row))
            {
                vm.DeleteTransactionCommand.Execute(row);
            }
        }

        private void GovernmentActions_CopyNumber_Click(object sender, RoutedEventArgs e)
        {
            // The menu item normally supplies the row; if none is found, the grid's current
            // selection is used instead. A missing number, or one that is blank after trimming,
            // shows an information box and leaves the clipboard unchanged.
            var row = TryGetGovernmentTransactionRow(sender) ?? TransactionsGrid?.SelectedItem as GovernmentTransactionListItem;
            var text = row?.TransactionNumber?.Trim();

            if (string.IsNullOrWhiteSpace(text))
            {
                System.Windows.MessageBox.Show(
                    "لا يوجد رقم معاملة لنسخه.",
                    "نسخ رقم المعاملة",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
                return;
            }

            System.Windows.Clipboard.SetText(text);
        }

        /// <summary>
        /// Event handlers must be async void. The awaited flows catch their own exceptions and
        /// report them in a message box, so none reaches the dispatcher.
        /// </summary>
        private async void GovernmentActions_ReportPdf_Click(object sender, RoutedEventArgs e)
        {
            await ExportGovernmentTransactionReportFromUiAsync(sender);
        }

        private async void GovernmentActions_SendEmailReport_Click(object sender, RoutedEventArgs e)
        {
            await SendGovernmentTransactionReportEmailFromUiAsync(sender);
        }

        private async void GovernmentActions_SendWhatsAppReport_Click(object sender, RoutedEventArgs e)
        {
            await SendGovernmentTransactionReportWhatsAppFromUiAsync(sender);
        }

        /// <summary>
        /// Save-to-disk flow: load the model, ask for a path, write the PDF, confirm, then show the
        /// file. A null model or a cancelled save dialog returns quietly. The finally block still
        /// clears the wait cursor that the loader turned on, even on those early returns.
        /// </summary>
        private async System.Threading.Tasks.Task ExportGovernmentTransactionReportFromUiAsync(object sender)
        {
            try
            {
                var model = await LoadGovernmentTransactionReportModelFromUiAsync(sender);
                if (model == null)
                {
                    return;
                }

                var filePath = PromptGovernmentReportSavePath(model);
                if (string.IsNullOrWhiteSpace(filePath))
                {
                    return;
                }

                // Turned on again while the PDF is written; the finally block clears it.
                Mouse.OverrideCursor = Cursors.Wait;
                await IxreNor.Helpers.Export.GovernmentTransactionReportExportHelper.ExportPdfAsync(
                    model,
                    filePath,
                    GetExportedByDisplayName());

                System.Windows.MessageBox.Show(
                    "تم إنشاء التقرير بنجاح.\n\n" + filePath,
                    "تقرير معاملات حكومية",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);

                // Runs after the user closes the success box and opens the folder with the new
                // file selected.
                ShowFileInExplorer(filePath);
            }
            catch (System.Exception ex)
            {
                System.Windows.MessageBox.Show(
                    "تعذر إنشاء تقرير المعاملة الحكومية:\n" + ex.Message,
                    "تقرير معاملات حكومية",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Email flow: the report is written to the temp folder, read back into memory as the
        /// attachment, and handed to the email dialog. A failure while loading, writing or reading
        /// the file ends in the same error box.
        /// </summary>
        private async System.Threading.Tasks.Task SendGovernmentTransactionReportEmailFromUiAsync(object sender)
        {
            try
            {
                var model = await LoadGovernmentTransactionReportModelFromUiAsync(sender);
                if (model == null)
                {
                    return;
                }

                var path = await ExportGovernmentReportToTempAsync(model);
                var attachment = await BuildGovernmentReportEmailAttachmentAsync(path);
                OpenGovernmentReportEmailDialog(model, attachment);
            }
            catch (System.Exception ex)
            {
                System.Windows.MessageBox.Show(
                    "تعذر تجهيز إرسال بريد إلكتروني للمعاملة الحكومية:\n" + ex.Message,
                    "إرسال بريد إلكتروني",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// WhatsApp flow: the report is written to the temp folder, and its path is passed on with
        /// a greeting that names the transaction number, or "-" when the number is blank. The chat
        /// link cannot carry the file, so the message asks the user to attach it from the folder
        /// that is opened.
        /// </summary>
        private async System.Threading.Tasks.Task SendGovernmentTransactionReportWhatsAppFromUiAsync(object sender)
        {
            try
            {
                var model = await LoadGovernmentTransactionReportModelFromUiAsync(sender);
                if (model == null)
                {
                    return;
                }

                var path = await ExportGovernmentReportToTempAsync(model);
                var message =
                    "السلام عليكم ورحمة الله وبركاته،" + Environment.NewLine + Environment.NewLine +
                    "تم تجهيز تقرير معاملات حكومية رقم " + DisplayText(model.TransactionNumber) + "." + Environment.NewLine +
                    "يرجى إرفاق الملف المحدد من المجلد المفتوح." + Environment.NewLine + Environment.NewLine +
                    "مع خالص التحية،";

                OpenGovernmentReportWhatsApp(model, path, message);
            }
            catch (System.Exception ex)
            {
                System.Windows.MessageBox.Show(
                    "تعذر فتح واتساب لتقرير المعاملة الحكومية:\n" + ex.Message,
                    "إرسال واتساب",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Finds the row from the sender, falling back to the grid selection. A missing row or an
        /// Id of zero or below shows an information box and returns null. The wait cursor is left
        /// on for the caller to clear.
        /// </summary>
        private async System.Threading.Tasks.Task<IxreNor.Helpers.Export.GovernmentTransactionReportModel?> LoadGovernmentTransactionReportModelFromUiAsync(object sender)
        {
            var row = TryGetGovernmentTransactionRow(sender) ?? TransactionsGrid?.SelectedItem as GovernmentTransactionListItem;
            if (row == null || row.Id <= 0)
            {
                System.Windows.MessageBox.Show(
                    "تعذر تحديد المعاملة الحكومية من الصف.",
                    "تقرير معاملات حكومية",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
                return null;
            }

            Mouse.OverrideCursor = Cursors.Wait;
            // A new context is created for this one query and disposed in finally, so it is
            // released whether LoadAsync returns or throws.
            var db = AppDbContextFactory.CreateDbContext();
            try
            {
                return await IxreNor.Helpers.Export.GovernmentTransactionReportExportHelper.LoadAsync(db, row.Id);
            }
            finally
            {
                if (db != null)
                {
                    await db.DisposeAsync();
                }
            }
        }

        /// <summary>
        /// Suggests the helper's default file name in the Documents folder and asks before
        /// overwriting an existing file. Returns null unless the user confirms, because ShowDialog
        /// returns false or null on cancel.
        /// </summary>
        private string? PromptGovernmentReportSavePath(IxreNor.Helpers.Export.GovernmentTransactionReportModel model)
        {
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "حفظ تقرير معاملات حكومية",
                Filter = "PDF Files (*.pdf)|*.pdf",
                DefaultExt = ".pdf",
                AddExtension = true,
                OverwritePrompt = true,
                FileName = IxreNor.Helpers.Export.GovernmentTransactionReportExportHelper.BuildDefaultFileName(model),
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
            };

            // Giving the dialog the hosting window as its owner keeps it modal to that window.
            // When the control is not yet in a window, the overload without an owner is used.
            var owner = System.Windows.Window.GetWindow(this);
            var result = owner != null ? dialog.ShowDialog(owner) : dialog.ShowDialog();
            return result == true ? dialog.FileName : null;
        }

        /// <summary>
        /// Writes the PDF into a fixed subfolder of the user's temp directory, using the same
        /// default name as the save dialog, so repeated sends for one transaction use one path.
        /// CreateDirectory does nothing when the folder already exists.
        /// </summary>
        private async System.Threading.Tasks.Task<string> ExportGovernmentReportToTempAsync(IxreNor.Helpers.Export.GovernmentTransactionReportModel model)
        {
            Mouse.OverrideCursor = Cursors.Wait;

            var tempFolder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "MelrinixReports");
            System.IO.Directory.CreateDirectory(tempFolder);

            var filePath = System.IO.Path.Combine(
                tempFolder,
                IxreNor.Helpers.Export.GovernmentTransactionReportExportHelper.BuildDefaultFileName(model));

            await IxreNor.Helpers.Export.GovernmentTransactionReportExportHelper.ExportPdfAsync(
                model,
                filePath,
                GetExportedByDisplayName());

            return filePath;
        }

        /// <summary>
        /// Reads the whole file into FileBytes, so the attachment carries the file's content rather
        /// than its path. It is both selected and required, which matches the hidden selection
        /// controls in the dialog below.
        /// </summary>
        private static async System.Threading.Tasks.Task<EmailAttachmentOption> BuildGovernmentReportEmailAttachmentAsync(string filePath)
        {
            return new EmailAttachmentOption
            {
                DisplayName = "تقرير معاملات حكومية PDF",
                Category = "PDF",
                FileName = System.IO.Path.GetFileName(filePath),
                MimeType = "application/pdf",
                FileBytes = await System.IO.File.ReadAllBytesAsync(filePath),
                IsSelected = true,
                IsRequired = true
            };
        }

        private void OpenGovernmentReportEmailDialog(
            IxreNor.Helpers.Export.GovernmentTransactionReportModel model,
            EmailAttachmentOption attachment)
        {
            // Recipients are checked before the dialog is built. With no addresses at all, an
            // information box is shown and nothing opens.
            var recipients = BuildGovernmentReportEmailRecipients(model);
            if (recipients.Count == 0)
            {
                System.Windows.MessageBox.Show(
                    "لا يوجد بريد إلكتروني مسجل للعميل أو المفوضين.",
                    "إرسال بريد إلكتروني",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
                return;
            }

            // DisplayText turns a blank number into "-", so the subject and body never end with an
            // empty gap.
            var subject = "تقرير معاملات حكومية رقم " + DisplayText(model.TransactionNumber);
            var body =
                "السلام عليكم ورحمة الله وبركاته،" + Environment.NewLine + Environment.NewLine +
                "مرفق لكم تقرير معاملات حكومية رقم " + DisplayText(model.TransactionNumber) + "." + Environment.NewLine + Environment.NewLine +
                "مع خالص التحية،";

            // The dialog view model receives the recipients, the single fixed attachment, the
            // subject and the body. The initialiser only changes its labels and hides the
            // attachment selection controls.
            var vm = new EmailSendDialogViewModel(
                recipients,
                new[] { attachment },
                subject,
                body)
            {
                HeaderInstruction = "راجع المستلمين والتقرير المرفق، ثم اضغط \"فتح البريد\" لإنشاء الرسالة في برنامج البريد.",
                AttachmentSectionTitle = "التقرير المرفق",
                AttachmentHelpText = "هذا التقرير مرفق ثابت وجاهز للإرسال. لا يحتاج اختيار أو تحديد.",
                ConfirmButtonText = "فتح البريد",
                ShowAttachmentSelectionControls = false,
                StatusMessage = "راجع المستلمين ثم اضغط فتح البريد."
            };

            var dialog = new IxreNor.Views.Dialogs.EmailSendDialog(vm)
            {
                Owner = System.Windows.Window.GetWindow(this)
            };

            // Cleared before the modal dialog so the user does not see a busy cursor while
            // reviewing the recipients.
            Mouse.OverrideCursor = null;

            var result = dialog.ShowDialog();
            // A message is opened only for a confirmed dialog that has a result. A result without
            // attachments is refused with an information box instead of being sent without the
            // report.
            if (result == true && vm.Result != null)
            {
                if (vm.Result.Attachments == null || vm.Result.Attachments.Count == 0)
                {
                    System.Windows.MessageBox.Show(
                        "لم يتم اختيار مرفق التقرير.",
                        "إرسال بريد إلكتروني",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Information);
                    return;
                }

                Mouse.OverrideCursor = null;
                // The composer receives the dialog's whole result, so it uses any recipient
                // changes the user made in the dialog.
                var composer = new IxreNor.Services.EmailComposerService();
                composer.OpenInOutlook(vm.Result);
            }
        }

        /// <summary>
        /// Builds the recipient list in order: the customer first, marked as primary, then every
        /// authorised person who has an address. All entries start selected; people without an
        /// email are skipped, and a blank name is replaced by a generic label.
        /// </summary>
        private static List<EmailRecipientOption> BuildGovernmentReportEmailRecipients(
            IxreNor.Helpers.Export.GovernmentTransactionReportModel model)
        {
            var list = new List<EmailRecipientOption>();

            if (!string.IsNullOrWhiteSpace(model.CustomerEmail))
            {
                list.Add(new EmailRecipientOption
                {
                    DisplayName = string.IsNullOrWhiteSpace(model.CustomerName) ? "العميل" : model.CustomerName,
                    Email = model.CustomerEmail,
                    IsPrimary = true,
                    IsSelected = true,
                    Tag = "Customer"
                });
            }

            foreach (var item in model.AuthorizedRecipients)
            {
                if (string.IsNullOrWhiteSpace(item.Email))
                    continue;

                list.Add(new EmailRecipientOption
                {
                    DisplayName = string.IsNullOrWhiteSpace(item.DisplayName) ? "مفوض" : item.DisplayName,
                    Email = item.Email,
                    IsPrimary = false,
                    IsSelected = true,
                    Tag = "AuthorizedPerson"
                });
            }

            return list;
        }

        /// <summary>
        /// Checks the customer's mobile number, normalises it, shows the PDF in its folder, then
        /// opens a WhatsApp chat for that number through the shell with the message filled in. A
        /// blank number, or one that normalises to nothing, stops with an information box before
        /// any window opens.
        /// </summary>
        private void OpenGovernmentReportWhatsApp(
            IxreNor.Helpers.Export.GovernmentTransactionReportModel model,
            string filePath,
            string messageText)
        {
            if (string.IsNullOrWhiteSpace(model.CustomerMobile))
            {
                System.Windows.MessageBox.Show(
                    "لا يوجد رقم جوال/واتساب مسجل للعميل.",
                    "إرسال واتساب",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
                return;
            }

            var phone = NormalizeSaudiPhoneForWhatsApp(model.CustomerMobile);
            if (string.IsNullOrWhiteSpace(phone))
            {
                System.Windows.MessageBox.Show(
                    "تعذر تنسيق رقم الجوال لاستخدامه في واتساب.",
                    "إرسال واتساب",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
                return;
            }

            // The folder is shown before the chat opens because the file has to be attached by
            // hand inside WhatsApp.
            ShowFileInExplorer(filePath);

            // messageText is guarded against null and trimmed, then the file name is added so the
            // user knows which file to attach.
            var text =
                (messageText ?? string.Empty).Trim() + Environment.NewLine + Environment.NewLine +
                "اسم الملف: " + System.IO.Path.GetFileName(filePath) + Environment.NewLine +
                "تم فتح مكان الملف، يرجى إرفاقه داخل واتساب.";

            // EscapeDataString percent-encodes the Arabic text, spaces and line breaks, so the
            // whole message arrives as one query value.
            var url =
                "https://wa.me/" + phone +
                "?text=" + System.Uri.EscapeDataString(text);

            // On .NET, UseShellExecute must be true for Process.Start to pass a URL to the default
            // browser or registered handler; with it false, the URL would be treated as the name
            // of a program to run.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }

        /// <summary>
        /// Menu items carry the row in CommandParameter, which the template binds to its row; any
        /// other element gives its DataContext. Any other sender, a value of another type, or an
        /// exception while reading returns null.
        /// </summary>
        private static GovernmentTransactionListItem? TryGetGovernmentTransactionRow(object sender)
        {
            try
            {
                if (sender is MenuItem mi)
                    return mi.CommandParameter as GovernmentTransactionListItem;

                if (sender is FrameworkElement fe)
                    return fe.DataContext as GovernmentTransactionListItem;
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Removes every non-digit, drops a leading 00, then adds the 966 prefix where it is
        /// missing. For example, "+966 55 123 4567" becomes "966551234567" and is returned as is.
        /// "00966551234567" loses the 00 and gives the same result. "0551234567" (10 digits)
        /// becomes "966" + "551234567", and "551234567" (9 digits) becomes "966551234567". Other
        /// shapes, such as "12345", come back as bare digits, and input with no digits returns
        /// empty.
        /// </summary>
        private static string NormalizeSaudiPhoneForWhatsApp(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return string.Empty;

            var digits = new string(raw.Where(char.IsDigit).ToArray());
            if (string.IsNullOrWhiteSpace(digits))
                return string.Empty;

            if (digits.StartsWith("00", StringComparison.Ordinal))
                digits = digits.Substring(2);

            // A 966 prefix counts as complete only with at least 11 digits. A shorter string goes
            // on to the later rules and, if none matches, is returned unchanged.
            if (digits.StartsWith("966", StringComparison.Ordinal) && digits.Length >= 11)
                return digits;

            if (digits.StartsWith("0", StringComparison.Ordinal) && digits.Length == 10)
                return "966" + digits.Substring(1);

            if (digits.StartsWith("5", StringComparison.Ordinal) && digits.Length == 9)
                return "966" + digits;

            return digits;
        }

        /// <summary>
        /// Starts Explorer with /select, so the folder opens with the file highlighted; the path is
        /// quoted so spaces do not break it. Does nothing for a missing file and ignores any launch
        /// failure, so callers can call it without checks.
        /// </summary>
        private static void ShowFileInExplorer(string filePath)
        {
            try
            {
                if (!System.IO.File.Exists(filePath))
                    return;

                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = "/select,\"" + filePath + "\"",
                    UseShellExecute = true
                });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Picks the name passed to the PDF export as the exporter: the current user's trimmed full
        /// name, else the trimmed username, else a fixed fallback label. The fallback is also used
        /// if reading the user throws.
        /// </summary>
        private static string GetExportedByDisplayName()
        {
            try
            {
                var user =
                    Services.AuthService.GetCurrentUser();

                if (user == null)
                    return "وثيق";

                if (!string.IsNullOrWhiteSpace(user.FullName))
                    return user.FullName.Trim();

                if (!string.IsNullOrWhiteSpace(user.Username))
                    return user.Username.Trim();
            }
            catch
            {
            }

            return "وثيق";
        }

        private static string DisplayText(string? value)
        {
            return string.IsNullOrWhiteSpace(value) ? "-" : value.Trim();
        }

        /// <summary>
        /// Entry point for other parts of the program to show the list; forceRefresh is passed
        /// straight to the view model. Does nothing if the DataContext is not the expected view
        /// model.
        /// </summary>
        public async System.Threading.Tasks.Task ShowListExternallyAsync(bool forceRefresh = false)
        {
            if (DataContext is not IxreNor.ViewModels.GovernmentTransactionsViewModel vm)
                return;

            await vm.ShowListAsync(forceRefresh);
        }

        /// <summary>
        /// Ids of zero or below are ignored before the view model is called, the same Id rule the
        /// report loader uses.
        /// </summary>
        public async System.Threading.Tasks.Task OpenTransactionExternallyAsync(int transactionId)
        {
            if (transactionId <= 0)
                return;

            if (DataContext is not IxreNor.ViewModels.GovernmentTransactionsViewModel vm)
                return;

            await vm.OpenTransactionByIdExternallyAsync(transactionId);
        }

        private void OnPickTransactionDateClicked(object sender, System.Windows.RoutedEventArgs e)
        {
            if (DataContext is not IxreNor.ViewModels.GovernmentTransactionsViewModel vm)
                return;

            // The picker starts on the current transaction date or today. The value is written
            // back only when the user confirms; cancelling leaves it unchanged.
            var initial = vm.TransactionDateValue ?? System.DateTime.Today;
            var picked = PromptForGregorianDate("اختيار تاريخ المعاملة (ميلادي)", initial);

            if (picked.HasValue)
                vm.TransactionDateValue = picked.Value;
        }

        private void OnPickSubmittedAtDateClicked(object sender, System.Windows.RoutedEventArgs e)
        {
            if (DataContext is not IxreNor.ViewModels.GovernmentTransactionsViewModel vm)
                return;

            // The submission date falls back to the transaction date and then to today, so the
            // picker opens near the related date.
            var initial = vm.SubmittedAtDateValue ?? vm.TransactionDateValue ?? System.DateTime.Today;
            var picked = PromptForGregorianDate("اختيار تاريخ التقديم (ميلادي)", initial);

            if (picked.HasValue)
                vm.SubmittedAtDateValue = picked.Value;
        }

        private void OnPickFollowUpDateClicked(object sender, System.Windows.RoutedEventArgs e)
        {
            if (DataContext is not IxreNor.ViewModels.GovernmentTransactionsViewModel vm)
                return;

            // Same fallback order as the submission date: follow-up date, then transaction date,
            // then today.
            var initial = vm.FollowUpDateValue ?? vm.TransactionDateValue ?? System.DateTime.Today;
            var picked = PromptForGregorianDate("اختيار تاريخ المتابعة (ميلادي)", initial);

            if (picked.HasValue)
                vm.FollowUpDateValue = picked.Value;
        }

        /// <summary>
        /// Builds a small modal window in code: a label, a DatePicker and confirm and cancel
        /// buttons in a three-row grid, owned by the hosting window and laid out right to left.
        /// Returns the chosen date with its time removed, or null when the user cancels or closes
        /// the window.
        /// </summary>
        private System.DateTime? PromptForGregorianDate(string title, System.DateTime initial)
        {
            var win = new System.Windows.Window
            {
                Title = title,
                Width = 320,
                Height = 200,
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
                ResizeMode = System.Windows.ResizeMode.NoResize,
                Owner = System.Windows.Window.GetWindow(this),
                FlowDirection = System.Windows.FlowDirection.RightToLeft
            };

            var panel = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(12) };
            panel.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });
            panel.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });
            panel.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });

            var label = new System.Windows.Controls.TextBlock
            {
                Text = "اختر التاريخ:",
                Margin = new System.Windows.Thickness(0, 0, 0, 8)
            };

            System.Windows.Controls.Grid.SetRow(label, 0);

            // Language is set to en-US, whose calendar is Gregorian, so the picker's text follows
            // that culture even inside the right-to-left window. initial.Date drops any time of
            // day.
            var picker = new System.Windows.Controls.DatePicker
            {
                SelectedDate = initial.Date,
                DisplayDate = initial.Date,
                Width = 200,
                Language = System.Windows.Markup.XmlLanguage.GetLanguage("en-US")
            };

            System.Windows.Controls.Grid.SetRow(picker, 1);

            var btnPanel = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Margin = new System.Windows.Thickness(0, 10, 0, 0)
            };

            // IsDefault and IsCancel make Enter and Escape trigger these buttons.
            var ok = new System.Windows.Controls.Button { Content = "تأكيد", MinWidth = 80, Margin = new System.Windows.Thickness(0, 0, 6, 0), IsDefault = true };
            var cancel = new System.Windows.Controls.Button { Content = "إلغاء", MinWidth = 80, IsCancel = true };

            ok.Click += (_, _) =>
            {
                // Confirm does nothing while no date is selected, which happens if the user clears
                // the picker's text.
                if (picker.SelectedDate == null)
                    return;

                win.DialogResult = true;
                win.Close();
            };

            cancel.Click += (_, _) =>
            {
                win.DialogResult = false;
                win.Close();
            };

            btnPanel.Children.Add(ok);
            btnPanel.Children.Add(cancel);

            System.Windows.Controls.Grid.SetRow(btnPanel, 2);

            panel.Children.Add(label);
            panel.Children.Add(picker);
            panel.Children.Add(btnPanel);

            win.Content = panel;

            var result = win.ShowDialog();
            // Only a confirmed dialog with a date returns a value. Closing the window from its
            // title bar gives a result that is not true, so null is returned.
            if (result == true && picker.SelectedDate != null)
            {
                return picker.SelectedDate.Value.Date;
            }

            return null;
        }
    }
}
