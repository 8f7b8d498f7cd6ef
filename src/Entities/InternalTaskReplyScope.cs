/*
 * The fixed visibility scopes stored in InternalTaskMessage.Scope, and their Arabic labels.
 */
namespace IxreNor.Entities;

public static class InternalTaskReplyScope
{
    /// <summary>Visible to the task creator only (the column default).</summary>
    public const string CreatorOnly = "CreatorOnly";

    /// <summary>Visible to the creator and every recipient.</summary>
    public const string AllParticipants = "AllParticipants";

    /// <summary>Arabic label of a scope key; anything unknown is shown as creator-only, the stored default.</summary>
    public static string ToArabic(string? scope) => scope switch
    {
        AllParticipants => "لجميع المشاركين",
        _ => "لمنشئ المهمة فقط"
    };
}
