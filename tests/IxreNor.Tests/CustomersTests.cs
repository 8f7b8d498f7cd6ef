/*
 * Customers and powers of attorney through the program's services on a
 * bootstrapped local-client database: customer save with authorized persons, co-lawyers and
 * attachments, codes from the numbering settings, the scoped search, lookups, and the power of
 * attorney life cycle with its Excel export read back.
 */
using ClosedXML.Excel;
using IxreNor.Contracts;
using IxreNor.Entities;
using IxreNor.Infrastructure.Auth;
using IxreNor.Services;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace IxreNor.Tests;

public class CustomersTests
{
    /// <summary>
    /// The user is saved first so that its generated Id exists for the UserRole row; SingleAsync
    /// throws unless exactly one role has the given name.
    /// </summary>
    private static async Task<int> AddUserAsync(string username, string roleName, bool active = true)
    {
        using var db = TestDatabase.Open();
        var user = new User { Username = username, FullName = "مستخدم " + username, Email = username + "@office.test", IsActive = active, CreatedAt = DateTime.UtcNow };
        db.Users.Add(user);
        await db.SaveChangesAsync();
        db.UserRoles.Add(new UserRole { UserId = user.Id, RoleId = await db.Roles.Where(r => r.Name == roleName).Select(r => r.Id).SingleAsync() });
        await db.SaveChangesAsync();
        return user.Id;
    }

    /// <summary>
    /// These contexts carry only an id, a placeholder username and roles, so the services can judge
    /// scope from the id and the roles alone.
    /// </summary>
    private static AuthContext As(int userId, params string[] roles) => new(userId, "u" + userId, "", true, false, false, roles);

    private static async Task<int> TypeIdAsync(string nameAr)
    {
        using var db = TestDatabase.Open();
        return await db.CustomerTypes.Where(t => t.NameAr == nameAr).Select(t => t.Id).SingleAsync();
    }

    /// <summary>
    /// IdOrRegNo is built from the mobile, so distinct mobiles give distinct identity numbers;
    /// every customer gets the same city.
    /// </summary>
    private static CustomerSaveDto Dto(int typeId, string name, string mobile) => new()
    {
        CustomerTypeId = typeId, Name = name, IdOrRegNo = "70" + mobile, MobileDialCode = "+966", Mobile = mobile,
        Address = new AddressDto { City = "الرياض" },
    };

    /// <summary>Saves through the service and returns the id from its "OK:{id}:{code}" message.</summary>
    private static async Task<(int Id, string Code)> SaveAsync(CustomerSaveDto dto)
    {
        var res = await new CustomersService().CreateOrUpdateAsync(dto);
        Assert.True(res.Success, res.Message);
        // Splitting "OK:{id}:{code}" on ':' gives the id at index 1 and the code at index 2.
        var parts = res.Message!.Split(':');
        return (int.Parse(parts[1]), parts[2]);
    }

