/*
 * The PDF and Excel exports through the program's own export code on a
 * bootstrapped local-client database: each file is read back (PdfPig for PDF words, ClosedXML for
 * .xlsx) and must hold the rows, the totals and the office name from IdentitySettings. Also the
 * office vCard QR, decoded back from its PNG.
 */
using System.Text;
using ClosedXML.Excel;
using IxreNor.Entities;
using IxreNor.Helpers.Export;
using IxreNor.Helpers.Qr;
using IxreNor.Infrastructure.Auth;
using IxreNor.Services;
using IxreNor.Contracts;
using Microsoft.EntityFrameworkCore;
using SkiaSharp;
using UglyToad.PdfPig;
using Xunit;

namespace IxreNor.Tests;

/// <summary>
/// Runs the export helpers and statement services end to end: each test builds a fresh database
/// through SetUpAsync, stores or passes rows, writes a PDF or .xlsx file and reads it back. PDF
/// checks go through PdfWords, which turns the text layer into a set of normalized words, and
/// AssertPdfHas, which splits each expected phrase into words and looks each one up, so these
/// checks test presence only, not order or position. Excel checks read cells by row and column, or
/// use the joined text from XlsxText when the layout does not matter. SetUpAsync also sets the
/// static CustomersService.ResolveAuthContext hook that CreateCustomerAsync relies on, so it has to
/// run first.
/// </summary>
public class ExportTests
{
    /// <summary>
    /// The office name stored in IdentitySettings; every export is expected to carry it somewhere
    /// in its output.
    /// </summary>
    private const string Office = "مكتب النور للمحاماة";

    /// <summary>
    /// A fresh database with the office identity and an ordinary (non-system) user signed in as an
    /// admin; returns the database folder and that user's context.
    /// </summary>
    private static async Task<(string Root, AuthContext Admin)> SetUpAsync()
    {
        // CreateAsync returns the database folder, which also serves as the output folder for the
        // exported files.
        var root = await TestDatabase.CreateAsync();
        using var db = TestDatabase.Open();
        // This is the only identity row, and it is active, so exports have one office name to pick
        // up.
        db.IdentitySettings.Add(new IdentitySettings
        {
            ArabicName = Office, Phone = "+966112223344", Email = "info@alnoor.sa",
            WebsiteUrl = "alnoor.sa", IsActive = true, CreatedAt = DateTime.UtcNow
        });
        var u = new User { Username = "manager", FullName = "مدير المكتب", IsActive = true, CreatedAt = DateTime.UtcNow };
        db.Users.Add(u);
        await db.SaveChangesAsync();
        // The context is built directly from the new user, with an admin role given in code rather
        // than loaded from the database.
        var admin = new AuthContext(u.Id, u.Username, u.FullName, true, true, true, new[] { "admin" });
        // The hook is static, so CustomersService sees this user when it creates customers; the
        // statement test shows the user becoming the customer's primary lawyer.
        CustomersService.ResolveAuthContext = () => admin;
        return (root, admin);
    }

    /// <summary>Creates a customer through CustomersService and returns its row.</summary>
    private static async Task<Customer> CreateCustomerAsync(string name, params AuthorizedPersonDto[] persons)
    {
        using var db = TestDatabase.Open();
        // The customer type is looked up by its Arabic name, and FirstAsync throws if the
        // bootstrap seeded no such type.
        var type = await db.CustomerTypes.FirstAsync(t => t.NameAr == "مواطن");
        var res = await new CustomersService().CreateOrUpdateAsync(new CustomerSaveDto
        {
            CustomerTypeId = type.Id, Name = name, Mobile = "501234567", MobileDialCode = "+966",
            Email = "client@example.com", AuthorizedPersons = persons.ToList()
        });
        // When the save is refused, the service's own message becomes the failure text.
        Assert.True(res.Success, res.Message);
        // The row is found by name, so customer names must be unique within a test's database.
        return await db.Customers.SingleAsync(c => c.Name == name);
    }

    /// <summary>
    /// The words of a PDF in reading order per word: the text layer holds shaped Arabic
    /// (presentation forms) in visual order, so Arabic words are reversed, then normalized.
    /// </summary>
    private static HashSet<string> PdfWords(string path)
    {
        using var pdf = PdfDocument.Open(path);
        return pdf.GetPages().SelectMany(p => p.GetWords()).Select(w =>
        {
            var t = w.Text;
            // A word is reversed as a whole if any character lies in the Arabic block
            // U+0600–U+06FF or in the presentation forms U+FB50–U+FEFF. FormKC then folds
            // presentation forms back to ordinary letters, so shaped text compares equal to the
            // plain Arabic in the expected phrases.
            if (t.Any(c => c is >= '\u0600' and <= '\u06FF' or >= '\uFB50' and <= '\uFEFF'))
                t = new string(t.Reverse().ToArray());
            return t.Normalize(NormalizationForm.FormKC);
        }).ToHashSet();
    }

