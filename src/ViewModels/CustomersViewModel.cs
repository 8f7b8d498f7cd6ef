/*
 * Backs the client editor form. It loads the lookup lists and either an existing client or the
 * defaults for a new one, holds every form field as a change-notifying property, and builds a
 * CustomerSaveDto that CustomersService persists. The _isEditing flag drives most decisions: which
 * permission gates saving and form commands, which lawyers the selector lists, and whether the
 * stored or the selected primary lawyer is saved. Lookups load once through
 * EnsureLookupsLoadedAsync, and InitAsync, PrepareForExistingCustomerAsync and the load methods
 * await it before matching stored values against the lists. Permissions come from the AuthContext
 * and are recomputed whenever SetUserContext replaces it. Attachments of a saved client arrive as
 * metadata only, and their bytes are fetched when the user opens them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using Microsoft.EntityFrameworkCore;

using IxreNor.Common;
using IxreNor.Contracts;
using IxreNor.Contracts.Services;
using IxreNor.Entities;
using IxreNor.Infrastructure;
using IxreNor.Infrastructure.Auth;
using IxreNor.Services;
using IxreNor.Views.Dialogs;


namespace IxreNor.ViewModels
    {
    /// <summary>
    /// A plain INotifyPropertyChanged view model with no base class; the Set and OnPropertyChanged
    /// helpers at the end provide all change notification.
    /// </summary>
    public class CustomersViewModel : INotifyPropertyChanged
        {
        // الصلاحيات
        private AuthContext? _auth;
        /// <summary>
        /// Cached permission flags that only RecomputePermissions writes; after any change to
        /// _auth, RecomputePermissions must run again, as SetUserContext does.
        /// </summary>
        private bool _canView, _canCreate, _canEdit, _canDelete, _canChangePrimaryLawyer;
        /// <summary>
        /// Replaces the identity read in the constructor. Permissions are recomputed before the
        /// lawyer lists are rebuilt because both read _auth. ApplyDefaultPrimaryLawyerForNew is not
        /// re-run here, so the current primary-lawyer selection is left as it is.
        /// </summary>
        public void SetUserContext(AuthContext ctx)
            {
            _auth = ctx;
            RecomputePermissions();
            RebuildLawyerListsForCurrentUserContext();
            }
        public bool CanView { get => _canView; }
        public bool CanCreate { get => _canCreate; }
        public bool CanEdit { get => _canEdit; }
        public bool CanDelete { get => _canDelete; }
        public bool CanChangePrimaryLawyer { get => _canChangePrimaryLawyer; }
        // الهوية
        private int _id;
        /// <summary>
        /// _primaryLawyerUserId is the primary lawyer stored on the loaded client, and form edits
        /// never change it. The _selectedPrimaryLawyer pair tracks the selector's current choice,
        /// and SaveAsync picks between the two by role.
        /// </summary>
        private int? _primaryLawyerUserId;
        private int _createdByUserId;

        private CustomerTypeDto? _selectedCustomerType;
        private CountryDto? _selectedCountry;
        private NationalityDto? _selectedNationality;
        private DialCodeDto? _selectedMobileDialCode;
        private DialCodeDto? _selectedPhoneDialCode;
        private UserDto? _selectedPrimaryLawyer;
        private int? _selectedPrimaryLawyerId;
        /// <summary>
        /// Bound to the co-lawyer popup; OpenCoLawyersPopupAsync sets it, and the close and apply
        /// commands clear it.
        /// </summary>
        private bool _isCoLawyersPopupOpen;

        #region خصائص الواجهة

        // الهوية
        public int Id
            {
            get => _id;
            private set
                {
                // Set returns false for an unchanged value, so _isEditing is only recomputed on a
                // real change. Loading client 42 makes it true, and setting 0 in ResetForNewAsync
                // makes it false.
                if (Set(ref _id, value))
                    {
                    // أي تغيير في Id = تحميل/حفظ يعتبر تعديل
                    _isEditing = value > 0;
                    }
                }
            }

        public int? PrimaryLawyerUserId
            {
            get => _primaryLawyerUserId;
            private set => Set(ref _primaryLawyerUserId, value);
            }

        public int CreatedByUserId
            {
            get => _createdByUserId;
            private set => Set(ref _createdByUserId, value);
            }

        // لوكابات مشتركة (اختياري)
        public ObservableCollection<DialCodeDto> CountryDialCodes => DialCodes;

        // اختيارات المستخدم
        public CustomerTypeDto? SelectedCustomerType
            {
            get => _selectedCustomerType;

            set
                {
                // A type change switches labels and relation options and can add a blank
                // authorized person, so UpdateDynamicLabels runs only when the value really
                // changed.
                if (Set(ref _selectedCustomerType, value))
                    {
                    UpdateDynamicLabels();
                    }
                }
            }


        public CountryDto? SelectedCountry
            {
            get => _selectedCountry;
            set => Set(ref _selectedCountry, value);
            }

        public NationalityDto? SelectedNationality
            {
            get => _selectedNationality;
            set => Set(ref _selectedNationality, value);
            }

        public DialCodeDto? SelectedMobileDialCode
            {
            get => _selectedMobileDialCode;
            set => Set(ref _selectedMobileDialCode, value);
            }

        public DialCodeDto? SelectedPhoneDialCode
            {
            get => _selectedPhoneDialCode;
            set => Set(ref _selectedPhoneDialCode, value);
            }

        public UserDto? SelectedPrimaryLawyer
            {
            get => _selectedPrimaryLawyer;
            set
                {
                // The id field is written directly rather than through SelectedPrimaryLawyerId's
                // setter, so picking lawyer 9 stores 9 without a second lookup. The id
                // notification is then raised by hand for bindings on SelectedPrimaryLawyerId.
                if (Set(ref _selectedPrimaryLawyer, value))
                    {
                    _selectedPrimaryLawyerId = value?.Id;
                    OnPropertyChanged(nameof(SelectedPrimaryLawyerId));
                    }
                }
            }
        public int? SelectedPrimaryLawyerId
            {
            get => _selectedPrimaryLawyerId;
            set
                {
                if (Set(ref _selectedPrimaryLawyerId, value))
                    {
                    // An id is resolved to an object by searching _allLawyers first and then
                    // Lawyers. The two setters stop calling each other because Set ignores a value
                    // that is already stored.
                    if (value.HasValue)
                        SelectedPrimaryLawyer = _allLawyers.FirstOrDefault(l => l.Id == value.Value) ?? Lawyers.FirstOrDefault(l => l.Id == value.Value);
                    else
                        SelectedPrimaryLawyer = null;
                    }
                }
            }
        public bool IsCoLawyersPopupOpen
            {
            get => _isCoLawyersPopupOpen;
            set => Set(ref _isCoLawyersPopupOpen, value);
            }
        public ICommand OpenCoLawyersPopupCommand { get; }
        public ICommand CloseCoLawyersPopupCommand { get; }
        public ICommand ApplyCoLawyersSelectionCommand { get; }
        // الحقول العامة
        private string _customerCode = string.Empty;
        public string CustomerCode { get => _customerCode; set => Set(ref _customerCode, value); }

        private string _customerName = string.Empty;
        public string CustomerName { get => _customerName; set => Set(ref _customerName, value); }

        private string _idOrRegNo = string.Empty;
        public string IdOrRegNo { get => _idOrRegNo; set => Set(ref _idOrRegNo, value); }

        private string _mobile = string.Empty;
        public string Mobile { get => _mobile; set => Set(ref _mobile, value); }

        private string _phone = string.Empty;
        public string Phone { get => _phone; set => Set(ref _phone, value); }

        private string _email = string.Empty;
        public string Email { get => _email; set => Set(ref _email, value); }

        private string _shortAddress = string.Empty;
        public string ShortAddress { get => _shortAddress; set => Set(ref _shortAddress, value); }

        private string _buildingNo = string.Empty;
        public string BuildingNo { get => _buildingNo; set => Set(ref _buildingNo, value); }

        private string _street = string.Empty;
        public string Street { get => _street; set => Set(ref _street, value); }

        private string _subNo = string.Empty;
        public string SubNo { get => _subNo; set => Set(ref _subNo, value); }

        private string _district = string.Empty;
        public string District { get => _district; set => Set(ref _district, value); }

        private string _postalCode = string.Empty;
        public string PostalCode { get => _postalCode; set => Set(ref _postalCode, value); }

        private string _city = string.Empty;
        public string City { get => _city; set => Set(ref _city, value); }

        private DateTime _registrationDate = DateTime.Today;
        /// <summary>
        /// Text view of RegistrationDate in yyyy-MM-dd form, parsed with the current culture.
        /// </summary>
        public string RegistrationDateText
            {
            get => RegistrationDate.ToString("yyyy-MM-dd");
            set
                {
                // Text that does not parse leaves RegistrationDate unchanged, but the notification
                // still fires, so a bound text box re-reads the property and shows the last valid
                // date again.
                if (DateTime.TryParse(value, out var d)) RegistrationDate = d;
                OnPropertyChanged(nameof(RegistrationDateText));
                }
            }

        public DateTime RegistrationDate
            {
            get => _registrationDate;
            set
                {
                if (Set(ref _registrationDate, value))
                    OnPropertyChanged(nameof(RegistrationDateText));
                }
            }

        /// <summary>
        /// Change this collection only through AddAuthorizedPersonToCollection,
        /// RemoveAuthorizedPerson and ClearAuthorizedPersons. They keep the PropertyChanged handler
        /// that refreshes IsValid in step with membership.
        /// </summary>
        public ObservableCollection<AuthorizedPersonViewModel> AuthorizedPersons { get; } = new();
        /// <summary>
        /// Attachments loaded from the database start with IsContentLoaded false and no bytes.
        /// Files picked by the user carry their bytes from the start.
        /// </summary>
        public ObservableCollection<AttachmentViewModel> Attachments { get; } = new();
        #endregion

        #region Lookups
        /// <summary>
        /// Both services are created directly here, so every instance of this class works with the
        /// concrete LookupService and CustomersService.
        /// </summary>
        private readonly ILookupService _lookup = new LookupService();
        private readonly ICustomersService _customers = new CustomersService();

        public ObservableCollection<CustomerTypeDto> CustomerTypes { get; } = new();
        public ObservableCollection<CountryDto> Countries { get; } = new();
        public ObservableCollection<NationalityDto> Nationalities { get; } = new();
        public ObservableCollection<DialCodeDto> DialCodes { get; } = new();
        /// <summary>
        /// Lawyers is the role-filtered list the primary-lawyer selector shows.
        /// RebuildLawyerListsForCurrentUserContext rebuilds it from _allLawyers.
        /// </summary>
        public ObservableCollection<UserDto> Lawyers { get; } = new();
        /// <summary>
        /// _allLawyers holds every lawyer the lookup returned, plus users added by
        /// EnsurePrimaryLawyerAvailableAsync. It is the source for co-lawyer choices and for
        /// resolving ids.
        /// </summary>
        private readonly ObservableCollection<UserDto> _allLawyers = new();
        /// <summary>
        /// When FillFromEntityAsync or ApplyCoLawyersSelection fills this list, the selected
        /// primary lawyer is left out. Its ids are deduplicated when saved.
        /// </summary>
        public ObservableCollection<UserDto> CoLawyers { get; } = new();
        /// <summary>
        /// Working copy for the co-lawyer popup, rebuilt on every open.
        /// </summary>
        public ObservableCollection<SelectableUserDto> AvailableCoLawyers { get; } = new();
        #endregion
        #region الحقول الديناميكية (التسميات والتفعيل)

        /// <summary>
        /// Neutral labels shown while no customer type is selected; UpdateDynamicLabels restores
        /// them when the type is cleared.
        /// </summary>
        private string _nameLabel = "اسم المنشأة / العميل";
        public string NameLabel
            {
            get => _nameLabel;
            private set => Set(ref _nameLabel, value);
            }

        private string _idLabel = "السجل التجاري / الهوية";
        public string IdLabel
            {
            get => _idLabel;
            private set => Set(ref _idLabel, value);
            }

        // حسب الفرد أم مؤسسة
        private bool _isIndividual;
        /// <summary>
        /// IsIndividual and IsOrganization are both false when no type is selected, so one is not
        /// simply the negation of the other.
        /// </summary>
        public bool IsIndividual
            {
            get => _isIndividual;
            private set => Set(ref _isIndividual, value);
            }

        private bool _isOrganization;
        public bool IsOrganization
            {
            get => _isOrganization;
            private set => Set(ref _isOrganization, value);
            }
        #endregion
        #region أدوات عامة

        /// <summary>
        /// The form's single message field. Loads and saves clear it first, and SaveAsync can put a
        /// multi-line list of missing fields here.
        /// </summary>
        private string _error = string.Empty;
        public string Error
            {
            get => _error;
            set => Set(ref _error, value);
            }

        /// <summary>
        /// LastSavedCode and LastSavedId are filled only when the service message has the
        /// OK:id:code shape. After any other successful save they stay empty and 0.
        /// </summary>
        private string _lastSavedCode = string.Empty;
        public string LastSavedCode
            {
            get => _lastSavedCode;
            private set => Set(ref _lastSavedCode, value);
            }

        private int _lastSavedId;
        public int LastSavedId
            {
            get => _lastSavedId;
            private set => Set(ref _lastSavedId, value);
            }

        // التحقق البسيط من صحة الحقول الأساسية
        public bool IsValid =>
            !string.IsNullOrWhiteSpace(CustomerName) &&
            SelectedCustomerType != null &&
            (!SelectedCustomerTypeRequiresAuthorizedPerson() || HasValidAuthorizedPerson());

        /// <summary>
        /// Separates a new client from an existing one. It selects the edit or create permission,
        /// the lawyer filtering and the primary-lawyer rule. The Id setter,
        /// BeginExistingCustomerLoad, PrepareForExistingCustomerAsync and FillFromEntityAsync set
        /// it, and ResetForNewAsync clears it.
        /// </summary>
        private bool _isEditing;

        /// <summary>
        /// Becomes true only after all five lookup lists are filled; a failed load leaves it false
        /// so the next call retries.
        /// </summary>
        private bool _lookupsLoaded;
        /// <summary>
        /// Holds the load that is in progress, so callers that arrive at the same time await the
        /// same work instead of starting a second query set.
        /// </summary>
        private Task? _lookupsLoadTask;

        public ICommand SaveCommand { get; }
        public ICommand CancelCommand { get; }
        public ICommand AddAuthorizedCommand { get; }
        public ICommand RemoveAuthorizedCommand { get; }
        public ICommand DeleteAttachmentCommand { get; }
        public ICommand RemoveCoLawyerCommand { get; }
        public event PropertyChangedEventHandler? PropertyChanged;
        public event EventHandler? OnSaved;          // الصفحة تستمع
        public event EventHandler? OnCancelRequested;// الصفحة تستمع
        #endregion
        public ICommand AddAttachmentCommand { get; }
        public ICommand OpenAttachmentCommand { get; }
        public ICommand RenameAttachmentCommand { get; }
        /// <summary>
        /// صفحة الإنشاء عملاء.
        /// </summary>
        public CustomersViewModel()
            {
            // If the current user cannot be read, _auth stays null, which RecomputePermissions
            // turns into no rights at all. SaveCommand is still null here,
            // and RaisePermsChanged's null-conditional call allows for that.
            try { _auth = AuthService.GetCurrentUser(); } catch { _auth = null; }
            RecomputePermissions();
            try
                {
                // Removing each handler before adding it leaves exactly one subscription per
                // instance to these static events; both handlers only trigger a lawyer refresh.
                AppEvents.UsersChanged -= AppEvents_UsersChanged;
                AppEvents.UsersChanged += AppEvents_UsersChanged;
                AppEvents.UserCreated -= AppEvents_UserCreated;
                AppEvents.UserCreated += AppEvents_UserCreated;
                }
            catch { }

            // Save is enabled only when IsValid holds and the role allows saving in the current
            // mode. IsValid needs a name, a type, and a named authorized person when the type
            // requires one. SaveAsync repeats the permission check and applies the longer
            // required-field list, so an enabled button can still end in a list of missing fields.
            SaveCommand = new RelayCommand(async _ => await SaveAsync(), _ => IsValid && PermittedToSave());
            CancelCommand = new RelayCommand(_ => OnCancelRequested?.Invoke(this, EventArgs.Empty));
            // Each form-changing command checks CanModifyForm both in its can-execute and again
            // inside the action. A direct Execute call that skips CanExecute is therefore still
            // held to the role.
            AddAuthorizedCommand = new RelayCommand(_ => { if (CanModifyForm()) AddAuthorized(); }, _ => CanModifyForm());
            RemoveAuthorizedCommand = new RelayCommand(vm =>
            {
                if (!CanModifyForm())
                    return;
                if (vm is AuthorizedPersonViewModel ap)
                {
                    // Removing a person can remove the last named authorized person, so validity
                    // and the Save button are refreshed at once.
                    RemoveAuthorizedPerson(ap);
                    OnPropertyChanged(nameof(IsValid));
                    (SaveCommand as RelayCommand)?.RaiseCanExecuteChanged();
                }
            }, _ => CanModifyForm());
            DeleteAttachmentCommand = new RelayCommand(vm =>
                {
                    if (!CanModifyForm())
                        return;
                    if (vm is AttachmentViewModel a)
                        Attachments.Remove(a);
                    }, _ => CanModifyForm());
            AddAttachmentCommand = new RelayCommand(async _ => await AddAttachmentAsync(), _ => CanModifyForm());
            // Opening has no can-execute condition and no CanModifyForm check, so users who may
            // only view a client can still open its attachments.
            OpenAttachmentCommand = new RelayCommand(async vm => { if (vm is AttachmentViewModel a) await OpenAttachmentAsync(a); });
            RenameAttachmentCommand = new RelayCommand(vm =>
            {
                if (!CanModifyForm() || vm is not AttachmentViewModel a)
                    return;

                var currentName = a.FileName ?? string.Empty;
                // The dialog result is already trimmed. A null or blank result (cancel) or an
                // unchanged name leaves the attachment as it is.
                var nextName = PromptForAttachmentName(currentName);
                if (string.IsNullOrWhiteSpace(nextName) || nextName == currentName)
                    return;

                try
                {
                    // The helper rejects a name by throwing. Its message is shown as a warning and
                    // FileName keeps its old value.
                    IxreNor.Helpers.AttachmentFileNameHelper.ValidateFileNameForRename(nextName);
                    a.FileName = nextName.Trim();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "إعادة تسمية المرفق", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }, _ => CanModifyForm());
            RemoveCoLawyerCommand = new RelayCommand(vm =>
                {if (!CanModifyForm())
                return;if (vm is UserDto ld) CoLawyers.Remove(ld); }, _ => CanModifyForm());
            OpenCoLawyersPopupCommand = new RelayCommand
                (async _ => { if (CanModifyForm()) await OpenCoLawyersPopupAsync(); }, _ => CanModifyForm());
            CloseCoLawyersPopupCommand = new RelayCommand(_ => IsCoLawyersPopupOpen = false);
            ApplyCoLawyersSelectionCommand = new RelayCommand(_ => { if (CanModifyForm()) ApplyCoLawyersSelection(); }, _ => CanModifyForm());
            }
        /// <summary>
        /// Attaches the two static AppEvents handlers again after Deactivate; the wizard calls it
        /// when it is shown, and Deactivate when it leaves the screen, so a closed form is not
        /// kept alive by the static events.
        /// </summary>
        public void Activate()
            {
            Deactivate();
            AppEvents.UsersChanged += AppEvents_UsersChanged;
            AppEvents.UserCreated += AppEvents_UserCreated;
            }

        public void Deactivate()
            {
            AppEvents.UsersChanged -= AppEvents_UsersChanged;
            AppEvents.UserCreated -= AppEvents_UserCreated;
            }

        /// <summary>
        /// Both app-wide user events lead to TriggerRefreshLawyers. Exceptions are swallowed so a
        /// failed refresh never reaches the code that raised the event.
        /// </summary>
        private void AppEvents_UsersChanged()
            {
            try
                {
                TriggerRefreshLawyers();
                }
            catch { }
            }

        private void AppEvents_UserCreated(UserCreatedEvent evt)
            {
            try
                {
                TriggerRefreshLawyers();
                }
            catch { }
            }
        private void TriggerRefreshLawyers()
            {
            try
                {
                // Static events can fire on any thread. On the UI thread, or with no WPF
                // dispatcher, the refresh starts inline; otherwise it is queued at Background
                // priority. The returned task is not awaited, and RefreshLawyersFromLookupAsync
                // catches its own errors.
                var dispatcher = Application.Current?.Dispatcher;
                if (dispatcher == null || dispatcher.CheckAccess())
                    {
                    RefreshLawyersFromLookupAsync();
                    return;
                    }
                dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
                    {
                        try
                        {
                            RefreshLawyersFromLookupAsync();
                        }
                        catch { }
                    }));
                }
            catch
                {
                // If scheduling on the dispatcher throws, the refresh is attempted directly as a
                // last resort.
                try { RefreshLawyersFromLookupAsync(); } catch { }
                }
            }
        private async Task RefreshLawyersFromLookupAsync()
            {
            try
                {
                // The current primary choice is captured before the await, because rebuilding
                // clears Lawyers and the choice must be restored against the refreshed objects.
                var keepSelectedPrimaryId = SelectedPrimaryLawyerId;

                // ConfigureAwait(false) lets the continuation run off the UI thread. The
                // dispatcher check below therefore sends all collection changes back to it, since
                // collections bound to WPF controls are changed on the UI thread.
                var lawyers = await _lookup.GetLawyersAsync().ConfigureAwait(false);

                var dispatcher = Application.Current?.Dispatcher;
                if (dispatcher != null && !dispatcher.CheckAccess())
                    {
                    await dispatcher.InvokeAsync(() =>
                            {
                                _allLawyers.Clear();
                                foreach (var l in lawyers)
                                    _allLawyers.Add(l);

                                RebuildLawyerListsForCurrentUserContext();

                                if (keepSelectedPrimaryId.HasValue)
                                    {
                                    // The choice is restored by id first, then the object found in
                                    // Lawyers or _allLawyers is assigned, so the selection points
                                    // to an instance from the refreshed lists.
                                    SelectedPrimaryLawyerId = keepSelectedPrimaryId.Value;
                                    var chosen = Lawyers.FirstOrDefault(l => l.Id == keepSelectedPrimaryId.Value)
                                                 ?? _allLawyers.FirstOrDefault(l => l.Id == keepSelectedPrimaryId.Value);
                                    SelectedPrimaryLawyer = chosen;
                                    }

                                // For a new client the default primary lawyer is applied again,
                                // because the rebuild may have changed which lawyers are listed.
                                if (!_isEditing)
                                    ApplyDefaultPrimaryLawyerForNew();
                            }, System.Windows.Threading.DispatcherPriority.Background);
                    return;
                    }

                // Same steps as the dispatcher branch above, for when the continuation already
                // runs on the UI thread or there is no dispatcher.
                _allLawyers.Clear();
                foreach (var l in lawyers)
                    _allLawyers.Add(l);

                RebuildLawyerListsForCurrentUserContext();

                if (keepSelectedPrimaryId.HasValue)
                    {
                    SelectedPrimaryLawyerId = keepSelectedPrimaryId.Value;
                    SelectedPrimaryLawyer = Lawyers.FirstOrDefault(l => l.Id == keepSelectedPrimaryId.Value)
                                            ?? _allLawyers.FirstOrDefault(l => l.Id == keepSelectedPrimaryId.Value);
                    }

                if (!_isEditing)
                    ApplyDefaultPrimaryLawyerForNew();
                }
            catch { }
            }

        // تحميل القِيَم المرجعية
        public async Task InitializeAsync()
            {
            // توافق مع أي كود قديم يستدعي InitializeAsync
            await InitAsync();
            }
        private async Task EnsureLookupsLoadedAsync()
            {
            // Once loaded, this path never reloads; later lawyer changes come only through
            // RefreshLawyersFromLookupAsync.
            if (_lookupsLoaded)
                return;

            // Callers that arrive during a load share its task. The task is cleared when it
            // finishes, so after a failure the next call starts a new load.
            if (_lookupsLoadTask == null)
                _lookupsLoadTask = LoadLookupsCoreAsync();

            await _lookupsLoadTask;
            }

        private async Task LoadLookupsCoreAsync()
            {
            try
                {
                // All five queries are started before any is awaited. Task.WhenAll throws if any
                // of them fails, which happens before any collection is cleared, so a failed load
                // leaves the previous list contents intact.
                var typesTask = _lookup.GetCustomerTypesAsync();
                var countriesTask = _lookup.GetCountriesAsync();
                var nationalitiesTask = _lookup.GetNationalitiesAsync();
                var dialCodesTask = _lookup.GetDialCodesAsync();
                var lawyersTask = _lookup.GetLawyersAsync();

                await Task.WhenAll(typesTask, countriesTask, nationalitiesTask, dialCodesTask, lawyersTask);

                CustomerTypes.Clear();
                foreach (var i in await typesTask)
                    CustomerTypes.Add(i);

                Countries.Clear();
                foreach (var i in await countriesTask)
                    Countries.Add(i);

                Nationalities.Clear();
                foreach (var i in await nationalitiesTask)
                    Nationalities.Add(i);

                DialCodes.Clear();
                foreach (var i in await dialCodesTask)
                    DialCodes.Add(i);

                // Lawyers go into _allLawyers only; the visible Lawyers list is then derived by
                // role.
                _allLawyers.Clear();
                foreach (var l in await lawyersTask)
                    _allLawyers.Add(l);

                RebuildLawyerListsForCurrentUserContext();
                _lookupsLoaded = true;
                }
            catch
                {
                // The error is reported through Error; awaiting callers carry on with the lists
                // they already have.
                _lookupsLoaded = false;
                Error = "تعذر تحميل القوائم المرجعية.";
                }
            finally
                {
                _lookupsLoadTask = null;
                }
            }

        /// <summary>
        /// Marks the form as editing before the data arrives, so an InitAsync running meanwhile
        /// takes the editing path and skips new-client defaults and the code preview.
        /// </summary>
        public void BeginExistingCustomerLoad()
            {
            _isEditing = true;
            }

        /// <summary>
        /// Clears errors, enters editing mode and waits for lookups. The rebuild afterwards applies
        /// the editing filter even when the lookups were loaded earlier under the new-client
        /// filter.
        /// </summary>
        public async Task PrepareForExistingCustomerAsync()
            {
            Error = string.Empty;
            _isEditing = true;

            await EnsureLookupsLoadedAsync();
            RebuildLawyerListsForCurrentUserContext();
            }

        /// <summary>
        /// Runs when the form opens: clears errors, awaits lookups, then either refreshes an
        /// existing client's lawyer selection and labels, or applies new-client defaults and a code
        /// preview.
        /// </summary>
        public async Task InitAsync()
            {
            Error = string.Empty;

            await EnsureLookupsLoadedAsync();

            // اختيارات افتراضية
            if (_isEditing)
                {
                // In editing mode only the primary-lawyer object is resolved again from its id,
                // and the lists and labels are refreshed. The loaded field values are not touched.
                if (SelectedPrimaryLawyerId.HasValue)
                    SelectedPrimaryLawyer = _allLawyers.FirstOrDefault(l => l.Id == SelectedPrimaryLawyerId.Value);
                RebuildLawyerListsForCurrentUserContext();
                UpdateDynamicLabels();
                return;
                }

            if (SelectedPrimaryLawyerId.HasValue)
                SelectedPrimaryLawyer = _allLawyers.FirstOrDefault(l => l.Id == SelectedPrimaryLawyerId.Value);

            // New clients default country and nationality to the entry with the hard-coded Iso2
            // value, and both dial codes to the hard-coded dial code. Each falls back to the first
            // list entry, or null when the list is empty.
            SelectedCountry = Countries.FirstOrDefault(c => c.Iso2.Equals("SA", StringComparison.OrdinalIgnoreCase)) ?? Countries.FirstOrDefault();
            SelectedNationality = Nationalities.FirstOrDefault(n => n.Iso2.Equals("SA", StringComparison.OrdinalIgnoreCase)) ?? Nationalities.FirstOrDefault();
            SelectedMobileDialCode = DialCodes.FirstOrDefault(d => d.DialCode == "+966") ?? DialCodes.FirstOrDefault();
            SelectedPhoneDialCode = DialCodes.FirstOrDefault(d => d.DialCode == "+966") ?? DialCodes.FirstOrDefault();

            // The code shown for a new client is only a preview; SaveAsync sends Code as null for
            // new clients.
            CustomerCode = await SafePreviewNextCustomerCodeAsync();

            // محامي أساسي افتراضي
            if (!_isEditing)
                ApplyDefaultPrimaryLawyerForNew();
            UpdateDynamicLabels();
            }
        // إعادة تحميل الرقم التسلسلي عند تغيير التاريخ
        public async void ReloadNextCustomerCode()
            {
            // Being async void, nothing awaits this method. SafePreviewNextCustomerCodeAsync
            // catches its own errors, so none escapes here.
            CustomerCode = await SafePreviewNextCustomerCodeAsync();
            }
        // تحميل عميل للتحرير
        public async Task<bool> LoadByIdAsync(int id)
            {
            // Permission is checked before any database access; a refusal is reported through
            // Error and a false result, not an exception.
            if (!_canView)
                {
                Error = "لا تملك صلاحية عرض العملاء.";
                return false;
            }
            // A no-tracking read. The entity only fills the form, and saving goes through
            // CustomersService with a DTO, not through this context.
            using var db = AppDbContextFactory.CreateDbContext();
            var entity = await db.Set<Customer>()
                .AsNoTracking()
                .Include(c => c.AuthorizedPersons)
                .FirstOrDefaultAsync(c => c.Id == id);

            if (entity == null)
                {
                Error = "تعذر تحميل بيانات العميل.";
                return false;
                }

            // Attachments are read as metadata on the same context, so no file bytes are
            // transferred while the client loads.
            var attachmentInfos = await LoadAttachmentInfosAsync(db, entity.Id);
            return await FillFromEntityAsync(entity, attachmentInfos);
            }

        /// <summary>
        /// LoadAsync and LoadForEditAsync simply forward to LoadByIdAsync, with the same permission
        /// check.
        /// </summary>
        public Task<bool> LoadAsync(int id)
            {
            return LoadByIdAsync(id);
            }

        public Task<bool> LoadForEditAsync(int id)
            {
            return LoadByIdAsync(id);
            }

        public async Task<bool> LoadFromListItemAsync(object? listItem)
            {
            if (!_canView)
                {
                Error = "لا تملك صلاحية عرض العملاء.";
                return false;
                }

            if (listItem is not CustomerRowVm row)
                {
                Error = "تعذر تحديد العميل من الصف الحالي.";
                return false;
                }

            Error = string.Empty;

            // Lookups are loaded when any list is empty, because FillFromEntityAsync matches
            // stored ids and codes against them.
            if (CustomerTypes.Count == 0 ||
                Countries.Count == 0 ||
                Nationalities.Count == 0 ||
                DialCodes.Count == 0 ||
                _allLawyers.Count == 0)
                {
                await EnsureLookupsLoadedAsync();
                }

            using var db = AppDbContextFactory.CreateDbContext();

            Customer? entity = null;
            // The client is looked up by Id first. When the row has no positive Id, or that Id is
            // not found, the row's CustomerNumber is matched against Code. For example, a row with
            // Id 0 and a CustomerNumber loads the client whose Code equals it.
            if (row.Id > 0)
                {
                entity = await db.Set<Customer>()
                    .AsNoTracking()
                    .Include(c => c.AuthorizedPersons)
                    .FirstOrDefaultAsync(c => c.Id == row.Id);
                }

            if (entity == null && !string.IsNullOrWhiteSpace(row.CustomerNumber))
                {
                entity = await db.Set<Customer>()
                    .AsNoTracking()
                    .Include(c => c.AuthorizedPersons)
                    .FirstOrDefaultAsync(c => c.Code == row.CustomerNumber);
                }

            if (entity == null)
                {
                Error = "تعذر تحميل بيانات العميل.";
                return false;
                }

            var attachmentInfos = await LoadAttachmentInfosAsync(db, entity.Id);
            return await FillFromEntityAsync(entity, attachmentInfos);
            }
            /// <summary>
            /// Metadata-only projection of an attachment row; it never carries the file bytes.
            /// </summary>
            private sealed record CustomerAttachmentInfo(
            int Id,
            string? FileName,
            string? ContentType,
            long SizeBytes,
            DateTime CreatedAt);


        /// <summary>
        /// Size is computed in SQL from the byte array's length (DATALENGTH on SQL Server, length()
        /// on SQLite), so only the length comes back, and a null Bytes column gives 0. Missing names and content types become file and
        /// application/octet-stream, and the newest attachments come first.
        /// </summary>
        private static async Task<List<CustomerAttachmentInfo>> LoadAttachmentInfosAsync(AppDbContext db, int customerId)
            {
            return await db.Set<CustomerAttachment>()
                .AsNoTracking()
                .Where(a => a.CustomerId == customerId)
                .OrderByDescending(a => a.CreatedAt)
                .Select(a => new CustomerAttachmentInfo(
                    a.Id,
                    a.FileName ?? "file",
                    a.ContentType ?? "application/octet-stream",
                    a.Bytes != null ? (long)a.Bytes.Length : 0L,
                    a.CreatedAt))
                .ToListAsync();
            }
        private async Task<bool> FillFromEntityAsync(Customer entity, IReadOnlyList<CustomerAttachmentInfo>? attachmentInfos = null)
            {
            // Editing mode is set first so the lawyer-list rebuilds below use the editing filter.
            _isEditing = true;

            Id = entity.Id;
            // Set before any rebuild, because in editing mode
            // RebuildLawyerListsForCurrentUserContext lists only this stored lawyer for non-admin
            // roles.
            PrimaryLawyerUserId = entity.PrimaryLawyerUserId;
            CreatedByUserId = entity.CreatedByUserId;

            CustomerCode = entity.Code ?? string.Empty;
            CustomerName = entity.Name ?? string.Empty;
            IdOrRegNo = entity.IdOrRegNo ?? string.Empty;
            Mobile = entity.Mobile ?? string.Empty;
            Phone = entity.Phone ?? string.Empty;
            Email = entity.Email ?? string.Empty;
            RegistrationDate = entity.RegistrationDate;

            // If any lookup list is empty, the lookups load and rebuild the lawyer lists
            // themselves. Otherwise the rebuild runs here so the lists match the client just set.
            if (CustomerTypes.Count == 0 ||
                Countries.Count == 0 ||
                Nationalities.Count == 0 ||
                DialCodes.Count == 0 ||
                _allLawyers.Count == 0)
                {
                await EnsureLookupsLoadedAsync();
                }
            else
                {
                RebuildLawyerListsForCurrentUserContext();
                }

            // Matching uses Id, Iso2 or dial code, with text compared case-insensitively. With no
            // match, type, country and nationality become null, while the dial codes keep their
            // current selection.
            SelectedCustomerType = CustomerTypes.FirstOrDefault(t => t.Id == entity.CustomerTypeId);
            SelectedCountry = Countries.FirstOrDefault(c => string.Equals(c.Iso2, entity.CountryIso2, StringComparison.OrdinalIgnoreCase));
            SelectedNationality = Nationalities.FirstOrDefault(n => string.Equals(n.Iso2, entity.NationalityIso2, StringComparison.OrdinalIgnoreCase));
            SelectedMobileDialCode = DialCodes.FirstOrDefault(d => string.Equals(d.DialCode, entity.MobileDialCode, StringComparison.OrdinalIgnoreCase)) ?? SelectedMobileDialCode;
            SelectedPhoneDialCode = DialCodes.FirstOrDefault(d => string.Equals(d.DialCode, entity.PhoneDialCode, StringComparison.OrdinalIgnoreCase)) ?? SelectedPhoneDialCode;

            ShortAddress = entity.ShortAddress ?? string.Empty;
            BuildingNo = entity.BuildingNo ?? string.Empty;
            Street = entity.Street ?? string.Empty;
            SubNo = entity.SubNo ?? string.Empty;
            District = entity.District ?? string.Empty;
            PostalCode = entity.PostalCode ?? string.Empty;
            City = entity.City ?? string.Empty;

            if (entity.PrimaryLawyerUserId.HasValue)
                {
                var primaryId = entity.PrimaryLawyerUserId.Value;

                // If the stored primary lawyer is not in either list, it is loaded from the Users
                // table so the selector can still show it.
                var primary = await EnsurePrimaryLawyerAvailableAsync(primaryId);

                // Rebuilding after the fetch lets the editing filter pick up a user just added to
                // _allLawyers. The explicit add below covers a lawyer present only in Lawyers.
                RebuildLawyerListsForCurrentUserContext();

                if (primary == null)
                    primary = Lawyers.FirstOrDefault(l => l.Id == primaryId)
                              ?? _allLawyers.FirstOrDefault(l => l.Id == primaryId);

                if (primary != null && !Lawyers.Any(l => l.Id == primary.Id))
                    Lawyers.Add(primary);

                // The id and the object are both assigned so the selector's id and item bindings
                // are both refreshed.
                SelectedPrimaryLawyerId = primaryId;
                SelectedPrimaryLawyer = primary;
                }
            else
                {
                SelectedPrimaryLawyerId = null;
                SelectedPrimaryLawyer = null;
                }

            // Co-lawyers are read through a separate short-lived context. Any failure is swallowed
            // and leaves the list empty instead of failing the whole load.
            CoLawyers.Clear();
            try
                {
                await using var db = AppDbContextFactory.CreateDbContext();
                var coIds = await db.Set<CustomerCoLawyer>()
                    .AsNoTracking()
                    .Where(x => x.CustomerId == entity.Id)
                    .Select(x => x.UserId)
                    .ToListAsync();

                if (coIds.Count > 0)
                    {
                    // Co-lawyers are taken from _allLawyers where possible. Ids not found there
                    // are loaded from the Users table, so with coIds [3, 8] and only 3 in
                    // _allLawyers, user 8 is fetched.
                    var fromLookup = _allLawyers.Where(l => coIds.Contains(l.Id)).ToList();

                    // إن كانت زملاء ليسوا ضمن _allLawyers الحالي، حمّلهم كبديل
                    var missingIds = coIds.Except(fromLookup.Select(l => l.Id)).ToList();
                    if (missingIds.Count > 0)
                        {
                        var extras = await db.Set<User>().AsNoTracking()
                            .Where(u => missingIds.Contains(u.Id))
                            .Select(u => new UserDto { Id = u.Id, UserName = u.Username, FullName = u.FullName })
                            .ToListAsync();
                        fromLookup.AddRange(extras);
                        }

                    // The primary lawyer is filtered out so no user appears as both primary and
                    // co-lawyer.
                    var primaryId = SelectedPrimaryLawyerId;
                    foreach (var u in fromLookup.Where(u => !primaryId.HasValue || u.Id != primaryId.Value))
                        CoLawyers.Add(u);
                    }
                }
            catch { }

            // Existing persons are removed through the helper, so their validity handlers are
            // detached before new ones are attached.
            ClearAuthorizedPersons();
            if (entity.AuthorizedPersons != null)
                {
                foreach (var ap in entity.AuthorizedPersons)
                    {
                    // Each person's dial code and nationality fall back to the client's own
                    // selections when no lookup entry matches.
                    var ap_DialCode = DialCodes.FirstOrDefault(d => string.Equals(d.DialCode, ap.DialCode, StringComparison.OrdinalIgnoreCase))
                        ?? SelectedMobileDialCode;

                    var ap_Nat = Nationalities.FirstOrDefault(n => string.Equals(n.Iso2, ap.NationalityIso2, StringComparison.OrdinalIgnoreCase))
                        ?? SelectedNationality;

                    // Relation options start from the default list, and an empty relation takes
                    // its first entry. UpdateDynamicLabels at the end replaces these options with
                    // the individual or organization list and resets any relation not in it.
                    AddAuthorizedPersonToCollection(new AuthorizedPersonViewModel
                        {
                        FullName = ap.FullName ?? string.Empty,
                        SelectedRelation = string.IsNullOrWhiteSpace(ap.Relation)
                            ? _defaultRelationOptions.FirstOrDefault()
                            : ap.Relation,
                        NationalId = ap.NationalId ?? string.Empty,
                        SelectedDialCode = ap_DialCode,
                        Mobile = ap.Mobile ?? string.Empty,
                        SelectedNationality = ap_Nat,
                        Email = ap.Email ?? string.Empty,
                        RelationOptions = new ObservableCollection<string>(_defaultRelationOptions)
                        });
                    }
                }

            Attachments.Clear();
            // With attachment metadata, which both load methods pass, the bytes stay unloaded
            // until OpenAttachmentAsync fetches them. Otherwise any attachments included on the
            // entity are used together with their bytes.
            if (attachmentInfos != null)
                {
                foreach (var a in attachmentInfos)
                    {
                    Attachments.Add(new AttachmentViewModel
                        {
                        Id = a.Id,
                        FileName = a.FileName,
                        ContentType = a.ContentType,
                        SizeBytes = a.SizeBytes,
                        CreatedAt = a.CreatedAt,
                        IsContentLoaded = false
                        });
                    }
                }
            else if (entity.Attachments != null)
                {
                foreach (var a in entity.Attachments)
                    {
                    var bytes = a.Bytes ?? Array.Empty<byte>();
                    Attachments.Add(new AttachmentViewModel
                        {
                        Id = a.Id,
                        FileName = a.FileName ?? "file",
                        ContentType = a.ContentType ?? "application/octet-stream",
                        SizeBytes = bytes.Length,
                        CreatedAt = a.CreatedAt,
                        IsContentLoaded = true,
                        Bytes = bytes
                        });
                    }
                }

            // Labels, validity and the Save button are refreshed last, after every collection is
            // filled.
            UpdateDynamicLabels();
            OnPropertyChanged(nameof(IsValid));
            (SaveCommand as RelayCommand)?.RaiseCanExecuteChanged();
            return true;
            }
        /// <summary>
        /// Checks both caches first. On a miss it queries the user by id and adds it to _allLawyers
        /// and Lawyers. It returns null when the user does not exist or the query fails.
        /// </summary>
        private async Task<UserDto?> EnsurePrimaryLawyerAvailableAsync(int userId)
            {
            var existing = _allLawyers.FirstOrDefault(l => l.Id == userId)
                           ?? Lawyers.FirstOrDefault(l => l.Id == userId);
            if (existing != null)
                return existing;

            try
                {
                await using var db = AppDbContextFactory.CreateDbContext();
                var user = await db.Set<User>()
                    .AsNoTracking()
                    .Where(u => u.Id == userId)
                    .Select(u => new UserDto { Id = u.Id, UserName = u.Username, FullName = u.FullName })
                    .FirstOrDefaultAsync();

                if (user == null)
                    return null;

                if (!_allLawyers.Any(l => l.Id == user.Id))
                    _allLawyers.Add(user);

                if (!Lawyers.Any(l => l.Id == user.Id))
                    Lawyers.Add(user);

                return user;
                }
            catch
                {
                return null;
                }
            }
        public async Task<bool> SaveAsync()
            {
            // Permission is checked again because this public method can be called without the
            // command. The message differs for editing and creating.
            if (!PermittedToSave())
                {
                Error = _isEditing ? "لا تملك صلاحية تعديل العملاء." : "لا تملك صلاحية إضافة عملاء.";
                return false;
                }
            Error = string.Empty;
            LastSavedCode = string.Empty;
            LastSavedId = 0;

            // Roles without override rights that edit a client always save the stored
            // PrimaryLawyerUserId, whatever the selector shows. For example, a team lead editing a
            // client stored with lawyer 12 saves 12 even with 15 selected. Creating, or editing
            // with override rights, uses the selected id and falls back to the selected object's
            // Id.
            int? effectivePrimaryLawyer =
                (_isEditing && !CanOverridePrimaryLawyerOnSave())
                    ? PrimaryLawyerUserId
                    : (SelectedPrimaryLawyerId ?? SelectedPrimaryLawyer?.Id);


            // Every gap is listed at once by its visible label, one per line with a leading dash.
            var missingFields = GetMissingRequiredFields(effectivePrimaryLawyer);
            if (missingFields.Count > 0)
                {
                Error =
                    "لا يمكن حفظ العميل. الحقول المطلوبة ناقصة:" + Environment.NewLine +
                    string.Join(Environment.NewLine, missingFields.Select(f => "- " + f));
                return false;
                }

            // New clients go out with Id 0 and a null Code, so the service does the numbering.
            // Text fields are trimmed and a blank email becomes null.
            var dto = new CustomerSaveDto
                {
                Id = _isEditing ? Id : 0,
                Code = _isEditing ? CustomerCode : null,

                CustomerTypeId = SelectedCustomerType?.Id ?? 0,
                Name = CustomerName?.Trim()!,
                IdOrRegNo = IdOrRegNo?.Trim(),
                MobileDialCode = SelectedMobileDialCode?.DialCode,
                Mobile = Mobile?.Trim(),
                PhoneDialCode = SelectedPhoneDialCode?.DialCode,
                Phone = Phone?.Trim(),
                Email = string.IsNullOrWhiteSpace(Email) ? null : Email.Trim(),
                NationalityIso2 = SelectedNationality?.Iso2,
                // The form's date is a calendar date: sent as UTC so the service keeps it as shown.
                RegisterDate = DateTime.SpecifyKind(RegistrationDate, DateTimeKind.Utc),
                Address = new AddressDto
                    {
                    ShortAddress = ShortAddress?.Trim(),
                    BuildingNo = BuildingNo?.Trim(),
                    Street = Street?.Trim(),
                    SubNo = SubNo?.Trim(),
                    District = District?.Trim(),
                    PostalCode = PostalCode?.Trim(),
                    City = City?.Trim(),
                    CountryIso2 = SelectedCountry?.Iso2
                    },

                // المحامي الأساسي هو القيمة املثلى للمحامي المسؤول 
                PrimaryLawyerUserId = effectivePrimaryLawyer,

                CoLawyerUserIds = CoLawyers.Select(c => c.Id).Distinct().ToList(),

                AuthorizedPersons = AuthorizedPersons
                    .Where(IsValidAuthorizedPerson)
                    .Select(a => new AuthorizedPersonDto
                        {
                        FullName = a.FullName?.Trim(),
                        Relation = a.SelectedRelation?.Trim(),
                        NationalId = a.NationalId?.Trim(),
                        DialCode = a.SelectedDialCode?.DialCode?.Trim(),
                        Mobile = a.Mobile?.Trim(),
                        NationalityIso2 = a.SelectedNationality?.Iso2,
                        Email = string.IsNullOrWhiteSpace(a.Email) ? null : a.Email.Trim(),
                        }).ToList(),

                Attachments = Attachments.Select(att => new AttachmentDto
                    {
                    Id = att.Id,
                    FileName = att.FileName,
                    ContentType = att.ContentType,
                    Bytes =  (att.IsContentLoaded ? att.Bytes : Array.Empty<byte>())!,
                    SizeBytes = att.SizeBytes,
                    CreatedAt = att.CreatedAt,
                    HasContent = att.IsContentLoaded
                    }).ToList()
                };

            // The DTO carries deduplicated co-lawyer ids, only the authorized persons with a full
            // name, and every attachment. Attachments whose bytes were never fetched are sent with
            // an empty array and HasContent false.
            var res = await _customers.CreateOrUpdateAsync(dto);
            if (!res.Success)
                {
                Error = res.Message ?? "تعذر الحفظ.";
                return false;
                }


            // A successful Message such as OK:42:ABC splits into three parts, giving LastSavedId
            // 42 and LastSavedCode ABC. Any other message leaves them at 0 and empty.
            if (!string.IsNullOrWhiteSpace(res.Message) && res.Message.StartsWith("OK:", StringComparison.OrdinalIgnoreCase))
                {
                var parts = res.Message.Split(':');
                if (parts.Length >= 3 && int.TryParse(parts[1], out var savedId))
                    {
                    LastSavedId = savedId;
                    LastSavedCode = parts[2];
                    }
                }


            // Fires only after a successful service call; this method does not change the form's
            // own Id or mode.
            OnSaved?.Invoke(this, EventArgs.Empty);
            return true;
            }

        /// <summary>
        /// Stricter than IsValid: it also requires the ID number, the mobile number with its dial
        /// code, country, nationality and every address field. The name and ID entries use the
        /// current dynamic labels, so they carry the individual or organization wording.
        /// </summary>
        private List<string> GetMissingRequiredFields(int? effectivePrimaryLawyerUserId)
            {
            var missing = new List<string>();

            if (SelectedCustomerType == null)
                missing.Add("نوع العميل");

            if (string.IsNullOrWhiteSpace(CustomerName))
                missing.Add(!string.IsNullOrWhiteSpace(NameLabel) ? NameLabel : "اسم العميل");

            if (string.IsNullOrWhiteSpace(IdOrRegNo))
                missing.Add(!string.IsNullOrWhiteSpace(IdLabel) ? IdLabel : "رقم الهوية / السجل");

            if (SelectedMobileDialCode == null)
                missing.Add("كود الجوال");

            if (string.IsNullOrWhiteSpace(Mobile))
                missing.Add("رقم الجوال");

            if (SelectedCountry == null)
                missing.Add("الدولة");

            if (SelectedNationality == null)
                missing.Add("الجنسية");

            if (string.IsNullOrWhiteSpace(ShortAddress))
                missing.Add("العنوان المختصر");

            if (string.IsNullOrWhiteSpace(BuildingNo))
                missing.Add("رقم المبنى");

            if (string.IsNullOrWhiteSpace(Street))
                missing.Add("الشارع");

            if (string.IsNullOrWhiteSpace(SubNo))
                missing.Add("الرقم الفرعي");

            if (string.IsNullOrWhiteSpace(District))
                missing.Add("الحي");

            if (string.IsNullOrWhiteSpace(PostalCode))
                missing.Add("الرمز البريدي");

            if (string.IsNullOrWhiteSpace(City))
                missing.Add("المدينة");

            // A primary lawyer is required only where RequiresPrimaryLawyerSelection says the user
            // chooses one.
            if (RequiresPrimaryLawyerSelection())
                {
                if (!effectivePrimaryLawyerUserId.HasValue || effectivePrimaryLawyerUserId.Value <= 0)
                    missing.Add("المحامي الأساسي");
                }

            // وجود مفوض واحد على الأقل
            if (SelectedCustomerTypeRequiresAuthorizedPerson() && !HasValidAuthorizedPerson())
                missing.Add("اسم مفوض واحد على الأقل");

            return missing;
            }

        /// <summary>
        /// When editing, a primary lawyer is required only for roles that can override it. When
        /// creating, it is required only for system, admin or edit-all users; without a user
        /// context it is not required.
        /// </summary>
        private bool RequiresPrimaryLawyerSelection()
            {
            if (_isEditing)
                return CanOverridePrimaryLawyerOnSave();

            return _auth != null && (_auth.IsSystem || _auth.IsAdmin || _auth.CanEditAll);
            }


        // إعادة تعيين الصفحة لإنشاء جديد
        public async Task ResetForNewAsync()
            {
            // _isEditing is cleared before Id is reset, so the form counts as new even when Id is
            // already 0 and its setter does nothing.
            _isEditing = false;
            Id = 0;
            PrimaryLawyerUserId = null;
            // The creator defaults to the current user, or 0 without a user context.
            CreatedByUserId = _auth?.UserId ?? 0;

            // The chained assignment empties every text field; CustomerCode is filled by the
            // preview below.
            CustomerName = IdOrRegNo = Mobile = Phone = Email = ShortAddress = BuildingNo = Street = SubNo = District = PostalCode = City = string.Empty;
            RegistrationDate = DateTime.Today;
            // Clearing the type makes UpdateDynamicLabels restore the neutral labels without
            // adding an authorized person.
            SelectedCustomerType = null;
            SelectedPrimaryLawyerId = null;
            SelectedPrimaryLawyer = null;

            SelectedCountry = Countries.FirstOrDefault(c => c.Iso2.Equals("SA", StringComparison.OrdinalIgnoreCase)) ?? Countries.FirstOrDefault();
            SelectedNationality = Nationalities.FirstOrDefault(n => n.Iso2.Equals("SA", StringComparison.OrdinalIgnoreCase)) ?? Nationalities.FirstOrDefault();
            SelectedMobileDialCode = DialCodes.FirstOrDefault(d => d.DialCode == "+966") ?? DialCodes.FirstOrDefault();
            SelectedPhoneDialCode = DialCodes.FirstOrDefault(d => d.DialCode == "+966") ?? DialCodes.FirstOrDefault();

            ClearAuthorizedPersons();
            Attachments.Clear();
            CoLawyers.Clear();
            if (_allLawyers.Count > 0)
                RebuildLawyerListsForCurrentUserContext();
            // Non-admin roles get themselves as primary lawyer before the code preview is awaited.
            ApplyDefaultPrimaryLawyerForNew();
            CustomerCode = await SafePreviewNextCustomerCodeAsync();

            UpdateDynamicLabels();
            OnPropertyChanged(nameof(IsValid));
            (SaveCommand as RelayCommand)?.RaiseCanExecuteChanged();
            }

        #region عمليات الجدولين الفرعيين
        public Task AddAuthorizedPersonAsync()
            {
            if (!CanModifyForm())
                return Task.CompletedTask;

            AddAuthorized();
            return Task.CompletedTask;
            }

        /// <summary>
        /// Each call returns a new path under the temp folder, named with a millisecond timestamp
        /// plus a GUID. Opening the same attachment twice therefore writes a second file instead of
        /// overwriting one a program may hold open. An empty extension becomes .bin.
        /// </summary>
        private static string BuildTempAttachmentPath(string fileName, string extension)
            {
            if (string.IsNullOrWhiteSpace(extension))
                extension = ".bin";

            var baseDir = Path.Combine(Path.GetTempPath(), "IxreNor", "CustomerAttachments");
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(baseDir);

            var stamp = DateTime.Now.ToString("yyyyMMddHHmmssfff");
            var key = $"attachment_{stamp}_{Guid.NewGuid():N}{extension}";
            return Path.Combine(baseDir, key);
            }

        private static void OpenTempFile(string tempPath)
            {
            var folder = Path.GetDirectoryName(tempPath) ?? Path.GetTempPath();
            // PDFs first try the fixed list of reader installations. Other files, and PDFs with no
            // reader found, go to the shell's default handler for their type.
            if (Path.GetExtension(tempPath).Equals(".pdf", StringComparison.OrdinalIgnoreCase) &&
                TryOpenWithPdfReader(tempPath, folder))
                {
                return;
                }

            // If the shell launch throws, explorer.exe is started with the quoted path instead. An
            // exception from that fallback reaches OpenAttachmentAsync, which shows a generic
            // message.
            try
                {
                // فتح الملف من موقعه تحت مسار آمن في %TEMP%
                var startInfo = new System.Diagnostics.ProcessStartInfo
                    {
                    FileName = tempPath,
                    UseShellExecute = true,
                                        Verb = "open",
                    WorkingDirectory = folder,
                    WindowStyle = System.Diagnostics.ProcessWindowStyle.Normal
                    };

                System.Diagnostics.Process.Start(startInfo);
                }
            catch
                {
                // محاولة جلب الملف في الحالات التي تفشل فيها الصدفة بسبب المسار.
                System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo
                        {
                        FileName = "explorer.exe",
                        Arguments = $"\"{tempPath}\"",
                        UseShellExecute = false,
                        WindowStyle = System.Diagnostics.ProcessWindowStyle.Normal
                        });
                }
            }

        /// <summary>
        /// Tries each hard-coded reader path that exists, in order, and stops at the first that
        /// starts. It returns false when none exists or every start throws; the file path is quoted
        /// so spaces in it survive.
        /// </summary>
        private static bool TryOpenWithPdfReader(string tempPath, string workingDirectory)
            {
            var candidates = new[]
                {
                    @"C:\Program Files\Adobe\Acrobat DC\Acrobat\Acrobat.exe",
                    @"C:\Program Files (x86)\Adobe\Acrobat DC\Acrobat\Acrobat.exe",
                    @"C:\Program Files\Adobe\Acrobat Reader DC\Reader\AcroRd32.exe",
                    @"C:\Program Files (x86)\Adobe\Acrobat Reader DC\Reader\AcroRd32.exe"
                };

            foreach (var exe in candidates)
                {
                if (!File.Exists(exe))
                    continue;

                try
                    {
                    var startInfo = new System.Diagnostics.ProcessStartInfo
                        {
                        FileName = exe,
                        Arguments = $"/n \"{tempPath}\"",
                        UseShellExecute = false,
                        WorkingDirectory = workingDirectory,
                        WindowStyle = System.Diagnostics.ProcessWindowStyle.Normal
                        };

                    System.Diagnostics.Process.Start(startInfo);
                    return true;
                    }
                catch
                    {
                    // جرب القارئ التالي.
                    }
                }

            return false;
            }

        private async Task OpenAttachmentAsync(AttachmentViewModel att)
            {
            if (att == null)
                return;

            try
                {
                // Bytes are fetched only for a stored attachment (Id > 0) of a saved client, and
                // the query matches both the attachment id and this client's Id.
                if (!att.IsContentLoaded && att.Id > 0 && Id > 0)
                    {
                    using var db = AppDbContextFactory.CreateDbContext();
                    var bytes = await db.Set<CustomerAttachment>()
                        .AsNoTracking()
                        .Where(a => a.Id == att.Id && a.CustomerId == Id)
                        .Select(a => a.Bytes)
                        .FirstOrDefaultAsync();

                    if (bytes == null)
                    {
                        MessageBox.Show("تعذر تحميل المرفق.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }

                    // The fetched bytes stay on the view model, so the next open needs no query
                    // and a later save sends them with HasContent true.
                    att.Bytes = bytes;
                    att.SizeBytes = bytes.Length;
                    att.IsContentLoaded = true;
                    }

                var bytesToOpen = att.Bytes ?? Array.Empty<byte>();
                // Empty content is reported instead of writing an empty temp file.
                if (bytesToOpen.Length == 0)
                    {
                    MessageBox.Show("تعذر فتح المرفق لأن محتواه فارغ أو لم يتم تحميله.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                    }

                // The extension comes from the stored file name so the shell can choose a program;
                // names without one get .bin.
                var ext = Path.GetExtension(att.FileName);
                if (string.IsNullOrWhiteSpace(ext))
                    ext = ".bin";

                var tempPath = BuildTempAttachmentPath(att.FileName, ext);
                // The bytes are written to disk first because the external program is given a file
                // path.
                await File.WriteAllBytesAsync(tempPath, bytesToOpen);
                OpenTempFile(tempPath);
                }
            catch
                {
                // Every failure, whether in the query, the write or the launch, ends in this same
                // message; nothing is rethrown.
                MessageBox.Show("تعذر فتح المرفق.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }

        public async Task AddAttachmentAsync()
            {
            if (!CanModifyForm())
                return;

            // Several files can be picked at once. Each is read fully into memory and stays there
            // until the client is saved.
            var ofd = new OpenFileDialog
                {
                Title = "اختيار المرفقات",
                Multiselect = true,
                Filter = "كل الملفات|*.*"
                };

            if (ofd.ShowDialog() == true)
                {
                foreach (var path in ofd.FileNames)
                    {
                    try
                        {
                        var bytes = await File.ReadAllBytesAsync(path);
                        // The extension is taken without its dot and lower-cased, so REPORT.PDF
                        // maps to application/pdf; any unlisted extension maps to
                        // application/octet-stream.
                        var ext = Path.GetExtension(path)?.Trim('.').ToLowerInvariant();
                        var ct = ext switch
                            {
                                "pdf" => "application/pdf",
                                "jpg" or "jpeg" => "image/jpeg",
                                "png" => "image/png",
                                "doc" => "application/msword",
                                "docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
                                "xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                                "xls" => "application/vnd.ms-excel",
                                _ => "application/octet-stream"
                                };
                                        // Id 0 marks the attachment as new; its name and content
                                        // type go through the storage normalizers before being
                                        // kept.
                                        Attachments.Add(new AttachmentViewModel
                        {
                        Id = 0,
                        FileName = IxreNor.Helpers.AttachmentFileNameHelper.NormalizeFileNameForStorage(Path.GetFileName(path), "file"),
                        ContentType = IxreNor.Helpers.AttachmentFileNameHelper.NormalizeContentTypeForStorage(ct),
                        SizeBytes = bytes.Length,
                        IsContentLoaded = true,
                        Bytes = bytes,
                        CreatedAt = DateTime.Now
                        });
                    }
                    catch
                        {
                        // تجاوز الملف إن تعذّر قراءته
                        }
                    }
                }
            }

        /// <summary>
        /// The dialog is owned by the active window, or the main window when none is active. Cancel
        /// returns null, and a confirmed name comes back trimmed.
        /// </summary>
        private static string? PromptForAttachmentName(string? currentName)
            {
            var dialog = new RenameDialog(currentName);
            var owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
                        ?? Application.Current?.MainWindow;
            if (owner != null)
                dialog.Owner = owner;

            return dialog.ShowDialog() == true ? dialog.NewName?.Trim() : null;
            }

        /// <summary>
        /// Adds one lawyer without asking. If the selected primary lawyer is not yet a co-lawyer,
        /// it is added. Otherwise the first lawyer other than the primary is taken, or, if that one
        /// is already a co-lawyer, the first that is neither. Example: primary 5, lawyers [5, 7,
        /// 9], CoLawyers holding 5 and 7 gives 9. Nothing is added when no candidate remains.
        /// </summary>
        public Task AddCoLawyerAsync()
            {
            if (!CanModifyForm())
                return Task.CompletedTask;

            UserDto? candidate = null;

            if (SelectedPrimaryLawyer != null &&
                !CoLawyers.Any(l => l.Id == SelectedPrimaryLawyer.Id))
                {
                candidate = SelectedPrimaryLawyer;
                }
            else
                {
                candidate = _allLawyers.FirstOrDefault(l =>
                    (SelectedPrimaryLawyer == null || l.Id != SelectedPrimaryLawyer.Id));

                if (candidate != null && CoLawyers.Any(l => l.Id == candidate.Id))
                    {
                    candidate = _allLawyers.FirstOrDefault(l =>
                        !CoLawyers.Any(c => c.Id == l.Id) &&
                        (SelectedPrimaryLawyer == null || l.Id != SelectedPrimaryLawyer.Id));
                    }
                }

            if (candidate != null)
                CoLawyers.Add(candidate);

            return Task.CompletedTask;
            }
        private Task OpenCoLawyersPopupAsync()
            {
            AvailableCoLawyers.Clear();

            // The popup leaves out the selected primary lawyer, or the current user when none is
            // selected.
            int? primaryId = SelectedPrimaryLawyerId ?? _auth?.UserId;

            // Current co-lawyers start ticked; the HashSet gives a constant-time check per lawyer.
            var selectedIds = CoLawyers.Select(c => c.Id).ToHashSet();

            foreach (var lawyer in _allLawyers.Where(l => !primaryId.HasValue || l.Id != primaryId.Value))
                {
                // New objects are created on each open, so ticks changed and then closed without
                // applying leave CoLawyers unchanged.
                AvailableCoLawyers.Add(new SelectableUserDto
                    {
                    Id = lawyer.Id,
                    FullName = lawyer.FullName,
                    IsSelected = selectedIds.Contains(lawyer.Id)
                    });
                }

            IsCoLawyersPopupOpen = true;
            return Task.CompletedTask;
            }

        /// <summary>
        /// Rebuilds CoLawyers from the ticked ids in _allLawyers order and skips the primary
        /// lawyer. Only lawyers present in _allLawyers can enter the list this way.
        /// </summary>
        private void ApplyCoLawyersSelection()
            {
            var primaryId = SelectedPrimaryLawyerId;

            var selectedIds = AvailableCoLawyers
                .Where(x => x.IsSelected)
                .Select(x => x.Id)
                .ToHashSet();

            CoLawyers.Clear();

            foreach (var lawyer in _allLawyers)
                {
                if (!selectedIds.Contains(lawyer.Id))
                    continue;

                if (primaryId.HasValue && lawyer.Id == primaryId.Value)
                    continue;

                CoLawyers.Add(lawyer);
                }

            IsCoLawyersPopupOpen = false;
            // CoLawyers already reports its item changes; this extra notification makes bindings
            // to the property itself read it again.
            OnPropertyChanged(nameof(CoLawyers));
            }
        #endregion
        #region AUTHORIZED PERSONS
        /// <summary>
        /// The default list is used when stored persons are loaded, before UpdateDynamicLabels
        /// gives each person the individual or organization list. The default and organization
        /// lists hold the same entries.
        /// </summary>
        private static readonly string[] _defaultRelationOptions = { "مالك", "مدير", "موظف", "وكيل", "مفوّض بالتوقيع", "ممثّل قانوني" };
        private static readonly string[] _indRelationOptions = { "العميل نفسه", "وكيل شرعي", "ولي أمر", "وصي", "محرم", "مفوّض" };
        private static readonly string[] _orgRelationOptions = { "مالك", "مدير", "موظف", "وكيل", "مفوّض بالتوقيع", "ممثّل قانوني" };

        /// <summary>
        /// A new person starts blank, with the relation list for the current kind and its first
        /// entry selected. It copies the client's mobile dial code, or the first dial code, and the
        /// client's nationality as defaults.
        /// </summary>
        private void AddAuthorized()
            {
            var ap = new AuthorizedPersonViewModel
                {
                FullName = string.Empty,
                NationalId = string.Empty,
                Mobile = string.Empty,
                Email = string.Empty,
                RelationOptions = new ObservableCollection<string>(IsOrganization ? _orgRelationOptions : _indRelationOptions),
                SelectedRelation = (IsOrganization ? _orgRelationOptions : _indRelationOptions).FirstOrDefault(),
                SelectedDialCode = SelectedMobileDialCode ?? DialCodes.FirstOrDefault(),
                SelectedNationality = SelectedNationality,
                };

            AddAuthorizedPersonToCollection(ap);

            OnPropertyChanged(nameof(IsValid));
            (SaveCommand as RelayCommand)?.RaiseCanExecuteChanged();
            }

        /// <summary>
        /// Three states. With no type, the neutral labels show and both flags are false. A type
        /// that needs no authorized person is treated as individual; one that needs one is treated
        /// as organization. In both typed cases, every person's relation options are replaced, and
        /// a relation missing from the new list resets to its first entry.
        /// </summary>
        private void UpdateDynamicLabels()
            {
            if (SelectedCustomerType == null)
                {
                NameLabel = "اسم المنشأة / العميل";
                IdLabel = "السجل التجاري / الهوية";
                IsIndividual = false;
                IsOrganization = false;
                }
            else if (!SelectedCustomerTypeRequiresAuthorizedPerson())
                {
                // Any type that needs no authorized person lands here, including a non-individual
                // one, and gets the individual labels and relations.
                NameLabel = "اسم العميل";
                IdLabel = "رقم الهوية";
                IsIndividual = true;
                IsOrganization = false;

                // خيارات العلاقة لفرد
                foreach (var ap in AuthorizedPersons)
                    {
                    ap.RelationOptions = new ObservableCollection<string>(_indRelationOptions);
                    if (string.IsNullOrWhiteSpace(ap.SelectedRelation) || !ap.RelationOptions.Contains(ap.SelectedRelation))
                        ap.SelectedRelation = _indRelationOptions.FirstOrDefault();
                    }
                }
            else
                {
                // Organizations always get at least one authorized-person row. IsOrganization is
                // set just before that row is added, so AddAuthorized uses the organization
                // relations.
                NameLabel = "اسم المنشأة";
                IdLabel = "السجل التجاري / رقم الترخيص";
                IsIndividual = false;
                IsOrganization = true;

                // للمؤسسة أضف مفوضاً افتراضياً إن لم يوجد
                if (AuthorizedPersons.Count == 0)
                    AddAuthorized();

                foreach (var ap in AuthorizedPersons)
                    {
                    ap.RelationOptions = new ObservableCollection<string>(_orgRelationOptions);
                    if (string.IsNullOrWhiteSpace(ap.SelectedRelation) || !ap.RelationOptions.Contains(ap.SelectedRelation))
                        ap.SelectedRelation = _orgRelationOptions.FirstOrDefault();
                    }
                }

            // The type may have changed whether an authorized person is required, so validity and
            // Save are refreshed.
            OnPropertyChanged(nameof(IsValid));
            (SaveCommand as RelayCommand)?.RaiseCanExecuteChanged();
            }
        /// <summary>
        /// Individual types never need an authorized person. For other types, CustomerTypeRules
        /// decides from the type's NameAr and NameEn, so renaming a type can change the outcome.
        /// </summary>
        private bool SelectedCustomerTypeRequiresAuthorizedPerson()
            {
            if (SelectedCustomerType == null)
                return false;

            if (SelectedCustomerType.IsIndividual)
                return false;

            return CustomerTypeRules.RequiresAuthorizedPerson(
                SelectedCustomerType.NameAr,
                SelectedCustomerType.NameEn);
            }

        private bool HasValidAuthorizedPerson()
            {
            return AuthorizedPersons.Any(IsValidAuthorizedPerson);
            }

        /// <summary>
        /// A person counts only when FullName is not blank; no other field is checked, and
        /// SaveAsync drops persons that fail this test.
        /// </summary>
        private static bool IsValidAuthorizedPerson(AuthorizedPersonViewModel? ap)
            {
            return !string.IsNullOrWhiteSpace(ap?.FullName);
            }
        /// <summary>
        /// Detaching before attaching keeps a single handler even if the same person is added
        /// twice.
        /// </summary>
        private void AddAuthorizedPersonToCollection(AuthorizedPersonViewModel ap)
            {
            ap.PropertyChanged -= AuthorizedPerson_PropertyChanged;
            ap.PropertyChanged += AuthorizedPerson_PropertyChanged;
            AuthorizedPersons.Add(ap);
            }

        private void RemoveAuthorizedPerson(AuthorizedPersonViewModel ap)
            {
            ap.PropertyChanged -= AuthorizedPerson_PropertyChanged;
            AuthorizedPersons.Remove(ap);
            }

        /// <summary>
        /// Handlers are detached from every person before the clear, so removed persons no longer
        /// refresh validity.
        /// </summary>
        private void ClearAuthorizedPersons()
            {
            foreach (var ap in AuthorizedPersons.ToList())
                ap.PropertyChanged -= AuthorizedPerson_PropertyChanged;

            AuthorizedPersons.Clear();
            }

        /// <summary>
        /// Only a FullName change, or a notification with no property name (meaning all
        /// properties), can change IsValid, so other edits do not touch the Save button.
        /// </summary>
        private void AuthorizedPerson_PropertyChanged(object? sender, PropertyChangedEventArgs e)
            {
            if (string.IsNullOrWhiteSpace(e.PropertyName) || e.PropertyName == nameof(AuthorizedPersonViewModel.FullName))
                {
                OnPropertyChanged(nameof(IsValid));
                (SaveCommand as RelayCommand)?.RaiseCanExecuteChanged();
                }
            }

        /// <summary>
        /// System, admin and edit-all users, and a missing user context, keep whatever is selected.
        /// Other roles have themselves preselected when they appear in _allLawyers. Before lawyers
        /// are loaded nothing happens, and RefreshLawyersFromLookupAsync calls this again once they
        /// arrive.
        /// </summary>
        private void ApplyDefaultPrimaryLawyerForNew()
            {
            if (_auth == null || _auth.IsAdmin || _auth.IsSystem || _auth.CanEditAll)
                {
                return;
                }

            if (_allLawyers.Count == 0)
            {
                return;
            }

            var me = _allLawyers.FirstOrDefault(l => l.Id == _auth.UserId);

            if (me != null)
                {
                SelectedPrimaryLawyer = me;          // كائن UserDto
                SelectedPrimaryLawyerId = me.Id;     // المعرف
                }
            }
        #endregion
        /// <summary>
        /// Formats the peeked counter for display, or formats the fixed fallback value when that
        /// fails, so callers always get a code to show. The value is never sent when saving a new
        /// client.
        /// </summary>
        private async Task<string> SafePreviewNextCustomerCodeAsync()
            {
            try
                {
                var next = await NumberingService.PeekNextCounterAsync();
                return NumberingService.FormatForDisplay(next);
                }
            catch
                {
                return NumberingService.FormatForDisplay(100L);
                }
            }

        /// <summary>
        /// Builds the selector list by role. System, admin and edit-all users, or a missing
        /// context, see all lawyers. Other roles editing a client see only its stored primary
        /// lawyer, or nothing when there is none or it is not found. Other roles creating a client
        /// see only themselves. While _allLawyers is empty, Lawyers is left as it was.
        /// </summary>
        private void RebuildLawyerListsForCurrentUserContext()
            {
            if (_allLawyers.Count == 0)
                return;

            Lawyers.Clear();
            if (_auth == null || _auth.IsSystem || _auth.IsAdmin || _auth.CanEditAll)
                {
                foreach (var lawyer in _allLawyers)
                    Lawyers.Add(lawyer);
                return;
                }

            if (_isEditing)
                {
                    if (PrimaryLawyerUserId.HasValue)
                    {
                        var assignedLawyer = _allLawyers.FirstOrDefault(l => l.Id == PrimaryLawyerUserId.Value);
                        if (assignedLawyer != null)
                            Lawyers.Add(assignedLawyer);
                        return; 
                    }
                return;
                }

            var me = _allLawyers.FirstOrDefault(l => l.Id == _auth.UserId);
            if (me != null)
                Lawyers.Add(me);
            }

        /// <summary>
        /// Starts from all-false and grants by role. No context keeps everything false.
        /// System, admin or edit-all gives everything. A primary lawyer, team lead or plain
        /// lawyer gets view, create and edit. An associate gets view only. Any other role keeps
        /// everything false.
        /// </summary>
        private void RecomputePermissions()
            {
            _canView = _canCreate = _canEdit = _canDelete = _canChangePrimaryLawyer = false;

            if (_auth == null)
                {
                RaisePermsChanged();
                return;
                }
            // مدير النظام والمدير
            if (_auth.IsSystem || _auth.IsAdmin || _auth.CanEditAll)
                {
                _canView = _canCreate = _canEdit = _canDelete = _canChangePrimaryLawyer = true;
                RaisePermsChanged();
                return;
                }

            // A role counts if HasRole reports it or Roles contains it, ignoring case.
            bool isPrimaryLawyer = _auth.HasRole("Lawyer.Primary")
                                   || _auth.Roles.Contains("Lawyer.Primary", StringComparer.OrdinalIgnoreCase);

            bool isLawyerAssociate = _auth.HasRole("Lawyer.Associate")
                                     || _auth.Roles.Contains("Lawyer.Associate", StringComparer.OrdinalIgnoreCase);

            bool isTeamLead = _auth.IsTeamLead;

            // A plain lawyer holds the lawyer role but neither the primary nor the associate role.
            // An associate who is also a team lead gets team-lead rights, because that branch is
            // tested first.
            bool isGeneralLawyer = _auth.Roles.Contains("lawyer", StringComparer.OrdinalIgnoreCase)
                                   && !isPrimaryLawyer
                                   && !isLawyerAssociate;

            if (isPrimaryLawyer || isTeamLead || isGeneralLawyer)
                {
                _canView = _canCreate = _canEdit = true;
                _canDelete = _canChangePrimaryLawyer = false;
                }
            else if (isLawyerAssociate)
                {
                _canView = true;
                _canCreate = _canEdit = _canDelete = _canChangePrimaryLawyer = false;
                }
            // الأدوار الأخرى تبقى كل صلاحياتها false
            RaisePermsChanged();
            }
        /// <summary>
        /// True with no user context and for system, admin and edit-all users. It decides both
        /// whether the selected primary lawyer is saved when editing and whether one is required
        /// then.
        /// </summary>
        private bool CanOverridePrimaryLawyerOnSave()
            {
            if (_auth == null)
                return true;

            // مدير النظام
            if (_auth.IsSystem)
                return true;

            // أدمن أو صلاحية تحرير شامل
            if (_auth.IsAdmin || _auth.CanEditAll)
                return true;
            return false;
            }
        private void RaisePermsChanged()
            {
            OnPropertyChanged(nameof(CanView));
            OnPropertyChanged(nameof(CanCreate));
            OnPropertyChanged(nameof(CanEdit));
            OnPropertyChanged(nameof(CanDelete));
            OnPropertyChanged(nameof(CanChangePrimaryLawyer));
            (SaveCommand as RelayCommand)?.RaiseCanExecuteChanged();
                        // Besides SaveCommand, asks WPF to re-query every command's can-execute
                        // state, since all form commands depend on these flags.
                        CommandManager.InvalidateRequerySuggested();
            }

        // تدفع الحفظ
        private bool PermittedToSave() =>
            (_isEditing && _canEdit) || (!_isEditing && _canCreate);

        /// <summary>
        /// Same rule as PermittedToSave: edit rights for an existing client, create rights for a
        /// new one. Every form-changing command checks it.
        /// </summary>
        private bool CanModifyForm() =>
            (_isEditing && _canEdit) || (!_isEditing && _canCreate);
        #region INotifyPropertyChanged helpers
        protected void OnPropertyChanged([CallerMemberName] string? name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>
        /// Compares with object.Equals, so an equal value raises nothing. A real change notifies
        /// the property and refreshes Save's can-execute, because any field may affect IsValid. The
        /// returned bool tells callers whether a change happened.
        /// </summary>
        protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
            {
            if (Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(name);
            (SaveCommand as RelayCommand)?.RaiseCanExecuteChanged();
            return true;
            }
        #endregion
        
        }
    }
