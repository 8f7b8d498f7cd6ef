/*
 * Code-behind for the expense voucher list tab. It keeps a DataContext that is already set or
 * creates a list view model, and it attaches the grid's double-click handler on the first Loaded
 * event. Double-click and the details button both open a voucher's details tab inside the nearest
 * ancestor TabControl, reusing a tab whose Tag holds the same voucher id. Export first checks a
 * finance view model found on that TabControl or the window, turns the grid's visible rows into
 * export rows, and marks the list view model busy while the helper writes the file.
 * ApplyAutoKeyFilter works through reflection on whatever DataContext holds, so it depends on
 * member names and not on a fixed type.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Diagnostics;
using System.Reflection;

using IxreNor.ViewModels;
using IxreNor.Helpers.Export;

namespace IxreNor.Views
{
    public partial class ExpenseVouchersListTab : UserControl
    {
        /// <summary>
        /// Picks the dialog title, the save-dialog filter and extension, and which export helper
        /// method runs.
        /// </summary>
        private enum ExportKind
        {
            Excel = 0,
            Pdf = 1
        }

        public ExpenseVouchersListTab()
        {
            InitializeComponent();

            // In the designer the constructor stops here, so no view model is created and no
            // Loaded handler is attached.
            if (DesignerProperties.GetIsInDesignMode(this))
                return;

            // A DataContext that is already present is kept, and a new list view model is created
            // only when there is none.
            if (DataContext == null)
                DataContext = new ExpenseVouchersListViewModel();

            Loaded += OnLoadedOnce;
        }

        private void OnLoadedOnce(object sender, RoutedEventArgs e)
        {
            // Loaded can fire again each time the control re-enters the tree, for example when its
            // tab is selected again, so the handler removes itself to attach the double-click
            // handler only once.
            Loaded -= OnLoadedOnce;

            if (ExpenseGrid != null)
            {
                ExpenseGrid.MouseDoubleClick += Grid_MouseDoubleClick;
            }
        }

        /// <summary>
        /// ✅ فلترة سريعة حسب الملاحظات الداخلية / الكود التلقائي
        /// </summary>
        public void ApplyAutoKeyFilter(string autoKey)
        {
            // Null or whitespace keys return early and leave the current filter unchanged.
            if (string.IsNullOrWhiteSpace(autoKey))
                return;

            try
            {
                var dc = DataContext;
                if (dc == null)
                    return;

                autoKey = autoKey.Trim();

                // Tried in this order, matching only instance methods that take exactly one
                // string. The first match receives the trimmed key, a refresh is triggered, and no
                // properties are touched.
                var methodCandidates = new[]
                {
                    "ApplyAutoKeyFilter",
                    "SetAutoKeyFilter",
                    "ApplyInternalNotesFilter",
                    "SetQuery"
                };

                foreach (var mName in methodCandidates)
                {
                    var m = dc.GetType().GetMethod(
                        mName,
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                        null,
                        new Type[] { typeof(string) },
                        null);

                    if (m != null)
                    {
                        // Any exception from the invoked method reaches the outer catch and is
                        // swallowed, so a failing filter leaves the UI unchanged without a
                        // message.
                        m.Invoke(dc, new object[] { autoKey });
                        TryRunRefreshOrSearch(dc);
                        return;
                    }
                }

                var propCandidates = new[]
                {
                    "AutoKey",
                    "AutoKeyFilter",
                    "InternalNotesQuery",
                    "InternalNotesFilter",
                    "Query",
                    "SearchQuery",
                    "SearchText",
                    "FilterText"
                };

                PropertyInfo? p = null;
                // This loop stops at the first name that exists, even if that property is
                // read-only or not a string; in that case the check below fails and control falls
                // through to the fallback scan.
                foreach (var pName in propCandidates)
                {
                    p = dc.GetType().GetProperty(
                        pName,
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                    if (p != null)
                        break;
                }

                if (p != null && p.CanWrite && p.PropertyType == typeof(string))
                {
                    p.SetValue(dc, autoKey);
                    TryRunRefreshOrSearch(dc);
                    return;
                }

                // fallback
                try
                {
                    // Unlike the first loop, this scan skips names whose property is not a
                    // writable string and sets the first one that qualifies, in this list's own
                    // order.
                    var fallbackNames = new[]
                    {
                        "Query",
                        "SearchQuery",
                        "SearchText",
                        "FilterText",
                        "InternalNotesQuery",
                        "InternalNotesFilter",
                        "AutoKey",
                        "AutoKeyFilter"
                    };

                    foreach (var fName in fallbackNames)
                    {
                        var fp = dc.GetType().GetProperty(fName,
                            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        if (fp != null && fp.CanWrite && fp.PropertyType == typeof(string))
                        {
                            fp.SetValue(dc, autoKey);
                            break;
                        }
                    }
                    // Runs even when no property was set, so a refresh may happen with the old
                    // filter.
                    TryRunRefreshOrSearch(dc);
                }
                catch { }
            }
            catch
            {
                // لا نكسر الواجهة
            }
        }

        private static void TryRunRefreshOrSearch(object dc)
        {
            try
            {
                // Commands are tried in this order. A property that is missing, is not an
                // ICommand, or whose CanExecute(null) is false moves on to the next name, and only
                // the first executable command runs.
                var cmdNames = new[] { "RefreshCommand", "SearchCommand", "ApplyFilterCommand", "ReloadCommand", "LoadCommand" };
                foreach (var cn in cmdNames)
                {
                    var cmdProp = dc.GetType().GetProperty(cn,
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                    if (cmdProp == null) continue;

                    var cmd = cmdProp.GetValue(dc) as ICommand;
                    if (cmd != null && cmd.CanExecute(null))
                    {
                        cmd.Execute(null);
                        return;
                    }
                }

                // Reached only when no command ran. Parameterless Refresh, Reload and Load are
                // tried in that order, and any failure is swallowed.
                var m = dc.GetType().GetMethod("Refresh",
                           BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                           null, Type.EmptyTypes, null)
                        ?? dc.GetType().GetMethod("Reload",
                           BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                           null, Type.EmptyTypes, null)
                        ?? dc.GetType().GetMethod("Load",
                           BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                           null, Type.EmptyTypes, null);

                if (m != null)
                {
                    m.Invoke(dc, null);
                    return;
                }
            }
            catch
            {
                // ignore
            }
        }

        private void Grid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (ExpenseGrid == null)
                    return;

                if (e.OriginalSource is not FrameworkElement fe)
                    return;

                // Only clicks whose source inherits a voucher row as its DataContext go on, so
                // double-clicks on column headers or empty grid space open nothing.
                if (fe.DataContext is not ExpenseVouchersListViewModel.ExpenseVoucherRow)
                    return;

                // The selected item is read, not fe.DataContext; the two normally match because
                // the click has already selected the row.
                var row = ExpenseGrid.SelectedItem as ExpenseVouchersListViewModel.ExpenseVoucherRow;
                if (row == null)
                    return;

                // Rows whose Id is zero or negative open no details.
                if (row.Id <= 0)
                    return;

                // The search starts at this control's visual parent, so it finds the TabControl
                // hosting this tab. Without one, a warning is shown and nothing opens.
                var parent = FindParent<TabControl>(this);
                if (parent == null)
                {
                    MessageBox.Show(
                        "تعذّر فتح تفاصيل السند: تعذر العثور على تبويب علوي.",
                        "تفاصيل سند الصرف",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // تفادي فتح نفس التبويب أكثر من مرة
                foreach (TabItem item in parent.Items.OfType<TabItem>())
                {
                    // Tabs are matched by an int Tag equal to the voucher id. If voucher 15 is
                    // already open from either the double-click or the button, that tab is
                    // selected instead of adding a second one.
                    if (item.Tag is int id && id == row.Id)
                    {
                        parent.SelectedItem = item;
                        return;
                    }
                }

                // The details are loaded before the tab is added to the TabControl.
                var detailsTab = new ExpenseVoucherDetailsTab();
                detailsTab.LoadDetails(row.Id);

                var tabItem = new TabItem
                {
                    Content = detailsTab,
                    Tag = row.Id
                };

                tabItem.Header = CreateClosableHeader(
                    $"تفاصيل سند صرف {row.VoucherNumber}",
                    parent,
                    tabItem);

                parent.Items.Add(tabItem);
                parent.SelectedItem = tabItem;
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "تعذّر فتح تفاصيل السند.\n" + ex.Message,
                    "تفاصيل سند الصرف",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Same opening flow as the double-click handler, but it asks the user to pick a row first,
        /// and it returns silently when no ancestor TabControl is found.
        /// </summary>
        private void ViewDetailsButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var dg = this.ExpenseGrid;
                var row = dg?.SelectedItem as ExpenseVouchersListViewModel.ExpenseVoucherRow;
                if (row == null || row.Id <= 0)
                {
                    MessageBox.Show(
                        "يرجى اختيار سند أولاً من الجدول.",
                        "تفاصيل سند الصرف",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                var parent = FindParent<TabControl>(this);
                if (parent == null)
                    return;

                // تفادي فتح نفس التبويب أكثر من مرة
                foreach (TabItem item in parent.Items.OfType<TabItem>())
                {
                    if (item.Tag is int id && id == row.Id)
                    {
                        parent.SelectedItem = item;
                        return;
                    }
                }

                var detailsTab = new ExpenseVoucherDetailsTab();
                detailsTab.LoadDetails(row.Id);

                var tabItem = new TabItem
                {
                    Content = detailsTab,
                    Tag = row.Id
                };

                tabItem.Header = CreateClosableHeader(
                    $"تفاصيل سند صرف {row.VoucherNumber}",
                    parent,
                    tabItem);

                parent.Items.Add(tabItem);
                parent.SelectedItem = tabItem;
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "تعذّر فتح تفاصيل السند.\n" + ex.Message,
                    "تفاصيل سند الصرف",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// An async void handler: catching here keeps an export failure from escaping to the
        /// dispatcher and reports it in a message box instead.
        /// </summary>
        private async void ExportButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await ExportAsync(ExportKind.Excel);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "تعذّر تنفيذ التصدير.\n" + ex.Message,
                    "تصدير إلى Excel",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
        // تصدير PDF من زر "تصدير PDF"
        private async void ExportPdfButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await ExportAsync(ExportKind.Pdf);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "تعذّر تنفيذ التصدير.\n" + ex.Message,
                    "تصدير إلى PDF",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The finance view model is looked up on the nearest ancestor TabControl first, then on
        /// the window. A null result means export is refused as if permission were missing.
        /// </summary>
        private FinanceTabViewModel? ResolveFinanceVm()
        {
            var parent = FindParent<TabControl>(this);
            var vm = parent?.DataContext as FinanceTabViewModel;
            if (vm != null) return vm;

            // fallback
            var win = Window.GetWindow(this);
            return win?.DataContext as FinanceTabViewModel;
        }

        private static TParent? FindParent<TParent>(DependencyObject start)
            where TParent : DependencyObject
        {
            // Starts at the parent, so start itself never matches. Returns null when the root is
            // reached without a match.
            DependencyObject? current = VisualTreeHelper.GetParent(start);
            while (current != null && current is not TParent)
                current = VisualTreeHelper.GetParent(current);

            return current as TParent;
        }

        /// <summary>
        /// The header holds the title text and a small close button. The button's handler captures
        /// parent and tab, so each header closes only its own tab.
        /// </summary>
        private static object CreateClosableHeader(string title, TabControl parent, TabItem tab)
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };

            var text = new TextBlock
            {
                Text = title,
                Margin = new Thickness(0, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center
            };

            var closeButton = new Button
            {
                Content = "✕",
                Width = 18,
                Height = 18,
                Padding = new Thickness(0),
                Cursor = Cursors.Hand
            };

            closeButton.Click += (_, __) =>
            {
                // The Contains check makes a repeated click after removal do nothing. When other
                // tabs remain, the first tab is selected, not the one next to the closed tab.
                if (parent.Items.Contains(tab))
                {
                    parent.Items.Remove(tab);
                    if (parent.Items.Count > 0)
                    {
                        parent.SelectedIndex = 0;
                    }
                }
            };

            panel.Children.Add(text);
            panel.Children.Add(closeButton);

            return panel;
        }

        private static string GetDialogTitle(ExportKind exportKind)
        {
            return exportKind == ExportKind.Excel ? "تصدير إلى Excel" : "تصدير إلى PDF";
        }

        private static Microsoft.Win32.SaveFileDialog BuildSaveDialog(ExportKind exportKind)
        {
            // Uses local time in yyyyMMdd_HHmmss form, eight digits, an underscore, then six
            // digits, so a file name like ExpenseVouchers_<stamp>.xlsx changes every second.
            var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            var isExcel = exportKind == ExportKind.Excel;

            return new Microsoft.Win32.SaveFileDialog
            {
                Title = isExcel ? "حفظ ملف Excel" : "حفظ ملف PDF",
                Filter = isExcel
                    ? "Excel Workbook (*.xlsx)|*.xlsx"
                    : "PDF Document (*.pdf)|*.pdf",
                DefaultExt = isExcel ? ".xlsx" : ".pdf",
                AddExtension = true,
                OverwritePrompt = true,
                FileName = isExcel
                    ? $"ExpenseVouchers_{stamp}.xlsx"
                    : $"ExpenseVouchers_{stamp}.pdf"
            };
        }

        private async Task ExportAsync(ExportKind exportKind)
        {
            var financeVm = ResolveFinanceVm();
            // The permission check runs before any data is gathered or any dialog is shown.
            if (financeVm == null || !financeVm.CanExportFinance)
            {
                MessageBox.Show(
                    "لا تملك صلاحية تصدير بيانات المالية.",
                    GetDialogTitle(exportKind),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // May be null; the code then skips the busy flag but still exports.
            var vm = DataContext as ExpenseVouchersListViewModel;

            // Reads the grid's Items, so the export follows the rows the grid currently shows.
            // Amounts are made positive, so -250 is exported as 250, and null notes become empty
            // strings.
            var rows = ExpenseGrid?.Items
                .OfType<ExpenseVouchersListViewModel.ExpenseVoucherRow>()
                .Select(r => new ExpenseVoucherExportRow
                {
                    StatusText = r.IsPosted ? "مُرحّل" : "غير مُرحّل",
                    VoucherNumber = r.VoucherNumber,
                    BeneficiaryName = r.SupplierName,
                    ReferenceNumber = r.ContractNumber,
                    Amount = Math.Abs(r.Amount),
                    PaymentMethod = r.Method,
                    VoucherDate = r.Date,
                    Notes = r.Notes ?? string.Empty
                })
                .ToList();

            // rows is null when the grid is missing, and then it is treated the same as having no
            // rows.
            if (rows == null || rows.Count == 0)
            {
                MessageBox.Show(
                    "لا توجد بيانات لتصديرها.",
                    GetDialogTitle(exportKind),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            var dlg = BuildSaveDialog(exportKind);
            // A cancelled dialog or an empty file name ends the export silently.
            if (dlg.ShowDialog() != true || string.IsNullOrWhiteSpace(dlg.FileName))
                return;

            var exportedBy = ResolveExportedByDisplayName();

            try
            {
                // IsBusy is set only around the helper call, and the finally block clears it even
                // when the helper throws; that exception then reaches the click handler's message
                // box.
                if (vm != null)
                    vm.IsBusy = true;

                var outFile = exportKind == ExportKind.Excel
                    ? await ExpenseVoucherExportHelper.ExportExcelAsync(rows, dlg.FileName, exportedBy, null)
                    : await ExpenseVoucherExportHelper.ExportPdfAsync(rows, dlg.FileName, exportedBy, null);

                // Opens the written file with its default application through the shell. The path
                // comes from the helper's return value, not from the dialog.
                Process.Start(new ProcessStartInfo(outFile) { UseShellExecute = true });

                MessageBox.Show(
                    $"تم إنشاء ملف {(exportKind == ExportKind.Excel ? "Excel" : "PDF")} بنجاح.\n{outFile}",
                    GetDialogTitle(exportKind),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            finally
            {
                if (vm != null)
                    vm.IsBusy = false;
            }
        }

        /// <summary>
        /// Takes the signed-in user's FullName, then their Username, and falls back to the
        /// operating-system account name when there is no user or both are blank.
        /// </summary>
        private static string ResolveExportedByDisplayName()
        {
            var currentUser = Services.AuthService.GetCurrentUser();
            if (currentUser == null)
                return Environment.UserName;

            if (!string.IsNullOrWhiteSpace(currentUser.FullName))
                return currentUser.FullName;

            if (!string.IsNullOrWhiteSpace(currentUser.Username))
                return currentUser.Username;

            return Environment.UserName;
        }
    }
}
