/*
 * One row of the government-transactions list: number, customer, authority and service, workflow
 * stage and status (with their Arabic labels), assignee, dates, and whether the current user may
 * archive it. GovernmentTransactionsViewModel fills it from its paged search.
 */
using IxreNor.Entities;

namespace IxreNor.Models
{
    /// <summary>A government transaction as shown in the list.</summary>
    public sealed class GovernmentTransactionListItem
    {
        /// <summary>The transaction's id.</summary>
        public int Id { get; set; }
        /// <summary>The customer the transaction belongs to.</summary>
        public int CustomerId { get; set; }
        /// <summary>The customer's code.</summary>
        public string? CustomerCode { get; set; }
        /// <summary>The customer's name.</summary>
        public string? CustomerName { get; set; }
        /// <summary>The office's number for the transaction (GT-code-sequence).</summary>
        public string? TransactionNumber { get; set; }
        /// <summary>The authority's own reference number.</summary>
        public string? ExternalReferenceNumber { get; set; }
        /// <summary>The government authority.</summary>
        public string? AuthorityName { get; set; }
        /// <summary>The requested service.</summary>
        public string? ServiceName { get; set; }
        /// <summary>The workflow stage.</summary>
        public GovernmentTransactionStage CurrentStage { get; set; }
        /// <summary>The stage's Arabic label.</summary>
        public string? StageDisplay { get; set; }
        /// <summary>The status.</summary>
        public GovernmentTransactionStatus Status { get; set; }
        /// <summary>The status's Arabic label.</summary>
        public string? StatusDisplay { get; set; }
        /// <summary>The priority.</summary>
        public GovernmentTransactionPriority Priority { get; set; }
        /// <summary>Name of the user the transaction is assigned to.</summary>
        public string? AssignedUserName { get; set; }
        /// <summary>The transaction date.</summary>
        public DateTime? TransactionDate { get; set; }
        /// <summary>The follow-up (due) date.</summary>
        public DateTime? FollowUpDate { get; set; }
        /// <summary>When the transaction was last changed (UTC).</summary>
        public DateTime? UpdatedAt { get; set; }
        /// <summary>False once archived.</summary>
        public bool IsActive { get; set; }
        /// <summary>The customer's primary lawyer (for the archive right).</summary>
        public int? CustomerPrimaryLawyerUserId { get; set; }
        /// <summary>The user who created the customer (for the archive right).</summary>
        public int CustomerCreatedByUserId { get; set; }
        /// <summary>Whether the current user may open it for editing.</summary>
        public bool CanEdit { get; set; }
        /// <summary>Whether the current user may archive it.</summary>
        public bool CanDelete { get; set; }
    }
}
