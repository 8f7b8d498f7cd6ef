/*
 * Declares asynchronous loaders for reference lists (customer types, countries, nationalities,
 * dial codes and lawyers), each returned as a list of DTOs.
 */
using System.Threading.Tasks;

namespace IxreNor.Contracts.Services
{
    public interface ILookupService
    {
        Task<List<CustomerTypeDto>> GetCustomerTypesAsync();
        Task<List<CountryDto>> GetCountriesAsync();
        Task<List<NationalityDto>> GetNationalitiesAsync();
        Task<List<DialCodeDto>> GetDialCodesAsync();
        /// <summary>جلب المحامين.</summary>
        Task<List<UserDto>> GetLawyersAsync();
    }
}
