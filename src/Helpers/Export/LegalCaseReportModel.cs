/*
 * Holds, in immutable init-only objects, everything a case report needs: one LegalCaseReportModel
 * carries the case and client fields, the office branding and three read-only lists of recipients,
 * hearing sessions and status changes. The objects are filled once through object initializers and
 * only read afterward by the code that lays out the document. Nothing here computes or checks
 * values. Text fields default to empty strings and lists to empty arrays, so a reader can format
 * or enumerate them without first testing for null.
 */
using System;
using System.Collections.Generic;

namespace IxreNor.Helpers.Export
{
    public sealed class LegalCaseReportModel
    {
        public int CaseId { get; init; }
        public int CustomerId { get; init; }
        public string CaseNumber { get; init; } = string.Empty;
        public string CustomerName { get; init; } = string.Empty;
        public string CustomerCode { get; init; } = string.Empty;
        public string CustomerMobile { get; init; } = string.Empty;
        /// <summary>
        /// Unlike the other string fields it has no initializer, so it is null whenever the builder
        /// leaves it out.
        /// </summary>
        public string CustomerEmail { get; init; }
        public string CaseType { get; init; } = string.Empty;
        public string Court { get; init; } = string.Empty;
        public string LitigationLevel { get; init; } = string.Empty;
        public string CurrentStage { get; init; } = string.Empty;
        public string Status { get; init; } = string.Empty;
        public string PrimaryLawyer { get; init; } = string.Empty;
        public string CoLawyers { get; init; } = string.Empty;
        public string Plaintiff { get; init; } = string.Empty;
        public string Defendant { get; init; } = string.Empty;
        public string City { get; init; } = string.Empty;
        /// <summary>
        /// Null when no opening date is set; OpenDateHijri is separate, already formatted text and
        /// is not derived from this value here.
        /// </summary>
        public DateTime? OpenDate { get; init; }
        public string OpenDateHijri { get; init; } = string.Empty;
        public string Description { get; init; } = string.Empty;
        public string Notes { get; init; } = string.Empty;
        public string AppealCaseNumber { get; init; } = string.Empty;
        public string SupremeCaseNumber { get; init; } = string.Empty;
        public string EnforcementNumber { get; init; } = string.Empty;
        /// <summary>
        /// Only a count is carried; no attachment content reaches the report.
        /// </summary>
        public int AttachmentsCount { get; init; }
        /// <summary>
        /// Fallback office name, used when the builder supplies none.
        /// </summary>
        public string OfficeName { get; init; } = "مكتب المحاماة";
        /// <summary>
        /// Raw image bytes; null means the report has no logo.
        /// </summary>
        public byte[]? LogoBytes { get; init; }

        /// <summary>
        /// Defaults to an empty array, so enumerating it works when no recipients are supplied,
        /// unless the builder explicitly assigns null.
        /// </summary>
        public IReadOnlyList<LegalCaseReportRecipient> AuthorizedRecipients { get; init; }
            = Array.Empty<LegalCaseReportRecipient>();

        public IReadOnlyList<LegalCaseSessionReportRow> Sessions { get; init; }
            = Array.Empty<LegalCaseSessionReportRow>();

        public IReadOnlyList<LegalCaseStatusHistoryReportRow> StatusHistory { get; init; }
            = Array.Empty<LegalCaseStatusHistoryReportRow>();
    }

    public sealed class LegalCaseReportRecipient
    {
        public string DisplayName { get; init; } = string.Empty;
        public string Email { get; init; } = string.Empty;
        /// <summary>
        /// Marks the main recipient among AuthorizedRecipients; nothing here limits how many
        /// entries carry the flag.
        /// </summary>
        public bool IsPrimary { get; init; }
    }

    public sealed class LegalCaseSessionReportRow
    {
        public DateTime? SessionDate { get; init; }
        public string SessionNumber { get; init; } = string.Empty;
        public string LitigationLevel { get; init; } = string.Empty;
        public string SessionType { get; init; } = string.Empty;
        public string SessionStatus { get; init; } = string.Empty;
        public string CaseStatusAfterSession { get; init; } = string.Empty;
        public string SessionDateHijri { get; init; } = string.Empty;
        public string SessionTime { get; init; } = string.Empty;
        public string AttendanceMode { get; init; } = string.Empty;
        public string AttendingLawyer { get; init; } = string.Empty;
        public string Summary { get; init; } = string.Empty;
        public string Notes { get; init; } = string.Empty;
        /// <summary>
        /// The Next fields describe the follow-up hearing recorded on this session row; this date
        /// is null when none is set.
        /// </summary>
        public DateTime? NextSessionDate { get; init; }
        public string NextSessionDateHijri { get; init; } = string.Empty;
        public string NextSessionTime { get; init; } = string.Empty;
        public string NextAttendanceMode { get; init; } = string.Empty;
        public string NextAttendingLawyer { get; init; } = string.Empty;
        public string NextSessionRequests { get; init; } = string.Empty;
        public int AttachmentsCount { get; init; }
    }

    public sealed class LegalCaseStatusHistoryReportRow
    {
        /// <summary>
        /// Not nullable, so a row built without it reads as DateTime.MinValue.
        /// </summary>
        public DateTime ChangedAt { get; init; }
        public string Status { get; init; } = string.Empty;
        public string ChangedBy { get; init; } = string.Empty;
        public string Note { get; init; } = string.Empty;
    }
}
