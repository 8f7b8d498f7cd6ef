/*
 * Builds the display state of one dashboard item for a court session or case follow-up: Hijri and
 * Gregorian date labels, type and stage badges, an action hint, a progress value and a countdown
 * in Saudi time. DashboardHijriDateFormatter supplies the date strings and is shared with the
 * pending-session view items. Most labels are computed on each read from plain properties that
 * raise no notifications, so those properties must be set before binding. The countdown properties
 * change only when RefreshCountdownState runs. That method parses the session time text, compares
 * it with the current Saudi clock, and picks a title, a text and a three-brush palette. Callers
 * must call it again to keep the countdown moving.
 */
using System;
using System.Globalization;
using System.Windows.Media;
using IxreNor.Entities;

namespace IxreNor.ViewModels
{
    internal static class DashboardHijriDateFormatter
    {
        public static string FormatHijri(DateTime date)
        {
            try
            {
                // Converts the date to the Um Al-Qura calendar and prints the day, the Arabic
                // month name, the four-digit year and the Hijri suffix. Dates outside that
                // calendar's supported range, such as an unset DateTime in year 1, make the
                // calendar throw; the catch then shows the Gregorian yyyy/MM/dd form instead.
                var hijri = new UmAlQuraCalendar();
                int year = hijri.GetYear(date);
                int month = hijri.GetMonth(date);
                int day = hijri.GetDayOfMonth(date);
                return $"{day:00} {GetHijriMonthName(month)} {year:0000} هـ";
            }
            catch
            {
                return date.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Uses the invariant culture, so the separator is always a slash and the digits are
        /// Western whatever the machine culture is.
        /// </summary>
        public static string FormatGregorian(DateTime date)
            => date.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);

        private static string GetHijriMonthName(int month)
        {
            // Any value outside 1 to 12 is shown as the bare number.
            return month switch
            {
                1 => "محرم",
                2 => "صفر",
                3 => "ربيع الأول",
                4 => "ربيع الآخر",
                5 => "جمادى الأولى",
                6 => "جمادى الآخرة",
                7 => "رجب",
                8 => "شعبان",
                9 => "رمضان",
                10 => "شوال",
                11 => "ذو القعدة",
                12 => "ذو الحجة",
                _ => month.ToString(CultureInfo.InvariantCulture)
            };
        }
    }

    public class UpcomingSessionItem : BaseViewModel
    {
        private bool _isRemainingTimeVisible;
        private string _remainingTimeTitle = string.Empty;
        private string _remainingTimeText = string.Empty;
        /// <summary>
        /// The countdown brushes start in the normal palette, so the item has colors before the
        /// first refresh.
        /// </summary>
        private Brush _remainingTimeBrush = CountdownNormalBrush;
        private Brush _remainingTimeBorderBrush = CountdownNormalBorderBrush;
        private Brush _remainingTimeBackgroundBrush = CountdownNormalBackgroundBrush;

        public bool IsRemainingTimeVisible
        {
            get => _isRemainingTimeVisible;
            // The six countdown setters are private; only RefreshCountdownState and
            // ApplyCountdownPalette write them.
            private set => SetProperty(ref _isRemainingTimeVisible, value);
        }

        public string RemainingTimeTitle
        {
            get => _remainingTimeTitle;
            private set => SetProperty(ref _remainingTimeTitle, value);
        }

        public string RemainingTimeText
        {
            get => _remainingTimeText;
            private set => SetProperty(ref _remainingTimeText, value);
        }

        public Brush RemainingTimeBrush
        {
            get => _remainingTimeBrush;
            private set => SetProperty(ref _remainingTimeBrush, value);
        }

        public Brush RemainingTimeBorderBrush
        {
            get => _remainingTimeBorderBrush;
            private set => SetProperty(ref _remainingTimeBorderBrush, value);
        }

        public Brush RemainingTimeBackgroundBrush
        {
            get => _remainingTimeBackgroundBrush;
            private set => SetProperty(ref _remainingTimeBackgroundBrush, value);
        }

        public int SessionId { get; set; }
        public int LegalCaseId { get; set; }

