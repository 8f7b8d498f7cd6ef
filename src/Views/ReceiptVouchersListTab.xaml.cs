/*
 * Lists receipt vouchers through a ReceiptVouchersListViewModel created in the constructor and
 * lets the user open one voucher's details or export the rows shown. Opening, whether from a
 * double-click or the details button, walks up to the hosting TabControl. It then either selects a
 * tab whose Tag equals the voucher Id or adds a ReceiptVoucherDetailsTab with a closable header.
 * Exporting first checks permission flags on the finance and list models. It then maps the grid's
 * rows, asks for a path and hands the rows to ReceiptVoucherExportHelper while the list model's
 * IsBusy is set.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Collections.Generic;
using System.Windows.Threading;
using System.Threading.Tasks;
using IxreNor.Helpers.Export;
using IxreNor.Services;
using IxreNor.ViewModels;
using IxreNor.Infrastructure.Auth;

namespace IxreNor.Views
{
    public partial class ReceiptVouchersListTab : UserControl
    {
        #region PUBLIC

        public ReceiptVouchersListTab()
        {
            InitializeComponent();

            // In the designer no view model is created and no handler is attached, so nothing of
            // the data layer runs at design time.
            if (DesignerProperties.GetIsInDesignMode(this))
                return;

            // ربط ViewModel
            DataContext = new ReceiptVouchersListViewModel();

            // ربط دبل كليك على الصفوف
            Loaded += OnLoadedOnce;
        }

        #endregion PUBLIC

        #region EVENT HANDLERS

        /// <summary>
        /// Detaches itself first because Loaded fires again whenever the control re-enters the
        /// visual tree, for example when its tab is reselected; without this, each reload would add
        /// another MouseDoubleClick handler and one double-click would run the handler several
        /// times.
        /// </summary>
        private void OnLoadedOnce(object sender, RoutedEventArgs e)
        {
            // اربط حدث النقر المزدوج على الصفوف متى توفر الجدول
            Loaded -= OnLoadedOnce;

            if (VouchersGrid != null)
                VouchersGrid.MouseDoubleClick += Grid_MouseDoubleClick;
        }

        /// <summary>
        /// Any exception from finding the host, loading details or adding the tab is shown in an
        /// error box instead of escaping the event.
        /// </summary>
        private void Grid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (VouchersGrid == null)
                    return;

                // فقط فتح التفاصيل عند النقر داخل صف بيانات حقيقي - يتجاهل الهيدر والفراغ
                var dep = e.OriginalSource as FrameworkElement;
                // Header cells and the empty area under the rows do not carry a ReceiptVoucherRow
                // as DataContext, so double-clicking there does nothing even while a row is still
                // selected.
                if (dep == null || !(dep.DataContext is ReceiptVouchersListViewModel.ReceiptVoucherRow))
                    return;

                if (VouchersGrid.SelectedItem is not ReceiptVouchersListViewModel.ReceiptVoucherRow row)
                    return;

                // A row whose Id is zero or negative has no voucher to load and is skipped
                // silently.
                if (row.Id <= 0)
                    return;

                // العثور على TabControl الأب
                var parent = FindParent<TabControl>(this);
                // With no TabControl above this control the details have nowhere to go, so a
                // warning is shown instead.
                if (parent == null)
                {
                    MessageBox.Show(
                        "تعذّر فتح تفاصيل السند: تعذر العثور على تبويب علوي.",
                        "تفاصيل سند القبض",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // البحث عن تاب موجود مسبقاً لنفس السند
                var existing = parent.Items
                    .OfType<TabItem>()
                    .FirstOrDefault(t => t.Tag is int id && id == row.Id);

                // Details tabs are keyed by the voucher Id held in Tag, so opening voucher 42
                // twice selects the tab made the first time; tabs whose Tag is not an int never
                // match.
                if (existing != null)
                {
                    parent.SelectedItem = existing;
                    return;
                }

                // إنشاء تاب جديد
                var detailsTab = new ReceiptVoucherDetailsTab();
                // Details are loaded before the tab exists, so an exception here leaves the
                // TabControl unchanged.
                detailsTab.LoadDetails(row.Id);

                var tab = new TabItem
                {
                    Content = detailsTab,
                    Tag = row.Id
                };

                tab.Header = CreateClosableHeader($"تفاصيل السند {row.ReceiptNumber}", parent, tab);

                parent.Items.Add(tab);
                parent.SelectedItem = tab;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"تعذّر فتح تفاصيل السند.\n{ex.Message}",
                    "تفاصيل سند القبض",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Follows the same flow as the double-click handler, but a missing selection or
        /// non-positive Id prompts the user to pick a voucher instead of returning silently.
        /// </summary>
        private void ViewDetailsButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var dgv = VouchersGrid;
                if (dgv?.SelectedItem is not ReceiptVouchersListViewModel.ReceiptVoucherRow row || row.Id <= 0)
                {
                    MessageBox.Show("يرجى اختيار سند أولاً من الجدول.",
                        "تفاصيل سند القبض",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                var parent = FindParent<TabControl>(this);
                if (parent == null)
                {
                    MessageBox.Show(
                        "تعذّر فتح تفاصيل السند: تعذر العثور على تبويب علوي.",
                        "تفاصيل سند القبض",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                var existing = parent.Items
                    .OfType<TabItem>()
                    .FirstOrDefault(t => t.Tag is int id && id == row.Id);

                if (existing != null)
                {
                    parent.SelectedItem = existing;
                    return;
                }

                var detailsTab = new ReceiptVoucherDetailsTab();
                detailsTab.LoadDetails(row.Id);

                var tab = new TabItem
                {
                    Content = detailsTab,
                    Tag = row.Id
                };

                tab.Header = CreateClosableHeader($"تفاصيل السند {row.ReceiptNumber}", parent, tab);

                parent.Items.Add(tab);
                parent.SelectedItem = tab;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"تعذّر فتح تفاصيل السند.\n{ex.Message}",
                    "تفاصيل سند القبض",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// An async void Click handler is the last place failures from ExportAsync can be caught,
        /// such as a write error in the helper or a failed shell open; here they are shown to the
        /// user.
        /// </summary>
        private async void ExportButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await ExportAsync(ExportKind.Excel);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"تعذّر تنفيذ التصدير.\n{ex.Message}",
                    "تصدير إلى Excel",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private async void ExportPdfButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await ExportAsync(ExportKind.Pdf);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"تعذّر تنفيذ التصدير.\n{ex.Message}",
                    "تصدير إلى PDF",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        #endregion EVENT HANDLERS

        #region PRIVATE HELPERS — EXPORT

        /// <summary>
        /// منطق التصدير المشترك بين Excel و PDF:
        /// بناء قائمة العرض من جدول السندات الحي، مع رفض التصدير عند عدم وجود صلاحية.
        /// </summary>
        private async Task ExportAsync(ExportKind exportKind)
        {
            var vm = ResolveFinanceVm();
            var rvm = this.DataContext as ReceiptVouchersListViewModel;
            // Export proceeds when any one flag is true: CanExportFinance on the finance model, or
            // CanExportReceipts or CanExportFinance on the list model. For example, with no
            // finance model found and CanExportReceipts true, it goes ahead; a null model counts
            // as no permission.
            if (!(vm?.CanExportFinance == true || rvm?.CanExportReceipts == true || rvm?.CanExportFinance == true))
            {
                MessageBox.Show(
                    "لا تملك صلاحية تصدير بيانات سندات القبض.",
                    GetDialogTitle(exportKind),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            var grid = VouchersGrid;
            // Items reflects the grid's current view, so the file holds the rows in their shown
            // order, and OfType skips anything that is not a ReceiptVoucherRow; null Notes become
            // empty strings.
            var rows = grid?.Items
                .OfType<ReceiptVouchersListViewModel.ReceiptVoucherRow>()
                .Select(r => new ReceiptVoucherExportRow
                {
                    ReceiptNumber = r.ReceiptNumber,
                    InvoiceNumber = r.InvoiceNumber,
                    CustomerName = r.CustomerName,
                    ContractNumber = r.ContractNumber,
                    Amount = r.Amount,
                    PaymentMethod = r.MethodText,
                    PaymentAccount = r.PaymentAccount,
                    ReceivedAt = r.ReceivedAt,
                    Notes = r.Notes ?? string.Empty
                })
                .ToList();

            // Null means the grid itself was missing; both that case and an empty list stop here
            // before any file dialog opens.
            if (rows == null || rows.Count == 0)
            {
                MessageBox.Show(
                    "لا توجد بيانات لتصديرها.",
                    GetDialogTitle(exportKind),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            var dialog = BuildSaveDialog(exportKind);

            // Cancelling or leaving the name blank ends the export with nothing written and IsBusy
            // untouched.
            if (dialog.ShowDialog() != true || string.IsNullOrWhiteSpace(dialog.FileName))
                return;

            var exportedBy = ResolveExportedByDisplayName();
            // IsBusy is raised only after a path is chosen and cleared in finally, even when
            // writing or opening throws.
            if (rvm != null)
                rvm.IsBusy = true;
            try
            {
                var outPath = exportKind == ExportKind.Excel
                    ? await ReceiptVoucherExportHelper.ExportExcelAsync(rows, dialog.FileName, exportedByUserDisplayName: exportedBy)
                    : await ReceiptVoucherExportHelper.ExportPdfAsync(rows, dialog.FileName, exportedByUserDisplayName: exportedBy);

                // UseShellExecute opens the file with the program registered for its extension; if
                // this throws, no success message appears and the button handler reports the
                // error.
                Process.Start(new ProcessStartInfo(outPath) { UseShellExecute = true });
                MessageBox.Show(
                    $"تم إنشاء ملف {(exportKind == ExportKind.Excel ? "Excel" : "PDF")} بنجاح.\n{outPath}",
                    GetDialogTitle(exportKind),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            finally
            {
                if (rvm != null)
                    rvm.IsBusy = false;
            }
        }

        /// <summary>
        /// بحث عن FinanceTabViewModel باستخدام DataContext للتبويب الأب ثم Window.GetWindow.
        /// </summary>
        private FinanceTabViewModel? ResolveFinanceVm()
        {
            // The nearest TabControl's DataContext is checked before the window's; null means
            // neither is a FinanceTabViewModel.
            if (FindParent<TabControl>(this) is FrameworkElement tabHost
                && tabHost.DataContext is FinanceTabViewModel vmFromTab)
                return vmFromTab;

            if (Window.GetWindow(this) is FrameworkElement win
                && win.DataContext is FinanceTabViewModel vmFromWin)
                return vmFromWin;

            return null;
        }

        private static string ResolveExportedByDisplayName()
        {
            // Returns the first non-blank of FullName and Username, falling back to the Windows
            // account name when there is no current user or both are blank; for example, a blank
            // FullName with Username set yields the Username.
            var currentUser = AuthService.GetCurrentUser();
            if (currentUser == null)
                return Environment.UserName;
            if (!string.IsNullOrWhiteSpace(currentUser.FullName))
                return currentUser.FullName;
            if (!string.IsNullOrWhiteSpace(currentUser.Username))
                return currentUser.Username;
            return Environment.UserName;
        }

        private static SaveFileDialog BuildSaveDialog(ExportKind exportKind)
        {
            var isExcel = exportKind == ExportKind.Excel;
            // A local time stamp to the second goes into the suggested name ReceiptVouchers_ plus
            // the stamp and extension, so exports made a second apart suggest different names.
            var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            // AddExtension appends DefaultExt when the typed name has none, and OverwritePrompt
            // asks before an existing file is replaced.
            return new SaveFileDialog
            {
                Title = isExcel ? "حفظ ملف Excel" : "حفظ ملف PDF",
                Filter = isExcel ? "Excel Workbook (*.xlsx)|*.xlsx" : "PDF Document (*.pdf)|*.pdf",
                DefaultExt = isExcel ? ".xlsx" : ".pdf",
                AddExtension = true,
                OverwritePrompt = true,
                FileName = isExcel ? $"ReceiptVouchers_{stamp}.xlsx" : $"ReceiptVouchers_{stamp}.pdf",
            };
        }

        private static string GetDialogTitle(ExportKind exportKind)
        {
            return exportKind == ExportKind.Excel ? "تصدير إلى Excel" : "تصدير إلى PDF";
        }

        private enum ExportKind
        {
            Excel = 0,
            Pdf = 1,
        }

        #endregion

        #region PRIVATE HELPERS — GENERIC

        // يبحث عن ابن بنوع معين داخل الشجرة المرئية
        private static TChild FindChild<TChild>(DependencyObject start)
            where TChild : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(start); i++)
            {
                var child = VisualTreeHelper.GetChild(start, i);

                if (child is TChild match)
                    return match;

                var nested = FindChild<TChild>(child);
                if (nested != null)
                    return nested;
            }

            return null!;
        }

        // يعثر على أقرب أب بنوع معين في الشجرة المرئية
        private static TParent? FindParent<TParent>(DependencyObject start)
            where TParent : DependencyObject
        {
            // Starts at the parent, so start itself is never returned; reaching the root without a
            // match gives null.
            var obj = VisualTreeHelper.GetParent(start);
            while (obj != null && obj is not TParent)
                obj = VisualTreeHelper.GetParent(obj);

            return obj as TParent;
        }

        // هيدر مع زر X
        private static object CreateClosableHeader(string title, TabControl parent, TabItem tab)
        {
            // The close button's lambda captures parent and tab, so each header closes only its
            // own tab.
            var panel = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };

            var txt = new TextBlock
            {
                Text = title,
                Margin = new Thickness(0, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center
            };

            var close = new Button
            {
                Content = "✕",
                Width = 18,
                Height = 18,
                Padding = new Thickness(0),
                Margin = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Center,
                Cursor = Cursors.Hand
            };

            close.Click += (_, __) =>
            {
                // A second click, or a click after the tab was removed elsewhere, finds the tab
                // gone and does nothing.
                if (parent.Items.Contains(tab))
                    parent.Items.Remove(tab);
            };

            panel.Children.Add(txt);
            panel.Children.Add(close);
            return panel;
        }

        #endregion

    }
}
