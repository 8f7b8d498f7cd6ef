/*
 * One page of contract rows with the count of every match.
 */
namespace IxreNor.Models
{
    public class ContractsSearchResult
    {
        public IReadOnlyList<ContractListItem> Items { get; set; } = Array.Empty<ContractListItem>();
        public int TotalCount { get; set; }
    }
}
