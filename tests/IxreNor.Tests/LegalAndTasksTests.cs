/*
 * Legal cases search and its PDF list, hearings with the automatic next session and the
 * pending-session lists, and internal tasks with in-app notices and e-mail, run through the
 * services on a bootstrapped local-client database. Task e-mails go to a real SMTP server
 * (Debian's python3-aiosmtpd) that the test starts on 127.0.0.1 at a free port.
 */
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using IxreNor.Entities;
using IxreNor.Infrastructure.Auth;
using IxreNor.Models;
using IxreNor.Services;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace IxreNor.Tests;

/// <summary>
/// Each test seeds its own fresh database through SeedAsync, then drives the services as a
/// signed-in user. The task tests also point the mail settings at a LocalSmtp server through
/// process-wide environment variables.
/// </summary>
public class LegalAndTasksTests
{
    /// <summary>
    /// SeedAsync returns these sign-in contexts and ids. CaseId is the one seeded case, number
    /// 4410001, registered thirty days before today for the first customer and the first lawyer.
    /// </summary>
    private sealed record Office(AuthContext Admin, AuthContext Lawyer, AuthContext Lawyer2, int CustomerId, int Customer2Id, int CaseId);

    /// <summary>A fresh database with an admin, two lawyers, two customers and one registered case of the first lawyer.</summary>
    private static async Task<Office> SeedAsync()
    {
        // Starts from an empty set of test rows, so counts such as the single InternalTasks row
        // asserted later see only this test's data.
        await TestDatabase.CreateAsync();
        using var db = TestDatabase.Open();
        // Role ids keyed by name. NewUser indexes it with the role strings passed below, so a
        // missing role would throw KeyNotFoundException.
        var roles = await db.Roles.ToDictionaryAsync(r => r.Name, r => r.Id);
        // Each user's e-mail is the username at the test domain, which the task test later finds
        // in the stored To headers. The full name is a fixed Arabic prefix plus the username, the
        // form the search and task assertions compare against.
        User NewUser(string name, string role) => new()
        {
            Username = name, FullName = "المستخدم " + name, Email = name + "@office.test", IsActive = true,
            CreatedAt = DateTime.UtcNow, UserRoles = { new UserRole { RoleId = roles[role] } }
        };
        var admin = NewUser("boss", "admin");
        var lawyer = NewUser("lawyer1", "lawyer");
        var lawyer2 = NewUser("lawyer2", "lawyer");
        db.Users.AddRange(admin, lawyer, lawyer2);
        // Users are saved before the customers are built, because customers need admin.Id and
        // lawyer.Id, which are filled only once the users are stored.
        await db.SaveChangesAsync();

        // Any customer type will do, so the first one in the bootstrapped data is taken.
        var typeId = await db.CustomerTypes.Select(t => t.Id).FirstAsync();
        // Both customers have the first lawyer as primary lawyer. The co-lawyer rows added in
        // later tests are therefore what give the second lawyer access.
        Customer NewCustomer(string code, string name) => new()
        {
            Code = code, Name = name, CustomerTypeId = typeId, IdOrRegNo = "1000000001", MobileDialCode = "+966",
            Mobile = "500000000", PhoneDialCode = "+966", CountryIso2 = "SA", CreatedAt = DateTime.UtcNow,
            RegistrationDate = DateTime.UtcNow, CreatedByUserId = admin.Id, PrimaryLawyerUserId = lawyer.Id
        };
        var customer = NewCustomer("C-0001", "شركة الأفق");
        var customer2 = NewCustomer("C-0002", "مؤسسة النخيل");
        db.Customers.AddRange(customer, customer2);
        await db.SaveChangesAsync();

        // Opened thirty days back so the date-range search, which runs from 30 to 20 days ago,
        // includes this case at its lower bound.
        var legalCase = NewCase("4410001", customer.Id, lawyer.Id, LegalCaseStatus.Registered, DateTime.Today.AddDays(-30));
        db.LegalCases.Add(legalCase);
        await db.SaveChangesAsync();

        // Builds the ambient context from the saved user. The isAdmin flag separates the admin
        // view from the lawyers' scoped views in the searches and pending lists below.
        AuthContext Ctx(User u, bool isAdmin, string role) => new(u.Id, u.Username, u.FullName, true, false, isAdmin, new[] { role });
        return new Office(Ctx(admin, true, "admin"), Ctx(lawyer, false, "lawyer"), Ctx(lawyer2, false, "lawyer"), customer.Id, customer2.Id, legalCase.Id);
    }

