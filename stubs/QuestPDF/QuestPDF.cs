// Stand-in for the QuestPDF library, which the package mirror does not serve. It holds only the members that
// 003 Admin's LicenseCertificatePdf calls. The fluent calls build a tree of boxes. GeneratePdf lays the tree out
// (columns, rows, layers, padding, borders, backgrounds, alignment, wrapped text) and writes the PDF itself.
// It uses the standard Helvetica fonts, with Turkish letters added through a /Differences encoding. Font
// families are not embedded, and text widths are estimated. Images are not decoded: Image() only outlines its area
// (the Admin ships no logo, so LicenseCertificatePdf draws its own "VIP" box instead).
using System.Globalization;
using System.Text;
using QuestPDF.Infrastructure;

namespace QuestPDF
{
    public static class Settings
    {
        public static LicenseType License { get; set; }
    }
}

namespace QuestPDF.Infrastructure
{
    public enum LicenseType { Community }

    public enum Unit { Point }

    public interface IContainer { }

    public interface IDocumentContainer { }

    public sealed record TextStyle
    {
        internal static TextStyle Default { get; } = new();
        internal string? Family { get; init; }
        internal float? Size { get; init; }
        internal string? Color { get; init; }
        internal bool? IsBold { get; init; }

        public TextStyle FontFamily(string family) => this with { Family = family };
        public TextStyle FontColor(string color) => this with { Color = color };
        public TextStyle FontSize(float size) => this with { Size = size };

        internal TextStyle Over(TextStyle b) => new()
        {
            Family = Family ?? b.Family, Size = Size ?? b.Size, Color = Color ?? b.Color, IsBold = IsBold ?? b.IsBold
        };
    }
}

namespace QuestPDF.Helpers
{
    public sealed class PageSize(float width, float height)
    {
        public float Width { get; } = width;
        public float Height { get; } = height;
        public PageSize Landscape() => new(Math.Max(Width, Height), Math.Min(Width, Height));
    }

    public static class PageSizes
    {
        public static PageSize A4 => new(595.4f, 842f);
    }

    public static class Colors
    {
        public const string White = "#FFFFFF";
        public const string Black = "#000000";
    }
}

namespace QuestPDF.Fluent
{
    using QuestPDF.Helpers;

    public sealed class Document : IDocumentContainer
    {
        internal readonly List<PageDescriptor> Pages = new();

        public static Document Create(Action<IDocumentContainer> handler)
        {
            var document = new Document();
            handler(document);
            return document;
        }

        public void GeneratePdf(string filePath) => File.WriteAllBytes(filePath, PdfWriter.Write(Pages));
    }

    public static class DocumentContainerExtensions
    {
        public static void Page(this IDocumentContainer container, Action<PageDescriptor> handler)
        {
            var page = new PageDescriptor();
            handler(page);
            ((Document)container).Pages.Add(page);
        }
    }

    public sealed class PageDescriptor
    {
        internal PageSize PageSize = PageSizes.A4;
        internal float PageMargin;
        internal Func<TextStyle, TextStyle> TextDefault = s => s;
        internal readonly Box Root = new();

        public void Size(PageSize size) => PageSize = size;
        public void Margin(float value) => PageMargin = value;
        public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => TextDefault = handler;
        public IContainer Content() => Root;
    }

    public sealed class ColumnDescriptor
    {
        internal readonly ColumnNode Node = new();
        public void Spacing(float value) => Node.Spacing = value;
        public IContainer Item() { var b = new Box(); Node.Items.Add(b); return b; }
    }

    public sealed class RowDescriptor
    {
        internal readonly RowNode Node = new();
        public IContainer ConstantItem(float size) { var b = new Box(); Node.Items.Add((b, size)); return b; }
        public IContainer RelativeItem() { var b = new Box(); Node.Items.Add((b, null)); return b; }
    }

    public sealed class LayersDescriptor
    {
        internal readonly LayersNode Node = new();
        public IContainer Layer() { var b = new Box(); Node.Layers.Add(b); return b; }
        public IContainer PrimaryLayer() { var b = new Box(); Node.Layers.Add(b); Node.Primary = b; return b; }
    }

    public sealed class TextDescriptor
    {
        internal readonly TextNode Node = new();
        public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => Node.Default = handler;
        public TextSpanDescriptor Span(string text)
        {
            var span = new TextNode.Span(text);
            Node.Spans.Add(span);
            return new TextSpanDescriptor(Node, span);
        }
    }

