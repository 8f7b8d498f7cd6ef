/*
 * Defines the enumerations that classify a government transaction: its workflow stage, submission
 * channel, priority, request type and processing status.
 */
namespace IxreNor.Entities;

using System.ComponentModel.DataAnnotations;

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
