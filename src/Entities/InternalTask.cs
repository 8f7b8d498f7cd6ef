/*
 * An internal task sent by one user to one or more recipients: title, description, priority,
 * status, due date, archive flag, completion stamp, and its recipients, messages and in-app
 * notifications. Priority and Status hold the string constants of InternalTaskPriority and
 * InternalTaskStatus.
 */
namespace IxreNor.Entities;

public class InternalTask
{
    /// <summary>Primary key.</summary>
    public int Id { get; set; }

    /// <summary>Task title (max 220).</summary>
    public string Title { get; set; } = string.Empty;

    /// <summary>Optional task description.</summary>
    public string? Description { get; set; }

    /// <summary>Priority key, one of InternalTaskPriority (max 32, default "Normal").</summary>
    public string Priority { get; set; } = "Normal";

    /// <summary>Status key, one of InternalTaskStatus (max 32, default "Open").</summary>
    public string Status { get; set; } = "Open";

    /// <summary>Optional UTC due time.</summary>
    public DateTime? DueAt { get; set; }

    /// <summary>Whether the task is archived (hidden from lists).</summary>
    public bool IsArchived { get; set; }

    /// <summary>UTC creation time (store default is the current time).</summary>
    public DateTime CreatedAt { get; set; }

    /// <summary>UTC time of the last edit, if any.</summary>
    public DateTime? UpdatedAt { get; set; }

    /// <summary>UTC time the whole task was completed, if it was.</summary>
    public DateTime? CompletedAt { get; set; }

    /// <summary>The user who created the task.</summary>
    public int CreatedByUserId { get; set; }

    /// <summary>The creator.</summary>
    public User? CreatedByUser { get; set; }

    /// <summary>The user whose completion completed the task, if any.</summary>
    public int? CompletedByUserId { get; set; }

    /// <summary>The completing user.</summary>
    public User? CompletedByUser { get; set; }

    /// <summary>Recipient rows of the task.</summary>
    public ICollection<InternalTaskRecipient> Recipients { get; set; } = new List<InternalTaskRecipient>();

    /// <summary>Conversation messages on the task.</summary>
    public ICollection<InternalTaskMessage> Messages { get; set; } = new List<InternalTaskMessage>();

    /// <summary>In-app notifications about the task.</summary>
    public ICollection<InternalTaskNotification> Notifications { get; set; } = new List<InternalTaskNotification>();
}
