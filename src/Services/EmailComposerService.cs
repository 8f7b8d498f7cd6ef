/*
 * Opens a prefilled mail item in Outlook through late-bound COM calls so the user can review it
 * before sending. OpenInOutlook checks the request and loads the office identity from the database
 * through LoadSignatureAssets. It then creates the mail item and fills in recipients, subject,
 * file attachments and two hidden inline images. Each attachment is first written to a uniquely
 * named file in a shared temp folder, because Attachments.Add takes a path. The content IDs
 * returned for the logo and QR image are passed into BuildHtmlBody, so the images have to be
 * attached before the HTML body that refers to them by cid is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using IxreNor.Entities;
using IxreNor.Helpers.Qr;
using IxreNor.Infrastructure;
using IxreNor.Models;

namespace IxreNor.Services
{
    /// <summary>
    /// بناء رسائل البريد الإلكتروني عبر Microsoft Outlook (COM Automation - Late-bound).
    ///
    ///   - نُنشئ كائن Outlook عبر ProgID "Outlook.Application" -> Activator.CreateInstance
    ///   - نستدعي الأعضاء عبر C# dynamic binding، فلا نحتاج إلى أي تجميع
    ///     (PIA / Interop assemblies).
    ///
    /// تفاصيل الترميز والتوافق:
    ///   - الأعضاء المستخدمة: Subject, Recipients.Add, Attachments.Add, HTMLBody,
    ///     Display(false), PropertyAccessor.SetProperty.
    ///   - المعرّف الفريد للمرفقات المضمنة (PR_ATTACH_CONTENT_ID):
    ///       http://schemas.microsoft.com/mapi/proptag/0x3712001E
    ///   - الخاصية 0x7FFE000B (PR_ATTACHMENT_HIDDEN) = true لإخفاء الصورة المضمنة
    ///     من قائمة المرفقات.
    /// </summary>
    public class EmailComposerService
    {
        /// <summary>
        /// ينشئ رسالة جديدة في Microsoft Outlook ويفتحها للمستخدم لمراجعتها قبل الإرسال.
        /// </summary>
        /// <param name="request">البيانات الممرّرة من واجهة الكتابة.</param>
        public void OpenInOutlook(EmailCompositionRequest request)
        {
            // Every failure below lands in the catch at the end and is shown as an error dialog,
            // so callers see a dialog instead of an exception. This includes the null request
            // check, COM errors and temp file write errors.
            try
            {
                if (request == null) throw new ArgumentNullException(nameof(request));
                // A message needs at least one To or Cc entry, and a request with null or empty
                // lists stops here with an information dialog before Outlook is touched. Lists
                // holding only blank strings pass this check, and AddRecipients drops those
                // entries later.
                if ((request.To == null || request.To.Count == 0) &&
                    (request.Cc == null || request.Cc.Count == 0))
                {
                    MessageBox.Show("لا يوجد مستلم محدد للبريد.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Identity assets are loaded before Outlook is started. LoadSignatureAssets
                // swallows its own errors and returns empty fields when nothing is stored, which
                // only shrinks the signature.
                var assets = LoadSignatureAssets();

                // ----- إنشاء عميل Outlook (late-bound) -----
                var outlookType = Type.GetTypeFromProgID("Outlook.Application");
                // GetTypeFromProgID returns null when the ProgID is not registered on the machine,
                // which is the case when Outlook is not installed.
                if (outlookType == null)
                {
                    MessageBox.Show("تعذّر العثور على برنامج Outlook على هذا الجهاز.", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // The object is held as dynamic, so every member used below is resolved only at
                // runtime. A member name Outlook does not recognise fails at that call and ends up
                // in the catch.
                dynamic outlook = Activator.CreateInstance(outlookType);
                if (outlook == null) throw new InvalidOperationException("تعذّر تشغيل Outlook.");

                // ----- إنشاء بريد جديد (OlItemType.olMailItem = 0) -----
                dynamic mail = outlook.CreateItem(0);

                // ----- المستلمون: النوع 1 = To, النوع 2 = Cc -----
                AddRecipients(mail, request.To, 1);
                AddRecipients(mail, request.Cc, 2);

                // ----- الموضوع -----
                mail.Subject = request.Subject ?? string.Empty;

                // ----- إرفاق الملفات المؤقتة -----
                string tempDir = Path.Combine(Path.GetTempPath(), "MelrinixEmail");
                // CreateDirectory does nothing when the folder already exists, so the same temp
                // folder is reused across calls. GUID file names keep files from different
                // messages apart.
                Directory.CreateDirectory(tempDir);

                AddFileAttachments(mail, request.Attachments, tempDir);

                // ----- الصور المضمنة (شعار + QR) -----
                string logoCid = AddInlineImage(mail, tempDir, assets.LogoBytes, assets.LogoMime, "Logo");
                // Either content ID can be null when the image bytes are empty or attaching
                // failed. BuildHtmlBody then leaves that image out instead of writing a cid
                // reference with nothing behind it.
                string qrCid = AddInlineImage(mail, tempDir, assets.QrBytes, assets.QrMime, "QR");

                // ----- محتوى HTML مع إشارات الصور المضمنة -----
                mail.HTMLBody = BuildHtmlBody(request,
                    assets.OfficeName, assets.OfficePhone, assets.OfficeMobile,
                    assets.OfficeEmail, assets.OfficeWebsite,
                    logoCid, qrCid);

                // ----- إظهار النافذة للمستخدم ليراجع قبل الإرسال -----
                mail.Display(false);
            }
            catch (Exception ex)
            {
                MessageBox.Show("تعذّر فتح برنامج Outlook أو إنشاء الرسالة:\n\n" + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // ==================== Helpers ====================

        private static void AddRecipients(dynamic mail, IEnumerable<string> recipients, int type)
        {
            if (recipients == null) return;
            // Null lists are ignored, blank entries are skipped, and each address is trimmed
            // before it is added. The Type of the returned recipient is set afterwards, so the
            // caller's 1 or 2 decides between To and Cc.
            foreach (var item in recipients.Where(s => !string.IsNullOrWhiteSpace(s)))
            {
                dynamic r = mail.Recipients.Add(item.Trim());
                r.Type = type;
            }
        }

        /// <summary>
        /// Writes each attachment's bytes to a fresh temp file and attaches it by path. The
        /// original file name is passed as the display name, so the recipient sees that name and
        /// not the GUID-based temp name.
        /// </summary>
        private static void AddFileAttachments(dynamic mail, IEnumerable<EmailAttachmentData> attachments, string tempDir)
        {
            if (attachments == null) return;

            foreach (var a in attachments)
            {
                // Attachments with null or zero-length content are skipped without any message.
                if (a.FileBytes == null || a.FileBytes.Length == 0) continue;

                // The temp file needs an extension so its type can be recognised. For example, a
                // null FileName with MimeType "application/pdf" yields the extension ".pdf" and
                // the display name "Attachment.pdf".
                string safeExtension = ResolveExtension(a.FileName, a.MimeType);
                string displayName = string.IsNullOrWhiteSpace(a.FileName)
                    ? ("Attachment" + safeExtension)
                    : a.FileName;

                // The temp name is a 32-digit GUID plus the extension, so two attachments with the
                // same file name never collide on disk.
                string tempFilePath = Path.Combine(tempDir, Guid.NewGuid().ToString("N") + safeExtension);
                File.WriteAllBytes(tempFilePath, a.FileBytes);

                try
                {
                    mail.Attachments.Add(tempFilePath, Type.Missing, Type.Missing, displayName);
                }
                finally
                {
                    File.Delete(tempFilePath);
                }
            }
        }

        /// <summary>
        /// يُرفق صورة داخل الرسالة بمعرّف فريد (Content-ID / PR_ATTACH_CONTENT_ID) ويُخفي المرفق
        /// من قائمة المرفقات حتى يعرضه Outlook بشكل مضمّن داخل الرسالة.
        /// </summary>
        private static string AddInlineImage(dynamic mail, string tempDir, byte[] bytes, string mimeType, string displayName)
        {
            // Missing bytes give null, which tells BuildHtmlBody to omit this image.
            if (bytes == null || bytes.Length == 0) return null;

            // Any COM or file error is swallowed and also yields null. A failed image therefore
            // drops only that image from the signature and never stops the message.
            try
            {
                string ext = ResolveImageExtension(mimeType);
                // For example, displayName "Logo" with MimeType "image/jpeg" writes logo_ followed
                // by a GUID and ".jpg" into tempDir.
                string tempFilePath = Path.Combine(tempDir, displayName.ToLowerInvariant() + "_" + Guid.NewGuid().ToString("N") + ext);
                File.WriteAllBytes(tempFilePath, bytes);

                // إضافة المرفق
                dynamic attachment;
                try
                {
                    attachment = mail.Attachments.Add(tempFilePath, Type.Missing, Type.Missing, displayName);
                }
                finally
                {
                    File.Delete(tempFilePath);
                }

                // تخصيص معرّف MIME للصورة حتى يعرف Outlook أن الملف مضمّن وليس مجرد مرفق عادي.
                string contentId = displayName.ToLowerInvariant() + "-" + Guid.NewGuid().ToString("N");
                // Both properties are written through the attachment's PropertyAccessor, which
                // sets MAPI properties by their schema name.
                dynamic prop = attachment.PropertyAccessor;

                // Content-ID (تحديد معرّف الصورة داخل الرسالة المضمنة HTML)
                prop.SetProperty(
                    "http://schemas.microsoft.com/mapi/proptag/0x3712001E", contentId);

                // PR_ATTACHMENT_HIDDEN = true - إخفاء المرفق من قائمة المرفقات.
                prop.SetProperty(
                    "http://schemas.microsoft.com/mapi/proptag/0x7FFE000B", true);

                // The returned ID is the same string stored on the attachment, and BuildHtmlBody
                // writes it as a cid: image source, so the two must match exactly. For displayName
                // "QR" it is "qr-" followed by 32 hex digits, new for each message.
                return contentId;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// يحمّل الشعار والـ QR من قاعدة البيانات.
        /// </summary>
        private static SignatureAssets LoadSignatureAssets()
        {
            // Starts empty, with only QrMime preset to image/png. Any early return or caught
            // failure hands back this partly filled object, so callers must handle null names and
            // null image bytes.
            var result = new SignatureAssets();

            try
            {
                // A short-lived context is created for each call and disposed at the end of the
                // try block. The queries use AsNoTracking because the data is only read.
                using var ctx = AppDbContextFactory.CreateDbContext();

                // Only the first identity settings row is read. With no row stored, every
                // signature field stays empty.
                var settings = ctx.IdentitySettings.AsNoTracking().FirstOrDefault();
                if (settings == null) return result;

                // The Arabic name is used when it has visible text; otherwise the English name is
                // used, even if that is null too.
                result.OfficeName = !string.IsNullOrWhiteSpace(settings.ArabicName)
                    ? settings.ArabicName
                    : settings.EnglishName;
                result.OfficePhone = settings.Phone;
                result.OfficeMobile = settings.Mobile;
                result.OfficeEmail = settings.Email;
                result.OfficeWebsite = settings.WebsiteUrl;

                // الشعار
                var embeddedLogoBytes = settings.LogoBytes;
                string embeddedLogoMime = settings.LogoContentType;
                // The stored logo is kept only when it is non-empty, and a blank content type
                // defaults to image/png.
                if (embeddedLogoBytes != null && embeddedLogoBytes.Length > 0)
                {
                    result.LogoBytes = embeddedLogoBytes;
                    result.LogoMime = !string.IsNullOrWhiteSpace(embeddedLogoMime) ? embeddedLogoMime : "image/png";
                }

                // QR الموحّد
                var embeddedQrBytes = settings.UnifiedQrPng;
                // A stored QR image is preferred. Otherwise a vCard QR is generated on every call
                // from the same contact fields plus the social links, with 12 and error correction
                // level Q passed to QrService.
                if (embeddedQrBytes != null && embeddedQrBytes.Length > 0)
                {
                    result.QrBytes = embeddedQrBytes;
                    result.QrMime = "image/png";
                }
                else
                {
                    result.QrBytes = QrService.GenerateVCardPng(
                        result.OfficeName,
                        result.OfficePhone,
                        result.OfficeMobile,
                        result.OfficeEmail,
                        result.OfficeWebsite,
                        12,
                        QRCoder.QRCodeGenerator.ECCLevel.Q,
                        settings.WhatsAppUrl, settings.TwitterUrl, settings.FacebookUrl,
                        settings.LinkedInUrl, settings.YouTubeUrl, settings.InstagramUrl,
                        settings.TelegramUrl, settings.TikTokUrl);
                    result.QrMime = "image/png";
                }

                // شعار من مرفقات الهوية (إن وُجد) يحلّ محل الشعار المخزّن في الإعدادات
                var logoAttachment = ctx.IdentityAttachments.AsNoTracking()
                    .Where(a => a.IdentitySettingsId == settings.Id)
                    .OrderByDescending(a => a.Id)
                    .FirstOrDefault(a =>
                        (!string.IsNullOrWhiteSpace(a.Category) &&
                         (a.Category.ToLower().Contains("logo") || a.Category.Contains("شعار"))) ||
                        (!string.IsNullOrWhiteSpace(a.FileName) && a.FileName.ToLower().Contains("logo")));
                // A logo from the identity attachments overrides the settings logo. The newest
                // match by Id wins, where a match has a Category containing "logo" in any case or
                // the Arabic word for logo, or a FileName containing "logo". Its bytes replace the
                // earlier logo only when they are non-empty, so an empty match leaves the earlier
                // logo in place.
                if (logoAttachment?.FileBytes != null && logoAttachment.FileBytes.Length > 0)
                {
                    result.LogoBytes = logoAttachment.FileBytes;
                    result.LogoMime = !string.IsNullOrWhiteSpace(logoAttachment.ContentType) ? logoAttachment.ContentType : "image/png";
                }

            }
            catch
            {
                // لا نُفشل الإنشاء لو تعذّر تحميل الهوية.
            }

            // Reached after success or after a swallowed failure. In the failure case, fields set
            // before the error are kept, so for example the office name can be present while both
            // images are null.
            return result;
        }

        /// <summary>
        /// Builds a right-to-left HTML body from three optional parts: body paragraphs, a list of
        /// attachment names, and a two-column signature table. All request and database text is
        /// HTML-encoded before insertion.
        /// </summary>
        internal static string BuildHtmlBody(EmailCompositionRequest request,
            string officeName, string phone, string mobile, string email, string website,
            string logoCid, string qrCid)
        {
            StringBuilder sb = new();
            sb.Append("<html><body dir=\"rtl\" style=\"font-family:'Cairo','Noto Sans Arabic','Segoe UI',sans-serif; font-size:13px;\">");

            // نص الرسالة
            if (!string.IsNullOrWhiteSpace(request.Body))
            {
                // Line endings are turned into \n so that CRLF, CR and LF split the same way. Each
                // line becomes its own paragraph, and a blank line becomes a paragraph holding a
                // non-breaking space so the gap stays visible. For example, "Hi\r\n\r\nThanks"
                // gives three paragraphs: Hi, a blank one, and Thanks.
                string[] lines = request.Body
                    .Replace("\r\n", "\n").Replace("\r", "\n")
                    .Split('\n');

                foreach (var part in lines)
                {
                    if (string.IsNullOrWhiteSpace(part))
                    {
                        sb.Append("<p>&nbsp;</p>");
                        continue;
                    }
                    sb.Append("<p>");
                    sb.Append(WebUtility.HtmlEncode(part));
                    sb.Append("</p>");
                }
            }

            // قائمة المرفقات الظاهرة في نص الرسالة
            if (request.Attachments != null && request.Attachments.Count > 0)
            {
                sb.Append("<hr/>");
                sb.Append("<p>المرفقات المرسلة مع هذه الرسالة:</p>");
                sb.Append("<ul>");
                // Lists every requested attachment by name, including ones AddFileAttachments
                // skipped for having no content. A null name is shown as Attachment.
                foreach (var a in request.Attachments)
                {
                    sb.Append("<li>");
                    sb.Append(WebUtility.HtmlEncode(a.FileName ?? "Attachment"));
                    sb.Append("</li>");
                }
                sb.Append("</ul>");
            }

            // التوقيع (الشعار + بيانات المكتب + QR)
            bool hasSignature = !(string.IsNullOrWhiteSpace(officeName) &&
                                  string.IsNullOrWhiteSpace(phone) &&
                                  string.IsNullOrWhiteSpace(mobile) &&
                                  string.IsNullOrWhiteSpace(email) &&
                                  string.IsNullOrWhiteSpace(website) &&
                                  string.IsNullOrWhiteSpace(logoCid) &&
                                  string.IsNullOrWhiteSpace(qrCid));

            // The signature rule and table are written when at least one contact field or image ID
            // has text. When everything is empty, nothing follows the body.
            if (hasSignature)
            {
                sb.Append("<hr/>");
                sb.Append("<table style=\"width:100%; direction:rtl; font-size:12px;\">");
                sb.Append("<tr>");

                // العمود الأيمن: بيانات المكتب
                sb.Append("<td style=\"vertical-align:top; text-align:right;\">");
                // AppendSignatureLine skips blank values, so a missing phone or mobile leaves no
                // empty label behind. Only the office name is styled as a title.
                AppendSignatureLine(sb, officeName, null, isTitle: true);
                AppendSignatureLine(sb, phone, "هاتف", false);
                AppendSignatureLine(sb, mobile, "جوال", false);
                if (!string.IsNullOrWhiteSpace(email))
                {
                    // The same encoded address serves as both the mailto target and the visible
                    // link text.
                    sb.Append("<div>البريد الإلكتروني: <a href=\"mailto:");
                    sb.Append(WebUtility.HtmlEncode(email));
                    sb.Append("\">");
                    sb.Append(WebUtility.HtmlEncode(email));
                    sb.Append("</a></div>");
                }
                if (!string.IsNullOrWhiteSpace(website))
                {
                    string url = website.Trim();
                    if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                        !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    {
                        url = "https://" + url;
                    }
                    sb.Append("<div>الموقع الإلكتروني: <a href=\"");
                    sb.Append(WebUtility.HtmlEncode(url));
                    sb.Append("\">");
                    sb.Append(WebUtility.HtmlEncode(url));
                    sb.Append("</a></div>");
                }
                sb.Append("</td>");

                // العمود الأيسر: الشعار + QR
                sb.Append("<td style=\"width:320px; vertical-align:top; text-align:left; padding-right:10px;\">");
                // Each image refers to its hidden attachment through a cid: source matching the
                // content ID set in AddInlineImage. The logo is capped at 192 pixels wide and the
                // QR image at 288 by 288.
                if (!string.IsNullOrWhiteSpace(logoCid))
                {
                    sb.Append("<div style=\"text-align:center; margin-bottom:6px;\">");
                    sb.Append("<img src=\"cid:");
                    sb.Append(WebUtility.HtmlEncode(logoCid));
                    sb.Append("\" width=\"192\" style=\"max-width:192px;\" />");
                    sb.Append("</div>");
                }
                if (!string.IsNullOrWhiteSpace(qrCid))
                {
                    sb.Append("<div style=\"text-align:center;\">");
                    sb.Append("<img src=\"cid:");
                    sb.Append(WebUtility.HtmlEncode(qrCid));
                    sb.Append("\" width=\"288\" height=\"288\" style=\"max-width:288px; max-height:288px;\" />");
                    sb.Append("</div>");
                }
                sb.Append("</td>");

                sb.Append("</tr>");
                sb.Append("</table>");
            }

            sb.Append("</body></html>");
            return sb.ToString();
        }

        /// <summary>
        /// Writes nothing for blank values. The title form ignores the label and renders bold text;
        /// the other form writes the encoded label, a colon and the encoded value.
        /// </summary>
        private static void AppendSignatureLine(StringBuilder sb, string value, string label, bool isTitle = false)
        {
            if (string.IsNullOrWhiteSpace(value)) return;

            if (isTitle)
            {
                sb.Append("<div style=\"font-weight:bold; font-size:14px; margin-bottom:4px;\">");
                sb.Append(WebUtility.HtmlEncode(value));
                sb.Append("</div>");
                return;
            }

            sb.Append("<div>");
            sb.Append(WebUtility.HtmlEncode(label));
            sb.Append(": ");
            sb.Append(WebUtility.HtmlEncode(value));
            sb.Append("</div>");
        }

        /// <summary>
        /// Prefers the extension already in the file name, dot included. Only when the name has
        /// none does it guess from the MIME type by substring, checking png, then jpeg or jpg, then
        /// pdf, then calendar, and falling back to .bin. For example, "text/calendar" gives ".ics".
        /// </summary>
        private static string ResolveExtension(string fileName, string mimeType)
        {
            var ext = Path.GetExtension(fileName);
            if (!string.IsNullOrWhiteSpace(ext)) return ext;

            if (!string.IsNullOrWhiteSpace(mimeType))
            {
                if (mimeType.Contains("png", StringComparison.OrdinalIgnoreCase)) return ".png";
                if (mimeType.Contains("jpeg", StringComparison.OrdinalIgnoreCase) ||
                    mimeType.Contains("jpg", StringComparison.OrdinalIgnoreCase)) return ".jpg";
                if (mimeType.Contains("pdf", StringComparison.OrdinalIgnoreCase)) return ".pdf";
                if (mimeType.Contains("calendar", StringComparison.OrdinalIgnoreCase)) return ".ics";
            }

            return ".bin";
        }

        /// <summary>
        /// Only a MIME type containing jpeg or jpg gives ".jpg"; any other or missing type is
        /// written as ".png".
        /// </summary>
        private static string ResolveImageExtension(string mimeType)
        {
            if (!string.IsNullOrWhiteSpace(mimeType))
            {
                if (mimeType.Contains("jpeg", StringComparison.OrdinalIgnoreCase) ||
                    mimeType.Contains("jpg", StringComparison.OrdinalIgnoreCase)) return ".jpg";
            }
            return ".png";
        }

        // ==================== Models ====================

        private sealed class SignatureAssets
        {
            /// <summary>
            /// Holder that carries identity data from LoadSignatureAssets to OpenInOutlook. Every
            /// property may stay null except QrMime, which starts as image/png.
            /// </summary>
            public string OfficeName { get; set; }
            public string OfficePhone { get; set; }
            public string OfficeMobile { get; set; }
            public string OfficeEmail { get; set; }
            public string OfficeWebsite { get; set; }
            public byte[] LogoBytes { get; set; }
            public string LogoMime { get; set; }
            public byte[] QrBytes { get; set; }
            public string QrMime { get; set; } = "image/png";
        }
    }
}
