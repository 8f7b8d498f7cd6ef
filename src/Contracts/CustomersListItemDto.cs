/*
 * Carries one flattened customer-list row: identifiers, contact number, location codes, register
 * date and lawyer names, all as plain values rather than linked objects.
 */
namespace IxreNor.Contracts
{
    /// <summary>
    /// عرض قائمة العملاء (بدون كائنات ضخمة).
    /// </summary>
    public class CustomersListItemDto
    {
        public int Id { get; set; }
        public string Code { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string CustomerTypeName { get; set; } = string.Empty;
        public string MobileDialCode { get; set; } = string.Empty;
        public string Mobile { get; set; } = string.Empty;

        // للواجهة: رموز ISO2 مطلوبة فقط
        public string CountryIso2 { get; set; } = string.Empty;
        public string NationalityIso2 { get; set; } = string.Empty;
        public string City { get; set; } = string.Empty;

        public string CountryNameAr { get; set; } = string.Empty;

        public DateTime RegisterDate { get; set; }
        /// <summary>
        /// Only the lawyer names are nullable; the other strings default to empty instead of null,
        /// so a row without lawyers is told apart by null.
        /// </summary>
        public string? PrimaryLawyerName { get; set; }
        public string? CoLawyersNames { get; set; }
    }
}
