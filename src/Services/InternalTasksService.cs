/*
 * Runs the internal task workflow against the database. It fills the user and team pickers,
 * creates, edits and archives tasks, lists inbox and sent tasks, shows details with replies and
 * attachments, and tracks read and completed states. Each public method opens its own short-lived
 * context from AppDbContextFactory, so no tracked entities are shared between calls; the mail
 * sender field is the only shared state. Writes follow one order: validate input, load the task
 * and check ownership or access, change rows and stage in-app notification rows, save, and only
 * then send e-mail. E-mail failures are swallowed, or recorded on the recipient row. Repeat
 * submissions are caught twice: by a 45-second lookup before insert, and by a per-minute key when
 * listing.
 */
using Microsoft.EntityFrameworkCore;
using IxreNor.Entities;
using IxreNor.Infrastructure;
using IxreNor.Infrastructure.Auth;

namespace IxreNor.Services;

/// <summary>
/// Holds no state apart from the mail sender; every method creates and disposes its own DbContext,
/// so entities loaded in one call are never tracked in another.
/// </summary>
public sealed class InternalTasksService
{
    /// <summary>
    /// One mail sender per service instance; it is only used after the database saves, so a mail
    /// failure never undoes task data.
    /// </summary>
    private readonly SmtpTaskNotificationService _mail = new();
    /// <summary>
    /// Limit per attachment: 10 × 1024 × 1024 = 10,485,760 bytes. ValidateAttachments rejects the
    /// whole reply if any single file is larger.
    /// </summary>
    private const int MaxAttachmentBytes = 10 * 1024 * 1024;

    /// <summary>
    /// Lists active non-system users for the recipient picker, sorted by full name and then
    /// username; the shown name falls back to Username when FullName is the empty string.
    /// </summary>
    public async Task<IReadOnlyList<InternalTaskUserOption>> GetAssignableUsersAsync()
    {
        await using var db = AppDbContextFactory.CreateDbContext();
        var rows = await db.Users.AsNoTracking()
            .Where(u => u.IsActive && !u.IsSystem)
            .OrderBy(u => u.FullName)
            .ThenBy(u => u.Username)
            .Select(u => new InternalTaskUserOption(u.Id, u.FullName != "" ? u.FullName : u.Username, u.Email))
            .ToListAsync();
        return rows;
    }

    /// <summary>
    /// Only active teams are returned, ordered by name and projected straight into picker options
    /// with no tracking.
    /// </summary>
    public async Task<IReadOnlyList<InternalTaskTeamOption>> GetTeamsAsync()
    {
        await using var db = AppDbContextFactory.CreateDbContext();
        var rows = await db.Teams.AsNoTracking()
            .Where(t => t.IsActive)
            .OrderBy(t => t.Name)
            .Select(t => new InternalTaskTeamOption(t.Id, t.Name))
            .ToListAsync();
        return rows;
    }

    /// <summary>
    /// Turns a team into recipient ids. The membership row, the user and the user's non-system flag
    /// must all pass, and Distinct guards against a user listed twice. An unknown teamId yields an
    /// empty list, not an error.
    /// </summary>
    public async Task<IReadOnlyList<int>> GetTeamUserIdsAsync(int teamId)
    {
        await using var db = AppDbContextFactory.CreateDbContext();
        var ids = await db.TeamMembers.AsNoTracking()
            .Where(t => t.TeamId == teamId && t.IsActive && t.User != null && t.User.IsActive && !t.User.IsSystem)
            .Select(t => t.UserId)
            .Distinct()
            .ToListAsync();
        return ids;
    }

    /// <summary>
    /// Returns every active non-system user id, in no defined order; ids passed on to CreateAsync
    /// are still filtered again by LoadValidRecipientsAsync.
    /// </summary>
    public async Task<IReadOnlyList<int>> GetAllActiveUserIdsAsync()
    {
        await using var db = AppDbContextFactory.CreateDbContext();
        var ids = await db.Users.AsNoTracking()
            .Where(u => u.IsActive && !u.IsSystem)
            .Select(u => u.Id)
            .ToListAsync();
        return ids;
    }

    /// <summary>
    /// Creates a task and returns its id. The steps run in this order: check sender, title and
    /// priority; resolve recipients; look for a matching task from the last 45 seconds and return
    /// its id instead of inserting; insert the task and recipient rows; save to get task.Id; stage
    /// one Assigned notification per recipient; save again; then send e-mails and record each
    /// result.
    /// </summary>
    public async Task<int> CreateAsync(CreateInternalTaskRequest request, AuthContext sender)
    {
        EnsureSender(sender);
        var title = CleanRequired(request.Title, "عنوان المهمة مطلوب.");
        var description = CleanOptional(request.Description);
        // An unknown or null priority becomes Normal instead of failing.
        var priority = NormalizePriority(request.Priority);
        var dueAt = request.DueAt;
        // Ids that are non-positive, repeated, unknown, inactive or system are dropped without
        // error. For example, a request of {0, 5, 5, 99} with user 99 inactive resolves to user 5
        // alone.
        var validRecipients = await LoadValidRecipientsAsync(request.RecipientUserIds);
        if (validRecipients.Count == 0)
            throw new InvalidOperationException("اختر مستخدمًا واحدًا على الأقل لاستلام المهمة.");

        await using var db = AppDbContextFactory.CreateDbContext();
        // One timestamp is used for CreatedAt, AssignedAt and the notification times, so all rows
        // from this submission match exactly.
        var now = DateTime.UtcNow;

        // Compares against tasks created at or after now minus 45 seconds. For example, a second
        // click at 10:00:30 matches a task created at 10:00:00 with the same title, description,
        // priority, due date and recipient set; the first task's id is returned, and no rows or
        // mails are added.
        var duplicateTaskId = await FindRecentDuplicateTaskIdAsync(
            db,
            sender.UserId,
            title,
            description,
            priority,
            dueAt,
            validRecipients.Select(u => u.Id).ToList(),
            now.AddSeconds(-45));

        if (duplicateTaskId.HasValue)
            return duplicateTaskId.Value;

        var task = new InternalTask
        {
            Title = title,
            Description = description,
            Priority = priority,
            Status = InternalTaskStatus.Open,
            DueAt = dueAt,
            CreatedAt = now,
            CreatedByUserId = sender.UserId,
            Recipients = validRecipients.Select(u => new InternalTaskRecipient
            {
                RecipientUserId = u.Id,
                Status = InternalTaskStatus.Open,
                AssignedAt = now
            }).ToList()
        };

        db.InternalTasks.Add(task);
        // This first save is needed because the notification rows carry task.Id, which is only
        // filled in after the insert.
        await db.SaveChangesAsync();

        foreach (var user in validRecipients)
        {
            AddNotification(db, task.Id, user.Id, "Assigned", $"تم إسناد مهمة جديدة: {task.Title}", now);
        }
        // Notifications are committed before any e-mail is tried, so the in-app notice exists even
        // when SMTP is down.
        await db.SaveChangesAsync();

        // Mail goes out one recipient at a time after all saves. Each outcome is written, in a
        // separate context, to that recipient's NotificationEmailSentAt or NotificationEmailError.
        await NotifyTaskRecipientsAsync(task.Id, validRecipients, user => _mail.SendTaskAssignedAsync(
            user.Email,
            DisplayName(user.FullName, user.Username),
            task.Title,
            InternalTaskPriority.ToArabic(task.Priority),
            task.DueAt,
            SenderName(sender)));

        return task.Id;
    }

