/*
 * Builds the shared brand header. Dependency properties carry the tagline, the logo image and a
 * main-or-inner flag, and changing the flag resizes, mirrors and styles the logo element named in
 * markup. The default logo is loaded once from an application resource when the class is set up,
 * and a failed load leaves the logo empty instead of throwing. After load and on every resize, the
 * tagline text block is found by matching its text to Tagline, reset to 16 points and stepped down
 * toward 12 points until it fits under the logo. Every layout step swallows its own exceptions, so
 * a missing named element only skips that adjustment.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace IxreNor.Controls
{
    /// <summary>
    /// رأس موحّد للهوية المؤسسية.
    /// يعرض الشعار مع الشعار التعريفي.
    /// </summary>
    public partial class BrandHeader : UserControl
    {
        private bool _taglineRetryQueued;
        /// <summary>
        /// Default tagline used when markup sets none. FindTaglineBlock locates the text block by
        /// comparing its text against this property, so the displayed text must equal it after
        /// trimming.
        /// </summary>
        public static readonly DependencyProperty TaglineProperty =
            DependencyProperty.Register(
                nameof(Tagline),
                typeof(string),
                typeof(BrandHeader),
                new PropertyMetadata("إدارة شاملة لمكتب المحاماة"));

        /// <summary>
        /// CreateDefaultLogo runs once, when this static field is initialized. Every BrandHeader
        /// without its own LogoSource therefore shares the same frozen bitmap, or null if loading
        /// failed.
        /// </summary>
        public static readonly DependencyProperty LogoSourceProperty =
            DependencyProperty.Register(
                nameof(LogoSource),
                typeof(ImageSource),
                typeof(BrandHeader),
                new PropertyMetadata(CreateDefaultLogo()));

        public static readonly DependencyProperty IsMainHeaderProperty =
            DependencyProperty.Register(
                nameof(IsMainHeader),
                typeof(bool),
                typeof(BrandHeader),
                new PropertyMetadata(false, OnIsMainHeaderChanged));

        /// <summary>
        /// Runs only when IsMainHeader actually changes, which is why the constructor also calls
        /// UpdateLogoScale for the default value of false.
        /// </summary>
        private static void OnIsMainHeaderChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is BrandHeader header)
            {
                header.UpdateLogoScale();
            }
        }

        private static ImageSource? CreateDefaultLogo()
        {
            try
            {
                var uri = new Uri("pack://application:,,,/IxreNor;component/Assets/Brand/logo.png", UriKind.Absolute);
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.UriSource = uri;
                // OnLoad decodes the whole image during EndInit, and IgnoreImageCache reads the
                // resource afresh instead of reusing a cached copy; both must be set between
                // BeginInit and EndInit.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                bmp.EndInit();
                // Freezing makes the shared default immutable, so one bitmap can serve every
                // instance and be used across threads.
                if (bmp.CanFreeze) bmp.Freeze();
                return bmp;
            }
            catch
            {
                return null; // يترك مساحة فارغة بدون كسر
            }
        }

        public string Tagline
        {
            get => (string)GetValue(TaglineProperty);
            set => SetValue(TaglineProperty, value);
        }

        public ImageSource? LogoSource
        {
            get => (ImageSource?)GetValue(LogoSourceProperty);
            set => SetValue(LogoSourceProperty, value);
        }

        public bool IsMainHeader
        {
            get => (bool)GetValue(IsMainHeaderProperty);
            set => SetValue(IsMainHeaderProperty, value);
        }

        public BrandHeader()
        {
            InitializeComponent();
            // تعيين الحجم والقياس بناءً على القيمة الأولية
            UpdateLogoScale();
            // تطبيق تعديلات آمنة (حجم/قياس) فور التحميل وبعد تغيّر الحجم
            Loaded += (_, __) => EnsureTaglineFitsSafe();
            SizeChanged += (_, __) => EnsureTaglineFitsSafe();
        }

        private void UpdateLogoScale()
        {
            try
            {
                if (FindName("LogoScaleTransform") is System.Windows.Media.ScaleTransform tr)
                {
                    tr.ScaleX = -1; // جعل اتجاه الشعار من اليمين لليسار
                    tr.ScaleY = 1;
                }

                if (FindName("LogoImage") is Image img)
                {
                    var innerTopMargin = new System.Windows.Thickness(0, 4, 0, 0);
                    // The main header uses a 260 by 96 logo with an 8-unit top margin, and inner
                    // pages use 140 by 52 with a 4-unit top margin. EnsureTaglineFitsSafe
                    // subtracts the logo's rendered height from the space left for the tagline.
                    if (IsMainHeader)
                    {
                        img.Width = 260;
                        img.Height = 96;
                        img.Margin = new System.Windows.Thickness(0, 8, 0, 0);
                    }
                    else
                    {
                        img.Width = 140;
                        img.Height = 52;
                        img.Margin = innerTopMargin;
                    }
                }

                // The drop shadow follows the same flag, so it appears only on the main header and
                // is removed when switching back to an inner page.
                ApplyLogoVisualRefinements(IsMainHeader);
            }
            catch { }
        }

        private void ApplyLogoVisualRefinements(bool enableEnhancements)
        {
            try
            {
                if (FindName("LogoImage") is Image img)
                {
                    // High-quality scaling is applied for both header sizes; only the effect
                    // depends on the flag.
                    RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
                    if (enableEnhancements)
                    {
                        img.Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 8, ShadowDepth = 0, Opacity = 0.3 };
                    }
                    else
                    {
                        img.Effect = null;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// يجعل حجم نص الشعار التعريفي يتلاءم مع الارتفاع المتاح دون أي تحريك/قياس.
        /// </summary>
        private void EnsureTaglineFitsSafe()
        {
            try
            {
                var tb = FindTaglineBlock();
                if (tb is null) return;

                const double startFontSize = 16.0;
                const double minFontSize = 12.0;
                const double step = 0.5;
                // Resetting to the start size on every call lets the text grow back after the
                // header gets taller, since the loop below only shrinks it.
                tb.FontSize = startFontSize;
                tb.UpdateLayout();

                // Before layout has run, the heights are zero and cannot be measured, so the check
                // is queued on the dispatcher once and retried after layout; later resizes run it again.
                if (ActualHeight <= 0 || tb.ActualHeight <= 0)
                {
                    if (!_taglineRetryQueued)
                    {
                        _taglineRetryQueued = true;
                        Dispatcher.BeginInvoke(new Action(EnsureTaglineFitsSafe), DispatcherPriority.Loaded);
                    }
                    return;
                }
                _taglineRetryQueued = false;

                var logoHeight = (FindName("LogoImage") as FrameworkElement)?.ActualHeight ?? 0;
                const double innerMarginT = 10 * 2; // 10+10 اعلى/اسفل في داخل المربع
                const double outerMargin = 8;       // هامش علوي في العنصر الداخلي
                // Example: a 150-unit header with the 96-unit main logo leaves 150 - 96 - 20 - 8 =
                // 26 units. A negative result is clamped to 0, which drives the font straight down
                // to the minimum.
                var available = Math.Max(0, ActualHeight - logoHeight - innerMarginT - outerMargin);
                // Each pass takes 0.5 point off and forces a layout so that ActualHeight reflects
                // the new size. Going from 16 to 12 takes at most eight passes, and the loop stops
                // at 12 even if the text still overflows.
                while (tb.ActualHeight > available && tb.FontSize > minFontSize)
                {
                    tb.FontSize = Math.Max(minFontSize, tb.FontSize - step);
                    tb.UpdateLayout();
                }
            }
            catch { }
        }

        /// <summary>
        /// يُرجع عنصر TextBlock الذي يطابق نص الشعار التعريفي.
        /// </summary>
        private TextBlock? FindTaglineBlock()
        {
            try
            {
                // Matches on trimmed text compared ordinally with Tagline. A block with empty or
                // whitespace text never matches, and the first match in search order is returned.
                return FindChild<TextBlock>(this, tb =>
                {
                    try
                    {
                        var text = tb.Text?.Trim();
                        var tagline = (Tagline ?? string.Empty).Trim();
                        return !string.IsNullOrEmpty(text) && string.Equals(text, tagline, StringComparison.Ordinal);
                    }
                    catch { return false; }
                });
            }
            catch { return null; }
        }

        /// <summary>
        /// بحث عام في الشجرة المرئية/المنطقية عن أول عنصر من النوع المطلوب يحقق الشرط.
        /// </summary>
        private static T? FindChild<T>(DependencyObject? parent, Func<T, bool>? predicate = null)
            where T : DependencyObject
        {
            if (parent is null) return null;

            // 1) بحث في الشجرة المرئية للعناصر المرئية (تشمل عناصر القوالب)
            if (parent is Visual || parent is System.Windows.Media.Media3D.Visual3D)
            {
                // Searches depth first: each visual child is tested, then its subtree, before
                // moving on. The logical tree is walked afterwards, so content not yet in the
                // visual tree can still be found.
                int count = VisualTreeHelper.GetChildrenCount(parent);
                for (int i = 0; i < count; i++)
                {
                    var child = VisualTreeHelper.GetChild(parent, i);
                    if (child is T match && (predicate is null || predicate(match)))
                        return match;

                    var deeper = FindChild<T>(child, predicate);
                    if (deeper != null) return deeper;
                }
            }

            // 2) بحث في الشجرة المنطقية
            foreach (var child in LogicalTreeHelper.GetChildren(parent))
            {
                // The logical tree can yield items that are not dependency objects, such as plain
                // strings, and these are skipped.
                if (child is not DependencyObject dep) continue;
                if (dep is T match && (predicate is null || predicate(match)))
                    return match;

                var deeper = FindChild<T>(dep, predicate);
                if (deeper != null) return deeper;
            }

            // Returns null only when nothing in either tree matches.
            return null;
        }
    }
}
