/*
 * Holds the parts of the case wizard view model that pick which session buttons and hints each
 * litigation stage shows, keep Gregorian and Hijri date fields in step, load a case by id and ask
 * what comes next once a judgment is issued. The status setter is the hub: it updates the display
 * text, progress and stage, raises change notifications for every derived workflow property, and
 * queues HandleSmartStatusLogic on the dispatcher when the status becomes JudgmentIssued. The
 * derived properties read shared state (status, litigation level, appeal and supreme case numbers,
 * saved case id, CanEdit) and store nothing, so they refresh only when
 * NotifyAppealWorkflowStateChanged raises them. Each date pair uses two flags, so a conversion in
 * one direction stops the reverse conversion. Every load entry point cancels a pending return to
 * the case list before calling LoadCaseInternalAsync.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using IxreNor.Entities;
using IxreNor.Services;

namespace IxreNor.ViewModels
{
    public sealed partial class LegalCasesWizardViewModel : INotifyPropertyChanged
    {

        /// <summary>
        /// Explains why the general add-session button is unavailable. The statuses with a message
        /// are exactly the six that IsGenericSessionAdditionBlockedStatus blocks, so the two must
        /// be changed together.
        /// </summary>
        public string GeneralSessionActionHint
        {
            get
            {
                // With no status chosen there is nothing to explain, so the hint is empty.
                if (!SelectedStatusEnum.HasValue)
                    return string.Empty;

                switch (SelectedStatusEnum.Value)
                {
                    case LegalCaseStatus.ReservedForJudgment:
                        return "عند اختيار محجوزة للحكم لا تستخدم زر إضافة الجلسة العام. إذا أعيد فتح المرافعة غيّر الحالة أولًا، وإذا صدر الحكم فانتقل إلى مسار الاستئناف أو النقض أو التنفيذ.";
                    case LegalCaseStatus.JudgmentIssued:
                        return "بعد صدور الحكم لا تستخدم زر إضافة الجلسة العام. حدّد المسار أولًا، ثم استخدم زر جلسة الاستئناف أو النقض عند تسجيل الرقم.";
                    case LegalCaseStatus.AppealFiled:
                        return "جلسات الاستئناف تُضاف من زر الاستئناف المخصص بعد إدخال رقم قضية الاستئناف.";
                    case LegalCaseStatus.CassationFiled:
                        return "جلسات النقض تُضاف من زر النقض المخصص بعد إدخال رقم الطعن بالمحكمة العليا.";
                    case LegalCaseStatus.UnderEnforcement:
                        return "مرحلة التنفيذ لا تستخدم جلسات عادية. سجّل رقم طلب التنفيذ في قسم التنفيذ وتابع الإجراء من نفس الملف.";
                    case LegalCaseStatus.FinalJudgment:
                        return "القضية في مرحلة حكم نهائي، لذلك لا يُستخدم زر إضافة الجلسة العام.";
                    // Statuses that still allow the general button, such as earlier first-instance
                    // stages, get no hint.
                    default:
                        return string.Empty;
                }
            }
        }

        /// <summary>
        /// Any one of three signals makes the appeal stage active. For example, typing an appeal
        /// case number turns it on even while the status and level still describe first instance.
        /// </summary>
        public bool IsAppealWorkflowActive
        {
            get
            {
                return LitigationLevel == LitigationLevel.Appeal
                    || SelectedStatusEnum == LegalCaseStatus.AppealFiled
                    || !string.IsNullOrWhiteSpace(AppealCaseNumber);
            }
        }

        /// <summary>
        /// The button needs a saved case (id above zero) and a non-blank appeal number, because an
        /// appeal session can only attach to a stored case under that number.
        /// </summary>
        public bool ShowAddAppealSessionButton
        {
            get
            {
                return IsAppealWorkflowActive
                    && EditingLegalCaseId.HasValue
                    && EditingLegalCaseId.Value > 0
                    && !string.IsNullOrWhiteSpace(AppealCaseNumber);
            }
        }

        /// <summary>
        /// Visibility and usability are kept separate: a user without edit rights still sees the
        /// button but cannot start a session.
        /// </summary>
        public bool CanStartAppealSession
        {
            get
            {
                return ShowAddAppealSessionButton && CanEdit;
            }
        }

        /// <summary>
        /// The label changes after the first appeal session exists. It is asked for the Appeal
        /// level only, so first-instance sessions do not count.
        /// </summary>
        public string AppealSessionButtonText
        {
            get
            {
                return HasSessionsForCurrentCase(LitigationLevel.Appeal)
                    ? "إضافة جلسة جديدة للاستئناف"
                    : "إضافة أول جلسة للاستئناف";
            }
        }

        /// <summary>
        /// The checks run in the same order as the conditions behind ShowAddAppealSessionButton and
        /// CanStartAppealSession, so the hint names the first missing prerequisite. Example: status
        /// AppealFiled on a saved case with a blank appeal number stops at the number check and
        /// asks for the number, even if the user also lacks edit rights.
        /// </summary>
        public string AppealSessionActionHint
        {
            get
            {
                if (!IsAppealWorkflowActive)
                    return string.Empty;

                if (string.IsNullOrWhiteSpace(AppealCaseNumber))
                    return "بعد إدخال رقم قضية الاستئناف سيظهر لك زر إضافة جلسة الاستئناف.";

                if (!EditingLegalCaseId.HasValue || EditingLegalCaseId.Value <= 0)
                    return "احفظ القضية أولًا، ثم أضف جلسة الاستئناف مباشرة من هذا القسم.";

                if (!CanEdit)
                    return "تحتاج صلاحية تعديل حتى تضيف جلسة الاستئناف.";

                return HasSessionsForCurrentCase(LitigationLevel.Appeal)
                    ? "يمكنك الآن إضافة جلسة جديدة ضمن مرحلة الاستئناف الحالية."
                    : "يمكنك الآن إضافة أول جلسة ضمن مرحلة الاستئناف الحالية.";
            }
        }

        /// <summary>
        /// Mirrors IsAppealWorkflowActive for cassation, using the Supreme level, the
        /// CassationFiled status and the supreme court case number.
        /// </summary>
        public bool IsCassationWorkflowActive
        {
            get
            {
                return LitigationLevel == LitigationLevel.Supreme
                    || SelectedStatusEnum == LegalCaseStatus.CassationFiled
                    || !string.IsNullOrWhiteSpace(SupremeCaseNumber);
            }
        }

        /// <summary>
        /// Needs a saved case and a non-blank supreme case number, just as the appeal button does.
        /// </summary>
        public bool ShowAddCassationSessionButton
        {
            get
            {
                return IsCassationWorkflowActive
                    && EditingLegalCaseId.HasValue
                    && EditingLegalCaseId.Value > 0
                    && !string.IsNullOrWhiteSpace(SupremeCaseNumber);
            }
        }

        public bool CanStartCassationSession
        {
            get
            {
                return ShowAddCassationSessionButton && CanEdit;
            }
        }

        public string CassationSessionButtonText
        {
            get
            {
                return HasSessionsForCurrentCase(LitigationLevel.Supreme)
                    ? "إضافة جلسة جديدة للنقض"
                    : "إضافة أول جلسة للنقض";
            }
        }

        /// <summary>
        /// Checks run in the same order as the cassation button conditions: supreme case number,
        /// then saved id, then edit permission.
        /// </summary>
        public string CassationSessionActionHint
        {
            get
            {
                if (!IsCassationWorkflowActive)
                    return string.Empty;

                if (string.IsNullOrWhiteSpace(SupremeCaseNumber))
                    return "بعد إدخال رقم الطعن بالمحكمة العليا سيظهر لك زر إضافة جلسة النقض.";

                if (!EditingLegalCaseId.HasValue || EditingLegalCaseId.Value <= 0)
                    return "احفظ القضية أولًا، ثم أضف جلسة النقض مباشرة من هذا القسم.";

                if (!CanEdit)
                    return "تحتاج صلاحية تعديل حتى تضيف جلسة النقض.";

                return HasSessionsForCurrentCase(LitigationLevel.Supreme)
                    ? "يمكنك الآن إضافة جلسة جديدة ضمن مرحلة النقض الحالية."
                    : "يمكنك الآن إضافة أول جلسة ضمن مرحلة النقض الحالية.";
            }
        }

        /// <summary>
        /// Shown only when enforcement fields are visible. Once an enforcement number exists, the
        /// hint repeats it inside the confirmation text.
        /// </summary>
        public string EnforcementActionHint
        {
            get
            {
                if (!ShowEnforcementFields)
                    return string.Empty;

                if (string.IsNullOrWhiteSpace(EnforcementNumber))
                    return "رقم طلب التنفيذ يُسجل هنا. بعد الحفظ ستختفي متابعة التنفيذ من لوحة المتابعة ويصبح الملف جاهزًا لاستكمال إجراءات التنفيذ.";

                return "تم تسجيل رقم التنفيذ: " + EnforcementNumber + ". يمكنك الآن متابعة إجراءات التنفيذ من نفس القضية.";
            }
        }

        /// <summary>
        /// The derived workflow properties have no fields of their own, so the UI learns of their
        /// new values only from these notifications. Any new derived property that reads status,
        /// level, case numbers or the saved id must be added here, or its binding goes stale.
        /// </summary>
        private void NotifyAppealWorkflowStateChanged()
        {
            OnPropertyChanged(nameof(ShowAppealFields));
            OnPropertyChanged(nameof(ShowObjectionDeadlineFields));
            OnPropertyChanged(nameof(ShowSupremeFields));
            OnPropertyChanged(nameof(ShowEnforcementFields));
            OnPropertyChanged(nameof(IsGenericSessionAdditionBlocked));
            OnPropertyChanged(nameof(CanUseGeneralAddSessionButton));
            OnPropertyChanged(nameof(GeneralSessionActionHint));
            OnPropertyChanged(nameof(IsAppealWorkflowActive));
            OnPropertyChanged(nameof(ShowAddAppealSessionButton));
            OnPropertyChanged(nameof(CanStartAppealSession));
            OnPropertyChanged(nameof(AppealSessionButtonText));
            OnPropertyChanged(nameof(AppealSessionActionHint));
            OnPropertyChanged(nameof(IsCassationWorkflowActive));
            OnPropertyChanged(nameof(ShowAddCassationSessionButton));
            OnPropertyChanged(nameof(CanStartCassationSession));
            OnPropertyChanged(nameof(CassationSessionButtonText));
            OnPropertyChanged(nameof(CassationSessionActionHint));
            OnPropertyChanged(nameof(EnforcementActionHint));
        }

        /// <summary>
        /// True for every status from reserved-for-judgment onward. Cases in these stages must use
        /// the stage-specific appeal or cassation buttons, or the enforcement section, instead of
        /// the general add-session button.
        /// </summary>
        private static bool IsGenericSessionAdditionBlockedStatus(LegalCaseStatus status)
        {
            return status == LegalCaseStatus.ReservedForJudgment
                || status == LegalCaseStatus.JudgmentIssued
                || status == LegalCaseStatus.AppealFiled
                || status == LegalCaseStatus.CassationFiled
                || status == LegalCaseStatus.UnderEnforcement
                || status == LegalCaseStatus.FinalJudgment;
        }


        /// <summary>
        /// Turns blank or whitespace-only input into null and otherwise trims it. Example: "  123 "
        /// becomes "123", and "   " becomes null.
        /// </summary>
        private static string? NormalizeTextOrNull(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;

            var trimmed = value.Trim();
            return string.IsNullOrWhiteSpace(trimmed) ? null : trimmed;
        }

        /// <summary>
        /// Recomputes the Hijri display of the filing date from the Gregorian text. It writes the
        /// backing field directly and raises the notification itself, only when the text really
        /// changed.
        /// </summary>
        private void SyncFiledOnHijriFromGregorianText(string? gregorianText)
        {
            // While the Gregorian text is being written from a Hijri entry, this reverse
            // conversion must not run, or the two fields would feed each other in a loop.
            if (_isUpdatingFiledOnGregorianFromHijri)
                return;

            try
            {
                // While this flag is set, SyncFiledOnGregorianFromHijriText returns at once, so a
                // notification raised here cannot start the opposite conversion.
                _isUpdatingFiledOnHijriFromGregorian = true;
                var parsed = ParseFiledOnDateTimeOrNull(gregorianText);
                // Text that cannot be parsed gives a null Hijri display, so a cleared or invalid
                // Gregorian date also clears the Hijri side.
                var hijriText = parsed.HasValue ? ToHijriDateText(parsed.Value) : null;
                if (!string.Equals(_filedOnHijriDisplay, hijriText, StringComparison.Ordinal))
                {
                    _filedOnHijriDisplay = hijriText;
                    OnPropertyChanged(nameof(FiledOnHijriDisplay));
                }
            }
            catch
            {
                if (_filedOnHijriDisplay != null)
                {
                    _filedOnHijriDisplay = null;
                    OnPropertyChanged(nameof(FiledOnHijriDisplay));
                }
            }
            finally
            {
                // The flag is reset in finally, so a failed conversion cannot leave the reverse
                // direction blocked.
                _isUpdatingFiledOnHijriFromGregorian = false;
            }
        }

        /// <summary>
        /// Converts a Hijri entry of the filing date back to Gregorian text in invariant yyyy-MM-dd
        /// form.
        /// </summary>
        private void SyncFiledOnGregorianFromHijriText(string? hijriText)
        {
            if (_isUpdatingFiledOnHijriFromGregorian)
                return;

            try
            {
                _isUpdatingFiledOnGregorianFromHijri = true;
                if (TryParseHijriDateText(hijriText, out var gregorianDate))
                {
                    var gregorianText = gregorianDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                    if (!string.Equals(_filedOnText, gregorianText, StringComparison.Ordinal))
                    {
                        _filedOnText = gregorianText;
                        OnPropertyChanged(nameof(FiledOnText));
                    }
                }
                else if (!string.IsNullOrWhiteSpace(_filedOnText))
                {
                    _filedOnText = null;
                    OnPropertyChanged(nameof(FiledOnText));
                }
            }
            catch
            {
            }
            finally
            {
                _isUpdatingFiledOnGregorianFromHijri = false;
            }
        }

        /// <summary>
        /// Same two-way scheme as the filing date, using its own pair of flags so an appeal
        /// deadline update cannot block a filing-date update. It reuses the filing-date parser for
        /// the Gregorian text.
        /// </summary>
        private void SyncAppealDeadlineHijriFromGregorianText(string? gregorianText)
        {
            if (_isUpdatingAppealDeadlineGregorianFromHijri)
                return;

            try
            {
                _isUpdatingAppealDeadlineHijriFromGregorian = true;
                var parsed = ParseFiledOnDateTimeOrNull(gregorianText);
                var hijriText = parsed.HasValue ? ToHijriDateText(parsed.Value) : null;
                if (!string.Equals(_appealDeadlineHijriDisplay, hijriText, StringComparison.Ordinal))
                {
                    _appealDeadlineHijriDisplay = hijriText;
                    OnPropertyChanged(nameof(AppealDeadlineHijriDisplay));
                }
            }
            catch
            {
                if (_appealDeadlineHijriDisplay != null)
                {
                    _appealDeadlineHijriDisplay = null;
                    OnPropertyChanged(nameof(AppealDeadlineHijriDisplay));
                }
            }
            finally
            {
                _isUpdatingAppealDeadlineHijriFromGregorian = false;
            }
        }

        /// <summary>
        /// Writes the appeal deadline as yyyy-MM-dd when the Hijri text parses, and clears it when
        /// the Hijri text is blank or invalid.
        /// </summary>
        private void SyncAppealDeadlineGregorianFromHijriText(string? hijriText)
        {
            if (_isUpdatingAppealDeadlineHijriFromGregorian)
                return;

            try
            {
                _isUpdatingAppealDeadlineGregorianFromHijri = true;
                if (TryParseHijriDateText(hijriText, out var gregorianDate))
                {
                    var gregorianText = gregorianDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                    if (!string.Equals(_appealDeadlineText, gregorianText, StringComparison.Ordinal))
                    {
                        _appealDeadlineText = gregorianText;
                        OnPropertyChanged(nameof(AppealDeadlineText));
                    }
                }
                else if (!string.IsNullOrWhiteSpace(_appealDeadlineText))
                {
                    _appealDeadlineText = null;
                    OnPropertyChanged(nameof(AppealDeadlineText));
                }
            }
            catch
            {
            }
            finally
            {
                _isUpdatingAppealDeadlineGregorianFromHijri = false;
            }
        }

        /// <summary>
        /// Cassation deadline version of the Gregorian-to-Hijri sync, with its own flags and the
        /// same parser.
        /// </summary>
        private void SyncCassationDeadlineHijriFromGregorianText(string? gregorianText)
        {
            if (_isUpdatingCassationDeadlineGregorianFromHijri)
                return;

            try
            {
                _isUpdatingCassationDeadlineHijriFromGregorian = true;
                var parsed = ParseFiledOnDateTimeOrNull(gregorianText);
                var hijriText = parsed.HasValue ? ToHijriDateText(parsed.Value) : null;
                if (!string.Equals(_cassationDeadlineHijriDisplay, hijriText, StringComparison.Ordinal))
                {
                    _cassationDeadlineHijriDisplay = hijriText;
                    OnPropertyChanged(nameof(CassationDeadlineHijriDisplay));
                }
            }
            catch
            {
                if (_cassationDeadlineHijriDisplay != null)
                {
                    _cassationDeadlineHijriDisplay = null;
                    OnPropertyChanged(nameof(CassationDeadlineHijriDisplay));
                }
            }
            finally
            {
                _isUpdatingCassationDeadlineHijriFromGregorian = false;
            }
        }

        /// <summary>
        /// Cassation deadline version of the Hijri-to-Gregorian sync. An unparseable entry clears
        /// the Gregorian text.
        /// </summary>
        private void SyncCassationDeadlineGregorianFromHijriText(string? hijriText)
        {
            if (_isUpdatingCassationDeadlineHijriFromGregorian)
                return;

            try
            {
                _isUpdatingCassationDeadlineGregorianFromHijri = true;
                if (TryParseHijriDateText(hijriText, out var gregorianDate))
                {
                    var gregorianText = gregorianDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                    if (!string.Equals(_cassationDeadlineText, gregorianText, StringComparison.Ordinal))
                    {
                        _cassationDeadlineText = gregorianText;
                        OnPropertyChanged(nameof(CassationDeadlineText));
                    }
                }
                else if (!string.IsNullOrWhiteSpace(_cassationDeadlineText))
                {
                    _cassationDeadlineText = null;
                    OnPropertyChanged(nameof(CassationDeadlineText));
                }
            }
            catch
            {
            }
            finally
            {
                _isUpdatingCassationDeadlineGregorianFromHijri = false;
            }
        }

        /// <summary>
        /// Formats a date on the Umm al-Qura calendar as a two-digit day, the month name and a
        /// four-digit year, then the Hijri suffix. The output contains the month name and two
        /// numbers, so TryParseHijriComponents reads it back through its month-name path.
        /// </summary>
        private static string ToHijriDateText(DateTime gregorianDate)
        {
            var cal = new UmAlQuraCalendar();
            var year = cal.GetYear(gregorianDate);
            var month = cal.GetMonth(gregorianDate);
            var day = cal.GetDayOfMonth(gregorianDate);

            return $"{day:00} {GetHijriMonthName(month)} {year:0000} هـ";
        }

        /// <summary>
        /// Returns false for blank text, text whose parts cannot be found, and parts the calendar
        /// rejects. Any exception is caught, so callers get only true or false.
        /// </summary>
        private static bool TryParseHijriDateText(string? hijriText, out DateTime gregorianDate)
        {
            gregorianDate = default;
            if (string.IsNullOrWhiteSpace(hijriText))
                return false;

            try
            {
                if (TryParseHijriComponents(hijriText, out var year, out var month, out var day))
                {
                    var cal = new UmAlQuraCalendar();
                    // The component check allows any day from 1 to 30. A day that does not exist
                    // in that Hijri month makes ToDateTime throw, and the catch turns that into a
                    // false result.
                    gregorianDate = cal.ToDateTime(year, month, day, 0, 0, 0, 0);
                    return true;
                }
            }
            catch
            {
            }

            gregorianDate = default;
            return false;
        }

        /// <summary>
        /// Accepts numeric forms in either order, or text that contains a month name. Digits and
        /// letter variants are normalized first, and the Hijri suffix words are removed so they are
        /// not read as numbers.
        /// </summary>
        private static bool TryParseHijriComponents(string? text, out int year, out int month, out int day)
        {
            year = month = day = 0;
            var normalized = NormalizeArabicText(NormalizeDigits(text)).Replace("هجري", " ").Replace("هـ", " ");
            // Slashes, backslashes, dashes, dots and commas all become spaces, and only tokens
            // that parse as integers are kept. Example: "1445/09/15" gives [1445, 9, 15].
            var numbers = normalized
                .Replace('/', ' ')
                .Replace('\\', ' ')
                .Replace('-', ' ')
                .Replace('.', ' ')
                .Replace(',', ' ')
                .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Where(x => int.TryParse(x, NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
                .Select(x => int.Parse(x, CultureInfo.InvariantCulture))
                .ToList();

            if (numbers.Count >= 3)
            {
                // A first number above 1200 is taken as the year, in year-month-day order.
                // Example: [1445, 9, 15] gives year 1445, month 9, day 15.
                if (numbers[0] > 1200)
                {
                    year = numbers[0];
                    month = numbers[1];
                    day = numbers[2];
                    return month >= 1 && month <= 12 && day >= 1 && day <= 30;
                }

                // Otherwise a third number above 1200 means day-month-year order. Example:
                // "15-09-1445" gives day 15, month 9, year 1445. If neither end is above 1200, the
                // month-name search below is tried.
                if (numbers[2] > 1200)
                {
                    day = numbers[0];
                    month = numbers[1];
                    year = numbers[2];
                    return month >= 1 && month <= 12 && day >= 1 && day <= 30;
                }
            }

            // Month names are normalized the same way as the input, so spellings with or without
            // hamza or final alef maqsura still match. The first month whose name appears in the
            // text wins.
            for (var i = 1; i <= 12; i++)
            {
                var monthName = NormalizeArabicText(GetHijriMonthName(i));
                if (!normalized.Contains(monthName, StringComparison.Ordinal))
                    continue;

                month = i;
                // Both a day and a year must be present alongside the month name.
                if (numbers.Count < 2)
                    return false;

                // The year is the first number above 1200. The day is the first number from 1 to
                // 30 that is not equal to the year. FirstOrDefault returns 0 when nothing
                // qualifies, which the check below rejects. Example: "15 رمضان 1445 هـ" gives
                // numbers [15, 1445], month 9, year 1445, day 15.
                var yearNumber = numbers.FirstOrDefault(x => x > 1200);
                var dayNumber = numbers.FirstOrDefault(x => x >= 1 && x <= 30 && x != yearNumber);
                if (yearNumber <= 0 || dayNumber <= 0)
                    return false;

                year = yearNumber;
                day = dayNumber;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Maps Arabic-Indic and Extended Arabic-Indic digits to ASCII digits so int parsing works.
        /// Example: "١٤٤٥" becomes "1445". Null or empty input gives an empty string.
        /// </summary>
        private static string NormalizeDigits(string? text)
        {
            if (string.IsNullOrEmpty(text))
                return string.Empty;

            var chars = text.ToCharArray();
            for (var i = 0; i < chars.Length; i++)
            {
                chars[i] = chars[i] switch
                {
                    >= '٠' and <= '٩' => (char)('0' + (chars[i] - '٠')),
                    >= '۰' and <= '۹' => (char)('0' + (chars[i] - '۰')),
                    _ => chars[i]
                };
            }

            return new string(chars);
        }

        /// <summary>
        /// Folds alef forms with hamza or madda into bare alef, alef maqsura into yeh and teh
        /// marbuta into heh, after trimming. It is applied to both sides of the month-name
        /// comparison.
        /// </summary>
        private static string NormalizeArabicText(string? text)
        {
            return (text ?? string.Empty)
                .Trim()
                .Replace('أ', 'ا')
                .Replace('إ', 'ا')
                .Replace('آ', 'ا')
                .Replace('ى', 'ي')
                .Replace('ة', 'ه');
        }

        /// <summary>
        /// Months 1 to 12 map to their Arabic names. Any other number falls back to its digits, so
        /// ToHijriDateText never throws here.
        /// </summary>
        private static string GetHijriMonthName(int month) => month switch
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

        /// <summary>
        /// The setter rebuilds the option lists and refreshes the dashboard follow-up state only
        /// when Set reports a real change, so assigning the same value does nothing.
        /// </summary>
        public bool IsEditMode
        {
            get
            {
                return _isEditMode;
            }
            set
            {
                if (Set(ref _isEditMode, value))
                {
                    BuildOptionsLists();
                    NotifyDashboardFollowUpStateChanged();
                }
            }
        }

        /// <summary>
        /// An alias of IsEditMode. Writes go through its setter, so the same side effects run
        /// whichever name a binding uses.
        /// </summary>
        public bool IsCaseEditMode
        {
            get
            {
                return IsEditMode;
            }
            set
            {
                IsEditMode = value;
            }
        }

        /// <summary>
        /// Another alias that reads and writes IsEditMode.
        /// </summary>
        public bool IsEditing
        {
            get
            {
                return IsEditMode;
            }
            set
            {
                IsEditMode = value;
            }
        }

        /// <summary>
        /// Another alias that reads and writes IsEditMode.
        /// </summary>
        public bool IsEdit
        {
            get
            {
                return IsEditMode;
            }
            set
            {
                IsEditMode = value;
            }
        }

        /// <summary>
        /// An alias for EditingLegalCaseId. Setting it changes the same saved-case id that the
        /// session buttons check.
        /// </summary>
        public int? LegalCaseId
        {
            get
            {
                return EditingLegalCaseId;
            }
            set
            {
                EditingLegalCaseId = value;
            }
        }

        /// <summary>
        /// A second alias for EditingLegalCaseId.
        /// </summary>
        public int? EditCaseId
        {
            get
            {
                return EditingLegalCaseId;
            }
            set
            {
                EditingLegalCaseId = value;
            }
        }

        public ICommand LoadForEditCommand { get; }

        public ICommand LoadCaseCommand { get; }

        /// <summary>
        /// Edit mode is switched on before loading, so the option lists are rebuilt for edit mode
        /// before the case's fields are filled in.
        /// </summary>
        public async Task LoadForEditAsync(int legalCaseId)
        {
            CancelPendingGoBackToCasesList();
            IsEditMode = true;
            await LoadCaseInternalAsync(legalCaseId);
        }

        /// <summary>
        /// Loads the case without touching IsEditMode, so it stays at whatever mode was set before.
        /// </summary>
        public async Task LoadCaseAsync(int legalCaseId)
        {
            CancelPendingGoBackToCasesList();
            await LoadCaseInternalAsync(legalCaseId);
        }

        /// <summary>
        /// Fire-and-forget form: the load task is discarded, so this returns before the case is
        /// loaded. The catch sees only exceptions raised synchronously by the calls.
        /// </summary>
        public void LoadForEdit(int legalCaseId)
        {
            try
            {
                CancelPendingGoBackToCasesList();
                IsEditMode = true;
                _ = LoadCaseInternalAsync(legalCaseId);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Fire-and-forget load that leaves IsEditMode unchanged.
        /// </summary>
        public void LoadCase(int legalCaseId)
        {
            try
            {
                CancelPendingGoBackToCasesList();
                _ = LoadCaseInternalAsync(legalCaseId);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Same steps as LoadForEditAsync, under another name.
        /// </summary>
        public async Task LoadCaseForEditAsync(int legalCaseId)
        {
            CancelPendingGoBackToCasesList();
            IsEditMode = true;
            await LoadCaseInternalAsync(legalCaseId);
        }

        /// <summary>
        /// Same as LoadForEdit, under another name.
        /// </summary>
        public void LoadCaseForEdit(int legalCaseId)
        {
            try
            {
                CancelPendingGoBackToCasesList();
                IsEditMode = true;
                _ = LoadCaseInternalAsync(legalCaseId);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Turns a command parameter into a case id. Nulls, ids that do not fit in an int and text
        /// that does not parse load nothing, and any exception is discarded.
        /// </summary>
        private async Task LoadForEditFromParamAsync(object? p)
        {
            try
            {
                if (p == null)
                    return;

                if (p is int i)
                {
                    await LoadForEditAsync(i);
                    return;
                }

                if (p is int?)
                {
                    var ni = (int?)p;
                    if (ni.HasValue)
                        await LoadForEditAsync(ni.Value);

                    return;
                }

                // A long outside the int range makes the checked cast throw OverflowException,
                // which the outer catch swallows. Example: 3000000000L loads nothing.
                if (p is long l)
                {
                    checked
                    {
                        await LoadForEditAsync((int)l);
                    }

                    return;
                }

                if (p is long?)
                {
                    var nl = (long?)p;
                    if (nl.HasValue)
                    {
                        checked
                        {
                            await LoadForEditAsync((int)nl.Value);
                        }
                    }

                    return;
                }

                // Other types go through their invariant string form. NumberStyles.Integer allows
                // surrounding whitespace and a sign. Example: " 42 " loads case 42, but a decimal
                // 5.0m becomes "5.0", fails to parse and loads nothing.
                var str = Convert.ToString(p, CultureInfo.InvariantCulture);
                if (!string.IsNullOrWhiteSpace(str) && int.TryParse(
                        str,
                        NumberStyles.Integer,
                        CultureInfo.InvariantCulture,
                        out var parsed))
                {
                    await LoadForEditAsync(parsed);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Same parameter handling as LoadForEditFromParamAsync, but it calls LoadCaseAsync and so
        /// leaves edit mode unchanged.
        /// </summary>
        private async Task LoadCaseFromParamAsync(object? p)
        {
            try
            {
                if (p == null)
                    return;

                if (p is int i)
                {
                    await LoadCaseAsync(i);
                    return;
                }

                if (p is int?)
                {
                    var ni = (int?)p;
                    if (ni.HasValue)
                        await LoadCaseAsync(ni.Value);

                    return;
                }

                if (p is long l)
                {
                    checked
                    {
                        await LoadCaseAsync((int)l);
                    }

                    return;
                }

                if (p is long?)
                {
                    var nl = (long?)p;
                    if (nl.HasValue)
                    {
                        checked
                        {
                            await LoadCaseAsync((int)nl.Value);
                        }
                    }

                    return;
                }

                var str = Convert.ToString(p, CultureInfo.InvariantCulture);
                if (!string.IsNullOrWhiteSpace(str) && int.TryParse(
                        str,
                        NumberStyles.Integer,
                        CultureInfo.InvariantCulture,
                        out var parsed))
                {
                    await LoadCaseAsync(parsed);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// When the customer changes, the valid powers are refreshed first, then the co-lawyer
        /// display and the edit permission are recalculated.
        /// </summary>
        public int? CustomerId
        {
            get
            {
                return _customerId;
            }
            set
            {
                if (Set(ref _customerId, value))
                {
                    RefreshValidPowers();

                    try
                    {
                        // Only positive ids start loading co-lawyers, without waiting for it.
                        // Null, zero or a negative id clears both lawyer display strings at once.
                        if (value.HasValue && value.Value > 0)
                            _ = TryLoadCoLawyersDisplayAsync(value.Value);
                        else
                        {
                            CoLawyersDisplay = string.Empty;
                            SharedLawyerDisplay = string.Empty;
                        }
                    }
                    catch
                    {
                    }

                    try
                    {
                        // Edit permission depends on the customer, so it is recalculated in the
                        // background on every change.
                        _ = RecalcCanEditAsync();
                    }
                    catch
                    {
                    }
                }
            }
        }

        public int? PrimaryLawyerUserId
        {
            get
            {
                return _primaryLawyerUserId;
            }
            set
            {
                // Edit permission also depends on the primary lawyer, so it is recalculated
                // whenever this id changes.
                if (Set(ref _primaryLawyerUserId, value))
                {
                    try
                    {
                        _ = RecalcCanEditAsync();
                    }
                    catch
                    {
                    }
                }
            }
        }

        public string? City
        {
            get
            {
                return _city;
            }
            set
            {
                Set(ref _city, value);
            }
        }

        /// <summary>
        /// Keeps the CaseType display text in step with the enum. Null clears the text.
        /// </summary>
        public LegalCaseType? SelectedCaseTypeEnum
        {
            get
            {
                return _selectedCaseTypeEnum;
            }
            set
            {
                if (Set(ref _selectedCaseTypeEnum, value))
                    CaseType = value.HasValue ? GetCaseTypeDisplay(value.Value) : null;
            }
        }

        /// <summary>
        /// Keeps the CourtType display text in step with the enum. Null clears the text.
        /// </summary>
        public LegalCourtType? SelectedCourtTypeEnum
        {
            get
            {
                return _selectedCourtTypeEnum;
            }
            set
            {
                if (Set(ref _selectedCourtTypeEnum, value))
                    CourtType = value.HasValue ? GetCourtTypeDisplay(value.Value) : null;
            }
        }

        /// <summary>
        /// Every real status change updates the display text, progress and stage and refreshes all
        /// dependent properties. A change to JudgmentIssued may also schedule the next-step prompt.
        /// </summary>
        public LegalCaseStatus? SelectedStatusEnum
        {
            get
            {
                return _selectedStatusEnum;
            }
            set
            {
                var oldValue = _selectedStatusEnum;
                if (Set(ref _selectedStatusEnum, value))
                {
                    // Each change takes a new version number. A prompt already queued compares its
                    // captured version with the current one, so a later status change cancels it.
                    var requestVersion = ++_smartStatusLogicRequestVersion;
                    Status = value.HasValue ? GetStatusDisplay(value.Value) : null;
                    UpdateProgressValue(value);
                    UpdateCurrentStage(value);

                    OnPropertyChanged(nameof(ShowSessionsSection));
                    NotifyDashboardFollowUpStateChanged();
                    NotifyAppealWorkflowStateChanged();
                    OnPropertyChanged(nameof(ShowSupremeFields));
                    OnPropertyChanged(nameof(ShowEnforcementFields));

                    // Leaving JudgmentIssued drops any prompt still waiting to be shown.
                    if (value != LegalCaseStatus.JudgmentIssued)
                        _judgmentDecisionPromptPending = false;

                    // The prompt is only for a user moving from another status to JudgmentIssued.
                    // A case loaded with that status, or a change made while busy, shows no
                    // prompt.
                    if (value.HasValue && !IsBusy && !_isLoadingCase && oldValue != value.Value && value.Value == LegalCaseStatus.JudgmentIssued)
                    {
                        // Only one prompt at a time: a prompt already pending, or a status set
                        // from inside HandleSmartStatusLogic, does not queue another.
                        if (_judgmentDecisionPromptPending || _isHandlingSmartStatusLogic)
                            return;

                        _judgmentDecisionPromptPending = true;

                        // The dialog is queued through the dispatcher so it opens after the setter
                        // and its bindings finish. With no current Application, nothing is queued.
                        Application.Current?.Dispatcher.InvokeAsync(() =>
                        {
                            HandleSmartStatusLogic(value.Value, requestVersion);
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Runs on the dispatcher after a change to JudgmentIssued. It checks again that the
        /// request is still the latest, that nothing is loading or busy and that the status is
        /// still JudgmentIssued before asking the user.
        /// </summary>
        private void HandleSmartStatusLogic(LegalCaseStatus newStatus, int requestVersion)
        {
            if (newStatus != LegalCaseStatus.JudgmentIssued)
                return;

            if (requestVersion != _smartStatusLogicRequestVersion)
                return;

            if (_isLoadingCase || IsBusy || _isHandlingSmartStatusLogic)
                return;

            if (!(SelectedStatusEnum.HasValue && SelectedStatusEnum.Value == LegalCaseStatus.JudgmentIssued))
                return;

            if (!_judgmentDecisionPromptPending)
                return;

            // The pending flag is cleared before the dialog opens, and the handling flag blocks
            // the status setter from queueing a new prompt while this method changes the status.
            _judgmentDecisionPromptPending = false;
            _isHandlingSmartStatusLogic = true;
            try
            {
                // The litigation level decides which question is asked: first instance asks about
                // an appeal, appeal asks about cassation, and any other level goes straight to the
                // enforcement question.
                var judgmentPromptLevel = ResolveJudgmentPromptLitigationLevel();
                if (judgmentPromptLevel == LitigationLevel.FirstInstance)
                {
                    var appealResult = ShowMelrinixYesNoDialog(
                        "مفترق طرق - صدور الحكم",
                        "هل سيتم تقديم اعتراض (استئناف) على هذا الحكم؟");

                    // Setting the status re-enters its setter. The new status is not
                    // JudgmentIssued, so no new prompt starts, and the appeal hints are refreshed.
                    if (appealResult == true)
                    {
                        SelectedStatusEnum = LegalCaseStatus.AppealFiled;
                        LitigationLevel = LitigationLevel.Appeal;
                        SaveStatusMessage = "اختر تاريخ نهاية مهلة الاستئناف بالميلادي أو الهجري، ثم أدخل رقم قضية الاستئناف. بعد تسجيل الرقم سيظهر لك زر إضافة جلسة الاستئناف.";
                        return;
                    }
                    else if (appealResult == false)
                    {
                        HandleExecutionDecisionAfterJudgment(
                            "الخطوة التالية",
                            "هل تريد الانتقال لطلب التنفيذ في محكمة التنفيذ فوراً؟");
                        return;
                    }
                }
                else if (judgmentPromptLevel == LitigationLevel.Appeal)
                {
                    var appealResult = ShowMelrinixYesNoDialog(
                        "مفترق طرق - حكم الاستئناف",
                        "هل سيتم تقديم طعن (نقض) على حكم الاستئناف؟");

                    if (appealResult == true)
                    {
                        // A yes moves the case to the supreme court stage, which shows the
                        // cassation fields and, once the number is entered, the cassation session
                        // button.
                        SelectedStatusEnum = LegalCaseStatus.CassationFiled;
                        LitigationLevel = LitigationLevel.Supreme;
                        SaveStatusMessage = "اختر تاريخ نهاية مهلة الطعن بالميلادي أو الهجري، ثم أدخل رقم الطعن بالمحكمة العليا. بعد تسجيل الرقم سيظهر لك زر إضافة جلسة النقض.";
                        return;
                    }
                    else if (appealResult == false)
                    {
                        HandleExecutionDecisionAfterJudgment(
                            "الخطوة التالية بعد الاستئناف",
                            "هل تريد الانتقال لطلب التنفيذ بالحكم الصادر من الاستئناف؟");
                        return;
                    }
                }
                else
                {
                    HandleExecutionDecisionAfterJudgment(
                        "الخطوة التالية بعد النقض",
                        "الحكم صادر من مرحلة النقض. هل تريد الانتقال لطلب التنفيذ الآن؟");
                    return;
                }
            }
            finally
            {
                // Reset in finally, so an exception from a dialog or setter cannot leave later
                // judgment prompts blocked.
                _isHandlingSmartStatusLogic = false;
            }
        }
    }
}
