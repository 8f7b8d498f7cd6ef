/*
 * Loads one government transaction from the EF Core context, flattens it into a report model of
 * trimmed strings and Arabic display labels, and renders that model as a right-to-left A4 PDF with
 * QuestPDF. The data comes from the transaction, its customer and authorized persons, its assigned
 * user, its legal case and its history. LoadAsync builds the model and ExportPdfAsync only reads
 * it, so the export step does not touch the database. ExportPdfAsync configures QuestPDF once per
 * process through two static fields. That step picks the first usable font file it finds, and
 * every page reads the chosen family through its default text style. Dates print in fixed
 * invariant patterns, and date-times are shifted to Arab Standard Time when their Kind is Utc or
 * Local.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using IxreNor.Entities;
using IxreNor.Infrastructure;
using QuestPDF.Drawing;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace IxreNor.Helpers.Export
{
    /// <summary>
    /// Every member is static, and the only state is the two font-configuration fields. Callers
    /// reach LoadAsync, ExportPdfAsync and BuildDefaultFileName, and the section builders stay
    /// private.
    /// </summary>
    public static class GovernmentTransactionReportExportHelper
    {
        #region Constants
        /// <summary>
        /// These hex strings go straight to QuestPDF's FontColor, BorderColor and Background calls,
        /// so changing one restyles every section that uses it.
        /// </summary>
        private const string BrandNavy = "#060C22";
        private const string BrandGold = "#C7A212";
        private const string LightFill = "#F8FAFC";
        private const string BorderColor = "#D9E0EA";
        private const string MutedText = "#5B6474";
        #endregion

        #region Fields
        /// <summary>
        /// Set after the first ConfigureQuestPdf run so later exports skip licensing, the glyph
        /// setting and font registration. It is never reset, so a font added later is not picked up
        /// until the process restarts.
        /// </summary>
        private static bool _questPdfConfigured;
        /// <summary>
        /// Family name applied through DefaultTextStyle on every page. Once configuration has run
        /// it is never null, because ConfigureQuestPdf falls back to Arial.
        /// </summary>
        private static string? _pdfFontFamily;
        #endregion

        #region Load
        /// <summary>
        /// Returns a detached model built from a no-tracking query. It throws ArgumentNullException
        /// for a null context, ArgumentOutOfRangeException for an id of zero or less, and
        /// InvalidOperationException with an Arabic message when no row matches.
        /// </summary>
        public static async Task<GovernmentTransactionReportModel> LoadAsync(
            AppDbContext db,
            int transactionId,
            CancellationToken ct = default)
        {
            if (db == null) throw new ArgumentNullException(nameof(db));
            if (transactionId <= 0) throw new ArgumentOutOfRangeException(nameof(transactionId));

            // The Include and ThenInclude chains load recipients and history author names in the
            // same query, so the projection below needs no further round trips.
            var transaction = await db.GovernmentTransactions
                .AsNoTracking()
                .Include(g => g.Customer)
                    .ThenInclude(c => c!.AuthorizedPersons)
                .Include(g => g.AssignedUser)
                .Include(g => g.LegalCase)
                .Include(g => g.HistoryEntries)
                    .ThenInclude(h => h.ActionByUser)
                .FirstOrDefaultAsync(g => g.Id == transactionId, ct)
                .ConfigureAwait(false);

            if (transaction == null)
                throw new InvalidOperationException("تعذر العثور على بيانات المعاملة الحكومية.");

            // Ordering by Id descending takes the most recently inserted settings row. With an
            // empty table, settings is null, the office name falls back to an Arabic default, and
            // LogoBytes stays null so the header omits the logo.
            var settings = await db.IdentitySettings
                .AsNoTracking()
                .OrderByDescending(x => x.Id)
                .FirstOrDefaultAsync(ct)
                .ConfigureAwait(false);

            // Text fields go through Clean, so null or blank values become empty strings and only
            // turn into '-' at render time. CustomerEmail stays null when blank, and
            // CustomerMobile takes Mobile, otherwise Phone. Recipients keep only authorized
            // persons with an email, shown as 'name - (relation)' when a relation exists; a
            // missing customer yields an empty list. History keeps the eight newest entries by
            // ActionAt, already in descending order, which is the order BuildHistory prints.
            return new GovernmentTransactionReportModel
            {
                TransactionId = transaction.Id,
                CustomerId = transaction.CustomerId,
                TransactionNumber = Clean(transaction.TransactionNumber),
                ExternalReferenceNumber = Clean(transaction.ExternalReferenceNumber),
                CustomerCode = Clean(transaction.Customer?.Code),
                CustomerName = Clean(transaction.Customer?.Name),
                CustomerEmail = string.IsNullOrWhiteSpace(transaction.Customer?.Email) ? null : transaction.Customer!.Email!.Trim(),
                CustomerMobile = FirstNonEmpty(transaction.Customer?.Mobile, transaction.Customer?.Phone),
                AuthorityName = Clean(transaction.AuthorityName),
                ServiceName = Clean(transaction.ServiceName),
                RequestType = GetRequestTypeDisplay(transaction.RequestType),
                Channel = GetChannelDisplay(transaction.Channel),
                Stage = GetStageDisplay(transaction.CurrentStage),
                Status = GetStatusDisplay(transaction.Status),
                Priority = GetPriorityDisplay(transaction.Priority),
                AssignedUser = Clean(transaction.AssignedUser?.FullName ?? transaction.AssignedUser?.Username),
                LegalCaseNumber = Clean(transaction.LegalCase?.CaseNumber),
                Description = Clean(transaction.Description),
                TransactionDate = transaction.TransactionDate,
                SubmittedAt = transaction.SubmittedAt,
                DueDate = transaction.DueDate,
                CompletedAt = transaction.CompletedAt,
                CreatedAt = transaction.CreatedAt,
                UpdatedAt = transaction.UpdatedAt,
                OfficeName = string.IsNullOrWhiteSpace(settings?.ArabicName) ? "مكتب المحاماة" : settings!.ArabicName!.Trim(),
                LogoBytes = settings?.LogoBytes,
                AuthorizedRecipients = transaction.Customer?.AuthorizedPersons
                    .Where(p => !string.IsNullOrWhiteSpace(p.Email))
                    .Select(p => new GovernmentTransactionReportRecipient
                    {
                        DisplayName = string.IsNullOrWhiteSpace(p.Relation)
                            ? Clean(p.FullName)
                            : Clean(p.FullName) + " - (" + Clean(p.Relation) + ")",
                        Email = Clean(p.Email)
                    })
                    .ToList() ?? new List<GovernmentTransactionReportRecipient>(),
                History = transaction.HistoryEntries
                    .OrderByDescending(h => h.ActionAt)
                    .Take(8)
                    .Select(h => new GovernmentTransactionHistoryReportRow
                    {
                        ActionAt = h.ActionAt,
                        ActionType = Clean(h.ActionType),
                        Description = Clean(h.Description),
                        ActionBy = Clean(h.ActionByUser?.FullName ?? h.ActionByUser?.Username)
                    })
                    .ToList()
            };
        }
        #endregion

        #region Export
        /// <summary>
        /// Describes the document from the model, writes it to outputFilePath after creating the
        /// parent folder, and returns that same path. A null model or a blank path throws before
        /// any file work.
        /// </summary>
        public static async Task<string> ExportPdfAsync(
            GovernmentTransactionReportModel model,
            string outputFilePath,
            string exportedByDisplayName,
            CancellationToken ct = default)
        {
            if (model == null) throw new ArgumentNullException(nameof(model));
            if (string.IsNullOrWhiteSpace(outputFilePath)) throw new ArgumentException("مسار الملف مطلوب.", nameof(outputFilePath));

            // GetDirectoryName gives an empty string for a bare file name, which EnsureDirectory
            // ignores, so the file is written relative to the current directory.
            EnsureDirectory(Path.GetDirectoryName(outputFilePath));
            // Must run before the page is described, because the default text style below reads
            // _pdfFontFamily.
            ConfigureQuestPdf();

            // Passed with convertToKsa false because GetKsaNow already converted the time. In its
            // three-hour fallback the result still has Kind Utc and would otherwise be shifted a
            // second time.
            var issuedAt = FormatDateTime(GetKsaNow(), false);
            var doc = Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(PageSizes.A4);
                    page.Margin(28);
                    page.DefaultTextStyle(style =>
                    {
                        // Right-to-left is the page default for the Arabic labels. Cells holding
                        // numbers, codes or dates switch back to left-to-right one by one.
                        var s = style.DirectionFromRightToLeft().FontSize(10);

                        if (!string.IsNullOrWhiteSpace(_pdfFontFamily))
                            s = s.FontFamily(_pdfFontFamily);

                        return s;
                    });

                    // QuestPDF repeats the header and footer on every page, while the content
                    // column flows across pages.
                    page.Header().Element(c => BuildHeader(c, model));

                    page.Content().PaddingTop(10).Column(col =>
                    {
                        col.Spacing(10);

                        col.Item().Element(c => BuildSummary(c, model));
                        col.Item().Element(c => BuildDetails(c, model));

                        // A blank description drops the whole section instead of drawing a '-'
                        // placeholder box.
                        if (!string.IsNullOrWhiteSpace(model.Description))
                            col.Item().Element(c => BuildDescription(c, model.Description!));

                        // History is always drawn; with no entries BuildHistory prints a single
                        // placeholder row under the header.
                        col.Item().Element(c => BuildHistory(c, model.History));
                    });

                    page.Footer().Element(c => BuildFooter(c, model.OfficeName, issuedAt, exportedByDisplayName));
                });
            });

            // GeneratePdf is synchronous, so it runs on the thread pool. The token only stops the
            // work from starting and does not interrupt a render already in progress.
            await Task.Run(() => doc.GeneratePdf(outputFilePath), ct).ConfigureAwait(false);
            return outputFilePath;
        }

        /// <summary>
        /// Uses the transaction number, or the numeric id when the number is blank, sanitised for
        /// file names. Example: number 'GT/15' becomes 'GT_15', giving
        /// GovernmentTransactionReport_GT_15_ followed by the yyyyMMdd_HHmmss time and .pdf.
        /// </summary>
        public static string BuildDefaultFileName(GovernmentTransactionReportModel model)
        {
            var safeNumber = SanitizeFilePart(string.IsNullOrWhiteSpace(model.TransactionNumber)
                ? model.TransactionId.ToString(CultureInfo.InvariantCulture)
                : model.TransactionNumber);

            // The timestamp uses the same Arab Standard Time clock as the footer's issue time,
            // which makes names distinct down to the second.
            return $"GovernmentTransactionReport_{safeNumber}_{GetKsaNow():yyyyMMdd_HHmmss}.pdf";
        }
        #endregion

        #region Document Sections
        /// <summary>
        /// Office name, report title and transaction number are stacked in a flexible column, with
        /// the logo in a fixed 70-point column. A 2-point gold bottom border separates the header
        /// from the content.
        /// </summary>
        private static void BuildHeader(IContainer container, GovernmentTransactionReportModel model)
        {
            container
                .BorderBottom(2)
                .BorderColor(BrandGold)
                .PaddingBottom(10)
                .Row(row =>
                {
                    row.RelativeItem().AlignRight().Column(col =>
                    {
                        col.Spacing(5);
                        col.Item().Text(Display(model.OfficeName)).FontSize(16).Bold().FontColor(BrandNavy);
                        col.Item().Text("تقرير معاملات حكومية").FontSize(15).Bold().FontColor(BrandGold);

                        // Row items are laid out left to right, so the label added second sits to
                        // the right of the number, where Arabic reading begins. The number is
                        // forced left-to-right so its digits and separators keep their order.
                        col.Item().Row(meta =>
                        {
                            meta.AutoItem()
                                .DefaultTextStyle(x => x.DirectionFromLeftToRight().FontColor(MutedText).FontSize(11))
                                .Text(Display(model.TransactionNumber));
                            meta.AutoItem().PaddingLeft(4).Text("رقم المعاملة:")
                                .FontSize(11).FontColor(MutedText);
                        });
                    });

                    // The pattern rejects both a null and an empty array, so no blank image slot
                    // is reserved.
                    if (model.LogoBytes is { Length: > 0 })
                    {
                        row.ConstantItem(70)
                            .AlignMiddle()
                            .AlignLeft()
                            .Height(58)
                            .Image(model.LogoBytes, ImageScaling.FitArea);
                    }
                });
        }

        /// <summary>
        /// Four cards share the width equally, and a blank value shows '-'.
        /// </summary>
        private static void BuildSummary(IContainer container, GovernmentTransactionReportModel model)
        {
            container.Row(row =>
            {
                SummaryCard(row.RelativeItem(), "الحالة", Display(model.Status));
                SummaryCard(row.RelativeItem(), "المرحلة", Display(model.Stage));
                SummaryCard(row.RelativeItem(), "الجهة", Display(model.AuthorityName));
                SummaryCard(row.RelativeItem(), "العميل", Display(model.CustomerName));
            });
        }

        /// <summary>
        /// PaddingHorizontal is applied outside the border, which creates the gap between
        /// neighbouring cards.
        /// </summary>
        private static void SummaryCard(IContainer container, string label, string value)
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
                    AddValue(col.Item(), value, 10, BrandNavy, true);
                });
        }

        /// <summary>
        /// QuestPDF fills the four-column table cell by cell, wrapping after every fourth
        /// AddInfoCell call. Each blank-line group below is one visual row, and adding or removing
        /// a single cell shifts every cell after it.
        /// </summary>
        private static void BuildDetails(IContainer container, GovernmentTransactionReportModel model)
        {
            container.Column(col =>
            {
                col.Item().AlignRight().Text("بيانات المعاملة").FontSize(13).Bold().FontColor(BrandNavy);

                col.Item().Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.RelativeColumn();
                        columns.RelativeColumn();
                        columns.RelativeColumn();
                        columns.RelativeColumn();
                    });

                    // Codes, references and dates pass valueIsLtr so their digits and separators
                    // keep left-to-right order inside the right-to-left page.
                    AddInfoCell(table, "رقم العميل", model.CustomerCode, true);
                    AddInfoCell(table, "الخدمة", model.ServiceName);
                    AddInfoCell(table, "نوع الطلب", model.RequestType);
                    AddInfoCell(table, "الأولوية", model.Priority);

                    AddInfoCell(table, "المسؤول", model.AssignedUser);
                    AddInfoCell(table, "المرجع الخارجي", model.ExternalReferenceNumber, true);
                    AddInfoCell(table, "القضية المرتبطة", model.LegalCaseNumber, true);
                    AddInfoCell(table, "قناة التقديم", model.Channel);

                    // FormatDate drops the time part and does no time-zone conversion, unlike the
                    // creation and update stamps below.
                    AddInfoCell(table, "تاريخ المعاملة", FormatDate(model.TransactionDate), true);
                    AddInfoCell(table, "تاريخ التقديم", FormatDate(model.SubmittedAt), true);
                    AddInfoCell(table, "تاريخ المتابعة", FormatDate(model.DueDate), true);
                    AddInfoCell(table, "تاريخ الإنجاز", FormatDate(model.CompletedAt), true);

                    // CreatedAt prints '-' only when it equals default(DateTime). UpdatedAt is
                    // nullable, so its null case is handled inline before FormatDateTime.
                    AddInfoCell(table, "تاريخ الإنشاء", FormatDateTime(model.CreatedAt), true);
                    AddInfoCell(table, "آخر تحديث", model.UpdatedAt.HasValue ? FormatDateTime(model.UpdatedAt.Value) : "-", true);
                });
            });
        }

        /// <summary>
        /// Draws a bordered, right-aligned block under its heading; it is called only for a
        /// non-blank description.
        /// </summary>
        private static void BuildDescription(IContainer container, string description)
        {
            container.Column(col =>
            {
                col.Item().AlignRight().Text("الوصف").FontSize(13).Bold().FontColor(BrandNavy);
                col.Item()
                    .Border(1)
                    .BorderColor(BorderColor)
                    .Padding(8)
                    .AlignRight()
                    .Text(Display(description))
                    .FontSize(10);
            });
        }

        private static void BuildHistory(IContainer container, IReadOnlyList<GovernmentTransactionHistoryReportRow> rows)
        {
            container.Column(col =>
            {
                col.Item().AlignRight().Text("السجل الزمني").FontSize(13).Bold().FontColor(BrandNavy);

                col.Item().Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        // The relative weights make the action description the widest column. The
                        // four header cells must stay in the same order as the four AddCell calls
                        // per entry.
                        columns.RelativeColumn(1.1f);
                        columns.RelativeColumn(1.6f);
                        columns.RelativeColumn(1.2f);
                        columns.RelativeColumn(1.2f);
                    });

                    table.Header(header =>
                    {
                        AddHeaderCell(header.Cell(), "بواسطة");
                        AddHeaderCell(header.Cell(), "الإجراء");
                        AddHeaderCell(header.Cell(), "النوع");
                        AddHeaderCell(header.Cell(), "التاريخ");
                    });

                    // The placeholder spans all four columns so the header still renders over an
                    // empty history. The early return skips the loop.
                    if (rows.Count == 0)
                    {
                        table.Cell().ColumnSpan(4).Element(CellStyle).Text("لا يوجد سجل زمني لهذه المعاملة.")
                            .FontColor(MutedText);
                        return;
                    }

                    // Each entry adds exactly four cells, which keeps every row aligned under the
                    // header.
                    foreach (var item in rows)
                    {
                        AddCell(table, item.ActionBy);
                        AddCell(table, item.Description);
                        AddCell(table, item.ActionType, true);
                        // History times are shifted to Arab Standard Time when their Kind is Utc
                        // or Local.
                        AddCell(table, FormatDateTime(item.ActionAt), true);
                    }
                });
            });
        }
        #endregion

        #region Shared PDF Helpers
        /// <summary>
        /// Stacks a small muted label over a semi-bold value in the bordered InfoCellStyle box, and
        /// blank values render as '-'.
        /// </summary>
        private static void AddInfoCell(
     TableDescriptor table,
     string label,
     string value,
     bool valueIsLtr = false)
        {
            table.Cell().Element(InfoCellStyle).Column(col =>
            {
                col.Spacing(3);
                col.Item().AlignRight().Text(label).FontSize(8).FontColor(MutedText);

                AddValue(
                    col.Item(),
                    Display(value),
                    9,
                    BrandNavy,
                    true,
                    valueIsLtr
                );
            });
        }

        /// <summary>
        /// White, semi-bold, centred text on the navy fill with a gold border, used for the history
        /// table's header row.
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
                .FontColor(QuestPDF.Helpers.Colors.White);
        }

        /// <summary>
        /// Centred body cell for the history table. valueIsLtr changes only the text direction, for
        /// dates and type codes.
        /// </summary>
        private static void AddCell(
     TableDescriptor table,
     string text,
     bool valueIsLtr = false)
        {
            var cell = table.Cell().Element(CellStyle);

            if (valueIsLtr)
            {
                cell = cell.DefaultTextStyle(x => x.DirectionFromLeftToRight());
            }

            cell.AlignCenter()
                .Text(Display(text))
                .FontSize(9)
                .FontColor(BrandNavy);
        }

        /// <summary>
        /// Draws three centred lines: office name, exporting user, and issue time. The issue time
        /// is forced left-to-right so the date pattern keeps its order, and a blank office name or
        /// exporter shows '-'.
        /// </summary>
        private static void BuildFooter(
            IContainer container,
            string officeName,
            string issuedAt,
            string exportedBy)
        {
            container.AlignCenter().Column(footer =>
            {
                footer.Spacing(2);

                footer.Item().AlignCenter()
                    .Text(Display(officeName))
                    .FontSize(8)
                    .SemiBold()
                    .FontColor(BrandNavy);

                footer.Item().AlignCenter()
                    .Text("تم التصدير بواسطة: " + Display(exportedBy))
                    .FontSize(8)
                    .FontColor(Colors.Grey.Darken2);

                footer.Item().AlignCenter()
                    .DefaultTextStyle(x => x.DirectionFromLeftToRight().FontSize(8).FontColor(Colors.Grey.Darken2))
                    .Text(issuedAt);
            });
        }

        /// <summary>
        /// Right-aligns the value, optionally switches its text to left-to-right, then applies size
        /// and colour. The bold flag applies SemiBold rather than Bold.
        /// </summary>
        private static void AddValue(
    QuestPDF.Infrastructure.IContainer container,
    string value,
    int size,
    string color,
    bool bold = false,
    bool valueIsLtr = false)
        {
            var item = container.AlignRight();

            if (valueIsLtr)
            {
                item = item.DefaultTextStyle(x => x.DirectionFromLeftToRight());
            }

            // Display runs here as well, so a blank value still prints '-' whichever caller passes
            // it.
            var text = item.Text(Display(value)).FontSize(size).FontColor(color);

            if (bold)
                text.SemiBold();
        }

        /// <summary>
        /// The larger minimum height than CellStyle leaves room for the label and value stacked in
        /// each details cell.
        /// </summary>
        private static IContainer InfoCellStyle(IContainer c) =>
            c.Border(1)
             .BorderColor(BorderColor)
             .Padding(6)
             .MinHeight(34);

        private static IContainer CellStyle(IContainer c) =>
            c.Border(1)
             .BorderColor(BorderColor)
             .Padding(5)
             .MinHeight(24);
        #endregion

        #region PDF Font Helpers

        /// <summary>
        /// Sets the Community license and turns off QuestPDF's missing-glyph check, so text without
        /// a matching glyph does not throw. It then records the resolved font family, falling back
        /// to Arial.
        /// </summary>
        private static void ConfigureQuestPdf()
        {
            if (_questPdfConfigured)
                return;

            QuestPDF.Settings.License = QuestPDF.Infrastructure.LicenseType.Community;
            QuestPDF.Settings.CheckIfAllTextGlyphsAreAvailable = false;

            _pdfFontFamily = ResolvePdfFontFamily();

            if (_pdfFontFamily == null)
            {
                // When no candidate file registered and matched a name, Arial is used by name
                // without registering any file here.
                _pdfFontFamily = "Arial";
            }

            _questPdfConfigured = true;
        }

        /// <summary>
        /// Tries candidates in order and returns a family for the first file that exists, registers
        /// without throwing, and matches a known name. A failure to open or register moves on to
        /// the next path, and null means none succeeded.
        /// </summary>
        private static string? ResolvePdfFontFamily()
        {
            var candidates = GetFontCandidates(
                "Cairo-Regular.ttf",
                "Cairo-Bold.ttf",
                "NotoSansArabic-Regular.ttf",
                "NotoSansArabic-Bold.ttf"
            );

            foreach (var path in candidates)
            {
                if (!File.Exists(path))
                    continue;

                try
                {
                    using var fontStream = File.OpenRead(path);
                    FontManager.RegisterFont(fontStream);

                    // The family name comes from the path, not from the font data, so bundled
                    // files must keep these substrings in their names.
                    if (path.Contains("Cairo", StringComparison.OrdinalIgnoreCase))
                        return "Cairo";

                    if (path.Contains("NotoSansArabic", StringComparison.OrdinalIgnoreCase))
                        return "Noto Sans Arabic";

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
        /// Yields paths lazily in priority order: bundled Assets/Fonts files under the app base
        /// directory, then the same files under the current directory, then four system fonts.
        /// ResolvePdfFontFamily stops at its first success, so later paths are built only if
        /// needed.
        /// </summary>
        private static IEnumerable<string> GetFontCandidates(params string[] fileNames)
        {
            foreach (var baseDir in new[]
            {
                AppContext.BaseDirectory,
                Directory.GetCurrentDirectory()
            })
            {
                foreach (var fileName in fileNames)
                {
                    yield return Path.Combine(baseDir, "Assets", "Fonts", fileName);
                }
            }

            // GetFolderPath returns an empty string when the special folder is unavailable, which
            // skips the system-font candidates.
            var fontsDir = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);

            if (!string.IsNullOrWhiteSpace(fontsDir))
            {
                yield return Path.Combine(fontsDir, "arial.ttf");
                yield return Path.Combine(fontsDir, "tahoma.ttf");
                yield return Path.Combine(fontsDir, "segoeui.ttf");
                yield return Path.Combine(fontsDir, "arabtype.ttf");
            }
        }

        #endregion

        #region Display Mapping
        /// <summary>
        /// Any value outside the five listed stages, including an undefined cast number, gets the
        /// fixed Arabic fallback label.
        /// </summary>
        private static string GetStageDisplay(GovernmentTransactionStage value)
        {
            return value switch
            {
                GovernmentTransactionStage.Registration => "القيد",
                GovernmentTransactionStage.Preparation => "التجهيز",
                GovernmentTransactionStage.Submission => "التقديم",
                GovernmentTransactionStage.FollowUp => "المتابعة",
                GovernmentTransactionStage.Closure => "الإقفال",
                _ => "غير محددة"
            };
        }

        /// <summary>
        /// Unlisted status values share the same fallback label used for stages.
        /// </summary>
        private static string GetStatusDisplay(GovernmentTransactionStatus value)
        {
            return value switch
            {
                GovernmentTransactionStatus.Draft => "مسودة",
                GovernmentTransactionStatus.ReadyForSubmission => "جاهزة للتقديم",
                GovernmentTransactionStatus.Submitted => "تم التقديم",
                GovernmentTransactionStatus.UnderProcessing => "تحت الإجراء",
                GovernmentTransactionStatus.WaitingForDocuments => "بانتظار مستندات",
                GovernmentTransactionStatus.WaitingForResponse => "بانتظار رد",
                GovernmentTransactionStatus.Completed => "منجزة",
                GovernmentTransactionStatus.Rejected => "مرفوضة",
                GovernmentTransactionStatus.Cancelled => "ملغاة",
                _ => "غير محددة"
            };
        }

        /// <summary>
        /// Unlisted priorities fall back to the Normal label rather than an 'unspecified' text.
        /// </summary>
        private static string GetPriorityDisplay(GovernmentTransactionPriority value)
        {
            return value switch
            {
                GovernmentTransactionPriority.Normal => "عادية",
                GovernmentTransactionPriority.High => "عالية",
                GovernmentTransactionPriority.Urgent => "عاجلة",
                _ => "عادية"
            };
        }

        /// <summary>
        /// Unlisted request types print their enum name through ToString, or their number if
        /// undefined, instead of throwing.
        /// </summary>
        private static string GetRequestTypeDisplay(GovernmentTransactionRequestType value)
        {
            return value switch
            {
                GovernmentTransactionRequestType.Submission => "تقديم",
                GovernmentTransactionRequestType.Renewal => "تجديد",
                GovernmentTransactionRequestType.FollowUp => "متابعة",
                GovernmentTransactionRequestType.Inquiry => "استعلام",
                GovernmentTransactionRequestType.Amendment => "تعديل",
                GovernmentTransactionRequestType.Objection => "اعتراض",
                GovernmentTransactionRequestType.Appeal => "تظلم",
                GovernmentTransactionRequestType.Cancellation => "إلغاء",
                GovernmentTransactionRequestType.Closure => "إقفال",
                _ => value.ToString()
            };
        }

        /// <summary>
        /// Channels use the same ToString fallback as request types.
        /// </summary>
        private static string GetChannelDisplay(GovernmentTransactionChannel value)
        {
            return value switch
            {
                GovernmentTransactionChannel.ElectronicPortal => "بوابة إلكترونية",
                GovernmentTransactionChannel.InPerson => "حضوريا",
                GovernmentTransactionChannel.Email => "بريد إلكتروني",
                GovernmentTransactionChannel.OfficialLetter => "خطاب رسمي",
                GovernmentTransactionChannel.IntegratedSystem => "نظام متكامل",
                _ => value.ToString()
            };
        }
        #endregion

        #region Shared Formatting
        /// <summary>
        /// Null gives '-'. Otherwise only the date part is printed as invariant yyyy/MM/dd, so the
        /// time and Kind are ignored.
        /// </summary>
        private static string FormatDate(DateTime? value)
        {
            if (!value.HasValue)
                return "-";

            return value.Value
                .Date
                .ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// default(DateTime) is treated as missing and prints '-'. Other values are shifted only
        /// when convertToKsa is true, then printed as yyyy/MM/dd HH:mm with the invariant culture,
        /// whatever the thread culture.
        /// </summary>
        private static string FormatDateTime(DateTime value, bool convertToKsa = true)
        {
            if (value == default)
                return "-";

            var displayValue = convertToKsa
                ? NormalizeForKsaDisplay(value)
                : value;

            return displayValue.ToString("yyyy/MM/dd HH:mm", CultureInfo.InvariantCulture);
        }

        private static DateTime GetKsaNow()
        {
            return ConvertUtcToKsa(DateTime.UtcNow);
        }

        /// <summary>
        /// Utc values convert directly, and Local values are first taken to UTC. Unspecified values
        /// are returned unchanged. Example: 09:00 with Kind Utc displays as 12:00, while 09:00 with
        /// Kind Unspecified stays 09:00.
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
        /// A non-Utc input is relabelled as UTC without moving its clock value, so callers pass UTC
        /// or already normalised times.
        /// </summary>
        private static DateTime ConvertUtcToKsa(DateTime utcValue)
        {
            var utc = utcValue.Kind == DateTimeKind.Utc
                ? utcValue
                : DateTime.SpecifyKind(utcValue, DateTimeKind.Utc);

            try
            {
                // Looks up the zone by its Windows id. If the lookup or conversion throws, the
                // catch applies a fixed three-hour offset whose result still carries Kind Utc.
                var ksaTimeZone = TimeZoneInfo.FindSystemTimeZoneById("Arab Standard Time");
                return TimeZoneInfo.ConvertTimeFromUtc(utc, ksaTimeZone);
            }
            catch
            {
                return utc.AddHours(3);
            }
        }
        #endregion

        #region Utilities
        /// <summary>
        /// Blank paths are skipped, and CreateDirectory does nothing when the folder already
        /// exists.
        /// </summary>
        private static void EnsureDirectory(string? path)
        {
            if (!string.IsNullOrWhiteSpace(path))
                Directory.CreateDirectory(path);
        }

        /// <summary>
        /// The model keeps empty strings for missing text, and Display turns blanks into '-' only
        /// when printing.
        /// </summary>
        private static string Clean(string? value) =>
            string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();

        private static string Display(string? value) =>
            string.IsNullOrWhiteSpace(value) ? "-" : value.Trim();

        /// <summary>
        /// Returns the first argument with visible text, trimmed, or an empty string when every
        /// value is blank or none are given.
        /// </summary>
        private static string FirstNonEmpty(params string?[] values) =>
            values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim() ?? string.Empty;

        /// <summary>
        /// Replaces each invalid file-name character with '_' and trims leading and trailing
        /// underscores. An input made only of invalid characters becomes an empty string.
        /// </summary>
        private static string SanitizeFilePart(string value)
        {
            var invalid = Path.GetInvalidFileNameChars();

            return new string(value
                .Select(ch => invalid.Contains(ch) ? '_' : ch)
                .ToArray())
                .Trim('_');
        }
        #endregion
    }
}
