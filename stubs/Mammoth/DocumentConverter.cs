// Stand-in for the Mammoth .docx to HTML converter (not served for .NET): the members the program calls,
// written over DocumentFormat.OpenXml. Paragraphs go through the style map (headings by default), runs
// keep bold, italic, strike-through, superscript and subscript, numbered paragraphs become nested lists,
// tables keep their merged cells, hyperlinks (elements and HYPERLINK fields) and bookmarks become links
// and anchors, and images go through the image converter with their alt text.
using System.Text;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using A = DocumentFormat.OpenXml.Drawing;
using Wp = DocumentFormat.OpenXml.Drawing.Wordprocessing;

namespace Mammoth;

/// An image of the document, handed to the image converter.
public interface IImage
{
    string ContentType { get; }
    string AltText { get; }
    Stream GetStream();
}

/// The converted value and the warnings met on the way.
public interface IResult<out T>
{
    T Value { get; }
    ISet<string> Warnings { get; }
}

public class DocumentConverter
{
    /// Paragraph style names (case-insensitive) and the element they become: "h1", "p.toc-1", ...
    private readonly List<(string Style, string Target)> _styleMap = [];

    private static readonly (string Style, string Target)[] DefaultStyleMap =
    [
        ("heading 1", "h1"), ("heading 2", "h2"), ("heading 3", "h3"),
        ("heading 4", "h4"), ("heading 5", "h5"), ("heading 6", "h6"), ("title", "h1")
    ];

    private static readonly Regex StyleRule = new(@"^\s*p\[style-name='(?<style>[^']*)'\]\s*=>\s*(?<target>[\w.-]+)(:fresh)?\s*$");
    private static readonly Regex HyperlinkField = new(@"^\s*HYPERLINK\s+(?:""(?<url>[^""]*)"")?\s*(?:\\l\s+""(?<anchor>[^""]*)"")?");
    private static readonly string[] BrowserImages = ["image/png", "image/gif", "image/jpeg", "image/svg+xml", "image/tiff"];

    private Func<IImage, IDictionary<string, string>> _imageConverter = image =>
    {
        using var stream = image.GetStream();
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return new Dictionary<string, string> { ["src"] = $"data:{image.ContentType};base64,{Convert.ToBase64String(memory.ToArray())}" };
    };

    /// Rules of the form <c>p[style-name='Name'] => tag.class:fresh</c>, one a line; they come before the defaults.
    public DocumentConverter AddStyleMap(string styleMap)
    {
        foreach (var line in styleMap.Split('\n'))
        {
            // In this stub only paragraph rules of this one form are read, with a single element
            // as the target. Any other line, such as a run rule or a target with nested elements,
            // is dropped without a warning. Mammoth adds a warning that it did not understand the
            // style mapping and ignored it.
            var rule = StyleRule.Match(line);
            if (rule.Success) _styleMap.Add((rule.Groups["style"].Value, rule.Groups["target"].Value));
        }
        return this;
    }

    /// The attributes of the img element for each image, <c>src</c> first of all.
    public DocumentConverter ImageConverter(Func<IImage, IDictionary<string, string>> imageConverter)
    {
        _imageConverter = imageConverter;
        return this;
    }

    public IResult<string> ConvertToHtml(string path)
    {
        using var stream = File.OpenRead(path);
        return ConvertToHtml(stream);
    }

    public IResult<string> ConvertToHtml(Stream stream)
    {
        using var document = WordprocessingDocument.Open(stream, false);
        var reading = new Reading(this, document.MainDocumentPart!);
        var html = new StringBuilder();
        reading.Blocks(document.MainDocumentPart!.Document.Body!, html);
        return new Result(html.ToString(), reading.Warnings);
    }

    private sealed record Result(string Value, ISet<string> Warnings) : IResult<string>;

    private sealed class Image(ImagePart part, string altText) : IImage
    {
        public string ContentType => part.ContentType;
        public string AltText => altText;
        public Stream GetStream() => part.GetStream(FileMode.Open, FileAccess.Read);
    }

