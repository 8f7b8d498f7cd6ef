/*
 * An in-app notification to a user about an internal task: its kind (an
 * InternalTaskNotificationKind key), message text, and read time.
 */
namespace IxreNor.Entities;

public class InternalTaskNotification
{
    /// <summary>Primary key.</summary>
    public int Id { get; set; }

    /// <summary>The task the notification is about.</summary>
    public int InternalTaskId { get; set; }

    /// <summary>The task the notification is about.</summary>
    public InternalTask? InternalTask { get; set; }

    /// <summary>The notified user.</summary>
    public int UserId { get; set; }

    /// <summary>The notified user.</summary>
    public User? User { get; set; }

    /// <summary>Notification kind, e.g. Assigned, Updated, Reply, Archived (max 32).</summary>
    public string Kind { get; set; } = string.Empty;

    /// <summary>Notification text (max 500).</summary>
    public string Message { get; set; } = string.Empty;

    /// <summary>UTC creation time (store default is the current time).</summary>
    public DateTime CreatedAt { get; set; }

    /// <summary>UTC time the user read it; null while unread.</summary>
    public DateTime? ReadAt { get; set; }
}