    /// <summary>
    /// Replaces a task's fields and its recipient set. Only the creator may call it, and missing or
    /// archived tasks are rejected. Removed recipients lose their row and get their unread notices
    /// marked read. Kept recipients are reset to unread and reopened if they had completed, and new
    /// ones are added. Every current recipient gets an Updated notice and an e-mail, even when
    /// their own assignment did not change.
    /// </summary>
    public async Task UpdateAsync(int taskId, UpdateInternalTaskRequest request, AuthContext editor)
    {
        EnsureSender(editor);
        var title = CleanRequired(request.Title, "عنوان المهمة مطلوب.");
        // Recipients are resolved in a separate context before this one opens, so an empty result
        // fails before any task is loaded.
        var validRecipients = await LoadValidRecipientsAsync(request.RecipientUserIds);
        if (validRecipients.Count == 0)
            throw new InvalidOperationException("اختر مستخدمًا واحدًا على الأقل لاستلام المهمة.");

        await using var db = AppDbContextFactory.CreateDbContext();
        // Recipients are loaded and tracked because the set is compared and edited in place below.
        var task = await db.InternalTasks
            .Include(t => t.Recipients)
            .FirstOrDefaultAsync(t => t.Id == taskId && !t.IsArchived);
        if (task == null)
            throw new InvalidOperationException("المهمة غير موجودة.");
        if (task.CreatedByUserId != editor.UserId)
            throw new InvalidOperationException("تعديل المهمة متاح فقط لمنشئ المهمة.");

        var now = DateTime.UtcNow;
        task.Title = title;
        task.Description = CleanOptional(request.Description);
        task.Priority = NormalizePriority(request.Priority);
        // The task status comes from the request, and any unknown value maps to Open;
        // per-recipient statuses are adjusted separately below.
        task.Status = NormalizeStatus(request.Status);
        task.DueAt = request.DueAt;
        task.UpdatedAt = now;

        // The wanted set as ids. Example: current recipients {3,4} and requested {4,7} give stale
        // {3}, kept {4} and new {7}.
        var targetIds = validRecipients.Select(u => u.Id).ToHashSet();
        var staleRecipients = task.Recipients.Where(r => !targetIds.Contains(r.RecipientUserId)).ToList();
        var removedUserIds = staleRecipients.Select(r => r.RecipientUserId).ToList();

        foreach (var row in staleRecipients)
        {
            // The removal is only staged here; it is applied by the single save at the end,
            // together with the other changes.
            db.InternalTaskRecipients.Remove(row);
        }

        // Notices of removed users are not deleted but marked read. The task then stops counting
        // as unread for them, and it leaves their inbox, which only shows tasks through a
        // recipient row or an unread notice.
        if (removedUserIds.Count > 0)
        {
            var staleNotifications = await db.InternalTaskNotifications
                .Where(n => n.InternalTaskId == task.Id && removedUserIds.Contains(n.UserId) && n.ReadAt == null)
                .ToListAsync();
            foreach (var n in staleNotifications)
                n.ReadAt = now;
        }

        foreach (var user in validRecipients)
        {
            // An existing row is reused, so its AssignedAt and row id survive the edit.
            var existing = task.Recipients.FirstOrDefault(r => r.RecipientUserId == user.Id);
            if (existing == null)
            {
                task.Recipients.Add(new InternalTaskRecipient
                {
                    RecipientUserId = user.Id,
                    Status = InternalTaskStatus.Open,
                    AssignedAt = now
                });
            }
            else
            {
                existing.ReadAt = null; // يعود غير مقروء بعد التعديل
                // A completed recipient is reopened so the edited task counts as open work again;
                // CompletedAt is left unchanged.
                if (existing.Status == InternalTaskStatus.Completed)
                    existing.Status = InternalTaskStatus.Open;
            }
            AddNotification(db, task.Id, user.Id, "Updated", $"تم تعديل المهمة: {task.Title}", now);
        }

        // One save commits the field edits, removals, additions and notifications together.
        await db.SaveChangesAsync();

        // Every kept or new recipient is mailed; removed recipients get no mail.
        await NotifyTaskRecipientsAsync(task.Id, validRecipients, user => _mail.SendTaskUpdatedAsync(
            user.Email,
            DisplayName(user.FullName, user.Username),
            task.Title,
            SenderName(editor)));
    }

