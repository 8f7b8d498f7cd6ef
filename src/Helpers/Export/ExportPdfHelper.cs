/*
 * Builds Arabic right-to-left PDF reports with QuestPDF from user rows, case rows, session rows
 * and payroll data loaded through Entity Framework Core. Every export runs in the same order:
 * ConfigureQuestPdf sets up fonts, the Saudi timestamp is computed, and the office name and logo
 * sources are resolved. A page is then composed from BuildStandardHeader, a table body and
 * BuildStandardFooter, and GeneratePdf runs on a worker thread. Row values come either from typed
 * properties or from case-insensitive reflection, and every string passes through SanitizePdfText.
 * The chosen font family is one static field shared by all exports in the process. Session exports
 * normalize every cell first and, if the table cannot be generated, rebuild the report as cards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using QuestPDF.Drawing;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using IxreNor.Infrastructure;
using IxreNor.Infrastructure.Configuration;
using IxreNor.Services;

namespace IxreNor.Helpers.Export
{
    /// <summary>
    /// Holds only two static fields, the directional-mark table and the chosen font family. Each
    /// public export writes one PDF per report, or one per run for the payroll batch, and returns
    /// the path it wrote.
    /// </summary>
    public static class ExportPdfHelper
    {
        /// <summary>
        /// Characters removed from every title, cell, header and footer string by SanitizePdfText.
        /// Each container sets its text direction explicitly, so stripping these marks leaves that
        /// setting as the only direction applied.
        /// </summary>
        private static readonly char[] _pdfDirectionalControlChars =
        {
            '\u200E', // LRM
            '\u200F', // RLM
            '\u202A', // LRE
            '\u202B', // RLE
            '\u202C', // PDF
            '\u202D', // LRO
            '\u202E', // RLO
            '\u2066', // LRI
            '\u2067', // RLI
            '\u2068', // FSI
            '\u2069'  // PDI
        };
        /// <summary>
        /// Flattened, already-normalized copy of one session row. It is built before the document
        /// so that the table and the compact fallback render identical strings. Text fields default
        /// to "-" and HijriDate defaults to empty, but NormalizePdfCellText turns an empty value
        /// into "-" anyway, which is why the renderers test for both.
        /// </summary>
        private sealed class DashboardSessionPdfRow
        {
            public string SessionTitle { get; set; } = "-";
            public string CaseNumber { get; set; } = "-";
            public string CustomerName { get; set; } = "-";
            public string LawyerName { get; set; } = "-";
            public string SessionType { get; set; } = "-";
            public string GregorianDate { get; set; } = "-";
            public string HijriDate { get; set; } = string.Empty;
            public string TimeText { get; set; } = "-";
            public string SourceSection { get; set; } = "-";
        }

        /// <summary>
        /// Font family applied to every page's default text style. It is null until the first
        /// ConfigureQuestPdf call fills it, and it is never replaced afterwards, so a later call
        /// with a different font path does not change it.
        /// </summary>
        private static string? _defaultArabicFontFamily;

        /// <summary>
        /// Users report writer. Rows are arbitrary objects whose Username, FullName, RolesCsv and
        /// LastLoginAt properties are read by name through reflection, so any item shape works: a
        /// missing property prints empty text, or "-" for the login. Throws ArgumentNullException
        /// for a null list or a blank path, creates the target folder, and returns the same path
        /// once the PDF is written.
        /// </summary>
        public static async Task<string> ExportUsersAsync(
            IEnumerable<object> items,
            string outputFilePath,
            string? exportedByUserDisplayName,
            DateTime? utcNow = null,
            string? headerLogoPath = null,
            string? footerLogoPath = null,
            string? arabicFontFilePath = null,
            string? officeName = null,
            string? reportTitle = null,
            string? reportSubTitle = null)
        {
            if (items == null) throw new ArgumentNullException(nameof(items));
            if (string.IsNullOrWhiteSpace(outputFilePath)) throw new ArgumentNullException(nameof(outputFilePath));

            // Path.GetDirectoryName of a bare file name is empty, which EnsureDirectory ignores,
            // so such a file lands in the working directory.
            EnsureDirectory(Path.GetDirectoryName(outputFilePath));

            // Must run before the page style is built, because that style reads
            // _defaultArabicFontFamily, which this call fills.
            ConfigureQuestPdf(arabicFontFilePath);

            // The stamp uses Saudi time, UTC plus three hours; for example, a UTC clock of 22:30
            // prints as 01:30 on the following day.
            var nowKsa = ToKsa(utcNow ?? DateTime.UtcNow);
            var culture = GetArabicGregorianCulture();
            var nowKsaText = nowKsa.ToString("yyyy/MM/dd HH:mm", culture);

            // Materialized here on the calling thread, so the source is enumerated once now rather
            // than later inside GeneratePdf on the worker thread.
            var rows = items.ToList();
            // reportTitle replaces the built-in Arabic title only when it contains visible
            // characters.
            var title = string.IsNullOrWhiteSpace(reportTitle) ? "تقرير المستخدمين" : reportTitle;
            var officeAr = ResolveOfficeNameArabic(officeName) ?? string.Empty;

            // Database logo bytes take precedence over any file path in BuildStandardHeader; the
            // resolved path is drawn only when this returns null.
            var headerLogoBytes = await TryGetOfficeLogoBytesAsync();
            var headerLogoResolved = ResolveHeaderLogoPath(headerLogoPath);
            var footerLogoResolved = ResolveFooterLogoPath(footerLogoPath);

            // Document.Create only stores the composition callback. The callback and everything
            // inside it run later, within GeneratePdf, on the Task.Run thread.
            var doc = Document.Create(container =>
            {
                container.Page(page =>
                {
                    // Landscape A4 is about 842 by 595 points, so with 25-point margins the table
                    // gets roughly 792 points of width.
                    page.Size(PageSizes.A4.Landscape());
                    page.Margin(25);

                    page.DefaultTextStyle(ts =>
                    {
                        // This direction affects text only. Cells that hold dates or numbers
                        // switch back to left-to-right so that digits and separators keep their
                        // order.
                        var s = ts.FontSize(10).DirectionFromRightToLeft();
                        if (!string.IsNullOrWhiteSpace(_defaultArabicFontFamily))
                            s = s.FontFamily(_defaultArabicFontFamily);
                        return s;
                    });

                    page.Header().Element(header =>
                    {
                        BuildStandardHeader(
                            header,
                            headerLogoBytes,
                            headerLogoResolved,
                            title,
                            reportSubTitle,
                            officeAr);
                    });

                    page.Content().Element(content =>
                    {
                        content.Column(col =>
                        {
                            col.Spacing(8);

                            col.Item().Table(table =>
                            {
                                table.ColumnsDefinition(cols =>
                                {
                                    // Relative widths split the usable width in the proportion 1.1
                                    // : 1.4 : 0.9 : 0.9, a total of 4.3. The login-name column
                                    // therefore gets about 792 × 1.1 / 4.3 ≈ 203 points.
                                    cols.RelativeColumn(1.1f);
                                    cols.RelativeColumn(1.4f);
                                    cols.RelativeColumn(0.9f);
                                    cols.RelativeColumn(0.9f);
                                });

                                // Table.Header repeats these header cells on every page the table
                                // spans.
                                table.Header(header =>
                                {
                                    static IContainer HeaderCell(IContainer c)
                                        => c.Background("#F6F6F6")
                                            .Border(1).BorderColor("#E5E7EB")
                                            .PaddingVertical(6).PaddingHorizontal(8)
                                            .DefaultTextStyle(x => x.SemiBold().FontSize(11).FontColor("#060C22"))
                                            .AlignMiddle();

                                    header.Cell().Element(HeaderCell).Text("اسم الدخول");
                                    header.Cell().Element(HeaderCell).Text("الاسم الكامل");
                                    header.Cell().Element(HeaderCell).Text("الأدوار");
                                    header.Cell().Element(HeaderCell).Text("آخر دخول");
                                });

                                foreach (var item in rows)
                                {
                                    // Each read is case-insensitive and swallows reflection
                                    // errors, returning empty text instead of failing the whole
                                    // export.
                                    var username = Safe(item, "Username");
                                    var fullName = Safe(item, "FullName");
                                    var roles = Safe(item, "RolesCsv");

                                    // The login value may be a DateTime, a DateTimeOffset or a
                                    // parsable string; anything else, including null, prints "-".
                                    var lastLoginKsa = FormatKsaDateTime(SafeLastLogin(item));

                                    static IContainer BodyCell(IContainer c)
                                        => c.BorderBottom(1).BorderColor("#EEEEEE")
                                            .PaddingVertical(5).PaddingHorizontal(8)
                                            .AlignMiddle();

                                    // Centered left-to-right cell used for date and number values
                                    // inside the right-to-left page.
                                    static IContainer BodyCellCenter(IContainer c)
                                        => BodyCell(c).AlignCenter()
                                            .DefaultTextStyle(x => x.DirectionFromLeftToRight());

                                    table.Cell().Element(BodyCell).Text(username);
                                    table.Cell().Element(BodyCell).Text(fullName);
                                    table.Cell().Element(BodyCell).Text(roles);
                                    table.Cell().Element(BodyCellCenter).Text(lastLoginKsa);
                                }
                            });
                        });
                    });

                    page.Footer().Element(footer =>
                    {
                        BuildStandardFooter(footer, footerLogoResolved, nowKsaText, exportedByUserDisplayName);
                    });
                });
            });

            // Layout and file writing run off the calling thread, and exceptions from QuestPDF
            // surface through this await.
            await Task.Run(() => doc.GeneratePdf(outputFilePath));
            return outputFilePath;
        }

        /// <summary>
        /// Overload without caller identity, so the footer falls back to the operating-system user
        /// name.
        /// </summary>
        public static Task<IReadOnlyList<string>> ExportPayrollRunsAsync(IEnumerable<int> payrollRunIds)
            => ExportPayrollRunsAsync(payrollRunIds, auth: null);

        /// <summary>
        /// Exports each payroll run to its own PDF, one after another, and returns the paths in the
        /// same order as the filtered ids.
        /// </summary>
        public static async Task<IReadOnlyList<string>> ExportPayrollRunsAsync(
            IEnumerable<int> payrollRunIds,
            Infrastructure.Auth.AuthContext? auth)
        {
            if (payrollRunIds == null) throw new ArgumentNullException(nameof(payrollRunIds));

            // Keep stable order and avoid duplicates
            var ids = payrollRunIds
                .Where(x => x > 0)
                .Distinct()
                .ToList();

            // Ids of zero or below are dropped, and Distinct keeps the first occurrence of each
            // id. For example, [5, 0, 3, 5] exports runs 5 and 3 in that order and returns two
            // paths.
            var results = new List<string>(ids.Count);
            foreach (var id in ids)
            {
                // Runs are exported one at a time. ConfigureAwait(true) resumes on the captured
                // context, so under WPF each continuation returns to the UI thread. An exception
                // from one run ends the loop, and files already written stay on disk.
                results.Add(await ExportPayrollRunAsync(id, auth).ConfigureAwait(true));
            }

            return results;
        }

        // Compatibility overloads (some pages may pass UserListItem directly)
        public static Task<string> ExportUsersAsync(
            IEnumerable<IxreNor.Services.UserListItem> items,
            string outputFilePath,
            string? exportedByUserDisplayName,
            DateTime? utcNow = null,
            string? headerLogoPath = null,
            string? footerLogoPath = null,
            string? arabicFontFilePath = null,
            string? officeName = null,
            string? reportTitle = null,
            string? reportSubTitle = null)
        {
            // A null list becomes an empty sequence here, so this overload writes a header-only
            // report where the object overload would throw ArgumentNullException.
            var objects = items == null ? null : items.Cast<object>();
            return ExportUsersAsync(
                objects ?? Enumerable.Empty<object>(),
                outputFilePath,
                exportedByUserDisplayName,
                utcNow,
                headerLogoPath,
                footerLogoPath,
                arabicFontFilePath,
                officeName,
                reportTitle,
                reportSubTitle);
        }

        /// <summary>
        /// Folder-based overload: builds "&lt;base&gt;_&lt;stamp&gt;.pdf" inside outputFolder and
        /// delegates to the path-based overload with the same utcNow.
        /// </summary>
        public static Task<string> ExportUsersAsync(
            IEnumerable<object> items,
            string outputFolder,
            string? exportedByUserDisplayName,
            DateTime? utcNow = null,
            string? headerLogoPath = null,
            string? footerLogoPath = null,
            string? arabicFontFilePath = null,
            string? fileBaseName = null,
            string? officeName = null,
            string? reportTitle = null,
            string? reportSubTitle = null)
        {
            EnsureDirectory(outputFolder);

            var now = utcNow ?? DateTime.UtcNow;
            // The stamp uses UTC, not the Saudi time printed in the footer, and has one-second
            // resolution. Two exports with the same base name within one second therefore map to
            // the same file name.
            var stamp = now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
            // Characters the platform forbids in file names become underscores; on Windows, "a:b"
            // becomes "a_b". A blank name uses the default base.
            var baseName = string.IsNullOrWhiteSpace(fileBaseName) ? "UsersExport" : SanitizeFileName(fileBaseName!);
            var outputFilePath = Path.Combine(outputFolder, $"{baseName}_{stamp}.pdf");

            return ExportUsersAsync(items, outputFilePath, exportedByUserDisplayName, utcNow, headerLogoPath, footerLogoPath, arabicFontFilePath, officeName, reportTitle, reportSubTitle);
        }

        public static Task<string> ExportUsersAsync(
            IEnumerable<IxreNor.Services.UserListItem> items,
            string outputFolder,
            string? exportedByUserDisplayName,
            DateTime? utcNow = null,
            string? headerLogoPath = null,
            string? footerLogoPath = null,
            string? arabicFontFilePath = null,
            string? fileBaseName = null,
            string? officeName = null,
            string? reportTitle = null,
            string? reportSubTitle = null)
        {
            // Same null-to-empty rule as the other UserListItem overload, here feeding the
            // folder-based path.
            var objects = items == null ? null : items.Cast<object>();
            return ExportUsersAsync(objects ?? Enumerable.Empty<object>(), outputFolder, exportedByUserDisplayName, utcNow, headerLogoPath, footerLogoPath, arabicFontFilePath, fileBaseName, officeName, reportTitle, reportSubTitle);
        }
        /// <summary>
        /// Case report writer with seven columns read from typed LegalTransactionListItem
        /// properties. Null strings print as empty cells, and the open date goes through the same
        /// UTC-to-Saudi conversion as the footer stamp.
        /// </summary>
        public static async Task<string> ExportLegalTransactionsAsync(
            IEnumerable<IxreNor.Models.LegalTransactionListItem> items,
            string outputFilePath,
            string? exportedByUserDisplayName,
            DateTime? utcNow = null,
            string? headerLogoPath = null,
            string? footerLogoPath = null,
            string? arabicFontFilePath = null,
            string? officeName = null,
            string? reportTitle = null,
            string? reportSubTitle = null)
        {
            if (items == null) throw new ArgumentNullException(nameof(items));
            if (string.IsNullOrWhiteSpace(outputFilePath)) throw new ArgumentNullException(nameof(outputFilePath));

            EnsureDirectory(Path.GetDirectoryName(outputFilePath));

            ConfigureQuestPdf(arabicFontFilePath);

            var nowKsa = ToKsa(utcNow ?? DateTime.UtcNow);
            var culture = GetArabicGregorianCulture();
            var nowKsaText = nowKsa.ToString("yyyy/MM/dd HH:mm", culture);

            var rows = items.ToList();
            var title = string.IsNullOrWhiteSpace(reportTitle) ? "تقرير القضايا" : reportTitle;
            var officeAr = ResolveOfficeNameArabic(officeName) ?? string.Empty;

            var headerLogoBytes = await TryGetOfficeLogoBytesAsync();
            var headerLogoResolved = ResolveHeaderLogoPath(headerLogoPath);
            var footerLogoResolved = ResolveFooterLogoPath(footerLogoPath);

            var doc = Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(PageSizes.A4.Landscape());
                    page.Margin(25);

                    page.DefaultTextStyle(ts =>
                    {
                        var s = ts.FontSize(10).DirectionFromRightToLeft();
                        if (!string.IsNullOrWhiteSpace(_defaultArabicFontFamily))
                            s = s.FontFamily(_defaultArabicFontFamily);
                        return s;
                    });

                    page.Header().Element(header =>
                    {
                        BuildStandardHeader(
                            header,
                            headerLogoBytes,
                            headerLogoResolved,
                            title,
                            reportSubTitle,
                            officeAr);
                    });

                    page.Content().Element(content =>
                    {
                        content.Column(col =>
                        {
                            col.Spacing(8);

                            col.Item().Table(table =>
                            {
                                table.ColumnsDefinition(cols =>
                                {
                                    // Widths total 7.4, so the customer column gets 1.4 / 7.4,
                                    // about 19% of the usable width.
                                    cols.RelativeColumn(0.9f);
                                    cols.RelativeColumn(1.4f);
                                    cols.RelativeColumn(1.0f);
                                    cols.RelativeColumn(1.0f);
                                    cols.RelativeColumn(0.9f);
                                    cols.RelativeColumn(1.0f);
                                    cols.RelativeColumn(1.2f);
                                });

                                table.Header(header =>
                                {
                                    static IContainer HeaderCell(IContainer c)
                                        => c.Background("#F6F6F6")
                                            .Border(1).BorderColor("#E5E7EB")
                                            .PaddingVertical(6).PaddingHorizontal(8)
                                            .DefaultTextStyle(x => x.SemiBold().FontSize(11).FontColor("#060C22"))
                                            .AlignMiddle();

                                    header.Cell().Element(HeaderCell).Text("رقم القضية");
                                    header.Cell().Element(HeaderCell).Text("العميل");
                                    header.Cell().Element(HeaderCell).Text("نوع القضية");
                                    header.Cell().Element(HeaderCell).Text("المحكمة");
                                    header.Cell().Element(HeaderCell).Text("تاريخ الفتح");
                                    header.Cell().Element(HeaderCell).Text("الحالة");
                                    header.Cell().Element(HeaderCell).Text("المحامي");
                                });

                                foreach (var item in rows)
                                {
                                    var caseNo = item.CaseNumber ?? string.Empty;
                                    var customer = item.CustomerName ?? string.Empty;
                                    var caseType = item.CaseTypeDisplay ?? string.Empty;
                                    var court = item.CourtName ?? string.Empty;
                                    // An OpenDate whose Kind is unspecified is treated as UTC, so
                                    // a value stored as midnight prints as 03:00. A default
                                    // DateTime prints "-".
                                    var openDate = FormatKsaDateTimeFromDateTime(item.OpenDate);
                                    var status = item.StatusDisplay ?? string.Empty;
                                    var lawyer = item.PrimaryLawyerName ?? string.Empty;

                                    static IContainer BodyCell(IContainer c)
                                        => c.BorderBottom(1).BorderColor("#EEEEEE")
                                            .PaddingVertical(5).PaddingHorizontal(8)
                                            .AlignMiddle();

                                    static IContainer BodyCellCenter(IContainer c)
                                        => BodyCell(c).AlignCenter()
                                            .DefaultTextStyle(x => x.DirectionFromLeftToRight());

                                    table.Cell().Element(BodyCell).Text(caseNo);
                                    table.Cell().Element(BodyCell).Text(customer);
                                    table.Cell().Element(BodyCell).Text(caseType);
                                    table.Cell().Element(BodyCell).Text(court);
                                    table.Cell().Element(BodyCellCenter).Text(openDate);
                                    table.Cell().Element(BodyCell).Text(status);
                                    table.Cell().Element(BodyCell).Text(lawyer);
                                }
                            });
                        });
                    });

                    page.Footer().Element(footer =>
                    {
                        BuildStandardFooter(footer, footerLogoResolved, nowKsaText, exportedByUserDisplayName);
                    });
                });
            });

            await Task.Run(() => doc.GeneratePdf(outputFilePath));
            return outputFilePath;
        }

        /// <summary>
        /// Builds a default title from the customer's name and forwards everything else; a
        /// caller-supplied reportTitle replaces that title entirely.
        /// </summary>
        public static Task<string> ExportLegalTransactionsByCustomerAsync(
            IEnumerable<IxreNor.Models.LegalTransactionListItem> items,
            string customerDisplayName,
            string outputFilePath,
            string? exportedByUserDisplayName,
            DateTime? utcNow = null,
            string? headerLogoPath = null,
            string? footerLogoPath = null,
            string? arabicFontFilePath = null,
            string? officeName = null,
            string? reportTitle = null,
            string? reportSubTitle = null)
        {
            // A non-blank title always reaches the inner writer, so its own default case-report
            // title never applies here. A null customer name leaves only the prefix and the
            // separator.
            var title = string.IsNullOrWhiteSpace(reportTitle) ? "تقرير القضايا - " + customerDisplayName : reportTitle;

            return ExportLegalTransactionsAsync(
                items,
                outputFilePath,
                exportedByUserDisplayName,
                utcNow,
                headerLogoPath,
                footerLogoPath,
                arabicFontFilePath,
                officeName,
                title,
                reportSubTitle);
        }

        /// <summary>
        /// Dashboard session report writer. It accepts any non-generic sequence and reads each row
        /// through lists of fallback property names. The file is named from fileBaseName under
        /// BaseDirectory\Exports, and the exporter comes from the signed-in user. Cancellation is
        /// honored before any work, during row preparation, during layout and before each
        /// generation attempt.
        /// </summary>
        public static async Task<string> ExportLegalSessionsAsync(
            IEnumerable items,
            string? fileBaseName,
            string reportTitle,
            string periodLabel,
            CancellationToken cancellationToken = default)
        {
            if (items == null)
                throw new ArgumentNullException(nameof(items));

            // Checked before any font, database or file work starts.
            cancellationToken.ThrowIfCancellationRequested();

            // PDF fonts are registered from Assets\Fonts (outputs to publish\Assets\Fonts).
            ConfigureQuestPdf(arabicFontFilePath: null);

            var nowUtc = DateTime.UtcNow;
            var nowKsa = ToKsa(nowUtc);
            var culture = GetArabicGregorianCulture();
            var nowKsaText = nowKsa.ToString("yyyy/MM/dd HH:mm", culture);

            // Null elements pass through Cast<object>. Every reflection helper below swallows the
            // resulting exception, so such a row prints "-" in every column.
            var rows = items.Cast<object>().ToList();

            // This is only the requested folder; if it cannot be created, ResolvePdfOutputFilePath
            // falls back to a folder under the user's Documents.
            var outputFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Exports");
            // Without fileBaseName the name has no timestamp, so every such export writes the same
            // DashboardSessionsReport.pdf in that folder.
            var outputFilePath = ResolvePdfOutputFilePath(outputFolder, fileBaseName, "DashboardSessionsReport");
            var title = string.IsNullOrWhiteSpace(reportTitle) ? "تقرير الجلسات والقضايا المسجلة" : reportTitle;

            // Exporter name order: the signed-in user's full name, then the user name, then the
            // operating-system user name. Errors from the auth lookup are swallowed.
            string? exportedBy = string.Empty;
            try
            {
                var authUser = AuthService.GetCurrentUser();
                if (authUser is not null)
                {
                    exportedBy = authUser.FullName;
                    if (string.IsNullOrWhiteSpace(exportedBy))
                        exportedBy = authUser.Username;
                }
            }
            catch
            {
                // ignore
            }

            if (string.IsNullOrWhiteSpace(exportedBy))
                exportedBy = Environment.UserName;

            // Passing null makes every resolver use only configured and fallback sources; a null
            // office name leaves the header's right column blank.
            var officeAr = ResolveOfficeNameArabic(null) ?? string.Empty;
            var headerLogoBytes = await TryGetOfficeLogoBytesAsync();
            var headerLogoResolved = ResolveHeaderLogoPath(null);
            var footerLogoResolved = ResolveFooterLogoPath(null);

            // If any cell value is invalid, QuestPDF throws inside GeneratePdf.
            // Sanitize and normalize everything before building the document.
            var exportRows = new List<DashboardSessionPdfRow>();
            foreach (var item in rows)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Raw date text, used as the Gregorian line only when no property yields a usable
                // date.
                var fallbackDateText = GetRowText(item,
                    "DateDisplay", "SessionDate", "SessionDateDisplay");
                // Returns the Gregorian and Hijri lines together; the Hijri line is empty when the
                // date came only from unparsed fallback text.
                var parsedDates = BuildSessionGregorianAndHijriDateTexts(item, fallbackDateText);

                // Each column has its own length cap. For example, a 120-character title keeps its
                // first 107 characters, trailing spaces trimmed, plus three dots, for at most 110
                // characters.
                exportRows.Add(new DashboardSessionPdfRow
                {
                    SessionTitle = NormalizePdfCellText(GetRowText(item,
                        "SessionTitle", "Title", "ActionDescription"), 110),
                    CaseNumber = NormalizePdfCellText(GetRowText(item,
                        "CaseNumber"), 35),
                    CustomerName = NormalizePdfCellText(GetRowText(item,
                        "CustomerName", "ClientName"), 70),
                    LawyerName = NormalizePdfCellText(GetRowText(item,
                        "LawyerName", "PrimaryLawyerName", "AssignedLawyerName"), 45),
                    SessionType = NormalizePdfCellText(GetRowText(item,
                        "SessionTypeDisplay", "SessionType", "TypeDisplay"), 45),
                    GregorianDate = NormalizePdfCellText(parsedDates.GregorianDate, 25),
                    HijriDate = NormalizePdfCellText(parsedDates.HijriDate, 35),
                    TimeText = NormalizePdfCellText(GetRowText(item,
                        "TimeText", "SessionTimeText", "TimeDisplay"), 30),
                    SourceSection = NormalizePdfCellText(GetRowText(item,
                        "SourceSectionDisplay", "SectionDisplay"), 45),
                });
            }

            // The composition callback reads only exportRows, never the original items, so the
            // fallback document can reuse the same prepared data.
            var doc = Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(PageSizes.A4.Landscape());
                    page.Margin(25);

                    page.DefaultTextStyle(ts =>
                    {
                        var s = ts.FontSize(10).DirectionFromRightToLeft();
                        if (!string.IsNullOrWhiteSpace(_defaultArabicFontFamily))
                            s = s.FontFamily(_defaultArabicFontFamily);
                        return s;
                    });

                    page.Header().Element(header =>
                    {
                        BuildStandardHeader(
                            header,
                            headerLogoBytes,
                            headerLogoResolved,
                            title,
                            periodLabel,
                            officeAr);
                    });
                    page.Content().Element(content =>
                    {
                        content.Column(col =>
                        {
                            col.Spacing(8);

                            col.Item().Table(table =>
                            {
                                table.ColumnsDefinition(cols =>
                                {
                                    // The eight relative widths total 7.8, so the title column
                                    // gets 1.6 / 7.8, about 20% of the usable width.
                                    cols.RelativeColumn(1.6f);
                                    cols.RelativeColumn(0.8f);
                                    cols.RelativeColumn(1.1f);
                                    cols.RelativeColumn(1.0f);
                                    cols.RelativeColumn(0.9f);
                                    cols.RelativeColumn(0.8f);
                                    cols.RelativeColumn(0.7f);
                                    cols.RelativeColumn(0.9f);
                                });

                                table.Header(header =>
                                {
                                    static IContainer HeaderCell(IContainer c)
                                        => c.Background("#F6F6F6")
                                            .Border(1).BorderColor("#E5E7EB")
                                            .PaddingVertical(6).PaddingHorizontal(8)
                                            .DefaultTextStyle(x => x.SemiBold().FontSize(11).FontColor("#060C22"))
                                            .AlignMiddle();

                                    header.Cell().Element(HeaderCell).Text("عنوان المتابعة");
                                    header.Cell().Element(HeaderCell).Text("رقم القضية");
                                    header.Cell().Element(HeaderCell).Text("العميل");
                                    header.Cell().Element(HeaderCell).Text("المحامي");
                                    header.Cell().Element(HeaderCell).Text("النوع");
                                    header.Cell().Element(HeaderCell).Text("التاريخ");
                                    header.Cell().Element(HeaderCell).Text("الوقت");
                                    header.Cell().Element(HeaderCell).Text("القسم");
                                });

                                foreach (var row in exportRows)
                                {
                                    // This check runs inside GeneratePdf, so a cancellation here
                                    // surfaces from the Task.Run below as
                                    // OperationCanceledException.
                                    cancellationToken.ThrowIfCancellationRequested();

                                    static IContainer BodyCell(IContainer c)
                                        => c.BorderBottom(1).BorderColor("#DADDE3")
                                            .PaddingVertical(6).PaddingHorizontal(8)
                                            .AlignMiddle();

                                    // BodyCellCentered keeps the page's right-to-left text;
                                    // BodyCellCenter below also switches the text to
                                    // left-to-right.
                                    static IContainer BodyCellCentered(IContainer c)
                                        => BodyCell(c).AlignCenter();

                                    static IContainer BodyCellCenter(IContainer c)
                                        => BodyCell(c).AlignCenter()
                                            .DefaultTextStyle(x => x.DirectionFromLeftToRight());

                                    table.Cell().Element(BodyCell).Text(row.SessionTitle);
                                    table.Cell().Element(BodyCellCentered).Text(row.CaseNumber);
                                    table.Cell().Element(BodyCell).Text(row.CustomerName);
                                    table.Cell().Element(BodyCell).Text(row.LawyerName);
                                    table.Cell().Element(BodyCell).Text(row.SessionType);
                                    // Two-line date cell: the Gregorian date always appears, with
                                    // the Hijri date in smaller grey text beneath it.
                                    table.Cell().Element(BodyCellCentered).Column(dateCol =>
                                    {
                                        dateCol.Spacing(1);
                                        dateCol.Item().AlignCenter()
                                            .DefaultTextStyle(x => x.DirectionFromLeftToRight())
                                            .Text(row.GregorianDate)
                                            .FontColor("#060C22")
                                            .FontSize(10);

                                        // Normalization has already turned an empty Hijri value
                                        // into "-", so both forms mean no Hijri line is drawn.
                                        if (!string.IsNullOrWhiteSpace(row.HijriDate) && row.HijriDate != "-")
                                        {
                                            dateCol.Item().AlignCenter()
                                                .DefaultTextStyle(x => x.DirectionFromLeftToRight())
                                                .Text(row.HijriDate)
                                                .FontColor("#6B7280")
                                                .FontSize(9);
                                        }
                                    });
                                    // LooksLikeClockTime accepts any text containing a digit or a
                                    // colon, so nearly every time value gets the left-to-right
                                    // cell; only text with neither stays right-to-left.
                                    if (LooksLikeClockTime(row.TimeText))
                                        table.Cell().Element(BodyCellCenter).Text(row.TimeText);
                                    else
                                        table.Cell().Element(BodyCellCentered).Text(row.TimeText);
                                    table.Cell().Element(BodyCell).Text(row.SourceSection);
                                }
                            });
                        });
                    });

                    page.Footer().Element(footer =>
                    {
                        BuildStandardFooter(footer, footerLogoResolved, nowKsaText, exportedBy);
                    });
                });
            });

            // Two-stage generation: the table layout is tried first. On any failure other than
            // cancellation, the compact card layout is written to the same path.
            try
            {
                await Task.Run(() =>
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    doc.GeneratePdf(outputFilePath);
                }, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown before the general handler, so a cancelled export never
                // produces the fallback file. TaskCanceledException, raised when the token fires
                // before Task.Run starts, derives from this type and is rethrown too.
                throw;
            }
            catch (Exception ex)
            {
                _ = ex;

                // Guaranteed fallback: if rich document generation fails for any reason,
                // always emit a compact card-based PDF so user still receives a valid export.
                var fallbackDoc = BuildCompactDashboardSessionsDocument(
                    exportRows,
                    title,
                    periodLabel,
                    headerLogoBytes,
                    headerLogoResolved,
                    footerLogoResolved,
                    nowKsaText,
                    exportedBy,
                    officeAr);

                // The fallback generation has no handler of its own, so an exception from it
                // propagates to the caller.
                await Task.Run(() =>
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    fallbackDoc.GeneratePdf(outputFilePath);
                }, cancellationToken);
            }

            return outputFilePath;
        }

        /// <summary>
        /// Portrait card layout built from the already-normalized rows. Each session becomes one
        /// bordered block with its title in bold, followed by three text lines joining case,
        /// customer, lawyer, type, section, date and time. The header and footer match the table
        /// version.
        /// </summary>
        private static IDocument BuildCompactDashboardSessionsDocument(
            IReadOnlyList<DashboardSessionPdfRow> rows,
            string title,
            string periodLabel,
            byte[]? headerLogoBytes,
            string? headerLogoResolved,
            string? footerLogoResolved,
            string nowKsaText,
            string? exportedBy,
            string officeAr)
        {
            return Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(PageSizes.A4);
                    page.Margin(25);

                    page.DefaultTextStyle(ts =>
                    {
                        var s = ts.FontSize(10).DirectionFromRightToLeft();
                        if (!string.IsNullOrWhiteSpace(_defaultArabicFontFamily))
                            s = s.FontFamily(_defaultArabicFontFamily);
                        return s;
                    });

                    page.Header().Element(header =>
                    {
                        BuildStandardHeader(
                            header,
                            headerLogoBytes,
                            headerLogoResolved,
                            title,
                            periodLabel,
                            officeAr);
                    });

                    page.Content().Element(content =>
                    {
                        content.Column(col =>
                        {
                            col.Spacing(8);

                            // An empty list shows a single message instead of cards; the table
                            // layout, by contrast, shows only its header row.
                            if (rows.Count == 0)
                            {
                                col.Item().Text("لا توجد جلسات أو متابعات في الفترة المحددة.")
                                    .FontSize(12).FontColor("#444");
                                return;
                            }

                            foreach (var row in rows)
                            {
                                col.Item().Border(1).BorderColor("#E5E7EB").Padding(8).Column(card =>
                                {
                                    card.Spacing(4);
                                    card.Item().Text(row.SessionTitle)
                                        .FontSize(12).SemiBold().FontColor("#060C22");

                                    card.Item().Text("رقم القضية: " + row.CaseNumber + " | العميل: " + row.CustomerName)
                                        .FontSize(10).FontColor("#333");

                                    card.Item().Text("المحامي: " + row.LawyerName + " | النوع: " + row.SessionType + " | القسم: " + row.SourceSection)
                                        .FontSize(10).FontColor("#444");

                                    // The Hijri date is appended after a slash only when present,
                                    // and the time always follows after a vertical bar.
                                    var datePart = string.IsNullOrWhiteSpace(row.HijriDate) || row.HijriDate == "-"
                                        ? "التاريخ: " + row.GregorianDate + " | الوقت: " + row.TimeText
                                        : $"التاريخ: {row.GregorianDate} / {row.HijriDate} | الوقت: {row.TimeText}";

                                    // The date line is laid out left-to-right so that the
                                    // slash-separated digits keep their order.
                                    card.Item().DefaultTextStyle(x => x.DirectionFromLeftToRight())
                                        .Text(datePart)
                                        .FontSize(10).FontColor("#6B7280");
                                });
                            }
                        });
                    });

                    page.Footer().Element(footer =>
                    {
                        BuildStandardFooter(footer, footerLogoResolved, nowKsaText, exportedBy);
                    });
                });
            });
        }

        /// <summary>
        /// Overload without caller identity, so the footer shows the operating-system user name.
        /// </summary>
        public static Task<string> ExportPayrollRunAsync(int payrollRunId)
            => ExportPayrollRunAsync(payrollRunId, auth: null);

        /// <summary>
        /// Payroll run writer. It loads the run and its lines, sums the three allowance fields per
        /// line, and writes a six-column table to
        /// BaseDirectory\Exports\PayrollRun_&lt;id&gt;_&lt;UTC stamp&gt;.pdf. Database errors
        /// propagate to the caller, while a missing run still yields a PDF with a generic title
        /// and no rows.
        /// </summary>
        public static async Task<string> ExportPayrollRunAsync(int payrollRunId, IxreNor.Infrastructure.Auth.AuthContext? auth)
        {
            var nowUtc = DateTime.UtcNow;
            var stamp = nowUtc.ToString("yyyyMMdd_HHmmss", System.Globalization.CultureInfo.InvariantCulture);

            var folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Exports");
            EnsureDirectory(folder);

            var outputFilePath = Path.Combine(folder, $"PayrollRun_{payrollRunId}_{stamp}.pdf");

            // Resolve exported by (prefer explicit AuthContext from caller)
            string? exportedBy = string.Empty;
            try
            {
                if (auth != null)
                {
                    // Only the AuthContext passed in is consulted; unlike the session export, this
                    // method never looks up the signed-in user.
                    exportedBy = auth.FullName;
                    if (string.IsNullOrWhiteSpace(exportedBy)) exportedBy = auth.Username;
                }
            }
            catch { }

            if (string.IsNullOrWhiteSpace(exportedBy))
                exportedBy = System.Environment.UserName;

            ConfigureQuestPdf(null);

            var nowKsa = ToKsa(nowUtc);
            var culture = GetArabicGregorianCulture();
            var nowKsaText = nowKsa.ToString("yyyy/MM/dd HH:mm", culture);
            var headerLogoBytes = await TryGetOfficeLogoBytesAsync();
            var headerLogoResolved = ResolveHeaderLogoPath(null);
            var footerLogoResolved = ResolveFooterLogoPath(null);
            var officeAr = ResolveOfficeNameArabic(null) ?? string.Empty;

            // Load run + lines (minimal)
            Entities.PayrollRun? run = null;
            var rows = new List<(string emp, decimal baseSalary, decimal allowances, decimal deductions, decimal net, string notes)>();

            try
            {
                // A short-lived context per export, with AsNoTracking on both queries because the
                // rows are only read.
                using var db = Infrastructure.AppDbContextFactory.CreateDbContext();

                run = await db.PayrollRuns
                    .AsNoTracking()
                    .FirstOrDefaultAsync(x => x.Id == payrollRunId);

                // Lines are queried by id even when no run row was found, and Include loads each
                // line's employee for the name column.
                var lines = await db.PayrollRunLines
                    .AsNoTracking()
                    .Include(x => x.Employee)
                    .Where(x => x.PayrollRunId == payrollRunId)
                    .OrderBy(x => x.Id)
                    .ToListAsync();

                foreach (var l in lines)
                {
                    // The allowances column is housing + transportation + other; for example, 1000
                    // + 500 + 250 prints 1750.
                    var allowancesTotal = l.HousingAllowance + l.TransportationAllowance + l.OtherAllowances;
                    // A line without a loaded employee keeps its amounts but shows an empty name.
                    rows.Add((l.Employee?.FullName ?? string.Empty, l.BaseSalary, allowancesTotal, l.TotalDeductions, l.NetPay, l.Notes ?? string.Empty));
                }
            }
            catch
            {
                throw;
            }

            // Title choice: no run found gives the generic title with "#id". A run with a blank
            // Title gives its year and zero-padded month, so month 3 prints as "03". Otherwise the
            // run's own Title is used.
            var reportTitle = run == null ? "مسير رواتب (#" + payrollRunId + ")" : (string.IsNullOrWhiteSpace(run.Title) ? ($"مسير رواتب {run.RunYear}/" + run.RunMonth.ToString("D2")) : run.Title);

            var doc = Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(PageSizes.A4.Landscape());
                    page.Margin(25);

                    page.DefaultTextStyle(ts =>
                    {
                        var s = ts.FontSize(10).DirectionFromRightToLeft();
                        if (!string.IsNullOrWhiteSpace(_defaultArabicFontFamily))
                            s = s.FontFamily(_defaultArabicFontFamily);
                        return s;
                    });

                    page.Header().Element(header =>
                    {
                        BuildStandardHeader(header, headerLogoBytes, headerLogoResolved, reportTitle, null, officeAr);
                    });

                    page.Content().Element(content =>
                    {
                        content.Column(col =>
                        {
                            col.Spacing(8);

                            col.Item().Table(table =>
                            {
                                table.ColumnsDefinition(cols =>
                                {
                                    // Widths total 6.0, so the employee column gets about 23% and
                                    // each amount column about 13%.
                                    cols.RelativeColumn(1.4f);
                                    cols.RelativeColumn(0.8f);
                                    cols.RelativeColumn(0.8f);
                                    cols.RelativeColumn(0.8f);
                                    cols.RelativeColumn(0.8f);
                                    cols.RelativeColumn(1.2f);
                                });

                                table.Header(header =>
                                {
                                    static IContainer HeaderCell(IContainer c)
                                        => c.Background("#F6F6F6").Border(1).BorderColor("#E5E7EB").PaddingVertical(6).PaddingHorizontal(8)
                                            .DefaultTextStyle(x => x.SemiBold().FontSize(11).FontColor("#060C22")).AlignMiddle();

                                    header.Cell().Element(HeaderCell).Text("الموظف");
                                    header.Cell().Element(HeaderCell).Text("الأساسي");
                                    header.Cell().Element(HeaderCell).Text("البدلات");
                                    header.Cell().Element(HeaderCell).Text("الاستقطاعات");
                                    header.Cell().Element(HeaderCell).Text("الصافي");
                                    header.Cell().Element(HeaderCell).Text("ملاحظات");
                                });

                                foreach (var r in rows)
                                {
                                    static IContainer BodyCell(IContainer c)
                                        => c.BorderBottom(1).BorderColor("#EEEEEE").PaddingVertical(5).PaddingHorizontal(8).AlignMiddle();

                                    static IContainer BodyCellCenter(IContainer c)
                                        => BodyCell(c).AlignCenter().DefaultTextStyle(x => x.DirectionFromLeftToRight());

                                    table.Cell().Element(BodyCell).Text(r.emp ?? string.Empty);
                                    // "0.##" with the invariant culture prints at most two
                                    // decimals and no grouping: 12000 prints "12000", 1750.50
                                    // prints "1750.5" and 12.999 prints "13".
                                    table.Cell().Element(BodyCellCenter).Text(r.baseSalary.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
                                    table.Cell().Element(BodyCellCenter).Text(r.allowances.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
                                    table.Cell().Element(BodyCellCenter).Text(r.deductions.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
                                    table.Cell().Element(BodyCellCenter).Text(r.net.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
                                    table.Cell().Element(BodyCell).Text(r.notes ?? string.Empty);
                                }
                            });
                        });
                    });

                    page.Footer().Element(footer =>
                    {
                        BuildStandardFooter(footer, footerLogoResolved, nowKsaText, exportedBy);
                    });
                });
            });

            await Task.Run(() => doc.GeneratePdf(outputFilePath));
            return outputFilePath;
        }


        /// <summary>
        /// Sets the QuestPDF community license and picks the default font family. Candidate files
        /// come from the explicit path, then BaseDirectory\Assets\Fonts, then Assets\Fonts under
        /// the working directory. Registration errors are swallowed, so a bad font file never stops
        /// an export.
        /// </summary>
        private static void ConfigureQuestPdf(string? arabicFontFilePath)
        {
            QuestPDF.Settings.License = QuestPDF.Infrastructure.LicenseType.Community;

            // With glyph checking off, characters missing from the font do not make GeneratePdf
            // throw.
            QuestPDF.Settings.CheckIfAllTextGlyphsAreAvailable = false;

            try
            {
                // Prefer Cairo (closer to modern Arabic UI), fallback to Noto Sans Arabic.
                // Resolve fonts robustly across Debug/Release and deployment layouts.
                var candidates = new List<string>();

                // An explicit font file is only a candidate. It is registered below only when its
                // file name matches one of the four preferred names, or when no preferred file is
                // found at all.
                if (FileExists(arabicFontFilePath))
                    candidates.Add(arabicFontFilePath!);

                // Common deployments: publish\Assets\Fonts next to the EXE
                try
                {
                    var baseDir = AppDomain.CurrentDomain.BaseDirectory ?? string.Empty;
                    if (!string.IsNullOrWhiteSpace(baseDir))
                    {
                        var assetsDir = Path.Combine(baseDir, "Assets", "Fonts");
                        if (Directory.Exists(assetsDir))
                        {
                            candidates.AddRange(Directory.GetFiles(assetsDir, "*.ttf", SearchOption.TopDirectoryOnly));
                            candidates.AddRange(Directory.GetFiles(assetsDir, "*.otf", SearchOption.TopDirectoryOnly));
                        }
                    }
                }
                catch
                {
                    // ignore
                }

                // Fallback: relative to working directory (e.g., when debugging)
                try
                {
                    var relDir = Path.Combine("Assets", "Fonts");
                    if (Directory.Exists(relDir))
                    {
                        candidates.AddRange(Directory.GetFiles(relDir, "*.ttf", SearchOption.TopDirectoryOnly));
                        candidates.AddRange(Directory.GetFiles(relDir, "*.otf", SearchOption.TopDirectoryOnly));
                    }
                }
                catch
                {
                    // ignore
                }

                // Find a good Arabic UI font.
                // NOTE: PDF ها مخصصة للعربية، لذلك نفضل خطوط عربية قياسية (Cairo / Noto)
                // والاحتفاظ بخط Dubai هو Fallback فقط.
                var preferredCairoRegular = candidates
                    .FirstOrDefault(p => (Path.GetFileName(p) ?? string.Empty).Equals("Cairo-Regular.ttf", StringComparison.OrdinalIgnoreCase));
                // These lookups match exact file names, ignoring case, and take the first hit in
                // candidate order, so an explicit file with a preferred name beats the copies in
                // the asset folders.
                var preferredCairoBold = candidates
                    .FirstOrDefault(p => (Path.GetFileName(p) ?? string.Empty).Equals("Cairo-Bold.ttf", StringComparison.OrdinalIgnoreCase));
                var preferredNotoRegular = candidates
                    .FirstOrDefault(p => (Path.GetFileName(p) ?? string.Empty).Equals("NotoSansArabic-Regular.ttf", StringComparison.OrdinalIgnoreCase));
                var preferredNotoBold = candidates
                    .FirstOrDefault(p => (Path.GetFileName(p) ?? string.Empty).Equals("NotoSansArabic-Bold.ttf", StringComparison.OrdinalIgnoreCase));

                // The family string must equal the family name stored inside the registered file,
                // because text styles select fonts by that name. The first preferred pair sets the
                // family only while it is null; the second pair fills it only while it is blank.
                if (FileExists(preferredCairoRegular))
                {
                    try { using var fs = File.OpenRead(preferredCairoRegular!); FontManager.RegisterFont(fs); } catch { }
                    if (_defaultArabicFontFamily is null) _defaultArabicFontFamily = "Cairo";
                }

                if (FileExists(preferredCairoBold))
                {
                    try { using var fs = File.OpenRead(preferredCairoBold!); FontManager.RegisterFont(fs); } catch { }
                    if (_defaultArabicFontFamily is null) _defaultArabicFontFamily = "Cairo";
                }

                if (FileExists(preferredNotoRegular))
                {
                    try { using var fs = File.OpenRead(preferredNotoRegular!); FontManager.RegisterFont(fs); } catch { }
                    if (string.IsNullOrWhiteSpace(_defaultArabicFontFamily)) _defaultArabicFontFamily = "Noto Sans Arabic";
                }

                if (FileExists(preferredNotoBold))
                {
                    try { using var fs = File.OpenRead(preferredNotoBold!); FontManager.RegisterFont(fs); } catch { }
                    if (string.IsNullOrWhiteSpace(_defaultArabicFontFamily)) _defaultArabicFontFamily = "Noto Sans Arabic";
                }

                // أضف أي خطوط أخرى موجودة (عربي إن وجدت)
                if (string.IsNullOrWhiteSpace(_defaultArabicFontFamily))
                {
                    // Reached only when no preferred file exists. Every other candidate is
                    // registered once, with paths de-duplicated ignoring case, but none of them
                    // sets the family name.
                    foreach (var f in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
                    {
                        if (!FileExists(f)) continue;
                        try { using var fs = File.OpenRead(f); FontManager.RegisterFont(fs); } catch { }
                    }
                }

                // Fallback المتبقي
                if (string.IsNullOrWhiteSpace(_defaultArabicFontFamily))
                {
                    // Last-resort family name, used when nothing above set one.
                    _defaultArabicFontFamily = "Dubai";
                }
            }
            catch
            {
                // This outer handler only guarantees a family name; fonts registered before the
                // failure stay registered.
                if (string.IsNullOrWhiteSpace(_defaultArabicFontFamily))
                    _defaultArabicFontFamily = "Dubai";
            }
        }

        /// <summary>
        /// Creates a fresh ar-SA culture with its calendar swapped to localized Gregorian. The
        /// default ar-SA calendar is not Gregorian, so without the swap "yyyy/MM/dd" would print
        /// non-Gregorian values. A new instance is made on every call because the swap mutates it.
        /// </summary>
        private static CultureInfo GetArabicGregorianCulture()
        {
            var culture = new CultureInfo("ar-SA");
            culture.DateTimeFormat.Calendar = new GregorianCalendar(GregorianCalendarTypes.Localized);
            return culture;
        }

        /// <summary>
        /// Adds a fixed 3 hours with no daylight-saving logic. The input's Kind is overwritten as
        /// UTC, and the result still carries Kind Utc while holding Saudi clock time, so it must
        /// only be formatted, never converted again.
        /// </summary>
        private static DateTime ToKsa(DateTime utc)
        {
            var u = DateTime.SpecifyKind(utc, DateTimeKind.Utc);
            return u.AddHours(3);
        }

        /// <summary>
        /// Reads LastLoginAt by reflection and normalizes it to UTC. Local values are converted,
        /// Unspecified values are taken as UTC, DateTimeOffset values are converted, and strings
        /// are parsed with the current culture. The flag is false for a missing property, a null
        /// value, an unparsable string or any other type.
        /// </summary>
        private static (DateTime? utc, bool ok) SafeLastLogin(object row)
        {
            try
            {
                var prop = row.GetType().GetProperty("LastLoginAt",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
                if (prop == null || !prop.CanRead)
                    return (null, false);

                var value = prop.GetValue(row);
                if (value is null) return (null, false);

                // Supports DateTime?, DateTime, DateTimeOffset?, DateTimeOffset
                if (value is DateTime dt)
                {
                    // If Kind is Local, normalize to UTC for timezone conversion
                    if (dt.Kind == DateTimeKind.Local)
                        dt = dt.ToUniversalTime();
                    else if (dt.Kind == DateTimeKind.Unspecified)
                        dt = DateTime.SpecifyKind(dt, DateTimeKind.Utc);
                    return (dt, true);
                }

                // UtcDateTime yields Kind Utc, which ToKsa expects.
                if (value is DateTimeOffset dto)
                    return (dto.ToUniversalTime().UtcDateTime, true);

                if (value is string s && DateTimeOffset.TryParse(s, out var parsed))
                    return (parsed.ToUniversalTime().UtcDateTime, true);
            }
            catch { }

            return (null, false);
        }

        /// <summary>
        /// Prints "-" for a missing login, otherwise the Saudi time in Gregorian yyyy/MM/dd HH:mm.
        /// </summary>
        private static string FormatKsaDateTime((DateTime? utc, bool ok) input)
        {
            if (!input.ok || input.utc == null) return "-";
            var culture = GetArabicGregorianCulture();
            return SanitizePdfText(ToKsa(input.utc.Value).ToString("yyyy/MM/dd HH:mm", culture));
        }

        /// <summary>
        /// Applies the same Kind normalization as SafeLastLogin, then the Saudi conversion; any
        /// failure prints "-".
        /// </summary>
        private static string FormatKsaDateTimeFromDateTime(DateTime dt)
        {
            try
            {
                if (dt == default(DateTime)) return "-";
                // normalize to UTC then convert
                DateTime utc;
                if (dt.Kind == DateTimeKind.Local)
                    utc = dt.ToUniversalTime();
                else if (dt.Kind == DateTimeKind.Unspecified)
                    utc = DateTime.SpecifyKind(dt, DateTimeKind.Utc);
                else
                    utc = dt;

                var culture = GetArabicGregorianCulture();
                var ksa = ToKsa(utc);
                return SanitizePdfText(ksa.ToString("yyyy/MM/dd HH:mm", culture));
            }
            catch
            {
                return "-";
            }
        }

        /// <summary>
        /// Tries six date properties in order, then the fallback text. A resolved date is cut to
        /// its day and printed as Gregorian yyyy/MM/dd plus its Hijri form. When nothing resolves,
        /// the raw fallback text becomes the Gregorian line and the Hijri line is empty.
        /// </summary>
        private static (string GregorianDate, string HijriDate) BuildSessionGregorianAndHijriDateTexts(object row, string? fallbackDateText)
        {
            try
            {
                var resolvedDate = TryResolveDateTimeFromRow(row, "SessionAt", "StartAt", "SessionDate", "DateDisplay", "SessionDateDisplay", "DateText");
                if (resolvedDate is null && !string.IsNullOrWhiteSpace(fallbackDateText))
                    resolvedDate = TryParseFlexibleDateTime(fallbackDateText);

                if (resolvedDate is not null)
                {
                    // The time of day is dropped with no time-zone conversion, so session dates
                    // show the stored calendar day, unlike the UTC-to-Saudi shift in the other
                    // reports.
                    var onlyDate = resolvedDate.Value.Date;
                    // The invariant culture keeps this line Gregorian regardless of the ar-SA
                    // calendar used elsewhere.
                    var gregorian = SanitizePdfText(onlyDate.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture));
                    var hijri = SanitizePdfText(FormatHijriDate(onlyDate));
                    return (gregorian, hijri);
                }

                return (SanitizePdfText(fallbackDateText), string.Empty);
            }
            catch
            {
                return (SanitizePdfText(fallbackDateText), string.Empty);
            }
        }

        /// <summary>
        /// Returns the first usable value among the named properties: a DateTime as is, a
        /// DateTimeOffset as its clock time with the offset dropped, or a string that
        /// TryParseFlexibleDateTime accepts. Unparsable strings and other types move on to the next
        /// name, and a reflection error ends the search with null.
        /// </summary>
        private static DateTime? TryResolveDateTimeFromRow(object row, params string[] propertyNames)
        {
            try
            {
                var rowType = row.GetType();
                foreach (var propertyName in propertyNames)
                {
                    var prop = rowType.GetProperty(propertyName,
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
                    if (prop is null || !prop.CanRead) continue;

                    var value = prop.GetValue(row);
                    if (value is null) continue;

                    if (value is DateTime dateTime)
                        return dateTime;

                    if (value is DateTimeOffset dateTimeOffset)
                        return dateTimeOffset.DateTime;

                    if (value is string text)
                    {
                        var parsed = TryParseFlexibleDateTime(text);
                        if (parsed is not null)
                            return parsed.Value;
                    }
                }
            }
            catch
            {
                // ignore
            }

            return null;
        }

        /// <summary>
        /// Returns the first named property whose ToString is not blank, sanitized. For example, a
        /// null SessionTitle and a whitespace Title fall through to ActionDescription. Returns
        /// empty when no property qualifies or reflection throws.
        /// </summary>
        private static string GetRowText(object row, params string[] propertyNames)
        {
            try
            {
                var rowType = row.GetType();
                foreach (var propertyName in propertyNames)
                {
                    var prop = rowType.GetProperty(propertyName,
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
                    if (prop is null || !prop.CanRead) continue;

                    var value = prop.GetValue(row);
                    if (value is null) continue;

                    var text = value.ToString();
                    if (!string.IsNullOrWhiteSpace(text))
                        return SanitizePdfText(text);
                }
            }
            catch
            {
                // ignore
            }

            return string.Empty;
        }

        /// <summary>
        /// Parses with ar-SA first, then en-US, then the invariant culture. ar-SA parses with its
        /// own default calendar, so text accepted under it is read in that calendar before any
        /// Gregorian culture is tried.
        /// </summary>
        private static DateTime? TryParseFlexibleDateTime(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;

            var cultures = new[]
            {
                CultureInfo.GetCultureInfo("ar-SA"),
                CultureInfo.GetCultureInfo("en-US"),
                CultureInfo.InvariantCulture
            };
            foreach (var culture in cultures)
            {
                if (DateTime.TryParse(text, culture, DateTimeStyles.AllowWhiteSpaces, out var parsed))
                    return parsed;
            }

            // The final attempt uses the current culture of the running thread.
            if (DateTime.TryParse(text, out var parsedGeneric))
                return parsedGeneric;

            return null;
        }

        /// <summary>
        /// Converts to the Umm al-Qura calendar and prints year, month and day zero-padded to four,
        /// two and two digits, followed by the Hijri suffix. A date outside the calendar's
        /// supported range throws inside and returns empty, so no Hijri line is drawn.
        /// </summary>
        private static string FormatHijriDate(DateTime date)
        {
            try
            {
                var umAlQura = new UmAlQuraCalendar();
                var year = umAlQura.GetYear(date);
                var month = umAlQura.GetMonth(date);
                var day = umAlQura.GetDayOfMonth(date);
                return $"{year:0000}/{month:00}/{day:00} هـ";
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Case-insensitive property read used by the users report; a missing property, a null
        /// value or any exception gives empty text.
        /// </summary>
        private static string Safe(object row, string propertyName)
        {
            try
            {
                var prop = row.GetType().GetProperty(propertyName,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
                var value = prop?.GetValue(row);
                return SanitizePdfText(value?.ToString() ?? string.Empty);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Removes only the characters in _pdfDirectionalControlChars and keeps everything else,
        /// including other control characters; null gives empty.
        /// </summary>
        private static string SanitizePdfText(string? value)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;

            var sb = new StringBuilder(value.Length);
            foreach (var ch in value)
            {
                if (Array.IndexOf(_pdfDirectionalControlChars, ch) >= 0)
                    continue;

                sb.Append(ch);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Sanitizes the text, collapses every whitespace run (including tabs and line breaks) into
        /// one space, trims, then caps the length; a blank result becomes "-". With maxLength 35, a
        /// 40-character value keeps its first 32 characters, trailing spaces removed, plus "...". A
        /// maxLength of 3 or less disables the cap.
        /// </summary>
        private static string NormalizePdfCellText(string? value, int maxLength)
        {
            var sanitized = SanitizePdfText(value);
            if (string.IsNullOrWhiteSpace(sanitized))
                return "-";

            var sb = new StringBuilder(sanitized.Length);
            var previousWasSpace = false;
            foreach (var ch in sanitized)
            {
                if (char.IsWhiteSpace(ch))
                {
                    if (!previousWasSpace)
                    {
                        sb.Append(' ');
                        previousWasSpace = true;
                    }
                }
                else
                {
                    sb.Append(ch);
                    previousWasSpace = false;
                }
            }

            var normalized = sb.ToString().Trim();
            if (normalized.Length == 0)
                return "-";

            if (maxLength > 3 && normalized.Length > maxLength)
                return normalized.Substring(0, maxLength - 3).TrimEnd() + "...";

            return normalized;
        }

        /// <summary>
        /// Decides whether a time cell is rendered left-to-right. Date and time parsing under three
        /// cultures is tried first, but the final test accepts any text containing a colon or a
        /// digit, so only text with neither returns false.
        /// </summary>
        private static bool LooksLikeClockTime(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;

            var text = value.Trim();
            var cultures = new[]
            {
                CultureInfo.GetCultureInfo("ar-SA"),
                CultureInfo.GetCultureInfo("en-US"),
                CultureInfo.InvariantCulture
            };

            foreach (var culture in cultures)
            {
                if (DateTime.TryParse(text, culture, DateTimeStyles.AllowWhiteSpaces, out _))
                    return true;
                if (TimeSpan.TryParse(text, culture, out _))
                    return true;
            }

            return text.Contains(":") || text.Any(char.IsDigit);
        }

        /// <summary>
        /// Blank paths count as missing, so callers can pass null without checking first.
        /// </summary>
        private static bool FileExists(string? path)
            => !string.IsNullOrWhiteSpace(path) && File.Exists(path);

        /// <summary>
        /// Blank input is ignored. CreateDirectory also creates missing parent folders, and its
        /// exceptions propagate.
        /// </summary>
        private static void EnsureDirectory(string? folder)
        {
            if (string.IsNullOrWhiteSpace(folder)) return;
            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);
        }

        /// <summary>
        /// Creates and returns the requested folder. When that folder is blank, or creating it
        /// fails with an access or I/O error, returns Melrinix\Exports under the user's Documents
        /// folder, or under local application data when Documents is unavailable. Other exception
        /// types propagate.
        /// </summary>
        private static string EnsureWritableDirectoryOrFallback(string? requestedFolder)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(requestedFolder))
                {
                    EnsureDirectory(requestedFolder);
                    return requestedFolder!;
                }
            }
            catch (UnauthorizedAccessException)
            {
                // fallback below
            }
            catch (IOException)
            {
                // fallback below
            }

            var userDocs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            if (string.IsNullOrWhiteSpace(userDocs))
                userDocs = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

            var fallback = Path.Combine(userDocs, "Melrinix", "Exports");
            EnsureDirectory(fallback);
            return fallback;
        }

        /// <summary>
        /// Replaces each character the platform forbids in file names with "_". Path separators are
        /// replaced too, so the result is always a single name.
        /// </summary>
        private static string SanitizeFileName(string name)
        {
            var invalid = Path.GetInvalidFileNameChars();
            var sb = new StringBuilder(name.Length);
            foreach (var ch in name)
                sb.Append(invalid.Contains(ch) ? '_' : ch);
            return sb.ToString();
        }

        /// <summary>
        /// Chooses the session PDF path. A value that is rooted, contains a directory separator or
        /// ends in .pdf is used as given, with .pdf appended when missing. Any other value becomes
        /// a sanitized file name in the output folder, and blank input uses defaultBaseName.
        /// </summary>
        private static string ResolvePdfOutputFilePath(
            string? outputFolder,
            string? fileBaseNameOrPath,
            string defaultBaseName)
        {
            if (!string.IsNullOrWhiteSpace(fileBaseNameOrPath))
            {
                var raw = fileBaseNameOrPath.Trim();

                // If caller passed a full path/file name, respect it.
                if (Path.IsPathRooted(raw)
                    || raw.IndexOf(Path.DirectorySeparatorChar) >= 0
                    || raw.IndexOf(Path.AltDirectorySeparatorChar) >= 0
                    || raw.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                {
                    // "Reports\x" becomes "Reports\x.pdf" relative to the working directory. Its
                    // folder is created directly, without the Documents fallback.
                    var explicitPath = raw;
                    if (!explicitPath.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                        explicitPath += ".pdf";

                    EnsureDirectory(Path.GetDirectoryName(explicitPath));
                    return explicitPath;
                }

                // Otherwise, sanitize and build under output folder.
                var safeBase = SanitizeFileName(Path.GetFileNameWithoutExtension(raw));
                // Any extension was stripped first, so "weekly.v2" becomes "weekly"; an empty
                // result falls back to the default base name.
                if (string.IsNullOrWhiteSpace(safeBase))
                    safeBase = defaultBaseName;

                var folder = EnsureWritableDirectoryOrFallback(outputFolder);
                return Path.Combine(folder, safeBase + ".pdf");
            }

            var defaultFolder = EnsureWritableDirectoryOrFallback(outputFolder);
            return Path.Combine(defaultFolder, defaultBaseName + ".pdf");
        }


        /// <summary>
        /// Draws a row split 1:2:1 into logo, title with optional subtitle, and office name, with a
        /// thin gold rule beneath. All three strings are sanitized first, so a null subtitle
        /// becomes empty and is skipped.
        /// </summary>
        private static void BuildStandardHeader(
            IContainer header,
            byte[]? headerLogoBytes,
            string? headerLogoResolved,
            string title,
            string? subTitle,
            string officeAr)
        {
            title = SanitizePdfText(title);
            subTitle = SanitizePdfText(subTitle);
            officeAr = SanitizePdfText(officeAr);

            header.Column(col =>
            {
                col.Item().Row(row =>
                {
                    // LEFT: Logo only
                    row.RelativeItem(1).AlignLeft().Column(c2 =>
                    {
                        // Database bytes take precedence over the file path; with neither, the
                        // logo column stays empty.
                        if (headerLogoBytes != null && headerLogoBytes.Length > 0)
                        {
                            c2.Item().Height(40).Image(headerLogoBytes);
                        }
                        else if (FileExists(headerLogoResolved))
                        {
                            c2.Item().Height(40).Image(headerLogoResolved!).FitArea();
                        }
                    });

                    // CENTER: Title + subtitle
                    row.RelativeItem(2).AlignCenter().Column(c2 =>
                    {
                        c2.Item().Text(title)
                            .FontSize(16).SemiBold().FontColor("#060C22").LineHeight(1.2f);

                        if (!string.IsNullOrWhiteSpace(subTitle))
                        {
                            c2.Item().PaddingTop(2).Text(subTitle!)
                                .FontSize(10).FontColor("#444");
                        }
                    });

                    // RIGHT: Office name
                    row.RelativeItem(1).AlignRight().Column(c2 =>
                    {
                        if (!string.IsNullOrWhiteSpace(officeAr))
                            c2.Item().Text(officeAr).FontSize(12).SemiBold().FontColor("#060C22");
                        else
                            c2.Item().Text(string.Empty);
                    });
                });

                // Separator line drawn beneath the whole header row, 8 points below it.
                col.Item().Element(e => e.PaddingTop(8).LineHorizontal(0.5f).LineColor("#C7A212"));
            });
        }

        /// <summary>
        /// Footer row split 1:2:2 into a small logo, the Saudi timestamp and the exporter line. A
        /// null exporter name prints the label alone.
        /// </summary>
        private static void BuildStandardFooter(
            IContainer footer,
            string? footerLogoResolved,
            string nowKsaText,
            string? exportedByUserDisplayName)
        {
            nowKsaText = SanitizePdfText(nowKsaText);
            exportedByUserDisplayName = SanitizePdfText(exportedByUserDisplayName);

            footer.Row(row =>
            {
                row.RelativeItem(1).AlignLeft().Column(c =>
                {
                    if (FileExists(footerLogoResolved))
                        c.Item().Height(16).Image(footerLogoResolved!).FitArea();
                });

                row.RelativeItem(2).AlignCenter().Column(c =>
                {
                    // Left-to-right so that "yyyy/MM/dd HH:mm" keeps its digit order on the
                    // right-to-left page.
                    c.Item().DefaultTextStyle(x => x.DirectionFromLeftToRight())
                        .Text(nowKsaText)
                        .FontSize(9).FontColor("#444");
                });

                row.RelativeItem(2).AlignRight().Column(c =>
                {
                    var exportedLine = "تم التصدير بواسطة: " + exportedByUserDisplayName;
                    c.Item().Text(exportedLine)
                        .FontSize(9).FontColor("#444");
                });
            });
        }

        /// <summary>
        /// Header logo path lookup in fixed precedence. Order: the configured office logo, the
        /// caller's path, Exports\CurrentOfficeLogo.png under the working directory, logo members
        /// found by reflection on three optional types, a fixed absolute project asset, then
        /// Assets\Brand\logo.png. Returns null when none exists, and the result is drawn only when
        /// the database holds no logo bytes.
        /// </summary>
        private static string? ResolveHeaderLogoPath(string? headerLogoPath)
        {
            // Prefer the currently selected office logo (set via Local Settings > Office Branding)
            try
            {
                var configured = IxreNor.Infrastructure.Configuration.ConfigStore.EffectiveOfficeLogoPath;
                if (!string.IsNullOrWhiteSpace(configured) && FileExists(configured))
                    return configured;
            }
            catch
            {
                // ignore
            }

            // Because the configured logo is checked first, it overrides an explicit caller path.
            if (FileExists(headerLogoPath)) return headerLogoPath;

            // الشعار يجب أن يعتمد على مصدر موحد فقط.

            // 2) Exports/CurrentOfficeLogo.png  (cache الذي تحفظه صفحة Settings/OfficeBranding)
            var exportsLogo = Path.Combine("Exports", "CurrentOfficeLogo.png");
            if (FileExists(exportsLogo)) return exportsLogo;

            // 3) Try dynamic identity store (if the type exists)
            try
            {
                var candidates = new[]
                {
                    "IxreNor.Identity.IdentityStore, IxreNor",
                    "IxreNor.Identity.Branding, IxreNor",
                    "IxreNor.Infrastructure.IdentityStore, IxreNor",
                };

                foreach (var typeName in candidates)
                {
                    // Type.GetType returns null when the type or its assembly is absent, so
                    // missing types are skipped. An exception from any member access ends the
                    // whole reflective search.
                    var t = Type.GetType(typeName);
                    if (t == null) continue;

                    var currentProp = t.GetProperty("Current", BindingFlags.Public | BindingFlags.Static);
                    var current = currentProp?.GetValue(null);

                    // Try properties: LogoPath / OfficeLogoPath
                    var propNames = new[] { "LogoPath", "OfficeLogoPath" };
                    foreach (var pn in propNames)
                    {
                        var pi = t.GetProperty(pn, BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static);
                        if (pi is null) continue;

                        // Static members are read with a null target; instance members are read on
                        // the value of the static Current property.
                        var obj = pi.GetMethod?.IsStatic == true ? null : current;
                        var val = pi.GetValue(obj) as string;
                        if (FileExists(val)) return val;
                    }

                    // Try methods: GetLogoPath()
                    var mi = t.GetMethod("GetLogoPath", BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static);
                    if (mi != null)
                    {
                        var obj = mi.IsStatic ? null : current;
                        var val = mi.Invoke(obj, null) as string;
                        if (FileExists(val)) return val;
                    }
                }
            }
            catch
            {
                // ignore dynamic resolution failures
            }

            // 4) Project default asset (absolute first, then relative)
            var absDefault = @"E:\melrinixV1.1\IxreNor\Assets\Brand\logo.png";
            if (FileExists(absDefault)) return absDefault;

            var relDefault = Path.Combine("Assets", "Brand", "logo.png");
            if (FileExists(relDefault)) return relDefault;

            return null; // no logo
        }

        /// <summary>
        /// Footer logo lookup: the caller's path, then the fixed absolute project asset, then
        /// Assets\Brand\logo.png relative to the working directory. No configured or database
        /// source is consulted here.
        /// </summary>
        private static string? ResolveFooterLogoPath(string? footerLogoPath)
        {
            if (FileExists(footerLogoPath))
                return footerLogoPath;

            var absLogo = @"E:\melrinixV1.1\IxreNor\Assets\Brand\logo.png";
            if (FileExists(absLogo))
                return absLogo;

            var relLogo = System.IO.Path.Combine("Assets", "Brand", "logo.png");
            if (FileExists(relLogo))
                return relLogo;

            return null;
        }

        /// <summary>
        /// Office name lookup. Order: a non-blank parameter, then ConfigStore.EffectiveOfficeName
        /// read by reflection if that property exists, then name properties and methods on three
        /// optional identity types in the listed order. Returns null when all are blank.
        /// </summary>
        private static string? ResolveOfficeNameArabic(string? officeNameFromParam)
        {
            if (!string.IsNullOrWhiteSpace(officeNameFromParam))
                return officeNameFromParam;

            // 1) LogoSettings (if ConfigStore has Effective property)
            try
            {
                var t = typeof(IxreNor.Infrastructure.Configuration.ConfigStore);
                var p = t.GetProperty("EffectiveOfficeName", BindingFlags.Public | BindingFlags.Static);
                if (p != null)
                {
                    var v = p.GetValue(null) as string;
                    if (!string.IsNullOrWhiteSpace(v)) return v;
                }
            }
            catch { }

            // 2) Identity store / dynamic
            try
            {
                var candidates = new[]
                {
                    "IxreNor.Identity.IdentityStore, IxreNor",
                    "IxreNor.Identity.Branding, IxreNor",
                    "IxreNor.Infrastructure.IdentityStore, IxreNor",
                };

                foreach (var typeName in candidates)
                {
                    var t = Type.GetType(typeName);
                    if (t == null) continue;

                    var currentProp = t.GetProperty("Current", BindingFlags.Public | BindingFlags.Static);
                    var current = currentProp?.GetValue(null);

                    var propNames = new[] { "OfficeNameArabic", "OfficeArabicName", "OfficeNameAr", "OfficeName" };
                    foreach (var pn in propNames)
                    {
                        var pi = t.GetProperty(pn, BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static);
                        if (pi is null) continue;

                        var obj = pi.GetMethod?.IsStatic == true ? null : current;
                        var val = pi.GetValue(obj) as string;
                        if (!string.IsNullOrWhiteSpace(val)) return val;
                    }

                    var mi = t.GetMethod("GetOfficeNameArabic", BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)
                             ?? t.GetMethod("GetOfficeName", BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static);

                    if (mi != null)
                    {
                        var obj = mi.IsStatic ? null : current;
                        var val = mi.Invoke(obj, null) as string;
                        if (!string.IsNullOrWhiteSpace(val)) return val;
                    }
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Loads the logo stored in IdentitySettings, taking active rows first and then the most
        /// recently updated row (creation time when never updated). A database error, or a missing
        /// or empty logo, yields null.
        /// </summary>
        private static async Task<byte[]?> TryGetOfficeLogoBytesAsync()
        {
            // Prefer office logo configured in Settings (IdentitySettings.LogoBytes)
            try
            {
                using var db = AppDbContextFactory.CreateDbContext();
                var settings = await db.Set<Entities.IdentitySettings>()
                    .AsNoTracking()
                    .OrderByDescending(x => x.IsActive)
                    .ThenByDescending(x => x.UpdatedAt ?? x.CreatedAt)
                    .FirstOrDefaultAsync();

                if (settings?.LogoBytes != null && settings.LogoBytes.Length > 0)
                    return settings.LogoBytes;
            }
            catch
            {
                // ignore
            }

            return null;
        }
    }
}