    /// <summary>
    /// Shared by the seed and the search test. Every case starts at the Registration stage, so any
    /// stage change asserted later comes from the session service.
    /// </summary>
    private static LegalCase NewCase(string number, int customerId, int lawyerId, LegalCaseStatus status, DateTime openDate) => new()
    {
        CaseNumber = number, CustomerId = customerId, PrimaryLawyerUserId = lawyerId, CreatedByUserId = lawyerId,
        Status = status, CurrentStage = LegalCaseStage.Registration, CaseType = LegalCaseType.Commercial,
        Court = LegalCourtType.CommercialCourt, LitigationLevel = LitigationLevel.FirstInstance, City = "الرياض",
        Description = "مطالبة مالية", OpenDate = openDate, CreatedAt = DateTime.UtcNow
    };

    /// <summary>Signs a user in where the services read it (AuthService.GetCurrentUser falls back to AuthContext.Current here).</summary>
    private static void SignIn(AuthContext? ctx)
    {
        // The null-forgiving operator lets a null context through, so a test can act while signed
        // out.
        AuthContext.SetCurrent(ctx!);
        // Only FileNotFoundException is swallowed; any other exception from TrySetCurrentUser
        // still fails the test.
        try { AuthService.TrySetCurrentUser(ctx!); } catch (FileNotFoundException) { /* WPF absent: the ambient context serves */ }
    }

    /// <summary>
    /// Hearing dates use the calendar day at UTC+3 rather than the machine's local date. For
    /// example, 22:30 UTC is 01:30 the next day at UTC+3, so KsaToday already shows the next date.
    /// </summary>
    private static DateTime KsaToday => DateTime.UtcNow.AddHours(3).Date;

    /// <summary>
    /// A scheduled first session at 10:00, attended in person. Each test changes the date, summary,
    /// status or time so it probes one rule at a time.
    /// </summary>
    private static LegalCaseSession Hearing(int caseId, DateTime date, string? summary = null) => new()
    {
        LegalCaseId = caseId, SessionDate = date, SessionTimeText = "10:00", AttendanceMode = LegalCaseSessionAttendanceMode.InPerson,
        SessionType = LegalCaseSessionType.FirstSession, SessionStatus = LegalCaseSessionStatus.Scheduled, Summary = summary
    };

