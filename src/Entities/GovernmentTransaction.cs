/*
 * A government transaction handled for a client (for example a request filed with an authority),
 * with its numbering, authority and service, request type, channel, stage, status, priority,
 * assignee, dates and history entries; followed by the enumerations that classify it: workflow
 * stage, submission channel, priority, request type and processing status.
 */
namespace IxreNor.Entities;

using System.ComponentModel.DataAnnotations;

public class GovernmentTransaction
{
    /// <summary>Primary key.</summary>
    public int Id { get; set; }

    /// <summary>The client the transaction is for.</summary>
    public int CustomerId { get; set; }

    /// <summary>The client the transaction is for.</summary>
    public Customer? Customer { get; set; }

    /// <summary>Running number within the client (store default 0, unique per client).</summary>
    public int CustomerSequence { get; set; }

    /// <summary>Optional linked legal case.</summary>
    public int? LegalCaseId { get; set; }

    /// <summary>Optional linked legal case.</summary>
    public LegalCase? LegalCase { get; set; }

    /// <summary>Office transaction number (max 64, indexed, not unique).</summary>
    public string? TransactionNumber { get; set; }

    /// <summary>Reference number given by the authority (max 128).</summary>
    public string? ExternalReferenceNumber { get; set; }

    /// <summary>Name of the government authority (max 200).</summary>
    public string? AuthorityName { get; set; }

    /// <summary>Name of the requested service (max 200).</summary>
    public string? ServiceName { get; set; }

    /// <summary>Kind of request (store default Submission).</summary>
    public GovernmentTransactionRequestType RequestType { get; set; } = GovernmentTransactionRequestType.Submission;

    /// <summary>Submission channel (store default ElectronicPortal).</summary>
    public GovernmentTransactionChannel Channel { get; set; } = GovernmentTransactionChannel.ElectronicPortal;

    /// <summary>Workflow stage (store default Registration).</summary>
    public GovernmentTransactionStage CurrentStage { get; set; } = GovernmentTransactionStage.Registration;

    /// <summary>Processing status (store default Draft).</summary>
    public GovernmentTransactionStatus Status { get; set; } = GovernmentTransactionStatus.Draft;

    /// <summary>Priority (store default Normal).</summary>
    public GovernmentTransactionPriority Priority { get; set; } = GovernmentTransactionPriority.Normal;

    /// <summary>The user in charge of the transaction.</summary>
    public int? AssignedUserId { get; set; }

    /// <summary>The user in charge of the transaction.</summary>
    public User? AssignedUser { get; set; }

    /// <summary>Transaction date (date only).</summary>
    public DateTime? TransactionDate { get; set; }

    /// <summary>Date submitted to the authority (date only).</summary>
    public DateTime? SubmittedAt { get; set; }

    /// <summary>Follow-up due date (date only).</summary>
    public DateTime? DueDate { get; set; }

    /// <summary>Date the transaction was closed (date only).</summary>
    public DateTime? CompletedAt { get; set; }

    /// <summary>Description (max 1000).</summary>
    public string? Description { get; set; }

    /// <summary>Notes (max 1000).</summary>
    public string? Notes { get; set; }

    /// <summary>Whether the transaction is active (store default true).</summary>
    public bool IsActive { get; set; } = true;

    /// <summary>UTC creation time (store default is the current time).</summary>
    public DateTime CreatedAt { get; set; }

    /// <summary>UTC time of the last update.</summary>
    public DateTime? UpdatedAt { get; set; }

    /// <summary>The user who created the transaction.</summary>
    public int? CreatedByUserId { get; set; }

    /// <summary>The user who created the transaction.</summary>
    public User? CreatedByUser { get; set; }

    /// <summary>History entries (deleted with the transaction).</summary>
    public ICollection<GovernmentTransactionHistory> HistoryEntries { get; set; } = new List<GovernmentTransactionHistory>();
}

/// <summary>
/// Every enum here numbers its members from 1, so the default value 0 matches no named member and
/// shows up as unset.
/// </summary>
public enum GovernmentTransactionStage
{
    Registration = 1,
    Preparation = 2,
    Submission = 3,
    FollowUp = 4,
    Closure = 5,
}

public enum GovernmentTransactionChannel
{
    ElectronicPortal = 1,
    InPerson = 2,
    Email = 3,
    OfficialLetter = 4,
    IntegratedSystem = 5,
}

public enum GovernmentTransactionPriority
{
    Normal = 1,
    High = 2,
    Urgent = 3,
}

public enum GovernmentTransactionRequestType
{
    Submission = 1,
    Renewal = 2,
    Amendment = 3,
    Inquiry = 4,
    FollowUp = 5,
    Objection = 6,
    Appeal = 7,
    Cancellation = 8,
    Closure = 9,
}

public enum GovernmentTransactionStatus
{
    Draft = 1,
    ReadyForSubmission = 2,
    Submitted = 3,
    UnderProcessing = 4,
    WaitingForDocuments = 5,
    WaitingForResponse = 6,
    Completed = 7,
    Rejected = 8,
    Cancelled = 9,
}
