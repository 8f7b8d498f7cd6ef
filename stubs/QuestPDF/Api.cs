/*
 * THIS IS NOT QUESTPDF. It is a small stand-in for the QuestPDF library, written for this project
 * because the package registry used here does not serve QuestPDF. It exposes only the members that
 * the application's export helpers call (Document.Create, pages with header/content/footer,
 * columns, rows, tables, text, images, lines, borders, padding, alignment) under the same
 * namespaces, and writes real PDF files: drawing goes through SkiaSharp (SKDocument.CreatePdf) and
 * text is shaped with HarfBuzz (SkiaSharp.HarfBuzz), so Arabic is joined and laid out right to left.
 *
 * This file holds the public API surface. Layout.cs holds the box layout and pagination, Text.cs
 * the fonts, bidirectional runs, shaping and the text element.
 */
using QuestPDF.Elements;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF
{
    /// <summary>Process-wide settings; kept as plain settable members.</summary>
    public static class Settings
    {
        /// <summary>License type; recorded only, it changes nothing in this stand-in.</summary>
        public static LicenseType? License { get; set; }

        /// <summary>Recorded only: missing glyphs never fail a document here.</summary>
        public static bool CheckIfAllTextGlyphsAreAvailable { get; set; } = true;
    }
}

namespace QuestPDF.Infrastructure
{
    /// <summary>A slot in the layout tree that takes exactly one child element.</summary>
    public interface IContainer { }

    /// <summary>A table cell slot; it can span several columns.</summary>
    public interface ITableCellContainer : IContainer { }

    /// <summary>A composed document that can be written as PDF.</summary>
    public interface IDocument
    {
        /// <summary>Runs the composition callbacks, lays out the pages and writes the PDF file.</summary>
        void GeneratePdf(string filePath);

        /// <summary>Same as <see cref="GeneratePdf(string)"/>, writing into a stream.</summary>
        void GeneratePdf(Stream stream);

        /// <summary>Same as <see cref="GeneratePdf(string)"/>, returning the PDF bytes.</summary>
        byte[] GeneratePdf();
    }

    /// <summary>The object handed to <c>Document.Create</c>; it receives page sets.</summary>
    public interface IDocumentContainer
    {
        /// <summary>Adds a page set: one page template that content flows through.</summary>
        void Page(Action<QuestPDF.Fluent.PageDescriptor> handler);
    }

    /// <summary>License kinds (recorded only).</summary>
    public enum LicenseType { Community, Professional, Enterprise }

    /// <summary>How an image is scaled into its space.</summary>
    public enum ImageScaling { FitWidth, FitHeight, FitArea, Resize }

    /// <summary>Length units for margins.</summary>
    public enum Unit { Point, Meter, Centimetre, Millimetre, Feet, Inch, Mil }

    /// <summary>Immutable text style; unset values are inherited from the enclosing style.</summary>
    public sealed record TextStyle
    {
        internal float? Size { get; init; }
        internal string? Color { get; init; }
        internal int? Weight { get; init; }
        internal string? Family { get; init; }
        internal float? LineHeightFactor { get; init; }
        internal bool? Rtl { get; init; }

        /// <summary>The empty style (every value inherited).</summary>
        public static TextStyle Default { get; } = new();

        /// <summary>Font size in points.</summary>
        public TextStyle FontSize(float value) => this with { Size = value };
        /// <summary>Text colour as #RGB, #RRGGBB or #AARRGGBB.</summary>
        public TextStyle FontColor(string value) => this with { Color = value };
        /// <summary>Font family, registered through FontManager or installed on the system.</summary>
        public TextStyle FontFamily(string value) => this with { Family = value };
        /// <summary>Semi-bold weight (600).</summary>
        public TextStyle SemiBold() => this with { Weight = 600 };
        /// <summary>Bold weight (700).</summary>
        public TextStyle Bold() => this with { Weight = 700 };
        /// <summary>Normal weight (400).</summary>
        public TextStyle NormalWeight() => this with { Weight = 400 };
        /// <summary>Line height as a multiple of the font's natural line spacing.</summary>
        public TextStyle LineHeight(float? value) => this with { LineHeightFactor = value };
        /// <summary>Paragraphs run right to left (and align right unless told otherwise).</summary>
        public TextStyle DirectionFromRightToLeft() => this with { Rtl = true };
        /// <summary>Paragraphs run left to right.</summary>
        public TextStyle DirectionFromLeftToRight() => this with { Rtl = false };
    }
}

