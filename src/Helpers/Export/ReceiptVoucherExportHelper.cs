/*
 * Builds two right-to-left exports of receipt voucher rows: an Excel sheet through ClosedXML and
 * an A4 landscape PDF through QuestPDF. Both public methods take the same path: check the inputs,
 * create the target folder, sort the rows newest first, shift the export time to UTC+3, load the
 * office branding, lay out header, table and totals, then write the file on a thread-pool task and
 * return the path they were given. Branding comes from the newest active settings record, then
 * from a brand provider, then from a bundled logo file. The PDF path calls ConfigureQuestPdf
 * before anything else, because that call registers the fonts once and fills the static font
 * family that each page's default text style reads.
 */
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using QuestPDF.Drawing;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using IxreNor.Infrastructure;

namespace IxreNor.Helpers.Export;

public static class ReceiptVoucherExportHelper
{
    /// <summary>
    /// Colours are kept as hex strings because ClosedXML reads them through XLColor.FromHtml and
    /// QuestPDF's fluent calls take the hex text directly, so one value serves both outputs.
    /// </summary>
    private const string BrandNavy = "#060C22";
    private const string BrandGold = "#C7A212";
    private const string SoftGold = "#F6E7A8";
    private const string LightFill = "#F8FAFC";
    private const string BorderColor = "#D9E0EA";
    private const string MutedText = "#5B6474";
    
    /// <summary>
    /// These are plain statics. They are set by the first PDF export and kept for the life of the
    /// process. The flag stops fonts from being registered twice.
    /// </summary>
    private static bool _questPdfConfigured;
    private static string? _pdfFontFamily;

