/*
 * Backs a paged, filterable customer list and exports the rows currently on screen. The filter
 * pickers are bound as untyped objects, and their setters pull ISO codes and lawyer ids out of
 * them by reflection. ExecuteSearchAsync turns those values and the text query into one filter and
 * asks the customers service for one page at a time. Permission comes from a task started in the
 * constructor, and every search awaits that task before reading its result. Overlapping searches
 * are told apart by a counter and the current cancellation source, so only the newest one may fill
 * Items, update the pager or clear IsBusy.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using IxreNor.Common;
using IxreNor.Contracts;
using IxreNor.Contracts.Services;
using IxreNor.Infrastructure.Auth;
using IxreNor.Services;
using ClosedXML.Excel;

namespace IxreNor.ViewModels
{
    /// <summary>
    /// Flat row shown in the grid and written by both exporters; it is filled only in
    /// ExecuteSearchAsync, where some fields are copied from the same source value.
    /// </summary>
    public sealed class CustomerRowVm
    {
        public int Id { get; set; }
        public string? CustomerNumber { get; set; }
        public string? FullName { get; set; }
        public string? Phone { get; set; }
        public string? Email { get; set; }
        public string? CustomerTypeName { get; set; }
        public string? NationalityName { get; set; }
        public string? CountryName { get; set; }
        public string? LawyerName { get; set; }
        public string? PrimaryLawyerName { get; set; }
        public string? CoLawyersNames { get; set; }
        public DateTime? CreatedAt { get; set; }
        public DateTime RegisterDate { get; set; }

        /// <summary>
        /// Invariant culture keeps this as Gregorian yyyy-MM-dd with Latin digits whatever the UI
        /// culture is; a default RegisterDate would show as 0001-01-01, which is why the exporters
        /// test for default first.
        /// </summary>
        public string RegisterDateDisplay =>
            RegisterDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        public bool IsActive { get; set; }

        public string CountryNameAr { get; set; } = string.Empty;

        public string Code => CustomerNumber ?? string.Empty;
        public string Name => FullName ?? string.Empty;
    }

    public sealed class CustomersListViewModel : INotifyPropertyChanged
    {
        private readonly ICustomersService _customersService;
        private readonly ILookupService _lookupService;

        /// <summary>
        /// Filled by InitializeAuthAsync; null means no user could be resolved, which leaves
        /// _canViewCustomers false.
        /// </summary>
        private AuthContext? _authCtx;
        /// <summary>
        /// Stays false until InitializeAuthAsync finishes, so anything that reads it earlier treats
        /// the user as unable to view customers.
        /// </summary>
        private bool _canViewCustomers;

        private bool _isBusy;
        private string? _query;

        private object? _selectedCustomerType;
        private object? _selectedCountry;
        private object? _selectedNationality;
        private object? _selectedLawyer;

        /// <summary>
        /// Codes and ids derived by the picker setters; ExecuteSearchAsync sends these rather than
        /// the picked objects, except the customer type, which is read from its object at search
        /// time.
        /// </summary>
        private string? _countryIso2;
        private string? _nationalityIso2;
        private int? _primaryLawyerId;
        private int? _associateLawyerId;

        private object? _selectedPrimaryLawyer;
        private object? _selectedAssociateLawyer;

        private CustomerRowVm? _selectedCustomer;

        /// <summary>
        /// Zero-based page number; the rows shown run from _pageIndex*_pageSize+1 to the smaller of
        /// (_pageIndex+1)*_pageSize and _totalCount.
        /// </summary>
        private int _pageSize = 25;
        private int _pageIndex = 0;
        private int _totalCount = 0;
        private string _pagerText = string.Empty;

        /// <summary>
        /// Incremented once for each search that gets past the permission check; a search whose
        /// captured value no longer matches has been superseded and must not touch Items.
        /// </summary>
        private int _searchToken = 0;
        /// <summary>
        /// Source of the newest running search, or null once that search finishes; it is replaced
        /// and cancelled when a newer search starts.
        /// </summary>
        private CancellationTokenSource? _cts;

        /// <summary>
        /// Kept so ExecuteSearchAsync can await permission resolution before deciding whether to
        /// query.
        /// </summary>
        private Task? _authInitTask;
        private Task? _lookupsInitTask;

        public bool CanViewCustomers => _canViewCustomers;

        public bool IsBusy
        {
            get => _isBusy;
            private set
            {
                // Raising only on a real change avoids needless re-queries; RefreshCommands lets
                // buttons follow the busy state.
                if (_isBusy == value) return;
                _isBusy = value;
                OnPropertyChanged();
                RefreshCommands();
            }
        }

        public string? Query
        {
            get => _query;
            set { _query = value; OnPropertyChanged(); }
        }

        public object? SelectedCustomerType
        {
            get => _selectedCustomerType;
            set { _selectedCustomerType = value; OnPropertyChanged(); }
        }

        public object? SelectedCountry
        {
            get => _selectedCountry;
            set
            {
                _selectedCountry = value;
                OnPropertyChanged();
                // Property lookup by name is case-sensitive, so both Iso2 and ISO2 are tried, then
                // Code and Value; the first non-null wins, and a null or unknown item yields null,
                // which removes the country filter.
                CountryIso2 = TryGetStringProperty(value, "Iso2")
                              ?? TryGetStringProperty(value, "ISO2")
                              ?? TryGetStringProperty(value, "Code")
                              ?? TryGetStringProperty(value, "Value");
            }
        }

        public object? SelectedNationality
        {
            get => _selectedNationality;
            set
            {
                _selectedNationality = value;
                OnPropertyChanged();
                NationalityIso2 = TryGetStringProperty(value, "Iso2")
                                  ?? TryGetStringProperty(value, "ISO2")
                                  ?? TryGetStringProperty(value, "Code")
                                  ?? TryGetStringProperty(value, "Value");
            }
        }

        public object? SelectedLawyer
        {
            get => _selectedLawyer;
            set
            {
                _selectedLawyer = value;
                OnPropertyChanged();
                // Writes the same PrimaryLawyerId as SelectedPrimaryLawyer, so whichever of the
                // two pickers was set last decides the filter; Id is preferred over UserId.
                PrimaryLawyerId = TryGetIntProperty(value, "Id") ?? TryGetIntProperty(value, "UserId");
            }
        }

        public string? CountryIso2 { get => _countryIso2; set { _countryIso2 = value; OnPropertyChanged(); } }
        public string? NationalityIso2 { get => _nationalityIso2; set { _nationalityIso2 = value; OnPropertyChanged(); } }

        public int? PrimaryLawyerId { get => _primaryLawyerId; set { _primaryLawyerId = value; OnPropertyChanged(); } }
        public int? AssociateLawyerId { get => _associateLawyerId; set { _associateLawyerId = value; OnPropertyChanged(); } }

        public object? SelectedPrimaryLawyer
        {
            get => _selectedPrimaryLawyer;
            set
            {
                _selectedPrimaryLawyer = value;
                OnPropertyChanged();
                PrimaryLawyerId = TryGetIntProperty(value, "Id") ?? TryGetIntProperty(value, "UserId");
            }
        }

        public object? SelectedAssociateLawyer
        {
            get => _selectedAssociateLawyer;
            set
            {
                _selectedAssociateLawyer = value;
                OnPropertyChanged();
                AssociateLawyerId = TryGetIntProperty(value, "Id") ?? TryGetIntProperty(value, "UserId");
            }
        }

        public CustomerRowVm? SelectedCustomer
        {
            get => _selectedCustomer;
            set
            {
                _selectedCustomer = value;
                OnPropertyChanged();
            }
        }

        public int PageSize
        {
            get => _pageSize;
            set
            {
                // Zero or negative sizes are ignored so the paging arithmetic never works with an
                // empty page; a valid change returns to the first page but runs no search, so
                // Items keep the old page until the next search.
                if (value <= 0) return;
                _pageSize = value;
                OnPropertyChanged();
                _pageIndex = 0;
                UpdatePagerText();
            }
        }

        public string PagerText
        {
            get => _pagerText;
            private set
            {
                _pagerText = value;
                OnPropertyChanged();
            }
        }

        private void UpdatePagerText()
        {
            // Example: _pageIndex 2, _pageSize 25 and _totalCount 60 give start 51 and end min(75,
            // 60) = 60; with no results both are 0.
            var start = _totalCount == 0 ? 0 : (_pageIndex * _pageSize) + 1;
            var end = Math.Min((_pageIndex + 1) * _pageSize, _totalCount);
            PagerText = $"إظهار {start}-{end} من {_totalCount}";
            // Page position and total feed the CanExecute of the paging commands, so those
            // commands are re-queried whenever the text changes.
            RefreshCommands();
        }

        // Commands
        public ICommand SearchCommand { get; }
        public ICommand ClearFiltersCommand { get; }
        public ICommand RefreshCommand { get; }
        public ICommand ExportCommand { get; }
        public ICommand PrevPageCommand { get; }
        public ICommand NextPageCommand { get; }

        // Collections
        public ObservableCollection<object> CustomerTypes { get; } = new ObservableCollection<object>();
        public ObservableCollection<object> Countries { get; } = new ObservableCollection<object>();
        public ObservableCollection<object> Nationalities { get; } = new ObservableCollection<object>();
        public ObservableCollection<object> Lawyers { get; } = new ObservableCollection<object>();

        public ObservableCollection<CustomerRowVm> Items { get; } = new ObservableCollection<CustomerRowVm>();

        /// <summary>
        /// Sets up the commands and starts permission resolution without awaiting it; the services
        /// stay null here, so a view model built only this way never searches or loads lookups.
        /// </summary>
        public CustomersListViewModel()
        {
            SearchCommand = new RelayCommand(p => _ = ExecuteSearchAsync(resetPage: true), _ => true);
            ClearFiltersCommand = new RelayCommand(_ => ExecuteClear(), _ => true);
            RefreshCommand = new RelayCommand(p => _ = ExecuteSearchAsync(resetPage: false), _ => true);
            // Export is enabled only with view permission and at least one loaded row.
            ExportCommand = new RelayCommand(_ => ExecuteExport(), _ => _canViewCustomers && Items.Count > 0);
            PrevPageCommand = new RelayCommand(_ => GoPrevPage(), _ => _pageIndex > 0);
            // Example: on the first page with 25 rows per page and 60 results, (0+1)*25 = 25 < 60,
            // so Next stays enabled; on index 2, 75 is not below 60.
            NextPageCommand = new RelayCommand(_ => GoNextPage(), _ => ((_pageIndex + 1) * _pageSize) < _totalCount);

            // Items is still empty here, so the pager starts at 0-0 of 0.
            _totalCount = Items.Count;
            UpdatePagerText();

            _authInitTask = InitializeAuthAsync();
        }

        /// <summary>
        /// Chains to the parameterless constructor first, so auth resolution is already running
        /// when the lookups start.
        /// </summary>
        public CustomersListViewModel(ICustomersService customersService, ILookupService lookupService) : this()
        {
            _customersService = customersService;
            _lookupService = lookupService;
            _lookupsInitTask = LoadLookupsAsync();
        }

        /// <summary>
        /// Uses the cached current user when there is one, otherwise builds a context from the
        /// current user id; an id of zero or less, or any exception, ends with no context.
        /// </summary>
        private async Task InitializeAuthAsync()
        {
            try
            {
                _authCtx = AuthService.GetCurrentUser();
                if (_authCtx is null)
                {
                    var uid = AuthService.GetCurrentUserIdOrZero();
                    _authCtx = uid > 0 ? await IxreNor.Infrastructure.Auth.AuthContextExtensions.BuildAuthContextAsync(uid) : null;
                }
            }
            catch
            {
                _authCtx = null;
            }

            // System and admin users get view rights without the explicit Customers.View
            // permission.
            if (_authCtx is null)
                _canViewCustomers = false;
            else
                _canViewCustomers = _authCtx.IsSystem || _authCtx.IsAdmin || _authCtx.HasPermission("Customers.View");

            OnPropertyChanged(nameof(CanViewCustomers));
            RefreshCommands();
        }

        /// <summary>
        /// The four lookup calls run at the same time and are awaited together, so reading Result
        /// below does not block; if any of them fails, WhenAll throws, no collection is replaced,
        /// the error is reported and IsBusy is reset.
        /// </summary>
        private async Task LoadLookupsAsync()
        {
            if (_lookupService is null) return;

            try
            {
                IsBusy = true;

                var countriesTask = _lookupService.GetCountriesAsync();
                var natsTask = _lookupService.GetNationalitiesAsync();
                var typesTask = _lookupService.GetCustomerTypesAsync();
                var lawyersTask = _lookupService.GetLawyersAsync();

                await Task.WhenAll(countriesTask, natsTask, typesTask, lawyersTask);

                Countries.Clear();
                foreach (var c in countriesTask.Result)
                    Countries.Add(c);

                Nationalities.Clear();
                foreach (var n in natsTask.Result)
                    Nationalities.Add(n);

                CustomerTypes.Clear();
                foreach (var t in typesTask.Result)
                    CustomerTypes.Add(t);

                Lawyers.Clear();
                foreach (var l in lawyersTask.Result)
                    Lawyers.Add(l);

                // The auth task is not awaited here, so this reads whatever _canViewCustomers
                // holds at that moment, which is false until InitializeAuthAsync has finished.
                if (!_canViewCustomers)
                {
                    _totalCount = 0;
                    Items.Clear();
                    UpdatePagerText();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"تعذر تحميل قوائم التصفية:\n{ex.Message}",
                    "العملاء",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Runs one page query and fills Items; resetPage is true for a new search and false for
        /// refresh and paging, which keep _pageIndex.
        /// </summary>
        private async Task ExecuteSearchAsync(bool resetPage)
        {
            if (_customersService is null) return;

            try
            {
                // Errors from the auth task are swallowed because InitializeAuthAsync already
                // turns failure into no permission.
                if (_authInitTask is not null)
                    await _authInitTask;
            }
            catch { }

            // Without permission the list and pager are emptied and no query is sent.
            if (!_canViewCustomers)
            {
                _totalCount = 0;
                Items.Clear();
                UpdatePagerText();
                return;
            }

            // The new token and source are in place before the previous source is cancelled, so
            // the older search already sees itself superseded when it resumes.
            var currentCts = new CancellationTokenSource();
            int currentToken = Interlocked.Increment(ref _searchToken);

            var oldCts = _cts;
            _cts = currentCts;

            try
            {
                // The older search may already have disposed its own source in its finally block,
                // and cancelling a disposed source throws ObjectDisposedException, hence the empty
                // catch.
                oldCts?.Cancel();
            }
            catch { }

            var ct = currentCts.Token;

            try
            {
                // The page index changes before the query so that the filter and the pager agree.
                if (resetPage) _pageIndex = 0;

                IsBusy = true;

                // Blank text becomes null so the service applies no filter for it; codes are
                // trimmed and upper-cased, so " sa " becomes "SA".
                var filter = new CustomersSearchFilterDto
                {
                    Query = string.IsNullOrWhiteSpace(Query) ? null : Query.Trim(),
                    CountryIso2 = string.IsNullOrWhiteSpace(CountryIso2) ? null : CountryIso2.Trim().ToUpperInvariant(),
                    NationalityIso2 = string.IsNullOrWhiteSpace(NationalityIso2) ? null : NationalityIso2.Trim().ToUpperInvariant(),
                    CustomerTypeId = TryGetIntProperty(SelectedCustomerType, "Id"),
                    PrimaryLawyerId = PrimaryLawyerId,
                    AssociateLawyerId = AssociateLawyerId,
                    PageIndex = _pageIndex,
                    PageSize = _pageSize,
                    SortColumn = "RegistrationDate",
                    SortDirection = "desc"
                };

                // Only the concrete CustomersService receives the token; any other implementation
                // runs without cancellation, and the checks below then throw away its result if it
                // is stale.
                var result = (_customersService is Services.CustomersService svc)
                    ? await svc.SearchAsync(filter, ct)
                    : await _customersService.SearchAsync(filter);

                // Three guards: this search was cancelled, a newer search has taken the counter,
                // or a newer source has replaced this one; any of them means the result belongs to
                // an older request.
                if (ct.IsCancellationRequested) return;
                if (currentToken != _searchToken) return;
                if (_cts != currentCts) return;

                _totalCount = result.TotalCount;

                Items.Clear();
                foreach (var item in result.Items)
                {
                    // Checked again for each row so that a result which has gone stale stops
                    // filling Items as soon as that is seen.
                    if (ct.IsCancellationRequested) return;
                    if (currentToken != _searchToken) return;
                    if (_cts != currentCts) return;

                    // Country and nationality hold the ISO codes, Email is always null and
                    // IsActive always true; when a dial code exists the phone joins it to the
                    // number with a space, so "+1" and "5550100" give "+1 5550100".
                    Items.Add(new CustomerRowVm
                    {
                        Id = item.Id,
                        CustomerNumber = item.Code,
                        FullName = item.Name,
                        Phone = string.IsNullOrWhiteSpace(item.MobileDialCode) ? item.Mobile : (item.MobileDialCode + " " + item.Mobile),
                        Email = null,
                        CustomerTypeName = item.CustomerTypeName,
                        NationalityName = item.NationalityIso2,
                        CountryName = item.CountryIso2,
                        LawyerName = item.PrimaryLawyerName,
                        PrimaryLawyerName = item.PrimaryLawyerName,
                        CreatedAt = item.RegisterDate,
                        RegisterDate = item.RegisterDate,
                        IsActive = true,
                        CountryNameAr = item.CountryNameAr ?? string.Empty,
                        CoLawyersNames = item.CoLawyersNames,
                    });
                }

                UpdatePagerText();
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception ex)
            {
                if (currentToken == _searchToken)
                    MessageBox.Show($"تعذر تحميل العملاء:\n{ex.Message}",
                        "العملاء",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
            }
            finally
            {
                // Only the search that still owns _cts clears it and IsBusy, so a superseded
                // search that finishes late cannot switch off the busy state of the newer one;
                // every search disposes its own source.
                if (_cts == currentCts)
                {
                    _cts = null;
                    IsBusy = false;
                }
                try
                {
                    currentCts.Dispose();
                }
                catch { }
            }
        }

        /// <summary>
        /// Cancels any running search and resets every filter and the page, but runs no new search
        /// and does not empty Items, so the old rows stay until the next search.
        /// </summary>
        private void ExecuteClear()
        {
            try { _cts?.Cancel(); } catch { }
            Query = string.Empty;
            // Nulling the picker objects already nulls the derived codes and ids through their
            // setters; the explicit resets below repeat that.
            SelectedCustomerType = null;
            SelectedCountry = null;
            SelectedNationality = null;
            SelectedLawyer = null;

            CountryIso2 = null;
            NationalityIso2 = null;
            PrimaryLawyerId = null;
            AssociateLawyerId = null;

            SelectedPrimaryLawyer = null;
            SelectedAssociateLawyer = null;

            _pageIndex = 0;
            UpdatePagerText();
        }

        // --- Export Logic ---

        private void ExecuteExport()
        {
            // Checked again here because Execute can be called without a CanExecute check.
            if (!_canViewCustomers)
                return;

            if (Items.Count == 0)
            {
                MessageBox.Show(
                    "لا توجد بيانات ظاهرة للتصدير.",
                    "تصدير العملاء",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // The suggested name ends in .xlsx and carries a local timestamp; choosing the CSV
            // filter with a .csv name switches the format below.
            var dlg = new SaveFileDialog
            {
                Title = "تصدير قائمة العملاء",
                Filter = "Excel Workbook (*.xlsx)|*.xlsx|CSV UTF-8 (*.csv)|*.csv",
                FileName = $"Customers_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx",
                DefaultExt = ".xlsx",
                AddExtension = true,
                OverwritePrompt = true
            };

            if (dlg.ShowDialog() != true)
                return;

            try
            {
                var path = dlg.FileName;
                var ext = Path.GetExtension(path);

                // Any extension other than .csv produces an Excel workbook.
                if (string.Equals(ext, ".csv", StringComparison.OrdinalIgnoreCase))
                    ExportCustomersCsv(path);
                else
                    ExportCustomersExcel(path);

                // After a successful export, refresh command states so the
                // Export button can correctly reflect the current Items.Count.
                RefreshCommands();

                MessageBox.Show(
                    $"تم تصدير العملاء بنجاح.\n\n{path}",
                    "تصدير العملاء",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Any write failure is reported with its message instead of escaping the command
                // handler.
                MessageBox.Show($"تعذر تصدير العملاء:\n{ex.Message}",
                    "تصدير العملاء",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Doubles embedded quotes and adds surrounding quotes only when the field holds a comma,
        /// a quote or a line break; a,"b" becomes "a,""b""". Null and empty both give an empty field.
        /// </summary>
        private static string Csv(string? v)
        {
            if (string.IsNullOrEmpty(v)) return "";
            var s = v.Replace("\"", "\"\"");
            if (s.Contains(",") || s.Contains("\"") || s.Contains("\n") || s.Contains("\r"))
                s = "\"" + s + "\"";
            return s;
        }

        /// <summary>
        /// Writes only the rows in Items, which is the current page, in the same column order and
        /// with the same fallbacks as the Excel export.
        /// </summary>
        private void ExportCustomersCsv(string path)
        {
            var sb = new StringBuilder();
            sb.AppendLine("رقم العميل,الاسم,النوع,الدولة,الجنسية,المحامي الأساسي,المحامي المشارك,الهاتف,البريد,تاريخ الإنشاء,الحالة");

            foreach (var c in Items)
            {
                // Each row uses the Arabic country name when it is not blank and the stored
                // country value otherwise, the primary lawyer or else LawyerName, and the register
                // date unless it is default, in which case CreatedAt is written in a longer
                // invariant format.
                sb.AppendLine(string.Join(",",
                    Csv(c.CustomerNumber),
                    Csv(c.FullName),
                    Csv(c.CustomerTypeName),
                    Csv(string.IsNullOrWhiteSpace(c.CountryNameAr) ? c.CountryName : c.CountryNameAr),
                    Csv(c.NationalityName),
                    Csv(string.IsNullOrWhiteSpace(c.PrimaryLawyerName) ? c.LawyerName : c.PrimaryLawyerName),
                    Csv(c.CoLawyersNames),
                    Csv(c.Phone),
                    Csv(c.Email),
                    Csv(c.RegisterDate != default
                        ? c.RegisterDateDisplay
                        : c.CreatedAt?.ToString("yyyy/MM/dd HH:mm", CultureInfo.InvariantCulture)),
                    Csv(c.IsActive ? "مفعل" : "معطل")
                ));
            }

            // The byte-order mark lets spreadsheet programs detect UTF-8, so the Arabic text opens
            // readable; AppendLine ends each line with Environment.NewLine.
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
        }

        /// <summary>
        /// Builds one right-to-left sheet with a styled header in row 1 and one row per item from
        /// row 2, then borders the used range, fits the columns and saves; the using disposes the
        /// workbook even when saving throws.
        /// </summary>
        private void ExportCustomersExcel(string path)
        {
            using var wb = new XLWorkbook();
            var ws = wb.Worksheets.Add("العملاء");
            ws.RightToLeft = true;

            var headers = new[]
            {
                "رقم العميل","الاسم","النوع","الدولة","الجنسية",
                "المحامي الأساسي","المحامي المشارك","الهاتف","البريد","تاريخ الإنشاء","الحالة"
            };

            for (int i = 0; i < headers.Length; i++)
            {
                var cell = ws.Cell(1, i + 1);
                cell.Value = headers[i];
                cell.Style.Font.Bold = true;
                cell.Style.Fill.BackgroundColor = XLColor.FromHtml("#F6F6F6");
                cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            }

            int r = 2;
            foreach (var c in Items)
            {
                ws.Cell(r, 1).Value = c.CustomerNumber ?? string.Empty;
                ws.Cell(r, 2).Value = c.FullName ?? string.Empty;
                ws.Cell(r, 3).Value = c.CustomerTypeName ?? string.Empty;
                ws.Cell(r, 4).Value = string.IsNullOrWhiteSpace(c.CountryNameAr) ? (c.CountryName ?? string.Empty) : c.CountryNameAr;
                ws.Cell(r, 5).Value = c.NationalityName ?? string.Empty;
                ws.Cell(r, 6).Value = string.IsNullOrWhiteSpace(c.PrimaryLawyerName) ? (c.LawyerName ?? string.Empty) : c.PrimaryLawyerName;
                ws.Cell(r, 7).Value = c.CoLawyersNames ?? string.Empty;
                ws.Cell(r, 8).Value = c.Phone ?? string.Empty;
                ws.Cell(r, 9).Value = c.Email ?? string.Empty;
                // Every value is written as text, so dates become strings rather than Excel dates.
                ws.Cell(r, 10).Value = (c.RegisterDate != default
                    ? c.RegisterDateDisplay
                    : c.CreatedAt?.ToString("yyyy/MM/dd HH:mm", CultureInfo.InvariantCulture) ?? string.Empty);
                ws.Cell(r, 11).Value = c.IsActive ? "مفعل" : "معطل";
                r++;
            }

            // The header row is always written, so the used range covers the header and any data
            // rows.
            var used = ws.RangeUsed();
            if (used != null)
            {
                used.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                used.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
                used.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            }

            // Columns are fitted after all values are in place so the data rows count, not just
            // the header.
            ws.Columns().AdjustToContents();
            wb.SaveAs(path);
        }

        // Navigation
        private void GoPrevPage()
        {
            // The guard repeats CanExecute; the previous search is cancelled first so its result
            // cannot replace the page being requested.
            if (_pageIndex <= 0) return;
            try { _cts?.Cancel(); } catch { }
            _pageIndex--;
            // The pager text shows the new index with the old total at once, before the query
            // returns.
            UpdatePagerText();
            _ = ExecuteSearchAsync(resetPage: false);
        }

        private void GoNextPage()
        {
            // Example: _pageIndex 1, _pageSize 25 and _totalCount 50 give (1+1)*25 = 50, which is
            // not below 50, so there is no next page.
            if (((_pageIndex + 1) * _pageSize) >= _totalCount) return;
            try { _cts?.Cancel(); } catch { }
            _pageIndex++;
            UpdatePagerText();
            _ = ExecuteSearchAsync(resetPage: false);
        }
        // Helpers
        private void RefreshCommands()
        {
            // Asks WPF's CommandManager to raise RequerySuggested, so buttons re-evaluate
            // CanExecute for page position, busy state and row count.
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Reads a public instance property by its exact name through reflection; a null object, a
        /// missing property, a null value or any exception all give null, and other values are
        /// turned into text with ToString.
        /// </summary>
        private static string? TryGetStringProperty(object? obj, string propName)
        {
            try
            {
                if (obj is null) return null;
                var pi = obj.GetType().GetProperty(propName);
                if (pi is null) return null;
                var v = pi.GetValue(obj);
                return v?.ToString();
            }
            catch { return null; }
        }

        /// <summary>
        /// Accepts int, short, byte, a long within int range, or anything whose text parses as an
        /// int, such as the string "42"; a long like 5000000000 fails both the range test and the
        /// parse and returns null.
        /// </summary>
        private static int? TryGetIntProperty(object? obj, string propName)
        {
            try
            {
                if (obj is null) return null;
                var pi = obj.GetType().GetProperty(propName);
                if (pi is null) return null;
                var v = pi.GetValue(obj);
                if (v is null) return null;

                if (v is int i) return i;
                if (v is long l && l >= int.MinValue && l <= int.MaxValue) return (int)l;
                if (v is short s) return s;
                if (v is byte b) return b;

                if (int.TryParse(v.ToString(), out var parsed)) return parsed;

                return null;
            }
            catch { return null; }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName supplies the calling property's name, so setters can call this without
        /// arguments.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
