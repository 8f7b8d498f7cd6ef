/*
 * Builds a PDF account statement for one employee over a date range. ExportPdfAsync checks the
 * request and the caller, then loads the employee and the office branding. BuildReportAsync turns
 * posted payroll lines and the employee's expense vouchers into Movement rows, orders them, and
 * derives the opening, running and closing balances. GeneratePdf then lays out the header,
 * employee card, summary totals, movement table, verification block and footer with QuestPDF.
 * ConfigureQuestPdf must run before GeneratePdf because it sets the license and fills the shared
 * default font family that the page style reads. Every string shown is stripped of bidirectional
 * control characters.
 */
using Microsoft.EntityFrameworkCore;
using QRCoder;
using QuestPDF.Drawing;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using IxreNor.Entities;
using IxreNor.Helpers;
using IxreNor.Helpers.Qr;
using IxreNor.Infrastructure;
using IxreNor.Infrastructure.Auth;

namespace IxreNor.Services
{
    /// <summary>
    /// Holds one AppDbContext per instance; every rendering and formatting helper is static and
    /// works only on the ReportModel or values passed to it.
    /// </summary>
    public sealed class EmployeeStatementService
    {
        /// <summary>
        /// Fixed text printed under the QR code in the verification block at the end of the
        /// content.
        /// </summary>
        private const string VerificationPhrase =
            "هذه الوثيقة صادرة إلكترونيًا من نظام وثيق لإدارة أعمال المحاماة. للتحقق من صحة الوثيقة يرجى مسح رمز QR ومراسلة مصدر الوثيقة.";

        /// <summary>
        /// Bidirectional marks plus embedding, override and isolate characters; Sanitize drops
        /// every one of these from any text before it reaches the PDF, so stored values containing
        /// them cannot reorder the rendered line.
        /// </summary>
        private static readonly char[] PdfDirectionalControlChars =
        {
            '\u200E', '\u200F', '\u202A', '\u202B', '\u202C', '\u202D', '\u202E',
            '\u2066', '\u2067', '\u2068', '\u2069'
        };

        /// <summary>
        /// Static and shared by all instances; ConfigureQuestPdf fills it during an export, and
        /// while it is null or blank the page style keeps QuestPDF's default font.
        /// </summary>
        private static string? _defaultArabicFontFamily;

        private readonly AppDbContext _db;

        public EmployeeStatementService(AppDbContext db)
        {
            _db = db;
        }

        /// <summary>
        /// Returns the same path it was given once the file is written. The argument and date
        /// checks come first, then authorization, and only then the database reads, so a rejected
        /// caller never causes a query.
        /// </summary>
        public async Task<string> ExportPdfAsync(GenerateEmployeeStatementRequest request, CancellationToken ct = default)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            if (request.EmployeeId <= 0) throw new ArgumentException("رقم الموظف غير صالح.", nameof(request));
            if (string.IsNullOrWhiteSpace(request.OutputFilePath)) throw new ArgumentException("مسار الملف مطلوب.", nameof(request));

            // Time parts are dropped, so a range from 15:00 on one day to 09:00 on a later day
            // still covers both whole end days in the comparisons below.
            var fromDate = request.FromDate.Date;
            var toDate = request.ToDate.Date;
            if (fromDate > toDate)
                throw new InvalidOperationException("تاريخ البداية يجب أن يكون قبل أو مساوياً لتاريخ النهاية.");

            // An Auth value on the request takes precedence, then the current user, then the
            // ambient context; if all three are null, EnsureAuthorized throws.
            EnsureAuthorized(request.Auth ?? AuthService.GetCurrentUser() ?? AuthContext.Current);

            var employee = await _db.Employees
                .AsNoTracking()
                .Where(e => e.Id == request.EmployeeId)
                .FirstOrDefaultAsync(ct)
                .ConfigureAwait(false)
                ?? throw new InvalidOperationException("تعذر العثور على بيانات الموظف.");

            // Branding is loaded before the report because ReportModel carries it through to the
            // header, footer and verification block.
            var identity = await LoadIdentityAsync(ct).ConfigureAwait(false);
            var report = await BuildReportAsync(employee, identity, fromDate, toDate, ct).ConfigureAwait(false);

            // Creates the output folder when it is missing; a bare file name has an empty
            // directory part, and then nothing is created.
            EnsureDirectory(Path.GetDirectoryName(request.OutputFilePath));
            ConfigureQuestPdf();
            GeneratePdf(report, request.OutputFilePath);

            return request.OutputFilePath;
        }

        /// <summary>
        /// Uses the IdentitySettings row with the highest Id. The logo and QR bytes each fall back
        /// separately when the stored bytes are null or empty.
        /// </summary>
        private async Task<IdentityInfo> LoadIdentityAsync(CancellationToken ct)
        {
            var settings = await _db.IdentitySettings
                .AsNoTracking()
                .OrderByDescending(x => x.Id)
                .FirstOrDefaultAsync(ct)
                .ConfigureAwait(false);

            byte[]? logoBytes = settings?.LogoBytes;
            // An empty stored logo counts as missing, just like null, so IdentityBrandProvider
            // supplies the image instead.
            if (logoBytes == null || logoBytes.Length == 0)
                logoBytes = await IdentityBrandProvider.GetOfficeLogoPngBytesAsync().ConfigureAwait(false);

            byte[]? qrBytes = settings?.UnifiedQrPng;
            // The QR image is regenerated only when a settings row exists. The sources are tried
            // in order (snapshot, contact URL, website), and the first non-null PNG wins. With no
            // row, QrBytes stays null and the verification block prints no image.
            if ((qrBytes == null || qrBytes.Length == 0) && settings != null)
            {
                qrBytes =
                    QrService.GeneratePng(settings.UnifiedQrSourceSnapshot, 10, QRCodeGenerator.ECCLevel.Q) ??
                    QrService.GeneratePng(settings.UnifiedContactUrl, 10, QRCodeGenerator.ECCLevel.Q) ??
                    QrService.GeneratePng(settings.WebsiteUrl, 10, QRCodeGenerator.ECCLevel.Q);
            }

            // A blank Arabic name falls back to the same literal that IdentityInfo uses as its
            // initializer; a non-blank name is trimmed.
            return new IdentityInfo
            {
                OfficeName = string.IsNullOrWhiteSpace(settings?.ArabicName) ? "وثيق" : settings!.ArabicName!.Trim(),
                LogoBytes = logoBytes,
                QrBytes = qrBytes
            };
        }

