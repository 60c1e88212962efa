using System.Text;
using HtmlAgilityPack;

namespace MdExplorer.Features.Services.Ocr;

/// <summary>
/// A table that a markdown table cannot hold is turned into a stack of plain blocks, one per row.
/// The first cell of a row carries its title as a heading. The other cells carry their text under
/// the column heading. A cell with a picture or with a long text becomes block-level content on its
/// own. Nothing is invented: when a table does not hold up, a warning names it and the table stays
/// where it is.
/// </summary>
public static class WordTableCards
{
    /// <summary>A cell holding a picture, a list or a table, or past this many words, is block content.</summary>
    public const int HeavyWords = 60;

    /// <summary>A first cell past this many words just stands as plain text, not as a title.</summary>
    private const int TitleWords = 12;

    /// <summary>The document body with its tables melted into blocks where a markdown table cannot hold them.</summary>
    public static string Apply(string html, List<string> warnings)
    {
        var document = new HtmlDocument();
        document.LoadHtml(html);
        var page = document.DocumentNode;

        // A heading sets the level of the titles in the tables under it.
        var tables = new List<(HtmlNode Table, int Level)>();
        var level = 1;
        foreach (var node in page.Descendants().ToList())
        {
            // Nested tables are skipped here and reached through MeltNested with their outer row's
            // level. A heading inside a table does not change the level.
            if (node.Ancestors("table").Any()) continue;
            // The digit of the tag is the level: "h3" gives 3.
            if (IsHeading(node)) level = node.Name[1] - '0';
            else if (node.Name == "table") tables.Add((node, level));
        }
        // Tables are melted only after the walk ends, since each melt swaps a table for new nodes.
        // Heading levels were already read in document order.
        foreach (var (table, baseLevel) in tables) Melt(table, baseLevel, warnings);
        return page.OuterHtml;
    }

    /// <summary>
    /// Melts one table. For each row, the title (its first cell) goes one level below the heading
    /// right above the table. A header row names the fields of the rows under it.
    /// </summary>
    private static void Melt(HtmlNode table, int baseLevel, List<string> warnings)
    {
        var rows = table.Descendants("tr")
            .Where(row => row.Ancestors("table").First() == table) // the rows this table owns, nested tables excluded
            .Select(row => row.ChildNodes.Where(cell => cell.Name == "td" || cell.Name == "th").ToList())
            .Where(cells => cells.Count > 0)
            .ToList();
        if (rows.Count == 0) return;
        // Width is counted with colspan: a row with cells of colspan 2 and 1 gives 3 columns. The
        // widest row wins.
        var columns = rows.Max(cells => cells.Sum(Span));

        // A table with several columns and no heavy cell stays a table: a markdown table holds it.
        if (columns > 1 && !rows.Any(cells => cells.Any(IsHeavy))) return;
        // This check comes after the stay-a-table test, so only tables that would need melting
        // raise the warning.
        if (rows.Any(cells => cells.Any(cell => cell.GetAttributeValue("rowspan", 1) > 1)))
        {
            warnings.Add(UiText.Say(
                "Una tabella con celle unite in verticale ha contenuti troppo lunghi per una tabella markdown: è rimasta tabella, va sistemata a mano.",
                "A table with vertically merged cells has contents too long for a markdown table: it stayed a table and needs fixing by hand."));
            return;
        }

        var output = new StringBuilder();
        if (columns == 1)
        {
            // In a one-column table each non-empty cell becomes a quote block. Empty rows are
            // dropped.
            foreach (var cells in rows.Where(cells => !IsEmpty(cells[0])))
            {
                // Nested tables are melted before the cell's html is copied, or they would be
                // copied unmelted.
                MeltNested(cells[0], baseLevel, warnings);
                output.Append("<blockquote>").Append(cells[0].InnerHtml).Append("</blockquote>");
            }
        }
        else
        {
            // The first row that is not a section row is taken for a column heading. In a narrow
            // table it counts only when it is made of header cells.
            var header = rows.FirstOrDefault(cells => !IsSectionRow(cells, columns));
            if (header != null && !header.All(cell => cell.Name == "th") && columns < 3) header = null;
            var names = new string[columns];
            if (header != null)
            {
                var index = 0;
                foreach (var cell in header)
                {
                    // The index advances by the span, so a header cell with colspan 2 at index 0
                    // names column 0. Column 1 gets no name and its cells fall to the no-name
                    // path.
                    names[index] = Inline(cell, " ");
                    index += Span(cell);
                }
            }
            // Html has no heading past h6, so the level is clamped.
            var titleLevel = Math.Min(baseLevel + 1, 6);
            var first = true;
            // The header row is left out by reference, not by content.
            foreach (var cells in rows.Where(cells => cells != header))
            {
                if (cells.All(IsEmpty)) continue;
                if (IsSectionRow(cells, columns))
                {
                    output.Append("<p><strong>")
                        .Append(Inline(cells.First(cell => !IsEmpty(cell)), " "))
                        .Append("</strong></p>");
                    continue;
                }
                var titled = IsTitle(cells[0]);
                if (titled) output.Append("<h").Append(titleLevel).Append('>')
                        .Append(Inline(cells[0], " ")).Append("</h").Append(titleLevel).Append('>');
                else if (!first) output.Append("<hr>");
                first = false;
                var fields = new StringBuilder();
                void FlushFields()
                {
                    if (fields.Length == 0) return;
                    output.Append("<ul>").Append(fields).Append("</ul>");
                    fields.Clear();
                }
                var column = 0;
                foreach (var cell in cells)
                {
                    var name = names[Math.Min(column, columns - 1)];
                    var isTitle = titled && cell == cells[0];
                    // The column advances before the skips below, so a skipped title or empty cell
                    // still moves the following cells to the right names.
                    column += Span(cell);
                    if (isTitle || IsEmpty(cell)) continue;
                    if (IsHeavy(cell))
                    {
                        // Block content of a field: its name comes first on a line of its own, then
                        // the content itself.
                        FlushFields();
                        // Tables nested in a titled row go one level under that row's title.
                        MeltNested(cell, titled ? titleLevel : baseLevel, warnings);
                        if (!string.IsNullOrWhiteSpace(name))
                            output.Append("<p><strong>").Append(name).Append("</strong></p>");
                        output.Append(cell.InnerHtml);
                        continue;
                    }
                    if (string.IsNullOrWhiteSpace(name))
                    {
                        // A field with no name of its own gets a line of its own: folded into the
                        // list above, two fields with no name lose the break between them.
                        FlushFields();
                        output.Append("<p>").Append(Inline(cell, "<br>")).Append("</p>");
                        continue;
                    }
                    // A header that already ends in ":" gets no second colon: "Date:" stays
                    // "Date:".
                    var name2 = name.TrimEnd().EndsWith(":", StringComparison.Ordinal) ? string.Empty : ":";
                    fields.Append("<li><strong>").Append(name).Append(name2).Append("</strong> ")
                        .Append(Inline(cell, "<br>")).Append("</li>");
                }
                FlushFields();
            }
        }
        // The output is parsed inside a wrapper div so that several top-level blocks come back as
        // nodes. The list is copied first because InsertBefore moves each node out of the
        // wrapper's child list.
        foreach (var node in HtmlNode.CreateNode("<div>" + output + "</div>").ChildNodes.ToList())
            table.ParentNode.InsertBefore(node, table);
        table.Remove();
    }

