// Stand-in for QuestPDF (not served by any registry here): the fluent calls ReportService makes,
// each filling the slot it is called on. Document lays the pages out and writes them with PDFsharp.
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent
{
    public sealed class Document : IDocumentContainer
    {
        private readonly List<PageDescriptor> _pages = new();

        private Document()
        {
        }

        public static Document Create(Action<IDocumentContainer> handler)
        {
            var document = new Document();
            handler(document);
            return document;
        }

        public void Page(Action<PageDescriptor> handler)
        {
            var page = new PageDescriptor();
            handler(page);
            _pages.Add(page);
        }

        /// <summary>
        /// Lays every page sequence out first, so that the total page count is known when the
        /// footers are drawn.
        /// </summary>
        public void GeneratePdf(string filePath)
        {
            // Settings.License is never read here, so generation goes ahead when it is unset.
            // QuestPDF throws in that case.
            var laidOut = new List<(PageDescriptor Page, Element Content)>();
            foreach (var page in _pages)
            {
                using var measure = XGraphics.CreateMeasureContext(new XSize(page.PageSize.Width, page.PageSize.Height), XGraphicsUnit.Point, XPageDirection.Downwards);
                var ctx = new RenderContext(measure, page.Style) { PageNumber = 999, TotalPages = 999 };
                float width = page.ContentWidth;
                float height = page.ContentHeight(ctx);
                Element? rest = page.ContentSlot;
                while (rest != null)
                {
                    var (head, next) = rest.Split(ctx, width, height, true);
                    laidOut.Add((page, head!));
                    rest = next;
                }
            }

            using var pdf = new PdfDocument();
            for (int n = 0; n < laidOut.Count; n++)
            {
                var (page, content) = laidOut[n];
                var pdfPage = pdf.AddPage();
                pdfPage.Width = XUnit.FromPoint(page.PageSize.Width);
                pdfPage.Height = XUnit.FromPoint(page.PageSize.Height);
                using var graphics = XGraphics.FromPdfPage(pdfPage);
                var ctx = new RenderContext(graphics, page.Style) { PageNumber = n + 1, TotalPages = laidOut.Count };
                page.Draw(ctx, content);
            }
            pdf.Save(filePath);
        }
    }

    public sealed class PageDescriptor
    {
        internal PageSize PageSize { get; private set; } = PageSizes.A4;
        internal float MarginSize { get; private set; }
        internal TextStyle Style { get; private set; } = TextStyle.Default;
        internal Container HeaderSlot { get; } = new();
        internal Container ContentSlot { get; } = new();
        internal Container FooterSlot { get; } = new();

        internal float ContentWidth => PageSize.Width - 2 * MarginSize;

        internal float ContentHeight(RenderContext ctx) =>
            PageSize.Height - 2 * MarginSize - HeaderSlot.Measure(ctx, ContentWidth) - FooterSlot.Measure(ctx, ContentWidth);

        internal void Draw(RenderContext ctx, Element content)
        {
            float headerHeight = HeaderSlot.Measure(ctx, ContentWidth);
            float footerHeight = FooterSlot.Measure(ctx, ContentWidth);
            HeaderSlot.Draw(ctx, MarginSize, MarginSize, ContentWidth, headerHeight);
            content.Draw(ctx, MarginSize, MarginSize + headerHeight, ContentWidth, ContentHeight(ctx));
            FooterSlot.Draw(ctx, MarginSize, PageSize.Height - MarginSize - footerHeight, ContentWidth, footerHeight);
        }

        public void Size(PageSize pageSize) => PageSize = pageSize;
        public void Margin(float value) => MarginSize = value;
        public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => Style = handler(TextStyle.Default);
        public IContainer Header() => HeaderSlot;
        public IContainer Content() => ContentSlot;
        public IContainer Footer() => FooterSlot;
    }

    public sealed class ColumnDescriptor
    {
        internal Column Column { get; } = new();

        public void Spacing(float value) => Column.Spacing = value;

        public IContainer Item()
        {
            var slot = new Container();
            Column.Items.Add(slot);
            return slot;
        }
    }

    public sealed class RowDescriptor
    {
        internal Row Row { get; } = new();

        public IContainer ConstantItem(float size) => Add(size, 0);
        public IContainer RelativeItem(float size = 1) => Add(null, size);

        private IContainer Add(float? constant, float relative)
        {
            var slot = new Container();
            Row.Items.Add((constant, relative, slot));
            return slot;
        }
    }

    public sealed class TableDescriptor
    {
        internal Table Table { get; } = new();

        public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(new TableColumnsDefinitionDescriptor(Table));
        public void Header(Action<TableCellDescriptor> handler) => handler(new TableCellDescriptor(Table.HeaderCells));
        public ITableCellContainer Cell() => new TableCellDescriptor(Table.Cells).Cell();
    }

    public sealed class TableColumnsDefinitionDescriptor
    {
        private readonly Table _table;

        internal TableColumnsDefinitionDescriptor(Table table) => _table = table;

        public void ConstantColumn(float width) => _table.Columns.Add((true, width));
        public void RelativeColumn(float size = 1) => _table.Columns.Add((false, size));
    }

    public sealed class TableCellDescriptor
    {
        private readonly List<Container> _cells;

        internal TableCellDescriptor(List<Container> cells) => _cells = cells;

        public ITableCellContainer Cell()
        {
            var slot = new Container();
            _cells.Add(slot);
            return slot;
        }
    }

    public sealed class LineDescriptor
    {
        private readonly Line _line;

        internal LineDescriptor(Line line) => _line = line;

        public LineDescriptor LineColor(string color)
        {
            _line.Color = color;
            return this;
        }
    }

    public sealed class TextDescriptor
    {
        internal TextBlock Block { get; } = new();

        public TextSpanDescriptor Span(string? text) => Add(new TextSpan { Text = text ?? string.Empty });
        public TextSpanDescriptor CurrentPageNumber() => Add(new TextSpan { IsPageNumber = true });
        public TextSpanDescriptor TotalPages() => Add(new TextSpan { IsTotalPages = true });

        private TextSpanDescriptor Add(TextSpan span)
        {
            Block.Spans.Add(span);
            return new TextSpanDescriptor(span);
        }
    }

    public sealed class TextSpanDescriptor
    {
        private readonly TextSpan _span;

        internal TextSpanDescriptor(TextSpan span) => _span = span;

        public TextSpanDescriptor FontSize(float size) => With(_span.Style with { Size = size });
        public TextSpanDescriptor FontColor(string color) => With(_span.Style with { Color = color });
        public TextSpanDescriptor Bold() => With(_span.Style with { IsBold = true });
        public TextSpanDescriptor Italic() => With(_span.Style with { IsItalic = true });

        private TextSpanDescriptor With(TextStyle style)
        {
            _span.Style = style;
            return this;
        }
    }

    public static class TextStyleExtensions
    {
        public static TextStyle FontSize(this TextStyle style, float size) => style with { Size = size };
        public static TextStyle FontFamily(this TextStyle style, string family) => style with { Family = family };
    }

    public static class ContainerExtensions
    {
        private static Container Slot(IContainer container) => (Container)container;

        private static IContainer Wrap(IContainer container, Wrapper wrapper) => (IContainer)Slot(container).Fill(wrapper).Child;

        public static void Element(this IContainer container, Action<IContainer> handler) => handler(container);

        public static IContainer Padding(this IContainer container, float value) =>
            Wrap(container, new Padding { Left = value, Top = value, Right = value, Bottom = value });

        public static IContainer PaddingTop(this IContainer container, float value) => Wrap(container, new Padding { Top = value });
        public static IContainer PaddingRight(this IContainer container, float value) => Wrap(container, new Padding { Right = value });
        public static IContainer Background(this IContainer container, string color) => Wrap(container, new Background { Color = color });
        public static IContainer AlignRight(this IContainer container) => Wrap(container, new Alignment());
        public static IContainer AlignCenter(this IContainer container) => Wrap(container, new Alignment { Center = true });

        public static void Image(this IContainer container, string filePath) => Slot(container).Fill(new Image { Picture = XImage.FromFile(filePath) });

        public static LineDescriptor LineHorizontal(this IContainer container, float thickness) =>
            new(Slot(container).Fill(new Line { Thickness = thickness }));

        public static void Column(this IContainer container, Action<ColumnDescriptor> handler)
        {
            var descriptor = new ColumnDescriptor();
            handler(descriptor);
            Slot(container).Fill(descriptor.Column);
        }

        public static void Row(this IContainer container, Action<RowDescriptor> handler)
        {
            var descriptor = new RowDescriptor();
            handler(descriptor);
            Slot(container).Fill(descriptor.Row);
        }

        public static void Table(this IContainer container, Action<TableDescriptor> handler)
        {
            var descriptor = new TableDescriptor();
            handler(descriptor);
            Slot(container).Fill(descriptor.Table);
        }

        public static TextSpanDescriptor Text(this IContainer container, string? text)
        {
            var descriptor = new TextDescriptor();
            Slot(container).Fill(descriptor.Block);
            return descriptor.Span(text);
        }

        public static void Text(this IContainer container, Action<TextDescriptor> handler)
        {
            var descriptor = new TextDescriptor();
            handler(descriptor);
            Slot(container).Fill(descriptor.Block);
        }
    }
}
