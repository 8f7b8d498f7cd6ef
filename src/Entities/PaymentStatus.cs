namespace IxreNor.Entities
{
    /// <summary>
    /// حالة القسط
    /// </summary>
    public enum PaymentStatus
    {
        /// <summary>
        /// لم يحن وقت دفعه
        /// </summary>
        NotYetDue = 0,
        /// <summary>
        /// مستحقٌّ اليوم
        /// </summary>
        DueToday = 1,
        /// <summary>
        /// مستحقٌ
        /// </summary>
        Due = 2,
        /// <summary>
        /// متأخّر
        /// </summary>
        Overdue = 3,
        /// <summary>
        /// مدفوع جزئياً
        /// </summary>
        PartiallyPaid = 4,
        /// <summary>
        /// تم دفعه بالكامل
        /// </summary>
        Paid = 5,
        /// <summary>
        /// ملغى
        /// </summary>
        Canceled = 6
    }
}