        /// <summary>
        /// Every posted payroll line and every voucher for the employee is loaded with no date
        /// filter, because movements before fromDate are needed to compute the opening balance.
        /// </summary>
        private async Task<ReportModel> BuildReportAsync(
            Employee employee,
            IdentityInfo identity,
            DateTime fromDate,
            DateTime toDate,
            CancellationToken ct)
        {
            // Only lines whose run exists and is posted are kept; Include loads the run so the
            // date, period label and reference can be read from it.
            var payrollLines = await _db.PayrollRunLines
                .AsNoTracking()
                .Include(l => l.PayrollRun)
                .Where(l => l.EmployeeId == employee.Id && l.PayrollRun != null && l.PayrollRun!.IsPosted)
                .ToListAsync(ct)
                .ConfigureAwait(false);

            var vouchers = await _db.ExpenseVouchers
                .AsNoTracking()
                .Where(v => v.EmployeeId == employee.Id)
                .ToListAsync(ct)
                .ConfigureAwait(false);

            var movements = new List<Movement>();
            AppendPayrollMovements(movements, payrollLines);
            // Payroll lines are passed to the voucher step because voucher classification depends
            // on which months payroll has already booked.
            AppendExpenseVoucherMovements(movements, vouchers, payrollLines);

            // Sorting by date, then SortOrder (payroll 10 to 12 before vouchers at 30 on the same
            // day), then reference ignoring case gives a fixed order, and the running balance
            // depends on that order.
            var normalizedMovements = movements
                .OrderBy(x => x.Date)
                .ThenBy(x => x.SortOrder)
                .ThenBy(x => x.Reference, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Net effect of every movement dated before the period. For example, an earlier salary
            // row earning 5000 plus a salary voucher in the same payroll month with earning 0 and
            // paid 5000 sums to an opening balance of 0.
            var openingBalance = normalizedMovements
                .Where(x => x.Date.Date < fromDate)
                .Sum(GetBalanceEffect);

            var periodMovements = normalizedMovements
                .Where(x => x.Date.Date >= fromDate && x.Date.Date <= toDate)
                .ToList();

            var rows = new List<Movement>();
            decimal runningBalance = openingBalance;

            // An opening row is added when the balance is nonzero or the period has no movements,
            // so the table is never empty; with a zero balance the description says there were no
            // movements.
            if (openingBalance != 0m || periodMovements.Count == 0)
            {
                rows.Add(new Movement
                {
                    Date = fromDate,
                    Type = "رصيد افتتاحي",
                    Reference = "-",
                    RelatedTo = "بداية الفترة",
                    Description = openingBalance == 0m
                        ? "لا توجد حركات مالية للموظف في هذه الفترة."
                        : "رصيد افتتاحي محسوب من الحركات السابقة على بداية الفترة.",
                    IsOpening = true,
                    Balance = openingBalance
                });
            }

            // Balance is written onto each period movement in sorted order. For example, opening
            // 1000, then a salary earning 5000 gives 6000, a deduction of 300 gives 5700, and a
            // payout of 5700 gives 0.
            foreach (var movement in periodMovements)
            {
                runningBalance += GetBalanceEffect(movement);
                movement.Balance = runningBalance;
                rows.Add(movement);
            }

            // UTC now shifted by three hours; the same value feeds the printed issue time and the
            // reference suffix, so both match to the minute.
            var issuedAt = ToKsaFromStoredUtc(DateTime.UtcNow);

            return new ReportModel
            {
                Employee = employee,
                Identity = identity,
                PeriodText = $"من {FormatArabicLongDate(fromDate)} إلى {FormatArabicLongDate(toDate)}",
                IssuedAtText = issuedAt.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture),
                Reference = $"WTHQ-EMP-SOA-E{employee.Id:D6}-{issuedAt:yyyyMMddHHmmss}",
                OpeningBalance = openingBalance,
                TotalSalaries = periodMovements.Where(x => x.Type == "راتب وبدلات").Sum(x => x.Earning),
                TotalRewards = periodMovements.Where(x => x.Type.Contains("مكاف", StringComparison.Ordinal)).Sum(x => x.Earning),
                TotalDeductions = periodMovements.Sum(x => x.Deduction),
                TotalPaid = periodMovements.Sum(x => x.Paid),
                ClosingBalance = openingBalance + periodMovements.Sum(GetBalanceEffect),
                Rows = rows
            };
        }

        /// <summary>
        /// Each payroll line yields up to three rows on the run's date: salary and allowances
        /// (order 10), rewards (11) and deductions (12). An amount of zero or less produces no row.
        /// </summary>
        private static void AppendPayrollMovements(List<Movement> movements, IReadOnlyCollection<PayrollRunLine> lines)
        {
            foreach (var line in lines)
            {
                var run = line.PayrollRun;
                var date = NormalizePayrollDate(run);
                // The label is a four-digit year and two-digit month separated by a slash; a line
                // without a loaded run shows "-".
                var periodLabel = run == null ? "-" : $"{run.RunYear:D4}/{run.RunMonth:D2}";
                // When the run is missing, the reference falls back to the line's foreign key so
                // the row still points to a run number.
                var reference = run == null ? $"مسير #{line.PayrollRunId}" : $"مسير #{run.Id}";

                // Rewards and deductions are left out because they get their own rows. For
                // example, base 4000, housing 1000 and transport 500 give an earning of 5500.
                var salaryEarning = line.BaseSalary + line.HousingAllowance + line.TransportationAllowance + line.OtherAllowances + line.OvertimeAmount + line.Commissions;
                if (salaryEarning > 0m)
                {
                    movements.Add(new Movement
                    {
                        Date = date,
                        SortOrder = 10,
                        Type = "راتب وبدلات",
                        Reference = reference,
                        RelatedTo = periodLabel,
                        Description = Sanitize(BuildPayrollDescription(line, run, BuildPayrollBreakdown(line, includeRewards: false))),
                        Earning = salaryEarning
                    });
                }

                if (line.Rewards > 0m)
                {
                    movements.Add(new Movement
                    {
                        Date = date,
                        SortOrder = 11,
                        Type = "مكافأة ضمن المسير",
                        Reference = reference,
                        RelatedTo = periodLabel,
                        Description = Sanitize(BuildPayrollDescription(line, run, "مكافآت وحوافز ضمن مسير الرواتب.")),
                        Earning = line.Rewards
                    });
                }

                if (line.TotalDeductions > 0m)
                {
                    movements.Add(new Movement
                    {
                        Date = date,
                        SortOrder = 12,
                        Type = "خصومات المسير",
                        Reference = reference,
                        RelatedTo = periodLabel,
                        Description = Sanitize(BuildPayrollDescription(line, run, BuildDeductionsDescription(line))),
                        Deduction = line.TotalDeductions
                    });
                }
            }
        }