    private static void AssertPdfHas(HashSet<string> words, params string[] phrases)
    {
        // Each phrase is split on spaces and every word must be present on its own, so a two-word
        // name passes even if its words appear apart; on failure the message lists every word
        // found.
        foreach (var word in phrases.SelectMany(p => p.Split(' ')))
            Assert.True(words.Contains(word), $"'{word}' not in PDF: {string.Join(" | ", words)}");
    }

    /// <summary>
    /// All cell texts of the first sheet plus its printed page header/footer (read from the sheet
    /// XML: ClosedXML does not load header/footer texts back).
    /// </summary>
    private static string XlsxText(string path)
    {
        // The same file is opened twice: through ClosedXML for the cell values, and as a zip
        // archive for the raw sheet XML.
        using var wb = new XLWorkbook(path);
        using var zip = System.IO.Compression.ZipFile.OpenRead(path);
        using var reader = new StreamReader(zip.GetEntry("xl/worksheets/sheet1.xml")!.Open());
        var xml = reader.ReadToEnd();
        // Everything from the first "headerFooter" to the end of the XML is kept raw, markup
        // included, which is enough for substring checks; a sheet without that tag adds an empty
        // string.
        var start = xml.IndexOf("headerFooter", StringComparison.Ordinal);
        var headerFooter = start < 0 ? "" : xml[start..];
        // The cell texts and the header/footer text are joined by newlines into one string for
        // Assert.Contains.
        return string.Join("\n", wb.Worksheet(1).CellsUsed().Select(c => c.GetFormattedString()).Append(headerFooter));
    }

    [Fact]
    public async Task ReceiptAndExpenseVouchers_ToPdfAndExcel_HoldRowsTotalAndOfficeName()
    {
        var (root, _) = await SetUpAsync();
        var receipts = new[]
        {
            new ReceiptVoucherExportRow { ReceiptNumber = "RV-0001", InvoiceNumber = "INV-7", CustomerName = "أحمد سالم", ContractNumber = "C-12",
                Amount = 1500.5m, PaymentMethod = "نقدي", PaymentAccount = "الصندوق", ReceivedAt = new DateTime(2025, 3, 1) },
            new ReceiptVoucherExportRow { ReceiptNumber = "RV-0002", InvoiceNumber = "INV-8", CustomerName = "أحمد سالم", ContractNumber = "C-12",
                Amount = 499.5m, PaymentMethod = "تحويل بنكي", PaymentAccount = "الصندوق", ReceivedAt = new DateTime(2025, 3, 2) },
        };
        var pdf = await ReceiptVoucherExportHelper.ExportPdfAsync(receipts, Path.Combine(root, "rv.pdf"), "المدير");
        // The total 1500.50 + 499.50 is expected to print as 2,000.00, with a thousands separator
        // and two decimals.
        AssertPdfHas(PdfWords(pdf), Office, "RV-0001", "RV-0002", "1,500.50", "2,000.00", "أحمد سالم");

        var xlsx = await ReceiptVoucherExportHelper.ExportExcelAsync(receipts, Path.Combine(root, "rv.xlsx"), "المدير");
        using (var wb = new XLWorkbook(xlsx))
        {
            var ws = wb.Worksheet(1);
            // The data rows are expected in rows 9 and 10, with the total below them in row 11,
            // column 5.
            Assert.Equal("RV-0002", ws.Cell(9, 1).GetString()); // newest first
            Assert.Equal("RV-0001", ws.Cell(10, 1).GetString());
            Assert.Equal(2000m, ws.Cell(11, 5).GetValue<decimal>());
        }
        Assert.Contains(Office, XlsxText(xlsx));

        var expenses = new[]
        {
            new ExpenseVoucherExportRow { VoucherNumber = "EV-0001", VoucherDate = new DateTime(2025, 3, 3), BeneficiaryName = "شركة الكهرباء",
                Amount = 320m, ReferenceNumber = "F-55", PaymentMethod = "نقدي", StatusText = "مرحل" },
            new ExpenseVoucherExportRow { VoucherNumber = "EV-0002", VoucherDate = new DateTime(2025, 3, 4), BeneficiaryName = "مكتبة جرير",
                Amount = 80.25m, PaymentMethod = "نقدي", StatusText = "مرحل" },
        };
        pdf = await ExpenseVoucherExportHelper.ExportPdfAsync(expenses, Path.Combine(root, "ev.pdf"), "المدير");
        // 320 + 80.25 gives the 400.25 total; the reference F-55 exists only on the first row.
        AssertPdfHas(PdfWords(pdf), Office, "EV-0001", "EV-0002", "F-55", "400.25", "شركة الكهرباء");
        xlsx = await ExpenseVoucherExportHelper.ExportExcelAsync(expenses, Path.Combine(root, "ev.xlsx"), "المدير");
        var text = XlsxText(xlsx);
        Assert.Contains(Office, text);
        Assert.Contains("EV-0002", text);
        Assert.Contains("400.25", text);
    }

