/*
 * Holds the attendance modes of a case session and fixed string keys that label kinds of internal
 * task notification.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace IxreNor.Entities;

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
