/*
 * The hearing window's own logic, run through LegalCaseSessionWindowViewModel without WPF:
 * the Gregorian date and its Um al-Qura (Hijri) pickers follow each other, the next-session section
 * and its checks follow the session's outcome, and a session recorded from the window reaches
 * LegalCaseSessionService with its Hijri text, so the next session is made automatically. The
 * window's SaveCommand is a RelayCommand whose Execute raises CommandManager (WPF), so the tests
 * run the command's body, SaveAsync, directly. The government-transactions, cases-list and case
 * wizard view models create a DispatcherTimer or subscribe to Application in their constructors,
 * so they cannot be built here.
 */
using System.Reflection;
using IxreNor.Entities;
using IxreNor.Infrastructure.Auth;
using IxreNor.Services;
using IxreNor.ViewModels;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace IxreNor.Tests;

public class LegalUiTests
{
    [Fact]
    public void HearingWindow_KeepsGregorianAndUmAlQuraInStep_AndAsksForAValidNextSession()
    {
        var vm = new LegalCaseSessionWindowViewModel();

        // 11 March 2024 is 1 Ramadan 1445 in the Um al-Qura calendar.
        vm.SessionDate = new DateTime(2024, 3, 11);
        Assert.Equal((1, 9, 1445), (vm.SelectedHijriDay, vm.SelectedHijriMonth, vm.SelectedHijriYear));
        Assert.Contains("رمضان 1445", vm.SessionDateHijri);

        // Picking a Hijri day moves the Gregorian date: 5 Ramadan 1445 is 15 March 2024.
        vm.SelectedHijriDay = 5;
        Assert.Equal(new DateTime(2024, 3, 15), vm.SessionDate);
        Assert.Contains("05 رمضان 1445", vm.SessionDateHijri);

        // A scheduled session asks for no next session; a postponed one does, and its date must
        // come after the current session (or be marked as not issued yet).
        Assert.False(vm.CanShowNextSessionSection);
        vm.SessionStatus = LegalCaseSessionStatus.Postponed;
        Assert.True(vm.CanShowNextSessionSection);
        Assert.False(vm.IsPostponedScheduleValid);
        Assert.Equal("يجب تحديد تاريخ الجلسة القادمة أو اختيار أن الموعد لم يصدر بعد.", vm.PostponedValidationMessage);

        vm.NextSessionDate = new DateTime(2024, 3, 14);
        Assert.Equal((4, 9, 1445), (vm.NextSelectedHijriDay, vm.NextSelectedHijriMonth, vm.NextSelectedHijriYear));
        Assert.Equal("يجب أن يكون موعد الجلسة القادمة بعد موعد الجلسة الحالية.", vm.PostponedValidationMessage);

        vm.NextSelectedHijriDay = 20;
        Assert.Equal(new DateTime(2024, 3, 30), vm.NextSessionDate);
        Assert.True(vm.IsPostponedScheduleValid);

        vm.IsNextSessionDatePending = true;
        Assert.Null(vm.NextSessionDate);
        Assert.True(vm.IsPostponedScheduleValid);
    }

