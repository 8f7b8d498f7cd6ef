/*
 * Builds expense voucher reports in two formats from one list of rows: a ClosedXML worksheet and a
 * QuestPDF document. Both public export methods check their input, create the target folder, sort
 * rows by voucher date with the newest first, shift the clock to a fixed UTC+3 time, and load
 * branding through GetBrandingAsync, which tries the database, then a provider, then a bundled
 * image. The Excel path fills a fixed grid: banner in rows 1–3, info cells in rows 4–5, column
 * headers in row 8, data from row 9, then a totals row. The PDF path builds a header, info cards,
 * a table and a footer from small builder methods, and relies on static state that
 * ConfigureQuestPdf sets once per process to pick the font family every page uses.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace IxreNor.Helpers.Export
{
    public static class ExpenseVoucherExportHelper
    {
        /// <summary>
        /// Branding resolved once per export. OfficeName keeps its built-in default when no usable
        /// name is found, and LogoBytes stays null when every logo source fails, so the header and
        /// footer builders check its length before drawing an image.
        /// </summary>
        private sealed class ExportBranding
        {
            public byte[]? LogoBytes { get; set; }
            public string OfficeName { get; set; } = "مكتب المحاماة";
        }

        /// <summary>
        /// Shared palette used by both the Excel and PDF layouts. ClosedXML gets these through
        /// XLColor.FromHtml and QuestPDF takes the hex strings directly, so a change here restyles
        /// both formats together.
        /// </summary>
        private const string BrandNavy = "#060C22";
        private const string BrandGold = "#C7A212";
        private const string SoftGold = "#F6E7A8";
        private const string LightFill = "#F8FAFC";
        private const string BorderColor = "#D9E0EA";
        private const string MutedText = "#5B6474";

        /// <summary>
        /// Process-wide flag and font family written by ConfigureQuestPdf. Once the flag is true,
        /// later PDF exports skip font registration and reuse the family stored here.
        /// </summary>
        private static bool _questPdfConfigured;
        private static string? _pdfFontFamily;

        /// <summary>
        /// Writes the worksheet and returns the same path it was given. utcNow lets a caller fix
        /// the export clock, and any Kind other than Utc is relabeled as UTC by ToKsa without
        /// conversion.
        /// </summary>
        public static async Task<string> ExportExcelAsync(
            IEnumerable<ExpenseVoucherExportRow> items,
            string outputFilePath,
            string exportedByUserDisplayName,
            DateTime? utcNow = null)
        {
            if (items is null) throw new ArgumentNullException(nameof(items));
            // A whitespace-only path also raises ArgumentNullException, not ArgumentException.
            if (string.IsNullOrWhiteSpace(outputFilePath)) throw new ArgumentNullException(nameof(outputFilePath));

            // For a bare file name GetDirectoryName gives an empty string, so no folder is created
            // and the file lands relative to the current directory.
            EnsureDirectory(Path.GetDirectoryName(outputFilePath));

            // LINQ ordering is stable, so vouchers with the same date keep the order the caller
            // passed them in.
            var rows = items.OrderByDescending(x => x.VoucherDate).ToList();
            var nowKsa = ToKsa(utcNow ?? DateTime.UtcNow);
            var branding = await GetBrandingAsync();

            using var workbook = new XLWorkbook();
            var ws = workbook.Worksheets.Add("سندات الصرف");

            // Any exception from switching the sheet to right-to-left is swallowed, so the export
            // goes on with the default direction instead of failing.
            try { ws.RightToLeft = true; } catch { }
            ws.Style.Font.FontName = "Cairo";
            ws.Style.Font.FontSize = 11;
            ws.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            ws.Style.Alignment.WrapText = true;
            ws.ShowGridLines = false;

            // Widths must be set before the header is built, because the logo and merged banner
            // cells are sized against these eight columns.
            ConfigureColumnWidths(ws);
            BuildExcelHeader(ws, branding, exportedByUserDisplayName, FormatDateTimeForExport(nowKsa));

            string[] headers =
            {
                "الحالة",
                "رقم السند",
                "المورد / المستفيد",
                "رقم العقد/القضية",
                "المبلغ",
                "طريقة السداد",
                "تاريخ الصرف",
                "ملاحظات"
            };

            // Row 8 is fixed as the header row; the banner and info cells built by
            // BuildExcelHeader occupy rows 1–6, and data starts at row 9. ClosedXML columns are
            // 1-based, hence col + 1.
            for (var col = 0; col < headers.Length; col++)
            {
                var cell = ws.Cell(8, col + 1);
                cell.Value = headers[col];
                cell.Style.Font.Bold = true;
                cell.Style.Font.FontColor = XLColor.White;
                cell.Style.Fill.BackgroundColor = XLColor.FromHtml(BrandNavy);
                cell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                cell.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
                cell.Style.Border.TopBorderColor = XLColor.FromHtml(BrandGold);
                cell.Style.Border.BottomBorderColor = XLColor.FromHtml(BrandGold);
                cell.Style.Border.LeftBorderColor = XLColor.FromHtml(BrandGold);
                cell.Style.Border.RightBorderColor = XLColor.FromHtml(BrandGold);
                cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            }

            var rowIndex = 9;
            foreach (var row in rows)
            {
                ws.Row(rowIndex).Height = 24;

                ws.Cell(rowIndex, 1).Value = row.StatusText;
                ws.Cell(rowIndex, 2).Value = row.VoucherNumber;
                ws.Cell(rowIndex, 3).Value = row.BeneficiaryName;
                ws.Cell(rowIndex, 4).Value = row.ReferenceNumber;
                // Amounts are written as absolute values, so a stored −150 shows as 150. The total
                // row and the PDF apply the same rule, so all reports agree.
                ws.Cell(rowIndex, 5).Value = Math.Abs(row.Amount);
                ws.Cell(rowIndex, 6).Value = row.PaymentMethod;
                // The date goes in as a DateTime, not text, so Excel can sort and filter it; the
                // display format is set a few lines below.
                ws.Cell(rowIndex, 7).Value = row.VoucherDate;
                ws.Cell(rowIndex, 8).Value = row.Notes;

                ws.Cell(rowIndex, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                ws.Cell(rowIndex, 2).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                ws.Cell(rowIndex, 4).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                ws.Cell(rowIndex, 5).Style.NumberFormat.Format = "#,##0.00";
                ws.Cell(rowIndex, 5).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                ws.Cell(rowIndex, 7).Style.DateFormat.Format = "yyyy/MM/dd";
                ws.Cell(rowIndex, 7).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

                var fillRange = ws.Range(rowIndex, 1, rowIndex, 8);
                // Stripes follow the sheet row number, not the data index. The first data row is
                // 9, which is odd, so it gets LightFill, row 10 gets white, and so on. The PDF
                // stripes by index instead, so its first row is white.
                fillRange.Style.Fill.BackgroundColor = rowIndex % 2 == 0 ? XLColor.FromHtml("#FFFFFF") : XLColor.FromHtml(LightFill);
                fillRange.Style.Border.BottomBorder = XLBorderStyleValues.Thin;
                fillRange.Style.Border.BottomBorderColor = XLColor.FromHtml(BorderColor);
                fillRange.Style.Border.LeftBorder = XLBorderStyleValues.Thin;
                fillRange.Style.Border.LeftBorderColor = XLColor.FromHtml(BorderColor);
                fillRange.Style.Border.RightBorder = XLBorderStyleValues.Thin;
                fillRange.Style.Border.RightBorderColor = XLColor.FromHtml(BorderColor);

                rowIndex++;
            }

            // rowIndex is already one past the last data row, so totals sit directly under the
            // data. With no rows it stays 9, and the totals row replaces the data.
            var totalRow = Math.Max(9, rowIndex);
            ws.Row(totalRow).Height = 24;
            ws.Range(totalRow, 1, totalRow, 4).Merge();
            ws.Cell(totalRow, 1).Value = "إجمالي المبالغ";
            ws.Cell(totalRow, 1).Style.Font.Bold = true;
            ws.Cell(totalRow, 1).Style.Fill.BackgroundColor = XLColor.FromHtml("#FFF8DD");
            ws.Cell(totalRow, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

            // Sums absolute values, matching the per-row cells: rows of −150 and 200 give 350, not
            // 50.
            ws.Cell(totalRow, 5).Value = rows.Sum(x => Math.Abs(x.Amount));
            ws.Cell(totalRow, 5).Style.NumberFormat.Format = "#,##0.00";
            ws.Cell(totalRow, 5).Style.Font.Bold = true;
            ws.Cell(totalRow, 5).Style.Fill.BackgroundColor = XLColor.FromHtml("#FFF8DD");
            ws.Cell(totalRow, 5).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

            ws.Range(totalRow, 6, totalRow, 8).Merge();
            ws.Cell(totalRow, 6).Value = $"عدد السجلات: {rows.Count}";
            ws.Cell(totalRow, 6).Style.Font.Bold = true;
            ws.Cell(totalRow, 6).Style.Fill.BackgroundColor = XLColor.FromHtml("#FFF8DD");
            ws.Cell(totalRow, 6).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

            // A gold outline wraps the header row through the totals row as one block, over the
            // thin per-row borders set in the loop.
            var tableRange = ws.Range(8, 1, totalRow, 8);
            tableRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            tableRange.Style.Border.OutsideBorderColor = XLColor.FromHtml(BrandGold);
            // The filter covers the header and data only, so filtering never hides the totals row.
            // With no data, rowIndex − 1 is 8 and the filter sits on the header alone.
            ws.Range(8, 1, Math.Max(8, rowIndex - 1), 8).SetAutoFilter();

            // Freezing eight rows keeps the banner, info cells and column headers visible while
            // scrolling.
            ws.SheetView.FreezeRows(8);
            ws.PageSetup.PageOrientation = XLPageOrientation.Landscape;
            // One page wide with PagesTall 0 scales the sheet to fit the width and lets its height
            // run over as many pages as needed.
            ws.PageSetup.PagesWide = 1;
            ws.PageSetup.PagesTall = 0;
            ws.PageSetup.CenterHorizontally = true;
            ws.PageSetup.Margins.Top = 0.4;
            ws.PageSetup.Margins.Bottom = 0.4;
            ws.PageSetup.Margins.Left = 0.3;
            ws.PageSetup.Margins.Right = 0.3;
            ws.PageSetup.Footer.Right.AddText("تم التصدير بواسطة: " + exportedByUserDisplayName);
            ws.PageSetup.Footer.Center.AddText(FormatDateTimeForExport(nowKsa));

            // The save runs on a thread-pool thread, so an awaiting caller such as the WPF UI
            // thread is not blocked during the file write.
            await Task.Run(() => workbook.SaveAs(outputFilePath));
            return outputFilePath;
        }

        /// <summary>
        /// Renders the same sorted rows into a landscape A4 PDF and returns the given path.
        /// ConfigureQuestPdf must run before the document is built, because the page's default text
        /// style reads _pdfFontFamily.
        /// </summary>
        public static async Task<string> ExportPdfAsync(
            IEnumerable<ExpenseVoucherExportRow> items,
            string outputFilePath,
            string exportedByUserDisplayName,
            DateTime? utcNow = null)
        {
            if (items is null) throw new ArgumentNullException(nameof(items));
            if (string.IsNullOrWhiteSpace(outputFilePath)) throw new ArgumentNullException(nameof(outputFilePath));

            EnsureDirectory(Path.GetDirectoryName(outputFilePath));
            ConfigureQuestPdf();

            var rows = items.OrderByDescending(x => x.VoucherDate).ToList();
            // The time is formatted once and shared by the info card and the footer, so both show
            // the same minute.
            var nowText = FormatDateTimeForExport(ToKsa(utcNow ?? DateTime.UtcNow));
            var branding = await GetBrandingAsync();

            var doc = Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(PageSizes.A4.Landscape());
                    page.Margin(22);
                    // Sets right-to-left as the base direction for all text. Cells that hold
                    // numbers, dates or references switch back to left-to-right on their own, so
                    // digits and separators keep their order.
                    page.DefaultTextStyle(style =>
                    {
                        var styled = style.FontSize(10).DirectionFromRightToLeft();
                        if (!string.IsNullOrWhiteSpace(_pdfFontFamily))
                        {
                            styled = styled.FontFamily(_pdfFontFamily);
                        }
                        return styled;
                    });

                    page.Header().Element(header => BuildPdfHeader(header, branding));

                    page.Content().PaddingTop(12).Column(col =>
                    {
                        col.Spacing(10);
                        // The info card shows the count and the absolute-value total, the same
                        // figures as the Excel totals row.
                        col.Item().Element(meta => BuildPdfMeta(meta, rows.Count, rows.Sum(x => Math.Abs(x.Amount)), nowText, exportedByUserDisplayName));
                        col.Item().Element(tableContainer => BuildPdfTable(tableContainer, rows));
                    });

                    page.Footer().Element(footer => BuildPdfFooter(footer, nowText, exportedByUserDisplayName, branding.LogoBytes));
                });
            });

            // The PDF is drawn on a thread-pool thread for the same reason as the Excel save;
            // layout callbacks run during this call.
            await Task.Run(() => doc.GeneratePdf(outputFilePath));
            return outputFilePath;
        }

        private static void ConfigureColumnWidths(IXLWorksheet ws)
        {
            ws.Column(1).Width = 12;
            ws.Column(2).Width = 18;
            ws.Column(3).Width = 24;
            ws.Column(4).Width = 20;
            ws.Column(5).Width = 14;
            ws.Column(6).Width = 18;
            ws.Column(7).Width = 16;
            ws.Column(8).Width = 34;
        }

        /// <summary>
        /// Fills rows 1–6 above the table: a navy banner across columns 1–8 in rows 1–3, with the
        /// logo at A1, the office name merged over B1:H2 and the report title over B3:H3. Four info
        /// cells follow in rows 4–5, and row 6 is a short spacer. Row 7 keeps its default height.
        /// </summary>
        private static void BuildExcelHeader(IXLWorksheet ws, ExportBranding branding, string exportedByUserDisplayName, string exportedAt)
        {
            ws.Row(1).Height = 28;
            ws.Row(2).Height = 28;
            ws.Row(3).Height = 24;
            ws.Row(4).Height = 22;
            ws.Row(5).Height = 22;
            ws.Row(6).Height = 10;

            var bar = ws.Range(1, 1, 3, 8);
            bar.Merge();
            bar.Style.Fill.BackgroundColor = XLColor.FromHtml(BrandNavy);
            bar.Style.Font.FontColor = XLColor.White;
            bar.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            bar.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            bar.Style.Border.BottomBorder = XLBorderStyleValues.Thick;
            bar.Style.Border.BottomBorderColor = XLColor.FromHtml(BrandGold);

            // The logo is added only when bytes exist. Its 110×74 pixel size is set after MoveTo,
            // so it stays anchored at the top-left banner cell.
            if (branding.LogoBytes is { Length: > 0 })
            {
                using var logoStream = new MemoryStream(branding.LogoBytes);
                var pic = ws.AddPicture(logoStream).MoveTo(ws.Cell(1, 1));
                pic.Width = 110;
                pic.Height = 74;
            }

            ws.Range(1, 2, 2, 8).Merge();
            ws.Cell(1, 2).Value = branding.OfficeName;
            ws.Cell(1, 2).Style.Font.Bold = true;
            ws.Cell(1, 2).Style.Font.FontSize = 18;
            ws.Cell(1, 2).Style.Font.FontColor = XLColor.FromHtml(SoftGold);
            ws.Cell(1, 2).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

            ws.Range(3, 2, 3, 8).Merge();
            ws.Cell(3, 2).Value = "تقرير سندات الصرف";
            ws.Cell(3, 2).Style.Font.Bold = true;
            ws.Cell(3, 2).Style.Font.FontSize = 15;
            ws.Cell(3, 2).Style.Font.FontColor = XLColor.White;
            ws.Cell(3, 2).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

            // The four info cells are two columns wide and start at columns 1, 3, 5 and 7, so
            // together they cover all eight table columns.
            BuildMetaCell(ws, 4, 1, 2, "تاريخ التصدير", exportedAt);
            BuildMetaCell(ws, 4, 3, 2, "المُصدر", exportedByUserDisplayName);
            BuildMetaCell(ws, 4, 5, 2, "التقرير", "سندات الصرف");
            BuildMetaCell(ws, 4, 7, 2, "النمط", "Excel");
        }

        /// <summary>
        /// Merges a block two rows high and width columns wide, starting at (row, col), and writes
        /// "label: value" into its top-left cell. For example, row 4, col 3, width 2 gives C4:D5.
        /// The text is set on the anchor cell because a merged range shows only that cell's value.
        /// </summary>
        private static void BuildMetaCell(IXLWorksheet ws, int row, int col, int width, string label, string value)
        {
            var range = ws.Range(row, col, row + 1, col + width - 1);
            range.Merge();
            range.Style.Fill.BackgroundColor = XLColor.FromHtml(LightFill);
            range.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            range.Style.Border.OutsideBorderColor = XLColor.FromHtml(BorderColor);
            range.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            range.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

            var cell = ws.Cell(row, col);
            cell.Value = $"{label}: {value}";
            cell.Style.Font.Bold = true;
            cell.Style.Font.FontColor = XLColor.FromHtml(BrandNavy);
        }

        /// <summary>
        /// Lays out a navy header band in three parts: office name and subtitle, the centered
        /// report title, and a fixed 90-point logo slot 56 points tall. The slot is kept empty when
        /// there is no logo, so the other two parts keep the same widths. After the 90 points are
        /// taken, the remaining width splits 1.4 to 1.1, about 56% to 44%.
        /// </summary>
        private static void BuildPdfHeader(IContainer container, ExportBranding branding)
        {
            container
                .Background(BrandNavy)
                .Padding(14)
                .BorderBottom(2)
                .BorderColor(BrandGold)
                .Row(row =>
                {
                    row.RelativeItem(1.4f).AlignRight().Column(col =>
                    {
                        col.Item().Text(branding.OfficeName).SemiBold().FontSize(15).FontColor("#ffffff");
                        col.Item().PaddingTop(4).Text("تقرير مالي سندات الصرف").FontSize(10).FontColor("#D7DDE7");
                    });

                    row.RelativeItem(1.1f).AlignCenter().Column(col =>
                    {
                        col.Item().Text("سندات الصرف").SemiBold().FontSize(18).FontColor(SoftGold);
                    });

                    row.ConstantItem(90).AlignLeft().Height(56).Element(logoContainer =>
                    {
                        if (branding.LogoBytes is { Length: > 0 })
                        {
                            logoContainer.Image(branding.LogoBytes).FitArea();
                        }
                    });
                });
        }

        /// <summary>
        /// Four equal-width info cards sit in one row. Count, total and export time are marked
        /// left-to-right because they are numeric; the user name uses the page's right-to-left
        /// default.
        /// </summary>
        private static void BuildPdfMeta(IContainer container, int rowCount, decimal totalAmount, string exportedAt, string exportedByUserDisplayName)
        {
            container.Row(row =>
            {
                row.Spacing(10);
                row.RelativeItem().Element(card => BuildPdfInfoCard(card, "عدد السجلات", FormatCountForExport(rowCount), valueIsLtr: true));
                row.RelativeItem().Element(card => BuildPdfInfoCard(card, "إجمالي المبالغ", FormatAmountForExport(totalAmount), valueIsLtr: true));
                row.RelativeItem().Element(card => BuildPdfInfoCard(card, "تاريخ التصدير", exportedAt, valueIsLtr: true));
                row.RelativeItem().Element(card => BuildPdfInfoCard(card, "المُصدر", exportedByUserDisplayName, valueIsLtr: false));
            });
        }

        /// <summary>
        /// Shows a small muted label above a bold value. When valueIsLtr is true, only the value's
        /// container switches to left-to-right, so a right-to-left label and a numeric value can
        /// share one card.
        /// </summary>
        private static void BuildPdfInfoCard(IContainer container, string label, string value, bool valueIsLtr)
        {
            container
                .Background(LightFill)
                .Border(1)
                .BorderColor(BorderColor)
                .PaddingVertical(8)
                .PaddingHorizontal(10)
                .Column(col =>
                {
                    col.Item().Text(label).FontSize(9).FontColor(MutedText);
                    col.Item().PaddingTop(3).Element(valueContainer =>
                    {
                        var styled = valueIsLtr ? valueContainer.DefaultTextStyle(x => x.DirectionFromLeftToRight()) : valueContainer;
                        styled.Text(value).FontSize(11).SemiBold().FontColor(BrandNavy);
                    });
                });
        }

        /// <summary>
        /// QuestPDF fills table cells in order and wraps after the number of defined columns. So
        /// the eight relative widths, the eight header cells and the eight body cells per row must
        /// stay in the same order and count. The widths add up to 9.3, so a 1.6 column takes about
        /// 17% of the table width.
        /// </summary>
        private static void BuildPdfTable(IContainer container, IReadOnlyList<ExpenseVoucherExportRow> rows)
        {
            container
                .Border(1)
                .BorderColor(BorderColor)
                .Table(table =>
                {
                    table.ColumnsDefinition(cols =>
                    {
                        cols.RelativeColumn(0.8f);
                        cols.RelativeColumn(1.1f);
                        cols.RelativeColumn(1.6f);
                        cols.RelativeColumn(1.2f);
                        cols.RelativeColumn(0.9f);
                        cols.RelativeColumn(1.1f);
                        cols.RelativeColumn(1.0f);
                        cols.RelativeColumn(1.6f);
                    });

                    // Cells placed in table.Header repeat at the top of each page when the table
                    // spans several pages.
                    table.Header(header =>
                    {
                        AddPdfHeaderCell(header.Cell(), "الحالة");
                        AddPdfHeaderCell(header.Cell(), "رقم السند");
                        AddPdfHeaderCell(header.Cell(), "المورد / المستفيد");
                        AddPdfHeaderCell(header.Cell(), "رقم العقد/القضية");
                        AddPdfHeaderCell(header.Cell(), "المبلغ");
                        AddPdfHeaderCell(header.Cell(), "طريقة السداد");
                        AddPdfHeaderCell(header.Cell(), "تاريخ الصرف");
                        AddPdfHeaderCell(header.Cell(), "ملاحظات");
                    });

                    // With no rows, one cell spanning all eight columns shows a message instead of
                    // leaving an empty body. The early return keeps the loop below from running.
                    if (rows.Count == 0)
                    {
                        table.Cell().ColumnSpan(8).Element(c => c
                                .Background(LightFill)
                                .Padding(16)
                                .BorderBottom(1)
                                .BorderColor(BorderColor)
                                .AlignCenter()
                                .DefaultTextStyle(x => x.FontSize(11).FontColor(MutedText)))
                            .Text("لا توجد بيانات متاحة للتصدير.");
                        return;
                    }

                    for (var i = 0; i < rows.Count; i++)
                    {
                        var row = rows[i];
                        // Stripes by zero-based index, so the first data row is white and the
                        // second gets LightFill.
                        var bg = i % 2 == 0 ? "#ffffff" : LightFill;

                        // The two booleans are alignRight and valueIsLtr. Free-text columns
                        // (beneficiary, notes) are right-aligned; voucher number, reference,
                        // amount and date are drawn left-to-right so their digits keep their
                        // order.
                        AddPdfBodyCell(table, row.StatusText, bg, false, false);
                        AddPdfBodyCell(table, row.VoucherNumber, bg, false, true);
                        AddPdfBodyCell(table, row.BeneficiaryName, bg, true, false);
                        AddPdfBodyCell(table, row.ReferenceNumber, bg, false, true);
                        // FormatAmountForExport drops the sign, so a stored −1234.5 prints as
                        // 1,234.50, matching the Excel cell.
                        AddPdfBodyCell(table, FormatAmountForExport(row.Amount), bg, false, true);
                        AddPdfBodyCell(table, row.PaymentMethod, bg, false, false);
                        AddPdfBodyCell(table, FormatDateForExport(row.VoucherDate), bg, false, true);
                        // Empty or whitespace notes print as "-", so the cell is not blank.
                        AddPdfBodyCell(table, string.IsNullOrWhiteSpace(row.Notes) ? "-" : row.Notes, bg, true, false);
                    }
                });
        }

        private static void AddPdfHeaderCell(IContainer headerCell, string text)
        {
            headerCell
                .Background(BrandNavy)
                .Border(1)
                .BorderColor(BrandGold)
                .PaddingVertical(7)
                .PaddingHorizontal(6)
                .AlignCenter()
                .DefaultTextStyle(x => x.FontSize(10).SemiBold().FontColor("#ffffff"))
                .Text(text);
        }

        /// <summary>
        /// Adds one body cell to the table's next free slot. Every cell is centered vertically and
        /// draws only a bottom border, so rows read as lines rather than a grid. Horizontal
        /// alignment is right or center, depending on alignRight.
        /// </summary>
        private static void AddPdfBodyCell(TableDescriptor table, string text, string background, bool alignRight, bool valueIsLtr)
        {
            var cell = table.Cell()
                .Background(background)
                .BorderBottom(1)
                .BorderColor(BorderColor)
                .PaddingVertical(6)
                .PaddingHorizontal(6)
                .AlignMiddle();

            cell = alignRight ? cell.AlignRight() : cell.AlignCenter();
            if (valueIsLtr)
            {
                cell = cell.DefaultTextStyle(x => x.DirectionFromLeftToRight());
            }

            cell.Text(text);
        }

        /// <summary>
        /// The footer repeats on every page: a logo 16 points tall, the export time drawn
        /// left-to-right so the date and time keep their order, and the exporting user. The
        /// centered and right items each take twice the logo item's share of the width.
        /// </summary>
        private static void BuildPdfFooter(IContainer container, string exportedAt, string exportedByUserDisplayName, byte[]? logoBytes)
        {
            container
                .PaddingTop(6)
                .BorderTop(1)
                .BorderColor(BorderColor)
                .Row(row =>
                {
                    row.RelativeItem().AlignLeft().Height(16).Element(logo =>
                    {
                        if (logoBytes is { Length: > 0 })
                        {
                            logo.Image(logoBytes).FitArea();
                        }
                    });

                    row.RelativeItem(2).AlignCenter().DefaultTextStyle(x => x.DirectionFromLeftToRight())
                        .Text(exportedAt).FontSize(9).FontColor(MutedText);

                    row.RelativeItem(2).AlignRight()
                        .Text("تم التصدير بواسطة: " + exportedByUserDisplayName).FontSize(9).FontColor(MutedText);
                });
        }

        /// <summary>
        /// Resolves the office name and logo, trying each logo source only while no non-empty bytes
        /// have been found. Any exception from the database step is swallowed, so an export still
        /// gets the default name and can still reach the later logo sources.
        /// </summary>
        private static async Task<ExportBranding> GetBrandingAsync()
        {
            var result = new ExportBranding();

            try
            {
                // A fresh context is created for each call and disposed when the try block ends.
                await using var db = Infrastructure.AppDbContextFactory.CreateDbContext();

                // Among active identity rows, takes the most recently changed one, using CreatedAt
                // when UpdatedAt is null. The query is read-only, so no tracking is needed.
                var identity = await db.Set<Entities.IdentitySettings>()
                    .AsNoTracking()
                    .Where(x => x.IsActive)
                    .OrderByDescending(x => x.UpdatedAt ?? x.CreatedAt)
                    .FirstOrDefaultAsync();

                if (identity is not null)
                {
                    // A blank Arabic name keeps the default office name rather than overwriting it
                    // with whitespace.
                    if (!string.IsNullOrWhiteSpace(identity.ArabicName))
                    {
                        result.OfficeName = identity.ArabicName;
                    }

                    if (identity.LogoBytes is { Length: > 0 })
                    {
                        result.LogoBytes = identity.LogoBytes;
                    }
                }
            }
            catch
            {
            }

            // The second logo source is asked only when the database gave no bytes.
            if (result.LogoBytes is null || result.LogoBytes.Length == 0)
            {
                result.LogoBytes = await IdentityBrandProvider.GetOfficeLogoPngBytesAsync();
            }

            // The last fallback is a file shipped with the application; if that is missing too,
            // LogoBytes stays null.
            if (result.LogoBytes is null || result.LogoBytes.Length == 0)
            {
                var fallbackLogoBytes = TryGetBundledLogoBytes();
                if (fallbackLogoBytes is not null)
                {
                    result.LogoBytes = fallbackLogoBytes;
                }
            }

            return result;
        }

        /// <summary>
        /// Looks for Assets/Brand/logo.png first under the application base directory, then under
        /// the current directory, and returns the first file found, or null when neither exists.
        /// </summary>
        private static byte[]? TryGetBundledLogoBytes()
        {
            var candidates = new[]
            {
                AppContext.BaseDirectory,
                Directory.GetCurrentDirectory()
            };

            foreach (var baseDir in candidates)
            {
                var logoPath = Path.Combine(baseDir, "Assets", "Brand", "logo.png");
                if (File.Exists(logoPath))
                {
                    return File.ReadAllBytes(logoPath);
                }
            }

            return null;
        }

        /// <summary>
        /// The license and glyph-check settings are applied on every call, before the flag check.
        /// Font registration and family selection run only once per process.
        /// </summary>
        private static void ConfigureQuestPdf()
        {
            QuestPDF.Settings.License = LicenseType.Community;
            QuestPDF.Settings.CheckIfAllTextGlyphsAreAvailable = false;

            if (_questPdfConfigured) return;

            // ✅ تحميل الخط من ملفات Cairo أولاً ثم fallback للخطوط الأصلية
            var fontCandidates = GetFontCandidates(
                "Cairo-Regular.ttf", "Cairo-Bold.ttf",
                "NotoSansArabic-Regular.ttf", "NotoSansArabic-Bold.ttf"
            );

            // Every candidate file that exists is registered, but only the first one found decides
            // _pdfFontFamily. Candidates come in GetFontCandidates order, so a Cairo file under
            // the application folder wins over Noto Sans Arabic, and any bundled font wins over
            // the system fonts. A failed registration is ignored, yet the family name is still
            // taken from that path.
            foreach (var fontPath in fontCandidates)
            {
                if (File.Exists(fontPath))
                {
                    try
                    {
                        using var fontStream = File.OpenRead(fontPath);
                        QuestPDF.Drawing.FontManager.RegisterFont(fontStream);
                    }
                    catch { }

                    if (_pdfFontFamily is null)
                    {
                        if (fontPath.Contains("Cairo", StringComparison.OrdinalIgnoreCase)) _pdfFontFamily = "Cairo";
                        else if (fontPath.Contains("NotoSansArabic", StringComparison.OrdinalIgnoreCase)) _pdfFontFamily = "Noto Sans Arabic";
                        else if (Path.GetFileName(fontPath).Equals("arial.ttf", StringComparison.OrdinalIgnoreCase)) _pdfFontFamily = "Arial";
                        else if (Path.GetFileName(fontPath).Equals("tahoma.ttf", StringComparison.OrdinalIgnoreCase)) _pdfFontFamily = "Tahoma";
                        else if (Path.GetFileName(fontPath).Equals("segoeui.ttf", StringComparison.OrdinalIgnoreCase)) _pdfFontFamily = "Segoe UI";
                        else if (Path.GetFileName(fontPath).Equals("arabtype.ttf", StringComparison.OrdinalIgnoreCase)) _pdfFontFamily = "Arabic Typesetting";
                    }
                }
            }

            // When no candidate file exists, the family falls back to Arial even though nothing
            // was registered, so later PDF exports skip this search.
            if (_pdfFontFamily is null)
            {
                _pdfFontFamily = "Arial";
            }

            _questPdfConfigured = true;
        }

        /// <summary>
        /// Yields candidate paths lazily in priority order: each requested file under Assets/Fonts
        /// in the application base directory, then the same files under the current directory, then
        /// four fixed names in the system Fonts folder when that folder path is known.
        /// </summary>
        private static IEnumerable<string> GetFontCandidates(params string[] fileNames)
        {
            var bases = new[]
            {
                AppContext.BaseDirectory,
                Directory.GetCurrentDirectory()
            };

            foreach (var baseDir in bases)
            {
                foreach (var fileName in fileNames)
                {
                    yield return Path.Combine(baseDir, "Assets", "Fonts", fileName);
                }
            }

            var fontsDir = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
            if (!string.IsNullOrWhiteSpace(fontsDir))
            {
                foreach (var f in new[] { "arial.ttf", "tahoma.ttf", "segoeui.ttf", "arabtype.ttf" })
                {
                    yield return Path.Combine(fontsDir, f);
                }
            }
        }

        /// <summary>
        /// A null or blank directory is skipped. CreateDirectory does nothing when the folder
        /// already exists.
        /// </summary>
        private static void EnsureDirectory(string? directory)
        {
            if (!string.IsNullOrWhiteSpace(directory))
                Directory.CreateDirectory(directory);
        }

        /// <summary>
        /// Applies a fixed three-hour offset with no daylight-saving rule: 21:30 UTC becomes 00:30
        /// on the next day. A value whose Kind is Local or Unspecified is relabeled as UTC as it
        /// stands, without conversion.
        /// </summary>
        private static DateTime ToKsa(DateTime utcDateTime)
        {
            var utc = utcDateTime.Kind == DateTimeKind.Utc
                ? utcDateTime
                : DateTime.SpecifyKind(utcDateTime, DateTimeKind.Utc);

            return utc.AddHours(3);
        }

        /// <summary>
        /// Drops the sign and uses invariant grouping, so −1234.5 becomes "1,234.50" whatever the
        /// current culture is.
        /// </summary>
        private static string FormatAmountForExport(decimal amount) =>
            Math.Abs(amount).ToString("#,##0.00", CultureInfo.InvariantCulture);

        /// <summary>
        /// N0 with invariant culture prints 1234 as "1,234", with no decimal places.
        /// </summary>
        private static string FormatCountForExport(int count) =>
            count.ToString("N0", CultureInfo.InvariantCulture);

        /// <summary>
        /// The invariant culture keeps the calendar and separators independent of the thread's
        /// culture. FormatDateTimeForExport adds a 24-hour time in the same way.
        /// </summary>
        private static string FormatDateForExport(DateTime value) =>
            value.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);

        private static string FormatDateTimeForExport(DateTime value) =>
            value.ToString("yyyy/MM/dd HH:mm", CultureInfo.InvariantCulture);
    }
}
