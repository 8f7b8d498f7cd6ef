/*
 * Backs a screen that shows the hearing sessions of one legal case, holding an observable list,
 * the current selection, a busy flag and a status message for binding. A host first calls
 * LoadSessionsAsync, or its select-by-id variant, with a saved case id. The four commands then act
 * on a passed or selected session, and each one that changes data ends by reloading the list
 * through the session service and refreshing command states. Adding and editing go through
 * host-supplied editor delegates when any is set, and otherwise straight to the service. Adding
 * stays disabled while a past-due session lacks its outcome text or its next step, and a host-set
 * permission delegate gates every change.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using IxreNor.Common;
using IxreNor.Entities;
using IxreNor.Services;

namespace IxreNor.ViewModels
{
    public sealed class LegalCaseSessionsViewModel : BaseViewModel
    {
        /// <summary>
        /// Supplies the session rows and performs create, update and delete. A null argument to the
        /// constructor means a default-built instance is used.
        /// </summary>
        private readonly LegalCaseSessionService _service;
        /// <summary>
        /// Counter bumped on every load so that a slower, older load cannot overwrite a newer one.
        /// For example, a load for case 5 takes version 1 and a load for case 6 takes version 2;
        /// when case 5's rows arrive, 1 != 2, so they are dropped.
        /// </summary>
        private int _loadSessionsVersion;
        /// <summary>
        /// Id of a session to select once it appears in the list. It survives loads that don't
        /// contain it and is cleared only when the row is found or the case is reset.
        /// </summary>
        private int? _pendingSelectSessionId;
        /// <summary>
        /// Host-supplied permission check read through CanEditSafe.
        /// </summary>
        private Func<bool>? _canEditProvider;

        /// <summary>
        /// Chains to the main constructor with no service, so the view model builds its own.
        /// </summary>
        public LegalCaseSessionsViewModel()
            : this(null)
        {
        }

        public ObservableCollection<LegalCaseSession> Sessions { get; } = new();



        /// <summary>
        /// Wires each command to its action and its can-execute check. Edit, delete and attachment
        /// commands take the clicked row as parameter; a parameter that isn't a session becomes
        /// null and falls back to the selection.
        /// </summary>
        public LegalCaseSessionsViewModel(LegalCaseSessionService? service)
        {
            _service = service ?? new LegalCaseSessionService();

            AddSessionCommand = new RelayCommand(_ => AddSession(), _ => CanAddSession());
            EditSessionCommand = new RelayCommand(p => EditSession(p as LegalCaseSession), p => CanEditOrDelete(p as LegalCaseSession));
            DeleteSessionCommand = new RelayCommand(p => DeleteSession(p as LegalCaseSession), p => CanEditOrDelete(p as LegalCaseSession));
            ManageSessionAttachmentsCommand = new RelayCommand(p => ManageAttachments(p as LegalCaseSession), p => CanManageAttachments(p as LegalCaseSession));

            try
            {
                // The add check depends on the list contents through the blocking-session scan, so
                // every change to the list makes the buttons re-query their state.
                Sessions.CollectionChanged += (_, __) =>
                {
                    try { RaiseCanExecuteChanged(); } catch { }
                };
            }
            catch
            {
            }
        }



        /// <summary>
        /// Setting the provider re-queries all commands at once, because permission is part of
        /// every can-execute check.
        /// </summary>
        public Func<bool>? CanEditProvider
        {
            get => _canEditProvider;
            set
            {
                _canEditProvider = value;
                RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// A missing provider counts as permission granted, while a provider that throws counts as
        /// permission denied.
        /// </summary>
        private bool CanEditSafe()
        {
            try { return CanEditProvider == null || CanEditProvider(); }
            catch { return false; }
        }

        private int _legalCaseId;
        public int LegalCaseId
        {
            get => _legalCaseId;
            private set => SetProperty(ref _legalCaseId, value);
        }

        private bool _isBusy;
        public bool IsBusy
        {
            get => _isBusy;
            private set => SetProperty(ref _isBusy, value);
        }

        private string _statusMessage;
        public string StatusMessage
        {
            get => _statusMessage;
            private set => SetProperty(ref _statusMessage, value);
        }

        private LegalCaseSession? _selectedSession;
        public LegalCaseSession? SelectedSession
        {
            get => _selectedSession;
            set
            {
                // Edit, delete and attachment checks fall back to the selection, so their enabled
                // state must be refreshed whenever it changes.
                if (SetProperty(ref _selectedSession, value))
                {
                    RaiseCanExecuteChanged();
                }
            }
        }

        public ICommand AddSessionCommand { get; }
        public ICommand EditSessionCommand { get; }
        public ICommand DeleteSessionCommand { get; }
        public ICommand ManageSessionAttachmentsCommand { get; }

        /// <summary>
        /// Host hook that opens the session editor for a case id and a session id (null for a new
        /// session) and reports only whether anything was saved. It is used only when the
        /// result-returning hook below is not set.
        /// </summary>
        public Func<int, int?, Task<bool>>? OpenSessionEditorRequested { get; set; }
        /// <summary>
        /// Preferred host hook. It works like the one above but can also report the saved session's
        /// id, so that row is selected after the reload.
        /// </summary>
        public Func<int, int?, Task<SessionEditorOpenResult>>? OpenSessionEditorWithResultRequested { get; set; }
        /// <summary>
        /// Host hook that opens the attachments of a session; when it is null, the attachment
        /// command does nothing.
        /// </summary>
        public Action<LegalCaseSession>? ManageAttachmentsRequested { get; set; }

        public async Task LoadSessionsAsync(int legalCaseId)
        {
            // Takes a new version before any await, so any load started later makes this one
            // stale.
            var loadVersion = ++_loadSessionsVersion;
            LegalCaseId = legalCaseId;

            // A non-positive id means the case is not saved yet. The list and any pending
            // selection are cleared and the busy flag is cleared.
            if (legalCaseId <= 0)
            {
                IsBusy = false;
                Sessions.Clear();
                SelectedSession = null;
                _pendingSelectSessionId = null;
                StatusMessage = "احفظ القضية أولًا لإدارة الجلسات.";
                RaiseCanExecuteChanged();
                return;
            }

            try
            {
                IsBusy = true;
                StatusMessage = "جارٍ تحميل الجلسات...";

                var sessions = await _service.GetSessionsByCaseAsync(legalCaseId);
                // A newer load started while this one waited, so its result is discarded and the
                // list is left to the newer load.
                if (loadVersion != _loadSessionsVersion)
                {
                    return;
                }

                Sessions.Clear();
                SelectedSession = null;

                foreach (var item in sessions)
                {
                    Sessions.Add(item);
                }

                // The pending id wins over the default. Only when it is absent or not found does
                // the first row become selected.
                ApplyPendingSelection();

                if (SelectedSession == null && Sessions.Count > 0)
                {
                    SelectedSession = Sessions.FirstOrDefault();
                }

                // A blocking message replaces the count message, so the user sees why adding is
                // disabled. The finally block still clears the busy flag.
                if (TryGetBlockingPendingSession(out _, out var message))
                {
                    StatusMessage = message;
                    return;
                }

                StatusMessage = Sessions.Count == 0
                    ? "لا توجد جلسات لهذه القضية."
                    : $"تم تحميل {Sessions.Count} جلسة.";
            }
            catch (Exception ex)
            {
                // Errors from a stale load are not shown, since they belong to a case no longer on
                // screen.
                if (loadVersion != _loadSessionsVersion)
                {
                    return;
                }

                StatusMessage = "تعذر تحميل الجلسات: " + ex.Message;
            }
            finally
            {
                // Only the latest load clears the busy flag, so an outdated load finishing early
                // cannot re-enable the commands while a newer one is still running.
                if (loadVersion == _loadSessionsVersion)
                {
                    IsBusy = false;
                    RaiseCanExecuteChanged();
                }
            }
        }

        public async Task LoadSessionsAndSelectSessionAsync(int legalCaseId, int sessionId)
        {
            // A non-positive id clears any earlier pending selection instead of keeping it.
            _pendingSelectSessionId = sessionId > 0 ? sessionId : null;
            await LoadSessionsAsync(legalCaseId);
        }

        /// <summary>
        /// Selects the row now if it is loaded. Otherwise it stores the id so the next load selects
        /// it, and returns false.
        /// </summary>
        public bool SelectSessionById(int sessionId)
        {
            if (sessionId <= 0)
            {
                return false;
            }

            var item = Sessions.FirstOrDefault(x => x != null && x.Id == sessionId);
            if (item == null)
            {
                _pendingSelectSessionId = sessionId;
                return false;
            }

            SelectedSession = item;
            _pendingSelectSessionId = null;
            return true;
        }

        /// <summary>
        /// Returns to the unsaved-case state used by LoadSessionsAsync for a non-positive id, which
        /// disables every command.
        /// </summary>
        public void ResetForNewCase()
        {
            ++_loadSessionsVersion;
            IsBusy = false;
            LegalCaseId = 0;
            Sessions.Clear();
            SelectedSession = null;
            _pendingSelectSessionId = null;
            StatusMessage = "احفظ القضية أولًا لإدارة الجلسات.";
            RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Runs the whole blocking-session scan each time WPF asks whether the add command can
        /// execute.
        /// </summary>
        private bool CanAddSession() => LegalCaseId > 0 && !IsBusy && CanEditSafe() && !HasBlockingPendingSession();

        private bool CanEditOrDelete(LegalCaseSession? session)
        {
            var item = session ?? SelectedSession;
            // Id > 0 limits these actions to sessions that have been saved.
            return LegalCaseId > 0 && !IsBusy && CanEditSafe() && item != null && item.Id > 0;
        }

        private bool CanManageAttachments(LegalCaseSession? session)
        {
            var item = session ?? SelectedSession;
            return LegalCaseId > 0 && !IsBusy && CanEditSafe() && item != null && item.Id > 0;
        }

        /// <summary>
        /// The permission and blocking checks are repeated here because the command can run before
        /// its enabled state has been refreshed. All exceptions are caught inside, as an async void
        /// method must do.
        /// </summary>
        private async void AddSession()
        {
            if (LegalCaseId <= 0)
            {
                StatusMessage = "احفظ القضية أولًا ثم أضف جلسة.";
                return;
            }

            if (!CanEditSafe())
            {
                StatusMessage = "ليس لديك صلاحية تعديل هذه القضية ❌";
                return;
            }

            if (TryGetBlockingPendingSession(out var blockingSession, out var blockedMessage))
            {
                StatusMessage = blockedMessage;
                RaiseCanExecuteChanged();
                return;
            }

            try
            {
                IsBusy = true;
                StatusMessage = "جارٍ إضافة جلسة...";

                // When the host supplies an editor, the editor does the saving and this method
                // only reloads and reports the outcome.
                if (OpenSessionEditorWithResultRequested != null || OpenSessionEditorRequested != null)
                {
                    var changed = false;
                    int? savedSessionId = null;
                    try
                    {
                        if (OpenSessionEditorWithResultRequested != null)
                        {
                            var result = await OpenSessionEditorWithResultRequested(LegalCaseId, null);
                            // A null result counts as nothing changed.
                            changed = result?.Changed ?? false;
                            savedSessionId = result?.SavedSessionId;
                        }
                        else if (OpenSessionEditorRequested != null)
                        {
                            changed = await OpenSessionEditorRequested(LegalCaseId, null);
                        }
                    }
                    catch
                    {
                        // An editor that throws is treated the same as a cancelled one.
                        changed = false;
                        savedSessionId = null;
                    }

                    if (changed)
                    {
                        // For example, if the editor saves and reports id 42, the list reloads
                        // with session 42 selected; if it reports no id, the list reloads with the
                        // default selection.
                        if (savedSessionId.HasValue && savedSessionId.Value > 0)
                        {
                            await LoadSessionsAndSelectSessionAsync(LegalCaseId, savedSessionId.Value);
                        }
                        else
                        {
                            await LoadSessionsAsync(LegalCaseId);
                        }
                    }

                    // After a cancel, a blocking session, if any, is shown instead of the plain
                    // cancel message, so the user learns what must be done first.
                    if (!changed && TryGetBlockingPendingSession(out blockingSession, out blockedMessage))
                    {
                        StatusMessage = blockedMessage;
                        return;
                    }

                    StatusMessage = changed ? "تم حفظ الجلسة ✅" : "تم إلغاء العملية.";
                    return;
                }

                // Without an editor, a session is created straight away with default values:
                // today's date, in-person attendance, unknown type and scheduled status.
                var entity = new LegalCaseSession
                {
                    LegalCaseId = LegalCaseId,
                    SessionDate = DateTime.Today,
                    AttendanceMode = LegalCaseSessionAttendanceMode.InPerson,
                    SessionType = LegalCaseSessionType.Unknown,
                    SessionStatus = LegalCaseSessionStatus.Scheduled
                };

                var id = await _service.CreateSessionAsync(entity);
                entity.Id = id;

                await LoadSessionsAndSelectSessionAsync(LegalCaseId, id);
                StatusMessage = "تمت إضافة الجلسة بنجاح.";
            }
            catch (ValidationException ex)
            {
                // Validation messages are shown as they are, without the failure prefix.
                StatusMessage = ex.Message;
            }
            catch (Exception ex)
            {
                StatusMessage = "تعذر إضافة الجلسة: " + ex.Message;
            }
            finally
            {
                // Runs on every exit, including the early returns on the editor path.
                IsBusy = false;
                RaiseCanExecuteChanged();
            }
        }

        private async void EditSession(LegalCaseSession? session)
        {
            // A null argument falls back to the selected session.
            session ??= SelectedSession;
            if (session == null || session.Id <= 0)
            {
                StatusMessage = "اختر جلسة أولًا.";
                return;
            }
            if (!CanEditSafe())
            {
                StatusMessage = "ليس لديك صلاحية تعديل هذه القضية ❌";
                return;
            }

            try
            {
                IsBusy = true;
                StatusMessage = "جارٍ تحديث الجلسة...";

                if (OpenSessionEditorWithResultRequested != null || OpenSessionEditorRequested != null)
                {
                    var changed = false;
                    // Starts as the edited session's id so it stays selected after the reload,
                    // unless the editor reports a different positive id.
                    int? savedId = session.Id;
                    try
                    {
                        if (OpenSessionEditorWithResultRequested != null)
                        {
                            var result = await OpenSessionEditorWithResultRequested(LegalCaseId, session.Id);
                            changed = result?.Changed ?? false;
                            if (result?.SavedSessionId is int newId && newId > 0)
                            {
                                savedId = newId;
                            }
                        }
                        else if (OpenSessionEditorRequested != null)
                        {
                            changed = await OpenSessionEditorRequested(LegalCaseId, session.Id);
                        }
                    }
                    catch
                    {
                        changed = false;
                    }

                    if (changed)
                    {
                        if (savedId.HasValue && savedId.Value > 0)
                        {
                            await LoadSessionsAndSelectSessionAsync(LegalCaseId, savedId.Value);
                        }
                        else
                        {
                            await LoadSessionsAsync(LegalCaseId);
                        }
                        StatusMessage = "تم تحديث الجلسة ✅";
                    }
                    else if (TryGetBlockingPendingSession(out _, out var blockedMessage))
                    {
                        StatusMessage = blockedMessage;
                    }
                    else
                    {
                        StatusMessage = "تم إلغاء العملية.";
                    }
                    return;
                }

                // Without an editor, the in-memory session object is saved as it stands and then
                // reloaded.
                await _service.UpdateSessionAsync(session);
                await LoadSessionsAndSelectSessionAsync(LegalCaseId, session.Id);
                StatusMessage = "تم تحديث الجلسة بنجاح.";
            }
            catch (ValidationException ex)
            {
                StatusMessage = ex.Message;
            }
            catch (Exception ex)
            {
                StatusMessage = "تعذر تحديث الجلسة: " + ex.Message;
            }
            finally
            {
                IsBusy = false;
                RaiseCanExecuteChanged();
            }
        }

        private async void DeleteSession(LegalCaseSession? session)
        {
            session ??= SelectedSession;
            if (session == null || session.Id <= 0)
            {
                StatusMessage = "اختر جلسة أولًا.";
                return;
            }
            if (!CanEditSafe())
            {
                StatusMessage = "ليس لديك صلاحية تعديل هذه القضية ❌";
                return;
            }

            try
            {
                // Confirmation comes before the busy flag is set; answering anything but Yes
                // leaves without changes, and the finally block then clears the busy flag.
                var confirm = MessageBox.Show(
                    "هل تريد حذف هذه الجلسة؟",
                    "تأكيد",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                if (confirm != MessageBoxResult.Yes)
                {
                    return;
                }

                IsBusy = true;
                StatusMessage = "جارٍ حذف الجلسة...";

                // The id is kept before deletion so the selection can be checked against it after
                // the reload.
                var deletedId = session.Id;
                await _service.DeleteSessionAsync(deletedId);
                await LoadSessionsAsync(LegalCaseId);

                // If the selection still carries the deleted id after the reload, it moves to the
                // first remaining row, or to null when the list is empty.
                if (SelectedSession != null && SelectedSession.Id == deletedId)
                {
                    SelectedSession = Sessions.FirstOrDefault();
                }

                if (TryGetBlockingPendingSession(out _, out var blockedMessage))
                {
                    StatusMessage = blockedMessage;
                    return;
                }

                StatusMessage = "تم حذف الجلسة.";
            }
            catch (Exception ex)
            {
                StatusMessage = "تعذر حذف الجلسة: " + ex.Message;
            }
            finally
            {
                IsBusy = false;
                RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Runs synchronously and doesn't set the busy flag; it only hands the session to the host
        /// hook after the same selection and permission checks as edit.
        /// </summary>
        private void ManageAttachments(LegalCaseSession? session)
        {
            session ??= SelectedSession;
            if (session == null || session.Id <= 0)
            {
                StatusMessage = "اختر جلسة أولًا.";
                return;
            }
            if (!CanEditSafe())
            {
                StatusMessage = "ليس لديك صلاحية تعديل هذه القضية ❌";
                return;
            }

            try
            {
                ManageAttachmentsRequested?.Invoke(session);
            }
            catch (Exception ex)
            {
                StatusMessage = "تعذر فتح مرفقات الجلسة: " + ex.Message;
            }
        }

        private bool HasBlockingPendingSession()
        {
            return TryGetBlockingPendingSession(out _, out _);
        }

        /// <summary>
        /// Finds the earliest session whose scheduled time has passed and which still lacks outcome
        /// text or a next step. It returns it with a message naming it by session number, or by id
        /// when there is no number. Any exception during the scan gives false, so a failure never
        /// blocks adding.
        /// </summary>
        private bool TryGetBlockingPendingSession(out LegalCaseSession? blockingSession, out string message)
        {
            blockingSession = null;
            message = string.Empty;

            try
            {
                // A null argument makes this return the current wall-clock time in the Arab
                // Standard Time zone.
                var now = NormalizeToKsa(null);
                // Orders unsaved rows out of the scan and sorts by scheduled time, then by id. A
                // session without a parseable time sorts at 23:59 of its day, and one without a
                // date sorts last.
                var ordered = Sessions
                    .Where(x => x != null && x.Id > 0)
                    .OrderBy(x =>
                    {
                        if (TryBuildScheduledLocalDateTime(x.SessionDate, x.SessionTimeText, out var scheduledSortAtLocal))
                        {
                            return scheduledSortAtLocal;
                        }

                        return x.SessionDate?.Date.AddHours(23).AddMinutes(59) ?? DateTime.MaxValue;
                    })
                    .ThenBy(x => x.Id)
                    .ToList();

                foreach (var item in ordered)
                {
                    if (item == null)
                    {
                        continue;
                    }

                    DateTime scheduledAtLocal;
                    if (!TryBuildScheduledLocalDateTime(item.SessionDate, item.SessionTimeText, out scheduledAtLocal))
                    {
                        // Sessions without a date can never be past due, so they never block.
                        if (!item.SessionDate.HasValue)
                        {
                            continue;
                        }

                        // Without a readable time, the session counts as past only from 23:59 of
                        // its day.
                        scheduledAtLocal = item.SessionDate.Value.Date.AddHours(23).AddMinutes(59);
                    }

                    // Future sessions are skipped, so only sessions whose time has arrived can
                    // block.
                    if (scheduledAtLocal > now)
                    {
                        continue;
                    }

                    // For example, a Postponed session with an empty summary, notes filled in and
                    // no next date needs no outcome text but needs a next step, so it blocks with
                    // the next-step message.
                    var requiresOutcomeText = RequiresSessionOutcomeText(item.SessionStatus, item.Summary, item.Notes);
                    var requiresNextStep = !HasNextStepConfigured(item.NextSessionDate, item.SessionStatus);

                    if (!requiresOutcomeText && !requiresNextStep)
                    {
                        continue;
                    }

                    blockingSession = item;
                    var sessionRef = !string.IsNullOrWhiteSpace(item.SessionNumber)
                        ? item.SessionNumber!.Trim()
                        : item.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);

                    if (requiresOutcomeText && requiresNextStep)
                    {
                        message = "لا يمكن إضافة جلسة جديدة قبل تحديث الجلسة رقم " + sessionRef + " وإدخال موجزها وتحديد الإجراء أو الموعد القادم.";
                    }
                    else if (requiresOutcomeText)
                    {
                        message = "لا يمكن إضافة جلسة جديدة قبل تحديث الجلسة رقم " + sessionRef + " وإدخال موجز الجلسة.";
                    }
                    else
                    {
                        message = "لا يمكن إضافة جلسة جديدة قبل تحديث الجلسة رقم " + sessionRef + " وتحديد الإجراء أو الموعد القادم.";
                    }
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        private void ApplyPendingSelection()
        {
            if (!_pendingSelectSessionId.HasValue || _pendingSelectSessionId.Value <= 0)
            {
                return;
            }

            var item = Sessions.FirstOrDefault(x => x != null && x.Id == _pendingSelectSessionId.Value);
            if (item != null)
            {
                SelectedSession = item;
                _pendingSelectSessionId = null;
            }
        }

        /// <summary>
        /// A next step is present when a next session date is set, or when the status is Completed
        /// or Canceled, which need no follow-up.
        /// </summary>
        private static bool HasNextStepConfigured(DateTime? nextSessionDate, LegalCaseSessionStatus sessionStatus)
        {
            if (nextSessionDate.HasValue)
            {
                return true;
            }

            return IsTerminalSessionStatus(sessionStatus);
        }

        /// <summary>
        /// A Postponed session is satisfied by either a summary or notes, a Canceled one never
        /// needs text, and every other status needs a summary.
        /// </summary>
        private static bool RequiresSessionOutcomeText(LegalCaseSessionStatus sessionStatus, string? summary, string? notes)
        {
            return sessionStatus switch
            {
                LegalCaseSessionStatus.Postponed
                    => string.IsNullOrWhiteSpace(summary) && string.IsNullOrWhiteSpace(notes),
                LegalCaseSessionStatus.Canceled
                    => false,
                _ => string.IsNullOrWhiteSpace(summary)
            };
        }

        private static bool IsTerminalSessionStatus(LegalCaseSessionStatus sessionStatus)
        {
            return sessionStatus == LegalCaseSessionStatus.Completed || sessionStatus == LegalCaseSessionStatus.Canceled;
        }

        /// <summary>
        /// With a value, only the kind is reset to Unspecified and the clock value stays the same.
        /// Without one, the current time is converted to the Arab Standard Time zone, and a fixed
        /// offset of three hours from UTC is used when that zone id is not found.
        /// </summary>
        private static DateTime NormalizeToKsa(DateTime? value)
        {
            if (value.HasValue)
            {
                return DateTime.SpecifyKind(value.Value, DateTimeKind.Unspecified);
            }

            try
            {
                var ksaTimeZone = TimeZoneInfo.FindSystemTimeZoneById("Arab Standard Time");
                return TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, ksaTimeZone);
            }
            catch
            {
                return DateTime.UtcNow.AddHours(3);
            }
        }

        /// <summary>
        /// Returns true only when both the date and the time text are readable. When only the time
        /// is unreadable, it still sets the output to 23:59 of the session day, which is the same
        /// fallback its callers apply.
        /// </summary>
        private static bool TryBuildScheduledLocalDateTime(DateTime? sessionDate, string? sessionTimeText, out DateTime scheduledAtLocal)
        {
            scheduledAtLocal = default;
            if (!sessionDate.HasValue)
            {
                return false;
            }

            if (TryParseSessionTimeText(sessionTimeText, out var parsedTimeOfDay))
            {
                scheduledAtLocal = sessionDate.Value.Date.Add(parsedTimeOfDay);
                return true;
            }

            scheduledAtLocal = sessionDate.Value.Date.AddHours(23).AddMinutes(59);
            return false;
        }

        /// <summary>
        /// Tries each exact format under each of the three cultures, then a general invariant
        /// parse, then a TimeSpan parse, and keeps only the time of day. For example, "9:30pm"
        /// normalizes to "9:30 PM", which matches "h:mm tt" under the invariant culture and gives
        /// 21:30.
        /// </summary>
        private static bool TryParseSessionTimeText(string? sessionTimeText, out TimeSpan timeOfDay)
        {
            timeOfDay = default;

            var normalized = NormalizeArabicTimeText(sessionTimeText);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return false;
            }

            var cultures = new[]
            {
                System.Globalization.CultureInfo.InvariantCulture,
                new System.Globalization.CultureInfo("ar-SA"),
                new System.Globalization.CultureInfo("en-US")
            };

            var formats = new[]
            {
                "h:mm tt", "hh:mm tt",
                "h:mmtt", "hh:mmtt",
                "H:mm", "HH:mm",
                "H:mm:ss", "HH:mm:ss"
            };

            foreach (var culture in cultures)
            {
                if (DateTime.TryParseExact(
                    normalized,
                    formats,
                    culture,
                    System.Globalization.DateTimeStyles.AllowWhiteSpaces,
                    out var exactParsed))
                {
                    timeOfDay = exactParsed.TimeOfDay;
                    return true;
                }
            }

            // If the text also holds a date, only its time-of-day part is kept.
            if (DateTime.TryParse(
                normalized,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AllowWhiteSpaces,
                out var parsedDateTime))
            {
                timeOfDay = parsedDateTime.TimeOfDay;
                return true;
            }

            return TimeSpan.TryParse(normalized, System.Globalization.CultureInfo.InvariantCulture, out timeOfDay)
                && timeOfDay >= TimeSpan.Zero && timeOfDay < TimeSpan.FromDays(1);
        }

        /// <summary>
        /// Maps Arabic-Indic digits to ASCII digits and Arabic separators to colons. It turns the
        /// Arabic morning and evening letters and Latin am/pm spellings into spaced AM/PM markers,
        /// then collapses runs of spaces so the exact formats can match.
        /// </summary>
        private static string NormalizeArabicTimeText(string? text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }

            var normalized = text.Trim();
            normalized = normalized
                .Replace("٠", "0").Replace("١", "1").Replace("٢", "2").Replace("٣", "3")
                .Replace("٤", "4").Replace("٥", "5").Replace("٦", "6").Replace("٧", "7")
                .Replace("٨", "8").Replace("٩", "9").Replace("٫", ":").Replace("،", ":")
                .Replace("ص", " AM ").Replace("م", " PM ").Replace("am", " AM ").Replace("pm", " PM ")
                .Replace("Am", " AM ").Replace("Pm", " PM ").Replace("a.m.", " AM ").Replace("p.m.", " PM ");

            normalized = string.Join(" ", normalized.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
            return normalized.Trim();
        }

        /// <summary>
        /// The casts are needed because the command properties are typed as ICommand; any exception
        /// while notifying is ignored.
        /// </summary>
        private void RaiseCanExecuteChanged()
        {
            try
            {
                if (AddSessionCommand is RelayCommand addCommand)
                {
                    addCommand.RaiseCanExecuteChanged();
                }

                if (EditSessionCommand is RelayCommand editCommand)
                {
                    editCommand.RaiseCanExecuteChanged();
                }

                if (DeleteSessionCommand is RelayCommand deleteCommand)
                {
                    deleteCommand.RaiseCanExecuteChanged();
                }

                if (ManageSessionAttachmentsCommand is RelayCommand attachmentsCommand)
                {
                    attachmentsCommand.RaiseCanExecuteChanged();
                }
            }
            catch
            {
            }
        }


        /// <summary>
        /// Result reported by the result-returning editor hook. A null or non-positive
        /// SavedSessionId makes the caller reload without a target selection, or keep the edited
        /// session's own id.
        /// </summary>
        public sealed class SessionEditorOpenResult
        {
            public bool Changed { get; set; }
            public int? SavedSessionId { get; set; }
        }

    }
}
