/*
 * Turns one case's judgment-challenge deadline into dashboard text and flags. Status picks the
 * wording of the title, hint, button and label. DaysRemaining and WorkingDaysRemaining drive
 * IsCritical, IsPassed and RemainingText. Both are worked out again from DateTime.Today on every
 * read and nothing is cached.
 */
using IxreNor.Entities;

namespace IxreNor.ViewModels;

public class AppealCountdownItem
{
    public int LegalCaseId { get; set; }
    public string CaseNumber { get; set; } = "";
    public string CustomerName { get; set; } = "";
    public DateTime Deadline { get; set; }
    public LegalCaseStatus Status { get; set; }

    /// <summary>
    /// Only AppealFiled and CassationFiled get their own wording; every other status falls to the
    /// default objection-deadline text, and the next two properties branch the same way.
    /// </summary>
    public string TrackingTitle
    {
        get => Status switch
        {
            LegalCaseStatus.AppealFiled => "متابعة الاستئناف",
            LegalCaseStatus.CassationFiled => "متابعة الطعن",
            _ => "مهلة الاعتراض"
        };
    }

    public string MissingRequirementText
    {
        get => Status switch
        {
            LegalCaseStatus.AppealFiled => "بانتظار إدخال رقم قضية الاستئناف",
            LegalCaseStatus.CassationFiled => "بانتظار إدخال رقم الطعن بالمحكمة العليا",
            _ => "بانتظار تحديد مسار الاعتراض على الحكم"
        };
    }

    public string ActionButtonText
    {
        get => Status switch
        {
            LegalCaseStatus.AppealFiled => "📂 استكمال الاستئناف",
            LegalCaseStatus.CassationFiled => "📂 استكمال الطعن",
            _ => "📂 فتح القضية",
        };
    }

    public string DeadlineLabel
    {
        get => Status == LegalCaseStatus.CassationFiled
            ? "نهاية مهلة الطعن:"
            : "تاريخ المهلة:";
    }

    /// <summary>
    /// Both sides are whole dates, so the span is always a whole number of days and Ceiling changes
    /// nothing; a past deadline gives a negative count.
    /// </summary>
    public int DaysRemaining => (int)Math.Ceiling((Deadline.Date - DateTime.Today).TotalDays);

    /// <summary>
    /// يحسب أيام العمل المتبقية (باستثناء الجمعة والسبت)
    /// </summary>
    public int WorkingDaysRemaining
    {
        get
        {
            // A passed deadline returns the negative calendar count, which keeps IsCritical false
            // for it.
            if (DaysRemaining < 0) return DaysRemaining;

            int workingDays = 0;
            var current = DateTime.Today;
            var target = Deadline.Date;

            // Counts from today up to but not including the deadline, skipping Friday and
            // Saturday: with today Thursday and the deadline Monday, Thursday and Sunday count, so
            // 2.
            while (current < target)
            {
                // الجمعة والسبت عطلة
                if (current.DayOfWeek != DayOfWeek.Friday && current.DayOfWeek != DayOfWeek.Saturday)
                {
                    workingDays++;
                }
                current = current.AddDays(1);
            }
            return workingDays;
        }
    }

    /// <summary>
    /// A deadline today has zero working days, so it counts as critical.
    /// </summary>
    public bool IsCritical => DaysRemaining >= 0 && WorkingDaysRemaining <= 5;
    public bool IsPassed => DaysRemaining < 0;

    public string DeadlineDisplay
    {
        get => DashboardHijriDateFormatter.FormatHijri(Deadline);
    }

    public string RemainingText
    {
        get
        {
            if (DaysRemaining < 0)
                return $"انتهت المهلة منذ {Math.Abs(DaysRemaining)} يوم!";
            if (DaysRemaining == 0)
                return "اليوم هو الموعد النهائي!";
            if (WorkingDaysRemaining == 1)
                return $"متبقي يوم عمل واحد فقط!";
            if (WorkingDaysRemaining == 2)
                return $"متبقي يومي عمل فقط!";
            // Also reached with zero when only Friday and Saturday lie before a future deadline,
            // such as today Friday and the deadline Sunday.
            if (WorkingDaysRemaining <= 5)
                return $"متبقي {WorkingDaysRemaining} أيام عمل";
            return $"متبقي {DaysRemaining} يوماً";
        }
    }
}
