/*
 * A legal case handled by the office: its client, court, type, status and stage, the case
 * numbers at each litigation level, post-judgment deadlines, dashboard follow-up flags, and its
 * sessions, attachments, deadlines, status history and linked government transactions.
 */
namespace IxreNor.Entities;

public class LegalCase
{
    /// <summary>Primary key.</summary>
    public int Id { get; set; }

    /// <summary>First-instance case number (max 64, optional; unique when not empty).</summary>
    public string? CaseNumber { get; set; }

    /// <summary>The client the case belongs to.</summary>
    public int CustomerId { get; set; }

    /// <summary>The client the case belongs to.</summary>
    public Customer? Customer { get; set; }

    /// <summary>The lawyer responsible for the case.</summary>
    public int PrimaryLawyerUserId { get; set; }

    /// <summary>The lawyer responsible for the case.</summary>
    public User? PrimaryLawyer { get; set; }

    /// <summary>The power of attorney the case is pursued under, if any.</summary>
    public int? PrimaryPowerOfAttorneyId { get; set; }

    /// <summary>The power of attorney the case is pursued under, if any.</summary>
    public PowerOfAttorney? PrimaryPowerOfAttorney { get; set; }

    /// <summary>Branch of law the case belongs to (required).</summary>
    public LegalCaseType CaseType { get; set; }

    /// <summary>Court the case is heard in (required, indexed).</summary>
    public LegalCourtType Court { get; set; }

    /// <summary>Current case status (indexed).</summary>
    public LegalCaseStatus Status { get; set; }

    /// <summary>Current workflow stage of the case.</summary>
    public LegalCaseStage CurrentStage { get; set; }

    /// <summary>Court level the case is currently heard at.</summary>
    public LitigationLevel LitigationLevel { get; set; }

    /// <summary>City of the court, free text (required, max 128).</summary>
    public string City { get; set; } = string.Empty;

    /// <summary>Case number at the appeal court.</summary>
    public string? AppealCaseNumber { get; set; }

    /// <summary>Case number at the supreme court (cassation).</summary>
    public string? SupremeCaseNumber { get; set; }

    /// <summary>Enforcement request number.</summary>
    public string? EnforcementNumber { get; set; }

    /// <summary>Last day to file an appeal.</summary>
    public DateTime? AppealDeadline { get; set; }

    /// <summary>Hijri display text of the appeal deadline (max 64).</summary>
    public string? AppealDeadlineHijriDisplay { get; set; }

    /// <summary>Last day to file a cassation.</summary>
    public DateTime? CassationDeadline { get; set; }

    /// <summary>Hijri display text of the cassation deadline (max 64).</summary>
    public string? CassationDeadlineHijriDisplay { get; set; }

    /// <summary>Date the case was opened (date only).</summary>
    public DateTime? OpenDate { get; set; }

    /// <summary>Date the case was filed (date only).</summary>
    public DateTime? FiledOn { get; set; }

    /// <summary>Hijri display text of the filing date (max 64).</summary>
    public string? FiledOnHijriDisplay { get; set; }

    /// <summary>Plaintiff name (max 200).</summary>
    public string? Plaintiff { get; set; }

    /// <summary>Defendant name (max 200).</summary>
    public string? Defendant { get; set; }

    /// <summary>Case fees (decimal(18,2)).</summary>
    public decimal? FeesAmount { get; set; }

    /// <summary>Subject of the case (max 2000).</summary>
    public string? Description { get; set; }

    /// <summary>Free notes (max 1000).</summary>
    public string? Notes { get; set; }

    /// <summary>Whether the case is active (store default true).</summary>
    public bool IsActive { get; set; } = true;

    /// <summary>Dashboard follow-up is hidden until this date.</summary>
    public DateTime? FollowUpSnoozedUntil { get; set; }

    /// <summary>Whether the dashboard follow-up is hidden (store default false).</summary>
    public bool IsFollowUpHidden { get; set; }

    /// <summary>Why the follow-up was hidden (max 500).</summary>
    public string? FollowUpHiddenReason { get; set; }

    /// <summary>UTC creation time (store default is the current time).</summary>
    public DateTime CreatedAt { get; set; }

    /// <summary>The user who created the case.</summary>
    public int? CreatedByUserId { get; set; }

    /// <summary>The user who created the case.</summary>
    public User? CreatedByUser { get; set; }

    /// <summary>Hearing sessions of the case.</summary>
    public ICollection<LegalCaseSession> Sessions { get; set; } = new List<LegalCaseSession>();

    /// <summary>Files attached to the case.</summary>
    public ICollection<LegalCaseAttachment> Attachments { get; set; } = new List<LegalCaseAttachment>();

    /// <summary>Deadlines tracked for the case.</summary>
    public ICollection<LegalCaseDeadline> Deadlines { get; set; } = new List<LegalCaseDeadline>();

    /// <summary>History of status changes.</summary>
    public ICollection<LegalCaseStatusHistory> StatusHistory { get; set; } = new List<LegalCaseStatusHistory>();

    /// <summary>Government transactions linked to the case.</summary>
    public ICollection<GovernmentTransaction> GovernmentTransactions { get; set; } = new List<GovernmentTransaction>();
}
