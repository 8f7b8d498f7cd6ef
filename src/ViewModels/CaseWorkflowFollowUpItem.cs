/*
 * Holds one case workflow follow-up card whose kind, badge and texts are all filled in by the code
 * that builds it; only the defaults are set here.
 */
using System.Windows.Media;

namespace IxreNor.ViewModels;

public class CaseWorkflowFollowUpItem
{
    /// <summary>
    /// One static brush is shared by every item that is given no lawyer colour, while the three
    /// accent brushes below are created anew for each item.
    /// </summary>
    private static readonly Brush DefaultLawyerBrush =
        new SolidColorBrush(Color.FromRgb(24, 49, 83));

    public int LegalCaseId { get; set; }
    public CaseWorkflowFollowUpKind FollowUpKind { get; set; }
    public string CaseNumber { get; set; } = "";
    public string CustomerName { get; set; } = "";
    public string LawyerName { get; set; } = "";
    public Brush LawyerColorBrush { get; set; } = DefaultLawyerBrush;
    public string BadgeText { get; set; } = "";
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public string SecondaryText { get; set; } = "";
    public string MetaLabel { get; set; } = "";
    public string MetaValue { get; set; } = "";
    public string ActionButtonText { get; set; } = "📂 استكمال القضية";
    public Brush AccentBrush { get; set; } = new SolidColorBrush(Color.FromRgb(178, 106, 0));
    public Brush AccentBorderBrush { get; set; } = new SolidColorBrush(Color.FromRgb(212, 175, 55));
    public Brush AccentBackgroundBrush { get; set; } = new SolidColorBrush(Color.FromRgb(255, 248, 225));
}
