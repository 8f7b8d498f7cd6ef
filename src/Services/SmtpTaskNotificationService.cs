/*
 * Builds Arabic right-to-left HTML notices for task events and delivers each one by speaking SMTP
 * directly over a TcpClient. Every public send reloads settings, requires a non-blank password and
 * resolves a usable logo path (or an empty one). It then renders HTML and hands it to
 * SendHtmlEmailAsync. That method connects and upgrades to TLS, either at once on port 465 or via
 * STARTTLS elsewhere. It then authenticates with AUTH LOGIN and sends a multipart/related message
 * whose logo part is referenced by a cid in the HTML. No state is shared between calls; each send
 * opens and closes its own connection.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Configuration;

namespace IxreNor.Services;

public sealed class SmtpTaskNotificationService
{
    /// <summary>
    /// A logo over 524,288 bytes counts as absent, so the mail goes out without the image part
    /// instead of failing.
    /// </summary>
    private const long MaxInlineLogoBytes = 512 * 1024;

    /// <summary>
    /// Renders the fuller template with priority and an optional due date, so it repeats the
    /// settings and password steps itself instead of going through SendTaskNotificationAsync.
    /// </summary>
    public async Task SendTaskAssignedAsync(
        string recipientEmail,
        string recipientName,
        string title,
        string priorityAr,
        DateTime? dueAt,
        string senderName)
    {
        var settings = LoadSettings();
        // Checked before any network work so a missing password fails fast; LoadSettings has
        // already tried the Base64 and protected forms.
        if (string.IsNullOrWhiteSpace(settings.Password))
        {
            throw new InvalidOperationException("لم يتم ضبط كلمة مرور SMTP. استخدم المتغير MELRINIX_SMTP_PASSWORD أو Notifications:Smtp:Password في إعداد محلي.");
        }
        // Replaces LogoPath with a path that passed IsUsableInlineLogo or with an empty string, so
        // the HTML and the MIME builder agree on whether a logo exists.
        settings = WithUsableInlineLogo(settings);

        // File.Exists on an empty path is false, so the img tag appears only when a usable logo
        // was resolved.
        var html = BuildHtmlBody(title, priorityAr, dueAt, senderName, File.Exists(settings.LogoPath));
        await SendHtmlEmailAsync(settings, recipientEmail, recipientName, "وثيق | مهمة جديدة: " + title, html);
    }

    /// <summary>
    /// Edit, reply and completion notices share one template; each supplies its own subject,
    /// heading and intro, and only the reply passes a note.
    /// </summary>
    public Task SendTaskUpdatedAsync(
        string recipientEmail,
        string recipientName,
        string title,
        string senderName)
    {
        return SendTaskNotificationAsync(
            recipientEmail,
            recipientName,
            "وثيق | تعديل مهمة: " + title,
            "تم تعديل مهمة في نظام وثيق",
            "تم تعديل المهمة بواسطة " + senderName + ".",
            title,
            senderName,
            null);
    }

    public Task SendTaskReplyAsync(
        string recipientEmail,
        string recipientName,
        string title,
        string senderName,
        string replyPreview)
    {
        return SendTaskNotificationAsync(
            recipientEmail,
            recipientName,
            "وثيق | رد على مهمة: " + title,
            "يوجد رد جديد على مهمة",
            "تم إرسال رد بواسطة " + senderName + ".",
            title,
            senderName,
            replyPreview);
    }

    public Task SendTaskCompletedAsync(
        string recipientEmail,
        string recipientName,
        string title,
        string completedByName)
    {
        return SendTaskNotificationAsync(
            recipientEmail,
            recipientName,
            "وثيق | تم إنجاز مهمة: " + title,
            "تم إنجاز مهمة في نظام وثيق",
            "تم إنجاز المهمة بواسطة " + completedByName + ".",
            title,
            completedByName,
            null);
    }

    private async Task SendTaskNotificationAsync(
        string recipientEmail,
        string recipientName,
        string subject,
        string heading,
        string intro,
        string title,
        string senderName,
        string? note)
    {
        var settings = LoadSettings();
        if (string.IsNullOrWhiteSpace(settings.Password))
        {
            throw new InvalidOperationException("لم يتم ضبط كلمة مرور SMTP. استخدم المتغير MELRINIX_SMTP_PASSWORD أو Notifications:Smtp:Password في إعداد محلي.");
        }
        settings = WithUsableInlineLogo(settings);

        var html = BuildActionHtmlBody(heading, intro, title, senderName, note, File.Exists(settings.LogoPath));
        await SendHtmlEmailAsync(settings, recipientEmail, recipientName, subject, html);
    }

    /// <summary>
    /// Runs one complete SMTP session per message in a fixed order: greeting, EHLO, optional
    /// STARTTLS with a second EHLO, AUTH, envelope, DATA, QUIT. Any unexpected reply code throws,
    /// aborting the send and disposing the connection.
    /// </summary>
    private static async Task SendHtmlEmailAsync(
        SmtpSettings settings,
        string recipientEmail,
        string recipientName,
        string subject,
        string html)
    {
        if (string.IsNullOrWhiteSpace(recipientEmail))
        {
            throw new InvalidOperationException("لا يوجد بريد إلكتروني للمستخدم المستلم.");
        }
        // A CR or LF would end the RCPT TO line early and start another command, so such addresses
        // are refused with the same message.
        if (recipientEmail.IndexOfAny(new[] { '\r', '\n' }) >= 0)
        {
            throw new InvalidOperationException("لا يوجد بريد إلكتروني للمستخدم المستلم.");
        }

        using var client = new TcpClient();
        await client.ConnectAsync(settings.Host, settings.Port);
        Stream stream = client.GetStream();

        // Port 465 means implicit TLS, so the handshake happens before any SMTP byte is read;
        // other ports negotiate TLS later via STARTTLS.
        if (settings.EnableSsl && settings.Port == 465)
        {
            var sslStream = new SslStream(stream, leaveInnerStreamOpen: false);
            await sslStream.AuthenticateAsClientAsync(settings.Host);
            stream = sslStream;
        }

        // leaveOpen keeps disposal of the reader and writer from closing the stream that the
        // STARTTLS branch still has to wrap in TLS.
        using var reader = new StreamReader(stream, Encoding.ASCII, detectEncodingFromByteOrderMarks: false, bufferSize: 1024, leaveOpen: true);
        // SMTP requires CRLF line endings, and AutoFlush pushes each command out before its reply
        // is awaited.
        using var writer = new StreamWriter(stream, Encoding.ASCII, bufferSize: 1024, leaveOpen: true) { NewLine = "\r\n", AutoFlush = true };

        // The server speaks first with a 220 greeting; reading it before EHLO keeps requests and
        // replies in step.
        await ExpectAsync(reader, 220);
        await SendCommandAsync(writer, reader, "EHLO " + Dns.GetHostName(), 250);

        // After the 220 reply, fresh reader and writer objects are built over the SslStream,
        // because the session restarts inside TLS and EHLO must be sent again. The rest of the
        // session finishes within this block.
        if (settings.EnableSsl && settings.Port != 465)
        {
            await SendCommandAsync(writer, reader, "STARTTLS", 220);
            var sslStream = new SslStream(stream, leaveInnerStreamOpen: false);
            await sslStream.AuthenticateAsClientAsync(settings.Host);
            stream = sslStream;
            using var tlsReader = new StreamReader(stream, Encoding.ASCII, false, 1024, true);
            using var tlsWriter = new StreamWriter(stream, Encoding.ASCII, 1024, true) { NewLine = "\r\n", AutoFlush = true };
            await SendCommandAsync(tlsWriter, tlsReader, "EHLO " + Dns.GetHostName(), 250);
            await AuthenticateAsync(tlsWriter, tlsReader, settings);
            await SendEnvelopeAndDataAsync(tlsWriter, tlsReader, settings, recipientEmail, recipientName, subject, html);
            return;
        }

        // Reached on port 465, where the stream is already encrypted, or when Security is None.
        await AuthenticateAsync(writer, reader, settings);
        await SendEnvelopeAndDataAsync(writer, reader, settings, recipientEmail, recipientName, subject, html);
    }

    /// <summary>
    /// The server answers 334 twice, asking first for the username and then the password, each sent
    /// as UTF-8 in Base64; 235 confirms success. Any other code, such as 535, surfaces as an
    /// exception from ExpectAsync.
    /// </summary>
    private static async Task AuthenticateAsync(StreamWriter writer, StreamReader reader, SmtpSettings settings)
    {
        await SendCommandAsync(writer, reader, "AUTH LOGIN", 334);
        await SendCommandAsync(writer, reader, Convert.ToBase64String(Encoding.UTF8.GetBytes(settings.Username)), 334);
        await SendCommandAsync(writer, reader, Convert.ToBase64String(Encoding.UTF8.GetBytes(settings.Password)), 235);
    }

    private static async Task SendEnvelopeAndDataAsync(
        StreamWriter writer,
        StreamReader reader,
        SmtpSettings settings,
        string recipientEmail,
        string recipientName,
        string subject,
        string html)
    {
        // The username serves as both the envelope sender and the From address.
        await SendCommandAsync(writer, reader, "MAIL FROM:<" + settings.Username + ">", 250);
        await SendCommandAsync(writer, reader, "RCPT TO:<" + recipientEmail.Trim() + ">", 250);
        // 354 means the server now takes raw message text until a line holding a single dot.
        // Base64 lines never start with a dot, and header lines start with their names, so the
        // terminator can't appear early.
        await SendCommandAsync(writer, reader, "DATA", 354);

        var message = BuildMimeMessage(settings, recipientEmail, recipientName, subject, html);
        try
        {
            await writer.WriteAsync(message);
            await writer.WriteAsync("\r\n.\r\n");
            await writer.FlushAsync();
        }
        catch (IOException ex)
        {
            throw new InvalidOperationException("تعذر إرسال بيانات البريد إلى خادم SMTP. غالبا أغلق الخادم الاتصال بسبب حجم الرسالة أو إعدادات التشفير/المنفذ.", ex);
        }

        // The 250 after the terminator is the server accepting the message; past this point the
        // mail counts as sent.
        await ExpectAsync(reader, 250);

        try
        {
            await SendCommandAsync(writer, reader, "QUIT", 221);
        }
        catch
        {
            // The message is already accepted at this point, so a QUIT failure is ignored.
        }
    }

    /// <summary>
    /// The Content-ID melrinix-logo matches the cid: src in both HTML templates, which is how the
    /// image shows inline rather than as an attachment.
    /// </summary>
    private static string BuildMimeMessage(SmtpSettings settings, string recipientEmail, string recipientName, string subject, string html)
    {
        // A fresh GUID in N format (32 hex digits) makes the boundary unique per message. It can't
        // clash with body lines, because the Base64 alphabet has no underscore.
        var boundary = $"melrinix_{Guid.NewGuid():N}";
        // Checked again here; an empty LogoPath left by WithUsableInlineLogo gives false.
        var hasLogo = IsUsableInlineLogo(settings.LogoPath);
        var sb = new StringBuilder();

        sb.AppendLine($"From: {FormatAddress(settings.FromName, settings.Username)}");
        sb.AppendLine($"To: {FormatAddress(recipientName, recipientEmail)}");
        sb.AppendLine($"Subject: {EncodeHeader(subject)}");
        sb.AppendLine("MIME-Version: 1.0");
        // The R format writes the RFC 1123 date form in GMT.
        sb.AppendLine($"Date: {DateTimeOffset.Now:R}");
        sb.AppendLine($"Content-Type: multipart/related; boundary=\"{boundary}\"; type=\"text/html\"");
        sb.AppendLine();
        sb.AppendLine($"--{boundary}");
        sb.AppendLine("Content-Type: text/html; charset=utf-8");
        sb.AppendLine("Content-Transfer-Encoding: base64");
        sb.AppendLine();
        // FoldBase64 output already ends in a newline, so AppendLine adds an empty line before the
        // next boundary.
        sb.AppendLine(FoldBase64(Convert.ToBase64String(Encoding.UTF8.GetBytes(html))));

        if (hasLogo)
        {
            sb.AppendLine($"--{boundary}");
            // GetImageContentType returns the whole header prefix. The part name keeps the source
            // extension's case, so Brand.JPG becomes logo.JPG.
            sb.AppendLine($"{GetImageContentType(settings.LogoPath)}; name=\"logo{Path.GetExtension(settings.LogoPath)}\"");
            sb.AppendLine("Content-Transfer-Encoding: base64");
            sb.AppendLine("Content-ID: <melrinix-logo>");
            sb.AppendLine($"Content-Disposition: inline; filename=\"logo{Path.GetExtension(settings.LogoPath)}\"");
            sb.AppendLine();
            sb.AppendLine(FoldBase64(Convert.ToBase64String(File.ReadAllBytes(settings.LogoPath))));
        }

        // The boundary with trailing dashes closes the multipart body.
        sb.AppendLine($"--{boundary}--");
        // SMTP needs CRLF line ends; AppendLine writes the platform's newline (LF outside Windows).
        return sb.ToString().ReplaceLineEndings("\r\n");
    }

    /// <summary>
    /// The with-expression copies the settings, so the caller's value is unchanged.
    /// </summary>
    private static SmtpSettings WithUsableInlineLogo(SmtpSettings settings)
    {
        var usableLogo = ResolveUsableInlineLogoPath(settings.LogoPath);
        return settings with { LogoPath = usableLogo ?? string.Empty };
    }

    /// <summary>
    /// Tries the trimmed configured path first, then Exports/CurrentOfficeLogo.png under the base
    /// directory, then under the working directory. It returns the first that passes
    /// IsUsableInlineLogo, otherwise null.
    /// </summary>
    private static string? ResolveUsableInlineLogoPath(string configuredPath)
    {
        if (IsUsableInlineLogo(configuredPath))
        {
            return configuredPath.Trim();
        }

        var candidates = new[]
        {
            Path.Combine(AppContext.BaseDirectory, "Exports", "CurrentOfficeLogo.png"),
            Path.Combine(Directory.GetCurrentDirectory(), "Exports", "CurrentOfficeLogo.png")
        };

        return candidates.FirstOrDefault(IsUsableInlineLogo);
    }

    /// <summary>
    /// A logo qualifies only if the trimmed path names an existing, non-empty file of at most
    /// MaxInlineLogoBytes with a .png, .jpg, .jpeg or .gif extension in any case. Exceptions such
    /// as a malformed path count as unusable instead of breaking the send.
    /// </summary>
    private static bool IsUsableInlineLogo(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        try
        {
            var file = new FileInfo(path.Trim());
            if (!file.Exists || file.Length <= 0 || file.Length > MaxInlineLogoBytes)
            {
                return false;
            }

            var extension = file.Extension.ToLowerInvariant();
            return extension is ".png" or ".jpg" or ".jpeg" or ".gif";
        }
        catch
        {
            return false;
        }
    }

    private static string GetImageContentType(string path)
    {
        var extension = Path.GetExtension(path).ToLowerInvariant();
        // Only vetted extensions reach here; .png and anything else map to image/png.
        var contentType = extension switch
        {
            ".jpg" or ".jpeg" => "image/jpeg",
            ".gif" => "image/gif",
            _ => "image/png"
        };
        return "Content-Type: " + contentType;
    }

    private static string FormatAddress(string displayName, string email)
        => EncodeHeader(displayName) + " <" + email.Trim() + ">";

    private static string EncodeHeader(string value)
    {
        value = value?.Trim() ?? string.Empty;
        if (value.Length == 0) return string.Empty;
        // Printable 7-bit text passes through unchanged. Anything else, such as an Arabic subject,
        // becomes one UTF-8 Base64 encoded-word =?UTF-8?B?...?=.
        if (value.All(ch => ch <= 127 && ch != '\r' && ch != '\n')) return value;
        return "=?UTF-8?B?" + Convert.ToBase64String(Encoding.UTF8.GetBytes(value)) + "?=";
    }

    /// <summary>
    /// Splits Base64 into lines of at most 76 characters, the MIME limit. A 200-character input
    /// gives lines of 76, 76 and 48, each ending in a newline; empty input gives an empty string.
    /// </summary>
    private static string FoldBase64(string value)
    {
        var sb = new StringBuilder();
        for (var offset = 0; offset < value.Length; offset += 76)
        {
            sb.AppendLine(value.Substring(offset, Math.Min(76, value.Length - offset)));
        }
        return sb.ToString();
    }

    private static async Task SendCommandAsync(StreamWriter writer, StreamReader reader, string command, int expectedCode)
    {
        await writer.WriteLineAsync(command);
        await writer.FlushAsync();
        await ExpectAsync(reader, expectedCode);
    }

    /// <summary>
    /// Only the leading code is compared, so "250-SIZE" and "250 OK" both match 250; the error
    /// carries the full reply text.
    /// </summary>
    private static async Task ExpectAsync(StreamReader reader, int expectedCode)
    {
        var response = await ReadResponseAsync(reader);
        if (!response.StartsWith(expectedCode.ToString(), StringComparison.Ordinal))
        {
            throw new InvalidOperationException($"SMTP فشل. المتوقع {expectedCode} والاستجابة: {response}");
        }
    }

    /// <summary>
    /// A hyphen as the fourth character means more lines follow, while a space or a line shorter
    /// than four characters ends the reply. Reading only one line of a multi-line EHLO reply would
    /// leave the rest to be taken as the next command's reply.
    /// </summary>
    private static async Task<string> ReadResponseAsync(StreamReader reader)
    {
        var builder = new StringBuilder();
        string? line;
        do
        {
            line = await reader.ReadLineAsync();
            if (line == null)
            {
                throw new InvalidOperationException("انقطع اتصال SMTP بدون استجابة.");
            }

            builder.AppendLine(line);
        }
        while (line.Length >= 4 && line[3] == '-');

        return builder.ToString().Trim();
    }

    /// <summary>
    /// Rebuilt on every send, so edits to the JSON files or environment apply without a restart.
    /// Later sources override earlier ones, and environment variables, added last, win.
    /// </summary>
    private static SmtpSettings LoadSettings()
    {
        var appDirectory = AppContext.BaseDirectory;
        var currentDirectory = Directory.GetCurrentDirectory();
        var config = new ConfigurationBuilder()
            .SetBasePath(appDirectory)
            .AddJsonFile(Path.Combine(appDirectory, "appsettings.json"), optional: true, reloadOnChange: false)
            .AddJsonFile(Path.Combine(appDirectory, "appsettings.local.json"), optional: true, reloadOnChange: false)
            .SetBasePath(currentDirectory)
            .AddJsonFile(Path.Combine(currentDirectory, "appsettings.local.json"), optional: true, reloadOnChange: false)
            .AddEnvironmentVariables()
            .Build();

        var host = config["Notifications:Smtp:Host"] ?? "mail.notify.example";
        // A missing or non-integer port becomes 465, which with security on selects implicit TLS.
        var port = int.TryParse(config["Notifications:Smtp:Port"], out var parsedPort) ? parsedPort : 465;
        // Security is on unless the setting is exactly None, in any case.
        var enableSsl = !string.Equals(config["Notifications:Smtp:Security"], "None", StringComparison.OrdinalIgnoreCase);
        var username = config["Notifications:Smtp:Username"] ?? "notifications@notify.example";
        // The password is looked up as a plain value, then the MELRINIX_SMTP_PASSWORD key, then
        // PasswordBase64, then PasswordProtected. Each fallback is tried only while the password
        // is still blank.
        var password = config["Notifications:Smtp:Password"];
        if (string.IsNullOrWhiteSpace(password))
        {
            password = config["MELRINIX_SMTP_PASSWORD"] ?? string.Empty;
        }
        if (string.IsNullOrWhiteSpace(password))
        {
            password = TryDecodeBase64(config["Notifications:Smtp:PasswordBase64"]);
        }
        if (string.IsNullOrWhiteSpace(password))
        {
            // PasswordProtected holds DPAPI-protected bytes in Base64, which only the same Windows
            // user can unprotect.
            password = TryUnprotect(config["Notifications:Smtp:PasswordProtected"]);
        }
        var fromName = config["Notifications:Smtp:FromName"] ?? "وثيق - إشعارات النظام";
        var logoPath = config["Notifications:Smtp:LogoPath"];
        if (string.IsNullOrWhiteSpace(logoPath))
        {
            logoPath = Path.Combine(AppContext.BaseDirectory, "Assets", "Brand", "logo.png");
        }

        return new SmtpSettings(host, port, enableSsl, username, password, fromName, logoPath);
    }

    /// <summary>
    /// Invalid Base64 gives an empty string, so the next fallback or the missing-password error
    /// takes over.
    /// </summary>
    private static string TryDecodeBase64(string? encodedValue)
    {
        if (string.IsNullOrWhiteSpace(encodedValue)) return string.Empty;
        try
        {
            var bytes = Convert.FromBase64String(encodedValue.Trim());
            return Encoding.UTF8.GetString(bytes);
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Unprotects under CurrentUser scope with no extra entropy; a wrong user or corrupt data ends
    /// in the catch and an empty string.
    /// </summary>
    private static string TryUnprotect(string? protectedValue)
    {
        if (string.IsNullOrWhiteSpace(protectedValue)) return string.Empty;
        try
        {
            var bytes = System.Security.Cryptography.ProtectedData.Unprotect(
                Convert.FromBase64String(protectedValue.Trim()),
                null,
                System.Security.Cryptography.DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }
        catch
        {
            return string.Empty;
        }
    }

    private static string BuildHtmlBody(string title, string priorityAr, DateTime? dueAt, string senderName, bool includeLogo)
    {
        // The due-date row appears only when dueAt has a value. ToLocalTime treats an Unspecified
        // kind as UTC, and the invariant culture keeps the digit format fixed.
        var dueText = dueAt.HasValue ? $"<tr><td style='padding:8px 0;color:#6b7280'>تاريخ الاستحقاق</td><td style='padding:8px 0;font-weight:700;color:#071026'>{E(dueAt.Value.ToLocalTime().ToString("yyyy/MM/dd HH:mm", CultureInfo.InvariantCulture))}</td></tr>" : string.Empty;
        // The cid: reference must match the logo part's Content-ID in BuildMimeMessage, or the
        // image won't resolve.
        var logo = includeLogo
            ? "<div style='margin-top:24px'><img src='cid:melrinix-logo' alt='Melrinix' style='max-width:140px;height:auto;display:block;margin:auto'/></div>"
            : string.Empty;

        return $@"
<!doctype html>
<html lang='ar' dir='rtl'>
<body style='margin:0;background:#f7f3ea;font-family:Tahoma,Arial,sans-serif;color:#071026'>
  <div style='max-width:640px;margin:0 auto;padding:28px'>
    <div style='background:#071026;border-top:4px solid #c7a212;border-radius:18px 18px 0 0;padding:22px;text-align:center;color:#c7a212;font-size:22px;font-weight:800'>
      مهمة جديدة في نظام وثيق
    </div>
    <div style='background:#ffffff;border:1px solid #eadba0;border-top:0;border-radius:0 0 18px 18px;padding:26px;line-height:1.9'>
      <p>السلام عليكم ورحمة الله وبركاته،</p>
      <p>تم إسناد مهمة جديدة إليك في نظام وثيق.</p>
      <table style='width:100%;border-collapse:collapse;border-top:1px solid #eef0f4;border-bottom:1px solid #eef0f4;margin:18px 0'>
        <tr><td style='padding:8px 0;color:#6b7280'>عنوان المهمة</td><td style='padding:8px 0;font-weight:700;color:#071026'>{E(title)}</td></tr>
        <tr><td style='padding:8px 0;color:#6b7280'>الأولوية</td><td style='padding:8px 0;font-weight:700;color:#071026'>{E(priorityAr)}</td></tr>
        {dueText}
        <tr><td style='padding:8px 0;color:#6b7280'>مرسل المهمة</td><td style='padding:8px 0;font-weight:700;color:#071026'>{E(senderName)}</td></tr>
      </table>
      <p>يرجى الدخول إلى نظام وثيق والاطلاع على تفاصيل المهمة واتخاذ الإجراء المناسب.</p>
      <p style='font-size:13px;color:#6b7280;border-top:1px solid #eef0f4;padding-top:16px'>
        هذه رسالة آلية من نظام وثيق لإدارة أعمال المكتب، يرجى متابعة تفاصيل المهمة من داخل النظام.
      </p>
      {logo}
    </div>
  </div>
</body>
</html>";
    }

    private static string BuildActionHtmlBody(
        string heading,
        string intro,
        string title,
        string senderName,
        string? note,
        bool includeLogo)
    {
        // A blank or null note drops the box entirely.
        var noteHtml = string.IsNullOrWhiteSpace(note)
            ? string.Empty
            : "<div style='background:#faf7ef;border:1px solid #eadba0;border-radius:12px;padding:12px;margin-top:14px;color:#071026'>" + E(note) + "</div>";
        var logo = includeLogo
            ? "<div style='margin-top:24px'><img src='cid:melrinix-logo' alt='Melrinix' style='max-width:140px;height:auto;display:block;margin:auto'/></div>"
            : string.Empty;

        return $@"
<!doctype html>
<html lang='ar' dir='rtl'>
<body style='margin:0;background:#f7f3ea;font-family:Tahoma,Arial,sans-serif;color:#071026'>
  <div style='max-width:640px;margin:0 auto;padding:28px'>
    <div style='background:#071026;border-top:4px solid #c7a212;border-radius:18px 18px 0 0;padding:22px;text-align:center;color:#c7a212;font-size:22px;font-weight:800'>
      {E(heading)}
    </div>
    <div style='background:#ffffff;border:1px solid #eadba0;border-top:0;border-radius:0 0 18px 18px;padding:26px;line-height:1.9'>
      <p>السلام عليكم ورحمة الله وبركاته،</p>
      <p>{E(intro)}</p>
      <table style='width:100%;border-collapse:collapse;border-top:1px solid #eef0f4;border-bottom:1px solid #eef0f4;margin:18px 0'>
        <tr><td style='padding:8px 0;color:#6b7280'>عنوان المهمة</td><td style='padding:8px 0;font-weight:700;color:#071026'>{E(title)}</td></tr>
        <tr><td style='padding:8px 0;color:#6b7280'>المستخدم</td><td style='padding:8px 0;font-weight:700;color:#071026'>{E(senderName)}</td></tr>
      </table>
      {noteHtml}
      <p>يرجى الدخول إلى نظام وثيق ومتابعة تفاصيل المهمة من تبويب المهام.</p>
      <p style='font-size:13px;color:#6b7280;border-top:1px solid #eef0f4;padding-top:16px'>
        هذه رسالة آلية من نظام وثيق لإدارة أعمال المكتب، يرجى متابعة تفاصيل المهمة من داخل النظام.
      </p>
      {logo}
    </div>
  </div>
</body>
</html>";
    }

    /// <summary>
    /// Every caller-supplied value passes through here, so &lt; or &amp; in titles or names renders
    /// as text and null renders as an empty cell.
    /// </summary>
    private static string E(string? value) => WebUtility.HtmlEncode(value ?? string.Empty);

    /// <summary>
    /// An immutable settings snapshot for one send; being a record, it allows the with-copy in
    /// WithUsableInlineLogo.
    /// </summary>
    private sealed record SmtpSettings(
        string Host,
        int Port,
        bool EnableSsl,
        string Username,
        string Password,
        string FromName,
        string LogoPath);
}
