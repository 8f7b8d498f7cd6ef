/*
 * Shows and stores the files attached to a legal case, and checks whether a lawyer is linked to a
 * customer, reading and writing entity properties by name because attachment columns can be named
 * in several ways. LoadAttachmentsForCaseAsync reads a case's attachment rows, hides duplicates by
 * a name, size and content-type key, and fills _attachments with local times and readable sizes.
 * PersistPendingAttachmentsAsync later writes the files queued in _pendingAttachmentUploads once
 * the case has an id, skipping any whose key is already stored, then clears the queue.
 * ReloadAttachmentsSafeAsync reruns the load for EditingLegalCaseId. IsCoLawyerLinkExistsDynamic
 * finds a link entity by type name and queries it through reflection and expression trees.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Linq.Expressions;
using Expression = System.Linq.Expressions.Expression;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using IxreNor.Entities;
using IxreNor.Infrastructure;
using IxreNor.Helpers;
using IxreNor.Services;

namespace IxreNor.ViewModels
{
    public sealed partial class LegalCasesWizardViewModel : INotifyPropertyChanged
    {
#region Cross-customer collaboration

        // Dynamic check to avoid compile-time dependency on exact entity names/DbSet properties
        private static bool IsCoLawyerLinkExistsDynamic(Microsoft.EntityFrameworkCore.DbContext db, int customerId, int userId)
        {
            // Picks a model entity type by name, gets its set through Set<T>(), casts it to a
            // typed query and runs Any(x => CustomerId == customerId && UserId == userId) on the
            // database. Any failure at any step, or any exception, gives false, so false means
            // either no link or no usable link entity.
            try
            {
                // Ids of zero or below never match, so the query is skipped.
                if (db == null || customerId <= 0 || userId <= 0) return false;

                // Tried in two passes for each entity type: an exact match with case ignored, then
                // a substring match.
                var candidates = new[]
                {
                    "CustomerCoLawyer", "CustomerCoLawyers", "CustomerLawyer", "CustomerLawyerLink", "CustomerLawyerLinks",
                    "CustomerSharedLawyer", "CustomerSharedLawyers", "CustomerLawyerAssignment", "CustomerLawyerAssignments"
                };

                // find an entity type that looks like the link entity
                var et = db.Model.GetEntityTypes()
                    .FirstOrDefault(x =>
                    {
                        try
                        {
                            // Entity types with no CLR type give an empty name and are rejected.
                            var n = x.ClrType?.Name ?? string.Empty;
                            if (string.IsNullOrWhiteSpace(n)) return false;
                            foreach (var c in candidates)
                            {
                                if (string.Equals(n, c, StringComparison.OrdinalIgnoreCase)) return true;
                            }
                            // fallback: name contains one of candidates
                            foreach (var c in candidates)
                            {
                                // FirstOrDefault runs both passes on each type before moving on,
                                // so a type named, for example, CustomerLawyerLinkHistory matches
                                // by substring and wins if it comes before an exact match in model
                                // order.
                                if (!string.IsNullOrWhiteSpace(c) && n.IndexOf(c, StringComparison.OrdinalIgnoreCase) >= 0) return true;
                            }
                            return false;
                        }
                        catch { return false; }
                    });

                if (et == null || et.ClrType == null) return false;

                // Get DbSet<T> via reflection: db.Set<T>()
                var setObj = InvokeDbSetByType(db, et.ClrType);
                // The non-generic IQueryable is needed as the source for Queryable.Cast below.
                if (setObj is not IQueryable query) return false;

                // Build: query.Cast<T>()
                var castMethod = typeof(System.Linq.Queryable).GetMethods()
                    .FirstOrDefault(m => m.Name == "Cast" && m.IsGenericMethodDefinition && m.GetParameters().Length == 1);

                if (castMethod == null) return false;

                // The typed query lets the predicate below be applied with the entity type as T.
                var castQuery = castMethod.MakeGenericMethod(et.ClrType).Invoke(null, new object[] { query }) as IQueryable;
                if (castQuery == null) return false;

                // param x
                var p = Expression.Parameter(et.ClrType, "x");

                // x.CustomerId == customerId AND x.UserId == userId
                Expression customerEquals = MakeIntPropEquals(p, "CustomerId", customerId);
                // Each side reads the column through EF.Property, so the entity does not need C#
                // properties with these names for the expression to compile.
                Expression userEquals = MakeIntPropEquals(p, "UserId", userId);
                BinaryExpression body = Expression.AndAlso(customerEquals, userEquals);

                // Expression.Lambda with an explicit Func<T,bool> type gives an
                // Expression<Func<T,bool>>, which is what Queryable.Any expects.
                var lambda = Expression.Lambda(typeof(Func<,>).MakeGenericType(et.ClrType, typeof(bool)), body, p);

                // Any(lambda)
                var anyMethod = typeof(System.Linq.Queryable).GetMethods()
                    .FirstOrDefault(m => m.Name == "Any" && m.IsGenericMethodDefinition && m.GetParameters().Length == 2);

                if (anyMethod == null) return false;

                var anyCall = anyMethod.MakeGenericMethod(et.ClrType).Invoke(null, new object[] { castQuery, lambda });
                // Any result that is not a boxed true counts as no link.
                return anyCall is bool b && b;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the set for a runtime type by calling the public, generic, parameterless Set
        /// method closed over that type, or null on bad input, when no such method is found, or
        /// when the call throws.
        /// </summary>
        private static object InvokeDbSetByType(Microsoft.EntityFrameworkCore.DbContext db, Type entityClrType)
        {
            try
            {
                if (db == null || entityClrType == null) return null;

                // find the generic, parameterless Set<T>() method
                var setOpen = typeof(Microsoft.EntityFrameworkCore.DbContext).GetMethods(BindingFlags.Instance | BindingFlags.Public)
                    .FirstOrDefault(m => m.Name == "Set" && m.IsGenericMethodDefinition && m.GetParameters().Length == 0);

                if (setOpen == null) return null;

                // Invoke wraps exceptions from Set, and the catch below turns them into null.
                return setOpen.MakeGenericMethod(entityClrType).Invoke(db, null);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Builds (int)(EF.Property&lt;int?&gt;(x, propName) ?? 0) == value. A null column becomes
        /// 0, which never equals the positive ids the caller has checked.
        /// </summary>
        private static Expression MakeIntPropEquals(ParameterExpression param, string propName, int value)
        {
            // (int)(EF.Property<int?>(x, "PropName") ?? 0) == value
            var efType = typeof(Microsoft.EntityFrameworkCore.EF);
            // First throws if no matching EF.Property is found; the caller's catch turns that into
            // false.
            var efPropOpen = efType.GetMethods(BindingFlags.Static | BindingFlags.Public)
                .First(m => m.Name == "Property" && m.IsGenericMethodDefinition && m.GetParameters().Length == 2);

            return Expression.Equal(Expression.Convert(Expression.Coalesce(Expression.Call(efPropOpen.MakeGenericMethod(typeof(int?)), param, Expression.Constant(propName)), Expression.Constant(0, typeof(int?))), typeof(int)), Expression.Constant(value, typeof(int)));
        }
#endregion

        /// <summary>
        /// Scales by powers of 1024 and prints with the invariant culture, so the decimal separator
        /// is always a dot. Examples: 1023 gives "1023 B", 1536 gives "1.5 KB", 5242880 gives "5
        /// MB".
        /// </summary>
        private static string FormatSize(long bytes)
        {
            try
            {
                // Negative sizes show as "0 B".
                if (bytes < 0) bytes = 0;
                if (bytes < 1024) return $"{bytes.ToString("0", CultureInfo.InvariantCulture)} B";
                // "0.##" keeps at most two decimals, so 1100 bytes is 1.07421875 KB and prints
                // "1.07 KB".
                if (bytes < 1024L * 1024) return $"{(bytes / 1024.0).ToString("0.##", CultureInfo.InvariantCulture)} KB";
                if (bytes < 1024L * 1024 * 1024) return $"{(bytes / (1024.0 * 1024.0)).ToString("0.##", CultureInfo.InvariantCulture)} MB";
                return $"{(bytes / (1024.0 * 1024.0 * 1024.0)).ToString("0.##", CultureInfo.InvariantCulture)} GB";
            }
            catch { return bytes.ToString(CultureInfo.InvariantCulture); }
        }

        /// <summary>
        /// Maps a file extension to a MIME type for a small fixed set of formats; anything else,
        /// blank or without an extension gives application/octet-stream.
        /// </summary>
        private static string GuessContentType(string filePath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(filePath)) return "application/octet-stream";
                var ext = Path.GetExtension(filePath);
                if (string.IsNullOrWhiteSpace(ext)) return "application/octet-stream";
                // Lowercasing makes the match case-insensitive, so "Scan.PDF" gives
                // application/pdf.
                ext = ext.Trim().ToLowerInvariant();
                switch (ext)
                {
                    case ".pdf": return "application/pdf";
                    case ".png": return "image/png";
                    case ".jpg":
                    case ".jpeg": return "image/jpeg";
                    case ".gif": return "image/gif";
                    case ".bmp": return "image/bmp";
                    case ".webp": return "image/webp";
                    case ".doc": return "application/msword";
                    case ".docx": return "application/vnd.openxmlformats-officedocument.wordprocessingml.document";
                    case ".xls": return "application/vnd.ms-excel";
                    case ".xlsx": return "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
                    case ".txt": return "text/plain";
                    case ".zip": return "application/zip";
                    default: return "application/octet-stream";
                }
            }
            catch { return "application/octet-stream"; }
        }

        /// <summary>
        /// Turns a stored time into local time for display; Local values pass through unchanged and
        /// any failure returns the input unchanged.
        /// </summary>
        private static DateTime ToDisplayLocalTime(DateTime value)
        {
            try
            {
                // DateTime.MinValue cannot be converted with ToLocalTime()
                if (value == DateTime.MinValue) return value;

                // If kind is unspecified, treat it as UTC to avoid exceptions.
                if (value.Kind == DateTimeKind.Local) return value;
                // For example, 10:00 UTC shows as 13:00 on a machine three hours ahead of UTC.
                if (value.Kind == DateTimeKind.Utc) return value.ToLocalTime();

                // Unspecified -> Utc -> Local
                return DateTime.SpecifyKind(value, DateTimeKind.Utc).ToLocalTime();
            }
            catch { return value; }
        }

        /// <summary>
        /// Builds the duplicate key from trimmed, upper-cased name and content type around the raw
        /// size. For example, " Scan.pdf", 2048, "application/pdf" gives
        /// "SCAN.PDF|2048|APPLICATION/PDF", and a null name or type leaves that part empty.
        /// </summary>
        private static string BuildAttachmentKey(string fileName, long sizeBytes, string contentType)
        {
            try
            {
                var fn = (fileName ?? string.Empty).Trim().ToUpperInvariant();
                var ct = (contentType ?? string.Empty).Trim().ToUpperInvariant();
                return $"{fn}|{sizeBytes.ToString(CultureInfo.InvariantCulture)}|{ct}";
            }
            catch
            {
                // Fallback keeps the untrimmed, original-case values.
                return $"{fileName ?? string.Empty}|{sizeBytes.ToString(CultureInfo.InvariantCulture)}|{contentType ?? string.Empty}";
            }
        }

        /// <summary>
        /// Scans the displayed list, rebuilding each item's key, so the cost grows with the list
        /// length.
        /// </summary>
        private bool HasAttachmentInCurrentList(string fileName, long sizeBytes, string contentType)
        {
            try
            {
                var key = BuildAttachmentKey(fileName, sizeBytes, contentType);
                // Both sides go through BuildAttachmentKey, so case and surrounding spaces in name
                // or type do not matter.
                return _attachments.Any(x => BuildAttachmentKey(x.FileName, x.SizeBytes, x.ContentType) == key);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Looks up a queued upload by token with case ignored; blank tokens or any error give
        /// null.
        /// </summary>
        private PendingAttachmentUpload FindPendingAttachmentByToken(string token)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(token)) return null;
                return _pendingAttachmentUploads.FirstOrDefault(x => string.Equals(x.Token, token, StringComparison.OrdinalIgnoreCase));
            }
            catch
            {
                return null;
            }
        }


        /// <summary>
        /// Returns the first property in propNames whose value is a non-empty byte array, or an
        /// enumerable whose items can be turned into bytes; otherwise null.
        /// </summary>
        private static byte[] TryGetBytesProp(object obj, params string[] propNames)
        {
            try
            {
                foreach (var p in propNames)
                {
                    var v = TryGetPropValue(obj, p);
                    if (v == null) continue;

                    // An empty byte array fails this test but is an IEnumerable, so it falls to
                    // the loop below, yields no items and the next name is tried.
                    if (v is byte[] b && b.Length > 0) return b;

                    // Some providers may store as char[] or other enumerable types
                    if (v is IEnumerable e && v is not string)
                    {
                        try
                        {
                            var list = new System.Collections.Generic.List<byte>();
                            foreach (var item in e)
                            {
                                try
                                {
                                    if (item == null) continue;
                                    if (item is byte bb) list.Add(bb);
                                    else
                                    {
                                        // Items that cannot become a byte are dropped one by one,
                                        // so an int array {1, 2, 300} gives {1, 2}.
                                        var by = System.Convert.ToByte(item, System.Globalization.CultureInfo.InvariantCulture);
                                        list.Add(by);
                                    }
                                }
                                catch { }
                            }
                            if (list.Count > 0) return list.ToArray();
                        }
                        catch { }
                    }
                }
            }
            catch { }
            return null;
        }


        /// <summary>
        /// Fills _attachments for one case from stored rows. It tries a query filtered by
        /// LegalCaseId, then falls back to loading every row and filtering in memory. Rows with the
        /// same key are shown once, newest first when the first query works. Errors are swallowed,
        /// so the list may be empty or partly filled.
        /// </summary>
        private async Task LoadAttachmentsForCaseAsync(AppDbContext db, int legalCaseId)
        {
            try
            {
                // Reset selection + list FIRST so UI never keeps stale items when opening a new case / creating one
                SelectedAttachment = null;
                // Clearing comes before the id check so a case without an id shows an empty list.
                _attachments.Clear();

                if (legalCaseId <= 0) return;

                // IMPORTANT: attachments may not be configured as a direct navigation on LegalCase,
                // and different revisions use different FK property names.
                // Use AsNoTracking and tolerant filters.
                List<LegalCaseAttachment> rows;

                try
                {
                    // AsNoTracking keeps these read-only rows out of the change tracker, so a
                    // later SaveChangesAsync on the same context does not see them.
                    rows = await db.Set<LegalCaseAttachment>()
                        .AsNoTracking()
                        .Where(x => x.LegalCaseId == legalCaseId)
                        .OrderByDescending(x => x.CreatedAtUtc)
                        .ToListAsync();
                }
                catch
                {
                    // Fallback: in case the FK property name is different in this revision
                    rows = (await db.Set<LegalCaseAttachment>()
                        .AsNoTracking()
                        .ToListAsync())
                        .Where(x =>
                        {
                            try
                            {
                                // The first int value found among these names counts as the parent
                                // id; none found gives 0, which never equals the positive case id.
                                var parentId = TryGetIntProp(x, "LegalCaseId", "CaseId", "ContractId", "ParentId");
                                return parentId.GetValueOrDefault() == legalCaseId;
                            }
                            catch { return false; }
                        })
                        .ToList();
                }

                // Hide duplicates in UI (case-insensitive + same size + same content type)
                var dedupKeySet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // Rows are visited in query order, so the first row of a duplicate set is the one
                // kept.
                foreach (var x in rows)
                {
                    if (x == null) continue;

                    // A missing id gives 0, which later becomes a null AttachmentId.
                    var id = TryGetIntProp(x, "Id") ?? 0;

                    // These properties may be named differently depending on the project revision
                    var fileName = TryGetStringProp(x, "FileName", "Name", "OriginalFileName", "DisplayName");
                    var contentType = TryGetStringProp(x, "ContentType", "MimeType", "ContentMimeType");

                    // Size stays 0 when no size property exists or it cannot be converted to long.
                    long size = 0;
                    try
                    {
                        var v = TryGetPropValue(x, "SizeBytes")
                             ?? TryGetPropValue(x, "FileSizeBytes")
                             ?? TryGetPropValue(x, "FileSize");
                        if (v != null) size = Convert.ToInt64(v, CultureInfo.InvariantCulture);
                    }
                    catch { size = 0; }

                    // Created timestamp can also vary by revision
                    DateTime created = DateTime.MinValue;
                    // Takes the first non-null value among these names. Strings are parsed with
                    // the invariant culture and values that do not parse leave MinValue.
                    try
                    {
                        var v = TryGetPropValue(x, "CreatedAtUtc")
                             ?? TryGetPropValue(x, "CreatedAt")
                             ?? TryGetPropValue(x, "UploadedAt")
                             ?? TryGetPropValue(x, "CreatedOn");
                        if (v is DateTime dt) created = dt;
                        else if (v != null)
                        {
                            try
                            {
                                var s = Convert.ToString(v, CultureInfo.InvariantCulture);
                                if (!string.IsNullOrWhiteSpace(s) && DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var parsedDate))
                                    created = parsedDate;
                            }
                            catch { }
                        }
                    }
                    catch { }

                    // A row with no readable time shows the load time instead, so it never shows
                    // MinValue.
                    if (created == DateTime.MinValue) created = DateTime.UtcNow;

                    // Display as local time.
                    created = ToDisplayLocalTime(created);

                    // The fallback label with the id is used when no file name property has a
                    // value.
                    var displayName = fileName ?? (id > 0 ? $"مرفق #{id}" : "مرفق");
                    var dedupKey = BuildAttachmentKey(displayName, size, contentType);
                    // The key uses the display name, so nameless rows with the same id label, size
                    // and type count as one.
                    if (!dedupKeySet.Add(dedupKey))
                    {
                        continue;
                    }

                    _attachments.Add(new AttachmentItem
                    {
                        AttachmentId = id > 0 ? id : (int?)null,
                        FileName = displayName,
                        ContentType = contentType,
                        SizeBytes = size,
                        SizeDisplay = FormatSize(size),
                        CreatedAt = created,
                        FullPath = null,
                        IsPending = false,
                        PendingToken = null
                    });
                }
            }
            catch
            {
                // ignore - attachments are optional
            }
            finally
            {
                // Runs even when loading fails, so command states follow the new list.
                RaiseCommandsCanExecuteChanged();
            }
        }

        /// <summary>
        /// Writes queued uploads as rows for a case that now has an id, in one SaveChangesAsync.
        /// Queued files already stored under the same key, or repeated in the queue, are skipped.
        /// An error on one file skips only that file, while a failed save throws to the caller and
        /// leaves the queue intact.
        /// </summary>
        private async Task PersistPendingAttachmentsAsync(AppDbContext db, int legalCaseId)
        {
            // Nothing is done until the case exists and at least one file is queued.
            if (legalCaseId <= 0 || _pendingAttachmentUploads.Count == 0) return;

            List<LegalCaseAttachment> existingRows;
            try
            {
                existingRows = await db.Set<LegalCaseAttachment>()
                    .AsNoTracking()
                    .Where(x => x.LegalCaseId == legalCaseId)
                    .ToListAsync();
            }
            catch
            {
                // Same fallback as in LoadAttachmentsForCaseAsync: load all rows and match the
                // first parent id found by name.
                existingRows = (await db.Set<LegalCaseAttachment>().AsNoTracking().ToListAsync())
                    .Where(x =>
                    {
                        try
                        {
                            var parentId = TryGetIntProp(x, "LegalCaseId", "CaseId", "ContractId", "ParentId");
                            return parentId.GetValueOrDefault() == legalCaseId;
                        }
                        catch { return false; }
                    })
                    .ToList();
            }

            // Keys of rows already stored for this case, built the same way as for queued files.
            var existingSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var x in existingRows)
            {
                if (x == null) continue;
                var fn = TryGetStringProp(x, "FileName", "Name", "OriginalFileName", "DisplayName");
                var ct = TryGetStringProp(x, "ContentType", "MimeType", "ContentMimeType");
                long ss = 0;
                try
                {
                    var v = TryGetPropValue(x, "SizeBytes")
                         ?? TryGetPropValue(x, "FileSizeBytes")
                         ?? TryGetPropValue(x, "FileSize");
                    if (v != null) ss = Convert.ToInt64(v, CultureInfo.InvariantCulture);
                }
                catch { ss = 0; }
                existingSet.Add(BuildAttachmentKey(fn, ss, ct));
            }

            int currentUserId = 0;
            // A missing or failing user lookup gives 0, and the creator properties are then left
            // unset.
            try { currentUserId = GetCurrentUserIdSafe(); } catch { currentUserId = 0; }

            // Drops entries with no bytes and keeps the first entry for each key.
            var pendingSnapshot = _pendingAttachmentUploads
                .Where(x => x != null && x.Bytes != null && x.Bytes.Length > 0)
                .GroupBy(x => BuildAttachmentKey(x.FileName, x.SizeBytes, x.ContentType), StringComparer.OrdinalIgnoreCase)
                .Select(x => x.First())
                .ToList();

            foreach (var p in pendingSnapshot)
            {
                try
                {
                    var dedupKey = BuildAttachmentKey(p.FileName, p.SizeBytes, p.ContentType);
                    // Files already stored for the case are not written again.
                    if (existingSet.Contains(dedupKey)) continue;

                    var row = new LegalCaseAttachment();

                    // Each value is tried under every candidate name the rows may use, matching
                    // the names read in LoadAttachmentsForCaseAsync.
                    TrySetPropValue(row, "LegalCaseId", legalCaseId);
                    TrySetPropValue(row, "CaseId", legalCaseId);
                    TrySetPropValue(row, "ParentId", legalCaseId);

                    TrySetPropValue(row, "FileName", p.FileName);
                    TrySetPropValue(row, "Name", p.FileName);
                    TrySetPropValue(row, "OriginalFileName", p.FileName);
                    TrySetPropValue(row, "DisplayName", p.FileName);

                    TrySetPropValue(row, "ContentType", p.ContentType);
                    TrySetPropValue(row, "MimeType", p.ContentType);
                    TrySetPropValue(row, "ContentMimeType", p.ContentType);

                    // A queued size of 0 or below uses the byte count, for example 4096 bytes
                    // gives 4096. The duplicate key above still uses the queued size.
                    var normalizedSize = p.SizeBytes > 0 ? p.SizeBytes : p.Bytes.Length;

                    TrySetPropValue(row, "SizeBytes", normalizedSize);
                    TrySetPropValue(row, "FileSizeBytes", normalizedSize);
                    TrySetPropValue(row, "FileSize", normalizedSize);

                    TrySetPropValue(row, "CreatedAtUtc", p.CreatedAtUtc);
                    TrySetPropValue(row, "CreatedAt", p.CreatedAtUtc);
                    TrySetPropValue(row, "UploadedAt", p.CreatedAtUtc);
                    TrySetPropValue(row, "CreatedOn", p.CreatedAtUtc);

                    if (currentUserId > 0)
                    {
                        TrySetPropValue(row, "CreatedByUserId", currentUserId);
                        TrySetPropValue(row, "UploadedByUserId", currentUserId);
                        TrySetPropValue(row, "CreatedById", currentUserId);
                    }

                    TrySetPropValue(row, "FileData", p.Bytes);
                    TrySetPropValue(row, "Content", p.Bytes);
                    TrySetPropValue(row, "Bytes", p.Bytes);
                    TrySetPropValue(row, "Data", p.Bytes);
                    TrySetPropValue(row, "FileContent", p.Bytes);
                    TrySetPropValue(row, "FileBytes", p.Bytes);

                    // Only added to the context here; nothing is written until the save below.
                    db.Set<LegalCaseAttachment>().Add(row);
                    existingSet.Add(dedupKey);
                }
                catch
                {
                    // ignore single file persistence error
                }
            }

            // No catch here, so a failed save reaches the caller.
            await db.SaveChangesAsync();
            // Cleared only after a successful save, including entries skipped as duplicates or for
            // errors.
            _pendingAttachmentUploads.Clear();
        }

        /// <summary>
        /// Reloads the list for EditingLegalCaseId, taking a context from GetDb and swallowing any
        /// error.
        /// </summary>
        private async Task ReloadAttachmentsSafeAsync()
        {
            AppDbContext db = null;
            bool shouldDispose = false;

            try
            {
                // No id means an unsaved case, so the list is just emptied.
                int legalId = EditingLegalCaseId ?? 0;
                if (legalId <= 0)
                {
                    SelectedAttachment = null;
                    _attachments.Clear();
                    return;
                }

                // shouldDispose tells whether this method owns the context and must dispose it.
                db = GetDb(out shouldDispose);
                await LoadAttachmentsForCaseAsync(db, legalId);
            }
            catch
            {
                // ignore
            }
            finally
            {
                // A context that GetDb did not mark for disposal is left open.
                if (shouldDispose)
                    db?.Dispose();

                RaiseCommandsCanExecuteChanged();
            }
        }
    }
}
