/*
 * Runs the header bar's live behaviour. On Loaded it resolves the Riyadh time zone, picks a
 * starting quote and starts four DispatcherTimers: quotes every 30 minutes, the clock every
 * second, the licence badge every 30 minutes and the brand every 15 seconds. It then loads the
 * office name and logo and watches the logo file on disk. The name and logo come from the database
 * first, and the logo falls back to image files. Work that finishes off the UI thread reaches the
 * controls through the Dispatcher, and images are frozen so they can cross threads. Unloaded stops
 * every timer and disposes the watcher.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.EntityFrameworkCore;

namespace IxreNor.Controls
{
    public partial class SecondaryHeader : UserControl, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Moves to the next quote on each tick. It is started in Loaded with a 30-minute interval.
        /// </summary>
        private readonly DispatcherTimer _quoteTimer = new DispatcherTimer(DispatcherPriority.Background);
        /// <summary>
        /// Position in _quotes. It is always reduced modulo _quotes.Length before use, so it stays
        /// in range while the array is non-empty.
        /// </summary>
        private int _quoteIndex;
        /// <summary>
        /// Starts empty so UpdateQuote can safely hide the quote before LoadQuotesSafe has run.
        /// After loading, the built-in list ensures it is never empty.
        /// </summary>
        private string[] _quotes = Array.Empty<string>();

        // ✅ مؤقت ساعة السعودية
        private readonly DispatcherTimer _clockTimer = new DispatcherTimer(DispatcherPriority.Render);
        /// <summary>
        /// Stays null until Loaded resolves it. GetNowKsa treats null as a fixed UTC+03 offset.
        /// </summary>
        private TimeZoneInfo? _riyadhTz;
        // ✅ مؤقت يتحقق من حالة الترخيص كل 30 دقيقة لإخفاء النسخة التجريبية بعد التفعيل
        private readonly DispatcherTimer _demoLicenseTimer = new DispatcherTimer(DispatcherPriority.Background);
        /// <summary>
        /// Polls the database every 15 seconds, so name or logo edits made elsewhere in the app
        /// show up without a restart.
        /// </summary>
        private readonly DispatcherTimer _brandTimer = new DispatcherTimer(DispatcherPriority.Background);

        /// <summary>
        /// Created by TryAttachLogoWatcher and owned by this control. Unloaded unhooks and disposes
        /// it.
        /// </summary>
        private System.IO.FileSystemWatcher? _logoWatcher;
        /// <summary>
        /// Holds the last name pushed to TenantName, so repeated refreshes with an unchanged name
        /// do not reset the property. It starts as null, so the first refresh always sets the name.
        /// </summary>
        private string? _lastTenantName;
        private System.Windows.Media.Imaging.BitmapImage? _logoPreviewImage;
        /// <summary>
        /// Raises PropertyChanged only when a different image reference is assigned. Setting the
        /// same instance again notifies nobody.
        /// </summary>
        public System.Windows.Media.Imaging.BitmapImage? LogoPreviewImage
        {
            get => _logoPreviewImage;
            set
            {
                if (_logoPreviewImage != value)
                {
                    _logoPreviewImage = value;
                    OnPropertyChanged(nameof(LogoPreviewImage));
                }
            }
        }
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Raised with this control as the sender when the bell button is clicked. The host decides
        /// what opening the tasks means.
        /// </summary>
        public event EventHandler? TasksBellClicked;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        public SecondaryHeader()
        {
            InitializeComponent();
            Loaded += SecondaryHeader_Loaded;
            Unloaded += SecondaryHeader_Unloaded;
        }

        /// <summary>
        /// Can be called from any thread, because it re-enters itself on the UI thread through
        /// Dispatcher.Invoke. Negative counts are clamped to 0, and 0 hides the badge. The badge
        /// text is capped while the tooltip shows the real number: a count of 150 displays "99+"
        /// with a tooltip quoting 150.
        /// </summary>
        public void SetTasksUnreadCount(int count)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => SetTasksUnreadCount(count));
                return;
            }

            count = Math.Max(0, count);
            TasksBadge.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
            TasksBadgeText.Text   = count > 99 ? "99+" : count.ToString(System.Globalization.CultureInfo.InvariantCulture);
            TasksBellButton.ToolTip = count > 0
                ? $"لديك {count.ToString(System.Globalization.CultureInfo.InvariantCulture)} مهمة أو رد غير مقروء"
                : "لا توجد مهام أو ردود غير مقروءة";
        }

        /// <summary>
        /// Shows the badge only when DemoLicenseService returns non-blank text. Blank text or any
        /// exception hides it and clears the text, so a licensing failure never leaves a stale
        /// badge. The same text is used as the tooltip.
        /// </summary>
        private void UpdateDemoLicenseBadge()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(UpdateDemoLicenseBadge);
                return;
            }

            try
            {
                var demoText = IxreNor.Infrastructure.Licensing.DemoLicenseService.GetDisplayText();
                if (string.IsNullOrWhiteSpace(demoText))
                {
                    DemoLicenseBadge.Visibility = Visibility.Collapsed;
                    DemoLicenseBadgeText.Text = string.Empty;
                    return;
                }

                DemoLicenseBadgeText.Text = demoText;
                DemoLicenseBadge.ToolTip = demoText;
                DemoLicenseBadge.Visibility = Visibility.Visible;
            }
            catch
            {
                DemoLicenseBadge.Visibility = Visibility.Collapsed;
                DemoLicenseBadgeText.Text = string.Empty;
            }
        }

        private void DemoLicenseTimer_Tick(object? sender, EventArgs e) => UpdateDemoLicenseBadge();

        private void TasksBellButton_Click(object sender, RoutedEventArgs e)
            => TasksBellClicked?.Invoke(this, EventArgs.Empty);

        // ✅ خصائص الترابط
        public string TenantName
        {
            get => (string)GetValue(TenantNameProperty);
            set => SetValue(TenantNameProperty, value);
        }

        public ImageSource? TenantLogoSource
        {
            get => (ImageSource?)GetValue(TenantLogoSourceProperty);
            set => SetValue(TenantLogoSourceProperty, value);
        }

        public string CurrentUserName
        {
            get => (string)GetValue(CurrentUserNameProperty);
            set => SetValue(CurrentUserNameProperty, value);
        }

        /// <summary>
        /// Tries the Windows zone IDs first, then the IANA ID, then builds a fixed UTC+03 zone with
        /// no daylight rules. It returns null only if every attempt throws.
        /// </summary>
        private static TimeZoneInfo? ResolveRiyadhTimeZone()
        {
            try { return TimeZoneInfo.FindSystemTimeZoneById("Arab Standard Time"); } catch { }
            try { return TimeZoneInfo.FindSystemTimeZoneById("Arabian Standard Time"); } catch { }
            try { return TimeZoneInfo.FindSystemTimeZoneById("Asia/Riyadh"); } catch { }
            try { return TimeZoneInfo.CreateCustomTimeZone("KSA-Fallback-UTC+03", TimeSpan.FromHours(3), "KSA (UTC+03) Fallback", "KSA (+03)"); }
            catch { return null; }
        }

        /// <summary>
        /// Converts the current UTC time to Riyadh time. If no zone was resolved or the conversion
        /// throws, it adds a flat 3 hours, so it always returns a usable time.
        /// </summary>
        private DateTime GetNowKsa()
        {
            var utc = DateTime.UtcNow;
            if (_riyadhTz == null) return utc.AddHours(3);

            try { return TimeZoneInfo.ConvertTimeFromUtc(utc, _riyadhTz); }
            catch { return utc.AddHours(3); }
        }

        /// <summary>
        /// The order matters. The time zone is resolved first because LoadQuotesSafe and
        /// UpdateClockNow both read GetNowKsa. The quote and clock are drawn right away instead of
        /// waiting for the first tick. The brand refresh is awaited before the watcher is attached
        /// and before the 15-second polling starts.
        /// </summary>
        private async void SecondaryHeader_Loaded(object sender, RoutedEventArgs e)
        {
            _riyadhTz = ResolveRiyadhTimeZone();

            // الاقتباسات
            LoadQuotesSafe();
            UpdateQuote();

            _quoteTimer.Interval = TimeSpan.FromMinutes(30);
            _quoteTimer.Tick += QuoteTimer_Tick;
            _quoteTimer.Start();

            // ✅ الوقت والتواريخ (بدون فواصل)
            _clockTimer.Interval = TimeSpan.FromSeconds(1);
            _clockTimer.Tick += ClockTimer_Tick;
            _clockTimer.Start();
            UpdateClockNow();

            // ✅ إخفاء نسخة الاستخدام التجريبي بعد التفعيل
            UpdateDemoLicenseBadge();
            _demoLicenseTimer.Interval = TimeSpan.FromMinutes(30);
            // Removing the handler before adding it keeps a single subscription if Loaded fires
            // again.
            _demoLicenseTimer.Tick -= DemoLicenseTimer_Tick;
            _demoLicenseTimer.Tick += DemoLicenseTimer_Tick;
            _demoLicenseTimer.Start();

            // ✅ اسم + لوقو الجهة (DB: IdentitySettings، ثم ملف الشعار)
            await RefreshTenantBrandAsync();
            if (!IsLoaded) return;

            // مراقبة تغيير الشعار على القرص تلقائيًا
            TryAttachLogoWatcher();

            // تحديث دوري للاسم واللوقو أثناء فتح البرنامج
            _brandTimer.Interval = TimeSpan.FromSeconds(15);
            _brandTimer.Tick += BrandTimer_Tick;
            _brandTimer.Start();
        }

        /// <summary>
        /// async void is needed to match the timer's event signature. RefreshTenantBrandAsync
        /// swallows its own exceptions, so nothing escapes to the dispatcher.
        /// </summary>
        private async void BrandTimer_Tick(object? sender, EventArgs e) => await RefreshTenantBrandAsync();

        /// <summary>
        /// Stops each timer and removes its handler, so a reloaded control starts from clean
        /// subscriptions. The watcher is disabled before its handlers are removed and it is
        /// disposed. Errors there are ignored and the field is always cleared.
        /// </summary>
        private void SecondaryHeader_Unloaded(object sender, RoutedEventArgs e)
        {
            _quoteTimer.Stop();
            _quoteTimer.Tick -= QuoteTimer_Tick;

            _clockTimer.Stop();
            _clockTimer.Tick -= ClockTimer_Tick;

            _demoLicenseTimer.Stop();
            _demoLicenseTimer.Tick -= DemoLicenseTimer_Tick;

            _brandTimer.Stop();
            _brandTimer.Tick -= BrandTimer_Tick;

            if (_logoWatcher != null)
            {
                try
                {
                    _logoWatcher.EnableRaisingEvents = false;
                    _logoWatcher.Changed -= LogoWatcher_OnChanged;
                    _logoWatcher.Created -= LogoWatcher_OnChanged;
                    _logoWatcher.Renamed -= LogoWatcher_OnRenamed;
                    _logoWatcher.Dispose();
                }
                catch { }
                _logoWatcher = null;
            }
        }

        /// <summary>
        /// Wraps around: with 5 quotes, index 4 advances to 0. An empty list leaves the index
        /// untouched.
        /// </summary>
        private void QuoteTimer_Tick(object? sender, EventArgs e)
        {
            if (_quotes.Length == 0) return;
            _quoteIndex = (_quoteIndex + 1) % _quotes.Length;
            UpdateQuote();
        }

        // =========================================================
        // ✅ الاقتباسات (متوافقة MVVM) — تُقرأ من Assets/quotes.txt
        // =========================================================

        private static readonly string[] BuiltInQuotes = new[]
        {
            "الحق لا يسقط بالتقاعس فالثبت واجب.",
            "المحكمة لا تحكم بعلمها وإنما بما يقدم إليها من بينات.",
            "البينة على من ادعى واليمين على من أنكر.",
            "العدالة لا تكتمل إلا بحسن الإثبات.",
            "الثقة تحفظها الدقة، والحق يحميه النظام."
        };

        /// <summary>
        /// Tries the output-folder file, then the pack resource, then BuiltInQuotes, so _quotes
        /// always ends up non-empty. The starting index depends on the Riyadh half-hour of the day,
        /// so every restart within the same half-hour shows the same quote. For example, at 14:45
        /// the slot is (14*60+45)/30 = 29, and with the 5 built-in quotes the index is 29 % 5 = 4.
        /// </summary>
        private void LoadQuotesSafe()
        {
            try
            {
                _quotes = LoadQuotesFromContentFile();

                // Fallback: جزء ثاني في حال فشل قراءة الملف من الإخراج في بعض أنماط النشر
                if (_quotes.Length == 0)
                    _quotes = LoadQuotesFromPackResource();

                // Fallback نهائي: قائمة داخلية لضمان ظهور الاقتباسات دائماً
                if (_quotes.Length == 0)
                    _quotes = BuiltInQuotes;

                // ابدأ من عنصر مستقر حسب الوقت (كل 30 دق)
                if (_quotes.Length > 0)
                {
                    var now = GetNowKsa();
                    int slot = (now.Hour * 60 + now.Minute) / 30;
                    _quoteIndex = Math.Abs(slot) % _quotes.Length;
                }
            }
            catch
            {
                _quotes = BuiltInQuotes;
            }
        }

        /// <summary>
        /// Reads Assets/quotes.txt next to the executable line by line. A missing file yields an
        /// empty array so the next source is tried.
        /// </summary>
        private static string[] LoadQuotesFromContentFile()
        {
            var path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory ?? string.Empty, "Assets", "quotes.txt");
            if (!System.IO.File.Exists(path)) return Array.Empty<string>();

            return NormalizeQuotes(System.IO.File.ReadLines(path));
        }

        /// <summary>
        /// Reads the same file compiled into the application as a resource. It splits on both CRLF
        /// and LF, so either line ending works. Any failure, including a missing resource, returns
        /// an empty array.
        /// </summary>
        private static string[] LoadQuotesFromPackResource()
        {
            try
            {
                var uri = new Uri("pack://application:,,,/Assets/quotes.txt", UriKind.Absolute);
                var resInfo = System.Windows.Application.GetResourceStream(uri);
                if (resInfo?.Stream == null) return Array.Empty<string>();

                using var reader = new System.IO.StreamReader(resInfo.Stream);
                return NormalizeQuotes(reader.ReadToEnd().Split(new[] { "\r\n", "\n" }, StringSplitOptions.None));
            }
            catch
            {
                return Array.Empty<string>();
            }
        }

        /// <summary>
        /// Trims each line, treating null as empty, and drops blank lines. The surviving lines keep
        /// their file order.
        /// </summary>
        private static string[] NormalizeQuotes(IEnumerable<string> lines)
        {
            return lines
                .Select(s => (s ?? string.Empty).Trim())
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .ToArray();
        }

        /// <summary>
        /// Hides the quote text block when there are no quotes. Otherwise it shows
        /// _quotes[_quoteIndex]. Exceptions are swallowed so a bad quote never breaks the header.
        /// </summary>
        private void UpdateQuote()
        {
            try
            {
                if (TxtQuote == null) return; // أمان ضد تهيئة مبكرة

                if (_quotes.Length == 0)
                {
                    TxtQuote.Visibility = Visibility.Collapsed;
                    TxtQuote.Text = string.Empty;
                    return;
                }

                TxtQuote.Text = _quotes[_quoteIndex];
                TxtQuote.Visibility = Visibility.Visible;
            }
            catch
            {
            }
        }

        // ✅ الساعة والتواريخ (قاعدة: Asia/Riyadh)
        private void ClockTimer_Tick(object? sender, EventArgs e) => UpdateClockNow();

        /// <summary>
        /// Runs every second on the UI thread. Two ar-SA cultures are built per call: one with the
        /// localized Gregorian calendar, which supplies Gregorian month names, and one with
        /// UmAlQuraCalendar, which supplies Hijri month names. The day name comes from DayOfWeek in
        /// both. The Hijri year, month and day are read from UmAlQuraCalendar, not from the
        /// DateTime fields, which are always Gregorian.
        /// </summary>
        private void UpdateClockNow()
        {
            if (TxtTime == null || TxtGregorianDate == null || TxtHijriDate == null) return;

            var nowKsa = GetNowKsa();

            var ar = new System.Globalization.CultureInfo("ar-SA");
            ar.DateTimeFormat.Calendar = new System.Globalization.GregorianCalendar(System.Globalization.GregorianCalendarTypes.Localized);

            // ✅ استخدام التقويم الهجري صراحة
            var arHijri = new System.Globalization.CultureInfo("ar-SA");
            arHijri.DateTimeFormat.Calendar = new System.Globalization.UmAlQuraCalendar();

            try
            {
                // الوقت: 12 ساعة + ثواني بدون فواصل
                TxtTime.Text = nowKsa.ToString("hh':'mm':'ss tt", ar);

                // ميلادي: يوم تسلسل ميلادي + شهر ميلادي عربي + سنة
                var dayNameG = ar.DateTimeFormat.GetDayName(nowKsa.DayOfWeek);
                var monthNameG = ar.DateTimeFormat.GetMonthName(nowKsa.Month);
                TxtGregorianDate.Text = $"{dayNameG} {nowKsa.Day} {monthNameG} {nowKsa.Year}م";

                // هجري: يوم تسلسل هجري + شهر هجـري عربي + سنة هجرية
                var umAlQura = (System.Globalization.UmAlQuraCalendar)arHijri.DateTimeFormat.Calendar;
                int hYear = umAlQura.GetYear(nowKsa);
                int hMonth = umAlQura.GetMonth(nowKsa);
                int hDay = umAlQura.GetDayOfMonth(nowKsa);

                var dayNameH = arHijri.DateTimeFormat.GetDayName(nowKsa.DayOfWeek);
                var monthNameH = arHijri.DateTimeFormat.GetMonthName(hMonth);
                TxtHijriDate.Text = $"{dayNameH} {hDay} {monthNameH} {hYear}هـ";
            }
            catch
            {
                // لا نكسر واجهة الساعة إذا واجهنا مشكلة بقافية التاريخ
            }
        }

        private async Task RefreshTenantNameAsync() => await RefreshTenantBrandAsync();

        /// <summary>
        /// Uses a fresh DbContext per call, disposed at the end. Because of ConfigureAwait(false),
        /// the code after each await may run off the UI thread, so every property change goes
        /// through Dispatcher.Invoke. If any step throws, the current name and logo stay as they
        /// were.
        /// </summary>
        private async Task RefreshTenantBrandAsync()
        {
            try
            {
                using var db = IxreNor.Infrastructure.AppDbContextFactory.CreateDbContext();
                var s = await db.IdentitySettings.AsNoTracking()
                    .FirstOrDefaultAsync().ConfigureAwait(false);

                // An empty but non-null ArabicName is still chosen over EnglishName. A missing
                // settings row gives an empty name.
                var name = (s?.ArabicName ?? s?.EnglishName ?? string.Empty).Trim();
                if (!string.Equals(name, _lastTenantName, StringComparison.Ordinal))
                {
                    _lastTenantName = name;
                    Dispatcher.Invoke(() => TenantName = name);
                }

                // ✅ اللوقو من جدول المرفقات (جدول IdentityAttachment)
                // نقرأ آخر شعار مفعّل من الجدول بدلاً من IdentitySettings.LogoBytes
                byte[]? logoBytes = null;
                if (s != null)
                {
                    // Picks the newest active Logo attachment of this settings row, ordered by
                    // UpdatedAt or else CreatedAt, with the higher Id breaking ties. Only its
                    // bytes are loaded.
                    var attachmentLogoBytes = await db.IdentityAttachments
                        .AsNoTracking()
                        .Where(a => a.IdentitySettingsId == s.Id && a.Category == "Logo" && a.IsActive)
                        .OrderByDescending(a => a.UpdatedAt ?? a.CreatedAt)
                        .ThenByDescending(a => a.Id)
                        .Select(a => a.FileBytes)
                        .FirstOrDefaultAsync()
                        .ConfigureAwait(false);

                    // أولوية: مرفقات الترخيص أولاً، ثم الشعار القديم كـ fallback
                    if (attachmentLogoBytes is { Length: > 0 })
                        logoBytes = attachmentLogoBytes;
                    else if (s.LogoBytes is { Length: > 0 })
                        logoBytes = s.LogoBytes;
                }

                // Bytes that fail to decode fall through to the disk logo, just like missing
                // bytes.
                if (logoBytes is { Length: > 0 })
                {
                    // تحويل byte[] → ImageSource
                    var image = CreateImageSourceFromBytes(logoBytes);
                    if (image != null)
                    {
                        Dispatcher.Invoke(() => TenantLogoSource = image);
                        return;
                    }
                }

                // fallback: قراءة من الملف على القرص
                Dispatcher.Invoke(LoadLogoFromDiskSafe);
            }
            catch { /* تجاهل بهدوء */ }
        }

        /// <summary>
        /// الملف المعتمد في الإعدادات أو الافتراضي (مجلد Exports).
        /// </summary>
        private static string GetEffectiveLogoPath()
        {
            var p = Infrastructure.Configuration.ConfigStore.EffectiveOfficeLogoPath;
            if (!string.IsNullOrWhiteSpace(p))
                return p!;

            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Exports", "CurrentOfficeLogo.png");
        }

        /// <summary>
        /// Sets TenantLogoSource, so it must run on the UI thread. Every caller reaches it through
        /// the Dispatcher. If the effective file exists but cannot be decoded, it returns without
        /// trying the Assets/Brand fallback. If neither file exists, the current logo is kept.
        /// </summary>
        private void LoadLogoFromDiskSafe()
        {
            try
            {
                var effective = GetEffectiveLogoPath();
                if (System.IO.File.Exists(effective))
                {
                    var img = LoadBitmapNoLock(effective);
                    if (img != null) TenantLogoSource = img;
                    return;
                }

                var assetsFallback = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                    "Assets", "Brand", "logo.png");
                if (System.IO.File.Exists(assetsFallback))
                {
                    var img = LoadBitmapNoLock(assetsFallback);
                    if (img != null) TenantLogoSource = img;
                }
            }
            catch { /* تجاهل بهدوء */ }
        }

        /// <summary>
        /// FileShare.ReadWrite lets another process keep writing the file while it is read. OnLoad
        /// caching decodes the whole stream in EndInit, so the file handle is released when the
        /// using block ends. Freeze makes the image usable from any thread. Any failure returns
        /// null.
        /// </summary>
        private static BitmapImage? LoadBitmapNoLock(string path)
        {
            try
            {
                using var fs = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
                var bi = new BitmapImage();
                bi.BeginInit();
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.StreamSource = fs;
                bi.EndInit();
                bi.Freeze();
                return bi;
            }
            catch
            {
                return null;
            }
        }

        // بديل آمن لقراءة PNG شفاف في WPF: حاول WriteableBitmap أولاً ثم BitmapImage كـ fallback
        private static System.Windows.Media.ImageSource? CreateImageSourceFromBytes(byte[] bytes)
        {
            try
            {
                using var ms = new System.IO.MemoryStream(bytes, writable: false);
                var decoder = System.Windows.Media.Imaging.BitmapDecoder.Create(
                    ms,
                    System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat
                        | System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreColorProfile,
                    System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);

                if (decoder.Frames.Count == 0) return null;

                var wb = new System.Windows.Media.Imaging.WriteableBitmap(decoder.Frames[0]);
                wb.Freeze();
                return wb;
            }
            catch
            {
                try
                {
                    using var ms = new System.IO.MemoryStream(bytes, writable: false);
                    var bi = new System.Windows.Media.Imaging.BitmapImage();
                    bi.BeginInit();
                    bi.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    bi.CreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreImageCache;
                    bi.StreamSource = ms;
                    bi.EndInit();
                    bi.Freeze();
                    return bi;
                }
                catch
                {
                    return null;
                }
            }
        }

        // مراقب تغيير الشعار تلقائيًا
        private void TryAttachLogoWatcher()
        {
            // Watches only the logo file name inside its directory, using the path resolved when
            // the control loaded. A missing directory is created so the watcher can start before
            // the file exists. Any failure leaves _logoWatcher unset and the header without
            // automatic reloads.
            try
            {
                var effective = GetEffectiveLogoPath();
                var dir = System.IO.Path.GetDirectoryName(effective);
                var fileName = System.IO.Path.GetFileName(effective);
                if (string.IsNullOrWhiteSpace(dir) || string.IsNullOrWhiteSpace(fileName))
                    return;

                if (!System.IO.Directory.Exists(dir))
                    System.IO.Directory.CreateDirectory(dir);

                _logoWatcher = new System.IO.FileSystemWatcher(dir, fileName)
                {
                    NotifyFilter = System.IO.NotifyFilters.LastWrite
                                 | System.IO.NotifyFilters.FileName
                                 | System.IO.NotifyFilters.Size
                };
                _logoWatcher.Changed += LogoWatcher_OnChanged;
                _logoWatcher.Created += LogoWatcher_OnChanged;
                _logoWatcher.Renamed += LogoWatcher_OnRenamed;
                _logoWatcher.EnableRaisingEvents = true;
            }
            catch { /* تجاهل */ }
        }

        /// <summary>
        /// Watcher events arrive on worker threads, so the reload is queued on the Dispatcher. It
        /// waits 150 ms first, giving the writer time to finish before the file is read. Changes
        /// and creations both use this handler.
        /// </summary>
        private void LogoWatcher_OnChanged(object sender, FileSystemEventArgs e)
        {
            Dispatcher.InvokeAsync(async () =>
            {
                await System.Threading.Tasks.Task.Delay(150);
                LoadLogoFromDiskSafe();
            });
        }

        /// <summary>
        /// Handles a file renamed to or from the watched name the same way as a change: a delayed
        /// reload on the UI thread.
        /// </summary>
        private void LogoWatcher_OnRenamed(object sender, RenamedEventArgs e)
        {
            Dispatcher.InvokeAsync(async () =>
            {
                await System.Threading.Tasks.Task.Delay(150);
                LoadLogoFromDiskSafe();
            });
        }

        // DPs
        public static readonly System.Windows.DependencyProperty TenantNameProperty =
            System.Windows.DependencyProperty.Register(
                nameof(TenantName),
                typeof(string),
                typeof(SecondaryHeader),
                new System.Windows.PropertyMetadata(string.Empty));

        /// <summary>
        /// Bound by the Image in the XAML. Null shows no logo.
        /// </summary>
        public static readonly System.Windows.DependencyProperty TenantLogoSourceProperty =
            System.Windows.DependencyProperty.Register(
                nameof(TenantLogoSource),
                typeof(System.Windows.Media.ImageSource),
                typeof(SecondaryHeader),
                new System.Windows.PropertyMetadata(null));

        /// <summary>
        /// Set by the host. The control shows it under the office name but never assigns it.
        /// </summary>
        public static readonly System.Windows.DependencyProperty CurrentUserNameProperty =
            System.Windows.DependencyProperty.Register(
                nameof(CurrentUserName),
                typeof(string),
                typeof(SecondaryHeader),
                new System.Windows.PropertyMetadata(string.Empty));
    }
}
