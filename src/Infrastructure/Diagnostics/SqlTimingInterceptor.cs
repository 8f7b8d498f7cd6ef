/*
 * Times every EF Core command by starting a stopwatch when a non-query, reader or scalar command
 * begins and stopping it when that same command finishes, then logs the elapsed milliseconds with
 * the SQL text. Stopwatches live in a static dictionary keyed by the command object, so a start
 * and its finish pair up across async continuations and across interceptor instances. Each entry
 * is tagged with the ambient ScopeTag set by SqlTimingScope, or else the instance's default tag.
 * Entries go to debug output, the console and, optionally, a daily per-process file.
 */
using System;
using System.Collections.Concurrent;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace IxreNor.Infrastructure.Diagnostics
{
    public sealed class SqlTimingInterceptor : DbCommandInterceptor
    {
        /// <summary>
        /// These public static switches are read on every log call, so changing them affects all
        /// instances at once. Enabled only suppresses output; timing still runs.
        /// </summary>
        public static bool Enabled = true;

        // IMPORTANT: diagnostics should never break the app
        public static bool WriteFileLog = true;
        public static string LogsFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");
        public static string LogFileNamePrefix = "sql-timing";

        /// <summary>
        /// Keyed by reference to the DbCommand, so starting the same command object again replaces
        /// its earlier stopwatch.
        /// </summary>
        private static readonly ConcurrentDictionary<DbCommand, Stopwatch> _watches = new();
        private static readonly object _fileLogSync = new();
        private static readonly int _processId = Environment.ProcessId;
        /// <summary>
        /// AsyncLocal gives each async flow its own tag, which follows awaits and is not shared
        /// between concurrent operations.
        /// </summary>
        internal static readonly AsyncLocal<string?> ScopeTag = new();

        private readonly string _defaultTag;

        /// <summary>
        /// The default tag is used only when no SqlTimingScope is active.
        /// </summary>
        public SqlTimingInterceptor(string defaultTag = "AppDbContext")
        {
            _defaultTag = defaultTag;
        }

        private static void StartWatch(DbCommand command)
        {
            _watches[command] = Stopwatch.StartNew();
        }

        /// <summary>
        /// Returns -1 when no stopwatch exists for the command, and Log treats that value as a
        /// signal to write nothing.
        /// </summary>
        private static long StopWatch(DbCommand command)
        {
            if (_watches.TryRemove(command, out var sw))
            {
                sw.Stop();
                return sw.ElapsedMilliseconds;
            }
            return -1;
        }

        /// <summary>
        /// CallerMemberName fills phase with the name of the calling override, such as
        /// ReaderExecutedAsync, so every entry names the kind of execution.
        /// </summary>
        private void Log(DbCommand command, long elapsedMs, [CallerMemberName] string phase = "")
        {
            if (!Enabled) return;
            if (elapsedMs < 0) return;

            var tag = ScopeTag.Value ?? _defaultTag;
            var sql = command.CommandText?.Trim() ?? string.Empty;
            // Debug and console output keep the first 600 characters plus " ..."; for example,
            // 1,000 characters of SQL print 600 and then the marker. The file entry below keeps
            // the full text.
            var sqlShort = sql.Length > 600 ? sql[..600] + " ..." : sql;

            var line = $"[SQL {tag}] {phase} took {elapsedMs} ms\n{sqlShort}\n";

            // Debug output (always safe)
            try { System.Diagnostics.Debug.WriteLine(line); } catch { }
            try { Console.WriteLine(line); } catch { }

            // Optional file logging (robust folder create)
            if (!WriteFileLog) return;

            try
            {
                Directory.CreateDirectory(LogsFolder);

                // One file per UTC day and process id, named like
                // sql-timing_<yyyyMMdd>_p<pid>.log, so separate processes never append to the same
                // file.
                var file = Path.Combine(LogsFolder, $"{LogFileNamePrefix}_{DateTime.UtcNow:yyyyMMdd}_p{_processId}.log");
                var msg = $"[{DateTime.UtcNow:O}] [{tag}] {phase} {elapsedMs} ms{Environment.NewLine}{sql}{Environment.NewLine}{Environment.NewLine}";

                // The lock serialises writers within this process, and FileShare.ReadWrite lets
                // other readers or writers open the file while it is being appended to.
                lock (_fileLogSync)
                {
                    using var stream = new FileStream(file, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                    using var writer = new StreamWriter(stream, new UTF8Encoding(false));
                    writer.Write(msg);
                    writer.Flush();
                    // Flush(true) forces each entry through to disk before the lock is released,
                    // trading speed for durability.
                    stream.Flush(true);
                }
            }
            catch
            {
                // Ignore logging failures silently (do not break app)
            }
        }

        /// <summary>
        /// Each Executing override starts timing and the matching Executed override stops and logs
        /// it. The base calls receive the original arguments, so the interceptor never changes a
        /// command's result.
        /// </summary>
        public override InterceptionResult<int> NonQueryExecuting(
            DbCommand command,
            CommandEventData eventData,
            InterceptionResult<int> result)
        {
            StartWatch(command);
            return base.NonQueryExecuting(command, eventData, result);
        }

        public override ValueTask<InterceptionResult<int>> NonQueryExecutingAsync(
            DbCommand command,
            CommandEventData eventData,
            InterceptionResult<int> result,
            CancellationToken cancellationToken = default)
        {
            StartWatch(command);
            return base.NonQueryExecutingAsync(command, eventData, result, cancellationToken);
        }

        public override int NonQueryExecuted(
            DbCommand command,
            CommandExecutedEventData eventData,
            int result)
        {
            var ms = StopWatch(command);
            Log(command, ms);
            return base.NonQueryExecuted(command, eventData, result);
        }

        public override ValueTask<int> NonQueryExecutedAsync(
            DbCommand command,
            CommandExecutedEventData eventData,
            int result,
            CancellationToken cancellationToken = default)
        {
            var ms = StopWatch(command);
            Log(command, ms);
            return base.NonQueryExecutedAsync(command, eventData, result, cancellationToken);
        }

        public override InterceptionResult<DbDataReader> ReaderExecuting(
            DbCommand command,
            CommandEventData eventData,
            InterceptionResult<DbDataReader> result)
        {
            StartWatch(command);
            return base.ReaderExecuting(command, eventData, result);
        }

        public override ValueTask<InterceptionResult<DbDataReader>> ReaderExecutingAsync(
            DbCommand command,
            CommandEventData eventData,
            InterceptionResult<DbDataReader> result,
            CancellationToken cancellationToken = default)
        {
            StartWatch(command);
            return base.ReaderExecutingAsync(command, eventData, result, cancellationToken);
        }

        public override DbDataReader ReaderExecuted(
            DbCommand command,
            CommandExecutedEventData eventData,
            DbDataReader result)
        {
            var ms = StopWatch(command);
            Log(command, ms);
            return base.ReaderExecuted(command, eventData, result);
        }

        public override ValueTask<DbDataReader> ReaderExecutedAsync(
            DbCommand command,
            CommandExecutedEventData eventData,
            DbDataReader result,
            CancellationToken cancellationToken = default)
        {
            var ms = StopWatch(command);
            Log(command, ms);
            return base.ReaderExecutedAsync(command, eventData, result, cancellationToken);
        }

        public override InterceptionResult<object> ScalarExecuting(
            DbCommand command,
            CommandEventData eventData,
            InterceptionResult<object> result)
        {
            StartWatch(command);
            return base.ScalarExecuting(command, eventData, result);
        }

        public override ValueTask<InterceptionResult<object>> ScalarExecutingAsync(
            DbCommand command,
            CommandEventData eventData,
            InterceptionResult<object> result,
            CancellationToken cancellationToken = default)
        {
            StartWatch(command);
            return base.ScalarExecutingAsync(command, eventData, result, cancellationToken);
        }

        public override object ScalarExecuted(
            DbCommand command,
            CommandExecutedEventData eventData,
            object result)
        {
            var ms = StopWatch(command);
            Log(command, ms);
            return base.ScalarExecuted(command, eventData, result);
        }

        public override ValueTask<object> ScalarExecutedAsync(
            DbCommand command,
            CommandExecutedEventData eventData,
            object result,
            CancellationToken cancellationToken = default)
        {
            var ms = StopWatch(command);
            Log(command, ms);
            return base.ScalarExecutedAsync(command, eventData, result, cancellationToken);
        }

        public override void CommandFailed(
            DbCommand command,
            CommandErrorEventData eventData)
        {
            StopWatch(command);
            base.CommandFailed(command, eventData);
        }

        public override Task CommandFailedAsync(
            DbCommand command,
            CommandErrorEventData eventData,
            CancellationToken cancellationToken = default)
        {
            StopWatch(command);
            return base.CommandFailedAsync(command, eventData, cancellationToken);
        }

        public override void CommandCanceled(
            DbCommand command,
            CommandEndEventData eventData)
        {
            StopWatch(command);
            base.CommandCanceled(command, eventData);
        }

        public override Task CommandCanceledAsync(
            DbCommand command,
            CommandEndEventData eventData,
            CancellationToken cancellationToken = default)
        {
            StopWatch(command);
            return base.CommandCanceledAsync(command, eventData, cancellationToken);
        }
    }
}
