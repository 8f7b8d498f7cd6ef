/*
 * Adds Saudi cities from a built-in list to the Cities table while skipping any city already
 * stored. It first confirms the database connects and the Cities table answers a query, then reads
 * existing rows as keys of normalized Arabic name plus upper-cased country code. The seed list is
 * reduced to one entry per such key, trimmed, and compared against those keys. Only missing cities
 * are stamped with a UTC creation time, marked active and saved in one batch, so rerunning it adds
 * nothing new unless the list grows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using IxreNor.Entities;

namespace IxreNor.Infrastructure.Seed
{
    public static class CitiesSeeder
    {
        public static async Task SeedAsync(AppDbContext db)
        {
            // An unreachable database ends the call quietly rather than throwing.
            if (!await db.Database.CanConnectAsync().ConfigureAwait(false))
                return;

            // ما نحاول نستعلم لو الجدول غير موجود
            if (!await SafeCanQueryCitiesAsync(db).ConfigureAwait(false))
                return;

            // Only the comparison key is read, not tracked entities; a null stored country code
            // counts as SA, matching the default given to seed entries below.
            var existing = await db.Cities
                .AsNoTracking()
                .Select(c => new { NormAr = Normalize(c.NameAr), Country = (c.CountryCode ?? "SA").Trim().ToUpperInvariant() })
                .ToListAsync()
                .ConfigureAwait(false);

            // The value-tuple key compares name and country with ordinal string equality, so
            // lookups are exact after normalization.
            var existingKeys = new HashSet<(string name, string country)>(
                existing.Select(x => (x.NormAr, x.Country))
            );

            // Each call builds fresh City objects, so the trimming and stamping below never leak
            // into a later run.
            var seed = GetSaudiCitiesSeed();

            // إزالة أي تكرار داخل الـ seed نفسها
            var seedDistinct = seed
                .GroupBy(c => (NormAr: Normalize(c.NameAr), Country: (c.CountryCode ?? "SA").Trim().ToUpperInvariant()))
                .Select(g => g.First())
                .ToList();

            var toAdd = new List<City>();

            foreach (var c in seedDistinct)
            {
                // Normalize already trims, so trimming here changes the stored text but not the
                // key built at 101.
                c.NameAr = c.NameAr?.Trim();
                c.NameEn = c.NameEn?.Trim();
                c.Code = c.Code?.Trim();

                // Null or whitespace-only codes become SA, otherwise the code is upper-cased, e.g.
                // " sa " becomes "SA".
                c.CountryCode = string.IsNullOrWhiteSpace(c.CountryCode)
                    ? "SA"
                    : c.CountryCode.Trim().ToUpperInvariant();

                var key = (NormAr: Normalize(c.NameAr), Country: c.CountryCode);

                if (!existingKeys.Contains(key))
                {
                    // These fields are set only on cities being inserted; existing rows are never
                    // modified.
                    c.CreatedAt = DateTime.UtcNow;
                    c.IsActive = true;
                    toAdd.Add(c);
                }
            }

            // When every city already exists, no insert or save is issued.
            if (toAdd.Count > 0)
            {
                await db.Cities.AddRangeAsync(toAdd).ConfigureAwait(false);
                await db.SaveChangesAsync().ConfigureAwait(false);
            }
        }


        /// <summary>
        /// Returns thirty cities, all with country SA; Code is not part of the duplicate key, so
        /// changing only a code here will not add a row.
        /// </summary>
        private static List<City> GetSaudiCitiesSeed() => new()
{
    // أهم المدن
    new City { NameAr = "الرياض",       NameEn = "Riyadh",      Code = "RYD", CountryCode = "SA" },
    new City { NameAr = "جدة",          NameEn = "Jeddah",      Code = "JED", CountryCode = "SA" },
    new City { NameAr = "مكة المكرمة", NameEn = "Makkah",      Code = "MEK", CountryCode = "SA" },
    new City { NameAr = "المدينة المنورة", NameEn = "Madinah", Code = "MED", CountryCode = "SA" },
    new City { NameAr = "الدمام",        NameEn = "Dammam",     Code = "DMM", CountryCode = "SA" },
    new City { NameAr = "الخبر",         NameEn = "Khobar",     Code = "KHB", CountryCode = "SA" },
    new City { NameAr = "الظهران",       NameEn = "Dhahran",    Code = "DHA", CountryCode = "SA" },
    new City { NameAr = "الأحساء",      NameEn = "Al Ahsa",    Code = "HAS", CountryCode = "SA" },
    new City { NameAr = "القطيف",       NameEn = "Qatif",      Code = "QTF", CountryCode = "SA" },
    new City { NameAr = "الطائف",       NameEn = "Taif",       Code = "TIF", CountryCode = "SA" },

    // القصيم
    new City { NameAr = "بريدة",        NameEn = "Buraidah",   Code = "BUR", CountryCode = "SA" },
    new City { NameAr = "عنيزة",        NameEn = "Unaizah",    Code = "UNZ", CountryCode = "SA" },

    // الحائل / تبوك / أخرى
    new City { NameAr = "حائل",         NameEn = "Hail",       Code = "HIL", CountryCode = "SA" },
    new City { NameAr = "تبوك",         NameEn = "Tabuk",      Code = "TBK", CountryCode = "SA" },

    // عسير
    new City { NameAr = "أبها",         NameEn = "Abha",       Code = "ABH", CountryCode = "SA" },
    new City { NameAr = "خميس مشيط",   NameEn = "Khamis Mushait", Code = "KMS", CountryCode = "SA" },

    // مناطق أخرى
    new City { NameAr = "جازان",        NameEn = "Jazan",      Code = "JZN", CountryCode = "SA" },
    new City { NameAr = "نجران",        NameEn = "Najran",     Code = "NJR", CountryCode = "SA" },
    new City { NameAr = "الباحة",      NameEn = "Al Bahah",   Code = "BAH", CountryCode = "SA" },
    new City { NameAr = "سكاكا",        NameEn = "Sakaka",     Code = "SKK", CountryCode = "SA" },
    new City { NameAr = "عرعر",         NameEn = "Arar",       Code = "ARR", CountryCode = "SA" },

    // ساحل البحر الأحمر
    new City { NameAr = "ينبع",         NameEn = "Yanbu",      Code = "YNB", CountryCode = "SA" },
    new City { NameAr = "رابغ",         NameEn = "Rabigh",     Code = "RBG", CountryCode = "SA" },
    new City { NameAr = "القنفذة",     NameEn = "Al Qunfudhah", Code = "QNZ", CountryCode = "SA" },

    // عسير
    new City { NameAr = "بيشة",         NameEn = "Bisha",      Code = "BIS", CountryCode = "SA" },
    new City { NameAr = "محايل عسير",  NameEn = "Muhayil",    Code = "MHL", CountryCode = "SA" },

    // الرياض وما حولها
    new City { NameAr = "الدوادمي",    NameEn = "Al Duwadimi", Code = "DWD", CountryCode = "SA" },
    new City { NameAr = "المجمعة",     NameEn = "Al Majmaah",  Code = "MJM", CountryCode = "SA" },
    new City { NameAr = "الزلفي",       NameEn = "Az Zulfi",    Code = "ZLF", CountryCode = "SA" },

    // شمال
    new City { NameAr = "القريات",     NameEn = "Al Qurayyat", Code = "QRY", CountryCode = "SA" }
};



        /// <summary>
        /// Null or blank input gives an empty string, so all blank names share one key. Otherwise
        /// it trims, removes the tatweel character and ordinary spaces, then lower-cases. Example:
        /// "مكة المكرمة" becomes "مكةالمكرمة", so a stored spelling without the space still
        /// matches. Tabs and other whitespace inside the name are kept.
        /// </summary>
        private static string Normalize(string? s)
        {
            if (string.IsNullOrWhiteSpace(s)) return string.Empty;

            s = s.Trim();

            // توحيد مسافات/تطويل بسيط (زيادة أمان)
            s = s.Replace("ـ", string.Empty).Replace(" ", string.Empty);

            return s.ToLowerInvariant();
        }
        /// <summary>
        /// Reads at most one row to prove the table is queryable.
        /// </summary>
        private static async Task<bool> SafeCanQueryCitiesAsync(AppDbContext db)
        {
            try
            {
                // Query خفيف يثبت وجود الجدول
                _ = await db.Cities.AsNoTracking().Take(1).ToListAsync().ConfigureAwait(false);
                return true;
            }
            catch
            {
                // Any exception, such as a missing table, becomes false so the seeder skips
                // seeding instead of failing.
                return false;
            }
        }
    }
}
