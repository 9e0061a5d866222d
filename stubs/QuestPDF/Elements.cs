// Stand-in for QuestPDF (not served by any registry here): the layout engine behind the fluent
// calls. Each element measures its height for a width, draws itself into a box, and splits where
// content runs past the end of a page (between column items and between table rows; a table's
// header row is repeated on the next page).
using PdfSharp.Drawing;

namespace QuestPDF.Infrastructure
{
    public interface IContainer
    {
    }

    public interface ITableCellContainer : IContainer
    {
    }

    public interface IDocumentContainer
    {
        void Page(Action<QuestPDF.Fluent.PageDescriptor> handler);
    }

    internal sealed class RenderContext
    {
        public RenderContext(XGraphics graphics, TextStyle defaultStyle)
        {
            Graphics = graphics;
            DefaultStyle = defaultStyle;
        }

        public XGraphics Graphics { get; set; }
        public TextStyle DefaultStyle { get; }
        public int PageNumber { get; set; }
        public int TotalPages { get; set; }
    }

    /// <summary>
    /// When content cannot fit even on an empty page, Split places it there anyway, so it runs past
    /// the page edge in this stub. QuestPDF instead stops with a layout exception.
    /// </summary>
    internal abstract class Element
    {
        public abstract float Measure(RenderContext ctx, float width);

        /// <summary>
        /// The width the element needs when it is not stretched, for alignment.
        /// </summary>
        public virtual float NaturalWidth(RenderContext ctx, float width) => width;

        public abstract void Draw(RenderContext ctx, float x, float y, float width, float height);

        /// <summary>
        /// Splits into what fits in the available height and what is left for the next page.
        /// At the top of a page something is always placed, so the content cannot stall.
        /// </summary>
        public virtual (Element? Head, Element? Remainder) Split(RenderContext ctx, float width, float available, bool pageTop) =>
            pageTop || Measure(ctx, width) <= available + 0.01f ? (this, null) : (null, this);

        protected static XColor ParseColor(string? hex)
        {
            if (string.IsNullOrEmpty(hex)) return XColors.Black;
            string h = hex.TrimStart('#');
            int value = Convert.ToInt32(h, 16);
            return h.Length == 8
                ? XColor.FromArgb(value >> 24 & 0xFF, value >> 16 & 0xFF, value >> 8 & 0xFF, value & 0xFF)
                : XColor.FromArgb(value >> 16 & 0xFF, value >> 8 & 0xFF, value & 0xFF);
        }
    }

    /// <summary>
    /// An empty slot that the next fluent call fills.
    /// </summary>
    internal sealed class Container : Element, ITableCellContainer
    {
        public Element? Child { get; set; }

        /// <summary>
        /// Filling a slot a second time silently replaces its child here. QuestPDF throws when a
        /// single-child container is given a second child.
        /// </summary>
        public T Fill<T>(T element) where T : Element
        {
            Child = element;
            return element;
        }

        public override float Measure(RenderContext ctx, float width) => Child?.Measure(ctx, width) ?? 0;
        public override float NaturalWidth(RenderContext ctx, float width) => Child?.NaturalWidth(ctx, width) ?? 0;
        public override void Draw(RenderContext ctx, float x, float y, float width, float height) => Child?.Draw(ctx, x, y, width, height);

        public override (Element? Head, Element? Remainder) Split(RenderContext ctx, float width, float available, bool pageTop) =>
            Child == null ? (this, null) : Child.Split(ctx, width, available, pageTop);
    }

    /// <summary>
    /// Base of the elements that wrap one child and pass a page break through to it.
    /// </summary>
    internal abstract class Wrapper : Element
    {
        public Element Child { get; set; } = new Container();

        protected abstract Wrapper CopyAround(Element child);

        public override (Element? Head, Element? Remainder) Split(RenderContext ctx, float width, float available, bool pageTop)
        {
            var (head, rest) = SplitChild(ctx, width, available, pageTop);
            return (head == null ? null : CopyAround(head), rest == null ? null : CopyAround(rest));
        }

        protected virtual (Element? Head, Element? Remainder) SplitChild(RenderContext ctx, float width, float available, bool pageTop) =>
            Child.Split(ctx, width, available, pageTop);
    }

    internal sealed class Padding : Wrapper
    {
        public float Left, Top, Right, Bottom;

        protected override Wrapper CopyAround(Element child) => new Padding { Left = Left, Top = Top, Right = Right, Bottom = Bottom, Child = child };

        public override float Measure(RenderContext ctx, float width) => Top + Bottom + Child.Measure(ctx, Math.Max(0, width - Left - Right));
        public override float NaturalWidth(RenderContext ctx, float width) => Left + Right + Child.NaturalWidth(ctx, Math.Max(0, width - Left - Right));