namespace QuestPDF.Helpers
{
    /// <summary>A page size in points.</summary>
    public sealed class PageSize
    {
        /// <summary>Creates a size from width and height in points.</summary>
        public PageSize(float width, float height) { Width = width; Height = height; }
        /// <summary>Width in points.</summary>
        public float Width { get; }
        /// <summary>Height in points.</summary>
        public float Height { get; }
        /// <summary>The same size with the longer side horizontal.</summary>
        public PageSize Landscape() => new(Math.Max(Width, Height), Math.Min(Width, Height));
        /// <summary>The same size with the longer side vertical.</summary>
        public PageSize Portrait() => new(Math.Min(Width, Height), Math.Max(Width, Height));
    }

    /// <summary>Common page sizes.</summary>
    public static class PageSizes
    {
        /// <summary>ISO A4, portrait (595.4 × 841.9 points).</summary>
        public static PageSize A4 => new(595.4f, 841.9f);
        /// <summary>ISO A3, portrait.</summary>
        public static PageSize A3 => new(841.9f, 1190.6f);
        /// <summary>US Letter, portrait.</summary>
        public static PageSize Letter => new(612f, 792f);
    }

    /// <summary>Named colours as hex strings.</summary>
    public static class Colors
    {
        /// <summary>#FFFFFF.</summary>
        public const string White = "#FFFFFF";
        /// <summary>#000000.</summary>
        public const string Black = "#000000";
        /// <summary>Fully transparent.</summary>
        public const string Transparent = "#00000000";

        /// <summary>Grey shades.</summary>
        public static class Grey
        {
            /// <summary>#FAFAFA.</summary>
            public const string Lighten5 = "#FAFAFA";
            /// <summary>#F5F5F5.</summary>
            public const string Lighten4 = "#F5F5F5";
            /// <summary>#EEEEEE.</summary>
            public const string Lighten3 = "#EEEEEE";
            /// <summary>#E0E0E0.</summary>
            public const string Lighten2 = "#E0E0E0";
            /// <summary>#BDBDBD.</summary>
            public const string Lighten1 = "#BDBDBD";
            /// <summary>#9E9E9E.</summary>
            public const string Medium = "#9E9E9E";
            /// <summary>#757575.</summary>
            public const string Darken1 = "#757575";
            /// <summary>#616161.</summary>
            public const string Darken2 = "#616161";
            /// <summary>#424242.</summary>
            public const string Darken3 = "#424242";
            /// <summary>#212121.</summary>
            public const string Darken4 = "#212121";
        }
    }
}

namespace QuestPDF.Drawing
{
    /// <summary>Font registration.</summary>
    public static class FontManager
    {
        /// <summary>
        /// Reads the whole stream at once and registers the font under the family name stored in
        /// the font itself. Data that is not a font is ignored.
        /// </summary>
        public static void RegisterFont(Stream stream) => Fonts.Register(stream, null);

        /// <summary>Registers the font under the given family name instead of its own.</summary>
        public static void RegisterFontWithCustomName(string fontName, Stream stream) => Fonts.Register(stream, fontName);
    }
}

namespace QuestPDF.Fluent
{
    /// <summary>Entry point: creates a document from a composition callback.</summary>
    public sealed class Document : IDocument, IDocumentContainer
    {
        private readonly Action<IDocumentContainer> _compose;
        private readonly List<PageDescriptor> _pages = new();

        private Document(Action<IDocumentContainer> compose) => _compose = compose;

        /// <summary>Stores the callback; it runs inside GeneratePdf.</summary>
        public static IDocument Create(Action<IDocumentContainer> handler) => new Document(handler);

        /// <inheritdoc />
        void IDocumentContainer.Page(Action<PageDescriptor> handler)
        {
            var page = new PageDescriptor();
            handler(page);
            _pages.Add(page);
        }