    [Fact]
    public async Task Customer_CreateUpdateAndSearch_CodeFromSettings_ScopedToWhoMaySeeIt()
    {
        await TestDatabase.CreateAsync();
        var lawyer = await AddUserAsync("lawyer1", "lawyer");
        var coLawyer = await AddUserAsync("lawyer2", "lawyer");
        var outsider = await AddUserAsync("lawyer3", "lawyer");
        var company = await TypeIdAsync("شركة");
        // Restarting the seed at 41 makes the first customer code FormatForDisplay(41), which the
        // save result is checked against.
        await NumberingService.RestartSeedAsync(41);
        // ResolveAuthContext is a static hook: every later service call in this test runs as
        // whoever it returns until it is reassigned.
        CustomersService.ResolveAuthContext = () => As(lawyer, "lawyer");

        var dto = Dto(company, "شركة النخبة", "501112233");
        dto.PrimaryLawyerUserId = outsider; // not honoured: a plain lawyer may not pick another primary lawyer
        dto.CoLawyerUserIds = new List<int> { coLawyer };
        dto.AuthorizedPersons = new() { new() { FullName = "سالم المفوض", Relation = "مدير" }, new() { FullName = "نورة المفوضة" } };
        dto.Attachments = new() { new() { FileName = "سجل.pdf", ContentType = "application/pdf", Bytes = new byte[] { 1, 2, 3 } } };
        var (id, code) = await SaveAsync(dto);
        Assert.Equal(NumberingService.FormatForDisplay(41), code);

        int attachmentId;
        using (var db = TestDatabase.Open())
        {
            // The customer is loaded with its three child collections; the primary lawyer is the
            // signed-in lawyer, not the outsider the DTO asked for.
            var c = await db.Customers.Include(x => x.AuthorizedPersons).Include(x => x.Attachments).Include(x => x.CoLawyers).SingleAsync(x => x.Id == id);
            Assert.Equal(lawyer, c.PrimaryLawyerUserId);
            Assert.Equal(lawyer, c.CreatedByUserId);
            Assert.Equal(2, c.AuthorizedPersons.Count);
            Assert.Equal(coLawyer, Assert.Single(c.CoLawyers).UserId);
            attachmentId = Assert.Single(c.Attachments).Id;
        }

        // Edit: the persons are replaced, the attachment is sent back without content and keeps its bytes.
        var edit = Dto(company, "شركة النخبة المحدودة", "501112233");
        edit.Id = id;
        edit.CoLawyerUserIds = new List<int> { coLawyer };
        edit.AuthorizedPersons = new() { new() { FullName = "فهد المفوض الجديد" } };
        // HasContent false with an empty byte array makes the service keep the stored bytes of
        // that attachment id, while the two authorized persons are replaced by one.
        edit.Attachments = new() { new() { Id = attachmentId, FileName = "سجل.pdf", ContentType = "application/pdf", Bytes = Array.Empty<byte>(), HasContent = false } };
        // An update returns the same id and code, so saving again draws no new code.
        Assert.Equal((id, code), await SaveAsync(edit));
        using (var db = TestDatabase.Open())
        {
            var c = await db.Customers.Include(x => x.AuthorizedPersons).Include(x => x.Attachments).SingleAsync(x => x.Id == id);
            Assert.Equal("شركة النخبة المحدودة", c.Name);
            Assert.Equal("فهد المفوض الجديد", Assert.Single(c.AuthorizedPersons).FullName);
            Assert.Equal(new byte[] { 1, 2, 3 }, Assert.Single(c.Attachments).Bytes);
        }

        var citizen = await TypeIdAsync("مواطن");
        await SaveAsync(Dto(citizen, "خالد", "502000001"));
        await SaveAsync(Dto(citizen, "منى", "502000002"));

        var svc = new CustomersService();
        // A name fragment, the full code and the mobile each find only the company, and its list
        // row carries the type, primary lawyer and co-lawyer names.
        foreach (var q in new[] { "النخبة", code, "501112233" })
        {
            var hit = Assert.Single((await svc.SearchAsync(new CustomersSearchFilterDto { Query = q }, default)).Items);
            Assert.Equal(id, hit.Id);
            Assert.Equal("شركة", hit.CustomerTypeName);
            Assert.Equal("مستخدم lawyer1", hit.PrimaryLawyerName);
            Assert.Equal("مستخدم lawyer2", hit.CoLawyersNames);
        }

        // Three customers, page size 2 and page index 1 under newest-first order leave one item on
        // the second page: the company, saved first.
        var page = await svc.SearchAsync(new CustomersSearchFilterDto { PageSize = 2, PageIndex = 1, SortColumn = "RegistrationDate", SortDirection = "desc" }, default);
        Assert.Equal(3, page.TotalCount);
        Assert.Equal(id, Assert.Single(page.Items).Id); // the oldest comes last

        // The co-lawyer sees only the company he is attached to, the outsider finds nothing even
        // by its code, and the Finance.Accountant role sees all three.
        CustomersService.ResolveAuthContext = () => As(coLawyer, "lawyer");
        Assert.Equal(1, (await svc.SearchAsync(new CustomersSearchFilterDto(), default)).TotalCount);
        CustomersService.ResolveAuthContext = () => As(outsider, "lawyer");
        Assert.Equal(0, (await svc.SearchAsync(new CustomersSearchFilterDto { Query = code }, default)).TotalCount);
        CustomersService.ResolveAuthContext = () => As(outsider, "accountant", "Finance.Accountant");
        Assert.Equal(3, (await svc.SearchAsync(new CustomersSearchFilterDto(), default)).TotalCount);
    }

