/*
 * Produces QR code PNG bytes from text and builds vCard 3.0 contact text that can be encoded the
 * same way. GenerateVCardPng chains the two steps. BuildVCard assembles the card from trimmed
 * fields, escaping values and adding https to web addresses that lack a scheme, and GeneratePng
 * renders the result. Both return null instead of an image when there is nothing to encode.
 */
using System;
using System.Text;

using QRCoder;

namespace IxreNor.Helpers.Qr
{
    public static class QrService
    {
        /// <summary>
        /// Content is trimmed before encoding, and null or blank gives null. Each module is drawn
        /// pixelsPerModule pixels square, the quiet-zone border is included, and the default error
        /// correction level is Q.
        /// </summary>
        public static byte[]? GeneratePng(string? content, int pixelsPerModule = 12, QRCodeGenerator.ECCLevel ecc = QRCodeGenerator.ECCLevel.Q)
        {
            content = (content ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(content))
                return null;

            using var gen = new QRCodeGenerator();
            using var data = gen.CreateQrCode(content, ecc);
            var qr = new PngByteQRCode(data);
            return qr.GetGraphic(pixelsPerModule, drawQuietZones: true);
        }

        public static string? BuildVCard(
            string? displayName,
            string? phoneE164,
            string? mobileE164,
            string? email,
            string? website,
            params string?[] extraUrls)
        {
            displayName = (displayName ?? "").Trim();
            phoneE164 = (phoneE164 ?? "").Trim();
            mobileE164 = (mobileE164 ?? "").Trim();
            email = (email ?? "").Trim();
            website = (website ?? "").Trim();

            // A non-empty extraUrls array passes this check even when all its entries are blank.
            // The card then holds only its fixed header and footer lines.
            if (string.IsNullOrWhiteSpace(displayName) &&
                string.IsNullOrWhiteSpace(phoneE164) &&
                string.IsNullOrWhiteSpace(mobileE164) &&
                string.IsNullOrWhiteSpace(email) &&
                string.IsNullOrWhiteSpace(website) &&
                (extraUrls == null || extraUrls.Length == 0))
            {
                return null;
            }

            var sb = new StringBuilder();
            // The card text starts with U+FEFF, so the encoded payload begins with a byte order
            // mark ahead of BEGIN:VCARD.
            sb.Append('\uFEFF');

            sb.AppendLine("BEGIN:VCARD");
            sb.AppendLine("VERSION:3.0");

            if (!string.IsNullOrWhiteSpace(displayName))
            {
                // The display name fills both the formatted-name field and the organization field.
                sb.AppendLine($"FN;CHARSET=UTF-8:{EscapeVCard(displayName)}");
                sb.AppendLine($"ORG;CHARSET=UTF-8:{EscapeVCard(displayName)}");
            }

            if (!string.IsNullOrWhiteSpace(phoneE164))
                sb.AppendLine($"TEL;TYPE=WORK,VOICE:{EscapeVCard(phoneE164)}");

            if (!string.IsNullOrWhiteSpace(mobileE164))
                sb.AppendLine($"TEL;TYPE=CELL:{EscapeVCard(mobileE164)}");

            if (!string.IsNullOrWhiteSpace(email))
                sb.AppendLine($"EMAIL;TYPE=INTERNET:{EscapeVCard(email)}");

            if (!string.IsNullOrWhiteSpace(website))
                sb.AppendLine($"URL:{EscapeVCard(EnsureHttps(website))}");

            // Each non-blank extra URL gets its own URL line, placed after the website line.
            if (extraUrls != null)
            {
                foreach (var u in extraUrls)
                {
                    if (string.IsNullOrWhiteSpace(u)) continue;
                    var v = EnsureHttps(u.Trim());
                    sb.AppendLine($"URL:{EscapeVCard(v)}");
                }
            }

            sb.AppendLine("END:VCARD");
            return sb.ToString();
        }

        public static byte[]? GenerateVCardPng(
            string? displayName,
            string? phoneE164,
            string? mobileE164,
            string? email,
            string? website,
            int pixelsPerModule = 12,
            QRCodeGenerator.ECCLevel ecc = QRCodeGenerator.ECCLevel.Q,
            params string?[] extraUrls)
        {
            var vcard = BuildVCard(displayName, phoneE164, mobileE164, email, website, extraUrls);
            if (string.IsNullOrWhiteSpace(vcard))
                return null;

            return GeneratePng(vcard, pixelsPerModule, ecc);
        }

        private static string EnsureHttps(string? url)
        {
            url = (url ?? "").Trim();
            if (string.IsNullOrWhiteSpace(url))
                return url;

            if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return url;
            }

            return "https://" + url;
        }

        /// <summary>
        /// Backslashes are doubled first, so the escapes added after them are not doubled again;
        /// for example, a;b,c becomes a\;b\,c. Only line feeds are escaped, and carriage returns
        /// pass through unchanged.
        /// </summary>
        private static string EscapeVCard(string value)
        {
            return value
                .Replace(@"\", @"\\")
                .Replace(";", @"\;")
                .Replace(",", @"\,")
                .Replace("\n", @"\n");
        }
    }
}