    public sealed class TextSpanDescriptor
    {
        private readonly TextNode _node;
        private readonly TextNode.Span _span;
        internal TextSpanDescriptor(TextNode node, TextNode.Span span) { _node = node; _span = span; }

        public TextSpanDescriptor FontSize(float size) { _span.Style = _span.Style with { Size = size }; return this; }
        public TextSpanDescriptor FontColor(string color) { _span.Style = _span.Style with { Color = color }; return this; }
        public TextSpanDescriptor Bold() { _span.Style = _span.Style with { IsBold = true }; return this; }
        public TextSpanDescriptor LineHeight(float factor) { _node.LineHeight = factor; return this; }
        public TextSpanDescriptor AlignCenter() { _node.Centered = true; return this; }
    }

    public sealed class ImageDescriptor
    {
        public ImageDescriptor FitArea() => this;
    }

    public static class ContainerExtensions
    {
        private static Box Wrap(IContainer c, Box inner) { ((Box)c).Child = inner; return inner; }

        public static void Element(this IContainer c, Action<IContainer> handler) => handler(c);
        public static IContainer Border(this IContainer c, float width, Unit unit = Unit.Point) => Wrap(c, new Box { Border = width });
        public static IContainer BorderBottom(this IContainer c, float width) => Wrap(c, new Box { Border = width, BottomOnly = true });
        public static IContainer BorderColor(this IContainer c, string color) { ((Box)c).Stroke = color; return c; }
        public static IContainer Background(this IContainer c, string color) => Wrap(c, new Box { Fill = color });
        public static IContainer Padding(this IContainer c, float v) => Wrap(c, new Box { PadL = v, PadR = v, PadT = v, PadB = v });
        public static IContainer PaddingTop(this IContainer c, float v) => Wrap(c, new Box { PadT = v });
        public static IContainer PaddingBottom(this IContainer c, float v) => Wrap(c, new Box { PadB = v });
        public static IContainer PaddingHorizontal(this IContainer c, float v) => Wrap(c, new Box { PadL = v, PadR = v });
        public static IContainer PaddingVertical(this IContainer c, float v) => Wrap(c, new Box { PadT = v, PadB = v });
        public static IContainer Height(this IContainer c, float v) => Wrap(c, new Box { FixedHeight = v });
        public static IContainer AlignCenter(this IContainer c) => Wrap(c, new Box { AlignH = 1 });
        public static IContainer AlignRight(this IContainer c) => Wrap(c, new Box { AlignH = 2 });
        public static IContainer AlignMiddle(this IContainer c) => Wrap(c, new Box { AlignV = 1 });
        public static IContainer AlignBottom(this IContainer c) => Wrap(c, new Box { AlignV = 2 });

        public static void Column(this IContainer c, Action<ColumnDescriptor> handler)
        {
            var d = new ColumnDescriptor(); handler(d); ((Box)c).Child = d.Node;
        }

        public static void Row(this IContainer c, Action<RowDescriptor> handler)
        {
            var d = new RowDescriptor(); handler(d); ((Box)c).Child = d.Node;
        }

        public static void Layers(this IContainer c, Action<LayersDescriptor> handler)
        {
            var d = new LayersDescriptor(); handler(d); ((Box)c).Child = d.Node;
        }

        public static ImageDescriptor Image(this IContainer c, byte[] imageData)
        {
            ((Box)c).Border = 0.5f;
            return new ImageDescriptor();
        }

        public static TextSpanDescriptor Text(this IContainer c, string text)
        {
            var d = new TextDescriptor();
            ((Box)c).Child = d.Node;
            return d.Span(text);
        }

        public static void Text(this IContainer c, Action<TextDescriptor> handler)
        {
            var d = new TextDescriptor(); handler(d); ((Box)c).Child = d.Node;
        }
    }

    internal abstract class Node
    {
        public abstract (float W, float H) Measure(float width);
        public abstract void Draw(Canvas g, float x, float y, float w, float h);
    }

    internal sealed class Box : Node, IContainer
    {
        public float PadL, PadT, PadR, PadB, Border;
        public bool BottomOnly;
        public string Stroke = Colors.Black;
        public string? Fill;
        public float? FixedHeight;
        public int AlignH, AlignV; // 0 stretch, 1 center/middle, 2 right/bottom
        public Node? Child;

