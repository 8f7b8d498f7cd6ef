/*
 * Backs a WPF form that creates or edits one power-of-attorney record, together with its customer,
 * dates, status, notes and in-memory file attachments. Property setters raise change notifications
 * and, while editing, call TrySwitchToNewModeIfCleared so that a fully cleared form drops back to
 * insert mode. The constructor subscribes to customer-change events on AppEvents by reflection and
 * starts an asynchronous customer load, which filters customers by the AuthContext's roles and
 * permissions and is serialized by a semaphore. LoadFromEntityAsync fills the form from an entity
 * and its stored attachments. SaveAsync validates, resolves Gregorian and Hijri dates, rejects
 * duplicate numbers and then updates or inserts through a fresh DbContext before resetting the
 * form and raising the navigation events. Dispose removes the static event subscriptions.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using IxreNor.Common;
using IxreNor.Entities;
using IxreNor.Infrastructure;
using IxreNor.Infrastructure.Auth;
using IxreNor.Services;

namespace IxreNor.ViewModels
{
    /// <summary>
    /// ViewModel للتوكيلات الرسمية مع:
    /// - عميل (اختيار + محامِ أساسي).
    /// - بيانات الوكالة (رقم الوكالة، الصادرة له، تواريخ الصدور/الانتهاء + هجري اختياري).
    /// - حالة وسريان و ملاحظات.
    /// - مرفقات متعددة (PDF/صور/مستندات).
    /// </summary>
    public sealed class PowersOfAttorneyWizardViewModel : INotifyPropertyChanged, IDisposable
    {
        // =======================
        // ثابتات واجهة العنوان/الوضعية
        // =======================

        private string _headerTitle = "توكيل جديد";
        private string _saveStatusMessage = string.Empty;

        // =======================
        // سياق المستخدم + وضع العمل
        // =======================
        private readonly AuthContext _authContext;
        /// <summary>
        /// True only between a successful LoadFromEntityAsync and the next PrepareForNew. SaveAsync
        /// uses it to choose update over insert and to exclude the edited row from the duplicate
        /// check.
        /// </summary>
        private bool _isEditing;
        /// <summary>
        /// Key of the record being edited, or 0 when not editing. SaveAsync updates only when this
        /// is above zero and _isEditing is also true.
        /// </summary>
        private int _editingId;

        // =======================
        // حالة زر الحفظ
        // =======================
        private bool _canSave;

        // =======================
        // تبويب البيانات الأساسية
        // =======================

        // عملاء
        public ObservableCollection<CustomerLookupItem> Customers { get; }
        /// <summary>
        /// Guards HookCustomersChangedEvents against subscribing twice;
        /// UnhookCustomersChangedEvents clears it again.
        /// </summary>
        private bool _didHookCustomersChangedEvents;
        /// <summary>
        /// Each event paired with the exact delegate added to it, kept so the unhook step can
        /// remove those same delegate instances from the static events.
        /// </summary>
        private readonly List<(System.Reflection.EventInfo ev, Delegate handler)> _customerEventSubscriptions = new();
        /// <summary>
        /// Debounce counter for customer-change events: each event takes the next value, and only
        /// the call still holding the latest value after the delay reloads.
        /// </summary>
        private int _customersRefreshRequestId;

        private CustomerLookupItem? _selectedCustomer;
        /// <summary>
        /// Full loaded lookup list, replaced wholesale by each load. LoadFromEntityAsync searches
        /// it by Id and appends customers that it fetches directly.
        /// </summary>
        private List<CustomerLookupItem> _allCustomers = new();
        /// <summary>
        /// Lets only one customer load run at a time. TryInitLookupsAsync waits zero time on it, so
        /// a caller arriving during a load returns at once instead of queuing.
        /// </summary>
        private readonly SemaphoreSlim _customersLookupGate = new(1, 1);
        public CustomerLookupItem? SelectedCustomer
        {
            get => _selectedCustomer;
            set
            {
                // Set returns false when the same instance is assigned again, so the linked fields
                // are rewritten only on a real change. Reference equality applies because
                // CustomerLookupItem has no Equals override.
                if (Set(ref _selectedCustomer, value))
                {
                    if (value != null)
                    {
                        // Choosing a customer also sets CustomerId and shows that customer's
                        // resolved lawyer name, or an empty string when none was found.
                        CustomerId = value.Id;
                        SelectedLawyerName = value.PrimaryLawyerName ?? string.Empty;
                    }
                    else
                    {
                        CustomerId = null;
                        SelectedLawyerName = string.Empty;
                    }

                    // Clearing the customer can be the last step in emptying an edited form, so
                    // the mode check runs here as well as in each field setter.
                    TrySwitchToNewModeIfCleared();
                }
            }
        }

        // بيانات الوكالة
        private int? _customerId;
        private string? _selectedLawyerName;
        private string? _powerNumber;
        private string? _principalName;
        private string _status;
        private string? _issueDateText;
        private string? _expiryDateText;
        private string? _issueDateHijriText;
        private string? _expiryDateHijriText;
        private string? _notes;
        private bool _isActive = true;

        /// <summary>
        /// LoadFromEntityAsync assigns this directly, and SaveAsync rejects a null value or one of
        /// zero or below before doing anything else.
        /// </summary>
        public int? CustomerId
        {
            get => _customerId;
            set
            {
                if (Set(ref _customerId, value))
                    TrySwitchToNewModeIfCleared();
            }
        }

        public string? SelectedLawyerName
        {
            get => _selectedLawyerName;
            set => Set(ref _selectedLawyerName, value);
        }

        /// <summary>
        /// Changing IsActive runs the mode check, but the check does not count IsActive or Status
        /// as data, so these two alone never keep the form in edit mode.
        /// </summary>
        public bool IsActive
        {
            get => _isActive;
            set
            {
                if (Set(ref _isActive, value))
                    TrySwitchToNewModeIfCleared();
            }
        }

        public string? PowerNumber
        {
            get => _powerNumber;
            set
            {
                if (Set(ref _powerNumber, value))
                    TrySwitchToNewModeIfCleared();
            }
        }

        public string? PrincipalName
        {
            get => _principalName;
            set
            {
                if (Set(ref _principalName, value))
                    TrySwitchToNewModeIfCleared();
            }
        }

        // حالة وسريان
        public ObservableCollection<string> Statuses { get; }

        /// <summary>
        /// Not nullable. The constructor and PrepareForNew set the first entry of Statuses, and
        /// both load and save substitute that same default when the value is blank.
        /// </summary>
        public string Status
        {
            get => _status;
            set
            {
                if (Set(ref _status, value))
                    TrySwitchToNewModeIfCleared();
            }
        }

        /// <summary>
        /// Holds Gregorian text as typed. SaveAsync parses it through PowerOfAttorneyDateHelper,
        /// and loading fills it in yyyy-MM-dd format with the invariant culture.
        /// </summary>
        public string? IssueDateText
        {
            get => _issueDateText;
            set
            {
                if (Set(ref _issueDateText, value))
                    TrySwitchToNewModeIfCleared();
            }
        }

        public string? ExpiryDateText
        {
            get => _expiryDateText;
            set
            {
                if (Set(ref _expiryDateText, value))
                    TrySwitchToNewModeIfCleared();
            }
        }

        /// <summary>
        /// Either this or IssueDateText must be non-blank to save. When both parse, the Gregorian
        /// text decides the stored date and this text is stored as typed.
        /// </summary>
        public string? IssueDateHijriText
        {
            get => _issueDateHijriText;
            set
            {
                if (Set(ref _issueDateHijriText, value))
                    TrySwitchToNewModeIfCleared();
            }
        }

        public string? ExpiryDateHijriText
        {
            get => _expiryDateHijriText;
            set
            {
                if (Set(ref _expiryDateHijriText, value))
                    TrySwitchToNewModeIfCleared();
            }
        }

        // ملاحظات
        public string? Notes
        {
            get => _notes;
            set
            {
                if (Set(ref _notes, value))
                    TrySwitchToNewModeIfCleared();
            }
        }

        /// <summary>إذا كانت الشاشة في وضع تعديل لكنها فُرّغت عبر المسح السريع، تحوّل إلى وضع جديد تلقائيًا.</summary>
        private void TrySwitchToNewModeIfCleared()
        {
            // Does nothing in insert mode, which also prevents recursion: PrepareForNew clears
            // _isEditing before it resets the fields, so the setters it triggers return here at
            // once.
            try
            {
                if (!_isEditing)
                    return;

                // Example: while editing, the user erases the number, principal, dates, notes and
                // customer. The last of those setters finds nothing left, and PrepareForNew drops
                // _editingId, so the next save inserts a new record instead of updating.
                var hasAnyData =
                    CustomerId.HasValue ||
                    !string.IsNullOrWhiteSpace(PowerNumber) ||
                    !string.IsNullOrWhiteSpace(PrincipalName) ||
                    !string.IsNullOrWhiteSpace(IssueDateText) ||
                    !string.IsNullOrWhiteSpace(ExpiryDateText) ||
                    !string.IsNullOrWhiteSpace(IssueDateHijriText) ||
                    !string.IsNullOrWhiteSpace(ExpiryDateHijriText) ||
                    !string.IsNullOrWhiteSpace(Notes);

                if (!hasAnyData)
                {
                    PrepareForNew();
                }
            }
            catch { }
        }

        // =======================
        // تبويب المرفقات
        // =======================

        public ObservableCollection<AttachmentItem> Attachments { get; }

        private AttachmentItem? _selectedAttachment;
        /// <summary>
        /// Fallback target for OnOpenAttachment when the command is invoked without a parameter.
        /// </summary>
        public AttachmentItem? SelectedAttachment
        {
            get => _selectedAttachment;
            set => Set(ref _selectedAttachment, value);
        }

        // =======================
        // عنوان الشاشة ورسالة الحالة
        // =======================

        public string HeaderTitle
        {
            get => _headerTitle;
            set => Set(ref _headerTitle, value);
        }

        public string SaveStatusMessage
        {
            get => _saveStatusMessage;
            set => Set(ref _saveStatusMessage, value);
        }

        /// <summary>
        /// SaveAsync clears this while it runs and restores it in its finally block. It also gates
        /// the save and add-attachment commands, and SaveAsync returns false at once when it is
        /// already false.
        /// </summary>
        public bool CanSave
        {
            get => _canSave;
            set => Set(ref _canSave, value);
        }

        // =======================
        // أوامر
        // =======================

        public ICommand AddAttachmentCommand { get; }
        public ICommand OpenAttachmentCommand { get; }
        public ICommand RenameAttachmentCommand { get; }
        public ICommand DeleteAttachmentCommand { get; }

        public ICommand SaveCommand { get; }
        public ICommand CancelCommand { get; }

        /// <summary>
        /// Raised after a successful save and on cancel, both times after PrepareForNew has reset
        /// the form.
        /// </summary>
        public event EventHandler? RequestBackToList;

        // سماح للشاشة الأم بالانتقال بعد الحفظ
        public event EventHandler<int>? RequestAfterSaved;

        // نمط قديم (بدون AuthContext) مع الحفاظ على التوافق
        public PowersOfAttorneyWizardViewModel()
            : this(AuthService.GetCurrentUser())
        {
        }

        /// <summary>
        /// Sets every default while _isEditing is false, so the setters' mode check returns
        /// immediately. The customer load starts without being awaited, so Customers fills in later
        /// when it completes; the load swallows its own failures.
        /// </summary>
        public PowersOfAttorneyWizardViewModel(AuthContext authContext)
        {
            _authContext = authContext;

            HeaderTitle = "توكيل جديد";
            Customers = new ObservableCollection<CustomerLookupItem>();
            Statuses = new ObservableCollection<string>
            {
                "ساري",
                "منتهي",
                "ملغي"
            };
            Attachments = new ObservableCollection<AttachmentItem>();
            IsActive = true;
            Status = "ساري";
            SaveStatusMessage = "جاهز للحفظ.";
            CanSave = true;
            _isEditing = false;
            _editingId = 0;

            // أوامر المرفقات
            AddAttachmentCommand = new RelayCommand(_ => OnAddAttachment(), _ => CanSave);
            // Open and rename can always execute; open falls back to SelectedAttachment when no
            // item is passed.
            OpenAttachmentCommand = new RelayCommand(param => OnOpenAttachment(param), _ => true);
            RenameAttachmentCommand = new RelayCommand(param => OnRenameAttachment(param as AttachmentItem), _ => true);
            // Delete is enabled only for an item currently in Attachments, so a stale command
            // parameter cannot remove anything.
            DeleteAttachmentCommand = new RelayCommand(param => OnDeleteAttachment(param as AttachmentItem),
                param => param is AttachmentItem a && Attachments.Contains(a));

            // أوامر الحفظ والإلغاء
            SaveCommand = new RelayCommand(async _ => await SaveAsync(), _ => CanSave);
            // Cancel resets the form and asks the host to return to the list; nothing is written
            // to the database.
            CancelCommand = new RelayCommand(_ => OnCancel(), _ => true);

            // Subscribes this instance to static AppEvents events, which keep it reachable until
            // Dispose removes the handlers.
            HookCustomersChangedEvents();
            // Fire-and-forget: the discarded task catches its own exceptions, and the constructor
            // returns before any customer is listed.
            _ = TryInitLookupsAsync();
        }

        // =======================
        // نماذج مساعدة للعرض
        // =======================

        public sealed class CustomerLookupItem
        {
            /// <summary>
            /// Database key of the customer, copied into CustomerId on selection. Lookups and
            /// reselection after a reload match on it, because the items are rebuilt on each load.
            /// </summary>
            public int Id { get; set; }
            public string Display { get; set; } = string.Empty;

            /// <summary>الاسم المعروض للمحامي الأساسي.</summary>
            public string? PrimaryLawyerName { get; set; }

            /// <summary>معرّف المحامي الأساسي (قد يكون null).</summary>
            public int? PrimaryLawyerUserId { get; set; }

            /// <summary>من أنشأ العميل أصلاً (احتياطي).</summary>
            public int CreatedByUserId { get; set; }
        }

        /// <summary>
        /// Attachment held fully in memory by the form. Nothing is written until SaveAsync copies
        /// FileName, ContentType, Bytes and CreatedAt into new attachment entities. SizeBytes is
        /// not copied; loading rebuilds it from the byte length.
        /// </summary>
        public sealed class AttachmentItem : INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler? PropertyChanged;

            private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
            {
                // Equals on a byte array compares references, so assigning a new array with the
                // same content still raises a change.
                if (Equals(field, value)) return false;
                field = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
                return true;
            }

            private void OnPropertyChanged([CallerMemberName] string? name = null)
                => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

            private string _fileName = string.Empty;
            public string FileName { get => _fileName; set => Set(ref _fileName, value); }

            private string _contentType = string.Empty;
            public string ContentType { get => _contentType; set => Set(ref _contentType, value); }

            private long _sizeBytes;
            public long SizeBytes
            {
                get => _sizeBytes;
                // SizeDisplay is computed, so it is notified by hand whenever SizeBytes actually
                // changes.
                set { if (Set(ref _sizeBytes, value)) OnPropertyChanged(nameof(SizeDisplay)); }
            }

            private byte[] _bytes = Array.Empty<byte>();
            public byte[] Bytes { get => _bytes; set => Set(ref _bytes, value); }

            public string SizeDisplay
            {
                get
                {
                    // Worked values: 0 or a negative size gives 0 KB. 1536 bytes gives 1.5 KB.
                    // 1048576 bytes gives kb = 1024, which is not below 1024, so it shows 1 MB.
                    // 3145728 bytes gives 3 MB.
                    if (SizeBytes <= 0) return "0 KB";
                    double kb = SizeBytes / 1024.0;
                    if (kb < 1024)
                        return $"{kb:0.#} KB";
                    double mb = kb / 1024.0;
                    return $"{mb:0.##} MB";
                }
            }

            /// <summary>
            /// Defaults to local time when the item is created; OnAddAttachment sets it explicitly,
            /// and loading copies the stored value.
            /// </summary>
            private DateTime _createdAt = DateTime.Now;
            public DateTime CreatedAt { get => _createdAt; set => Set(ref _createdAt, value); }
        }

        // =======================
        // دوال/Helpers مساعدة للرسائل الودّية
        // =======================

        private static void LogException(string scope, Exception ex)
        {
            try
            {
            }
            catch { }
        }

        private static void ShowFriendlyMessage(string title, string message, System.Windows.MessageBoxImage image)
        {
            // RTL reading and right alignment suit the Arabic messages. If that call throws, the
            // plain overload is tried and any failure there is ignored.
            try
            {
                System.Windows.MessageBox.Show(
                    message,
                    title,
                    System.Windows.MessageBoxButton.OK,
                    image,
                    System.Windows.MessageBoxResult.OK,
                    System.Windows.MessageBoxOptions.RtlReading | System.Windows.MessageBoxOptions.RightAlign);
            }
            catch
            {
                // الحماية: لو الـ Dispatcher/النافذة غير جاهزة
                try
                {
                    System.Windows.MessageBox.Show(message, title,
                        System.Windows.MessageBoxButton.OK, image);
                }
                catch { }
            }
        }

        // يحاول التقاط تعارض رقم الوكالة عندما يكون السبب عند SaveChanges
        private static bool IsDuplicatePowerNumberDbUpdateException(DbUpdateException ex)
        {
            // Works on the full ToString text because it includes the inner exceptions, where the
            // database error wording appears. The index name alone, or "duplicate key" together
            // with both the table and column names, counts as a duplicate. Anything else falls
            // through to the generic catch in SaveAsync.
            try
            {
                if (ex == null)
                    return false;

                // ToString يحتوي InnerExceptions غالبًا
                var s = ex.ToString();
                if (string.IsNullOrWhiteSpace(s))
                    return false;

                // SQL Server
                if (s.IndexOf("IX_PowersOfAttorney_PowerNumber", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;

                // SQL Server عام
                if (s.IndexOf("duplicate key", StringComparison.OrdinalIgnoreCase) >= 0 &&
                    s.IndexOf("PowersOfAttorney", StringComparison.OrdinalIgnoreCase) >= 0 &&
                    s.IndexOf("PowerNumber", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;

                return false;
            }
            catch
            {
                return false;
            }
        }

        // خدمة PowersOfAttorneyService نفسها ترمي InvalidOperationException ورسالة "رقم الوكالة مستخدم مسبقًا"
        private static bool IsDuplicatePowerNumberOperationException(InvalidOperationException ex)
        {
            // Also scans ToString, so the phrase is found even when it sits in an inner exception.
            // The English fallback needs both PowerNumber and duplicate to appear.
            try
            {
                if (ex == null)
                    return false;

                var s = ex.ToString();
                if (string.IsNullOrWhiteSpace(s))
                    return false;

                // طابق العربي اللي ترميه الخدمة
                if (s.IndexOf("رقم الوكالة مستخدم", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;

                // طابق لو انكتبت بإنجليزي بدل
                if (s.IndexOf("PowerNumber", StringComparison.OrdinalIgnoreCase) >= 0 &&
                    s.IndexOf("duplicate", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;

                return false;
            }
            catch
            {
                return false;
            }
        }

        private static string BuildDuplicatePowerNumberFriendlyMessage(string? powerNumber)
        {
            // Blank input gives the message without a number; otherwise the trimmed number is
            // quoted, so " 123 " shows as (123).
            var p = string.IsNullOrWhiteSpace(powerNumber) ? null : powerNumber.Trim();

            if (!string.IsNullOrWhiteSpace(p))
                return $"رقم الوكالة ({p}) مستخدم مسبقًا. أدخل رقمًا مختلفًا ثم حاول مرة أخرى.";

            return "رقم الوكالة مستخدم مسبقًا. أدخل رقم وكالة مختلفًا ثم حاول مرة أخرى.";
        }

        // =======================
        // تهيئة وضع التعديل من PowerOfAttorney
        // =======================

        public async Task LoadFromEntityAsync(PowerOfAttorney entity)
        {
            // A null entity leaves the current mode and fields untouched and only reports the
            // problem.
            if (entity == null)
            {
                SaveStatusMessage = "تعذر تحميل بيانات التوكيل ❌";
                ShowFriendlyMessage("التوكيلات - تحميل", "تعذر تحميل بيانات التوكيل المطلوبة.", System.Windows.MessageBoxImage.Warning);
                return;
            }

            // Edit mode is set before the fields, so each setter below runs the mode check.
            // CustomerId is assigned first, and once it has a value the check finds data and
            // leaves edit mode in place.
            _isEditing = true;
            _editingId = entity.Id;
            // The header falls back to the numeric key when the record has no power number.
            HeaderTitle = string.IsNullOrWhiteSpace(entity.PowerNumber)
                ? $"عرض / تعديل التوكيل رقم #{entity.Id}"
                : $"عرض / تعديل التوكيل رقم {entity.PowerNumber}";
            SaveStatusMessage = "يمكنك تعديل بيانات التوكيل ثم الضغط على حفظ.";
            CanSave = true;

            // تأكد من وجود قائمة العملاء
            if (_allCustomers == null || _allCustomers.Count == 0)
                await TryInitLookupsAsync();

            // ضبط CustomerId والعميل المحدد
            CustomerId = entity.CustomerId;
            PowerNumber = entity.PowerNumber;
            PrincipalName = entity.PrincipalName;
            Status = string.IsNullOrWhiteSpace(entity.Status) ? "ساري" : entity.Status;
            IsActive = entity.IsActive;
            Notes = entity.Notes;

            if (CustomerId.HasValue)
            {
                // The lookup list may lack this customer, either because the permission filter
                // left it out or because another load held the gate and TryInitLookupsAsync
                // returned before anything was listed. The customer is then read directly so the
                // form can still show it.
                var cust = _allCustomers.FirstOrDefault(x => x.Id == CustomerId.Value);
                if (cust == null)
                {
                    try
                    {
                        using var db = AppDbContextFactory.CreateDbContext();
                        var c = await db.Customers.AsNoTracking()
                                                  .FirstOrDefaultAsync(x => x.Id == CustomerId.Value);
                        if (c != null)
                        {
                            string? lawyerName = null;
                            // The lawyer is the primary lawyer when set, otherwise the creating
                            // user. The name is FullName, or Username when FullName is blank,
                            // which is the same rule TryInitLookupsAsync uses.
                            int? lid = c.PrimaryLawyerUserId ?? c.CreatedByUserId;
                            if (lid.HasValue && lid.Value > 0)
                            {
                                var u = await db.Users.AsNoTracking()
                                    .Where(u => u.Id == lid.Value)
                                    .Select(u => new { u.FullName, u.Username })
                                    .FirstOrDefaultAsync();
                                if (u != null)
                                    lawyerName = string.IsNullOrWhiteSpace(u.FullName) ? u.Username : u.FullName;
                            }
                            cust = new CustomerLookupItem
                            {
                                Id = c.Id,
                                Display = BuildCustomerDisplay(c),
                                PrimaryLawyerName = lawyerName,
                                PrimaryLawyerUserId = c.PrimaryLawyerUserId,
                                CreatedByUserId = c.CreatedByUserId
                            };
                            // Added to both lists. The dispatcher call adds it to the bound
                            // collection on the UI thread and skips it if a concurrent load has
                            // already listed that Id.
                            _allCustomers.Add(cust);
                            System.Windows.Application.Current.Dispatcher.Invoke(() =>
                            {
                                if (!Customers.Any(x => x.Id == cust.Id))
                                    Customers.Add(cust);
                            });
                        }
                    }
                    catch { /* ignore */ }
                }
                // cust is null when the direct read found nothing or failed. The setter then
                // clears CustomerId only if a different customer was selected before, because it
                // acts only on a change.
                SelectedCustomer = cust;
            }
            else
            {
                SelectedCustomer = null;
            }

            // تواريخ الوكالة
            PowerOfAttorneyDateHelper.ResolveForDisplay(entity.IssueDate, entity.IssueDateHijri, out var issueDate, out var issueHijri);
            // ResolveForDisplay yields the Gregorian date and the Hijri text to show from the
            // stored pair. The Gregorian part is written as yyyy-MM-dd with the invariant culture,
            // or null when absent.
            IssueDateText = issueDate?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            IssueDateHijriText = issueHijri;

            PowerOfAttorneyDateHelper.ResolveForDisplay(entity.ExpiryDate, entity.ExpiryDateHijri, out var expiryDate, out var expiryHijri);
            ExpiryDateText = expiryDate?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            ExpiryDateHijriText = expiryHijri;

            // مرفقات
            Attachments.Clear();
            // Attachments are read with a separate context. A failure leaves the list empty, reports
            // it and disables saving, and each item's size comes from its stored byte length.
            try
            {
                using var dbAtt = AppDbContextFactory.CreateDbContext();
                var list = await dbAtt.PowerOfAttorneyAttachments.AsNoTracking()
                    .Where(a => a.PowerOfAttorneyId == entity.Id)
                    .ToListAsync();
                foreach (var a in list)
                {
                    Attachments.Add(new AttachmentItem
                    {
                        FileName = a.FileName ?? "ملف",
                        ContentType = a.ContentType ?? "application/octet-stream",
                        Bytes = a.Bytes ?? Array.Empty<byte>(),
                        SizeBytes = a.Bytes?.Length ?? 0,
                        CreatedAt = a.CreatedAt
                    });
                }
            }
            catch (Exception ex)
            {
                LogException("LoadFromEntityAsync attachments", ex);
                CanSave = false;
                SaveStatusMessage = "تعذر تحميل مرفقات التوكيل ❌";
                ShowFriendlyMessage(
                    "التوكيلات - تحميل",
                    "تعذر تحميل مرفقات التوكيل. أعد فتح التوكيل قبل الحفظ حتى لا تُفقد المرفقات المحفوظة.",
                    System.Windows.MessageBoxImage.Warning);
            }
        }

        // =======================
        // حفظ التوكيل (كملف كامل رسمي)
        // =======================

        public async Task<bool> SaveAsync()
        {
            // Returns false without any message while another save is running, since CanSave is
            // false for that whole time.
            if (!CanSave)
                return false;

            int result = 0;

            try
            {
                // From here on, the finally block sets CanSave back to true on every exit,
                // including each validation failure below.
                CanSave = false;
                SaveStatusMessage = "جاري حفظ بيانات التوكيل...";

                // --- تحقق العميل ---
                if (!CustomerId.HasValue || CustomerId.Value <= 0)
                {
                    // Validation runs in a fixed order: customer, number, issue date, expiry date.
                    // It stops at the first failure with a status line and a warning box.
                    SaveStatusMessage = "يجب اختيار العميل أولاً ❗";
                    ShowFriendlyMessage(
                        "التوكيلات - حفظ",
                        "يرجى اختيار العميل قبل حفظ التوكيل.",
                        System.Windows.MessageBoxImage.Warning);
                    return false;
                }

                // --- تحقق رقم الوكالة ---
                if (string.IsNullOrWhiteSpace(PowerNumber))
                {
                    SaveStatusMessage = "يجب إدخال رقم الوكالة أولاً ❗";
                    ShowFriendlyMessage(
                        "التوكيلات - حفظ",
                        "يرجى إدخال رقم الوكالة قبل حفظ التوكيل.",
                        System.Windows.MessageBoxImage.Warning);
                    return false;
                }

                // --- تحقق تواريخ الوكالة (الإصدار والانتهاء) ---
                if (string.IsNullOrWhiteSpace(IssueDateText) && string.IsNullOrWhiteSpace(IssueDateHijriText))
                {
                    // A date counts as missing only when both its Gregorian and Hijri texts are
                    // blank; either one is enough to continue.
                    SaveStatusMessage = "يجب إدخال تاريخ الإصدار أولاً ❗";
                    ShowFriendlyMessage(
                        "التوكيلات - حفظ",
                        "يرجى إدخال تاريخ إصدار الوكالة قبل الحفظ.",
                        System.Windows.MessageBoxImage.Warning);
                    return false;
                }

                if (string.IsNullOrWhiteSpace(ExpiryDateText) && string.IsNullOrWhiteSpace(ExpiryDateHijriText))
                {
                    SaveStatusMessage = "يجب إدخال تاريخ الانتهاء أولاً ❗";
                    ShowFriendlyMessage(
                        "التوكيلات - حفظ",
                        "يرجى إدخال تاريخ انتهاء الوكالة قبل الحفظ.",
                        System.Windows.MessageBoxImage.Warning);
                    return false;
                }

                // النص المدخل في الميلادي (فراغ => null)
                var issueRaw = string.IsNullOrWhiteSpace(IssueDateText) ? null : IssueDateText!.Trim();
                // Blank texts become null and the rest are trimmed before parsing.
                var expiryRaw = string.IsNullOrWhiteSpace(ExpiryDateText) ? null : ExpiryDateText!.Trim();

                // النص المدخل في الهجري (فراغ => null)
                var issueHijriRaw = string.IsNullOrWhiteSpace(IssueDateHijriText) ? null : IssueDateHijriText!.Trim();
                var expiryHijriRaw = string.IsNullOrWhiteSpace(ExpiryDateHijriText) ? null : ExpiryDateHijriText!.Trim();

                // حسم التاريخ الميلادي النهائي (أولاً الميلادي إن وجد، وإلاّ يُحوّل من الهجري إن وُجد)
                DateTime? issueDate = null;
                DateTime? expiryDate = null;

                // Gregorian text wins when it parses. If it is present but unparseable, the Hijri
                // text is tried instead, so a bad Gregorian entry with a good Hijri entry still
                // saves using the Hijri date.
                if (!string.IsNullOrWhiteSpace(issueRaw) &&
                    PowerOfAttorneyDateHelper.TryParseGregorian(issueRaw, out var issueGregorian))
                {
                    // The Hijri text is filled from the parsed date only when the user left it
                    // blank; a typed Hijri text is stored unchanged. If formatting fails,
                    // FormatHijri returns an empty string, which is later stored as null.
                    issueDate = issueGregorian.Date;
                    // إن لم يُدخل الهجري نكمّله من الميلادي
                    if (string.IsNullOrWhiteSpace(issueHijriRaw))
                        issueHijriRaw = FormatHijri(issueGregorian.Date);
                }
                else if (!string.IsNullOrWhiteSpace(issueHijriRaw) &&
                         TryParseHijriToGregorian(issueHijriRaw, out var issueFromHijri))
                {
                    // On the Hijri path, the typed Hijri text itself is stored alongside the
                    // converted Gregorian date.
                    issueDate = issueFromHijri.Date;
                }

                // Reached with no value when neither text parses, even if both were filled.
                if (!issueDate.HasValue)
                {
                    SaveStatusMessage = "تاريخ الإصدار غير صالح ❗";
                    ShowFriendlyMessage(
                        "التوكيلات - حفظ",
                        "تعذر قراءة تاريخ إصدار الوكالة. أدخل تاريخًا صحيحًا ثم حاول مرة أخرى.",
                        System.Windows.MessageBoxImage.Warning);
                    return false;
                }

                // Expiry dates follow the same precedence and fill-in rules as the issue date.
                if (!string.IsNullOrWhiteSpace(expiryRaw) &&
                    PowerOfAttorneyDateHelper.TryParseGregorian(expiryRaw, out var expiryGregorian))
                {
                    expiryDate = expiryGregorian.Date;
                    if (string.IsNullOrWhiteSpace(expiryHijriRaw))
                        expiryHijriRaw = FormatHijri(expiryGregorian.Date);
                }
                else if (!string.IsNullOrWhiteSpace(expiryHijriRaw) &&
                         TryParseHijriToGregorian(expiryHijriRaw, out var expiryFromHijri))
                {
                    expiryDate = expiryFromHijri.Date;
                }

                if (!expiryDate.HasValue)
                {
                    SaveStatusMessage = "تاريخ الانتهاء غير صالح ❗";
                    ShowFriendlyMessage(
                        "التوكيلات - حفظ",
                        "تعذر قراءة تاريخ انتهاء الوكالة. أدخل تاريخًا صحيحًا ثم حاول مرة أخرى.",
                        System.Windows.MessageBoxImage.Warning);
                    return false;
                }

                // One context serves the duplicate query and then the update or the service
                // insert, and it is disposed when SaveAsync returns.
                using var db = AppDbContextFactory.CreateDbContext();
                // The number is trimmed once, and this trimmed form is both checked and stored, so
                // surrounding spaces never make two numbers differ.
                var normalizedPowerNumber = PowerNumber!.Trim();

                // ✅ تحقق Unique قبل الحفظ (حتى لا يظهر Exception قبل SaveChanges)
                if (PowersOfAttorneyService.ResolveAuthContext == null)
                    PowersOfAttorneyService.ResolveAuthContext = () => _authContext;
                // In edit mode the record's own row is excluded. Example: when editing key 7 with
                // number A-12, a row with key 7 and A-12 is ignored, while a row with key 9 and
                // A-12 blocks the save.
                bool duplicateExists = await db.Set<PowerOfAttorney>()
                    .AsNoTracking()
                    .AnyAsync(x =>
                        x.PowerNumber == normalizedPowerNumber &&
                        (!_isEditing || x.Id != _editingId));

                if (duplicateExists)
                {
                    SaveStatusMessage = "رقم الوكالة مستخدم مسبقًا ❌";
                    ShowFriendlyMessage(
                        "التوكيلات - حفظ",
                        BuildDuplicatePowerNumberFriendlyMessage(normalizedPowerNumber),
                        System.Windows.MessageBoxImage.Warning);
                    return false;
                }

                PowerOfAttorney existing;

                // Updates only when both edit fields agree; otherwise a new record is built and
                // inserted through the service.
                if (_isEditing && _editingId > 0)
                {
                    // --- تعديل ---
                    existing = await db.Set<PowerOfAttorney>()
                        .Include(p => p.Attachments)
                        .FirstOrDefaultAsync(x => x.Id == _editingId);

                    // The record may have been deleted since it was loaded. The form then stays in
                    // edit mode with its values intact.
                    if (existing == null)
                    {
                        SaveStatusMessage = "تعذر العثور على التوكيل المطلوب لتعديله ❌";
                        ShowFriendlyMessage(
                            "التوكيلات - حفظ",
                            "تعذر العثور على التوكيل المطلوب لتعديله.",
                            System.Windows.MessageBoxImage.Warning);
                        return false;
                    }

                    // Optional texts are trimmed and blanks become null, and Status falls back to
                    // the default entry. CreatedAt and CreatedByUserId are left as stored on
                    // update.
                    existing.CustomerId = CustomerId!.Value;
                    existing.PowerNumber = normalizedPowerNumber;
                    existing.PrincipalName = string.IsNullOrWhiteSpace(PrincipalName) ? null : PrincipalName.Trim();
                    existing.IssueDate = issueDate;
                    existing.ExpiryDate = expiryDate;
                    existing.IssueDateHijri = string.IsNullOrWhiteSpace(issueHijriRaw) ? null : issueHijriRaw;
                    existing.ExpiryDateHijri = string.IsNullOrWhiteSpace(expiryHijriRaw) ? null : expiryHijriRaw;
                    existing.Status = string.IsNullOrWhiteSpace(Status) ? "ساري" : Status.Trim();
                    existing.Notes = string.IsNullOrWhiteSpace(Notes) ? null : Notes.Trim();
                    existing.IsActive = IsActive;

                    // مرفقات: نحذف المرفقات القديمة ونستبدلها بقائمة الواجهة (بسيط وواضح)
                    if (existing.Attachments != null && existing.Attachments.Any())
                    {
                        // Stored attachments are deleted and a fresh set is built from the form,
                        // so renames and removals made in the form take effect here. Every
                        // attachment row is rewritten on each save, even if unchanged.
                        db.PowerOfAttorneyAttachments.RemoveRange(existing.Attachments);
                    }

                    existing.Attachments = Attachments.Select(a => new PowerOfAttorneyAttachment
                    {
                        FileName = a.FileName,
                        ContentType = a.ContentType,
                        Bytes = a.Bytes,
                        CreatedAt = a.CreatedAt
                    }).ToList();

                    // Field changes, deletions and new attachment rows go out in one
                    // SaveChangesAsync call. A unique-index violation surfaces here as a
                    // DbUpdateException.
                    await db.SaveChangesAsync();

                    result = existing.Id;
                    SaveStatusMessage = "تم حفظ تعديلات التوكيل بنجاح.";
                }
                else
                {
                    // --- إضافة جديدة ---
                    existing = new PowerOfAttorney
                    {
                        CustomerId = CustomerId!.Value,
                        PowerNumber = normalizedPowerNumber,
                        PrincipalName = string.IsNullOrWhiteSpace(PrincipalName) ? null : PrincipalName.Trim(),
                        IssueDate = issueDate,
                        ExpiryDate = expiryDate,
                        IssueDateHijri = string.IsNullOrWhiteSpace(issueHijriRaw) ? null : issueHijriRaw,
                        ExpiryDateHijri = string.IsNullOrWhiteSpace(expiryHijriRaw) ? null : expiryHijriRaw,
                        Status = string.IsNullOrWhiteSpace(Status) ? "ساري" : Status.Trim(),
                        Notes = string.IsNullOrWhiteSpace(Notes) ? null : Notes.Trim(),
                        IsActive = IsActive,
                        CreatedAt = DateTime.UtcNow,
                        CreatedByUserId = _authContext?.UserId ?? 0,

                        Attachments = Attachments.Select(a => new PowerOfAttorneyAttachment
                        {
                            FileName = a.FileName,
                            ContentType = a.ContentType,
                            Bytes = a.Bytes,
                            CreatedAt = a.CreatedAt
                        }).ToList()
                    };

                    // Inserts go through PowersOfAttorneyService. Its duplicate-number rejection
                    // arrives as an InvalidOperationException and is matched by the second catch
                    // filter. result reads the Id after the insert.
                    var svc = new PowersOfAttorneyService(db);
                    await svc.CreateAsync(existing, CancellationToken.None);

                    result = existing.Id;
                    SaveStatusMessage = "تم حفظ التوكيل بنجاح.";
                }

                // تحديث بسيط للفت انتباه الواجهة لقائمة التوكيلات
                try
                {
                    // Notifies listeners that the power-of-attorney list changed; a failing
                    // listener does not turn a completed save into an error.
                    AppEvents.RaisePowersOfAttorneyChanged();
                }
                catch { }

                // The form resets before the events fire, so handlers see a blank form. result was
                // captured earlier and is what RequestAfterSaved receives.
                PrepareForNew();

                RequestAfterSaved?.Invoke(this, result);
                RequestBackToList?.Invoke(this, EventArgs.Empty);

                return true;
            }
            catch (DbUpdateException dbEx) when (IsDuplicatePowerNumberDbUpdateException(dbEx))
            {
                // Exception filters run before a catch is chosen, so a DbUpdateException that is
                // not a duplicate goes to the generic catch instead. The message uses PowerNumber
                // as typed, which the message builder trims.
                LogException("SaveAsync duplicate PowerNumber", dbEx);

                SaveStatusMessage = "رقم الوكالة مستخدم مسبقًا ❌";
                ShowFriendlyMessage(
                    "التوكيلات - حفظ",
                    BuildDuplicatePowerNumberFriendlyMessage(PowerNumber),
                    System.Windows.MessageBoxImage.Warning);
                return false;
            }
            catch (InvalidOperationException invOpEx) when (IsDuplicatePowerNumberOperationException(invOpEx))
            {
                // Handles the service's duplicate rejection exactly like the database one.
                LogException("SaveAsync duplicate PowerNumber invalid operation", invOpEx);

                SaveStatusMessage = "رقم الوكالة مستخدم مسبقًا ❌";
                ShowFriendlyMessage(
                    "التوكيلات - حفظ",
                    BuildDuplicatePowerNumberFriendlyMessage(PowerNumber),
                    System.Windows.MessageBoxImage.Warning);
                return false;
            }
            catch (Exception ex)
            {
                // Any other failure keeps the form and edit mode as they were, so the user can
                // correct the input and save again.
                LogException("SaveAsync error", ex);

                SaveStatusMessage = "تعذّر حفظ بيانات التوكيل ❌";
                ShowFriendlyMessage(
                    "التوكيلات - حفظ",
                    "حدث خطأ أثناء حفظ بيانات التوكيل. لم يتم اعتماد التغييرات الحالية.",
                    System.Windows.MessageBoxImage.Error);
                return false;
            }
            finally
            {
                // Runs on every exit path; after a successful save, PrepareForNew has already set
                // it to true.
                CanSave = true;
            }
        }

        // =======================
        // إلغاء
        // =======================

        private void OnCancel()
        {
            try
            {
                // Unsaved edits are discarded by the reset; the database is never touched.
                PrepareForNew();
                RequestBackToList?.Invoke(this, EventArgs.Empty);
            }
            catch { }
        }

        // =======================
        // إعادة تهيئة لحالة "توكيل جديد"
        // =======================

        private void PrepareForNew()
        {
            try
            {
                // Edit mode is cleared first, so the field setters below return from the mode
                // check without re-entering this method.
                _isEditing = false;
                _editingId = 0;
                HeaderTitle = "توكيل جديد";
                SaveStatusMessage = "جاهز للحفظ.";
                CanSave = true;

                IsActive = true;
                Status = "ساري";

                // SelectedCustomer is cleared before CustomerId so that its setter's own clearing
                // runs; the explicit assignments after it then find nothing to change.
                SelectedCustomer = null;
                CustomerId = null;
                SelectedLawyerName = string.Empty;
                PowerNumber = null;
                PrincipalName = null;
                IssueDateText = null;
                IssueDateHijriText = null;
                ExpiryDateText = null;
                ExpiryDateHijriText = null;
                Notes = null;

                // Only the in-memory list is emptied; attachments already saved stay in the
                // database.
                try { Attachments.Clear(); } catch { }
            }
            catch { }
        }

        // =======================
        // تحميل القوائم
        // =======================

        private async Task TryInitLookupsAsync()
        {
            // WaitAsync(0) returns false at once if another load holds the gate, so this caller
            // skips the load instead of waiting for it.
            if (!await _customersLookupGate.WaitAsync(0))
                return;

            try
            {
                // All customers are read without a query filter. Lawyer names and the permission
                // filter are applied in memory afterwards.
                using var db = AppDbContextFactory.CreateDbContext();

                // نجلب كل العملاء بدون تصفية حسب CreatedByUserId (لأن العميل قد تم إنشاؤه بواسطة مستخدم آخر)
                var customers = await db.Customers
                    .AsNoTracking()
                    .ToListAsync();

                // With no customers the method returns without clearing Customers, so whatever
                // list was shown before stays.
                if (customers.Count == 0)
                    return;

                // جلب أسماء المحامين الأساسيين (PrimaryLawyerUserId وإلا CreatedByUserId)
                var lawyerIds = customers
                    .Select(c => c.PrimaryLawyerUserId ?? c.CreatedByUserId)
                    .Where(id => id > 0)
                    .Distinct()
                    .ToList();

                // Names come from one query over the distinct lawyer ids, each being the primary
                // lawyer or else the creator; ids of zero or below are dropped.
                var lawyerNames = await db.Users
                    .AsNoTracking()
                    .Where(u => lawyerIds.Contains(u.Id))
                    .Select(u => new { u.Id, u.FullName, u.Username })
                    .ToDictionaryAsync(
                        x => x.Id,
                        x => string.IsNullOrWhiteSpace(x.FullName) ? x.Username : x.FullName);

                // ========= فلترة حسب صلاحيات المستخدم =========
                // إذا كان المستخدم لديه صلاحية عرض الكل (admin/sysadmin/ViewAll) لا نفلتر
                var q = customers.AsEnumerable();
                // A null AuthContext leaves every flag false.
                var user = _authContext;
                var userId = user?.UserId ?? 0;

                bool isSystem = user?.IsSystem ?? false;
                bool isAdmin = user?.IsAdmin ?? false;
                bool canEditAll = user?.CanEditAll ?? false;
                // Role names are tested in each listed spelling, and any single match is enough.
                bool hasRoleSysadmin = user?.HasRole("sysadmin") == true
                    || user?.HasRole("SysAdmin") == true;
                bool hasRoleAdmin = user?.HasRole("admin") == true
                    || user?.HasRole("Admin") == true
                    || user?.HasRole("administrator") == true
                    || user?.HasRole("Administrator") == true;

                bool hasCustomerViewAllPermission = user?.HasAny(
                    "Customers.ViewAll", "Customers.Manage",
                    "PowersOfAttorney.ViewAll", "PowersOfAttorney.Manage") == true;

                // Any one of these flags lifts the filter and shows every customer.
                bool canSeeAll = isSystem || isAdmin || canEditAll || hasRoleSysadmin || hasRoleAdmin || hasCustomerViewAllPermission;

                // A restricted user sees customers whose primary lawyer or creator is that user,
                // or that have a co-lawyer link row. The || stops at the first true test, so the
                // link query runs only for customers that the first two tests reject, once per
                // such customer, on the same context. Without a positive id nothing matches.
                if (!canSeeAll)
                {
                    // فلترة: أنشأه، أو شريك قانوني (PrimaryLawyerUserId == userId), أو في جدول التشارك المخصص
                    q = q.Where(c => userId > 0 && (
                        (c.PrimaryLawyerUserId == userId) ||
                        (c.CreatedByUserId == userId) ||
                        IsCoLawyerLinkExistsDynamic(db, c.Id, userId))
                    );
                }
                // ========= نهاية فلترة الصلاحيات =========

                var list = q
                    .OrderBy(c => c.Name)
                    .Select(c =>
                    {
                        // Customers are ordered by Name before projecting. A lawyer id missing
                        // from the dictionary leaves the name null, which the form shows as blank.
                        int? lid = c.PrimaryLawyerUserId ?? c.CreatedByUserId;
                        string? lawyerName = null;
                        if (lid.HasValue && lid.Value > 0)
                        {
                            if (lawyerNames.TryGetValue(lid.Value, out var n))
                                lawyerName = n;
                        }
                        return new CustomerLookupItem
                        {
                            Id = c.Id,
                            Display = BuildCustomerDisplay(c),
                            PrimaryLawyerName = lawyerName,
                            PrimaryLawyerUserId = c.PrimaryLawyerUserId,
                            CreatedByUserId = c.CreatedByUserId
                        };
                    })
                    .ToList();

                // The backing list is replaced before the UI list is rebuilt.
                _allCustomers = list;

                // The bound collection is rebuilt through the application dispatcher, so the
                // change happens on the UI thread.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    Customers.Clear();
                    foreach (var c in list)
                        Customers.Add(c);

                    // Items are new instances after every load, so the current selection is
                    // matched again by CustomerId. The setter then refreshes the lawyer name from
                    // the new item.
                    if (CustomerId.HasValue)
                    {
                        var match = list.FirstOrDefault(x => x.Id == CustomerId.Value);
                        if (match != null)
                            SelectedCustomer = match;
                    }
                });
            }
            catch (Exception ex)
            {
                // The list stays empty and the user is told; a later load can fill it (e.g. when DB/connection ready).
                LogException("TryInitLookupsAsync error", ex);
                SaveStatusMessage = "تعذر تحميل قائمة العملاء ❌";
                ShowFriendlyMessage(
                    "التوكيلات - العملاء",
                    "تعذر تحميل قائمة العملاء. تحقق من الاتصال بقاعدة البيانات ثم أعد فتح الشاشة.",
                    System.Windows.MessageBoxImage.Warning);
            }
            finally
            {
                // Only the call that acquired the gate reaches this release; calls that returned
                // early at WaitAsync(0) never enter the try block.
                _customersLookupGate.Release();
            }
        }

        private static string BuildCustomerDisplay(Customer entity)
        {
            // Returns the trimmed customer name, or a label built from the Id when the name is
            // blank.
            var name = entity.Name?.Trim();
            if (string.IsNullOrWhiteSpace(name))
                name = $"عميل #{entity.Id}";

            return name;
        }

        // =======================
        // Helpers
        // =======================

        private static string GetContentTypeFromExtension(string ext)
        {
            // Blank input gives the generic binary type. The extension is trimmed, lowercased and
            // stripped of one leading dot, so ".PDF" maps to application/pdf. Unlisted extensions
            // also get the generic type.
            if (string.IsNullOrWhiteSpace(ext))
                return "application/octet-stream";

            ext = ext.Trim().ToLowerInvariant();
            if (ext.StartsWith("."))
                ext = ext.Substring(1);

            return ext switch
            {
                "pdf" => "application/pdf",
                "png" => "image/png",
                "jpg" or "jpeg" => "image/jpeg",
                "doc" => "application/msword",
                "docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
                "xls" => "application/vnd.ms-excel",
                "xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                _ => "application/octet-stream"
            };
        }

        private void HookCustomersChangedEvents()
        {
            try
            {
                // The flag is set before subscribing, so a failure partway through is not retried
                // on a later call.
                if (_didHookCustomersChangedEvents)
                    return;

                _didHookCustomersChangedEvents = true;

                var type = typeof(AppEvents);
                // Only names that exist as public static events on AppEvents are subscribed;
                // absent names are skipped without error.
                var candidates = new[]
                {
                    "CustomersChanged",
                    "CustomerCreated",
                    "CustomerChanged",
                    "CustomerSaved",
                    "CustomerAdded",
                    "CustomerUpserted"
                };

                // احذف التكرارات حتى لا يتم subscribe لنفس الحدث أكثر من مرة
                var unique = new HashSet<string>(StringComparer.Ordinal);

                foreach (var n in candidates)
                {
                    // The set skips any name listed twice, so this loop never gives one event two
                    // handlers.
                    if (!unique.Add(n))
                        continue;

                    var ev = type.GetEvent(n, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                    if (ev == null)
                        continue;

                    // A handler is built to match each event's own delegate type; events whose
                    // signature cannot be matched are skipped.
                    var handler = BuildStaticEventHandler(ev.EventHandlerType);
                    if (handler == null)
                        continue;

                    // A null target is passed because the events are static.
                    ev.AddEventHandler(null, handler);
                    _customerEventSubscriptions.Add((ev, handler));
                }
            }
            catch { }
        }

        private Delegate? BuildStaticEventHandler(Type eventHandlerType)
        {
            if (eventHandlerType == null)
                return null;

            try
            {
                // The handler method is chosen by the parameter count of the delegate's Invoke:
                // none, one or two. Any other count gets no handler.
                var invoke = eventHandlerType.GetMethod("Invoke");
                if (invoke == null)
                    return null;

                var ps = invoke.GetParameters();

                System.Reflection.MethodInfo? target = null;
                if (ps.Length == 0)
                    target = GetType().GetMethod(nameof(OnCustomersChangedEvent0), System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                else if (ps.Length == 1)
                    target = GetType().GetMethod(nameof(OnCustomersChangedEvent1), System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                else if (ps.Length == 2)
                    target = GetType().GetMethod(nameof(OnCustomersChangedEvent), System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

                if (target == null)
                    return null;

                // Binds the chosen instance method to this object. CreateDelegate throws when the
                // event's parameter types cannot bind to the method's object parameters, and that
                // case yields null.
                return Delegate.CreateDelegate(eventHandlerType, this, target);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Adapter for zero-parameter events; like the one-parameter adapter, it ends in the same
        /// debounced refresh.
        /// </summary>
        private void OnCustomersChangedEvent0()
        {
            OnCustomersChangedEvent(null!, null!);
        }

        private void OnCustomersChangedEvent1(object arg)
        {
            OnCustomersChangedEvent(null!, arg);
        }

        /// <summary>
        /// Declared async void because it is an event handler; the whole body is wrapped, so
        /// nothing escapes to the code that raised the event.
        /// </summary>
        private async void OnCustomersChangedEvent(object sender, object args)
        {
            try
            {
                // Example: three events within 100 ms take ids 1, 2 and 3. After each 250 ms
                // delay, only the call holding 3 still matches the counter, so one reload runs.
                var requestId = Interlocked.Increment(ref _customersRefreshRequestId);

                // ⏱ تأخير بسيط للسماح للحفظ + transaction بالاكتمال
                await Task.Delay(250);

                // إذا صار طلب تحديث أحدث، تجاهل هذا الطلب
                if (requestId != Volatile.Read(in _customersRefreshRequestId))
                    return;

                // Even the surviving request skips the reload if a load already holds the gate.
                await TryInitLookupsAsync();
            }
            catch { }
        }

        private void UnhookCustomersChangedEvents()
        {
            try
            {
                // Removes exactly the delegates that were added, then clears the list and the flag
                // so hooking could run again.
                foreach (var (ev, handler) in _customerEventSubscriptions)
                {
                    try
                    {
                        ev.RemoveEventHandler(null, handler);
                    }
                    catch { }
                }

                _customerEventSubscriptions.Clear();
                _didHookCustomersChangedEvents = false;
            }
            catch { }
        }

        /// <summary>
        /// Unhooking matters because the static events otherwise keep this instance alive and keep
        /// calling its refresh. The semaphore is disposed afterwards.
        /// </summary>
        public void Dispose()
        {
            try { UnhookCustomersChangedEvents(); } catch { }
            try { _customersLookupGate.Dispose(); } catch { }
        }

        private static string? FormatHijri(DateTime gregorianDate)
        {
            // Returns an empty string rather than null when formatting fails; callers treat that
            // as blank.
            return PowerOfAttorneyDateHelper.TryFormatHijri(gregorianDate, out var hijri)
                ? hijri
                : string.Empty;
        }

        private void OnAddAttachment()
        {
            try
            {
                // Several files may be chosen, and each one is read into memory right away.
                var dlg = new OpenFileDialog
                {
                    Title = "اختيار ملفات المرفقات",
                    Filter = "كل الملفات (*.*)|*.*",
                    Multiselect = true,
                    CheckFileExists = true
                };

                if (dlg.ShowDialog() != true)
                    return;

                foreach (var path in dlg.FileNames)
                {
                    // A path that vanished after the dialog closed is skipped.
                    if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                        continue;

                    var fi = new FileInfo(path);
                    // The whole file is loaded. If a later file fails to read, the files already
                    // added stay in the list and the error is shown.
                    var bytes = File.ReadAllBytes(path);

                    var item = new AttachmentItem
                    {
                        FileName = fi.Name,
                        ContentType = GetContentTypeFromExtension(fi.Extension),
                        SizeBytes = fi.Length,
                        Bytes = bytes,
                        CreatedAt = DateTime.Now
                    };

                    Attachments.Add(item);
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    "تعذّر إضافة المرفقات.\n" + ex.Message,
                    "التوكيلات - المرفقات",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
        }

        private void OnOpenAttachment(object? parameter)
        {
            // An item passed as the parameter takes precedence over SelectedAttachment.
            var item = parameter as AttachmentItem ?? SelectedAttachment;
            if (item == null || item.Bytes == null || item.Bytes.Length == 0)
            {
                System.Windows.MessageBox.Show(
                    "لا يوجد ملف لفتحه أو أن المرفق فارغ.",
                    "التوكيلات - المرفقات",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
                return;
            }

            try
            {
                // The original extension is kept so the shell picks the matching application; .bin
                // is used when the name has none.
                var ext = System.IO.Path.GetExtension(item.FileName);
                if (string.IsNullOrWhiteSpace(ext))
                    ext = ".bin";

                // A new GUID name for each open avoids clashes with earlier copies in the temp
                // folder.
                var tempPath = System.IO.Path.Combine(
                    System.IO.Path.GetTempPath(),
                    $"{Guid.NewGuid()}{ext}"
                );

                File.WriteAllBytes(tempPath, item.Bytes);

                var psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = tempPath,
                    UseShellExecute = true
                };

                // UseShellExecute opens the temp file through the shell, as a double-click would.
                System.Diagnostics.Process.Start(psi);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    "تعذّر فتح المرفق.\n" + ex.Message,
                    "التوكيلات - المرفقات",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
        }

        private void OnRenameAttachment(AttachmentItem? item)
        {
            if (item == null)
                return;

            var currentName = item.FileName ?? string.Empty;

            string? newName = null;
            try
            {
                // InputBox returns an empty string when cancelled, which the blank check below
                // treats as no change.
                newName = Microsoft.VisualBasic.Interaction.InputBox(
                    "أدخل اسم المرفق الجديد:",
                    "إعادة تسمية المرفق",
                    currentName);
            }
            catch
            {
                return;
            }

            // The comparison uses the untrimmed input, while the stored name is trimmed. The
            // rename lives only in memory until the next save.
            if (string.IsNullOrWhiteSpace(newName) || newName == currentName)
                return;

            item.FileName = newName.Trim();
        }

        private void OnDeleteAttachment(AttachmentItem? item)
        {
            if (item == null)
                return;

            // Removal affects only the form; the stored attachment is deleted when SaveAsync
            // replaces the set.
            if (Attachments.Contains(item))
            {
                Attachments.Remove(item);
            }
        }

        private static bool TryParseHijriToGregorian(string hijriText, out DateTime gregorian)
        {
            // Converts Hijri text to a Gregorian date through PowerOfAttorneyDateHelper. SaveAsync
            // uses it only when the Gregorian text is blank or fails to parse.
            return PowerOfAttorneyDateHelper.TryParseHijri(hijriText, out gregorian);
        }

        private static bool IsCoLawyerLinkExistsDynamic(
            AppDbContext db,
            int customerId,
            int userId)
        {
            try
            {
                // Non-positive ids or a null context answer false without querying.
                if (db == null || customerId <= 0 || userId <= 0)
                    return false;

                var candidates = new[]
                {
                    "CustomerCoLawyer",
                    "CustomerCoLawyers",
                    "CustomerLawyer",
                    "CustomerLawyerLink",
                    "CustomerLawyerLinks",
                    "CustomerSharedLawyer",
                    "CustomerSharedLawyers",
                    "CustomerLawyerAssignment",
                    "CustomerLawyerAssignments"
                };

                // Picks the first entity type, in model order, whose CLR name equals or contains
                // any candidate, ignoring case. Both tests run for each type, so an earlier type
                // that merely contains a name is chosen over a later exact match.
                var entityType = db.Model
                    .GetEntityTypes()
                    .FirstOrDefault(x =>
                    {
                        try
                        {
                            var clrName = x.ClrType?.Name ?? string.Empty;
                            if (string.IsNullOrWhiteSpace(clrName))
                                return false;

                            foreach (var c in candidates)
                            {
                                if (string.Equals(clrName, c, StringComparison.OrdinalIgnoreCase))
                                    return true;
                            }

                            foreach (var c in candidates)
                            {
                                if (!string.IsNullOrWhiteSpace(c) &&
                                    clrName.IndexOf(c, StringComparison.OrdinalIgnoreCase) >= 0)
                                    return true;
                            }

                            return false;
                        }
                        catch
                        {
                            return false;
                        }
                    });

                if (entityType == null || entityType.ClrType == null)
                    return false;

                // DbSet<T> for the dynamic type, then cast to IQueryable and run Any using expression trees
                var setObj = InvokeDbSetByType(db, entityType.ClrType);
                // The set comes from InvokeDbSetByType; if that yields no queryable, the answer is
                // false.
                if (setObj is not System.Linq.IQueryable q)
                    return false;

                // Queryable.Cast<T>(q) at runtime
                var castMethod = typeof(System.Linq.Queryable).GetMethods()
                    .FirstOrDefault(m => m.Name == "Cast" && m.IsGenericMethodDefinition && m.GetParameters().Length == 1);
                if (castMethod == null)
                    return false;

                // Cast<T> turns the untyped IQueryable into a typed one so that Queryable.Any can
                // take a typed predicate.
                var qGeneric = castMethod.MakeGenericMethod(entityType.ClrType).Invoke(null, new object[] { q });
                if (qGeneric is not System.Linq.IQueryable qTyped)
                    return false;

                // param => param.CustomerId == customerId && param.UserId == userId  (if those props exist)
                var param = System.Linq.Expressions.Expression.Parameter(entityType.ClrType, "x");
                // The predicate requires both CustomerId and UserId to match. If either property
                // is missing, building or running the query throws, and the catch answers false.
                System.Linq.Expressions.Expression left = MakeIntPropEquals(param, "CustomerId", customerId);
                System.Linq.Expressions.Expression right = MakeIntPropEquals(param, "UserId", userId);

                var body = System.Linq.Expressions.Expression.AndAlso(left, right);
                var lambda = System.Linq.Expressions.Expression.Lambda(typeof(Func<,>).MakeGenericType(entityType.ClrType, typeof(bool)), body, param);

                // Queryable.Any(qTyped, lambda)
                var anyMethod = typeof(System.Linq.Queryable).GetMethods()
                    .FirstOrDefault(m => m.Name == "Any" && m.IsGenericMethodDefinition && m.GetParameters().Length == 2);
                if (anyMethod == null)
                    return false;

                // Any runs synchronously against the database, so each call costs one round trip.
                var result = anyMethod.MakeGenericMethod(entityType.ClrType).Invoke(null, new object[] { qTyped, lambda });
                return result is bool b && b;
            }
            catch
            {
                return false;
            }
        }

        private static object? InvokeDbSetByType(Microsoft.EntityFrameworkCore.DbContext db, Type entityClrType)
        {
            try
            {
                // Looks for the public, generic, parameterless instance Set<T>() and invokes it
                // closed over the CLR type. A missing method or any failure gives null.
                if (db == null || entityClrType == null)
                    return null;

                // find generic, parameterless Set<T>()
                var method = typeof(Microsoft.EntityFrameworkCore.DbContext)
                    .GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                    .FirstOrDefault(m => m.Name == "Set" && m.IsGenericMethodDefinition && m.GetParameters().Length == 0);

                if (method == null)
                    return null;

                return method.MakeGenericMethod(entityClrType).Invoke(db, null);
            }
            catch
            {
                return null;
            }
        }

        private static System.Linq.Expressions.Expression MakeIntPropEquals(System.Linq.Expressions.ParameterExpression param, string propName, int value)
        {
            // (EF.Property<int?>(param, propName) ?? 0) == value
            var efType = typeof(Microsoft.EntityFrameworkCore.EF);
            // First throws if EF has no generic two-parameter Property method; the caller's catch
            // turns that into false.
            var propMethod = efType.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
                .First(m => m.Name == "Property" && m.IsGenericMethodDefinition && m.GetParameters().Length == 2);

            var propGeneric = propMethod.MakeGenericMethod(typeof(int?));
            var prop = System.Linq.Expressions.Expression.Call(propGeneric, param, System.Linq.Expressions.Expression.Constant(propName));
            // Reading the column as int? and coalescing with 0 lets nullable and non-nullable
            // columns share one expression. A null becomes 0, which never equals the positive ids
            // the caller passes.
            var left = System.Linq.Expressions.Expression.Coalesce(prop, System.Linq.Expressions.Expression.Constant(0, typeof(int?)));
            var right = System.Linq.Expressions.Expression.Constant(value, typeof(int));

            return System.Linq.Expressions.Expression.Equal(
                System.Linq.Expressions.Expression.Convert(left, typeof(int)),
                right);
        }

        // INotifyPropertyChanged
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Setters use the bool result to run follow-up work only when a value actually changed.
        /// Strings compare by value, so retyping the same text raises nothing.
        /// </summary>
        private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
        {
            if (Equals(field, value)) return false;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            return true;
        }

        private void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
