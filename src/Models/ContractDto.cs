/*
 * The contract as the contracts editor (wizard) and ContractsService exchange it: customer and
 * service, amounts and VAT, the advance payment and its receipt, the instalment schedule settings,
 * renewal links, the dates both as values and as yyyy-MM-dd texts, and the attachment list.
 */
using System.Collections.ObjectModel;
using IxreNor.Entities;

namespace IxreNor.Models
{
    public class ContractDto
    {
        public int Id { get; set; }
        public string ContractNumber { get; set; } = string.Empty;

        /// <summary>1 for a first contract; each renewal adds one.</summary>
        public int RenewalSequence { get; set; } = 1;
        public int? RenewedFromContractId { get; set; }
        public int? RenewalRootContractId { get; set; }
        public string? RenewedFromContractNumber { get; set; }

        public int CustomerId { get; set; }
        public string CustomerCode { get; set; } = string.Empty;
        public string CustomerName { get; set; } = string.Empty;
        public int ServiceId { get; set; }
        public string? ServiceName { get; set; }

        public DateOnly? StartDate { get; set; }
        public DateOnly? EndDate { get; set; }
        public string StartDateText { get; set; } = string.Empty;
        public string EndDateText { get; set; } = string.Empty;

        public decimal Amount { get; set; }
        /// <summary>VAT as a percentage, e.g. 15.</summary>
        public decimal VatRate { get; set; }
        public decimal VatAmount { get; set; }
        public decimal TotalAmount { get; set; }

        public string Status { get; set; } = "جديد";
        /// <summary>The customer's primary lawyer (User id).</summary>
        public int? PrimaryLawyerId { get; set; }
        public string? Notes { get; set; }

        public decimal AdvancePayment { get; set; }
        public int? AdvanceReceiptVoucherId { get; set; }
        public PaymentMethod? AdvancePaymentMethod { get; set; }
        public string? AdvancePaymentMethodText { get; set; }
        public int? AdvancePaymentAccountId { get; set; }
        public string? AdvancePaymentAccountName { get; set; }
        public string? AdvancePaymentRef { get; set; }
        public DateOnly? AdvancePaymentDate { get; set; }
        public string AdvancePaymentDateText { get; set; } = string.Empty;
        public string? AdvanceReceiptNotes { get; set; }

        /// <summary>Instalment cycle label (شهري, أسبوعي, ربع سنوي, ...).</summary>
        public string CycleType { get; set; } = "شهري";
        public int Installments { get; set; } = 1;
        public DateOnly? FirstDueDate { get; set; }
        public string FirstDueDateText { get; set; } = string.Empty;
        public int GraceDays { get; set; }
        public bool AutoCarryDifferences { get; set; }
        public bool CountHolidaysAsNormalDays { get; set; }
        /// <summary>How the editor recalculates amounts (e.g. "fromBase").</summary>
        public string? RecalcMode { get; set; }

        public ObservableCollection<AttachmentDto> Attachments { get; set; } = new();
    }
}