    /// <summary>
    /// Follows one hearing through the next-session chain: create it with a next date, move that
    /// date, see the made session go overdue, record its outcome, then attach and remove a file.
    /// </summary>
    [Fact]
    public async Task Hearing_MakesAndFollowsTheNextSession_MovesTheCase_ListsOverdue_AndKeepsAttachments()
    {
        var o = await SeedAsync();
        var svc = new LegalCaseSessionService();
        SignIn(o.Lawyer);

        // Ten days ago with a next date of yesterday, so the session made from it is already past
        // when the pending lists are read.
        var first = Hearing(o.CaseId, KsaToday.AddDays(-10), "حضر الطرفان");
        first.NextSessionDate = KsaToday.AddDays(-1);
        first.NextSessionTimeText = "09:30";
        // Creating a hearing with NextSessionDate set also makes a second session, as the count of
        // two shows.
        var firstId = await svc.CreateSessionAsync(first);

        var sessions = await svc.GetSessionsByCaseAsync(o.CaseId);
        Assert.Equal(2, sessions.Count);
        var next = sessions.Single(s => s.Id != firstId);
        // The made session is numbered 2, copies the next date and time, is scheduled, and names
        // the signed-in lawyer as the attending lawyer.
        Assert.Equal(("2", KsaToday.AddDays(-1), "09:30", LegalCaseSessionStatus.Scheduled, (int?)o.Lawyer.UserId),
            (next.SessionNumber, next.SessionDate, next.SessionTimeText, next.SessionStatus, next.AttendingLawyerUserId));
        using (var db = TestDatabase.Open())
        {
            var c = await db.LegalCases.Include(x => x.StatusHistory).SingleAsync(x => x.Id == o.CaseId);
            // The first hearing moves the registered case to Open and writes exactly one status
            // history entry for it.
            Assert.Equal(LegalCaseStatus.Open, c.Status);
            Assert.Equal(LegalCaseStatus.Open, Assert.Single(c.StatusHistory).Status);
        }

        // Editing the hearing's next date moves the session already made instead of adding one.
        var edit = (await svc.GetByIdAsync(firstId))!;
        edit.NextSessionDate = KsaToday.AddDays(-2);
        await svc.UpdateSessionAsync(edit);
        sessions = await svc.GetSessionsByCaseAsync(o.CaseId);
        Assert.Equal(2, sessions.Count);
        // The same id now has the new date, so the update moved the existing session rather than
        // adding one.
        Assert.Equal(KsaToday.AddDays(-2), sessions.Single(s => s.Id == next.Id).SessionDate);

        // The made session is now overdue without an outcome: the lawyer and the admins see it, each in their own list.
        Assert.Equal(next.Id, Assert.Single(await svc.GetPendingSessionUpdatesForCurrentUserAsync()).SessionId);
        // While a lawyer is signed in, the admin list comes back empty.
        Assert.Empty(await svc.GetPendingSessionAlertsForAdminsAsync());
        SignIn(o.Admin);
        var alert = Assert.Single(await svc.GetPendingSessionAlertsForAdminsAsync());
        // Both a summary and a next step are still missing, and the alert row carries the
        // customer's name.
        Assert.True(alert.SessionId == next.Id && alert.RequiresSummary && alert.RequiresNextStep && alert.CustomerName == "شركة الأفق");
        // The admin, who is not the attending lawyer, gets an empty personal list.
        Assert.Empty(await svc.GetPendingSessionUpdatesForCurrentUserAsync());

        // Recording its outcome (postponed, case back in progress) clears the lists, makes session 3 and moves the case.
        SignIn(o.Lawyer);
        var second = (await svc.GetByIdAsync(next.Id))!;
        second.SessionStatus = LegalCaseSessionStatus.Postponed;
        second.Summary = "تأجيل لتقديم مذكرة";
        second.NextSessionDate = KsaToday.AddDays(7);
        second.NextSessionTimeText = "11:00";
        // The second argument is the case's new status. With it, the case goes to InProgress and,
        // as the assertions below show, to the Pleading stage.
        await svc.UpdateSessionAsync(second, LegalCaseStatus.InProgress);
        // Session 3 is made from this outcome's next date, a week ahead, so nothing is left
        // overdue.
        Assert.Contains(await svc.GetSessionsByCaseAsync(o.CaseId), s => s.SessionNumber == "3" && s.SessionDate == KsaToday.AddDays(7));
        Assert.Empty(await svc.GetPendingSessionUpdatesForCurrentUserAsync());
        using (var db = TestDatabase.Open())
        {
            var c = await db.LegalCases.Include(x => x.StatusHistory).SingleAsync(x => x.Id == o.CaseId);
            Assert.Equal((LegalCaseStatus.InProgress, LegalCaseStage.Pleading), (c.Status, c.CurrentStage));
            // There are now two history entries: Open from the first hearing and InProgress from
            // this one.
            Assert.Equal(2, c.StatusHistory.Count);
        }

        // The file name is passed with spaces around it and with no content type.
        var attId = await svc.AddAttachmentAsync(next.Id, new LegalCaseSessionAttachment { FileName = " محضر.pdf ", FileBytes = new byte[] { 1, 2, 3 } });
        var att = Assert.Single(await svc.GetAttachmentsAsync(next.Id));
        // The name is stored trimmed, the type falls back to octet-stream, and the signed-in
        // lawyer is recorded as the creator.
        Assert.Equal(("محضر.pdf", "application/octet-stream", o.Lawyer.UserId), (att.FileName, att.ContentType, att.CreatedByUserId!.Value));
        await svc.RemoveAttachmentAsync(attId);
        Assert.Empty(await svc.GetAttachmentsAsync(next.Id));
    }

