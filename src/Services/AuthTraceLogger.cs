/*
 * Appends one timestamped entry per call to a fixed log file, creating its folder when needed.
 * Writes are serialized with a shared lock, and any failure is swallowed so callers never see an
 * exception.
 */
using System;
using System.IO;

namespace IxreNor.Services
{
    internal static class AuthTraceLogger
    {
        private static readonly string LogDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "MelrinixV1.1",
            "logs");

        private static readonly string LogFile = Path.Combine(LogDir, "auth-debug.log");
        private static readonly object _lock = new();

        public static void Log(string action, int userId, string username, string ip, string message)
        {
            try
            {
                // Runs on every call. It does nothing if the folder exists and recreates it if it
                // was removed.
                Directory.CreateDirectory(LogDir);

                var ts = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                // Values are inserted as given, so a message containing newlines spans several
                // lines before the 60-dash separator.
                var line = $"[{ts}] [{action}] UserId={userId} | Username={username} | IP={ip} | Message={message}" + Environment.NewLine
                         + new string('-', 60) + Environment.NewLine;

                // The lock only serializes threads within this process.
                lock (_lock)
                {
                    File.AppendAllText(LogFile, line);
                }
            }
            catch
            {
                // لا تعطّل التطبيق إذا فشل الـlog
            }
        }
    }
}
