/*
 * Seeds the international dial codes offered beside mobile and phone numbers, taken from the
 * countries seed table (one row per distinct code, in the same order). Only codes not yet present
 * are added.
 */
using Microsoft.EntityFrameworkCore;
using IxreNor.Entities;

namespace IxreNor.Infrastructure.Seed;

public static class CountryDialCodesSeeder
{
    /// <summary>Adds the dial codes of the seed countries that the table lacks.</summary>
    public static async Task SeedAsync(AppDbContext db)
    {
        var existing = new HashSet<string>(
            await db.CountryDialCodes.Select(d => d.DialCode).ToListAsync(), StringComparer.Ordinal);

        var order = 0;
        var toAdd = new List<CountryDialCode>();
        foreach (var dial in CountriesSeeder.Data.Select(c => c.Dial).Distinct())
        {
            order++;
            if (existing.Add(dial))
                toAdd.Add(new CountryDialCode { DialCode = dial, OrderIndex = order, IsActive = true });
        }

        if (toAdd.Count > 0)
        {
            await db.CountryDialCodes.AddRangeAsync(toAdd);
            await db.SaveChangesAsync();
        }
    }
}