        /// <inheritdoc />
        public void GeneratePdf(string filePath)
        {
            var (pages, total) = Compose();
            using var file = File.Create(filePath);
            Renderer.Render(pages, total, file);
        }

        /// <inheritdoc />
        public void GeneratePdf(Stream stream)
        {
            var (pages, total) = Compose();
            Renderer.Render(pages, total, stream);
        }

        /// <inheritdoc />
        public byte[] GeneratePdf()
        {
            using var ms = new MemoryStream();
            GeneratePdf(ms);
            return ms.ToArray();
        }

        private (List<PageDescriptor> Pages, int Total) Compose()
        {
            _pages.Clear();
            _compose(this); // callbacks run here; their exceptions propagate to the caller
            var pages = _pages.ToList();
            // First pass without a canvas: counts the pages, before any file is opened.
            return (pages, Renderer.Paginate(pages));
        }
    }

    /// <summary>One page template: size, margins, default text style, header, content and footer.</summary>
    public sealed class PageDescriptor
    {
        internal PageSize PageSize = PageSizes.A4;
        internal float MarginValue;
        internal Func<TextStyle, TextStyle>? Style;
        internal readonly Slot HeaderSlot = new(), ContentSlot = new(), FooterSlot = new();

        /// <summary>Sets the page size.</summary>
        public void Size(PageSize pageSize) => PageSize = pageSize;

        /// <summary>Sets the same margin on all four sides.</summary>
        public void Margin(float value, Unit unit = Unit.Point) => MarginValue = value * unit switch
        {
            Unit.Inch => 72f, Unit.Centimetre => 28.3465f, Unit.Millimetre => 2.83465f,
            Unit.Meter => 2834.65f, Unit.Feet => 864f, Unit.Mil => 0.072f, _ => 1f,
        };

        /// <summary>Sets the text style every text on the page starts from.</summary>
        public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => Style = handler;

        /// <summary>The header, drawn at the top of every page.</summary>
        public IContainer Header() => HeaderSlot;
        /// <summary>The content, flowing over as many pages as needed.</summary>
        public IContainer Content() => ContentSlot;
        /// <summary>The footer, drawn at the bottom of every page.</summary>
        public IContainer Footer() => FooterSlot;
    }

    /// <summary>Adds items to a column (stacked top to bottom; breaks between items).</summary>
    public sealed class ColumnDescriptor
    {
        internal readonly ColumnElement Column = new();
        /// <summary>Vertical gap between items.</summary>
        public void Spacing(float value) => Column.Spacing = value;
        /// <summary>Adds an item and returns its slot.</summary>
        public IContainer Item() { var s = new Slot(); Column.Items.Add(s); return s; }
    }

    /// <summary>Adds items to a row (laid left to right, never split across pages).</summary>
    public sealed class RowDescriptor
    {
        internal readonly RowElement Row = new();
        /// <summary>Horizontal gap between items.</summary>
        public void Spacing(float value) => Row.Spacing = value;
        /// <summary>An item taking a share of the free width proportional to <paramref name="size"/>.</summary>
        public IContainer RelativeItem(float size = 1) => Row.Add(RowElement.Relative, size);
        /// <summary>An item of fixed width.</summary>
        public IContainer ConstantItem(float size) => Row.Add(RowElement.Constant, size);
        /// <summary>An item as wide as its content.</summary>
        public IContainer AutoItem() => Row.Add(RowElement.Auto, 0);
    }

    /// <summary>Builds a table: columns, an optional repeated header, then cells row by row.</summary>
    public sealed class TableDescriptor
    {
        internal readonly TableElement Table = new();
        /// <summary>Defines the columns.</summary>
        public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(new TableColumnsDefinitionDescriptor(Table));
        /// <summary>Defines header cells, repeated at the top of every page the table spans.</summary>
        public void Header(Action<TableCellDescriptor> handler) => handler(new TableCellDescriptor(Table.HeaderCells));
        /// <summary>Adds the next body cell (filled row by row, left to right).</summary>
        public ITableCellContainer Cell() { var c = new TableCell(); Table.Cells.Add(c); return c; }
    }