    [Fact]
    public async Task CustomerSave_RefusesEntityWithoutRepresentative_NonLawyerCreator_AndForeignEditor()
    {
        await TestDatabase.CreateAsync();
        var lawyer = await AddUserAsync("lawyer1", "lawyer");
        var outsider = await AddUserAsync("lawyer2", "lawyer");
        var accountant = await AddUserAsync("acc1", "accountant");
        var svc = new CustomersService();

        CustomersService.ResolveAuthContext = () => As(lawyer, "lawyer");
        // An entity type saved without any authorized person is refused, with a message containing
        // the checked word.
        var noRep = await svc.CreateOrUpdateAsync(Dto(await TypeIdAsync("مؤسسة"), "مؤسسة بلا مفوض", "503000001"));
        Assert.False(noRep.Success);
        Assert.Contains("مفوض", noRep.Message);
        var (id, _) = await SaveAsync(Dto(await TypeIdAsync("مواطن"), "عميل فرد", "503000002"));

        // An accountant may not create customers, so this save fails.
        CustomersService.ResolveAuthContext = () => As(accountant, "accountant");
        Assert.False((await svc.CreateOrUpdateAsync(Dto(await TypeIdAsync("مواطن"), "عميل آخر", "503000003"))).Success);

        CustomersService.ResolveAuthContext = () => As(outsider, "lawyer");
        // The outsider tries to edit the lawyer's customer by its id, and the save is refused.
        var foreign = Dto(await TypeIdAsync("مواطن"), "تعديل غير مسموح", "503000002");
        foreign.Id = id;
        Assert.False((await svc.CreateOrUpdateAsync(foreign)).Success);

        using var db = TestDatabase.Open();
        // A single customer with its original name shows that none of the refused saves wrote
        // anything.
        Assert.Equal("عميل فرد", (await db.Customers.SingleAsync()).Name);
    }

    [Fact]
    public async Task Numbering_RestartSeed_NextCodeFollowsIt()
    {
        await TestDatabase.CreateAsync();
        // Peek reads the next counter without using it; GetNextCustomerCodeAsync takes 500, so the
        // next peek shows 501.
        await NumberingService.RestartSeedAsync(500);
        Assert.Equal(500, await NumberingService.PeekNextCounterAsync());
        Assert.Equal(NumberingService.FormatForDisplay(500), await NumberingService.GetNextCustomerCodeAsync());
        Assert.Equal(501, await NumberingService.PeekNextCounterAsync());

        // A negative seed is not kept: after restarting at -5 the next counter is 1.
        await NumberingService.RestartSeedAsync(-5);
        Assert.Equal(1, await NumberingService.GetNextCounterAsync());
        // Only the shape is checked: for 7 the display code is CR007 followed by two more digits,
        // which the pattern leaves open.
        Assert.Matches(@"^CR007\d\d$", NumberingService.FormatForDisplay(7));
    }

    [Fact]
    public async Task Lookups_ReturnSeededLists_AndActiveLawyersOnly()
    {
        await TestDatabase.CreateAsync();
        var lawyer = await AddUserAsync("lawyer1", "lawyer");
        // An inactive lawyer and an accountant are added so that GetLawyersAsync has to leave them
        // out.
        await AddUserAsync("lawyer2", "lawyer", active: false);
        await AddUserAsync("acc1", "accountant");
        int arabicOnly;
        using (var db = TestDatabase.Open())
        {
            // A role known only by its Arabic name, kept in Description.
            db.Roles.Add(new Role { Name = "legal_counsel", Description = "محامي", IsActive = true, CreatedAt = DateTime.UtcNow });
            await db.SaveChangesAsync();
        }
        // The counsel's role is named in English, so the only thing marking it as a lawyer role is
        // its Arabic Description.
        arabicOnly = await AddUserAsync("counsel1", "legal_counsel");
        // InvalidateAll clears the cached lookups, so the new role and users are read rather than
        // an earlier result.
        LookupService.InvalidateAll();
        var svc = new LookupService();

        var types = await svc.GetCustomerTypesAsync();
        Assert.True(types.Single(t => t.NameAr == "مواطن").IsIndividual);
        Assert.False(types.Single(t => t.NameAr == "شركة").IsIndividual);
        Assert.Contains(await svc.GetCountriesAsync(), c => c.Iso2 == "SA" && c.NameAr == "السعودية");
        var nationality = (await svc.GetNationalitiesAsync()).First();
        Assert.Equal(("SA", "سعودي"), (nationality.Iso2, nationality.NameAr));
        Assert.Contains(await svc.GetDialCodesAsync(), d => d.DialCode == "+966");
        // The expected lawyers are the active lawyer and the counsel; both sides are sorted ids,
        // so the order of the result does not matter.
        Assert.Equal(new[] { arabicOnly, lawyer }.OrderBy(x => x), (await svc.GetLawyersAsync()).Select(u => u.Id).OrderBy(x => x));
    }

