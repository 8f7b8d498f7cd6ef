/*
 * Describes one government transaction follow-up card. The builder copies in the identifiers and
 * display strings, and the card derives its badge, reference text, due-date text and accent
 * colours. The badge and the three accent brushes follow only the IsOverdue flag that the caller
 * sets. AlertText works out its own day count from DueDate and today, so the two are computed
 * independently of each other.
 */
using System.Windows.Media;

namespace IxreNor.ViewModels;

public class GovernmentTransactionFollowUpItem
{
    private static readonly Brush DefaultLawyerBrush =
        new SolidColorBrush(Color.FromRgb(24, 49, 83));
    /// <summary>
    /// These brushes are static, so all items share the same overdue and due-soon brush instances
    /// and no brush is created per card.
    /// </summary>
    private static readonly Brush OverdueBrush =
        new SolidColorBrush(Color.FromRgb(211, 47, 47));
    private static readonly Brush OverdueBorderBrush =
        new SolidColorBrush(Color.FromRgb(239, 154, 154));
    private static readonly Brush OverdueBackgroundBrush =
        new SolidColorBrush(Color.FromRgb(253, 242, 242));
    /// <summary>
    /// These three hold the same RGB values as the accent defaults of CaseWorkflowFollowUpItem.
    /// </summary>
    private static readonly Brush DueSoonBrush =
        new SolidColorBrush(Color.FromRgb(178, 106, 0));
    private static readonly Brush DueSoonBorderBrush =
        new SolidColorBrush(Color.FromRgb(212, 175, 55));
    private static readonly Brush DueSoonBackgroundBrush =
        new SolidColorBrush(Color.FromRgb(255, 248, 225));

    public int GovernmentTransactionId { get; set; }
    public int CustomerId { get; set; }
    public int LegalCaseId { get; set; }
    public string TransactionNumber { get; set; } = "";
    public string ExternalReferenceNumber { get; set; } = "";
    public string CustomerCode { get; set; } = "";
    public string CaseNumber { get; set; } = "";
    public string CustomerName { get; set; } = "";
    public string AuthorityName { get; set; } = "";
    public string ServiceName { get; set; } = "";
    public string StageDisplay { get; set; } = "";
    public string StatusDisplay { get; set; } = "";
    public string PriorityDisplay { get; set; } = "";
    public string AssignedUserName { get; set; } = "";
    public string LawyerName { get; set; } = "";
    public Brush LawyerColorBrush { get; set; } = DefaultLawyerBrush;
    public DateTime? DueDate { get; set; }
    public bool IsOverdue { get; set; }
    /// <summary>Request type of the transaction (name of its RequestType).</summary>
    public string TransactionType { get; set; } = "";
    /// <summary>Days past the follow-up date; 0 when not late.</summary>
    public int DaysDelay { get; set; }
    /// <summary>Late / due-today / due-within text set by the loader.</summary>
    public string StatusMessage { get; set; } = "";

    public string DueDateDisplay =>
        DueDate.HasValue
            ? DueDate.Value.ToString("yyyy/MM/dd")
            : "غير محدد";

    public string AlertBadgeText
    {
        get
        {
            return IsOverdue ? "متأخرة" : "قريبة المتابعة";
        }
    }

    public string ReferenceDisplay
    {
        get
        {
            // A blank or whitespace-only reference counts as missing and falls back to the
            // no-external-reference text.
            if (!string.IsNullOrWhiteSpace(ExternalReferenceNumber))
                return ExternalReferenceNumber;

            return "بدون مرجع خارجي";
        }
    }

    public string AlertText
    {
        get
        {
            // With no due date the text says none is set, even when IsOverdue is true.
            if (!DueDate.HasValue)
                return "لا يوجد تاريخ متابعة محدد";

            // Both values are taken as dates, so time of day is ignored: due tomorrow at any hour
            // gives 1, and due five days ahead reaches the last branch with 5.
            int daysRemaining = (DueDate.Value.Date - DateTime.Today).Days;

            if (daysRemaining < 0)
                return $"متأخرة منذ {Math.Abs(daysRemaining)} يوم";

            if (daysRemaining == 0)
                return "المتابعة اليوم";

            if (daysRemaining == 1)
                return "متبقي يوم واحد";

            if (daysRemaining == 2)
                return "متبقي يومان";

            return $"متبقي {daysRemaining} أيام";
        }
    }

    public Brush AccentBrush
    {
        get
        {
            return IsOverdue ? OverdueBrush : DueSoonBrush;
        }
    }

    public Brush AccentBorderBrush
    {
        get
        {
            return IsOverdue ? OverdueBorderBrush : DueSoonBorderBrush;
        }
    }

    public Brush AccentBackgroundBrush
    {
        get
        {
            return IsOverdue ? OverdueBackgroundBrush : DueSoonBackgroundBrush;
        }
    }
}
