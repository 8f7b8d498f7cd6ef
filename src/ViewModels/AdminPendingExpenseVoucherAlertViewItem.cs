/*
 * Holds one expense-voucher alert with flags for whether approval or posting is still required,
 * plus two display strings. Both strings use the current culture: the slash in the date pattern is
 * the culture's date separator, and AmountDisplay uses N2 grouping, so 1234.5 under en-US gives
 * 1,234.50 SAR.
 */
using System;

namespace IxreNor.ViewModels
{
    public class AdminPendingExpenseVoucherAlertViewItem
    {
        public int ExpenseVoucherId { get; set; }
        public string VoucherNo { get; set; } = "";
        public string ExpenseType { get; set; } = "";
        public string BeneficiaryName { get; set; } = "";
        public string CustomerName { get; set; } = "";
        public string CaseNumber { get; set; } = "";
        public string CurrencyCode { get; set; } = "SAR";
        public decimal TotalAmount { get; set; }
        public string PaymentMethod { get; set; } = "";
        public DateTime VoucherDate { get; set; }
        public string RequirementText { get; set; } = "";
        public string StatusText { get; set; } = "";
        public bool RequiresApproval { get; set; }
        public bool RequiresPosting { get; set; }

        public string DateDisplay => VoucherDate.ToString("yyyy/MM/dd");
        public string AmountDisplay => $"{TotalAmount:N2} {CurrencyCode}";
    }
}
