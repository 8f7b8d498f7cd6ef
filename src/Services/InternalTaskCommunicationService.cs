/*
 * Declares the records and classes that carry task board data between the task service and the
 * screens: user and team choices, attachment uploads and downloads, message items, list rows and
 * full task details. Dates stay as DateTime and become local-time text only through the shared
 * formatter, so every view shows one format. The update request inherits the create request and
 * adds only a status.
 */
using Microsoft.Data.SqlClient;

namespace IxreNor.Services;

public sealed record InternalTaskUserOption(int Id, string DisplayName, string Email);

public sealed record InternalTaskTeamOption(int Id, string Name);

public sealed record InternalTaskAttachmentUpload(string FileName, string ContentType, byte[] Bytes);

public sealed record InternalTaskAttachmentItem(int Id, string FileName, long FileSize);

public sealed record InternalTaskMessageItem(
    int Id,
    string SenderName,
    string Body,
    string ScopeAr,
    DateTime CreatedAt,
    IReadOnlyList<InternalTaskAttachmentItem> Attachments)
{
    /// <summary>
    /// Computed from CreatedAt on every read rather than stored, so it always follows the current
    /// value and the machine's time zone.
    /// </summary>
    public string CreatedAtText => InternalTaskDateFormatter.FormatDateTime(CreatedAt);
}

public sealed record InternalTaskAttachmentDownload(string FileName, string ContentType, byte[] Bytes);

internal sealed record TaskRecipientUser(int Id, string FullName, string Username, string Email);

public class InternalTaskListItem
{
    public int Id { get; init; }
    public string Title { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string Priority { get; init; } = string.Empty;
    public string PriorityAr { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    public string StatusAr { get; init; } = string.Empty;
    public string CreatedByName { get; init; } = string.Empty;
    public DateTime CreatedAt { get; init; }
    public DateTime? DueAt { get; init; }
    public string RecipientsText { get; init; } = string.Empty;
    public bool IsUnread { get; init; }
    public bool IsMine { get; init; }
    public bool CanComplete { get; init; }

    public string CreatedAtText => InternalTaskDateFormatter.FormatDateTime(CreatedAt);
    /// <summary>
    /// A missing due date shows as a dash, and a present one shows the date alone, without the
    /// time.
    /// </summary>
    public string DueAtText => DueAt.HasValue ? InternalTaskDateFormatter.FormatDate(DueAt.Value) : "-";
}

internal static class InternalTaskDateFormatter
{
    /// <summary>
    /// ToLocalTime leaves a value of Local kind unchanged and treats Unspecified as UTC, while the
    /// invariant culture keeps the digits and slash separators fixed whatever culture the interface
    /// runs under.
    /// </summary>
    public static string FormatDate(DateTime value)
        => value.ToLocalTime().ToString("yyyy/MM/dd", System.Globalization.CultureInfo.InvariantCulture);

    public static string FormatDateTime(DateTime value)
        => value.ToLocalTime().ToString("yyyy/MM/dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);
}

public sealed class InternalTaskDetails : InternalTaskListItem
{
    public int CreatedByUserId { get; init; }
    public bool CanEdit { get; init; }
    public bool HasAnyRead { get; init; }
    /// <summary>
    /// Both lists default to empty arrays, so a details object built without them can be enumerated
    /// without a null check.
    /// </summary>
    public IReadOnlyList<int> RecipientUserIds { get; init; } = Array.Empty<int>();
    public IReadOnlyList<InternalTaskMessageItem> Messages { get; init; } = Array.Empty<InternalTaskMessageItem>();
}

public class CreateInternalTaskRequest
{
    public string Title { get; init; } = string.Empty;
    public string? Description { get; init; }
    public string Priority { get; init; } = "Normal";
    public DateTime? DueAt { get; init; }
    public IReadOnlyCollection<int> RecipientUserIds { get; init; } = Array.Empty<int>();
}

public sealed class UpdateInternalTaskRequest : CreateInternalTaskRequest
{
    /// <summary>
    /// Defaults to Open when a caller leaves status unset, just as Priority defaults to Normal.
    /// </summary>
    public string Status { get; init; } = "Open";
}