    /// <summary>أرشفة المهمة (إخفاء من القائمة). لمنشئ المهمة فقط.</summary>
    public async Task ArchiveAsync(int taskId, AuthContext editor)
    {
        EnsureSender(editor);
        await using var db = AppDbContextFactory.CreateDbContext();
        var task = await db.InternalTasks.Include(t => t.Recipients)
            .FirstOrDefaultAsync(t => t.Id == taskId && !t.IsArchived);
        // A missing or already archived task returns quietly, so archiving twice does nothing.
        // Only an existing task owned by another creator throws.
        if (task == null) return;
        if (task.CreatedByUserId != editor.UserId)
            throw new InvalidOperationException("أرشفة المهمة متاحة فقط لمنشئ المهمة.");

        var now = DateTime.UtcNow;
        // Archiving only sets a flag and keeps every row. The lists, details, edits, replies and
        // unread counts in this service skip archived tasks.
        task.IsArchived = true;
        task.UpdatedAt = now;
        foreach (var row in task.Recipients)
        {
            // Each recipient gets an in-app Archived notice, but no e-mail is sent.
            AddNotification(db, task.Id, row.RecipientUserId, "Archived", $"تم أرشفة المهمة: {task.Title}", now);
        }
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Builds a user's inbox: non-archived tasks where the user is a recipient or holds an unread
    /// notice. Unread tasks come first, then by due date with undated tasks last, then newest
    /// first. Visual duplicates are collapsed before mapping, and each item's IsUnread is worked
    /// out in memory from the loaded rows.
    /// </summary>
    public async Task<IReadOnlyList<InternalTaskListItem>> GetInboxAsync(int userId, bool unreadOnly = false)
    {
        await using var db = AppDbContextFactory.CreateDbContext();

        // يُعرض للمستلم كل مهمة مُسندة إليه (مقروءة أو غير مقروءة)؛ يوفر «غير المقروئة فقط» التصفية.
        var unreadTaskIds =
            db.InternalTaskRecipients.AsNoTracking()
                .Where(r => r.RecipientUserId == userId && r.ReadAt == null)
                .Select(r => r.InternalTaskId)
                .Union(
            db.InternalTaskNotifications.AsNoTracking()
                .Where(n => n.UserId == userId && n.ReadAt == null)
                .Select(n => n.InternalTaskId));

        // A task is visible through a recipient row or through any unread notice. So a creator who
        // received a Reply or completion notice sees their own task in the inbox until they read
        // it.
        var visibleTaskIds =
            db.InternalTaskRecipients.AsNoTracking()
                .Where(r => r.RecipientUserId == userId)
                .Select(r => r.InternalTaskId)
                .Union(
            db.InternalTaskNotifications.AsNoTracking()
                .Where(n => n.UserId == userId && n.ReadAt == null)
                .Select(n => n.InternalTaskId));

        // Both id sets stay IQueryable, so Contains becomes a subquery in one SQL statement
        // instead of loading the ids first.
        var query = db.InternalTasks.AsNoTracking()
            .Include(t => t.CreatedByUser)
            .Include(t => t.Recipients).ThenInclude(r => r.RecipientUser)
            .Include(t => t.Notifications)
            .Where(t => !t.IsArchived && visibleTaskIds.Contains(t.Id));

        // The unread filter uses the same two sources as the sort and the IsUnread flag, so all
        // three agree.
        if (unreadOnly)
            query = query.Where(t => unreadTaskIds.Contains(t.Id));

        // A null DueAt sorts as DateTime.MaxValue, so tasks without a deadline come after dated
        // ones.
        var tasks = await query.OrderByDescending(t => t.Recipients.Any(r => r.RecipientUserId == userId && r.ReadAt == null)
                                   || t.Notifications.Any(n => n.UserId == userId && n.ReadAt == null))
            .ThenBy(t => t.DueAt ?? DateTime.MaxValue)
            .ThenByDescending(t => t.CreatedAt)
            .ToListAsync();

        // Collapsing runs after sorting, so among duplicates the copy that comes first in this
        // order, unread first, is the one kept.
        return CollapseAccidentalDuplicates(tasks)
            .Select(t =>
        {
            var unread = t.Recipients.Any(r => r.RecipientUserId == userId && !r.ReadAt.HasValue)
                       || t.Notifications.Any(n => n.UserId == userId && !n.ReadAt.HasValue);
            // IsMine is passed as true, and ToListItem ORs it with the creator check, so every
            // inbox item reports IsMine.
            return ToListItem(t, userId, unread, true);
        }).ToList();
    }

    /// <summary>
    /// Lists the non-archived tasks the user created, most recently updated (or created) first.
    /// Notifications are not loaded, and every item is reported as read.
    /// </summary>
    public async Task<IReadOnlyList<InternalTaskListItem>> GetSentAsync(int userId)
    {
        await using var db = AppDbContextFactory.CreateDbContext();
        var tasks = await db.InternalTasks.AsNoTracking()
            .Include(t => t.CreatedByUser)
            .Include(t => t.Recipients).ThenInclude(r => r.RecipientUser)
            .Where(t => t.CreatedByUserId == userId && !t.IsArchived)
            .OrderByDescending(t => t.UpdatedAt ?? t.CreatedAt)
            .ToListAsync();

        // ToListItem still looks for the user's own recipient row, so a creator who assigned the
        // task to themselves sees their personal status.
        return CollapseAccidentalDuplicates(tasks).Select(t => ToListItem(t, userId, isUnread: false, isMine: false)).ToList();
    }

    /// <summary>
    /// Loads one task with its recipients, notices, and messages with senders and attachments, then
    /// checks access. It marks the task read for the caller in a second context and then maps the
    /// snapshot, which was loaded before that read mark.
    /// </summary>
    public async Task<InternalTaskDetails> GetDetailsAsync(int taskId, int userId)
    {
        await using var db = AppDbContextFactory.CreateDbContext();
        var task = await db.InternalTasks.AsNoTracking()
            .Include(t => t.CreatedByUser)
            .Include(t => t.Recipients).ThenInclude(r => r.RecipientUser)
            .Include(t => t.Notifications)
            .Include(t => t.Messages).ThenInclude(m => m.SenderUser)
            .Include(t => t.Messages).ThenInclude(m => m.Attachments)
            .FirstOrDefaultAsync(t => t.Id == taskId && !t.IsArchived);

        if (task == null)
            throw new InvalidOperationException("المهمة غير موجودة.");
        // Access is granted to the creator, any recipient, or any user holding a notification row
        // for this task.
        if (!CanAccess(task, userId))
            throw new InvalidOperationException("لا تملك صلاحية عرض هذه المهمة.");

        // Opening the details clears both the caller's recipient row and all of their unread
        // notices for this task.
        await MarkReadAsync(taskId, userId);

        var item = ToListItem(task, userId, false, isMine: task.CreatedByUserId != userId);
        // IsUnread is forced to false because the task was just marked read. HasAnyRead counts the
        // caller as a reader, since the snapshot predates that mark. Messages are filtered by
        // CanSeeMessage and sorted oldest first, and their attachments are sorted by file name and
        // returned without their bytes.
        return new InternalTaskDetails
        {
            Id = item.Id,
            Title = item.Title,
            Description = item.Description,
            Priority = item.Priority,
            PriorityAr = item.PriorityAr,
            Status = item.Status,
            StatusAr = item.StatusAr,
            CreatedByName = item.CreatedByName,
            RecipientsText = item.RecipientsText,
            CreatedAt = item.CreatedAt,
            DueAt = item.DueAt,
            IsUnread = false,
            IsMine = item.IsMine,
            CreatedByUserId = task.CreatedByUserId,
            RecipientUserIds = task.Recipients.Select(r => r.RecipientUserId).ToList(),
            CanEdit = task.CreatedByUserId == userId,
            HasAnyRead = task.Recipients.Any(r => r.ReadAt.HasValue || r.RecipientUserId == userId),
            Messages = task.Messages
                .Where(m => CanSeeMessage(task, m, userId))
                .OrderBy(m => m.CreatedAt)
                .Select(m => new InternalTaskMessageItem(
                    m.Id,
                    DisplayName(m.SenderUser?.FullName, m.SenderUser?.Username),
                    m.Body,
                    InternalTaskReplyScope.ToArabic(m.Scope),
                    m.CreatedAt,
                    m.Attachments
                        .OrderBy(a => a.FileName)
                        .Select(a => new InternalTaskAttachmentItem(a.Id, a.FileName, a.FileSize))
                        .ToList()))
                .ToList()
        };
    }

    /// <summary>
    /// إضافة رد على مهمة: قد يحتوي نصًا ومرفقات معًا. الافتراضي يصل إلى منشئ المهمة فقط.
    /// منشئ المهمة يرسل للمشاركين، والمشارك يرسل للمنشئ أو لجميع المشاركين حسب النطاق.
    /// </summary>
    public async Task AddReplyAsync(ReplyInternalTaskRequest request, AuthContext sender)
    {
        EnsureSender(sender);
        // The body is trimmed. An empty body is allowed only with at least one attachment, and in
        // that case a fixed placeholder text is stored.
        var body = (request.Body ?? string.Empty).Trim();
        // Attachments are checked before any database work, so one oversized file fails the whole
        // reply with nothing saved.
        var attachments = ValidateAttachments(request.Attachments);
        if (string.IsNullOrWhiteSpace(body) && attachments.Count == 0)
            throw new InvalidOperationException("اكتب ردًا أو أرفق ملفًا واحدًا على الأقل.");

        await using var db = AppDbContextFactory.CreateDbContext();
        // Tracking stays on because the task status and the recipients' read marks are changed
        // below.
        var task = await db.InternalTasks
            .Include(t => t.CreatedByUser)
            .Include(t => t.Recipients).ThenInclude(r => r.RecipientUser)
            .Include(t => t.Notifications)
            .FirstOrDefaultAsync(t => t.Id == request.TaskId && !t.IsArchived);
        if (task == null)
            throw new InvalidOperationException("المهمة غير موجودة.");
        if (!CanAccess(task, sender.UserId))
            throw new InvalidOperationException("لا تملك صلاحية الرد على هذه المهمة.");

        var now = DateTime.UtcNow;
        // Any scope other than AllParticipants, including null or unknown values, becomes
        // CreatorOnly.
        var scope = request.Scope == InternalTaskReplyScope.AllParticipants
            ? InternalTaskReplyScope.AllParticipants
            : InternalTaskReplyScope.CreatorOnly;

        var msg = new InternalTaskMessage
        {
            InternalTaskId = task.Id,
            SenderUserId = sender.UserId,
            Body = string.IsNullOrWhiteSpace(body) ? "مرفقات بدون نص." : body,
            Scope = scope,
            CreatedAt = now,
            Attachments = attachments.Select(a => new InternalTaskMessageAttachment
            {
                FileName = a.FileName,
                ContentType = a.ContentType,
                FileBytes = a.Bytes,
                FileSize = a.Bytes.Length,
                CreatedAt = now
            }).ToList()
        };
        db.InternalTaskMessages.Add(msg);

        // A reply from the creator sets the task to InProgress, and a reply from anyone else sets
        // WaitingReply. This overwrites any earlier task status, Completed included.
        task.Status = sender.UserId == task.CreatedByUserId ? InternalTaskStatus.InProgress : InternalTaskStatus.WaitingReply;
        task.UpdatedAt = now;

        // Example: creator 1 with recipients 2 and 3. A CreatorOnly reply from 2 notifies {1}, an
        // AllParticipants reply from 2 notifies {1,3}, and a reply from 1 notifies {2,3} whatever
        // the scope.
        var notifyIds = BuildReplyNotifyUserIds(task, sender.UserId, scope);
        // Only recipient rows are reset to unread; the creator's unread state comes from the Reply
        // notice instead.
        foreach (var r in task.Recipients.Where(r => notifyIds.Contains(r.RecipientUserId)))
            r.ReadAt = null;

        foreach (var userId in notifyIds)
        {
            AddNotification(db, task.Id, userId, "Reply", $"رد جديد على المهمة: {task.Title}", now);
        }

        // The message, its attachments, the status, the read resets and the notices are committed
        // together, before any mail is sent.
        await db.SaveChangesAsync();

        // Users without an e-mail are skipped. The mail carries the trimmed body, which is empty
        // when only attachments were sent, not the stored placeholder.
        var recipients = await db.Users.AsNoTracking()
            .Where(u => notifyIds.Contains(u.Id) && !string.IsNullOrWhiteSpace(u.Email))
            .Select(u => new { Id = u.Id, u.FullName, u.Username, u.Email })
            .ToListAsync();

        // Reply mails go through NotifyUsersAsync, which records nothing on recipient rows, unlike
        // assignment and edit mails.
        await NotifyUsersAsync(recipients, user => _mail.SendTaskReplyAsync(
            user.Email,
            DisplayName(user.FullName, user.Username),
            task.Title,
            SenderName(sender),
            body));
    }

    /// <summary>
    /// Loads the attachment together with its message, the task and the task's recipients. It then
    /// applies the task access check and the message visibility check before returning the bytes;
    /// both failures throw the same message.
    /// </summary>
    public async Task<InternalTaskAttachmentDownload> GetAttachmentAsync(int attachmentId, int userId)
    {
        await using var db = AppDbContextFactory.CreateDbContext();
        var attachment = await db.InternalTaskMessageAttachments.AsNoTracking()
            .Include(a => a.InternalTaskMessage).ThenInclude(m => m.InternalTask).ThenInclude(t => t!.Recipients)
            .Include(a => a.InternalTaskMessage).ThenInclude(m => m.InternalTask).ThenInclude(t => t!.Notifications)
            .FirstOrDefaultAsync(a => a.Id == attachmentId);

        if (attachment?.InternalTaskMessage?.InternalTask == null)
            throw new InvalidOperationException("المرفق غير موجود.");
        if (!CanAccess(attachment.InternalTaskMessage.InternalTask, userId))
            throw new InvalidOperationException("لا تملك صلاحية فتح هذا المرفق.");
        if (!CanSeeMessage(attachment.InternalTaskMessage.InternalTask, attachment.InternalTaskMessage, userId))
            throw new InvalidOperationException("لا تملك صلاحية فتح هذا المرفق.");

        return new InternalTaskAttachmentDownload(attachment.FileName, attachment.ContentType, attachment.FileBytes);
    }
    /// <summary>
    /// Counts distinct non-archived tasks that have an unread recipient row or an unread notice for
    /// the user. A task with three unread notices and an unread recipient row still counts once.
    /// </summary>
    public async Task<int> GetUnreadCountAsync(int userId)
    {
        await using var db = AppDbContextFactory.CreateDbContext();
        var unreadTaskIds =
            db.InternalTaskRecipients.AsNoTracking()
                .Where(r => r.RecipientUserId == userId && r.ReadAt == null)
                .Select(r => r.InternalTaskId)
                .Union(
            db.InternalTaskNotifications.AsNoTracking()
                .Where(n => n.UserId == userId && n.ReadAt == null)
                .Select(n => n.InternalTaskId));

        return await db.InternalTasks.AsNoTracking()
            .Where(t => !t.IsArchived && unreadTaskIds.Contains(t.Id))
            .Select(t => t.Id)
            .Distinct()
            .CountAsync();
    }

    /// <summary>
    /// Marks the user's recipient row read and stamps every unread notice for the task. It saves
    /// only when a row or a notice was found, so an unknown task and user pair does nothing.
    /// </summary>
    public async Task MarkReadAsync(int taskId, int userId)
    {
        await using var db = AppDbContextFactory.CreateDbContext();
        var now = DateTime.UtcNow;
        var row = await db.InternalTaskRecipients.FirstOrDefaultAsync(r => r.InternalTaskId == taskId && r.RecipientUserId == userId);
        if (row != null)
        {
            // ??= keeps the first read time when the task is opened again.
            row.ReadAt ??= now;
        }

        var notifications = await db.InternalTaskNotifications
            .Where(n => n.InternalTaskId == taskId && n.UserId == userId && n.ReadAt == null)
            .ToListAsync();
        foreach (var n in notifications)
            n.ReadAt = now;

        if (row != null || notifications.Count > 0)
            await db.SaveChangesAsync();
    }

    /// <summary>
    /// Completes the task for one recipient. Non-recipients and unknown tasks return with no
    /// effect, and a second call only refreshes read marks. The first completion stamps the row;
    /// when every other recipient row is already Completed, it also completes the task and records
    /// this user as CompletedByUserId. The creator gets an in-app notice, plus a mail when they
    /// have an address, unless they completed their own assignment.
    /// </summary>
    public async Task CompleteAsync(int taskId, int userId)
    {
        await using var db = AppDbContextFactory.CreateDbContext();
        var row = await db.InternalTaskRecipients
            .Include(r => r.InternalTask)
            .ThenInclude(t => t!.CreatedByUser)
            .FirstOrDefaultAsync(r => r.InternalTaskId == taskId && r.RecipientUserId == userId);

        if (row?.InternalTask == null)
            return;

        var now = DateTime.UtcNow;
        var task = row.InternalTask;
        // Captured before the status changes, so a repeat completion can skip the notices and the
        // task updates.
        var wasAlreadyCompleted = row.Status == InternalTaskStatus.Completed;
        row.ReadAt ??= now;

        var notifications = await db.InternalTaskNotifications
            .Where(n => n.InternalTaskId == taskId && n.UserId == userId && n.ReadAt == null)
            .ToListAsync();
        foreach (var n in notifications)
            n.ReadAt = now;

        // On a repeat call, only the read marks are saved, and the creator is not notified again.
        if (wasAlreadyCompleted)
        {
            await db.SaveChangesAsync();
            return;
        }

        row.Status = InternalTaskStatus.Completed;
        row.CompletedAt = now;

        // Checks the other rows in the database, leaving out this one, whose Completed status is
        // not saved yet. With no other recipients, AllAsync is true, so a sole recipient completes
        // the whole task.
        var allCompleted = await db.InternalTaskRecipients
            .Where(r => r.InternalTaskId == taskId && r.Id != row.Id)
            .AllAsync(r => r.Status == InternalTaskStatus.Completed);

        if (allCompleted)
        {
            task.Status = InternalTaskStatus.Completed;
            task.CompletedAt = now;
            task.CompletedByUserId = userId;
            task.UpdatedAt = now;
        }

        // إشعار المالك عند إنجاز المستلم
        if (task.CreatedByUserId != userId)
        {
            // The kind is Updated rather than a separate completion kind, so it counts like any
            // other unread notice for the creator.
            AddNotification(db, task.Id, task.CreatedByUserId, "Updated", $"تم إنجاز المهمة: {task.Title}", now);
        }

        await db.SaveChangesAsync();

        // Runs after the save, so the notice exists even if the mail fails. The completer's name
        // is queried separately because only the creator was loaded with the task.
        if (task.CreatedByUserId != userId && !string.IsNullOrWhiteSpace(task.CreatedByUser?.Email))
        {
            var completedBy = await db.Users.AsNoTracking()
                .Where(u => u.Id == userId)
                .Select(u => new { u.FullName, u.Username })
                .FirstOrDefaultAsync();

            // The creator entity is passed as a one-element list, and NotifyUsersAsync swallows
            // any SMTP error.
            await NotifyUsersAsync(new[] { task.CreatedByUser }, user => _mail.SendTaskCompletedAsync(
                user.Email,
                DisplayName(user.FullName, user.Username),
                task.Title,
                DisplayName(completedBy?.FullName, completedBy?.Username)));
        }
    }

    /// <summary>
    /// Keeps positive, distinct ids and returns only those that belong to active non-system users,
    /// with no order applied. An empty or all-invalid list returns empty without opening a context.
    /// </summary>
    private async Task<List<TaskRecipientUser>> LoadValidRecipientsAsync(IReadOnlyCollection<int> recipientUserIds)
    {
        var ids = recipientUserIds.Where(id => id > 0).Distinct().ToList();
        if (ids.Count == 0)
            return new List<TaskRecipientUser>();

        await using var db = AppDbContextFactory.CreateDbContext();
        var users = await db.Users
            .Where(u => ids.Contains(u.Id) && u.IsActive && !u.IsSystem)
            .Select(u => new TaskRecipientUser(u.Id, u.FullName, u.Username, u.Email))
            .ToListAsync();
        return users;
    }

    /// <summary>
    /// Flattens a task for the lists. Status is the current user's recipient status when they have
    /// a row, otherwise the task status, so a recipient who completed sees Completed while the task
    /// stays Open for the others. CanComplete requires a recipient row that is not yet completed,
    /// on a task that is neither Completed nor Cancelled.
    /// </summary>
    private static InternalTaskListItem ToListItem(InternalTask task, int currentUserId, bool isUnread, bool isMine)
    {
        var recipientRow = task.Recipients?.FirstOrDefault(r => r.RecipientUserId == currentUserId);
        var status = recipientRow?.Status ?? task.Status;
        // Recipient names fall back to Username when FullName is the empty string; blanks are then
        // dropped and repeats removed, so two users who share one full name appear once.
        var names = (task.Recipients?.Select(r => r.RecipientUser?.FullName != "" ? r.RecipientUser?.FullName : r.RecipientUser?.Username) ?? Enumerable.Empty<string?>())
            .Where(v => !string.IsNullOrWhiteSpace(v))
            .Distinct()
            .ToList() ?? new List<string?>();

        // An empty name list is shown as a single dash; otherwise names are joined with the Arabic
        // comma.
        return new InternalTaskListItem
        {
            Id = task.Id,
            Title = task.Title,
            Description = task.Description ?? string.Empty,
            Priority = task.Priority,
            PriorityAr = InternalTaskPriority.ToArabic(task.Priority),
            Status = status,
            StatusAr = InternalTaskStatus.ToArabic(status),
            CreatedByName = DisplayName(task.CreatedByUser?.FullName, task.CreatedByUser?.Username),
            RecipientsText = names.Count == 0 ? "-" : string.Join("، ", names),
            CreatedAt = task.CreatedAt,
            DueAt = task.DueAt,
            IsUnread = isUnread,
            IsMine = isMine || task.CreatedByUserId == currentUserId,
            CanComplete = recipientRow != null && recipientRow.Status != InternalTaskStatus.Completed && task.Status != InternalTaskStatus.Completed && task.Status != InternalTaskStatus.Cancelled
        };
    }

    /// <summary>
    /// Duplicate check for CreateAsync. SQL narrows by sender, time window, title, description,
    /// priority and due date; recipient sets are then compared in memory through their sorted key,
    /// and the newest match wins. A null description matches only null, since CleanOptional has
    /// already turned blank text into null.
    /// </summary>
    private static async Task<int?> FindRecentDuplicateTaskIdAsync(
        AppDbContext db,
        int senderUserId,
        string title,
        string? description,
        string priority,
        DateTime? dueAt,
        IReadOnlyCollection<int> recipientUserIds,
        DateTime createdAfterUtc)
    {
        var recipientKey = BuildRecipientKey(recipientUserIds);
        var recent = await db.InternalTasks.AsNoTracking()
            .Include(t => t.Recipients)
            .Where(t => !t.IsArchived
                     && t.CreatedByUserId == senderUserId
                     && t.CreatedAt >= createdAfterUtc
                     && t.Title == title
                     && t.Description == description
                     && t.Priority == priority
                     && t.DueAt == dueAt)
            .OrderByDescending(t => t.CreatedAt)
            .ToListAsync();

        // Keys compare as sorted comma lists, so {5,3} and {3,5} both become "3,5" and match.
        return recent.FirstOrDefault(t =>
            string.Equals(BuildRecipientKey(t.Recipients.Select(r => r.RecipientUserId)), recipientKey, StringComparison.Ordinal))?.Id;
    }

    /// <summary>
    /// يدمج صفين «ببياناتهما كلها» آتيين من ضغطتين متزامنتين لزر الإسناد (منشئ واحد + نفس اللحظة).
    /// المفتاح يشمل العنوان والوصف والأولوية والموعد ومجموعة المستلمين.
    /// </summary>
    private static IReadOnlyList<InternalTask> CollapseAccidentalDuplicates(IEnumerable<InternalTask> tasks)
    {
        // Keeps the first task for each key in input order and drops later ones, so the caller's
        // sort decides which copy survives.
        var result = new List<InternalTask>();
        var keysUsed = new HashSet<string>(StringComparer.Ordinal);

        foreach (var task in tasks)
        {
            var key = BuildDisplayDuplicateKey(task);
            if (keysUsed.Add(key))
                result.Add(task);
        }

        return result;
    }

    /// <summary>
    /// Key for collapsing in the lists: creator, trimmed title, description and priority, due-date
    /// ticks, the recipient key, and CreatedAt truncated to the minute. Tasks created at 10:15:05
    /// and 10:15:50 share the 10:15:00 bucket and collapse. Tasks at 10:15:50 and 10:16:10 fall in
    /// different minutes and both show, even though they are 20 seconds apart.
    /// </summary>
    private static string BuildDisplayDuplicateKey(InternalTask task)
    {
        // The Kind is copied, so the truncated time keeps the same clock basis as CreatedAt.
        var bucket = new DateTime(
            task.CreatedAt.Year,
            task.CreatedAt.Month,
            task.CreatedAt.Day,
            task.CreatedAt.Hour,
            task.CreatedAt.Minute,
            0,
            task.CreatedAt.Kind).Ticks;

        return $"{task.CreatedByUserId}|{NormalizeKey(task.Title)}|{NormalizeKey(task.Description)}|{NormalizeKey(task.Priority)}|{task.DueAt?.Ticks.ToString() ?? string.Empty}|{BuildRecipientKey(task.Recipients.Select(r => r.RecipientUserId))}|{bucket}";
    }

    /// <summary>
    /// Drops non-positive ids, removes repeats and sorts, so {7,0,3,7} gives "3,7"; an empty set
    /// gives the empty string.
    /// </summary>
    private static string BuildRecipientKey(IEnumerable<int> recipientUserIds)
        => string.Join(",", recipientUserIds.Where(id => id > 0).Distinct().OrderBy(id => id));

    /// <summary>
    /// Null counts as empty, and surrounding spaces are ignored, so " x " and "x" produce the same
    /// key part.
    /// </summary>
    private static string NormalizeKey(string? value)
        => (value ?? string.Empty).Trim();

    /// <summary>
    /// Only stages a notification row, so the caller must save. The message is cut to its first 500
    /// characters, so a long title cannot push it past that length.
    /// </summary>
    private static void AddNotification(
        AppDbContext db,
        int taskId,
        int userId,
        string kind,
        string message,
        DateTime now)
    {
        db.InternalTaskNotifications.Add(new InternalTaskNotification
        {
            InternalTaskId = taskId,
            UserId = userId,
            Kind = kind,
            Message = message.Length > 500 ? message[..500] : message,
            CreatedAt = now
        });
    }

    /// <summary>
    /// Needs Recipients and Notifications loaded on the task. Access is granted to the creator, any
    /// recipient, or any user holding a notice for the task.
    /// </summary>
    private static bool CanAccess(InternalTask task, int userId)
    {
        return task.CreatedByUserId == userId ||
               task.Recipients.Any(r => r.RecipientUserId == userId) ||
               task.Notifications.Any(n => n.UserId == userId);
    }

    /// <summary>
    /// The creator and the sender always see a message. Others see AllParticipants messages and
    /// anything the creator wrote. A CreatorOnly reply from recipient 2 is hidden from recipient 3
    /// but shown to the creator.
    /// </summary>
    private static bool CanSeeMessage(InternalTask task, InternalTaskMessage message, int userId)
    {
        if (task.CreatedByUserId == userId || message.SenderUserId == userId)
            return true;
        if (message.Scope == InternalTaskReplyScope.AllParticipants)
            return true;
        return message.SenderUserId == task.CreatedByUserId;
    }

    /// <summary>تحديد من يحتاج تنبيه بالرد حسب النطاق.</summary>
    private static HashSet<int> BuildReplyNotifyUserIds(InternalTask task, int senderUserId, string scope)
    {
        var notifyIds = new HashSet<int>();
        if (senderUserId == task.CreatedByUserId)
        {
            foreach (var r in task.Recipients)
                notifyIds.Add(r.RecipientUserId);
        }
        else if (scope == InternalTaskReplyScope.AllParticipants)
        {
            notifyIds.Add(task.CreatedByUserId);
            foreach (var r in task.Recipients)
                notifyIds.Add(r.RecipientUserId);
        }
        else
        {
            notifyIds.Add(task.CreatedByUserId);
        }
        // The sender is removed last, so a creator who is also a recipient is never notified of
        // their own reply.
        notifyIds.Remove(senderUserId);
        return notifyIds;
    }

    /// <summary>
    /// Empty or null files are skipped, not rejected, while an oversized file throws and stops the
    /// whole batch. Names are cut to their last path segment, with a generic file name when nothing
    /// is left, and a missing content type becomes application/octet-stream.
    /// </summary>
    private static List<InternalTaskAttachmentUpload> ValidateAttachments(IReadOnlyCollection<InternalTaskAttachmentUpload>? uploads)
    {
        var result = new List<InternalTaskAttachmentUpload>();
        foreach (var upload in uploads ?? Array.Empty<InternalTaskAttachmentUpload>())
        {
            if (upload.Bytes == null || upload.Bytes.Length == 0)
                continue;
            if (upload.Bytes.Length > MaxAttachmentBytes)
                throw new InvalidOperationException($"المرفق {upload.FileName} أكبر من الحد المسموح 10MB.");

            var fileName = Path.GetFileName(upload.FileName);
            if (string.IsNullOrWhiteSpace(fileName))
                fileName = "attachment.bin";

            result.Add(new InternalTaskAttachmentUpload(
                fileName,
                string.IsNullOrWhiteSpace(upload.ContentType) ? "application/octet-stream" : upload.ContentType,
                upload.Bytes));
        }
        return result;
    }

    /// <summary>
    /// Sends one at a time, awaiting each. An exception for one user is swallowed so the rest still
    /// get mail, and no outcome is recorded.
    /// </summary>
    private static async Task NotifyUsersAsync<TUser>(IEnumerable<TUser> users, Func<TUser, Task> send)
    {
        foreach (var user in users)
        {
            try { await send(user); }
            catch
            {
                // الإشعار الداخلي المحفوظ في القاعدة يعتمد عليه الموظف. لا نوقف العملية بسبب SMTP.
            }
        }
    }

    /// <summary>
    /// Works like NotifyUsersAsync but records each outcome. A success stores the UTC send time and
    /// clears the error; a failure stores the shortened base exception message and no time.
    /// </summary>
    private static async Task NotifyTaskRecipientsAsync(
        int taskId,
        IEnumerable<TaskRecipientUser> users,
        Func<TaskRecipientUser, Task> send)
    {
        foreach (var user in users)
        {
            DateTime? sentAt = null;
            string? error = null;

            try
            {
                await send(user);
                sentAt = DateTime.UtcNow;
            }
            catch (Exception ex)
            {
                error = BuildEmailError(ex);
            }

            // Each status write runs in its own context; if it fails, the failure is swallowed and
            // the loop goes on to the next user.
            try
            {
                await UpdateRecipientEmailStatusAsync(taskId, user.Id, sentAt, error);
            }
            catch
            {
                // حالة الإيميل عرض فقط؛ الإشعار الداخلي يبقى محفوظًا.
            }
        }
    }

    /// <summary>
    /// Overwrites both columns on every call, so a later success clears an earlier error. If the
    /// recipient row has been removed in the meantime, nothing is written.
    /// </summary>
    private static async Task UpdateRecipientEmailStatusAsync(int taskId, int userId, DateTime? sentAt, string? error)
    {
        await using var db = AppDbContextFactory.CreateDbContext();
        var row = await db.InternalTaskRecipients
            .FirstOrDefaultAsync(r => r.InternalTaskId == taskId && r.RecipientUserId == userId);
        if (row == null)
            return;

        row.NotificationEmailSentAt = sentAt;
        row.NotificationEmailError = error;
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Prefers the innermost exception's message, falls back to the outer one when that is blank,
    /// and caps it at 1000 characters.
    /// </summary>
    private static string BuildEmailError(Exception ex)
    {
        var message = ex.GetBaseException().Message;
        if (string.IsNullOrWhiteSpace(message))
            message = ex.Message;
        return message.Length <= 1000 ? message : message[..1000];
    }

    /// <summary>
    /// Rejects a null context or a non-positive user id before any other work.
    /// </summary>
    private static void EnsureSender(AuthContext sender)
    {
        if (sender == null || sender.UserId <= 0)
            throw new InvalidOperationException("تعذر تحديد المستخدم الحالي.");
    }

    private static string SenderName(AuthContext sender) => DisplayName(sender.FullName, sender.Username);

    /// <summary>
    /// The full name wins when it has text; otherwise the trimmed username is used, or the empty
    /// string when both are missing.
    /// </summary>
    private static string DisplayName(string? fullName, string? username) =>
        string.IsNullOrWhiteSpace(fullName) ? (username ?? string.Empty).Trim() : fullName.Trim();

    /// <summary>
    /// Returns the trimmed value, or throws with the given message when it is null or blank.
    /// </summary>
    private static string CleanRequired(string? value, string message)
    {
        var v = (value ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(v))
            throw new InvalidOperationException(message);
        return v;
    }

    /// <summary>
    /// Blank text becomes null, which is the value the duplicate check compares descriptions
    /// against.
    /// </summary>
    private static string? CleanOptional(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Exact, case-sensitive match against the known constants; anything else, null included,
    /// becomes Normal.
    /// </summary>
    private static string NormalizePriority(string? priority) => priority switch
    {
        InternalTaskPriority.Low => InternalTaskPriority.Low,
        InternalTaskPriority.High => InternalTaskPriority.High,
        InternalTaskPriority.Urgent => InternalTaskPriority.Urgent,
        _ => InternalTaskPriority.Normal
    };

    /// <summary>
    /// Same pattern for status: an unknown or null value becomes Open.
    /// </summary>
    private static string NormalizeStatus(string? status) => status switch
    {
        InternalTaskStatus.InProgress => InternalTaskStatus.InProgress,
        InternalTaskStatus.WaitingReply => InternalTaskStatus.WaitingReply,
        InternalTaskStatus.Completed => InternalTaskStatus.Completed,
        InternalTaskStatus.Cancelled => InternalTaskStatus.Cancelled,
        _ => InternalTaskStatus.Open
    };
}