    /// <summary>Defines table columns.</summary>
    public sealed class TableColumnsDefinitionDescriptor
    {
        private readonly TableElement _table;
        internal TableColumnsDefinitionDescriptor(TableElement table) => _table = table;
        /// <summary>A column taking a share of the width proportional to <paramref name="size"/>.</summary>
        public void RelativeColumn(float size = 1) => _table.Columns.Add((true, size));
        /// <summary>A column of fixed width.</summary>
        public void ConstantColumn(float size) => _table.Columns.Add((false, size));
    }

    /// <summary>Adds cells to a table header.</summary>
    public sealed class TableCellDescriptor
    {
        private readonly List<TableCell> _cells;
        internal TableCellDescriptor(List<TableCell> cells) => _cells = cells;
        /// <summary>Adds the next header cell.</summary>
        public ITableCellContainer Cell() { var c = new TableCell(); _cells.Add(c); return c; }
    }

    /// <summary>Builds a text block out of spans.</summary>
    public sealed class TextDescriptor
    {
        internal readonly TextElement Text = new();
        /// <summary>Aligns lines to the left.</summary>
        public void AlignLeft() => Text.Align = -1;
        /// <summary>Centres lines.</summary>
        public void AlignCenter() => Text.Align = 0;
        /// <summary>Aligns lines to the right.</summary>
        public void AlignRight() => Text.Align = 1;
        /// <summary>Style applied to every span of this block.</summary>
        public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => Text.BlockStyle = handler;
        /// <summary>Adds a span of text.</summary>
        public TextSpanDescriptor Span(string? text) => Text.AddSpan(text, SpanKind.Text);
        /// <summary>Adds a span followed by a line break.</summary>
        public TextSpanDescriptor Line(string? text) => Text.AddSpan((text ?? "") + "\n", SpanKind.Text);
        /// <summary>Adds the current page number.</summary>
        public TextSpanDescriptor CurrentPageNumber() => Text.AddSpan(null, SpanKind.PageNumber);
        /// <summary>Adds the total number of pages.</summary>
        public TextSpanDescriptor TotalPages() => Text.AddSpan(null, SpanKind.TotalPages);
    }

    /// <summary>Styles one span; every method changes the span and returns it.</summary>
    public sealed class TextSpanDescriptor
    {
        internal readonly SpanDef Span;
        internal TextSpanDescriptor(SpanDef span) => Span = span;
        /// <summary>Font size in points.</summary>
        public TextSpanDescriptor FontSize(float value) { Span.Style = Span.Style.FontSize(value); return this; }
        /// <summary>Text colour as #RGB, #RRGGBB or #AARRGGBB.</summary>
        public TextSpanDescriptor FontColor(string value) { Span.Style = Span.Style.FontColor(value); return this; }
        /// <summary>Font family.</summary>
        public TextSpanDescriptor FontFamily(string value) { Span.Style = Span.Style.FontFamily(value); return this; }
        /// <summary>Semi-bold weight.</summary>
        public TextSpanDescriptor SemiBold() { Span.Style = Span.Style.SemiBold(); return this; }
        /// <summary>Bold weight.</summary>
        public TextSpanDescriptor Bold() { Span.Style = Span.Style.Bold(); return this; }
        /// <summary>Line height as a multiple of the natural line spacing.</summary>
        public TextSpanDescriptor LineHeight(float? value) { Span.Style = Span.Style.LineHeight(value); return this; }
    }

    /// <summary>Chooses how an image is scaled.</summary>
    public sealed class ImageDescriptor
    {
        private readonly ImageElement _image;
        internal ImageDescriptor(ImageElement image) => _image = image;
        /// <summary>Scales the image to fit both the available width and height.</summary>
        public ImageDescriptor FitArea() { _image.Scaling = ImageScaling.FitArea; return this; }
        /// <summary>Scales the image to the available width (falls back to FitArea if too tall).</summary>
        public ImageDescriptor FitWidth() { _image.Scaling = ImageScaling.FitWidth; return this; }
    }

