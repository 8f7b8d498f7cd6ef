/*
 * The fixed status keys stored in InternalTask.Status and InternalTaskRecipient.Status, and their
 * Arabic labels.
 */
namespace IxreNor.Entities;

public static class InternalTaskStatus
{
    /// <summary>Newly assigned (the column default).</summary>
    public const string Open = "Open";

    /// <summary>Being worked on; set when the creator replies.</summary>
    public const string InProgress = "InProgress";

    /// <summary>Waiting for the creator; set when a recipient replies.</summary>
    public const string WaitingReply = "WaitingReply";

    /// <summary>Completed.</summary>
    public const string Completed = "Completed";

    /// <summary>Cancelled.</summary>
    public const string Cancelled = "Cancelled";

    /// <summary>Arabic label of a status key; an unknown key is returned as given, blank as "-".</summary>
    public static string ToArabic(string? status) => status switch
    {
        Open => "مفتوحة",
        InProgress => "قيد التنفيذ",
        WaitingReply => "بانتظار الرد",
        Completed => "مكتملة",
        Cancelled => "ملغاة",
        _ => string.IsNullOrWhiteSpace(status) ? "-" : status
    };
}
