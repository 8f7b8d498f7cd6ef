/*
 * Pairs one page of customer rows with a total count.
 */
namespace IxreNor.Contracts
{
    public class CustomersSearchResultDto
    {
        public int TotalCount { get; set; }
        public List<CustomersListItemDto> Items { get; set; } = new();
    }
}
