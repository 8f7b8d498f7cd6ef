/*
 * One row of the contracts list: number, customer, service, dates, amounts, status, the customer's
 * primary lawyer and when the contract was created.
 */
namespace IxreNor.Models
{
    public class ContractListItem
    {
        public int Id { get; set; }
        public string ContractNumber { get; set; } = string.Empty;
        public string CustomerCode { get; set; } = string.Empty;
        public string CustomerName { get; set; } = string.Empty;
        public string ServiceName { get; set; } = string.Empty;
        public DateOnly? StartDate { get; set; }
        public DateOnly? FirstDueDate { get; set; }
        public decimal Amount { get; set; }
        public decimal VatAmount { get; set; }
        public decimal TotalAmount { get; set; }
        public string Status { get; set; } = string.Empty;
        public string PrimaryLawyerName { get; set; } = string.Empty;
        public DateTime CreatedAt { get; set; }
    }
}
