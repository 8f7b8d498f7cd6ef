/*
 * Bundles customer search criteria, nullable so each can stay unset, with paging and sort choice;
 * PageIndex is 0-based, so index 2 with the default PageSize 25 is the third page, items 51 to 75.
 */
namespace IxreNor.Contracts
{
    /// <summary>
    /// فلترة + ترتيب + صفحات للبحث في العملاء.
    /// </summary>
    public class CustomersSearchFilterDto
    {
        /// <summary>نص البحث: اسم/رقم/ملاحظات</summary>
        public string? Query { get; set; }

        /// <summary>سنستخدم رمز ISO2 لأن LookupService يقدمها</summary>
        public string? CountryIso2 { get; set; }      // مثال: "SA"
        public string? NationalityIso2 { get; set; }  // مثال: "SA"

        /// <summary>
        /// The type and lawyer filters are ids, while the country and nationality filters are ISO2
        /// codes.
        /// </summary>
        public int? CustomerTypeId { get; set; }
        public int? PrimaryLawyerId { get; set; }
        public int? AssociateLawyerId { get; set; }

        /// <summary>حجم الصفحة (عدد العناصر في الصفحة)</summary>
        public int PageSize { get; set; } = 25;

        /// <summary>رقم الصفحة الحالي (0-based)</summary>
        public int PageIndex { get; set; } = 0;

        /// <summary>عمود الترتيب (Code, Name, CustomerTypeId, RegisterDate...)</summary>
        public string? SortColumn { get; set; }

        /// <summary>"ASC" أو "DESC"</summary>
        public string? SortDirection { get; set; }
    }
}
