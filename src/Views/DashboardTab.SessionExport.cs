/*
 * Turns dashboard list items of any shape into DashboardSessionExportRow records, reading their
 * fields through several candidate property names and dropping duplicates across sections by a
 * computed key. The rows feed two outputs: a PDF from whichever ExportLegalSessionsAsync overload
 * on ExportPdfHelper can be called, and an iCalendar text built here with times converted from the
 * Saudi time zone to UTC. Exported files go to an Exports folder beside the application, where
 * they can be opened, shown in Explorer, sent as a WhatsApp link or attached to an email request
 * object that is filled by reflection. Role checks decide who sees the dashboard and who may stop
 * contract tracking, and the contract actions menu uses the second result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using IxreNor;
using IxreNor.Infrastructure.Auth;
using IxreNor.ViewModels;

namespace IxreNor.Views
{
    public partial class DashboardTab : UserControl
    {
        /// <summary>
        /// Appends rows from one dashboard section to result. It skips null items, items that fail
        /// conversion and items whose key is already in seen. The caller passes the same seen set
        /// for every section, so a session listed in two sections is kept only once, under the
        /// first section appended. Its Notes and SourceSectionDisplay then name that first section.
        /// </summary>
        private void AppendSessionRows(
    IEnumerable source,
    string sectionDisplay,
    List<DashboardSessionExportRow> result,
    HashSet<string> seen)
        {
            // A null section adds nothing and does not throw.
            if (source == null)
                return;

            foreach (var item in source)
            {
                if (item == null)
                    continue;

                var row = CreateSessionExportRow(item, sectionDisplay);
                if (row == null)
                    continue;

                var uniqueKey = BuildSessionUniqueKey(row);
                // HashSet.Add returns false for a key already present, so duplicates are skipped
                // without a separate lookup.
                if (!seen.Add(uniqueKey))
                    continue;

                result.Add(row);
            }
        }

        /// <summary>
        /// Builds one export row from an arbitrary list item by passing candidate property names,
        /// in order of preference, to the TryGet helpers, so items from different view models share
        /// one export path. Any exception while reading makes the method return null, and
        /// AppendSessionRows then drops the item.
        /// </summary>
        private DashboardSessionExportRow? CreateSessionExportRow(object rowObj, string sectionDisplay)
        {
            try
            {
                var caseNumber = TryGetStringProperty(rowObj,
                    "CaseNumber", "LegalCaseNumber", "Number");

                var customerName = TryGetStringProperty(rowObj,
                    "CustomerName", "ClientName", "Customer");

                var lawyerName = TryGetStringProperty(rowObj,
                    "LawyerName", "PrimaryLawyerName", "AssignedLawyerName");

                // Candidates run from the most specific display text down to a bare Type property,
                // so a badge text wins over a raw type name when both exist.
                var sessionTypeDisplay = TryGetStringProperty(rowObj,
                    "SessionHeaderBadgeText",
                    "SessionStageNumberDisplay",
                    "SessionTypeDisplay",
                    "SessionType",
                    "TypeDisplay",
                    "Type");

                var caseStatus = TryGetStringProperty(rowObj,
                    "CaseStatus", "Status", "CaseState");

                var litigationLevel = TryGetStringProperty(rowObj,
                    "LitigationLevel", "LevelDisplay", "CaseLevel");

                var actionDescription = TryGetStringProperty(rowObj,
                    "ActionDescription", "Description", "ActionText");

                var dateDisplay = TryGetStringProperty(rowObj,
                    "DateDisplay", "SessionDateDisplay", "DateText");

                var timeText = TryGetStringProperty(rowObj,
                    "TimeText", "SessionTimeText", "TimeDisplay");

                // These two flags override the session type in the title; BuildSessionTitle sets
                // the order in which they apply.
                var isRegisteredCaseFollowUp = TryGetBoolProperty(rowObj, "IsRegisteredCaseFollowUp");
                var isStruckOutCaseFollowUp = TryGetBoolProperty(rowObj, "IsStruckOutCaseFollowUp");

                // The date and time texts are passed along so the resolver can parse them when no
                // date-typed property exists.
                var sessionAt = TryResolveSessionDateTime(rowObj, dateDisplay, timeText);

                var sessionTitle = BuildSessionTitle(
                    caseNumber,
                    customerName,
                    sessionTypeDisplay,
                    isRegisteredCaseFollowUp,
                    isStruckOutCaseFollowUp);

                // Notes collect only the non-blank details, one per line, and always end with the
                // section line, so Notes is never empty even when every other field is blank.
                var notesBuilder = new StringBuilder();

                if (!string.IsNullOrWhiteSpace(actionDescription))
                    notesBuilder.AppendLine(actionDescription);

                if (!string.IsNullOrWhiteSpace(caseStatus))
                    notesBuilder.AppendLine("حالة القضية: " + caseStatus);

                if (!string.IsNullOrWhiteSpace(litigationLevel))
                    notesBuilder.AppendLine("درجة التقاضي: " + litigationLevel);

                if (!string.IsNullOrWhiteSpace(lawyerName))
                    notesBuilder.AppendLine("المحامي: " + lawyerName);

                notesBuilder.AppendLine("القسم: " + sectionDisplay);

                // SessionAt and StartAt get the same resolved value. SessionDate uses the display
                // text as shown on screen and formats the resolved time only when there is no
                // display text, so a resolved 14:30 session without display text gets the
                // "yyyy-MM-dd HH:mm" form ending in 14:30.
                return new DashboardSessionExportRow
                {
                    SessionId = TryGetIntProperty(rowObj, "SessionId", "LegalCaseSessionId", "Id"),
                    LegalCaseId = TryGetIntProperty(rowObj, "LegalCaseId", "CaseId", "Id"),
                    CaseNumber = caseNumber,
                    CustomerName = customerName,
                    LawyerName = lawyerName,
                    SessionTypeDisplay = sessionTypeDisplay,
                    CaseStatus = caseStatus,
                    LitigationLevel = litigationLevel,
                    ActionDescription = actionDescription,
                    DateDisplay = dateDisplay,
                    TimeText = timeText,
                    IsRegisteredCaseFollowUp = isRegisteredCaseFollowUp,
                    IsStruckOutCaseFollowUp = isStruckOutCaseFollowUp,
                    SourceSectionDisplay = sectionDisplay,
                    SessionAt = sessionAt,
                    StartAt = sessionAt,
                    SessionDate =
                        !string.IsNullOrWhiteSpace(dateDisplay)
                            ? dateDisplay
                            : sessionAt?.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                    SessionTitle = sessionTitle,
                    Notes = notesBuilder.ToString().Trim()
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Produces the dedupe key for AppendSessionRows. A positive SessionId identifies the row
        /// on its own, so SessionId 42 gives "S:42" whatever the other fields hold. Without one,
        /// the key joins case, date, type and action, so two follow-ups of the same case at the
        /// same minute stay apart only if their type or action text differs.
        /// </summary>
        private static string BuildSessionUniqueKey(DashboardSessionExportRow row)
        {
            if (row.SessionId > 0)
                return "S:" + row.SessionId.ToString(CultureInfo.InvariantCulture);

            // The case id is used before the case number; with neither, the case part is empty and
            // the key rests on the remaining parts.
            var caseKey = row.LegalCaseId > 0
                ? row.LegalCaseId.ToString(CultureInfo.InvariantCulture)
                : row.CaseNumber ?? string.Empty;

            // At minute precision, two rows resolved to the same minute share this part even if
            // their seconds differ. The display text is used only when no time was resolved.
            var dateKey = row.SessionAt?.ToString("yyyyMMddHHmm", CultureInfo.InvariantCulture)
                       ?? row.DateDisplay
                       ?? string.Empty;

            var typeKey = row.SessionTypeDisplay ?? string.Empty;
            var actionKey = row.ActionDescription ?? string.Empty;

            return $"C:{caseKey}|D:{dateKey}|T:{typeKey}|A:{actionKey}";
        }

        /// <summary>
        /// Builds the row title. The lead part goes by precedence: struck-out follow-up, then
        /// registered follow-up, then the session type text, then a generic session label. The
        /// case-number and customer parts are added only when present, and all parts are joined
        /// with " - ", so a type text with a case number and no customer yields two parts.
        /// </summary>
        private static string BuildSessionTitle(
    string caseNumber,
    string customerName,
    string sessionTypeDisplay,
    bool isRegisteredCaseFollowUp,
    bool isStruckOutCaseFollowUp)
        {
            var parts = new List<string>();

            if (isStruckOutCaseFollowUp)
            {
                parts.Add("متابعة قضية مشطوبة");
            }
            else if (isRegisteredCaseFollowUp)
            {
                parts.Add("متابعة قضية مسجلة");
            }
            else if (!string.IsNullOrWhiteSpace(sessionTypeDisplay))
            {
                parts.Add(sessionTypeDisplay);
            }
            else
            {
                parts.Add("جلسة قانونية");
            }

            if (!string.IsNullOrWhiteSpace(caseNumber))
                parts.Add("قضية رقم " + caseNumber);

            if (!string.IsNullOrWhiteSpace(customerName))
                parts.Add("العميل: " + customerName);

            return string.Join(" - ", parts.Where(p => !string.IsNullOrWhiteSpace(p)));
        }

        /// <summary>
        /// Resolves the session moment from the first date-typed property found among the
        /// candidates, or else by parsing the date display text. The separate time text fills in
        /// the time only when the found value sits exactly at midnight, which is read as no stored
        /// time. For example, a property value at 00:00 plus a time text that ParseTimeText reads
        /// as 10:30 gives that date at 10:30, while a value at 09:15 is kept as it is. Returns null
        /// when neither source yields a date.
        /// </summary>
        private static DateTime? TryResolveSessionDateTime(object rowObj, string dateDisplay, string timeText)
        {
            var dt = TryGetDateTimeProperty(rowObj,
                "SessionAt",
                "SessionDateTime",
                "SessionDate",
                "NextSessionDate",
                "StartAt",
                "StartTime",
                "DateTime");

            var ts = ParseTimeText(timeText);

            if (dt.HasValue)
            {
                if (dt.Value.TimeOfDay == TimeSpan.Zero && ts.HasValue)
                    return dt.Value.Date.Add(ts.Value);

                return dt;
            }

            // Any time inside the parsed date text is replaced by the time text when that parses;
            // otherwise the parsed value is returned whole.
            if (!string.IsNullOrWhiteSpace(dateDisplay) && TryParseDateTimeText(dateDisplay, out var parsed))
            {
                if (ts.HasValue)
                    return parsed.Date.Add(ts.Value);

                return parsed;
            }

            return null;
        }

        /// <summary>
        /// Produces the PDF by finding the public static ExportLegalSessionsAsync overloads on
        /// ExportPdfHelper by name at run time and trying them from most parameters to fewest. The
        /// first overload whose arguments can be filled and that returns a non-blank string ends
        /// the search, and that string is returned. A failing overload is remembered and the next
        /// one is tried. If none succeeds, the last failure is rethrown wrapped with a user-facing
        /// message, and if nothing failed but no overload returned text, the result is null.
        /// </summary>
        private async Task<string?> ExportSessionsPdfInternalAsync(
    List<DashboardSessionExportRow> rows,
    string periodLabel,
    string outputFilePath)
        {
            Exception? lastError = null;

            try
            {
                var asm = typeof(DashboardTab).Assembly;
                // Looking up a type by full name in this assembly returns null rather than
                // throwing when the type is absent, so the null check is needed.
                var helperType = asm.GetType("IxreNor.Helpers.Export.ExportPdfHelper");

                if (helperType == null)
                    throw new InvalidOperationException("تعذّر العثور على مكوّن تصدير PDF داخل البرنامج.");

                var methods = helperType
                    .GetMethods(BindingFlags.Public | BindingFlags.Static)
                    .Where(m => string.Equals(m.Name, "ExportLegalSessionsAsync", StringComparison.Ordinal))
                    .OrderByDescending(m => m.GetParameters().Length)
                    .ToList();

                foreach (var method in methods)
                {
                    // A null argument array means a parameter has a type this code cannot fill, so
                    // that overload is skipped without being invoked.
                    var args = BuildPdfExportArguments(method, rows, periodLabel, outputFilePath);
                    if (args == null)
                        continue;

                    try
                    {
                        var invokeResult = method.Invoke(null, args);
                        var resultText = await AwaitStringResultAsync(invokeResult);

                        if (!string.IsNullOrWhiteSpace(resultText))
                            return resultText;
                    }
                    catch (TargetInvocationException ex)
                    {
                        // Invoke wraps exceptions thrown inside the target method, so the inner
                        // exception is kept to report the real cause.
                        lastError = ex.InnerException ?? ex;
                        continue;
                    }
                    catch (Exception ex)
                    {
                        lastError = ex;
                        continue;
                    }
                }
            }
            catch (Exception ex)
            {
                lastError = ex;
            }

            // lastError is set only on failure, so a run where every overload returned blank text
            // ends in null rather than an exception.
            if (lastError != null)
            {
                throw new InvalidOperationException(
                    "تعذّر إنشاء ملف PDF للفترة المحددة: " + lastError.GetBaseException().Message,
                    lastError);
            }

            return null;
        }

        /// <summary>
        /// Fills an argument array for one overload by parameter type and name, in a fixed order of
        /// checks. Any non-string enumerable gets the rows; string is excluded because it is itself
        /// enumerable. String parameters are matched by name in turn: path-like names get the
        /// output path, title-like names get a report title built from the period label, subtitle,
        /// header or period names get the label itself, and any other string gets an empty string.
        /// Returns null when a parameter has an unhandled type and no default value.
        /// </summary>
        private static object?[]? BuildPdfExportArguments(
    MethodInfo method,
    List<DashboardSessionExportRow> rows,
    string periodLabel,
    string outputFilePath)
        {
            try
            {
                var parameters = method.GetParameters();
                var args = new object?[parameters.Length];

                for (int i = 0; i < parameters.Length; i++)
                {
                    var p = parameters[i];
                    var type = p.ParameterType;
                    var name = p.Name ?? string.Empty;

                    if (typeof(IEnumerable).IsAssignableFrom(type) && type != typeof(string))
                    {
                        args[i] = rows;
                        continue;
                    }

                    if (type == typeof(string))
                    {
                        // Matching is case-insensitive and by substring, so "outputFilePath",
                        // "savePath" and "fileName" all get the path. Because this test runs
                        // first, a name such as "headerPath" also gets the path rather than the
                        // label.
                        if (name.Contains("output", StringComparison.OrdinalIgnoreCase) ||
                            name.Contains("path", StringComparison.OrdinalIgnoreCase) ||
                            name.Contains("save", StringComparison.OrdinalIgnoreCase) ||
                            name.Contains("fileBaseName", StringComparison.OrdinalIgnoreCase) ||
                            name.Contains("baseName", StringComparison.OrdinalIgnoreCase) ||
                            name.Contains("fileName", StringComparison.OrdinalIgnoreCase))
                        {
                            args[i] = outputFilePath;
                            continue;
                        }

                        // "reportTitle" and "documentTitle" already contain "title", so the first
                        // test alone decides this branch.
                        if (name.Contains("title", StringComparison.OrdinalIgnoreCase) ||
                            name.Contains("reportTitle", StringComparison.OrdinalIgnoreCase) ||
                            name.Contains("documentTitle", StringComparison.OrdinalIgnoreCase))
                        {
                            args[i] = $"تقرير الجلسات والقضايا المسجلة - {periodLabel}";
                            continue;
                        }

                        // With the case-insensitive comparison, "subtitle" already covers
                        // "subTitle".
                        if (name.Contains("subTitle", StringComparison.OrdinalIgnoreCase) ||
                            name.Contains("subtitle", StringComparison.OrdinalIgnoreCase) ||
                            name.Contains("header", StringComparison.OrdinalIgnoreCase) ||
                            name.Contains("period", StringComparison.OrdinalIgnoreCase))
                        {
                            args[i] = periodLabel;
                            continue;
                        }

                        args[i] = string.Empty;
                        continue;
                    }

                    if (type == typeof(CancellationToken))
                    {
                        args[i] = CancellationToken.None;
                        continue;
                    }

                    if (type == typeof(bool))
                    {
                        args[i] = false;
                        continue;
                    }

                    if (type == typeof(int))
                    {
                        args[i] = 0;
                        continue;
                    }

                    // A DateTime parameter gets the moment of the call, while a nullable one stays
                    // null.
                    if (type == typeof(DateTime))
                    {
                        args[i] = DateTime.Now;
                        continue;
                    }

                    if (type == typeof(DateTime?))
                    {
                        args[i] = null;
                        continue;
                    }

                    // The declared default is used only after the known types have been tried, so
                    // a bool or int parameter with another default still gets false or 0.
                    if (p.HasDefaultValue)
                    {
                        args[i] = p.DefaultValue;
                        continue;
                    }

                    return null;
                }

                return args;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Turns whatever the invoked method returned into a string. A plain string is returned as
        /// is and a Task&lt;string?&gt; is awaited. Any other Task is awaited and its public
        /// Result, if present, is read by reflection. Any other object gives its Result property,
        /// or else its ToString, and null input gives null.
        /// </summary>
        private static async Task<string?> AwaitStringResultAsync(object? result)
        {
            if (result == null)
                return null;

            if (result is string s)
                return s;

            // The pattern also matches Task<string>, because nullability annotations do not exist
            // at run time.
            if (result is Task<string?> taskString)
                return await taskString;

            if (result is Task task)
            {
                // ConfigureAwait(false) lets the rest of this method resume on a pool thread;
                // nothing after this point touches UI state.
                await task.ConfigureAwait(false);

                // Task<T> for any T exposes Result, and reading it here does not block because the
                // task has already completed.
                var resultProp = task.GetType().GetProperty("Result", BindingFlags.Instance | BindingFlags.Public);
                if (resultProp != null)
                    return resultProp.GetValue(task)?.ToString();

                return null;
            }

            var rp = result.GetType().GetProperty("Result", BindingFlags.Instance | BindingFlags.Public);
            if (rp != null)
                return rp.GetValue(result)?.ToString();

            return result.ToString();
        }

        /// <summary>
        /// Writes an iCalendar (RFC 5545) text with one VEVENT per row. A row without a resolved
        /// time starts now, a start exactly at midnight moves to 09:00 that day, and every event
        /// lasts one hour. DTSTART and DTEND are written in UTC by FormatIcsDateTimeUtc, so a 09:00
        /// start in the Saudi zone (UTC+3) appears as 060000Z. Each event gets a new random UID, so
        /// exporting the same rows twice gives different identifiers.
        /// </summary>
        private static string BuildCalendarIcs(List<DashboardSessionExportRow> rows, string periodLabel)
        {
            var sb = new StringBuilder();
            sb.AppendLine("BEGIN:VCALENDAR");
            sb.AppendLine("VERSION:2.0");
            sb.AppendLine("PRODID:-//IxreNor//Dashboard Sessions//AR");
            sb.AppendLine("CALSCALE:GREGORIAN");
            sb.AppendLine("METHOD:PUBLISH");
            sb.AppendLine("X-WR-CALNAME:" + EscapeIcs("جلسات لوحة المتابعة - " + periodLabel));

            foreach (var row in rows)
            {
                var start = row.SessionAt ?? DateTime.Now;
                if (start.TimeOfDay == TimeSpan.Zero)
                    start = start.Date.AddHours(9);

                var end = start.AddHours(1);

                // The description lists only non-blank fields, one per line; EscapeIcs later turns
                // those line breaks into literal \n sequences so the property stays on one line.
                var desc = new StringBuilder();
                if (!string.IsNullOrWhiteSpace(row.CaseNumber))
                    desc.AppendLine("رقم القضية: " + row.CaseNumber);
                if (!string.IsNullOrWhiteSpace(row.CustomerName))
                    desc.AppendLine("العميل: " + row.CustomerName);
                if (!string.IsNullOrWhiteSpace(row.LawyerName))
                    desc.AppendLine("المحامي: " + row.LawyerName);
                if (!string.IsNullOrWhiteSpace(row.SessionTypeDisplay))
                    desc.AppendLine("نوع الجلسة: " + row.SessionTypeDisplay);
                if (!string.IsNullOrWhiteSpace(row.CaseStatus))
                    desc.AppendLine("حالة القضية: " + row.CaseStatus);
                if (!string.IsNullOrWhiteSpace(row.LitigationLevel))
                    desc.AppendLine("درجة التقاضي: " + row.LitigationLevel);
                if (!string.IsNullOrWhiteSpace(row.ActionDescription))
                    desc.AppendLine("المتابعة المطلوبة: " + row.ActionDescription);
                if (!string.IsNullOrWhiteSpace(row.SourceSectionDisplay))
                    desc.AppendLine("القسم: " + row.SourceSectionDisplay);

                sb.AppendLine("BEGIN:VEVENT");
                sb.AppendLine("UID:" + Guid.NewGuid().ToString("N") + "@melrinix.local");
                sb.AppendLine("DTSTAMP:" + DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture));
                sb.AppendLine("DTSTART:" + FormatIcsDateTimeUtc(start));
                sb.AppendLine("DTEND:" + FormatIcsDateTimeUtc(end));
                // The fallback label keeps SUMMARY non-empty when SessionTitle is null.
                sb.AppendLine("SUMMARY:" + EscapeIcs(row.SessionTitle ?? "جلسة قانونية"));
                sb.AppendLine("DESCRIPTION:" + EscapeIcs(desc.ToString().Trim()));
                sb.AppendLine("END:VEVENT");
            }

            sb.AppendLine("END:VCALENDAR");
            return sb.ToString();
        }

        /// <summary>
        /// Converts an event time to the iCalendar UTC form "yyyyMMddTHHmmssZ". A value not already
        /// in UTC is read as Saudi local time when that zone is found, so 10:00 becomes 070000Z. If
        /// the zone is missing or the conversion throws, the value is treated as the machine's
        /// local time instead, which matches only on a machine set to that zone.
        /// </summary>
        private static string FormatIcsDateTimeUtc(DateTime value)
        {
            try
            {
                var ksaTimeZone = TryGetKsaTimeZone();

                if (ksaTimeZone != null)
                {
                    var localLike = value.Kind == DateTimeKind.Unspecified
                        ? DateTime.SpecifyKind(value, DateTimeKind.Unspecified)
                        : value;

                    // ConvertTimeToUtc throws for a Local-kind value, such as the DateTime.Now
                    // start of a row without a time, when the zone is not the machine's own; that
                    // case ends in the fallback below.
                    var utc = value.Kind == DateTimeKind.Utc
                        ? value
                        : TimeZoneInfo.ConvertTimeToUtc(localLike, ksaTimeZone);

                    return utc.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
                }
            }
            catch
            {
                // fallback below
            }

            var fallbackUtc = value.Kind == DateTimeKind.Utc
                ? value
                : DateTime.SpecifyKind(value, DateTimeKind.Local).ToUniversalTime();

            return fallbackUtc.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Tries the Windows zone id and then the IANA id, returning the first zone the system
        /// knows. FindSystemTimeZoneById throws for an unknown id, and the empty catch lets the
        /// next id be tried. Null means neither id resolved.
        /// </summary>
        private static TimeZoneInfo? TryGetKsaTimeZone()
        {
            string[] ids =
            {
                "Arab Standard Time",
                "Asia/Riyadh"
            };

            foreach (var id in ids)
            {
                try
                {
                    return TimeZoneInfo.FindSystemTimeZoneById(id);
                }
                catch
                {
                }
            }

            return null;
        }

        /// <summary>
        /// Escapes text for an iCalendar property value. Backslashes are doubled first so the
        /// backslashes added before ; and , are not doubled again. CRLF is replaced before lone CR
        /// or LF, so a Windows line break becomes one \n and not two. For example "a,b;c" becomes
        /// "a\,b\;c", and blank or whitespace-only input becomes empty.
        /// </summary>
        private static string EscapeIcs(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            return value
                .Replace("\\", "\\\\")
                .Replace(";", "\\;")
                .Replace(",", "\\,")
                .Replace("\r\n", "\\n")
                .Replace("\n", "\\n")
                .Replace("\r", "\\n");
        }

        /// <summary>
        /// Reads the period label from the first checked RadioButton, with text, found depth-first
        /// in this tab's visual tree, so if several groups are present the earliest checked one in
        /// tree order wins. Any failure, or no such button, gives the default this-week label.
        /// </summary>
        private string GetCurrentSessionPeriodLabel()
        {
            try
            {
                foreach (var rb in FindVisualChildren<RadioButton>(this))
                {
                    if (rb.IsChecked == true)
                    {
                        var label = rb.Content?.ToString()?.Trim();
                        if (!string.IsNullOrWhiteSpace(label))
                            return label!;
                    }
                }
            }
            catch
            {
            }

            return "هذا الأسبوع";
        }

        /// <summary>
        /// Lazily walks the visual tree depth-first, yielding a matching element before its
        /// descendants. A parent that is neither Visual nor Visual3D ends the walk, since
        /// VisualTreeHelper accepts only those.
        /// </summary>
        private static IEnumerable<T> FindVisualChildren<T>(DependencyObject? parent) where T : DependencyObject
        {
            if (parent == null)
                yield break;

            if (parent is not Visual && parent is not System.Windows.Media.Media3D.Visual3D)
                yield break;

            var childrenCount = VisualTreeHelper.GetChildrenCount(parent);

            for (int i = 0; i < childrenCount; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);

                if (child is T typedChild)
                    yield return typedChild;

                foreach (var descendant in FindVisualChildren<T>(child))
                    yield return descendant;
            }
        }

        /// <summary>
        /// Builds a file base name from a prefix, the period label and the current local time.
        /// Spaces, slashes, backslashes and colons in the label become underscores, so prefix
        /// "Sessions" with label "this week" gives "Sessions_this_week_" followed by the
        /// yyyyMMdd_HHmmss stamp.
        /// </summary>
        private static string BuildSessionExportFileBaseName(string prefix, string periodLabel)
        {
            var safeLabel = periodLabel
                .Replace(" ", "_")
                .Replace("/", "_")
                .Replace("\\", "_")
                .Replace(":", "_");

            return $"{prefix}_{safeLabel}_{DateTime.Now:yyyyMMdd_HHmmss}";
        }

        /// <summary>
        /// Returns the Exports folder under the application base directory; when a value in the
        /// chain is null, it falls back to the executable's folder and then the working directory.
        /// CreateDirectory does nothing when the folder already exists, so this can be called
        /// before every export.
        /// </summary>
        private static string EnsureExportsDirectory()
        {
            var folder = Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory
                ?? Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)
                ?? Environment.CurrentDirectory,
                "Exports");

            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// UseShellExecute must be true for the shell to open a file with its associated
        /// application; in .NET Core and later it defaults to false. A failure is reported together
        /// with the path so the user can open the file by hand.
        /// </summary>
        private static void OpenPathInShell(string path)
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = path,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "تم إنشاء الملف لكن تعذّر فتحه تلقائيًا:\n" + ex.Message + "\n\nالمسار:\n" + path,
                    "فتح الملف",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Builds a wa.me link from the normalized number and the URL-escaped message, then has the
        /// shell open it. A blank normalized number stops before anything opens and shows an
        /// information message. Any other failure shows an error message instead of throwing.
        /// </summary>
        private static void OpenWhatsAppByPhone(string rawPhone, string message)
        {
            try
            {
                var phone = NormalizeSaudiPhoneForWhatsApp(rawPhone);

                if (string.IsNullOrWhiteSpace(phone))
                {
                    MessageBox.Show(
                        "تعذّر تنسيق رقم الجوال للمستخدم الحالي لاستخدامه في واتساب.",
                        "إرسال ملف التقويم",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                var url = $"https://wa.me/{phone}?text={Uri.EscapeDataString(message ?? string.Empty)}";

                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "تعذّر فتح واتساب للمستخدم الحالي:\n" + ex.Message,
                    "إرسال ملف التقويم",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Opens Explorer with the file selected through the /select switch; the path is quoted so
        /// spaces in it survive. A missing file or any failure does nothing.
        /// </summary>
        private static void ShowFileInExplorer(string filePath)
        {
            try
            {
                if (!File.Exists(filePath))
                    return;

                Process.Start(new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = "/select,\"" + filePath + "\"",
                    UseShellExecute = true
                });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Sets a public writable instance property when the target has one. A missing or read-only
        /// property, or a value of the wrong type, is ignored silently, so a caller can set several
        /// alternative names and only the existing ones take effect.
        /// </summary>
        private static void SetObjectPropertyIfExists(object target, string propertyName, object value)
        {
            try
            {
                var p = target.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public);
                if (p == null || !p.CanWrite)
                    return;

                p.SetValue(target, value);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Replaces the contents of a string-collection property by reflection and reports success.
        /// A null collection is created first, as a List&lt;string&gt; when the declared type is an
        /// interface or abstract, and assigned back when the property is writable. An IList is
        /// cleared and filled directly. Other types need a public Add, preferably Add(string), and
        /// Clear is called only if it exists. Returns false when there is no collection or Add
        /// method, or when anything throws.
        /// </summary>
        private static bool SetStringCollectionProperty(object target, string propertyName, IEnumerable<string> values)
        {
            try
            {
                var p = target.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public);
                if (p == null)
                    return false;

                object? current = null;
                if (p.CanRead)
                    current = p.GetValue(target);

                if (current == null)
                {
                    var collectionType = p.PropertyType;
                    if (collectionType.IsInterface || collectionType.IsAbstract)
                        collectionType = typeof(List<string>);

                    current = Activator.CreateInstance(collectionType);

                    if (p.CanWrite)
                        p.SetValue(target, current);
                }

                if (current == null)
                    return false;

                if (current is IList ilist)
                {
                    // A fixed-size or read-only IList throws on Clear; that is ignored here, and
                    // the Add calls that follow then decide the result through the outer catch.
                    try { ilist.Clear(); } catch { }
                    foreach (var v in values)
                        ilist.Add(v);

                    return true;
                }

                var clearMethod = current.GetType().GetMethod("Clear", Type.EmptyTypes);
                clearMethod?.Invoke(current, null);

                var addMethod = current.GetType().GetMethod("Add", new[] { typeof(string) })
                                ?? current.GetType().GetMethod("Add");

                if (addMethod == null)
                    return false;

                foreach (var v in values)
                    addMethod.Invoke(current, new object[] { v });

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Adds one file as an attachment object to a collection property of an email request. The
        /// item type comes from the collection's runtime type, or else the declared type, and is
        /// created with its parameterless constructor. The file bytes, name and MIME type are then
        /// written under several alternative property names, and only those that exist are set.
        /// Returns false for a missing file, a missing property, an unknown item type or any
        /// exception.
        /// </summary>
        private static bool AddFileAttachmentToEmailRequest(object target, string propertyName, string filePath, string mimeType)
        {
            try
            {
                if (!File.Exists(filePath))
                    return false;

                var p = target.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public);
                if (p == null)
                    return false;

                object? collection = null;
                if (p.CanRead)
                    collection = p.GetValue(target);

                if (collection == null)
                {
                    collection = CreateCollectionInstance(p.PropertyType);
                    if (collection == null)
                        return false;

                    if (p.CanWrite)
                        p.SetValue(target, collection);
                }

                if (collection == null)
                    return false;

                var itemType = TryGetCollectionItemType(collection.GetType()) ?? TryGetCollectionItemType(p.PropertyType);
                if (itemType == null)
                    return false;

                var item = Activator.CreateInstance(itemType);
                if (item == null)
                    return false;

                // The whole file is read into memory and stored on the item.
                var bytes = File.ReadAllBytes(filePath);
                var fileName = Path.GetFileName(filePath);

                SetObjectPropertyIfExists(item, "FileName", fileName);
                SetObjectPropertyIfExists(item, "DisplayName", fileName);
                SetObjectPropertyIfExists(item, "MimeType", mimeType);
                SetObjectPropertyIfExists(item, "ContentType", mimeType);
                SetObjectPropertyIfExists(item, "FileBytes", bytes);
                SetObjectPropertyIfExists(item, "Bytes", bytes);
                // Category is always "Calendar", whatever file is attached.
                SetObjectPropertyIfExists(item, "Category", "Calendar");

                if (collection is IList list)
                {
                    list.Add(item);
                    return true;
                }

                var addMethod = collection.GetType().GetMethod("Add");
                if (addMethod == null)
                    return false;

                addMethod.Invoke(collection, new object[] { item });
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A concrete type is created directly. An interface or abstract type gets a List&lt;T&gt;
        /// of its item type, or a List&lt;object&gt; when that type cannot be found. Returns null
        /// on failure, for instance when the type has no parameterless constructor.
        /// </summary>
        private static object? CreateCollectionInstance(Type collectionType)
        {
            try
            {
                if (!collectionType.IsInterface && !collectionType.IsAbstract)
                    return Activator.CreateInstance(collectionType);

                var itemType = TryGetCollectionItemType(collectionType) ?? typeof(object);
                var listType = typeof(List<>).MakeGenericType(itemType);
                return Activator.CreateInstance(listType);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// For an array the item type is the element type. For any generic type it is the first
        /// generic argument, so Dictionary&lt;K,V&gt; gives K. Otherwise the first implemented
        /// IEnumerable&lt;T&gt; is used, and null comes back when none applies.
        /// </summary>
        private static Type? TryGetCollectionItemType(Type collectionType)
        {
            try
            {
                if (collectionType.IsArray)
                    return collectionType.GetElementType();

                if (collectionType.IsGenericType)
                    return collectionType.GetGenericArguments().FirstOrDefault();

                var ienumerableGeneric = collectionType
                    .GetInterfaces()
                    .FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>));

                return ienumerableGeneric?.GetGenericArguments().FirstOrDefault();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Grants dashboard access through checks in a fixed order. The associate-lawyer role is
        /// tested first, so a user holding it is refused even if they also hold an admin or manager
        /// role. After that, admin, system and edit-all users, managers, accountants and primary
        /// lawyers are allowed. Everyone else, and a null context, is refused, and each role name
        /// is tested under several spellings.
        /// </summary>
        private static bool CanViewDashboard(AuthContext? auth)
        {
            if (auth == null)
                return false;

            if (auth.HasRole("Lawyer.Associate") || auth.HasRole("lawyer.associate"))
                return false;

            if (auth.IsAdmin || auth.IsSystem || auth.CanEditAll || auth.HasRole("sysadmin") || auth.HasRole("admin"))
                return true;

            if (auth.HasRole("Team.Manager") || auth.HasRole("team_manager") || auth.HasRole("Manager"))
                return true;

            if (auth.HasRole("Finance.Accountant") || auth.HasRole("accountant") || auth.HasRole("Finance.Accountant"))
                return true;

            if (auth.HasRole("Lawyer.Primary") || auth.HasRole("Lawyer") || auth.HasRole("lawyer") || auth.HasRole("lawyer.primary"))
                return true;

            return false;
        }

        /// <summary>
        /// Only admin, system or edit-all users, or holders of the sysadmin or admin role, may stop
        /// contract tracking; a null context is refused.
        /// </summary>
        private static bool CanStopTrackingContracts(AuthContext? auth)
        {
            if (auth == null)
                return false;

            if (auth.IsAdmin || auth.IsSystem || auth.CanEditAll || auth.HasRole("sysadmin") || auth.HasRole("admin"))
                return true;

            return false;
        }

        /// <summary>
        /// Opens the button's context menu below it on a left click. The menu's DataContext is
        /// copied from the button because a ContextMenu sits in its own visual tree and does not
        /// inherit it, so the menu's bindings and handlers see the clicked contract.
        /// </summary>
        private void ContractActionsButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button)
                return;

            if (button.ContextMenu == null)
                return;

            button.ContextMenu.DataContext = button.DataContext;
            button.ContextMenu.PlacementTarget = button;
            button.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;

            // The stop-tracking item is found by its header text and hidden unless
            // _canStopTrackingContracts is set; if that header text changes, the item keeps
            // whatever visibility the XAML gives it.
            foreach (var item in button.ContextMenu.Items)
            {
                if (item is MenuItem mi &&
                    mi.Header is string header &&
                    header.Contains("إيقاف المتابعة في لوحة المتابعة"))
                {
                    mi.Visibility = _canStopTrackingContracts
                        ? Visibility.Visible
                        : Visibility.Collapsed;
                }
            }

            button.ContextMenu.IsOpen = true;
        }
    }
}