    /// <summary>
    /// Fills the sheet in fixed bands: rows 1 to 3 hold the banner, rows 4 and 5 the meta cells,
    /// row 6 a thin spacer, row 8 the column headers, and data starts on row 9, with the totals row
    /// straight after the last data row. Throws ArgumentNullException for null items or a blank
    /// path. A blank exporter name is written as it is. When utcNow is null, the current UTC clock
    /// is used.
    /// </summary>
    public static async Task<string> ExportExcelAsync(
        IEnumerable<ReceiptVoucherExportRow> items,
        string outputFilePath,
        string exportedByUserDisplayName,
        DateTime? utcNow = null)
    {
        if (items == null)
            throw new ArgumentNullException(nameof(items));

        if (string.IsNullOrWhiteSpace(outputFilePath))
            throw new ArgumentNullException(nameof(outputFilePath));

        // Path.GetDirectoryName gives null or empty for a bare file name; then no folder is
        // created and the file is written relative to the current directory.
        EnsureDirectory(Path.GetDirectoryName(outputFilePath));

        // The sequence is materialised once, so the sort, the row loop, the sum and the count all
        // see the same list. Rows with equal timestamps keep their input order, because
        // OrderByDescending is a stable sort.
        var rows = items
            .OrderByDescending(x => x.ReceivedAt)
            .ToList();

        var nowKsa = ToKsa(utcNow ?? DateTime.UtcNow);
        // ConfigureAwait(true) brings the continuation back to the calling context, such as the
        // WPF UI thread, for the rest of the method.
        var branding = await GetBrandingAsync().ConfigureAwait(true);

        using var workbook = new XLWorkbook();

        var ws = workbook.Worksheets.Add("سندات القبض");
        // Any exception from setting right-to-left is swallowed, so the export goes on with a
        // left-to-right sheet.
        try { ws.RightToLeft = true; } catch { }
        // This sheet-wide style is set before any cell is written, so every cell inherits the
        // font, vertical centring and wrapping unless a later cell style overrides it.
        ws.Style.Font.FontName = "Cairo";
        ws.Style.Font.FontSize = 11;
        ws.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        ws.Style.Alignment.WrapText = true;
        ws.ShowGridLines = false;

        ConfigureColumnWidths(ws);

        // The header helper fills rows 1 to 6. Row 7 is left untouched as a gap before the column
        // headers on row 8.
        BuildExcelHeader(ws, branding, exportedByUserDisplayName, FormatDateTimeForExport(nowKsa));

        // These nine labels must stay in the same order as the columns written in the data loop
        // below and as the PDF table's columns.
        var headers = new[]
        {
            "رقم السند", "رقم الفاتورة", "العميل", "العقد", "المبلغ", "طريقة السداد", "حساب التحصيل", "تاريخ الاستلام", "ملاحظات"
        };

        for (var c = 0; c < headers.Length; c++)
        {
            // ClosedXML cells are 1-based, so label c goes to column c + 1 of row 8.
            var cell = ws.Cell(8, c + 1);
            cell.Value = headers[c];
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

        // Data starts on row 9. After the loop, rowIndex points one past the last data row.
        var rowIndex = 9;

        foreach (var item in rows)
        {
            ws.Row(rowIndex).Height = 24;

            ws.Cell(rowIndex, 1).Value = item.ReceiptNumber;
            ws.Cell(rowIndex, 2).Value = item.InvoiceNumber;
            ws.Cell(rowIndex, 3).Value = item.CustomerName;
            ws.Cell(rowIndex, 4).Value = item.ContractNumber;
            ws.Cell(rowIndex, 5).Value = item.Amount;
            ws.Cell(rowIndex, 6).Value = item.PaymentMethod;
            ws.Cell(rowIndex, 7).Value = item.PaymentAccount;
            ws.Cell(rowIndex, 8).Value = item.ReceivedAt;
            ws.Cell(rowIndex, 9).Value = item.Notes;

            // Amount is stored as a number, so Excel can sum and sort it. The format changes only
            // the display: 1234.5 shows as 1,234.50.
            ws.Cell(rowIndex, 5).Style.NumberFormat.Format = "#,##0.00";
            ws.Cell(rowIndex, 5).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

            // ReceivedAt is written as a real date value, so filtering and sorting work on dates.
            // The format only hides the time part.
            ws.Cell(rowIndex, 8).Style.DateFormat.Format = "yyyy/MM/dd";
            ws.Cell(rowIndex, 8).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

            var rowRange = ws.Range(rowIndex, 1, rowIndex, 9);
            // Stripes follow the sheet row number, not the item index. The first item sits on odd
            // row 9 and gets LightFill; row 10 is white.
            rowRange.Style.Fill.BackgroundColor = rowIndex % 2 == 0 ? XLColor.FromHtml("#FFFFFF") : XLColor.FromHtml(LightFill);
            rowRange.Style.Border.BottomBorder = XLBorderStyleValues.Thin;
            rowRange.Style.Border.BottomBorderColor = XLColor.FromHtml(BorderColor);
            rowRange.Style.Border.LeftBorder = XLBorderStyleValues.Thin;
            rowRange.Style.Border.LeftBorderColor = XLColor.FromHtml(BorderColor);
            rowRange.Style.Border.RightBorder = XLBorderStyleValues.Thin;
            rowRange.Style.Border.RightBorderColor = XLColor.FromHtml(BorderColor);

            rowIndex++;
        }

        // With no data, rowIndex is still 9, so the totals row sits directly under the headers.
        // With three items it lands on row 12.
        var footerTotalRow = Math.Max(9, rowIndex);
        ws.Row(footerTotalRow).Height = 24;

        // Columns 1 to 4 are merged for the label, so the total in column 5 sits under the amount
        // column. Columns 6 to 9 hold the record count.
        ws.Range(footerTotalRow, 1, footerTotalRow, 4).Merge();
        ws.Cell(footerTotalRow, 1).Value = "إجمالي المبالغ";
        ws.Cell(footerTotalRow, 1).Style.Font.Bold = true;
        ws.Cell(footerTotalRow, 1).Style.Fill.BackgroundColor = XLColor.FromHtml("#FFF8DD");
        ws.Cell(footerTotalRow, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

        // Sum over decimals gives 0 for an empty list, so an empty export shows 0.00 and a count
        // of 0.
        ws.Cell(footerTotalRow, 5).Value = rows.Sum(x => x.Amount);
        ws.Cell(footerTotalRow, 5).Style.NumberFormat.Format = "#,##0.00";
        ws.Cell(footerTotalRow, 5).Style.Font.Bold = true;
        ws.Cell(footerTotalRow, 5).Style.Fill.BackgroundColor = XLColor.FromHtml("#FFF8DD");
        ws.Cell(footerTotalRow, 5).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

        ws.Range(footerTotalRow, 6, footerTotalRow, 9).Merge();
        // The count is written here as a raw integer, while the PDF card formats it with grouping,
        // e.g. 1,234.
        ws.Cell(footerTotalRow, 6).Value = $"عدد السجلات: {rows.Count}";
        ws.Cell(footerTotalRow, 6).Style.Font.Bold = true;
        ws.Cell(footerTotalRow, 6).Style.Fill.BackgroundColor = XLColor.FromHtml("#FFF8DD");
        ws.Cell(footerTotalRow, 6).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

        // The gold outline wraps the header, the data and the totals, from row 8 down to the
        // totals row.
        var tableRange = ws.Range(8, 1, footerTotalRow, 9);
        tableRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        tableRange.Style.Border.OutsideBorderColor = XLColor.FromHtml(BrandGold);

        // The filter covers the headers and the data but not the totals row: three items give rows
        // 8 to 11. With no items, Math.Max limits it to header row 8 alone.
        ws.Range(8, 1, Math.Max(8, rowIndex - 1), 9).SetAutoFilter();
        // Freezing eight rows keeps the banner, the meta cells and the column headers visible
        // while scrolling.
        ws.SheetView.FreezeRows(8);

        ws.PageSetup.PageOrientation = XLPageOrientation.Landscape;
        // One page wide with PagesTall at 0 scales the columns to the paper width and lets the
        // rows run onto as many pages as needed.
        ws.PageSetup.PagesWide = 1;
        ws.PageSetup.PagesTall = 0;
        ws.PageSetup.CenterHorizontally = true;
        // ClosedXML page margins are measured in inches.
        ws.PageSetup.Margins.Top = 0.4;
        ws.PageSetup.Margins.Bottom = 0.4;
        ws.PageSetup.Margins.Left = 0.3;
        ws.PageSetup.Margins.Right = 0.3;

        // The banner is not set as a print title, so the printed page footer is what repeats the
        // exporter and the time on every page.
        ws.PageSetup.Footer.Right.AddText($"تم التصدير بواسطة: {exportedByUserDisplayName}");
        ws.PageSetup.Footer.Center.AddText(FormatDateTimeForExport(nowKsa));

        // SaveAs is synchronous, so it runs on a thread-pool task to keep the caller's thread
        // free. The using declaration disposes the workbook only after this await returns.
        await Task.Run(() => workbook.SaveAs(outputFilePath)).ConfigureAwait(true);
        return outputFilePath;
    }

    /// <summary>
    /// Takes the same inputs and does the same checks, ordering and return as the Excel export.
    /// Document.Create only stores the layout lambdas; QuestPDF runs them when GeneratePdf is
    /// called, so the captured rows, branding and font family must be final by then.
    /// </summary>
    public static async Task<string> ExportPdfAsync(
        IEnumerable<ReceiptVoucherExportRow> items,
        string outputFilePath,
        string exportedByUserDisplayName,
        DateTime? utcNow = null)
    {
        if (items == null)
            throw new ArgumentNullException(nameof(items));

        if (string.IsNullOrWhiteSpace(outputFilePath))
            throw new ArgumentNullException(nameof(outputFilePath));

        EnsureDirectory(Path.GetDirectoryName(outputFilePath));
        // This call has to come before the document is built. It registers the fonts and sets
        // _pdfFontFamily, which the page's default text style reads.
        ConfigureQuestPdf();

        var rows = items
            .OrderByDescending(x => x.ReceivedAt)
            .ToList();

        var nowKsa = ToKsa(utcNow ?? DateTime.UtcNow);
        // The returned culture is CultureInfo.InvariantCulture, so the slashes stay literal and
        // the digits stay Western. This string therefore matches the one FormatDateTimeForExport
        // gives the Excel export.
        var culture = GetInvariantCulture();
        var nowText = nowKsa.ToString("yyyy/MM/dd HH:mm", culture);

        var branding = await GetBrandingAsync().ConfigureAwait(true);

        var doc = Document.Create(container =>
        {
            container.Page(page =>
            {
                // A4 landscape with a 22-point margin on each side. QuestPDF measures in points.
                page.Size(PageSizes.A4.Landscape());
                page.Margin(22);
                // Every text on the page inherits size 10 and right-to-left direction. Cells that
                // hold numbers, codes or dates switch back to left-to-right one by one.
                page.DefaultTextStyle(style =>
                {
                    var result = style.FontSize(10).DirectionFromRightToLeft();
                    // Without a family name, QuestPDF's own default font is used.
                    if (!string.IsNullOrWhiteSpace(_pdfFontFamily))
                    {
                        result = result.FontFamily(_pdfFontFamily);
                    }
                    return result;
                });

                // The header and footer are drawn on every page, while the content column flows
                // across pages.
                page.Header()
                    .Element(header => BuildPdfHeader(header, branding));

                page.Content()
                    .PaddingTop(12)
                    .Column(col =>
                    {
                        col.Spacing(10);

                        // The total comes from the same sorted list as the table, so the card
                        // total always equals the sum of the rows shown.
                        var totalAmount = rows.Sum(x => x.Amount);

                        col.Item().Element(meta => BuildPdfMeta(
                            meta,
                            rows.Count,
                            totalAmount,
                            nowText,
                            exportedByUserDisplayName));

                        // QuestPDF repeats the table's header row on each page that the table
                        // spans.
                        col.Item().Element(tableContainer =>
                            BuildPdfTable(tableContainer, rows, culture));
                    });

                // The footer gets the same timestamp text as the meta card.
                page.Footer()
                    .Element(footer => BuildPdfFooter(footer, nowText, exportedByUserDisplayName, branding.LogoBytes));
            });
        });

        // Rendering, and with it the layout lambdas above, runs on a thread-pool task together
        // with the file write.
        await Task.Run(() => doc.GeneratePdf(outputFilePath)).ConfigureAwait(true);
        return outputFilePath;
    }
    
    /// <summary>
    /// Widths are in Excel character units. The nine widths line up with the nine header labels, in
    /// the same order.
    /// </summary>
    private static void ConfigureColumnWidths(IXLWorksheet ws)
    {
        ws.Column(1).Width = 18;
        ws.Column(2).Width = 20;
        ws.Column(3).Width = 24;
        ws.Column(4).Width = 20;
        ws.Column(5).Width = 14;
        ws.Column(6).Width = 18;
        ws.Column(7).Width = 22;
        ws.Column(8).Width = 16;
        ws.Column(9).Width = 34;
    }

    /// <summary>
    /// Lays out the banner and the meta band. The whole block of rows 1 to 3 across nine columns is
    /// merged and coloured first. Then the title range covers rows 1 and 2 and the subtitle range
    /// covers row 3, both over columns 2 to 9, which leaves column 1 for the logo anchored at A1.
    /// </summary>
    private static void BuildExcelHeader(IXLWorksheet ws, ExportBranding branding, string exportedByUserDisplayName, string exportedAt)
    {
        // Rows 4 and 5 together hold each two-row meta cell. Row 6 is a 10-point spacer.
        ws.Row(1).Height = 28;
        ws.Row(2).Height = 28;
        ws.Row(3).Height = 24;
        ws.Row(4).Height = 22;
        ws.Row(5).Height = 22;
        ws.Row(6).Height = 10;

        var headerRange = ws.Range(1, 1, 3, 9);
        headerRange.Merge();
        headerRange.Style.Fill.BackgroundColor = XLColor.FromHtml(BrandNavy);
        headerRange.Style.Font.FontColor = XLColor.White;
        headerRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        headerRange.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        headerRange.Style.Border.BottomBorder = XLBorderStyleValues.Thick;
        headerRange.Style.Border.BottomBorderColor = XLColor.FromHtml(BrandGold);

        // Without logo bytes, no picture is added and column 1 of the banner stays empty.
        if (branding.LogoBytes != null && branding.LogoBytes.Length > 0)
        {
            using var ms = new MemoryStream(branding.LogoBytes);
            var picture = ws.AddPicture(ms).MoveTo(ws.Cell(1, 1));
            // ClosedXML sizes pictures in pixels. The 74-pixel height is set apart from the banner
            // rows, whose heights add up to 28 + 28 + 24 = 80 points.
            picture.Width = 110;
            picture.Height = 74;
        }

        var titleRange = ws.Range(1, 2, 2, 9);
        titleRange.Merge();

        // A merged range shows the value and style of its top-left cell, so the text and
        // formatting go on cells (1,2) and (3,2).
        ws.Cell(1, 2).Value = branding.OfficeName;
        ws.Cell(1, 2).Style.Font.Bold = true;
        ws.Cell(1, 2).Style.Font.FontSize = 18;
        ws.Cell(1, 2).Style.Font.FontColor = XLColor.FromHtml(SoftGold);
        ws.Cell(1, 2).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

        var subTitleRange = ws.Range(3, 2, 3, 9);
        subTitleRange.Merge();

        ws.Cell(3, 2).Value = "تقرير سندات القبض";
        ws.Cell(3, 2).Style.Font.Bold = true;
        ws.Cell(3, 2).Style.Font.FontSize = 15;
        ws.Cell(3, 2).Style.Font.FontColor = XLColor.White;
        ws.Cell(3, 2).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

        // Four two-column cells start at columns 1, 3, 5 and 7 and cover columns 1 to 8. Column 9
        // of rows 4 and 5 is left blank.
        BuildMetaCell(ws, 4, 1, 2, "تاريخ التصدير", exportedAt);
        BuildMetaCell(ws, 4, 3, 2, "المُصدر", exportedByUserDisplayName);
        BuildMetaCell(ws, 4, 5, 2, "التقرير", "سندات القبض");
        BuildMetaCell(ws, 4, 7, 2, "النمط", "Excel");
    }

    /// <summary>
    /// Merges a block two rows tall and width columns wide from (row, col) and writes "label:
    /// value" into its top-left cell. Example: row 4, col 7, width 2 covers rows 4 and 5, columns 7
    /// and 8.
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
    /// Draws a three-part banner: a column with the office name and subtitle, a centred title, and
    /// a fixed 90-point logo slot 56 points high. The two relative items split the width left after
    /// the logo in a 1.4 to 1.1 ratio. The logo slot is reserved even when there are no logo bytes,
    /// so the other parts keep their widths.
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
                    col.Item().Text(branding.OfficeName).FontSize(15).FontColor("#ffffff").SemiBold();
                    col.Item().PaddingTop(4).Text("تقرير مالي سندات القبض").FontSize(10).FontColor("#D7DDE7");
                });