        private float Edge => BottomOnly ? 0 : Border;

        public override (float W, float H) Measure(float width)
        {
            var ex = PadL + PadR + 2 * Edge;
            var ey = PadT + PadB + (BottomOnly ? Border : 2 * Border);
            var (cw, ch) = Child?.Measure(Math.Max(0, width - ex)) ?? (0, 0);
            return (Math.Min(width, cw + ex), FixedHeight ?? ch + ey);
        }

        public override void Draw(Canvas g, float x, float y, float w, float h)
        {
            if (FixedHeight is { } fh) h = fh;
            if (Fill != null) g.FillRect(x, y, w, h, Fill);
            if (Border > 0 && BottomOnly) g.Line(x, y + h - Border / 2, x + w, y + h - Border / 2, Border, Stroke);
            else if (Border > 0) g.StrokeRect(x + Border / 2, y + Border / 2, w - Border, h - Border, Border, Stroke);
            if (Child == null) return;
            x += PadL + Edge; y += PadT + Edge;
            w = Math.Max(0, w - PadL - PadR - 2 * Edge);
            h = Math.Max(0, h - PadT - PadB - (BottomOnly ? Border : 2 * Border));
            if (AlignH != 0 || AlignV != 0)
            {
                var (cw, ch) = Child.Measure(w);
                if (AlignH != 0) { x += (w - cw) * AlignH / 2; w = cw; }
                if (AlignV != 0) { y += (h - ch) * AlignV / 2; h = Math.Min(h, ch); }
            }
            Child.Draw(g, x, y, w, h);
        }
    }

    internal sealed class ColumnNode : Node
    {
        public readonly List<Box> Items = new();
        public float Spacing;

        public override (float W, float H) Measure(float width)
        {
            float w = 0, h = 0;
            foreach (var item in Items)
            {
                var (iw, ih) = item.Measure(width);
                w = Math.Max(w, iw);
                h += ih;
            }
            return (w, h + Spacing * Math.Max(0, Items.Count - 1));
        }

        public override void Draw(Canvas g, float x, float y, float w, float h)
        {
            foreach (var item in Items)
            {
                var ih = item.Measure(w).H;
                item.Draw(g, x, y, w, ih);
                y += ih + Spacing;
            }
        }
    }

    internal sealed class RowNode : Node
    {
        public readonly List<(Box Item, float? Size)> Items = new();

        private IEnumerable<(Box Item, float W)> Widths(float width)
        {
            var constant = Items.Sum(i => i.Size ?? 0);
            var relative = Items.Count(i => i.Size == null);
            var share = relative == 0 ? 0 : Math.Max(0, width - constant) / relative;
            return Items.Select(i => (i.Item, i.Size ?? share));
        }

        public override (float W, float H) Measure(float width)
        {
            var h = Widths(width).Select(i => i.Item.Measure(i.W).H).DefaultIfEmpty(0).Max();
            return (Items.Any(i => i.Size == null) ? width : Math.Min(width, Items.Sum(i => i.Size ?? 0)), h);
        }

        public override void Draw(Canvas g, float x, float y, float w, float h)
        {
            foreach (var (item, iw) in Widths(w))
            {
                item.Draw(g, x, y, iw, h);
                x += iw;
            }
        }
    }

    internal sealed class LayersNode : Node
    {
        public readonly List<Box> Layers = new();
        public Box? Primary;

        public override (float W, float H) Measure(float width) => Primary?.Measure(width) ?? (0, 0);

        public override void Draw(Canvas g, float x, float y, float w, float h)
        {
            foreach (var layer in Layers)
                layer.Draw(g, x, y, w, h);
        }
    }

    internal sealed class TextNode : Node
    {
        internal sealed class Span(string text)
        {
            public readonly string Text = text;
            public TextStyle Style = new();
        }

        [ThreadStatic] internal static TextStyle? PageStyle;
        public readonly List<Span> Spans = new();
        public Func<TextStyle, TextStyle> Default = s => s;
        public float LineHeight = 1;
        public bool Centered;