    [Fact]
    public async Task PaymentAccountStatement_FromVouchersInTheDatabase_ToPdfAndExcel()
    {
        var (root, admin) = await SetUpAsync();
        var customer = await CreateCustomerAsync("سالم العتيبي");
        int accountId;
        decimal baseOpening;
        using (var db = TestDatabase.Open())
        {
            // The default account's opening balance is kept because every statement figure is
            // checked relative to it.
            var account = await db.PaymentAccounts.FirstAsync(a => a.IsDefault);
            (accountId, baseOpening) = (account.Id, account.OpeningBalance);
            // One receipt falls before the statement period and one inside it, all on the same
            // account.
            db.ReceiptVouchers.AddRange(
                new ReceiptVoucher { ReceiptNumber = "RV-0100", InvoiceNumber = "INV-1", CustomerId = customer.Id, CustomerName = customer.Name,
                    Amount = 900m, PaymentAccountId = account.Id, ReceivedAt = new DateTime(2025, 1, 10), CreatedAt = DateTime.UtcNow },
                new ReceiptVoucher { ReceiptNumber = "RV-0101", InvoiceNumber = "INV-2", CustomerId = customer.Id, CustomerName = customer.Name,
                    Amount = 1200m, PaymentAccountId = account.Id, ReceivedAt = new DateTime(2025, 2, 10), CreatedAt = DateTime.UtcNow });
            // The expense is stored already posted and falls inside the period.
            db.ExpenseVouchers.Add(new ExpenseVoucher { VoucherNo = "EV-0100", VoucherDate = new DateTime(2025, 2, 12), TotalAmount = 350m,
                PaymentAccountId = account.Id, Description = "قرطاسية", SupplierName = "مكتبة جرير", Status = "Posted", IsPosted = true,
                CreatedAtUtc = DateTime.UtcNow, CreatedByUserId = admin.UserId });
            await db.SaveChangesAsync();
        }

        var statement = await new PaymentAccountsService().BuildStatementAsync(accountId, new DateTime(2025, 2, 1), new DateTime(2025, 2, 28));
        // The January receipt is before the period: it is in the opening balance, not in a row.
        Assert.Equal(baseOpening + 900m, statement.OpeningBalance);
        // The closing balance is the base plus 900 + 1200 − 350, which is base + 1750.
        Assert.Equal(baseOpening + 1750m, statement.ClosingBalance);

        var pdf = await PaymentAccountStatementExportHelper.ExportPdfAsync(statement, Path.Combine(root, "pa.pdf"), "المدير");
        var words = PdfWords(pdf);
        AssertPdfHas(words, Office, "RV-0101", "EV-0100", "1,200.00", "350.00");
        // The receipt from before the period must not appear as a row in the PDF.
        Assert.DoesNotContain("RV-0100", words);

        var xlsx = await PaymentAccountStatementExportHelper.ExportExcelAsync(statement, Path.Combine(root, "pa.xlsx"), "المدير");
        var text = XlsxText(xlsx);
        Assert.Contains(Office, text);
        Assert.Contains("RV-0101", text);
        Assert.Contains("EV-0100", text);
        Assert.DoesNotContain("RV-0100", text);
    }

