/*
 * Turns one court case into a PDF report in two steps: LoadAsync reads the case, its client,
 * lawyers, sessions, status history and the office identity settings into a flat
 * LegalCaseReportModel of display-ready strings, and ExportPdfAsync lays that model out with
 * QuestPDF and writes it to disk. The two steps share nothing but the model, so a caller can load
 * once and export both report kinds from the same snapshot. The first export fills static fields
 * with the QuestPDF settings and chosen font family, and later exports reuse them. The private
 * helpers map enums to Arabic labels, format Gregorian, Hijri and Saudi-time values, and style
 * table cells.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using IxreNor.Entities;
using IxreNor.Infrastructure;

namespace IxreNor.Helpers.Export
{
    /// <summary>
    /// Stateless apart from the two static configuration fields; every public method works on the
    /// arguments it is given.
    /// </summary>
    public static class LegalCaseReportExportHelper
    {
        /// <summary>
        /// Hex colour strings passed straight to QuestPDF; the header, cards, tables and footer all
        /// draw from these five values.
        /// </summary>
        private const string BrandNavy = "#060C22";
        private const string BrandGold = "#C7A212";
        private const string LightFill = "#F8FAFC";
        private const string BorderColor = "#D9E0EA";
        private const string MutedText = "#5B6474";

        /// <summary>
        /// Set once by ConfigureQuestPdf; after the flag is true the license, glyph check and font
        /// are never resolved again.
        /// </summary>
        private static bool _questPdfConfigured;
        /// <summary>
        /// Family name handed to the default text style of every page; it stays null until the
        /// first export runs.
        /// </summary>
        private static string _pdfFontFamily;

        /// <summary>
        /// Reads the whole case graph without change tracking and copies it into a report model, so
        /// the returned object holds no live entities. It throws ArgumentNullException for a null
        /// context, ArgumentOutOfRangeException for an id of zero or less, and
        /// InvalidOperationException with an Arabic message when no case has that id.
        /// </summary>
        public static async Task<LegalCaseReportModel> LoadAsync(AppDbContext db, int caseId, CancellationToken ct = default)
        {
            if (db == null) throw new ArgumentNullException(nameof(db));
            if (caseId <= 0) throw new ArgumentOutOfRangeException(nameof(caseId));

            // One query pulls the case together with customer, authorized persons, primary lawyer,
            // attachments, status history with the user who changed it, and sessions with their
            // lawyers and attachments.
            var legalCase = await db.LegalCases
                .AsNoTracking()
                .Include(x => x.Customer)
                    .ThenInclude(c => c.AuthorizedPersons)
                .Include(x => x.PrimaryLawyer)
                .Include(x => x.Attachments)
                .Include(x => x.StatusHistory)
                    .ThenInclude(h => h.ChangedByUser)
                .Include(x => x.Sessions)
                    .ThenInclude(s => s.AttendingLawyerUser)
                 .Include(x => x.Sessions)
                    .ThenInclude(s => s.NextAttendingLawyerUser)
                .Include(x => x.Sessions)
                    .ThenInclude(s => s.Attachments)
                .FirstOrDefaultAsync(x => x.Id == caseId, ct)
                .ConfigureAwait(false);

            if (legalCase == null)
                throw new InvalidOperationException("تعذر العثور على بيانات القضية.");

            // The identity row with the highest Id is taken; when the table is empty settings is
            // null and the model falls back to a default office name and no logo.
            var settings = await db.IdentitySettings
                .AsNoTracking()
                .OrderByDescending(x => x.Id)
                .FirstOrDefaultAsync(ct)
                .ConfigureAwait(false);

            // Co-lawyers belong to the customer, not the case, so they are looked up by CustomerId
            // and joined with an Arabic comma; a CustomerId of zero or less skips the query and
            // leaves the text empty.
            var coLawyers = legalCase.CustomerId <= 0
                ? string.Empty
                : string.Join("، ", await db.CustomerCoLawyers
                    .AsNoTracking()
                    .Include(x => x.User)
                    .Where(x => x.CustomerId == legalCase.CustomerId)
                    .Select(x => x.User != null ? x.User.FullName : string.Empty)
                    .Where(x => x != string.Empty)
                    .ToListAsync(ct)
                    .ConfigureAwait(false));

            // Sessions are read again on their own so they arrive sorted newest first: a session
            // with no date is ranked as DateTime.MinValue and lands at the end, and equal dates
            // fall back to the higher Id first.
            var sessions = await db.LegalCaseSessions
                .AsNoTracking()
                .Include(s => s.AttendingLawyerUser)
                .Include(s => s.NextAttendingLawyerUser)
                .Include(s => s.Attachments)
                .Where(s => s.LegalCaseId == legalCase.Id)
                .OrderByDescending(s => s.SessionDate ?? DateTime.MinValue)
                .ThenByDescending(s => s.Id)
                .ToListAsync(ct)
                .ConfigureAwait(false);

            // Text fields go through Clean, so a missing value becomes an empty string rather than
            // null; only CustomerEmail stays null when blank, and the mobile prefers Mobile and
            // falls back to Phone. Authorized persons without an email are dropped, and a
            // relation, when present, is appended in parentheses, e.g. a relation "وكيل" gives
            // "Name - (وكيل)". Status history is sorted newest first here, which is what the PDF's
            // Take(6) relies on to show the latest changes.
            return new LegalCaseReportModel
            {
                CaseId = legalCase.Id,
                CustomerId = legalCase.CustomerId,
                CaseNumber = Clean(legalCase.CaseNumber),
                CustomerName = Clean(legalCase.Customer?.Name),
                CustomerCode = Clean(legalCase.Customer?.Code),

                CustomerEmail = string.IsNullOrWhiteSpace(legalCase.Customer?.Email) ? null : legalCase.Customer.Email.Trim(),
                CustomerMobile = FirstNonEmpty(legalCase.Customer?.Mobile, legalCase.Customer?.Phone),

                CaseType = GetCaseTypeDisplay(legalCase.CaseType),
                Court = GetCourtDisplay(legalCase.Court),
                LitigationLevel = GetLitigationLevelDisplay(legalCase.LitigationLevel),
                CurrentStage = GetStageDisplay(legalCase.CurrentStage),
                Status = GetStatusDisplay(legalCase.Status),
                PrimaryLawyer = Clean(legalCase.PrimaryLawyer?.FullName),
                CoLawyers = coLawyers,

                Plaintiff = Clean(legalCase.Plaintiff),
                Defendant = Clean(legalCase.Defendant),
                City = Clean(legalCase.City),

                OpenDate = legalCase.OpenDate,
                OpenDateHijri = Clean(legalCase.FiledOnHijriDisplay),

                Description = Clean(legalCase.Description),
                Notes = Clean(legalCase.Notes),

                AppealCaseNumber = Clean(legalCase.AppealCaseNumber),
                SupremeCaseNumber = Clean(legalCase.SupremeCaseNumber),
                EnforcementNumber = Clean(legalCase.EnforcementNumber),

                AttachmentsCount = legalCase.Attachments?.Count ?? 0,

                OfficeName = string.IsNullOrWhiteSpace(settings?.ArabicName) ? "مكتب المحاماة" : settings.ArabicName.Trim(),
                LogoBytes = settings?.LogoBytes,

                AuthorizedRecipients = legalCase.Customer?.AuthorizedPersons
                        .Where(p => !string.IsNullOrWhiteSpace(p.Email))
                        .Select(p => new LegalCaseReportRecipient
                        {
                            DisplayName = string.IsNullOrWhiteSpace(p.Relation)
                                ? Clean(p.FullName)
                                : $"{Clean(p.FullName)} - ({Clean(p.Relation)})",

                            Email = Clean(p.Email),
                            IsPrimary = false
                        })
                        .ToList()
                    ?? new List<LegalCaseReportRecipient>()
                ,

                Sessions = sessions
                    .Select(ToSessionRow)
                    .ToList(),

                StatusHistory = legalCase.StatusHistory
                    .OrderByDescending(h => h.ChangedAt)
                    .Select(h => new LegalCaseStatusHistoryReportRow
                    {
                        ChangedAt = h.ChangedAt,
                        Status = GetStatusDisplay(h.Status),
                        ChangedBy = Clean(h.ChangedByUser?.FullName),
                        Note = Clean(h.Note)
                    })
                    .ToList()
            };
        }

        /// <summary>
        /// Builds a single-page-template document from an already loaded model and writes it to
        /// outputFilePath, returning that same path. The kind decides the title, the page
        /// orientation and which sections follow the summary cards.
        /// </summary>
        public static async Task<string> ExportPdfAsync(
            LegalCaseReportModel model,
            LegalCaseReportKind kind,
            string outputFilePath,
            string exportedByDisplayName,
            CancellationToken ct = default)
        {
            if (model == null) throw new ArgumentNullException(nameof(model));
            if (string.IsNullOrWhiteSpace(outputFilePath)) throw new ArgumentException("مسار الملف مطلوب.", nameof(outputFilePath));

            // The folder must exist before QuestPDF writes the file; a bare file name has no
            // directory part and nothing is created.
            EnsureDirectory(Path.GetDirectoryName(outputFilePath));
            // Must run before the document is described, because the default text style below
            // reads the font family it sets.
            ConfigureQuestPdf();

            // GetKsaNow already returns Saudi time, and its fallback path keeps Utc kind, so
            // converting again would add a second three-hour shift; passing false prints the value
            // as is.
            var issuedAt = FormatDateTime(GetKsaNow(), convertToKsa: false);
            var title = kind == LegalCaseReportKind.Sessions ? "تقرير الجلسات" : "تقرير القضية";

            var doc = Document.Create(container =>
            {
                container.Page(page =>
                {
                    // The hearings-only report uses landscape A4 to give the six-column sessions
                    // table more width; the full report stays portrait.
                    page.Size(kind == LegalCaseReportKind.Sessions ? PageSizes.A4.Landscape() : PageSizes.A4);
                    page.Margin(28);
                    // Every text defaults to 10 point right-to-left; the Arabic font is applied
                    // only when one was resolved, otherwise QuestPDF's own default family is used.
                    page.DefaultTextStyle(style =>
                    {
                        var r = style.FontSize(10).DirectionFromRightToLeft();
                        if (!string.IsNullOrWhiteSpace(_pdfFontFamily))
                            r = r.FontFamily(_pdfFontFamily);
                        return r;
                    });

                    // Header and footer are repeated on every page QuestPDF generates, while the
                    // content column flows across pages.
                    page.Header().Element(c => BuildPdfHeader(c, model, title));

                    page.Content()
                        .PaddingTop(10)
                        .Column(col =>
                        {
                            col.Spacing(9);

                            col.Item().Element(c => BuildPdfSummaryCards(c, model, issuedAt, exportedByDisplayName));

                            // The full case report shows details, only the eight newest sessions
                            // and, when any exist, the status history; the sessions report lists
                            // every session and nothing else.
                            if (kind == LegalCaseReportKind.Case)
                            {
                                col.Item().Element(c => BuildPdfCaseDetails(c, model));
                                // Take(8) relies on the newest-first order LoadAsync gave the
                                // sessions.
                                col.Item().Element(c => BuildPdfSessionsTable(c, model.Sessions.Take(8).ToList(), "آخر الجلسات"));
                                if (model.StatusHistory.Count > 0)
                                    col.Item().Element(c => BuildPdfStatusHistory(c, model));
                            }
                            else
                            {
                                col.Item().Element(c => BuildPdfSessionsTable(c, model.Sessions, "جلسات القضية"));
                            }
                        });

                    // The footer repeats the office name, the exporting user and the same issue
                    // time shown on the summary card.
                    page.Footer().Element(c => BuildPdfFooter(c, model.OfficeName, issuedAt, exportedByDisplayName));
                });
            });

            // Layout and file writing are synchronous in QuestPDF, so they run on the thread pool;
            // the token only stops the work if it is cancelled before the task starts.
            await Task.Run(() => doc.GeneratePdf(outputFilePath), ct).ConfigureAwait(false);
            return outputFilePath;
        }

        /// <summary>
        /// Produces a name such as CaseReport_&lt;case&gt;_&lt;yyyyMMdd_HHmmss&gt;.pdf, with the
        /// timestamp taken in Saudi time so repeated exports of the same case get distinct names
        /// down to the second.
        /// </summary>
        public static string BuildDefaultFileName(LegalCaseReportModel model, LegalCaseReportKind kind)
        {
            var prefix = kind == LegalCaseReportKind.Sessions ? "SessionsReport" : "CaseReport";
            // A blank case number falls back to the numeric case id, formatted invariantly so no
            // culture-specific digits end up in the file name.
            var caseText = SanitizeFilePart(string.IsNullOrWhiteSpace(model.CaseNumber)
                ? model.CaseId.ToString(CultureInfo.InvariantCulture)
                : model.CaseNumber);

            return $"{prefix}_{caseText}_{GetKsaNow():yyyyMMdd_HHmmss}.pdf";
        }

        #region Snapshot

        /// <summary>
        /// Flattens one session entity into a report row of display strings; optional values become
        /// empty strings, and the next attendance mode and case status after the session are blank
        /// when they have no value.
        /// </summary>
        private static LegalCaseSessionReportRow ToSessionRow(LegalCaseSession s)
        {
            return new LegalCaseSessionReportRow
            {
                SessionNumber = Clean(s.SessionNumber),
                LitigationLevel = LegalCaseSession.GetLitigationLevelDisplay(s.LitigationLevelSnapshot),

                SessionType = GetSessionTypeDisplay(s.SessionType),
                SessionStatus = GetSessionStatusDisplay(s.SessionStatus),
                CaseStatusAfterSession = s.CaseStatusAfterSession.HasValue ? GetStatusDisplay(s.CaseStatusAfterSession.Value) : string.Empty,

                SessionDate = s.SessionDate,
                SessionDateHijri = Clean(s.SessionDateHijri),
                SessionTime = Clean(s.SessionTimeText),
                AttendanceMode = GetAttendanceDisplay(s.AttendanceMode),
                AttendingLawyer = Clean(s.AttendingLawyerUser?.FullName),
                Summary = Clean(s.Summary),
                Notes = Clean(s.Notes),

                NextSessionDate = s.NextSessionDate,
                NextSessionDateHijri = Clean(s.NextSessionDateHijri),
                NextSessionTime = Clean(s.NextSessionTimeText),
                NextAttendanceMode = s.NextAttendanceMode.HasValue ? GetAttendanceDisplay(s.NextAttendanceMode.Value) : string.Empty,
                NextAttendingLawyer = Clean(s.NextAttendingLawyerUser?.FullName),
                NextSessionRequests = Clean(s.NextSessionRequests),
                AttachmentsCount = s.Attachments?.Count ?? 0
            };
        }

        #endregion

        #region PDF Builders

        /// <summary>
        /// Lays out the page header as one row above a gold bottom rule: a text column with office
        /// name, report title and case number, followed by the logo when bytes are present.
        /// </summary>
        private static void BuildPdfHeader(IContainer container, LegalCaseReportModel model, string title)
        {
            container
                .BorderBottom(2)
                .BorderColor(BrandGold)
                .PaddingBottom(10)
                .Row(row =>
                {
                    // The text column takes all width the logo does not use, and its lines are
                    // right-aligned for Arabic reading.
                    row.RelativeItem(1)
                        .AlignMiddle()
                        .Column(col =>
                        {
                            col.Spacing(4);
                            col.Item().AlignRight().Text(model.OfficeName).FontSize(18).Bold().FontColor(BrandNavy);
                            col.Item().AlignRight().Text(title).FontSize(15).SemiBold().FontColor(BrandGold);
                            // Row items are placed from the left, so the number is added first and
                            // the label second, putting the label on the right where a
                            // right-to-left reader starts; the number is forced left-to-right so
                            // digits and separators keep their order.
                            col.Item().AlignRight().Row(meta =>
                            {
                                meta.AutoItem().DefaultTextStyle(x => x.DirectionFromLeftToRight().FontColor(MutedText).FontSize(11)).Text(Display(model.CaseNumber));
                                meta.AutoItem().PaddingLeft(4).Text("رقم القضية:").FontSize(11).FontColor(MutedText);
                           });
                        });

                    // An empty or missing logo leaves no fixed slot, so the text column takes the
                    // full width.
                    if (model.LogoBytes != null && model.LogoBytes.Length > 0)
                    {
                        row.ConstantItem(88)
                            .AlignCenter()
                            .AlignMiddle()
                            .Element(c => c.Height(58).Image(model.LogoBytes, QuestPDF.Infrastructure.ImageScaling.FitArea));
                    }
                });
        }

        /// <summary>
        /// Six equal-width cards in one row; because items fill from the left, the customer card
        /// added last appears at the right edge and is read first.
        /// </summary>
        private static void BuildPdfSummaryCards(IContainer container, LegalCaseReportModel model, string issuedAt, string exportedBy)
        {
            container.Row(row =>
            {
                // Display turns a blank exporter name into a dash instead of an empty card.
                SummaryCard(row.RelativeItem(1), "المصدر", Display(exportedBy));
                SummaryCard(row.RelativeItem(1), "تاريخ الإصدار", issuedAt, valueIsLtr: true);
                SummaryCard(row.RelativeItem(1), "الحالة", Display(model.Status));
                SummaryCard(row.RelativeItem(1), "المرحلة", Display(model.CurrentStage));
                SummaryCard(row.RelativeItem(1), "المحكمة", Display(model.Court));
                SummaryCard(row.RelativeItem(1), "العميل", Display(model.CustomerName));
            });
        }

        /// <summary>
        /// Draws one bordered, lightly filled card with a small muted label above a bold value; the
        /// horizontal padding leaves a gap between neighbouring cards.
        /// </summary>
        private static void SummaryCard(IContainer container, string label, string value, bool valueIsLtr = false)
        {
            container
                .PaddingHorizontal(3)
                .Border(1)
                .BorderColor(BorderColor)
                .Background(LightFill)
                .Padding(7)
                .Column(col =>
                {
                    col.Spacing(3);
                    col.Item().AlignRight().Text(label).FontSize(8).FontColor(MutedText);
                    AddPdfValue(col.Item(), value, 10, BrandNavy, bold: true, valueIsLtr: valueIsLtr);
                });
        }

        /// <summary>
        /// Builds the case details section: a heading, a four-column grid of label/value cells and,
        /// only when a description exists, a bordered block with the case subject.
        /// </summary>
        private static void BuildPdfCaseDetails(IContainer container, LegalCaseReportModel model)
        {
            container.Column(col =>
            {
                col.Item().AlignRight().Text("بيانات القضية").FontSize(13).Bold().FontColor(BrandNavy);

                col.Item().Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.RelativeColumn();
                        columns.RelativeColumn();
                        columns.RelativeColumn();
                        columns.RelativeColumn();
                    });

                    // Twelve cells fill three rows of four; each pair is listed left-hand cell
                    // first so the row reads correctly from the right, e.g. the first row reads
                    // open date, Hijri date, lawyer, co-lawyers from right to left.
                    AddInfoCell(table, "المحامون المشاركون", model.CoLawyers);
                    AddInfoCell(table, "المحامي", model.PrimaryLawyer);

                    // The Hijri value is computed from the open date and uses the stored Hijri
                    // text only when no open date exists or the conversion fails.
                    AddInfoCell(table, "التاريخ الهجري", FormatHijriDate(model.OpenDate, model.OpenDateHijri), valueIsLtr: true);
                    AddInfoCell(table, "تاريخ الفتح", FormatDate(model.OpenDate), valueIsLtr: true);

                    AddInfoCell(table, "المدعى عليه", model.Defendant);
                    AddInfoCell(table, "المدعي", model.Plaintiff);

                    AddInfoCell(table, "درجة التقاضي", model.LitigationLevel);
                    AddInfoCell(table, "نوع القضية", model.CaseType);

                    AddInfoCell(table, "عدد المرفقات", model.AttachmentsCount.ToString(CultureInfo.InvariantCulture), valueIsLtr: true);
                    AddInfoCell(table, "رقم التنفيذ", model.EnforcementNumber, valueIsLtr: true);

                    AddInfoCell(table, "رقم العليا/النقض", model.SupremeCaseNumber, valueIsLtr: true);
                    AddInfoCell(table, "رقم الاستئناف", model.AppealCaseNumber, valueIsLtr: true);
                });

                // The subject block is skipped entirely when the description is blank, so no empty
                // heading is printed.
                if (!string.IsNullOrWhiteSpace(model.Description))
                {
                    col.Item().PaddingTop(8).AlignRight().Text("موضوع القضية").FontSize(12).Bold().FontColor(BrandNavy);
                    col.Item().Border(1).BorderColor(BorderColor).Padding(8).AlignRight().Text(Display(model.Description)).FontSize(10);
                }
            });
        }

        /// <summary>
        /// One table cell holding a label and its value; a blank value is printed as a dash so each
        /// cell keeps the same shape.
        /// </summary>
        private static void AddInfoCell(TableDescriptor table, string label, string value, bool valueIsLtr = false)
        {
            table.Cell()
                .Element(InfoCellStyle)
                .Column(col =>
                {
                    col.Spacing(3);
                    col.Item().AlignRight().Text(label).FontSize(8).FontColor(MutedText);
                    AddPdfValue(col.Item(), Display(value), 9, BrandNavy, bold: true, valueIsLtr: valueIsLtr);
                });
        }

        /// <summary>
        /// Style shared by the details grid; the minimum height keeps cells of a row aligned when
        /// some values are short or blank.
        /// </summary>
        private static IContainer InfoCellStyle(IContainer c)
        {
            return c
                .Border(1)
                .BorderColor(BorderColor)
                .Padding(6)
                .MinHeight(34);
        }

        /// <summary>
        /// Prints a titled sessions table. Each session takes two table rows: six value cells, then
        /// a full-width details row with its summary and requests.
        /// </summary>
        private static void BuildPdfSessionsTable(IContainer container, IReadOnlyList<LegalCaseSessionReportRow> rows, string title)
        {
            container.Column(col =>
            {
                col.Item().AlignRight().Text(title).FontSize(13).Bold().FontColor(BrandNavy);

                col.Item().Table(table =>
                {
                    // Widths are relative, so the two date columns get the largest share and the
                    // rest divide the remaining width.
                    table.ColumnsDefinition(columns =>
                    {
                        columns.RelativeColumn(1.5f);
                        columns.RelativeColumn(1.4f);
                        columns.RelativeColumn();
                        columns.RelativeColumn(1.1f);
                        columns.RelativeColumn(1.2f);
                        columns.RelativeColumn(1.1f);
                    });

                    // The header row is repeated by QuestPDF on each page the table spans; its
                    // labels run in reverse so the session number sits at the right edge.
                    table.Header(header =>
                    {
                        AddHeaderCell(header.Cell(), "القادمة ميلادي/هجري");
                        AddHeaderCell(header.Cell(), "التاريخ الميلادي/الهجري");
                        AddHeaderCell(header.Cell(), "الحالة");
                        AddHeaderCell(header.Cell(), "النوع");
                        AddHeaderCell(header.Cell(), "الدرجة");
                        AddHeaderCell(header.Cell(), "رقم الجلسة");
                    });

                    // With no sessions a single cell spanning all six columns carries the message,
                    // and the return leaves the table builder so no rows follow.
                    if (rows.Count == 0)
                    {
                        table.Cell().ColumnSpan(6).Element(CellStyle).Text("لا توجد جلسات مسجلة لهذه القضية.").FontColor(MutedText);
                        return;
                    }

                    foreach (var row in rows)
                    {
                        // Date cells hold the Gregorian date with time on one line and the Hijri
                        // date on the next, printed left-to-right to keep digits in order.
                        AddCell(table, FormatGregorianHijriDate(row.NextSessionDate, row.NextSessionDateHijri, row.NextSessionTime), valueIsLtr: true);
                        AddCell(table, FormatGregorianHijriDate(row.SessionDate, row.SessionDateHijri, row.SessionTime), valueIsLtr: true);
                        AddCell(table, Display(row.SessionStatus));
                        AddCell(table, Display(row.SessionType));
                        AddCell(table, Display(row.LitigationLevel));
                        AddCell(table, Display(row.SessionNumber), valueIsLtr: true);

                        // Added after the six cells, the spanning cell starts a new row directly
                        // under the session it describes.
                        AddSessionDetailsRow(table, BuildSessionDetailsText(row));
                    }
                });
            });
        }

        /// <summary>
        /// Prints the status history table: a wide note column and three narrower columns for user,
        /// status and time, showing at most six entries.
        /// </summary>
        private static void BuildPdfStatusHistory(IContainer container, LegalCaseReportModel model)
        {
            container.Column(col =>
            {
                col.Item().AlignRight().Text("سجل الحالة").FontSize(13).Bold().FontColor(BrandNavy);

                col.Item().Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.RelativeColumn(1.1f);
                        columns.RelativeColumn(1.1f);
                        columns.RelativeColumn(1.1f);
                        columns.RelativeColumn(2.8f);
                    });

                    table.Header(header =>
                    {
                        AddHeaderCell(header.Cell(), "ملاحظة");
                        AddHeaderCell(header.Cell(), "بواسطة");
                        AddHeaderCell(header.Cell(), "الحالة");
                        AddHeaderCell(header.Cell(), "التاريخ");
                    });

                    // The list arrives newest first, so Take(6) keeps the six most recent changes.
                    foreach (var row in model.StatusHistory.Take(6))
                    {
                        AddCell(table, row.Note);
                        AddCell(table, row.ChangedBy);
                        AddCell(table, row.Status);
                        AddCell(table, FormatDateTime(row.ChangedAt), valueIsLtr: true);
                    }
                });
            });
        }

        /// <summary>
        /// Header style for both tables: white semibold text on the navy fill, framed in gold.
        /// </summary>
        private static void AddHeaderCell(IContainer headerCell, string text)
        {
            headerCell
                .Background(BrandNavy)
                .Border(1)
                .BorderColor(BrandGold)
                .Padding(5)
                .AlignCenter()
                .Text(text)
                .FontSize(9)
                .SemiBold()
                .FontColor("#ffffff");
        }

        /// <summary>
        /// A plain body cell; blank text becomes a dash and left-to-right mode is used for numbers
        /// and dates.
        /// </summary>
        private static void AddCell(TableDescriptor table, string text, bool valueIsLtr = false)
        {
            table.Cell()
                .Element(CellStyle)
                .Element(c => AddPdfValue(c, Display(text), 8, "#000000", false, valueIsLtr));
        }

        /// <summary>
        /// The full-width row under each session that shows its summary and requests, bordered on
        /// three sides so it joins the value row above it.
        /// </summary>
        private static void AddSessionDetailsRow(TableDescriptor table, string details)
        {
            table.Cell()
                .ColumnSpan(6)
                .Element(c =>
                {
                    return c
                        .BorderLeft(1)
                        .BorderRight(1)
                        .BorderBottom(1)
                        .BorderColor(BorderColor)
                        .Background("#FBFCFE")
                        .PaddingVertical(7)
                        .PaddingHorizontal(9)
                        .MinHeight(34);
                })
                .Column(col =>
                {
                    col.Spacing(4);
                    col.Item().AlignRight().Text("ملخص الجلسة / الطلبات")
                        .FontSize(8)
                        .SemiBold()
                        .FontColor(BrandGold);

                    // The details text is never blank when it comes from BuildSessionDetailsText,
                    // so the inner fallback applies only to other callers.
                    col.Item().AlignRight().Text(Display(
                            string.IsNullOrWhiteSpace(details)
                                ? "لا توجد طلبات مسجلة"
                                : details))
                        .FontSize(9)
                        .FontColor(BrandNavy);
                });
        }

        /// <summary>
        /// Joins the summary and the next-session requests into labelled lines separated by a
        /// newline; with both blank it returns a fixed message, e.g. a summary only gives a single
        /// labelled line.
        /// </summary>
        private static string BuildSessionDetailsText(LegalCaseSessionReportRow row)
        {
            var parts = new List<string>();

            if (!string.IsNullOrWhiteSpace(row.Summary))
                parts.Add($"ملخص الجلسة: {row.Summary.Trim()}");

            if (!string.IsNullOrWhiteSpace(row.NextSessionRequests))
                parts.Add($"طلبات الجلسة: {row.NextSessionRequests.Trim()}");

            return parts.Count == 0
                ? "لا يوجد ملخص أو طلبات مسجلة لهذه الجلسة"
                : string.Join("\n", parts);
        }

        /// <summary>
        /// Centered three-line footer: office name, exporting user and issue time, the time printed
        /// left-to-right.
        /// </summary>
        private static void BuildPdfFooter(IContainer container, string officeName, string issuedAt, string exportedBy)
        {
            container.AlignCenter().Column(footer =>
            {
                footer.Spacing(2);
                footer.Item().AlignCenter().Text(Display(officeName)).FontSize(8).SemiBold().FontColor(BrandNavy);
                footer.Item().AlignCenter().Text($"تم التصدير بواسطة: {Display(exportedBy)}").FontSize(8).FontColor("#616161");
                footer.Item().AlignCenter().DefaultTextStyle(x => x.DirectionFromLeftToRight().FontColor("#616161").FontSize(8)).Text(issuedAt);
            });
        }

        /// <summary>
        /// Shared value writer: right-aligned text, left-to-right when asked, with the given size
        /// and colour and semibold when bold is set.
        /// </summary>
        private static void AddPdfValue(IContainer container, string value, int size, string color, bool bold = false, bool valueIsLtr = false)
        {
            // Alignment stays right even for left-to-right values, so numbers line up with the
            // Arabic labels above them.
            var c = container.AlignRight();
            if (valueIsLtr)
                c = c.DefaultTextStyle(x => x.DirectionFromLeftToRight());

            var text = c.Text(Display(value))
                .FontSize(size)
                .FontColor(color);

            if (bold) text.SemiBold();
        }

        /// <summary>
        /// Cell style for the sessions and status tables; a smaller minimum height than the details
        /// grid keeps dense tables compact.
        /// </summary>
        private static IContainer CellStyle(IContainer c)
        {
            return c
                .Border(1)
                .BorderColor(BorderColor)
                .Padding(5)
                .MinHeight(24);
        }

        /// <summary>
        /// One-time setup run by every export: sets the Community license, turns off the
        /// missing-glyph check so text in a font lacking some characters does not throw, and picks
        /// the font family.
        /// </summary>
        private static void ConfigureQuestPdf()
        {
            if (_questPdfConfigured)
                return;

            QuestPDF.Settings.License = QuestPDF.Infrastructure.LicenseType.Community;
            QuestPDF.Settings.CheckIfAllTextGlyphsAreAvailable = false;
            // When no candidate font loads, the name Arial is used without registering any file.
            _pdfFontFamily = ResolvePdfFontFamily() ?? "Arial";
            _questPdfConfigured = true;
        }

        /// <summary>
        /// Tries each candidate path in order and returns the family name of the first file that
        /// exists and registers; a file that cannot be opened or registered is skipped and the next
        /// candidate tried, and null means none worked.
        /// </summary>
        private static string ResolvePdfFontFamily()
        {
            foreach (var path in GetFontCandidates(
                         "Cairo-Regular.ttf", "Cairo-Bold.ttf",
                         "NotoSansArabic-Regular.ttf", "NotoSansArabic-Bold.ttf"))
            {
                if (!File.Exists(path))
                    continue;

                try
                {
                    using var stream = File.OpenRead(path);
                    QuestPDF.Drawing.FontManager.RegisterFont(stream);

                    // The family is inferred from the path, so a bundled Cairo file is reported as
                    // Cairo and a Noto file as Noto Sans Arabic regardless of which weight was
                    // found first.
                    if (path.Contains("Cairo", StringComparison.OrdinalIgnoreCase))
                        return "Cairo";

                    if (path.Contains("NotoSansArabic", StringComparison.OrdinalIgnoreCase))
                        return "Noto Sans Arabic";

                    // System fonts are matched by exact file name, ignoring case, to map each to
                    // its installed family name.
                    var fileName = Path.GetFileName(path);

                    if (fileName.Equals("arial.ttf", StringComparison.OrdinalIgnoreCase))
                        return "Arial";

                    if (fileName.Equals("tahoma.ttf", StringComparison.OrdinalIgnoreCase))
                        return "Tahoma";

                    if (fileName.Equals("segoeui.ttf", StringComparison.OrdinalIgnoreCase))
                        return "Segoe UI";

                    if (fileName.Equals("arabtype.ttf", StringComparison.OrdinalIgnoreCase))
                        return "Arabic Typesetting";
                }
                catch
                {
                }
            }

            return null;
        }

        /// <summary>
        /// Lazily yields font paths in priority order: the four requested names under Assets/Fonts
        /// in the application base directory, then the same under the current directory, then four
        /// fixed system font files. The requested names apply only to the bundled folders.
        /// </summary>
        private static IEnumerable<string> GetFontCandidates(params string[] fileNames)
        {
            // 1. Fonts bundled with the application
            var baseDirs = new[]
            {
        AppContext.BaseDirectory,
        Directory.GetCurrentDirectory()
    };

            foreach (var baseDir in baseDirs)
            {
                foreach (var name in fileNames)
                {
                    yield return Path.Combine(baseDir, "Assets", "Fonts", name);
                }
            }

            // 2. System fonts
            var fontsDir =
                Environment.GetFolderPath(Environment.SpecialFolder.Fonts);

            // When the platform reports no fonts folder the system candidates are skipped and only
            // the bundled paths are tried.
            if (!string.IsNullOrWhiteSpace(fontsDir))
            {
                foreach (var sysFont in new[]
                {
            "arial.ttf",
            "tahoma.ttf",
            "segoeui.ttf",
            "arabtype.ttf"
        })
                {
                    yield return Path.Combine(fontsDir, sysFont);
                }
            }
        }

        #endregion

        #region Shared

        /// <summary>
        /// Maps the case type to its Arabic label; any value not listed gives the "not specified"
        /// text instead of throwing.
        /// </summary>
        internal static string GetCaseTypeDisplay(LegalCaseType value) => value switch
        {
            LegalCaseType.PersonalStatus => "أحوال شخصية",
            LegalCaseType.Criminal => "جزائية",
            LegalCaseType.Commercial => "تجارية",
            LegalCaseType.Labor => "عمالية",
            LegalCaseType.Civil => "مدنية",
            LegalCaseType.Specialized => "متخصصة",
            LegalCaseType.Administrative => "إدارية",
            _ => "غير محدد"
        };

        /// <summary>
        /// Court names in Arabic, with the feminine "not specified" form for unknown values.
        /// </summary>
        internal static string GetCourtDisplay(LegalCourtType value) => value switch
        {
            LegalCourtType.GeneralCourt => "المحكمة العامة",
            LegalCourtType.PersonalStatusCourt => "محكمة الأحوال الشخصية",
            LegalCourtType.CriminalCourt => "المحكمة الجزائية",
            LegalCourtType.CommercialCourt => "المحكمة التجارية",
            LegalCourtType.LaborCourt => "المحكمة العمالية",
            LegalCourtType.EnforcementCourt => "محكمة التنفيذ",
            LegalCourtType.BoardOfGrievances => "ديوان المظالم",
            LegalCourtType.CourtOfAppeal => "محكمة الاستئناف",
            LegalCourtType.SupremeCourt => "المحكمة العليا",
            _ => "غير محددة"
        };

        /// <summary>
        /// This mapping serves the case itself; session rows use LegalCaseSession's own mapping
        /// over the snapshot stored with each session.
        /// </summary>
        private static string GetLitigationLevelDisplay(LitigationLevel value) => value switch
        {
            LitigationLevel.Appeal => "استئناف",
            LitigationLevel.Supreme => "عليا / نقض",
            LitigationLevel.FirstInstance => "ابتدائي",
            _ => "غير محدد"
        };

        private static string GetStageDisplay(LegalCaseStage value) => value switch
        {
            LegalCaseStage.Registration => "التقييد والافتتاح",
            LegalCaseStage.Pleading => "الترافع والنظر",
            LegalCaseStage.Judgment => "إصدار الحكم",
            LegalCaseStage.Objection => "الاعتراض",
            LegalCaseStage.Enforcement => "التنفيذ",
            _ => "غير محددة"
        };

        /// <summary>
        /// Arabic labels for every case status, used for the current status, the status after each
        /// session and each history entry.
        /// </summary>
        private static string GetStatusDisplay(LegalCaseStatus value) => value switch
        {
            LegalCaseStatus.Registered => "مسجلة",
            LegalCaseStatus.InProgress => "قيد النظر",
            LegalCaseStatus.Suspended => "معلقة",
            LegalCaseStatus.Closed => "مغلقة",
            LegalCaseStatus.Executed => "منفذة",
            LegalCaseStatus.ClosedByWaiver => "مغلقة بتنازل",
            LegalCaseStatus.Open => "مفتوحة",
            LegalCaseStatus.Postponed => "مؤجلة",
            LegalCaseStatus.JudgmentIssued => "صدر حكم",
            LegalCaseStatus.FinalJudgment => "حكم نهائي",
            LegalCaseStatus.Settled => "تسوية",
            LegalCaseStatus.ClosedByPayment => "مغلقة بالسداد",
            LegalCaseStatus.DismissedOnMerits => "مرفوضة موضوعا",
            LegalCaseStatus.EndedForProceduralReasons => "منتهية إجرائيا",
            LegalCaseStatus.Withdrawn => "منسحبة",
            LegalCaseStatus.StruckOut => "مشطوبة",
            LegalCaseStatus.AppealFiled => "تم الاستئناف",
            LegalCaseStatus.CassationFiled => "تم الطعن بالنقض",
            LegalCaseStatus.UnderEnforcement => "قيد التنفيذ",
            LegalCaseStatus.ReservedForJudgment => "محجوزة للحكم",
            _ => "غير محددة"
        };

        private static string GetSessionTypeDisplay(LegalCaseSessionType value) => value switch
        {
            LegalCaseSessionType.FirstSession => "جلسة أولى",
            LegalCaseSessionType.Pleading => "مرافعة",
            LegalCaseSessionType.Judgment => "نطق بالحكم",
            LegalCaseSessionType.Expert => "خبراء",
            LegalCaseSessionType.Other => "أخرى",
            _ => "غير محددة"
        };

        private static string GetSessionStatusDisplay(LegalCaseSessionStatus value) => value switch
        {
            LegalCaseSessionStatus.Scheduled => "مجدولة",
            LegalCaseSessionStatus.Completed => "مكتملة",
            LegalCaseSessionStatus.Postponed => "مؤجلة",
            LegalCaseSessionStatus.Canceled => "ملغاة",
            _ => "غير محددة"
        };

        /// <summary>
        /// Only Remote gets the remote label; every other value, including ones added later, prints
        /// as in person.
        /// </summary>
        private static string GetAttendanceDisplay(LegalCaseSessionAttendanceMode value)
            => value == LegalCaseSessionAttendanceMode.Remote ? "عن بعد" : "حضوري";

        /// <summary>
        /// Drops the time of day and prints yyyy/MM/dd in invariant culture; a null date prints a
        /// dash.
        /// </summary>
        private static string FormatDate(DateTime? value)
            => value.HasValue ? value.Value.Date.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture) : "-";

        /// <summary>
        /// Prints date and time in yyyy/MM/dd HH:mm, converting Utc and Local values to Saudi time
        /// first unless told not to; the default DateTime prints a dash.
        /// </summary>
        private static string FormatDateTime(DateTime value, bool convertToKsa = true)
        {
            if (value == default) return "-";
            var normalized = convertToKsa ? NormalizeForKsaDisplay(value) : value;
            return normalized.ToString("yyyy/MM/dd HH:mm", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Combines Gregorian date, optional time text and Hijri date. With a date and time "10:30"
        /// the result is the Gregorian date plus " 10:30" on line one and the Hijri date on line
        /// two; with neither date available it returns just "10:30", or a dash when the time is
        /// blank too.
        /// </summary>
        private static string FormatGregorianHijriDate(DateTime? gregorianDate, string hijriDate, string timeText = null)
        {
            var gregorian = FormatDate(gregorianDate);
            var hijri = FormatHijriDate(gregorianDate, hijriDate);
            var time = string.IsNullOrWhiteSpace(timeText) ? string.Empty : $" {timeText.Trim()}";

            // Only when both dates are missing is the output collapsed to one line; a missing
            // Gregorian date with a stored Hijri text still prints a dash on the first line.
            if (gregorian == "-" && hijri == "-")
                return string.IsNullOrWhiteSpace(time) ? "-" : time.Trim();

            return $"{gregorian}{time}\n{hijri}";
        }

        /// <summary>
        /// Computes the Hijri date from the Gregorian date with the Umm al-Qura calendar as
        /// yyyy/MM/dd followed by the Hijri suffix, so the stored Hijri text is used only when
        /// there is no Gregorian date.
        /// </summary>
        private static string FormatHijriDate(DateTime? gregorianDate, string fallbackHijri = null)
        {
            if (!gregorianDate.HasValue)
                return Display(fallbackHijri);

            try
            {
                var date = gregorianDate.Value.Date;
                // UmAlQuraCalendar throws ArgumentOutOfRangeException for dates outside its
                // supported range, which the catch below turns into the stored text or a dash.
                var hijri = new UmAlQuraCalendar();
                var year = hijri.GetYear(date);
                var month = hijri.GetMonth(date);
                var day = hijri.GetDayOfMonth(date);
                return $"{year:0000}/{month:00}/{day:00} هـ";
            }
            catch
            {
                return Display(fallbackHijri);
            }
        }

        /// <summary>
        /// Current Saudi wall-clock time, used for the issue stamp and the file name timestamp.
        /// </summary>
        private static DateTime GetKsaNow() => ConvertUtcToKsa(DateTime.UtcNow);

        /// <summary>
        /// Values with Unspecified kind are returned unchanged and printed as stored; only Utc and
        /// Local values are shifted.
        /// </summary>
        private static DateTime NormalizeForKsaDisplay(DateTime value)
        {
            if (value.Kind == DateTimeKind.Utc)
                return ConvertUtcToKsa(value);

            if (value.Kind == DateTimeKind.Local)
                return ConvertUtcToKsa(value.ToUniversalTime());

            return value;
        }

        /// <summary>
        /// Treats the input as UTC even when its kind says otherwise, then converts with the system
        /// time zone named Arab Standard Time.
        /// </summary>
        private static DateTime ConvertUtcToKsa(DateTime utcValue)
        {
            var normalized = utcValue.Kind == DateTimeKind.Utc
                ? utcValue
                : DateTime.SpecifyKind(utcValue, DateTimeKind.Utc);

            try
            {
                var ksaTimeZone = TimeZoneInfo.FindSystemTimeZoneById("Arab Standard Time");
                return TimeZoneInfo.ConvertTimeFromUtc(normalized, ksaTimeZone);
            }
            catch
            {
                // When the zone cannot be found a fixed three-hour offset is added, e.g. 21:30 UTC
                // becomes 00:30 on the next day; the result keeps Utc kind.
                return normalized.AddHours(3);
            }
        }

        /// <summary>
        /// Blank or whitespace becomes an empty string, anything else is trimmed; used when
        /// building the model.
        /// </summary>
        private static string Clean(string value) => string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();

        /// <summary>
        /// Same test as Clean but yields a dash, so the PDF never shows an empty value.
        /// </summary>
        private static string Display(string value) => string.IsNullOrWhiteSpace(value) ? "-" : value.Trim();

        /// <summary>
        /// Returns the first argument that has text, trimmed, or an empty string when all are
        /// blank.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
            => values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim() ?? string.Empty;

        /// <summary>
        /// Replaces every character the platform forbids in file names with an underscore and trims
        /// underscores from both ends, e.g. "/12/45" becomes "_12_45" and then "12_45".
        /// </summary>
        private static string SanitizeFilePart(string value)
        {
            var invalid = Path.GetInvalidFileNameChars();
            return new string(value
                .Select(ch => invalid.Contains(ch) ? '_' : ch)
                .ToArray()).Trim('_');
        }

        /// <summary>
        /// Creates the folder, including missing parents, only when a path is given and it does not
        /// already exist.
        /// </summary>
        private static void EnsureDirectory(string directory)
        {
            if (!string.IsNullOrWhiteSpace(directory) && !Directory.Exists(directory))
                Directory.CreateDirectory(directory);
        }

        #endregion
    }
}
