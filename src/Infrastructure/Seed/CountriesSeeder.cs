/*
 * Seeds the countries lookup (ISO codes, Arabic and English names, region) for the customer and
 * identity screens. Only countries whose Iso2 is missing are added, so a second run adds nothing.
 * The same table gives CountryDialCodesSeeder its international dial codes.
 */
using Microsoft.EntityFrameworkCore;
using IxreNor.Entities;

namespace IxreNor.Infrastructure.Seed;

/// <summary>
/// SeedAsync only inserts rows. A country already in the table keeps its stored names, region,
/// OrderIndex and IsActive even when its entry in Data changes, so editing Data affects only
/// countries that are not yet seeded.
/// </summary>
public static class CountriesSeeder
{
    /// <summary>Seed rows in display order: Iso2, Iso3, Arabic name, English name, region, dial code.</summary>
    internal static readonly (string Iso2, string Iso3, string NameAr, string NameEn, string Region, string Dial)[] Data =
    {
        ("SA", "SAU", "السعودية", "Saudi Arabia", "Asia", "+966"),
        ("AE", "ARE", "الإمارات", "United Arab Emirates", "Asia", "+971"),
        ("KW", "KWT", "الكويت", "Kuwait", "Asia", "+965"),
        ("QA", "QAT", "قطر", "Qatar", "Asia", "+974"),
        ("BH", "BHR", "البحرين", "Bahrain", "Asia", "+973"),
        ("OM", "OMN", "عُمان", "Oman", "Asia", "+968"),
        ("YE", "YEM", "اليمن", "Yemen", "Asia", "+967"),
        ("IQ", "IRQ", "العراق", "Iraq", "Asia", "+964"),
        ("JO", "JOR", "الأردن", "Jordan", "Asia", "+962"),
        ("LB", "LBN", "لبنان", "Lebanon", "Asia", "+961"),
        ("SY", "SYR", "سوريا", "Syria", "Asia", "+963"),
        ("PS", "PSE", "فلسطين", "Palestine", "Asia", "+970"),
        ("EG", "EGY", "مصر", "Egypt", "Africa", "+20"),
        ("SD", "SDN", "السودان", "Sudan", "Africa", "+249"),
        ("LY", "LBY", "ليبيا", "Libya", "Africa", "+218"),
        ("TN", "TUN", "تونس", "Tunisia", "Africa", "+216"),
        ("DZ", "DZA", "الجزائر", "Algeria", "Africa", "+213"),
        ("MA", "MAR", "المغرب", "Morocco", "Africa", "+212"),
        ("MR", "MRT", "موريتانيا", "Mauritania", "Africa", "+222"),
        ("SO", "SOM", "الصومال", "Somalia", "Africa", "+252"),
        ("KM", "COM", "جزر القمر", "Comoros", "Africa", "+269"),
        ("TR", "TUR", "تركيا", "Turkey", "Asia", "+90"),
        ("IR", "IRN", "إيران", "Iran", "Asia", "+98"),
        ("PK", "PAK", "باكستان", "Pakistan", "Asia", "+92"),
        ("IN", "IND", "الهند", "India", "Asia", "+91"),
        ("BD", "BGD", "بنغلاديش", "Bangladesh", "Asia", "+880"),
        ("PH", "PHL", "الفلبين", "Philippines", "Asia", "+63"),
        ("ID", "IDN", "إندونيسيا", "Indonesia", "Asia", "+62"),
        ("MY", "MYS", "ماليزيا", "Malaysia", "Asia", "+60"),
        ("CN", "CHN", "الصين", "China", "Asia", "+86"),
        ("JP", "JPN", "اليابان", "Japan", "Asia", "+81"),
        ("KR", "KOR", "كوريا الجنوبية", "South Korea", "Asia", "+82"),
        ("GB", "GBR", "المملكة المتحدة", "United Kingdom", "Europe", "+44"),
        ("DE", "DEU", "ألمانيا", "Germany", "Europe", "+49"),
        ("FR", "FRA", "فرنسا", "France", "Europe", "+33"),
        ("IT", "ITA", "إيطاليا", "Italy", "Europe", "+39"),
        ("ES", "ESP", "إسبانيا", "Spain", "Europe", "+34"),
        ("NL", "NLD", "هولندا", "Netherlands", "Europe", "+31"),
        ("SE", "SWE", "السويد", "Sweden", "Europe", "+46"),
        ("CH", "CHE", "سويسرا", "Switzerland", "Europe", "+41"),
        ("US", "USA", "الولايات المتحدة", "United States", "Americas", "+1"),
        ("CA", "CAN", "كندا", "Canada", "Americas", "+1"),
        ("BR", "BRA", "البرازيل", "Brazil", "Americas", "+55"),
        ("AR", "ARG", "الأرجنتين", "Argentina", "Americas", "+54"),
        ("MX", "MEX", "المكسيك", "Mexico", "Americas", "+52"),
        ("AU", "AUS", "أستراليا", "Australia", "Oceania", "+61"),
        ("NZ", "NZL", "نيوزيلندا", "New Zealand", "Oceania", "+64"),
        ("NG", "NGA", "نيجيريا", "Nigeria", "Africa", "+234"),
        ("KE", "KEN", "كينيا", "Kenya", "Africa", "+254"),
        ("ZA", "ZAF", "جنوب أفريقيا", "South Africa", "Africa", "+27"),
        ("ET", "ETH", "إثيوبيا", "Ethiopia", "Africa", "+251"),
    };

    /// <summary>Adds the seed countries whose Iso2 is not in the table yet.</summary>
    public static async Task SeedAsync(AppDbContext db)
    {
        // All stored Iso2 codes are read in one query. The case-insensitive comparer makes a
        // stored "sa" count as "SA", so no second Saudi Arabia row is added.
        var existing = new HashSet<string>(
            await db.Countries.Select(c => c.Iso2).ToListAsync(), StringComparer.OrdinalIgnoreCase);

        // order is the 1-based position of the row in Data, so SA gets 1, AE gets 2 and ET, the
        // last row, gets 51.
        var order = 0;
        var toAdd = new List<Country>();
        // The dial code is discarded here because CountryDialCodesSeeder reads it from Data
        // itself.
        foreach (var (iso2, iso3, nameAr, nameEn, region, _) in Data)
        {
            // The counter is incremented before the skip check so that each row keeps its
            // position-based OrderIndex. For example, if SA already exists, AE is still added with
            // 2, not 1.
            order++;
            // existing holds only the codes stored before this run and is not extended as rows are
            // queued, so this check relies on each Iso2 appearing once in Data.
            if (existing.Contains(iso2))
                continue;
            // New rows start active, with OrderIndex taken from order and the codes, names and
            // region copied from Data as they stand.
            toAdd.Add(new Country
            {
                Iso2 = iso2, Iso3 = iso3, NameAr = nameAr, NameEn = nameEn,
                Region = region, OrderIndex = order, IsActive = true
            });
        }

        // When every country is already present, nothing is added or saved, so a repeat run costs
        // only the single read above.
        if (toAdd.Count > 0)
        {
            // AddRangeAsync only stages the rows in the change tracker. Nothing reaches the
            // database until SaveChangesAsync runs.
            await db.Countries.AddRangeAsync(toAdd);
            // A single SaveChangesAsync call writes the whole batch of new countries.
            await db.SaveChangesAsync();
        }
    }
}
