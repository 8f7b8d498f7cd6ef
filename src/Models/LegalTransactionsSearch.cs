/*
 * The legal-cases search: the filters and page the cases screen asks for, the page of rows it
 * gets back with the total count, and one row of the cases list.
 */
namespace IxreNor.Models
{
    /// <summary>Filters and paging for LegalTransactionsService.SearchAsync.</summary>
    public sealed class LegalTransactionsSearchRequest
    {
        /// <summary>Free text matched against case number, customer name and court.</summary>
        public string? Query { get; set; }
        /// <summary>Customer code filter.</summary>
        public string? CustomerCode { get; set; }
        /// <summary>Primary lawyer filter (user id).</summary>
        public int? LawyerId { get; set; }
        /// <summary>Case status as an enum name or an Arabic word.</summary>
        public string? Status { get; set; }
        /// <summary>Case type as an enum name.</summary>
        public string? CaseType { get; set; }
        /// <summary>Court type as an enum name.</summary>
        public string? CourtType { get; set; }
        /// <summary>1-based page number.</summary>
        public int Page { get; set; } = 1;
        /// <summary>Rows per page.</summary>
        public int PageSize { get; set; } = 20;
        /// <summary>True for admin-like users: no per-user scope.</summary>
        public bool CanViewAll { get; set; }
        /// <summary>True: active cases only; false: inactive only; null: both.</summary>
        public bool? ShowOnlyActiveCases { get; set; }
        /// <summary>First open date (the creation date where none is set), inclusive.</summary>
        public DateOnly? StartDateFrom { get; set; }
        /// <summary>Last open date, inclusive.</summary>
        public DateOnly? StartDateTo { get; set; }
    }

    /// <summary>One page of cases and the total count over all pages.</summary>
    public sealed class LegalTransactionsSearchResult
    {
        /// <summary>Rows of the requested page.</summary>
        public List<LegalTransactionListItem> Items { get; set; } = new();
        /// <summary>Number of matching cases over all pages.</summary>
        public int TotalCount { get; set; }
    }

    /// <summary>One row of the cases list.</summary>
    public sealed class LegalTransactionListItem
    {
        /// <summary>The case id.</summary>
        public int Id { get; set; }
        /// <summary>The case number.</summary>
        public string? CaseNumber { get; set; }
        /// <summary>The customer's id.</summary>
        public int CustomerId { get; set; }
        /// <summary>The customer's display name.</summary>
        public string? CustomerName { get; set; }
        /// <summary>The case type's display text.</summary>
        public string? CaseTypeDisplay { get; set; }
        /// <summary>The court's display text.</summary>
        public string? CourtName { get; set; }
        /// <summary>Open date (creation time when the case has none).</summary>
        public DateTime OpenDate { get; set; }
        /// <summary>The status in Arabic.</summary>
        public string? StatusDisplay { get; set; }
        /// <summary>The primary lawyer's user id.</summary>
        public int PrimaryLawyerUserId { get; set; }
        /// <summary>The primary lawyer's name.</summary>
        public string? PrimaryLawyerName { get; set; }
        /// <summary>The co-lawyers' names of the case's customer (primary lawyer left out).</summary>
        public string? CoLawyersNames { get; set; }
        /// <summary>The user who created the case.</summary>
        public int? CreatedByUserId { get; set; }
    }
}