    [Fact]
    public async Task HearingWindow_RecordsTheFirstSessionOnAHijriDate_ThenAPostponementMakesTheNextSession()
    {
        await TestDatabase.CreateAsync();
        int lawyerId, caseId;
        AuthContext lawyer;
        using (var db = TestDatabase.Open())
        {
            var roleId = await db.Roles.Where(r => r.Name == "lawyer").Select(r => r.Id).FirstAsync();
            var user = new User { Username = "lawyer1", FullName = "المحامي الأول", Email = "l1@office.test", IsActive = true, CreatedAt = DateTime.UtcNow, UserRoles = { new UserRole { RoleId = roleId } } };
            db.Users.Add(user);
            await db.SaveChangesAsync();
            var customer = new Customer
            {
                Code = "C-0001", Name = "شركة الأفق", CustomerTypeId = await db.CustomerTypes.Select(t => t.Id).FirstAsync(), IdOrRegNo = "1000000001",
                MobileDialCode = "+966", Mobile = "500000000", PhoneDialCode = "+966", CountryIso2 = "SA", CreatedAt = DateTime.UtcNow,
                RegistrationDate = DateTime.UtcNow, CreatedByUserId = user.Id, PrimaryLawyerUserId = user.Id
            };
            db.Customers.Add(customer);
            await db.SaveChangesAsync();
            var legalCase = new LegalCase
            {
                CaseNumber = "4410001", CustomerId = customer.Id, PrimaryLawyerUserId = user.Id, CreatedByUserId = user.Id,
                Status = LegalCaseStatus.Registered, CurrentStage = LegalCaseStage.Registration, CaseType = LegalCaseType.Commercial,
                Court = LegalCourtType.CommercialCourt, LitigationLevel = LitigationLevel.FirstInstance, City = "الرياض",
                Description = "مطالبة مالية", OpenDate = DateTime.Today, CreatedAt = DateTime.UtcNow
            };
            db.LegalCases.Add(legalCase);
            await db.SaveChangesAsync();
            (lawyerId, caseId) = (user.Id, legalCase.Id);
            lawyer = new AuthContext(user.Id, user.Username, user.FullName, true, false, false, new[] { "lawyer" });
        }
        AuthContext.SetCurrent(lawyer);

        // A new session: the window loads the case, sees it has no session yet and numbers it 1.
        var first = new LegalCaseSessionWindowViewModel(caseId, null, lawyer, null);
        await WaitUntilAsync(() => first.CanEdit && first.SessionNumber == "1");
        Assert.True(first.IsFirstSessionForCase);
        Assert.Equal(LegalCaseSessionType.FirstSession, first.SessionType);
        Assert.Equal(lawyerId, first.SelectedLawyerId);

        // The date is picked on the Um al-Qura side: 10 Shawwal 1445 is 19 April 2024.
        first.SelectedHijriYear = 1445;
        first.SelectedHijriMonth = 10;
        first.SelectedHijriDay = 10;
        Assert.Equal(new DateTime(2024, 4, 19), first.SessionDate);
        await SaveAsync(first);
        Assert.True(first.WasSaved, first.SaveStatusMessage);

        var svc = new LegalCaseSessionService();
        var saved = Assert.Single(await svc.GetSessionsByCaseAsync(caseId));
        Assert.Equal(("1", new DateTime(2024, 4, 19), LegalCaseSessionStatus.Scheduled, (int?)lawyerId),
            (saved.SessionNumber, saved.SessionDate, saved.SessionStatus, saved.AttendingLawyerUserId));
        Assert.Contains("10 شوال 1445", saved.SessionDateHijri);
        using (var db = TestDatabase.Open())
            Assert.Equal(LegalCaseStatus.Open, (await db.LegalCases.SingleAsync(c => c.Id == caseId)).Status);

        // Reopened: postponed with a reason and a next date; the service makes session 2 on that date.
        var edit = new LegalCaseSessionWindowViewModel(caseId, saved, lawyer, null);
        await WaitUntilAsync(() => edit.CanEdit && edit.SessionId == saved.Id && edit.SessionNumber == "1");
        edit.SessionStatus = LegalCaseSessionStatus.Postponed;
        edit.Summary = "تأجيل لتقديم مذكرة";
        edit.NextSessionDate = new DateTime(2024, 5, 2);
        Assert.True(edit.IsPostponedScheduleValid, edit.PostponedValidationMessage);
        await SaveAsync(edit);
        Assert.True(edit.WasSaved, edit.SaveStatusMessage);

        var sessions = await svc.GetSessionsByCaseAsync(caseId);
        Assert.Equal(2, sessions.Count);
        Assert.Equal(LegalCaseSessionStatus.Postponed, sessions.Single(s => s.Id == saved.Id).SessionStatus);
        var next = sessions.Single(s => s.Id != saved.Id);
        Assert.Equal(("2", new DateTime(2024, 5, 2), LegalCaseSessionStatus.Scheduled), (next.SessionNumber, next.SessionDate, next.SessionStatus));
    }

    /// <summary>Runs the body of the window's SaveCommand.</summary>
    private static Task SaveAsync(LegalCaseSessionWindowViewModel vm)
        => (Task)typeof(LegalCaseSessionWindowViewModel).GetMethod("SaveAsync", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(vm, null)!;

    /// <summary>
    /// The window loads its case in the background; waits (at most 10 s) for it. Its last step,
    /// the lawyers list, marshals through Application.Current and does not run here.
    /// </summary>
    private static async Task WaitUntilAsync(Func<bool> done)
    {
        for (var i = 0; i < 200 && !done(); i++)
            await Task.Delay(50);
        Assert.True(done(), "the window did not finish loading");
        // Lets the load's last synchronous steps (applying the session's values) finish.
        await Task.Delay(300);
    }
}
