/*
 * Text for the QuestPDF stand-in (not QuestPDF itself; see Api.cs): font registry and fallback,
 * a simple bidirectional run split, HarfBuzz shaping and the wrapping text element.
 *
 * Bidi model (deliberately small): every character is right-to-left (Hebrew/Arabic letters),
 * left-to-right (other letters and all digits, Arabic-Indic digits included) or neutral; a neutral
 * takes the direction of its strong neighbours when both agree, else the paragraph's. Runs get
 * levels (RTL paragraph: R=1, L=2; LTR paragraph: L=0, R=1) and are reordered by the usual
 * "reverse from the highest level down" rule; each run is shaped by HarfBuzz in its own direction,
 * which also joins Arabic letters and mirrors brackets. A paragraph's direction comes from the style
 * (DirectionFromRightToLeft / DirectionFromLeftToRight) or else its first strong character;
 * right-to-left paragraphs align right unless the text block sets an alignment.
 */
using System.Collections.Concurrent;
using HarfBuzzSharp;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using SkiaSharp;
using SkiaSharp.HarfBuzz;

namespace QuestPDF.Elements
{
    /// <summary>
    /// Turns styled spans into laid-out lines and paints them on the current canvas. Fonts resolves
    /// a family and weight to a typeface, trying registered fonts before system ones, and picks a
    /// fallback typeface per character. It also keeps SKFont objects and HarfBuzz shaping results
    /// in static caches shared by every element. TextElement flattens its spans to characters,
    /// splits them into paragraphs at newlines and wraps each paragraph greedily. Build then cuts
    /// every line into runs of one direction, style and typeface, puts them in visual order and
    /// shapes them. Measure and Draw walk the same cached lines starting from _first, which only
    /// Draw advances, so a block resumes on the next page where it stopped; Prepare clears that
    /// cache.
    /// </summary>
    internal enum SpanKind { Text, PageNumber, TotalPages }

    internal sealed class SpanDef
    {
        public string? Text;
        public SpanKind Kind;
        public TextStyle Style = TextStyle.Default;
    }

    /// <summary>A resolved span style.</summary>
    internal readonly record struct RStyle(float Size, SKColor Color, int Weight, string? Family, float LineHeight);

    internal sealed record Shaped(ushort[] Glyphs, SKPoint[] Points, float Width);

    internal static class Fonts
    {
        private static readonly object Gate = new();
        private static readonly Dictionary<string, List<SKTypeface>> Registered = new(StringComparer.OrdinalIgnoreCase);
        private static readonly ConcurrentDictionary<(string, int), (SKTypeface Face, bool FakeBold)> Resolved = new();
        private static readonly ConcurrentDictionary<(SKTypeface, int), SKTypeface> Fallbacks = new();
        private static readonly ConcurrentDictionary<(SKTypeface, float, bool), SKFont> FontCache = new();
        private static readonly ConcurrentDictionary<SKTypeface, SKShaper> Shapers = new();
        private static readonly ConcurrentDictionary<(string, SKTypeface, float, bool, bool), Shaped> ShapeCache = new();

        public static void Register(Stream stream, string? name)
        {
            using var ms = new MemoryStream();
            stream.CopyTo(ms); // the bytes are copied at once; the caller may close the stream
            SKTypeface? face;
            try { face = SKTypeface.FromData(SKData.CreateCopy(ms.ToArray())); } catch { face = null; }
            if (face == null) return;
            lock (Gate)
            {
                var family = name ?? face.FamilyName;
                if (!Registered.TryGetValue(family, out var list)) Registered[family] = list = new List<SKTypeface>();
                list.Add(face);
                Resolved.Clear();
            }
        }

        /// <summary>The typeface for a family and weight: registered, then system, then a font with Arabic.</summary>
        public static (SKTypeface Face, bool FakeBold) Resolve(string? family, int weight)
            => Resolved.GetOrAdd((family ?? "", weight), key =>
            {
                SKTypeface? face = null;
                lock (Gate)
                    if (Registered.TryGetValue(key.Item1, out var list) && list.Count > 0)
                        face = list.OrderBy(f => Math.Abs(f.FontWeight - key.Item2)).First();
                face ??= System(key.Item1, key.Item2) ?? System("DejaVu Sans", key.Item2)
                    ?? SKFontManager.Default.MatchCharacter(null, new SKFontStyle(key.Item2, 5, SKFontStyleSlant.Upright), null, 'ع')
                    ?? SKTypeface.Default;
                return (face, key.Item2 >= 600 && face.FontWeight < 600);
            });

