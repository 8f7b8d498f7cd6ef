/*
 * Maps role keys to Arabic display text through one shared, case-insensitive dictionary. ToArabic
 * reads the dictionary, and Set or SetBulk can add or overwrite entries at run time.
 */
using System;
using System.Collections.Generic;

namespace IxreNor.Infrastructure.Auth;

public static class RoleNameLocalizer
{
    private static readonly Dictionary<string, string> _map = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Admin"] = "المدير العام",
        ["SuperAdmin"] = "المشرف الأعلى",
        ["Manager"] = "المدير",
        ["Reception"] = "الاستقبال",
        ["Lawyer.Basic"] = "محامٍ (أساسي)",
        ["Lawyer.Associate"] = "محامٍ (مشارك)",
        ["Accountant"] = "محاسب",
        ["Auditor"] = "مدقق",
        ["HR"] = "الموارد البشرية",
        ["Viewer"] = "استعراض فقط",
        ["System"] = "نظام",
    };

    public static string ToArabic(string englishKeyOrName)
    {
        if (string.IsNullOrWhiteSpace(englishKeyOrName))
            return string.Empty;

        // Unknown names are returned unchanged, so a role missing from the map shows its own key;
        // lookup ignores case, so "admin" matches "Admin".
        return _map.TryGetValue(englishKeyOrName, out var ar) ? ar : englishKeyOrName;
    }

    public static void Set(string englishKey, string arabicDisplay)
    {
        if (string.IsNullOrWhiteSpace(englishKey))
            return;

        // Replaces any existing entry; a null display stores the key itself as its text.
        _map[englishKey] = arabicDisplay?.Trim() ?? englishKey;
    }

    public static void SetBulk(IEnumerable<(string key, string display)> pairs)
    {
        if (pairs == null)
            return;

        // Each pair goes through Set, so pairs with blank keys are skipped individually rather
        // than stopping the loop.
        foreach (var (k, d) in pairs)
            Set(k, d);
    }
}