        /// <summary>
        /// Turns each non-cancelled voucher into one row. The voucher category decides whether the
        /// amount counts as earning, deduction or paid, and salary and bonus vouchers avoid
        /// counting pay that payroll already booked for that month.
        /// </summary>
        private static void AppendExpenseVoucherMovements(
            List<Movement> movements,
            IReadOnlyCollection<ExpenseVoucher> vouchers,
            IReadOnlyCollection<PayrollRunLine> payrollLines)
        {
            // Year and month pairs in which a posted payroll line booked any pay, rewards
            // included; a salary voucher in such a month counts only as paid, not as earned again.
            var payrollSalaryPeriods = payrollLines
                .Where(l => l.PayrollRun != null && (l.BaseSalary + l.HousingAllowance + l.TransportationAllowance + l.OtherAllowances + l.OvertimeAmount + l.Commissions + l.Rewards) > 0m)
                .Select(l => (l.PayrollRun!.RunYear, l.PayrollRun!.RunMonth))
                .ToHashSet();

            // Year and month pairs with payroll rewards; a bonus voucher in such a month is only a
            // payout.
            var payrollRewardPeriods = payrollLines
                .Where(l => l.PayrollRun != null && l.Rewards > 0m)
                .Select(l => (l.PayrollRun!.RunYear, l.PayrollRun!.RunMonth))
                .ToHashSet();

            // Null vouchers, zero-amount vouchers and cancelled or deleted statuses are skipped by
            // ShouldIncludeExpense.
            foreach (var voucher in vouchers.Where(ShouldIncludeExpense))
            {
                // The month lookup uses the shifted local date, so a UTC voucher at 22:00 on a
                // month's last day falls into the next month and is checked against that month's
                // payroll.
                var date = NormalizeLocalDate(voucher.VoucherDate);
                // The absolute value is used, so the stored sign has no effect; the column the
                // amount lands in decides its direction.
                var amount = Math.Abs(voucher.TotalAmount);
                var hasPayrollSalary = payrollSalaryPeriods.Contains((date.Year, date.Month));
                var hasPayrollReward = payrollRewardPeriods.Contains((date.Year, date.Month));

                decimal earning = 0m;
                decimal deduction = 0m;
                decimal paid = 0m;

                switch (voucher.Category)
                {
                    case VoucherCategory.SalaryPayment:
                        // The voucher earns only when payroll did not cover the month and it
                        // carries no auto-payroll marker; it is always paid. A manual 3000 voucher
                        // in a month without payroll gives earning 3000 and paid 3000, a net of 0.
                        if (!hasPayrollSalary && !IsAutoPayrollVoucher(voucher))
                            earning = amount;
                        paid = amount;
                        break;
                    case VoucherCategory.Bonus:
                        // When payroll already booked rewards for the month, the bonus is only a
                        // payout and pulls the balance down by the amount.
                        if (!hasPayrollReward)
                            earning = amount;
                        paid = amount;
                        break;
                    case VoucherCategory.Advance:
                    case VoucherCategory.CustodyHandover:
                        // These reduce the balance through the deduction column only; a 1000
                        // advance from a zero balance leaves -1000, shown with the advances and
                        // deductions wording.
                        deduction = amount;
                        break;
                    default:
                        // في كشف حساب الموظف نعرض كل ما يؤثر على استحقاقاته المالية،
                        // حتى لو تم تسجيله كمصروف/شراء، ما دام موظفًا وصاحب مصلحة.
                        earning = amount;
                        paid = amount;
                        break;
                }

                // SortOrder 30 places vouchers after any payroll rows dated the same day.
                movements.Add(new Movement
                {
                    Date = date,
                    SortOrder = 30,
                    Type = GetVoucherMovementType(voucher.Category),
                    Reference = string.IsNullOrWhiteSpace(voucher.VoucherNo) ? $"صرف #{voucher.Id}" : voucher.VoucherNo!.Trim(),
                    RelatedTo = voucher.ExpenseType,
                    PaymentAccount = Sanitize(string.IsNullOrWhiteSpace(voucher.PaymentAccountName)
                        ? voucher.PaymentMethod
                        : voucher.PaymentAccountName),
                    Description = Sanitize(BuildVoucherDescription(voucher)),
                    Earning = earning,
                    Deduction = deduction,
                    Paid = paid
                });
            }
        }

