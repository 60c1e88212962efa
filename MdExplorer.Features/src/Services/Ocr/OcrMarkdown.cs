using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace MdExplorer.Features.Services.Ocr;

/// <summary>
/// Da risposta del modello a pagina di markdown. Il modello scrive il testo in markdown e le
/// tabelle in OTSL; di lì esce una griglia pipe quando non ci sono celle fuse e un HTML con
/// colspan/rowspan quando ce ne sono.
/// </summary>
public static class OcrMarkdown
{
    /// I token di OTSL: i tipi di cella e la fine della riga.
    private static readonly Regex OtslToken = new(
        @"<(fcel|ecel|lcel|ucel|xcel|ched|rhed|srow|nl)>",
        RegexOptions.Compiled
    );

    /// Una risposta chiusa per intero in una recinzione di markdown: si tiene solo il corpo.
    private static readonly Regex WholeFence = new(
        @"\A\s*```(?:markdown|md)?[ \t]*\r?\n(?<body>.*?)\r?\n```\s*\z",
        RegexOptions.Compiled | RegexOptions.Singleline
    );

    public static string FromPage(string modelOutput)
    {
        if (string.IsNullOrWhiteSpace(modelOutput))
            return string.Empty;

        // Normalised so the split on '\n' and the fence pattern see single line breaks.
        var text = modelOutput.Replace("\r\n", "\n");
        // Only the text after the last </think> is kept.
        var close = text.LastIndexOf("</think>", StringComparison.Ordinal);
        if (close >= 0)
            text = text[(close + "</think>".Length)..];

        // The fence is stripped only when it wraps the whole answer. Inner fences stay.
        var fence = WholeFence.Match(text);
        if (fence.Success)
            text = fence.Groups["body"].Value;

        var lines = new List<string>();
        var tableRun = new StringBuilder();

        // Consecutive OTSL lines are concatenated into one table. Any other line, even a blank
        // one, closes it.
        foreach (var line in text.Split('\n'))
        {
            if (IsOtslLine(line))
            {
                tableRun.Append(line.Trim());
                continue;
            }

            if (tableRun.Length > 0)
            {
                lines.Add(TableFromOtsl(tableRun.ToString()));
                tableRun.Clear();
            }

            lines.Add(line);
        }

        if (tableRun.Length > 0)
            lines.Add(TableFromOtsl(tableRun.ToString()));

        // An answer made only of whitespace gives "".
        return string.Join("\n", lines).Trim();
    }

    /// Pagine unite in un unico markdown; quelle vuote si scartano.
    public static string JoinPages(IEnumerable<string> pages) =>
        string.Join("\n\n", pages.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p.Trim()))
        + "\n";

    /// Una riga di OTSL comincia con un token.
    private static bool IsOtslLine(string line)
    {
        var match = OtslToken.Match(line);
        // "  <fcel>A" counts, "see <fcel>A" does not.
        return match.Success && string.IsNullOrWhiteSpace(line[..match.Index]);
    }

    /// Converte l'OTSL in griglia pipe se non ci sono celle fuse, altrimenti in HTML con colspan/rowspan.
    public static string TableFromOtsl(string otsl)
    {
        var rows = ParseRows(otsl);
        if (rows.Count == 0)
            return string.Empty;

        // Rows are padded to the widest row, so HtmlTable's rows[r][c] stays in range and pipe
        // rows have equal column counts.
        var width = rows.Max(r => r.Count);
        foreach (var row in rows)
            while (row.Count < width)
                row.Add(new Cell("ecel", string.Empty));

        // A single merge token anywhere switches the whole table to HTML.
        return rows.Any(r => r.Any(c => c.IsMerge)) ? HtmlTable(rows, width) : PipeTable(rows, width);
    }

    private static List<List<Cell>> ParseRows(string otsl)
    {
        var rows = new List<List<Cell>>();
        var row = new List<Cell>();

        var tokens = OtslToken.Matches(otsl);
        // A cell's text runs from the end of its token to the next token. Text before the first
        // token is dropped.
        for (var t = 0; t < tokens.Count; t++)
        {
            var kind = tokens[t].Groups[1].Value;
            if (kind == "nl")
            {
                // Repeated nl tokens never produce empty rows.
                if (row.Count > 0)
                {
                    rows.Add(row);
                    row = [];
                }
                continue;
            }

            var start = tokens[t].Index + tokens[t].Length;
            var end = t + 1 < tokens.Count ? tokens[t + 1].Index : otsl.Length;
            row.Add(new Cell(kind, otsl[start..end].Trim()));
        }

        if (row.Count > 0)
            rows.Add(row);
        return rows;
    }

    private static string PipeTable(List<List<Cell>> rows, int width)
    {
        var sb = new StringBuilder();
        for (var r = 0; r < rows.Count; r++)
        {
            sb.Append("| ")
                .Append(string.Join(" | ", rows[r].Select(c => PipeText(c.Text))))
                .Append(" |\n");
            // The first row is always the pipe table's header.
            if (r == 0)
                sb.Append("| ").Append(string.Join(" | ", Enumerable.Repeat("---", width))).Append(" |\n");
        }
        return sb.ToString().TrimEnd('\n');
    }

    /// Una cella di tabella pipe non può contenere | né andare a capo.
    private static string PipeText(string text) => text.Replace("|", "\\|").Replace("\n", "<br>");

    private static string HtmlTable(List<List<Cell>> rows, int width)
    {
        var sb = new StringBuilder("<table>\n");
        for (var r = 0; r < rows.Count; r++)
        {
            sb.Append("<tr>");
            for (var c = 0; c < width; c++)
            {
                var cell = rows[r][c];
                // Merged cells emit nothing. The cell that starts the span covers them.
                if (cell.IsMerge)
                    continue;

                var span = 1;
                // Span counts consecutive lcel cells to the right. Depth counts ucel cells below
                // in the same column.
                while (c + span < width && rows[r][c + span].Kind == "lcel")
                    span++;

                var deep = 1;
                while (r + deep < rows.Count && rows[r + deep][c].Kind == "ucel")
                    deep++;

                // The first row, plus any ched or rhed cell, becomes th.
                var tag = r == 0 || cell.Kind == "ched" || cell.Kind == "rhed" ? "th" : "td";
                sb.Append('<').Append(tag);
                if (span > 1)
                    sb.Append(" colspan=\"").Append(span).Append('"');
                if (deep > 1)
                    sb.Append(" rowspan=\"").Append(deep).Append('"');
                // Cell text is HTML-encoded, so any markup in it shows literally.
                sb.Append('>').Append(WebUtility.HtmlEncode(cell.Text)).Append("</").Append(tag).Append('>');
            }
            sb.Append("</tr>\n");
        }
        return sb.Append("</table>").ToString();
    }

    private sealed class Cell(string kind, string text)
    {
        public string Kind { get; } = kind;
        public string Text { get; } = text;

        /// lcel si fonde con la cella a sinistra, ucel con quella sopra, xcel con entrambe.
        public bool IsMerge => Kind is "lcel" or "ucel" or "xcel";
    }
}