    /// One conversion: the document's parts, the lists and fields still open, the warnings.
    private sealed class Reading(DocumentConverter converter, MainDocumentPart main)
    {
        public ISet<string> Warnings { get; } = new HashSet<string>();
        private readonly Stack<(string Instruction, bool Link)> _fields = new();
        private int _openFieldLinks;

        public void Blocks(OpenXmlElement container, StringBuilder html)
        {
            // Levels and tags of the lists open at this point; a cell has its own.
            var lists = new Stack<(int Level, string Tag)>();
            foreach (var element in container.ChildElements)
            {
                if (element is Paragraph paragraph)
                {
                    var (target, numbering) = Mapping(paragraph);
                    if (target == null && numbering != null)
                    {
                        ListItem(lists, numbering.Value.Level, numbering.Value.Tag, html);
                        Paragraph(paragraph, html);
                        continue;
                    }
                    CloseLists(lists, -1, html);
                    var content = new StringBuilder();
                    Paragraph(paragraph, content);
                    if (content.Length == 0) continue;
                    var parts = (target ?? "p").Split('.');
                    html.Append('<').Append(parts[0]);
                    if (parts.Length > 1) html.Append(" class=\"").Append(string.Join(" ", parts[1..])).Append('"');
                    html.Append('>').Append(content).Append("</").Append(parts[0]).Append('>');
                }
                else
                {
                    CloseLists(lists, -1, html);
                    if (element is Table table) Table(table, html);
                    else if (element is not SectionProperties) Blocks(element, html);
                }
            }
            CloseLists(lists, -1, html);
        }

        private static void ListItem(Stack<(int Level, string Tag)> lists, int level, string tag, StringBuilder html)
        {
            CloseLists(lists, level, html);
            if (lists.Count > 0 && lists.Peek().Level == level && lists.Peek().Tag != tag)
            {
                html.Append("</li></").Append(lists.Pop().Tag).Append('>');
            }
            if (lists.Count > 0 && lists.Peek().Level == level)
            {
                html.Append("</li><li>");
                return;
            }
            html.Append('<').Append(tag).Append("><li>");
            lists.Push((level, tag));
        }

        /// Closes the lists deeper than the level; -1 closes them all.
        private static void CloseLists(Stack<(int Level, string Tag)> lists, int level, StringBuilder html)
        {
            while (lists.Count > 0 && lists.Peek().Level > level)
                html.Append("</li></").Append(lists.Pop().Tag).Append('>');
        }

        /// The element the paragraph's style maps to, else its list level and list tag when it is numbered.
        private (string? Target, (int Level, string Tag)? Numbering) Mapping(Paragraph paragraph)
        {
            var styleId = paragraph.ParagraphProperties?.ParagraphStyleId?.Val?.Value;
            var style = styleId == null ? null : main.StyleDefinitionsPart?.Styles?.Elements<Style>()
                .FirstOrDefault(s => s.StyleId?.Value == styleId);
            var name = style?.StyleName?.Val?.Value ?? styleId;
            // A style name that matches no rule falls back to a plain "p" with no warning in this
            // stub, whereas Mammoth warns of an unrecognised paragraph style.
            var target = name == null ? null : converter._styleMap.Concat(DefaultStyleMap)
                .FirstOrDefault(rule => string.Equals(rule.Style, name, StringComparison.OrdinalIgnoreCase)).Target;

            var numbering = paragraph.ParagraphProperties?.NumberingProperties ?? style?.StyleParagraphProperties?.NumberingProperties;
            var numberId = numbering?.NumberingId?.Val?.Value;
            if (numberId is null or 0) return (target, null);
            var level = numbering!.NumberingLevelReference?.Val?.Value ?? 0;
            var definitions = main.NumberingDefinitionsPart?.Numbering;
            var abstractId = definitions?.Elements<NumberingInstance>()
                .FirstOrDefault(n => n.NumberID?.Value == numberId)?.AbstractNumId?.Val?.Value;
            var format = definitions?.Elements<AbstractNum>().FirstOrDefault(a => a.AbstractNumberId?.Value == abstractId)
                ?.Elements<Level>().FirstOrDefault(l => l.LevelIndex?.Value == level)?.NumberingFormat?.Val?.Value;
            return (target, (level, format == NumberFormatValues.Bullet ? "ul" : "ol"));
        }

