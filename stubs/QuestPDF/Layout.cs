/*
 * Box layout and pagination for the QuestPDF stand-in (not QuestPDF itself; see Api.cs).
 *
 * Every element answers Measure(width, height) without changing anything: Full (all of it fits,
 * with this size), Partial (part of it fits; the rest goes to the next page) or Wrap (nothing fits
 * here). Draw(x, y, width, height) paints what fits and moves the element's own progress on
 * (columns remember the next item, tables the next row, text the next line). Documents are laid out
 * twice: a first pass without a canvas counts the pages (for TotalPages), then Reset() rewinds all
 * progress and the second pass paints into SKDocument.CreatePdf. When content does not fit even on
 * an empty page, the page is laid out in "force" mode, where leaves draw clipped instead of wrapping,
 * so an oversized item can never stall the page loop.
 */
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Elements
{
    internal enum Fit { Full, Partial, Wrap }

    internal readonly record struct Plan(float W, float H, Fit Kind)
    {
        public static Plan Wrap => new(0, 0, Fit.Wrap);
    }

    /// <summary>Per-thread state of the page being laid out.</summary>
    internal static class Ctx
    {
        [ThreadStatic] public static SKCanvas? Canvas;
        [ThreadStatic] public static int Page;
        [ThreadStatic] public static int TotalPages;
        [ThreadStatic] public static bool Force;
        public const float Big = 1_000_000f;
        public const float Eps = 0.01f;

        public static SKColor Color(string? hex)
            => hex != null && SKColor.TryParse(hex.Trim(), out var c) ? c : SKColors.Black;

        public static void Fill(float x, float y, float w, float h, string? color)
        {
            if (Canvas == null || w <= 0 || h <= 0) return;
            using var paint = new SKPaint { Color = Color(color), IsAntialias = true, Style = SKPaintStyle.Fill };
            Canvas.DrawRect(x, y, w, h, paint);
        }
    }

    internal abstract class Element
    {
        public abstract Plan Measure(float w, float h);
        public abstract void Draw(float x, float y, float w, float h);
        protected virtual IEnumerable<Element> Kids => Array.Empty<Element>();
        public virtual void Prepare(TextStyle style) { foreach (var k in Kids) k.Prepare(style); }
        public virtual void Reset() { foreach (var k in Kids) k.Reset(); }
    }

    /// <summary>The IContainer implementation: a slot holding at most one child.</summary>
    internal class Slot : Element, IContainer
    {
        public Element? Child;
        public Element? Owner;
        protected override IEnumerable<Element> Kids => Child == null ? Array.Empty<Element>() : new[] { Child };
        public override Plan Measure(float w, float h) => Child?.Measure(w, h) ?? new Plan(0, 0, Fit.Full);
        public override void Draw(float x, float y, float w, float h) => Child?.Draw(x, y, w, h);
    }

    internal sealed class TableCell : Slot, ITableCellContainer
    {
        public int Span = 1, Col;
    }

    /// <summary>An element with one inner slot; by default it passes everything through.</summary>
    internal abstract class Wrapper : Element
    {
        public readonly Slot Inner = new();
        protected Wrapper() => Inner.Owner = this;
        protected override IEnumerable<Element> Kids => new[] { Inner };
        public override Plan Measure(float w, float h) => Inner.Measure(w, h);
        public override void Draw(float x, float y, float w, float h) => Inner.Draw(x, y, w, h);
    }

    internal sealed class StyleElement(Func<TextStyle, TextStyle> f) : Wrapper
    {
        public override void Prepare(TextStyle style) => Inner.Prepare(f(style));
    }

    internal sealed class BackgroundElement(string color) : Wrapper
    {
        public override void Draw(float x, float y, float w, float h) { Ctx.Fill(x, y, w, h, color); Inner.Draw(x, y, w, h); }
    }

    internal sealed class BorderElement(float l, float t, float r, float b) : Wrapper
    {
        public string Color = "#000000";
        public override void Draw(float x, float y, float w, float h)
        {
            Inner.Draw(x, y, w, h);
            Ctx.Fill(x - l / 2, y - t / 2, l, h + t / 2 + b / 2, Color);
            Ctx.Fill(x + w - r / 2, y - t / 2, r, h + t / 2 + b / 2, Color);
            Ctx.Fill(x - l / 2, y - t / 2, w + l / 2 + r / 2, t, Color);
            Ctx.Fill(x - l / 2, y + h - b / 2, w + l / 2 + r / 2, b, Color);
        }
    }

    internal sealed class PaddingElement(float l, float t, float r, float b) : Wrapper
    {
        public override Plan Measure(float w, float h)
        {
            if ((w < l + r || h < t + b) && !Ctx.Force) return Plan.Wrap;
            var p = Inner.Measure(Math.Max(0, w - l - r), Math.Max(0, h - t - b));
            return p.Kind == Fit.Wrap ? p : new Plan(p.W + l + r, p.H + t + b, p.Kind);
        }
        public override void Draw(float x, float y, float w, float h)
            => Inner.Draw(x + l, y + t, Math.Max(0, w - l - r), Math.Max(0, h - t - b));
    }

    /// <summary>Width/Height/MinHeight/MaxWidth and friends.</summary>
    internal sealed class ConstraintElement : Wrapper
    {
        public float? MinW, MaxW, MinH, MaxH;
        public override Plan Measure(float w, float h)
        {
            if (((MinW ?? 0) > w + Ctx.Eps || (MinH ?? 0) > h + Ctx.Eps) && !Ctx.Force) return Plan.Wrap;
            var p = Inner.Measure(Math.Min(w, MaxW ?? w), Math.Min(h, MaxH ?? h));
            if (p.Kind == Fit.Wrap)
            {
                if (MaxH == null && !Ctx.Force) return p;
                p = new Plan(0, 0, Fit.Full); // fixed height: content is clipped rather than moved
            }
            var rw = Math.Min(w, Math.Clamp(p.W, MinW ?? 0, MaxW ?? float.MaxValue));
            var rh = Math.Min(h, Math.Clamp(p.H, MinH ?? 0, MaxH ?? float.MaxValue));
            return new Plan(rw, rh, p.Kind);
        }
        public override void Draw(float x, float y, float w, float h)
            => Inner.Draw(x, y, Math.Min(w, MaxW ?? w), Math.Min(h, MaxH ?? h));
    }

    /// <summary>Horizontal (0 left, 0.5 centre, 1 right) and/or vertical alignment.</summary>
    internal sealed class AlignElement(float? hx, float? vy) : Wrapper
    {
        public override void Draw(float x, float y, float w, float h)
        {
            var p = Inner.Measure(w, h);
            if (p.Kind == Fit.Wrap) p = new Plan(w, h, Fit.Full);
            var cw = hx.HasValue ? Math.Min(p.W, w) : w;
            var ch = vy.HasValue ? Math.Min(p.H, h) : h;
            Inner.Draw(x + (w - cw) * (hx ?? 0), y + (h - ch) * (vy ?? 0), cw, ch);
        }
    }

    /// <summary>ShowEntire (min = infinity) and EnsureSpace(min).</summary>
    internal sealed class KeepElement(float min) : Wrapper
    {
        public override Plan Measure(float w, float h)
        {
            var p = Inner.Measure(w, h);
            return p.Kind == Fit.Partial && h < min && !Ctx.Force ? Plan.Wrap : p;
        }
    }

    internal sealed class LineElement(float size) : Element
    {
        public string Color = "#000000";
        public override Plan Measure(float w, float h)
            => size > h + Ctx.Eps && !Ctx.Force ? Plan.Wrap : new Plan(w, size, Fit.Full);
        public override void Draw(float x, float y, float w, float h) => Ctx.Fill(x, y, w, size, Color);
    }

    internal sealed class ImageElement(byte[]? data) : Element
    {
        public ImageScaling Scaling = ImageScaling.FitWidth;
        private SKImage? _image;
        private bool _loaded;

        private SKImage? Image
        {
            get
            {
                if (_loaded) return _image;
                _loaded = true;
                try { if (data is { Length: > 0 }) _image = SKImage.FromEncodedData(data); } catch { _image = null; }
                return _image;
            }
        }

        private (float W, float H) Size(float w, float h)
        {
            var img = Image;
            if (img == null || img.Width <= 0 || img.Height <= 0) return (0, 0);
            float iw = img.Width, ih = img.Height;
            var s = Scaling switch
            {
                ImageScaling.FitHeight => h / ih,
                ImageScaling.FitWidth => w / iw,
                _ => Math.Min(w / iw, h / ih),
            };
            if (ih * s > h || iw * s > w) s = Math.Min(w / iw, h / ih);
            return Scaling == ImageScaling.Resize ? (w, h) : (iw * s, ih * s);
        }

        public override Plan Measure(float w, float h) { var (sw, sh) = Size(w, h); return new Plan(sw, sh, Fit.Full); }

        public override void Draw(float x, float y, float w, float h)
        {
            var (sw, sh) = Size(w, h);
            if (Ctx.Canvas == null || Image == null || sw <= 0 || sh <= 0) return;
            using var paint = new SKPaint { IsAntialias = true };
            Ctx.Canvas.DrawImage(Image, new SKRect(x, y, x + sw, y + sh), new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear), paint);
        }
    }

    /// <summary>Items stacked vertically; page breaks fall between items (or inside a splittable item).</summary>
    internal sealed class ColumnElement : Element
    {
        public readonly List<Slot> Items = new();
        public float Spacing;
        private int _next;
        protected override IEnumerable<Element> Kids => Items;
        public override void Reset() { _next = 0; base.Reset(); }

        public override Plan Measure(float w, float h) => Walk(w, h, 0, 0, draw: false);
        public override void Draw(float x, float y, float w, float h) => Walk(w, h, x, y, draw: true);

        private Plan Walk(float w, float h, float x, float y0, bool draw)
        {
            float y = 0, maxW = 0;
            var any = false;
            for (var i = _next; i < Items.Count; i++)
            {
                var top = any ? y + Spacing : y;
                var p = h - top < -Ctx.Eps ? Plan.Wrap : Items[i].Measure(w, Math.Max(0, h - top));
                if (p.Kind == Fit.Wrap) return any ? new Plan(maxW, y, Fit.Partial) : Plan.Wrap;
                if (p.Kind == Fit.Full && p.H <= 0 && p.W <= 0)
                {
                    if (draw) { Items[i].Draw(x, y0 + y, w, 0); _next = i + 1; }
                    continue; // empty items take no spacing
                }
                if (draw) Items[i].Draw(x, y0 + top, w, p.H);
                y = top + p.H; any = true; maxW = Math.Max(maxW, p.W);
                if (p.Kind == Fit.Partial) return new Plan(maxW, y, Fit.Partial);
                if (draw) _next = i + 1;
            }
            return new Plan(maxW, y, Fit.Full);
        }
    }

    /// <summary>Items laid left to right in one band; a row is never split across pages.</summary>
    internal sealed class RowElement : Element
    {
        public const int Relative = 0, Constant = 1, Auto = 2;
        private readonly List<(int Kind, float Size, Slot Slot)> _items = new();
        public float Spacing;
        protected override IEnumerable<Element> Kids => _items.Select(i => (Element)i.Slot);

        public IContainer Add(int kind, float size) { var s = new Slot(); _items.Add((kind, size, s)); return s; }

        private float[] Widths(float w)
        {
            var widths = new float[_items.Count];
            float used = Spacing * Math.Max(0, _items.Count - 1), weights = 0;
            for (var i = 0; i < _items.Count; i++)
            {
                var (kind, size, slot) = _items[i];
                if (kind == Constant) widths[i] = size;
                else if (kind == Auto) widths[i] = Math.Min(slot.Measure(Math.Max(0, w - used), Ctx.Big).W, Math.Max(0, w - used));
                else { weights += size; continue; }
                used += widths[i];
            }
            var free = Math.Max(0, w - used);
            for (var i = 0; i < _items.Count; i++)
                if (_items[i].Kind == Relative) widths[i] = weights > 0 ? free * _items[i].Size / weights : 0;
            return widths;
        }

        public override Plan Measure(float w, float h)
        {
            var widths = Widths(w);
            float height = 0;
            for (var i = 0; i < _items.Count; i++)
            {
                var p = _items[i].Slot.Measure(widths[i], h);
                if (p.Kind != Fit.Full && !Ctx.Force) return Plan.Wrap;
                height = Math.Max(height, p.Kind == Fit.Wrap ? h : p.H);
            }
            var total = widths.Sum() + Spacing * Math.Max(0, _items.Count - 1);
            return new Plan(_items.Any(i => i.Kind == Relative) ? w : Math.Min(w, total), height, Fit.Full);
        }

        public override void Draw(float x, float y, float w, float h)
        {
            var widths = Widths(w);
            for (var i = 0; i < _items.Count; i++)
            {
                _items[i].Slot.Draw(x, y, widths[i], h);
                x += widths[i] + Spacing;
            }
        }
    }

    /// <summary>Cells placed row-major; rows never split; the header repeats on every page.</summary>
    internal sealed class TableElement : Element
    {
        public readonly List<(bool Relative, float Size)> Columns = new();
        public readonly List<TableCell> HeaderCells = new(), Cells = new();
        private List<List<TableCell>>? _headerRows, _rows;
        private int _next;
        protected override IEnumerable<Element> Kids => HeaderCells.Concat(Cells);
        public override void Reset() { _next = 0; base.Reset(); }

        /// <summary>
        /// Cells are placed strictly row-major, using only their column span (clamped to the column
        /// count), wrapping to a new row when the span would overflow. Real QuestPDF tables also
        /// accept explicit row and column positions and row spans, which this grouping does not
        /// model.
        /// </summary>
        private List<List<TableCell>> Group(List<TableCell> cells)
        {
            var rows = new List<List<TableCell>>();
            var n = Math.Max(1, Columns.Count);
            var col = n;
            foreach (var c in cells)
            {
                var span = Math.Min(c.Span, n);
                if (col + span > n) { rows.Add(new List<TableCell>()); col = 0; }
                c.Col = col; c.Span = span; rows[^1].Add(c);
                col += span;
            }
            return rows;
        }

        private float[] ColumnX(float w)
        {
            float fixedW = Columns.Where(c => !c.Relative).Sum(c => c.Size), weights = Columns.Where(c => c.Relative).Sum(c => c.Size);
            var xs = new float[Columns.Count + 1];
            for (var i = 0; i < Columns.Count; i++)
                xs[i + 1] = xs[i] + (Columns[i].Relative ? (weights > 0 ? Math.Max(0, w - fixedW) * Columns[i].Size / weights : 0) : Columns[i].Size);
            return xs;
        }

        private static float RowHeight(List<TableCell> row, float[] xs)
            => row.Count == 0 ? 0 : row.Max(c => { var p = c.Measure(xs[c.Col + c.Span] - xs[c.Col], Ctx.Big); return p.Kind == Fit.Wrap ? 0 : p.H; });

        public override Plan Measure(float w, float h) => Walk(w, h, 0, 0, draw: false);
        public override void Draw(float x, float y, float w, float h) => Walk(w, h, x, y, draw: true);

        private Plan Walk(float w, float h, float x, float y0, bool draw)
        {
            if (Columns.Count == 0) return new Plan(0, 0, Fit.Full);
            _headerRows ??= Group(HeaderCells);
            _rows ??= Group(Cells);
            var xs = ColumnX(w);
            float y = 0;
            foreach (var row in _headerRows)
            {
                foreach (var c in row) c.Reset(); // the header is drawn again on every page
                var rh = RowHeight(row, xs);
                if (draw) DrawRow(row, xs, x, y0 + y, rh);
                y += rh;
            }
            if (y > h + Ctx.Eps && !Ctx.Force) return Plan.Wrap;
            var placed = 0;
            for (var i = _next; i < _rows.Count; i++)
            {
                var rh = RowHeight(_rows[i], xs);
                if (y + rh > h + Ctx.Eps && !(Ctx.Force && placed == 0)) break;
                if (draw) { DrawRow(_rows[i], xs, x, y0 + y, rh); _next = i + 1; }
                y += rh; placed++;
            }
            var done = (draw ? _next : _next + placed) >= _rows.Count;
            if (placed == 0 && !done) return Plan.Wrap;
            return new Plan(w, Math.Min(y, Math.Max(h, 0)), done ? Fit.Full : Fit.Partial);
        }

        private static void DrawRow(List<TableCell> row, float[] xs, float x, float y, float rh)
        {
            foreach (var c in row) c.Draw(x + xs[c.Col], y, xs[c.Col + c.Span] - xs[c.Col], rh);
        }
    }

    /// <summary>Runs the page loop for every page set, once to count pages and once to paint.</summary>
    internal static class Renderer
    {
        public static int Paginate(List<PageDescriptor> pages) => Run(pages, null, 0);

        public static void Render(List<PageDescriptor> pages, int total, Stream stream)
        {
            using var doc = SKDocument.CreatePdf(stream, new SKDocumentPdfMetadata { Producer = "QuestPDF stand-in (SkiaSharp)", Creation = DateTime.Now })
                ?? throw new InvalidOperationException("SkiaSharp could not create a PDF document.");
            Run(pages, doc, total);
            doc.Close();
        }

        private static int Run(List<PageDescriptor> pages, SKDocument? doc, int total)
        {
            Ctx.TotalPages = total;
            var pageNo = 0;
            try
            {
                foreach (var page in pages)
                {
                    var style = page.Style?.Invoke(TextStyle.Default) ?? TextStyle.Default;
                    foreach (var s in new[] { page.HeaderSlot, page.ContentSlot, page.FooterSlot }) { s.Prepare(style); s.Reset(); }
                    float m = page.MarginValue, pw = page.PageSize.Width, ph = page.PageSize.Height, w = pw - 2 * m;
                    for (var guard = 0; guard < 10_000; guard++)
                    {
                        pageNo++;
                        Ctx.Page = pageNo;
                        page.HeaderSlot.Reset(); page.FooterSlot.Reset();
                        Ctx.Force = true;
                        var hh = page.HeaderSlot.Measure(w, ph - 2 * m).H;
                        var fh = page.FooterSlot.Measure(w, ph - 2 * m - hh).H;
                        Ctx.Force = false;
                        var ch = Math.Max(0, ph - 2 * m - hh - fh);
                        var plan = page.ContentSlot.Measure(w, ch);
                        // When content does not fit even on an empty page, real QuestPDF stops
                        // with a DocumentLayoutException. This stub instead measures again in
                        // force mode, so the oversized content is drawn clipped to the content
                        // area and the document is still produced.
                        if (plan.Kind == Fit.Wrap) { Ctx.Force = true; plan = page.ContentSlot.Measure(w, ch); }

                        var canvas = doc?.BeginPage(pw, ph);
                        Ctx.Canvas = canvas;
                        canvas?.Save();
                        canvas?.ClipRect(new SKRect(m, m + hh, m + w, m + hh + ch));
                        page.ContentSlot.Draw(m, m + hh, w, ch);
                        canvas?.Restore();
                        Ctx.Force = true;
                        page.HeaderSlot.Draw(m, m, w, hh);
                        page.FooterSlot.Draw(m, ph - m - fh, w, fh);
                        Ctx.Force = false;
                        Ctx.Canvas = null;
                        doc?.EndPage();
                        if (plan.Kind != Fit.Partial) break;
                    }
                }
            }
            finally { Ctx.Canvas = null; Ctx.Force = false; }
            return pageNo;
        }
    }
}
