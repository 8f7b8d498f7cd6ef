/*
 * Converts between Gregorian dates and Hijri text with the Um Al-Qura calendar. Both parse methods
 * first turn Arabic-Indic and Eastern Arabic-Indic digits into ASCII, then either match fixed
 * Gregorian patterns or split a year/month/day Hijri string. TryFormatHijri writes a Gregorian
 * date as zero-padded Hijri text, and ResolveForDisplay combines the three to settle both values
 * from a stored pair.
 */
using System.Globalization;
using System.Text;

namespace IxreNor.Common;

/// <summary>
/// تحويل وعرض التاريخ: ميلادي مطلوب في قاعدة البيانات، هجري للعرض/الإدخال.
/// يعتمد التحويل على تقويم أم القرى (UmAlQura).
/// </summary>
internal static class PowerOfAttorneyDateHelper
{
    /// <summary>
    /// Formats are tried in order, so ambiguous input such as 03/04/2024 matches dd/MM/yyyy before
    /// MM/dd/yyyy and is read as 3 April.
    /// </summary>
    private static readonly string[] GregorianFormats = { "yyyy-MM-dd", "yyyy/MM/dd", "dd-MM-yyyy", "dd/MM/yyyy", "MM-dd-yyyy", "MM/dd/yyyy" };

    public static bool TryParseGregorian(string? text, out DateTime gregorian)
    {
        gregorian = default;
        var normalized = NormalizeDigits(text)?.Trim();
        if (string.IsNullOrWhiteSpace(normalized))
            return false;

        if (!DateTime.TryParseExact(normalized, GregorianFormats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out gregorian))
            return false;

        // A date outside the Um Al-Qura range is rejected, so every Gregorian value accepted here
        // can later be formatted as Hijri.
        var umAlQura = new UmAlQuraCalendar();
        if (gregorian.Date < umAlQura.MinSupportedDateTime.Date) return false;
        if (gregorian.Date > umAlQura.MaxSupportedDateTime.Date) return false;
        return true;
    }

    public static bool TryParseHijri(string? text, out DateTime gregorian)
    {
        gregorian = default;
        // Hyphens and dots become slashes, so 1445-09-01, 1445.09.01 and 1445/09/01 all split the
        // same way.
        var normalized = NormalizeDigits(text)?.Trim().Replace('-', '/').Replace('.', '/');
        if (string.IsNullOrWhiteSpace(normalized))
            return false;

        // Fields are read as year, month and day in that order; parts after the third, such as a
        // suffix after a space, are ignored. NumberStyles.None rejects signs and inner spaces, so
        // only plain digits pass.
        var parts = normalized.Split(new[] { '/', ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length < 3
            || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var year)
            || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var month)
            || !int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out var day))
        {
            return false;
        }

        try
        {
            var umAlQura = new UmAlQuraCalendar();
            // ToDateTime throws ArgumentOutOfRangeException for an invalid month or day or an
            // unsupported year, and the catch turns that into false; the time is zero, so the
            // result is midnight.
            gregorian = umAlQura.ToDateTime(year, month, day, 0, 0, 0, 0).Date;
            return true;
        }
        catch (ArgumentOutOfRangeException)
        {
            return false;
        }
    }

    public static bool TryFormatHijri(DateTime gregorian, out string hijri)
    {
        hijri = string.Empty;
        try
        {
            var umAlQura = new UmAlQuraCalendar();
            var date = gregorian.Date;
            // Checking the range first avoids an exception from GetYear and reports an unsupported
            // date simply as false.
            if (date < umAlQura.MinSupportedDateTime.Date || date > umAlQura.MaxSupportedDateTime.Date)
                return false;

            var year = umAlQura.GetYear(date);
            var month = umAlQura.GetMonth(date);
            var day = umAlQura.GetDayOfMonth(date);
            // Year 1445, month 9, day 1 gives 1445/09/01, the same shape TryParseHijri reads back.
            hijri = string.Format(CultureInfo.InvariantCulture, "{0:0000}/{1:00}/{2:00}", year, month, day);
            return true;
        }
        catch (ArgumentOutOfRangeException)
        {
            return false;
        }
    }

    /// <summary>
    /// A stored Gregorian date that converts takes precedence and its Hijri text is recomputed;
    /// otherwise a readable Hijri string supplies both values; otherwise the raw values pass
    /// through, with blank Hijri text becoming null.
    /// </summary>
    public static void ResolveForDisplay(
        DateTime? storedGregorian,
        string? storedHijri,
        out DateTime? gregorian,
        out string? hijri)
    {
        gregorian = null;
        hijri = null;

        if (storedGregorian.HasValue && TryFormatHijri(storedGregorian.Value, out var derivedHijri))
        {
            gregorian = storedGregorian.Value.Date;
            hijri = derivedHijri;
            return;
        }

        if (TryParseHijri(storedHijri, out var parsedGregorian))
        {
            gregorian = parsedGregorian.Date;
            // Reformatting normalizes the stored text, so 1445-9-1 is shown as 1445/09/01; the
            // trimmed original is used only if formatting fails.
            hijri = TryFormatHijri(parsedGregorian, out var formatted) ? formatted : storedHijri?.Trim();
            return;
        }

        // Reached when the Gregorian value is missing or out of range and the Hijri text cannot be
        // parsed; whichever values exist are shown as they are.
        if (storedGregorian.HasValue)
            gregorian = storedGregorian.Value.Date;

        hijri = string.IsNullOrWhiteSpace(storedHijri) ? null : storedHijri.Trim();
    }

    /// <summary>
    /// Maps both sets of Arabic digit characters to ASCII and leaves every other character
    /// unchanged; null or empty input is returned as it is.
    /// </summary>
    private static string? NormalizeDigits(string? value)
    {
        if (string.IsNullOrEmpty(value))
            return value;

        var sb = new StringBuilder(value.Length);
        foreach (var c in value)
        {
            sb.Append(c switch
            {
                '٠' or '۰' => '0',
                '١' or '۱' => '1',
                '٢' or '۲' => '2',
                '٣' or '۳' => '3',
                '٤' or '۴' => '4',
                '٥' or '۵' => '5',
                '٦' or '۶' => '6',
                '٧' or '۷' => '7',
                '٨' or '۸' => '8',
                '٩' or '۹' => '9',
                _ => c
            });
        }

        return sb.ToString();
    }
}