    /// <summary>
    /// The tables nested right inside a block are melted too; melting them in turn reaches the ones
    /// nested further in.
    /// </summary>
    private static void MeltNested(HtmlNode cell, int baseLevel, List<string> warnings)
    {
        // Only tables whose nearest table ancestor is the cell's own table are taken. Deeper ones
        // are reached when Melt calls back here for their heavy cells.
        foreach (var inner in cell.Descendants("table")
                     .Where(inner => inner.Ancestors("table").First() == cell.Ancestors("table").First())
                     .ToList())
            Melt(inner, baseLevel, warnings);
    }

    /// <summary>A cell holding a picture, a list, a table or a long text stays a block of its own.</summary>
    private static bool IsHeavy(HtmlNode cell) =>
        cell.Descendants().Any(node => node.Name == "img" || node.Name == "ul" || node.Name == "ol" || node.Name == "table")
        || Words(cell) > HeavyWords;

    private static bool IsTitle(HtmlNode cell) =>
        !IsEmpty(cell) && !IsHeavy(cell) && Words(cell) <= TitleWords;

    private static bool IsEmpty(HtmlNode cell) =>
        Words(cell) == 0 && !cell.Descendants("img").Any();

    /// <summary>
    /// A null separator splits on any whitespace. After DeEntitize a non-breaking space counts too,
    /// so a cell holding only "&amp;nbsp;" has zero words.
    /// </summary>
    private static int Words(HtmlNode cell) =>
        HtmlEntity.DeEntitize(cell.InnerText).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;

    /// <summary>
    /// A colspan of zero or below counts as one column, so the column sums never stall.
    /// </summary>
    private static int Span(HtmlNode cell) => Math.Max(1, cell.GetAttributeValue("colspan", 1));

    /// <summary>One line of html: the text of the cell's paragraphs joined, or the whole cell when it has none.</summary>
    private static string Inline(HtmlNode cell, string separator)
    {
        // Only direct paragraph children that hold text are joined. Text in other elements is
        // taken only when there is no such paragraph.
        var paragraphs = cell.ChildNodes.Where(node => node.Name == "p" && node.InnerText.Trim().Length > 0).ToList();
        return paragraphs.Count == 0
            ? cell.InnerHtml.Trim()
            : string.Join(separator, paragraphs.Select(paragraph => paragraph.InnerHtml.Trim()));
    }

    private static bool IsHeading(HtmlNode node) =>
        node.Name.Length == 2 && node.Name[0] == 'h' && node.Name[1] >= '1' && node.Name[1] <= '6';

    /// <summary>A row with one short text cell in a table of three or more columns: a section label.</summary>
    private static bool IsSectionRow(List<HtmlNode> cells, int columns) =>
        columns >= 3 && cells.Count(cell => !IsEmpty(cell)) == 1
                     && !IsHeavy(cells.First(cell => !IsEmpty(cell)));
}
