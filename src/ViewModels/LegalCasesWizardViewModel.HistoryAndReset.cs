/*
 * Backs the legal-case editing screen: it reads a case's status history and resolves who made each
 * change, checks whether other cases have a blank case number, and classifies save failures by
 * searching the exception text. It also resets the form and handles navigation back to the case
 * list. Attachments picked from disk live in two parallel lists, pending uploads holding the bytes
 * and display items, linked by a token, until the case is saved. Saved attachments are read from
 * or renamed in the database. Database actions take a context from GetDb, dispose it only when
 * told to, and refuse to start while IsBusy is set. Most failures are swallowed or turned into a
 * SaveStatusMessage.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.EntityFrameworkCore;
using IxreNor.Entities;
using IxreNor.Infrastructure;

namespace IxreNor.ViewModels
{
    /// <summary>
    /// ViewModel خاص بالقضايا القضائية:
    /// - يسمح باختيار عميل واحد من العملاء المحفوظين
    /// - الوكيل الشرعي يُعرض للقراءة فقط وليس جزءًا من الربط
    /// - يحفظ البيانات داخل قاعدة البيانات باستخدام EF Core
    /// - يحفظ عدة مرفقات داخل قاعدة البيانات (BLOB)
    /// </summary>
    public sealed partial class LegalCasesWizardViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// تحميل سجل تغيير حالة القضية من LegalCaseStatusHistory مع ChangedAt في وضع التعديل.
        /// </summary>
        private async Task LoadStatusHistoryAsync(AppDbContext db, int legalCaseId)
        {
            // The whole body is guarded so any failure ends with an empty history list rather than
            // a partly filled one.
            try
            {
                // Cleared first so a null db, a non-positive id or a case without rows leaves the
                // list empty instead of showing the previous case's history.
                _statusHistoryItems.Clear();
                if (db == null || legalCaseId <= 0) return;

                // Newest change first; ThenByDescending on Id orders rows that share the same
                // ChangedAt, with the higher Id first.
                var rows = await db.Set<LegalCaseStatusHistory>()
                    .AsNoTracking()
                    .Where(x => x.LegalCaseId == legalCaseId)
                    .OrderByDescending(x => x.ChangedAt)
                    .ThenByDescending(x => x.Id)
                    .ToListAsync();

                if (rows == null || rows.Count == 0) return;

                // جلب أسماء المستخدمين بدون أي تعديل على قاعدة البيانات.
                var userIds = rows
                    .Where(x => x.ChangedByUserId.HasValue && x.ChangedByUserId.Value > 0)
                    .Select(x => x.ChangedByUserId!.Value)
                    .Distinct()
                    .ToList();

                // Maps user id to display name; ids absent from it fall back to a "#id" label
                // further down.
                var userNames = new Dictionary<int, string>();

                // Users are queried only when at least one row has a positive ChangedByUserId;
                // rows with a null or zero id show no user.
                if (userIds.Count > 0)
                {
                    // A failure here only loses the names; the history rows are still built,
                    // labelled by "#id".
                    try
                    {
                        // نجلب الأسماء بطريقة آمنة عبر الـ Entity المتاح في المشروع (User).
                        var users = await db.Set<User>()
                            .AsNoTracking()
                            .Where(u => userIds.Contains(u.Id))
                            .ToListAsync();

                        foreach (var u in users)
                        {
                            // The id is read back through TryGetIntProp, and a user whose id comes
                            // back non-positive is skipped.
                            int uid = TryGetIntProp(u, "Id") ?? 0;
                            if (uid <= 0) continue;

                            string name = TryGetStringProp(u, "FullName", "Name", "DisplayName");
                            string login = TryGetStringProp(u, "Username", "UserName", "Login");

                            // Fallback chain: a name candidate, then a login candidate, then "#"
                            // plus the id, e.g. user 5 with neither shows "#5".
                            if (string.IsNullOrWhiteSpace(name))
                                name = !string.IsNullOrWhiteSpace(login) ? login : "#" + uid.ToString();

                            // Indexer assignment, so a repeated id overwrites the entry instead of
                            // throwing.
                            userNames[uid] = name;
                        }
                    }
                    catch { /* تجاهل أخطاء جلب الأسماء حتى لا تظهر الشاشة فارغة */ }
                }

                foreach (var r in rows)
                {
                    // who stays empty when the row has no positive user id.
                    string who = string.Empty;
                    try
                    {
                        if (r.ChangedByUserId.HasValue && r.ChangedByUserId.Value > 0)
                        {
                            // TryGetValue sets who to null on a miss, which the "#" label then
                            // replaces, e.g. an unknown user 12 shows "#12".
                            if (!userNames.TryGetValue(r.ChangedByUserId.Value, out who))
                                who = "#" + r.ChangedByUserId.Value.ToString();
                        }
                    }
                    catch { who = string.Empty; }

                    // نحوّل UTC إلى توقيت العرض المحلي قبل التنسيق حتى يكون الوقت واضحًا للمستخدم.
                    DateTime? when = null;
                    try
                    {
                        // A default DateTime counts as no date, giving a null ChangedAt and an
                        // empty display string.
                        if (r.ChangedAt != default(DateTime))
                            when = ToDisplayLocalTime(r.ChangedAt);
                    }
                    catch { when = null; }

                    _statusHistoryItems.Add(new StatusHistoryRow
                    {
                        ChangedAt = when,
                        // ChangedAt قد يكون null عند عدم توفر التاريخ، لذلك ننسق بشكل آمن.
                        ChangedAtDisplay = when.HasValue ? when.Value.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) : string.Empty,
                        Status = r.Status,
                        StatusDisplay = GetStatusDisplay(r.Status),
                        ChangedByUserId = r.ChangedByUserId,
                        ChangedByDisplay = who,
                        Note = r.Note
                    });
                }
            }
            catch
            {
                // The clear is itself guarded so this catch can never throw out of the method.
                try { _statusHistoryItems.Clear(); } catch { }
            }
        }

        /// <summary>
        /// يتحقق هل يوجد قضايا أخرى بدون رقم قضية.
        /// </summary>
        private async Task<bool> HasAnotherBlankCaseNumberAsync(AppDbContext db, int? currentCaseId)
        {
            // Returns true when any case other than the one being edited has a null or empty
            // CaseNumber, so the edited case never counts against itself.
            try
            {
                if (db == null)
                    return false;

                // The database filter matches only null or empty numbers; the in-memory fallback
                // below uses IsNullOrWhiteSpace and also counts whitespace-only numbers.
                IQueryable<LegalCase> query = db.LegalCases
                    .AsNoTracking()
                    .Where(x => x.CaseNumber == null || x.CaseNumber == "");

                // A null or non-positive id means an unsaved case, so every blank case counts;
                // e.g. editing case 7 whose own number is blank, with all others numbered, returns
                // false.
                if (currentCaseId.HasValue && currentCaseId.Value > 0)
                    query = query.Where(x => x.Id != currentCaseId.Value);

                return await query.AnyAsync();
            }
            catch
            {
                // If the query throws, every case is loaded into memory and checked one by one.
                try
                {
                    List<LegalCase> all = await db.LegalCases.AsNoTracking().ToListAsync();

                    foreach (LegalCase c in all)
                    {
                        if (c == null)
                            continue;

                        if (currentCaseId.HasValue && currentCaseId.Value > 0 && c.Id == currentCaseId.Value)
                            continue;

                        if (string.IsNullOrWhiteSpace(c.CaseNumber))
                            return true;
                    }
                }
                catch
                {
                }

                // Also reached when the fallback fails, so any error reads as no other blank case.
                return false;
            }
        }

        /// <summary>
        /// Detects a unique-key clash on the case number by searching ex.ToString(), which includes
        /// inner exception messages where the provider's error text appears.
        /// </summary>
        private static bool IsDuplicateCaseNumberDbUpdateException(DbUpdateException ex)
        {
            try
            {
                if (ex == null)
                    return false;

                string dbMessage = ex.ToString();

                if (string.IsNullOrWhiteSpace(dbMessage))
                    return false;

                // A message naming the IX_LegalCases_CaseNumber index is enough on its own.
                if (dbMessage.IndexOf("IX_LegalCases_CaseNumber", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;

                // Otherwise all three fragments must appear, e.g. a message with "duplicate key"
                // and "LegalCases" but without "CaseNumber" returns false.
                if (dbMessage.IndexOf("duplicate key", StringComparison.OrdinalIgnoreCase) >= 0 &&
                    dbMessage.IndexOf("LegalCases", StringComparison.OrdinalIgnoreCase) >= 0 &&
                    dbMessage.IndexOf("CaseNumber", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;

                return false;
            }
            catch
            {
                // Any failure while inspecting the message counts as not a duplicate.
                return false;
            }
        }

        /// <summary>
        /// Narrows the previous check to clashes whose duplicated value is empty or null; e.g. text
        /// containing "duplicate key value is ()" returns true, while text quoting a real case
        /// number returns false.
        /// </summary>
        private static bool IsDuplicateEmptyCaseNumberDbUpdateException(DbUpdateException ex)
        {
            try
            {
                // Only messages already judged to be case-number duplicates are examined further.
                if (!IsDuplicateCaseNumberDbUpdateException(ex))
                    return false;

                string dbMessage = ex.ToString();

                if (string.IsNullOrWhiteSpace(dbMessage))
                    return false;

                // The five spellings cover an empty value, a single space and three written forms
                // of null.
                return
                    dbMessage.IndexOf("duplicate key value is ()", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    dbMessage.IndexOf("duplicate key value is ( )", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    dbMessage.IndexOf("duplicate key value is (null)", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    dbMessage.IndexOf("duplicate key value is (<null>)", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    dbMessage.IndexOf("duplicate key value is [null]", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds a new case stamped with the current UTC time and the creating user, then adds it
        /// to db so the caller's next SaveChanges inserts it.
        /// </summary>
        private LegalCase CreateNewLegalCaseEntity(AppDbContext db)
        {
            int userId = 0;

            try
            {
                userId = GetCurrentUserIdSafe();
            }
            catch
            {
                userId = 0;
            }

            // A failing or non-positive GetCurrentUserIdSafe result falls back to
            // CurrentUserIdProvider; if that delegate is null, CreatedByUserId stays null.
            LegalCase newCase = new LegalCase
            {
                CreatedAt = DateTime.UtcNow,
                CreatedByUserId = userId > 0 ? userId : CurrentUserIdProvider?.Invoke()
            };

            db.LegalCases.Add(newCase);
            return newCase;
        }

        /// <summary>
        /// Leaves edit mode and forgets the editing id and _editingCasePowerIdAllowExpired;
        /// sessions are reset only when resetSessions is true.
        /// </summary>
        private void ResetEditStateForNewCase(bool resetSessions)
        {
            IsEditMode = false;
            EditingLegalCaseId = null;
            _editingCasePowerIdAllowExpired = null;

            if (resetSessions)
            {
                try
                {
                    // A failed session reset is ignored so the edit state is still cleared.
                    SessionsVm.ResetForNewCase();
                }
                catch
                {
                }
            }

            // Notifications run last so listeners see the already-cleared state.
            NotifyAppealWorkflowStateChanged();
            RaiseCommandsCanExecuteChanged();
        }

        /// <summary>
        /// Clears the hidden flag, snooze date and hidden reason of a struck-out case so it appears
        /// on the follow-up board again; the case must already be open and the user must be able to
        /// edit it.
        /// </summary>
        private async Task RestoreDashboardFollowUpAsync()
        {
            if (IsBusy)
                return;

            if (!CanEdit)
            {
                SaveStatusMessage = "ليس لديك صلاحية تعديل هذه القضية ❌";
                return;
            }

            // A null EditingLegalCaseId becomes 0 and is rejected, as for a new unsaved case.
            int caseId = EditingLegalCaseId ?? 0;

            if (caseId <= 0)
            {
                SaveStatusMessage = "افتح القضية أولًا قبل إعادة إظهار المتابعة.";
                return;
            }

            // Set before the first await and cleared in finally, so other IsBusy-guarded commands
            // refuse to start until this one ends.
            IsBusy = true;
            SaveStatusMessage = "جارٍ إعادة إظهار متابعة القضية...";

            AppDbContext db = null;
            bool shouldDispose = false;

            try
            {
                db = GetDb(out shouldDispose);

                // Loaded with tracking, so the property changes below are picked up by
                // SaveChangesAsync.
                LegalCase legal = await db.LegalCases.FirstOrDefaultAsync(x => x.Id == caseId);

                if (legal == null)
                {
                    SaveStatusMessage = "تعذر العثور على القضية المطلوبة ❌";
                    return;
                }

                // Any other status is refused and nothing is written.
                if (legal.Status != LegalCaseStatus.StruckOut)
                {
                    SaveStatusMessage = "إعادة إظهار المتابعة مخصصة للقضايا المشطوبة فقط.";
                    return;
                }

                legal.IsFollowUpHidden = false;
                legal.FollowUpSnoozedUntil = null;
                legal.FollowUpHiddenReason = null;

                await db.SaveChangesAsync();

                // The screen's own fields change only after the save succeeds, so a failed save
                // leaves them matching the database.
                IsFollowUpHidden = false;
                FollowUpSnoozedUntil = null;
                FollowUpHiddenReason = null;

                SaveStatusMessage = "تمت إعادة إظهار القضية في لوحة المتابعة ✅";
            }
            catch (Exception ex)
            {
                SaveStatusMessage = "تعذر إعادة إظهار متابعة القضية ❌";
                ShowFriendlyMessage(
                    "متابعة القضية",
                    "تعذر إعادة إظهار القضية في لوحة المتابعة.\n" + ex.Message,
                    MessageBoxImage.Error);
            }
            finally
            {
                // The context is disposed only when GetDb reported that this method owns it.
                if (shouldDispose)
                    db?.Dispose();

                IsBusy = false;
                // Runs on every exit path, including the early returns, so follow-up state and
                // command availability refresh.
                NotifyDashboardFollowUpStateChanged();
                RaiseCommandsCanExecuteChanged();
            }
        }

        /// <summary>
        /// يطلب من الشاشة المضيفة الرجوع إلى قائمة القضايا بعد نجاح الحفظ.
        /// </summary>
        private void RequestGoBackToCasesListAfterSave()
        {
            // Each request takes a version; the deferred call first checks it with
            // IsGoBackToCasesListRequestStillValid and does nothing if that returns false.
            int requestVersion = CreateGoBackToCasesListRequestVersion();

            try
            {
                if (Application.Current != null && Application.Current.Dispatcher != null)
                {
                    // Queued at Background priority, so it runs after the current call returns and
                    // after higher-priority dispatcher work.
                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(delegate ()
                    {
                        try
                        {
                            if (!IsGoBackToCasesListRequestStillValid(requestVersion))
                                return;

                            ExecuteGoBackToCasesList();
                        }
                        catch
                        {
                        }
                    }));

                    // The direct call below runs only when there is no application or dispatcher,
                    // or when queuing threw.
                    return;
                }
            }
            catch
            {
            }

            // Synchronous fallback with the same validity check.
            try
            {
                if (!IsGoBackToCasesListRequestStillValid(requestVersion))
                    return;

                ExecuteGoBackToCasesList();
            }
            catch
            {
            }
        }

        /// <summary>
        /// يطلب العودة لقائمة القضايا بعد الحفظ ثم يمسح النموذج.
        /// </summary>
        private void ExecuteGoBackToCasesList()
        {
            // Blocks re-entry, e.g. if a RequestBackToCasesList handler leads back here, the inner
            // call returns at once.
            if (_isNavigatingBackToCasesList)
                return;

            _isNavigatingBackToCasesList = true;

            try
            {
                try
                {
                    // The host is told first, and the form is still cleared even if its handler
                    // throws.
                    RequestBackToCasesList?.Invoke();
                }
                catch
                {
                }

                try
                {
                    IsEditMode = false;
                    EditingLegalCaseId = null;
                    ClearForm();
                }
                catch
                {
                }
            }
            finally
            {
                // Reset in finally so a later navigation is never blocked.
                _isNavigatingBackToCasesList = false;
            }
        }
        /// <summary>
        /// مسح الحقول (بما فيها المرفقات والجلسات)
        /// </summary>
        public void ClearForm()
        {
            // Returns every field to its new-case value, starting with edit mode and the editing
            // id, then customer, numbers, parties, deadlines, level, follow-up and city.
            IsEditMode = false;
            EditingLegalCaseId = null;
            ProgressValue = 0;
            NextSessionAlert = null;
            _editingCasePowerIdAllowExpired = null;

            SelectedCustomer = null;
            CustomerId = null;

            CaseNumber = null;
            Notes = null;

            FeesAmount = null;

            Plaintiff = null;
            Defendant = null;
            Description = null;

            AppealCaseNumber = null;
            SupremeCaseNumber = null;
            EnforcementNumber = null;

            AppealDeadlineText = null;
            AppealDeadlineHijriDisplay = null;

            CassationDeadlineText = null;
            CassationDeadlineHijriDisplay = null;

            LitigationLevel = LitigationLevel.FirstInstance;
            FollowUpSnoozedUntil = null;
            IsFollowUpHidden = false;
            FollowUpHiddenReason = null;

            City = null;

            // Pending uploads and display items are cleared together because display items refer
            // to pending uploads by token.
            _pendingAttachmentUploads.Clear();
            SelectedAttachment = null;
            _attachments.Clear();
            _statusHistoryItems.Clear();

            try
            {
                SessionsVm.ResetForNewCase();
            }
            catch
            {
            }

            SaveStatusMessage = null;

            SharedLawyerDisplay = string.Empty;

            SelectedStatusEnum = null;
            // Status is nulled first so ApplyDefaultStatusIfNeeded starts from an empty status.
            ApplyDefaultStatusIfNeeded();

            CurrentStage = LegalCaseStage.Registration;

            try
            {
                // Started without awaiting; only an exception thrown synchronously at the start is
                // caught here.
                _ = RecalcCanEditAsync();
            }
            catch
            {
            }

            // Runs last so command availability reflects the cleared form.
            RaiseCommandsCanExecuteChanged();
        }
        public void ResetForNewCase()
        {
            // Same as ClearForm.
            ClearForm();
        }

        /// <summary>
        /// إضافة مرفقات إلى القائمة مؤقتًا حتى يتم حفظ القضية
        /// </summary>
        private void AddAttachment()
        {
            // Reads the chosen files into memory and queues each as a pending upload plus a
            // matching display item; nothing reaches the database until the case is saved.
            if (IsBusy) return;

            try
            {
                if (!CanEdit)
                {
                    SaveStatusMessage = "ليس لديك صلاحية تعديل هذه القضية ❌";
                    return;
                }

                var dlg = new Microsoft.Win32.OpenFileDialog
                {
                    Multiselect = true,
                    CheckFileExists = true,
                    CheckPathExists = true,
                    Title = "اختر ملفات المرفقات"
                };

                // Cancelling the dialog returns with nothing changed and IsBusy never set.
                bool? result = dlg.ShowDialog();
                if (result != true) return;

                string[] files = dlg.FileNames;
                if (files == null || files.Length == 0) return;

                IsBusy = true;

                try
                {
                    int addedCount = 0;
                    int skippedCount = 0;

                    // Normalized paths from this one selection, compared case-insensitively, so
                    // the same file picked twice counts once.
                    var selectedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                    foreach (string fullPath in files)
                    {
                        try
                        {
                            if (string.IsNullOrWhiteSpace(fullPath))
                            {
                                skippedCount++;
                                continue;
                            }

                            if (!File.Exists(fullPath))
                            {
                                skippedCount++;
                                continue;
                            }

                            string selectedKey;

                            try
                            {
                                // GetFullPath normalizes the path; if it throws, the raw path
                                // serves as the key.
                                selectedKey = Path.GetFullPath(fullPath);
                            }
                            catch
                            {
                                selectedKey = fullPath;
                            }

                            if (!selectedKeys.Add(selectedKey))
                            {
                                skippedCount++;
                                continue;
                            }

                            byte[] fileBytes;

                            try
                            {
                                fileBytes = File.ReadAllBytes(fullPath);
                            }
                            catch
                            {
                                skippedCount++;
                                continue;
                            }

                            // Unreadable and zero-byte files are skipped and never queued.
                            if (fileBytes == null || fileBytes.Length == 0)
                            {
                                skippedCount++;
                                continue;
                            }

                            FileInfo fi = new FileInfo(fullPath);

                            string originalFileName = Path.GetFileName(fullPath);
                            string contentType = GuessContentType(fullPath);

                            long fileSizeBytes = 0;

                            // Size comes from FileInfo, falling back to the number of bytes read.
                            try
                            {
                                fileSizeBytes = fi.Length;
                            }
                            catch
                            {
                                fileSizeBytes = fileBytes.Length;
                            }

                            // Checks the current list by name, size and content type, so a file
                            // added in an earlier pick is skipped even though selectedKeys never
                            // saw it.
                            bool alreadyExists = HasAttachmentInCurrentList(
                                originalFileName,
                                fileSizeBytes,
                                contentType
                            );

                            if (alreadyExists)
                            {
                                skippedCount++;
                                continue;
                            }

                            // Kept in UTC on the pending upload and in local time on the display
                            // item.
                            DateTime createdAtUtc = DateTime.UtcNow;
                            DateTime createdAtLocal = ToDisplayLocalTime(createdAtUtc);

                            // The Token links this upload to its display item, which is how
                            // RenameAttachment finds it later; the bytes stay in memory until
                            // saving.
                            PendingAttachmentUpload pending = new PendingAttachmentUpload
                            {
                                Token = Guid.NewGuid().ToString("N"),
                                FileName = originalFileName,
                                ContentType = contentType,
                                SizeBytes = fileSizeBytes,
                                CreatedAtUtc = createdAtUtc,
                                CreatedAtLocal = createdAtLocal,
                                FullPath = selectedKey,
                                Bytes = fileBytes
                            };

                            _pendingAttachmentUploads.Add(pending);

                            // A null AttachmentId with IsPending true marks the item as unsaved,
                            // which sends OpenAttachment and RenameAttachment down their local
                            // paths.
                            _attachments.Add(new AttachmentItem
                            {
                                AttachmentId = null,
                                FileName = originalFileName,
                                ContentType = contentType,
                                SizeBytes = fileSizeBytes,
                                SizeDisplay = FormatSize(fileSizeBytes),
                                CreatedAt = createdAtLocal,
                                FullPath = selectedKey,
                                IsPending = true,
                                PendingToken = pending.Token
                            });

                            addedCount++;
                        }
                        catch
                        {
                            // An unexpected error on one file counts it as skipped and moves on to
                            // the next file.
                            skippedCount++;
                        }
                    }

                    // Each file adds to exactly one counter; e.g. three files with one duplicate
                    // give added 2 and skipped 1, so the mixed message is shown.
                    if (addedCount > 0 && skippedCount > 0)
                    {
                        SaveStatusMessage = "تمت إضافة المرفقات الجديدة وتخطي الملفات المكررة — اضغط حفظ القضية لتثبيتها ✅";
                    }
                    else if (addedCount > 0)
                    {
                        SaveStatusMessage = "تمت إضافة المرفقات إلى القائمة — اضغط حفظ القضية لتثبيتها ✅";
                    }
                    else if (skippedCount > 0)
                    {
                        SaveStatusMessage = "لم تتم إضافة أي مرفق جديد لأن العناصر المختارة مكررة أو غير صالحة ❗";
                    }
                }
                finally
                {
                    IsBusy = false;
                    RaiseCommandsCanExecuteChanged();
                }
            }
            catch
            {
                // Only makes sure IsBusy is released.
                try { IsBusy = false; } catch { }
            }
        }
        /// <summary>
        /// فتح مرفق محفوظ داخل قاعدة البيانات بدون أن تظهر أخطاء غير مفهومة للمستخدم.
        /// </summary>
        private async void OpenAttachment(AttachmentItem a)
        {
            // An unsaved item opens from its local path; a saved one has its bytes read from the
            // database, written to a temp file and opened with the shell's default program.
            if (IsBusy)
                return;

            try
            {
                // ResolveAttachment may replace the argument, and a null result ends the call.
                a = ResolveAttachment(a);
                if (a == null) return;

                // ✅ NULL لا يمنع فتح الملف المحلي
                int attId = a.AttachmentId ?? 0;

                // مرفق لم يُحفظ بعد (إضافة بدون Save) => فتح من مسار محلي
                if (attId <= 0)
                {
                    try
                    {
                        // A pending item whose path is empty or no longer exists gets a status
                        // message instead.
                        if (!string.IsNullOrWhiteSpace(a.FullPath) && File.Exists(a.FullPath))
                        {
                            Process.Start(new ProcessStartInfo
                            {
                                FileName = a.FullPath,
                                UseShellExecute = true
                            });
                            return;
                        }
                    }
                    catch { }

                    SaveStatusMessage = "لا يمكن فتح هذا المرفق (غير محفوظ بعد) ❗";
                    return;
                }

                // Busy only for the database path; the local open above never sets IsBusy.
                IsBusy = true;

                AppDbContext db = null;
                bool shouldDispose = false;

                try
                {
                    db = GetDb(out shouldDispose);

                    // نقرأ المرفق من DB ونخرج bytes ثم نحفظه في TEMP
                    var dbAtt = await db.Set<LegalCaseAttachment>()
                        .AsNoTracking()
                        .FirstOrDefaultAsync(x => x.Id == attId);

                    if (dbAtt == null)
                    {
                        SaveStatusMessage = "المرفق غير موجود في قاعدة البيانات ❌";
                        return;
                    }

                    // جلب Bytes من الحقل المتوفر فعليًا
                    byte[] bytes = TryGetBytesProp(dbAtt,
                        "FileData", "Content", "Bytes", "Data", "FileContent", "FileBytes")
                        ?? Array.Empty<byte>();

                    // No readable byte field or zero bytes ends with a message, and nothing is
                    // written to disk.
                    if (bytes.Length == 0)
                    {
                        SaveStatusMessage = "المرفق فارغ أو لا يحتوي بيانات ❌";
                        return;
                    }

                    // اسم الملف
                    string origName =
                        TryGetStringProp(dbAtt, "FileName", "Name", "OriginalFileName", "DisplayName") ??
                        a.FileName ?? ("Attachment_" + attId);

                    try
                    {
                        // Splits on invalid file-name characters and rejoins with underscores,
                        // e.g. "a:b.pdf" becomes "a_b.pdf"; a name made only of invalid characters
                        // becomes Attachment_ plus the id.
                        origName = string.Join("_", origName.Split(Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries));
                        if (string.IsNullOrWhiteSpace(origName))
                            origName = "Attachment_" + attId;
                    }
                    catch { origName = "Attachment_" + attId; }

                    // امتداد مناسب لو ينقصه
                    if (string.IsNullOrWhiteSpace(Path.GetExtension(origName)))
                    {
                        try
                        {
                            string ct =
                                TryGetStringProp(dbAtt, "ContentType", "MimeType", "ContentMimeType") ??
                                a.ContentType;

                            if (!string.IsNullOrWhiteSpace(ct))
                            {
                                // The first matching fragment wins, so order matters, e.g.
                                // "application/vnd.ms-excel" gets .xls while a spreadsheetml type
                                // gets .xlsx; an unmatched type leaves the name without an
                                // extension.
                                if (ct.Contains("pdf", StringComparison.OrdinalIgnoreCase)) origName += ".pdf";
                                else if (ct.Contains("png", StringComparison.OrdinalIgnoreCase)) origName += ".png";
                                else if (ct.Contains("jpeg", StringComparison.OrdinalIgnoreCase) || ct.Contains("jpg", StringComparison.OrdinalIgnoreCase)) origName += ".jpg";
                                else if (ct.Contains("msword", StringComparison.OrdinalIgnoreCase)) origName += ".doc";
                                else if (ct.Contains("wordprocessingml", StringComparison.OrdinalIgnoreCase)) origName += ".docx";
                                else if (ct.Contains("spreadsheetml", StringComparison.OrdinalIgnoreCase)) origName += ".xlsx";
                                else if (ct.Contains("excel", StringComparison.OrdinalIgnoreCase)) origName += ".xls";
                                else if (ct.Contains("text", StringComparison.OrdinalIgnoreCase)) origName += ".txt";
                            }
                        }
                        catch { }
                    }

                    // A fixed subfolder of the user's temp directory, created if it does not
                    // already exist.
                    string tempDir = Path.Combine(Path.GetTempPath(), "IxreNor", "LegalCaseAttachments");
                    Directory.CreateDirectory(tempDir);

                    // The id prefix keeps same-named attachments apart, e.g. id 42 and
                    // "report.pdf" give "42_report.pdf"; opening the same attachment again
                    // overwrites that file.
                    string tempPath = Path.Combine(tempDir, attId + "_" + origName);

                    File.WriteAllBytes(tempPath, bytes);
                    // The item now points at the temp copy.
                    a.FullPath = tempPath;

                    try
                    {
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = tempPath,
                            UseShellExecute = true
                        });
                    }
                    catch
                    {
                        // Only a failed launch gets a message; other errors here go to the outer
                        // catch without one.
                        SaveStatusMessage = "تعذر فتح الملف على الجهاز ❌";
                    }
                }
                finally
                {
                    // Cleanup runs on the early returns as well.
                    if (shouldDispose) db?.Dispose();
                    IsBusy = false;
                }
            }
            catch
            {
                try { IsBusy = false; } catch { }
            }
        }
        /// <summary>
        /// إعادة تسمية مرفق (اسم العرض FileName في القائمة)
        /// </summary>
        private async void RenameAttachment(AttachmentItem a)
        {
            // An unsaved item is renamed in memory on both its display item and pending upload; a
            // saved one is renamed in the database, and on screen only after the save.
            if (IsBusy)
                return;

            try
            {
                a = ResolveAttachment(a);
                if (a == null) return;

                if (!CanEdit)
                {
                    SaveStatusMessage = "ليس لديك صلاحية تعديل هذه القضية ❌";
                    return;
                }

                // إدخال سريع بسيط
                string oldName = a.FileName ?? string.Empty;
                string newName = null;

                try
                {
                    newName = Microsoft.VisualBasic.Interaction.InputBox(
                        "اكتب الاسم الجديد للمرفق:",
                        "إعادة تسمية المرفق",
                        oldName,
                        -1, -1);
                }
                catch
                {
                    newName = null;
                }

                // InputBox returns an empty string on cancel, so cancelling and blank input both
                // end here with no change.
                if (string.IsNullOrWhiteSpace(newName))
                    return;

                // Trimmed after the blank check, so surrounding spaces never reach the stored
                // name.
                newName = newName.Trim();

                // ✅ NULL لا يمنع إعادة التسمية لو هو مرفق مؤقت
                int attId = a.AttachmentId ?? 0;

                // مرفق لم يُحفظ بعد (إضافة بدون Save) => نحدث العرض فقط
                if (attId <= 0)
                {
                    a.FileName = newName;

                    // Found by the token set when the file was added, so the name saved later
                    // matches the displayed one.
                    LegalCasesWizardViewModel.PendingAttachmentUpload pending = FindPendingAttachmentByToken(a.PendingToken);
                    if (pending != null)
                        pending.FileName = newName;

                    SaveStatusMessage = "تمت إعادة تسمية المرفق في القائمة — اضغط حفظ لتثبيتها ✅";
                    return;
                }

                IsBusy = true;

                AppDbContext db = null;
                bool shouldDispose = false;

                try
                {
                    db = GetDb(out shouldDispose);

                    // Loaded with tracking, unlike in OpenAttachment, so the property changes
                    // below are saved.
                    var dbAtt = await db.Set<LegalCaseAttachment>()
                        .FirstOrDefaultAsync(x => x.Id == attId);

                    if (dbAtt == null)
                    {
                        SaveStatusMessage = "المرفق غير موجود في قاعدة البيانات ❌";
                        return;
                    }

                    // The new name is offered to all four candidate name properties through
                    // TrySetPropValue.
                    TrySetPropValue(dbAtt, "FileName", newName);
                    TrySetPropValue(dbAtt, "Name", newName);
                    TrySetPropValue(dbAtt, "OriginalFileName", newName);
                    TrySetPropValue(dbAtt, "DisplayName", newName);

                    await db.SaveChangesAsync();

                    // The displayed name changes only after SaveChangesAsync succeeds.
                    a.FileName = newName;
                    SaveStatusMessage = "تمت إعادة التسمية ✅";
                }
                finally
                {
                    if (shouldDispose) db?.Dispose();
                    IsBusy = false;
                }
            }
            catch
            {
                // The method is async void, so this catch keeps failures from escaping and resets
                // IsBusy.
                try { IsBusy = false; } catch { }
            }
        }
    }
}