    /// <summary>
    /// Checks access rights, time and date validation, the block on a new hearing while a past one
    /// has no outcome, and the case status needed to complete a hearing.
    /// </summary>
    [Fact]
    public async Task Hearing_RefusesStrangersBadTimesMissingStatusAndSkippingAnOpenHearing()
    {
        var o = await SeedAsync();
        var svc = new LegalCaseSessionService();

        // First signed out, then as a lawyer with no link to the case: both are refused for
        // writing, and the unlinked lawyer is also refused for reading.
        SignIn(null);
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => svc.CreateSessionAsync(Hearing(o.CaseId, KsaToday)));
        SignIn(o.Lawyer2);
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => svc.CreateSessionAsync(Hearing(o.CaseId, KsaToday)));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => svc.GetSessionsByCaseAsync(o.CaseId));
        using (var db = TestDatabase.Open())
        {
            // A co-lawyer of the case's customer may read its hearings.
            db.CustomerCoLawyers.Add(new CustomerCoLawyer { CustomerId = o.CustomerId, UserId = o.Lawyer2.UserId });
            await db.SaveChangesAsync();
        }
        // Reading now succeeds and returns nothing because no hearing exists yet. Creating a
        // hearing is not retried as the co-lawyer.
        Assert.Empty(await svc.GetSessionsByCaseAsync(o.CaseId));

        SignIn(o.Lawyer);
        // A next date equal to the hearing's own date is refused, and the message check ties the
        // failure to that rule.
        var backwards = Hearing(o.CaseId, KsaToday.AddDays(-3), "موجز");
        backwards.NextSessionDate = KsaToday.AddDays(-3);
        backwards.NextSessionTimeText = "09:00";
        var ex = await Assert.ThrowsAsync<ValidationException>(() => svc.CreateSessionAsync(backwards));
        Assert.Contains("بعد موعد الجلسة الحالية", ex.Message);
        // A bare number is no time of day (TimeSpan alone would read "10" as ten days).
        var bare = Hearing(o.CaseId, KsaToday.AddDays(-3));
        bare.SessionTimeText = "10";
        ex = await Assert.ThrowsAsync<ValidationException>(() => svc.CreateSessionAsync(bare));
        Assert.Contains("غير صالح", ex.Message);

        // A past hearing left without outcome blocks the next one until it is updated.
        var openId = await svc.CreateSessionAsync(Hearing(o.CaseId, KsaToday.AddDays(-3)));
        ex = await Assert.ThrowsAsync<ValidationException>(() => svc.CreateSessionAsync(Hearing(o.CaseId, KsaToday.AddDays(5))));
        Assert.Contains("قبل تحديث الجلسة السابقة", ex.Message);

        // Completing a hearing needs the case's new status.
        var done = (await svc.GetByIdAsync(openId))!;
        done.SessionStatus = LegalCaseSessionStatus.Completed;
        done.Summary = "صدر الحكم";
        // Marking the hearing Completed without a case status fails. The same call with
        // JudgmentIssued succeeds and moves the case to the Judgment stage.
        ex = await Assert.ThrowsAsync<ValidationException>(() => svc.UpdateSessionAsync(done));
        Assert.Contains("حالة القضية", ex.Message);
        await svc.UpdateSessionAsync(done, LegalCaseStatus.JudgmentIssued);
        using (var db = TestDatabase.Open())
            Assert.Equal(LegalCaseStage.Judgment, (await db.LegalCases.SingleAsync(c => c.Id == o.CaseId)).CurrentStage);
    }

    /// <summary>
    /// Seeds three cases across two customers and both lawyers, then checks result order, each
    /// filter, paging, the PDF export and what each lawyer may see.
    /// </summary>
    [Fact]
    public async Task CasesSearch_FiltersByNumberCustomerAndStatus_PagesAndScopesToTheLawyer()
    {
        var o = await SeedAsync();
        using (var db = TestDatabase.Open())
        {
            // Case 4410002 is closed, belongs to the second customer and was opened 20 days ago.
            // Case 4410003 is open, belongs to the second lawyer and was opened 10 days ago.
            db.LegalCases.AddRange(
                NewCase("4410002", o.Customer2Id, o.Lawyer.UserId, LegalCaseStatus.Closed, DateTime.Today.AddDays(-20)),
                NewCase("4410003", o.CustomerId, o.Lawyer2.UserId, LegalCaseStatus.Open, DateTime.Today.AddDays(-10)));
            // This co-lawyer row on the second customer is what lets the second lawyer see
            // 4410002.
            db.CustomerCoLawyers.Add(new CustomerCoLawyer { CustomerId = o.Customer2Id, UserId = o.Lawyer2.UserId });
            await db.SaveChangesAsync();
        }

        // Opens a new database context for each search and disposes it once the result is
        // returned.
        async Task<LegalTransactionsSearchResult> Search(AuthContext? auth, LegalTransactionsSearchRequest req)
        {
            using var db = TestDatabase.Open();
            return await new LegalTransactionsService(db, auth!).SearchAsync(req, CancellationToken.None);
        }
        // Joins the case numbers in result order with commas, so one string checks both membership
        // and order.
        static string Numbers(LegalTransactionsSearchResult r) => string.Join(",", r.Items.Select(i => i.CaseNumber));

        var all = await Search(o.Admin, new() { CanViewAll = true });
        // Newest open date first: the cases opened 10, 20 and 30 days ago.
        Assert.Equal((3, "4410003,4410002,4410001"), (all.TotalCount, Numbers(all)));
        var row = all.Items.Single(i => i.CaseNumber == "4410001");
        // The display columns hold the Arabic labels for the enum values and the primary lawyer's
        // full name.
        Assert.Equal(("شركة الأفق", "تجارية", "المحكمة التجارية", "مسجلة", "المستخدم lawyer1"),
            (row.CustomerName, row.CaseTypeDisplay, row.CourtName, row.StatusDisplay, row.PrimaryLawyerName));
        // A unique temp path, so separate runs never share the exported file.
        var pdfPath = Path.Combine(Path.GetTempPath(), "ixrenor-cases-" + Guid.NewGuid().ToString("N") + ".pdf");
        await IxreNor.Helpers.Export.ExportPdfHelper.ExportLegalTransactionsAsync(all.Items, pdfPath, "boss");
        using (var pdf = UglyToad.PdfPig.PdfDocument.Open(pdfPath))
            Assert.Subset(pdf.GetPages().SelectMany(p => p.GetWords()).Select(w => w.Text).ToHashSet(), new HashSet<string> { "4410001", "4410002", "4410003" });
        File.Delete(pdfPath);

        // The query matches part of a case number; 10002 occurs only in 4410002.
        Assert.Equal("4410002", Numbers(await Search(o.Admin, new() { CanViewAll = true, Query = "10002" })));
        // The query also matches customer names, so both cases of the first customer come back.
        Assert.Equal("4410003,4410001", Numbers(await Search(o.Admin, new() { CanViewAll = true, Query = "الأفق" })));
        Assert.Equal("4410003,4410001", Numbers(await Search(o.Admin, new() { CanViewAll = true, CustomerCode = "C-0001" })));
        // Status is filtered by its Arabic text, and only the closed case matches.
        Assert.Equal("4410002", Numbers(await Search(o.Admin, new() { CanViewAll = true, Status = "مغلق" })));
        Assert.Equal("4410003", Numbers(await Search(o.Admin, new() { CanViewAll = true, LawyerId = o.Lawyer2.UserId })));
        // Both bounds are inclusive: the range from 30 to 20 days ago keeps the cases opened on
        // each end.
        Assert.Equal("4410002,4410001", Numbers(await Search(o.Admin, new()
        { CanViewAll = true, StartDateFrom = DateOnly.FromDateTime(DateTime.Today.AddDays(-30)), StartDateTo = DateOnly.FromDateTime(DateTime.Today.AddDays(-20)) })));
        var page2 = await Search(o.Admin, new() { CanViewAll = true, Page = 2, PageSize = 2 });
        // Three rows at two per page leave one row, the oldest, on page 2, while TotalCount still
        // counts every match.
        Assert.Equal((3, "4410001"), (page2.TotalCount, Numbers(page2)));

        // A lawyer sees their own cases, plus those of customers they are co-lawyer for.
        Assert.Equal("4410002,4410001", Numbers(await Search(o.Lawyer, new())));
        var mine = await Search(o.Lawyer2, new());
        // Case 4410002 appears through the co-lawyer row added above, and 4410003 is the second
        // lawyer's own case.
        Assert.Equal("4410003,4410002", Numbers(mine));
        // CoLawyersNames lists the co-lawyers' full names.
        Assert.Equal("المستخدم lawyer2", mine.Items.Single(i => i.CaseNumber == "4410002").CoLawyersNames);
        // An empty context sees no case at all.
        Assert.Equal(0, (await Search(AuthContext.Empty(), new())).TotalCount);
    }

    /// <summary>A local aiosmtpd server accepting any login, storing each message in a Maildir.</summary>
    private sealed class LocalSmtp : IDisposable
    {
        /// <summary>
        /// The script takes the port and the Maildir path as its first two arguments. It prints
        /// ready once listening and stops when its standard input closes, which is how Dispose
        /// shuts it down.
        /// </summary>
        private const string Script =
            "import sys\n" +
            "from aiosmtpd.controller import Controller\n" +
            "from aiosmtpd.handlers import Mailbox\n" +
            "from aiosmtpd.smtp import AuthResult\n" +
            "c = Controller(Mailbox(sys.argv[2]), hostname='127.0.0.1', port=int(sys.argv[1]),\n" +
            "               authenticator=lambda *a: AuthResult(success=True), auth_require_tls=False)\n" +
            "c.start(); print('ready', flush=True); sys.stdin.read(); c.stop()\n";

        private readonly Process _process;
        /// <summary>
        /// A fresh temp folder for each server. The Mailbox handler writes each message into its
        /// new subfolder, which Recipients reads.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "ixrenor-smtp-" + Guid.NewGuid().ToString("N"));
        public int Port { get; }

        /// <summary>
        /// Blocks until the server prints ready, so no test sends mail before the server listens.
        /// </summary>
        public LocalSmtp()
        {
            // Binding to port 0 lets the OS pick a free port. The listener is stopped at once so
            // the Python server can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // Uses the system interpreter path when it exists, and otherwise relies on PATH.
            var psi = new ProcessStartInfo(File.Exists("/usr/bin/python3") ? "/usr/bin/python3" : "python3")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
                ArgumentList = { "-c", Script, Port.ToString(), _dir }
            };
            _process = Process.Start(psi)!;
            // Reads one line. Anything else, including null when the process exits, raises an
            // error with its stderr attached.
            var line = _process.StandardOutput.ReadLine();
            if (line != "ready")
                throw new InvalidOperationException("aiosmtpd did not start (apt-get install python3-aiosmtpd): " + line + _process.StandardError.ReadToEnd());
        }

        /// <summary>The To headers of the messages received so far.</summary>
        public List<string> Recipients() => Directory.Exists(Path.Combine(_dir, "new"))
            ? Directory.GetFiles(Path.Combine(_dir, "new")).SelectMany(File.ReadAllLines).Where(l => l.StartsWith("To:")).ToList()
            : new List<string>();

        public void Dispose()
        {
            // Closing stdin ends sys.stdin.read() in the script; if the process has not exited
            // after five seconds it is killed. Errors are ignored here so disposal never fails the
            // test.
            try { _process.StandardInput.Close(); if (!_process.WaitForExit(5000)) _process.Kill(); } catch { }
            _process.Dispose();
            // Removes the Maildir along with the stored messages.
            try { Directory.Delete(_dir, true); } catch { }
        }
    }

    /// <summary>
    /// The names use the double-underscore form that environment-variable configuration maps to
    /// nested keys. They stay set for the rest of the process, and the script's authenticator
    /// accepts any login.
    /// </summary>
    private static void UseSmtp(int port)
    {
        Environment.SetEnvironmentVariable("Notifications__Smtp__Host", "127.0.0.1");
        Environment.SetEnvironmentVariable("Notifications__Smtp__Port", port.ToString());
        Environment.SetEnvironmentVariable("Notifications__Smtp__Security", "None");
        Environment.SetEnvironmentVariable("Notifications__Smtp__Username", "notify@office.test");
        Environment.SetEnvironmentVariable("Notifications__Smtp__Password", "local-secret");
    }

    /// <summary>The tag of the reply choice that TaskDetailsWindow.xaml selects first (its ReplyScopeBox).</summary>
    private static string DefaultReplyScope([CallerFilePath] string here = "")
    {
        // CallerFilePath supplies this source file's path at compile time, so the XAML is found
        // relative to the source tree rather than the build output.
        var xaml = XDocument.Load(Path.Combine(Path.GetDirectoryName(here)!, "../../src/Views/TaskDetailsWindow.xaml"));
        XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
        var box = xaml.Descendants().Single(e => (string?)e.Attribute(x + "Name") == "ReplyScopeBox");
        // SelectedIndex counts as 0 when absent. The Tag of the chosen child is the scope string
        // passed to the reply request.
        return (string)box.Elements().ElementAt((int?)box.Attribute("SelectedIndex") ?? 0).Attribute("Tag")!;
    }

    /// <summary>
    /// Runs one task from creation through replies, read and completion states, to archiving,
    /// checking notices and mail at each step.
    /// </summary>
    [Fact]
    public async Task Task_NotifiesAndMailsEachRecipient_CarriesReplies_TracksReadCompleteArchive_AndRefusesARepeat()
    {
        var o = await SeedAsync();
        using var smtp = new LocalSmtp();
        UseSmtp(smtp.Port);
        var svc = new InternalTasksService();
        var request = new CreateInternalTaskRequest
        {
            Title = "تجهيز مذكرة الرد", Priority = InternalTaskPriority.High, RecipientUserIds = new[] { o.Lawyer.UserId, o.Lawyer2.UserId }
        };

        var taskId = await svc.CreateAsync(request, o.Admin);
        // Sending the same request again returns the same id and, as the count below shows, stores
        // no second task.
        Assert.Equal(taskId, await svc.CreateAsync(request, o.Admin));
        using (var db = TestDatabase.Open())
        {
            Assert.Equal(1, await db.InternalTasks.CountAsync());
            var notices = await db.InternalTaskNotifications.Where(n => n.Kind == "Assigned").Select(n => n.UserId).OrderBy(x => x).ToListAsync();
            Assert.Equal(new[] { o.Lawyer.UserId, o.Lawyer2.UserId }, notices);
            // Each recipient row records a send time and no error.
            Assert.All(await db.InternalTaskRecipients.ToListAsync(), r => Assert.Equal((true, null), (r.NotificationEmailSentAt != null, r.NotificationEmailError)));
        }
        // Only the part from '<' onward is compared, so display names in the To header don't
        // matter. Sorting removes any dependence on delivery order.
        Assert.Equal(new[] { "<lawyer1@office.test>", "<lawyer2@office.test>" }, smtp.Recipients().Select(t => t[t.IndexOf('<')..]).OrderBy(x => x));

        var inbox = Assert.Single(await svc.GetInboxAsync(o.Lawyer.UserId));
        // The task shows as unread, with Arabic labels for its priority and status.
        Assert.Equal((true, "عالية", "مفتوحة"), (inbox.IsUnread, inbox.PriorityAr, inbox.StatusAr));
        Assert.Equal(1, await svc.GetUnreadCountAsync(o.Lawyer2.UserId));
        // Marking the task read for one recipient drops that user's unread count to zero.
        await svc.MarkReadAsync(taskId, o.Lawyer2.UserId);
        Assert.Equal(0, await svc.GetUnreadCountAsync(o.Lawyer2.UserId));

        // A recipient's reply to the creator only, with a file: the creator is told and mailed; the other recipient does not see it.
        await svc.AddReplyAsync(new ReplyInternalTaskRequest
        {
            TaskId = taskId, Body = "أرفقت المسودة",
            Attachments = new[] { new InternalTaskAttachmentUpload("dir/مسودة.docx", "", new byte[] { 7, 8, 9 }) }
        }, o.Lawyer);
        // The admin, as creator, now has one unread item from the reply.
        Assert.Equal(1, await svc.GetUnreadCountAsync(o.Admin.UserId));
        var details = await svc.GetDetailsAsync(taskId, o.Admin.UserId);
        var message = Assert.Single(details.Messages);
        // The status becomes WaitingReply, and the folder part of the uploaded name is dropped
        // from the stored file name.
        Assert.Equal(("WaitingReply", "المستخدم lawyer1", "مسودة.docx"), (details.Status, message.SenderName, Assert.Single(message.Attachments).FileName));
        var file = await svc.GetAttachmentAsync(message.Attachments[0].Id, o.Admin.UserId);
        Assert.Equal(new byte[] { 7, 8, 9 }, file.Bytes);
        // The empty content type given at upload comes back as octet-stream.
        Assert.Equal("application/octet-stream", file.ContentType);
        // The other recipient sees no messages and is refused the attachment.
        Assert.Empty((await svc.GetDetailsAsync(taskId, o.Lawyer2.UserId)).Messages);
        await Assert.ThrowsAsync<InvalidOperationException>(() => svc.GetAttachmentAsync(message.Attachments[0].Id, o.Lawyer2.UserId));
        Assert.Contains(smtp.Recipients(), t => t.EndsWith("<boss@office.test>"));

        // The same recipient's reply with the details window's default choice reaches the other recipient too.
        await svc.AddReplyAsync(new ReplyInternalTaskRequest { TaskId = taskId, Body = "للجميع", Scope = DefaultReplyScope() }, o.Lawyer);
        // The second lawyer now has one unread item and two mails: one from the assignment and one
        // from this reply.
        Assert.Equal((1, 2), (await svc.GetUnreadCountAsync(o.Lawyer2.UserId), smtp.Recipients().Count(t => t.EndsWith("<lawyer2@office.test>"))));
        // Only the reply sent with the default scope appears to that recipient; the creator-only
        // reply stays hidden.
        Assert.Equal("للجميع", Assert.Single((await svc.GetDetailsAsync(taskId, o.Lawyer2.UserId)).Messages).Body);

        await svc.CompleteAsync(taskId, o.Lawyer.UserId);
        await svc.CompleteAsync(taskId, o.Lawyer2.UserId);
        // Once both recipients complete the task, the creator's sent list shows it as complete.
        Assert.Equal("مكتملة", (await svc.GetSentAsync(o.Admin.UserId)).Single().StatusAr);

        // A recipient may not archive the task. The creator may, and the task then leaves both the
        // inbox and the sent list.
        await Assert.ThrowsAsync<InvalidOperationException>(() => svc.ArchiveAsync(taskId, o.Lawyer));
        await svc.ArchiveAsync(taskId, o.Admin);
        Assert.Empty(await svc.GetInboxAsync(o.Lawyer.UserId));
        Assert.Empty(await svc.GetSentAsync(o.Admin.UserId));
    }

    /// <summary>
    /// Checks that bad input is refused, and that a mail failure is recorded on the recipient row
    /// while the task and its notice are kept.
    /// </summary>
    [Fact]
    public async Task Task_RefusesEmptyOrOversizedInput_AndRecordsAFailedMailWithoutLosingTheTask()
    {
        var o = await SeedAsync();
        var svc = new InternalTasksService();
        // A task with no recipients and a task with a blank title are each refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => svc.CreateAsync(new CreateInternalTaskRequest { Title = "بدون مستلم" }, o.Admin));
        await Assert.ThrowsAsync<InvalidOperationException>(() => svc.CreateAsync(new CreateInternalTaskRequest { Title = " ", RecipientUserIds = new[] { o.Lawyer.UserId } }, o.Admin));

        // No server listens on this port: the task and its notice stay, the recipient row keeps the error.
        int closedPort;
        // The server is started only to reserve a port and is disposed at once, so nothing listens
        // there when the task is created.
        using (var smtp = new LocalSmtp()) closedPort = smtp.Port;
        UseSmtp(closedPort);
        var taskId = await svc.CreateAsync(new CreateInternalTaskRequest { Title = "مراجعة العقد", RecipientUserIds = new[] { o.Lawyer.UserId } }, o.Admin);
        using (var db = TestDatabase.Open())
        {
            var row = await db.InternalTaskRecipients.SingleAsync(r => r.InternalTaskId == taskId);
            Assert.True(row.NotificationEmailSentAt == null && !string.IsNullOrEmpty(row.NotificationEmailError));
            Assert.True(await db.InternalTaskNotifications.AnyAsync(n => n.InternalTaskId == taskId && n.UserId == o.Lawyer.UserId));
        }

        // One byte over 10 MiB (10,485,761 bytes) is refused.
        var big = new InternalTaskAttachmentUpload("big.bin", "application/octet-stream", new byte[10 * 1024 * 1024 + 1]);
        await Assert.ThrowsAsync<InvalidOperationException>(() => svc.AddReplyAsync(new ReplyInternalTaskRequest { TaskId = taskId, Attachments = new[] { big } }, o.Lawyer));
        // A blank body with no attachment is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => svc.AddReplyAsync(new ReplyInternalTaskRequest { TaskId = taskId, Body = " " }, o.Lawyer));
        // The second lawyer is not a recipient of this task, so that reply is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => svc.AddReplyAsync(new ReplyInternalTaskRequest { TaskId = taskId, Body = "رد" }, o.Lawyer2));
        // A recipient may not edit the task; only the lawyer's attempt is tested here.
        await Assert.ThrowsAsync<InvalidOperationException>(() => svc.UpdateAsync(taskId, new UpdateInternalTaskRequest { Title = "تعديل", RecipientUserIds = new[] { o.Lawyer.UserId } }, o.Lawyer));
    }
}