    /// <summary>Styles a line.</summary>
    public sealed class LineDescriptor
    {
        private readonly LineElement _line;
        internal LineDescriptor(LineElement line) => _line = line;
        /// <summary>Line colour as #RGB, #RRGGBB or #AARRGGBB.</summary>
        public LineDescriptor LineColor(string color) { _line.Color = color; return this; }
    }

    /// <summary>The fluent calls on containers.</summary>
    public static class ElementExtensions
    {
        private static Slot Inner(IContainer container, Wrapper element)
        {
            ((Slot)container).Child = element;
            return element.Inner;
        }

        /// <summary>Passes the container through a styling function and returns its result.</summary>
        public static IContainer Element(this IContainer container, Func<IContainer, IContainer> handler) => handler(container);
        /// <summary>Hands the container to a builder callback.</summary>
        public static void Element(this IContainer container, Action<IContainer> handler) => handler(container);

        /// <summary>Fills the container with a column of items.</summary>
        public static void Column(this IContainer container, Action<ColumnDescriptor> handler)
        { var d = new ColumnDescriptor(); ((Slot)container).Child = d.Column; handler(d); }

        /// <summary>Fills the container with a row of items.</summary>
        public static void Row(this IContainer container, Action<RowDescriptor> handler)
        { var d = new RowDescriptor(); ((Slot)container).Child = d.Row; handler(d); }

        /// <summary>Fills the container with a table.</summary>
        public static void Table(this IContainer container, Action<TableDescriptor> handler)
        { var d = new TableDescriptor(); ((Slot)container).Child = d.Table; handler(d); }

        /// <summary>Fills the container with one span of text and returns the span.</summary>
        public static TextSpanDescriptor Text(this IContainer container, string? text)
        { var t = new TextElement(); ((Slot)container).Child = t; return t.AddSpan(text, SpanKind.Text); }

        /// <summary>Fills the container with a text block built by the callback.</summary>
        public static void Text(this IContainer container, Action<TextDescriptor> content)
        { var d = new TextDescriptor(); ((Slot)container).Child = d.Text; content(d); }

        /// <summary>Changes the text style inherited by everything inside.</summary>
        public static IContainer DefaultTextStyle(this IContainer container, Func<TextStyle, TextStyle> handler)
            => Inner(container, new StyleElement(handler));

        /// <summary>Places the content at the left of the available width.</summary>
        public static IContainer AlignLeft(this IContainer container) => Inner(container, new AlignElement(0f, null));
        /// <summary>Centres the content horizontally.</summary>
        public static IContainer AlignCenter(this IContainer container) => Inner(container, new AlignElement(0.5f, null));
        /// <summary>Places the content at the right of the available width.</summary>
        public static IContainer AlignRight(this IContainer container) => Inner(container, new AlignElement(1f, null));
        /// <summary>Centres the content vertically.</summary>
        public static IContainer AlignMiddle(this IContainer container) => Inner(container, new AlignElement(null, 0.5f));

        /// <summary>Empty space on all four sides.</summary>
        public static IContainer Padding(this IContainer container, float value) => Inner(container, new PaddingElement(value, value, value, value));
        /// <summary>Empty space above and below.</summary>
        public static IContainer PaddingVertical(this IContainer container, float value) => Inner(container, new PaddingElement(0, value, 0, value));
        /// <summary>Empty space left and right.</summary>
        public static IContainer PaddingHorizontal(this IContainer container, float value) => Inner(container, new PaddingElement(value, 0, value, 0));
        /// <summary>Empty space above.</summary>
        public static IContainer PaddingTop(this IContainer container, float value) => Inner(container, new PaddingElement(0, value, 0, 0));
        /// <summary>Empty space below.</summary>
        public static IContainer PaddingBottom(this IContainer container, float value) => Inner(container, new PaddingElement(0, 0, 0, value));
        /// <summary>Empty space on the left.</summary>
        public static IContainer PaddingLeft(this IContainer container, float value) => Inner(container, new PaddingElement(value, 0, 0, 0));
        /// <summary>Empty space on the right.</summary>
        public static IContainer PaddingRight(this IContainer container, float value) => Inner(container, new PaddingElement(0, 0, value, 0));

