/*
 * The data behind the government transaction PDF report: what GovernmentTransactionReportExportHelper
 * .LoadAsync reads from one transaction (with its customer, authorized persons and latest history
 * entries) and the office identity, as display-ready values. The government transactions tab reads
 * the customer's contacts and the recipients from it to send the report by e-mail or WhatsApp.
 */
using System;
using System.Collections.Generic;

namespace IxreNor.Helpers.Export
{
    /// <summary>One government transaction prepared for its PDF report.</summary>
    public sealed class GovernmentTransactionReportModel
    {
        /// <summary>The transaction's id.</summary>
        public int TransactionId { get; init; }
        /// <summary>The customer's id.</summary>
        public int CustomerId { get; init; }
        /// <summary>The office's transaction number.</summary>
        public string TransactionNumber { get; init; } = string.Empty;
        /// <summary>The authority's own reference number.</summary>
        public string ExternalReferenceNumber { get; init; } = string.Empty;
        /// <summary>The customer's code.</summary>
        public string CustomerCode { get; init; } = string.Empty;
        /// <summary>The customer's name.</summary>
        public string CustomerName { get; init; } = string.Empty;
        /// <summary>The customer's e-mail; null when none.</summary>
        public string? CustomerEmail { get; init; }
        /// <summary>The customer's mobile, else phone.</summary>
        public string CustomerMobile { get; init; } = string.Empty;
        /// <summary>The government authority's name.</summary>
        public string AuthorityName { get; init; } = string.Empty;
        /// <summary>The requested service.</summary>
        public string ServiceName { get; init; } = string.Empty;
        /// <summary>The request type as Arabic text.</summary>
        public string RequestType { get; init; } = string.Empty;
        /// <summary>The submission channel as Arabic text.</summary>
        public string Channel { get; init; } = string.Empty;
        /// <summary>The current stage as Arabic text.</summary>
        public string Stage { get; init; } = string.Empty;
        /// <summary>The status as Arabic text.</summary>
        public string Status { get; init; } = string.Empty;
        /// <summary>The priority as Arabic text.</summary>
        public string Priority { get; init; } = string.Empty;
        /// <summary>The responsible user's name.</summary>
        public string AssignedUser { get; init; } = string.Empty;
        /// <summary>The linked legal case's number.</summary>
        public string LegalCaseNumber { get; init; } = string.Empty;
        /// <summary>The transaction's description.</summary>
        public string? Description { get; init; }
        /// <summary>The transaction date.</summary>
        public DateTime? TransactionDate { get; init; }
        /// <summary>When it was submitted.</summary>
        public DateTime? SubmittedAt { get; init; }
        /// <summary>The follow-up date.</summary>
        public DateTime? DueDate { get; init; }
        /// <summary>When it was completed.</summary>
        public DateTime? CompletedAt { get; init; }
        /// <summary>When the record was created (UTC).</summary>
        public DateTime CreatedAt { get; init; }
        /// <summary>When the record was last updated (UTC).</summary>
        public DateTime? UpdatedAt { get; init; }
        /// <summary>The office's Arabic name from the identity settings.</summary>
        public string OfficeName { get; init; } = string.Empty;
        /// <summary>The office logo from the identity settings.</summary>
        public byte[]? LogoBytes { get; init; }
        /// <summary>The customer's authorized persons that have an e-mail.</summary>
        public IReadOnlyList<GovernmentTransactionReportRecipient> AuthorizedRecipients { get; init; } = new List<GovernmentTransactionReportRecipient>();
        /// <summary>The latest history entries, newest first.</summary>
        public IReadOnlyList<GovernmentTransactionHistoryReportRow> History { get; init; } = new List<GovernmentTransactionHistoryReportRow>();
    }

    /// <summary>An extra e-mail recipient of the report (an authorized person of the customer).</summary>
    public sealed class GovernmentTransactionReportRecipient
    {
        /// <summary>The name shown, with the relation when known.</summary>
        public string DisplayName { get; init; } = string.Empty;
        /// <summary>The e-mail address.</summary>
        public string Email { get; init; } = string.Empty;
    }

    /// <summary>One history entry of the transaction as printed in the report.</summary>
    public sealed class GovernmentTransactionHistoryReportRow
    {
        /// <summary>When the action happened.</summary>
        public DateTime ActionAt { get; init; }
        /// <summary>The action's type.</summary>
        public string ActionType { get; init; } = string.Empty;
        /// <summary>The action's description.</summary>
        public string Description { get; init; } = string.Empty;
        /// <summary>Who did it.</summary>
        public string ActionBy { get; init; } = string.Empty;
    }
}
