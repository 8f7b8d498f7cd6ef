/*
 * The dashboard view model's refresh entry point and the helpers of the card-building session
 * loader in DashboardViewModel.Panels.cs: the window and paging constants, the session access query,
 * date, countdown and text builders for a session card, the card classification and the bucket a
 * card goes to, and the one-session calendar (.ics) export behind SendToCalendarCommand.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using IxreNor.Common;
using IxreNor.Entities;
using IxreNor.Infrastructure;
using IxreNor.Infrastructure.Auth;

namespace IxreNor.ViewModels
{
    public partial class DashboardViewModel : BaseViewModel
    {
        /// <summary>
        /// Government transactions whose follow-up date falls within this many days (today
        /// included) are listed by LoadGovernmentTransactionFollowUpsInternal.
        /// </summary>
        private const int GovernmentFollowUpOverdueDaysWindow = 7;

        /// <summary>
        /// Upper bound on the rows one dashboard follow-up query brings back.
        /// </summary>
        private const int HomePendingItemsTakeCount = 100;

        /// <summary>
        /// Days ahead of today covered by the session loader, taken from the period filter:
        /// 0 for today, 7 for this week and 30 for this month (the same spans the period filter
        /// gives LoadPendingDashboardItemsAsync).
        /// </summary>
        private int UpcomingSessionsWindowDays => SessionPeriodFilter switch
        {
            SessionFilterPeriod.Today => 0,
            SessionFilterPeriod.ThisMonth => 30,
            _ => 7
        };

        /// <summary>
        /// Reloads every dashboard list for the signed-in user (the work is done by LoadAsync).
        /// </summary>
        public Task RefreshAsync(CancellationToken cancellationToken = default) => LoadAsync(cancellationToken);

        /// <summary>
        /// Sessions the user may see: those of cases whose customer is visible under the same rules
        /// as the government follow-ups (all for admin-like users, none without a user).
        /// </summary>
        private static IQueryable<LegalCaseSession> BuildAccessibleSessionsQuery(AppDbContext db, AuthContext? auth)
        {
            var accessibleCustomerIds = BuildAccessibleGovernmentCustomersQuery(db, auth).Select(c => c.Id);

            return db.LegalCaseSessions
                .Where(s => s.LegalCase != null && s.LegalCase.IsActive && accessibleCustomerIds.Contains(s.LegalCase.CustomerId));
        }

        /// <summary>
        /// Joins a session date with its time text (e.g. "10:30" or "10:30 ص"); null when there is
        /// no date, and the bare date when the text is missing or cannot be read as a time.
        /// </summary>
        private static DateTime? BuildSessionDateTime(DateTime? date, string? timeText = null)
        {
            if (!date.HasValue)
                return null;

            if (string.IsNullOrWhiteSpace(timeText))
                return date.Value.Date;

            var text = timeText.Trim().Replace("ص", "AM").Replace("م", "PM");
            var formats = new[] { "H:mm", "HH:mm", "h:mm tt", "hh:mm tt", "h:mmtt", "hh:mmtt" };
            if (DateTime.TryParseExact(text, formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
                return date.Value.Date.Add(parsed.TimeOfDay);

            return TimeSpan.TryParse(text, CultureInfo.InvariantCulture, out var time) && time >= TimeSpan.Zero && time < TimeSpan.FromDays(1)
                ? date.Value.Date.Add(time)
                : date.Value.Date;
        }

        /// <summary>
        /// Arabic countdown to a scheduled time: days and hours ahead, hours and minutes on the
        /// day, or how long ago it passed.
        /// </summary>
        private static string BuildCountdownText(DateTime scheduledAt)
        {
            var left = scheduledAt - DateTime.Now;

            if (left < TimeSpan.Zero)
            {
                var ago = left.Negate();
                return ago.TotalDays >= 1
                    ? $"مضى {(int)ago.TotalDays} يوم على الموعد"
                    : $"مضى {(int)ago.TotalHours} ساعة و{ago.Minutes} دقيقة على الموعد";
            }

            return left.TotalDays >= 1
                ? $"بعد {(int)left.TotalDays} يوم و{left.Hours} ساعة"
                : $"بعد {(int)left.TotalHours} ساعة و{left.Minutes} دقيقة";
        }

        /// <summary>
        /// Puts a session card in its radar section: action required when the next date is still
        /// awaited, a next step is due, or the session day has passed without a summary; today for
        /// a session dated today; upcoming otherwise.
        /// </summary>
        private static (UpcomingSessionItemKind ItemKind, string SectionTitle, string SectionBadgeText) ClassifySessionCard(
            DateTime? sessionDate,
            DateTime? nextSessionDate,
            string? nextAction,
            bool isNextSessionDatePending,
            bool requiresNextStep,
            string? summary)
        {
            var today = DateTime.Today;

            if (isNextSessionDatePending)
                return (UpcomingSessionItemKind.ActionRequired, "متابعات عاجلة", "بانتظار موعد");

            if (requiresNextStep)
                return (UpcomingSessionItemKind.ActionRequired, "متابعات عاجلة", "إجراء مطلوب");

            if (sessionDate.HasValue && sessionDate.Value.Date < today && string.IsNullOrWhiteSpace(summary))
                return (UpcomingSessionItemKind.ActionRequired, "متابعات عاجلة", "بانتظار الموجز");

            if (sessionDate.HasValue && sessionDate.Value.Date == today)
                return (UpcomingSessionItemKind.Today, "جلسات اليوم", "اليوم");

            return (UpcomingSessionItemKind.Upcoming, "الجلسات القادمة", "قادمة");
        }

        /// <summary>
        /// The follow-up line of a session card; empty when nothing is awaited.
        /// </summary>
        private static string BuildRequiresNextStepText(bool requiresNextStep, bool isNextSessionDatePending)
        {
            if (isNextSessionDatePending)
                return "بانتظار صدور موعد الجلسة القادمة.";

            return requiresNextStep
                ? "مطلوب تحديد الإجراء التالي أو الموعد القادم."
                : string.Empty;
        }

        /// <summary>
        /// "Session: date time" and, when set, "next: date time"; a missing next step is noted.
        /// </summary>
        private static string BuildSessionSecondaryLine(
            DateTime? sessionDate,
            DateTime? nextSessionDate,
            string? sessionTimeText,
            string? nextSessionTimeText,
            bool requiresNextStep)
        {
            var parts = new System.Collections.Generic.List<string>();

            if (sessionDate.HasValue)
                parts.Add($"الجلسة: {sessionDate.Value:yyyy/MM/dd} {sessionTimeText}".Trim());

            if (nextSessionDate.HasValue)
                parts.Add($"القادمة: {nextSessionDate.Value:yyyy/MM/dd} {nextSessionTimeText}".Trim());
            else if (requiresNextStep)
                parts.Add("لم يُحدد الموعد القادم");

            return string.Join(" | ", parts);
        }

        /// <summary>
        /// The next session's date and the requests recorded for it, when present.
        /// </summary>
        private static string BuildSessionDetailLine(DateTime? nextSessionDate, string? nextAction)
        {
            var parts = new System.Collections.Generic.List<string>();

            if (nextSessionDate.HasValue)
                parts.Add($"الموعد القادم: {nextSessionDate.Value:yyyy/MM/dd}");

            if (!string.IsNullOrWhiteSpace(nextAction))
                parts.Add($"المطلوب: {nextAction.Trim()}");

            return string.Join(" - ", parts);
        }

        /// <summary>
        /// The attending lawyer and the next date (or a waiting note when it is still pending).
        /// </summary>
        private static string BuildSessionMetaLine(string? lawyerName, string nextSessionDateText, bool isNextSessionDatePending)
        {
            var lawyer = string.IsNullOrWhiteSpace(lawyerName) ? "غير محدد" : lawyerName.Trim();
            var next = isNextSessionDatePending
                ? "بانتظار الموعد القادم"
                : (string.IsNullOrWhiteSpace(nextSessionDateText) ? "—" : nextSessionDateText);

            return $"المحامي: {lawyer} | الموعد القادم: {next}";
        }

        /// <summary>
        /// Red when the time has passed or is under a day away, amber within three days, and the
        /// normal navy otherwise; without a scheduled time the day count decides.
        /// </summary>
        private static Brush BuildUrgencyBrush(DateTime? scheduledAt, int daysLeft)
        {
            var days = scheduledAt.HasValue ? (scheduledAt.Value - DateTime.Now).TotalDays : daysLeft;

            if (days < 1)
                return new SolidColorBrush(Color.FromRgb(211, 47, 47));

            if (days <= 3)
                return new SolidColorBrush(Color.FromRgb(178, 106, 0));

            return new SolidColorBrush(Color.FromRgb(24, 49, 83));
        }

        /// <summary>
        /// The model keeps no per-session reminder, so the reminder values the loader set stay as
        /// they are.
        /// </summary>
        private static Task SetReminderFlagForItemAsync(AppDbContext db, UpcomingSessionItem item, CancellationToken ct)
            => Task.CompletedTask;

        /// <summary>
        /// Adds a card to the full session list and to the radar bucket its ItemKind names.
        /// </summary>
        private void AddUpcomingSessionCard(UpcomingSessionItem item)
        {
            UpcomingSessions.Add(item);

            switch (item.ItemKind)
            {
                case UpcomingSessionItemKind.ActionRequired:
                    SessionsActionRequired.Add(item);
                    break;
                case UpcomingSessionItemKind.Today:
                    SessionsToday.Add(item);
                    break;
                default:
                    SessionsUpcoming.Add(item);
                    break;
            }
        }

        /// <summary>
        /// Writes one session as a one-hour calendar event (.ics) into the Exports folder beside the
        /// program and opens it, so the system calendar can add it. The time is read as Saudi time.
        /// </summary>
        private async Task SendSessionToCalendarAsync(UpcomingSessionItem? item)
        {
            if (item == null)
                return;

            try
            {
                var start = item.ScheduledAtLocal
                    ?? BuildSessionDateTime(item.SessionDate, item.TimeText)
                    ?? item.SessionDate;
                if (start.TimeOfDay == TimeSpan.Zero)
                    start = start.Date.AddHours(9);

                DateTime startUtc;
                try
                {
                    startUtc = TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(start, DateTimeKind.Unspecified), TimeZoneInfo.FindSystemTimeZoneById("Arab Standard Time"));
                }
                catch
                {
                    startUtc = DateTime.SpecifyKind(start.AddHours(-3), DateTimeKind.Utc);
                }

                static string Esc(string? v) => (v ?? string.Empty)
                    .Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,").Replace("\r", string.Empty).Replace("\n", "\\n");

                var summary = $"{item.SessionHeaderBadgeText} - قضية {item.CaseNumber}";
                var description = $"العميل: {item.CustomerName}\nالمحامي: {item.LawyerName}\n{item.ActionDescription}";

                var sb = new StringBuilder();
                sb.Append("BEGIN:VCALENDAR\r\nVERSION:2.0\r\nPRODID:-//IxreNor//Dashboard Session//AR\r\nBEGIN:VEVENT\r\n");
                sb.Append($"UID:session-{item.SessionId}-{item.LegalCaseId}@ixrenor.local\r\n");
                sb.Append($"DTSTAMP:{DateTime.UtcNow:yyyyMMdd'T'HHmmss'Z'}\r\n");
                sb.Append($"DTSTART:{startUtc:yyyyMMdd'T'HHmmss'Z'}\r\n");
                sb.Append($"DTEND:{startUtc.AddHours(1):yyyyMMdd'T'HHmmss'Z'}\r\n");
                sb.Append($"SUMMARY:{Esc(summary)}\r\nDESCRIPTION:{Esc(description)}\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n");

                var folder = Path.Combine(AppContext.BaseDirectory, "Exports");
                Directory.CreateDirectory(folder);
                var path = Path.Combine(folder, $"Session_{item.SessionId}_{DateTime.Now:yyyyMMdd_HHmmss}.ics");
                await File.WriteAllTextAsync(path, sb.ToString(), new UTF8Encoding(false));

                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "تعذّر تجهيز ملف التقويم للجلسة.\n" + ex.Message,
                    "إرسال إلى التقويم",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
    }
}