        /// <summary>A border of the given thickness on all sides (black until BorderColor).</summary>
        public static IContainer Border(this IContainer container, float value) => Inner(container, new BorderElement(value, value, value, value));
        /// <summary>A border line at the top.</summary>
        public static IContainer BorderTop(this IContainer container, float value) => Inner(container, new BorderElement(0, value, 0, 0));
        /// <summary>A border line at the bottom.</summary>
        public static IContainer BorderBottom(this IContainer container, float value) => Inner(container, new BorderElement(0, 0, 0, value));
        /// <summary>A border line on the left.</summary>
        public static IContainer BorderLeft(this IContainer container, float value) => Inner(container, new BorderElement(value, 0, 0, 0));
        /// <summary>A border line on the right.</summary>
        public static IContainer BorderRight(this IContainer container, float value) => Inner(container, new BorderElement(0, 0, value, 0));

        /// <summary>Sets the colour of the border added just before.</summary>
        public static IContainer BorderColor(this IContainer container, string color)
        {
            if (((Slot)container).Owner is BorderElement border) border.Color = color;
            return container;
        }

        /// <summary>Fills the container's area with a colour.</summary>
        public static IContainer Background(this IContainer container, string color) => Inner(container, new BackgroundElement(color));

        /// <summary>Fixed height.</summary>
        public static IContainer Height(this IContainer container, float value) => Inner(container, new ConstraintElement { MinH = value, MaxH = value });
        /// <summary>Fixed width.</summary>
        public static IContainer Width(this IContainer container, float value) => Inner(container, new ConstraintElement { MinW = value, MaxW = value });
        /// <summary>Minimum height.</summary>
        public static IContainer MinHeight(this IContainer container, float value) => Inner(container, new ConstraintElement { MinH = value });
        /// <summary>Maximum height.</summary>
        public static IContainer MaxHeight(this IContainer container, float value) => Inner(container, new ConstraintElement { MaxH = value });
        /// <summary>Minimum width.</summary>
        public static IContainer MinWidth(this IContainer container, float value) => Inner(container, new ConstraintElement { MinW = value });
        /// <summary>Maximum width.</summary>
        public static IContainer MaxWidth(this IContainer container, float value) => Inner(container, new ConstraintElement { MaxW = value });

        /// <summary>Moves the content to the next page if less than <paramref name="minHeight"/> is left and it would not fit whole.</summary>
        public static IContainer EnsureSpace(this IContainer container, float minHeight = 150) => Inner(container, new KeepElement(minHeight));
        /// <summary>Keeps the content on one page (moves it whole to the next page).</summary>
        public static IContainer ShowEntire(this IContainer container) => Inner(container, new KeepElement(float.PositiveInfinity));

        /// <summary>Makes the cell span several columns.</summary>
        public static ITableCellContainer ColumnSpan(this ITableCellContainer cell, int value)
        { ((TableCell)cell).Span = Math.Max(1, value); return cell; }

        /// <summary>An image from encoded bytes (PNG, JPEG, ...); bad bytes draw nothing.</summary>
        public static ImageDescriptor Image(this IContainer container, byte[] imageData)
        { var e = new ImageElement(imageData); ((Slot)container).Child = e; return new ImageDescriptor(e); }

        /// <summary>An image with the given scaling.</summary>
        public static ImageDescriptor Image(this IContainer container, byte[] imageData, ImageScaling scaling)
        { var d = Image(container, imageData); ((ImageElement)((Slot)container).Child!).Scaling = scaling; return d; }

        /// <summary>An image read from a file; a missing or bad file draws nothing.</summary>
        public static ImageDescriptor Image(this IContainer container, string filePath)
        {
            byte[] data;
            try { data = File.ReadAllBytes(filePath); } catch { data = Array.Empty<byte>(); }
            return Image(container, data);
        }

        /// <summary>A horizontal line of the given thickness across the available width.</summary>
        public static LineDescriptor LineHorizontal(this IContainer container, float size)
        { var e = new LineElement(size); ((Slot)container).Child = e; return new LineDescriptor(e); }
    }
}
