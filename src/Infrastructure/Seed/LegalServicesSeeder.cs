/*
 * Inserts each predefined service whose name is not already stored. It reads every current service
 * name first and compares names case-sensitively. New rows go in as one batch, so a rerun adds
 * nothing twice and leaves existing rows' order and active flag untouched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using IxreNor.Entities;

namespace IxreNor.Infrastructure.Seed;

public static class LegalServicesSeeder
{
    /// <summary>بذور الخدمات الافتراضية.</summary>
    private static readonly (string Name, int Order)[] SeedData =
    {
        ("القضايا", 10),
        ("كتابة اللوائح والمذكرات", 20),
        ("الاعتراض على المخالفات", 30),
        ("الاستشارات القانونية", 40),
        ("تنفيذ الأحكام", 50),
        ("دورات تدريبية", 60),
    };

    public static async Task SeedAsync(AppDbContext db)
    {
        // Ordinal comparison means a stored name that differs only by letter case or Unicode form
        // counts as absent, and the seed name is inserted again.
        var existingNames = new HashSet<string>(
            await db.Services.Select(s => s.ServiceName).ToListAsync(),
            StringComparer.Ordinal);

        var toAdd = new List<Service>();
        foreach (var (name, order) in SeedData)
        {
            if (!existingNames.Contains(name))
                toAdd.Add(new Service
                {
                    ServiceName = name,
                    OrderIndex = order,
                    IsActive = true,
                    CreatedAt = DateTime.UtcNow
                });
        }

        // When every seed name already exists, the method returns without a save round trip.
        if (toAdd.Count > 0)
        {
            await db.Services.AddRangeAsync(toAdd);
            await db.SaveChangesAsync();
        }
    }
}