    [Fact]
    public async Task PowerOfAttorney_CreateRefuseDuplicate_ListDeactivate_ExportReadBack()
    {
        await TestDatabase.CreateAsync();
        var lawyer = await AddUserAsync("lawyer1", "lawyer");
        var outsider = await AddUserAsync("lawyer2", "lawyer");
        CustomersService.ResolveAuthContext = () => As(lawyer, "lawyer");
        var (customerId, code) = await SaveAsync(Dto(await TypeIdAsync("مواطن"), "عبدالله الموكل", "504000001"));
        PowersOfAttorneyService.ResolveAuthContext = () => As(lawyer, "lawyer");

        using var db = TestDatabase.Open();
        var svc = new PowersOfAttorneyService(db);
        var issued = new DateTime(2025, 1, 15, 12, 0, 0, DateTimeKind.Utc);
        // The power number is given with spaces around it; the stored number is trimmed, and the
        // creator comes from the auth context.
        var poa = await svc.CreateAsync(new PowerOfAttorney { CustomerId = customerId, PowerNumber = " 4412 ", PrincipalName = "عبدالله", IssueDate = issued, ExpiryDate = issued.AddYears(1) });
        Assert.Equal("4412", poa.PowerNumber);
        Assert.Equal(lawyer, poa.CreatedByUserId);
        // A second power with the same trimmed number throws InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => svc.CreateAsync(new PowerOfAttorney { CustomerId = customerId, PowerNumber = "4412" }));

        var listed = Assert.Single(await svc.GetListAsync(customerId));
        Assert.Equal((code, "عبدالله الموكل", "مستخدم lawyer1"), (listed.CustomerCode, listed.CustomerName, listed.PrimaryLawyerName));
        // Lookup by number trims its argument too, so " 4412" finds the stored "4412".
        Assert.Equal(poa.Id, (await svc.GetByPowerNumberAsync(" 4412"))!.Id);
        PowersOfAttorneyService.ResolveAuthContext = () => As(outsider, "lawyer");
        // The outsider has no customer of his own, so his list is empty.
        Assert.Empty(await svc.GetListAsync());
        PowersOfAttorneyService.ResolveAuthContext = () => As(lawyer, "lawyer");

        // Deactivation keeps the row: the active-only list is empty while the unfiltered list
        // still returns it as inactive.
        Assert.True(await svc.DeactivateAsync(poa.Id));
        Assert.Empty(await svc.GetListAsync(isActive: true));
        var all = await svc.GetListAsync();
        Assert.False(Assert.Single(all).IsActive);

        // A folder named by a new GUID under the temp path gives each run its own file, and the
        // export returns the path it wrote.
        var path = Path.Combine(Path.GetTempPath(), "ixrenor-tests", Guid.NewGuid().ToString("N"), "poa.xlsx");
        Assert.Equal(path, await svc.ExportToExcelAsync(all, path));
        using (var wb = new XLWorkbook(path))
        {
            var ws = wb.Worksheet("التوكيلات");
            Assert.Equal("رقم التوكيل", ws.Cell(1, 1).GetString());
            // Row 1 holds the headers; row 2, columns 1 to 6, holds the number, principal,
            // customer code, customer name, primary lawyer and issue date as yyyy-MM-dd.
            Assert.Equal(new[] { "4412", "عبدالله", code, "عبدالله الموكل", "مستخدم lawyer1", "2025-01-15" },
                Enumerable.Range(1, 6).Select(i => ws.Cell(2, i).GetString()));
            Assert.Equal("1446-07-15", ws.Cell(2, 7).GetString()); // Hijri computed from the Gregorian date
            // An empty row 3 shows that the single power wrote a single data row.
            Assert.True(ws.Row(3).IsEmpty());
        }
        // Exporting an empty list throws instead of writing a file.
        await Assert.ThrowsAsync<InvalidOperationException>(() => svc.ExportToExcelAsync(Array.Empty<PowerOfAttorney>(), path));

        // Unlike deactivation, DeleteAsync removes the row, so GetByIdAsync then returns null.
        Assert.True(await svc.DeleteAsync(poa.Id));
        Assert.Null(await svc.GetByIdAsync(poa.Id));
    }
}
