/*
 * Decides whether an exception means the database link was lost, and picks the message to show the
 * user. IsConnectionFailure walks the exception and its inner exceptions, testing SQL error
 * numbers, timeouts and known message phrases. GetUserMessage then returns either a specific
 * base-exception message or the fixed server-unavailable text.
 */
using System;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;

namespace IxreNor.Infrastructure.Diagnostics
{
    public static class DatabaseConnectionGuard
    {
        public const string ServerUnavailableMessage =
            "انقطع الاتصال بقاعدة بيانات الخادم. لم يتم حفظ العملية الحالية، ولن ينتقل البرنامج إلى قاعدة بيانات محلية. تحقق من اتصال الإنترنت أو الشبكة ثم أعد المحاولة.";

        public static bool IsConnectionFailure(Exception exception)
        {
            // Checks every level of the InnerException chain, so a connection error wrapped by EF
            // Core or by application exceptions is still found.
            for (var ex = exception; ex != null; ex = ex.InnerException)
            {
                if (ex is SqlException sqlEx)
                {
                    foreach (SqlError error in sqlEx.Errors)
                    {
                        if (error.Number is -2 or 2 or 20 or 53 or 64 or 121 or 233 or 258 or 10053 or 10054 or 10060 or 11001 or 40)
                            return true;
                    }
                }

                if (ex is TimeoutException)
                    return true;

                if (ex is DbUpdateException dbUpdateEx && dbUpdateEx.InnerException != null && IsConnectionFailure(dbUpdateEx.InnerException))
                    return true;

                var message = ex.Message ?? string.Empty;
                // Phrase matching also catches messages raised by the application itself,
                // including the phrase GetUserMessage looks for. Any exception that GetUserMessage
                // passes through verbatim is therefore also classed as a connection failure.
                if (message.Contains("قاعدة بيانات الخادم", StringComparison.OrdinalIgnoreCase) ||
                    message.Contains("لن يتم فتح قاعدة محلية", StringComparison.OrdinalIgnoreCase) ||
                    message.Contains("network-related", StringComparison.OrdinalIgnoreCase) ||
                    message.Contains("server was not found", StringComparison.OrdinalIgnoreCase) ||
                    message.Contains("transport-level error", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        public static string GetUserMessage(Exception? exception = null)
        {
            if (exception != null)
            {
                var baseMessage = exception.GetBaseException().Message;
                // Only the innermost exception's message is tested; a message carrying this phrase
                // is shown as-is instead of the generic text.
                if (!string.IsNullOrWhiteSpace(baseMessage) && baseMessage.Contains("لن يتم فتح قاعدة محلية", StringComparison.OrdinalIgnoreCase))
                    return baseMessage;
            }

            return ServerUnavailableMessage;
        }
    }
}
