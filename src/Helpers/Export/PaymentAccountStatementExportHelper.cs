/*
 * Turns a PaymentAccountStatement into either a styled ClosedXML workbook or a QuestPDF A4
 * landscape report, writes it to the given path and returns that same path. Both public exports
 * run the same sequence: check arguments, create the target folder, sort the statement lines,
 * shift the clock reading to Saudi time, load branding, lay out header, summary and movement
 * table, then save on a worker thread. Branding comes from the newest active identity settings,
 * with fallbacks for the logo. The PDF path first runs a one-time QuestPDF setup, and the font
 * family it picks stays in static state for every later PDF page.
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
using IxreNor.Entities;
using IxreNor.Infrastructure;
using IxreNor.Helpers;
using static IxreNor.Services.PaymentAccountsService;

namespace IxreNor.Helpers.Export;

/// <summary>
/// Stateless apart from the two static PDF setup fields below, so both exports can be called in any
/// order; the PDF export always configures QuestPDF itself before building a document.
/// </summary>
public static class PaymentAccountStatementExportHelper
{
    /// <summary>
    /// Hex colours shared by the Excel and PDF layouts, so both outputs carry the same palette;
    /// they are passed to XLColor.FromHtml or directly to QuestPDF colour methods.
    /// </summary>
    private const string BrandNavy = "#060C22";
    private const string BrandGold = "#C7A212";
    private const string SoftGold = "#F6E7A8";
    private const string LightFill = "#F8FAFC";
    private const string BorderColor = "#D9E0EA";
    private const string MutedText = "#5B6474";

    /// <summary>
    /// Set once ConfigureQuestPdf has registered fonts, so later PDF exports skip the file scan;
    /// _pdfFontFamily holds the family name it chose and is read by the page default text style.
    /// </summary>
    private static bool _questPdfConfigured;
    private static string? _pdfFontFamily;

    /// <summary>
    /// utcNow lets a caller fix the export timestamp; when omitted the current UTC time is used.
    /// The path is returned unchanged once the workbook is saved.
    /// </summary>
    public static async Task<string> ExportExcelAsync(
        PaymentAccountStatement statement,
        string outputFilePath,
        string exportedByUserDisplayName,
        DateTime? utcNow = null)
    {
        if (statement == null) throw new ArgumentNullException(nameof(statement));
        if (string.IsNullOrWhiteSpace(outputFilePath)) throw new ArgumentNullException(nameof(outputFilePath));

        // A bare file name yields an empty directory, so nothing is created and the file is
        // written relative to the current directory.
        EnsureDirectory(Path.GetDirectoryName(outputFilePath));

        // Lines are sorted by date, then reference type, then reference number, so ties on the
        // same day still come out in a stable order; the PDF export uses the same keys. Each
        // line's Balance is written as stored and is not recomputed after this sort.
        var rows = statement.Lines
            .OrderBy(x => x.Date)
            .ThenBy(x => x.ReferenceType)
            .ThenBy(x => x.ReferenceNo)
            .ToList();

        var nowKsa = ToKsa(utcNow ?? DateTime.UtcNow);
        // ConfigureAwait(true) resumes on the calling context, so the rest of the method stays on
        // the caller's thread (the WPF UI thread when called from the UI).
        var branding = await GetBrandingAsync().ConfigureAwait(true);

        using var workbook = new XLWorkbook();
        var ws = workbook.Worksheets.Add("كشف حساب وسيلة الدفع");

        // Any exception from switching the sheet to right-to-left is swallowed so the export still
        // completes, just with the default sheet direction.
        try
        {
            ws.RightToLeft = true;
        }
        catch
        {
        }

        ws.Style.Font.FontName = "Cairo";
        ws.Style.Font.FontSize = 11;
        ws.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        ws.Style.Alignment.WrapText = true;
        ws.ShowGridLines = false;

        // Widths must be set before the header, because the logo and merged title cells in rows
        // 1–3 are laid out over these columns.
        ConfigureColumnWidths(ws);
        // Rows 1–8 are taken by the header, meta and summary blocks, which is why the column
        // headings are hard-coded at row 9 and data starts at row 10.
        BuildExcelHeader(ws, branding, statement, exportedByUserDisplayName, FormatDateTimeForExport(nowKsa));
        BuildExcelSummary(ws, statement);

        var headers = new[]
        {
            "التاريخ",
            "نوع الحركة",
            "رقم المرجع",
            "البيان",
            "وارد",
            "منصرف",
            "الرصيد"
        };

        // Header titles map one-to-one onto columns 1–7 in the same order the data loop below
        // fills them.
        for (var i = 0; i < headers.Length; i++)
        {
            var cell = ws.Cell(9, i + 1);
            cell.Value = headers[i];
            cell.Style.Font.Bold = true;
            cell.Style.Font.FontColor = XLColor.White;
            cell.Style.Fill.BackgroundColor = XLColor.FromHtml(BrandNavy);
            cell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            cell.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
            cell.Style.Border.TopBorderColor = XLColor.FromHtml(BrandGold);
            cell.Style.Border.BottomBorderColor = XLColor.FromHtml(BrandGold);
            cell.Style.Border.LeftBorderColor = XLColor.FromHtml(BrandGold);
            cell.Style.Border.RightBorderColor = XLColor.FromHtml(BrandGold);
            cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
        }

        // Row 10 is the first data row; with the parity check below, even rows get white and odd
        // rows LightFill, so the first movement is white, matching the PDF table.
        var row = 10;
        foreach (var x in rows)
        {
            ws.Row(row).Height = 24;

            ws.Cell(row, 1).Value = x.Date;
            ws.Cell(row, 2).Value = x.ReferenceType;
            ws.Cell(row, 3).Value = x.ReferenceNo;
            ws.Cell(row, 4).Value = x.Description;
            ws.Cell(row, 5).Value = x.InAmount;
            ws.Cell(row, 6).Value = x.OutAmount;
            ws.Cell(row, 7).Value = x.Balance;

            ws.Cell(row, 1).Style.DateFormat.Format = "yyyy/MM/dd";
            ws.Cell(row, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
            ws.Cell(row, 2).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
            ws.Cell(row, 3).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;

            // Cells keep their numeric values and only the display format changes; with this
            // single-section format negatives show a minus sign, unlike the parenthesised text
            // produced by FormatAmountForExport.
            ws.Cell(row, 5).Style.NumberFormat.Format = "#,##0.00";
            ws.Cell(row, 6).Style.NumberFormat.Format = "#,##0.00";
            ws.Cell(row, 7).Style.NumberFormat.Format = "#,##0.00";
            ws.Cell(row, 5).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
            ws.Cell(row, 6).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
            ws.Cell(row, 7).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;

            var rng = ws.Range(row, 1, row, 7);
            rng.Style.Fill.BackgroundColor = row % 2 == 0 ? XLColor.FromHtml("#FFFFFF") : XLColor.FromHtml(LightFill);
            rng.Style.Border.BottomBorder = XLBorderStyleValues.Thin;
            rng.Style.Border.BottomBorderColor = XLColor.FromHtml(BorderColor);
            rng.Style.Border.LeftBorder = XLBorderStyleValues.Thin;
            rng.Style.Border.LeftBorderColor = XLColor.FromHtml(BorderColor);
            rng.Style.Border.RightBorder = XLBorderStyleValues.Thin;
            rng.Style.Border.RightBorderColor = XLColor.FromHtml(BorderColor);

            row++;
        }

        // After the loop, row is one past the last data row; with no lines it is still 10, so the
        // totals land directly under the headings. Example: 3 lines fill rows 10–12 and totals go
        // on row 13.
        var totalsRow = Math.Max(10, row);
        ws.Row(totalsRow).Height = 24;
        ws.Range(totalsRow, 1, totalsRow, 4).Merge();
        // Columns 1–4 are merged, so this text sits in the first cell and spans the reference
        // columns, while columns 5–7 line up the totals under In, Out and Balance.
        ws.Cell(totalsRow, 1).Value = $"رصيد بداية الفترة: {FormatAmountForExport(statement.OpeningBalance)} | عدد الحركات: {rows.Count}";
        ws.Cell(totalsRow, 1).Style.Font.Bold = true;
        ws.Cell(totalsRow, 1).Style.Fill.BackgroundColor = XLColor.FromHtml("#FFF8DD");
        ws.Cell(totalsRow, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;

        ws.Cell(totalsRow, 5).Value = statement.TotalIn;
        ws.Cell(totalsRow, 6).Value = statement.TotalOut;
        ws.Cell(totalsRow, 7).Value = statement.ClosingBalance;

        for (var col = 5; col <= 7; col++)
        {
            ws.Cell(totalsRow, col).Style.NumberFormat.Format = "#,##0.00";
            ws.Cell(totalsRow, col).Style.Font.Bold = true;
            ws.Cell(totalsRow, col).Style.Fill.BackgroundColor = XLColor.FromHtml("#FFF8DD");
            ws.Cell(totalsRow, col).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
        }

        // Gold outline drawn around headings, data and totals together, on top of the per-row grey
        // borders.
        var fullTable = ws.Range(9, 1, totalsRow, 7);
        fullTable.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        fullTable.Style.Border.OutsideBorderColor = XLColor.FromHtml(BrandGold);

        // The filter covers headings plus data rows only, leaving the totals row out of sorting
        // and filtering. With no data, Math.Max keeps the range to the heading row alone.
        ws.Range(9, 1, Math.Max(9, row - 1), 7).SetAutoFilter();
        // Freezing through row 9 keeps branding, summary and column headings visible while
        // scrolling.
        ws.SheetView.FreezeRows(9);

        ws.PageSetup.PageOrientation = XLPageOrientation.Landscape;
        // Fit to one page wide with PagesTall 0 lets the printed height grow over as many pages as
        // needed.
        ws.PageSetup.PagesWide = 1;
        ws.PageSetup.PagesTall = 0;
        ws.PageSetup.CenterHorizontally = true;
        ws.PageSetup.Margins.Top = 0.4;
        ws.PageSetup.Margins.Bottom = 0.4;
        ws.PageSetup.Margins.Left = 0.3;
        ws.PageSetup.Margins.Right = 0.3;
        ws.PageSetup.Footer.Right.AddText($"تم التصدير بواسطة: {exportedByUserDisplayName}");
        ws.PageSetup.Footer.Center.AddText(FormatDateTimeForExport(nowKsa));

        // The save is pushed onto the thread pool so disk writing does not block the caller; the
        // workbook is disposed only after this await completes.
        await Task.Run(() => workbook.SaveAs(outputFilePath)).ConfigureAwait(true);
        return outputFilePath;
    }

    /// <summary>
    /// Same inputs and return value as ExportExcelAsync, but produces an A4 landscape PDF.
    /// </summary>
    public static async Task<string> ExportPdfAsync(
        PaymentAccountStatement statement,
        string outputFilePath,
        string exportedByUserDisplayName,
        DateTime? utcNow = null)
    {
        if (statement == null) throw new ArgumentNullException(nameof(statement));
        if (string.IsNullOrWhiteSpace(outputFilePath)) throw new ArgumentNullException(nameof(outputFilePath));

        EnsureDirectory(Path.GetDirectoryName(outputFilePath));
        // Must run before Document.Create, because the page text style below reads _pdfFontFamily,
        // which is only filled in here.
        ConfigureQuestPdf();

        var rows = statement.Lines
            .OrderBy(x => x.Date)
            .ThenBy(x => x.ReferenceType)
            .ThenBy(x => x.ReferenceNo)
            .ToList();

        var nowKsa = ToKsa(utcNow ?? DateTime.UtcNow);
        // Formatted once so the meta card and the footer on every page show the same timestamp.
        var nowText = FormatDateTimeForExport(nowKsa);
        var branding = await GetBrandingAsync().ConfigureAwait(true);

        var doc = Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4.Landscape());
                page.Margin(22);
                page.DefaultTextStyle(x =>
                {
                    // Right-to-left is the page default; cells holding dates, numbers or Latin
                    // names override it per element. If no font family has been chosen, QuestPDF's
                    // own default font is used.
                    var s = x.FontSize(10).DirectionFromRightToLeft();
                    if (!string.IsNullOrWhiteSpace(_pdfFontFamily))
                        s = s.FontFamily(_pdfFontFamily);
                    return s;
                });

                // Header and footer are repeated by QuestPDF on every page; the content column
                // flows across pages.
                page.Header().Element(header => BuildPdfHeader(header, branding));

                page.Content()
                    .PaddingTop(12)
                    .Column(col =>
                    {
                        col.Spacing(10);
                        col.Item().Element(meta => BuildPdfMeta(meta, statement, rows.Count, nowText, exportedByUserDisplayName));
                        col.Item().Element(tableContainer => BuildPdfTable(tableContainer, rows));
                    });

                page.Footer().Element(footer => BuildPdfFooter(footer, nowText, exportedByUserDisplayName, branding.LogoBytes));
            });
        });

        // GeneratePdf performs layout and writing, so it runs on the thread pool like the Excel
        // save.
        await Task.Run(() => doc.GeneratePdf(outputFilePath)).ConfigureAwait(true);
        return outputFilePath;
    }

    /// <summary>
    /// Widths are in Excel character units; column 4 (description) is the widest because it holds
    /// free text.
    /// </summary>
    private static void ConfigureColumnWidths(IXLWorksheet ws)
    {
        ws.Column(1).Width = 16;
        ws.Column(2).Width = 18;
        ws.Column(3).Width = 18;
        ws.Column(4).Width = 38;
        ws.Column(5).Width = 14;
        ws.Column(6).Width = 14;
        ws.Column(7).Width = 14;
    }

    /// <summary>
    /// Builds rows 1–5: a navy title block over rows 1–3 with the logo in column 1, the office name
    /// and report title in columns 2–7, then four meta boxes covering rows 4–5.
    /// </summary>
    private static void BuildExcelHeader(
        IXLWorksheet ws,
        ExportBranding branding,
        PaymentAccountStatement statement,
        string exportedByUserDisplayName,
        string exportedAt)
    {
        // Row 8 is kept short as a spacer between the summary boxes and the table headings on row
        // 9.
        ws.Row(1).Height = 28;
        ws.Row(2).Height = 28;
        ws.Row(3).Height = 24;
        ws.Row(4).Height = 22;
        ws.Row(5).Height = 22;
        ws.Row(6).Height = 22;
        ws.Row(7).Height = 22;
        ws.Row(8).Height = 10;

        var titleRange = ws.Range(1, 1, 3, 7);
        titleRange.Merge();
        titleRange.Style.Fill.BackgroundColor = XLColor.FromHtml(BrandNavy);
        titleRange.Style.Font.FontColor = XLColor.White;
        titleRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
        titleRange.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        titleRange.Style.Border.BottomBorder = XLBorderStyleValues.Medium;
        titleRange.Style.Border.BottomBorderColor = XLColor.FromHtml(BrandGold);

        // The picture is only positioned at A1 and sized in pixels; it floats over the merged
        // cells and does not resize them.
        if (branding.LogoBytes is { Length: > 0 })
        {
            // Disposing the stream at the end of this block is fine because AddPicture is called
            // inside it.
            using var ms = new MemoryStream(branding.LogoBytes);
            var pic = ws.AddPicture(ms).MoveTo(ws.Cell(1, 1));
            pic.Width = 110;
            pic.Height = 74;
        }

        // Office name spans rows 1–2 and the report title row 3, both in columns 2–7, which leaves
        // column 1 for the logo.
        ws.Range(1, 2, 2, 7).Merge();
        ws.Cell(1, 2).Value = branding.OfficeName;
        ws.Cell(1, 2).Style.Font.Bold = true;
        ws.Cell(1, 2).Style.Font.FontSize = 18;
        ws.Cell(1, 2).Style.Font.FontColor = XLColor.FromHtml(SoftGold);
        ws.Cell(1, 2).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;

        ws.Range(3, 2, 3, 7).Merge();
        ws.Cell(3, 2).Value = "كشف حساب وسيلة الدفع";
        ws.Cell(3, 2).Style.Font.Bold = true;
        ws.Cell(3, 2).Style.Font.FontSize = 15;
        ws.Cell(3, 2).Style.Font.FontColor = XLColor.White;
        ws.Cell(3, 2).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;

        // Boxes start at columns 1, 3, 5 and 7 with widths 2, 2, 2 and 1, so they tile all seven
        // columns without overlap.
        BuildMetaCell(ws, 4, 1, 2, "الحساب", statement.Account.Name);
        BuildMetaCell(ws, 4, 3, 2, "الفترة", $"{FormatDateForExport(statement.From)} - {FormatDateForExport(statement.To)}");
        BuildMetaCell(ws, 4, 5, 2, "المُصدر", exportedByUserDisplayName);
        BuildMetaCell(ws, 4, 7, 1, "التصدير", exportedAt);
    }

    /// <summary>
    /// Fills rows 6–7 with four gold boxes; BuildSummaryCell derives the same 2,2,2,1 widths from
    /// the starting column.
    /// </summary>
    private static void BuildExcelSummary(IXLWorksheet ws, PaymentAccountStatement statement)
    {
        BuildSummaryCell(ws, 6, 1, "رصيد بداية الفترة", statement.OpeningBalance);
        BuildSummaryCell(ws, 6, 3, "الوارد", statement.TotalIn);
        BuildSummaryCell(ws, 6, 5, "المنصرف", statement.TotalOut);
        BuildSummaryCell(ws, 6, 7, "الرصيد الختامي", statement.ClosingBalance);
    }

    /// <summary>
    /// Merges a block two rows tall and width columns wide; for example row 4, col 3, width 2
    /// merges C4:D5. The combined "label: value" text goes into the top-left cell, which holds the
    /// merged range's content.
    /// </summary>
    private static void BuildMetaCell(IXLWorksheet ws, int row, int col, int width, string label, string value)
    {
        var range = ws.Range(row, col, row + 1, col + width - 1);
        range.Merge();
        range.Style.Fill.BackgroundColor = XLColor.FromHtml(LightFill);
        range.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        range.Style.Border.OutsideBorderColor = XLColor.FromHtml(BorderColor);
        range.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
        range.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

        var c = ws.Cell(row, col);
        c.Value = $"{label}: {value}";
        c.Style.Font.Bold = true;
        c.Style.Font.FontColor = XLColor.FromHtml(BrandNavy);
    }

    private static void BuildSummaryCell(IXLWorksheet ws, int row, int col, string label, decimal value)
    {
        // Only the box starting at column 7 is one column wide, since column 7 is the sheet's last
        // used column.
        var width = col == 7 ? 1 : 2;
        var range = ws.Range(row, col, row + 1, col + width - 1);
        range.Merge();
        range.Style.Fill.BackgroundColor = XLColor.FromHtml("#FFF8DD");
        range.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        range.Style.Border.OutsideBorderColor = XLColor.FromHtml(BrandGold);
        range.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
        range.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

        var c = ws.Cell(row, col);
        c.Value = $"{label}: {FormatAmountForExport(value)}";
        c.Style.Font.Bold = true;
        c.Style.Font.FontColor = XLColor.FromHtml(BrandNavy);
    }

    /// <summary>
    /// Three parts in one row: office name and subtitle (weight 1.4), the centred title (weight
    /// 1.1), and a fixed 90-point logo slot. The slot keeps its size when no logo exists, so the
    /// other two parts do not shift.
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
                    col.Item().Text(branding.OfficeName)
                        .SemiBold()
                        .FontSize(15)
                        .FontColor("#ffffff");

                    col.Item().PaddingTop(4).Text("تقرير مالي كشف حساب وسيلة الدفع")
                        .FontSize(10)
                        .FontColor("#D7DDE7");
                });

                row.RelativeItem(1.1f).AlignCenter().Column(col =>
                {
                    col.Item().Text("كشف حساب وسيلة الدفع")
                        .SemiBold()
                        .FontSize(18)
                        .FontColor(SoftGold);
                });

                row.ConstantItem(90).Height(56).AlignLeft().Element(logoContainer =>
                {
                    if (branding.LogoBytes is { Length: > 0 })
                    {
                        logoContainer.Image(branding.LogoBytes).FitArea();
                    }
                });
            });
    }

    /// <summary>
    /// Lays out two rows of four equal cards, identity and period first and money totals second,
    /// then one full-width card for the exporting user.
    /// </summary>
    private static void BuildPdfMeta(
        IContainer container,
        PaymentAccountStatement statement,
        int rowCount,
        string exportedAt,
        string exportedByUserDisplayName)
    {
        container.Column(col =>
        {
            col.Spacing(8);

            col.Item().Row(row =>
            {
                row.Spacing(10);

                // The account name is shown right-to-left, while dates, counts and amounts are
                // forced left-to-right so digits and separators stay in reading order inside the
                // right-to-left page.
                row.RelativeItem().Element(card => BuildPdfInfoCard(card, "الحساب", statement.Account.Name, valueIsLtr: false));
                row.RelativeItem().Element(card => BuildPdfInfoCard(card, "الفترة", $"{FormatDateForExport(statement.From)} - {FormatDateForExport(statement.To)}", valueIsLtr: true));
                row.RelativeItem().Element(card => BuildPdfInfoCard(card, "عدد الحركات", FormatCountForExport(rowCount), valueIsLtr: true));
                row.RelativeItem().Element(card => BuildPdfInfoCard(card, "تاريخ التصدير", exportedAt, valueIsLtr: true));
            });

            col.Item().Row(row =>
            {
                row.Spacing(10);

                row.RelativeItem().Element(card => BuildPdfInfoCard(card, "رصيد بداية الفترة", FormatAmountForExport(statement.OpeningBalance), valueIsLtr: true));
                row.RelativeItem().Element(card => BuildPdfInfoCard(card, "الوارد", FormatAmountForExport(statement.TotalIn), valueIsLtr: true));
                row.RelativeItem().Element(card => BuildPdfInfoCard(card, "المنصرف", FormatAmountForExport(statement.TotalOut), valueIsLtr: true));
                row.RelativeItem().Element(card => BuildPdfInfoCard(card, "الرصيد الختامي", FormatAmountForExport(statement.ClosingBalance), valueIsLtr: true));
            });

            // Direction for the user's name is worked out from its own letters, since names may be
            // typed in Arabic or Latin script.
            col.Item().Element(card => BuildPdfInfoCard(card, "المصدر", exportedByUserDisplayName, ShouldRenderSourceLeftToRight(exportedByUserDisplayName)));
        });
    }

    /// <summary>
    /// The first letter that is clearly Latin or Arabic decides; digits, spaces and punctuation are
    /// skipped. Examples: "Ahmed" gives true, "أحمد" gives false, "123 Ali" skips the digits and
    /// hits 'A', giving true. A blank value or one with no letters from either set gives false and
    /// keeps right-to-left.
    /// </summary>
    private static bool ShouldRenderSourceLeftToRight(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var trimmed = value.Trim();
        foreach (var ch in trimmed)
        {
            if (IsLatinLetter(ch))
            {
                return true;
            }

            if (IsArabicLetter(ch))
            {
                return false;
            }
        }

        return false;
    }

    /// <summary>
    /// Only ASCII A–Z and a–z count here; accented Latin letters are treated as neither script.
    /// </summary>
    private static bool IsLatinLetter(char ch)
    {
        return (ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z');
    }

    /// <summary>
    /// Ranges are the Unicode Arabic, Arabic Supplement, Arabic Extended-A and the two Arabic
    /// Presentation Forms blocks.
    /// </summary>
    private static bool IsArabicLetter(char ch)
    {
        return (ch >= 0x0600 && ch <= 0x06FF)
               || (ch >= 0x0750 && ch <= 0x077F)
               || (ch >= 0x08A0 && ch <= 0x08FF)
               || (ch >= 0xFB50 && ch <= 0xFDFF)
               || (ch >= 0xFE70 && ch <= 0xFEFF);
    }

    /// <summary>
    /// Card with a small muted label above a bold value; the value's direction is set on its own
    /// container so it does not change the label's inherited right-to-left style.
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
                col.Item().Text(label)
                    .FontSize(9)
                    .FontColor(MutedText);

                col.Item().PaddingTop(3).Element(valueContainer =>
                {
                    valueContainer
                        .DefaultTextStyle(x => valueIsLtr
                            ? x.DirectionFromLeftToRight()
                            : x.DirectionFromRightToLeft())
                        .Text(DisplayPdfValue(value))
                        .SemiBold()
                        .FontSize(11)
                        .FontColor(BrandNavy);
                });
            });
    }

    /// <summary>
    /// Column weights add up to 7.9, so the description column gets 2.2/7.9, about 28% of the
    /// width, and each amount column about 11%. The table header is drawn again at the top of each
    /// page the table continues onto.
    /// </summary>
    private static void BuildPdfTable(IContainer container, IReadOnlyList<PaymentAccountStatementLine> rows)
    {
        container
            .Border(1)
            .BorderColor(BorderColor)
            .Table(table =>
        {
            table.ColumnsDefinition(cols =>
            {
                cols.RelativeColumn(0.9f);
                cols.RelativeColumn(1.0f);
                cols.RelativeColumn(1.1f);
                cols.RelativeColumn(2.2f);
                cols.RelativeColumn(0.9f);
                cols.RelativeColumn(0.9f);
                cols.RelativeColumn(0.9f);
            });

            table.Header(header =>
            {
                AddPdfHeaderCell(header.Cell(), "التاريخ");
                AddPdfHeaderCell(header.Cell(), "نوع الحركة");
                AddPdfHeaderCell(header.Cell(), "رقم المرجع");
                AddPdfHeaderCell(header.Cell(), "البيان");
                AddPdfHeaderCell(header.Cell(), "وارد");
                AddPdfHeaderCell(header.Cell(), "منصرف");
                AddPdfHeaderCell(header.Cell(), "الرصيد");
            });

            // With no lines, a single cell spanning all seven columns shows a no-data message and
            // the builder returns before the row loop.
            if (rows.Count == 0)
            {
                table.Cell()
                    .ColumnSpan(7)
                    .Element(c => c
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
                var line = rows[i];
                // Striping is based on the row index, so the first movement is white; it matches
                // the Excel sheet, where the first data row is also white.
                var background = i % 2 == 0 ? "#ffffff" : LightFill;

                AddPdfBodyCell(table, FormatDateForExport(line.Date), background, alignRight: false, valueIsLtr: true);
                // Reference type keeps the defaults: centred, inheriting right-to-left text.
                AddPdfBodyCell(table, line.ReferenceType, background);
                AddPdfBodyCell(table, line.ReferenceNo, background, alignRight: false, valueIsLtr: true);
                // A blank description is shown as "-" so the row keeps its height and no cell
                // looks missing; it is right-aligned and right-to-left as Arabic prose.
                AddPdfBodyCell(table, string.IsNullOrWhiteSpace(line.Description) ? "-" : line.Description, background, alignRight: true, valueIsLtr: false);
                AddPdfBodyCell(table, FormatAmountForExport(line.InAmount), background, alignRight: false, valueIsLtr: true);
                AddPdfBodyCell(table, FormatAmountForExport(line.OutAmount), background, alignRight: false, valueIsLtr: true);
                AddPdfBodyCell(table, FormatAmountForExport(line.Balance), background, alignRight: false, valueIsLtr: true);
            }
        });
    }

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
                .DefaultTextStyle(x => x.SemiBold().FontSize(10).FontColor("#ffffff")))
            .Text(text);
    }

    /// <summary>
    /// Every call adds the next cell in row order, so a body row only lines up if exactly seven
    /// calls are made per line. The first Element adds background, bottom border and padding; the
    /// second picks right or centre alignment and, if requested, forces left-to-right text.
    /// </summary>
    private static void AddPdfBodyCell(TableDescriptor table, string text, string background, bool alignRight = false, bool valueIsLtr = false)
    {
        table.Cell()
            .Element(c => c
                .Background(background)
                .BorderBottom(1)
                .BorderColor(BorderColor)
                .PaddingVertical(6)
                .PaddingHorizontal(6)
                .AlignMiddle())
            .Element(c =>
            {
                var aligned = alignRight ? c.AlignRight() : c.AlignCenter();

                if (valueIsLtr)
                {
                    aligned = aligned.DefaultTextStyle(x => x.DirectionFromLeftToRight());
                }

                return aligned;
            })
            .Text(text);
    }

    /// <summary>
    /// Footer row with a small logo on the left (one share), the timestamp in the middle (two
    /// shares) and the exporter label and name on the right (two shares).
    /// </summary>
    private static void BuildPdfFooter(IContainer container, string exportedAt, string exportedByUserDisplayName, byte[]? logoBytes)
    {
        container
            .PaddingTop(6)
            .BorderTop(1)
            .BorderColor(BorderColor)
            .Row(row =>
            {
                row.RelativeItem()
                    .Height(16)
                    .AlignLeft()
                    .Element(logo =>
                    {
                        if (logoBytes is { Length: > 0 })
                        {
                            logo.Image(logoBytes).FitArea();
                        }
                    });

                // The timestamp is forced left-to-right so "yyyy/MM/dd HH:mm" is not reordered by
                // the right-to-left page default.
                row.RelativeItem(2).AlignCenter()
                    .DefaultTextStyle(x => x.DirectionFromLeftToRight())
                    .Text(exportedAt)
                    .FontColor(MutedText)
                    .FontSize(9);

                row.RelativeItem(2).AlignRight().Column(col =>
                {
                    col.Spacing(1);
                    col.Item().AlignRight().Text("تم التصدير بواسطة").FontColor(MutedText).FontSize(8);
                    col.Item().AlignRight().Element(value => BuildPdfInlineValue(
                        value,
                        exportedByUserDisplayName,
                        ShouldRenderSourceLeftToRight(exportedByUserDisplayName),
                        MutedText,
                        8));
                });
            });
    }

    /// <summary>
    /// Same direction rule as BuildPdfInfoCard, but with a caller-chosen colour and size for inline
    /// use; blank values become "-".
    /// </summary>
    private static void BuildPdfInlineValue(IContainer container, string value, bool valueIsLtr, string color, float fontSize)
    {
        container
            .DefaultTextStyle(x => valueIsLtr
                ? x.DirectionFromLeftToRight()
                : x.DirectionFromRightToLeft())
            .Text(DisplayPdfValue(value))
            .FontColor(color)
            .FontSize(fontSize);
    }

    /// <summary>
    /// Starts from ExportBranding defaults, then replaces the office name and logo from the newest
    /// active identity settings. An empty or missing name or logo leaves the default in place.
    /// </summary>
    private static async Task<ExportBranding> GetBrandingAsync()
    {
        var result = new ExportBranding();

        try
        {
            await using var db = AppDbContextFactory.CreateDbContext();

            // Recency is UpdatedAt, or CreatedAt for rows never updated, so the most recently
            // touched active settings row wins.
            var settings = await db.Set<IdentitySettings>()
                .AsNoTracking()
                .Where(x => x.IsActive)
                .OrderByDescending(x => x.UpdatedAt ?? x.CreatedAt)
                .FirstOrDefaultAsync()
                .ConfigureAwait(true);

            if (settings != null)
            {
                if (!string.IsNullOrWhiteSpace(settings.ArabicName))
                {
                    result.OfficeName = settings.ArabicName;
                }

                if (settings.LogoBytes is { Length: > 0 })
                {
                    result.LogoBytes = settings.LogoBytes;
                }
            }
        }
        catch
        {
            // تجاهل أخطاء قاعدة البيانات لأن بيانات الهوية اختيارية في هذه العملية
        }

        // First logo fallback when the database gave none. This call is outside the try block
        // above.
        if (result.LogoBytes is not { Length: > 0 })
        {
            result.LogoBytes = await IdentityBrandProvider.GetOfficeLogoPngBytesAsync().ConfigureAwait(true);
        }

        // Last fallback is a logo file shipped next to the application; if that is also absent,
        // LogoBytes stays null and both exports leave the logo area empty.
        if (result.LogoBytes is not { Length: > 0 })
        {
            var bundled = TryGetBundledLogoBytes();
            if (bundled is not null)
            {
                result.LogoBytes = bundled;
            }
        }

        return result;
    }

    /// <summary>
    /// Checks the application base directory before the current working directory, and returns the
    /// bytes of the first logo.png found.
    /// </summary>
    private static byte[]? TryGetBundledLogoBytes()
    {
        var roots = new[]
        {
            AppContext.BaseDirectory,
            Directory.GetCurrentDirectory()
        };

        foreach (var root in roots)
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
    /// The licence and glyph-check settings are applied on every call, while the font scan runs
    /// only on the first call because of the early return. Turning off the glyph check stops
    /// QuestPDF from raising an error when a chosen font lacks a character.
    /// </summary>
    private static void ConfigureQuestPdf()
    {
        QuestPDF.Settings.License = LicenseType.Community;
        QuestPDF.Settings.CheckIfAllTextGlyphsAreAvailable = false;

        if (_questPdfConfigured)
        {
            return;
        }

        // Every candidate file that exists gets registered, but only the first one found sets the
        // family name. Bundled Cairo and Noto files come before Windows system fonts, so a shipped
        // Cairo-Regular.ttf makes the family "Cairo".
        foreach (var fontPath in GetFontCandidates(
            "Cairo-Regular.ttf",
            "Cairo-Bold.ttf",
            "NotoSansArabic-Regular.ttf",
            "NotoSansArabic-Bold.ttf"))
        {
            if (!File.Exists(fontPath))
                continue;

            // The stream is disposed at the end of each loop pass, after RegisterFont has read it.
            using var stream = File.OpenRead(fontPath);

            QuestPDF.Drawing.FontManager.RegisterFont(stream);
            if (_pdfFontFamily is null)
            {
                if (fontPath.Contains("Cairo", StringComparison.OrdinalIgnoreCase))
                {
                    _pdfFontFamily = "Cairo";
                }
                else if (fontPath.Contains("NotoSansArabic", StringComparison.OrdinalIgnoreCase))
                {
                    _pdfFontFamily = "Noto Sans Arabic";
                }
                else if (Path.GetFileName(fontPath).Equals("arial.ttf", StringComparison.OrdinalIgnoreCase))
                {
                    _pdfFontFamily = "Arial";
                }
                else if (Path.GetFileName(fontPath).Equals("tahoma.ttf", StringComparison.OrdinalIgnoreCase))
                {
                    _pdfFontFamily = "Tahoma";
                }
                else if (Path.GetFileName(fontPath).Equals("segoeui.ttf", StringComparison.OrdinalIgnoreCase))
                {
                    _pdfFontFamily = "Segoe UI";
                }
                else if (Path.GetFileName(fontPath).Equals("arabtype.ttf", StringComparison.OrdinalIgnoreCase))
                {
                    _pdfFontFamily = "Arabic Typesetting";
                }
            }
        }

        // When no candidate font exists, the family name is still set to "Arial" so page styles
        // always have a name to request.
        if (_pdfFontFamily is null)
        {
            _pdfFontFamily = "Arial";
        }

        // Set only after the scan finishes.
        _questPdfConfigured = true;

        // Lazy iterator: application-folder candidates are yielded first (base directory, then
        // current directory, each in the given file order), and the system fonts folder is only
        // looked up once those are used up.
        static IEnumerable<string> GetFontCandidates(params string[] fileNames)
        {
            var roots = new[]
            {
                AppContext.BaseDirectory,
                Directory.GetCurrentDirectory()
            };

            foreach (var root in roots)
            {
                foreach (var fileName in fileNames)
                {
                    yield return Path.Combine(root, "Assets", "Fonts", fileName);
                }
            }

            // System fonts (Windows): use these as a fallback so Arabic text renders correctly.
            var windowsFonts = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
            if (!string.IsNullOrWhiteSpace(windowsFonts))
            {
                // Common Arabic-friendly system fonts (present on many Windows installs)
                foreach (var fileName in new[] { "arial.ttf", "tahoma.ttf", "segoeui.ttf", "arabtype.ttf" })
                {
                    yield return Path.Combine(windowsFonts, fileName);
                }
            }
        }
    }

    /// <summary>
    /// Directory.CreateDirectory does nothing if the folder already exists, so repeat exports to
    /// the same folder are fine.
    /// </summary>
    private static void EnsureDirectory(string? directory)
    {
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }
    }

    /// <summary>
    /// Saudi time is a fixed UTC+3 with no daylight saving, so adding three hours is enough. A
    /// Local or Unspecified value is relabelled as UTC without conversion, so callers must pass a
    /// UTC reading. Example: 21:30 UTC becomes 00:30 the next day.
    /// </summary>
    private static DateTime ToKsa(DateTime utcDateTime)
    {
        var utc = utcDateTime.Kind == DateTimeKind.Utc
            ? utcDateTime
            : DateTime.SpecifyKind(utcDateTime, DateTimeKind.Utc);

        return utc.AddHours(3);
    }

    /// <summary>
    /// Invariant culture fixes comma grouping and dot decimals whatever the user's locale.
    /// Negatives use the second section, zero the third: 1234.5 gives "1,234.50", -1234.5 gives
    /// "(1,234.50)", and 0 gives "0.00".
    /// </summary>
    private static string FormatAmountForExport(decimal amount)
    {
        return amount.ToString("#,##0.00;(#,##0.00);0.00", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// "N0" with invariant culture groups thousands without decimals, for example 1234 gives
    /// "1,234".
    /// </summary>
    private static string FormatCountForExport(int count)
    {
        return count.ToString("N0", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Invariant culture keeps "/" as the separator and Gregorian dates even under a culture with
    /// another calendar or separator.
    /// </summary>
    private static string FormatDateForExport(DateTime value)
    {
        return value.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);
    }

    private static string FormatDateTimeForExport(DateTime value)
    {
        return value.ToString("yyyy/MM/dd HH:mm", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Shared by cards and inline values: a null or whitespace-only value becomes "-", anything
    /// else is trimmed.
    /// </summary>
    private static string DisplayPdfValue(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? "-" : value.Trim();
    }

    /// <summary>
    /// Holds the branding for one export; the default office name is used whenever the settings row
    /// is missing, blank or could not be read.
    /// </summary>
    private sealed class ExportBranding
    {
        public string OfficeName { get; set; } = "مكتب المحاماة";
        public byte[]? LogoBytes { get; set; }
    }
}
