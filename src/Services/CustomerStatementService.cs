/*
 * Builds a client account statement as a landscape PDF and returns the output path. ExportPdfAsync
 * validates the request, resolves the caller, loads the customer and checks that the caller may
 * issue the statement before it reads anything else. It then loads the office identity (logo, QR
 * image, office name) and builds a ReportModel from the customer's full history of installments,
 * receipts and expenses. From that model it derives an opening balance, running balances and
 * totals, and QuestPDF renders the model to the file. The static font family chosen by
 * ConfigureQuestPdf is shared state that GeneratePdf reads, so configuration must run before
 * rendering.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using QRCoder;
using QuestPDF.Drawing;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using QuestPDF.Helpers;
using IxreNor.Entities;
using IxreNor.Helpers;
using IxreNor.Helpers.Qr;
using IxreNor.Infrastructure;
using IxreNor.Infrastructure.Auth;

namespace IxreNor.Services
{
    /// <summary>
    /// Holds only the database context per instance; everything after the queries is static and
    /// works on the in-memory ReportModel.
    /// </summary>
    public sealed class CustomerStatementService
    {
        /// <summary>
        /// Fixed Arabic notice printed beneath the QR code in the verification block; it is passed
        /// to the PDF as is, without PrepareDisplayText.
        /// </summary>
        private const string VerificationPhrase = "هذه الوثيقة صادرة إلكترونيًا من نظام وثيق لإدارة أعمال المحاماة. للتحقق من صحة الوثيقة يرجى مسح رمز QR ومراسلة مصدر الوثيقة.";
        /// <summary>
        /// Static and so shared by every instance and every export; ConfigureQuestPdf sets it only
        /// while it is empty, so the first choice persists for the life of the process, and
        /// GeneratePdf applies it as the page font when it is not blank.
        /// </summary>
        private static string? _defaultArabicFontFamily;

        /// <summary>
        /// The Unicode bidirectional marks, embeddings, overrides and isolates; Sanitize drops
        /// every occurrence of these before text reaches the PDF.
        /// </summary>
        private static readonly char[] PdfDirectionalControlChars =
        {
            '\u200E', '\u200F', '\u202A', '\u202B', '\u202C', '\u202D', '\u202E',
            '\u2066', '\u2067', '\u2068', '\u2069'
        };

        /// <summary>
        /// Every read uses AsNoTracking, and this service never saves changes.
        /// </summary>
        private readonly AppDbContext _db;

        public CustomerStatementService(AppDbContext db)
        {
            _db = db;
        }

        /// <summary>
        /// The order matters: the customer is loaded before authorization because the owner lawyer
        /// id comes from that row, and identity and report data are loaded only after authorization
        /// succeeds. The returned string is the same path the caller passed in.
        /// </summary>
        public async Task<string> ExportPdfAsync(GenerateCustomerStatementRequest request, CancellationToken ct = default)
        {
            if (request == null)
                throw new ArgumentNullException(nameof(request));
            if (request.CustomerId <= 0)
                throw new ArgumentException("رقم العميل غير صالح.", nameof(request));
            if (string.IsNullOrWhiteSpace(request.OutputFilePath))
                throw new ArgumentException("مسار الملف مطلوب.", nameof(request));

            // Both bounds are cut to calendar days and both are inclusive, so a single-day
            // statement uses the same date twice.
            var fromDate = request.FromDate.Date;
            var toDate = request.ToDate.Date;
            if (fromDate > toDate)
                throw new InvalidOperationException("تاريخ البداية يجب أن يكون قبل أو مساوياً لتاريخ النهاية.");

            // The explicit request context wins; otherwise the current signed-in user is tried,
            // then the ambient AuthContext. A missing context or a non-positive UserId rejects the
            // request.
            var auth = request.Auth ?? AuthService.GetCurrentUser() ?? AuthContext.Current;
            if (auth == null || auth.UserId <= 0)
                throw new UnauthorizedAccessException("غير مسجل الدخول.");

            // An unknown customer id throws InvalidOperationException here, before any permission
            // check runs.
            var customer = await LoadCustomerAsync(request.CustomerId, ct).ConfigureAwait(false);
            await EnsureAuthorizedAsync(auth, customer.OwnerLawyerUserId, ct).ConfigureAwait(false);

            var identity = await LoadIdentityAsync(ct).ConfigureAwait(false);
            var report = await BuildReportAsync(customer, identity, fromDate, toDate, ct).ConfigureAwait(false);
            // GetDirectoryName returns an empty value for a bare file name, and EnsureDirectory
            // then skips creation.
            EnsureDirectory(Path.GetDirectoryName(request.OutputFilePath));

            // Runs on every export and sets process-wide QuestPDF settings; it must come before
            // GeneratePdf, which reads the chosen font family.
            ConfigureQuestPdf();
            GeneratePdf(report, request.OutputFilePath);
            return request.OutputFilePath;
        }

        /// <summary>
        /// Projects only the fields the report needs; a null code or name becomes an empty string,
        /// so later formatting never sees null there.
        /// </summary>
        private async Task<CustomerInfo> LoadCustomerAsync(int customerId, CancellationToken ct)
        {
            return await _db.Customers
                .AsNoTracking()
                .Where(c => c.Id == customerId)
                .Select(c => new CustomerInfo
                {
                    Id = c.Id,
                    Code = c.Code ?? string.Empty,
                    Name = c.Name ?? string.Empty,
                    Email = c.Email,
                    OwnerLawyerUserId = c.PrimaryLawyerUserId
                })
                .FirstOrDefaultAsync(ct)
                .ConfigureAwait(false)
                ?? throw new InvalidOperationException("تعذر العثور على بيانات العميل.");
        }

        private async Task<IdentityInfo> LoadIdentityAsync(CancellationToken ct)
        {
            // When several settings rows exist, the one with the highest Id is used; with no rows
            // settings stays null and every fallback below applies.
            var settings = await _db.IdentitySettings
                .AsNoTracking()
                .OrderByDescending(x => x.Id)
                .FirstOrDefaultAsync(ct)
                .ConfigureAwait(false);

            // An empty stored logo counts as missing, so the brand provider's PNG is used instead.
            byte[]? logo = settings?.LogoBytes;
            if (logo == null || logo.Length == 0)
                logo = await IdentityBrandProvider.GetOfficeLogoPngBytesAsync().ConfigureAwait(false);

            // An empty stored QR image is treated as missing. The image is then generated from the
            // first source that yields a result: the saved snapshot text, the contact URL, the
            // website URL, and finally a vCard built from the contact fields. Each ?? moves to the
            // next source when a call returns null.
            byte[]? qr = settings?.UnifiedQrPng;
            if (qr == null || qr.Length == 0)
            {
                // Without a settings row no QR is generated, QrBytes stays null and
                // BuildVerification leaves the image out.
                if (settings != null)
                {
                    qr = QrService.GeneratePng(settings.UnifiedQrSourceSnapshot, 10, QRCodeGenerator.ECCLevel.M)
                        ?? QrService.GeneratePng(settings.UnifiedContactUrl, 10, QRCodeGenerator.ECCLevel.M)
                        ?? QrService.GeneratePng(settings.WebsiteUrl, 10, QRCodeGenerator.ECCLevel.M)
                        ?? QrService.GenerateVCardPng(
                            settings.ArabicName,
                            settings.Phone,
                            settings.Mobile,
                            settings.Email,
                            settings.WebsiteUrl,
                            10,
                            QRCodeGenerator.ECCLevel.M,
                            settings.WhatsAppUrl,
                            settings.TwitterUrl,
                            settings.FacebookUrl,
                            settings.LinkedInUrl,
                            settings.YouTubeUrl,
                            settings.InstagramUrl,
                            settings.TelegramUrl,
                            settings.TikTokUrl);
                }
            }

            // A blank or missing Arabic name falls back to the fixed default, and a present name
            // is trimmed.
            return new IdentityInfo
            {
                OfficeName = string.IsNullOrWhiteSpace(settings?.ArabicName) ? "وثيق" : settings!.ArabicName.Trim(),
                LogoBytes = logo,
                QrBytes = qr
            };
        }

        /// <summary>
        /// Checks run in a fixed order. Admin-like callers pass even when the customer has no owner
        /// lawyer. Everyone else needs a positive owner id and must either be that owner or manage
        /// a team that holds the owner as an active member; every other case throws
        /// UnauthorizedAccessException.
        /// </summary>
        private async Task EnsureAuthorizedAsync(AuthContext auth, int? ownerLawyerUserId, CancellationToken ct)
        {
            if (IsAdminLike(auth))
                return;

            if (!ownerLawyerUserId.HasValue || ownerLawyerUserId.Value <= 0)
                throw new UnauthorizedAccessException("لا يمكن إصدار كشف الحساب لهذا العميل لعدم اكتمال بيانات المحامي المالك.");

            if (ownerLawyerUserId.Value == auth.UserId)
                return;

            if (await IsTeamManagerOverOwnerAsync(auth, ownerLawyerUserId.Value, ct).ConfigureAwait(false))
                return;

            throw new UnauthorizedAccessException("لا تملك صلاحية إصدار كشف الحساب لهذا العميل.");
        }

        /// <summary>
        /// Returns false at once for callers with no team-manager flag or role, so ordinary users
        /// never reach the database query.
        /// </summary>
        private async Task<bool> IsTeamManagerOverOwnerAsync(AuthContext auth, int ownerLawyerUserId, CancellationToken ct)
        {
            if (!IsTeamManagerLike(auth))
                return false;

            if (ownerLawyerUserId == auth.UserId)
                return true;

            try
            {
                // Checks the team-member list already held on the auth context first, which avoids
                // a query when the owner is listed there.
                if (auth.MyTeamMemberIds != null && auth.MyTeamMemberIds.Count > 0 && auth.MyTeamMemberIds.Contains(ownerLawyerUserId))
                    return true;
            }
            catch
            {
            }

            // Uses positive, distinct lead-team ids; for example LeadTeamIds of 0, 4, 4 becomes
            // the single id 4.
            var leadTeams = auth.LeadTeamIds?.Where(x => x > 0).Distinct().ToList() ?? new List<int>();
            // A team lead with no lead-team ids falls back to all of their team ids.
            if (leadTeams.Count == 0 && auth.IsTeamLead)
                leadTeams = auth.TeamIds?.Where(x => x > 0).Distinct().ToList() ?? new List<int>();

            if (leadTeams.Count == 0)
                return false;

            // True only when an active membership row ties the owner to one of the caller's lead
            // teams, and the check runs in the database as a single existence query.
            return await _db.TeamMembers
                .AsNoTracking()
                .AnyAsync(tm => leadTeams.Contains(tm.TeamId) && tm.UserId == ownerLawyerUserId && tm.IsActive, ct)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Loads the customer's whole history rather than only the period, because the opening
        /// balance needs every movement dated before fromDate. Contracts and cases supply both
        /// counts for the customer card and the labels used in RelatedTo.
        /// </summary>
        private async Task<ReportModel> BuildReportAsync(CustomerInfo customer, IdentityInfo identity, DateTime fromDate, DateTime toDate, CancellationToken ct)
        {
            var contracts = await _db.Contracts
                .AsNoTracking()
                .Where(c => c.CustomerId == customer.Id)
                .Select(c => new { c.Id, c.ContractNumber })
                .ToListAsync(ct)
                .ConfigureAwait(false);

            var contractIds = contracts.Select(x => x.Id).ToList();
            // A blank contract number is replaced by a label built from the contract id, so every
            // loaded contract has a display label.
            var contractNumbers = contracts.ToDictionary(
                x => x.Id,
                x => string.IsNullOrWhiteSpace(x.ContractNumber) ? $"عقد #{x.Id}" : x.ContractNumber.Trim());

            var cases = await _db.LegalCases
                .AsNoTracking()
                .Where(c => c.CustomerId == customer.Id)
                .Select(c => new { c.Id, c.CaseNumber })
                .ToListAsync(ct)
                .ConfigureAwait(false);

            var caseIds = cases.Select(x => x.Id).ToList();
            // Case labels follow the same rule: a blank case number becomes a label built from the
            // case id.
            var caseNumbers = cases.ToDictionary(
                x => x.Id,
                x => string.IsNullOrWhiteSpace(x.CaseNumber) ? $"قضية #{x.Id}" : x.CaseNumber.Trim());

            // The query is skipped when the customer has no contracts. Canceled installments and
            // those with a zero or negative amount due are excluded at the database.
            var installments = contractIds.Count == 0
                ? new List<PaymentTransaction>()
                : await _db.PaymentTransactions
                    .AsNoTracking()
                    .Where(pt => contractIds.Contains(pt.ContractId) &&
                                 !pt.IsCanceled &&
                                 pt.AmountDue > 0m)
                    .ToListAsync(ct)
                    .ConfigureAwait(false);

            // Receipts are matched by customer id alone, so a receipt counts even when it has no
            // contract.
            var receipts = await _db.ReceiptVouchers
                .AsNoTracking()
                .Where(rv => rv.CustomerId == customer.Id)
                .ToListAsync(ct)
                .ConfigureAwait(false);

            // With no cases, only vouchers tied directly to the customer are loaded. Otherwise a
            // single OR query also takes vouchers linked to any of the customer's cases, so a
            // voucher matching both conditions still appears once. Canceled and zero-amount
            // vouchers are filtered later by ShouldIncludeExpense.
            var expenses = caseIds.Count == 0
                ? await _db.ExpenseVouchers
                    .AsNoTracking()
                    .Where(ev => ev.CustomerId == customer.Id)
                    .ToListAsync(ct)
                    .ConfigureAwait(false)
                : await _db.ExpenseVouchers
                    .AsNoTracking()
                    .Where(ev =>
                        (ev.CustomerId.HasValue && ev.CustomerId.Value == customer.Id) ||
                        (ev.LegalCaseId.HasValue && caseIds.Contains(ev.LegalCaseId.Value))
                    )
                    .ToListAsync(ct)
                    .ConfigureAwait(false);

            // Capacity is sized for one movement per loaded record; expenses dropped by
            // ShouldIncludeExpense just leave it unused.
            var movements = new List<Movement>(installments.Count + receipts.Count + expenses.Count);
            AppendInstallmentMovements(movements, installments, contractNumbers);
            AppendReceiptMovements(movements, receipts, contractNumbers);
            AppendExpenseMovements(movements, expenses, caseNumbers, customer.Name);

            // Same-day movements are ordered installment due (10), then receipt (20), then expense
            // (30), then by reference ignoring case. This order fixes the sequence of running
            // balances printed on that day.
            var orderedMovements = movements
                .OrderBy(x => x.Date)
                .ThenBy(x => x.SortOrder)
                .ThenBy(x => x.Reference, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Debit minus credit for everything before the period; a positive value means the
            // customer owes. Example: a 1000 installment and a 400 receipt before fromDate give
            // 600.
            var openingBalance = orderedMovements
                .Where(x => x.Date.Date < fromDate)
                .Sum(x => x.Debit - x.Credit);

            // Both ends are inclusive and compared on whole days, matching the truncation done in
            // ExportPdfAsync.
            var filtered = orderedMovements
                .Where(x => x.Date.Date >= fromDate && x.Date.Date <= toDate)
                .ToList();

            var rows = new List<Movement>();
            var runningBalance = openingBalance;
            // An opening row is added when there is a carried balance or when the period has no
            // movements, so the table is never empty. The row has no debit or credit, and its
            // balance equals the opening balance.
            if (openingBalance != 0m || filtered.Count == 0)
            {
                rows.Add(new Movement
                {
                    Date = fromDate,
                    Type = "رصيد افتتاحي",
                    Reference = "-",
                    RelatedTo = "بداية الفترة",
                    Description = openingBalance == 0m
                        ? "لا يوجد رصيد سابق قبل بداية الفترة."
                        : "رصيد افتتاحي محسوب من الحركات السابقة على بداية الفترة.",
                    IsOpening = true,
                    Balance = openingBalance
                });
            }

            // Balance is the one settable Movement member, and it is written here on the period
            // rows only. Example: opening 600, then a 500 installment gives 1100, then a 300
            // receipt gives 800.
            foreach (var item in filtered)
            {
                runningBalance += item.Debit - item.Credit;
                item.Balance = runningBalance;
                rows.Add(item);
            }

            // The issue time drives both the printed timestamp and the report reference, so the
            // two always agree.
            var issuedAt = ToKsaFromStoredUtc(DateTime.UtcNow);
            // Totals cover the period rows only; ClosingBalance then equals the last running
            // balance, e.g. 600 + 500 − 300 = 800.
            var totalDebit = filtered.Sum(x => x.Debit);
            var totalCredit = filtered.Sum(x => x.Credit);

            return new ReportModel
            {
                Customer = customer,
                Identity = identity,
                PeriodText = $"من {FormatArabicLongDate(fromDate)} إلى {FormatArabicLongDate(toDate)}",
                IssuedAtText = issuedAt.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture),
                Reference = BuildReference(customer.Code, customer.Id, issuedAt),
                ContractsCount = contracts.Count,
                CasesCount = cases.Count,
                OpeningBalance = openingBalance,
                TotalDebit = totalDebit,
                TotalCredit = totalCredit,
                ClosingBalance = openingBalance + totalDebit - totalCredit,
                Rows = rows
            };
        }

        /// <summary>
        /// Each installment becomes a debit for its amount due, dated by its due date. The
        /// reference uses the sequence number, or "-" when that number is zero or negative.
        /// </summary>
        private static void AppendInstallmentMovements(
            List<Movement> movements,
            IReadOnlyCollection<PaymentTransaction> installments,
            IReadOnlyDictionary<int, string> contractNumbers)
        {
            foreach (var item in installments)
            {
                // Falls back to an id-based label when the installment's contract is not among the
                // customer's contracts.
                var relatedTo = contractNumbers.TryGetValue(item.ContractId, out var contractNo)
                    ? contractNo
                    : $"عقد #{item.ContractId}";
                var sequence = item.SequenceNo > 0 ? item.SequenceNo.ToString(CultureInfo.InvariantCulture) : "-";
                movements.Add(new Movement
                {
                    Date = NormalizeLocalDate(item.DueDate),
                    SortOrder = 10,
                    Type = "استحقاق قسط",
                    Reference = "قسط " + sequence,
                    RelatedTo = relatedTo,
                    Description = Sanitize($"استحقاق القسط رقم {sequence} من العقد {relatedTo}."),
                    Debit = item.AmountDue
                });
            }
        }

        /// <summary>
        /// Each receipt becomes a credit dated by the day of ReceivedAt after the fixed three-hour
        /// shift. RelatedTo prefers the contract number stored on the receipt, then the label of
        /// its ContractId, then a fixed no-contract label.
        /// </summary>
        private static void AppendReceiptMovements(
            List<Movement> movements,
            IReadOnlyCollection<ReceiptVoucher> receipts,
            IReadOnlyDictionary<int, string> contractNumbers)
        {
            foreach (var item in receipts)
            {
                var relatedTo = string.IsNullOrWhiteSpace(item.ContractNumber)
                    ? (item.ContractId.HasValue && contractNumbers.TryGetValue(item.ContractId.Value, out var fallbackContractNo)
                        ? fallbackContractNo
                        : "بدون عقد")
                    : item.ContractNumber.Trim();
                // The description is built from a fixed prefix, an optional installment text, the
                // contract part and optional notes joined with " - ". Each piece is trimmed.
                var descriptionParts = new StringBuilder();
                descriptionParts.Append("سند قبض ");
                if (!string.IsNullOrWhiteSpace(item.InstallmentText))
                    descriptionParts.Append($"للقسط {item.InstallmentText.Trim()} ");
                descriptionParts.Append(item.ContractId.HasValue ? $"على {relatedTo}" : "بدون عقد");
                if (!string.IsNullOrWhiteSpace(item.Notes))
                    descriptionParts.Append($" - {item.Notes.Trim()}");

                // The payment column shows the account name, or the method text when no account
                // name is set; a blank receipt number gets an id-based reference.
                movements.Add(new Movement
                {
                    Date = ToKsaFromStoredUtc(item.ReceivedAt).Date,
                    SortOrder = 20,
                    Type = "سند قبض",
                    Reference = string.IsNullOrWhiteSpace(item.ReceiptNumber) ? $"قبض #{item.Id}" : item.ReceiptNumber.Trim(),
                    RelatedTo = relatedTo,
                    PaymentAccount = Sanitize(string.IsNullOrWhiteSpace(item.PaymentAccountName) ? item.MethodText : item.PaymentAccountName),
                    Description = Sanitize(descriptionParts.ToString()),
                    Credit = item.Amount
                });
            }
        }

        /// <summary>
        /// Expenses are debits, so they raise what the customer owes, the same way installments do.
        /// </summary>
        private static void AppendExpenseMovements(
            List<Movement> movements,
            IReadOnlyCollection<ExpenseVoucher> expenses,
            IReadOnlyDictionary<int, string> caseNumbers,
            string customerName)
        {
            // ShouldIncludeExpense drops null, zero, negative and canceled vouchers here, after
            // the database query.
            foreach (var expense in expenses.Where(ShouldIncludeExpense))
            {
                // A case id that is not among the customer's cases gets a fixed no-case label
                // rather than throwing.
                var caseLabel = expense.LegalCaseId.HasValue && caseNumbers.TryGetValue(expense.LegalCaseId.Value, out var caseNo)
                    ? caseNo
                    : "بدون قضية";
                // Vouchers linked to a case show the case label; vouchers without a case show the
                // customer's name.
                var relatedTo = expense.LegalCaseId.HasValue ? caseLabel : customerName;
                movements.Add(new Movement
                {
                    Date = NormalizeLocalDate(expense.VoucherDate),
                    SortOrder = 30,
                    Type = "سند صرف",
                    Reference = string.IsNullOrWhiteSpace(expense.VoucherNo) ? $"صرف #{expense.Id}" : expense.VoucherNo.Trim(),
                    RelatedTo = Sanitize(relatedTo),
                    PaymentAccount = Sanitize(string.IsNullOrWhiteSpace(expense.PaymentAccountName) ? expense.PaymentMethod : expense.PaymentAccountName),
                    Description = Sanitize(BuildExpenseDescription(expense, caseLabel)),
                    Debit = expense.TotalAmount
                });
            }
        }

        /// <summary>
        /// Renders the whole report in one synchronous call and writes it directly to
        /// outputFilePath. The header and footer are drawn on every page, and the content flows
        /// across as many pages as it needs.
        /// </summary>
        private static void GeneratePdf(ReportModel model, string outputFilePath)
        {
            var report = model;
            Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(PageSizes.A4.Landscape());
                    page.Margin(24);
                    // All text defaults to right-to-left at size 10. The font family is set only
                    // when ConfigureQuestPdf found one; otherwise QuestPDF's default font is used.
                    page.DefaultTextStyle(style =>
                    {
                        var s = style.DirectionFromRightToLeft().FontSize(10);
                        if (!string.IsNullOrWhiteSpace(_defaultArabicFontFamily))
                            s = s.FontFamily(_defaultArabicFontFamily);
                        return s;
                    });

                    page.Header().Element(c => BuildHeader(c, report));
                    page.Content().Element(c => BuildContent(c, report));
                    page.Footer().Element(c => BuildFooter(c, report));
                });
            }).GeneratePdf(outputFilePath);
        }

        /// <summary>
        /// Three relative columns in the ratio 1.1 : 2 : 1.4 hold the logo, the title block and the
        /// office name with the reference. A gold rule sits below them.
        /// </summary>
        private static void BuildHeader(QuestPDF.Infrastructure.IContainer container, ReportModel report)
        {
            container.Column(col =>
            {
                col.Spacing(6f);
                col.Item().Row(row =>
                {
                    // The logo is drawn only when bytes exist; otherwise the column stays empty
                    // and keeps its width.
                    row.RelativeItem(1.1f).AlignLeft().Column(logo =>
                    {
                        if (report.Identity.LogoBytes is { Length: > 0 })
                            logo.Item().Height(44).Image(report.Identity.LogoBytes).FitArea();
                    });
                    row.RelativeItem(2f).AlignCenter().Column(center =>
                    {
                        center.Item().Text("كشف حساب عميل").FontSize(18).SemiBold().FontColor("#060C22");
                        center.Item().PaddingTop(2).Text(PrepareDisplayText(report.PeriodText)).FontSize(10).FontColor("#444444");
                        center.Item().PaddingTop(1).Text(PrepareDisplayText("تاريخ الإصدار: " + report.IssuedAtText)).FontSize(10).FontColor("#444444");
                    });
                    row.RelativeItem(1.4f).AlignRight().Column(right =>
                    {
                        right.Item().Text(PrepareDisplayText(report.Identity.OfficeName)).FontSize(13).SemiBold().FontColor("#060C22");
                        right.Item().PaddingTop(2).Text(PrepareDisplayText("مرجع التقرير: " + report.Reference)).FontSize(9).FontColor("#555555");
                    });
                });
                col.Item().LineHorizontal(0.7f).LineColor("#C7A212");
            });
        }

        /// <summary>
        /// EnsureSpace(180) moves the verification block to a new page when less than 180 points
        /// remain, so it is not split.
        /// </summary>
        private static void BuildContent(QuestPDF.Infrastructure.IContainer container, ReportModel report)
        {
            container.PaddingTop(10).Column(col =>
            {
                col.Spacing(10);
                col.Item().Element(c => BuildCustomerCard(c, report));
                col.Item().Element(c => BuildSummaryRow(c, report));
                col.Item().Element(c => BuildMovements(c, report));
                col.Item().EnsureSpace(180).Element(c => BuildVerification(c, report));
            });
        }

        /// <summary>
        /// The table has four equal columns and receives eight cells, which fill two rows in the
        /// order added. The first row is spacer, number, name, spacer, and the second is email,
        /// contract count, case count, period.
        /// </summary>
        private static void BuildCustomerCard(QuestPDF.Infrastructure.IContainer container, ReportModel report)
        {
            container
                .Border(1).BorderColor("#E5E7EB")
                .Background("#FAFBFC")
                .Padding(8)
                .Column(col =>
                {
                    col.Spacing(4);
                    col.Item().Text("بيانات العميل").FontSize(12).SemiBold().FontColor("#183153");
                    col.Item().Table(table =>
                    {
                        table.ColumnsDefinition(columns =>
                        {
                            columns.RelativeColumn(1);
                            columns.RelativeColumn(1);
                            columns.RelativeColumn(1);
                            columns.RelativeColumn(1);
                        });
                        // Spacers have the same 42-point minimum height as the info cells, so both
                        // rows line up.
                        AddInfoSpacer(table);
                        AddInfo(table, "رقم العميل", report.Customer.Code);
                        AddInfo(table, "اسم العميل", report.Customer.Name);
                        AddInfoSpacer(table);
                        AddInfo(table, "البريد الإلكتروني", report.Customer.Email);
                        AddInfo(table, "عدد العقود", report.ContractsCount.ToString(CultureInfo.InvariantCulture));
                        AddInfo(table, "عدد القضايا", report.CasesCount.ToString(CultureInfo.InvariantCulture));
                        AddInfo(table, "الفترة", report.PeriodText);
                    });
                });
        }

        /// <summary>
        /// Four equal boxes show opening balance, period debit, period credit and closing balance.
        /// Balances carry a debit or credit label, and totals carry only a currency suffix.
        /// </summary>
        private static void BuildSummaryRow(QuestPDF.Infrastructure.IContainer container, ReportModel report)
        {
            container.Row(row =>
            {
                row.Spacing(8);
                // Eight-digit colours put the alpha byte first, so 0F gives each box a faint tint.
                AddSummary(row.RelativeItem(), "الرصيد الافتتاحي", FormatBalance(report.OpeningBalance), "#0F1F77B4");
                AddSummary(row.RelativeItem(), "إجمالي مدين الفترة", FormatCurrency(report.TotalDebit), "#0F2E7D32");
                AddSummary(row.RelativeItem(), "إجمالي دائن الفترة", FormatCurrency(report.TotalCredit), "#0FF57C00");
                AddSummary(row.RelativeItem(), "الرصيد الختامي", FormatBalance(report.ClosingBalance), "#0FC62828");
            });
        }

        /// <summary>
        /// Nine relative columns are listed in the same order as the nine header cells and the nine
        /// AddBody calls per row. A change to one list must be matched in the other two, or cells
        /// shift into the wrong columns.
        /// </summary>
        private static void BuildMovements(QuestPDF.Infrastructure.IContainer container, ReportModel report)
        {
            container
                .Border(1).BorderColor("#E5E7EB")
                .Padding(8)
                .Column(col =>
                {
                    col.Spacing(8);
                    col.Item().Text("حركات كشف الحساب").FontSize(13).SemiBold().FontColor("#183153");
                    col.Item().Table(table =>
                    {
                        table.ColumnsDefinition(columns =>
                        {
                            columns.RelativeColumn(0.75f);
                            columns.RelativeColumn(0.85f);
                            columns.RelativeColumn(0.95f);
                            columns.RelativeColumn(1.10f);
                            columns.RelativeColumn(1.85f);
                            columns.RelativeColumn(0.90f);
                            columns.RelativeColumn(0.80f);
                            columns.RelativeColumn(0.80f);
                            columns.RelativeColumn(1.05f);
                        });

                        // QuestPDF repeats table header cells at the top of each page the table
                        // spans.
                        table.Header(header =>
                        {
                            AddHeader(header, "التاريخ");
                            AddHeader(header, "نوع الحركة");
                            AddHeader(header, "المرجع");
                            AddHeader(header, "العقد / القضية");
                            AddHeader(header, "البيان");
                            AddHeader(header, "وسيلة الدفع");
                            AddHeader(header, "مدين");
                            AddHeader(header, "دائن");
                            AddHeader(header, "الرصيد");
                        });

                        // Rows arrive already in display order, with the opening row first when it
                        // exists.
                        foreach (var item in report.Rows)
                        {
                            // The opening row gets its own background colour and bold text in
                            // every cell.
                            var bg = item.IsOpening ? "#FFF9FBFF" : "#FFFFFFFF";
                            AddBody(table, item.Date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture), bg, true, item.IsOpening);
                            AddBody(table, item.Type, bg, true, item.IsOpening);
                            AddBody(table, item.Reference, bg, true, item.IsOpening);
                            AddBody(table, item.RelatedTo, bg, true, item.IsOpening);
                            AddBody(table, item.Description, bg, false, item.IsOpening);
                            AddBody(table, item.PaymentAccount, bg, true, item.IsOpening);
                            // The opening row leaves debit and credit blank, and FormatAmount also
                            // blanks zero amounts on normal rows.
                            AddBody(table, item.IsOpening ? string.Empty : FormatAmount(item.Debit), bg, true, item.IsOpening);
                            AddBody(table, item.IsOpening ? string.Empty : FormatAmount(item.Credit), bg, true, item.IsOpening);
                            // The balance cell is always bold, whatever the row type.
                            AddBody(table, FormatBalance(item.Balance), bg, true, true);
                        }
                    });
                });
        }

        /// <summary>
        /// A gold rule, a title, the QR image when present and the fixed notice are centered; the
        /// notice is capped at 420 points wide.
        /// </summary>
        private static void BuildVerification(QuestPDF.Infrastructure.IContainer container, ReportModel report)
        {
            container.PaddingTop(8).Column(col =>
            {
                col.Spacing(10);
                col.Item().LineHorizontal(0.6f).LineColor("#C7A212");
                col.Item().AlignCenter().Text("التحقق من صحة الوثيقة").FontSize(13).SemiBold().FontColor("#183153");
                // The QR image is left out entirely when no bytes were stored or generated.
                if (report.Identity.QrBytes is { Length: > 0 })
                    col.Item().AlignCenter().Width(110).Height(110).Image(report.Identity.QrBytes).FitArea();
                col.Item().AlignCenter().MaxWidth(420).Text(text =>
                {
                    text.AlignCenter();
                    text.Span(VerificationPhrase).FontSize(10).FontColor("#444444");
                });
            });
        }

        /// <summary>
        /// Repeats on every page: office name, report reference and a page counter, with a fixed
        /// issuing line below.
        /// </summary>
        private static void BuildFooter(QuestPDF.Infrastructure.IContainer container, ReportModel report)
        {
            container.Column(col =>
            {
                col.Spacing(4);
                col.Item().LineHorizontal(0.5f).LineColor("#D5D9E0");
                col.Item().Row(row =>
                {
                    row.RelativeItem().AlignRight().Text(PrepareDisplayText(report.Identity.OfficeName)).FontSize(8.5f).FontColor("#555555");
                    row.RelativeItem().AlignCenter().Text(PrepareDisplayText("مرجع التقرير: " + report.Reference)).FontSize(8.5f).FontColor("#555555");
                    row.RelativeItem().AlignLeft().Text(text =>
                    {
                        text.DefaultTextStyle(style => style.FontSize(8.5f).FontColor("#555555"));
                        text.Span("صفحة ");
                        // QuestPDF fills CurrentPageNumber and TotalPages at render time, giving
                        // "page X of Y".
                        text.CurrentPageNumber();
                        text.Span(" من ");
                        text.TotalPages();
                    });
                });
                col.Item().AlignCenter().Text("صادر إلكترونيًا من نظام وثيق لإدارة أعمال المحاماة").FontSize(8).FontColor("#666666");
            });
        }

        /// <summary>
        /// A blank value is shown as "-", and others are trimmed. The 42-point minimum height
        /// matches AddInfoSpacer.
        /// </summary>
        private static void AddInfo(TableDescriptor table, string title, string value)
        {
            table.Cell().Padding(2).Element(c =>
            {
                c.Border(1)
                    .BorderColor("#E7EBF0")
                    .PaddingVertical(5)
                    .PaddingHorizontal(6)
                    .MinHeight(42)
                    .Column(col =>
                    {
                        col.Spacing(1);
                        col.Item().Text(PrepareDisplayText(title)).FontSize(8.5f).FontColor("#6B7280");
                        col.Item().Text(PrepareDisplayText(string.IsNullOrWhiteSpace(value) ? "-" : value.Trim()))
                           .FontSize(9.5f)
                           .SemiBold()
                           .FontColor("#060C22");
                    });
            });
        }

        /// <summary>
        /// Adds an empty cell that takes up a table slot so the next cells move to the following
        /// positions.
        /// </summary>
        private static void AddInfoSpacer(TableDescriptor table)
        {
            table.Cell().Padding(2).Element(c => c.MinHeight(42));
        }

        /// <summary>
        /// The background is the tint passed by BuildSummaryRow; both the title and the value go
        /// through PrepareDisplayText.
        /// </summary>
        private static void AddSummary(QuestPDF.Infrastructure.IContainer container, string title, string value, string background)
        {
            container
                .Background(background)
                .Border(1)
                .BorderColor("#D8DEE9")
                .PaddingVertical(8)
                .PaddingHorizontal(10)
                .MinHeight(52)
                .Column(col =>
                {
                    col.Spacing(2);
                    col.Item().Text(PrepareDisplayText(title)).FontSize(10).FontColor("#183153");
                    col.Item().Text(PrepareDisplayText(value)).FontSize(12.5f).SemiBold().FontColor("#060C22");
                });
        }

        /// <summary>
        /// Header cells are shaded, bordered, centered both ways and semibold.
        /// </summary>
        private static void AddHeader(TableCellDescriptor header, string text)
        {
            header.Cell()
                .Background("#F3F5F7")
                .Border(1)
                .BorderColor("#E5E7EB")
                .PaddingHorizontal(4)
                .PaddingVertical(5)
                .AlignMiddle()
                .AlignCenter()
                .Text(PrepareDisplayText(text))
                .FontSize(9.5f)
                .SemiBold()
                .FontColor("#060C22");
        }

        /// <summary>
        /// ShowEntire keeps a body cell from being split across a page break. center controls
        /// horizontal centering, and bold applies semibold with a dark blue colour.
        /// </summary>
        private static void AddBody(TableDescriptor table, string text, string background, bool center, bool bold)
        {
            var cell = table.Cell()
                .ShowEntire()
                .Background(background)
                .BorderBottom(1)
                .BorderColor("#ECEFF3")
                .PaddingHorizontal(4)
                .PaddingVertical(4)
                .AlignMiddle();

            if (center)
                cell = cell.AlignCenter();

            // All cell text goes through PrepareDisplayText, so directional control characters
            // are dropped before layout.
            var span = cell.Text(PrepareDisplayText(text)).FontSize(8.5f);
            if (bold)
                span.SemiBold().FontColor("#183153");
        }

        /// <summary>
        /// Global settings are reapplied on every call, and turning off the glyph check lets text
        /// render even when a registered font lacks some characters. Fonts are collected from
        /// Assets/Fonts under the application base directory and then under the current directory.
        /// The default family is picked from the file names.
        /// </summary>
        private static void ConfigureQuestPdf()
        {
            QuestPDF.Settings.License = LicenseType.Community;
            QuestPDF.Settings.CheckIfAllTextGlyphsAreAvailable = false;

            try
            {
                var fontPaths = new List<string>();
                // A null base directory becomes empty, and only the relative lookup below then
                // runs.
                var baseDir = AppDomain.CurrentDomain.BaseDirectory ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(baseDir))
                {
                    var bundledFonts = Path.Combine(baseDir, "Assets", "Fonts");
                    if (Directory.Exists(bundledFonts))
                    {
                        fontPaths.AddRange(Directory.GetFiles(bundledFonts, "*.ttf", SearchOption.TopDirectoryOnly));
                        fontPaths.AddRange(Directory.GetFiles(bundledFonts, "*.otf", SearchOption.TopDirectoryOnly));
                    }
                }

                // fallback للمسار النسبي في حال التشغيل من المجلد الجذر.
                var relativeFonts = Path.Combine("Assets", "Fonts");
                if (Directory.Exists(relativeFonts))
                {
                    fontPaths.AddRange(Directory.GetFiles(relativeFonts, "*.ttf", SearchOption.TopDirectoryOnly));
                    fontPaths.AddRange(Directory.GetFiles(relativeFonts, "*.otf", SearchOption.TopDirectoryOnly));
                }

                // Distinct ignores case, so one folder reached by both lookups is registered only
                // once.
                foreach (var fontPath in fontPaths.Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    // A font that fails to open or register is skipped, and the loop continues
                    // with the next file.
                    try { using var fontStream = File.OpenRead(fontPath); FontManager.RegisterFont(fontStream); } catch { }
                    var fontFile = Path.GetFileName(fontPath) ?? string.Empty;
                    // Files come in directory enumeration order. The first file name matching
                    // either prefix sets the family, and later matches are ignored because the
                    // field is no longer empty.
                    if (string.IsNullOrWhiteSpace(_defaultArabicFontFamily) &&
                        fontFile.StartsWith("Cairo", StringComparison.OrdinalIgnoreCase))
                    {
                        _defaultArabicFontFamily = "Cairo";
                    }
                    if (string.IsNullOrWhiteSpace(_defaultArabicFontFamily) &&
                        fontFile.StartsWith("NotoSansArabic", StringComparison.OrdinalIgnoreCase))
                    {
                        _defaultArabicFontFamily = "Noto Sans Arabic";
                    }
                }

                // When no matching file was found, the family name is still set to the first
                // default. This also happens when the search itself throws.
                _defaultArabicFontFamily ??= "Cairo";
            }
            catch
            {
                _defaultArabicFontFamily ??= "Cairo";
            }
        }

        /// <summary>
        /// True when any admin, system or edit-all flag is set, or when the context reports any of
        /// the listed role names.
        /// </summary>
        private static bool IsAdminLike(AuthContext auth)
        {
            return auth.IsAdmin ||
                   auth.IsSystem ||
                   auth.CanEditAll ||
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
        /// True for the team-lead flag or any of the listed manager role names; passing this check
        /// alone does not grant access.
        /// </summary>
        private static bool IsTeamManagerLike(AuthContext auth)
        {
            return auth.IsTeamLead ||
                   auth.HasRole("Team.Manager") ||
                   auth.HasRole("TeamManager") ||
                   auth.HasRole("team_manager") ||
                   auth.HasRole("manager");
        }

        /// <summary>
        /// Rejects null vouchers and amounts of zero or less. It then rejects four status values
        /// (English and Arabic spellings of canceled or deleted), compared after trimming and
        /// ignoring case; a null or blank status counts as active.
        /// </summary>
        private static bool ShouldIncludeExpense(ExpenseVoucher voucher)
        {
            if (voucher == null || voucher.TotalAmount <= 0m)
                return false;

            var status = (voucher.Status ?? string.Empty).Trim();
            return !status.Equals("Cancelled", StringComparison.OrdinalIgnoreCase) &&
                   !status.Equals("Canceled", StringComparison.OrdinalIgnoreCase) &&
                   !status.Equals("ملغي", StringComparison.OrdinalIgnoreCase) &&
                   !status.Equals("محذوف", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Joins the expense type (or a default word), the case label when the voucher has a case,
        /// then " - description" and " - " plus an invoice label, leaving out each part that is
        /// blank.
        /// </summary>
        private static string BuildExpenseDescription(ExpenseVoucher voucher, string caseLabel)
        {
            var baseText = string.IsNullOrWhiteSpace(voucher.ExpenseType) ? "مصروف" : voucher.ExpenseType.Trim();
            var extra = string.IsNullOrWhiteSpace(voucher.Description) ? string.Empty : " - " + voucher.Description.Trim();
            var invoice = string.IsNullOrWhiteSpace(voucher.InvoiceNo) ? string.Empty : " - فاتورة " + voucher.InvoiceNo.Trim();
            return voucher.LegalCaseId.HasValue
                ? $"{baseText} على {caseLabel}{extra}{invoice}"
                : $"{baseText}{extra}{invoice}";
        }

        /// <summary>
        /// Combines a fixed prefix, the customer code and a 14-digit timestamp in the form
        /// yyyyMMddHHmmss. Because it includes seconds, exports for the same customer in different
        /// seconds get different references.
        /// </summary>
        private static string BuildReference(string code, int customerId, DateTime issuedAtKsa)
        {
            // A blank code becomes "C" plus the id padded to six digits, e.g. id 42 gives C000042.
            var safeCode = string.IsNullOrWhiteSpace(code) ? $"C{customerId:D6}" : code.Trim();
            return $"WTHQ-SOA-{safeCode}-{issuedAtKsa:yyyyMMddHHmmss}";
        }

        private static DateTime NormalizeLocalDate(DateTime value)
        {
            // A default DateTime is shown as today, so an unset due date or voucher date lands in
            // the current day.
            if (value == default) return DateTime.Today;
            // Local and Unspecified values are taken as already local, and only the time part is
            // removed.
            if (value.Kind != DateTimeKind.Utc) return value.Date;
            // UTC values are shifted by a fixed three hours before truncation; 22:30 UTC falls on
            // the next day.
            return value.AddHours(3).Date;
        }

        private static DateTime ToKsaFromStoredUtc(DateTime value)
        {
            // A default value returns the machine's local now with no shift applied.
            if (value == default) return DateTime.Now;
            if (value.Kind == DateTimeKind.Utc) return value.AddHours(3);
            // Unspecified values are assumed to be stored as UTC, so 21:00 becomes 00:00 of the
            // next day.
            if (value.Kind == DateTimeKind.Unspecified)
                return DateTime.SpecifyKind(value, DateTimeKind.Utc).AddHours(3);
            // Local values are converted to UTC first, then get the same fixed three-hour offset.
            return value.ToUniversalTime().AddHours(3);
        }

        /// <summary>
        /// Zero prints as an empty cell. Other amounts use invariant N2, e.g. 1234.5 gives
        /// 1,234.50.
        /// </summary>
        private static string FormatAmount(decimal amount)
        {
            return amount == 0m ? string.Empty : amount.ToString("N2", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Always prints the number, including zero, followed by a currency suffix.
        /// </summary>
        private static string FormatCurrency(decimal amount)
        {
            return amount.ToString("N2", CultureInfo.InvariantCulture) + " ر.س";
        }

        /// <summary>
        /// The sign becomes a word: positive amounts are labelled debit and negative ones credit,
        /// and the absolute value is printed, so −250 shows as credit 250.00. Zero gets a fixed
        /// balanced label.
        /// </summary>
        private static string FormatBalance(decimal amount)
        {
            if (amount == 0m) return "متوازن 0.00 ر.س";
            var value = Math.Abs(amount).ToString("N2", CultureInfo.InvariantCulture);
            return amount > 0m ? $"مدين {value} ر.س" : $"دائن {value} ر.س";
        }

        private static string FormatArabicLongDate(DateTime value)
        {
            var culture = new CultureInfo("ar-SA");
            // ar-SA defaults to a non-Gregorian calendar in .NET, so the Gregorian calendar is set
            // here to get month names matching the Gregorian month number.
            culture.DateTimeFormat.Calendar = new GregorianCalendar(GregorianCalendarTypes.Localized);
            var monthName = culture.DateTimeFormat.GetMonthName(value.Month);
            // Day and year are formatted with the invariant culture, and only the month name comes
            // from the Arabic culture.
            return $"{value.ToString("dd", CultureInfo.InvariantCulture)} {monthName} {value.ToString("yyyy", CultureInfo.InvariantCulture)}";
        }

        /// <summary>
        /// Strips directional control characters; the PDF's bidirectional layout orders the Latin
        /// and digit runs inside the Arabic text itself.
        /// </summary>
        private static string PrepareDisplayText(string? value)
        {
            return Sanitize(value);
        }

        /// <summary>
        /// Returns an empty string for null, so callers can pass nullable fields directly.
        /// Otherwise it copies the text and drops every character listed in
        /// PdfDirectionalControlChars.
        /// </summary>
        private static string Sanitize(string? value)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;

            var builder = new StringBuilder(value.Length);
            foreach (var ch in value)
            {
                if (Array.IndexOf(PdfDirectionalControlChars, ch) >= 0)
                    continue;
                builder.Append(ch);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Creates the folder and any missing parents; an empty or whitespace path is left alone.
        /// </summary>
        private static void EnsureDirectory(string? folder)
        {
            if (!string.IsNullOrWhiteSpace(folder) && !Directory.Exists(folder))
                Directory.CreateDirectory(folder);
        }

        /// <summary>
        /// Input for ExportPdfAsync. CustomerId must be positive, OutputFilePath must not be blank,
        /// and FromDate must not be after ToDate once both are cut to whole days.
        /// </summary>
        public sealed class GenerateCustomerStatementRequest
        {
            public int CustomerId { get; init; }
            public DateTime FromDate { get; init; }
            public DateTime ToDate { get; init; }
            public string OutputFilePath { get; init; } = string.Empty;
            /// <summary>
            /// When null, ExportPdfAsync falls back to the current user and then to the ambient
            /// context.
            /// </summary>
            public AuthContext? Auth { get; init; }
            public string? ExportedByDisplayName { get; init; }
        }

        /// <summary>
        /// Read-only customer snapshot taken by LoadCustomerAsync and shown on the customer card.
        /// </summary>
        private sealed class CustomerInfo
        {
            public int Id { get; init; }
            public string Code { get; init; } = string.Empty;
            public string Name { get; init; } = string.Empty;
            public string? Email { get; init; }
            /// <summary>
            /// Taken from the customer's primary lawyer. A null or non-positive value denies
            /// everyone who is not admin-like.
            /// </summary>
            public int? OwnerLawyerUserId { get; init; }
        }

        /// <summary>
        /// The defaults apply when no settings row exists. Null image arrays make the header and
        /// verification block leave out their pictures.
        /// </summary>
        private sealed class IdentityInfo
        {
            public string OfficeName { get; init; } = "وثيق";
            public byte[]? LogoBytes { get; init; }
            public byte[]? QrBytes { get; init; }
        }

        /// <summary>
        /// One statement row. Debit adds to the balance and Credit subtracts from it; rows built
        /// from records set only one of the two.
        /// </summary>
        private sealed class Movement
        {
            public DateTime Date { get; init; }
            /// <summary>
            /// Breaks ties between movements on the same date: 10 installment, 20 receipt, 30
            /// expense.
            /// </summary>
            public int SortOrder { get; init; }
            public string Type { get; init; } = string.Empty;
            public string Reference { get; init; } = string.Empty;
            public string RelatedTo { get; init; } = string.Empty;
            public decimal Debit { get; init; }
            public decimal Credit { get; init; }
            /// <summary>
            /// Zero until BuildReportAsync sets it; movements outside the period keep zero because
            /// they are never printed.
            /// </summary>
            public decimal Balance { get; set; }
            public bool IsOpening { get; init; }
            public string PaymentAccount { get; init; } = string.Empty;
            public string Description { get; init; } = string.Empty;
        }

        /// <summary>
        /// Everything the renderer needs, computed up front so that the PDF code does no queries
        /// and no arithmetic beyond formatting.
        /// </summary>
        private sealed class ReportModel
        {
            public CustomerInfo Customer { get; init; } = new();
            public IdentityInfo Identity { get; init; } = new();
            public string PeriodText { get; init; } = string.Empty;
            public string IssuedAtText { get; init; } = string.Empty;
            public string Reference { get; init; } = string.Empty;
            public int ContractsCount { get; init; }
            public int CasesCount { get; init; }
            public decimal OpeningBalance { get; init; }
            public decimal TotalDebit { get; init; }
            public decimal TotalCredit { get; init; }
            public decimal ClosingBalance { get; init; }
            /// <summary>
            /// Contains the optional opening row followed by the in-period movements in date order.
            /// </summary>
            public IReadOnlyList<Movement> Rows { get; init; } = Array.Empty<Movement>();
        }
    }
}
