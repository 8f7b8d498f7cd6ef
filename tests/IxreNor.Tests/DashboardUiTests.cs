/*
 * Dashboard: the appeal-deadline card. DashboardViewModel builds one AppealCountdownItem per
 * case waiting for its higher-court number (case id, number, customer, deadline, status) and the
 * card shows its countdown; the view model itself starts WPF timers, so the card item is checked
 * as the view model fills it: working days leave out Friday and Saturday, five or fewer make the
 * card critical, and a passed deadline reads as expired.
 */
using IxreNor.Entities;
using IxreNor.ViewModels;
using Xunit;

namespace IxreNor.Tests;

public class DashboardUiTests
{
    [Fact]
    public void AppealDeadlineCard_CountsWorkingDaysAndFlagsCriticalAndPassedDeadlines()
    {
        AppealCountdownItem Card(int daysAhead) => new()
        {
            LegalCaseId = 7,
            CaseNumber = "4512",
            CustomerName = "عميل",
            Deadline = DateTime.Today.AddDays(daysAhead),
            Status = LegalCaseStatus.AppealFiled
        };

        // Any 14 consecutive days hold two Fridays and two Saturdays.
        var twoWeeks = Card(14);
        Assert.Equal(10, twoWeeks.WorkingDaysRemaining);
        Assert.False(twoWeeks.IsCritical);
        Assert.Equal("متبقي 14 يوماً", twoWeeks.RemainingText);
        Assert.Equal("متابعة الاستئناف", twoWeeks.TrackingTitle);

        // Any 7 consecutive days hold five working days: critical.
        var oneWeek = Card(7);
        Assert.Equal(5, oneWeek.WorkingDaysRemaining);
        Assert.True(oneWeek.IsCritical);
        Assert.Equal("متبقي 5 أيام عمل", oneWeek.RemainingText);

        var passed = Card(-3);
        Assert.True(passed.IsPassed);
        Assert.False(passed.IsCritical);
        Assert.Equal("انتهت المهلة منذ 3 يوم!", passed.RemainingText);
    }
}
