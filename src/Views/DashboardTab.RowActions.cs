/*
 * Handles the action menus on the follow-up dashboard rows for contracts, powers of attorney,
 * upcoming sessions and struck-out cases. Each handler takes the row from the clicked element's
 * DataContext. It reads the needed ids and text, either by casting to ExpiringContractItem or
 * through the property-name helpers, and rejects ids of zero or below with a notice. It then hands
 * off to a shared helper, another tab's static opener, a view-model command or
 * UpdateStruckOutCaseFollowUpAsync. Every handler ends in a finally that calls
 * CloseParentToggleButton, whatever the outcome. The _canStopTrackingContracts flag is shared: it
 * hides the stop-tracking menu entry and also blocks both stop-tracking handlers.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Text;
using IxreNor.ViewModels;

namespace IxreNor.Views
{
    public partial class DashboardTab : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Opens the power-of-attorney action menu as a dropdown when its button is clicked.
        /// Because the menu is opened by setting IsOpen directly, its row, placement and item
        /// visibility are all assigned by hand first, in that order.
        /// </summary>
        private void PowerOfAttorneyActionsButton_Click(
            object sender,
            RoutedEventArgs e)
        {
            // Any sender that is not a Button, or a button with no menu attached, ends the click
            // silently.
            if (
                sender is not System.Windows.Controls.Button button ||
                button.ContextMenu == null)
            {
                return;
            }

            // The menu handlers below read the row from each menu item's DataContext, which the
            // items inherit from the menu. Assigning the button's row here ties every item to the
            // row whose button was clicked.
            button.ContextMenu.DataContext = button.DataContext;
            // PlacementTarget together with Bottom placement drops the menu directly under the
            // button instead of at the mouse pointer.
            button.ContextMenu.PlacementTarget = button;
            button.ContextMenu.Placement =
                PlacementMode.Bottom;

            // Entries that are not MenuItem objects, such as separators, are skipped.
            foreach (var item in button.ContextMenu.Items)
            {
                if (item is not System.Windows.Controls.MenuItem menuItem)
                {
                    continue;
                }

                // Only string headers are checked. A header made of other content casts to null,
                // and that item keeps its current visibility.
                var header = menuItem.Header as string;

                // The caption matched is the same text used as the title of the stop-tracking
                // confirmation, so this selects the stop-tracking entry. Ordinal comparison means
                // the Arabic text must match character for character.
                if (
                    header != null &&
                    header.Contains(
                        "إيقاف المتابعة في لوحة المتابعة",
                        StringComparison.Ordinal))
                {
                    // Visibility is recomputed on every opening, so a change in the flag shows up
                    // the next time the menu opens. Collapsed removes the entry from the layout
                    // rather than leaving a blank slot.
                    menuItem.Visibility = _canStopTrackingContracts
                        ? Visibility.Visible
                        : Visibility.Collapsed;
                }
            }

            // Opening comes last, so the menu appears with its row and item visibility already in
            // place.
            button.ContextMenu.IsOpen = true;
        }

        /// <summary>
        /// Walks up the visual tree from the clicked element and unchecks the nearest ToggleButton,
        /// so the toggle hosting the action returns to its unchecked state. A sender that is not a
        /// DependencyObject is ignored. If no ancestor is a ToggleButton, GetParent eventually
        /// returns null at the root and nothing changes.
        /// </summary>
        private static void CloseParentToggleButton(object sender)
        {
            if (sender is not DependencyObject depObj)
                return;

            DependencyObject current = depObj;

            while (current != null)
            {
                // The sender itself is tested before the first step up, so a ToggleButton sender
                // unchecks itself. Only the nearest toggle is changed, because the walk stops
                // there.
                if (current is ToggleButton toggleButton)
                {
                    toggleButton.IsChecked = false;
                    return;
                }

                current = VisualTreeHelper.GetParent(current);
            }
        }




        /// <summary>
        /// Sends an email reminder for a contract row. It hands the customer id, the contract
        /// number and the contract label to SendEmailForCustomerAsync. Because this is async void
        /// and nothing awaits it, any exception, including one raised after the await, must be
        /// caught inside this method.
        /// </summary>
        private async void ContractSendEmail_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A sender that is not a FrameworkElement also produces null here and gets the
                // same notice as a row with no DataContext.
                var rowObj = (sender as FrameworkElement)?.DataContext;
                if (rowObj == null)
                {
                    System.Windows.MessageBox.Show(
                        "تعذّر تحديد العقد من الصف.",
                        "تنبيه",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                // Several candidate property names are passed, so the lookup does not depend on
                // one row type. Any result of zero or below is treated as no linked customer, and
                // the email is not attempted.
                var customerId = TryGetIntProperty(rowObj, "CustomerId", "CustomerID", "Customer_Id", "Customer_IdFk");
                if (customerId <= 0)
                {
                    System.Windows.MessageBox.Show(
                        "تعذّر تحديد العميل المرتبط بهذا العقد.",
                        "تنبيه",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                // The contract number may come back empty; it is passed on unchanged.
                var contractNumber = TryGetStringProperty(rowObj, "ContractNumber", "Number", "Code");
                await SendEmailForCustomerAsync(customerId, contractNumber, "العقد");
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    "حدث خطأ أثناء تجهيز بريد العقد: " + ex.Message,
                    "خطأ",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                // Runs on every exit path: the early returns above, a successful send, and after
                // the error box.
                CloseParentToggleButton(sender);
            }
        }

        /// <summary>
        /// Sends a WhatsApp reminder for a contract row. The message text is composed here and
        /// passed, with the customer id, to OpenWhatsAppForCustomerAsync.
        /// </summary>
        private async void ContractSendWhatsApp_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var rowObj = (sender as FrameworkElement)?.DataContext;
                if (rowObj == null)
                {
                    System.Windows.MessageBox.Show(
                        "تعذّر تحديد العقد من الصف.",
                        "تنبيه",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                var customerId = TryGetIntProperty(rowObj, "CustomerId", "CustomerID", "Customer_Id", "Customer_IdFk");
                if (customerId <= 0)
                {
                    System.Windows.MessageBox.Show(
                        "تعذّر تحديد العميل المرتبط بهذا العقد.",
                        "تنبيه",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                var contractNumber = TryGetStringProperty(rowObj, "ContractNumber", "Number", "Code");
                // The contract-number line is added only when the number is not blank. With number
                // 17 the text is: greeting, blank line, reminder line, then a line with the number
                // label and 17, blank line, sign-off. With a blank number, the reminder is
                // followed directly by the blank line. Lines are separated by "\n".
                var message =
                    "السلام عليكم ورحمة الله وبركاته،\n\n" +
                    $"نود تذكيركم بالعقد القائم لديكم لدينا.{(string.IsNullOrWhiteSpace(contractNumber) ? string.Empty : "\nرقم العقد: " + contractNumber)}\n\n" +
                    "مع خالص التحية.";

                await OpenWhatsAppForCustomerAsync(customerId, message);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    "حدث خطأ أثناء فتح واتساب للعقد: " + ex.Message,
                    "خطأ",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                CloseParentToggleButton(sender);
            }
        }

        /// <summary>
        /// Starts a renewal for a contract row. Unlike the send handlers, this one requires the row
        /// to be an ExpiringContractItem and passes its ContractId to the contracts tab's static
        /// opener.
        /// </summary>
        private void RenewContract_Click(
            object sender,
            RoutedEventArgs e)
        {
            try
            {
                var item = (sender as FrameworkElement)
                    ?.DataContext as ExpiringContractItem;

                // A row of any other type casts to null and gets the same notice as a ContractId
                // of zero or below.
                if (item == null || item.ContractId <= 0)
                {
                    System.Windows.MessageBox.Show(
                        "تعذّر تحديد العقد لعملية التجديد.",
                        "تنبيه",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    return;
                }

                var opened =
                    ContractsTab.OpenContractRenewalExternally(
                        item.ContractId);

                // A false result from the opener shows a warning asking the user to open the
                // contracts tab manually and try again. No other action is taken.
                if (!opened)
                {
                    System.Windows.MessageBox.Show(
                        "تعذّر فتح العقد من تبويب العقود.\n" +
                        "يرجى فتح تبويب العقود يدويًا ثم المحاولة مرة أخرى.",
                        "تجديد العقد",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    return;
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    "حدث خطأ أثناء التعامل مع زر تجديد العقد: " +
                    ex.Message,
                    "خطأ",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }

            finally
            {
                CloseParentToggleButton(sender);
            }
        }

        /// <summary>
        /// Opens the customer card for a contract row. It uses the typed CustomerId of an
        /// ExpiringContractItem row rather than the property-name lookup used by the send handlers.
        /// </summary>
        private void OpenCustomerDetails_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var item = (sender as FrameworkElement)?.DataContext as ExpiringContractItem;
                if (item == null || item.CustomerId <= 0)
                {
                    System.Windows.MessageBox.Show(
                        "تعذّر تحديد العميل من صف العقد.",
                        "تنبيه",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                var opened = CustomersTab.OpenCustomerExternally(item.CustomerId);
                // A false result means the customers tab did not open the card; the user is asked
                // to open that tab manually and retry.
                if (!opened)
                {
                    System.Windows.MessageBox.Show(
                        "تعذّر فتح بطاقة العميل من تبويب العملاء.\nيرجى فتح تبويب العملاء يدويًا ثم المحاولة مرة أخرى.",
                        "تفاصيل العميل",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    "حدث خطأ أثناء التعامل مع زر تفاصيل العميل: " + ex.Message,
                    "خطأ",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }

            finally
            {
                CloseParentToggleButton(sender);
            }
        }

        /// <summary>
        /// Stops dashboard tracking of one contract through the view model's command. The checks
        /// run in a fixed order: permission, row, confirmation, then CanExecute.
        /// </summary>
        private void StopTrackingContract_Click(
            object sender,
            RoutedEventArgs e)
        {
            try
            {
                // Permission is checked first, so a user without it sees neither a row error nor
                // the confirmation prompt. This matters because the menu entry may still be
                // reached from a menu whose visibility was not refreshed.
                if (!_canStopTrackingContracts)
                {
                    System.Windows.MessageBox.Show(
                        "ليست لديك صلاحية لإيقاف متابعة هذا العقد في لوحة المتابعة.",
                        "صلاحيات غير كافية",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    return;
                }

                var item = (sender as FrameworkElement)
                    ?.DataContext as ExpiringContractItem;

                if (item == null || item.ContractId <= 0)
                {
                    System.Windows.MessageBox.Show(
                        "تعذّر تحديد العقد لإيقاف متابعته.",
                        "تنبيه",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    return;
                }

                // The prompt names the contract number and states that the contract stays in the
                // contracts tab and the rest of the system. Only Yes continues; No, or closing the
                // box, ends without any message.
                var result = System.Windows.MessageBox.Show(
                    "هل أنت متأكد من إيقاف متابعة العقد رقم " +
                    item.ContractNumber +
                    " لهذا العميل في لوحة المتابعة فقط؟\n" +
                    "سيظل العقد موجودًا في تبويب العقود وباقي النظام.",
                    "إيقاف المتابعة في لوحة المتابعة",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (result != MessageBoxResult.Yes)
                {
                    return;
                }

                // The command may be null. CanExecute is evaluated after the confirmation, so the
                // state at the moment of confirming decides whether the command runs.
                var command = _viewModel.StopTrackingContractCommand;

                if (
                    command == null ||
                    !command.CanExecute(item))
                {
                    System.Windows.MessageBox.Show(
                        "لا يمكن تنفيذ أمر إيقاف المتابعة حاليًا.",
                        "إيقاف المتابعة في لوحة المتابعة",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    return;
                }

                // The command receives the whole ExpiringContractItem, not just its id.
                command.Execute(item);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    "حدث خطأ أثناء إيقاف متابعة العقد في لوحة المتابعة:\n" +
                    ex.Message,
                    "خطأ",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }

            finally
            {
                CloseParentToggleButton(sender);
            }
        }
        
        // =========================================================
        // أزرار التوكيلات في لوحة المتابعة
        // إرسال بريد / واتساب / تجديد / تفاصيل العميل
        // =========================================================

        private async void PowerOfAttorneySendEmail_Click(object sender, RoutedEventArgs e)
        {
            // Sends an email reminder for a power of attorney. The row checks match the contract
            // email, but the second argument to SendEmailForCustomerAsync is a details string
            // built from the number and expiry, not a bare number.
            try
            {
                var rowObj = (sender as FrameworkElement)?.DataContext;
                if (rowObj == null)
                {
                    System.Windows.MessageBox.Show(
                        "تعذّر تحديد التوكيل من الصف.",
                        "تنبيه",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                var customerId = TryGetIntProperty(
                    rowObj,
                    "CustomerId",
                    "CustomerID",
                    "Customer_Id",
                    "Customer_IdFk");

                if (customerId <= 0)
                {
                    System.Windows.MessageBox.Show(
                        "تعذّر تحديد العميل المرتبط بهذا التوكيل.",
                        "تنبيه",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                // The number is used only to build the details text; a blank result simply leaves
                // its segment out.
                var powerNumber = TryGetStringProperty(
                    rowObj,
                    "PowerNumber",
                    "PowerOfAttorneyNumber",
                    "Number",
                    "Code");

                // The expiry comes back as text and is inserted exactly as returned, with no date
                // formatting applied here.
                var expiryDate = TryGetStringProperty(
                    rowObj,
                    "ExpiryDateString",
                    "ExpiryDate");

                // Each value that is present adds a segment starting with " - ". With number 17
                // and a blank expiry, details holds only the number segment. With both, the number
                // segment comes first, then the expiry segment. With neither, an empty string is
                // passed on.
                var details = string.Empty;

                if (!string.IsNullOrWhiteSpace(powerNumber))
                {
                    details += " - توكيل رقم " + powerNumber;
                }

                if (!string.IsNullOrWhiteSpace(expiryDate))
                {
                    details += " - انتهاء " + expiryDate;
                }

                await SendEmailForCustomerAsync(
                    customerId,
                    details,
                    "التوكيل");
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    "حدث خطأ أثناء تجهيز بريد التوكيل: " + ex.Message,
                    "خطأ",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                CloseParentToggleButton(sender);
            }
        }

        private async void PowerOfAttorneySendWhatsApp_Click(object sender, RoutedEventArgs e)
        {
            // Sends a WhatsApp reminder for a power of attorney, reading the same customer, number
            // and expiry as the email handler above.
            try
            {
                var rowObj = (sender as FrameworkElement)?.DataContext;
                if (rowObj == null)
                {
                    System.Windows.MessageBox.Show(
                        "تعذّر تحديد التوكيل من الصف.",
                        "تنبيه",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                var customerId = TryGetIntProperty(
                    rowObj,
                    "CustomerId",
                    "CustomerID",
                    "Customer_Id",
                    "Customer_IdFk");

                if (customerId <= 0)
                {
                    System.Windows.MessageBox.Show(
                        "تعذّر تحديد العميل المرتبط بهذا التوكيل.",
                        "تنبيه",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                var powerNumber = TryGetStringProperty(
                    rowObj,
                    "PowerNumber",
                    "PowerOfAttorneyNumber",
                    "Number",
                    "Code");

                var expiryDate = TryGetStringProperty(
                    rowObj,
                    "ExpiryDateString",
                    "ExpiryDate");

                // AppendLine ends each line with Environment.NewLine, which on Windows is "\r\n"
                // rather than the "\n" used in the contract message. Each optional line appears
                // only when its value is not blank. For example, with only an expiry present, the
                // expiry line follows the reminder line directly.
                var message = new StringBuilder();
                message.AppendLine("السلام عليكم ورحمة الله وبركاته،");
                message.AppendLine();
                message.AppendLine("نود تذكيركم بالتوكيل القائم لديكم لدينا.");

                if (!string.IsNullOrWhiteSpace(powerNumber))
                {
                    message.AppendLine($"رقم التوكيل: {powerNumber}");
                }

                if (!string.IsNullOrWhiteSpace(expiryDate))
                {
                    message.AppendLine($"تاريخ الانتهاء: {expiryDate}");
                }

                message.AppendLine();
                message.AppendLine("مع خالص التحية،");

                await OpenWhatsAppForCustomerAsync(
                    customerId,
                    message.ToString());
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    "حدث خطأ أثناء فتح واتساب للتوكيل: " + ex.Message,
                    "خطأ",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                CloseParentToggleButton(sender);
            }
        }

        /// <summary>
        /// Starts a renewal for a power-of-attorney row. The row is read untyped, its id is taken
        /// from candidate names that include plain Id, and the id is passed to
        /// PowersOfAttorneyTab.OpenPowerOfAttorneyExternally.
        /// </summary>
        private void RenewPowerOfAttorney_Click(
            object sender,
            RoutedEventArgs e)
        {
            try
            {
                var rowObj = (sender as FrameworkElement)
                    ?.DataContext;

                if (rowObj == null)
                {
                    System.Windows.MessageBox.Show(
                        "تعذّر تحديد التوكيل لعملية التجديد.",
                        "تنبيه",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    return;
                }

                var powerId = TryGetIntProperty(
                    rowObj,
                    "PowerOfAttorneyId",
                    "PowerId",
                    "PowerID",
                    "Id");

                // An id of zero or below stops here with a notice, so the opener is only ever
                // called with a positive id.
                if (powerId <= 0)
                {
                    System.Windows.MessageBox.Show(
                        "تعذّر تحديد رقم التوكيل لعملية التجديد.",
                        "تنبيه",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    return;
                }

                var opened =
                    PowersOfAttorneyTab.OpenPowerOfAttorneyExternally(
                        powerId);

                // The warning is the last step in the try, so no return is needed after it.
                if (!opened)
                {
                    System.Windows.MessageBox.Show(
                        "تعذّر فتح التوكيل من تبويب التوكيلات.\n" +
                        "يرجى فتح تبويب التوكيلات يدويًا ثم المحاولة مرة أخرى.",
                        "تجديد التوكيل",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    "حدث خطأ أثناء التعامل مع زر تجديد التوكيل: " +
                    ex.Message,
                    "خطأ",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                CloseParentToggleButton(sender);
            }
        }

        /// <summary>
        /// Opens the customer card from a power-of-attorney row. It uses the same candidate
        /// customer-id names as the power-of-attorney send handlers and the same opener as the
        /// contract row.
        /// </summary>
        private void OpenCustomerDetailsFromPowerOfAttorney_Click(
            object sender,
            RoutedEventArgs e)
        {
            try
            {
                var rowObj = (sender as FrameworkElement)
                    ?.DataContext;

                if (rowObj == null)
                {
                    System.Windows.MessageBox.Show(
                        "تعذّر تحديد العميل من صف التوكيل.",
                        "تنبيه",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    return;
                }

                var customerId = TryGetIntProperty(
                    rowObj,
                    "CustomerId",
                    "CustomerID",
                    "Customer_Id",
                    "Customer_IdFk");

                // Zero or below means no linked customer could be read, so the customers tab is
                // not asked to open anything.
                if (customerId <= 0)
                {
                    System.Windows.MessageBox.Show(
                        "تعذّر تحديد العميل المرتبط بهذا التوكيل.",
                        "تنبيه",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    return;
                }

                var opened =
                    CustomersTab.OpenCustomerExternally(customerId);

                if (!opened)
                {
                    System.Windows.MessageBox.Show(
                        "تعذّر فتح بطاقة العميل من تبويب العملاء.\n" +
                        "يرجى فتح تبويب العملاء يدويًا ثم المحاولة مرة أخرى.",
                        "تفاصيل العميل",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    "حدث خطأ أثناء التعامل مع زر تفاصيل العميل للتوكيل: " +
                    ex.Message,
                    "خطأ",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                CloseParentToggleButton(sender);
            }
        }


        /// <summary>
        /// Stops dashboard tracking of one power of attorney, following the same sequence as the
        /// contract version: permission, row, id, confirmation, then CanExecute.
        /// </summary>
        private void StopTrackingPowerOfAttorney_Click(
            object sender,
            RoutedEventArgs e)
        {
            try
            {
                // This reads the same _canStopTrackingContracts flag as the contract handler and
                // the menu setup at the top.
                if (!_canStopTrackingContracts)
                {
                    System.Windows.MessageBox.Show(
                        "ليست لديك صلاحية لإيقاف متابعة هذا التوكيل في لوحة المتابعة.",
                        "صلاحيات غير كافية",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    return;
                }

                var rowObj = (sender as FrameworkElement)
                    ?.DataContext;

                if (rowObj == null)
                {
                    System.Windows.MessageBox.Show(
                        "تعذّر تحديد التوكيل لإيقاف متابعته.",
                        "تنبيه",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    return;
                }

                // The id only confirms that the row can be identified. The command below receives
                // the raw row, not this number.
                var powerId = TryGetIntProperty(
                    rowObj,
                    "PowerOfAttorneyId",
                    "PowerId",
                    "PowerID",
                    "Id");

                if (powerId <= 0)
                {
                    System.Windows.MessageBox.Show(
                        "تعذّر تحديد رقم التوكيل لإيقاف متابعته.",
                        "تنبيه",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    return;
                }

                var powerNumber = TryGetStringProperty(
                    rowObj,
                    "PowerNumber",
                    "PowerOfAttorneyNumber",
                    "Number",
                    "Code");

                // The prompt names the power of attorney by number when one is present; otherwise
                // it refers to it generically.
                var result = System.Windows.MessageBox.Show(
                    "هل أنت متأكد من إيقاف متابعة " +
                    (string.IsNullOrWhiteSpace(powerNumber)
                        ? "هذا التوكيل"
                        : "التوكيل رقم " + powerNumber) +
                    " في لوحة المتابعة فقط؟\n" +
                    "سيظل التوكيل موجودًا في تبويب التوكيلات وباقي النظام.",
                    "إيقاف المتابعة في لوحة المتابعة",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (result != MessageBoxResult.Yes)
                {
                    return;
                }

                var command =
                    _viewModel.StopTrackingPowerOfAttorneyCommand;

                if (
                    command == null ||
                    !command.CanExecute(rowObj))
                {
                    System.Windows.MessageBox.Show(
                        "لا يمكن تنفيذ أمر إيقاف المتابعة حاليًا.",
                        "إيقاف المتابعة في لوحة المتابعة",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    return;
                }

                // CanExecute and Execute both receive the untyped row object.
                command.Execute(rowObj);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    "حدث خطأ أثناء إيقاف متابعة التوكيل في لوحة المتابعة:\n" +
                    ex.Message,
                    "خطأ",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                CloseParentToggleButton(sender);
            }
        }

        /// <summary>
        /// Opens the case behind an upcoming-session row. The raw row goes to OpenDashboardCaseRow
        /// together with a true flag and two messages: one for a row that cannot be resolved, and
        /// one for when the cases tab cannot open the case. No null check happens in this method.
        /// </summary>
        private void OpenUpcomingSession_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var rowObj = (sender as FrameworkElement)?.DataContext;
                OpenDashboardCaseRow(
                    rowObj,
                    true,
                    "تعذّر تحديد العنصر من الصف.",
                    "تعذّر فتح القضية من تبويب القضايا.\nيرجى فتح تبويب القضايا يدويًا ثم المحاولة مرة أخرى.");
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    "حدث خطأ أثناء فتح القضية من لوحة المتابعة: " + ex.Message,
                    "خطأ",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                CloseParentToggleButton(sender);
            }
        }

        /// <summary>
        /// Postpones follow-up of a struck-out case. It resolves the case id, asks for a date
        /// through the snooze dialog, calls UpdateStruckOutCaseFollowUpAsync with that date, false
        /// and the chosen reason, then confirms with the date shown as yyyy-MM-dd.
        /// </summary>
        private async void SnoozeStruckOutCaseFollowUp_Click(
            object sender,
            RoutedEventArgs e)
        {
            try
            {
                var rowObj = (sender as FrameworkElement)?.DataContext;
                if (rowObj == null)
                {
                    System.Windows.MessageBox.Show(
                        "تعذّر تحديد القضية المطلوب تأجيل متابعتها.",
                        "متابعة القضية المشطوبة",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // The candidate names include plain Id, so a row without a dedicated case-id
                // property still resolves through its own Id.
                var legalCaseId = TryGetIntProperty(rowObj, "LegalCaseId", "CaseId", "Id");
                if (legalCaseId <= 0)
                {
                    System.Windows.MessageBox.Show(
                        "تعذّر تحديد القضية المطلوب تأجيل متابعتها.",
                        "متابعة القضية المشطوبة",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                var snoozeChoice = ShowStruckOutFollowUpSnoozeDialog();
                // Null means the dialog was cancelled or closed, so nothing is saved and no
                // message is shown.
                if (snoozeChoice == null)
                {
                    return;
                }

                // .Date drops any time part. Dates from the dialog are already at midnight,
                // because they come from DateTime.Today or the picker's date.
                await UpdateStruckOutCaseFollowUpAsync(
                    legalCaseId,
                    snoozeChoice.SnoozedUntil.Date,
                    false,
                    snoozeChoice.Reason);

                System.Windows.MessageBox.Show(
                    $"تم تأجيل متابعة القضية المشطوبة حتى {snoozeChoice.SnoozedUntil:yyyy-MM-dd}.",
                    "متابعة القضية المشطوبة",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (UnauthorizedAccessException uex)
            {
                // UnauthorizedAccessException is caught before the general handler, so its own
                // message appears under a permissions title as a warning rather than as an error.
                System.Windows.MessageBox.Show(
                    uex.Message,
                    "صلاحيات غير كافية",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    "تعذّر تأجيل متابعة القضية المشطوبة:\n" + ex.Message,
                    "خطأ",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                CloseParentToggleButton(sender);
            }
        }

        /// <summary>
        /// Hides follow-up of a struck-out case. After a confirmation, it calls
        /// UpdateStruckOutCaseFollowUpAsync with no date, true and a fixed reason, which is the
        /// reverse of the snooze call's date-and-false pair.
        /// </summary>
        private async void HideStruckOutCaseFollowUp_Click(
            object sender,
            RoutedEventArgs e)
        {
            try
            {
                var rowObj = (sender as FrameworkElement)?.DataContext;
                if (rowObj == null)
                {
                    System.Windows.MessageBox.Show(
                        "تعذّر تحديد القضية المطلوب إخفاء متابعتها.",
                        "متابعة القضية المشطوبة",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                var legalCaseId = TryGetIntProperty(rowObj, "LegalCaseId", "CaseId", "Id");
                if (legalCaseId <= 0)
                {
                    System.Windows.MessageBox.Show(
                        "تعذّر تحديد القضية المطلوب إخفاء متابعتها.",
                        "متابعة القضية المشطوبة",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // MessageBoxResult.No is the default, so pressing Enter without choosing declines.
                // RightAlign combined with RtlReading lays the Arabic text out right to left in
                // the system box.
                var confirm = System.Windows.MessageBox.Show(
                    "سيتم إخفاء متابعة هذه القضية المشطوبة من لوحة المتابعة.\n" +
                    "يمكن إعادة إظهارها لاحقًا من شاشة القضية.\n\n" +
                    "هل تريد المتابعة؟",
                    "إخفاء متابعة القضية المشطوبة",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question,
                    MessageBoxResult.No,
                    System.Windows.MessageBoxOptions.RightAlign | System.Windows.MessageBoxOptions.RtlReading);

                if (confirm != MessageBoxResult.Yes)
                {
                    return;
                }

                await UpdateStruckOutCaseFollowUpAsync(
                    legalCaseId,
                    null,
                    true,
                    "إخفاء متابعة الشطب من لوحة المتابعة");

                System.Windows.MessageBox.Show(
                    "تم إخفاء متابعة القضية المشطوبة من لوحة المتابعة.",
                    "متابعة القضية المشطوبة",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (UnauthorizedAccessException uex)
            {
                // Permission failures raised during the update are shown with their own message,
                // as in the snooze handler.
                System.Windows.MessageBox.Show(
                    uex.Message,
                    "صلاحيات غير كافية",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    "تعذّر إخفاء متابعة القضية المشطوبة:\n" + ex.Message,
                    "خطأ",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                CloseParentToggleButton(sender);
            }
        }

        /// <summary>
        /// Builds and shows a modal snooze dialog in code and returns the chosen date and reason,
        /// or null. The local result variable is captured by the button lambdas and read only after
        /// ShowDialog returns.
        /// </summary>
        private StruckOutFollowUpSnoozeChoice? ShowStruckOutFollowUpSnoozeDialog()
        {
            StruckOutFollowUpSnoozeChoice? result = null;
            // Today is read once, so every choice and the minimum allowed date count from when the
            // dialog opened, even if it stays open past midnight.
            var today = DateTime.Today;

            // Owner is taken from GetWindow(this) so CenterOwner can centre the dialog over the
            // hosting window. RightToLeft mirrors the whole layout for the Arabic text. Width is
            // fixed at 430 while the height follows the content.
            var win = new System.Windows.Window
            {
                Title = "تأجيل متابعة القضية المشطوبة",
                Width = 430,
                SizeToContent = SizeToContent.Height,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = System.Windows.Window.GetWindow(this),
                FlowDirection = System.Windows.FlowDirection.RightToLeft
            };

            var panel = new StackPanel
            {
                Margin = new Thickness(18)
            };

            panel.Children.Add(new TextBlock
            {
                Text = "اختر مدة تأجيل متابعة الشطب. ستعود القضية للظهور في لوحة المتابعة عند حلول التاريخ المحدد.",
                TextWrapping = TextWrapping.Wrap,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 14)
            });

            var quickPanel = new System.Windows.Controls.Primitives.UniformGrid
            {
                Columns = 2,
                Margin = new Thickness(0, 0, 0, 12)
            };

            var daysButton = new System.Windows.Controls.Button
            {
                Content = "أسبوع",
                MinHeight = 34,
                Margin = new Thickness(4)
            };
            // The week button sets today plus seven days and closes at once; it does not use the
            // date picker.
            daysButton.Click += (_, __) =>
            {
                result = new StruckOutFollowUpSnoozeChoice
                {
                    SnoozedUntil = today.AddDays(7),
                    Reason = "تأجيل متابعة الشطب لمدة أسبوع"
                };
                win.DialogResult = true;
                win.Close();
            };

            var monthsButton = new System.Windows.Controls.Button
            {
                Content = "شهر",
                MinHeight = 34,
                Margin = new Thickness(4)
            };
            // AddMonths(1) keeps the day of the month and clamps to the last day when the next
            // month is shorter. From the 31st, for example, it lands on the 30th, or on the last
            // day of February.
            monthsButton.Click += (_, __) =>
            {
                result = new StruckOutFollowUpSnoozeChoice
                {
                    SnoozedUntil = today.AddMonths(1),
                    Reason = "تأجيل متابعة الشطب لمدة شهر"
                };
                win.DialogResult = true;
                win.Close();
            };

            quickPanel.Children.Add(daysButton);
            quickPanel.Children.Add(monthsButton);
            panel.Children.Add(quickPanel);

            panel.Children.Add(new TextBlock
            {
                Text = "أو اختر تاريخًا محددًا",
                Margin = new Thickness(0, 0, 0, 6)
            });

            // The picker starts a week ahead, and DisplayDateStart keeps earlier days out of the
            // calendar.
            var datePicker = new System.Windows.Controls.DatePicker
            {
                SelectedDate = today.AddDays(7),
                DisplayDateStart = today,
                Margin = new Thickness(0, 0, 0, 12)
            };
            panel.Children.Add(datePicker);

            var actions = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Left
            };

            var snoozeButton = new System.Windows.Controls.Button
            {
                Content = "تأجيل للتاريخ المحدد",
                MinWidth = 150,
                MinHeight = 34,
                Margin = new Thickness(6, 0, 0, 0)
            };
            snoozeButton.Click += (_, __) =>
            {
                var selectedDate = datePicker.SelectedDate?.Date;
                // SelectedDate can still be null, for example when the text box is cleared, and
                // the earlier-than-today check is repeated here. On either failure the handler
                // returns before setting DialogResult, so the dialog stays open for another
                // choice.
                if (selectedDate == null || selectedDate.Value < today)
                {
                    System.Windows.MessageBox.Show(
                        "اختر تاريخًا صحيحًا من اليوم أو بعده.",
                        "تاريخ غير صحيح",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                result = new StruckOutFollowUpSnoozeChoice
                {
                    SnoozedUntil = selectedDate.Value,
                    Reason = "تأجيل متابعة الشطب إلى تاريخ محدد"
                };
                win.DialogResult = true;
                win.Close();
            };

            var cancelButton = new System.Windows.Controls.Button
            {
                Content = "إلغاء",
                MinWidth = 90,
                MinHeight = 34
            };
            // Cancel sets DialogResult to false, which makes the method return null even if a
            // choice had been stored earlier.
            cancelButton.Click += (_, __) =>
            {
                win.DialogResult = false;
                win.Close();
            };

            actions.Children.Add(snoozeButton);
            actions.Children.Add(cancelButton);
            panel.Children.Add(actions);

            win.Content = panel;
            // Only a true DialogResult returns the stored choice. Anything else, including closing
            // the window from its title bar, returns null.
            return win.ShowDialog() == true ? result : null;
        }
    }

}
