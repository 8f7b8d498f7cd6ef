/*
 * Folds Arabic text into one search form. Hamza forms of alef become bare alef, alef maqsura and
 * ya with hamza become ya, waw with hamza becomes waw, and tatweel is removed. Both the query and
 * the searched text must pass through it to compare equal.
 */
using System.Globalization;
using System.Text;

namespace IxreNor.Helpers
{
    public static class StringSearchHelper
    {
        public static string NormalizeArabicForSearch(string? input)
        {
            if (string.IsNullOrWhiteSpace(input))
                return string.Empty;

            var text = input.Trim();

            text = text
                .Replace('أ', 'ا')
                .Replace('إ', 'ا')
                .Replace('آ', 'ا')
                .Replace('ى', 'ي')
                .Replace('ؤ', 'و')
                .Replace('ئ', 'ي')
                .Replace("ـ", string.Empty);

            // FormD splits off combining marks, category NonSpacingMark, which the loop then
            // drops. Arabic harakat and Latin accents both go, so café becomes cafe.
            text = text.Normalize(NormalizationForm.FormD);

            var sb = new StringBuilder(text.Length);

            foreach (var ch in text)
            {
                var category = CharUnicodeInfo.GetUnicodeCategory(ch);
                if (category != UnicodeCategory.NonSpacingMark)
                {
                    sb.Append(ch);
                }
            }

            return sb
                .ToString()
                .Normalize(NormalizationForm.FormC)
                .Trim();
        }
    }
}
