/*
 * Backs the legal-case wizard form: it holds the editable case fields, the customer and
 * power-of-attorney pickers, the attachment commands, the dashboard follow-up flags and the
 * appeal, cassation and enforcement inputs, and it raises change notifications so WPF bindings
 * stay current. Picking a customer fills the customer-derived fields, reloads the co-lawyer text
 * and the valid powers, and starts a permission recheck. Any change to CanEdit then fans out to
 * IsReadOnly, to the computed visibility properties and to every command's CanExecute.
 * Application-activation, customer and power-of-attorney events are routed into the same refresh
 * paths. A customer-list refresh that arrives while a case is loading is put off by recording a
 * pending flag. Each deadline text setter stores a normalized value and hands it to a
 * Gregorian-to-Hijri or Hijri-to-Gregorian sync method.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using IxreNor.Common;
using IxreNor.Entities;
using IxreNor.Infrastructure;
using IxreNor.Infrastructure.Auth;

namespace IxreNor.ViewModels
{
    public sealed partial class LegalCasesWizardViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// This is the first source of the current user id in GetCurrentUserIdSafe. If it is null
        /// or holds a non-positive id, that method falls back to CurrentUserIdProvider.
        /// </summary>
        private readonly AuthContext _authContext;
        /// <summary>
        /// OnCustomersChanged sets this when a customer-list change arrives while _isLoadingCase is
        /// true. It records that the refresh was skipped so the selection is not disturbed in the
        /// middle of a load.
        /// </summary>
        private bool _pendingCustomersRefresh;
        private bool _pendingGoBackToCasesListAfterSave;
        private bool _isNavigatingBackToCasesList;
        private bool _judgmentDecisionPromptPending;
        // رقم طلب نسخة التحقق من حالة القضية؛ يمنع تطبيق نتيجة استعلام قديم بعد تغيير الحالة يدويًا.
        private int _smartStatusLogicRequestVersion;
        private bool _isHandlingSmartStatusLogic;

        // رقم طلب خاص بالعودة إلى لوحة القضايا حتى لا تقوم محاولة قديمة بتحميل القضية بعد خروج المستخدم منها.
        private int _goBackToCasesListRequestVersion;

        private CustomerLookupItem _selectedCustomer;
        private string _coLawyersDisplay;
        private string _sharedLawyerDisplay;
        private PowerOfAttorneyPickItem _selectedPowerOfAttorney;
        private AttachmentItem _selectedAttachment;
        private string _mainLawyerName;
        private string _status;
        private bool _canEdit;
        private string _saveStatusMessage;
        private string _feesAmount;
        private string _plaintiff;
        private string _defendant;
        private string _description;
        /// <summary>
        /// While this is true, OnCustomersChanged does not rebuild the customer list. It only sets
        /// _pendingCustomersRefresh.
        /// </summary>
        private bool _isLoadingCase;
        /// <summary>
        /// Holds the customer id to select again after the customer list is rebuilt.
        /// OnCustomerCreated stores the new customer's id here, and OnCustomersChanged stores the
        /// current selection's id here.
        /// </summary>
        private int? _pendingSelectCustomerId;
        private int? _pendingSelectPowerId;
        private int? _editingCasePowerIdAllowExpired;
        private bool _isSelectedPowerExpired;
        private DateTime? _followUpSnoozedUntil;
        private bool _isFollowUpHidden;
        private string _followUpHiddenReason;
        private int? _editingLegalCaseId;
        private string _appealCaseNumber;
        private string _supremeCaseNumber;
        private string _enforcementNumber;
        private bool _isUpdatingFiledOnHijriFromGregorian;
        private bool _isUpdatingFiledOnGregorianFromHijri;
        private bool _isUpdatingAppealDeadlineHijriFromGregorian;
        private bool _isUpdatingAppealDeadlineGregorianFromHijri;
        private string _appealDeadlineText;
        private string _appealDeadlineHijriDisplay;
        private bool _isUpdatingCassationDeadlineHijriFromGregorian;
        private bool _isUpdatingCassationDeadlineGregorianFromHijri;
        private string _cassationDeadlineText;
        private string _cassationDeadlineHijriDisplay;
        private bool _isEditMode;
        private int? _customerId;
        private int? _primaryLawyerUserId;
        private string _city;
        private LegalCaseType? _selectedCaseTypeEnum;
        private LegalCourtType? _selectedCourtTypeEnum;
        private LegalCaseStatus? _selectedStatusEnum;
        private double _progressValue;
        private string _nextSessionAlert;
        private string _caseNumber;
        private string _customerName;
        private string _caseType;
        private string _courtType;
        private string _filedOnText;
        private string _filedOnHijriDisplay;
        private string _notes;
        private string _createdAtDisplay;
        private string _createdByDisplay;
        private bool _isBusy;
        private Func<IEnumerable<PowerOfAttorneyPickItem>> _validPowersProvider;

        private void OnApplicationActivated(object sender, EventArgs e)
        {
            // تحديث بيانات الوكالة الشرعية في كل مرة يعود فيها المستخدم إلى البرنامج.
            // هذا يلتقط أي وكالة أضيفت أو أُغلقت أثناء عدم التركيز على التطبيق.
            RefreshValidPowers();
        }
        /// <summary>
        /// Rebuilds the customer list after an external change while trying to keep or restore the
        /// selected customer. The whole body is wrapped so that no exception reaches whoever raised
        /// the change.
        /// </summary>
        private void OnCustomersChanged()
        {
            try
            {
                // لو العملية جارية (بما فيها LoadCaseAsync)، لا تغيّر الاختيار هنا
                if (_isLoadingCase)
                {
                    // The early return means no reload happens now. The flag is the only trace
                    // that one was requested.
                    _pendingCustomersRefresh = true;
                    return;
                }

                // Only a positive id is remembered, so a null selection or an id of 0 leaves any
                // earlier pending id untouched. This runs after OnCustomerCreated's own
                // assignment, so a current positive selection takes precedence. For example, a
                // created customer 42 with customer 7 already selected leaves the pending id at 7.
                var selectedId = SelectedCustomer?.Id;
                if (selectedId.HasValue && selectedId.Value > 0)
                    _pendingSelectCustomerId = selectedId.Value;

                // With a WPF dispatcher present, the reload is queued with InvokeAsync so the
                // collection is rebuilt on the UI thread. The caller returns at once instead of
                // waiting.
                if (System.Windows.Application.Current?.Dispatcher != null)
                {
                    _ = System.Windows.Application.Current.Dispatcher.InvokeAsync(async () =>
                    {
                        // The empty catch inside the queued delegate keeps a failed reload from
                        // surfacing as an exception on the dispatcher.
                        try { await TryInitCustomersAsync(); }
                        catch { }
                    });
                }
                else
                {
                    // With no dispatcher, as when no Application instance exists, the reload
                    // starts directly as fire-and-forget. Its task is discarded, so failures are
                    // not observed here.
                    _ = TryInitCustomersAsync();
                }

            }
            catch { }
        }

        /// <summary>
        /// Power-of-attorney changes only refresh the valid-powers list, and any exception is
        /// swallowed.
        /// </summary>
        private void OnPowersOfAttorneyChanged()
        {
            try { RefreshValidPowers(); } catch { }
        }

        /// <summary>
        /// A null event is ignored. Otherwise the new customer's id is queued for selection and the
        /// normal list refresh is reused, subject to the precedence noted in OnCustomersChanged.
        /// </summary>
        private void OnCustomerCreated(IxreNor.Common.CustomerCreatedEvent evt)
        {
            try
            {
                if (evt == null) return;

                _pendingSelectCustomerId = evt.CustomerId;
                OnCustomersChanged();
            }
            catch
            {
            }
        }
        // قائمة العملاء المسموحين للمستخدم الحالي.
        public ObservableCollection<CustomerLookupItem> Customers => _customers;

        // العميل المختار في الشاشة.
        public CustomerLookupItem SelectedCustomer
        {
            get => _selectedCustomer;
            set
            {
                // Everything below runs only when Set reports a real change, so assigning the same
                // customer again does nothing. The steps run in this order: customer-derived
                // fields first, then the valid powers are refreshed for the new customer, then the
                // edit permission is recalculated as fire-and-forget. The same order applies when
                // the selection is cleared.
                if (Set(ref _selectedCustomer, value))
                {
                    // The primary lawyer id falls back to the customer's creator. For example,
                    // PrimaryLawyerUserId null and CreatedByUserId 15 gives 15.
                    // PrimaryLawyerUserId 0 and CreatedByUserId 0 gives null. PrimaryLawyerUserId
                    // 8 gives 8 whatever the creator is.
                    if (value != null)
                    {
                        CustomerId = value.Id;
                        CustomerName = value.Display;

                        // الصاحب الرئيسي من العميل (إن وُجد)
                        PrimaryLawyerUserId = (value.PrimaryLawyerUserId.HasValue && value.PrimaryLawyerUserId.Value > 0)
                            ? value.PrimaryLawyerUserId
                            : (value.CreatedByUserId > 0 ? (int?)value.CreatedByUserId : null);
                        MainLawyerName = value.PrimaryLawyerName ?? string.Empty;


                        // المحامون الفرعيون: حمّلهم من الداتابيز فورًا حتى يظهروا كما في شاشة العميل
                        TryLoadCoLawyersDisplayAsync(value.Id);
                    }
                    else
                    {
                        // Clearing the selection resets every customer-derived field, including
                        // the co-lawyer and shared-lawyer text. This keeps names from the previous
                        // customer from staying on screen.
                        CustomerId = null;
                        CustomerName = null;

                        PrimaryLawyerUserId = null;
                        MainLawyerName = string.Empty;
                        CoLawyersDisplay = string.Empty;
                        SharedLawyerDisplay = string.Empty;
                    }

                    // تحديث الوكالة مباشرة حسب العميل
                    RefreshValidPowers();

                    // صلاحية التحرير حسب المحامي الرئيسي + المحامين الفرعيين + المسؤول
                    try { _ = RecalcCanEditAsync(); } catch { }
                }
            }
        }
        public string CoLawyersDisplay { get => _coLawyersDisplay; set => Set(ref _coLawyersDisplay, value); }
        public string SharedLawyerDisplay { get => _sharedLawyerDisplay; set => Set(ref _sharedLawyerDisplay, value); }

        // قائمة الجهات / المدن المعروضة في الشاشة.
        public ObservableCollection<CityLookupItem> Cities => _cities;

        // مصدر وقت التشغيل لقائمة الجهات / المدن.
        // تستطيع النافذة المستهلكة تزويده بمصدر بيانات جاهز لتحميل الجهات / المدن.
        public System.Func<System.Collections.Generic.IEnumerable<CityLookupItem>> CitiesProvider { get; set; }

        // تحديث قائمة الجهات / المدن من المزود المرتبط إن وُجد.
        public void RefreshCities()
        {
            // A missing provider yields null, so the list is emptied. A provider that throws also
            // ends with an empty list rather than the old contents.
            try
            {
                var items = CitiesProvider?.Invoke();
                SetCities(items);
            }
            catch
            {
                SetCities(null);
            }
        }

        // استبدال قائمة الجهات / المدن المعروضة بشكل مركزي وآمن مع مراعاة خيط واجهة WPF.
        public void SetCities(System.Collections.Generic.IEnumerable<CityLookupItem> items)
        {
            // Replaces the whole city list. A call from a background thread re-enters this method
            // on the UI thread with the blocking Invoke and then returns, so the caller waits
            // until the list is replaced. If the dispatcher check itself throws, the catch falls
            // through and the collection is changed on the current thread.
            try
            {
                // تأكيد الوصول إلى UI thread قبل تعديل ObservableCollection.
                if (System.Windows.Application.Current?.Dispatcher != null &&
                    !System.Windows.Application.Current.Dispatcher.CheckAccess())
                {
                    System.Windows.Application.Current.Dispatcher.Invoke(() => SetCities(items));
                    return;
                }
            }
            catch
            {
            }

            // Clearing comes before the null check, so a null argument leaves the list empty
            // instead of unchanged. Null entries are skipped, so [A, null, B] becomes [A, B].
            _cities.Clear();

            if (items == null)
                return;

            foreach (var item in items)
            {
                if (item == null)
                    continue;

                _cities.Add(item);
            }
        }

        // المرفقات المضافة مؤقتًا على النموذج الحالي.
        public ObservableCollection<AttachmentItem> Attachments => _attachments;

        // وكالة شرعية مختارة لربطها بالقضية.
        public PowerOfAttorneyPickItem SelectedPowerOfAttorney
        {
            get => _selectedPowerOfAttorney;
            set
            {
                // An expired power is computed only when the selection actually changes. An expiry
                // strictly before today counts as expired, so a power expiring today still counts
                // as valid and one that expired yesterday does not. A null power or a power with
                // no expiry date is treated as not expired, and so is any failure in the check.
                if (Set(ref _selectedPowerOfAttorney, value))
                {
                    // تحديد ما إذا كانت الوكالة المختارة منتهية
                    try
                    {
                        if (value?.ExpiresOn is null)
                            IsSelectedPowerExpired = false;
                        else
                        {
                            var today = DateOnly.FromDateTime(DateTime.Today);
                            IsSelectedPowerExpired = value.ExpiresOn.Value < today;
                        }
                    }
                    catch { IsSelectedPowerExpired = false; }
                }
            }
        }

        // المرفق المختار حاليًا في القائمة.
        public AttachmentItem SelectedAttachment
        {
            get => _selectedAttachment;
            set
            {
                // Open, rename and delete fall back to the selected attachment when no parameter
                // is given, so their CanExecute must be re-evaluated whenever the selection
                // changes.
                if (Set(ref _selectedAttachment, value))
                    RaiseCommandsCanExecuteChanged();
            }
        }

        // أمر إضافة مرفق جديد.
        public ICommand AddAttachmentCommand { get; }
        // أمر فتح مرفق موجود.
        public ICommand OpenAttachmentCommand { get; }
        // أمر إعادة تسمية مرفق محدد.
        public ICommand RenameAttachmentCommand { get; }
        // أمر حذف مرفق محدد من العرض.
        public ICommand DeleteAttachmentCommand { get; }
        // أمر استعادة متابعة القضية في لوحة المتابعة بعد إخفائها أو تأجيلها.
        public ICommand RestoreDashboardFollowUpCommand { get; }

        // نموذج عرض جلسات القضية.
        public LegalCaseSessionsViewModel SessionsVm { get; }

        /// <summary>
        /// These expose SessionsVm's own command instances. This is why the CanEdit setter can
        /// raise CanExecuteChanged on them directly.
        /// </summary>
        public ICommand AddSessionCommand => SessionsVm.AddSessionCommand;
        public ICommand EditSessionCommand => SessionsVm.EditSessionCommand;
        public ICommand DeleteSessionCommand => SessionsVm.DeleteSessionCommand;
        public ICommand ManageSessionAttachmentsCommand => SessionsVm.ManageSessionAttachmentsCommand;

        // سجل تغييرات حالة القضية.
        public ObservableCollection<StatusHistoryRow> StatusHistoryItems => _statusHistoryItems;

        // الوكالات الشرعية الصالحة للعميل المختار.
        public ObservableCollection<PowerOfAttorneyPickItem> ValidPowersOfAttorney => _validPowersOfAttorney;

        // اسم المحامي الرئيسي.
        public string MainLawyerName { get => _mainLawyerName; set => Set(ref _mainLawyerName, value); }

        public string Status { get => _status; set => Set(ref _status, value); }

        // صلاحية التعديل على القضية الحالية.
        public bool CanEdit
        {
            get => _canEdit;
            // The setter is private. Outside code goes through SetCanEditSafe, which applies the
            // value on the UI thread.
            private set
            {
                // The fan-out runs only on a real change. IsReadOnly and the follow-up and appeal
                // visibility properties are computed from CanEdit, so they must be raised by hand
                // here or bound controls would keep stale enabled states.
                if (Set(ref _canEdit, value))
                {
                    OnPropertyChanged(nameof(IsReadOnly));
                    NotifyDashboardFollowUpStateChanged();
                    NotifyAppealWorkflowStateChanged();
                    RaiseCommandsCanExecuteChanged();

                    // Only commands that are RelayCommand instances are refreshed. A session
                    // command of any other type is skipped silently.
                    try
                    {
                        (SessionsVm.AddSessionCommand as RelayCommand)?.RaiseCanExecuteChanged();
                        (SessionsVm.EditSessionCommand as RelayCommand)?.RaiseCanExecuteChanged();
                        (SessionsVm.DeleteSessionCommand as RelayCommand)?.RaiseCanExecuteChanged();
                        (SessionsVm.ManageSessionAttachmentsCommand as RelayCommand)?.RaiseCanExecuteChanged();
                    }
                    catch { }
                }
            }
        }

        public bool IsReadOnly => !CanEdit;

        // تعيين صلاحية التعديل على خيط الواجهة.
        private void SetCanEditSafe(bool value)
        {
            // Sets CanEdit directly when already on the UI thread. Otherwise it marshals with the
            // blocking Invoke. With no Application it sets the value directly. If anything throws,
            // including the Invoke, it makes one more direct attempt and swallows any second
            // failure.
            try
            {
                var dispatcher = System.Windows.Application.Current?.Dispatcher;
                if (dispatcher != null)
                {
                    if (dispatcher.CheckAccess())
                    {
                        CanEdit = value;
                        return;
                    }

                    dispatcher.Invoke(() => CanEdit = value);
                    return;
                }

                CanEdit = value;
            }
            catch
            {
                try { CanEdit = value; } catch { }
            }
        }

        /// <summary>
        /// Each command is refreshed in its own try block, so one failing or non-RelayCommand entry
        /// does not stop the remaining commands from being re-evaluated.
        /// </summary>
        private void RaiseCommandsCanExecuteChanged()
        {
            try { (SaveCommand as RelayCommand)?.RaiseCanExecuteChanged(); } catch { }
            try { (ClearCommand as RelayCommand)?.RaiseCanExecuteChanged(); } catch { }
            try { (AddAppealSessionCommand as RelayCommand)?.RaiseCanExecuteChanged(); } catch { }
            try { (AddCassationSessionCommand as RelayCommand)?.RaiseCanExecuteChanged(); } catch { }
            try { (AddAttachmentCommand as RelayCommand)?.RaiseCanExecuteChanged(); } catch { }
            try { (OpenAttachmentCommand as RelayCommand)?.RaiseCanExecuteChanged(); } catch { }
            try { (RenameAttachmentCommand as RelayCommand)?.RaiseCanExecuteChanged(); } catch { }
            try { (DeleteAttachmentCommand as RelayCommand)?.RaiseCanExecuteChanged(); } catch { }
            try { (RestoreDashboardFollowUpCommand as RelayCommand)?.RaiseCanExecuteChanged(); } catch { }
            try { (LoadForEditCommand as RelayCommand)?.RaiseCanExecuteChanged(); } catch { }
            try { (LoadCaseCommand as RelayCommand)?.RaiseCanExecuteChanged(); } catch { }
        }

        /// <summary>
        /// An explicit command parameter wins over the list selection. Both being null yields null,
        /// which every CanExecute below treats as not allowed.
        /// </summary>
        private AttachmentItem ResolveAttachment(AttachmentItem attachment)
        => attachment ?? SelectedAttachment;

        private bool CanAddAttachment()
            => !IsBusy && CanEdit;

        /// <summary>
        /// Opening does not require CanEdit, so read-only users can still open attachments. A saved
        /// attachment with a positive AttachmentId can be opened regardless of its path. An unsaved
        /// one needs a non-blank path to an existing file. If the file check throws, a non-blank
        /// path alone is accepted.
        /// </summary>
        private bool CanOpenAttachment(AttachmentItem attachment)
        {
            var target = ResolveAttachment(attachment);
            if (IsBusy || target == null)
                return false;

            if (target.AttachmentId.GetValueOrDefault() > 0)
                return true;

            try
            {
                return !string.IsNullOrWhiteSpace(target.FullPath) && File.Exists(target.FullPath);
            }
            catch
            {
                return !string.IsNullOrWhiteSpace(target.FullPath);
            }
        }

        /// <summary>
        /// Renaming and deleting, unlike opening, also require CanEdit. Nothing here checks whether
        /// the attachment is saved.
        /// </summary>
        private bool CanRenameAttachment(AttachmentItem attachment)
        {
            var target = ResolveAttachment(attachment);
            return !IsBusy && CanEdit && target != null;
        }

        private bool CanDeleteAttachment(AttachmentItem attachment)
        {
            var target = ResolveAttachment(attachment);
            return !IsBusy && CanEdit && target != null;
        }

        /// <summary>
        /// Returns true if any system, admin or edit-all flag is set, if any of the listed role
        /// spellings is present, or if the user holds any one of the four view-all or manage
        /// permissions. A null context or any exception gives false.
        /// </summary>
        private static bool IsAdminLike(AuthContext ctx)
        {
            try
            {
                if (ctx == null) return false;
                return ctx.IsSystem
                    || ctx.IsAdmin
                    || ctx.CanEditAll
                    || ctx.HasRole("sysadmin") || ctx.HasRole("SysAdmin")
                    || ctx.HasRole("admin") || ctx.HasRole("Admin")
                    || ctx.HasRole("administrator") || ctx.HasRole("Administrator")
                    || ctx.HasAny("Customers.ViewAll", "Customers.Manage", "LegalCases.ViewAll", "LegalCases.Manage");
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns true for the team-lead flag or any of the listed manager role spellings. A null
        /// context or an exception gives false.
        /// </summary>
        private static bool IsTeamLike(AuthContext ctx)
        {
            try
            {
                if (ctx == null) return false;
                return ctx.IsTeamLead
                    || ctx.HasRole("Team.Manager") || ctx.HasRole("team_manager") || ctx.HasRole("TeamManager")
                    || ctx.HasRole("manager");
            }
            catch { return false; }
        }

        /// <summary>
        /// The check is only a set of role-name tests over several spellings. It does not look up
        /// any customer or case.
        /// </summary>
        private static bool IsAssociateLawyer(AuthContext ctx)
        {
            try
            {
                if (ctx == null) return false;
                return ctx.HasRole("Lawyer.Associate") || ctx.HasRole("Lawyer.Associate") || ctx.HasRole("lawyer.associate")
                    || ctx.HasRole("associate_lawyer") || ctx.HasRole("AssociateLawyer");
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns true only when the owner id is positive and appears in the user's team member
        /// ids. For example, owner 12 with members {5, 12} gives true. Owner 0, or a missing member
        /// list, gives false.
        /// </summary>
        private static bool IsOwnerInMyTeam(AuthContext ctx, int ownerId)
        {
            try
            {
                if (ctx == null || ownerId <= 0) return false;
                if (ctx.MyTeamMemberIds == null) return false;
                return ctx.MyTeamMemberIds.Contains(ownerId);
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns 0 when no user can be determined. For example, an auth UserId of 0 and a
        /// provider returning 9 gives 9. A null provider or a null provider result gives 0, and so
        /// does any exception.
        /// </summary>
        private int GetCurrentUserIdSafe()
        {
            try
            {
                var uid = _authContext?.UserId ?? 0;
                if (uid <= 0)
                {
                    uid = CurrentUserIdProvider?.Invoke() ?? 0;
                }
                return uid;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Non-positive ids return false without touching the database. The EF query runs without
        /// tracking. Only an exception moves on to the dynamic lookup, so a query that succeeds and
        /// finds no row returns false straight away. Every failure, including a failure in the
        /// dynamic path, ends as false.
        /// </summary>
        private async Task<bool> IsCoLawyerAsync(AppDbContext db, int customerId, int userId)
        {
            // 1) EF Core
            try
            {
                if (customerId <= 0 || userId <= 0) return false;

                try
                {
                    return await db.Set<CustomerCoLawyer>().AsNoTracking()
                        .AnyAsync(x => x.CustomerId == customerId && x.UserId == userId);
                }
                catch
                {
                    // إذا فشل الاستعلام، ننتقل للمسار الديناميكي أدناه.
                }

                // 2) مسار ديناميكي (Reflection) للتوافق مع اختلاف أسماء الجدول/الأعمدة
                try
                {
                    return IsCoLawyerLinkExistsDynamic(db, customerId, userId);
                }
                catch
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }
        }

        // نص أخطاء/معلومات شريط الحفظ.
        public string SaveStatusMessage { get => _saveStatusMessage; set => Set(ref _saveStatusMessage, value); }
        // خيارات الحالة المعروضة في الواجهة.
        public ObservableCollection<OptionItem<LegalCaseStatus>> StatusItems => _statusItems;

        // خيارات نوع القضية.
        public ObservableCollection<OptionItem<LegalCaseType>> CaseTypeOptions => _caseTypeOptions;

        // خيارات المحكمة حسب درجة التقاضي.
        public ObservableCollection<OptionItem<LegalCourtType>> CourtTypeOptions => _courtTypeOptions;

        // أتعاب التقاضي.
        public string FeesAmount { get => _feesAmount; set => Set(ref _feesAmount, value); }
        // اسم المدعي.
        public string Plaintiff { get => _plaintiff; set => Set(ref _plaintiff, value); }
        // اسم المدعى عليه.
        public string Defendant { get => _defendant; set => Set(ref _defendant, value); }
        // وصف متطلبات الدعوى/موضوعها.
        public string Description { get => _description; set => Set(ref _description, value); }
        // حالة الوكالة المختارة: منتهية فعلاً.
        public bool IsSelectedPowerExpired
        {
            get => _isSelectedPowerExpired;
            private set => Set(ref _isSelectedPowerExpired, value);
        }

        /// <summary>
        /// This and the other follow-up setters are private. Each real change re-raises the
        /// computed suppression properties and the restore command's CanExecute.
        /// </summary>
        public DateTime? FollowUpSnoozedUntil
        {
            get => _followUpSnoozedUntil;
            private set
            {
                if (Set(ref _followUpSnoozedUntil, value))
                    NotifyDashboardFollowUpStateChanged();
            }
        }

        public bool IsFollowUpHidden
        {
            get => _isFollowUpHidden;
            private set
            {
                if (Set(ref _isFollowUpHidden, value))
                    NotifyDashboardFollowUpStateChanged();
            }
        }

        public string FollowUpHiddenReason
        {
            get => _followUpHiddenReason;
            private set
            {
                if (Set(ref _followUpHiddenReason, value))
                    NotifyDashboardFollowUpStateChanged();
            }
        }

        /// <summary>
        /// Only the date part is compared with today. A snooze until tomorrow at 09:00 is still
        /// active, while a snooze until any time today is already over and the follow-up shows
        /// again.
        /// </summary>
        private bool IsFollowUpSnoozeActive
            => FollowUpSnoozedUntil.HasValue && FollowUpSnoozedUntil.Value.Date > DateTime.Today;

        /// <summary>
        /// Hidden and snoozed are independent. Either one alone suppresses the dashboard follow-up.
        /// </summary>
        public bool IsDashboardFollowUpSuppressed
            => IsFollowUpHidden || IsFollowUpSnoozeActive;

        // الزر يظهر فقط للقضية المشطوبة التي أُخفيت أو أُجّلت متابعتها.
        public bool ShowRestoreDashboardFollowUpButton
            => CanEdit
               && IsEditMode
               && SelectedStatusEnum == LegalCaseStatus.StruckOut
               && IsDashboardFollowUpSuppressed;

        /// <summary>
        /// Hidden takes priority over snoozed when both apply. The null-forgiving operator is
        /// backed by the HasValue check inside IsFollowUpSnoozeActive.
        /// </summary>
        public string DashboardFollowUpSuppressionText
        {
            get
            {
                if (IsFollowUpHidden)
                    return "متابعة هذه القضية مخفية من لوحة المتابعة.";

                if (IsFollowUpSnoozeActive)
                    return $"متابعة هذه القضية مؤجلة حتى {FollowUpSnoozedUntil!.Value:yyyy-MM-dd}.";

                return string.Empty;
            }
        }

        /// <summary>
        /// These three properties have no backing fields. Every input they read from, such as
        /// CanEdit, EditingLegalCaseId and the follow-up fields, must call this method or the view
        /// will not refresh them.
        /// </summary>
        private void NotifyDashboardFollowUpStateChanged()
        {
            OnPropertyChanged(nameof(IsDashboardFollowUpSuppressed));
            OnPropertyChanged(nameof(ShowRestoreDashboardFollowUpButton));
            OnPropertyChanged(nameof(DashboardFollowUpSuppressionText));

            try { (RestoreDashboardFollowUpCommand as RelayCommand)?.RaiseCanExecuteChanged(); }
            catch { }
        }
        // معرف القضية الجاري تعديلها.
        public int? EditingLegalCaseId
        {
            get => _editingLegalCaseId;
            // A value of 0 or below is stored as null, so "no saved case" has one state. For
            // example, setting 0 when the field is already null raises nothing. Going from 0 to a
            // real id shows the sessions section and updates the follow-up and appeal state.
            set
            {
                var normalized = value.GetValueOrDefault() > 0 ? value : null;
                if (Set(ref _editingLegalCaseId, normalized))
                {
                    OnPropertyChanged(nameof(ShowSessionsSection));
                    NotifyDashboardFollowUpStateChanged();
                    NotifyAppealWorkflowStateChanged();
                }
            }
        }
        /// <summary>
        /// Unlike the other numbers, this value is stored as entered without normalization. The
        /// visibility checks use IsNullOrWhiteSpace, so a whitespace-only number still counts as
        /// empty there.
        /// </summary>
        public string AppealCaseNumber
        {
            get => _appealCaseNumber;
            set
            {
                if (Set(ref _appealCaseNumber, value))
                {
                    NotifyAppealWorkflowStateChanged();
                }
            }
        }

        // رقم القضية في المحكمة العليا.
        public string SupremeCaseNumber
        {
            get => _supremeCaseNumber;
            set
            {
                // Set compares the normalized value, so input that normalizes to the stored value
                // raises no change and no workflow notification.
                var normalized = NormalizeTextOrNull(value);
                if (Set(ref _supremeCaseNumber, normalized))
                {
                    NotifyAppealWorkflowStateChanged();
                }
            }
        }
        // رقم تنفيذ القضية.
        public string EnforcementNumber
        {
            get => _enforcementNumber;
            set
            {
                var normalized = NormalizeTextOrNull(value);
                if (Set(ref _enforcementNumber, normalized))
                {
                    NotifyAppealWorkflowStateChanged();
                }
            }
        }

        // موعد آخر اعتراض/استئناف بصيغة نصية.
        public string AppealDeadlineText
        {
            get => _appealDeadlineText;
            set
            {
                // The normalized value is both stored and passed to the Hijri sync. The sync runs
                // only on a real change, so assigning the same text again does not reconvert it.
                var normalized = NormalizeTextOrNull(value);
                if (Set(ref _appealDeadlineText, normalized))
                {
                    // تحديث الهجري تلقائيًا من الميلادي.
                    SyncAppealDeadlineHijriFromGregorianText(normalized);
                }
            }
        }

        // نفس الموعد بصيغة هجرية.
        // يتم تحديثها تلقائيًا من الميلادي؛ وعند تغييرها يدويًا نحدّث الميلادي أيضًا.
        public string AppealDeadlineHijriDisplay
        {
            get => _appealDeadlineHijriDisplay;
            set
            {
                // The manual Hijri entry drives the Gregorian field in the opposite direction.
                // Again, this happens only when the normalized text actually changes.
                var normalized = NormalizeTextOrNull(value);
                if (Set(ref _appealDeadlineHijriDisplay, normalized))
                {
                    SyncAppealDeadlineGregorianFromHijriText(normalized);
                }
            }
        }

        // موعد آخر اعتراض/نقض.
        public string CassationDeadlineText
        {
            get => _cassationDeadlineText;
            set
            {
                // This uses the same normalize, store and sync pattern as the appeal deadline, but
                // it feeds the cassation Hijri field.
                var normalized = NormalizeTextOrNull(value);
                if (Set(ref _cassationDeadlineText, normalized))
                {
                    SyncCassationDeadlineHijriFromGregorianText(normalized);
                }
            }
        }

        // نفس الموعد بصيغة هجرية.
        // يتم تحديثها تلقائيًا من الميلادي؛ وعند تغييرها يدويًا نحدّث الميلادي أيضًا.
        public string CassationDeadlineHijriDisplay
        {
            get => _cassationDeadlineHijriDisplay;
            set
            {
                // A manual change to the cassation Hijri text pushes back into the cassation
                // Gregorian text through its own sync method.
                var normalized = NormalizeTextOrNull(value);
                if (Set(ref _cassationDeadlineHijriDisplay, normalized))
                {
                    SyncCassationDeadlineGregorianFromHijriText(normalized);
                }
            }
        }
        // درجة التقاضي الحالية للقضية.
        public LitigationLevel LitigationLevel
        {
            get => _litigationLevel;
            set
            {
                // ShowSupremeFields is raised explicitly here because it is computed from the
                // litigation level, status and cassation number.
                if (Set(ref _litigationLevel, value))
                {
                    NotifyAppealWorkflowStateChanged();
                    OnPropertyChanged(nameof(ShowSupremeFields));
                }
            }
        }
        // قسم الجلسات يعتمد على وجود قضية محفوظة فقط.
        // لا يعتمد على الصلاحيات الفرعية مثل LegalCases.Sessions.*، وإلا تختفي الواجهة رغم وجود الأزرار.
        public bool ShowSessionsSection => CanShowSessionsSectionForCurrentCase();

        // قسم الاستئناف يظهر إذا كانت درجة التقاضي استئناف أو الحالة مقدَّم للاستئناف أو يوجد رقم قضية استئناف.
        public bool ShowAppealFields => LitigationLevel == LitigationLevel.Appeal
                                        || SelectedStatusEnum == LegalCaseStatus.AppealFiled
                                        || !string.IsNullOrWhiteSpace(AppealCaseNumber);

        // قسم موعد آخر الاعتراض يظهر في الاستئناف والمحكمة العليا، أو إذا كانت الحالة تقديم إلى الاستئناف
        // أو تقديم إلى النقض، أو إذا وُجد رقم قضية استئناف أو قضية نقض.
        public bool ShowObjectionDeadlineFields => LitigationLevel == LitigationLevel.Appeal
                                                   || LitigationLevel == LitigationLevel.Supreme
                                                   || SelectedStatusEnum == LegalCaseStatus.AppealFiled
                                                   || SelectedStatusEnum == LegalCaseStatus.CassationFiled
                                                   || !string.IsNullOrWhiteSpace(AppealCaseNumber)
                                                   || !string.IsNullOrWhiteSpace(SupremeCaseNumber);

        // قسم قضية النقض يظهر عند النقض أو إذا كانت الحالة تقديم إلى النقض أو إذا وُجد رقم قضية نقض.
        public bool ShowSupremeFields => LitigationLevel == LitigationLevel.Supreme
                                         || SelectedStatusEnum == LegalCaseStatus.CassationFiled
                                         || !string.IsNullOrWhiteSpace(SupremeCaseNumber);

        // قسم رقم ملف التنفيذ يظهر عند مرحلة التنفيذ أو حالة قيد التنفيذ؛ وإذا وُجد رقم تنفيذ فالقسم يظل ظاهرًا.
        public bool ShowEnforcementFields => CurrentStage == LegalCaseStage.Enforcement
                                              || SelectedStatusEnum == LegalCaseStatus.UnderEnforcement
                                              || !string.IsNullOrWhiteSpace(EnforcementNumber);

        // يشير إلى أن الحالة المختارة تمنع إضافة جلسة عامة.
        public bool IsGenericSessionAdditionBlocked
            => SelectedStatusEnum.HasValue && IsGenericSessionAdditionBlockedStatus(SelectedStatusEnum.Value);

        // الزر العام غير مرتبط بـ LegalCases.Sessions.Manage.
        public bool CanUseGeneralAddSessionButton
            => CanEdit
               && !IsGenericSessionAdditionBlocked;

    }
}
