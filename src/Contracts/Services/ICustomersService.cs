/*
 * Declares asynchronous customer operations: a single save call that creates or updates from a
 * DTO, and a paged, sorted search.
 */
using System.Threading.Tasks;

namespace IxreNor.Contracts.Services
{
    public interface ICustomersService
    {
        /// <summary>
        /// إضافة/تحديث عميل.
        /// </summary>
        Task<ServiceResult> CreateOrUpdateAsync(CustomerSaveDto dto);

        /// <summary>بحث متقدّم مع ترتيب وتصفح صفحات.</summary>
        Task<CustomersSearchResultDto> SearchAsync(CustomersSearchFilterDto filter);
    }
}
