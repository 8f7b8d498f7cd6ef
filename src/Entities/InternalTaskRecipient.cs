/*
 * One recipient of an internal task: the user's own status, read and completion times, and the
 * outcome of the assignment e-mail. A task has at most one row per user.
 */
namespace IxreNor.Entities;

public class InternalTaskRecipient
{
    /// <summary>Primary key.</summary>
    public int Id { get; set; }

    /// <summary>The task.</summary>
    public int InternalTaskId { get; set; }

    /// <summary>The task.</summary>
    public InternalTask? InternalTask { get; set; }

    /// <summary>The recipient user.</summary>
    public int RecipientUserId { get; set; }

    /// <summary>The recipient user.</summary>
    public User? RecipientUser { get; set; }

    /// <summary>This recipient's status key, one of InternalTaskStatus (max 32, default "Open").</summary>
    public string Status { get; set; } = "Open";

    /// <summary>UTC assignment time (store default is the current time).</summary>
    public DateTime AssignedAt { get; set; }

    /// <summary>UTC time the recipient read the task; null while unread.</summary>
    public DateTime? ReadAt { get; set; }

    /// <summary>UTC time the recipient completed the task.</summary>
    public DateTime? CompletedAt { get; set; }

    /// <summary>UTC time the notification e-mail was sent.</summary>
    public DateTime? NotificationEmailSentAt { get; set; }

    /// <summary>Error of the last failed notification e-mail (max 1000).</summary>
    public string? NotificationEmailError { get; set; }
}