                row.RelativeItem(1.1f).AlignCenter().Column(col =>
                {
                    col.Item().Text("سندات القبض").FontSize(18).FontColor(SoftGold).SemiBold();
                });

                row.ConstantItem(90).Height(56).AlignLeft().Element(logoContainer =>
                {
                    if (branding.LogoBytes != null && branding.LogoBytes.Length > 0)
                    {
                        logoContainer.Image(branding.LogoBytes).FitArea();
                    }
                });
            });
    }

    /// <summary>
    /// Draws four equal-width cards with 10 points between them. Count, total and date are set left
    /// to right, so digits, commas and slashes keep their order inside the right-to-left page. The
    /// exporter name keeps the page's direction.
    /// </summary>
    private static void BuildPdfMeta(IContainer container, int rowCount, decimal totalAmount, string exportedAt, string exportedByUserDisplayName)
    {
        container.Row(row =>
        {
            row.Spacing(10);

            row.RelativeItem().Element(card => BuildPdfInfoCard(card, "عدد السجلات", FormatCountForExport(rowCount), true));
            row.RelativeItem().Element(card => BuildPdfInfoCard(card, "إجمالي المبالغ", FormatAmountForExport(totalAmount), true));
            row.RelativeItem().Element(card => BuildPdfInfoCard(card, "تاريخ التصدير", exportedAt, true));
            row.RelativeItem().Element(card => BuildPdfInfoCard(card, "المُصدر", exportedByUserDisplayName, false));
        });
    }

    /// <summary>
    /// The label uses the inherited right-to-left style. Only the value container may switch
    /// direction, and the switch applies to that value alone.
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
                    var container = valueContainer;
                    if (valueIsLtr)
                    {
                        container = container.DefaultTextStyle(x => x.DirectionFromLeftToRight());
                    }
                    container.Text(value).FontSize(11).FontColor(BrandNavy).SemiBold();
                });
            });
    }

    /// <summary>
    /// The nine relative columns add up to 10.85 shares. Notes get 1.60 / 10.85, about 14.7% of the
    /// width, and the amount gets 0.90 / 10.85, about 8.3%. QuestPDF places cells in the order they
    /// are added, filling the columns in turn, so every record must add exactly nine cells in
    /// header order.
    /// </summary>
    private static void BuildPdfTable(IContainer container, IReadOnlyList<ReceiptVoucherExportRow> rows, CultureInfo culture)
    {
        container
            .Border(1)
            .BorderColor(BorderColor)
            .Table(table =>
            {
                table.ColumnsDefinition(cols =>
                {
                    cols.RelativeColumn(1.10f);
                    cols.RelativeColumn(1.25f);
                    cols.RelativeColumn(1.50f);
                    cols.RelativeColumn(1.20f);
                    cols.RelativeColumn(0.90f);
                    cols.RelativeColumn(1.10f);
                    cols.RelativeColumn(1.20f);
                    cols.RelativeColumn(1.00f);
                    cols.RelativeColumn(1.60f);
                });

                table.Header(header =>
                {
                    AddPdfHeaderCell(header.Cell(), "رقم السند");
                    AddPdfHeaderCell(header.Cell(), "رقم الفاتورة");
                    AddPdfHeaderCell(header.Cell(), "العميل");
                    AddPdfHeaderCell(header.Cell(), "العقد");
                    AddPdfHeaderCell(header.Cell(), "المبلغ");
                    AddPdfHeaderCell(header.Cell(), "طريقة السداد");
                    AddPdfHeaderCell(header.Cell(), "حساب التحصيل");
                    AddPdfHeaderCell(header.Cell(), "تاريخ الاستلام");
                    AddPdfHeaderCell(header.Cell(), "ملاحظات");
                });

                // An empty list gives one message cell spanning all nine columns instead of data
                // rows. The header row is still drawn.
                if (rows.Count == 0)
                {
                    table.Cell().ColumnSpan(9).Element(c =>
                            c.Background(LightFill)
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
                    var item = rows[i];
                    // Stripes follow the item index, so the first PDF row is white, while the
                    // first Excel data row gets LightFill.
                    var bg = i % 2 == 0 ? "#ffffff" : LightFill;

                    // In each call, alignRight is true for free text (customer, account, notes);
                    // the rest are centred. valueIsLtr is true for references, amounts and dates.
                    AddPdfBodyCell(table, item.ReceiptNumber, bg, false, true);
                    AddPdfBodyCell(table, item.InvoiceNumber, bg, false, true);
                    AddPdfBodyCell(table, item.CustomerName, bg, true, false);
                    AddPdfBodyCell(table, item.ContractNumber, bg, false, true);
                    // Amounts and dates are passed here as text already formatted with the
                    // invariant culture; 1234.5 becomes 1,234.50.
                    AddPdfBodyCell(table, FormatAmountForExport(item.Amount), bg, false, true);
                    AddPdfBodyCell(table, item.PaymentMethod, bg, false, false);
                    AddPdfBodyCell(table, item.PaymentAccount, bg, true, false);
                    AddPdfBodyCell(table, FormatDateForExport(item.ReceivedAt), bg, false, true);
                    // Blank or whitespace notes show a dash, so the row's last cell is never
                    // empty.
                    AddPdfBodyCell(table, string.IsNullOrWhiteSpace(item.Notes) ? "-" : item.Notes, bg, true, false);
                }
            });
    }

    /// <summary>
    /// Styling goes through DefaultTextStyle on the container, so the Text call that follows
    /// inherits size, colour and weight.
    /// </summary>
    private static void AddPdfHeaderCell(IContainer headerCell, string text)
    {
        headerCell
            .Element(c => c
                .Background(BrandNavy)
                .Border(1)
                .BorderColor(BrandGold)
                .PaddingVertical(7)
                .PaddingHorizontal(6)
                .AlignCenter()
                .DefaultTextStyle(x => x.FontSize(10).FontColor("#ffffff").SemiBold()))
            .Text(text);
    }

    /// <summary>
    /// Builds one container chain per cell. alignRight picks right alignment over centring, and
    /// valueIsLtr overrides the page's right-to-left default for this cell only. The order of the
    /// caller's calls decides which column each cell lands in.
    /// </summary>
    private static void AddPdfBodyCell(TableDescriptor table, string text, string background, bool alignRight, bool valueIsLtr)
    {
        table.Cell()
            .Element(c =>
            {
                var result = c
                    .Background(background)
                    .BorderBottom(1)
                    .BorderColor(BorderColor)
                    .PaddingVertical(6)
                    .PaddingHorizontal(6)
                    .AlignMiddle();

                result = alignRight ? result.AlignRight() : result.AlignCenter();

                if (valueIsLtr)
                {
                    result = result.DefaultTextStyle(x => x.DirectionFromLeftToRight());
                }

                return result;
            })
            .Text(text);
    }

    /// <summary>
    /// The footer splits its width 1:2:2 between a logo strip 16 points high, the left-to-right
    /// timestamp and the exporter line. The logo slot keeps its share even when logoBytes is null
    /// or empty.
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
                    if (logoBytes != null && logoBytes.Length > 0)
                    {
                        logo.Image(logoBytes).FitArea();
                    }
                });

                row.RelativeItem(2).AlignCenter().DefaultTextStyle(x => x.DirectionFromLeftToRight()).Text(exportedAt).FontSize(9).FontColor(MutedText);
                row.RelativeItem(2).AlignRight().Text($"تم التصدير بواسطة: {exportedByUserDisplayName}").FontSize(9).FontColor(MutedText);
            });
    }

    /// <summary>
    /// Starts from the ExportBranding defaults. It overwrites the name and the logo only with
    /// non-blank values from the newest active settings record, where newest means UpdatedAt, or
    /// CreatedAt when UpdatedAt is null. Any failure while creating the context or querying ends in
    /// the empty catch and keeps the defaults. The provider and file lookups sit outside the try,
    /// so their exceptions reach the caller.
    /// </summary>
    private static async Task<ExportBranding> GetBrandingAsync()
    {
        var result = new ExportBranding();

        try
        {
            // A fresh context is created for each export and disposed asynchronously when the try
            // block ends.
            await using var db = AppDbContextFactory.CreateDbContext();

            // The record is read without change tracking. Only its name and logo are copied out.
            var settings = await db.Set<IxreNor.Entities.IdentitySettings>()
                .AsNoTracking()
                .Where(x => x.IsActive)
                .OrderByDescending(x => x.UpdatedAt ?? x.CreatedAt)
                .FirstOrDefaultAsync()
                .ConfigureAwait(true);

            if (settings != null)
            {
                if (!string.IsNullOrWhiteSpace(settings.ArabicName))
                {
                    result.OfficeName = settings.ArabicName!;
                }

                if (settings.LogoBytes != null && settings.LogoBytes.Length > 0)
                {
                    result.LogoBytes = settings.LogoBytes;
                }
            }
        }
        catch
        {
            // نعتمد على الشعار الافتراضي/الاسم الافتراضي في حال فشل القراءة.
        }

        // A missing logo first falls back to IdentityBrandProvider and then to the bundled file.
        // The name has no fallback beyond the default.
        if (result.LogoBytes == null || result.LogoBytes.Length == 0)
        {
            result.LogoBytes = await IdentityBrandProvider.GetOfficeLogoPngBytesAsync().ConfigureAwait(true);
        }

        if (result.LogoBytes == null || result.LogoBytes.Length == 0)
        {
            var fileLogo = TryGetBundledLogoBytes();
            if (fileLogo != null)
            {
                result.LogoBytes = fileLogo;
            }
        }

        return result;
    }

    /// <summary>
    /// Looks for Assets/Brand/logo.png under the app base directory first, then under the current
    /// working directory, and reads the first file that exists in full. Returns null when neither
    /// exists.
    /// </summary>
    private static byte[]? TryGetBundledLogoBytes()
    {
        var candidates = new[]
        {
            AppContext.BaseDirectory,
            Directory.GetCurrentDirectory()
        };

        foreach (var root in candidates)
        {
            var path = Path.Combine(root, "Assets", "Brand", "logo.png");
            if (File.Exists(path))
            {
                return File.ReadAllBytes(path);
            }
        }

        return null;
    }

    /// <summary>
    /// The licence and glyph-check settings are set again on every call, but font registration runs
    /// only on the first call. Every candidate file that exists is registered, yet the family name
    /// comes from the first one found. When no file is found, the name falls back to Arial without
    /// any file being registered.
    /// </summary>
    private static void ConfigureQuestPdf()
    {
        QuestPDF.Settings.License = LicenseType.Community;
        // With the glyph check off, QuestPDF does not throw when the chosen font lacks a
        // character; it renders the text without that check.
        QuestPDF.Settings.CheckIfAllTextGlyphsAreAvailable = false;

        if (_questPdfConfigured)
            return;

        foreach (var fontFile in GetFontCandidates("Cairo-Regular.ttf", "Cairo-Bold.ttf", "NotoSansArabic-Regular.ttf", "NotoSansArabic-Bold.ttf"))
        {
            if (!File.Exists(fontFile))
                continue;

            using var stream = File.OpenRead(fontFile);
            FontManager.RegisterFont(stream);

            if (_pdfFontFamily == null)
            {
                // Bundled names are matched on the full path, system fonts on the bare file name.
                // Example: if the base directory holds only the Noto files and the current
                // directory holds Cairo, the family becomes Noto Sans Arabic, because
                // base-directory paths come first.
                if (fontFile.Contains("Cairo", StringComparison.OrdinalIgnoreCase))
                {
                    _pdfFontFamily = "Cairo";
                }
                else if (fontFile.Contains("NotoSansArabic", StringComparison.OrdinalIgnoreCase))
                {
                    _pdfFontFamily = "Noto Sans Arabic";
                }
                else if (Path.GetFileName(fontFile).Equals("arial.ttf", StringComparison.OrdinalIgnoreCase))
                {
                    _pdfFontFamily = "Arial";
                }
                else if (Path.GetFileName(fontFile).Equals("tahoma.ttf", StringComparison.OrdinalIgnoreCase))
                {
                    _pdfFontFamily = "Tahoma";
                }
                else if (Path.GetFileName(fontFile).Equals("segoeui.ttf", StringComparison.OrdinalIgnoreCase))
                {
                    _pdfFontFamily = "Segoe UI";
                }
                else if (Path.GetFileName(fontFile).Equals("arabtype.ttf", StringComparison.OrdinalIgnoreCase))
                {
                    _pdfFontFamily = "Arabic Typesetting";
                }
            }
        }

        if (_pdfFontFamily == null)
        {
            _pdfFontFamily = "Arial";
        }

        // The flag is set only after the loop, so an exception while reading a font leaves it
        // false and the next PDF export tries again.
        _questPdfConfigured = true;
    }

    /// <summary>
    /// Yields a lazy sequence of full paths: the four bundled names under the base directory, the
    /// same four under the current directory, then four fixed file names in the system fonts folder
    /// when that folder is known. Paths are yielded whether or not the file exists; the caller
    /// checks.
    /// </summary>
    private static IEnumerable<string> GetFontCandidates(params string[] fileNames)
    {
        var candidates = new[]
        {
            AppContext.BaseDirectory,
            Directory.GetCurrentDirectory()
        };

        foreach (var root in candidates)
        {
            foreach (var fileName in fileNames)
            {
                yield return Path.Combine(root, "Assets", "Fonts", fileName);
            }
        }

        var fontsDir = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
        if (!string.IsNullOrWhiteSpace(fontsDir))
        {
            foreach (var sysFont in new[] { "arial.ttf", "tahoma.ttf", "segoeui.ttf", "arabtype.ttf" })
            {
                yield return Path.Combine(fontsDir, sysFont);
            }
        }
    }

    /// <summary>
    /// Creates the folder and any missing parents, leaves an existing folder as it is, and does
    /// nothing for a null or blank value.
    /// </summary>
    private static void EnsureDirectory(string? directory)
    {
        if (!string.IsNullOrWhiteSpace(directory))
            Directory.CreateDirectory(directory);
    }

    /// <summary>
    /// Applies a fixed UTC+3 offset. A Local or Unspecified value is relabelled as UTC without
    /// conversion before the shift. Example: 21:30 UTC becomes 00:30 the next day. The result keeps
    /// Kind Utc; the callers only format it, so the kind does not change the text.
    /// </summary>
    private static DateTime ToKsa(DateTime utcDateTime)
    {
        var sourceUtc = utcDateTime.Kind == DateTimeKind.Utc
            ? utcDateTime
            : DateTime.SpecifyKind(utcDateTime, DateTimeKind.Utc);

        return sourceUtc.AddHours(3);
    }

    /// <summary>
    /// Returns the invariant culture, which keeps the Gregorian calendar, Western digits and "/" as
    /// the date separator.
    /// </summary>
    private static CultureInfo GetInvariantCulture()
    {
        return CultureInfo.InvariantCulture;
    }

    /// <summary>
    /// The invariant culture fixes comma grouping and a dot for decimals: 1234.5 gives 1,234.50,
    /// and negatives get a leading minus.
    /// </summary>
    private static string FormatAmountForExport(decimal amount)
    {
        return amount.ToString("#,##0.00", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// N0 with the invariant culture turns 1234 into 1,234 and leaves 0 as 0.
    /// </summary>
    private static string FormatCountForExport(int count)
    {
        return count.ToString("N0", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Keeps the date only and drops any time part from the text.
    /// </summary>
    private static string FormatDateForExport(DateTime value)
    {
        return value.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Gives minute precision in 24-hour form, so 00:30 and 12:30 stay distinct.
    /// </summary>
    private static string FormatDateTimeForExport(DateTime value)
    {
        return value.ToString("yyyy/MM/dd HH:mm", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Holds the resolved branding. OfficeName starts from a fixed Arabic default, and LogoBytes
    /// stays null until a source supplies bytes.
    /// </summary>
    private sealed class ExportBranding
    {
        public string OfficeName { get; set; } = "مكتب المحاماة";

        public byte[]? LogoBytes { get; set; }
    }
}