        private List<(List<(string Text, TextStyle Style, float W)> Parts, float W, float Size)> Lines(float width)
        {
            var baseStyle = Default(PageStyle ?? TextStyle.Default);
            var lines = new List<(List<(string, TextStyle, float)> Parts, float W, float Size)> { (new(), 0, 0) };
            foreach (var span in Spans)
            {
                var style = span.Style.Over(baseStyle);
                var segments = span.Text.Split('\n');
                for (var s = 0; s < segments.Length; s++)
                {
                    if (s > 0) lines.Add((new(), 0, 0));
                    foreach (var word in System.Text.RegularExpressions.Regex.Matches(segments[s], @"\S+\s*|\s+").Select(m => m.Value))
                    {
                        var ww = Canvas.TextWidth(word, style);
                        var line = lines[^1];
                        if (line.Parts.Count > 0 && line.W + Canvas.TextWidth(word.TrimEnd(), style) > width)
                            lines.Add(line = (new(), 0, 0));
                        line.Parts.Add((word, style, ww));
                        lines[^1] = (line.Parts, line.W + ww, Math.Max(line.Size, style.Size ?? 12));
                    }
                    if (lines[^1].Size == 0) lines[^1] = (lines[^1].Parts, 0, style.Size ?? 12);
                }
            }
            return lines;
        }

        public override (float W, float H) Measure(float width)
        {
            var lines = Lines(width);
            return (Math.Min(width, lines.Max(l => l.W)), lines.Sum(l => l.Size * 1.2f * LineHeight));
        }

        public override void Draw(Canvas g, float x, float y, float w, float h)
        {
            foreach (var (parts, lineW, size) in Lines(w))
            {
                var lineH = size * 1.2f * LineHeight;
                var px = Centered ? x + (w - lineW) / 2 : x;
                for (var i = 0; i < parts.Count;)
                {
                    // One run per style, so that the font's own widths space the words.
                    var (style, run, runW) = (parts[i].Style, new StringBuilder(), 0f);
                    for (; i < parts.Count && parts[i].Style == style; i++)
                    {
                        run.Append(parts[i].Text);
                        runW += parts[i].W;
                    }
                    g.Text(px, y + (lineH + size * 0.7f) / 2, run.ToString(), style);
                    px += runW;
                }
                y += lineH;
            }
        }
    }

    /// <summary>Page drawing operations in top-left coordinates, turned into PDF content operators.</summary>
    internal sealed class Canvas(float pageHeight)
    {
        public readonly StringBuilder Ops = new();

        private static string F(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);

        private static string Rgb(string hex)
        {
            var h = hex.TrimStart('#');
            if (h.Length != 6 || !int.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v)) v = 0;
            return $"{F((v >> 16 & 255) / 255f)} {F((v >> 8 & 255) / 255f)} {F((v & 255) / 255f)}";
        }

        public void FillRect(float x, float y, float w, float h, string color) =>
            Ops.Append($"{Rgb(color)} rg {F(x)} {F(pageHeight - y - h)} {F(w)} {F(h)} re f\n");

        public void StrokeRect(float x, float y, float w, float h, float width, string color) =>
            Ops.Append($"{F(width)} w {Rgb(color)} RG {F(x)} {F(pageHeight - y - h)} {F(w)} {F(h)} re S\n");

        public void Line(float x1, float y1, float x2, float y2, float width, string color) =>
            Ops.Append($"{F(width)} w {Rgb(color)} RG {F(x1)} {F(pageHeight - y1)} m {F(x2)} {F(pageHeight - y2)} l S\n");

        public void Text(float x, float baseline, string text, TextStyle style)
        {
            var sb = new StringBuilder();
            foreach (var ch in text.TrimEnd())
            {
                var b = Encode(ch);
                if (b is '(' or ')' or '\\') sb.Append('\\');
                sb.Append(b);
            }
            Ops.Append($"BT /{(style.IsBold == true ? "F2" : "F1")} {F(style.Size ?? 12)} Tf {Rgb(style.Color ?? Colors.Black)} rg " +
                       $"{F(x)} {F(pageHeight - baseline)} Td ({sb}) Tj ET\n");
        }

