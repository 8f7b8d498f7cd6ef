/*
 * A reply in an internal task's conversation: sender, body, visibility scope (an
 * InternalTaskReplyScope key) and attached files.
 */
namespace IxreNor.Entities;

public class InternalTaskMessage
{
    /// <summary>Primary key.</summary>
    public int Id { get; set; }

    /// <summary>The task the message belongs to.</summary>
    public int InternalTaskId { get; set; }

    /// <summary>The task the message belongs to.</summary>
    public InternalTask? InternalTask { get; set; }

    /// <summary>The user who sent the message.</summary>
    public int SenderUserId { get; set; }

    /// <summary>The sender.</summary>
    public User? SenderUser { get; set; }

    /// <summary>Message text.</summary>
    public string Body { get; set; } = string.Empty;

    /// <summary>Visibility scope key, one of InternalTaskReplyScope (max 32, default "CreatorOnly").</summary>
    public string Scope { get; set; } = "CreatorOnly";

    /// <summary>UTC send time (store default is the current time).</summary>
    public DateTime CreatedAt { get; set; }

    /// <summary>Files attached to the message.</summary>
    public ICollection<InternalTaskMessageAttachment> Attachments { get; set; } = new List<InternalTaskMessageAttachment>();
}
