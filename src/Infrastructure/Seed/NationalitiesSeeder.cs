/*
 * Fills the nationalities table once, with a fixed list of countries plus two special entries.
 * Seeding quietly does nothing if the context is null, the database cannot be reached, a trial
 * read of the table throws, or any nationality row already exists. Otherwise it adds the whole
 * list and writes it in one save. The trial-read helper turns every exception into false, so an
 * absent or unreadable table ends seeding instead of raising an error to the caller. The existence
 * check is all-or-nothing, so entries added to the list later never reach a table that already has
 * rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using IxreNor.Entities;

namespace IxreNor.Infrastructure.Seed;

public static class NationalitiesSeeder
{
    public static async Task SeedAsync(AppDbContext db)
    {
        // A null context is treated as nothing to seed rather than as an error.
        if (db == null)
            return;

        // CanConnectAsync reports reachability as a boolean, so an unreachable database ends
        // seeding without an exception. ConfigureAwait(false) keeps the continuations here off any
        // captured synchronization context.
        if (!await db.Database.CanConnectAsync().ConfigureAwait(false))
            return;

        // A working connection does not prove the table exists or can be read. Without this probe,
        // AnyAsync below would throw in that case instead of returning quietly.
        if (!await SafeCanQueryAsync(db).ConfigureAwait(false))
            return;

        // Any single row stops seeding, even one that is not in this list. For example, a table
        // holding only a manually added entry gets none of these 52 rows.
        if (await db.Nationalities.AnyAsync().ConfigureAwait(false))
            return;

        // OrderIndex runs 1 to 21 for the first three regional blocks. Later blocks start at 30,
        // 50, 60, 70 and 80, and the two special entries use 900 and 901, so an ascending sort by
        // OrderIndex puts them after every country. The special entries leave Iso2 null, so
        // readers of this table cannot assume a code is present.
        var list = new List<Nationality>
        {
            // ── دول الخليج والجزيرة ──
            new() { Iso2 = "SA", NationalityAr = "سعودي", NationalityEn = "Saudi", OrderIndex = 1 },
            new() { Iso2 = "AE", NationalityAr = "إماراتي", NationalityEn = "Emirati", OrderIndex = 2 },
            new() { Iso2 = "KW", NationalityAr = "كويتي", NationalityEn = "Kuwaiti", OrderIndex = 3 },
            new() { Iso2 = "QA", NationalityAr = "قطري", NationalityEn = "Qatari", OrderIndex = 4 },
            new() { Iso2 = "BH", NationalityAr = "بحريني", NationalityEn = "Bahraini", OrderIndex = 5 },
            new() { Iso2 = "OM", NationalityAr = "عُماني", NationalityEn = "Omani", OrderIndex = 6 },
            new() { Iso2 = "YE", NationalityAr = "يمني", NationalityEn = "Yemeni", OrderIndex = 7 },
            // ── المشرق ──
            new() { Iso2 = "IQ", NationalityAr = "عراقي", NationalityEn = "Iraqi", OrderIndex = 8 },
            new() { Iso2 = "JO", NationalityAr = "أردني", NationalityEn = "Jordanian", OrderIndex = 9 },
            new() { Iso2 = "LB", NationalityAr = "لبناني", NationalityEn = "Lebanese", OrderIndex = 10 },
            new() { Iso2 = "SY", NationalityAr = "سوري", NationalityEn = "Syrian", OrderIndex = 11 },
            new() { Iso2 = "PS", NationalityAr = "فلسطيني", NationalityEn = "Palestinian", OrderIndex = 12 },
            // ── شمال أفريقيا والقرن ──
            new() { Iso2 = "EG", NationalityAr = "مصري", NationalityEn = "Egyptian", OrderIndex = 13 },
            new() { Iso2 = "SD", NationalityAr = "سوداني", NationalityEn = "Sudanese", OrderIndex = 14 },
            new() { Iso2 = "LY", NationalityAr = "ليبي", NationalityEn = "Libyan", OrderIndex = 15 },
            new() { Iso2 = "TN", NationalityAr = "تونسي", NationalityEn = "Tunisian", OrderIndex = 16 },
            new() { Iso2 = "DZ", NationalityAr = "جزائري", NationalityEn = "Algerian", OrderIndex = 17 },
            new() { Iso2 = "MA", NationalityAr = "مغربي", NationalityEn = "Moroccan", OrderIndex = 18 },
            new() { Iso2 = "MR", NationalityAr = "موريتاني", NationalityEn = "Mauritanian", OrderIndex = 19 },
            new() { Iso2 = "SO", NationalityAr = "صومالي", NationalityEn = "Somali", OrderIndex = 20 },
            new() { Iso2 = "KM", NationalityAr = "قمري", NationalityEn = "Comorian", OrderIndex = 21 },
            // ── تركيا وإيران وجنوب وجنوب شرق آسيا ──
            new() { Iso2 = "TR", NationalityAr = "تركي", NationalityEn = "Turkish", OrderIndex = 30 },
            new() { Iso2 = "IR", NationalityAr = "إيراني", NationalityEn = "Iranian", OrderIndex = 31 },
            new() { Iso2 = "PK", NationalityAr = "باكستاني", NationalityEn = "Pakistani", OrderIndex = 32 },
            new() { Iso2 = "IN", NationalityAr = "هندي", NationalityEn = "Indian", OrderIndex = 33 },
            new() { Iso2 = "BD", NationalityAr = "بنغلاديشي", NationalityEn = "Bangladeshi", OrderIndex = 34 },
            new() { Iso2 = "PH", NationalityAr = "فلبيني", NationalityEn = "Filipino", OrderIndex = 35 },
            new() { Iso2 = "ID", NationalityAr = "إندونيسي", NationalityEn = "Indonesian", OrderIndex = 36 },
            new() { Iso2 = "MY", NationalityAr = "ماليزي", NationalityEn = "Malaysian", OrderIndex = 37 },
            // ── شرق آسيا ──
            new() { Iso2 = "CN", NationalityAr = "صيني", NationalityEn = "Chinese", OrderIndex = 38 },
            new() { Iso2 = "JP", NationalityAr = "ياباني", NationalityEn = "Japanese", OrderIndex = 39 },
            new() { Iso2 = "KR", NationalityAr = "كوري", NationalityEn = "Korean", OrderIndex = 40 },
            // ── أوروبا ──
            new() { Iso2 = "GB", NationalityAr = "بريطاني", NationalityEn = "British", OrderIndex = 50 },
            new() { Iso2 = "DE", NationalityAr = "ألماني", NationalityEn = "German", OrderIndex = 51 },
            new() { Iso2 = "FR", NationalityAr = "فرنسي", NationalityEn = "French", OrderIndex = 52 },
            new() { Iso2 = "IT", NationalityAr = "إيطالي", NationalityEn = "Italian", OrderIndex = 53 },
            new() { Iso2 = "ES", NationalityAr = "إسباني", NationalityEn = "Spanish", OrderIndex = 54 },
            new() { Iso2 = "NL", NationalityAr = "هولندي", NationalityEn = "Dutch", OrderIndex = 55 },
            new() { Iso2 = "SE", NationalityAr = "سويدي", NationalityEn = "Swedish", OrderIndex = 56 },
            new() { Iso2 = "CH", NationalityAr = "سويسري", NationalityEn = "Swiss", OrderIndex = 57 },
            // ── أمريكا ──
            new() { Iso2 = "US", NationalityAr = "أمريكي", NationalityEn = "American", OrderIndex = 60 },
            new() { Iso2 = "CA", NationalityAr = "كندي", NationalityEn = "Canadian", OrderIndex = 61 },
            new() { Iso2 = "BR", NationalityAr = "برازيلي", NationalityEn = "Brazilian", OrderIndex = 62 },
            new() { Iso2 = "AR", NationalityAr = "أرجنتيني", NationalityEn = "Argentinian", OrderIndex = 63 },
            new() { Iso2 = "MX", NationalityAr = "مكسيكي", NationalityEn = "Mexican", OrderIndex = 64 },
            // ── أوقيانوسيا ──
            new() { Iso2 = "AU", NationalityAr = "أسترالي", NationalityEn = "Australian", OrderIndex = 70 },
            new() { Iso2 = "NZ", NationalityAr = "نيوزيلندي", NationalityEn = "New Zealander", OrderIndex = 71 },
            // ── أفريقيا جنوب الصحراء ──
            new() { Iso2 = "NG", NationalityAr = "نيجيري", NationalityEn = "Nigerian", OrderIndex = 80 },
            new() { Iso2 = "KE", NationalityAr = "كيني", NationalityEn = "Kenyan", OrderIndex = 81 },
            new() { Iso2 = "ZA", NationalityAr = "جنوب أفريقي", NationalityEn = "South African", OrderIndex = 82 },
            new() { Iso2 = "ET", NationalityAr = "إثيوبي", NationalityEn = "Ethiopian", OrderIndex = 83 },
            // ── حالات خاصة ──
            new() { Iso2 = null, NationalityAr = "بدون جنسية", NationalityEn = "Stateless", OrderIndex = 900 },
            new() { Iso2 = null, NationalityAr = "غير محدد", NationalityEn = "Unspecified", OrderIndex = 901 },
        };

        // AddRangeAsync only starts tracking the entities. The rows are written by the following
        // SaveChangesAsync, which sends the whole list in a single save.
        await db.Nationalities.AddRangeAsync(list).ConfigureAwait(false);
        await db.SaveChangesAsync().ConfigureAwait(false);
    }

    /// <summary>قراءة آمنة — false إذا تعذّر الاستعلام من جدول الجنسيات.</summary>
    private static async Task<bool> SafeCanQueryAsync(AppDbContext db)
    {
        // The catch turns any exception into false, whether it comes from a missing table, denied
        // access or a schema mismatch.
        try
        {
            // Take(1) limits the probe to at most one row, and AsNoTracking keeps that row out of
            // the change tracker so the later save does not see it. The result is thrown away,
            // because only whether the query throws matters.
            await db.Nationalities.AsNoTracking().Take(1).ToListAsync().ConfigureAwait(false);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