        public string SessionNumber { get; set; } = "";
        public string CaseNumber { get; set; } = "";
        public string CustomerName { get; set; } = "";
        public DateTime SessionDate { get; set; }
        public string TimeText { get; set; } = "";
        public LegalCaseSessionType SessionType { get; set; }
        public LitigationLevel SessionLitigationLevel { get; set; } = LitigationLevel.FirstInstance;
        public string LawyerName { get; set; } = "";
        public Brush LawyerColorBrush { get; set; } = DefaultLawyerBrush;
        public LegalCaseStatus CaseStatus { get; set; }
        public LitigationLevel LitigationLevel { get; set; }
        public string PendingRequirementText { get; set; } = "";
        public string DelayText { get; set; } = "";
        public bool IsRegisteredCaseFollowUp { get; set; }
        public bool IsStruckOutCaseFollowUp { get; set; }
        public DateTime? FollowUpSnoozedUntil { get; set; }
        public bool IsFollowUpHidden { get; set; }
        public string? FollowUpHiddenReason { get; set; }
        public bool IsPendingSessionUpdateRequired { get; set; }
        public bool IsNextSessionDatePendingFollowUp { get; set; }

        /// <summary>
        /// These static brushes are shared by every item, so assigning them allocates nothing, and
        /// changing one would show on all items.
        /// </summary>
        private static readonly Brush DefaultLawyerBrush =
            new SolidColorBrush(System.Windows.Media.Color.FromRgb(24, 49, 83));


        private static readonly Brush CountdownNormalBrush =
            new SolidColorBrush(System.Windows.Media.Color.FromRgb(24, 49, 83));

        private static readonly Brush CountdownNormalBorderBrush =
            new SolidColorBrush(System.Windows.Media.Color.FromRgb(144, 202, 249));

        private static readonly Brush CountdownNormalBackgroundBrush =
            new SolidColorBrush(System.Windows.Media.Color.FromRgb(247, 251, 255));

        private static readonly Brush CountdownWarningBrush =
            new SolidColorBrush(System.Windows.Media.Color.FromRgb(178, 106, 0));

        private static readonly Brush CountdownWarningBorderBrush =
            new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 193, 7));