    [Fact]
    public async Task CustomerStatement_ByTheOwnerLawyer_ButNotByAnotherLawyer()
    {
        var (root, admin) = await SetUpAsync();
        var customer = await CreateCustomerAsync("سالم العتيبي");
        using (var db = TestDatabase.Open())
        {
            db.ReceiptVouchers.Add(new ReceiptVoucher { ReceiptNumber = "RV-0200", InvoiceNumber = "INV-9", CustomerId = customer.Id,
                CustomerName = customer.Name, Amount = 2750m, ReceivedAt = new DateTime(2025, 5, 5), CreatedAt = DateTime.UtcNow });
            await db.SaveChangesAsync();
        }
        // Through the hook set in SetUpAsync, the customer's primary lawyer is the SetUpAsync
        // user, which makes the first lawyer below the owner.
        Assert.Equal(admin.UserId, customer.PrimaryLawyerUserId);

        // The lawyer contexts are not admins and hold one role; only the id tells the owner from
        // the other lawyer.
        AuthContext Lawyer(int id) => new(id, "lawyer" + id, "محام", true, false, false, new[] { "Lawyer.Primary" });
        CustomerStatementService.GenerateCustomerStatementRequest Request(AuthContext auth, string file) => new()
        {
            CustomerId = customer.Id, FromDate = new DateTime(2025, 1, 1), ToDate = new DateTime(2025, 12, 31),
            OutputFilePath = Path.Combine(root, file), Auth = auth
        };

        using (var db = TestDatabase.Open())
        {
            // The owner may export even though this context is not an admin.
            var path = await new CustomerStatementService(db).ExportPdfAsync(Request(Lawyer(admin.UserId), "cs.pdf"));
            AssertPdfHas(PdfWords(path), Office, "سالم العتيبي", "RV-0200", "2,750.00");

            await Assert.ThrowsAsync<UnauthorizedAccessException>(() =>
                new CustomerStatementService(db).ExportPdfAsync(Request(Lawyer(admin.UserId + 1000), "other.pdf")));
            // The refusal comes before anything is written: no file exists at the requested path.
            Assert.False(File.Exists(Path.Combine(root, "other.pdf")));
        }
    }

    [Fact]
    public async Task EmployeeStatement_HoldsPostedPayrollOnly_AndPayrollRunToExcel()
    {
        var (root, admin) = await SetUpAsync();
        int employeeId, postedRunId;
        using (var db = TestDatabase.Open())
        {
            // The run lines below are stored with fixed figures, not computed by PayrollService.
            var employee = new Employee { FullName = "خالد الزهراني", JobTitle = "محاسب", BaseSalary = 4000m, HousingAllowance = 1000m, HireDate = new DateTime(2024, 1, 1) };
            db.Employees.Add(employee);
            await db.SaveChangesAsync();
            employeeId = employee.Id;
            PayrollRun Run(int month, bool posted) => new()
            {
                RunYear = 2025, RunMonth = month, RunDate = new DateTime(2025, month, 28), IsPosted = posted, CreatedAtUtc = DateTime.UtcNow,
                Lines = { new PayrollRunLine { EmployeeId = employee.Id, BaseSalary = 4000m, HousingAllowance = 1000m, TotalEarnings = 5000m,
                    AbsenceDeduction = 250m, TotalDeductions = 250m, NetPay = 4750m, Notes = "غياب يوم" } }
            };
            var posted = Run(3, true);
            // The same employee has a posted run and an unposted one, in two different months.
            db.PayrollRuns.AddRange(posted, Run(4, false));
            await db.SaveChangesAsync();
            postedRunId = posted.Id;
        }

        using (var db = TestDatabase.Open())
        {
            var path = await new EmployeeStatementService(db).ExportPdfAsync(new EmployeeStatementService.GenerateEmployeeStatementRequest
            {
                EmployeeId = employeeId, FromDate = new DateTime(2025, 1, 1), ToDate = new DateTime(2025, 12, 31),
                OutputFilePath = Path.Combine(root, "es.pdf"), Auth = admin
            });
            var words = PdfWords(path);
            // "2025/03" is the posted run's year/month label; the unposted run's label must be
            // absent.
            AssertPdfHas(words, Office, "خالد الزهراني", "2025/03", "5,000.00", "250.00");
            Assert.DoesNotContain("2025/04", words);

            // A user with no roles and an unrelated id is refused the employee statement.
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => new EmployeeStatementService(db).ExportPdfAsync(
                new EmployeeStatementService.GenerateEmployeeStatementRequest
                {
                    EmployeeId = employeeId, FromDate = new DateTime(2025, 1, 1), ToDate = new DateTime(2025, 12, 31),
                    OutputFilePath = Path.Combine(root, "x.pdf"), Auth = new AuthContext(admin.UserId + 1000, "u", "u", true, false, false)
                }));
        }

