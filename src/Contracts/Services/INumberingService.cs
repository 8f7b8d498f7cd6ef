/*
 * Separates previewing the next customer number from obtaining it, so a previewed number may
 * differ from the code finally issued.
 */
using System.Threading.Tasks;

namespace IxreNor.Contracts.Services
{
    public interface INumberingService
    {
        /// <summary>معاينة الرقم التالي دون حجزه (للعرض فقط أثناء فتح شاشة تسجيل العميل).</summary>
        Task<string> PeekNextCustomerNumberAsync();

        /// <summary>
        /// أعطني الرقم التالي للعملاء.
        /// </summary>
        Task<string> GetNextCustomerCodeAsync();
    }
}
