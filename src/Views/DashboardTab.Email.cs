/*
 * Opens a draft e-mail in the locally installed Outlook through COM late binding, after reading
 * the identity-settings row for the organisation's name, contact fields, logo and contact QR
 * image. The identity lookup fails quietly, so the draft still opens with whatever fields were
 * read before the failure. Caller attachments, then the logo and QR, are written to a temporary
 * folder and attached from disk. The logo and QR each get a fresh Content-ID, which is handed to
 * EmailComposerService.BuildHtmlBody so the HTML can reference the images inline. The draft is then shown modally for
 * the user to review.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using Microsoft.CSharp.RuntimeBinder;
using QRCoder;
using IxreNor.Entities;
using IxreNor.Helpers.Qr;
using IxreNor.Infrastructure;
using IxreNor.Models;
using ClosedXML.Excel;

namespace IxreNor.Views
{
    public partial class DashboardTab : UserControl
    {
        #region Mail (Outlook)

        /// <summary>
        /// Returns nothing and never throws to the caller: every failure is reported through a
        /// message box, and the method returns after the report.
        /// </summary>
        private void OpenEmailInOutlook(EmailCompositionRequest request)
        {
            try
            {
                // A list holding only blank strings passes this check; those entries are then
                // skipped in the To loop below.
                if (request.To == null || request.To.Count == 0)
                {
                    MessageBox.Show("لا يوجد مستلم محدد للبريد.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // قراءة بيانات الهوية (IdentitySettings) + QR + المرفق/الشعار
                string company = null;
                // These identity fields stay null when no settings row exists or the lookup
                // throws, and they are passed to BuildHtmlBody as they are.
                string phone = null;
                string mobile = null;
                string email = null;
                string website = null;

                // The content types decide the temp file extensions later; qrCt starts as PNG
                // because both QR sources below produce PNG.
                byte[] logoBytes = null;
                string logoCt = null;
                byte[] qrBytes = null;
                string qrCt = "image/png";

                try
                {
                    // The context is disposed when this block ends; all reads use AsNoTracking
                    // since nothing is saved.
                    using (var db = AppDbContextFactory.CreateDbContext())
                    {
                        // Only the first row is used, and without an ordering, which row that is
                        // when several exist depends on the database.
                        var settings = db.IdentitySettings.AsNoTracking().FirstOrDefault();

                        if (settings != null)
                        {
                            // The Arabic name wins unless it is blank, e.g. ArabicName "  " with
                            // EnglishName "X" gives "X".
                            company = string.IsNullOrWhiteSpace(settings.ArabicName) ? settings.EnglishName : settings.ArabicName;
                            phone = settings.Phone;
                            mobile = settings.Mobile;
                            email = settings.Email;
                            website = settings.WebsiteUrl;

                            // An empty array counts as no logo, so logoCt stays null and the later
                            // extension default of ".png" applies.
                            if (settings.LogoBytes != null && settings.LogoBytes.Length > 0)
                            {
                                logoBytes = settings.LogoBytes;
                                logoCt = string.IsNullOrWhiteSpace(settings.LogoContentType) ? "image/png" : settings.LogoContentType;
                            }

                            // QR الموحّد للهوية، وإن لم يوجد يُولَّد من vCard.
                            if (settings.UnifiedQrPng != null && settings.UnifiedQrPng.Length > 0)
                            {
                                qrBytes = settings.UnifiedQrPng;
                                qrCt = "image/png";
                            }
                            else
                            {
                                // Built from the contact fields read above plus the social links;
                                // the result is not stored back, so it is rebuilt on every call
                                // while no stored QR exists.
                                qrBytes = QrService.GenerateVCardPng(company, phone, mobile, email, website, 12, QRCodeGenerator.ECCLevel.Q,
                                    new[]
                                    {
                                        settings.WhatsAppUrl,
                                        settings.TwitterUrl,
                                        settings.FacebookUrl,
                                        settings.LinkedInUrl,
                                        settings.YouTubeUrl,
                                        settings.InstagramUrl,
                                        settings.TelegramUrl,
                                        settings.TikTokUrl
                                    });
                                qrCt = "image/png";
                            }

                            // مرفق الشعار (الفئة "شعار" أو "logo") يتقدّم على LogoBytes إن وُجد
                            var logoAtt = db.IdentityAttachments.AsNoTracking()
                                .Where(a => a.IdentitySettingsId == settings.Id)
                                .ToList()
                                .OrderByDescending(a => a.Id)
                                .FirstOrDefault(a =>
                                    (!string.IsNullOrWhiteSpace(a.Category) &&
                                     (a.Category.IndexOf("logo", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                      a.Category.IndexOf("شعار", StringComparison.OrdinalIgnoreCase) >= 0)) ||
                                    (!string.IsNullOrWhiteSpace(a.FileName) &&
                                     a.FileName.IndexOf("logo", StringComparison.OrdinalIgnoreCase) >= 0));

                            // The query above loads all of this row's attachments into memory
                            // before sorting, so the case-insensitive IndexOf tests run in .NET
                            // rather than in SQL. The match with the highest Id is chosen, and it
                            // replaces any LogoBytes from the settings row only when its bytes are
                            // non-empty.
                            if (logoAtt != null && logoAtt.FileBytes != null && logoAtt.FileBytes.Length > 0)
                            {
                                logoBytes = logoAtt.FileBytes;
                                logoCt = string.IsNullOrWhiteSpace(logoAtt.ContentType) ? "image/png" : logoAtt.ContentType;
                            }
                        }
                    }
                }
                catch
                {
                    // لا تمنع فتح الإيميل
                }

                // Outlook
                var outlookType = Type.GetTypeFromProgID("Outlook.Application");
                // GetTypeFromProgID returns null when the ProgID is not registered, so the method
                // stops here before any file is written.
                if (outlookType == null)
                {
                    MessageBox.Show("تعذّر العثور على برنامج Outlook على هذا الجهاز.", "خطأ",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // Members of dynamic COM objects are bound at run time; a missing member or COM
                // error throws into the outer catch.
                dynamic outlook = Activator.CreateInstance(outlookType);
                dynamic mail = outlook.CreateItem(0); // olMailItem = 0

                foreach (var addr in request.To)
                {
                    if (string.IsNullOrWhiteSpace(addr)) continue;
                    // Recipients.Add returns the new recipient, whose Type is set in the same
                    // statement.
                    mail.Recipients.Add(addr).Type = 1; // To
                }

                // Cc is optional; null simply adds no CC recipients.
                if (request.Cc != null)
                {
                    foreach (var addr in request.Cc)
                    {
                        if (string.IsNullOrWhiteSpace(addr)) continue;
                        mail.Recipients.Add(addr).Type = 2; // CC
                    }
                }

                mail.Subject = request.Subject ?? string.Empty;

                // One shared folder under the user's temp path serves every message;
                // CreateDirectory does nothing if it already exists.
                var attachmentFolder = Path.Combine(System.IO.Path.GetTempPath(), "MelrinixEmail");
                Directory.CreateDirectory(attachmentFolder);

                // Attachments

                if (request.Attachments != null)
                {
                    foreach (var a in request.Attachments)
                    {
                        // Null or empty attachments are skipped without notice.
                        if (a.FileBytes == null || a.FileBytes.Length == 0) continue;

                        // When FileName has no extension it is inferred from MimeType, e.g.
                        // FileName "scan" with MimeType "image/jpeg" gives ".jpg", and an
                        // unrecognised type gives ".bin".
                        string ext = Path.GetExtension(a.FileName);
                        if (string.IsNullOrWhiteSpace(ext))
                        {
                            if (!string.IsNullOrWhiteSpace(a.MimeType) && a.MimeType.Contains("png", StringComparison.OrdinalIgnoreCase))
                                ext = ".png";
                            else if (!string.IsNullOrWhiteSpace(a.MimeType) && a.MimeType.Contains("jpeg", StringComparison.OrdinalIgnoreCase))
                                ext = ".jpg";
                            else if (!string.IsNullOrWhiteSpace(a.MimeType) && a.MimeType.Contains("pdf", StringComparison.OrdinalIgnoreCase))
                                ext = ".pdf";
                            else
                                ext = ".bin";
                        }

                        // The user's name is only the display name passed as the fourth argument;
                        // the file on disk gets a GUID name, so two attachments both called
                        // "invoice.pdf" cannot overwrite each other in the shared folder.
                        var userFileName = string.IsNullOrWhiteSpace(a.FileName) ? "Attachment" + ext : a.FileName;
                        var safeName = Guid.NewGuid().ToString("N") + ext;
                        var tempPath = Path.Combine(attachmentFolder, safeName);

                        // Attachments.Add takes a file path, so the bytes must be written to disk
                        // first.
                        File.WriteAllBytes(tempPath, a.FileBytes);
                        mail.Attachments.Add(
                            tempPath,
                            System.Type.Missing,
                            System.Type.Missing,
                            userFileName
                        );
                        try { File.Delete(tempPath); } catch { }
                    }
                }

                // Logo as inline attachment
                string logoCid = null;
                // Each Content-ID stays null when its image is absent or attaching it fails, and
                // BuildHtmlBody then receives null.
                string qrCid = null;

                try
                {
                    if (logoBytes != null && logoBytes.Length > 0)
                    {
                        // The extension follows logoCt: any type containing "jpeg" or "jpg" gives
                        // ".jpg", while anything else, e.g. "image/gif" or null, keeps ".png".
                        string logoExt = ".png";
                        if (!string.IsNullOrWhiteSpace(logoCt))
                        {
                            var lower = logoCt.ToLowerInvariant();
                            if (lower.Contains("jpeg") || lower.Contains("jpg")) logoExt = ".jpg";
                            else if (lower.Contains("png")) logoExt = ".png";
                        }

                        var logoPath = Path.Combine(attachmentFolder, "logo_" + Guid.NewGuid().ToString("N") + logoExt);
                        File.WriteAllBytes(logoPath, logoBytes);

                        dynamic logoAtt = mail.Attachments.Add(logoPath, System.Type.Missing, System.Type.Missing, "Logo");
                        try { File.Delete(logoPath); } catch { }
                        // A new Content-ID for each message; the HTML body refers to the logo
                        // through this value.
                        logoCid = "logo-" + Guid.NewGuid().ToString("N");
                        dynamic logoPa = logoAtt.PropertyAccessor;
                        // PR_ATTACH_CONTENT_ID (0x3712001E)
                        logoPa.SetProperty(
                            "http://schemas.microsoft.com/mapi/proptag/0x3712001E",
                            logoCid);
                        // PR_ATTACH_FLAGS inline (0x7FFE000B = 1)
                        logoPa.SetProperty(
                            "http://schemas.microsoft.com/mapi/proptag/0x7FFE000B",
                            true);
                    }

                    // QR as inline attachment with its own Content-ID
                    if (qrBytes != null && qrBytes.Length > 0)
                    {
                        // Only a type containing "jpeg" switches the extension; every path in this
                        // method sets qrCt to PNG, so ".png" is what results.
                        string qrExt = ".png";
                        if (!string.IsNullOrWhiteSpace(qrCt) &&
                            qrCt.Contains("jpeg", StringComparison.OrdinalIgnoreCase))
                        {
                            qrExt = ".jpg";
                        }

                        var qrPath = Path.Combine(attachmentFolder, "qr_" + Guid.NewGuid().ToString("N") + qrExt);
                        File.WriteAllBytes(qrPath, qrBytes);

                        dynamic qrAtt = mail.Attachments.Add(qrPath, System.Type.Missing, System.Type.Missing, "QR");
                        try { File.Delete(qrPath); } catch { }
                        // Prefixed separately from the logo so the two inline images never share a
                        // Content-ID.
                        qrCid = "qr-" + Guid.NewGuid().ToString("N");
                        dynamic qrPa = qrAtt.PropertyAccessor;
                        qrPa.SetProperty(
                            "http://schemas.microsoft.com/mapi/proptag/0x3712001E",
                            qrCid);
                        qrPa.SetProperty(
                            "http://schemas.microsoft.com/mapi/proptag/0x7FFE000B",
                            true);
                    }
                }
                catch
                {
                    // لا نمنع فتح الإيميل إن فشل إرفاق الصورة/QR
                }

                // Built only after the inline attachments, because the body needs their
                // Content-IDs.
                var htmlBody = IxreNor.Services.EmailComposerService.BuildHtmlBody(request, company, phone, mobile, email, website, logoCid, qrCid);
                mail.HTMLBody = htmlBody;

                // Display
                try
                {
                    // Passing true opens the draft modally, so this call blocks until the user
                    // closes the window; the message is never sent by this code.
                    mail.Display(true);
                }
                catch (Exception exDisplay)
                {
                    // Only a display failure is reported here; recipients, attachments and body
                    // were already set on the item.
                    MessageBox.Show("تعذّر عرض نافذة البريد في Outlook.\n\nتفاصيل الخطأ: " + exDisplay.Message,
                        "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                // Covers COM and binder errors and failed writes of caller attachments, i.e. any
                // step outside the two quietly guarded blocks.
                MessageBox.Show("تعذّر فتح برنامج Outlook أو إنشاء الرسالة: " + ex.Message,
                    "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        #endregion
    }
}