        private static SKTypeface? System(string family, int weight)
        {
            if (string.IsNullOrWhiteSpace(family)) return null;
            var face = SKFontManager.Default.MatchFamily(family, new SKFontStyle(weight, 5, SKFontStyleSlant.Upright));
            return face != null && string.Equals(face.FamilyName, family, StringComparison.OrdinalIgnoreCase) ? face : null;
        }

        /// <summary>The primary typeface if it has the character, else a system font that does.</summary>
        public static SKTypeface For(SKTypeface primary, char c)
        {
            if (c <= ' ' || char.IsSurrogate(c)) return primary;
            return Fallbacks.GetOrAdd((primary, c), key =>
            {
                if (Font(key.Item1, 12f, false).ContainsGlyph(key.Item2)) return key.Item1;
                return SKFontManager.Default.MatchCharacter(null, key.Item1.FontStyle, null, key.Item2) ?? key.Item1;
            });
        }

        public static SKFont Font(SKTypeface face, float size, bool fakeBold)
            => FontCache.GetOrAdd((face, size, fakeBold), k => new SKFont(k.Item1, k.Item2) { Embolden = k.Item3, Subpixel = true });

        public static Shaped Shape(string text, SKTypeface face, float size, bool fakeBold, bool rtl)
        {
            if (ShapeCache.Count > 50_000) ShapeCache.Clear();
            return ShapeCache.GetOrAdd((text, face, size, fakeBold, rtl), k =>
            {
                var shaper = Shapers.GetOrAdd(face, f => new SKShaper(f));
                using var buffer = new HarfBuzzSharp.Buffer();
                buffer.AddUtf16(text);
                buffer.Direction = rtl ? Direction.RightToLeft : Direction.LeftToRight;
                buffer.GuessSegmentProperties();
                SKShaper.Result r;
                lock (shaper) r = shaper.Shape(buffer, Font(face, size, fakeBold));
                return new Shaped(r.Codepoints.Select(g => (ushort)g).ToArray(), r.Points, r.Width);
            });
        }
    }

    internal sealed record Frag(Shaped Shape, SKFont Font, SKColor Color, float X);

    internal sealed record Line(List<Frag> Frags, float Width, float Height, float Baseline, bool Rtl);

    /// <summary>A wrapping block of styled spans.</summary>
    internal sealed class TextElement : Element
    {
        public readonly List<SpanDef> Spans = new();
        public int? Align; // -1 left, 0 centre, 1 right
        public Func<TextStyle, TextStyle>? BlockStyle;
        private TextStyle _style = TextStyle.Default;
        private int _first;
        private (float W, int Page, int Total, List<Line> Lines)? _cache;

        public TextSpanDescriptor AddSpan(string? text, SpanKind kind)
        {
            var span = new SpanDef { Text = text, Kind = kind };
            Spans.Add(span);
            return new TextSpanDescriptor(span);
        }

        public override void Prepare(TextStyle style) { _style = BlockStyle?.Invoke(style) ?? style; _cache = null; }
        public override void Reset() => _first = 0;

        public override Plan Measure(float w, float h) => Walk(w, h, 0, 0, draw: false);
        public override void Draw(float x, float y, float w, float h) => Walk(w, h, x, y, draw: true);

        private Plan Walk(float w, float h, float x, float y0, bool draw)
        {
            var lines = Lines(w);
            if (lines.Count == 0) return new Plan(0, 0, Fit.Full);
            var maxW = lines.Max(l => l.Width);
            float y = 0;
            var i = _first;
            for (; i < lines.Count; i++)
            {
                var line = lines[i];
                if (y + line.Height > h + Ctx.Eps && !(Ctx.Force && i == _first)) break;
                if (draw) DrawLine(line, x, y0 + y, w);
                y += line.Height;
            }
            if (i == _first && i < lines.Count) return Plan.Wrap;
            if (draw) _first = i;
            return new Plan(maxW, y, i >= lines.Count ? Fit.Full : Fit.Partial);
        }

