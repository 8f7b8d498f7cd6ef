/*
 * Seeds the customer types. The individual types carry the names that CustomerTypeRules treats as
 * natural persons; the others are entities that need an authorized person. Only names not yet in
 * the table are added.
 */
using Microsoft.EntityFrameworkCore;
using IxreNor.Entities;

namespace IxreNor.Infrastructure.Seed;

public static class CustomerTypesSeeder
{
    private static readonly (string NameAr, string NameEn)[] SeedData =
    {
        ("مواطن", "Citizen"),
        ("مقيم", "Resident"),
        ("مستثمر", "Investor"),
        ("زائر", "Visitor"),
        ("شركة", "Company"),
        ("مؤسسة", "Establishment"),
        ("جهة حكومية", "Government Entity"),
        ("جمعية", "Association"),
    };

    /// <summary>Adds the seed customer types missing from the table.</summary>
    public static async Task SeedAsync(AppDbContext db)
    {
        var existing = new HashSet<string>(
            await db.CustomerTypes.Select(t => t.NameAr).ToListAsync(), StringComparer.Ordinal);

        var toAdd = SeedData
            .Where(t => !existing.Contains(t.NameAr))
            .Select(t => new CustomerType { NameAr = t.NameAr, NameEn = t.NameEn })
            .ToList();

        if (toAdd.Count > 0)
        {
            await db.CustomerTypes.AddRangeAsync(toAdd);
            await db.SaveChangesAsync();
        }
    }
}