        private void Paragraph(Paragraph paragraph, StringBuilder html)
        {
            Inline(paragraph, html);
            // A link drawn by a field ends with its paragraph at the latest.
            for (; _openFieldLinks > 0; _openFieldLinks--) html.Append("</a>");
        }

        /// The runs, links, bookmarks and fields of a paragraph (or of an element inside one).
        private void Inline(OpenXmlElement container, StringBuilder html)
        {
            foreach (var element in container.ChildElements)
            {
                switch (element)
                {
                    case Run run:
                        Run(run, html);
                        break;
                    case Hyperlink link:
                        var href = link.Id?.Value is { } id
                            ? main.HyperlinkRelationships.FirstOrDefault(r => r.Id == id)?.Uri.ToString()
                            : null;
                        if (link.Anchor?.Value is { } anchor) href = (href ?? "") + "#" + anchor;
                        var inner = new StringBuilder();
                        Inline(link, inner);
                        if (href == null) html.Append(inner);
                        else html.Append("<a href=\"").Append(Escape(href)).Append("\">").Append(inner).Append("</a>");
                        break;
                    case BookmarkStart bookmark when bookmark.Name?.Value is { } name && name != "_GoBack":
                        html.Append("<a id=\"").Append(Escape(name)).Append("\"></a>");
                        break;
                    case DeletedRun or ParagraphProperties or ProofError:
                        break;
                    default:
                        Inline(element, html);
                        break;
                }
            }
        }

        private void Run(Run run, StringBuilder html)
        {
            var properties = run.RunProperties;
            var tags = new List<string>();
            if (On(properties?.Bold)) tags.Add("strong");
            if (On(properties?.Italic)) tags.Add("em");
            if (On(properties?.Strike)) tags.Add("s");
            var position = properties?.VerticalTextAlignment?.Val?.Value;
            if (position == VerticalPositionValues.Superscript) tags.Add("sup");
            if (position == VerticalPositionValues.Subscript) tags.Add("sub");

            var text = new StringBuilder();
            foreach (var element in run.ChildElements)
            {
                switch (element)
                {
                    case Text t:
                        text.Append(Escape(t.Text));
                        break;
                    case TabChar:
                        text.Append('\t');
                        break;
                    case Break b when b.Type == null || b.Type.Value == BreakValues.TextWrapping:
                        text.Append("<br />");
                        break;
                    case CarriageReturn:
                        text.Append("<br />");
                        break;
                    case NoBreakHyphen:
                        text.Append('-');
                        break;
                    case FieldChar field:
                        Field(field.FieldCharType!.Value, text);
                        break;
                    case FieldCode code when _fields.Count > 0:
                        var top = _fields.Pop();
                        _fields.Push((top.Instruction + code.Text, top.Link));
                        break;
                    case Drawing or Picture or EmbeddedObject:
                        Images(element, text);
                        break;
                }
            }
            if (text.Length == 0) return;
            foreach (var tag in tags) html.Append('<').Append(tag).Append('>');
            html.Append(text);
            for (var i = tags.Count - 1; i >= 0; i--) html.Append("</").Append(tags[i]).Append('>');
        }

        /// A complex field: only the HYPERLINK instruction shapes the output, as a link around its result.
        private void Field(FieldCharValues kind, StringBuilder html)
        {
            if (kind == FieldCharValues.Begin) _fields.Push(("", false));
            else if (kind == FieldCharValues.Separate && _fields.Count > 0)
            {
                var (instruction, _) = _fields.Pop();
                var link = HyperlinkField.Match(instruction);
                var href = link.Success ? link.Groups["url"].Value + (link.Groups["anchor"].Success ? "#" + link.Groups["anchor"].Value : "") : "";
                _fields.Push((instruction, href.Length > 0));
                if (href.Length > 0)
                {
                    html.Append("<a href=\"").Append(Escape(href)).Append("\">");
                    _openFieldLinks++;
                }
            }
            else if (kind == FieldCharValues.End && _fields.Count > 0 && _fields.Pop().Link && _openFieldLinks > 0)
            {
                html.Append("</a>");
                _openFieldLinks--;
            }
        }