        private void DrawLine(Line line, float x, float y, float w)
        {
            var canvas = Ctx.Canvas;
            if (canvas == null) return;
            var align = Align ?? (line.Rtl ? 1 : -1);
            var lx = x + (align < 0 ? 0 : align == 0 ? (w - line.Width) / 2 : w - line.Width);
            foreach (var f in line.Frags)
            {
                if (f.Shape.Glyphs.Length == 0) continue;
                using var builder = new SKTextBlobBuilder();
                builder.AddPositionedRun(f.Shape.Glyphs, f.Font, f.Shape.Points);
                using var blob = builder.Build();
                using var paint = new SKPaint { Color = f.Color, IsAntialias = true };
                if (blob != null) canvas.DrawText(blob, lx + f.X, y + line.Baseline, paint);
            }
        }

        private RStyle Resolve(TextStyle s) => new(
            s.Size ?? 12f, Ctx.Color(s.Color), s.Weight ?? 400, s.Family, s.LineHeightFactor ?? 1f);

        private static TextStyle Merge(TextStyle a, TextStyle b) => new()
        {
            Size = b.Size ?? a.Size, Color = b.Color ?? a.Color, Weight = b.Weight ?? a.Weight,
            Family = b.Family ?? a.Family, LineHeightFactor = b.LineHeightFactor ?? a.LineHeightFactor, Rtl = b.Rtl ?? a.Rtl,
        };

        private static bool Invisible(char c)
            => c is '\u200E' or '\u200F' or '\uFEFF' or '\r' || c is >= '\u202A' and <= '\u202E' || c is >= '\u2066' and <= '\u2069';

        private List<Line> Lines(float w)
        {
            if (_cache is { } c && Math.Abs(c.W - w) < 0.001f && c.Page == Ctx.Page && c.Total == Ctx.TotalPages) return c.Lines;
            var styles = Spans.Select(s => Resolve(Merge(_style, s.Style))).ToArray();
            var chars = new List<(char C, int S)>();
            for (var si = 0; si < Spans.Count; si++)
            {
                var text = Spans[si].Kind switch
                {
                    SpanKind.PageNumber => Ctx.Page.ToString(),
                    SpanKind.TotalPages => (Ctx.TotalPages > 0 ? Ctx.TotalPages : Ctx.Page).ToString(),
                    _ => Spans[si].Text ?? "",
                };
                foreach (var ch in text)
                    if (!Invisible(ch)) chars.Add((ch == '\t' ? ' ' : ch, si));
            }
            var lines = new List<Line>();
            if (chars.Count > 0)
            {
                var start = 0;
                for (var i = 0; i <= chars.Count; i++)
                {
                    if (i < chars.Count && chars[i].C != '\n') continue;
                    var para = chars.GetRange(start, i - start);
                    var rtl = _style.Rtl ?? para.Select(p => Class(p.C)).FirstOrDefault(k => k != 0) == 1;
                    Wrap(para, styles, rtl, w, lines, i < chars.Count ? chars[i].S : chars[^1].S);
                    start = i + 1;
                }
            }
            _cache = (w, Ctx.Page, Ctx.TotalPages, lines);
            return lines;
        }

        /// <summary>Greedy word wrap of one paragraph; words longer than the width are cut.</summary>
        private static void Wrap(List<(char C, int S)> para, RStyle[] styles, bool rtl, float w, List<Line> lines, int lastStyle)
        {
            if (para.Count == 0) { lines.Add(Build(para, styles, rtl, lastStyle)); return; }
            var words = new List<List<(char C, int S)>>();
            foreach (var p in para)
            {
                if (words.Count == 0 || (p.C != ' ' && words[^1][^1].C == ' ')) words.Add(new());
                words[^1].Add(p);
            }
            var line = new List<(char C, int S)>();
            float Width(List<(char C, int S)> t) => Build(Trim(t), styles, rtl, lastStyle).Width;
            foreach (var word in words)
            {
                var candidate = line.Concat(word).ToList();
                if (line.Count == 0 || Width(candidate) <= w + Ctx.Eps) { line = candidate; }
                else { lines.Add(Build(Trim(line), styles, rtl, lastStyle)); line = word.ToList(); }
                while (Width(line) > w + Ctx.Eps && Trim(line).Count > 1)
                {
                    var n = 1;
                    while (n < line.Count && Width(line.GetRange(0, n + 1)) <= w + Ctx.Eps) n++;
                    lines.Add(Build(line.GetRange(0, n), styles, rtl, lastStyle));
                    line = line.GetRange(n, line.Count - n);
                }
            }
            lines.Add(Build(Trim(line), styles, rtl, lastStyle));
        }