        /// <summary>
        /// Defines one page template that QuestPDF repeats as content flows: A4 landscape, 24-point
        /// margins, right-to-left default text, and the configured font when one is set. The file
        /// is written to the given path.
        /// </summary>
        private static void GeneratePdf(ReportModel model, string outputFilePath)
        {
            var report = model;

            Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(PageSizes.A4.Landscape());
                    page.Margin(24f, Unit.Point);
                    page.DefaultTextStyle(style =>
                    {
                        var styled = style.DirectionFromRightToLeft().FontSize(9.5f);
                        // The font family is applied only when ConfigureQuestPdf has set one;
                        // otherwise the library default font is used.
                        if (!string.IsNullOrWhiteSpace(_defaultArabicFontFamily))
                            styled = styled.FontFamily(_defaultArabicFontFamily!);
                        return styled;
                    });

                    // The header and footer repeat on every page, while the content flows across
                    // as many pages as the rows need.
                    page.Header().Element(c => BuildHeader(c, report));
                    page.Content().Element(c => BuildContent(c, report));
                    page.Footer().Element(c => BuildFooter(c, report));
                });
            }).GeneratePdf(outputFilePath);
        }

        /// <summary>
        /// A three-part row (logo, title block, office block) followed by a gold rule. Display
        /// strings go through PrepareDisplayText; the fixed title does not.
        /// </summary>
        private static void BuildHeader(IContainer container, ReportModel report)
        {
            container.Column(col =>
            {
                col.Spacing(6f);
                col.Item().Row(row =>
                {
                    row.RelativeItem(1.1f).AlignLeft().Column(logo =>
                    {
                        // The logo cell stays empty when there are no bytes, keeping the
                        // three-column proportions.
                        if (report.Identity.LogoBytes != null && report.Identity.LogoBytes.Length > 0)
                            logo.Item().Height(44).Image(report.Identity.LogoBytes).FitArea();
                    });

                    row.RelativeItem(2f).AlignCenter().Column(center =>
                    {
                        center.Item().Text("كشف حساب موظف").FontSize(18f).SemiBold().FontColor("#060C22");
                        center.Item().PaddingTop(2).Text(PrepareDisplayText(report.PeriodText)).FontSize(10f).FontColor("#444444");
                        center.Item().PaddingTop(1).Text(PrepareDisplayText("تاريخ الإصدار: " + report.IssuedAtText)).FontSize(10f).FontColor("#444444");
                    });

                    row.RelativeItem(1.4f).AlignRight().Column(right =>
                    {
                        right.Item().Text(PrepareDisplayText(report.Identity.OfficeName)).FontSize(13f).SemiBold().FontColor("#060C22");
                        right.Item().PaddingTop(2).Text(PrepareDisplayText("مرجع التقرير: " + report.Reference)).FontSize(9f).FontColor("#555555");
                    });
                });

                // Separator line under the header, repeated with it on every page.
                col.Item().LineHorizontal(0.7f).LineColor("#C7A212");
            });
        }

        /// <summary>
        /// Stacks the employee card, the summary cards, the movement table and the verification
        /// block in that order, 10 points apart.
        /// </summary>
        private static void BuildContent(IContainer container, ReportModel report)
        {
            container.PaddingTop(10f).Column(col =>
            {
                col.Spacing(10f);
                col.Item().Element(c => BuildEmployeeCard(c, report));
                col.Item().Element(c => BuildSummaryRow(c, report));
                col.Item().Element(c => BuildMovements(c, report));
                // EnsureSpace(150) moves the verification block to a new page when less than 150
                // points remain, instead of splitting it.
                col.Item().EnsureSpace(150f).Element(c => BuildVerification(c, report));
            });
        }

        /// <summary>
        /// A four-column table with eight AddInfo calls, so the cells fill exactly two rows of
        /// four.
        /// </summary>
        private static void BuildEmployeeCard(IContainer container, ReportModel report)
        {
            container.Border(1f).BorderColor("#E5E7EB").Background("#FAFBFC").Padding(8f).Column(col =>
            {
                col.Spacing(4f);
                col.Item().Text("بيانات الموظف").FontSize(12f).SemiBold().FontColor("#183153");
                col.Item().Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.RelativeColumn();
                        columns.RelativeColumn();
                        columns.RelativeColumn();
                        columns.RelativeColumn();
                    });

                    AddInfo(table, "رقم الموظف", report.Employee.Id.ToString(CultureInfo.InvariantCulture));
                    AddInfo(table, "اسم الموظف", report.Employee.FullName);
                    AddInfo(table, "الوظيفة", report.Employee.JobTitle);
                    AddInfo(table, "الحالة", report.Employee.IsActive ? "نشط" : "غير نشط");
                    AddInfo(table, "الجوال", report.Employee.Phone);
                    AddInfo(table, "البريد الإلكتروني", report.Employee.Email);
                    // A default HireDate prints a dash instead of 01/01/0001.
                    AddInfo(table, "تاريخ التعيين", report.Employee.HireDate == default ? "-" : report.Employee.HireDate.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture));
                    AddInfo(table, "الفترة", report.PeriodText);
                });
            });
        }

        /// <summary>
        /// Five equal-width cards. The colors are eight-digit hex, which QuestPDF reads with the
        /// first pair as alpha, so 0F gives a faint tint.
        /// </summary>
        private static void BuildSummaryRow(IContainer container, ReportModel report)
        {
            container.Row(row =>
            {
                row.Spacing(8f);
                AddSummary(row.RelativeItem(), "الرواتب والبدلات", FormatCurrency(report.TotalSalaries), "#0F1F77B4");
                AddSummary(row.RelativeItem(), "المكافآت", FormatCurrency(report.TotalRewards), "#0F2E7D32");
                AddSummary(row.RelativeItem(), "الخصومات والسلف", FormatCurrency(report.TotalDeductions), "#0FC62828");
                AddSummary(row.RelativeItem(), "المصروف للموظف", FormatCurrency(report.TotalPaid), "#0FF57C00");
                // The closing balance uses sign-dependent wording instead of a signed number.
                AddSummary(row.RelativeItem(), "الرصيد المستحق", FormatEmployeeBalance(report.ClosingBalance), "#0F183153");
            });
        }

        /// <summary>
        /// Ten relative columns; the description column is the widest at 1.65 shares.
        /// </summary>
        private static void BuildMovements(IContainer container, ReportModel report)
        {
            container.Border(1f).BorderColor("#E5E7EB").Padding(8f).Column(col =>
            {
                col.Spacing(8f);
                col.Item().Text("حركات كشف الحساب").FontSize(13f).SemiBold().FontColor("#183153");
                col.Item().Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.RelativeColumn(0.70f); // التاريخ
                        columns.RelativeColumn(0.85f); // نوع الحركة
                        columns.RelativeColumn(0.85f); // المرجع
                        columns.RelativeColumn(0.85f); // الفترة/النوع
                        columns.RelativeColumn(1.65f); // البيان
                        columns.RelativeColumn(0.80f); // وسيلة الدفع
                        columns.RelativeColumn(0.70f); // استحقاق
                        columns.RelativeColumn(0.75f); // خصم
                        columns.RelativeColumn(0.70f); // مصروف
                        columns.RelativeColumn(0.95f); // الرصيد
                    });

                    // Table header cells repeat at the top of each page when the table breaks
                    // across pages.
                    table.Header(header =>
                    {
                        AddHeader(header, "التاريخ");
                        AddHeader(header, "نوع الحركة");
                        AddHeader(header, "المرجع");
                        AddHeader(header, "الفترة/النوع");
                        AddHeader(header, "البيان");
                        AddHeader(header, "وسيلة الدفع");
                        AddHeader(header, "استحقاق");
                        AddHeader(header, "خصم/سلفة");
                        AddHeader(header, "مصروف");
                        AddHeader(header, "الرصيد المستحق");
                    });

                    foreach (var row in report.Rows)
                    {
                        // The opening row gets a light tint so it stands apart from real
                        // movements.
                        var bg = row.IsOpening ? "#FFF9FBFF" : "#FFFFFFFF";
                        // Each row must add exactly ten cells to match the ten columns; a missing
                        // or extra AddBody shifts every later cell into the wrong column.
                        AddBody(table, row.Date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture), bg, center: true, bold: row.IsOpening);
                        AddBody(table, row.Type, bg, center: true, bold: row.IsOpening);
                        AddBody(table, row.Reference, bg, center: true, bold: row.IsOpening);
                        AddBody(table, row.RelatedTo, bg, center: true, bold: row.IsOpening);
                        AddBody(table, row.Description, bg, center: false, bold: row.IsOpening);
                        AddBody(table, row.PaymentAccount, bg, center: true, bold: row.IsOpening);
                        // The opening row leaves the amount cells blank, and FormatAmount also
                        // blanks any zero amount.
                        AddBody(table, row.IsOpening ? string.Empty : FormatAmount(row.Earning), bg, center: true, bold: row.IsOpening);
                        AddBody(table, row.IsOpening ? string.Empty : FormatAmount(row.Deduction), bg, center: true, bold: row.IsOpening);
                        AddBody(table, row.IsOpening ? string.Empty : FormatAmount(row.Paid), bg, center: true, bold: row.IsOpening);
                        // The balance cell is always bold, whatever the row type.
                        AddBody(table, FormatEmployeeBalance(row.Balance), bg, center: true, bold: true);
                    }
                });
            });
        }

        /// <summary>
        /// A rule, a heading, the QR image when bytes exist, and the fixed phrase wrapped within
        /// 420 points.
        /// </summary>
        private static void BuildVerification(IContainer container, ReportModel report)
        {
            container.PaddingTop(8f).Column(col =>
            {
                col.Spacing(8f);
                col.Item().LineHorizontal(0.6f).LineColor("#C7A212");
                col.Item().AlignCenter().Text("التحقق من صحة الوثيقة").FontSize(13f).SemiBold().FontColor("#183153");
                if (report.Identity.QrBytes != null && report.Identity.QrBytes.Length > 0)
                    col.Item().AlignCenter().Width(90f).Height(90f).Image(report.Identity.QrBytes).FitArea();
                col.Item().AlignCenter().MaxWidth(420f).Text(text =>
                {
                    text.AlignCenter();
                    text.Span(VerificationPhrase).FontSize(9f).FontColor("#444444");
                });
            });
        }

        /// <summary>
        /// Office name, report reference and page numbering in three equal parts, plus a fixed line
        /// below; QuestPDF fills in the page numbers at render time.
        /// </summary>
        private static void BuildFooter(IContainer container, ReportModel report)
        {
            container.Column(col =>
            {
                col.Spacing(4f);
                col.Item().LineHorizontal(0.5f).LineColor("#D5D9E0");
                col.Item().Row(row =>
                {
                    row.RelativeItem().AlignRight().Text(PrepareDisplayText(report.Identity.OfficeName)).FontSize(8.5f).FontColor("#555555");
                    row.RelativeItem().AlignCenter().Text(PrepareDisplayText("مرجع التقرير: " + report.Reference)).FontSize(8.5f).FontColor("#555555");
                    row.RelativeItem().AlignLeft().Text(text =>
                    {
                        // This default style applies to every span in the block, including the
                        // page-number fields.
                        text.DefaultTextStyle(style => style.FontSize(8.5f).FontColor("#555555"));
                        text.Span("صفحة ");
                        text.CurrentPageNumber();
                        text.Span(" من ");
                        text.TotalPages();
                    });
                });
                col.Item().AlignCenter().Text("صادر إلكترونيًا من نظام وثيق لإدارة أعمال المحاماة").FontSize(8f).FontColor("#666666");
            });
        }

        /// <summary>
        /// Adds one bordered cell holding a grey title above a bold value; null or blank values
        /// show a dash, and MinHeight keeps cells in a row the same height.
        /// </summary>
        private static void AddInfo(TableDescriptor table, string title, string value)
        {
            table.Cell().Padding(2f).Element(c => c
                .Border(1f)
                .BorderColor("#E7EBF0")
                .PaddingVertical(5f)
                .PaddingHorizontal(6f)
                .MinHeight(42f)
                .Column(col =>
                {
                    col.Spacing(1f);
                    col.Item().Text(PrepareDisplayText(title)).FontSize(8.5f).FontColor("#6B7280");
                    col.Item().Text(PrepareDisplayText(string.IsNullOrWhiteSpace(value) ? "-" : value.Trim())).FontSize(9.5f).SemiBold().FontColor("#060C22");
                }));
        }

        /// <summary>
        /// A tinted card with a title above a larger bold value; both pass through
        /// PrepareDisplayText.
        /// </summary>
        private static void AddSummary(IContainer container, string title, string value, string background)
        {
            container.Background(background).Border(1f).BorderColor("#D8DEE9").PaddingVertical(8f).PaddingHorizontal(10f).MinHeight(52f).Column(col =>
            {
                col.Spacing(2f);
                col.Item().Text(PrepareDisplayText(title)).FontSize(9.5f).FontColor("#183153");
                col.Item().Text(PrepareDisplayText(value)).FontSize(11.5f).SemiBold().FontColor("#060C22");
            });
        }

        /// <summary>
        /// A grey, bordered, centred header cell with semibold text.
        /// </summary>
        private static void AddHeader(TableCellDescriptor header, string text)
        {
            header.Cell().Background("#F3F5F7").Border(1f).BorderColor("#E5E7EB").PaddingVertical(6f).PaddingHorizontal(5f)
                .AlignMiddle()
                .AlignCenter()
                .Text(PrepareDisplayText(text)).FontSize(9.5f).SemiBold().FontColor("#060C22");
        }

        /// <summary>
        /// One movement cell with a bottom border only. Text always goes through
        /// PrepareDisplayText, and bold also changes the text colour.
        /// </summary>
        private static void AddBody(TableDescriptor table, string text, string background, bool center, bool bold)
        {
            var cell = table.Cell()
                .Background(background)
                .BorderBottom(1f)
                .BorderColor("#ECEFF3")
                .PaddingVertical(5f)
                .PaddingHorizontal(5f)
                .AlignMiddle();

            if (center) cell = cell.AlignCenter();

            var span = cell.Text(PrepareDisplayText(text)).FontSize(8.5f);
            // The span descriptor is styled in place, so the returned descriptor is not needed
            // here.
            if (bold) span.SemiBold().FontColor("#183153");
        }

        /// <summary>
        /// Requires a context with a positive UserId, then passes admin-like users, accountants, or
        /// anyone holding the employee view permission; everyone else gets
        /// UnauthorizedAccessException.
        /// </summary>
        private static void EnsureAuthorized(AuthContext? auth)
        {
            if (auth == null || auth.UserId <= 0)
                throw new UnauthorizedAccessException("غير مسجل الدخول.");

            if (IsAdminLike(auth) || IsAccountant(auth) || HasPermission(auth, "Employees.View"))
                return;

            throw new UnauthorizedAccessException("لا تملك صلاحية إصدار كشف حساب الموظف.");
        }

        /// <summary>
        /// First asks the context's own HasPermission, then searches the Permissions list ignoring
        /// case. An exception from either step counts as no match, and the method returns false
        /// when neither step finds the key.
        /// </summary>
        private static bool HasPermission(AuthContext ctx, string permissionKey)
        {
            if (ctx == null || string.IsNullOrWhiteSpace(permissionKey)) return false;

            try
            {
                if (ctx.HasPermission(permissionKey))
                    return true;
            }
            catch
            {
            }

            try
            {
                return ctx.Permissions != null &&
                       ctx.Permissions.Contains(permissionKey, StringComparer.OrdinalIgnoreCase);
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// True for any of the admin, system or edit-all flags, or for any listed role name.
        /// </summary>
        private static bool IsAdminLike(AuthContext auth)
        {
            return auth.IsAdmin || auth.IsSystem || auth.CanEditAll ||
                   auth.HasRole("Admin") ||
                   auth.HasRole("admin") ||
                   auth.HasRole("Admin") ||
                   auth.HasRole("sysadmin") ||
                   auth.HasRole("administrator") ||
                   auth.HasRole("root") ||
                   auth.HasRole("system-admin") ||
                   auth.HasRole("AdminRole");
        }

        /// <summary>
        /// True for either listed accountant role name.
        /// </summary>
        private static bool IsAccountant(AuthContext auth)
        {
            return auth.HasRole("Finance.Accountant") ||
                   auth.HasRole("accountant") ||
                   auth.HasRole("Finance.Accountant");
        }

        /// <summary>
        /// A positive result increases what is owed to the employee. For example, earning 5000 with
        /// deduction 300 and paid 4700 gives 0.
        /// </summary>
        private static decimal GetBalanceEffect(Movement movement)
        {
            return movement.Earning - movement.Deduction - movement.Paid;
        }

        /// <summary>
        /// The status is trimmed and compared ignoring case against four cancelled or deleted
        /// values; a null status counts as active.
        /// </summary>
        private static bool ShouldIncludeExpense(ExpenseVoucher voucher)
        {
            if (voucher == null || voucher.TotalAmount == 0m)
                return false;

            var status = (voucher.Status ?? string.Empty).Trim();
            return !status.Equals("Cancelled", StringComparison.OrdinalIgnoreCase) &&
                   !status.Equals("Canceled", StringComparison.OrdinalIgnoreCase) &&
                   !status.Equals("ملغي", StringComparison.OrdinalIgnoreCase) &&
                   !status.Equals("محذوف", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Prefers RunDate, then the first day of a valid run month, then today; a null run also
        /// yields today.
        /// </summary>
        private static DateTime NormalizePayrollDate(PayrollRun? run)
        {
            if (run == null) return DateTime.Today;
            if (run.RunDate != default)
                return NormalizeLocalDate(run.RunDate);
            if (run.RunYear > 0 && run.RunMonth >= 1 && run.RunMonth <= 12)
                return new DateTime(run.RunYear, run.RunMonth, 1);
            return DateTime.Today;
        }

        /// <summary>
        /// UTC values are shifted three hours before truncation, so 22:30 UTC lands on the next
        /// day; local and unspecified values are truncated as they are, and default becomes today.
        /// </summary>
        private static DateTime NormalizeLocalDate(DateTime value)
        {
            if (value == default)
                return DateTime.Today;

            return value.Kind == DateTimeKind.Utc
                ? value.AddHours(3).Date
                : value.Date;
        }

        /// <summary>
        /// Shifts to a fixed offset of three hours: unspecified values are treated as UTC, and
        /// local values are converted to UTC first; default returns the machine's local now.
        /// </summary>
        private static DateTime ToKsaFromStoredUtc(DateTime value)
        {
            if (value == default)
                return DateTime.Now;

            if (value.Kind == DateTimeKind.Utc)
                return value.AddHours(3);

            if (value.Kind == DateTimeKind.Unspecified)
                return DateTime.SpecifyKind(value, DateTimeKind.Utc).AddHours(3);

            return value.ToUniversalTime().AddHours(3);
        }

        /// <summary>
        /// Joins the trimmed non-blank run title, run notes and line notes with " - ", or returns
        /// the fallback when all three are blank.
        /// </summary>
        private static string BuildPayrollDescription(PayrollRunLine line, PayrollRun? run, string fallback)
        {
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(run?.Title)) parts.Add(run!.Title!.Trim());
            if (!string.IsNullOrWhiteSpace(run?.Notes)) parts.Add(run!.Notes!.Trim());
            if (!string.IsNullOrWhiteSpace(line.Notes)) parts.Add(line.Notes!.Trim());

            return parts.Count == 0 ? fallback : string.Join(" - ", parts);
        }

        /// <summary>
        /// Lists each positive component with its formatted amount; the call in this class passes
        /// includeRewards false because rewards get their own row.
        /// </summary>
        private static string BuildPayrollBreakdown(PayrollRunLine line, bool includeRewards)
        {
            var parts = new List<string>();
            if (line.BaseSalary > 0m) parts.Add($"أساسي {FormatAmount(line.BaseSalary)}");
            if (line.HousingAllowance > 0m) parts.Add($"سكن {FormatAmount(line.HousingAllowance)}");
            if (line.TransportationAllowance > 0m) parts.Add($"نقل {FormatAmount(line.TransportationAllowance)}");
            if (line.OtherAllowances > 0m) parts.Add($"بدلات أخرى {FormatAmount(line.OtherAllowances)}");
            if (line.OvertimeAmount > 0m) parts.Add($"إضافي {FormatAmount(line.OvertimeAmount)}");
            if (line.Commissions > 0m) parts.Add($"عمولات {FormatAmount(line.Commissions)}");
            if (includeRewards && line.Rewards > 0m) parts.Add($"مكافآت {FormatAmount(line.Rewards)}");
            return parts.Count == 0 ? "راتب وبدلات ضمن مسير الرواتب." : string.Join("، ", parts);
        }

        /// <summary>
        /// Lists positive deduction components for display only; the row's amount is
        /// TotalDeductions, not the sum of these parts.
        /// </summary>
        private static string BuildDeductionsDescription(PayrollRunLine line)
        {
            var parts = new List<string>();
            if (line.SocialSecurityDeduction > 0m) parts.Add($"تأمينات {FormatAmount(line.SocialSecurityDeduction)}");
            if (line.AbsenceDeduction > 0m) parts.Add($"غياب {FormatAmount(line.AbsenceDeduction)}");
            if (line.PenaltiesDeduction > 0m) parts.Add($"جزاءات {FormatAmount(line.PenaltiesDeduction)}");
            if (line.AdvancesDeduction > 0m) parts.Add($"سلف {FormatAmount(line.AdvancesDeduction)}");
            if (line.CustodySettlementDeduction > 0m) parts.Add($"تسوية عهدة {FormatAmount(line.CustodySettlementDeduction)}");
            return parts.Count == 0 ? "خصومات ضمن مسير الرواتب." : string.Join("، ", parts);
        }

        private static bool IsAutoPayrollVoucher(ExpenseVoucher voucher)
        {
            var text = voucher.InternalNotes ?? string.Empty;
            return text.Contains("AUTO:PAYROLL_RUN:", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The bonus label contains the substring that TotalRewards searches for, so paid-out
        /// bonuses with earnings add to the rewards card.
        /// </summary>
        private static string GetVoucherMovementType(VoucherCategory category)
        {
            return category switch
            {
                VoucherCategory.SalaryPayment => "صرف راتب",
                VoucherCategory.Bonus => "مكافأة مصروفة",
                VoucherCategory.Advance => "سلفة مصروفة",
                VoucherCategory.CustodyHandover => "عهدة مصروفة",
                _ => "سند صرف"
            };
        }

        /// <summary>
        /// Joins the expense type, salary payment kind, description and invoice number in that
        /// order, skipping blanks.
        /// </summary>
        private static string BuildVoucherDescription(ExpenseVoucher voucher)
        {
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(voucher.ExpenseType)) parts.Add(voucher.ExpenseType.Trim());
            if (!string.IsNullOrWhiteSpace(voucher.SalaryPaymentKind)) parts.Add(voucher.SalaryPaymentKind!.Trim());
            if (!string.IsNullOrWhiteSpace(voucher.Description)) parts.Add(voucher.Description!.Trim());
            if (!string.IsNullOrWhiteSpace(voucher.InvoiceNo)) parts.Add("فاتورة " + voucher.InvoiceNo!.Trim());
            return parts.Count == 0 ? "سند صرف مرتبط بالموظف." : string.Join(" - ", parts);
        }

        /// <summary>
        /// Zero prints as an empty cell; any other value uses invariant grouping with two decimals.
        /// </summary>
        private static string FormatAmount(decimal amount)
        {
            return amount == 0m ? string.Empty : amount.ToString("N2", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Invariant grouping with two decimals plus the currency suffix; 12345.5 becomes
        /// 12,345.50.
        /// </summary>
        private static string FormatCurrency(decimal amount)
        {
            return amount.ToString("N2", CultureInfo.InvariantCulture) + " ر.س";
        }

        /// <summary>
        /// The printed number is always the absolute value, and the sign picks the wording: -1500
        /// prints 1,500.00 with the advances and deductions wording, and 0 prints the balanced
        /// text.
        /// </summary>
        private static string FormatEmployeeBalance(decimal amount)
        {
            if (amount == 0m)
                return "متوازن 0.00 ر.س";

            var absText = Math.Abs(amount).ToString("N2", CultureInfo.InvariantCulture);
            return amount > 0m
                ? $"مستحق للموظف {absText} ر.س"
                : $"رصيد سلف/خصومات {absText} ر.س";
        }

        /// <summary>
        /// Builds day, localized month name and year from a new culture on each call; the day and
        /// year come straight from the DateTime.
        /// </summary>
        private static string FormatArabicLongDate(DateTime value)
        {
            var culture = new CultureInfo("ar-SA");
            // Switching to the localized Gregorian calendar makes GetMonthName return Gregorian
            // month names matching value.Month, instead of names from the culture's default
            // calendar.
            culture.DateTimeFormat.Calendar = new GregorianCalendar(GregorianCalendarTypes.Localized);
            var month = culture.DateTimeFormat.GetMonthName(value.Month);
            return $"{value.ToString("dd", CultureInfo.InvariantCulture)} {month} {value.ToString("yyyy", CultureInfo.InvariantCulture)}";
        }

        /// <summary>
        /// Sanitizes the text; the PDF's bidirectional layout orders the Latin and digit runs inside
        /// the Arabic text itself. Null or empty input returns empty.
        /// </summary>
        private static string PrepareDisplayText(string? value)
        {
            return Sanitize(value);
        }

        /// <summary>
        /// Copies the text without any character listed in PdfDirectionalControlChars and keeps
        /// every other character in order; null or empty returns an empty string.
        /// </summary>
        private static string Sanitize(string? value)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;

            var sb = new StringBuilder(value.Length);
            foreach (var ch in value)
            {
                if (Array.IndexOf(PdfDirectionalControlChars, ch) >= 0)
                    continue;
                sb.Append(ch);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Runs on every export. It sets the license, turns off the glyph check, registers .ttf and
        /// .otf files from the base directory's Assets/Fonts and from a relative Assets/Fonts, and
        /// picks a default family from the first file whose name matches one of two prefixes.
        /// </summary>
        private static void ConfigureQuestPdf()
        {
            QuestPDF.Settings.License = LicenseType.Community;
            QuestPDF.Settings.CheckIfAllTextGlyphsAreAvailable = false;

            try
            {
                var fontFiles = new List<string>();
                var baseDir = AppDomain.CurrentDomain.BaseDirectory ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(baseDir))
                {
                    var fontsDirFromBase = Path.Combine(baseDir, "Assets", "Fonts");
                    if (Directory.Exists(fontsDirFromBase))
                    {
                        fontFiles.AddRange(Directory.GetFiles(fontsDirFromBase, "*.ttf", SearchOption.TopDirectoryOnly));
                        fontFiles.AddRange(Directory.GetFiles(fontsDirFromBase, "*.otf", SearchOption.TopDirectoryOnly));
                    }
                }

                // This relative path resolves against the process working directory, which can
                // differ from the base directory used above.
                var fontsDir = Path.Combine("Assets", "Fonts");
                if (Directory.Exists(fontsDir))
                {
                    fontFiles.AddRange(Directory.GetFiles(fontsDir, "*.ttf", SearchOption.TopDirectoryOnly));
                    fontFiles.AddRange(Directory.GetFiles(fontsDir, "*.otf", SearchOption.TopDirectoryOnly));
                }

                // Distinct removes duplicate path strings ignoring case; a file that fails to
                // register is skipped and the loop goes on.
                foreach (var fontFile in fontFiles.Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    try { using var fontStream = File.OpenRead(fontFile); FontManager.RegisterFont(fontStream); }
                    catch { }

                    var fileName = Path.GetFileName(fontFile) ?? string.Empty;
                    // Once the family is set it stays for the life of the process, since both
                    // checks require it to be blank first.
                    if (string.IsNullOrWhiteSpace(_defaultArabicFontFamily) && fileName.StartsWith("Cairo", StringComparison.OrdinalIgnoreCase))
                        _defaultArabicFontFamily = "Cairo";
                    if (string.IsNullOrWhiteSpace(_defaultArabicFontFamily) && fileName.StartsWith("NotoSansArabic", StringComparison.OrdinalIgnoreCase))
                        _defaultArabicFontFamily = "Noto Sans Arabic";
                }

                // When no matching file was found, the family name is still set, so the page style
                // always names a family after this runs.
                _defaultArabicFontFamily ??= "Cairo";
            }
            catch
            {
                _defaultArabicFontFamily ??= "Cairo";
            }
        }

        /// <summary>
        /// Creates the folder only when the path is non-blank and does not exist yet.
        /// </summary>
        private static void EnsureDirectory(string? folder)
        {
            if (!string.IsNullOrWhiteSpace(folder) && !Directory.Exists(folder))
                Directory.CreateDirectory(folder);
        }

        /// <summary>
        /// Input to ExportPdfAsync: EmployeeId must be positive, OutputFilePath non-blank, and
        /// FromDate not after ToDate once both are truncated to dates; Auth is optional.
        /// </summary>
        public sealed class GenerateEmployeeStatementRequest
        {
            public int EmployeeId { get; init; }
            public DateTime FromDate { get; init; }
            public DateTime ToDate { get; init; }
            public AuthContext? Auth { get; init; }
            public string OutputFilePath { get; init; } = string.Empty;
        }

        /// <summary>
        /// Branding carried into the report; either byte array may be null, and the rendering skips
        /// that image.
        /// </summary>
        private sealed class IdentityInfo
        {
            public string OfficeName { get; init; } = "وثيق";
            public byte[]? LogoBytes { get; init; }
            public byte[]? QrBytes { get; init; }
        }

        /// <summary>
        /// One statement row. Only Balance can be set after construction; it is filled during the
        /// running-balance pass, and IsOpening marks the synthetic opening row whose amount cells
        /// print blank.
        /// </summary>
        private sealed class Movement
        {
            public DateTime Date { get; init; }
            public int SortOrder { get; init; }
            public string Type { get; init; } = string.Empty;
            public string Reference { get; init; } = string.Empty;
            public string RelatedTo { get; init; } = string.Empty;
            public string PaymentAccount { get; init; } = string.Empty;
            public string Description { get; init; } = string.Empty;
            public decimal Earning { get; init; }
            public decimal Deduction { get; init; }
            public decimal Paid { get; init; }
            public bool IsOpening { get; init; }
            public decimal Balance { get; set; }
        }

        /// <summary>
        /// Everything the PDF layout reads; Rows already holds the opening row, if any, and the
        /// period movements with their running balances, in display order.
        /// </summary>
        private sealed class ReportModel
        {
            public Employee Employee { get; init; } = new();
            public IdentityInfo Identity { get; init; } = new();
            public string PeriodText { get; init; } = string.Empty;
            public string IssuedAtText { get; init; } = string.Empty;
            public string Reference { get; init; } = string.Empty;
            public decimal OpeningBalance { get; init; }
            public decimal TotalSalaries { get; init; }
            public decimal TotalRewards { get; init; }
            public decimal TotalDeductions { get; init; }
            public decimal TotalPaid { get; init; }
            public decimal ClosingBalance { get; init; }
            public IReadOnlyList<Movement> Rows { get; init; } = Array.Empty<Movement>();
        }
    }
}