        // The helper picks the output path itself, outside root, so the finally block deletes the
        // file.
        var xlsx = await ExportExcelHelper.ExportPayrollRunAsync(postedRunId, admin);
        try
        {
            using var wb = new XLWorkbook(xlsx);
            var ws = wb.Worksheet(1);
            // Row 2 holds the only payroll line; row 3 being empty confirms that the run has just
            // one line.
            Assert.Equal("خالد الزهراني", ws.Cell(2, 1).GetString());
            // Column 3 is housing (1000) and column 5 the net pay (4750).
            Assert.Equal(1000d, ws.Cell(2, 3).GetDouble());
            Assert.Equal(4750d, ws.Cell(2, 5).GetDouble());
            Assert.True(ws.Cell(3, 1).IsEmpty());
            Assert.Contains(Office, XlsxText(xlsx));
        }
        finally { File.Delete(xlsx); }
    }

    [Fact]
    public async Task UsersList_ToExcel_ShiftsLoginTimeToKsa()
    {
        var (root, _) = await SetUpAsync();
        // The rows are anonymous objects passed as object[]: one user with a UTC login time and
        // one who has never logged in.
        var rows = new object[]
        {
            new { Username = "fatima", FullName = "فاطمة علي", RolesCsv = "Lawyer.Primary", LastLoginAt = (DateTime?)new DateTime(2025, 6, 1, 22, 15, 0, DateTimeKind.Utc), IsActive = true },
            new { Username = "omar", FullName = "عمر حسن", RolesCsv = "", LastLoginAt = (DateTime?)null, IsActive = false },
        };
        var xlsx = await ExportExcelHelper.ExportUsersAsync(rows, outputFolder: root, exportedByUserDisplayName: "المدير", fileBaseName: "Users");
        using var wb = new XLWorkbook(xlsx);
        var ws = wb.Worksheet(1);
        // Worked case: 22:15 UTC plus three hours is 01:15 on the next day, so the date moves
        // forward too.
        Assert.Equal("fatima", ws.Cell(2, 1).GetString());
        // ar-SA puts a right-to-left mark after each date separator.
        Assert.Equal("2025/06/02 01:15", ws.Cell(2, 4).GetString().Replace("\u200F", ""));
        Assert.Equal("مفعّل", ws.Cell(2, 5).GetString());
        // A null login time is shown as "-".
        Assert.Equal("-", ws.Cell(3, 4).GetString());
        Assert.Equal("معطّل", ws.Cell(3, 5).GetString());
        Assert.Contains(Office, XlsxText(xlsx));
    }

    [Fact]
    public async Task LegalCaseReport_CaseShowsTheLatestEightSessions_SessionsReportShowsAll()
    {
        var (root, admin) = await SetUpAsync();
        var customer = await CreateCustomerAsync("سالم العتيبي");
        int caseId;
        using (var db = TestDatabase.Open())
        {
            var legalCase = new LegalCase { CustomerId = customer.Id, PrimaryLawyerUserId = admin.UserId, CaseNumber = "4470123",
                City = "الرياض", CreatedAt = DateTime.UtcNow };
            // Ten sessions on consecutive days, with S-01 the oldest and S-10 the newest.
            for (var i = 1; i <= 10; i++)
                legalCase.Sessions.Add(new LegalCaseSession { SessionNumber = $"S-{i:D2}", SessionDate = new DateTime(2025, 1, i),
                    SessionStatus = LegalCaseSessionStatus.Completed, CreatedAt = DateTime.UtcNow });
            db.LegalCases.Add(legalCase);
            await db.SaveChangesAsync();
            caseId = legalCase.Id;
        }

        LegalCaseReportModel model;
        using (var db = TestDatabase.Open())
            model = await LegalCaseReportExportHelper.LoadAsync(db, caseId);
        Assert.Equal(Office, model.OfficeName);

        var casePdf = Path.Combine(root, LegalCaseReportExportHelper.BuildDefaultFileName(model, LegalCaseReportKind.Case));
        await LegalCaseReportExportHelper.ExportPdfAsync(model, LegalCaseReportKind.Case, casePdf, "المدير");
        var words = PdfWords(casePdf);
        AssertPdfHas(words, Office, "تقرير القضية", "4470123", "سالم العتيبي", "S-10", "S-03");
        // The case report keeps the latest eight, S-03 to S-10, so S-02 must be missing.
        Assert.DoesNotContain("S-02", words);

        var sessionsPdf = Path.Combine(root, LegalCaseReportExportHelper.BuildDefaultFileName(model, LegalCaseReportKind.Sessions));
        await LegalCaseReportExportHelper.ExportPdfAsync(model, LegalCaseReportKind.Sessions, sessionsPdf, "المدير");
        // The sessions report lists all ten, the oldest included.
        AssertPdfHas(PdfWords(sessionsPdf), Office, "تقرير الجلسات", "S-10", "S-02", "S-01");
    }

    [Fact]
    public async Task GovernmentTransactionReport_LoadsRecipientsWithEmail_AndWritesThePdf()
    {
        var (root, admin) = await SetUpAsync();
        // Of the two authorized persons only the first has an email, and the checks below expect
        // only that one as a recipient.
        var customer = await CreateCustomerAsync("سالم العتيبي",
            new AuthorizedPersonDto { FullName = "نورة سالم", Relation = "ابنة", Email = "noura@example.com" },
            new AuthorizedPersonDto { FullName = "فهد سالم", Relation = "ابن" });
        int id;
        using (var db = TestDatabase.Open())
        {
            var gt = new GovernmentTransaction { CustomerId = customer.Id, CustomerSequence = 1, TransactionNumber = "GT/2025/17",
                AuthorityName = "وزارة العدل", ServiceName = "إصدار وكالة", AssignedUserId = admin.UserId, CreatedAt = DateTime.UtcNow };
            for (var i = 1; i <= 9; i++)
                gt.HistoryEntries.Add(new GovernmentTransactionHistory { ActionType = $"A{i}", Description = "متابعة", ActionAt = new DateTime(2025, 2, i) });
            db.GovernmentTransactions.Add(gt);
            await db.SaveChangesAsync();
            id = gt.Id;
        }

        GovernmentTransactionReportModel model;
        using (var db = TestDatabase.Open())
            model = await GovernmentTransactionReportExportHelper.LoadAsync(db, id);
        // The customer's own email comes from CreateCustomerAsync.
        Assert.Equal("client@example.com", model.CustomerEmail);
        var recipient = Assert.Single(model.AuthorizedRecipients);
        // The display name is the person's name, a dash, then the relation in parentheses.
        Assert.Equal("نورة سالم - (ابنة)", recipient.DisplayName);
        // Nine history entries are stored; the model keeps the eight newest, newest first, so A1
        // is dropped.
        Assert.Equal(new[] { "A9", "A8", "A7", "A6", "A5", "A4", "A3", "A2" }, model.History.Select(h => h.ActionType));
        // The transaction number contains slashes, but the default file name must not.
        Assert.DoesNotContain('/', GovernmentTransactionReportExportHelper.BuildDefaultFileName(model));

        var pdf = await GovernmentTransactionReportExportHelper.ExportPdfAsync(model, Path.Combine(root, "gt.pdf"), "المدير");
        AssertPdfHas(PdfWords(pdf), Office, "GT/2025/17", "وزارة العدل", "إصدار وكالة", "A9");
    }

    [Fact]
    public void OfficeVCardQr_DecodesToTheOfficeCard()
    {
        // The fourth argument is null; the others are the office's name, phone, email and website.
        var png = QrService.GenerateVCardPng(Office, "+966112223344", null, "info@alnoor.sa", "alnoor.sa");
        Assert.NotNull(png);
        using var bitmap = SKBitmap.Decode(png);
        // The average of the three channels is at most 255, so it fits a byte; Gray8 expects one
        // such byte per pixel, in row order.
        var pixels = bitmap.Pixels.Select(p => (byte)((p.Red + p.Green + p.Blue) / 3)).ToArray();
        // HybridBinarizer turns the gray levels into black and white for the reader; decode
        // returns null when it finds no code, which the next assertion catches.
        var result = new ZXing.QrCode.QRCodeReader().decode(new ZXing.BinaryBitmap(new ZXing.Common.HybridBinarizer(
            new ZXing.RGBLuminanceSource(pixels, bitmap.Width, bitmap.Height, ZXing.RGBLuminanceSource.BitmapFormat.Gray8))));
        Assert.NotNull(result);
        Assert.Contains("FN;CHARSET=UTF-8:" + Office, result.Text);
        Assert.Contains("TEL;TYPE=WORK,VOICE:+966112223344", result.Text);
        Assert.Contains("URL:https://alnoor.sa", result.Text);
    }
}
