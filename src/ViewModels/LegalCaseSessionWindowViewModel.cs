/*
 * Backs the window for recording or editing one court hearing of a case. It loads a snapshot of
 * the case and the user's edit rights, then fills the form from a stored session or from defaults.
 * It keeps the Gregorian date and the Um Al-Qura Hijri pickers in step, and saves through
 * LegalCaseSessionService. InitializeDataAsync runs in a fixed order because each step reads
 * fields the earlier ones fill: case snapshot, edit rights, first-session detection, session
 * values, session number, lawyers, attachments. Setters cascade through Set and
 * RaiseSessionWorkflowProperties so computed workflow flags, validation messages and command
 * states stay current. Attachments are byte blobs listed once the session has an id and opened
 * through a temp copy.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using Expression = System.Linq.Expressions.Expression;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using Microsoft.VisualBasic;
using IxreNor.Common;
using IxreNor.Entities;
using IxreNor.Infrastructure.Auth;
using IxreNor.Services;
using IxreNor.Infrastructure;

namespace IxreNor.ViewModels
{
    /// <summary>
    /// Setters return early through Set when the value is unchanged, and only a real change
    /// triggers the cascades they contain, so assigning the same value twice does nothing.
    /// </summary>
    public sealed class LegalCaseSessionWindowViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Auth context passed to the second constructor. It is null in the parameterless one, and
        /// then GetEffectiveAuthContext asks AuthService for the current user instead.
        /// </summary>
        private readonly AuthContext? _authContext;
        private readonly Action? _closeAction;
        /// <summary>
        /// Session create and update, plus attachment add, list and remove, go through this
        /// service; loading, opening and renaming attachments use their own short-lived
        /// AppDbContext instead.
        /// </summary>
        private readonly LegalCaseSessionService _sessionService = new();
        /// <summary>
        /// One Um Al-Qura calendar serves every Gregorian/Hijri conversion; its methods throw
        /// outside the calendar's supported range, which is why each use sits in a try block.
        /// </summary>
        private readonly UmAlQuraCalendar _umAlQuraCalendar = new();

        private bool _isBusy;
        /// <summary>
        /// Re-entrancy guards, one pair per date block. While a sync in one direction runs, its
        /// flag makes the opposite sync return at once, so setting SessionDate fills the Hijri
        /// pickers without those pickers writing SessionDate back.
        /// </summary>
        private bool _isUpdatingHijriFromSessionDate;
        private bool _isUpdatingSessionDateFromHijri;
        private bool _isUpdatingNextHijriFromNextSessionDate;
        private bool _isUpdatingNextSessionDateFromNextHijri;

        /// <summary>
        /// Customer of the loaded case, filled by LoadCaseSnapshotAsync. LoadLawyersAsync needs it
        /// to look up co-lawyers; while it is still 0, co-lawyers are skipped.
        /// </summary>
        private int _customerId;
        /// <summary>
        /// Display name for the primary lawyer; LoadCaseSnapshotAsync replaces it with the user's
        /// full name or username, and LoadLawyersAsync may refresh it from the loaded user list.
        /// </summary>
        private string _primaryLawyerName = "المحامي الأساسي";
        private int _primaryLawyerId;
        /// <summary>
        /// True when the case has no other stored session. Together with IsNewSession it forms
        /// IsFirstSessionDraftLocked, which pins the status to Scheduled;
        /// DetectFirstSessionStateAsync recomputes it from the database.
        /// </summary>
        private bool _isFirstSessionForCase;
        /// <summary>
        /// Backing field for CreateReplacementSessionAfterCancel; the property stores false unless
        /// the status is Canceled.
        /// </summary>
        private bool _createReplacementSessionAfterCancel;

        /// <summary>
        /// Status and level of the case as stored, cached by LoadCaseSnapshotAsync. The status
        /// drives IsStruckOutRecoveryPostponement and the default SelectedCaseStatus when a stored
        /// session has none.
        /// </summary>
        private LegalCaseStatus _currentCaseStatus;
        private LitigationLevel _currentCaseLitigationLevel = LitigationLevel.FirstInstance;
        /// <summary>
        /// Case numbers per litigation level, cached so ResolveCaseNumberSnapshotForLevel can pick
        /// the one matching the session's level without another query.
        /// </summary>
        private string? _firstInstanceCaseNumber;
        private string? _appealCaseNumber;
        private string? _supremeCaseNumber;

        // Session
        public int LegalCaseId { get; private set; }
        /// <summary>
        /// Null or positive only. Null marks a session not yet stored, which gates attachments and
        /// the first-session lock, and decides whether SaveAsync creates or updates.
        /// </summary>
        public int? SessionId { get; private set; }

        private bool _wasSaved;
        /// <summary>
        /// Becomes true only after a save that produced a positive id, so a caller can read it
        /// after the window closes to know whether anything was written.
        /// </summary>
        public bool WasSaved { get => _wasSaved; private set => Set(ref _wasSaved, value); }

        /// <summary>
        /// Bindable alias of SessionId for callers. Any value of 0 or below is stored as null, and
        /// both names plus the command states are re-raised either way.
        /// </summary>
        public int? EditingSessionId
        {
            get => SessionId;
            set
            {
                if (value.HasValue && value.Value > 0)
                {
                    SessionId = value.Value;
                    OnPropertyChanged(nameof(SessionId));
                    OnPropertyChanged(nameof(EditingSessionId));
                    RaiseCommandsCanExecuteChanged();
                }
                else
                {
                    SessionId = null;
                    OnPropertyChanged(nameof(SessionId));
                    OnPropertyChanged(nameof(EditingSessionId));
                    RaiseCommandsCanExecuteChanged();
                }
            }
        }
        private string? _caseNumberSnapshot;
        /// <summary>
        /// Case number copied into the session record, chosen per litigation level by
        /// ResolveCaseNumberSnapshotForLevel.
        /// </summary>
        public string? CaseNumberSnapshot { get => _caseNumberSnapshot; set => Set(ref _caseNumberSnapshot, value); }
        private string? _caseSubjectSnapshot;
        public string? CaseSubjectSnapshot { get => _caseSubjectSnapshot; set => Set(ref _caseSubjectSnapshot, value); }
        private string? _sessionNumber;
        /// <summary>
        /// Stored as text. GenerateNextSessionNumberAsync fills it for new sessions, and
        /// TryParseSessionNumberValue reads existing values back as integers.
        /// </summary>
        public string? SessionNumber
        {
            get => _sessionNumber;
            set => Set(ref _sessionNumber, value);
        }

        private LitigationLevel _sessionLitigationLevelSnapshot = LitigationLevel.FirstInstance;
        /// <summary>
        /// Litigation level copied onto the session record. Every assignment passes through
        /// LegalCaseSession.NormalizeSessionLitigationLevel before it is stored, and a change
        /// refreshes the display text and the case number snapshot.
        /// </summary>
        public LitigationLevel SessionLitigationLevelSnapshot
        {
            get => _sessionLitigationLevelSnapshot;
            private set
            {
                if (Set(ref _sessionLitigationLevelSnapshot, LegalCaseSession.NormalizeSessionLitigationLevel(value)))
                {
                    OnPropertyChanged(nameof(SessionLitigationLevelDisplay));
                    // Switching level swaps in the case number recorded for that level, keeping
                    // the current snapshot when the new level has none;
                    // GenerateNextSessionNumberAsync also counts numbers within this level.
                    RefreshCaseNumberSnapshotForCurrentLevel();
                }
            }
        }

        public string SessionLitigationLevelDisplay => LegalCaseSession.GetLitigationLevelDisplay(SessionLitigationLevelSnapshot);
        private LegalCaseSessionType _sessionType;
        public LegalCaseSessionType SessionType { get => _sessionType; set => Set(ref _sessionType, value); }

        private LegalCaseSessionStatus _sessionStatus = LegalCaseSessionStatus.Scheduled;
        /// <summary>
        /// Central workflow switch. It decides whether the case status picker, the summary editor
        /// and the next-session section show, and changing it clears or prepares those dependent
        /// parts.
        /// </summary>
        public LegalCaseSessionStatus SessionStatus
        {
            get => _sessionStatus;
            set
            {
                var normalized = value;
                // A new first session for the case can only be Scheduled, so any other value is
                // silently replaced, including values applied by ApplyFromSession.
                if (IsFirstSessionDraftLocked)
                {
                    normalized = LegalCaseSessionStatus.Scheduled;
                }

                if (Set(ref _sessionStatus, normalized))
                {
                    // The replacement-session option only exists for Canceled; leaving that status
                    // turns it off so the next-session section doesn't stay open for a reason that
                    // no longer holds.
                    if (normalized != LegalCaseSessionStatus.Canceled && CreateReplacementSessionAfterCancel)
                    {
                        CreateReplacementSessionAfterCancel = false;
                    }

                    // When the picker hides, the case status is cleared so SaveAsync never sends a
                    // stale outcome; when it shows, the struck-out recovery case gets its
                    // Postponed default.
                    if (!ShowCaseStatusPicker)
                    {
                        SelectedCaseStatus = null;
                    }
                    else
                    {
                        EnsureDefaultCaseStatusForSessionWorkflow();
                    }

                    // A hidden next-session section has its fields wiped. A section that shows
                    // gets its Hijri year and month preset to the current session's month with no
                    // day chosen.
                    if (!CanShowNextSessionSection)
                    {
                        ClearNextSessionSection();
                    }
                    else
                    {
                        PrepareNextSessionDateSelectorsForManualEntry();
                        RefreshNextTimeText();
                    }

                    // Many workflow properties are computed without notifying on their own, so
                    // they are re-raised together after the status change.
                    RaiseSessionWorkflowProperties();
                    RaiseCommandsCanExecuteChanged();
                }
            }
        }

        private DateTime? _sessionDate;
        /// <summary>
        /// Every real change pushes the date into the three Hijri pickers and SessionDateHijri; a
        /// null date empties them.
        /// </summary>
        public DateTime? SessionDate
        {
            get => _sessionDate;
            set
            {
                if (Set(ref _sessionDate, value))
                {
                    SyncHijriSelectionFromSessionDate(value);
                }
            }
        }

        public ObservableCollection<OptionItem<LegalCaseSessionType>> SessionTypeOptions { get; } = new();
        public ObservableCollection<OptionItem<LegalCaseSessionStatus>> SessionStatusOptions { get; } = new();
        public ObservableCollection<OptionItem<LegalCaseStatus>> CaseStatusOptions { get; } = new();

        public ObservableCollection<OptionItem<int>> HijriDayOptions { get; } = new();
        public ObservableCollection<OptionItem<int>> HijriMonthOptions { get; } = new();
        public ObservableCollection<OptionItem<int>> HijriYearOptions { get; } = new();
        public ObservableCollection<OptionItem<int>> NextHijriDayOptions { get; } = new();
        public ObservableCollection<OptionItem<int>> NextHijriMonthOptions { get; } = new();
        public ObservableCollection<OptionItem<int>> NextHijriYearOptions { get; } = new();

        private string? _sessionDateHijri;
        /// <summary>
        /// Formatted Hijri text saved with the record; SaveAsync rebuilds it from the pickers.
        /// Stored text is parsed back only when a loaded session has no Gregorian date.
        /// </summary>
        public string? SessionDateHijri
        {
            get => _sessionDateHijri;
            set => Set(ref _sessionDateHijri, value);
        }

        private int? _selectedHijriDay;
        /// <summary>
        /// A day change can't change the month length, so no option refresh is needed before
        /// syncing to SessionDate.
        /// </summary>
        public int? SelectedHijriDay
        {
            get => _selectedHijriDay;
            set
            {
                if (Set(ref _selectedHijriDay, value))
                {
                    SyncSessionDateFromHijriSelection();
                }
            }
        }

        private int? _selectedHijriMonth;
        public int? SelectedHijriMonth
        {
            get => _selectedHijriMonth;
            set
            {
                if (Set(ref _selectedHijriMonth, value))
                {
                    // The day list is rebuilt before syncing. Example: day 30 is chosen and then a
                    // 29-day month is picked; RefreshHijriDayOptions lowers the day to 29 before
                    // the conversion runs.
                    RefreshHijriDayOptions(SelectedHijriYear, SelectedHijriMonth);
                    SyncSessionDateFromHijriSelection();
                }
            }
        }

        private int? _selectedHijriYear;
        public int? SelectedHijriYear
        {
            get => _selectedHijriYear;
            set
            {
                if (Set(ref _selectedHijriYear, value))
                {
                    // Same order as the month setter, because a year change can shorten the same
                    // month from 30 to 29 days.
                    RefreshHijriDayOptions(SelectedHijriYear, SelectedHijriMonth);
                    SyncSessionDateFromHijriSelection();
                }
            }
        }

        private LegalCaseSessionAttendanceMode _attendanceMode;
        public LegalCaseSessionAttendanceMode AttendanceMode
        {
            get => _attendanceMode;
            set => Set(ref _attendanceMode, value);
        }

        private readonly ObservableCollection<OptionItem<LegalCaseSessionAttendanceMode>> _attendanceModeOptions = new();
        public ObservableCollection<OptionItem<LegalCaseSessionAttendanceMode>> AttendanceModeOptions => _attendanceModeOptions;

        public ObservableCollection<LawyerOption> Lawyers { get; } = new();

        private int? _selectedLawyerId;

        /// <summary>
        /// Attending lawyer for this session. A change mirrors the id into
        /// AttendingLawyerUserIdText, which becomes null for 0 or less. When no next-session lawyer
        /// is chosen yet, it copies this lawyer, or the primary lawyer, into NextSelectedLawyerId.
        /// </summary>
        public int? SelectedLawyerId
        {
            get => _selectedLawyerId;
            set
            {
                if (Set(ref _selectedLawyerId, value))
                {
                    AttendingLawyerUserIdText = value.HasValue && value.Value > 0
                        ? value.Value.ToString(CultureInfo.InvariantCulture)
                        : null;

                    // Default next-session lawyer + اختيار المحامي الأساسي إذا لم يوجد اختيار صالح
                    if (!NextSelectedLawyerId.HasValue || NextSelectedLawyerId.Value <= 0)
                    {
                        // Only an empty choice is filled; an existing positive
                        // NextSelectedLawyerId is never overwritten here.
                        if (value.HasValue && value.Value > 0)
                            NextSelectedLawyerId = value.Value;
                        else if (_primaryLawyerId > 0)
                            NextSelectedLawyerId = _primaryLawyerId;
                        else
                            NextSelectedLawyerId = null;
                    }
                }
            }
        }

        // ✅ نصّ آمن للربط داخل القوالب
        private string? _attendingLawyerUserIdText;
        public string? AttendingLawyerUserIdText
        {
            get => _attendingLawyerUserIdText;
            set => Set(ref _attendingLawyerUserIdText, value);
        }

        // ---------- Commands ----------
        public ICommand SaveCommand { get; private set; } = null!;
        /// <summary>
        /// All command properties start as null! placeholders, and WireCommands replaces them; both
        /// constructors call it before the instance is handed out.
        /// </summary>
        public ICommand CloseCommand { get; private set; } = null!;
        public ICommand AddAttachmentCommand { get; private set; } = null!;
        public ICommand OpenAttachmentCommand { get; private set; } = null!;
        public ICommand RenameAttachmentCommand { get; private set; } = null!;
        public ICommand DeleteAttachmentCommand { get; private set; } = null!;
        public ICommand AdjustTimeCommand { get; private set; } = null!;

        // ---------- Data fields ----------
        private string? _summary;
        /// <summary>
        /// The summary also counts as a postponement reason, so a change re-raises
        /// IsPostponementReasonProvided.
        /// </summary>
        public string? Summary
        {
            get => _summary;
            set
            {
                if (Set(ref _summary, value))
                {
                    OnPropertyChanged(nameof(IsPostponementReasonProvided));
                }
            }
        }

        /// <summary>
        /// Only Completed and Postponed sessions show the summary box. SaveAsync requires a summary
        /// for Completed, and a summary or notes for Postponed.
        /// </summary>
        public bool ShowSummaryEditor => SessionStatus == LegalCaseSessionStatus.Completed || SessionStatus == LegalCaseSessionStatus.Postponed;

        public string SummaryLabel => SessionStatus == LegalCaseSessionStatus.Postponed
            ? "موجز / سبب التأجيل"
            : "موجز الجلسة";

        private string? _notes;
        /// <summary>
        /// Notes double as the cancellation reason and as an alternative postponement reason, hence
        /// both reason flags are re-raised.
        /// </summary>
        public string? Notes
        {
            get => _notes;
            set
            {
                if (Set(ref _notes, value))
                {
                    OnPropertyChanged(nameof(IsCancellationReasonProvided));
                    OnPropertyChanged(nameof(IsPostponementReasonProvided));
                }
            }
        }

        /// <summary>
        /// True when the status is not Canceled, the picker is shown and the chosen case status
        /// keeps the case running (Open, InProgress or Postponed). Canceled is excluded because its
        /// next session comes only through the replacement option.
        /// </summary>
        public bool RequiresNextSessionFromCaseStatus =>
            SessionStatus != LegalCaseSessionStatus.Canceled &&
            ShowCaseStatusPicker &&
            SelectedCaseStatus.HasValue &&
            DoesCaseStatusRequireNextSession(SelectedCaseStatus.Value);

        /// <summary>
        /// There are three ways to need a next session: a postponement, a cancellation with the
        /// replacement option on, or a chosen case status that keeps the case running. Example:
        /// Completed with case status Open shows the section, while Completed with
        /// ReservedForJudgment hides and clears it.
        /// </summary>
        public bool CanShowNextSessionSection
            => SessionStatus == LegalCaseSessionStatus.Postponed
               || (SessionStatus == LegalCaseSessionStatus.Canceled && CreateReplacementSessionAfterCancel)
               || RequiresNextSessionFromCaseStatus;

        private DateTime? _nextSessionDate;
        /// <summary>
        /// Next-session date. Besides syncing the Hijri pickers, a newly set date fills an empty
        /// next-lawyer choice and rebuilds NextSessionTimeText, which only exists while a date is
        /// set.
        /// </summary>
        public DateTime? NextSessionDate
        {
            get => _nextSessionDate;
            set
            {
                if (Set(ref _nextSessionDate, value))
                {
                    SyncNextHijriSelectionFromNextSessionDate(value);

                    if (_nextSessionDate.HasValue)
                    {
                        // ✅ Default next session lawyer = نفس محامي الجلسة الحالي/المحامي الأساسي
                        if (!NextSelectedLawyerId.HasValue || NextSelectedLawyerId.Value <= 0)
                        {
                            if (SelectedLawyerId.HasValue && SelectedLawyerId.Value > 0)
                                NextSelectedLawyerId = SelectedLawyerId.Value;
                            else if (_primaryLawyerId > 0)
                                NextSelectedLawyerId = _primaryLawyerId;
                        }
                    }

                    RefreshNextTimeText();
                    OnPropertyChanged(nameof(NextSessionDateHijriDisplay));
                }
            }
        }

        private bool _isNextSessionDatePending;
        /// <summary>
        /// Marks that a next session was decided but its date isn't known yet. Turning it on drops
        /// any date and time; turning it off recomputes the time text. SaveAsync stores the flag
        /// with no date.
        /// </summary>
        public bool IsNextSessionDatePending
        {
            get => _isNextSessionDatePending;
            set
            {
                if (Set(ref _isNextSessionDatePending, value))
                {
                    if (value)
                    {
                        NextSessionDate = null;
                        NextSessionTimeText = null;
                    }
                    else
                    {
                        RefreshNextTimeText();
                    }

                    OnPropertyChanged(nameof(CanEditNextSessionSchedule));
                    OnPropertyChanged(nameof(NextSessionDateHijriDisplay));
                    OnPropertyChanged(nameof(ShowPostponedValidationMessage));
                    OnPropertyChanged(nameof(IsPostponedScheduleValid));
                    OnPropertyChanged(nameof(PostponedValidationMessage));
                    RaiseCommandsCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// The next session's date and time inputs lock while the date is pending or the user lacks
        /// edit rights.
        /// </summary>
        public bool CanEditNextSessionSchedule => CanEdit && !IsNextSessionDatePending;

        /// <summary>
        /// Computed on read: the Hijri text of NextSessionDate, a fixed pending message, or null.
        /// </summary>
        public string? NextSessionDateHijriDisplay => BuildNextSessionHijriText();

        private int? _nextSelectedHijriDay;
        /// <summary>
        /// Next-session Hijri pickers work like the current-session pickers, but no Hijri text
        /// field is kept for them; BuildNextSessionHijriText computes the text when it is needed.
        /// </summary>
        public int? NextSelectedHijriDay
        {
            get => _nextSelectedHijriDay;
            set
            {
                if (Set(ref _nextSelectedHijriDay, value))
                {
                    SyncNextSessionDateFromHijriSelection();
                }
            }
        }

        private int? _nextSelectedHijriMonth;
        public int? NextSelectedHijriMonth
        {
            get => _nextSelectedHijriMonth;
            set
            {
                if (Set(ref _nextSelectedHijriMonth, value))
                {
                    RefreshNextHijriDayOptions(NextSelectedHijriYear, NextSelectedHijriMonth);
                    SyncNextSessionDateFromHijriSelection();
                }
            }
        }

        private int? _nextSelectedHijriYear;
        public int? NextSelectedHijriYear
        {
            get => _nextSelectedHijriYear;
            set
            {
                if (Set(ref _nextSelectedHijriYear, value))
                {
                    RefreshNextHijriDayOptions(NextSelectedHijriYear, NextSelectedHijriMonth);
                    SyncNextSessionDateFromHijriSelection();
                }
            }
        }

        private LegalCaseSessionAttendanceMode _nextAttendanceMode;
        public LegalCaseSessionAttendanceMode NextAttendanceMode
        {
            get => _nextAttendanceMode;
            set => Set(ref _nextAttendanceMode, value);
        }

        private readonly ObservableCollection<OptionItem<LegalCaseSessionAttendanceMode>> _nextAttendanceModeOptions = new();
        public ObservableCollection<OptionItem<LegalCaseSessionAttendanceMode>> NextAttendanceModeOptions => _nextAttendanceModeOptions;

        private int? _nextSelectedLawyerId;
        /// <summary>
        /// Lawyer chosen for the next session; this setter only mirrors it into text form. Its
        /// defaults come from the SelectedLawyerId and NextSessionDate setters and from
        /// LoadLawyersAsync.
        /// </summary>
        public int? NextSelectedLawyerId
        {
            get => _nextSelectedLawyerId;
            set
            {
                if (Set(ref _nextSelectedLawyerId, value))
                {
                    NextAttendingLawyerUserIdText = value.HasValue && value.Value > 0
                        ? value.Value.ToString(CultureInfo.InvariantCulture)
                        : null;
                }
            }
        }

        private string? _nextAttendingLawyerUserIdText;
        public string? NextAttendingLawyerUserIdText
        {
            get => _nextAttendingLawyerUserIdText;
            set => Set(ref _nextAttendingLawyerUserIdText, value);
        }

        private string? _nextSessionRequests;
        /// <summary>
        /// Free text of requests for the next session; SaveAsync trims it and keeps it only when a
        /// next session, dated or pending, is being saved.
        /// </summary>
        public string? NextSessionRequests
        {
            get => _nextSessionRequests;
            set => Set(ref _nextSessionRequests, value);
        }

        // — Time properties —
        private int _sessionHour = 10;
        /// <summary>
        /// Time parts use a 12-hour clock: hour 1 to 12 plus a separate marker. Each change
        /// rebuilds SessionTimeText, which is the value saved and validated.
        /// </summary>
        public int SessionHour
        {
            get => _sessionHour;
            set
            {
                if (Set(ref _sessionHour, value))
                    CompileTimeText();
            }
        }

        private int _sessionMinute;
        public int SessionMinute
        {
            get => _sessionMinute;
            set
            {
                if (Set(ref _sessionMinute, value))
                    CompileTimeText();
            }
        }

        /// <summary>
        /// Holds either the AM marker ص or the PM marker م; ParseTimeText and
        /// TryParseExplicitTimeText recognise these as well as the Latin AM and PM.
        /// </summary>
        private string _sessionAmPm = "ص";
        public string SessionAmPm
        {
            get => _sessionAmPm;
            set
            {
                if (Set(ref _sessionAmPm, value))
                    CompileTimeText();
            }
        }

        private int _nextSessionHour = 10;
        /// <summary>
        /// Next-session time parts only produce text through RefreshNextTimeText, which leaves the
        /// text null while no date is set or the date is pending.
        /// </summary>
        public int NextSessionHour
        {
            get => _nextSessionHour;
            set
            {
                if (Set(ref _nextSessionHour, value))
                    RefreshNextTimeText();
            }
        }

        private int _nextSessionMinute;
        public int NextSessionMinute
        {
            get => _nextSessionMinute;
            set
            {
                if (Set(ref _nextSessionMinute, value))
                    RefreshNextTimeText();
            }
        }

        private string _nextSessionAmPm = "ص";
        public string NextSessionAmPm
        {
            get => _nextSessionAmPm;
            set
            {
                if (Set(ref _nextSessionAmPm, value))
                    RefreshNextTimeText();
            }
        }

        private string? _sessionTimeText;
        /// <summary>
        /// Saved form of the session time, built by CompileTimeText as hh:mm followed by the
        /// marker.
        /// </summary>
        public string? SessionTimeText
        {
            get => _sessionTimeText;
            set => Set(ref _sessionTimeText, value);
        }

        private string? _nextSessionTimeText;
        public string? NextSessionTimeText
        {
            get => _nextSessionTimeText;
            set => Set(ref _nextSessionTimeText, value);
        }

        // — Wrapper methods —
        private void CompileTimeText()
        {
            // Example: hour 9, minute 5 and marker ص give 09:05 ص. The D2 padding, colon and
            // single space form the shape ParseTimeText and TryParseExplicitTimeText read back.
            SessionTimeText = $"{SessionHour:D2}:{SessionMinute:D2} {SessionAmPm}";
        }

        private void CompileNextTimeText()
        {
            NextSessionTimeText = $"{NextSessionHour:D2}:{NextSessionMinute:D2} {NextSessionAmPm}";
        }

        /// <summary>
        /// Keeps NextSessionTimeText consistent with the date state and re-raises the next-session
        /// validation properties, which read the time text but don't notify on their own.
        /// </summary>
        private void RefreshNextTimeText()
        {
            if (IsNextSessionDatePending)
            {
                NextSessionTimeText = null;
            }
            else if (NextSessionDate.HasValue)
            {
                CompileNextTimeText();
            }
            else
            {
                NextSessionTimeText = null;
            }

            OnPropertyChanged(nameof(CanEditNextSessionSchedule));
            OnPropertyChanged(nameof(ShowPostponedValidationMessage));
            OnPropertyChanged(nameof(IsPostponedScheduleValid));
            OnPropertyChanged(nameof(PostponedValidationMessage));
        }

        /// <summary>
        /// Restores every next-session field to the defaults of a new session: not pending, no
        /// date, 10:00 AM, in person, no requests and no lawyer. Exceptions from the cascading
        /// setters are swallowed.
        /// </summary>
        private void ClearNextSessionSection()
        {
            try
            {
                IsNextSessionDatePending = false;
                NextSessionDate = null;
                NextSessionHour = 10;
                NextSessionMinute = 0;
                NextSessionAmPm = "ص";
                NextSessionTimeText = null;
                NextAttendanceMode = LegalCaseSessionAttendanceMode.InPerson;
                NextSessionRequests = null;
                // Clearing NextSelectedLawyerId lets the SelectedLawyerId and NextSessionDate
                // setters apply their defaults again once the section reopens.
                NextSelectedLawyerId = null;
                NextAttendingLawyerUserIdText = null;
            }
            catch { }
        }

        /// <summary>
        /// Lenient reader for stored time text, used to fill the hour, minute and marker pickers.
        /// Unlike TryParseExplicitTimeText it never fails and falls back to 10:00 AM for empty or
        /// unreadable input.
        /// </summary>
        private void ParseTimeText(string? timeText, out int hour, out int min, out string ampm)
        {
            hour = 10;
            min = 0;
            ampm = "ص";
            if (string.IsNullOrWhiteSpace(timeText)) return;
            try
            {
                var t = timeText.Trim();
                // Latin markers are checked before the Arabic ones; text with neither keeps the AM
                // default.
                if (t.Contains("PM", StringComparison.OrdinalIgnoreCase)) ampm = "م";
                else if (t.Contains("AM", StringComparison.OrdinalIgnoreCase)) ampm = "ص";
                else if (t.Contains("م")) ampm = "م";
                else if (t.Contains("ص")) ampm = "ص";

                // Markers are stripped and the rest is split on colons. A failed int.TryParse
                // leaves 0, which the guard below turns into 10 for the hour and keeps as 0 for
                // minutes.
                var parts = t.Replace("AM", "", StringComparison.OrdinalIgnoreCase)
                             .Replace("PM", "", StringComparison.OrdinalIgnoreCase)
                             .Replace("ص", "")
                             .Replace("م", "")
                             .Trim()
                             .Split(':', StringSplitOptions.RemoveEmptyEntries);

                if (parts.Length >= 1) int.TryParse(parts[0], out hour);
                if (parts.Length >= 2) int.TryParse(parts[1], out min);

                // Guardrails
                if (hour <= 0) hour = 10;
                // Folds a 24-hour value into 1 to 12 without changing the marker: 14 becomes
                // ((14-1)%12)+1 = 2, and 24 becomes 12.
                if (hour > 12) hour = ((hour - 1) % 12) + 1;
                // Minutes outside 0 to 59, such as 75, reset to 0.
                if (min < 0 || min > 59) min = 0;
            }
            catch { hour = 10; min = 0; ampm = "ص"; }
        }

        /// <summary>
        /// Fills the month and year choices for both date blocks. Months are shown by name, and
        /// years run from ten before to ten after the current Hijri year.
        /// </summary>
        private void BuildHijriOptions()
        {
            HijriMonthOptions.Clear();
            HijriYearOptions.Clear();
            HijriDayOptions.Clear();
            NextHijriMonthOptions.Clear();
            NextHijriYearOptions.Clear();
            NextHijriDayOptions.Clear();

            for (var month = 1; month <= 12; month++)
            {
                var monthName = GetHijriMonthName(month);
                HijriMonthOptions.Add(new OptionItem<int> { Value = month, Display = monthName });
                NextHijriMonthOptions.Add(new OptionItem<int> { Value = month, Display = monthName });
            }

            int currentHijriYear;
            int currentHijriMonth;
            try
            {
                // Current Hijri year and month come from today's date; the fixed fallback values
                // are used only if the calendar throws.
                currentHijriYear = _umAlQuraCalendar.GetYear(DateTime.Today);
                currentHijriMonth = _umAlQuraCalendar.GetMonth(DateTime.Today);
            }
            catch
            {
                currentHijriYear = 1447;
                currentHijriMonth = 1;
            }

            // 21 years in total. A synced date outside this span gets its year inserted by
            // EnsureHijriYearExists.
            for (var year = currentHijriYear - 10; year <= currentHijriYear + 10; year++)
            {
                HijriYearOptions.Add(new OptionItem<int>
                {
                    Value = year,
                    Display = year.ToString(CultureInfo.InvariantCulture)
                });

                NextHijriYearOptions.Add(new OptionItem<int>
                {
                    Value = year,
                    Display = year.ToString(CultureInfo.InvariantCulture)
                });
            }

            // Day lists start with the current month's length so the pickers have choices before
            // any date is set.
            RefreshHijriDayOptions(currentHijriYear, currentHijriMonth);
            RefreshNextHijriDayOptions(currentHijriYear, currentHijriMonth);
        }

        /// <summary>
        /// Rebuilds the day list for the given year and month. The chosen day is kept if it still
        /// fits and clamped to the month's last day otherwise; with no year or month the list stays
        /// empty.
        /// </summary>
        private void RefreshHijriDayOptions(int? year, int? month)
        {
            // The chosen day is captured before the list is cleared so it can be restored after
            // the rebuild.
            var selectedDay = SelectedHijriDay;
            HijriDayOptions.Clear();

            if (!year.HasValue || !month.HasValue || year.Value <= 0 || month.Value <= 0)
                return;

            int daysInMonth;
            try
            {
                daysInMonth = _umAlQuraCalendar.GetDaysInMonth(year.Value, month.Value);
            }
            catch
            {
                // 30 days are used when the calendar rejects the year or month, for example a year
                // outside its range.
                daysInMonth = 30;
            }

            for (var day = 1; day <= daysInMonth; day++)
            {
                HijriDayOptions.Add(new OptionItem<int>
                {
                    Value = day,
                    Display = day.ToString("00", CultureInfo.InvariantCulture)
                });
            }

            // Example: day 30 is selected and the new month has 29 days, so the selection becomes
            // 29. The explicit notification follows because an unchanged value makes Set raise
            // nothing, and the list it refers to was just replaced.
            if (selectedDay.HasValue)
            {
                if (selectedDay.Value > daysInMonth)
                    selectedDay = daysInMonth;

                SelectedHijriDay = selectedDay;
                OnPropertyChanged(nameof(SelectedHijriDay));
            }
        }

        /// <summary>
        /// Pushes a Gregorian session date into the Hijri pickers and SessionDateHijri. It does
        /// nothing while SyncSessionDateFromHijriSelection is writing SessionDate, and it raises
        /// its own flag so the picker setters it triggers don't write back.
        /// </summary>
        private void SyncHijriSelectionFromSessionDate(DateTime? sessionDate)
        {
            if (_isUpdatingSessionDateFromHijri) return;

            try
            {
                _isUpdatingHijriFromSessionDate = true;

                // A null date empties all pickers and the stored Hijri text.
                if (!sessionDate.HasValue)
                {
                    SelectedHijriYear = null;
                    SelectedHijriMonth = null;
                    HijriDayOptions.Clear();
                    SelectedHijriDay = null;
                    SessionDateHijri = null;
                    return;
                }

                // Only the calendar date matters; any time part is dropped before conversion.
                var normalized = sessionDate.Value.Date;
                var hijriYear = _umAlQuraCalendar.GetYear(normalized);
                var hijriMonth = _umAlQuraCalendar.GetMonth(normalized);
                var hijriDay = _umAlQuraCalendar.GetDayOfMonth(normalized);

                // The year is added to the options first, so a date outside the prepared 21-year
                // span still has a matching choice to select.
                EnsureHijriYearExists(hijriYear);

                SelectedHijriYear = hijriYear;
                SelectedHijriMonth = hijriMonth;
                // The day list is built for the converted year and month before the day is
                // assigned, so the day always has a matching option.
                RefreshHijriDayOptions(hijriYear, hijriMonth);
                SelectedHijriDay = hijriDay;
                OnPropertyChanged(nameof(SelectedHijriDay));
                // The text is rebuilt here because the picker setters never touch
                // SessionDateHijri.
                SessionDateHijri = BuildHijriDateText(hijriYear, hijriMonth, hijriDay);
            }
            catch
            {
                // ignore sync errors
            }
            finally
            {
                // The flag is cleared in finally so an exception from the calendar cannot leave
                // the reverse sync disabled.
                _isUpdatingHijriFromSessionDate = false;
            }
        }

        /// <summary>
        /// Converts the three Hijri pickers into SessionDate once all three have values; a partial
        /// selection does nothing. Ignored while SyncHijriSelectionFromSessionDate is filling the
        /// pickers.
        /// </summary>
        private void SyncSessionDateFromHijriSelection()
        {
            if (_isUpdatingHijriFromSessionDate) return;
            if (!SelectedHijriYear.HasValue || !SelectedHijriMonth.HasValue || !SelectedHijriDay.HasValue) return;

            try
            {
                _isUpdatingSessionDateFromHijri = true;

                var year = SelectedHijriYear.Value;
                var month = SelectedHijriMonth.Value;
                var day = SelectedHijriDay.Value;

                int maxDay;
                try
                {
                    maxDay = _umAlQuraCalendar.GetDaysInMonth(year, month);
                }
                catch
                {
                    // A year or month the calendar rejects leaves SessionDate unchanged.
                    return;
                }

                // An out-of-range day is clamped and written back to the picker, so day 30 in a
                // 29-day month becomes 29. The picker setter re-runs this conversion with the
                // clamped day and reaches the same date.
                if (day > maxDay)
                {
                    day = maxDay;
                    SelectedHijriDay = day;
                }

                if (day < 1)
                {
                    day = 1;
                    SelectedHijriDay = day;
                }

                // Assigning SessionDate calls SyncHijriSelectionFromSessionDate, which returns at
                // once because this method's flag is set, so the pickers are not rewritten.
                SessionDate = _umAlQuraCalendar.ToDateTime(year, month, day, 0, 0, 0, 0);
                SessionDateHijri = BuildHijriDateText(year, month, day);
            }
            catch
            {
                // ignore conversion errors
            }
            finally
            {
                _isUpdatingSessionDateFromHijri = false;
            }
        }

        /// <summary>
        /// Next-session counterpart of SyncHijriSelectionFromSessionDate with its own flag pair. It
        /// has no stored Hijri text to update, but it always re-raises NextSessionDateHijriDisplay
        /// in finally.
        /// </summary>
        private void SyncNextHijriSelectionFromNextSessionDate(DateTime? nextSessionDate)
        {
            if (_isUpdatingNextSessionDateFromNextHijri) return;

            try
            {
                _isUpdatingNextHijriFromNextSessionDate = true;

                if (!nextSessionDate.HasValue)
                {
                    NextSelectedHijriYear = null;
                    NextSelectedHijriMonth = null;
                    NextHijriDayOptions.Clear();
                    NextSelectedHijriDay = null;
                    return;
                }

                var normalized = nextSessionDate.Value.Date;
                var hijriYear = _umAlQuraCalendar.GetYear(normalized);
                var hijriMonth = _umAlQuraCalendar.GetMonth(normalized);
                var hijriDay = _umAlQuraCalendar.GetDayOfMonth(normalized);

                EnsureNextHijriYearExists(hijriYear);

                NextSelectedHijriYear = hijriYear;
                NextSelectedHijriMonth = hijriMonth;
                RefreshNextHijriDayOptions(hijriYear, hijriMonth);
                NextSelectedHijriDay = hijriDay;
                OnPropertyChanged(nameof(NextSelectedHijriDay));
            }
            catch
            {
                // ignore sync errors
            }
            finally
            {
                _isUpdatingNextHijriFromNextSessionDate = false;
                OnPropertyChanged(nameof(NextSessionDateHijriDisplay));
            }
        }

        /// <summary>
        /// When the next-session section opens with no date, presets its Hijri year and month to
        /// those of the current session date, or today, and leaves the day empty. No
        /// NextSessionDate exists until the user picks a day.
        /// </summary>
        private void PrepareNextSessionDateSelectorsForManualEntry()
        {
            // An existing next date is never replaced.
            if (NextSessionDate.HasValue) return;

            int targetYear;
            int targetMonth;

            try
            {
                var baseDate = SessionDate?.Date ?? DateTime.Today;
                targetYear = _umAlQuraCalendar.GetYear(baseDate);
                targetMonth = _umAlQuraCalendar.GetMonth(baseDate);
            }
            catch
            {
                // If the calendar throws, the current next-session picks are kept; failing those,
                // the last year in the list or a fixed fallback year is used, with month 1.
                targetYear = NextSelectedHijriYear ?? NextHijriYearOptions.LastOrDefault()?.Value ?? 1447;
                targetMonth = NextSelectedHijriMonth ?? 1;
            }

            if (targetMonth < 1 || targetMonth > 12)
                targetMonth = 1;

            try
            {
                _isUpdatingNextHijriFromNextSessionDate = true;
                EnsureNextHijriYearExists(targetYear);
                // With the flag set, the picker setters attempt no conversion. The day stays empty
                // so the user must choose it, and only then does
                // SyncNextSessionDateFromHijriSelection produce a date.
                NextSelectedHijriDay = null;
                NextSelectedHijriYear = targetYear;
                NextSelectedHijriMonth = targetMonth;

                RefreshNextHijriDayOptions(targetYear, targetMonth);
                NextSelectedHijriDay = null;
            }
            finally
            {
                _isUpdatingNextHijriFromNextSessionDate = false;
                OnPropertyChanged(nameof(NextSelectedHijriDay));
                OnPropertyChanged(nameof(NextSessionDateHijriDisplay));
            }
        }

        /// <summary>
        /// Next-session counterpart of SyncSessionDateFromHijriSelection. It needs all three
        /// pickers, clamps the day to the month length, and writes NextSessionDate, whose setter
        /// then refreshes the time text and the lawyer default.
        /// </summary>
        private void SyncNextSessionDateFromHijriSelection()
        {
            if (_isUpdatingNextHijriFromNextSessionDate) return;
            if (!NextSelectedHijriYear.HasValue || !NextSelectedHijriMonth.HasValue || !NextSelectedHijriDay.HasValue) return;

            try
            {
                _isUpdatingNextSessionDateFromNextHijri = true;

                var year = NextSelectedHijriYear.Value;
                var month = NextSelectedHijriMonth.Value;
                var day = NextSelectedHijriDay.Value;

                int maxDay;
                try
                {
                    maxDay = _umAlQuraCalendar.GetDaysInMonth(year, month);
                }
                catch
                {
                    return;
                }

                if (day > maxDay)
                {
                    day = maxDay;
                    NextSelectedHijriDay = day;
                }

                if (day < 1)
                {
                    day = 1;
                    NextSelectedHijriDay = day;
                }

                NextSessionDate = _umAlQuraCalendar.ToDateTime(year, month, day, 0, 0, 0, 0);
                OnPropertyChanged(nameof(NextSessionDateHijriDisplay));
            }
            catch
            {
                // ignore conversion errors
            }
            finally
            {
                _isUpdatingNextSessionDateFromNextHijri = false;
            }
        }

        /// <summary>
        /// Adds a missing year and keeps the dropdown in ascending order. An existing year is left
        /// alone, so repeated calls add no duplicates.
        /// </summary>
        private void EnsureHijriYearExists(int year)
        {
            if (HijriYearOptions.Any(x => x.Value == year))
                return;

            HijriYearOptions.Add(new OptionItem<int>
            {
                Value = year,
                Display = year.ToString(CultureInfo.InvariantCulture)
            });

            // ObservableCollection has no in-place sort, so a sorted copy replaces the contents.
            var ordered = HijriYearOptions.OrderBy(x => x.Value).ToList();
            HijriYearOptions.Clear();
            foreach (var item in ordered)
                HijriYearOptions.Add(item);
        }

        private void EnsureNextHijriYearExists(int year)
        {
            if (NextHijriYearOptions.Any(x => x.Value == year))
                return;

            NextHijriYearOptions.Add(new OptionItem<int>
            {
                Value = year,
                Display = year.ToString(CultureInfo.InvariantCulture)
            });

            var ordered = NextHijriYearOptions.OrderBy(x => x.Value).ToList();
            NextHijriYearOptions.Clear();
            foreach (var item in ordered)
                NextHijriYearOptions.Add(item);
        }

        /// <summary>
        /// Recovers a Gregorian date from stored Hijri text for sessions saved without SessionDate.
        /// Both guard flags are raised in turn, so neither direction of sync rewrites what this
        /// method sets explicitly.
        /// </summary>
        private void TrySyncSessionDateFromHijriText(string? hijriText)
        {
            if (string.IsNullOrWhiteSpace(hijriText)) return;

            try
            {
                // Unparseable text leaves everything unchanged.
                if (!TryParseHijriDateText(hijriText, out var year, out var month, out var day))
                    return;

                EnsureHijriYearExists(year);

                try
                {
                    // With this flag up, the SessionDate setter doesn't refill the pickers; the
                    // pickers are set below directly from the parsed parts instead.
                    _isUpdatingSessionDateFromHijri = true;
                    SessionDate = _umAlQuraCalendar.ToDateTime(year, month, day, 0, 0, 0, 0);
                }
                finally
                {
                    _isUpdatingSessionDateFromHijri = false;
                }

                try
                {
                    _isUpdatingHijriFromSessionDate = true;

                    SelectedHijriYear = year;
                    SelectedHijriMonth = month;
                    RefreshHijriDayOptions(year, month);
                    SelectedHijriDay = day;

                    SessionDateHijri = BuildHijriDateText(year, month, day);
                }
                finally
                {
                    _isUpdatingHijriFromSessionDate = false;
                }
            }
            catch
            {
                // ignore invalid legacy values
            }
        }

        /// <summary>
        /// Produces a two-digit day, the month name, a four-digit year and the Hijri suffix.
        /// Example: day 5 of month 9 gives 05, the name of month 9, the year, then هـ;
        /// TryParseHijriDateText reads this shape back through its month-name branch.
        /// </summary>
        private static string BuildHijriDateText(int year, int month, int day)
        {
            return $"{day:00} {GetHijriMonthName(month)} {year:0000} هـ";
        }

        /// <summary>
        /// Reads Hijri date text in several shapes: numeric dates with the year first or last and
        /// /, \, -, . or comma separators, or a day, a month name and a year. A number above 1200
        /// is taken as the year. Returns false when no shape fits.
        /// </summary>
        private static bool TryParseHijriDateText(string text, out int year, out int month, out int day)
        {
            year = 0;
            month = 0;
            day = 0;

            if (string.IsNullOrWhiteSpace(text)) return false;

            // Digits and letter variants are normalised before matching, so the same date written
            // with Arabic-Indic digits or alternative alef and ya forms is still recognised.
            var normalized = NormalizeArabicText(NormalizeDigits(text));
            // The Hijri suffix words are blanked so they neither stick to numbers nor get in the
            // way of the month-name match.
            normalized = normalized.Replace("هجري", " ").Replace("هـ", " ");

            // Only whole integer tokens survive. Month names and other words are dropped from this
            // list but remain in normalized for the name match below.
            var numbers = normalized
                .Replace('/', ' ')
                .Replace('\\', ' ')
                .Replace('-', ' ')
                .Replace('.', ' ')
                .Replace(',', ' ')
                .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Where(x => int.TryParse(x, NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
                .Select(x => int.Parse(x, CultureInfo.InvariantCulture))
                .ToList();

            if (numbers.Count >= 3)
            {
                // Year-first shape: numbers Y, 9 and 12, with Y above 1200, give year Y, month 9
                // and day 12.
                if (numbers[0] > 1200)
                {
                    year = numbers[0];
                    month = numbers[1];
                    day = numbers[2];
                    // The day is checked only against 1 to 30. Whether that day exists in that
                    // month is left to the calendar conversion in the caller, whose catch absorbs
                    // a rejected day.
                    return month >= 1 && month <= 12 && day >= 1 && day <= 30;
                }

                // Day-first shape: 12, 9 and Y give day 12, month 9 and year Y.
                if (numbers[2] > 1200)
                {
                    day = numbers[0];
                    month = numbers[1];
                    year = numbers[2];
                    return month >= 1 && month <= 12 && day >= 1 && day <= 30;
                }
            }

            // Month-name shape: the first month whose normalised name appears in the text wins.
            // The year is then the first number above 1200, and the day the first number from 1 to
            // 30 that isn't the year; for example 12, the name of month 9 and Y give day 12, month
            // 9, year Y.
            for (var m = 1; m <= 12; m++)
            {
                var arabicMonth = NormalizeArabicText(GetHijriMonthName(m));
                if (!normalized.Contains(arabicMonth, StringComparison.Ordinal))
                    continue;

                month = m;
                // A month name alone isn't enough: both a day and a year must be present.
                if (numbers.Count < 2) return false;

                var yearNumber = numbers.FirstOrDefault(x => x > 1200);
                var dayNumber = numbers.FirstOrDefault(x => x >= 1 && x <= 30 && x != yearNumber);
                // FirstOrDefault yields 0 when nothing matches, so 0 here means the year or the
                // day was missing.
                if (yearNumber <= 0 || dayNumber <= 0) return false;

                year = yearNumber;
                day = dayNumber;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Maps both Arabic-Indic and Extended Arabic-Indic digits to ASCII 0 to 9 and leaves every
        /// other character as is; null or empty input returns an empty string.
        /// </summary>
        private static string NormalizeDigits(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;

            var chars = text.ToCharArray();
            for (var i = 0; i < chars.Length; i++)
            {
                chars[i] = chars[i] switch
                {
                    '٠' => '0',
                    '١' => '1',
                    '٢' => '2',
                    '٣' => '3',
                    '٤' => '4',
                    '٥' => '5',
                    '٦' => '6',
                    '٧' => '7',
                    '٨' => '8',
                    '٩' => '9',
                    '۰' => '0',
                    '۱' => '1',
                    '۲' => '2',
                    '۳' => '3',
                    '۴' => '4',
                    '۵' => '5',
                    '۶' => '6',
                    '۷' => '7',
                    '۸' => '8',
                    '۹' => '9',
                    _ => chars[i]
                };
            }

            return new string(chars);
        }

        /// <summary>
        /// After trimming, folds alef with hamza or madda to bare alef, alef maqsura to ya, and ta
        /// marbuta to ha. This lets spelling variants of month names compare equal with an ordinal
        /// Contains.
        /// </summary>
        private static string NormalizeArabicText(string text)
        {
            return (text ?? string.Empty)
                .Trim()
                .Replace('أ', 'ا')
                .Replace('إ', 'ا')
                .Replace('آ', 'ا')
                .Replace('ى', 'ي')
                .Replace('ة', 'ه');
        }

        /// <summary>
        /// Months outside 1 to 12 return a placeholder label instead of throwing.
        /// </summary>
        private static string GetHijriMonthName(int month)
        {
            return month switch
            {
                1 => "محرم",
                2 => "صفر",
                3 => "ربيع الأول",
                4 => "ربيع الآخر",
                5 => "جمادى الأولى",
                6 => "جمادى الآخرة",
                7 => "رجب",
                8 => "شعبان",
                9 => "رمضان",
                10 => "شوال",
                11 => "ذو القعدة",
                12 => "ذو الحجة",
                _ => "غير معروف"
            };
        }

        /// <summary>
        /// Reads a stored session number as a positive integer after converting Arabic-Indic
        /// digits. Blank, zero, negative or non-numeric text gives null, so such numbers are
        /// ignored when finding the maximum.
        /// </summary>
        private static int? TryParseSessionNumberValue(string? text)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(text)) return null;

                // Only Arabic-Indic digits are converted here, not the extended forms that
                // NormalizeDigits also handles.
                var normalized = text!.Trim()
                    .Replace("٠", "0")
                    .Replace("١", "1")
                    .Replace("٢", "2")
                    .Replace("٣", "3")
                    .Replace("٤", "4")
                    .Replace("٥", "5")
                    .Replace("٦", "6")
                    .Replace("٧", "7")
                    .Replace("٨", "8")
                    .Replace("٩", "9");

                return int.TryParse(normalized, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) && value > 0
                    ? value
                    : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Same logic as RefreshHijriDayOptions, applied to the next-session day list and its
        /// selection.
        /// </summary>
        private void RefreshNextHijriDayOptions(int? year, int? month)
        {
            var selectedDay = NextSelectedHijriDay;
            NextHijriDayOptions.Clear();

            if (!year.HasValue || !month.HasValue || year.Value <= 0 || month.Value <= 0)
                return;

            int daysInMonth;
            try
            {
                daysInMonth = _umAlQuraCalendar.GetDaysInMonth(year.Value, month.Value);
            }
            catch
            {
                daysInMonth = 30;
            }

            for (var day = 1; day <= daysInMonth; day++)
            {
                NextHijriDayOptions.Add(new OptionItem<int>
                {
                    Value = day,
                    Display = day.ToString("00", CultureInfo.InvariantCulture)
                });
            }

            if (selectedDay.HasValue)
            {
                if (selectedDay.Value > daysInMonth)
                    selectedDay = daysInMonth;

                NextSelectedHijriDay = selectedDay;
                OnPropertyChanged(nameof(NextSelectedHijriDay));
            }
        }

        /// <summary>
        /// New sessions default to the case's current level, normalised the same way as any level
        /// assigned to SessionLitigationLevelSnapshot.
        /// </summary>
        private LitigationLevel ResolveDefaultSessionLitigationLevel()
        {
            return LegalCaseSession.NormalizeSessionLitigationLevel(_currentCaseLitigationLevel);
        }

        /// <summary>
        /// Whitespace-only or empty text becomes null and other text is trimmed;
        /// BuildCaseSubjectSnapshot also uses it for non-number case fields.
        /// </summary>
        private static string? NormalizeCaseNumberText(string? value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        /// <summary>
        /// Picks a subject line in order: description, then notes, then plaintiff and defendant
        /// joined by ضد, then whichever party exists, and finally a fixed message when none is
        /// recorded.
        /// </summary>
        private static string BuildCaseSubjectSnapshot(LegalCase legalCase)
        {
            var description = NormalizeCaseNumberText(legalCase.Description);
            if (!string.IsNullOrWhiteSpace(description))
                return description!;

            var notes = NormalizeCaseNumberText(legalCase.Notes);
            if (!string.IsNullOrWhiteSpace(notes))
                return notes!;

            var plaintiff = NormalizeCaseNumberText(legalCase.Plaintiff);
            var defendant = NormalizeCaseNumberText(legalCase.Defendant);

            if (!string.IsNullOrWhiteSpace(plaintiff) && !string.IsNullOrWhiteSpace(defendant))
                return $"{plaintiff} ضد {defendant}";

            if (!string.IsNullOrWhiteSpace(plaintiff))
                return plaintiff!;

            if (!string.IsNullOrWhiteSpace(defendant))
                return defendant!;

            return "لم يُسجل موضوع القضية بعد";
        }

        /// <summary>
        /// Chooses the case number for a level. Appeal and Supreme prefer their own number, then
        /// the preferred snapshot, then the first-instance number; any other level uses the
        /// first-instance number, then the preferred one. Example: Appeal level with no appeal
        /// number and preferred snapshot X returns X.
        /// </summary>
        private string? ResolveCaseNumberSnapshotForLevel(LitigationLevel level, string? preferredSnapshot = null)
        {
            var normalized = LegalCaseSession.NormalizeSessionLitigationLevel(level);
            var firstInstance = NormalizeCaseNumberText(_firstInstanceCaseNumber);
            var appeal = NormalizeCaseNumberText(_appealCaseNumber);
            var supreme = NormalizeCaseNumberText(_supremeCaseNumber);
            var preferred = NormalizeCaseNumberText(preferredSnapshot);

            return normalized switch
            {
                LitigationLevel.Appeal => !string.IsNullOrWhiteSpace(appeal) ? appeal : (!string.IsNullOrWhiteSpace(preferred) ? preferred : firstInstance),
                LitigationLevel.Supreme => !string.IsNullOrWhiteSpace(supreme) ? supreme : (!string.IsNullOrWhiteSpace(preferred) ? preferred : firstInstance),
                _ => !string.IsNullOrWhiteSpace(firstInstance) ? firstInstance : preferred
            };
        }

        /// <summary>
        /// Passing the current snapshot as preferred keeps the displayed number when the new level
        /// has none recorded.
        /// </summary>
        private void RefreshCaseNumberSnapshotForCurrentLevel()
        {
            try
            {
                CaseNumberSnapshot = ResolveCaseNumberSnapshotForLevel(SessionLitigationLevelSnapshot, CaseNumberSnapshot);
            }
            catch
            {
                // ignore snapshot refresh failure
            }
        }

        /// <summary>
        /// Next number for a new session, counted within this case and the session's current
        /// litigation level, so each level starts at 1. Returns 1 for a missing case or on any
        /// failure.
        /// </summary>
        private async Task<string?> GenerateNextSessionNumberAsync(int legalCaseId)
        {
            AppDbContext? db = null;
            bool shouldDispose = false;

            try
            {
                if (legalCaseId <= 0)
                    return "1";

                db = GetDb(out shouldDispose);

                // The level must already be set before calling, since it filters the numbers;
                // InitializeDataAsync sets the default level before generating.
                var sessionLitigationLevel = LegalCaseSession.NormalizeSessionLitigationLevel(SessionLitigationLevelSnapshot);

                var existingNumbers = await db.Set<LegalCaseSession>()
                    .AsNoTracking()
                    .Where(x => x.LegalCaseId == legalCaseId && x.LitigationLevelSnapshot == sessionLitigationLevel)
                    .Select(x => x.SessionNumber)
                    .ToListAsync();

                // Numbers are stored as text, so the maximum is found in memory after parsing.
                // Example: stored 1, 3, a blank and the Arabic-Indic 2 give 1, 3, nothing and 2,
                // so the next number is 4.
                var maxNumber = 0;
                foreach (var value in existingNumbers)
                {
                    var parsed = TryParseSessionNumberValue(value);
                    if (parsed.HasValue && parsed.Value > maxNumber)
                        maxNumber = parsed.Value;
                }

                return (maxNumber + 1).ToString(CultureInfo.InvariantCulture);
            }
            catch
            {
                return "1";
            }
            finally
            {
                if (shouldDispose) db?.Dispose();
            }
        }

        /// <summary>
        /// Copies a stored session into the form, and the order matters. The level comes before the
        /// case number, and SessionStatus before SelectedCaseStatus because the status decides
        /// whether the picker exists. The next-session values come before
        /// CreateReplacementSessionAfterCancel, which is derived from them. Each field falls back
        /// to a default if reading it throws.
        /// </summary>
        private void ApplyFromSession(LegalCaseSession s)
        {
            // Session Number
            try { SessionNumber = s.SessionNumber; } catch { }

            // مستوى التقاضي الخاص بالجلسة
            try { SessionLitigationLevelSnapshot = s.LitigationLevelSnapshot; }
            catch { SessionLitigationLevelSnapshot = ResolveDefaultSessionLitigationLevel(); }

            // The stored snapshot is only the preferred value; the number recorded on the case for
            // this level wins when present.
            try { CaseNumberSnapshot = ResolveCaseNumberSnapshotForLevel(SessionLitigationLevelSnapshot, s.CaseNumberSnapshot); }
            catch { }

            try
            {
                if (!string.IsNullOrWhiteSpace(s.CaseSubjectSnapshot))
                    CaseSubjectSnapshot = s.CaseSubjectSnapshot;
            }
            catch { }

            // Session Date / Hijri / Type / Status
            try { SessionDate = s.SessionDate; } catch { }

            // With no Gregorian date, the stored Hijri text is kept and parsed back; with a date,
            // the Hijri text is regenerated from it instead.
            if (SessionDate is null)
            {
                try { SessionDateHijri = s.SessionDateHijri; } catch { }
            }
            else
            {
                SyncHijriSelectionFromSessionDate(SessionDate);
            }

            if (SessionDate is null && !string.IsNullOrWhiteSpace(SessionDateHijri))
            {
                TrySyncSessionDateFromHijriText(SessionDateHijri);
            }

            try { SessionType = s.SessionType; } catch { SessionType = LegalCaseSessionType.Unknown; }
            // For a new first session this lands as Scheduled whatever was stored;
            // InitializeDataAsync sets SessionId first, so stored sessions are not affected.
            try { SessionStatus = s.SessionStatus; } catch { SessionStatus = LegalCaseSessionStatus.Scheduled; }
            // The stored outcome wins, and the case's current status is used when none was stored.
            // Unknown and Registered normalise to null, which leaves the picker empty.
            try
            {
                SelectedCaseStatus = s.CaseStatusAfterSession is null
                    ? NormalizeSelectableCaseStatus(_currentCaseStatus)
                    : NormalizeSelectableCaseStatus(s.CaseStatusAfterSession.Value);

                // For a struck-out case with a postponed session, an empty or StruckOut outcome is
                // replaced by Postponed, so saving moves the case out of the struck-out state.
                if (IsStruckOutRecoveryPostponement
                    && (s.CaseStatusAfterSession is null || SelectedCaseStatus == LegalCaseStatus.StruckOut))
                {
                    SelectedCaseStatus = LegalCaseStatus.Postponed;
                }
            }
            catch
            {
                SelectedCaseStatus = NormalizeSelectableCaseStatus(_currentCaseStatus);
                EnsureDefaultCaseStatusForSessionWorkflow();
            }

            // Attendance
            try { AttendanceMode = s.AttendanceMode; } catch { AttendanceMode = LegalCaseSessionAttendanceMode.InPerson; }

            // Time
            ParseTimeText(s.SessionTimeText, out var h, out var m, out var ap);
            // ParseTimeText always yields usable values, so the pickers are filled without a try
            // block.
            SessionHour = h;
            SessionMinute = m;
            SessionAmPm = ap;

            // Lawyer / attending
            try
            {
                // The attending lawyer falls back to the primary lawyer when none was stored; the
                // SelectedLawyerId setter also seeds the next lawyer if that is still empty.
                var effectiveLawyerId = s.AttendingLawyerUserId ?? 0;
                AttendingLawyerUserIdText = effectiveLawyerId > 0
                    ? effectiveLawyerId.ToString(CultureInfo.InvariantCulture)
                    : null;

                SelectedLawyerId = effectiveLawyerId > 0
                    ? effectiveLawyerId
                    : (_primaryLawyerId > 0 ? _primaryLawyerId : null);
            }
            catch
            {
                AttendingLawyerUserIdText = null;
                SelectedLawyerId = _primaryLawyerId > 0 ? _primaryLawyerId : null;
            }

            try { Summary = s.Summary; } catch { }
            try { Notes = s.Notes; } catch { }

            // The date is set before the pending flag, and pending is accepted only when no date
            // was stored, since turning pending on would erase the date.
            try { NextSessionDate = s.NextSessionDate; } catch { }
            try { IsNextSessionDatePending = s.IsNextSessionDatePending && !NextSessionDate.HasValue; }
            catch { IsNextSessionDatePending = false; }

            // The stored next time is parsed only alongside a date; otherwise the next-session
            // time resets to the 10:00 AM defaults.
            if (NextSessionDate.HasValue)
            {
                ParseTimeText(s.NextSessionTimeText, out var nh, out var nm, out var nap);
                NextSessionHour = nh;
                NextSessionMinute = nm;
                NextSessionAmPm = nap;
            }
            else
            {
                NextSessionHour = 10;
                NextSessionMinute = 0;
                NextSessionAmPm = "ص";
                NextSessionTimeText = null;
            }

            try { NextAttendanceMode = s.NextAttendanceMode ?? LegalCaseSessionAttendanceMode.InPerson; }
            catch { NextAttendanceMode = LegalCaseSessionAttendanceMode.InPerson; }

            try
            {
                var next = s.NextAttendingLawyerUserId ?? 0;
                NextAttendingLawyerUserIdText = next > 0 ? next.ToString(CultureInfo.InvariantCulture) : null;
                // Next lawyer: the stored value, else this session's lawyer, else the primary
                // lawyer.
                NextSelectedLawyerId = next > 0 ? next : (SelectedLawyerId is > 0 ? SelectedLawyerId.Value : (_primaryLawyerId > 0 ? _primaryLawyerId : null));
            }
            catch
            {
                NextAttendingLawyerUserIdText = null;
                NextSelectedLawyerId = SelectedLawyerId is > 0 ? SelectedLawyerId.Value : (_primaryLawyerId > 0 ? _primaryLawyerId : null);
            }

            try { NextSessionRequests = s.NextSessionRequests; } catch { }

            // The replacement option isn't stored as such; a canceled session counts as having one
            // when any next-session data was saved with it.
            CreateReplacementSessionAfterCancel = SessionStatus == LegalCaseSessionStatus.Canceled
                && (NextSessionDate is not null
                    || IsNextSessionDatePending
                    || !string.IsNullOrWhiteSpace(NextSessionTimeText)
                    || !string.IsNullOrWhiteSpace(NextSessionRequests));

            // Final pass: rebuild the current time text, then clear the next-session section or
            // refresh its time text, and re-raise the derived workflow flags.
            CompileTimeText();
            if (!CanShowNextSessionSection)
            {
                ClearNextSessionSection();
            }
            else
            {
                RefreshNextTimeText();
            }

            OnPropertyChanged(nameof(CanShowNextSessionSection));
            RaiseSessionWorkflowProperties();
        }

        /// <summary>
        /// Always returns a fresh context from AppDbContextFactory with shouldDispose true, and
        /// every caller disposes it in finally.
        /// </summary>
        private AppDbContext GetDb(out bool shouldDispose)
        {
            shouldDispose = true;
            return AppDbContextFactory.CreateDbContext();
        }

        /// <summary>
        /// Uses the injected context first, then the current user from AuthService. If that lookup
        /// throws, the injected value, which may be null, is returned.
        /// </summary>
        private AuthContext? GetEffectiveAuthContext()
        {
            try
            {
                return _authContext ?? AuthService.GetCurrentUser();
            }
            catch
            {
                return _authContext;
            }
        }

        /// <summary>
        /// Any admin, system or edit-all flag, or an admin-type role under several spellings,
        /// counts as admin-like; null or an exception gives false.
        /// </summary>
        private static bool IsAdminLike(AuthContext? auth)
        {
            try
            {
                if (auth == null) return false;
                return auth.IsAdmin
                    || auth.IsSystem
                    || auth.CanEditAll
                    || auth.HasRole("sysadmin") || auth.HasRole("SysAdmin")
                    || auth.HasRole("admin") || auth.HasRole("Admin")
                    || auth.HasRole("administrator") || auth.HasRole("Administrator");
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// User id for audit fields; 0 when no user is known.
        /// </summary>
        private int GetCurrentUserIdSafe()
        {
            try
            {
                return GetEffectiveAuthContext()?.UserId ?? 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Reads the case once and caches what the form needs: customer, status, level, case
        /// numbers per level, subject text, and the primary lawyer's id and name. A missing case or
        /// any failure leaves the previous values in place.
        /// </summary>
        private async Task LoadCaseSnapshotAsync(int legalCaseId)
        {
            AppDbContext? db = null;
            bool shouldDispose = false;

            try
            {
                if (legalCaseId <= 0) return;

                db = GetDb(out shouldDispose);

                var c = await db.LegalCases
                    .AsNoTracking()
                    .Include(x => x.PrimaryLawyer)
                    .FirstOrDefaultAsync(x => x.Id == legalCaseId);

                if (c is null) return;

                // customerId مهم لتحميل المحامين/المتعاونين
                _customerId = c.CustomerId;

                // These cached values later feed IsStruckOutRecoveryPostponement, the default
                // level and ResolveCaseNumberSnapshotForLevel.
                _currentCaseStatus = c.Status;
                _currentCaseLitigationLevel = LegalCaseSession.NormalizeSessionLitigationLevel(c.LitigationLevel);
                _firstInstanceCaseNumber = c.CaseNumber;
                _appealCaseNumber = c.AppealCaseNumber;
                _supremeCaseNumber = c.SupremeCaseNumber;

                // The initial snapshot uses the case's own level; ApplyFromSession or the level
                // setter re-resolves it later for the session's level.
                CaseNumberSnapshot = ResolveCaseNumberSnapshotForLevel(_currentCaseLitigationLevel, c.CaseNumber);
                CaseSubjectSnapshot = BuildCaseSubjectSnapshot(c);

                // 0 means the case has no primary lawyer; the later defaults treat 0 as none.
                _primaryLawyerId = c.PrimaryLawyerUserId;

                // اسم المحامي الأساسي (إن موجود)
                if (c.PrimaryLawyer is not null)
                {
                    _primaryLawyerName = string.IsNullOrWhiteSpace(c.PrimaryLawyer.FullName)
                        ? c.PrimaryLawyer.Username
                        : c.PrimaryLawyer.FullName;
                }
                else
                {
                    _primaryLawyerName = "المحامي الأساسي";
                }
            }
            catch
            {
                // ignore
            }
            finally
            {
                if (shouldDispose) db?.Dispose();
            }
        }

        /// <summary>
        /// Decides CanEdit in this order. No case or no signed-in user denies, and admin-like users
        /// are allowed without a query. After that, edit rights go to the effective owner, the case
        /// creator, a team lead whose team contains the owner, and finally a co-lawyer of the
        /// customer. Anything else, including an exception, denies.
        /// </summary>
        private async Task ResolveCanEditAsync(int legalCaseId)
        {
            AppDbContext? db = null;
            bool shouldDispose = false;

            try
            {
                if (legalCaseId <= 0)
                {
                    CanEdit = false;
                    return;
                }

                var auth = GetEffectiveAuthContext();
                if (auth == null || auth.UserId <= 0)
                {
                    CanEdit = false;
                    return;
                }

                // Admin/SysAdmin/System لهم صلاحية كاملة
                if (IsAdminLike(auth))
                {
                    CanEdit = true;
                    return;
                }

                db = GetDb(out shouldDispose);
                if (db == null)
                {
                    CanEdit = false;
                    return;
                }

                // نحضر المحامي الأساسي + من أنشأ القضية (fallback أقوى من PrimaryLawyerUserId)
                var info = await db.LegalCases
                    .AsNoTracking()
                    .Where(c => c.Id == legalCaseId)
                    .Select(c => new
                    {
                        c.Id,
                        c.CustomerId,
                        c.PrimaryLawyerUserId,
                        c.CreatedByUserId
                    })
                    .FirstOrDefaultAsync();

                if (info == null)
                {
                    CanEdit = false;
                    return;
                }

                // The effective owner is the primary lawyer, or the creator when no primary lawyer
                // is set. Example: primary lawyer 0 and creator 7 make user 7 the owner.
                var createdBy = info.CreatedByUserId ?? 0;
                int ownerIdEffective = info.PrimaryLawyerUserId > 0
                    ? info.PrimaryLawyerUserId
                    : createdBy;

                // 1) المحامي الأساسي دائماً له حق التعديل (على المحامي الأساسي فقط)
                if (ownerIdEffective > 0 && ownerIdEffective == auth.UserId)
                {
                    CanEdit = true;
                    return;
                }

                // 2) من أنشأ القضية له حق التعديل (حتى لو لم يُعيّن كمحامي أساسي أثناء الإنشاء)
                if (createdBy > 0 && createdBy == auth.UserId)
                {
                    CanEdit = true;
                    return;
                }

                // 3) مدير الفريق: يرى ويعدل قضايا المحامي الأساسي ضمن فريقه
                if (IsTeamLike(auth) && ownerIdEffective > 0 && IsOwnerInMyTeam(auth, ownerIdEffective))
                {
                    CanEdit = true;
                    return;
                }

                // 4) المحامي المتعاون
                if (await IsCoLawyerForCustomerAsync(db, info.CustomerId, auth.UserId))
                {
                    CanEdit = true;
                    return;
                }

                // Reached only when none of the rules matched.
                CanEdit = false;
            }
            catch
            {
                CanEdit = false;
            }
            finally
            {
                if (shouldDispose) db?.Dispose();
            }
        }

        /// <summary>
        /// The team-lead flag or one of several manager role spellings; null or an exception gives
        /// false.
        /// </summary>
        private static bool IsTeamLike(AuthContext? auth)
        {
            try
            {
                if (auth == null) return false;

                return auth.IsTeamLead
                    || auth.HasRole("Team.Manager")
                    || auth.HasRole("team_manager")
                    || auth.HasRole("TeamManager")
                    || auth.HasRole("manager");
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Checks the owner against the team member ids carried by the auth context; no list means
        /// no team rights.
        /// </summary>
        private static bool IsOwnerInMyTeam(AuthContext auth, int ownerId)
        {
            try
            {
                if (auth == null || ownerId <= 0) return false;

                if (auth.MyTeamMemberIds == null) return false;

                return auth.MyTeamMemberIds.Contains(ownerId);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Checks whether userId is linked to the customer as a co-lawyer. The typed
        /// CustomerCoLawyer set is tried first. If that query throws, a model entity whose CLR name
        /// matches a candidate name is queried through an expression tree built at run time.
        /// </summary>
        private static async Task<bool> IsCoLawyerForCustomerAsync(AppDbContext db, int customerId, int userId)
        {
            try
            {
                if (db == null || customerId <= 0 || userId <= 0) return false;

                // 1) DbSet مباشر لو موجود
                try
                {
                    // Querying a type the EF model doesn't include throws, which sends control to
                    // the name-based fallback below.
                    return await db.Set<CustomerCoLawyer>()
                        .AsNoTracking()
                        .AnyAsync(x => x.CustomerId == customerId && x.UserId == userId);
                }
                catch
                {
                    // ignore — سنستخدم fallback المرن إذا كان DbSet غير مسجّل
                }

                // 2) fallback مرن
                var candidates = new[]
                {
                    "CustomerCoLawyer","CustomerCoLawyers",
                    "CustomerLawyer","CustomerLawyerLink","CustomerLawyerLinks",
                    "CustomerSharedLawyer","CustomerSharedLawyers",
                    "CustomerLawyerAssignment","CustomerLawyerAssignments"
                };

                // For each entity, exact name matches are checked before substring matches.
                // FirstOrDefault stops at the first entity, in model order, that passes either
                // test.
                var entity = db.Model.GetEntityTypes().FirstOrDefault(x =>
                {
                    try
                    {
                        var clrName = x.ClrType?.Name ?? string.Empty;
                        if (string.IsNullOrWhiteSpace(clrName)) return false;

                        foreach (var c in candidates)
                        {
                            if (string.Equals(clrName, c, StringComparison.OrdinalIgnoreCase))
                                return true;
                        }

                        // fallback: أي كيان أقرب بالاسم
                        foreach (var c in candidates)
                        {
                            if (string.IsNullOrWhiteSpace(c)) continue;
                            if (clrName.IndexOf(c, StringComparison.OrdinalIgnoreCase) >= 0)
                                return true;
                        }

                        return false;
                    }
                    catch
                    {
                        return false;
                    }
                });

                if (entity == null || entity.ClrType == null) return false;

                // Gets the set for the found type through Set<T>() closed at run time; a null result
                // ends the check with false.
                var setObj = InvokeDbSetByType(db, entity.ClrType) as IQueryable;
                if (setObj == null) return false;

                // Queryable.Cast is closed over the entity type at run time so the set can be
                // filtered with a typed predicate.
                var castMethod = typeof(Queryable).GetMethods()
                    .FirstOrDefault(m => m.Name == "Cast" && m.IsGenericMethodDefinition && m.GetParameters().Length == 1);

                if (castMethod == null) return false;

                var q = castMethod.MakeGenericMethod(entity.ClrType).Invoke(null, new object[] { setObj }) as IQueryable;
                if (q == null) return false;

                // Builds x => CustomerId == customerId && UserId == userId through EF.Property, so
                // the filter becomes part of the database query rather than running in memory.
                var p = Expression.Parameter(entity.ClrType, "x");
                var left = MakeIntPropEquals(p, "CustomerId", customerId);
                var right = MakeIntPropEquals(p, "UserId", userId);
                var body = Expression.AndAlso(left, right);
                var lambda = Expression.Lambda(typeof(Func<,>).MakeGenericType(entity.ClrType, typeof(bool)), body, p);

                // The Queryable.Any overload with a predicate has two parameters; invoking it runs
                // the query and returns a boolean.
                var anyMethod = typeof(Queryable).GetMethods()
                    .FirstOrDefault(m => m.Name == "Any" && m.IsGenericMethodDefinition && m.GetParameters().Length == 2);

                if (anyMethod == null) return false;

                var result = anyMethod.MakeGenericMethod(entity.ClrType).Invoke(null, new object[] { q, lambda });
                return result is bool b && b;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Closes DbContext's generic, parameterless Set&lt;T&gt;() over the given type and calls it. It
        /// returns null when no such method exists or the call throws, and both callers then give
        /// up.
        /// </summary>
        private static object? InvokeDbSetByType(DbContext db, Type entityClrType)
        {
            try
            {
                if (db == null || entityClrType == null) return null;

                var method = typeof(DbContext).GetMethods()
                    .FirstOrDefault(m => m.Name == "Set" && m.IsGenericMethodDefinition && m.GetParameters().Length == 0);

                if (method == null) return null;

                return method.MakeGenericMethod(entityClrType).Invoke(db, null);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Builds one comparison for the fallback query. A null column coalesces to 0, and callers
        /// only pass positive ids, so rows without a value never match.
        /// </summary>
        private static Expression MakeIntPropEquals(ParameterExpression param, string propName, int value)
        {
            // EF.Property<int?>(x, "CustomerId") ?? 0 == value
            var efProp = typeof(EF).GetMethods()
                .First(m => m.Name == "Property" && m.IsGenericMethodDefinition && m.GetParameters().Length == 2)
                .MakeGenericMethod(typeof(int?));

            var propExpr = Expression.Call(efProp, param, Expression.Constant(propName));
            var coalesce = Expression.Coalesce(propExpr, Expression.Constant(0, typeof(int?)));
            var cast = Expression.Convert(coalesce, typeof(int));
            return Expression.Equal(cast, Expression.Constant(value, typeof(int)));
        }

        /// <summary>
        /// Reads an integer property by reflection for the in-memory fallback; a missing property,
        /// a null value or a failed conversion gives 0.
        /// </summary>
        private static int TryGetIntPropertyValue(object? obj, string propertyName)
        {
            try
            {
                if (obj == null || string.IsNullOrWhiteSpace(propertyName)) return 0;
                var type = obj.GetType();
                var prop = type.GetProperty(propertyName);
                if (prop == null) return 0;

                var val = prop.GetValue(obj);
                if (val == null) return 0;

                if (val is int i) return i;
                return Convert.ToInt32(val);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Uses binary units with up to two decimals: 1536 bytes gives 1.5 KB and 500 gives 500 B;
        /// negative sizes show as 0 B.
        /// </summary>
        private static string FormatSize(long bytes)
        {
            try
            {
                if (bytes < 0) bytes = 0;
                if (bytes < 1024) return bytes.ToString("0", CultureInfo.InvariantCulture) + " B";
                if (bytes < 1024 * 1024) return (bytes / 1024.0).ToString("0.##", CultureInfo.InvariantCulture) + " KB";
                if (bytes < 1024 * 1024 * 1024) return (bytes / (1024.0 * 1024.0)).ToString("0.##", CultureInfo.InvariantCulture) + " MB";
                return (bytes / (1024.0 * 1024.0 * 1024.0)).ToString("0.##", CultureInfo.InvariantCulture) + " GB";
            }
            catch
            {
                return bytes.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Maps common extensions to MIME types, ignoring case; unknown, missing or blank
        /// extensions get application/octet-stream.
        /// </summary>
        private static string GuessContentType(string filePath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(filePath)) return "application/octet-stream";
                var ext = Path.GetExtension(filePath);
                if (string.IsNullOrWhiteSpace(ext)) return "application/octet-stream";

                ext = ext.Trim().ToLowerInvariant();

                return ext switch
                {
                    ".pdf" => "application/pdf",
                    ".png" => "image/png",
                    ".jpg" => "image/jpeg",
                    ".jpeg" => "image/jpeg",
                    ".gif" => "image/gif",
                    ".bmp" => "image/bmp",
                    ".webp" => "image/webp",
                    ".doc" => "application/msword",
                    ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
                    ".xls" => "application/vnd.ms-excel",
                    ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                    ".txt" => "text/plain",
                    ".zip" => "application/zip",
                    _ => "application/octet-stream"
                };
            }
            catch
            {
                return "application/octet-stream";
            }
        }

        // ---------- Constructors ----------
        public LegalCaseSessionWindowViewModel()
        {
            // Instance with no auth context, no case and no close action. Options and commands are
            // still built, and CanEdit stays false, so Save stays disabled until InitNew or
            // LoadForEditAsync loads a case.
            _authContext = null;
            _closeAction = null;

            // The Hijri option lists must exist before SessionDate is assigned below, because its
            // setter fills the pickers from them.
            BuildOptions();
            BuildHijriOptions();
            WireCommands();

            AttachmentsHint = "ملاحظة: احفظ الجلسة أولاً لتفعيل مرفقات الجلسة.";
            SessionDate = DateTime.Today;
            AttendanceMode = LegalCaseSessionAttendanceMode.InPerson;
            NextAttendanceMode = LegalCaseSessionAttendanceMode.InPerson;
            SessionType = LegalCaseSessionType.Unknown;
            SessionStatus = LegalCaseSessionStatus.Scheduled;
            SessionLitigationLevelSnapshot = LitigationLevel.FirstInstance;

            CompileTimeText();
            RefreshNextTimeText();
            WasSaved = false;
            CanEdit = false;
        }

        /// <summary>
        /// Options, Hijri lists and commands are built synchronously. Everything that needs the
        /// database runs in InitializeDataAsync, which is started without being awaited so the
        /// window can appear while data loads.
        /// </summary>
        public LegalCaseSessionWindowViewModel(int legalCaseId, LegalCaseSession? session, AuthContext? authContext, Action? closeAction)
        {
            _authContext = authContext;
            _closeAction = closeAction;
            LegalCaseId = legalCaseId;

            BuildOptions();
            BuildHijriOptions();
            WireCommands();

            CompileTimeText();
            RefreshNextTimeText();
            WasSaved = false;
            CanEdit = false;

            // The returned task is discarded; each loader inside it catches its own errors.
            _ = InitializeDataAsync(legalCaseId, session);
        }

        /// <summary>
        /// Load sequence in which each step relies on the one before. The case snapshot provides
        /// the primary lawyer, customer, status and case numbers, and edit rights are resolved
        /// next. First-session detection must come before any values are applied, because it
        /// decides the status lock.
        /// </summary>
        private async Task InitializeDataAsync(int legalCaseId, LegalCaseSession? session)
        {
            await LoadCaseSnapshotAsync(legalCaseId);
            await ResolveCanEditAsync(legalCaseId);
            // Passing the edited session's id excludes it, so a stored first session isn't
            // mistaken for a later one.
            await DetectFirstSessionStateAsync(legalCaseId, session?.Id);

            if (session != null)
            {
                // SessionId is set before ApplyFromSession so that IsNewSession, and with it the
                // first-session lock, reflects the stored session.
                SessionId = session.Id <= 0 ? null : session.Id;
                RaiseCommandsCanExecuteChanged();

                ApplyFromSession(session);

                // A session object without an id is treated as new and gets a number if it has
                // none.
                if ((!SessionId.HasValue || SessionId.Value <= 0) && string.IsNullOrWhiteSpace(SessionNumber))
                    SessionNumber = await GenerateNextSessionNumberAsync(legalCaseId);

                // Lawyers load after the session values so the stored lawyer ids are included in
                // the list, even when they are neither the primary lawyer nor a co-lawyer.
                await LoadLawyersAsync();

                if (SessionId is > 0)
                    await ReloadAttachmentsSafeAsync(SessionId.Value);
                else
                    AttachmentsHint = "ملاحظة: احفظ الجلسة أولاً لتفعيل مرفقات الجلسة.";
            }
            else
            {
                AttachmentsHint = "ملاحظة: احفظ الجلسة أولاً لتفعيل مرفقات الجلسة.";
                SessionDate = DateTime.Today;
                AttendanceMode = LegalCaseSessionAttendanceMode.InPerson;
                NextAttendanceMode = LegalCaseSessionAttendanceMode.InPerson;
                // The very first session of a case defaults to the first-session type; others
                // start as Unknown.
                SessionType = _isFirstSessionForCase ? LegalCaseSessionType.FirstSession : LegalCaseSessionType.Unknown;
                SessionStatus = LegalCaseSessionStatus.Scheduled;
                // The level is set before the number is generated, because numbering counts within
                // the level.
                SessionLitigationLevelSnapshot = ResolveDefaultSessionLitigationLevel();
                SelectedCaseStatus = null;

                // New sessions default to the primary lawyer for both this and the next session,
                // or to no lawyer when the case has none.
                SelectedLawyerId = _primaryLawyerId > 0 ? _primaryLawyerId : null;
                NextSelectedLawyerId = SelectedLawyerId is > 0 ? SelectedLawyerId.Value : (_primaryLawyerId > 0 ? _primaryLawyerId : null);
                NextAttendingLawyerUserIdText = NextSelectedLawyerId is > 0
                    ? NextSelectedLawyerId.Value.ToString(CultureInfo.InvariantCulture)
                    : null;

                CompileTimeText();
                RefreshNextTimeText();

                if (string.IsNullOrWhiteSpace(SessionNumber))
                    SessionNumber = await GenerateNextSessionNumberAsync(legalCaseId);

                await LoadLawyersAsync();
            }

            RaiseSessionWorkflowProperties();
            RaiseCommandsCanExecuteChanged();
        }

        // ---------- METHODS ----------
        public void InitNew(int legalCaseId)
        {
            // Resets the form for a new session of the given case. InitializeDataAsync is started
            // without awaiting, and the defaults below are assigned while it runs. Its own steps
            // then set rights, first-session state, defaults, number and lawyers as they complete.
            try
            {
                LegalCaseId = legalCaseId;
                SessionId = null;
                WasSaved = false;
                // Assumed true at first; DetectFirstSessionStateAsync inside InitializeDataAsync
                // replaces it with what the database says.
                _isFirstSessionForCase = true; // حالة جديدة بالكامل لا تحتوي جلسات بعد.
                SessionLitigationLevelSnapshot = ResolveDefaultSessionLitigationLevel();

                OnPropertyChanged(nameof(LegalCaseId));
                OnPropertyChanged(nameof(SessionId));
                OnPropertyChanged(nameof(EditingSessionId));

                // تحميل لقطة القضية (مرة واحدة) ثم قفل رقم القضية في الجلسة
                _ = InitializeDataAsync(legalCaseId, null);

                // افتراضيات
                SessionNumber = null;
                SessionDate = DateTime.Today;
                AttendanceMode = LegalCaseSessionAttendanceMode.InPerson;
                AttendingLawyerUserIdText = null;

                Summary = null;
                Notes = null;
                SelectedCaseStatus = null;

                SessionType = LegalCaseSessionType.Unknown;
                SessionStatus = LegalCaseSessionStatus.Scheduled;
                SessionLitigationLevelSnapshot = ResolveDefaultSessionLitigationLevel();

                SessionHour = 10;
                SessionMinute = 0;
                SessionAmPm = "ص";

                NextSessionHour = 10;
                NextSessionMinute = 0;
                NextSessionAmPm = "ص";

                NextSessionDate = null;
                NextAttendanceMode = LegalCaseSessionAttendanceMode.InPerson;
                NextSessionRequests = null;
                NextSelectedLawyerId = null;
                NextAttendingLawyerUserIdText = null;
                CreateReplacementSessionAfterCancel = false;
                CompileTimeText();
                // Runs after the next-session fields above so the whole section ends in its
                // cleared default state.
                ClearNextSessionSection();

                OnPropertyChanged(nameof(CanShowNextSessionSection));

                // An unsaved session can't have attachments, so the list and hint are reset.
                SelectedAttachment = null;
                _attachments.Clear();
                AttachmentsHint = "ملاحظة: احفظ الجلسة أولاً لتفعيل مرفقات الجلسة.";
                SaveStatusMessage = null;

                // Async: generate next session number for this case
                _ = Task.Run(async () =>
                {
                    // The number is computed off the UI thread and then written through the
                    // dispatcher, since SessionNumber raises PropertyChanged for bound controls.
                    var generatedNumber = await GenerateNextSessionNumberAsync(legalCaseId);

                    try
                    {
                        var dispatcher = Application.Current?.Dispatcher;
                        if (dispatcher != null && !dispatcher.CheckAccess())
                        {
                            dispatcher.Invoke(() =>
                            {
                                try
                                {
                                    // Assigned only while the session is still unsaved and no
                                    // number has been set meanwhile, by InitializeDataAsync or the
                                    // user.
                                    if (!SessionId.HasValue && string.IsNullOrWhiteSpace(SessionNumber))
                                        SessionNumber = generatedNumber;
                                }
                                catch { }
                            });
                        }
                        else
                        {
                            if (!SessionId.HasValue && string.IsNullOrWhiteSpace(SessionNumber))
                                SessionNumber = generatedNumber;
                        }
                    }
                    catch
                    {
                        // ignore generation failure
                    }
                });

                RaiseSessionWorkflowProperties();
                RaiseCommandsCanExecuteChanged();
            }
            catch { }
        }
        /// <summary>
        /// Loads a stored session by id, adopts its case id, and runs the full InitializeDataAsync
        /// sequence with it. IsBusy is held for the whole load, so commands stay disabled; a
        /// missing session or an error only sets a status message.
        /// </summary>
        public async Task LoadForEditAsync(int sessionId)
        {
            AppDbContext? db = null;
            bool shouldDispose = false;
            try
            {
                if (sessionId <= 0) return;
                IsBusy = true;
                SaveStatusMessage = "جارٍ تحميل بيانات الجلسة...";

                db = GetDb(out shouldDispose);
                // Read without tracking; the session is only copied into the form, and SaveAsync
                // later writes through the service.
                var s = await db.Set<LegalCaseSession>()
                    .AsNoTracking()
                    .FirstOrDefaultAsync(x => x.Id == sessionId);

                if (s is null)
                {
                    SaveStatusMessage = "لم يتم العثور على الجلسة ❌";
                    return;
                }

                // حدّث LegalCaseId من الجلسة المحمّلة
                try
                {
                    // The case id comes from the session itself, so callers only need the session
                    // id.
                    LegalCaseId = s.LegalCaseId;
                    OnPropertyChanged(nameof(LegalCaseId));
                }
                catch { }

                // ✅ حمّل لقطة القضية ثم أكمل تهيئة البيانات ثم طبّق بيانات الجلسة
                await InitializeDataAsync(LegalCaseId, s);

                // SessionId is re-applied after initialization, and WasSaved is reset since
                // nothing has been written yet.
                SessionId = s.Id <= 0 ? null : s.Id;
                WasSaved = false;

                RaiseSessionWorkflowProperties();
                OnPropertyChanged(nameof(SessionId));
                OnPropertyChanged(nameof(EditingSessionId));
                RaiseCommandsCanExecuteChanged();

                SaveStatusMessage = null;
            }
            catch
            {
                SaveStatusMessage = "فشل تحميل بيانات الجلسة ❌";
            }
            finally
            {
                if (shouldDispose) db?.Dispose();
                IsBusy = false;
            }
        }

        // ---------- Commands ----------
        private void WireCommands()
        {
            // Save and time adjustment need edit rights and an idle form; Close is given no
            // CanExecute predicate.
            SaveCommand = new RelayCommand(async _ => await SaveAsync(), _ => !IsBusy && CanEdit);
            CloseCommand = new RelayCommand(_ => _closeAction?.Invoke());
            AddAttachmentCommand = new RelayCommand(async _ => await AddAttachmentAsync(), _ => CanAddAttachment());

            // Each attachment command takes the clicked item as its parameter and falls back to
            // SelectedAttachment. Opening needs no edit rights; renaming and deleting do.
            OpenAttachmentCommand = new RelayCommand(async p => await OpenAttachmentAsync(ResolveAttachment(p as AttachmentItem))
                , p => CanOpenAttachment(p as AttachmentItem));

            RenameAttachmentCommand = new RelayCommand(async p => await RenameAttachmentAsync(ResolveAttachment(p as AttachmentItem))
                , p => CanRenameAttachment(p as AttachmentItem));

            DeleteAttachmentCommand = new RelayCommand(async p => await DeleteAttachmentAsync(ResolveAttachment(p as AttachmentItem))
                , p => CanDeleteAttachment(p as AttachmentItem));

            // The parameter is the action name that ExecuteAdjustTime switches on.
            AdjustTimeCommand = new RelayCommand(p => ExecuteAdjustTime(p?.ToString()), _ => !IsBusy && CanEdit);
        }

        /// <summary>
        /// Each call is isolated so one failing command doesn't stop the others from re-evaluating.
        /// </summary>
        private void RaiseCommandsCanExecuteChanged()
        {
            try { (SaveCommand as RelayCommand)?.RaiseCanExecuteChanged(); } catch { }
            try { (CloseCommand as RelayCommand)?.RaiseCanExecuteChanged(); } catch { }
            try { (AddAttachmentCommand as RelayCommand)?.RaiseCanExecuteChanged(); } catch { }
            try { (OpenAttachmentCommand as RelayCommand)?.RaiseCanExecuteChanged(); } catch { }
            try { (RenameAttachmentCommand as RelayCommand)?.RaiseCanExecuteChanged(); } catch { }
            try { (DeleteAttachmentCommand as RelayCommand)?.RaiseCanExecuteChanged(); } catch { }
            try { (AdjustTimeCommand as RelayCommand)?.RaiseCanExecuteChanged(); } catch { }
        }

        private AttachmentItem? ResolveAttachment(AttachmentItem? attachment) => attachment ?? SelectedAttachment;

        /// <summary>
        /// Attachments belong to a stored session, so a positive SessionId is required.
        /// </summary>
        private bool CanAddAttachment()
        {
            return !IsBusy && CanEdit && SessionId.HasValue && SessionId.Value > 0;
        }

        private bool CanOpenAttachment(AttachmentItem? attachment)
        {
            var att = ResolveAttachment(attachment);
            return !IsBusy && SessionId.HasValue && SessionId.Value > 0 && att is not null && att.AttachmentId.GetValueOrDefault() > 0;
        }

        private bool CanRenameAttachment(AttachmentItem? attachment)
        {
            var att = ResolveAttachment(attachment);
            return !IsBusy && CanEdit && SessionId.HasValue && SessionId.Value > 0 && att is not null && att.AttachmentId.GetValueOrDefault() > 0;
        }

        private bool CanDeleteAttachment(AttachmentItem? attachment)
        {
            var att = ResolveAttachment(attachment);
            return !IsBusy && CanEdit && SessionId.HasValue && SessionId.Value > 0 && att is not null && att.AttachmentId.GetValueOrDefault() > 0;
        }

        /// <summary>
        /// Steps the hour or minute pickers of either session. Hours wrap between 12 and 1, minutes
        /// move in steps of 5 and wrap, and unknown action names do nothing.
        /// </summary>
        private void ExecuteAdjustTime(string? action)
        {
            if (!CanEdit) return;

            if (string.IsNullOrEmpty(action)) return;

            switch (action)
            {
                case "HourUp":
                    SessionHour = SessionHour == 12 ? 1 : SessionHour + 1;
                    break;
                case "HourDown":
                    SessionHour = SessionHour == 1 ? 12 : SessionHour - 1;
                    break;
                case "MinUp":
                    // Example: 55 goes to 0, and 58 goes to 3, since the step doesn't snap to
                    // multiples of 5.
                    SessionMinute = (SessionMinute + 5) % 60;
                    break;
                case "MinDown":
                    // Any value below 5 jumps to 55, so 3 becomes 55.
                    SessionMinute = (SessionMinute - 5 < 0) ? 55 : SessionMinute - 5;
                    break;
                case "AmPmToggle":
                    SessionAmPm = SessionAmPm == "ص" ? "م" : "ص";
                    break;
                case "NextHourUp":
                    NextSessionHour = NextSessionHour == 12 ? 1 : NextSessionHour + 1;
                    break;
                case "NextHourDown":
                    NextSessionHour = NextSessionHour == 1 ? 12 : NextSessionHour - 1;
                    break;
                case "NextMinUp":
                    NextSessionMinute = (NextSessionMinute + 5) % 60;
                    break;
                case "NextMinDown":
                    NextSessionMinute = (NextSessionMinute - 5 < 0) ? 55 : NextSessionMinute - 5;
                    break;
                case "NextAmPmToggle":
                    NextSessionAmPm = NextSessionAmPm == "ص" ? "م" : "ص";
                    break;
            }
        }


        /// <summary>
        /// Validates the form, then builds a detached LegalCaseSession and hands it to the service,
        /// together with the chosen case status, for create or update. Validation stops at the
        /// first failing rule and shows its message. IsBusy turns on only after every rule passes.
        /// </summary>
        private async Task SaveAsync()
        {
            if (IsBusy) return;

            if (!CanEdit)
            {
                SaveStatusMessage = "ليس لديك صلاحية تعديل هذه الجلسة ❌";
                return;
            }

            if (LegalCaseId <= 0) { SaveStatusMessage = "القضية غير محددة ❌"; return; }

            // The lock can become true after a status was chosen, because
            // DetectFirstSessionStateAsync runs asynchronously, so it is re-applied before
            // validating.
            if (IsFirstSessionDraftLocked)
            {
                SessionStatus = LegalCaseSessionStatus.Scheduled;
            }

            // Whenever the picker is shown, a real case status must be chosen; Unknown and
            // Registered don't count.
            if (ShowCaseStatusPicker && (!SelectedCaseStatus.HasValue || SelectedCaseStatus.Value == LegalCaseStatus.Unknown || SelectedCaseStatus.Value == LegalCaseStatus.Registered))
            {
                SaveStatusMessage = "يجب اختيار حالة القضية من القائمة قبل حفظ الجلسة.";
                return;
            }

            if (SessionStatus == LegalCaseSessionStatus.Completed && string.IsNullOrWhiteSpace(Summary))
            {
                SaveStatusMessage = "عند اختيار الحالة مكتملة يجب إدخال موجز الجلسة.";
                return;
            }

            if (SessionStatus == LegalCaseSessionStatus.Postponed && string.IsNullOrWhiteSpace(Summary) && string.IsNullOrWhiteSpace(Notes))
            {
                SaveStatusMessage = "عند اختيار الحالة مؤجلة يجب إدخال موجز أو سبب التأجيل.";
                return;
            }

            if (SessionStatus == LegalCaseSessionStatus.Canceled && string.IsNullOrWhiteSpace(Notes))
            {
                SaveStatusMessage = "عند اختيار الحالة ملغاة يجب إدخال سبب الإلغاء.";
                return;
            }

            // Next-session checks apply only while the section is shown, and the message is the
            // same one the form displays.
            if (CanShowNextSessionSection && !IsPostponedScheduleValid)
            {
                SaveStatusMessage = PostponedValidationMessage;
                return;
            }

            IsBusy = true;
            SaveStatusMessage = "جارٍ الحفظ...";

            try
            {
                // The text fields are rebuilt from the pickers so the saved time and Hijri text
                // match what is shown.
                CompileTimeText();
                if (!CanShowNextSessionSection)
                {
                    ClearNextSessionSection();
                }
                else
                {
                    RefreshNextTimeText();
                }

                // A full Hijri selection decides the stored text; otherwise the text is
                // regenerated from the Gregorian date.
                if (SelectedHijriYear.HasValue && SelectedHijriMonth.HasValue && SelectedHijriDay.HasValue)
                {
                    SessionDateHijri = BuildHijriDateText(
                        SelectedHijriYear.Value,
                        SelectedHijriMonth.Value,
                        SelectedHijriDay.Value);
                }
                else if (SessionDate.HasValue)
                {
                    SyncHijriSelectionFromSessionDate(SessionDate);
                }

                // A new session still without a number gets one now, since the background
                // generation may not have finished or the number may have been cleared.
                if (!SessionId.HasValue || SessionId.Value <= 0)
                {
                    if (string.IsNullOrWhiteSpace(SessionNumber))
                        SessionNumber = await GenerateNextSessionNumberAsync(LegalCaseId);
                }

                // A lawyer id of 0, or no lawyer, is saved as a null AttendingLawyerUserId.
                var lawyerId = SelectedLawyerId ?? 0;

                // The case status is sent only when the picker is shown; otherwise the service
                // receives null.
                var selectedCaseStatus = ShowCaseStatusPicker ? SelectedCaseStatus : null;
                var summary = string.IsNullOrWhiteSpace(Summary) ? null : Summary!.Trim();
                var notes = string.IsNullOrWhiteSpace(Notes) ? null : Notes!.Trim();
                // A dated next session needs a date and time text and must not be pending; a
                // pending one carries only the flag. Either kind counts as a next session for
                // attendance mode, lawyer and requests.
                var hasValidNextSessionSchedule = CanShowNextSessionSection && !IsNextSessionDatePending && NextSessionDate.HasValue && !string.IsNullOrWhiteSpace(NextSessionTimeText);
                var hasPendingNextSessionSchedule = CanShowNextSessionSection && IsNextSessionDatePending;
                var hasNextSessionSchedule = hasValidNextSessionSchedule || hasPendingNextSessionSchedule;

                var nextSessionDate = hasValidNextSessionSchedule ? NextSessionDate : null;
                var nextSessionHijri = hasValidNextSessionSchedule ? BuildNextSessionHijriText() : null;
                var nextSessionTimeText = hasValidNextSessionSchedule ? NextSessionTimeText : null;
                // When no next session is being saved, all next-session fields go out as null so
                // no stale values are stored.
                LegalCaseSessionAttendanceMode? nextAttendanceMode = !hasNextSessionSchedule ? null : NextAttendanceMode;
                // A pending schedule has no NextSessionDate, so this lawyer comes out null for it.
                var nextAttendingLawyerUserId = !hasNextSessionSchedule ? null : ResolveNextAttendingLawyerIdForSave();
                var nextSessionRequests = hasNextSessionSchedule && !string.IsNullOrWhiteSpace(NextSessionRequests)
                    ? NextSessionRequests.Trim()
                    : null;

                // Id 0 marks a new record; the entity is built fresh on each save rather than
                // tracked.
                var entity = new LegalCaseSession
                {
                    Id = SessionId is > 0 ? SessionId.Value : 0,
                    LegalCaseId = LegalCaseId,
                    SessionNumber = SessionNumber,
                    LitigationLevelSnapshot = SessionLitigationLevelSnapshot,
                    SessionDate = SessionDate,
                    SessionDateHijri = SessionDateHijri,
                    AttendanceMode = AttendanceMode,
                    AttendingLawyerUserId = lawyerId > 0 ? lawyerId : null,

                    SessionTimeText = SessionTimeText,
                    SessionType = SessionType,
                    SessionStatus = SessionStatus,
                    CaseStatusAfterSession = selectedCaseStatus,
                    Summary = summary,
                    Notes = notes,

                    NextSessionDate = nextSessionDate,
                    IsNextSessionDatePending = hasPendingNextSessionSchedule,
                    NextSessionDateHijri = nextSessionHijri,
                    NextSessionTimeText = nextSessionTimeText,

                    NextAttendanceMode = nextAttendanceMode,
                    NextAttendingLawyerUserId = nextAttendingLawyerUserId,
                    NextSessionRequests = nextSessionRequests,

                    CaseNumberSnapshot = CaseNumberSnapshot,
                    CaseSubjectSnapshot = CaseSubjectSnapshot
                };

                if (SessionId is > 0)
                {
                    await _sessionService.UpdateSessionAsync(entity, selectedCaseStatus);
                }
                else
                {
                    // Only the create path returns an id; the update path keeps the existing one.
                    var newId = await _sessionService.CreateSessionAsync(entity, selectedCaseStatus);
                    if (newId > 0)
                        entity.Id = newId;
                }

                // Once the session has an id, attachments become available and are loaded.
                if (entity.Id > 0)
                {
                    SessionId = entity.Id;
                    OnPropertyChanged(nameof(SessionId));
                    OnPropertyChanged(nameof(EditingSessionId));
                    RaiseCommandsCanExecuteChanged();

                    AttachmentsHint = "يمكنك الآن إضافة مرفقات الجلسة.";
                    await ReloadAttachmentsSafeAsync(entity.Id);
                }

                RaiseSessionWorkflowProperties();
                SaveStatusMessage = "تم الحفظ ✅";

                if (entity.Id > 0)
                    WasSaved = true;
            }
            catch (ValidationException vex)
            {
                // ValidationException messages from the service are shown as they are; other
                // failures get a generic message.
                SaveStatusMessage = vex.Message;
            }
            catch
            {
                SaveStatusMessage = "فشل الحفظ ❌";
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Replaces the list with the session's attachments from the service. Each item takes its
        /// size from the stored bytes, and FullPath stays null until the item is opened. Any
        /// failure leaves an empty list, and command states are re-evaluated in every case.
        /// </summary>
        private async Task ReloadAttachmentsSafeAsync(int sessionId)
        {
            try
            {
                // Selection and list are cleared first, so even a non-positive id ends with an
                // empty list.
                SelectedAttachment = null;
                _attachments.Clear();

                if (sessionId <= 0) return;

                IReadOnlyList<LegalCaseSessionAttachment> items;
                try
                {
                    items = await _sessionService.GetAttachmentsAsync(sessionId);
                }
                catch
                {
                    // A failed service call is treated as no attachments.
                    items = Array.Empty<LegalCaseSessionAttachment>();
                }

                foreach (var a in items)
                {
                    if (a == null) continue;

                    long size = 0;
                    try
                    {
                        size = a.FileBytes?.Length ?? 0;
                    }
                    catch
                    {
                        size = 0;
                    }

                    // Items without a positive id get a null AttachmentId, which keeps open,
                    // rename and delete disabled for them.
                    _attachments.Add(new AttachmentItem
                    {
                        AttachmentId = a.Id > 0 ? a.Id : null,
                        FileName = a.FileName ?? (a.Id > 0 ? $"مرفق #{a.Id}" : "مرفق"),
                        ContentType = a.ContentType,
                        SizeBytes = size,
                        SizeDisplay = FormatSize(size),
                        CreatedAt = a.CreatedAt,
                        FullPath = null
                    });
                }

                AttachmentsHint = _attachments.Count == 0
                    ? "لا توجد مرفقات لهذه الجلسة."
                    : $"عدد المرفقات: {_attachments.Count}";
            }
            catch
            {
                // best-effort
                try { SelectedAttachment = null; } catch { }
                try { _attachments.Clear(); } catch { }
            }
            finally
            {
                RaiseCommandsCanExecuteChanged();
            }
        }

        /// <summary>
        /// Adds files chosen in a dialog to the saved session. Each file is read whole into memory,
        /// skipped if missing or empty, and stored through the service. A failure on one file
        /// doesn't stop the others, and the list is reloaded at the end.
        /// </summary>
        private async Task AddAttachmentAsync()
        {
            if (IsBusy) return;

            if (!CanEdit)
            {
                SaveStatusMessage = "ليس لديك صلاحية تعديل هذه الجلسة ❌";
                return;
            }

            // Requires a stored session, the same condition CanAddAttachment uses for the command.
            var sid = SessionId ?? 0;
            if (sid <= 0)
            {
                SaveStatusMessage = "احفظ الجلسة أولاً ثم أضف المرفقات ✅";
                return;
            }

            var dlg = new OpenFileDialog
            {
                Multiselect = true,
                CheckFileExists = true,
                CheckPathExists = true,
                Title = "اختر ملفات مرفقات الجلسة"
            };

            var res = dlg.ShowDialog();
            if (res != true) return;

            var files = dlg.FileNames;
            if (files == null || files.Length == 0) return;

            IsBusy = true;
            SaveStatusMessage = "جارٍ حفظ مرفقات الجلسة...";

            try
            {
                var failedCount = 0;
                foreach (var path in files)
                {
                    try
                    {
                        if (string.IsNullOrWhiteSpace(path)) continue;
                        if (!File.Exists(path)) continue;

                        var bytes = File.ReadAllBytes(path);
                        if (bytes.Length <= 0) continue;

                        // ContentType is guessed from the extension, CreatedAt is in UTC, and the
                        // creator is the current user id, or 0 when unknown.
                        var attachment = new LegalCaseSessionAttachment
                        {
                            LegalCaseSessionId = sid,
                            FileName = Path.GetFileName(path),
                            ContentType = GuessContentType(path),
                            FileBytes = bytes,
                            IsActive = true,
                            CreatedAt = DateTime.UtcNow,
                            CreatedByUserId = GetCurrentUserIdSafe()
                        };

                        await _sessionService.AddAttachmentAsync(sid, attachment);
                    }
                    catch
                    {
                        // best effort per file
                        failedCount++;
                    }
                }

                await ReloadAttachmentsSafeAsync(sid);

                SaveStatusMessage = failedCount > 0
                    ? "فشل حفظ مرفقات الجلسة ❌"
                    : "تم حفظ مرفقات الجلسة ✅";
            }
            catch
            {
                SaveStatusMessage = "فشل حفظ مرفقات الجلسة ❌";
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Opens an attachment with the system's default program by writing its stored bytes to a
        /// temp file. Inactive, missing or empty attachments only set a message.
        /// </summary>
        private async Task OpenAttachmentAsync(AttachmentItem? a)
        {
            if (IsBusy) return;

            a = ResolveAttachment(a);
            if (a == null) return;

            var attId = a.AttachmentId.GetValueOrDefault();
            var sid = SessionId ?? 0;

            if (attId <= 0 || sid <= 0)
                return;

            IsBusy = true;

            try
            {
                AppDbContext? db = null;
                bool shouldDispose = false;

                try
                {
                    // نفس أسلوب LegalCaseAttachment: قراءة BLOB إلى ملف مؤقت ثم فتحه بالبرنامج الافتراضي
                    db = GetDb(out shouldDispose);

                    // Only active attachments open, and the bytes come from the database, not from
                    // the list item.
                    var entity = await db.Set<LegalCaseSessionAttachment>()
                        .AsNoTracking()
                        .FirstOrDefaultAsync(x => x.Id == attId && x.IsActive);

                    if (entity == null || entity.FileBytes == null || entity.FileBytes.Length == 0)
                    {
                        SaveStatusMessage = "المرفق غير موجود أو فارغ ❌";
                        return;
                    }

                    // The name falls back from the stored name to the list item's name, and then
                    // to a name built from the id.
                    var safeName = entity.FileName ?? a.FileName ?? $"Attachment_{attId}";

                    // تنظيف الاسم لتجنّب مشاكل أسماء الملفات
                    try
                    {
                        // Invalid file name characters are removed and the remaining pieces joined
                        // with underscores, so a:b?.pdf becomes a_b_.pdf. If nothing is left, the
                        // id-based name is used.
                        safeName = string.Join("_", safeName.Split(Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries));
                        if (string.IsNullOrWhiteSpace(safeName)) safeName = $"Attachment_{attId}";
                    }
                    catch
                    {
                        safeName = $"Attachment_{attId}";
                    }

                    // ✅ بعض الملفات قد تأتي دون امتداد (مثل: 63) مما يجعل الفتح التلقائي غير ممكن
                    // نحاول استنتاج الامتداد من contentType عند وجوده.
                    if (string.IsNullOrWhiteSpace(Path.GetExtension(safeName)))
                    {
                        // Without an extension the shell can't choose a program, so one is added
                        // from the content type. The first matching keyword wins, and text is
                        // checked last, so a type that also contains a specific keyword gets the
                        // specific extension.
                        try
                        {
                            var ct = entity.ContentType ?? a.ContentType;
                            if (!string.IsNullOrWhiteSpace(ct))
                            {
                                if (ct.Contains("pdf", StringComparison.OrdinalIgnoreCase)) safeName += ".pdf";
                                else if (ct.Contains("png", StringComparison.OrdinalIgnoreCase)) safeName += ".png";
                                else if (ct.Contains("jpeg", StringComparison.OrdinalIgnoreCase) || ct.Contains("jpg", StringComparison.OrdinalIgnoreCase)) safeName += ".jpg";
                                else if (ct.Contains("msword", StringComparison.OrdinalIgnoreCase)) safeName += ".doc";
                                else if (ct.Contains("wordprocessingml", StringComparison.OrdinalIgnoreCase)) safeName += ".docx";
                                else if (ct.Contains("spreadsheetml", StringComparison.OrdinalIgnoreCase)) safeName += ".xlsx";
                                else if (ct.Contains("excel", StringComparison.OrdinalIgnoreCase)) safeName += ".xls";
                                else if (ct.Contains("text", StringComparison.OrdinalIgnoreCase)) safeName += ".txt";
                            }
                        }
                        catch { }
                    }

                    // Files go under a fixed subfolder of the user's temp path; CreateDirectory
                    // does nothing if the folder already exists.
                    var tempDir = Path.Combine(Path.GetTempPath(), "IxreNor", "LegalCaseSessionAttachments");
                    Directory.CreateDirectory(tempDir);

                    // The attachment id prefix keeps two attachments with the same name apart,
                    // while reopening the same attachment overwrites its earlier copy.
                    var path = Path.Combine(tempDir, $"{attId}_{safeName}");
                    File.WriteAllBytes(path, entity.FileBytes);

                    // The temp path is remembered on the list item.
                    a.FullPath = path;

                    try
                    {
                        // UseShellExecute lets Windows pick the program registered for the file's
                        // extension.
                        var psi = new System.Diagnostics.ProcessStartInfo
                        {
                            FileName = path,
                            UseShellExecute = true
                        };
                        System.Diagnostics.Process.Start(psi);
                    }
                    catch
                    {
                        SaveStatusMessage = "تعذر فتح الملف على الجهاز ❌";
                    }
                }
                finally
                {
                    if (shouldDispose) db?.Dispose();
                }
            }
            catch
            {
                // ignore
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Renames an attachment via an input box prefilled with its current name; cancel or blank
        /// input does nothing. The new name is trimmed, saved to the database, and then shown on
        /// the list item.
        /// </summary>
        private async Task RenameAttachmentAsync(AttachmentItem? a)
        {
            if (IsBusy) return;

            a = ResolveAttachment(a);
            if (a == null) return;

            if (!CanEdit)
            {
                SaveStatusMessage = "ليس لديك صلاحية تعديل هذه الجلسة ❌";
                return;
            }

            var attId = a.AttachmentId.GetValueOrDefault();
            if (attId <= 0) return;

            var current = a.FileName ?? string.Empty;
            string? newName = null;
            try
            {
                newName = Interaction.InputBox(
                    Prompt: "اكتب الاسم الجديد للمرفق:",
                    Title: "إعادة تسمية مرفق الجلسة",
                    DefaultResponse: current);
            }
            catch
            {
                // fallback بسيط
                newName = null;
            }

            if (string.IsNullOrWhiteSpace(newName)) return;

            newName = newName.Trim();

            IsBusy = true;
            try
            {
                AppDbContext? db = null;
                bool shouldDispose = false;

                try
                {
                    db = GetDb(out shouldDispose);

                    // This query is tracked, unlike the other reads, so SaveChangesAsync persists
                    // the changed name.
                    var entity = await db.Set<LegalCaseSessionAttachment>()
                        .FirstOrDefaultAsync(x => x.Id == attId && x.IsActive);

                    if (entity == null)
                    {
                        SaveStatusMessage = "المرفق غير موجود ❌";
                        return;
                    }

                    entity.FileName = newName;
                    await db.SaveChangesAsync();

                    // AttachmentItem raises PropertyChanged for FileName, so the list updates
                    // without a reload.
                    a.FileName = newName;
                    SaveStatusMessage = "تمت إعادة التسمية ✅";
                }
                finally { if (shouldDispose) db?.Dispose(); }
            }
            catch
            {
                SaveStatusMessage = "فشل إعادة التسمية ❌";
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Deletes an attachment through the service after a Yes/No confirmation, drops it from the
        /// list and clears it as the selection, then reloads the list from the service.
        /// </summary>
        private async Task DeleteAttachmentAsync(AttachmentItem? a)
        {
            if (IsBusy) return;

            a = ResolveAttachment(a);
            if (a == null) return;

            if (!CanEdit)
            {
                SaveStatusMessage = "ليس لديك صلاحية تعديل هذه الجلسة ❌";
                return;
            }

            var attId = a.AttachmentId.GetValueOrDefault();
            var sid = SessionId ?? 0;
            if (attId <= 0 || sid <= 0) return;

            var res = MessageBox.Show("هل تريد حذف المرفق المحدد؟", "تأكيد الحذف", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (res != MessageBoxResult.Yes) return;

            IsBusy = true;
            try
            {
                await _sessionService.RemoveAttachmentAsync(attId);

                try { _attachments.Remove(a); } catch { }
                if (ReferenceEquals(SelectedAttachment, a)) SelectedAttachment = null;

                SaveStatusMessage = "تم حذف المرفق ✅";
                // The reload also refreshes the count shown in AttachmentsHint.
                await ReloadAttachmentsSafeAsync(sid);
            }
            catch
            {
                SaveStatusMessage = "فشل حذف المرفق ❌";
            }
            finally
            {
                IsBusy = false;
            }
        }

        // ---------- extra state ----------
        private string _saveStatusMessage = null!;
        /// <summary>
        /// Status and error text shown to the user. SaveAsync, the loaders and the attachment
        /// commands all write to it, and the latest message wins.
        /// </summary>
        public string SaveStatusMessage
        {
            get => _saveStatusMessage;
            set => Set(ref _saveStatusMessage, value);
        }

        // ---------- Attachments handling ----------
        private readonly ObservableCollection<AttachmentItem> _attachments = new();
        /// <summary>
        /// The collection reference never changes; ReloadAttachmentsSafeAsync replaces its
        /// contents.
        /// </summary>
        public ObservableCollection<AttachmentItem> Attachments => _attachments;

        private AttachmentItem? _selectedAttachment;
        /// <summary>
        /// A change of selection re-evaluates the attachment commands, which fall back to this item
        /// when no parameter is given.
        /// </summary>
        public AttachmentItem? SelectedAttachment
        {
            get => _selectedAttachment;
            set
            {
                if (Set(ref _selectedAttachment, value))
                {
                    OnPropertyChanged(nameof(HasSelectedAttachment));
                    RaiseCommandsCanExecuteChanged();
                }
            }
        }

        public bool HasSelectedAttachment => SelectedAttachment?.AttachmentId is > 0;

        private string? _attachmentsHint;
        public string? AttachmentsHint
        {
            get => _attachmentsHint;
            set => Set(ref _attachmentsHint, value);
        }

        /// <summary>
        /// Inverse of CanEdit for bindings; CanEdit's setter raises it.
        /// </summary>
        public bool IsReadOnly => !CanEdit;

        private bool _canEdit;

        /// <summary>
        /// A null or non-positive SessionId both mean the session hasn't been stored.
        /// </summary>
        public bool IsNewSession => SessionId is null || SessionId.Value <= 0;
        public bool IsFirstSessionForCase => _isFirstSessionForCase;
        /// <summary>
        /// The first session of a case while still unsaved: its status is forced to Scheduled and
        /// the status picker is disabled.
        /// </summary>
        public bool IsFirstSessionDraftLocked => IsFirstSessionForCase && IsNewSession;
        public bool CanEditSessionStatus => CanEdit && !IsFirstSessionDraftLocked;
        /// <summary>
        /// Completed and Canceled always ask for the case outcome; Postponed asks only for a
        /// struck-out case, through IsStruckOutRecoveryPostponement.
        /// </summary>
        public bool ShowCaseStatusPicker =>
            SessionStatus == LegalCaseSessionStatus.Completed
            || SessionStatus == LegalCaseSessionStatus.Canceled
            || IsStruckOutRecoveryPostponement;

        /// <summary>
        /// A postponed session on a case that is currently struck out, meaning the case is being
        /// moved again; the picker then defaults to Postponed.
        /// </summary>
        public bool IsStruckOutRecoveryPostponement =>
            _currentCaseStatus == LegalCaseStatus.StruckOut
            && SessionStatus == LegalCaseSessionStatus.Postponed;

        public string CaseStatusPickerHint => IsStruckOutRecoveryPostponement
            ? "هذه الخانة إلزامية عند تحريك قضية مشطوبة بجلسة جديدة، حتى لا تبقى في متابعة الشطب."
            : "هذه الخانة إلزامية عند اختيار الحالة مكتملة أو ملغاة.";
        public bool ShowCancellationReplacementOption => SessionStatus == LegalCaseSessionStatus.Canceled;

        /// <summary>
        /// Only meaningful while canceled: a true value with any other status is stored as false.
        /// Turning it on opens the next-session section, and turning it off clears it.
        /// </summary>
        public bool CreateReplacementSessionAfterCancel
        {
            get => _createReplacementSessionAfterCancel;
            set
            {
                var normalized = SessionStatus == LegalCaseSessionStatus.Canceled && value;
                if (Set(ref _createReplacementSessionAfterCancel, normalized))
                {
                    if (!CanShowNextSessionSection)
                    {
                        ClearNextSessionSection();
                    }
                    else
                    {
                        RefreshNextTimeText();
                    }

                    RaiseSessionWorkflowProperties();
                    RaiseCommandsCanExecuteChanged();
                }
            }
        }

        public bool ShowPostponedValidationMessage => CanShowNextSessionSection && !IsPostponedScheduleValid;

        /// <summary>
        /// Evaluated on every read; RefreshNextTimeText and RaiseSessionWorkflowProperties re-raise
        /// it when its inputs change.
        /// </summary>
        public bool IsPostponedScheduleValid => ValidatePostponedScheduleSilently();

        /// <summary>
        /// Shown when the chosen outcome ends or pauses the case, so no next session is expected.
        /// </summary>
        public bool ShowNoNextSessionMessage =>
            ShowCaseStatusPicker &&
            SelectedCaseStatus.HasValue &&
            !DoesCaseStatusRequireNextSession(SelectedCaseStatus.Value);

        /// <summary>
        /// True for any other status; for Canceled, the notes must hold the reason.
        /// </summary>
        public bool IsCancellationReasonProvided => SessionStatus != LegalCaseSessionStatus.Canceled || !string.IsNullOrWhiteSpace(Notes);

        public bool IsPostponementReasonProvided => SessionStatus != LegalCaseSessionStatus.Postponed || !string.IsNullOrWhiteSpace(Summary) || !string.IsNullOrWhiteSpace(Notes);

        public string NotesLabel => SessionStatus == LegalCaseSessionStatus.Canceled
            ? "سبب الإلغاء / ملاحظات"
            : "ملاحظات";

        public bool ShowSessionStatusGuidance => !string.IsNullOrWhiteSpace(SessionStatusGuidanceMessage);

        /// <summary>
        /// Help text per status. Canceled has three variants: a hint to enable the replacement when
        /// the chosen outcome keeps the case running, instructions when the replacement is on, and
        /// a reminder otherwise. Completed shows next-session guidance, the no-next-session
        /// explanation, or a general prompt.
        /// </summary>
        public string SessionStatusGuidanceMessage
        {
            get
            {
                return SessionStatus switch
                {
                    LegalCaseSessionStatus.Scheduled =>
                        "لتعديل موعد نفس الجلسة فقط، اترك الحالة مجدولة وعدّل التاريخ والوقت الحاليين.",

                    LegalCaseSessionStatus.Postponed =>
                        "استخدم هذه الحالة إذا انتهت الجلسة وقررت الدائرة جلسة قادمة، سواء صدر موعدها الآن أو سيصدر لاحقًا.",

                    LegalCaseSessionStatus.Canceled =>
                        SelectedCaseStatus.HasValue &&
                        DoesCaseStatusRequireNextSession(SelectedCaseStatus.Value) &&
                        !CreateReplacementSessionAfterCancel
                            ? $"الحالة المختارة ({GetLegalCaseStatusDisplay(SelectedCaseStatus.Value)}) تبقي القضية جارية، لذلك فعّل خيار إنشاء جلسة بديلة إذا أردت تسجيل الموعد التالي الآن."
                            : CreateReplacementSessionAfterCancel
                                ? "سجّل موعد الجلسة البديلة في القسم التالي، أو اختر أن الموعد لم يصدر بعد، مع كتابة سبب الإلغاء في الملاحظات."
                                : "عند اختيار ملغاة يجب كتابة سبب الإلغاء. لن تُنشأ جلسة بديلة تلقائياً إلا إذا فعّلت الخيار المخصص.",

                    LegalCaseSessionStatus.Completed =>
                        RequiresNextSessionFromCaseStatus
                            ? "الحالة المختارة تبقي القضية مستمرة، لذلك سجّل بيانات الجلسة القادمة أو اختر أن موعدها لم يصدر بعد."
                            : ShowNoNextSessionMessage
                                ? GetNoNextSessionMessage()
                                : "اختر حالة القضية النهائية بعد الجلسة، وأدخل موجز الجلسة قبل الحفظ.",

                    _ => string.Empty
                };
            }
        }

        public bool ShowCancellationReasonHint => SessionStatus == LegalCaseSessionStatus.Canceled;

        public string CancellationReasonHint =>
            "سبب الإلغاء إلزامي. استخدم هذه الخانة لتوضيح سبب الإلغاء وأي ملاحظات مرتبطة به.";

        /// <summary>
        /// Returns an empty string rather than null when hidden, so bound text simply shows
        /// nothing.
        /// </summary>
        public string? NoNextSessionMessage
        {
            get
            {
                if (!ShowNoNextSessionMessage || !SelectedCaseStatus.HasValue)
                    return string.Empty;

                return GetNoNextSessionMessage();
            }
        }

        /// <summary>
        /// User-facing counterpart of ValidatePostponedScheduleSilently, with the same checks in
        /// the same order. A change to one has to be mirrored in the other, or the shown message
        /// and the save check disagree.
        /// </summary>
        public string PostponedValidationMessage
        {
            get
            {
                if (!CanShowNextSessionSection)
                    return string.Empty;

                if (IsNextSessionDatePending)
                    return string.Empty;

                if (!NextSessionDate.HasValue)
                    return "يجب تحديد تاريخ الجلسة القادمة أو اختيار أن الموعد لم يصدر بعد.";

                if (string.IsNullOrWhiteSpace(NextSessionTimeText))
                    return "يجب تحديد وقت الجلسة القادمة للحالة المختارة.";

                if (!SessionDate.HasValue)
                    return "يجب تحديد تاريخ الجلسة الحالية أولاً.";

                if (!TryBuildLocalDateTime(SessionDate, SessionTimeText, out var currentDateTime))
                    return "وقت الجلسة الحالية غير صالح.";

                if (!TryBuildLocalDateTime(NextSessionDate, NextSessionTimeText, out var nextDateTime))
                    return "وقت الجلسة القادمة غير صالح.";

                // Example: a current session at 10:00 AM and a next session at 09:00 PM on the
                // same day compare as 10:00 and 21:00, so the schedule is valid, while 09:00 AM on
                // the same day is rejected.
                if (nextDateTime <= currentDateTime)
                    return "يجب أن يكون موعد الجلسة القادمة بعد موعد الجلسة الحالية.";

                return string.Empty;
            }
        }

        private LegalCaseStatus? _selectedCaseStatus;
        /// <summary>
        /// Case status after the session. Unknown and Registered are stored as null, and a change
        /// reopens or clears the next-session section, since some statuses require one.
        /// </summary>
        public LegalCaseStatus? SelectedCaseStatus
        {
            get => _selectedCaseStatus;
            set
            {
                var normalized = value.HasValue ? NormalizeSelectableCaseStatus(value.Value) : null;

                if (Set(ref _selectedCaseStatus, normalized))
                {
                    if (!CanShowNextSessionSection)
                    {
                        ClearNextSessionSection();
                    }
                    else
                    {
                        RefreshNextTimeText();
                    }

                    RaiseSessionWorkflowProperties();
                    RaiseCommandsCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// Set only inside this class. Every change re-evaluates command availability, which is how
        /// running work disables the buttons.
        /// </summary>
        public bool IsBusy
        {
            get => _isBusy;
            private set
            {
                if (Set(ref _isBusy, value))
                {
                    RaiseCommandsCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// Decided by ResolveCanEditAsync; a change re-raises every property that depends on it,
        /// plus the commands.
        /// </summary>
        public bool CanEdit
        {
            get => _canEdit;
            private set
            {
                if (Set(ref _canEdit, value))
                {
                    OnPropertyChanged(nameof(IsReadOnly));
                    OnPropertyChanged(nameof(CanEditSessionStatus));
                    OnPropertyChanged(nameof(CanEditNextSessionSchedule));
                    RaiseCommandsCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// Re-raises every computed workflow property. These getters read several fields and don't
        /// notify on their own, so any setter that changes one of their inputs calls this.
        /// </summary>
        private void RaiseSessionWorkflowProperties()
        {
            OnPropertyChanged(nameof(IsNewSession));
            OnPropertyChanged(nameof(IsFirstSessionForCase));
            OnPropertyChanged(nameof(IsFirstSessionDraftLocked));
            OnPropertyChanged(nameof(CanEditSessionStatus));
            OnPropertyChanged(nameof(CanEditNextSessionSchedule));
            OnPropertyChanged(nameof(RequiresNextSessionFromCaseStatus));
            OnPropertyChanged(nameof(CanShowNextSessionSection));
            OnPropertyChanged(nameof(ShowCaseStatusPicker));
            OnPropertyChanged(nameof(IsStruckOutRecoveryPostponement));
            OnPropertyChanged(nameof(CaseStatusPickerHint));
            OnPropertyChanged(nameof(ShowSummaryEditor));
            OnPropertyChanged(nameof(SummaryLabel));
            OnPropertyChanged(nameof(ShowCancellationReplacementOption));
            OnPropertyChanged(nameof(ShowPostponedValidationMessage));
            OnPropertyChanged(nameof(IsPostponedScheduleValid));
            OnPropertyChanged(nameof(PostponedValidationMessage));
            OnPropertyChanged(nameof(ShowNoNextSessionMessage));
            OnPropertyChanged(nameof(NoNextSessionMessage));
            OnPropertyChanged(nameof(IsCancellationReasonProvided));
            OnPropertyChanged(nameof(IsPostponementReasonProvided));
            OnPropertyChanged(nameof(NotesLabel));
            OnPropertyChanged(nameof(ShowSessionStatusGuidance));
            OnPropertyChanged(nameof(SessionStatusGuidanceMessage));
            OnPropertyChanged(nameof(ShowCancellationReasonHint));
            OnPropertyChanged(nameof(CancellationReasonHint));
        }

        /// <summary>
        /// Sets _isFirstSessionForCase to true when the case has no stored session other than the
        /// one being edited. An invalid case id or a failed query leaves it false, and the workflow
        /// properties are re-raised either way.
        /// </summary>
        private async Task DetectFirstSessionStateAsync(int legalCaseId, int? editingSessionId)
        {
            AppDbContext? db = null;
            bool shouldDispose = false;

            try
            {
                _isFirstSessionForCase = false;

                if (legalCaseId <= 0)
                {
                    RaiseSessionWorkflowProperties();
                    return;
                }

                db = GetDb(out shouldDispose);

                var hasAnySession = await db.Set<LegalCaseSession>()
                    .AsNoTracking()
                    .AnyAsync(x =>
                        x.LegalCaseId == legalCaseId &&
                        (!editingSessionId.HasValue || x.Id != editingSessionId.Value));

                _isFirstSessionForCase = !hasAnySession;
            }
            catch
            {
                _isFirstSessionForCase = false;
            }
            finally
            {
                if (shouldDispose) db?.Dispose();
                RaiseSessionWorkflowProperties();
            }
        }

        private static LegalCaseStatus? NormalizeSelectableCaseStatus(LegalCaseStatus status)
        {
            // Unknown and Registered are not valid outcomes of a session, so they become null;
            // CaseStatusOptions leaves them out for the same reason.
            if (status == LegalCaseStatus.Unknown || status == LegalCaseStatus.Registered)
                return null;

            return status;
        }


        /// <summary>
        /// Fills a default only when the picker is shown and empty, and only for the struck-out
        /// recovery case.
        /// </summary>
        private void EnsureDefaultCaseStatusForSessionWorkflow()
        {
            if (!ShowCaseStatusPicker || SelectedCaseStatus.HasValue)
                return;

            if (IsStruckOutRecoveryPostponement)
            {
                SelectedCaseStatus = LegalCaseStatus.Postponed;
            }
        }

        /// <summary>
        /// Open, InProgress and Postponed keep the case running and so need a next session; every
        /// other status returns false.
        /// </summary>
        private static bool DoesCaseStatusRequireNextSession(LegalCaseStatus status)
        {
            return status switch
            {
                LegalCaseStatus.Open => true,
                LegalCaseStatus.InProgress => true,
                LegalCaseStatus.Postponed => true,
                _ => false
            };
        }

        /// <summary>
        /// Explanations for statuses that need no next session; statuses without a dedicated
        /// message get a general one that names the status.
        /// </summary>
        private string GetNoNextSessionMessage()
        {
            if (!SelectedCaseStatus.HasValue)
                return string.Empty;

            return SelectedCaseStatus.Value switch
            {
                LegalCaseStatus.ReservedForJudgment => "الحالة المختارة (محجوزة للحكم) تعني انتهاء المرافعة وانتظار صدور الحكم أو تحديد جلسة نطق مستقلة، لذلك لا يلزم تسجيل جلسة قادمة الآن.",
                LegalCaseStatus.AppealFiled => "الحالة المختارة (تم الاستئناف) لا تستلزم تسجيل جلسة قادمة من هذه النافذة. أكمل بيانات مهلة الاعتراض ورقم قضية الاستئناف في نموذج القضية عند توفرها.",
                LegalCaseStatus.CassationFiled => "الحالة المختارة (تم الطعن) لا تستلزم تسجيل جلسة قادمة من هذه النافذة. أكمل بيانات مهلة الطعن ورقم الطعن في نموذج القضية عند توفرها.",
                LegalCaseStatus.Suspended => "الحالة المختارة (موقوفة) لا تتطلب جلسة قادمة حتى يزول سبب الوقف أو تحدد المحكمة إجراءً لاحقًا.",
                LegalCaseStatus.StruckOut => "الحالة المختارة (مشطوبة) تعني أن الدائرة قررت شطب القضية، لذلك لا يلزم تسجيل جلسة قادمة الآن إلا إذا أعيد فتحها لاحقًا.",
                _ => $"الحالة المختارة ({GetLegalCaseStatusDisplay(SelectedCaseStatus.Value)}) لا تتطلب إنشاء جلسة قادمة."
            };
        }

        /// <summary>
        /// Silent version of PostponedValidationMessage, used by IsPostponedScheduleValid and
        /// SaveAsync. The schedule is valid when the section is hidden or the date is pending.
        /// Otherwise the date and time must both exist, parse, and fall after the current session's
        /// date and time; any exception counts as invalid.
        /// </summary>
        private bool ValidatePostponedScheduleSilently()
        {
            try
            {
                if (!CanShowNextSessionSection)
                    return true;

                if (IsNextSessionDatePending)
                    return true;

                if (!NextSessionDate.HasValue)
                    return false;

                if (string.IsNullOrWhiteSpace(NextSessionTimeText))
                    return false;

                if (!SessionDate.HasValue)
                    return false;

                if (!TryBuildLocalDateTime(SessionDate, SessionTimeText, out var currentDateTime))
                    return false;

                if (!TryBuildLocalDateTime(NextSessionDate, NextSessionTimeText, out var nextDateTime))
                    return false;

                if (nextDateTime <= currentDateTime)
                    return false;

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Combines the date part with the parsed time; fails when the date is missing or the text
        /// doesn't parse strictly.
        /// </summary>
        private static bool TryBuildLocalDateTime(DateTime? dateValue, string? timeText, out DateTime result)
        {
            result = default;
            if (!dateValue.HasValue)
                return false;

            if (!TryParseExplicitTimeText(timeText, out var hour24, out var minute))
                return false;

            result = dateValue.Value.Date.AddHours(hour24).AddMinutes(minute);
            return true;
        }

        /// <summary>
        /// Strict time reader for validation. It needs both hour and minute, with the hour from 1
        /// to 12 and minutes from 0 to 59, and converts to a 24-hour hour. Unlike ParseTimeText it
        /// never substitutes defaults.
        /// </summary>
        private static bool TryParseExplicitTimeText(string? timeText, out int hour24, out int minute)
        {
            hour24 = 0;
            minute = 0;

            if (string.IsNullOrWhiteSpace(timeText))
                return false;

            try
            {
                var normalized = timeText.Trim()
                    .Replace("٠", "0")
                    .Replace("١", "1")
                    .Replace("٢", "2")
                    .Replace("٣", "3")
                    .Replace("٤", "4")
                    .Replace("٥", "5")
                    .Replace("٦", "6")
                    .Replace("٧", "7")
                    .Replace("٨", "8")
                    .Replace("٩", "9");

                var ampm = "ص";
                // A PM marker, Latin or Arabic, anywhere in the text makes the time PM; without
                // one the time is read as AM.
                if (normalized.Contains("PM", StringComparison.OrdinalIgnoreCase) || normalized.Contains("م"))
                    ampm = "م";
                else if (normalized.Contains("AM", StringComparison.OrdinalIgnoreCase) || normalized.Contains("ص"))
                    ampm = "ص";

                var parts = normalized
                    .Replace("AM", string.Empty, StringComparison.OrdinalIgnoreCase)
                    .Replace("PM", string.Empty, StringComparison.OrdinalIgnoreCase)
                    .Replace("ص", string.Empty)
                    .Replace("م", string.Empty)
                    .Trim()
                    .Split(':', StringSplitOptions.RemoveEmptyEntries);

                if (parts.Length < 2)
                    return false;

                if (!int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var hour12))
                    return false;

                if (!int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out minute))
                    return false;

                if (hour12 < 1 || hour12 > 12)
                    return false;

                if (minute < 0 || minute > 59)
                    return false;

                // Conversion from 12-hour to 24-hour: 12:15 AM gives 0, 12:30 PM gives 12, and
                // 1:00 PM gives 13.
                hour24 = hour12 % 12;
                if (ampm == "م")
                    hour24 += 12;

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Arabic labels for case statuses; values without a label show their enum name.
        /// </summary>
        private static string GetLegalCaseStatusDisplay(LegalCaseStatus status)
        {
            return status switch
            {
                LegalCaseStatus.Open => "مفتوحة",
                LegalCaseStatus.InProgress => "قيد النظر",
                LegalCaseStatus.Postponed => "مؤجلة",
                LegalCaseStatus.Suspended => "موقوفة",
                LegalCaseStatus.ReservedForJudgment => "محجوزة للحكم",
                LegalCaseStatus.JudgmentIssued => "صدر حكم",
                LegalCaseStatus.AppealFiled => "تم الاستئناف",
                LegalCaseStatus.CassationFiled => "تم النقض",
                LegalCaseStatus.FinalJudgment => "حكم نهائي",
                LegalCaseStatus.UnderEnforcement => "قيد التنفيذ",
                LegalCaseStatus.Executed => "تم التنفيذ",
                LegalCaseStatus.Settled => "تم الصلح",
                LegalCaseStatus.ClosedByPayment => "أغلقت بالسداد",
                LegalCaseStatus.ClosedByWaiver => "أغلقت بالتنازل",
                LegalCaseStatus.Withdrawn => "منسحبة",
                LegalCaseStatus.EndedForProceduralReasons => "انتهت إجرائياً",
                LegalCaseStatus.DismissedOnMerits => "مرفوضة موضوعياً",
                LegalCaseStatus.StruckOut => "مشطوبة",
                LegalCaseStatus.Closed => "مغلقة",
                _ => status.ToString()
            };
        }

        /// <summary>
        /// Fills the bindable option lists once per instance. Attendance modes come from the enum,
        /// session types and statuses are listed explicitly, and case statuses are every enum value
        /// except Unknown and Registered.
        /// </summary>
        private void BuildOptions()
        {
            _attendanceModeOptions.Clear();
            _nextAttendanceModeOptions.Clear();
            SessionTypeOptions.Clear();
            SessionStatusOptions.Clear();

            // Attendance mode
            foreach (var m in Enum.GetValues(typeof(LegalCaseSessionAttendanceMode)).Cast<LegalCaseSessionAttendanceMode>())
            {
                // InPerson gets its own label; every other attendance mode shares the remote
                // label.
                var ar = m.ToString() == "InPerson" ? "حضوري" : "عن بُعد";
                _attendanceModeOptions.Add(new OptionItem<LegalCaseSessionAttendanceMode> { Value = m, Display = ar });
                _nextAttendanceModeOptions.Add(new OptionItem<LegalCaseSessionAttendanceMode> { Value = m, Display = ar });
            }

            // Session type
            SessionTypeOptions.Add(new OptionItem<LegalCaseSessionType> { Value = LegalCaseSessionType.Unknown, Display = "غير محدد" });
            SessionTypeOptions.Add(new OptionItem<LegalCaseSessionType> { Value = LegalCaseSessionType.FirstSession, Display = "جلسة أولى" });
            SessionTypeOptions.Add(new OptionItem<LegalCaseSessionType> { Value = LegalCaseSessionType.Pleading, Display = "جلسة مرافعة" });
            SessionTypeOptions.Add(new OptionItem<LegalCaseSessionType> { Value = LegalCaseSessionType.Judgment, Display = "جلسة نطق بالحكم" });
            SessionTypeOptions.Add(new OptionItem<LegalCaseSessionType> { Value = LegalCaseSessionType.Expert, Display = "جلسة خبراء" });
            SessionTypeOptions.Add(new OptionItem<LegalCaseSessionType> { Value = LegalCaseSessionType.Other, Display = "أخرى" });

            // Session status
            SessionStatusOptions.Add(new OptionItem<LegalCaseSessionStatus> { Value = LegalCaseSessionStatus.Scheduled, Display = "مجدولة" });
            SessionStatusOptions.Add(new OptionItem<LegalCaseSessionStatus> { Value = LegalCaseSessionStatus.Completed, Display = "مكتملة" });
            SessionStatusOptions.Add(new OptionItem<LegalCaseSessionStatus> { Value = LegalCaseSessionStatus.Postponed, Display = "تأجيل مع جلسة جديدة" });
            SessionStatusOptions.Add(new OptionItem<LegalCaseSessionStatus> { Value = LegalCaseSessionStatus.Canceled, Display = "ملغاة" });

            // Case status options
            CaseStatusOptions.Clear();
            // The case status options follow the enum's declared order.
            foreach (LegalCaseStatus status in Enum.GetValues(typeof(LegalCaseStatus)))
            {
                if (status == LegalCaseStatus.Unknown || status == LegalCaseStatus.Registered)
                    continue;

                CaseStatusOptions.Add(new OptionItem<LegalCaseStatus>
                {
                    Value = status,
                    Display = GetLegalCaseStatusDisplay(status)
                });
            }
        }

        /// <summary>
        /// Builds the lawyer dropdown from the primary lawyer, the customer's co-lawyers and any
        /// lawyer ids already selected. It reads their names and applies the list on the UI thread,
        /// then repairs selections that point outside the list.
        /// </summary>
        private async Task LoadLawyersAsync()
        {
            AppDbContext? db = null;
            bool shouldDispose = false;

            try
            {
                db = GetDb(out shouldDispose);

                // قائمة المحامين الخاصة بالقضية/العميل:
                // - المحامي الأساسي
                // - المحامين المشتركين (إن وجدوا)
                // - اختيار المحامي داخل الجلسة/التشاور القادم (بعضه قد يكون من خارج التابعين)

                var relatedLawyerIds = new HashSet<int>();

                // 1) المحامي الأساسي
                if (_primaryLawyerId > 0)
                    relatedLawyerIds.Add(_primaryLawyerId);

                // 2) المحامون المشتركون (CoLawyers)
                if (_customerId > 0)
                {
                    try
                    {
                        // Co-lawyer lookup failures are swallowed so the dropdown still shows the
                        // primary lawyer.
                        var coLawyerIds = await LoadCustomerCoLawyerUserIdsAsync(db, _customerId);
                        foreach (var id in coLawyerIds)
                        {
                            if (id > 0) relatedLawyerIds.Add(id);
                        }
                    }
                    catch
                    {
                        // best-effort: لا نفشل التحميل إذا كانت جداول المشتركين غير متاحة
                    }
                }

                // 3) دعم دخولي/قديم: قد تأتي قيم SelectedLawyerId / NextSelectedLawyerId من خارج القائمة
                if (SelectedLawyerId is > 0) relatedLawyerIds.Add(SelectedLawyerId.Value);
                // Already selected ids are added so that a lawyer stored on an older session still
                // appears by name after no longer being linked to the case.
                if (NextSelectedLawyerId is > 0) relatedLawyerIds.Add(NextSelectedLawyerId.Value);

                var usersList = new List<LawyerOption>();

                if (relatedLawyerIds.Count > 0)
                {
                    usersList = await db.Set<User>()
                        .AsNoTracking()
                        .Where(u => relatedLawyerIds.Contains(u.Id))
                        .Select(u => new LawyerOption
                        {
                            Id = u.Id,
                            Name = string.IsNullOrWhiteSpace(u.FullName) ? u.Username : u.FullName
                        })
                        .ToListAsync();
                }

                // A local function, so the same list update can run directly or through the
                // dispatcher.
                void ApplyLawyerOptionsToUi()
                {
                    Lawyers.Clear();

                    // ثبّت الاسم الحقيقي للمحامي الأساسي إن كان موجوداً ضمن القائمة
                    var seen = new HashSet<int>();

                    // 1) المحامي الأساسي أولاً
                    if (_primaryLawyerId > 0)
                    {
                        // A name from the user list replaces the cached primary lawyer name when
                        // available.
                        var nm = usersList.Where(x => x.Id == _primaryLawyerId).Select(x => x.Name).FirstOrDefault();
                        if (!string.IsNullOrWhiteSpace(nm))
                            _primaryLawyerName = nm!;

                        // داخل القائمة نعلّم أنه الأساسي (بدون وجود هذا الحقل في الأوبشن، نستخدم أيقونة بسيطة بالاسم)
                        Lawyers.Add(new LawyerOption { Id = _primaryLawyerId, Name = $"★ {_primaryLawyerName}" });
                        // The primary lawyer is listed first, marked with a star. The others
                        // follow sorted by name, and seen skips duplicates.
                        seen.Add(_primaryLawyerId);
                    }

                    // 2) باقي المحامين المرتبطين بالقضية/العميل (بدون تكرار)
                    foreach (var x in usersList
                                 .Where(x => x.Id > 0 && x.Id != _primaryLawyerId)
                                 .OrderBy(x => x.Name))
                    {
                        if (seen.Add(x.Id))
                            Lawyers.Add(new LawyerOption { Id = x.Id, Name = x.Name });
                    }

                    // أولوية محامي الجلسة:
                    // - إن لم يكن للجلسة محامي محدد مسبقاً: اختر المحامي الأساسي كافتراض افتتاحي
                    // - إن كانت الجلسة قديمة وبدون محامي: نحاول المحامي الأساسي أولاً ثم أول عنصر متاح
                    if (Lawyers.Count == 0)
                    {
                        // An empty list gets a placeholder with id 0, which none of the selection
                        // logic accepts as a lawyer.
                        Lawyers.Add(new LawyerOption { Id = 0, Name = "— غير محدد —" });
                    }

                    // A missing or unlisted current lawyer is replaced by the primary lawyer if
                    // listed, else by the first real entry, else by null.
                    if (SelectedLawyerId is null || SelectedLawyerId.Value <= 0 || !Lawyers.Any(x => x.Id == SelectedLawyerId.Value))
                    {
                        if (_primaryLawyerId > 0 && Lawyers.Any(x => x.Id == _primaryLawyerId))
                            SelectedLawyerId = _primaryLawyerId;
                        else
                            SelectedLawyerId = Lawyers.FirstOrDefault(x => x.Id > 0)?.Id;
                    }

                    var nextHasValidLawyer = NextSelectedLawyerId is > 0 && Lawyers.Any(x => x.Id == NextSelectedLawyerId.Value);

                    // The next lawyer is repaired only when a next session is dated or pending;
                    // otherwise NextSelectedLawyerId is left as it is.
                    if ((NextSessionDate is not null || IsNextSessionDatePending) && !nextHasValidLawyer)
                    {
                        if (SelectedLawyerId is > 0)
                            NextSelectedLawyerId = SelectedLawyerId.Value;
                        else if (_primaryLawyerId > 0 && Lawyers.Any(x => x.Id == _primaryLawyerId))
                            NextSelectedLawyerId = _primaryLawyerId;
                    }
                }

                try
                {
                    // Lawyers is bound to the UI, so it is changed on the dispatcher thread when
                    // called from another thread. With no dispatcher available, or if Invoke
                    // throws, the update runs directly.
                    var dispatcher = Application.Current?.Dispatcher;
                    if (dispatcher != null && !dispatcher.CheckAccess())
                        dispatcher.Invoke(ApplyLawyerOptionsToUi);
                    else
                        ApplyLawyerOptionsToUi();
                }
                catch
                {
                    ApplyLawyerOptionsToUi();
                }
            }
            catch
            {
                // best effort
            }
            finally
            {
                if (shouldDispose) db?.Dispose();
            }
        }

        /// <summary>
        /// يقرأ قائمة UserId للمحامين المشتركين/المساعدين على مستوى "العميل" (Customer)
        /// بشكل مرن: يبحث في AppDbContext عن أي Entity باسم يحتوي CoLawyer/SharedLawyer/Assignment
        /// ويطابق CustomerId.
        /// </summary>
        private async Task<List<int>> LoadCustomerCoLawyerUserIdsAsync(AppDbContext db, int customerId)
        {
            // The HashSet removes duplicate user ids; every exit returns it as a list, empty on
            // failure.
            var result = new HashSet<int>();

            try
            {
                if (db is null || customerId <= 0) return result.ToList();

                // 1) الأفضل والأسرع: DbSet مباشر لو موجود
                try
                {
                    // The typed set is tried first, filtered and de-duplicated in the database.
                    var ids = await db.Set<CustomerCoLawyer>()
                        .AsNoTracking()
                        .Where(x => x.CustomerId == customerId)
                        .Select(x => x.UserId)
                        .Distinct()
                        .ToListAsync();

                    foreach (var id in ids)
                        if (id > 0) result.Add(id);

                    return result.ToList();
                }
                catch
                {
                    // ignore — سنستخدم fallback المرن إذا كان DbSet غير مسجّل
                }

                // 2) fallback مرن: البحث عن أي Entity داخل الموديل أسماؤها قريبة من جداول المحامين المشتركين
                // (مفيد لو تغير الاسم لاحقاً أو لو الكيان غير DbSet لسبب ما)
                var candidates = new[]
                {
                    "CustomerCoLawyer","CustomerCoLawyers",
                    "CustomerLawyer","CustomerLawyerLink","CustomerLawyerLinks",
                    "CustomerSharedLawyer","CustomerSharedLawyers",
                    "CustomerLawyerAssignment","CustomerLawyerAssignments"
                };

                // Same candidate-name search as IsCoLawyerForCustomerAsync: exact matches first,
                // then substring matches.
                var entity = db.Model.GetEntityTypes().FirstOrDefault(x =>
                {
                    try
                    {
                        var clrName = x.ClrType?.Name ?? string.Empty;
                        if (string.IsNullOrWhiteSpace(clrName)) return false;

                        foreach (var c in candidates)
                        {
                            if (string.Equals(clrName, c, StringComparison.OrdinalIgnoreCase))
                                return true;
                        }

                        // fallback: أي كيان أقرب بالاسم
                        return candidates.Any(c => !string.IsNullOrWhiteSpace(c) && clrName.IndexOf(c, StringComparison.OrdinalIgnoreCase) >= 0);
                    }
                    catch
                    {
                        return false;
                    }
                });

                if (entity == null || entity.ClrType == null)
                    return result.ToList();

                var setObj = InvokeDbSetByType(db, entity.ClrType);
                // The fallback enumerates the whole set in memory and filters by reflection, since
                // no typed query is possible here.
                if (setObj is not System.Collections.IEnumerable enumerable)
                    return result.ToList();

                // Rows whose CustomerId can't be read give 0, which never equals the positive
                // customerId checked above.
                foreach (var item in enumerable)
                {
                    if (TryGetIntPropertyValue(item, "CustomerId") != customerId) continue;

                    var uid = TryGetIntPropertyValue(item, "UserId");
                    if (uid > 0) result.Add(uid);
                }

                return result.ToList();
            }
            catch
            {
                return result.ToList();
            }
        }

        /// <summary>
        /// Hijri text for the next date in the same shape as BuildHijriDateText. With no date it
        /// returns a fixed pending message when pending, else null; it also returns null if
        /// conversion fails.
        /// </summary>
        private string? BuildNextSessionHijriText()
        {
            try
            {
                if (!NextSessionDate.HasValue)
                    return IsNextSessionDatePending ? "لم يصدر الموعد بعد" : null;

                var normalized = NextSessionDate.Value.Date;
                var hijriYear = _umAlQuraCalendar.GetYear(normalized);
                var hijriMonth = _umAlQuraCalendar.GetMonth(normalized);
                var hijriDay = _umAlQuraCalendar.GetDayOfMonth(normalized);

                return BuildHijriDateText(hijriYear, hijriMonth, hijriDay);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Lawyer id stored with the next session: the chosen next lawyer, then this session's
        /// lawyer, then the primary lawyer. Without a next date there is no next lawyer.
        /// </summary>
        private int? ResolveNextAttendingLawyerIdForSave()
        {
            try
            {
                if (!NextSessionDate.HasValue)
                    return null;

                if (NextSelectedLawyerId is > 0)
                    return NextSelectedLawyerId.Value;

                if (SelectedLawyerId is > 0)
                    return SelectedLawyerId.Value;

                return _primaryLawyerId > 0 ? _primaryLawyerId : null;
            }
            catch
            {
                return null;
            }
        }

        // ---------- INotifyPropertyChanged ----------
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Assigns the value and raises PropertyChanged under the caller's name only when it
        /// differs by Equals. The property setters use the boolean result to run their follow-up
        /// work only on real changes.
        /// </summary>
        private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
        {
            if (Equals(field, value)) return false;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            return true;
        }

        /// <summary>
        /// Raises a change for a name given explicitly, for computed properties that have no
        /// backing field; exceptions from handlers are swallowed.
        /// </summary>
        private void OnPropertyChanged(string name)
        {
            try
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }
            catch { }
        }

        // ---------- Supporting classes ----------
        public sealed class OptionItem<T>
        {
            /// <summary>
            /// A value and its display label for combo boxes; plain properties suffice because this
            /// class never changes an item after creating it.
            /// </summary>
            public T Value { get; set; } = default!;
            public string Display { get; set; } = string.Empty;
        }

        public sealed class LawyerOption
        {
            /// <summary>
            /// Lawyer entry for the dropdown; Id 0 marks the placeholder used when no lawyers are
            /// found.
            /// </summary>
            public int Id { get; set; }
            public string Name { get; set; } = string.Empty;
        }

        /// <summary>
        /// List row for one stored attachment. Only FileName notifies, because renaming is the one
        /// change made to an existing row that the list shows.
        /// </summary>
        public sealed class AttachmentItem : INotifyPropertyChanged
        {
            public int? AttachmentId { get; set; }
            private string? _fileName;
            public string? FileName
            {
                get => _fileName;
                set
                {
                    if (Equals(_fileName, value)) return;
                    _fileName = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FileName)));
                }
            }
            public string? ContentType { get; set; }
            public long SizeBytes { get; set; }
            public string? SizeDisplay { get; set; }
            public DateTime CreatedAt { get; set; }
            /// <summary>
            /// Temp copy written by OpenAttachmentAsync; null until the attachment is opened.
            /// </summary>
            public string? FullPath { get; set; }
            public event PropertyChangedEventHandler? PropertyChanged;
        }
    }
}
