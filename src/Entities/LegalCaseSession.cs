/*
 * A hearing session of a legal case: the litigation level and case details captured at the time,
 * date and time, attendance, outcome and the planned next session, plus static helpers that
 * normalise a session's litigation level and build its Arabic display texts. Also holds the
 * attendance modes of a case session and fixed string keys that label kinds of internal task
 * notification.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace IxreNor.Entities;

public class LegalCaseSession
{
    /// <summary>Primary key.</summary>
    public int Id { get; set; }

    /// <summary>The case the session belongs to (deleted with it).</summary>
    public int LegalCaseId { get; set; }

    /// <summary>The case the session belongs to.</summary>
    public LegalCase? LegalCase { get; set; }

    /// <summary>Session number within its case and level (max 64).</summary>
    public string? SessionNumber { get; set; }

    /// <summary>Litigation level the session was held at (store default FirstInstance).</summary>
    public LitigationLevel LitigationLevelSnapshot { get; set; } = LitigationLevel.FirstInstance;

    /// <summary>Case number captured for the session's level (max 64).</summary>
    public string? CaseNumberSnapshot { get; set; }

    /// <summary>Case subject captured when the session was recorded (max 2000).</summary>
    public string? CaseSubjectSnapshot { get; set; }

    /// <summary>Session date (date only).</summary>
    public DateTime? SessionDate { get; set; }

    /// <summary>Hijri display text of the session date (max 64).</summary>
    public string? SessionDateHijri { get; set; }

    /// <summary>Session time as text (max 16).</summary>
    public string? SessionTimeText { get; set; }

    /// <summary>Kind of hearing.</summary>
    public LegalCaseSessionType SessionType { get; set; }

    /// <summary>Whether the session is scheduled, held, postponed or cancelled.</summary>
    public LegalCaseSessionStatus SessionStatus { get; set; }

    /// <summary>In person or remote (required).</summary>
    public LegalCaseSessionAttendanceMode AttendanceMode { get; set; }

    /// <summary>The lawyer who attends the session.</summary>
    public int? AttendingLawyerUserId { get; set; }

    /// <summary>The lawyer who attends the session.</summary>
    public User? AttendingLawyerUser { get; set; }

    /// <summary>Case status chosen when the session was recorded, if any.</summary>
    public LegalCaseStatus? CaseStatusAfterSession { get; set; }

    /// <summary>What happened at the session (max 4000).</summary>
    public string? Summary { get; set; }

    /// <summary>Notes (max 4000).</summary>
    public string? Notes { get; set; }

    /// <summary>Date of the next session (date only).</summary>
    public DateTime? NextSessionDate { get; set; }

    /// <summary>Whether the next session date is still awaited (store default false).</summary>
    public bool IsNextSessionDatePending { get; set; }

    /// <summary>Hijri display text of the next session date (max 64).</summary>
    public string? NextSessionDateHijri { get; set; }

    /// <summary>Next session time as text (max 16).</summary>
    public string? NextSessionTimeText { get; set; }

    /// <summary>Attendance mode planned for the next session.</summary>
    public LegalCaseSessionAttendanceMode? NextAttendanceMode { get; set; }

    /// <summary>The lawyer planned to attend the next session.</summary>
    public int? NextAttendingLawyerUserId { get; set; }

    /// <summary>The lawyer planned to attend the next session.</summary>
    public User? NextAttendingLawyerUser { get; set; }

    /// <summary>What the court asked for by the next session (max 4000).</summary>
    public string? NextSessionRequests { get; set; }

    /// <summary>UTC creation time (store default is the current time).</summary>
    public DateTime CreatedAt { get; set; }

    /// <summary>The user who recorded the session.</summary>
    public int? CreatedByUserId { get; set; }

    /// <summary>The user who recorded the session.</summary>
    public User? CreatedByUser { get; set; }

    /// <summary>Files attached to the session (deleted with it).</summary>
    public ICollection<LegalCaseSessionAttachment> Attachments { get; set; } = new List<LegalCaseSessionAttachment>();

    /// <summary>
    /// Maps a level to one a session can carry: Appeal and Supreme stay, anything else (Unknown or
    /// an undefined number) becomes FirstInstance.
    /// </summary>
    public static LitigationLevel NormalizeSessionLitigationLevel(LitigationLevel level) => level switch
    {
        LitigationLevel.Appeal => LitigationLevel.Appeal,
        LitigationLevel.Supreme => LitigationLevel.Supreme,
        _ => LitigationLevel.FirstInstance,
    };

    /// <summary>Arabic name of a session's litigation level, after normalising it.</summary>
    public static string GetLitigationLevelDisplay(LitigationLevel level) => NormalizeSessionLitigationLevel(level) switch
    {
        LitigationLevel.Appeal => "استئناف",
        LitigationLevel.Supreme => "عليا / نقض",
        _ => "ابتدائي",
    };

    /// <summary>
    /// Arabic title made of the level and the session number, e.g. "استئناف - الجلسة 2"; without
    /// a number it reads "استئناف - جلسة".
    /// </summary>
    public static string BuildSessionStageTitleDisplay(LitigationLevel level, string? sessionNumber)
    {
        var levelDisplay = GetLitigationLevelDisplay(level);
        var number = sessionNumber?.Trim();

        return string.IsNullOrWhiteSpace(number)
            ? $"{levelDisplay} - جلسة"
            : $"{levelDisplay} - الجلسة {number}";
    }
}

public enum LegalCaseSessionAttendanceMode
{
    InPerson = 1,
    Remote = 2,
}

public static class InternalTaskNotificationKind
{
    public const string Assigned = "Assigned";
    public const string Updated = "Updated";
    public const string Reply = "Reply";
    public const string Archived = "Archived";
}