        public override void Draw(RenderContext ctx, float x, float y, float width, float height) =>
            Child.Draw(ctx, x + Left, y + Top, Math.Max(0, width - Left - Right), Math.Max(0, height - Top - Bottom));

        protected override (Element? Head, Element? Remainder) SplitChild(RenderContext ctx, float width, float available, bool pageTop) =>
            Child.Split(ctx, Math.Max(0, width - Left - Right), available - Top - Bottom, pageTop);
    }

    internal sealed class Background : Wrapper
    {
        public string Color = "#FFFFFF";

        protected override Wrapper CopyAround(Element child) => new Background { Color = Color, Child = child };

        public override float Measure(RenderContext ctx, float width) => Child.Measure(ctx, width);
        public override float NaturalWidth(RenderContext ctx, float width) => Child.NaturalWidth(ctx, width);

        public override void Draw(RenderContext ctx, float x, float y, float width, float height)
        {
            ctx.Graphics.DrawRectangle(new XSolidBrush(ParseColor(Color)), x, y, width, height);
            Child.Draw(ctx, x, y, width, height);
        }
    }

    internal sealed class Alignment : Wrapper
    {
        public bool Center; // otherwise right

        protected override Wrapper CopyAround(Element child) => new Alignment { Center = Center, Child = child };

        public override float Measure(RenderContext ctx, float width) => Child.Measure(ctx, Child.NaturalWidth(ctx, width));
        public override float NaturalWidth(RenderContext ctx, float width) => Child.NaturalWidth(ctx, width);

        public override void Draw(RenderContext ctx, float x, float y, float width, float height)
        {
            float childWidth = Math.Min(width, Child.NaturalWidth(ctx, width));
            float offset = Center ? (width - childWidth) / 2 : width - childWidth;
            Child.Draw(ctx, x + offset, y, childWidth, height);
        }

        protected override (Element? Head, Element? Remainder) SplitChild(RenderContext ctx, float width, float available, bool pageTop) =>
            Child.Split(ctx, Child.NaturalWidth(ctx, width), available, pageTop);
    }

    internal sealed class Line : Element
    {
        public float Thickness;
        public string? Color;

        public override float Measure(RenderContext ctx, float width) => Thickness;
        public override float NaturalWidth(RenderContext ctx, float width) => 0;

        public override void Draw(RenderContext ctx, float x, float y, float width, float height) =>
            ctx.Graphics.DrawRectangle(new XSolidBrush(ParseColor(Color)), x, y, width, Thickness);
    }

    internal sealed class Image : Element
    {
        // Loaded when the call is made, so a file that cannot be read fails at the caller.
        public required XImage Picture { get; init; }

        public override float Measure(RenderContext ctx, float width) => (float)(width * Picture.PixelHeight / Math.Max(1, Picture.PixelWidth));

        public override void Draw(RenderContext ctx, float x, float y, float width, float height) =>
            ctx.Graphics.DrawImage(Picture, x, y, width, Measure(ctx, width));
    }

    internal sealed class Column : Element
    {
        public List<Container> Items { get; } = new();
        public float Spacing;

        private IEnumerable<Container> Visible => Items.Where(i => i.Child != null);

        public override float Measure(RenderContext ctx, float width)
        {
            var heights = Visible.Select(i => i.Measure(ctx, width)).ToList();
            return heights.Sum() + Spacing * Math.Max(0, heights.Count - 1);
        }

        public override float NaturalWidth(RenderContext ctx, float width) =>
            Visible.Select(i => i.NaturalWidth(ctx, width)).DefaultIfEmpty(0).Max();

        public override void Draw(RenderContext ctx, float x, float y, float width, float height)
        {
            foreach (var item in Visible)
            {
                float h = item.Measure(ctx, width);
                item.Draw(ctx, x, y, width, h);
                y += h + Spacing;
            }
        }

        public override (Element? Head, Element? Remainder) Split(RenderContext ctx, float width, float available, bool pageTop)
        {
            var head = new Column { Spacing = Spacing };
            var items = Visible.ToList();
            float used = 0;
            for (int i = 0; i < items.Count; i++)
            {
                float gap = head.Items.Count > 0 ? Spacing : 0;
                var (part, left) = items[i].Split(ctx, width, available - used - gap, pageTop && head.Items.Count == 0);
                if (part != null)
                {
                    head.Items.Add(new Container { Child = part });
                    used += gap + part.Measure(ctx, width);
                }
                if (left != null)
                {
                    var rest = new Column { Spacing = Spacing };
                    rest.Items.Add(new Container { Child = left });
                    rest.Items.AddRange(items.Skip(i + 1).Cast<Container>());
                    return (head.Items.Count > 0 ? head : null, rest);
                }
            }
            return (head, null);
        }
    }

