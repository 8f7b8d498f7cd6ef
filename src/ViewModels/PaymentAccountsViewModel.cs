/*
 * Backs a WPF screen for maintaining payment and collection accounts and viewing one account's
 * statement. Choosing an account in Accounts copies its fields into the editable form properties
 * and starts a statement rebuild for the StatementFrom to StatementTo range. Saving sends the form
 * to PaymentAccountsService, then reloads the list and reselects the saved row. Every command is
 * gated by the IsBusy flag and by CanManage, a permission computed once in the constructor.
 * Exports ask the service for a fresh statement, let the user pick a file, and pass it to the
 * export helper with the current user's display name.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using IxreNor.Common;
using IxreNor.Entities;
using IxreNor.Helpers.Export;
using IxreNor.Infrastructure.Auth;
using IxreNor.Services;

namespace IxreNor.ViewModels
{
    public sealed class PaymentAccountsViewModel : BaseViewModel
    {
        /// <summary>
        /// One service instance per view model; every load, save and statement call in this class
        /// goes through it.
        /// </summary>
        private readonly PaymentAccountsService _service = new();

        public ObservableCollection<PaymentAccountsService.PaymentAccountDto> Accounts { get; } = new();
        public ObservableCollection<PaymentAccountsService.PaymentAccountStatementLine> StatementLines { get; } = new();
        /// <summary>
        /// Copied once from the service's static option list when the view model is created, so
        /// later changes to that list are not picked up here.
        /// </summary>
        public ObservableCollection<PaymentAccountsService.PaymentAccountTypeOption> TypeOptions { get; } =
            new(PaymentAccountsService.TypeOptions);

        private PaymentAccountsService.PaymentAccountDto? _selectedAccount;
        private int _statementRequestVersion;

        public ICommand LoadCommand { get; }
        public ICommand NewCommand { get; }
        public ICommand SaveCommand { get; }
        public ICommand RefreshStatementCommand { get; }
        public ICommand ExportStatementExcelCommand { get; }
        public ICommand ExportStatementPdfCommand { get; }

        public bool CanManage { get; }

        /// <summary>
        /// Selection drives the form. A changed value refills the editing fields, or clears them
        /// for null. It also starts a statement rebuild that is not awaited, since a property
        /// setter cannot await; RefreshStatementAsync catches its own errors.
        /// </summary>
        public PaymentAccountsService.PaymentAccountDto? SelectedAccount
        {
            get => _selectedAccount;
            set
            {
                if (SetProperty(ref _selectedAccount, value))
                {
                    LoadFromSelectedAccount();
                    _ = RefreshStatementAsync();
                }
            }
        }

        /// <summary>
        /// Zero means the form creates a new account; any positive value is the Id of the account
        /// being edited and is sent as the request Id on save.
        /// </summary>
        private int _editingId;
        public int EditingId
        {
            get => _editingId;
            set
            {
                // The three captions below derive from EditingId, so they are re-raised whenever
                // it changes.
                if (SetProperty(ref _editingId, value))
                {
                    OnPropertyChanged(nameof(AccountFormTitle));
                    OnPropertyChanged(nameof(SaveButtonText));
                    OnPropertyChanged(nameof(EditModeDescription));
                }
            }
        }

        public string AccountFormTitle => EditingId > 0 ? "تعديل حساب/وسيلة" : "إضافة حساب/وسيلة";
        public string SaveButtonText => EditingId > 0 ? "حفظ التعديل" : "حفظ كوسيلة جديدة";
        public string EditModeDescription => EditingId > 0 ? $"يتم الآن تعديل: {Name}" : "أنت الآن في وضع إضافة وسيلة جديدة.";

        private string _name = string.Empty;
        public string Name
        {
            get => _name;
            set
            {
                // EditModeDescription embeds Name, so typing a new name updates the edit-mode
                // caption too.
                if (SetProperty(ref _name, value))
                    OnPropertyChanged(nameof(EditModeDescription));
            }
        }

        private PaymentAccountType _selectedType;
        public PaymentAccountType SelectedType { get => _selectedType; set => SetProperty(ref _selectedType, value); }

        private string? _bankName;
        public string? BankName { get => _bankName; set => SetProperty(ref _bankName, value); }

        private string? _accountNumber;
        public string? AccountNumber { get => _accountNumber; set => SetProperty(ref _accountNumber, value); }

        private string? _iban;
        public string? Iban { get => _iban; set => SetProperty(ref _iban, value); }

        private decimal _openingBalance;
        public decimal OpeningBalance { get => _openingBalance; set => SetProperty(ref _openingBalance, value); }

        /// <summary>
        /// Nullable to suit a date picker; SaveAsync substitutes today when it is left empty.
        /// </summary>
        private DateTime? _openingBalanceDate = DateTime.Today;
        public DateTime? OpeningBalanceDate { get => _openingBalanceDate; set => SetProperty(ref _openingBalanceDate, value); }

        private bool _isActive = true;
        public bool IsActive { get => _isActive; set => SetProperty(ref _isActive, value); }

        private bool _isDefault;
        public bool IsDefault { get => _isDefault; set => SetProperty(ref _isDefault, value); }

        private int _sortOrder;
        public int SortOrder { get => _sortOrder; set => SetProperty(ref _sortOrder, value); }

        private string? _notes;
        public string? Notes { get => _notes; set => SetProperty(ref _notes, value); }

        /// <summary>
        /// The default statement range covers the last month up to today; both ends are passed to
        /// the service as they are, including null.
        /// </summary>
        private DateTime? _statementFrom = DateTime.Today.AddMonths(-1);
        public DateTime? StatementFrom { get => _statementFrom; set => SetProperty(ref _statementFrom, value); }

        private DateTime? _statementTo = DateTime.Today;
        public DateTime? StatementTo { get => _statementTo; set => SetProperty(ref _statementTo, value); }

        private decimal _statementOpeningBalance;
        public decimal StatementOpeningBalance { get => _statementOpeningBalance; set => SetProperty(ref _statementOpeningBalance, value); }

        private decimal _statementTotalIn;
        public decimal StatementTotalIn { get => _statementTotalIn; set => SetProperty(ref _statementTotalIn, value); }

        private decimal _statementTotalOut;
        public decimal StatementTotalOut { get => _statementTotalOut; set => SetProperty(ref _statementTotalOut, value); }

        private decimal _statementClosingBalance;
        public decimal StatementClosingBalance { get => _statementClosingBalance; set => SetProperty(ref _statementClosingBalance, value); }

        /// <summary>
        /// A single flag shared by all operations: each sets it on entry and clears it in its
        /// finally block, and the commands read it in their CanExecute checks.
        /// </summary>
        private bool _isBusy;
        public bool IsBusy { get => _isBusy; set => SetProperty(ref _isBusy, value); }

        public PaymentAccountsViewModel()
        {
            // Permission is read only here, so a later change of the logged-in user is not
            // reflected until a new view model is created.
            CanManage = EvaluateCanManage(AuthService.GetCurrentUser());

            LoadCommand = new RelayCommand(
                async _ => await LoadAsync(),
                _ => CanManage && !IsBusy);

            NewCommand = new RelayCommand(
                _ => StartNewAccount(),
                _ => CanManage && !IsBusy);

            SaveCommand = new RelayCommand(
                async _ => await SaveAsync(),
                _ => CanManage && !IsBusy);

            RefreshStatementCommand = new RelayCommand(
                async _ => await RefreshStatementAsync(),
                _ => CanManage && !IsBusy);

            // Exports also need a selected account, because the statement is built for
            // SelectedAccount.Id.
            ExportStatementExcelCommand = new RelayCommand(
                async _ => await ExportStatementExcelAsync(),
                _ => CanManage && !IsBusy && SelectedAccount != null);

            ExportStatementPdfCommand = new RelayCommand(
                async _ => await ExportStatementPdfAsync(),
                _ => CanManage && !IsBusy && SelectedAccount != null);

            // ClearForm sets the defaults before the first load. LoadAsync is started without
            // awaiting because a constructor cannot await, and it handles its own errors.
            ClearForm();
            _ = LoadAsync();
        }

        /// <summary>
        /// Refills Accounts from the service, then picks a selection in this order: the requested
        /// selectId, the Id of the current selection, or the first row. If the target Id is no
        /// longer in the list, FirstOrDefault gives null, which clears the form and statement
        /// through the SelectedAccount setter.
        /// </summary>
        private async System.Threading.Tasks.Task LoadAsync(int? selectId = null)
        {
            if (!CanManage)
                return;

            try
            {
                IsBusy = true;
                // ConfigureAwait(true) resumes on the UI thread, which the ObservableCollection
                // updates and message boxes below need.
                var rows = await _service.GetAllAsync().ConfigureAwait(true);

                Accounts.Clear();
                foreach (var row in rows)
                    Accounts.Add(row);

                var targetId = selectId ?? SelectedAccount?.Id;
                SelectedAccount = targetId.HasValue
                    ? Accounts.FirstOrDefault(x => x.Id == targetId.Value)
                    : Accounts.FirstOrDefault();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "تعذر تحميل الحسابات ووسائل التحصيل.\n" + ex.Message,
                    "الحسابات ووسائل التحصيل",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            finally
            {
                IsBusy = false;
            }
        }

        private async System.Threading.Tasks.Task SaveAsync()
        {
            try
            {
                if (!CanManage)
                    return;

                IsBusy = true;
                // Captured before the save because the reload below selects the saved row and sets
                // EditingId to its Id. Without this, a new account would afterwards look like an
                // edit. Example: EditingId is 0 and the service returns Id 12; LoadAsync(12)
                // selects row 12 and EditingId becomes 12, yet the "saved" message, not the
                // "updated" one, is still shown.
                var isEdit = EditingId > 0;

                // The request carries every form field; an empty opening date is sent as today.
                var saved = await _service.SaveAsync(new PaymentAccountsService.SavePaymentAccountRequest
                {
                    Id = EditingId,
                    Name = Name,
                    Type = SelectedType,
                    BankName = BankName,
                    AccountNumber = AccountNumber,
                    Iban = Iban,
                    OpeningBalance = OpeningBalance,
                    OpeningBalanceDate = OpeningBalanceDate ?? DateTime.Today,
                    IsActive = IsActive,
                    IsDefault = IsDefault,
                    SortOrder = SortOrder,
                    Notes = Notes
                }).ConfigureAwait(true);

                // Reloading by the returned Id keeps the just-saved row selected. When the setter
                // reports a change, this also refreshes the form from the stored values and
                // rebuilds that row's statement.
                await LoadAsync(saved.Id).ConfigureAwait(true);

                MessageBox.Show(
                    isEdit ? "تم تحديث الحساب/الوسيلة." : "تم حفظ الحساب/الوسيلة.",
                    "الحسابات ووسائل التحصيل",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (System.ComponentModel.DataAnnotations.ValidationException ex)
            {
                // Validation failures from the service show only their own message as a warning;
                // any other exception falls through to the general error below.
                MessageBox.Show(
                    ex.Message,
                    "تحقق",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "تعذر حفظ الحساب/الوسيلة.\n" + ex.Message,
                    "خطأ",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                IsBusy = false;
            }
        }

        private async System.Threading.Tasks.Task RefreshStatementAsync()
        {
            var requestVersion = ++_statementRequestVersion;
            // With no permission or no selection, the totals and lines are zeroed rather than left
            // showing the previous account.
            if (!CanManage || SelectedAccount == null)
            {
                ClearStatement();
                return;
            }

            try
            {
                IsBusy = true;
                var statement = await _service.BuildStatementAsync(
                    SelectedAccount.Id,
                    StatementFrom,
                    StatementTo).ConfigureAwait(true);

                if (requestVersion != _statementRequestVersion)
                    return;

                // The totals come straight from the service's statement; this class does not
                // recompute them from the lines.
                StatementOpeningBalance = statement.OpeningBalance;
                StatementTotalIn = statement.TotalIn;
                StatementTotalOut = statement.TotalOut;
                StatementClosingBalance = statement.ClosingBalance;

                StatementLines.Clear();
                foreach (var line in statement.Lines)
                    StatementLines.Add(line);
            }
            catch (Exception ex)
            {
                if (requestVersion != _statementRequestVersion)
                    return;

                // Cleared before the message so a failed rebuild leaves no previous account's
                // figures on screen.
                ClearStatement();
                MessageBox.Show(
                    "تعذر تحميل كشف الحساب.\n" + ex.Message,
                    "كشف وسائل الدفع",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Copies the selected row into the form fields one by one. The form edits these copies,
        /// not the row in Accounts, until SaveAsync sends them back.
        /// </summary>
        private void LoadFromSelectedAccount()
        {
            var row = SelectedAccount;
            if (row == null)
            {
                ClearForm();
                return;
            }

            // EditingId is set before Name, and the Name setter re-raises EditModeDescription, so
            // the caption ends with the new account's name.
            EditingId = row.Id;
            Name = row.Name;
            SelectedType = row.Type;
            BankName = row.BankName;
            AccountNumber = row.AccountNumber;
            Iban = row.Iban;
            OpeningBalance = row.OpeningBalance;
            OpeningBalanceDate = row.OpeningBalanceDate;
            IsActive = row.IsActive;
            IsDefault = row.IsDefault;
            SortOrder = row.SortOrder;
            Notes = row.Notes;
        }

        /// <summary>
        /// Defaults for a new account: Cash type, zero opening balance dated today, active, not
        /// default, and sort order 0.
        /// </summary>
        private void ClearForm()
        {
            EditingId = 0;
            Name = string.Empty;
            SelectedType = PaymentAccountType.Cash;
            BankName = null;
            AccountNumber = null;
            Iban = null;
            OpeningBalance = 0;
            OpeningBalanceDate = DateTime.Today;
            IsActive = true;
            IsDefault = false;
            SortOrder = 0;
            Notes = null;
        }

        private void StartNewAccount()
        {
            // Setting the selection to null clears the form and statement through the setter.
            // ClearForm is also called directly so the form resets even when the setter reports no
            // change, as when nothing was selected.
            SelectedAccount = null;
            ClearForm();
        }

        private void ClearStatement()
        {
            StatementOpeningBalance = 0;
            StatementTotalIn = 0;
            StatementTotalOut = 0;
            StatementClosingBalance = 0;
            StatementLines.Clear();
        }

        /// <summary>
        /// A null user means no access. The admin, system or edit-all flags grant access outright;
        /// otherwise one of the listed accountant role names is required, as compared by HasRole.
        /// </summary>
        private static bool EvaluateCanManage(AuthContext? auth)
        {
            if (auth == null)
                return false;

            if (auth.IsAdmin || auth.IsSystem || auth.CanEditAll)
                return true;

            return auth.HasRole("Finance.Accountant")
                || auth.HasRole("accountant")
                || auth.HasRole("Accountant")
                || auth.HasRole("Finance.Accountant");
        }

        /// <summary>
        /// Builds a fresh statement from the service for the current range instead of reusing
        /// StatementLines, so an export reflects the stored data at export time. It returns null
        /// after warning the user when nothing is selected. Service exceptions propagate to the
        /// calling export method's catch.
        /// </summary>
        private async System.Threading.Tasks.Task<PaymentAccountsService.PaymentAccountStatement?> LoadStatementForExportAsync()
        {
            if (SelectedAccount == null)
            {
                MessageBox.Show("اختر حسابًا أو وسيلة تحصيل أولاً.", "كشف الحساب", MessageBoxButton.OK, MessageBoxImage.Warning);
                return null;
            }

            return await _service.BuildStatementAsync(
                SelectedAccount.Id,
                StatementFrom,
                StatementTo).ConfigureAwait(true);
        }

        private async System.Threading.Tasks.Task ExportStatementExcelAsync()
        {
            try
            {
                // IsBusy is raised before the file dialog opens, so the CanExecute checks report
                // false while it is shown. Every early return still clears it in finally.
                IsBusy = true;

                var statement = await LoadStatementForExportAsync().ConfigureAwait(true);
                if (statement == null)
                    return;

                var dialog = new SaveFileDialog
                {
                    Title = "تصدير كشف الحساب Excel",
                    Filter = "Excel files (*.xlsx)|*.xlsx",
                    DefaultExt = ".xlsx",
                    AddExtension = true,
                    OverwritePrompt = true,
                    FileName = BuildExportFileName(statement.Account.Name, ".xlsx")
                };

                // ShowDialog returns bool?, so anything but true, including a cancelled dialog,
                // ends the export without writing a file.
                if (dialog.ShowDialog(System.Windows.Application.Current?.MainWindow) != true)
                    return;

                // Resolved on each export, so the file records whoever is logged in at that
                // moment.
                var exportedBy = ResolveExportedByDisplayName();

                await PaymentAccountStatementExportHelper.ExportExcelAsync(
                    statement,
                    dialog.FileName,
                    exportedBy).ConfigureAwait(true);

                MessageBox.Show(
                    "تم تصدير كشف الحساب Excel.\n" + dialog.FileName,
                    "تصدير",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "تعذر تصدير كشف الحساب Excel.\n" + ex.Message,
                    "تصدير",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                IsBusy = false;
            }
        }

        private async System.Threading.Tasks.Task ExportStatementPdfAsync()
        {
            try
            {
                IsBusy = true;

                // Same flow as the Excel export; only the dialog filter, the extension and the
                // helper call differ.
                var statement = await LoadStatementForExportAsync().ConfigureAwait(true);
                if (statement == null)
                    return;

                var dialog = new SaveFileDialog
                {
                    Title = "تصدير كشف الحساب PDF",
                    Filter = "PDF files (*.pdf)|*.pdf",
                    DefaultExt = ".pdf",
                    AddExtension = true,
                    OverwritePrompt = true,
                    FileName = BuildExportFileName(statement.Account.Name, ".pdf")
                };

                if (dialog.ShowDialog(System.Windows.Application.Current?.MainWindow) != true)
                    return;

                var exportedBy = ResolveExportedByDisplayName();

                await PaymentAccountStatementExportHelper.ExportPdfAsync(
                    statement,
                    dialog.FileName,
                    exportedBy).ConfigureAwait(true);

                MessageBox.Show(
                    "تم تصدير كشف الحساب PDF.\n" + dialog.FileName,
                    "تصدير",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "تعذر تصدير كشف الحساب PDF.\n" + ex.Message,
                    "تصدير",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Replaces every character listed by Path.GetInvalidFileNameChars with an underscore and
        /// appends a local timestamp. Example: account "Cash: Main" with ".pdf" gives
        /// PaymentAccountStatement_Cash_ Main_, then the yyyyMMdd_HHmmss stamp, then .pdf. A null
        /// name falls back to "Account".
        /// </summary>
        private static string BuildExportFileName(string accountName, string extension)
        {
            var safeName = string.Concat((accountName ?? "Account").Select(ch =>
                Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch));

            return $"PaymentAccountStatement_{safeName}_{DateTime.Now:yyyyMMdd_HHmmss}{extension}";
        }

        /// <summary>
        /// Picks the name written into exports by falling back in turn. It uses the user's full
        /// name, then the username when the full name is blank, then the operating-system account
        /// name when there is no logged-in user or both are blank.
        /// </summary>
        private static string ResolveExportedByDisplayName()
        {
            var auth = AuthService.GetCurrentUser();
            if (auth == null)
                return Environment.UserName;

            if (!string.IsNullOrWhiteSpace(auth.FullName))
                return auth.FullName;

            if (!string.IsNullOrWhiteSpace(auth.Username))
                return auth.Username;

            return Environment.UserName;
        }
    }
}
