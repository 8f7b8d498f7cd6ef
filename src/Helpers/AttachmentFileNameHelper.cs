/*
 * Prepares attachment names and content types so they fit their database column limits. The two
 * Normalize methods repair input silently: blanks get a default, disallowed characters become
 * underscores, over-long names are cut while keeping the extension, and over-long content types
 * become a generic one. ValidateFileNameForRename checks the same conditions but throws instead of
 * repairing.
 */
using System;
using System.IO;
using System.Linq;

namespace IxreNor.Helpers;

/// <summary>
/// تطبيع أسماء وأنواع المرفقات قبل الحفظ — يمنع خطأ SQL: String or binary data would be truncated
/// عندما تتجاوز الأسماء الطويلة أو الرموز السيئة حدّ العمود في قاعدة البيانات.
/// </summary>
internal static class AttachmentFileNameHelper
{
    /// <summary>يطابق تعريف العمود FileName (NVARCHAR(256)).</summary>
    public const int MaxFileNameLength = 256;

    /// <summary>يطابق تعريف العمود ContentType (NVARCHAR(128)).</summary>
    public const int MaxContentTypeLength = 128;

    public static string NormalizeFileNameForStorage(string fileName, string fallback = "file")
    {
        var name = (fileName ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(name))
            name = fallback;

        // إزالة رموز غير مسموحة في أسماء الملفات (ويندوز/قاعدة البيانات)
        var invalidChars = Path.GetInvalidFileNameChars();
        // Each character listed by GetInvalidFileNameChars becomes '_', so on Windows "a:b?.pdf"
        // becomes "a_b_.pdf"; length is unchanged, so truncation is applied afterwards.
        name = new string(name.Select(ch => Array.IndexOf(invalidChars, ch) >= 0 ? '_' : ch).ToArray()).Trim();
        if (string.IsNullOrWhiteSpace(name))
            name = fallback;

        return TruncatePreservingExtension(name, MaxFileNameLength);
    }

    public static string NormalizeContentTypeForStorage(string contentType)
    {
        var ct = (contentType ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(ct))
            ct = "application/octet-stream";

        // An over-long type is replaced whole rather than cut, since a shortened type string would
        // no longer name the original type.
        if (ct.Length > MaxContentTypeLength)
            return "application/octet-stream";

        return ct;
    }

    /// <summary>
    /// تحقق من المدخل قبل تغيير الاسم في الذاكرة — يرمي InvalidOperationException برسالة عربية واضحة.
    /// </summary>
    public static void ValidateFileNameForRename(string fileName)
    {
        var candidate = (fileName ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(candidate))
            throw new InvalidOperationException("اسم المرفق لا يمكن أن يكون فارغًا.");

        // Unlike NormalizeFileNameForStorage, this rejects disallowed characters instead of
        // substituting them.
        if (candidate.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            throw new InvalidOperationException("اسم المرفق يحتوي على رموز غير مسموح بها.");

        // Length is measured after trimming, so surrounding spaces do not count toward the limit.
        if (candidate.Length > MaxFileNameLength)
            throw new InvalidOperationException(
                $"اسم المرفق أطول من الحد المسموح ({MaxFileNameLength} حرفًا). اختصر الاسم ثم حاول مرة أخرى.");
    }

    private static string TruncatePreservingExtension(string fileName, int maxLength)
    {
        if (fileName.Length <= maxLength)
            return fileName;

        var ext = Path.GetExtension(fileName);
        // Extensions longer than 32 characters, or too long to leave room for a stem, are dropped
        // and the whole name is cut as plain text.
        if (ext.Length > 32 || ext.Length >= maxLength)
            ext = string.Empty;

        var stem = ext.Length > 0 ? Path.GetFileNameWithoutExtension(fileName) : fileName;
        // Trace: for a 300-character name ending ".pdf", ext has length 4, so stemMax is 252; the
        // stem is cut to 252 characters and the result is 256.
        var stemMax = Math.Max(1, maxLength - ext.Length);
        if (stem.Length > stemMax)
            stem = stem.Substring(0, stemMax);

        var result = stem + ext;
        // Final cap ensures the result never exceeds maxLength even if stem and extension together
        // still overrun.
        if (result.Length > maxLength)
            return result.Substring(0, maxLength);

        return result;
    }
}