    /// <summary>
    /// Row has no Split of its own, so in this stub a row either moves to the next page whole or
    /// overflows when forced at a page top. QuestPDF can break the items of a row across pages.
    /// </summary>
    internal sealed class Row : Element
    {
        public List<(float? Constant, float Relative, Container Slot)> Items { get; } = new();

        private List<float> Widths(float width)
        {
            float fixedWidth = Items.Sum(i => i.Constant ?? 0);
            float relativeTotal = Items.Where(i => i.Constant == null).Sum(i => i.Relative);
            float free = Math.Max(0, width - fixedWidth);
            return Items.Select(i => i.Constant ?? (relativeTotal > 0 ? free * i.Relative / relativeTotal : 0)).ToList();
        }

        public override float Measure(RenderContext ctx, float width)
        {
            var widths = Widths(width);
            return Items.Select((i, n) => i.Slot.Measure(ctx, widths[n])).DefaultIfEmpty(0).Max();
        }

        public override float NaturalWidth(RenderContext ctx, float width) =>
            Items.Any(i => i.Constant == null) ? width : Items.Sum(i => i.Constant ?? 0);

        public override void Draw(RenderContext ctx, float x, float y, float width, float height)
        {
            var widths = Widths(width);
            for (int n = 0; n < Items.Count; n++)
            {
                Items[n].Slot.Draw(ctx, x, y, widths[n], height);
                x += widths[n];
            }
        }
    }

    internal sealed class Table : Element
    {
        public List<(bool Constant, float Size)> Columns { get; } = new();
        public List<Container> HeaderCells { get; } = new();
        public List<Container> Cells { get; } = new();

        private List<float> Widths(float width)
        {
            float fixedWidth = Columns.Where(c => c.Constant).Sum(c => c.Size);
            float relativeTotal = Columns.Where(c => !c.Constant).Sum(c => c.Size);
            float free = Math.Max(0, width - fixedWidth);
            return Columns.Select(c => c.Constant ? c.Size : (relativeTotal > 0 ? free * c.Size / relativeTotal : 0)).ToList();
        }

        // Cells fill the columns left to right and wrap to a new row at the column count.
        private List<List<Container>> Rows(List<Container> cells) =>
            cells.Select((c, i) => (c, i)).GroupBy(t => t.i / Math.Max(1, Columns.Count)).Select(g => g.Select(t => t.c).ToList()).ToList();

        private float RowHeight(RenderContext ctx, List<Container> row, List<float> widths) =>
            row.Select((c, n) => c.Measure(ctx, widths[n])).DefaultIfEmpty(0).Max();

        public override float Measure(RenderContext ctx, float width)
        {
            var widths = Widths(width);
            return Rows(HeaderCells).Concat(Rows(Cells)).Sum(r => RowHeight(ctx, r, widths));
        }

        public override void Draw(RenderContext ctx, float x, float y, float width, float height)
        {
            var widths = Widths(width);
            foreach (var row in Rows(HeaderCells).Concat(Rows(Cells)))
            {
                float h = RowHeight(ctx, row, widths);
                float cx = x;
                for (int n = 0; n < row.Count; n++)
                {
                    row[n].Draw(ctx, cx, y, widths[n], h);
                    cx += widths[n];
                }
                y += h;
            }
        }

        public override (Element? Head, Element? Remainder) Split(RenderContext ctx, float width, float available, bool pageTop)
        {
            var widths = Widths(width);
            float used = Rows(HeaderCells).Sum(r => RowHeight(ctx, r, widths));
            var rows = Rows(Cells);
            var heights = rows.Select(r => RowHeight(ctx, r, widths)).ToList();
            int fit = 0;
            // Rows are never broken across pages here. A row too tall for the page is forced onto
            // it at the page top and overflows, whereas QuestPDF can split a row's cells across
            // pages.
            while (fit < rows.Count && (used + heights[fit] <= available + 0.01f || (pageTop && fit == 0)))
                used += heights[fit++];

            if (fit == rows.Count) return (this, null);
            if (fit == 0 && !pageTop) return (null, this);
            return (WithRows(rows.Take(fit)), WithRows(rows.Skip(fit)));
        }

        private Table WithRows(IEnumerable<List<Container>> rows)
        {
            var table = new Table();
            table.Columns.AddRange(Columns);
            table.HeaderCells.AddRange(HeaderCells);
            table.Cells.AddRange(rows.SelectMany(r => r));
            return table;
        }
    }
}