        /// DrawingML pictures (a:blip, alt text from the description, else the title) and VML ones (v:imagedata, o:title).
        private void Images(OpenXmlElement holder, StringBuilder html)
        {
            var properties = holder.Descendants<Wp.DocProperties>().FirstOrDefault();
            var alt = properties?.Description?.Value ?? properties?.Title?.Value;
            var ids = holder.Descendants<A.Blip>().Select(blip => blip.Embed?.Value).ToList();
            foreach (var data in holder.Descendants().Where(e => e.LocalName == "imagedata"))
            {
                ids.Add(data.GetAttribute("id", "http://schemas.openxmlformats.org/officeDocument/2006/relationships").Value);
                alt ??= data.GetAttributes().FirstOrDefault(a => a.LocalName == "title").Value;
            }
            foreach (var id in ids)
            {
                if (string.IsNullOrEmpty(id) || !main.TryGetPartById(id, out var found) || found is not ImagePart part)
                {
                    Warnings.Add($"Could not find image file for relationship {id}");
                    continue;
                }
                if (!BrowserImages.Contains(part.ContentType))
                    Warnings.Add($"Image of type {part.ContentType} is unlikely to display in web browsers");
                var attributes = converter._imageConverter(new Image(part, alt ?? ""));
                html.Append("<img");
                foreach (var (key, value) in attributes)
                    if (value != null) html.Append(' ').Append(key).Append("=\"").Append(Escape(value)).Append('"');
                html.Append(" />");
            }
        }

        private void Table(Table table, StringBuilder html)
        {
            var rows = table.Elements<TableRow>().ToList();
            // The grid column each cell starts at, so that vertical merges are followed down their column.
            var grid = rows.Select(row =>
            {
                var column = 0;
                return row.Elements<TableCell>().Select(cell =>
                {
                    var at = column;
                    column += Math.Max(1, cell.TableCellProperties?.GridSpan?.Val?.Value ?? 1);
                    return (Cell: cell, Column: at);
                }).ToList();
            }).ToList();

            html.Append("<table>");
            var head = rows.TakeWhile(row => row.TableRowProperties?.GetFirstChild<TableHeader>() != null).Count();
            for (var r = 0; r < rows.Count; r++)
            {
                if (r == 0 && head > 0) html.Append("<thead>");
                if (r == head) html.Append(r == 0 ? "<tbody>" : "</thead><tbody>");
                html.Append("<tr>");
                var tag = r < head ? "th" : "td";
                foreach (var (cell, column) in grid[r])
                {
                    var merge = cell.TableCellProperties?.VerticalMerge;
                    if (merge != null && (merge.Val == null || merge.Val.Value == MergedCellValues.Continue)) continue;
                    var rowspan = 1;
                    if (merge != null)
                    {
                        while (r + rowspan < rows.Count && grid[r + rowspan].FirstOrDefault(c => c.Column == column).Cell
                                   ?.TableCellProperties?.VerticalMerge is { } below
                               && (below.Val == null || below.Val.Value == MergedCellValues.Continue))
                            rowspan++;
                    }
                    var colspan = cell.TableCellProperties?.GridSpan?.Val?.Value ?? 1;
                    html.Append('<').Append(tag);
                    if (colspan > 1) html.Append(" colspan=\"").Append(colspan).Append('"');
                    if (rowspan > 1) html.Append(" rowspan=\"").Append(rowspan).Append('"');
                    html.Append('>');
                    Blocks(cell, html);
                    html.Append("</").Append(tag).Append('>');
                }
                html.Append("</tr>");
            }
            if (head == rows.Count && head > 0) html.Append("</thead>");
            else if (rows.Count > 0) html.Append("</tbody>");
            html.Append("</table>");
        }

        private static bool On(OnOffType? toggle) => toggle != null && (toggle.Val == null || toggle.Val.Value);

        private static string Escape(string text) =>
            text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
    }
}