        /// <summary>WinAnsi byte, with the Turkish letters placed where /Differences puts their glyphs.</summary>
        private static char Encode(char c) => c switch
        {
            'Ğ' => '\xD0', 'İ' => '\xDD', 'Ş' => '\xDE', 'ğ' => '\xF0', 'ı' => '\xFD', 'ş' => '\xFE',
            '€' => '\x80', '…' => '\x85', '•' => '\x95', '–' => '\x96', '—' => '\x97',
            '‘' => '\x91', '’' => '\x92', '“' => '\x93', '”' => '\x94',
            _ when c < 0x80 || (c >= 0xA0 && c <= 0xFF) => c,
            _ => '?'
        };

        /// <summary>Estimated Helvetica advance widths (per 1000 units) for layout.</summary>
        public static float TextWidth(string text, TextStyle style)
        {
            float units = 0;
            foreach (var c in text)
                units += c switch
                {
                    ' ' or '.' or ',' or ':' or ';' or '!' or 'I' or 'İ' or '|' or '\'' => 278,
                    'i' or 'l' or 'j' or 'ı' => 222,
                    'f' or 't' or 'r' => 320,
                    'm' => 833,
                    'w' => 722,
                    'M' => 833,
                    'W' => 944,
                    '—' => 1000,
                    _ when char.IsUpper(c) => 680,
                    _ when char.IsDigit(c) => 556,
                    _ => 556
                };
            return units / 1000f * (style.Size ?? 12) * (style.IsBold == true ? 1.08f : 1f);
        }
    }

    internal static class PdfWriter
    {
        private const string Differences = "/Differences [208 /Gbreve 221 /Idotaccent 222 /Scedilla 240 /gbreve 253 /dotlessi 254 /scedilla]";

        public static byte[] Write(List<PageDescriptor> pages)
        {
            var objects = new List<byte[]?> { null, null };
            int Add(string dict, byte[]? stream = null)
            {
                var ms = new MemoryStream();
                var head = stream == null ? dict : dict.TrimEnd('>', ' ') + $" /Length {stream.Length} >>";
                ms.Write(Encoding.Latin1.GetBytes(head));
                if (stream != null)
                {
                    ms.Write("\nstream\n"u8);
                    ms.Write(stream);
                    ms.Write("\nendstream"u8);
                }
                objects.Add(ms.ToArray());
                return objects.Count;
            }

            var font = Add($"<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding << /Type /Encoding /BaseEncoding /WinAnsiEncoding {Differences} >> >>");
            var bold = Add($"<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding << /Type /Encoding /BaseEncoding /WinAnsiEncoding {Differences} >> >>");
            var kids = new List<int>();
            foreach (var page in pages)
            {
                float pw = page.PageSize.Width, ph = page.PageSize.Height, m = page.PageMargin;
                var canvas = new Canvas(ph);
                TextNode.PageStyle = page.TextDefault(TextStyle.Default);
                var contentH = page.Root.Measure(pw - 2 * m).H;
                page.Root.Draw(canvas, m, m, pw - 2 * m, Math.Min(contentH, ph - 2 * m));
                TextNode.PageStyle = null;

                var content = Add("<< >>", Encoding.Latin1.GetBytes(canvas.Ops.ToString()));
                kids.Add(Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {pw.ToString(CultureInfo.InvariantCulture)} {ph.ToString(CultureInfo.InvariantCulture)}] " +
                             $"/Resources << /Font << /F1 {font} 0 R /F2 {bold} 0 R >> >> /Contents {content} 0 R >>"));
            }

            objects[0] = Encoding.ASCII.GetBytes("<< /Type /Catalog /Pages 2 0 R >>");
            objects[1] = Encoding.ASCII.GetBytes($"<< /Type /Pages /Kids [{string.Join(" ", kids.Select(k => k + " 0 R"))}] /Count {kids.Count} >>");

            var pdf = new MemoryStream();
            pdf.Write("%PDF-1.4\n%\xE2\xE3\xCF\xD3\n"u8);
            var offsets = new List<long>();
            for (var i = 0; i < objects.Count; i++)
            {
                offsets.Add(pdf.Position);
                pdf.Write(Encoding.ASCII.GetBytes($"{i + 1} 0 obj\n"));
                pdf.Write(objects[i]!);
                pdf.Write("\nendobj\n"u8);
            }
            var xref = pdf.Position;
            var tail = new StringBuilder($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
            foreach (var o in offsets) tail.Append($"{o:D10} 00000 n \n");
            tail.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            pdf.Write(Encoding.ASCII.GetBytes(tail.ToString()));
            return pdf.ToArray();
        }
    }
}