        private static readonly Brush CountdownWarningBackgroundBrush =
            new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 248, 225));

        private static readonly Brush CountdownDangerBrush =
            new SolidColorBrush(System.Windows.Media.Color.FromRgb(211, 47, 47));

        private static readonly Brush CountdownDangerBorderBrush =
            new SolidColorBrush(System.Windows.Media.Color.FromRgb(239, 154, 154));

        private static readonly Brush CountdownDangerBackgroundBrush =
            new SolidColorBrush(System.Windows.Media.Color.FromRgb(253, 242, 242));

        /// <summary>
        /// DateDisplay gives the Hijri text, while HijriDateDisplay gives the Gregorian text with a
        /// label prefix.
        /// </summary>
        public string DateDisplay => DashboardHijriDateFormatter.FormatHijri(SessionDate);
        public string HijriDateDisplay => "ميلادي: " + DashboardHijriDateFormatter.FormatGregorian(SessionDate);

        public string SessionTypeDisplay
        {
            get
            {
                // The follow-up flags override the session type. Struck-out is tested before
                // registered, so an item with both flags shows as struck out here and in the
                // header badge.
                if (IsStruckOutCaseFollowUp)
                    return "قضية مشطوبة";

                if (IsRegisteredCaseFollowUp)
                    return "قضية مسجلة";

                return SessionType switch
                {
                    LegalCaseSessionType.FirstSession => "جلسة أولى",
                    LegalCaseSessionType.Pleading => "مرافعة",
                    LegalCaseSessionType.Judgment => "نطق بالحكم",
                    LegalCaseSessionType.Expert => "خبراء",
                    LegalCaseSessionType.Other => "أخرى",
                    _ => "غير محدد"
                };
            }
        }

        public string SessionHeaderBadgeText
        {
            get
            {
                return IsStruckOutCaseFollowUp
                    ? "قضية مشطوبة"
                    : IsRegisteredCaseFollowUp
                        ? "قضية مسجلة"
                        : LegalCaseSession.BuildSessionStageTitleDisplay(
                            SessionLitigationLevel,
                            SessionNumber);
            }
        }

        public string SessionSecondaryBadgeText
        {
            get
            {
                if (IsRegisteredCaseFollowUp || IsStruckOutCaseFollowUp)
                    return string.Empty;

                // A session still waiting for its next date shows the waiting text in place of the
                // type name.
                return IsNextSessionDatePendingFollowUp
                    ? "بانتظار موعد"
                    : SessionTypeDisplay;
            }
        }

        /// <summary>
        /// Hidden for follow-up items and whenever the secondary text is blank.
        /// </summary>
        public bool ShowSessionSecondaryBadge
            => !IsRegisteredCaseFollowUp
               && !IsStruckOutCaseFollowUp
               && !string.IsNullOrWhiteSpace(SessionSecondaryBadgeText);

        public string ActionDescription
        {
            get
            {
                // The checks run in a fixed order. Registered comes before struck-out here, the
                // reverse of the badges; then the pending-update requirement; then a plain past
                // date.
                if (IsRegisteredCaseFollowUp)
                    return "القضية ما زالت مسجلة. يمكنك استكمالها لإضافة الجلسة الأولى، وسيتم تحويل حالتها تلقائياً إلى مفتوحة بعد حفظ الجلسة الأولى.";

                if (IsStruckOutCaseFollowUp)
                    return "القضية مشطوبة بقرار الدائرة. راجع الإجراء التالي: طلب السير في الدعوى أو إعادة فتحها أو تسجيل الاستئناف عند اللزوم.";

                if (IsPendingSessionUpdateRequired)
                    return string.IsNullOrWhiteSpace(DelayText)
                        ? PendingRequirementText
                        : $"{PendingRequirementText} {DelayText}".Trim();

                // Compares with the machine's local date, not the Saudi clock that the countdown
                // uses.
                if (SessionDate.Date < DateTime.Today)
                    return "هذه الجلسة انتهت وما زالت بانتظار تحديث المحضر.";

                return string.Empty;
            }
        }

        public double ProgressValue
        {
            get
            {
                try
                {
                    // Follow-up states get fixed values of 10, 55 and 85. Otherwise the value is
                    // the CaseStatus enum's underlying number times 3.2, so a status whose value
                    // is 10 gives 32.
                    if (IsRegisteredCaseFollowUp)
                        return 10;

                    if (IsStruckOutCaseFollowUp)
                        return 55;

                    if (IsPendingSessionUpdateRequired)
                        return 85;

                    return ((int)CaseStatus) * 3.2;
                }
                catch
                {
                    return 0;
                }
            }
        }

        public void RefreshCountdownState()
        {
            // Follow-up items show no countdown: it is hidden, its texts are cleared and the
            // palette is reset to normal.
            if (IsRegisteredCaseFollowUp || IsStruckOutCaseFollowUp)
            {
                IsRemainingTimeVisible = false;
                RemainingTimeTitle = string.Empty;
                RemainingTimeText = string.Empty;
                ApplyCountdownPalette(CountdownNormalBrush, CountdownNormalBorderBrush, CountdownNormalBackgroundBrush);
                return;
            }

            // Both sides of every comparison are Saudi wall-clock times: the current instant
            // converted from UTC, and the session date plus its parsed time of day. A null
            // scheduled time means no usable time and sends control to the date-only branch below.
            var nowKsa = GetKsaNowLocal();
            var scheduledAt = TryBuildScheduledDateTimeLocal(SessionDate, TimeText);

            if (scheduledAt.HasValue)
            {
                if (scheduledAt.Value > nowKsa)
                {
                    var remaining = scheduledAt.Value - nowKsa;

                    // A same-day session gets an hh:mm:ss countdown whose palette escalates. At
                    // 09:45 for a 10:30 session, 45 minutes remain, which is within 60 and gives
                    // the danger palette. Two hours remaining gives the warning palette, and more
                    // than three hours stays normal.
                    if (scheduledAt.Value.Date == nowKsa.Date)
                    {
                        RemainingTimeTitle = "الوقت المتبقي";
                        RemainingTimeText = FormatPreciseCountdown(remaining);

                        if (remaining.TotalMinutes <= 60)
                            ApplyCountdownPalette(CountdownDangerBrush, CountdownDangerBorderBrush, CountdownDangerBackgroundBrush);
                        else if (remaining.TotalHours <= 3)
                            ApplyCountdownPalette(CountdownWarningBrush, CountdownWarningBorderBrush, CountdownWarningBackgroundBrush);
                        else
                            ApplyCountdownPalette(CountdownNormalBrush, CountdownNormalBorderBrush, CountdownNormalBackgroundBrush);
                    }
                    else
                    {
                        // A session on a later date gets a days-plus-hh:mm text. At 22:00 with a
                        // session at 09:00 two dates later, 1 day 11 hours remain, shown in the
                        // one-day form with 11:00.
                        RemainingTimeTitle = "متبقي على الجلسة";
                        RemainingTimeText = FormatFutureCountdown(remaining);
                        ApplyCountdownPalette(CountdownNormalBrush, CountdownNormalBorderBrush, CountdownNormalBackgroundBrush);
                    }

                    IsRemainingTimeVisible = true;
                    return;
                }
                else
                {
                    // A time equal to or before now counts as passed and always uses the danger
                    // palette. On the same day the exact elapsed hh:mm:ss is shown; on earlier
                    // days, a day count.
                    var elapsed = nowKsa - scheduledAt.Value;

                    if (scheduledAt.Value.Date == nowKsa.Date)
                    {
                        RemainingTimeTitle = "مرّ على الموعد";
                        RemainingTimeText = FormatPreciseCountdown(elapsed);
                    }
                    else
                    {
                        RemainingTimeTitle = "مرّ على الجلسة";
                        RemainingTimeText = FormatElapsedCountdown(elapsed);
                    }

                    ApplyCountdownPalette(CountdownDangerBrush, CountdownDangerBorderBrush, CountdownDangerBackgroundBrush);
                    IsRemainingTimeVisible = true;
                    return;
                }
            }

            // Without a time, only whole dates are compared, so TotalDays is an integer and
            // Ceiling and Floor just convert it. Tomorrow gives 1. Today gives 0 and the warning
            // palette. Three days ago gives -3, shown as 3 days elapsed.
            var dayDifference = SessionDate.Date - nowKsa.Date;

            if (dayDifference.TotalDays > 0)
            {
                RemainingTimeTitle = "متبقي على الجلسة";
                RemainingTimeText = FormatDayOnlyCountdown((int)Math.Ceiling(dayDifference.TotalDays));
                ApplyCountdownPalette(CountdownNormalBrush, CountdownNormalBorderBrush, CountdownNormalBackgroundBrush);
                IsRemainingTimeVisible = true;
                return;
            }

            if (dayDifference.TotalDays == 0)
            {
                RemainingTimeTitle = "موعد الجلسة";
                RemainingTimeText = "اليوم";
                ApplyCountdownPalette(CountdownWarningBrush, CountdownWarningBorderBrush, CountdownWarningBackgroundBrush);
                IsRemainingTimeVisible = true;
                return;
            }

            RemainingTimeTitle = "مرّ على الجلسة";
            RemainingTimeText = FormatDayOnlyElapsed(Math.Abs((int)Math.Floor(dayDifference.TotalDays)));
            ApplyCountdownPalette(CountdownDangerBrush, CountdownDangerBorderBrush, CountdownDangerBackgroundBrush);
            IsRemainingTimeVisible = true;
        }

        /// <summary>
        /// Sets text, border and background together, so the three brushes always come from one
        /// palette.
        /// </summary>
        private void ApplyCountdownPalette(Brush textBrush, Brush borderBrush, Brush backgroundBrush)
        {
            RemainingTimeBrush = textBrush;
            RemainingTimeBorderBrush = borderBrush;
            RemainingTimeBackgroundBrush = backgroundBrush;
        }

        private static DateTime GetKsaNowLocal()
        {
            try
            {
                // Arab Standard Time is the Windows zone ID that covers Riyadh. If it cannot be
                // found, the fallback adds a fixed three hours to UTC, which matches Saudi time
                // because Saudi Arabia has no daylight saving.
                var ksaTimeZone = TimeZoneInfo.FindSystemTimeZoneById("Arab Standard Time");
                return TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, ksaTimeZone);
            }
            catch
            {
                return DateTime.UtcNow.AddHours(3);
            }
        }

        private static DateTime? TryBuildScheduledDateTimeLocal(DateTime sessionDate, string timeText)
        {
            // An unset date or a blank time yields null, which makes the caller fall back to
            // date-only counting.
            if (sessionDate == default || string.IsNullOrWhiteSpace(timeText))
                return null;

            var normalizedTime = NormalizeTimeText(timeText);

            // Exact formats are tried first, covering 12-hour text with or without a space before
            // AM/PM, and 24-hour text. Then a general parse runs with ar-SA, then one with the
            // invariant culture. Only the parsed time of day is kept and added to the session
            // date, so 2:30 PM gives that date at 14:30.
            var formats = new[]
            {
                "h:mm tt",
                "hh:mm tt",
                "h:mmtt",
                "hh:mmtt",
                "H:mm",
                "HH:mm"
            };

            if (DateTime.TryParseExact(
                    normalizedTime,
                    formats,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AllowWhiteSpaces,
                    out var parsedTime))
            {
                return sessionDate.Date.Add(parsedTime.TimeOfDay);
            }

            if (DateTime.TryParse(
                    normalizedTime,
                    new CultureInfo("ar-SA"),
                    DateTimeStyles.AllowWhiteSpaces,
                    out var parsedArabic))
            {
                return sessionDate.Date.Add(parsedArabic.TimeOfDay);
            }

            if (DateTime.TryParse(
                    normalizedTime,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AllowWhiteSpaces,
                    out var parsedInvariant))
            {
                return sessionDate.Date.Add(parsedInvariant.TimeOfDay);
            }

            return null;
        }

        private static string NormalizeTimeText(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
                return string.Empty;

            var normalized = input.Trim();

            // Eastern Arabic-Indic digits are mapped to ASCII digits so the invariant formats can
            // match.
            normalized = normalized
                .Replace('٠', '0')
                .Replace('١', '1')
                .Replace('٢', '2')
                .Replace('٣', '3')
                .Replace('٤', '4')
                .Replace('٥', '5')
                .Replace('٦', '6')
                .Replace('٧', '7')
                .Replace('٨', '8')
                .Replace('٩', '9');

            // The longer morning and evening words are replaced before the single-letter
            // abbreviations. Doing the single letters first would split the longer words and leave
            // Arabic text around the inserted AM or PM. For example, ٢:٣٠ م becomes 2:30 PM.
            normalized = normalized
                .Replace("صباحًا", "AM")
                .Replace("صباحا", "AM")
                .Replace("مساءً", "PM")
                .Replace("مساءا", "PM")
                .Replace("ص", "AM")
                .Replace("م", "PM");

            // Runs of spaces collapse to one, so formats with a single space still match.
            while (normalized.Contains("  "))
                normalized = normalized.Replace("  ", " ");

            return normalized.Trim();
        }

        private static string FormatPreciseCountdown(TimeSpan value)
        {
            if (value < TimeSpan.Zero)
                value = value.Duration();

            // Hours are not wrapped at 24, so 26 hours 5 minutes prints as 26:05:00. Negative
            // spans are made positive first.
            var totalHours = Math.Max(0, (int)Math.Floor(value.TotalHours));
            return $"{totalHours:00}:{value.Minutes:00}:{value.Seconds:00}";
        }

        private static string FormatFutureCountdown(TimeSpan value)
        {
            if (value < TimeSpan.Zero)
                value = value.Duration();

            // Under one day, the text falls back to hh:mm:ss. Otherwise whole days come with the
            // leftover hours and minutes, with separate wording for one day and two days and a
            // general form from three days up.
            var totalDays = Math.Max(0, (int)Math.Floor(value.TotalDays));
            var hours = value.Hours;
            var minutes = value.Minutes;

            if (totalDays <= 0)
            {
                var totalHours = Math.Max(0, (int)Math.Floor(value.TotalHours));
                return $"{totalHours:00}:{minutes:00}:{value.Seconds:00}";
            }

            if (totalDays == 1)
                return $"يوم و {hours:00}:{minutes:00}";

            if (totalDays == 2)
                return $"يومين و {hours:00}:{minutes:00}";

            return $"{totalDays} أيام و {hours:00}:{minutes:00}";
        }

        private static string FormatElapsedCountdown(TimeSpan value)
        {
            if (value < TimeSpan.Zero)
                value = value.Duration();

            // Under a day, the exact hh:mm:ss is kept. From one day on, only the day count is
            // shown, with separate forms for one and two days.
            var totalDays = Math.Max(0, (int)Math.Floor(value.TotalDays));

            if (totalDays <= 0)
                return FormatPreciseCountdown(value);

            if (totalDays == 1)
                return "منذ يوم";

            if (totalDays == 2)
                return "منذ يومين";

            return $"منذ {totalDays} أيام";
        }

        /// <summary>
        /// Zero or negative counts read as today; 1 and 2 have their own singular and dual wording.
        /// </summary>
        private static string FormatDayOnlyCountdown(int days)
        {
            if (days <= 0)
                return "اليوم";

            if (days == 1)
                return "بعد يوم واحد";

            if (days == 2)
                return "بعد يومين";

            return $"بعد {days} أيام";
        }

        /// <summary>
        /// Mirrors the countdown wording for past days; the caller passes an absolute day count.
        /// </summary>
        private static string FormatDayOnlyElapsed(int days)
        {
            if (days <= 0)
                return "اليوم";

            if (days == 1)
                return "منذ يوم واحد";

            if (days == 2)
                return "منذ يومين";

            return $"منذ {days} أيام";
        }

        // Card values set by DashboardViewModel.LoadUpcomingSessionsInternal (plain values, no
        // change notices; they are set before the card is added to a list).

        /// <summary>Stable key of the card, e.g. "session:42".</summary>
        public string ItemId { get; set; } = "";
        /// <summary>The session's time as entered, e.g. "10:30".</summary>
        public string SessionTimeText { get; set; } = "";
        /// <summary>Session date joined with its time, when known.</summary>
        public DateTime? ScheduledAtLocal { get; set; }
        /// <summary>Subject (description) of the case.</summary>
        public string? CaseSubject { get; set; }
        /// <summary>Court of the case.</summary>
        public LegalCourtType? CaseCourt { get; set; }
        /// <summary>The case's primary lawyer.</summary>
        public string? PrimaryLawyerName { get; set; }
        /// <summary>The customer's co-lawyers joined with " / ".</summary>
        public string CoLawyersNames { get; set; } = "";
        /// <summary>The session summary.</summary>
        public string? Summary { get; set; }
        /// <summary>Date of the next session, when set.</summary>
        public DateTime? NextSessionDate { get; set; }
        /// <summary>Time text of the next session.</summary>
        public string? NextSessionTimeText { get; set; }
        /// <summary>What was requested for the next session.</summary>
        public string? NextAction { get; set; }
        /// <summary>The follow-up line (next step or awaited next date).</summary>
        public string RequiresNextStepText { get; set; } = "";
        /// <summary>The next session's date has not been issued yet.</summary>
        public bool IsNextSessionDatePending { get; set; }
        /// <summary>Countdown or waiting text of the card.</summary>
        public string CountdownText { get; set; } = "";
        /// <summary>Urgency text of the card.</summary>
        public string UrgencyLabel { get; set; } = "";
        /// <summary>The radar section the card belongs to.</summary>
        public UpcomingSessionItemKind ItemKind { get; set; }
        /// <summary>Title of that section.</summary>
        public string SectionTitle { get; set; } = "";
        /// <summary>Badge shown for that section.</summary>
        public string SectionBadgeText { get; set; } = "";
        /// <summary>Card heading, e.g. "قضية 123".</summary>
        public string CardTitle { get; set; } = "";
        /// <summary>Card sub-heading.</summary>
        public string? CardSubtitle { get; set; }
        /// <summary>Session and next-session dates line.</summary>
        public string SecondaryLine { get; set; } = "";
        /// <summary>Next date and requests line.</summary>
        public string DetailLine { get; set; } = "";
        /// <summary>Lawyer and next date line.</summary>
        public string MetaLine { get; set; } = "";
        /// <summary>Summary or requested action.</summary>
        public string DescriptionLine { get; set; } = "";
        /// <summary>Status text of the card.</summary>
        public string StatusText { get; set; } = "";
        /// <summary>Colour of the status text.</summary>
        public Brush StatusBrush { get; set; } = DefaultLawyerBrush;
        /// <summary>The session can be opened.</summary>
        public bool CanOpenSession { get; set; }
        /// <summary>The case can be opened.</summary>
        public bool CanOpenCase { get; set; }
        /// <summary>A reminder can be sent to the customer.</summary>
        public bool CanSendReminder { get; set; }
        /// <summary>A sent reminder can be snoozed.</summary>
        public bool CanSnoozeReminder { get; set; }
        /// <summary>The customer has a mobile number for WhatsApp.</summary>
        public bool HasWhatsAppNumber { get; set; }
        /// <summary>The customer has an e-mail address.</summary>
        public bool HasEmail { get; set; }
        /// <summary>A reminder is set for this session.</summary>
        public bool IsReminderEnabled { get; set; }
        /// <summary>Minutes before the session the reminder fires.</summary>
        public int ReminderMinutesBefore { get; set; }

        /// <summary>
        /// Settles the action flags against each other: no reminder without a WhatsApp number or
        /// an e-mail address, and no snooze without a reminder.
        /// </summary>
        public void ApplyActionAvailability()
        {
            if (!HasWhatsAppNumber && !HasEmail)
                CanSendReminder = false;

            if (!CanSendReminder)
                CanSnoozeReminder = false;
        }
    }
}
