/*
 * Forwards a users export to ExportExcelHelper, passing through the file path, the exporting user,
 * the time and the logo and font paths, and returns the path of the saved file.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace IxreNor.Helpers.Export
{
    public static class ExportExcelEpplus
    {
        public static Task<string> ExportUsersAsync(
            IEnumerable<object> items,
            string outputFilePath,
            string exportedByUserDisplayName,
            DateTime? utcNow = null,
            string? headerLogoPath = null,
            string? footerLogoPath = null,
            string? arabicFontFilePath = null,
            string? officeName = null,
            string? reportTitle = null)
        {
            // These seven arguments bind to the helper's file-path overload rather than its folder
            // overload, so outputFilePath is used as the full file name.
            return ExportExcelHelper.ExportUsersAsync(
                items,
                outputFilePath,
                exportedByUserDisplayName,
                utcNow,
                headerLogoPath,
                footerLogoPath,
                arabicFontFilePath);
        }
    }
}
