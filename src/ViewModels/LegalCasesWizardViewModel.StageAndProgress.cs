/*
 * Holds the state of a court case wizard form and works out its status, stage, progress and
 * next-hearing alert. A status is mapped to a stage (UpdateCurrentStage) and to a percentage
 * (UpdateProgressValue). Changes in the sessions view model go through
 * HandleSessionsChangedFromUi, which rebuilds the status options, moves a Registered case to Open
 * once sessions exist, refreshes dependent bindings and recomputes the alert. After a judgment, a
 * yes/no dialog decides between UnderEnforcement and FinalJudgment. The constructor wires
 * application events, commands and the sessions view model's delegates, then builds option lists,
 * applies a default status and starts loading customers, cities and edit permission.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using IxreNor.Common;
using IxreNor.Entities;
using IxreNor.Infrastructure;
using IxreNor.Infrastructure.Auth;
using IxreNor.Services;
using IxreNor.Views.Dialogs;

namespace IxreNor.ViewModels
{
    public sealed partial class LegalCasesWizardViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// The collections are readonly, so bindings see one instance for the view model's whole
        /// lifetime, and any refresh has to change their contents in place.
        /// </summary>
        private readonly ObservableCollection<CustomerLookupItem> _customers = new();
        private readonly ObservableCollection<CityLookupItem> _cities = new();
        private readonly ObservableCollection<AttachmentItem> _attachments = new();
        private readonly ObservableCollection<StatusHistoryRow> _statusHistoryItems = new();
        private readonly ObservableCollection<PowerOfAttorneyPickItem> _validPowersOfAttorney = new();
        private readonly ObservableCollection<OptionItem<LegalCaseStatus>> _statusItems = new();
        private readonly ObservableCollection<OptionItem<LegalCaseType>> _caseTypeOptions = new();
        private readonly ObservableCollection<OptionItem<LegalCourtType>> _courtTypeOptions = new();
        /// <summary>
        /// A plain List, so adding or removing pending uploads raises no change notification for
        /// the UI.
        /// </summary>
        private readonly List<PendingAttachmentUpload> _pendingAttachmentUploads = new();
        private LitigationLevel _litigationLevel = LitigationLevel.FirstInstance;

        // =========================
        // Status handling
        // =========================
        private LitigationLevel ResolveJudgmentPromptLitigationLevel()
        {
            try
            {
                // Checks run from the highest court down, so a case with both SupremeCaseNumber
                // and AppealCaseNumber filled resolves to Supreme. A filled case number alone is
                // enough: a case whose LitigationLevel is still FirstInstance but has an
                // AppealCaseNumber resolves to Appeal.
                if (LitigationLevel == LitigationLevel.Supreme ||
                    !string.IsNullOrWhiteSpace(SupremeCaseNumber))
                {
                    return LitigationLevel.Supreme;
                }

                if (LitigationLevel == LitigationLevel.Appeal ||
                    !string.IsNullOrWhiteSpace(AppealCaseNumber))
                {
                    return LitigationLevel.Appeal;
                }
            }
            catch
            {
            }

            // Reached when neither higher level applies, and also when any of the checks above
            // throws.
            return LitigationLevel.FirstInstance;
        }

        /// <summary>
        /// Yes moves the status to UnderEnforcement and sets a message asking for the enforcement
        /// request number. No sets FinalJudgment. A null result, such as a dialog closed without a
        /// choice, leaves the status unchanged.
        /// </summary>
        private void HandleExecutionDecisionAfterJudgment(string title, string message)
        {
            var result = ShowMelrinixYesNoDialog(title, message);

            if (result == true)
            {
                SelectedStatusEnum = LegalCaseStatus.UnderEnforcement;
                SaveStatusMessage = "يرجى تعبئة رقم طلب التنفيذ.";
                return;
            }

            if (result == false)
            {
                SelectedStatusEnum = LegalCaseStatus.FinalJudgment;
            }
        }
        /// <summary>
        /// Returns the custom dialog's ShowDialog result. If building or showing that dialog
        /// throws, it falls back to a standard MessageBox and maps Yes to true, No to false and
        /// anything else to null.
        /// </summary>
        private static bool? ShowMelrinixYesNoDialog(string title, string message)
        {
            try
            {
                Window? owner = null;

                // A failed owner lookup is tolerated; with a null owner the dialog is shown
                // without a parent window.
                try
                {
                    owner = Application.Current?.Windows
                        .OfType<Window>()
                        .FirstOrDefault(x => x != null && x.IsActive);
                }
                catch
                {
                }

                var dlg = new MelrinixConfirmationDialog
                {
                    Owner = owner,
                    DialogTitle = title,
                    Message = message,
                    ConfirmText = "نعم",
                    CancelText = "لا"
                };

                return dlg.ShowDialog();
            }
            catch
            {
                // No is the default button, and the RTL reading and right-align options lay out
                // the Arabic title and text from right to left.
                var result = MessageBox.Show(
                    message,
                    title,
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question,
                    MessageBoxResult.No,
                    MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign);

                return result switch
                {
                    MessageBoxResult.Yes => true,
                    MessageBoxResult.No => false,
                    _ => null
                };
            }
        }

        /// <summary>
        /// The appeal workflow notification fires only when Set reports an actual change, so
        /// dependants re-evaluate whenever the stage moves.
        /// </summary>
        public LegalCaseStage CurrentStage
        {
            get => _currentStage;
            set
            {
                if (Set(ref _currentStage, value))
                    NotifyAppealWorkflowStateChanged();
            }
        }

        // =========================
        // Progress + session alert
        // =========================
        public double ProgressValue
        {
            // Filled only by UpdateProgressValue, so it stays between 0 and 100.
            get => _progressValue;
            set => Set(ref _progressValue, value);
        }

        public string? NextSessionAlert
        {
            // Written by UpdateNextSessionAlert, which sets an empty string when computing the
            // alert fails.
            get => _nextSessionAlert;
            set => Set(ref _nextSessionAlert, value);
        }

        // =========================
        // Stage
        // =========================
        private LegalCaseStage _currentStage = LegalCaseStage.Registration;

        /// <summary>
        /// Maps each status to one of five stages. Null and any status not listed fall back to
        /// Registration. For example, Postponed gives Pleading, and UnderEnforcement is grouped
        /// with the closing statuses under Enforcement.
        /// </summary>
        private void UpdateCurrentStage(LegalCaseStatus? status)
        {
            if (status == null)
            {
                CurrentStage = LegalCaseStage.Registration;
                return;
            }

            switch (status.Value)
            {
                case LegalCaseStatus.Registered:
                case LegalCaseStatus.Open:
                    CurrentStage = LegalCaseStage.Registration;
                    break;

                case LegalCaseStatus.InProgress:
                case LegalCaseStatus.Suspended:
                case LegalCaseStatus.Postponed:
                case LegalCaseStatus.StruckOut:
                    CurrentStage = LegalCaseStage.Pleading;
                    break;

                case LegalCaseStatus.JudgmentIssued:
                case LegalCaseStatus.ReservedForJudgment:
                    CurrentStage = LegalCaseStage.Judgment;
                    break;

                // FinalJudgment is grouped with the filed appeal and cassation statuses, so it
                // lands in the Objection stage rather than Judgment.
                case LegalCaseStatus.FinalJudgment:
                case LegalCaseStatus.AppealFiled:
                case LegalCaseStatus.CassationFiled:
                    CurrentStage = LegalCaseStage.Objection;
                    break;

                case LegalCaseStatus.Closed:
                case LegalCaseStatus.Executed:
                case LegalCaseStatus.ClosedByWaiver:
                case LegalCaseStatus.Settled:
                case LegalCaseStatus.ClosedByPayment:
                case LegalCaseStatus.DismissedOnMerits:
                case LegalCaseStatus.EndedForProceduralReasons:
                case LegalCaseStatus.Withdrawn:
                case LegalCaseStatus.UnderEnforcement:
                    CurrentStage = LegalCaseStage.Enforcement;
                    break;

                default:
                    CurrentStage = LegalCaseStage.Registration;
                    break;
            }
        }

        /// <summary>
        /// Registered gives 10, Open 25, the Pleading statuses (InProgress, Suspended, Postponed,
        /// StruckOut) 50 and ReservedForJudgment 85. Every other status gives 100, and null gives
        /// 0. For example, JudgmentIssued reports 100.
        /// </summary>
        private void UpdateProgressValue(LegalCaseStatus? status)
        {
            if (status == null)
            {
                ProgressValue = 0;
                return;
            }

            switch (status.Value)
            {
                case LegalCaseStatus.Registered: ProgressValue = 10; break;
                case LegalCaseStatus.Open: ProgressValue = 25; break;
                case LegalCaseStatus.InProgress:
                case LegalCaseStatus.Suspended:
                case LegalCaseStatus.Postponed:
                case LegalCaseStatus.StruckOut: ProgressValue = 50; break;
                case LegalCaseStatus.ReservedForJudgment: ProgressValue = 85; break;
                default: ProgressValue = 100; break;
            }
        }

        /// <summary>
        /// Uses two passes. The first takes Scheduled sessions whose SessionDate is today or later,
        /// earliest first. If none match, the second takes any session's NextSessionDate, whatever
        /// its status. For example, yesterday's completed session with a NextSessionDate next week
        /// finds nothing in the first pass, and the alert shows next week's date from the second. A
        /// missing or empty session list gives the no-sessions text.
        /// </summary>
        public void UpdateNextSessionAlert()
        {
            try
            {
                if (SessionsVm == null || SessionsVm.Sessions == null || SessionsVm.Sessions.Count == 0)
                {
                    NextSessionAlert = "لا توجد جلسات قادمة مجدولة";
                    return;
                }

                // Dates are compared on their Date part, so a session earlier today still counts
                // as upcoming.
                var today = DateTime.Today;

                var next = SessionsVm.Sessions
                    .Where(s => s != null)
                    .Where(s => s.SessionDate.HasValue && s.SessionDate.Value.Date >= today)
                    .Where(s => s.SessionStatus == LegalCaseSessionStatus.Scheduled)
                    .OrderBy(s => s.SessionDate!.Value)
                    .ThenBy(s => s.SessionTimeText)
                    .FirstOrDefault();

                if (next != null)
                {
                    // A blank time text is replaced by an empty string, so the alert then ends
                    // with the date and a trailing space.
                    NextSessionAlert = $"الجلسة القادمة: {next.SessionDate!.Value:yyyy/MM/dd} {(string.IsNullOrWhiteSpace(next.SessionTimeText) ? "" : next.SessionTimeText)}";
                    return;
                }

                // Fallback pass: the status filter is dropped here, so a session of any status can
                // supply the next date.
                var nextScheduled = SessionsVm.Sessions
                    .Where(s => s != null)
                    .Where(s => s.NextSessionDate.HasValue && s.NextSessionDate.Value.Date >= today)
                    .OrderBy(s => s.NextSessionDate!.Value)
                    .ThenBy(s => s.NextSessionTimeText)
                    .FirstOrDefault();

                if (nextScheduled != null)
                {
                    NextSessionAlert = $"أقرب موعد تالٍ: {nextScheduled.NextSessionDate!.Value:yyyy/MM/dd} {(string.IsNullOrWhiteSpace(nextScheduled.NextSessionTimeText) ? "" : nextScheduled.NextSessionTimeText)}";
                    return;
                }

                NextSessionAlert = "لا توجد جلسات قادمة مجدولة";
            }
            catch
            {
                NextSessionAlert = string.Empty;
            }
        }

        // Property/collection subscriptions helpers
        private void SessionsVm_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            try
            {
                // An empty or null property name, by INotifyPropertyChanged convention, means
                // every property may have changed. That case and changes to SelectedSession or
                // LegalCaseId trigger a refresh; other properties are ignored. The refresh is not
                // silent, so an automatic status change shows its message.
                if (string.IsNullOrWhiteSpace(e?.PropertyName) ||
                    string.Equals(e!.PropertyName, nameof(SessionsVm.SelectedSession), StringComparison.Ordinal) ||
                    string.Equals(e.PropertyName, nameof(SessionsVm.LegalCaseId), StringComparison.Ordinal))
                {
                    HandleSessionsChangedFromUi(false);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Any add, remove or reset in the sessions collection triggers the same refresh. The
        /// constructor attaches this handler to the Sessions instance that exists at construction
        /// time.
        /// </summary>
        private void Sessions_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            try
            {
                HandleSessionsChangedFromUi(false);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Each step has its own try block, so a failure in one does not skip the rest. The order
        /// matters: status options are rebuilt before the Registered to Open normalization may
        /// change SelectedStatusEnum. Bindings are notified after that, and the alert is recomputed
        /// last. The silent flag only suppresses the status message; both callers shown pass false.
        /// </summary>
        private void HandleSessionsChangedFromUi(bool silentStatusNormalization)
        {
            try
            {
                RebuildStatusItemsOnly();
            }
            catch
            {
            }

            try
            {
                EnsureRegisteredStatusIsNotKeptWhenSessionsExist(silentStatusNormalization);
            }
            catch
            {
            }

            try
            {
                OnPropertyChanged(nameof(ShowSessionsSection));
                NotifyAppealWorkflowStateChanged();
            }
            catch
            {
            }

            try
            {
                UpdateNextSessionAlert();
            }
            catch
            {
            }
        }
        /// <summary>
        /// Returns true only when it changed the status. That happens when sessions exist and the
        /// status is Registered, which then becomes Open. For example, a Registered case with no
        /// sessions gets its first session, the collection change arrives here, and the status
        /// becomes Open with an explanatory message unless silent. Any exception yields false.
        /// </summary>
        private bool EnsureRegisteredStatusIsNotKeptWhenSessionsExist(bool silent)
        {
            try
            {
                if (!HasSessionsForCurrentCase())
                    return false;

                if (!SelectedStatusEnum.HasValue ||
                    SelectedStatusEnum.Value != LegalCaseStatus.Registered)
                    return false;

                SelectedStatusEnum = LegalCaseStatus.Open;

                if (!silent)
                {
                    SaveStatusMessage = "تم تحويل حالة القضية تلقائياً إلى مفتوحة لأن القضية تحتوي الآن على جلسة واحدة على الأقل.";
                }

                return true;
            }
            catch
            {
                return false;
            }
        }
        // =========================
        // Bindings
        // =========================
        public string CaseNumber
        {
            get => _caseNumber;
            set => Set(ref _caseNumber, value);
        }

        public string CustomerName
        {
            get => _customerName;
            set => Set(ref _customerName, value);
        }

        public string CaseType
        {
            get => _caseType;
            set => Set(ref _caseType, value);
        }

        public string CourtType
        {
            get => _courtType;
            set => Set(ref _courtType, value);
        }

        public string FiledOnText
        {
            get => _filedOnText;
            set
            {
                var normalized = NormalizeTextOrNull(value);
                // The value is normalized before comparison, and the Hijri field is synced only
                // when Set reports a change, so writing the same normalized text again runs no
                // conversion.
                if (Set(ref _filedOnText, normalized))
                    SyncFiledOnHijriFromGregorianText(normalized);
            }
        }

        public string FiledOnHijriDisplay
        {
            get => _filedOnHijriDisplay;
            set
            {
                var normalized = NormalizeTextOrNull(value);
                // Mirrors FiledOnText: the Gregorian field is synced only when the normalized
                // Hijri text actually changes.
                if (Set(ref _filedOnHijriDisplay, normalized))
                    SyncFiledOnGregorianFromHijriText(normalized);
            }
        }

        public string Notes
        {
            get => _notes;
            set => Set(ref _notes, value);
        }

        public bool IsActive
        {
            get => _isActive;
            set => Set(ref _isActive, value);
        }
        /// <summary>
        /// New cases start as active.
        /// </summary>
        private bool _isActive = true;

        public string CreatedAtDisplay
        {
            get => _createdAtDisplay;
            set => Set(ref _createdAtDisplay, value);
        }

        public string CreatedByDisplay
        {
            get => _createdByDisplay;
            set => Set(ref _createdByDisplay, value);
        }

        // =========================
        // Commands
        // =========================
        public ICommand SaveCommand { get; }
        public ICommand ClearCommand { get; }
        public ICommand AddAppealSessionCommand { get; }
        public ICommand AddCassationSessionCommand { get; }

        public bool IsBusy
        {
            get => _isBusy;
            private set
            {
                // Most command predicates test !IsBusy, so a busy-state change re-raises
                // CanExecute to enable or disable their buttons.
                if (Set(ref _isBusy, value))
                    RaiseCommandsCanExecuteChanged();
            }
        }

        // =========================
        // Direct DI
        // =========================
        public Func<AppDbContext> DbProvider { get; set; }
        public Func<int?> CurrentUserIdProvider { get; set; }

        public Func<IEnumerable<PowerOfAttorneyPickItem>>? ValidPowersProvider
        {
            get => _validPowersProvider;
            // Setting the provider refreshes the valid powers list at once, including when it is
            // set to null.
            set
            {
                _validPowersProvider = value;
                RefreshValidPowers();
            }
        }

        /// <summary>
        /// Takes the auth context from AuthService.GetCurrentUser().
        /// </summary>
        public LegalCasesWizardViewModel()
            : this(AuthService.GetCurrentUser())
        {
        }

        public LegalCasesWizardViewModel(AuthContext authContext)
        {
            _authContext = authContext;

            try
            {
                if (Application.Current != null)
                {
                    // Removing the handler before adding it keeps a single subscription per
                    // instance. Application.Current and AppEvents hold a reference to this view
                    // model while it is subscribed.
                    Application.Current.Activated -= OnApplicationActivated;
                    Application.Current.Activated += OnApplicationActivated;
                }
            }
            catch
            {
            }

            try
            {
                AppEvents.CustomersChanged -= OnCustomersChanged;
                AppEvents.CustomersChanged += OnCustomersChanged;
            }
            catch
            {
            }

            try
            {
                AppEvents.PowersOfAttorneyChanged -= OnPowersOfAttorneyChanged;
                AppEvents.PowersOfAttorneyChanged += OnPowersOfAttorneyChanged;
            }
            catch
            {
            }

            try
            {
                AppEvents.CustomerCreated -= OnCustomerCreated;
                AppEvents.CustomerCreated += OnCustomerCreated;
            }
            catch
            {
            }

            // Save and the follow-up restore also require CanEdit. The restore command
            // additionally needs ShowRestoreDashboardFollowUpButton. All of these predicates are
            // re-read when RaiseCommandsCanExecuteChanged runs.
            SaveCommand = new RelayCommand(async _ => await SaveAsync(), _ => !IsBusy && CanEdit);
            RestoreDashboardFollowUpCommand = new RelayCommand(
                async _ => await RestoreDashboardFollowUpAsync(),
                _ => !IsBusy && CanEdit && ShowRestoreDashboardFollowUpButton);
            // The appeal command opens the editor at the Appeal level, and the cassation command
            // uses the Supreme level.
            AddAppealSessionCommand = new RelayCommand(
                async _ => await OpenWorkflowSessionEditorAsync(LitigationLevel.Appeal),
                _ => !IsBusy && CanStartAppealSession);
            AddCassationSessionCommand = new RelayCommand(
                async _ => await OpenWorkflowSessionEditorAsync(LitigationLevel.Supreme),
                _ => !IsBusy && CanStartCassationSession);
            // In edit mode, Clear leaves the case and returns to the list; otherwise it only
            // empties the form.
            ClearCommand = new RelayCommand(_ =>
            {
                if (IsEditMode)
                {
                    GoBackToListAndReset();
                    return;
                }

                ClearForm();
            }, _ => !IsBusy);

            // Attachments commands
            AddAttachmentCommand = new RelayCommand(_ => AddAttachment(), _ => CanAddAttachment());
            // The command parameter is cast with as, so a parameter of another type reaches
            // ResolveAttachment and the CanExecute checks as null.
            OpenAttachmentCommand = new RelayCommand(p => OpenAttachment(ResolveAttachment(p as AttachmentItem)), p => CanOpenAttachment(p as AttachmentItem));
            RenameAttachmentCommand = new RelayCommand(p => RenameAttachment(ResolveAttachment(p as AttachmentItem)), p => CanRenameAttachment(p as AttachmentItem));
            DeleteAttachmentCommand = new RelayCommand(p => DeleteAttachment(ResolveAttachment(p as AttachmentItem)), p => CanDeleteAttachment(p as AttachmentItem));

            // Sessions vm
            SessionsVm = new LegalCaseSessionsViewModel();
            // The lambda reads CanEdit on each call, so the sessions view model always sees the
            // current permission, not a copy taken at construction.
            SessionsVm.CanEditProvider = () => CanEdit;

            SessionsVm.ManageAttachmentsRequested ??= _ => { };

            try
            {
                SessionsVm.PropertyChanged -= SessionsVm_PropertyChanged;
                SessionsVm.PropertyChanged += SessionsVm_PropertyChanged;
            }
            catch
            {
            }

            try
            {
                if (SessionsVm.Sessions != null)
                {
                    SessionsVm.Sessions.CollectionChanged -= Sessions_CollectionChanged;
                    SessionsVm.Sessions.CollectionChanged += Sessions_CollectionChanged;
                }
            }
            catch
            {
            }

            // Passes null as the third argument. OpenSessionEditorRequested below calls through
            // this delegate and reduces its result to whether Changed is true, giving false on a
            // null result or an exception.
            SessionsVm.OpenSessionEditorWithResultRequested = async (legalCaseId, sessionId) =>
                await OpenSessionEditorDialogAsync(legalCaseId, sessionId, null);

            SessionsVm.OpenSessionEditorRequested = async (legalCaseId, sessionId) =>
            {
                try
                {
                    var result = await SessionsVm.OpenSessionEditorWithResultRequested!(legalCaseId, sessionId);
                    return result?.Changed == true;
                }
                catch
                {
                    return false;
                }
            };

            SessionsVm.ManageAttachmentsRequested = session =>
            {
                try
                {
                    MessageBox.Show("سيتم إضافة نافذة إدارة مرفقات الجلسة قريباً.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch
                {
                }
            };
            LoadForEditCommand = new RelayCommand(async p => await LoadForEditFromParamAsync(p), _ => !IsBusy);
            LoadCaseCommand = new RelayCommand(
     async p => await LoadCaseFromParamAsync(p),
     _ => !IsBusy);

            // The default providers are set up before the option lists are built, and the status
            // options exist before the default status is applied. Customers, cities and edit
            // permission are started afterwards.
            try { EnsureDefaultValidPowersProvider(); } catch { }
            try { EnsureDefaultCitiesProvider(); } catch { }

            BuildOptionsLists();
            ApplyDefaultStatusIfNeeded();

            TryInitCustomersAsync();
            try { RefreshCities(); } catch { }

            try { RecalcCanEditAsync(); } catch { }
        }

        /// <summary>
        /// True only when the sessions view model and its collection exist and hold at least one
        /// item; any exception gives false.
        /// </summary>
        private bool HasSessionsForCurrentCase()
        {
            try
            {
                return SessionsVm != null && SessionsVm.Sessions != null && SessionsVm.Sessions.Count > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Sessions are shown whenever any exist. Otherwise the case must be saved (id above zero)
        /// and have no status, or be Registered or Open. For example, an unsaved case gives false,
        /// and a saved InProgress case with no sessions also gives false.
        /// </summary>
        private bool CanShowSessionsSectionForCurrentCase()
        {
            try
            {
                if (HasSessionsForCurrentCase())
                    return true;

                if (!EditingLegalCaseId.HasValue || EditingLegalCaseId.Value <= 0)
                    return false;

                if (!SelectedStatusEnum.HasValue)
                    return true;

                return SelectedStatusEnum.Value == LegalCaseStatus.Registered ||
                       SelectedStatusEnum.Value == LegalCaseStatus.Open;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Lists the statuses a case may hold with zero sessions: Registered plus the ways a case
        /// ends without a hearing. Withdrawn passes, for example, but Open and InProgress do not.
        /// </summary>
        private static bool IsStatusAllowedWithoutSessions(LegalCaseStatus status)
        {
            switch (status)
            {
                case LegalCaseStatus.Registered:
                case LegalCaseStatus.EndedForProceduralReasons:
                case LegalCaseStatus.Withdrawn:
                case LegalCaseStatus.StruckOut:
                case LegalCaseStatus.Settled:
                case LegalCaseStatus.ClosedByPayment:
                case LegalCaseStatus.ClosedByWaiver:
                    return true;

                default:
                    return false;
            }
        }
        /// <summary>
        /// Matches existing items by Value, so a status is never listed twice. If the duplicate
        /// check itself throws, the item is added anyway, with its display text taken from
        /// GetStatusDisplay.
        /// </summary>
        private void AddStatusItemIfMissing(LegalCaseStatus status)
        {
            try
            {
                if (_statusItems.Any(x => x != null && x.Value.Equals(status)))
                    return;
            }
            catch
            {
            }

            _statusItems.Add(new OptionItem<LegalCaseStatus>
            {
                Value = status,
                Display = GetStatusDisplay(status)
            });
        }

    }
}
