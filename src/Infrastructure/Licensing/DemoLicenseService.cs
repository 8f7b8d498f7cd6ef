/*
 * Runs the trial edition's licence check. A record holding a machine hash and start, last-seen and
 * expiry times is stored encrypted at several file locations and checked by ValidateOrInitialize.
 * A first run with no readable record starts a new trial; later runs reject another machine, an
 * expired record or a clock set far back, and otherwise refresh the last-seen time. The latest
 * outcome is kept in Current, which GetDisplayText reuses for the status text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using IxreNor.Infrastructure.Runtime;

namespace IxreNor.Infrastructure.Licensing;

internal sealed class DemoLicenseResult
{
    public bool IsValid { get; init; }
    public bool IsDemo { get; init; }
    public int DaysRemaining { get; init; }
    public DateTime ExpiresAtLocal { get; init; }
    public string Message { get; init; } = string.Empty;
    /// <summary>
    /// A day count of zero shows a fixed text instead of a number.
    /// </summary>
    public string RemainingText => DaysRemaining > 0 ? $"متبقي {DaysRemaining} يوم" : "تنتهي اليوم";
}

internal static class DemoLicenseService
{
    private const string LicenseFileName = "demo.lic";
    /// <summary>
    /// Entropy must stay byte-for-byte identical. If it changes, every stored record fails to
    /// decrypt and LoadRecord returns null, which starts a fresh trial.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("MelrinixV1.1|DemoLicense|DPAPI-LocalMachine|v1");

    public static DemoLicenseResult? Current { get; private set; }

    public static string GetDisplayText()
    {
        if (!AppRuntimeOptions.IsDemoEdition)
            return string.Empty;

        try
        {
            // Reuses the cached result when ValidateOrInitialize has already run, so showing the
            // text does not resave the record.
            var result = Current ?? ValidateOrInitialize();
            if (result == null || !result.IsDemo)
                return string.Empty;
            if (!result.IsValid)
                return result.Message;

            return $"نسخة تجريبية لمدة {AppRuntimeOptions.DemoTrialDays} يوم - {result.RemainingText}";
        }
        catch
        {
            return "نسخة تجريبية";
        }
    }

    public static DemoLicenseResult ValidateOrInitialize()
    {
        if (!AppRuntimeOptions.IsDemoEdition)
        {
            Current = new DemoLicenseResult { IsValid = true, IsDemo = false };
            return Current;
        }

        var now = DateTime.UtcNow;
        var machineHash = GetMachineHash();

        var record = LoadRecord();

        // When no path yields a readable record, a new trial starts now and ends DemoTrialDays
        // days later.
        if (record == null)
        {
            record = new DemoLicenseRecord
            {
                Version = 1,
                MachineHash = machineHash,
                StartedAtUtc = now,
                LastSeenAtUtc = now,
                ExpiresAtUtc = now.AddDays(AppRuntimeOptions.DemoTrialDays),
                IsExpired = false
            };
            SaveRecord(record);
            Current = BuildValid(record, now);
            return Current;
        }

        if (!string.Equals(record.MachineHash, machineHash, StringComparison.Ordinal))
        {
            Current = Invalid("هذه النسخة التجريبية غير صالحة لهذا الجهاز.");
            return Current;
        }

        // The saved IsExpired flag keeps an expired trial expired even if the clock is later moved
        // back before ExpiresAtUtc.
        if (record.IsExpired || now >= record.ExpiresAtUtc)
        {
            record.IsExpired = true;
            record.LastSeenAtUtc = Max(record.LastSeenAtUtc, now);
            SaveRecord(record);
            Current = Invalid("انتهت الفترة التجريبية لبرنامج وثيق على هذا الجهاز.");
            return Current;
        }

        // Simple anti-rollback: if user moves date backward far, consider tampering.
        if (record.LastSeenAtUtc > now.AddHours(12))
        {
            record.IsExpired = true;
            SaveRecord(record);
            Current = Invalid("تم رصد تغيير غير صحيح في تاريخ الجهاز. تم إيقاف النسخة التجريبية.");
            return Current;
        }

        // Max keeps LastSeenAtUtc from moving backward within the 12-hour slack, so repeated small
        // rollbacks are all measured from the latest time seen.
        record.LastSeenAtUtc = Max(record.LastSeenAtUtc, now);
        SaveRecord(record);
        Current = BuildValid(record, now);
        return Current;
    }

    private static DemoLicenseResult BuildValid(DemoLicenseRecord record, DateTime nowUtc)
    {
        // Ceiling counts a partial day as a full one, so 2.3 days left shows as 3.
        var days = Math.Max(0, (int)Math.Ceiling((record.ExpiresAtUtc - nowUtc).TotalDays));
        return new DemoLicenseResult
        {
            IsValid = true,
            IsDemo = true,
            DaysRemaining = days,
            ExpiresAtLocal = record.ExpiresAtUtc.ToLocalTime(),
            Message = $"النسخة التجريبية فعالة. متبقي {days} يوم."
        };
    }

    private static DemoLicenseResult Invalid(string message)
    {
        return new DemoLicenseResult
        {
            IsValid = false,
            IsDemo = true,
            DaysRemaining = 0,
            ExpiresAtLocal = DateTime.Now,
            Message = message
        };
    }

    private static DemoLicenseRecord? LoadRecord()
    {
        // Paths are tried in order and the first copy that decrypts and parses wins. A missing,
        // corrupt or undecryptable copy is skipped.
        foreach (var path in GetLicensePaths())
        {
            try
            {
                if (!File.Exists(path))
                    continue;

                var protectedBytes = Convert.FromBase64String(File.ReadAllText(path).Trim());
                var bytes = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.LocalMachine);
                var json = Encoding.UTF8.GetString(bytes);
                var payload = JsonSerializer.Deserialize<DemoLicenseRecord>(json);
                if (payload != null)
                    return payload;
            }
            catch
            {
                // continue to next path or create new record
            }
        }

        return null;
    }

    private static void SaveRecord(DemoLicenseRecord record)
    {
        var json = JsonSerializer.Serialize(record, new JsonSerializerOptions { WriteIndented = true });
        var bytes = Encoding.UTF8.GetBytes(json);
        // LocalMachine scope lets any account on this machine decrypt the record, so all users
        // share one trial.
        var protectedBytes = ProtectedData.Protect(bytes, Entropy, DataProtectionScope.LocalMachine);
        var base64 = Convert.ToBase64String(protectedBytes);

        // The same record is written to every path. A path that fails is skipped, and the
        // remaining paths are still written.
        foreach (var path in GetLicensePaths())
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(path, base64, Encoding.UTF8);
            }
            catch
            {
                // best effort only; trial can still run using a writable sibling path
            }
        }
    }

    private static string[] GetLicensePaths()
    {
        var paths = new List<string>();

        var demoRoot = Environment.GetEnvironmentVariable("MELRINIX_DEMO_ROOT");
        if (!string.IsNullOrWhiteSpace(demoRoot))
            paths.Add(Path.Combine(demoRoot, LicenseFileName));

        var commonPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "IxreNor_Demo",
            LicenseFileName);

        var localPath = Path.Combine(AppRuntimeOptions.SqliteRootDirectory, LicenseFileName);

        paths.Add(commonPath);
        paths.Add(localPath);

        // Blank entries are dropped and duplicates removed ignoring case, for example when
        // MELRINIX_DEMO_ROOT points at the same folder as another location.
        return paths.Where(p => !string.IsNullOrWhiteSpace(p)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    private static string GetMachineHash()
    {
        var machineGuid = TryReadMachineGuid();
        // An empty MachineGuid still yields a hash, built from the machine name and user domain
        // alone. Changing any of the three parts makes the stored record fail the machine check.
        var raw = string.Join("|", machineGuid, Environment.MachineName, Environment.UserDomainName);
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(raw));
        return Convert.ToHexString(hash);
    }

    private static string TryReadMachineGuid()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid")?.ToString() ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    private static DateTime Max(DateTime a, DateTime b) => a >= b ? a : b;

    private sealed class DemoLicenseRecord
    {
        public int Version { get; set; }
        public string MachineHash { get; set; } = string.Empty;
        public DateTime StartedAtUtc { get; set; }
        public DateTime LastSeenAtUtc { get; set; }
        public DateTime ExpiresAtUtc { get; set; }
        public bool IsExpired { get; set; }
    }
}
