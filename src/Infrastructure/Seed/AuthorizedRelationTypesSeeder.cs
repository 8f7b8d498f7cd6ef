/*
 * Inserts a fixed list of sixteen relation types, each with Arabic and English names and a sort
 * index, into the AuthorizedRelationTypes table, but only when that table holds no rows at all, so
 * calling it on every startup writes the rows once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.EntityFrameworkCore;

using IxreNor.Entities;

namespace IxreNor.Infrastructure.Seed
{
    public static class AuthorizedRelationTypesSeeder
    {
        public static async Task SeedAsync(AppDbContext db)
        {
            // A null context makes the call a silent no-op instead of throwing.
            if (db == null) return;

            // لا تسوي Seed إذا فيه أي بيانات
            if (db.AuthorizedRelationTypes.Any())
                return;

            // OrderIndex values fall into two bands, 1 to 8 and 20 to 27, so ordering by
            // OrderIndex lists the first eight entries before the second eight, and values 9 to 19
            // stay unused.
            var items = new List<AuthorizedRelationType>
            {
                new() { NameAr="مفوّض",            NameEn="Authorized Representative", OrderIndex=1 },
                new() { NameAr="وكيل شرعي",        NameEn="Legal Agent (Power of Attorney)", OrderIndex=2 },
                new() { NameAr="وريث / ورثة",      NameEn="Heir", OrderIndex=3 },
                new() { NameAr="ولي الأمر",        NameEn="Guardian", OrderIndex=4 },
                new() { NameAr="وصي",              NameEn="Custodian", OrderIndex=5 },
                new() { NameAr="شريك",             NameEn="Partner", OrderIndex=6 },
                new() { NameAr="ضامن",             NameEn="Guarantor", OrderIndex=7 },
                new() { NameAr="ممثل قانوني",      NameEn="Legal Representative", OrderIndex=8 },

                new() { NameAr="مدير عام",         NameEn="General Manager", OrderIndex=20 },
                new() { NameAr="نائب المدير العام",NameEn="Deputy General Manager", OrderIndex=21 },
                new() { NameAr="عضو مجلس إدارة",    NameEn="Board Member", OrderIndex=22 },
                new() { NameAr="رئيس مجلس الإدارة",NameEn="Chairman of the Board", OrderIndex=23 },
                new() { NameAr="مدير فرع",          NameEn="Branch Manager", OrderIndex=24 },
                new() { NameAr="مفوّض بالتوقيع",   NameEn="Authorized Signatory", OrderIndex=25 },
                new() { NameAr="مفوّض إداري",       NameEn="Administrative Delegate", OrderIndex=26 },
                new() { NameAr="مستشار قانوني",    NameEn="Legal Counsel", OrderIndex=27 }
            };

            // AddRange only stages the rows; nothing reaches the database until SaveChangesAsync
            // commits all sixteen together.
            db.AuthorizedRelationTypes.AddRange(items);
            await db.SaveChangesAsync();
        }
    }
}