        private static List<(char C, int S)> Trim(List<(char C, int S)> t)
        {
            var n = t.Count;
            while (n > 0 && t[n - 1].C == ' ') n--;
            return n == t.Count ? t : t.GetRange(0, n);
        }

        /// <summary>1 = right-to-left letter, 2 = left-to-right letter or digit, 0 = neutral.</summary>
        private static int Class(char c)
        {
            // Both ASCII and Arabic-Indic digits count as strong left-to-right here, whereas the
            // Unicode Bidirectional Algorithm gives them the weak types EN and AN and resolves
            // them from their context.
            if (c is >= '\u0660' and <= '\u0669' or >= '\u06F0' and <= '\u06F9') return 2;
            if (c is >= '\u0590' and <= '\u08FF' or >= '\uFB1D' and <= '\uFDFF' or >= '\uFE70' and <= '\uFEFE')
                return char.IsLetter(c) || char.GetUnicodeCategory(c) is System.Globalization.UnicodeCategory.NonSpacingMark ? 1 : 0;
            return char.IsLetterOrDigit(c) ? 2 : 0;
        }

        /// <summary>Splits a line into directional/style/font runs, orders them visually and shapes them.</summary>
        private static Line Build(List<(char C, int S)> chars, RStyle[] styles, bool rtl, int lastStyle)
        {
            var n = chars.Count;
            var dir = new int[n];
            for (var i = 0; i < n; i++) dir[i] = Class(chars[i].C);
            var baseDir = rtl ? 1 : 2;
            var prev = new int[n];
            for (int i = 0, last = baseDir; i < n; i++) { prev[i] = last; if (dir[i] != 0) last = dir[i]; }
            for (int i = n - 1, next = baseDir; i >= 0; i--)
            {
                var own = dir[i];
                if (own == 0) dir[i] = prev[i] == next ? next : baseDir;
                else next = own;
            }

            var runs = new List<(int Level, int S, SKTypeface Face, bool Fake, string Text)>();
            for (var i = 0; i < n;)
            {
                var st = styles[chars[i].S];
                var (primary, fake) = Fonts.Resolve(st.Family, st.Weight);
                var face = Fonts.For(primary, chars[i].C);
                var j = i + 1;
                while (j < n && dir[j] == dir[i] && chars[j].S == chars[i].S && Fonts.For(primary, chars[j].C) == face) j++;
                var level = rtl ? (dir[i] == 1 ? 1 : 2) : (dir[i] == 1 ? 1 : 0);
                runs.Add((level, chars[i].S, face, fake && face == primary, new string(chars.GetRange(i, j - i).Select(p => p.C).ToArray())));
                i = j;
            }
            // Reverse any maximal sequence at or above each level, from the highest down to 1.
            for (var lvl = runs.Count == 0 ? 0 : runs.Max(r => r.Level); lvl >= 1; lvl--)
                for (var i = 0; i < runs.Count;)
                {
                    if (runs[i].Level < lvl) { i++; continue; }
                    var j = i;
                    while (j < runs.Count && runs[j].Level >= lvl) j++;
                    runs.Reverse(i, j - i);
                    i = j;
                }

            var frags = new List<Frag>();
            float x = 0, height = 0, baseline = 0;
            void Metrics(RStyle st, SKFont font)
            {
                var m = font.Metrics;
                var natural = m.Descent - m.Ascent;
                var lh = natural * st.LineHeight;
                height = Math.Max(height, lh);
                baseline = Math.Max(baseline, (lh - natural) / 2 - m.Ascent);
            }
            foreach (var r in runs)
            {
                var st = styles[r.S];
                var font = Fonts.Font(r.Face, st.Size, r.Fake);
                var shaped = Fonts.Shape(r.Text, r.Face, st.Size, r.Fake, r.Level % 2 == 1);
                frags.Add(new Frag(shaped, font, st.Color, x));
                x += shaped.Width;
                Metrics(st, font);
            }
            if (runs.Count == 0 && styles.Length > 0)
            {
                var st = styles[Math.Clamp(lastStyle, 0, styles.Length - 1)];
                var (face, fake) = Fonts.Resolve(st.Family, st.Weight);
                Metrics(st, Fonts.Font(face, st.Size, fake));
            }
            return new Line(frags, x, height, baseline, rtl);
        }
    }
}
