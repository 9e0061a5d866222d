// Stand-in for QuestPDF (not served by any registry here): text styles, spans with the page
// number and the total page count, word wrapping, and the fonts behind the family names.
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using QuestPDF.Infrastructure;

namespace QuestPDF.Infrastructure
{
    /// <summary>
    /// Unset values fall back to the page's default style, then to 12 pt Arial in black.
    /// </summary>
    public record TextStyle
    {
        public static TextStyle Default { get; } = new();

        internal float? Size { get; init; }
        internal string? Family { get; init; }
        internal bool? IsBold { get; init; }
        internal bool? IsItalic { get; init; }
        internal string? Color { get; init; }

        internal TextStyle Over(TextStyle fallback) => new()
        {
            Size = Size ?? fallback.Size,
            Family = Family ?? fallback.Family,
            IsBold = IsBold ?? fallback.IsBold,
            IsItalic = IsItalic ?? fallback.IsItalic,
            Color = Color ?? fallback.Color
        };
    }

    internal sealed class TextSpan
    {
        public string Text = string.Empty;
        public TextStyle Style = TextStyle.Default;
        public bool IsPageNumber;
        public bool IsTotalPages;

        public string Content(RenderContext ctx) =>
            IsPageNumber ? ctx.PageNumber.ToString() : IsTotalPages ? ctx.TotalPages.ToString() : Text;
    }

    /// <summary>
    /// TextBlock has no Split, so a block of text moves to the next page whole or overflows at a
    /// page top. QuestPDF breaks text between lines across pages.
    /// </summary>
    internal sealed class TextBlock : Element
    {
        private static readonly Dictionary<(string, float, bool, bool), XFont> Fonts = new();

        public List<TextSpan> Spans { get; } = new();

        private sealed record Piece(string Text, XFont Font, XColor Color, float Width);

        private sealed class TextLine
        {
            public List<Piece> Pieces { get; } = new();
            public float Width;
            public float Height;
        }

        static TextBlock()
        {
            GlobalFontSettings.FontResolver ??= new InstalledFontResolver();
        }

        private static XFont FontFor(TextStyle style)
        {
            var key = (style.Family ?? "Arial", style.Size ?? 12, style.IsBold ?? false, style.IsItalic ?? false);
            lock (Fonts)
            {
                if (!Fonts.TryGetValue(key, out var font))
                {
                    var face = (key.Item3 ? XFontStyleEx.Bold : XFontStyleEx.Regular) | (key.Item4 ? XFontStyleEx.Italic : XFontStyleEx.Regular);
                    font = new XFont(key.Item1, key.Item2, face, new XPdfFontOptions(PdfFontEncoding.Unicode));
                    Fonts[key] = font;
                }
                return font;
            }
        }

        private List<TextLine> Layout(RenderContext ctx, float width)
        {
            var lines = new List<TextLine> { new() };
            foreach (var span in Spans)
            {
                var style = span.Style.Over(ctx.DefaultStyle);
                var font = FontFor(style);
                var color = ParseColor(style.Color);
                float lineHeight = (style.Size ?? 12) * 1.2f;
                string[] paragraphs = span.Content(ctx).Replace("\r\n", "\n").Split('\n');
                for (int p = 0; p < paragraphs.Length; p++)
                {
                    if (p > 0) lines.Add(new TextLine());
                    var line = lines[^1];
                    line.Height = Math.Max(line.Height, lineHeight);
                    // Words keep their trailing space, so spans join as they were written. A word
                    // wider than the whole line is broken between its letters.
                    var words = System.Text.RegularExpressions.Regex.Matches(paragraphs[p], @"\S*\s*").Select(m => m.Value).Where(w => w.Length > 0)
                        .SelectMany(w => ctx.Graphics.MeasureString(w.TrimEnd(), font).Width > width ? w.Select(c => c.ToString()) : new[] { w });
                    foreach (var word in words)
                    {
                        float w = (float)ctx.Graphics.MeasureString(word, font).Width;
                        if (line.Pieces.Count > 0 && line.Width + (float)ctx.Graphics.MeasureString(word.TrimEnd(), font).Width > width)
                        {
                            line = new TextLine { Height = lineHeight };
                            lines.Add(line);
                        }
                        line.Pieces.Add(new Piece(word, font, color, w));
                        line.Width += w;
                    }
                }
            }
            foreach (var line in lines.Where(l => l.Height == 0))
                line.Height = (ctx.DefaultStyle.Size ?? 12) * 1.2f;
            return lines;
        }

        public override float Measure(RenderContext ctx, float width) => Layout(ctx, width).Sum(l => l.Height);

        public override float NaturalWidth(RenderContext ctx, float width) =>
            Math.Min(width, Layout(ctx, float.MaxValue).Select(l => l.Width).DefaultIfEmpty(0).Max());

        public override void Draw(RenderContext ctx, float x, float y, float width, float height)
        {
            foreach (var line in Layout(ctx, width))
            {
                float cx = x;
                foreach (var piece in line.Pieces)
                {
                    ctx.Graphics.DrawString(piece.Text, piece.Font, new XSolidBrush(piece.Color), cx, y, XStringFormats.TopLeft);
                    cx += piece.Width;
                }
                y += line.Height;
            }
        }
    }

    /// <summary>
    /// Every family name resolves to a sans font installed on the machine: Arial on Windows,
    /// DejaVu Sans elsewhere. A missing italic face is slanted from the upright one.
    /// </summary>
    internal sealed class InstalledFontResolver : IFontResolver
    {
        private static readonly string WindowsFonts = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Fonts");

        private static readonly Dictionary<string, string[]> Faces = new()
        {
            ["Regular"] = new[] { Path.Combine(WindowsFonts, "arial.ttf"), "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf" },
            ["Bold"] = new[] { Path.Combine(WindowsFonts, "arialbd.ttf"), "/usr/share/fonts/truetype/dejavu/DejaVuSans-Bold.ttf" },
            ["Italic"] = new[] { Path.Combine(WindowsFonts, "ariali.ttf"), "/usr/share/fonts/truetype/dejavu/DejaVuSans-Oblique.ttf" },
            ["BoldItalic"] = new[] { Path.Combine(WindowsFonts, "arialbi.ttf"), "/usr/share/fonts/truetype/dejavu/DejaVuSans-BoldOblique.ttf" }
        };

        /// <summary>
        /// The family name is ignored, so every family gets the same Arial or DejaVu Sans face.
        /// QuestPDF draws with the requested family when that font is available.
        /// </summary>
        public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic)
        {
            string face = (bold ? "Bold" : "") + (italic ? "Italic" : "");
            if (face.Length == 0) face = "Regular";
            if (Faces[face].Any(File.Exists)) return new FontResolverInfo(face);
            // No italic face installed: slant the upright one.
            string upright = bold ? "Bold" : "Regular";
            return Faces[upright].Any(File.Exists) ? new FontResolverInfo(upright, false, italic) : null;
        }

        public byte[]? GetFont(string faceName)
        {
            string? file = Faces[faceName].FirstOrDefault(File.Exists);
            return file == null ? null : File.ReadAllBytes(file);
        }
    }
}
