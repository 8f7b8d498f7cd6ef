/*
 * Builds right-to-left Arabic Excel workbooks with ClosedXML: a users sheet from arbitrary row
 * objects read by reflection, and one payroll sheet per run loaded through Entity Framework. Both
 * exports follow the same sequence: a bold shaded header row, the data rows, fitted columns and a
 * frozen header, borders only when data exists, landscape page setup, then a page header (logo
 * marker, title, office name) and footer (logo marker, KSA time, exported-by text), and finally a
 * save off the calling thread. Times are shifted to UTC+3 by ToKsa and formatted with an ar-SA
 * culture forced onto the Gregorian calendar. The branding resolvers probe configuration, files
 * and optional identity types through reflection and swallow failures, so a missing source only
 * blanks a header section.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using IxreNor.Entities;
using IxreNor.Infrastructure;
using IxreNor.Infrastructure.Auth;

namespace IxreNor.Helpers.Export
{
    /// <summary>
    /// Excel exports using ClosedXML with branded header/footer:
    /// - Office logo marker when a logo file is available
    /// - Office Arabic name from ConfigStore.EffectiveOfficeName (if available)
    /// - Footer: exported-by user name + KSA timestamp, "تم التصدير بواسطة: ..."
    /// </summary>
    public static class ExportExcelHelper
    {
        // =========================================================================
        // Users export
        // =========================================================================
        public static async Task<string> ExportUsersAsync(
            IEnumerable<object> items, // flexible row type to avoid project model coupling
            string outputFilePath,
            string exportedByUserDisplayName,
            DateTime? utcNow = null,
            string? headerLogoPath = null,
            string? footerLogoPath = null,
            string? arabicFontFilePath = null)
        {
            // An empty row list is allowed and produces a header-only sheet; a blank path is
            // reported as ArgumentNullException, not ArgumentException.
            if (items == null) throw new ArgumentNullException(nameof(items));
            if (string.IsNullOrWhiteSpace(outputFilePath)) throw new ArgumentNullException(nameof(outputFilePath));
            // A bare file name yields an empty directory name, which EnsureDirectory skips, so the
            // file is written relative to the process's current directory.
            EnsureDirectory(Path.GetDirectoryName(outputFilePath));

            // Materialized once so a lazy sequence is enumerated a single time.
            var rows = items.ToList();
            // One instant drives the footer; a caller-supplied utcNow fixes the printed time.
            var nowKsa = ToKsa(utcNow ?? DateTime.UtcNow);
            var cultureSa = GetArabicGregorianCulture();                 // ar-SA with Gregorian calendar
            var nowKsaText = nowKsa.ToString("yyyy/MM/dd HH:mm", cultureSa);

            // Resolve logos and names
            var resolvedHeaderLogo = ResolveHeaderLogoPath(headerLogoPath);
            // Never null: the caller's footer logo when that file exists, else the fixed absolute
            // asset path or the relative Assets/Brand/logo.png, whether or not that file exists.
            var resolvedFooterLogo = !string.IsNullOrWhiteSpace(footerLogoPath) && File.Exists(footerLogoPath) ? footerLogoPath : ResolveFooterLogoPath();

            // No explicit name is passed, so it comes from ConfigStore or the identity types; if
            // nothing is found the header-right section is empty.
            var headerOfficeNameUsers = ResolveOfficeNameArabic(null) ?? string.Empty;

            using var wb = new XLWorkbook();
            var ws = wb.Worksheets.Add("المستخدمون");
            // If setting the direction throws, the sheet stays left-to-right rather than failing
            // the export.
            try { ws.RightToLeft = true; } catch { }

            // Header Row
            int c1 = 1, c2 = 2, c3 = 3, c4 = 4, c5 = 5;
            ws.Cell(1, c1).Value = "اسم الدخول";
            ws.Cell(1, c2).Value = "الاسم الكامل";
            ws.Cell(1, c3).Value = "الأدوار";
            ws.Cell(1, c4).Value = "آخر دخول (KSA)";
            ws.Cell(1, c5).Value = "الحالة";

            // Styles exactly the five header cells A1:E1.
            var headerRange = ws.Range(1, 1, 1, 5);
            headerRange.Style.Font.Bold = true;
            headerRange.Style.Fill.BackgroundColor = XLColor.FromHtml("#F6F6F6");
            headerRange.Style.Border.BottomBorder = XLBorderStyleValues.Thin;
            headerRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

            // Data
            int startRow = 2;
            // Each row is read by property name, case-insensitively; a missing property gives an
            // empty cell rather than an error.
            foreach (var row in rows)
            {
                var username = SafeString(row, "Username");
                var fullName = SafeString(row, "FullName");
                var rolesCsv = SafeString(row, "RolesCsv");
                // Only the value half of the tuple is used; a missing, null or unparseable
                // LastLoginAt becomes null.
                var lastUtc = SafeLastLoginUtc(row).u;
                // Example: a login at 22:15 UTC prints as 01:15 on the next day; a null value
                // shows "-".
                var lastKsaText = lastUtc.HasValue ? ToKsa(lastUtc.Value).ToString("yyyy/MM/dd HH:mm", cultureSa) : "-";
                // Anything other than true or a string that parses as true, including a missing
                // property, renders as the disabled label.
                var isActiveAr = SafeBool(row, "IsActive") ? "مفعّل" : "معطّل";

                ws.Cell(startRow, c1).Value = username;
                ws.Cell(startRow, c2).Value = fullName;
                ws.Cell(startRow, c3).Value = rolesCsv;
                ws.Cell(startRow, c4).Value = lastKsaText;
                ws.Cell(startRow, c5).Value = isActiveAr;

                ws.Cell(startRow, c4).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                ws.Cell(startRow, c5).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

                // After the loop startRow is one past the last data row, and it stays 2 when there
                // were no rows.
                startRow++;
            }

            // Columns / styles
            ws.Columns(1, 5).AdjustToContents(3.5, 60);
            // Widths were just fitted to header and data, clamped between 3.5 and 60; freezing row
            // 1 keeps the headers visible while scrolling.
            ws.SheetView.FreezeRows(1);
            // Borders are drawn only when there is at least one data row; e.g. three rows leave
            // startRow at 5 and give the range A1:E4.
            if (startRow > 2)
            {
                var used = ws.Range(1, 1, startRow - 1, 5);
                used.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                used.Style.Border.InsideBorder = XLBorderStyleValues.Dotted;
            }

            // Page setup
            ws.PageSetup.PageOrientation = XLPageOrientation.Landscape;
            ws.PageSetup.Margins.Top = 0.5;
            ws.PageSetup.Margins.Bottom = 0.5;
            ws.PageSetup.Margins.Left = 0.5;
            ws.PageSetup.Margins.Right = 0.5;

            // ---------- HEADER: LEFT = LOGO MARKER, CENTER = TITLE, RIGHT = OFFICE NAME ----------
            ws.PageSetup.Header.Left.Clear(XLHFOccurrence.AllPages);
            // Only a text marker is written, never the image; it appears only when the resolved
            // header logo file exists.
            ws.PageSetup.Header.Left.AddText(!string.IsNullOrWhiteSpace(resolvedHeaderLogo) && File.Exists(resolvedHeaderLogo) ? "[شعار المكتب]" : string.Empty);   // empty when no office logo


            // CENTER: Report title
            ws.PageSetup.Header.Center.Clear(XLHFOccurrence.AllPages);
            ws.PageSetup.Header.Center.AddText("تقرير المستخدمين");

            // RIGHT: Office Arabic name
            ws.PageSetup.Header.Right.Clear(XLHFOccurrence.AllPages);
            // Empty when no office name source answered.
            ws.PageSetup.Header.Right.AddText(headerOfficeNameUsers);
            // ---------- FOOTER: LEFT logo marker | CENTER KSA text | RIGHT exported-by ----------
            ws.PageSetup.Footer.Left.Clear(XLHFOccurrence.AllPages);
            // No null check is needed here because ResolveFooterLogoPath never returns null.
            ws.PageSetup.Footer.Left.AddText(File.Exists(resolvedFooterLogo) ? "[شعار المكتب]" : string.Empty);

            ws.PageSetup.Footer.Center.Clear(XLHFOccurrence.AllPages);
            ws.PageSetup.Footer.Center.AddText(nowKsaText); // e.g. "2025/11/14 17:59"

            ws.PageSetup.Footer.Right.Clear(XLHFOccurrence.AllPages);
            // The display name is appended as given; a null name leaves only the label.
            ws.PageSetup.Footer.Right.AddText("تم التصدير بواسطة: " + exportedByUserDisplayName);

            // The synchronous save runs on a pool thread, and awaiting it before returning keeps
            // the using-scoped workbook alive until the file is written.
            await Task.Run(() => wb.SaveAs(outputFilePath));
            return outputFilePath;
        }

        /// <summary>
        /// Builds a timestamped file name inside outputFolder and delegates to the file-path
        /// overload; the stamp uses the UTC value unshifted, so it reads three hours behind the KSA
        /// footer time.
        /// </summary>
        public static Task<string> ExportUsersAsync(
            IEnumerable<object> items,
            string outputFolder,
            string exportedByUserDisplayName,
            DateTime? utcNow = null,
            string? headerLogoPath = null,
            string? footerLogoPath = null,
            string? arabicFontFilePath = null,
            string? fileBaseName = null)
        {
            // An empty folder is skipped here, and Path.Combine then yields a bare file name
            // relative to the current directory.
            EnsureDirectory(outputFolder);
            var timestamp = (utcNow ?? DateTime.UtcNow).ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
            // A blank base name falls back to UsersExport; any other name has its invalid
            // file-name characters replaced.
            var baseName = string.IsNullOrWhiteSpace(fileBaseName) ? "UsersExport" : SanitizeFileName(fileBaseName);
            // Produces names shaped like UsersExport_yyyyMMdd_HHmmss.xlsx, so two exports with the
            // same base name in the same second target the same file.
            var outputPath = Path.Combine(outputFolder, $"{baseName}_{timestamp}.xlsx");
            return ExportUsersAsync(items, outputPath, exportedByUserDisplayName, utcNow, headerLogoPath, footerLogoPath, arabicFontFilePath);
        }

        // =========================================================================
        // Payroll Run Export (Excel) — PER PAYROLL
        // =========================================================================

        /// <summary>
        /// Multi-run export: one workbook per payroll run.
        /// </summary>
        public static Task<IReadOnlyList<string>> ExportPayrollRunsAsync(IEnumerable<int> payrollRunIds)
            => ExportPayrollRunsAsync(payrollRunIds, null);

        /// <summary>
        /// Multi-run export that optionally accepts the current auth context.
        /// </summary>
        public static async Task<IReadOnlyList<string>> ExportPayrollRunsAsync(
            IEnumerable<int> payrollRunIds,
            AuthContext? auth)
        {
            // Null is rejected; an empty sequence returns an empty list without touching the
            // database.
            if (payrollRunIds == null)
                throw new ArgumentNullException(nameof(payrollRunIds));

            // Non-positive ids are dropped and duplicates are kept once, in first-seen order; e.g.
            // 7, 0, 7, 3 exports runs 7 and 3.
            var ids = payrollRunIds.Where(x => x > 0).Distinct().ToList();
            var results = new List<string>(ids.Count);

            // Runs are exported one after another, each with its own database context and
            // timestamp; ConfigureAwait(true) resumes on the captured context, such as the WPF
            // dispatcher. An exception from any run ends the loop, and the paths collected so far
            // are not returned.
            foreach (var id in ids)
                results.Add(await ExportPayrollRunAsync(id, auth).ConfigureAwait(true));

            // Paths are in the same order as the filtered ids.
            return results;
        }

        /// <summary>
        /// Single-run export (PER PAYROLL):
        /// - Loads PayrollRunLines for grid
        /// - Writes ONE xlsx per payroll run
        /// </summary>
        public static Task<string> ExportPayrollRunAsync(int payrollRunId)
            => ExportPayrollRunAsync(payrollRunId, null);

        /// <summary>
        /// Writes one workbook for a single run into the Exports folder under the application
        /// directory and returns its path; a run with no lines still yields a header-only workbook,
        /// while a failed query propagates to the caller.
        /// </summary>
        public static async Task<string> ExportPayrollRunAsync(int payrollRunId, AuthContext? auth)
        {
            // Prepare timestamp
            var utcNow = DateTime.UtcNow;
            // Second-resolution UTC stamp for the file name; the footer shows the same instant in
            // KSA time.
            var stamp = utcNow.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);

            // One folder for all payroll exports
            var outDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Exports");
            // BaseDirectory is the application folder, so this location does not depend on the
            // current directory.
            EnsureDirectory(outDir);

            // One file per ONE payroll run
            var outputFilePath = Path.Combine(outDir, $"PayrollRun_{payrollRunId}_{stamp}.xlsx");

            // Resolve exported-by name (robust, doesn't break with changed auth shape)
            string exportedBy = string.Empty;

            // Any exception while reading the auth object is swallowed, so the name falls through
            // to the OS user.
            try
            {
                if (auth != null)
                {
                    // FullName is preferred, and a blank one falls back to Username.
                    exportedBy = auth.FullName;
                    if (string.IsNullOrWhiteSpace(exportedBy))
                        exportedBy = auth.Username;
                }
            }
            catch { }

            if (string.IsNullOrWhiteSpace(exportedBy))
            {
                // Last resort: the account name of the running process, so the footer still names
                // someone when no auth context is given.
                exportedBy = Environment.UserName;
            }

           
            var nowKsa = ToKsa(utcNow);
            var cultureSa = GetArabicGregorianCulture();
            var nowKsaText = nowKsa.ToString("yyyy/MM/dd HH:mm", cultureSa);

            // Export workbook
            using var wb = new XLWorkbook();
            var ws = wb.Worksheets.Add("مسير الرواتب");
            // As in the users export, a failure to set the direction leaves the sheet
            // left-to-right.
            try { ws.RightToLeft = true; } catch { }

            // Header
            int cEmp = 1, cBasic = 2, cAllow = 3, cDed = 4, cNet = 5, cNotes = 6;

            ws.Cell(1, cEmp).Value = "الموظف";
            ws.Cell(1, cBasic).Value = "الأساسي";
            ws.Cell(1, cAllow).Value = "البدلات";
            ws.Cell(1, cDed).Value = "الاستقطاعات";
            ws.Cell(1, cNet).Value = "الصافي";
            ws.Cell(1, cNotes).Value = "ملاحظات";

            // A1:F1, matching the six columns.
            var headerRange = ws.Range(1, 1, 1, 6);
            headerRange.Style.Font.Bold = true;
            headerRange.Style.Fill.BackgroundColor = XLColor.FromHtml("#F6F6F6");
            headerRange.Style.Border.BottomBorder = XLBorderStyleValues.Thin;
            headerRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

            // Data
            int r = 2;

            // The query and the row writing share one try; a failure is rethrown, so no partial
            // workbook is saved.
            try
            {
                // A fresh context for each run, disposed when this try block ends.
                using var db = IxreNor.Infrastructure.AppDbContextFactory.CreateDbContext();

                // Read-only query: no change tracking, Employee loaded for the name column, and
                // ordering by line Id so the row order is stable.
                var payrollLines = await db.PayrollRunLines
                    .AsNoTracking()
                    .Include(x => x.Employee)
                    .Where(x => x.PayrollRunId == payrollRunId)
                    .OrderBy(x => x.Id)
                    .ToListAsync();

                foreach (var ln in payrollLines)
                {
                    // The allowances column is housing + transportation + other; e.g. 1000 + 300 +
                    // 200 shows 1500. Deductions and net pay are copied as stored, not recomputed.
                    var allow =
                        (ln.HousingAllowance) +
                        (ln.TransportationAllowance) +
                        (ln.OtherAllowances);

                    // A line whose Employee did not load gets an empty name.
                    ws.Cell(r, cEmp).Value = ln.Employee?.FullName ?? string.Empty;
                    // Amounts are written as doubles, so the cells hold numbers rather than text.
                    ws.Cell(r, cBasic).Value = (double)(ln.BaseSalary);
                    ws.Cell(r, cAllow).Value = (double)(allow);
                    ws.Cell(r, cDed).Value = (double)(ln.TotalDeductions);
                    ws.Cell(r, cNet).Value = (double)(ln.NetPay);
                    ws.Cell(r, cNotes).Value = ln.Notes ?? string.Empty;

                    // Center align numbers
                    ws.Cell(r, cBasic).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    ws.Cell(r, cAllow).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    ws.Cell(r, cDed).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    ws.Cell(r, cNet).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

                    // r ends one past the last written row, or at 2 when nothing was written.
                    r++;
                }
            }
            catch
            {
                throw;
            }

            // Columns/styles
            ws.Columns(1, 6).AdjustToContents(3.5, 60);
            ws.SheetView.FreezeRows(1);
            // Same border rule as the users sheet: e.g. 10 lines give r = 12 and the range A1:F11.
            if (r > 2)
            {
                var used = ws.Range(1, 1, r - 1, 6);
                used.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                used.Style.Border.InsideBorder = XLBorderStyleValues.Dotted;
            }

            // Page setup
            ws.PageSetup.PageOrientation = XLPageOrientation.Landscape;
            ws.PageSetup.Margins.Top = 0.5;
            ws.PageSetup.Margins.Bottom = 0.5;
            ws.PageSetup.Margins.Left = 0.5;
            ws.PageSetup.Margins.Right = 0.5;

            // Branding header/footer
            var resolvedHeaderLogo = ResolveHeaderLogoPath(null);
            // Only a text marker is written; the header logo here is resolved without a
            // caller-supplied path.
            var headerLogoMarker = !string.IsNullOrWhiteSpace(resolvedHeaderLogo) && File.Exists(resolvedHeaderLogo) ? "[شعار المكتب]" : string.Empty;

            ws.PageSetup.Header.Left.Clear(XLHFOccurrence.AllPages);
            ws.PageSetup.Header.Left.AddText(headerLogoMarker);

            ws.PageSetup.Header.Center.Clear(XLHFOccurrence.AllPages);
            // The title carries the run id; e.g. run 42 shows (#42).
            ws.PageSetup.Header.Center.AddText($"مسير رواتب (#{payrollRunId})");

            var officeName = ResolveOfficeNameArabic(null) ?? string.Empty;
            ws.PageSetup.Header.Right.Clear(XLHFOccurrence.AllPages);
            ws.PageSetup.Header.Right.AddText(officeName);

            // ResolveFooterLogoPath never returns null, so File.Exists alone decides whether the
            // marker appears.
            var footerLogoMarker = File.Exists(ResolveFooterLogoPath()) ? "[شعار المكتب]" : string.Empty;
            ws.PageSetup.Footer.Left.Clear(XLHFOccurrence.AllPages);
            ws.PageSetup.Footer.Left.AddText(footerLogoMarker);

            ws.PageSetup.Footer.Center.Clear(XLHFOccurrence.AllPages);
            ws.PageSetup.Footer.Center.AddText(nowKsaText);

            ws.PageSetup.Footer.Right.Clear(XLHFOccurrence.AllPages);
            ws.PageSetup.Footer.Right.AddText("تم التصدير بواسطة: " + exportedBy);

            // Saved off the calling thread, and the path is returned only after the file is
            // written.
            await Task.Run(() => wb.SaveAs(outputFilePath));
            return outputFilePath;
        }

        // =========================================================================
        // Helpers (Local)
        // =========================================================================

        private static CultureInfo GetArabicGregorianCulture()
        {
            // The default calendar for ar-SA is Hijri (UmAlQura); swapping in the localized
            // Gregorian calendar makes yyyy/MM/dd print Gregorian years and months. A new writable
            // instance is built on each call.
            return new CultureInfo("ar-SA") { DateTimeFormat = { Calendar = new GregorianCalendar(GregorianCalendarTypes.Localized) } };
        }

        private static DateTime ToKsa(DateTime utc)
        {
            // Relabels the value as UTC without converting it, so a Local or Unspecified input is
            // treated as if it were already UTC.
            var asUtc = DateTime.SpecifyKind(utc, DateTimeKind.Utc);
            // A fixed +3 hours with no daylight rule; e.g. 14:59 UTC becomes 17:59. The result
            // still carries Kind Utc.
            return asUtc.AddHours(3); // KSA (UTC+3)
        }

        /// <summary>
        /// Reads LastLoginAt by reflection and returns it in UTC with a found flag; every failure
        /// path, including unsupported value types, returns (null, false).
        /// </summary>
        private static (DateTime? u, bool ok) SafeLastLoginUtc(object row)
        {
            try
            {
                var t = row.GetType();
                var p = t.GetProperty("LastLoginAt", BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (p == null || !p.CanRead) return (null, false);
                var v = p.GetValue(row);
                if (v == null) return (null, false);

                // Local values are converted, Unspecified values are assumed to be UTC, and UTC
                // values pass through unchanged.
                if (v is DateTime d)
                {
                    // normalize to UTC
                    var dUtc = d.Kind == DateTimeKind.Local ? d.ToUniversalTime() : (d.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(d, DateTimeKind.Utc) : d);
                    return (dUtc, true);
                }
                if (v is DateTimeOffset dto)
                {
                    // The offset is applied; e.g. 12:00 at +03:00 becomes 09:00 UTC.
                    return (dto.ToUniversalTime().UtcDateTime, true);
                }
                // Parsed with the current culture; a string without an offset is taken as local
                // time before conversion.
                if (v is string s && DateTimeOffset.TryParse(s, out var sdto))
                {
                    return (sdto.ToUniversalTime().UtcDateTime, true);
                }
            }
            catch { }
            return (null, false);
        }

        /// <summary>
        /// Returns the property's ToString text, or empty when the property is missing or null, or
        /// when the lookup throws, for instance on an ambiguous case-insensitive match.
        /// </summary>
        private static string SafeString(object row, string propertyName)
        {
            try
            {
                var v = row.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase)?.GetValue(row);
                return v?.ToString() ?? string.Empty;
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Accepts bool values or strings that bool.TryParse accepts, such as "true" or "False";
        /// everything else, including a null value, is false.
        /// </summary>
        private static bool SafeBool(object row, string propertyName)
        {
            try
            {
                var v = row.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase)?.GetValue(row);
                if (v is bool b) return b;
                if (v is string s && bool.TryParse(s, out var pb)) return pb;
                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// Blank input is a no-op; CreateDirectory also creates missing parent folders.
        /// </summary>
        private static void EnsureDirectory(string? folder)
        {
            if (string.IsNullOrWhiteSpace(folder)) return;
            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);
        }

        /// <summary>
        /// Replaces each invalid file-name character with '_' and keeps the length unchanged; e.g.
        /// "Staff/A" becomes "Staff_A".
        /// </summary>
        private static string SanitizeFileName(string name)
        {
            var invalid = Path.GetInvalidFileNameChars();
            var sb = new StringBuilder(name.Length);
            foreach (var ch in name)
                sb.Append(invalid.Contains(ch) ? '_' : ch);
            return sb.ToString();
        }

        // ----------- branding resolvers -----------

        /// <summary>
        /// Header logo (left): Prefer the Office's brand logo path from ConfigStore,
        /// then the provided param, then known default paths.
        /// </summary>
        private static string? ResolveHeaderLogoPath(string? headerLogoPath)
        {
            // 1) Office logo from settings/ConfigStore
            try
            {
                // Configuration wins over the caller's path; any exception while reading it moves
                // on to the next source.
                var officeFromConfig = IxreNor.Infrastructure.Configuration.ConfigStore.EffectiveOfficeLogoPath;
                if (!string.IsNullOrWhiteSpace(officeFromConfig) && File.Exists(officeFromConfig!))
                    return officeFromConfig!;
            }
            catch { }

            // 2) Provided header logo path (param)
            if (!string.IsNullOrWhiteSpace(headerLogoPath) && File.Exists(headerLogoPath!))
                return headerLogoPath!;

            // 3) Standard internal export/brand asset (office logo copy)
            var official = Path.Combine("Exports", "CurrentOfficeLogo.png");
            // This relative path, like the ones below, resolves against the process's current
            // directory rather than the application folder.
            if (File.Exists(official))
                return official;

            // 4) Other app-specific brand locations (optional)
            try
            {
                // Optional identity types are looked up by assembly-qualified name, and absent
                // ones are skipped. One try wraps the whole loop, so an exception from any
                // candidate, such as reading an instance property while Current is null, abandons
                // the remaining candidates.
                foreach (var typeName in new[]
                {
                    "IxreNor.Identity.IdentityStore, IxreNor",
                    "IxreNor.Identity.Branding, IxreNor",
                    "IxreNor.Infrastructure.IdentityStore, IxreNor"
                })
                {
                    var type = Type.GetType(typeName);
                    if (type is null) continue;

                    // Current, if present, is the instance used for instance members; static
                    // members are read with a null target.
                    var currentProp = type.GetProperty("Current", BindingFlags.Public | BindingFlags.Static);
                    var current = currentProp?.GetValue(null);

                    foreach (var name in new[] { "LogoPath", "OfficeLogoPath" })
                    {
                        var instProp = type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static);
                        if (instProp != null)
                        {
                            var target = instProp.GetMethod!.IsStatic ? null : current;
                            var val = instProp.GetValue(target) as string;
                            // The first value that names an existing file wins.
                            if (!string.IsNullOrWhiteSpace(val) && File.Exists(val!)) return val!;
                        }
                    }

                    var mGetLogo = type.GetMethod("GetLogoPath", BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static);
                    if (mGetLogo != null)
                    {
                        var target = mGetLogo.IsStatic ? null : current;
                        var val = mGetLogo.Invoke(target, null) as string;
                        if (!string.IsNullOrWhiteSpace(val) && File.Exists(val!)) return val!;
                    }
                }
            }
            catch { }

            // 5) Consistent fallback to repo-wide brand asset
            var repoDev = @"E:\melrinixV1.1\IxreNor\Assets\Brand\logo.png";
            // A fixed absolute path is tried before the relative Assets/Brand/logo.png.
            if (File.Exists(repoDev))
                return repoDev;

            var basedLogo = Path.Combine("Assets", "Brand", "logo.png");
            if (File.Exists(basedLogo))
                return basedLogo;

            // Null when no source named an existing file; both callers then leave the header-left
            // section blank.
            return null;
        }

        /// <summary>
        /// Footer logo (left): the app's brand logo asset.
        /// </summary>
        private static string? ResolveFooterLogoPath()
        {
            // Unlike the header resolver, this never returns null: if the fixed absolute asset is
            // missing, it returns the relative path without checking it, leaving the existence
            // check to the caller.
            var repoDev = @"E:\melrinixV1.1\IxreNor\Assets\Brand\logo.png";
            if (File.Exists(repoDev))
                return repoDev;

            var basedLogo = Path.Combine("Assets", "Brand", "logo.png");
            return basedLogo;
        }


        /// <summary>
        /// Resolve office Arabic name for header-right.
        /// </summary>
        private static string? ResolveOfficeNameArabic(string? officeNameFromParam)
        {
            // An explicit name wins; both exports pass null, so resolution starts at ConfigStore.
            if (!string.IsNullOrWhiteSpace(officeNameFromParam))
                return officeNameFromParam;

            // 1) ConfigStore.EffectiveOfficeName if exists
            try
            {
                var cfg = typeof(IxreNor.Infrastructure.Configuration.ConfigStore);
                // Read by reflection as a public static property; if it is absent or blank, the
                // identity types are tried.
                var p = cfg.GetProperty("EffectiveOfficeName", BindingFlags.Public | BindingFlags.Static);
                if (p != null)
                {
                    var name = p.GetValue(null) as string;
                    if (!string.IsNullOrWhiteSpace(name)) return name;
                }
            }
            catch { }

            // 2) Try known app identity sources via reflection (safe fallbacks)
            try
            {
                var candidateTypes = new[]
                {
                    "IxreNor.Identity.IdentityStore, IxreNor",
                    "IxreNor.Identity.Branding, IxreNor",
                    "IxreNor.Infrastructure.IdentityStore, IxreNor"
                };

                foreach (var t in candidateTypes)
                {
                    var type = Type.GetType(t);
                    if (type is null) continue;

                    var currentProp = type.GetProperty("Current", BindingFlags.Public | BindingFlags.Static);
                    var current = currentProp?.GetValue(null);

                    // Names are tried in this order for each type, and the first non-blank string
                    // wins; e.g. a blank OfficeNameArabic falls through to OfficeArabicName.
                    foreach (var name in new[] { "OfficeNameArabic", "OfficeArabicName", "OfficeNameAr", "OfficeName", "ArabicName" })
                    {
                        var prop = type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static);
                        if (prop != null)
                        {
                            var target = prop.GetMethod!.IsStatic ? null : current;
                            var val = prop.GetValue(target) as string;
                            if (!string.IsNullOrWhiteSpace(val)) return val!;
                        }
                    }

                    // GetOfficeNameArabic is preferred over GetOfficeName. The method is invoked
                    // with no arguments, so one that needs parameters throws and, like any
                    // exception here, ends the search.
                    var m = type.GetMethod("GetOfficeNameArabic", BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)
                            ?? type.GetMethod("GetOfficeName", BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static);
                    if (m != null)
                    {
                        var target = m.IsStatic ? null : current;
                        var val = m.Invoke(target, null) as string;
                        if (!string.IsNullOrWhiteSpace(val)) return val!;
                    }
                }
            }
            catch { }

            // Null when nothing answered; callers turn it into an empty header-right section.
            return null;
        }
    }
}
