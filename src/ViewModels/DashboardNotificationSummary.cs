/*
 * Row models for the dashboard's three lists: contracts nearing their end date, powers of attorney
 * nearing expiry, and instalments falling due. Each row carries identifiers, names, a date shown
 * as yyyy/MM/dd, and a lawyer name pair with a colour brush. BadgeText is worked out against
 * DateTime.Today on every read, so a row's label moves to the next stage as days pass without the
 * row being reloaded.
 */
using System;
using System.Windows.Media;
using IxreNor.Entities;

namespace IxreNor.ViewModels
{
    public sealed class ExpiringContractItem
    {
        /// <summary>
        /// A single brush shared by every row of this class; a row uses it until
        /// PrimaryLawyerColorBrush is assigned.
        /// </summary>
        private static readonly Brush DefaultLawyerBrush = new SolidColorBrush(Color.FromRgb(24, 49, 83));
        public int ContractId { get; set; }

        public string ContractNumber { get; set; } = string.Empty;

        public int CustomerId { get; set; }

        public string CustomerName { get; set; } = string.Empty;

        public DateTime EndDate { get; set; }

        public string EndDateString => EndDate.ToString("yyyy/MM/dd");

        public string PrimaryLawyerFullName { get; set; } = string.Empty;

        public string PrimaryLawyerShortName { get; set; } = string.Empty;

        public Brush PrimaryLawyerColorBrush { get; set; } = DefaultLawyerBrush;

        public string BadgeText
        {
            get
            {
                var today = DateTime.Today;

                // Past end dates return the "expired" label before any day count is taken, so the
                // days value below is never negative.
                if (EndDate < today)
                    return "منتهي";

                var days = (EndDate - today).TotalDays;

                // With date-only values this branch means the end date is today; for example, an
                // end date 5 days ahead gives 5 and the "less than a week" label, and 20 days
                // ahead gives "less than a month".
                if (days <= 0)
                    return "ينتهي اليوم";

                if (days <= 7)
                    return "أقل من أسبوع";

                if (days <= 30)
                    return "أقل من شهر";

                // Anything more than 30 days away is labelled as in force.
                return "ساري";
            }
        }
    }

    public sealed class ExpiringPowerOfAttorneyItem
    {
        private static readonly Brush DefaultLawyerBrush = new SolidColorBrush(Color.FromRgb(24, 49, 83));
        public int PowerOfAttorneyId { get; set; }

        public string PowerNumber { get; set; } = string.Empty;

        public int CustomerId { get; set; }

        public string CustomerName { get; set; } = string.Empty;

        public string PrincipalName { get; set; } = string.Empty;

        public DateTime ExpiryDate { get; set; }

        public string Status { get; set; } = string.Empty;

        public string ExpiryDateString => ExpiryDate.ToString("yyyy/MM/dd");

        public string PrimaryLawyerFullName { get; set; } = string.Empty;

        public string PrimaryLawyerShortName { get; set; } = string.Empty;

        public Brush PrimaryLawyerColorBrush { get; set; } = DefaultLawyerBrush;

        public string BadgeText
        {
            get
            {
                var today = DateTime.Today;

                // Same staging as the contract badge: expired, ends today, within 7 days, within
                // 30 days, then in force.
                if (ExpiryDate < today)
                    return "منتهي";

                var days = (ExpiryDate - today).TotalDays;

                if (days <= 0)
                    return "ينتهي اليوم";

                if (days <= 7)
                    return "أقل من أسبوع";

                if (days <= 30)
                    return "أقل من شهر";

                return "ساري";
            }
        }
    }

    public sealed class PaymentDueSoonItem
    {
        private static readonly Brush DefaultLawyerBrush = new SolidColorBrush(Color.FromRgb(24, 49, 83));
        public int PaymentId { get; set; }

        public int ContractId { get; set; }

        public string ContractNumber { get; set; } = string.Empty;

        public int CustomerId { get; set; }

        public string CustomerName { get; set; } = string.Empty;

        public DateTime DueDate { get; set; }

        public decimal AmountDue { get; set; }

        public decimal AmountPaid { get; set; }

        public PaymentStatus Status { get; set; }

        public string DueDateString => DueDate.ToString("yyyy/MM/dd");

        public string PrimaryLawyerFullName { get; set; } = string.Empty;

        public string PrimaryLawyerShortName { get; set; } = string.Empty;

        public Brush PrimaryLawyerColorBrush { get; set; } = DefaultLawyerBrush;

        public string AmountText
        {
            get
            {
                // Shows what is still owed, clamped at zero; for example, due 1000 and paid 250
                // gives "750.00", while due 1000 and paid 1200 gives "0.00".
                var remaining = AmountDue - AmountPaid;
                if (remaining < 0) remaining = 0;
                return $"{remaining:N2}";
            }
        }

        public string BadgeText
        {
            get
            {
                var today = DateTime.Today;

                // Paid and canceled states are checked before any date test, so a paid instalment
                // whose due date has passed is still labelled paid, not late.
                if (Status == PaymentStatus.Paid)
                    return "مدفوعة";

                if (Status == PaymentStatus.Canceled)
                    return "ملغاة";

                if (DueDate < today)
                    return "متأخرة";

                if (DueDate == today)
                    return "مستحقة اليوم";

                var days = (DueDate - today).TotalDays;

                // Whole days remaining are inserted into the label; for example, a due date 3 days
                // ahead gives the text with 3.
                if (days <= 7)
                    return $"متبقي {days:0} يوم";

                // More than 7 days ahead counts as not yet due.
                return "غير مستحقة بعد";
            }
        }

        public string InvoiceNumber { get; set; } = string.Empty;
    }
}
