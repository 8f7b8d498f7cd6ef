/*
 * Classifies a customer type as an individual or an entity by matching its Arabic or English name
 * against fixed word lists; anything unmatched, including empty or null names, counts as an entity
 * that requires an authorized person.
 */
namespace IxreNor.Common;

internal static class CustomerTypeRules
{
    private static readonly string[] IndividualArabicNames =
    {
        "مواطن", "مقيم", "أجنبي", "اجنبي", "مستثمر", "زائر", "زاير", "فرد", "فردي"
    };

    private static readonly string[] IndividualEnglishNames =
    {
        "citizen", "resident", "foreigner", "investor", "visitor", "individual", "natural person", "person"
    };

    /// <summary>
    /// الفرد الحقيقي: مواطن، مقيم، أجنبي، مستثمر، زائر.
    /// ما عدا ذلك (شركة، مؤسسة، جمعية، وكالة، إلخ) يُعامل كجهة اعتبارية.
    /// </summary>
    public static bool IsIndividual(string? nameAr, string? nameEn = null)
    {
        var arabic = Normalize(nameAr);
        var english = Normalize(nameEn);

        // Matching is whole-name equality after trimming and lowercasing, so " Citizen" matches
        // but "Saudi citizen" does not; spelling variants therefore appear as separate entries,
        // and a match in either language is enough.
        return IndividualArabicNames.Any(x => Normalize(x) == arabic)
            || IndividualEnglishNames.Any(x => Normalize(x) == english);
    }

    /// <summary>
    /// يتطلب صفة مخولة (مؤسسة/شركة/وكالة/منظمة إلخ) لتمثيل الجهة
    /// بدلاً من عرض أسماء جهات الاتصال الموظفين داخل العميل.
    /// </summary>
    public static bool RequiresAuthorizedPerson(string? nameAr, string? nameEn = null)
    {
        return !IsIndividual(nameAr, nameEn);
    }

    private static string Normalize(string? value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : value.Trim().ToLowerInvariant();
    }
}
