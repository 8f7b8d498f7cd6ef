/*
 * The contracts list's filters and page: free text, exact customer code, the customer's primary
 * lawyer, status text, a start-date range, and the 1-based page with its size.
 */
namespace IxreNor.Models
{
    public class ContractsSearchRequest
    {
        public string? Query { get; set; }
        public string? CustomerCode { get; set; }
        public int? LawyerId { get; set; }
        public string? Status { get; set; }
        public DateOnly? StartDateFrom { get; set; }
        public DateOnly? StartDateTo { get; set; }
        /// <summary>1-based page number.</summary>
        public int Page { get; set; } = 1;
        public int PageSize { get; set; } = 20;
    }
}
