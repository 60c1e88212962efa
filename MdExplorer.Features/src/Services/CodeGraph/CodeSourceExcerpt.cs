using System.Text;

namespace MdExplorer.Features.Services.CodeGraph;

/// <summary>
/// Ritaglio della sorgente descritta da un doc, dalle righe note dello script
/// (<c>line_start</c>/<c>line_end</c> dei simboli).
/// </summary>
public static class CodeSourceExcerpt
{
    /// <summary>Righe massime di commento/attributi prese sopra lo span del simbolo.</summary>
    public const int MaxDocLines = 40;

    /// <summary>
    /// CRLF becomes LF before splitting, so index i holds 1-based line i+1. Null or empty text
    /// gives one empty line, never zero lines. A trailing newline adds a final empty element.
    /// </summary>
    public static string[] Lines(string sourceText)
        => (sourceText ?? string.Empty).Replace("\r\n", "\n").Split('\n');

    /// <summary>
    /// Ritaglio di cio' che un doc ha coperto: span INTERI dei simboli in ordine di
    /// sorgente, fusi se contigui, con commenti/attributi gia' sopra lo span; dentro uno
    /// span, se <see cref="CodeDocGraph.FromParts"/> lo chiede, i corpi dei member si
    /// tagliano ("corpo di X omesso") indicando le righe vere del sorgente.
    /// </summary>
    public static string For(string sourceText, IEnumerable<ScriptSymbol> wanted, CodeScript ast)
        => Maker(sourceText, ast)(wanted);

    /// <summary>
    /// Il ritaglio come chiusura: il testo si spezza in righe e i figli si raggruppano
    /// UNA volta sola, poi si chiede un ritaglio per ogni insieme di simboli.
    /// </summary>
    public static Func<IEnumerable<ScriptSymbol>, string> Maker(string sourceText, CodeScript ast)
    {
        var lines = Lines(sourceText);
        // Only positioned, non-external children with a parent, grouped by parent id. Symbols
        // without ParentId or LineStart never get their bodies cut.
        var children = ast.Symbols
            .Where(s => s.ParentId != null && s.LineStart != null && !s.IsExternal)
            .GroupBy(s => s.ParentId!, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);
        return wanted => Build(lines, children, wanted);
    }

    private static string Build(string[] lines, Dictionary<string, List<ScriptSymbol>> children,
        IEnumerable<ScriptSymbol> wanted)
    {
        var spans = new List<(int From, int To, List<(int BodyFrom, int BodyTo, string Name)> Bodies)>();
        foreach (var s in wanted.Where(s => s.LineStart != null).OrderBy(s => s.LineStart))
        {
            // Out-of-range lines are pulled inside the file. For example, LineStart 0 on a 10-line
            // file becomes 1, and LineEnd 50 becomes 10.
            var from = Math.Clamp(s.LineStart!.Value, 1, lines.Length);
            // A missing LineEnd gives a one-line span, and `to` is never below `from`.
            var to = Math.Clamp(s.LineEnd ?? from, from, lines.Length);
            from = WithDocAbove(lines, from);       // commenti/attributi sopra il simbolo
            var bodies = new List<(int, int, string)>();
            if (children.TryGetValue(s.Id, out var kids)
                && CodeDocGraph.FromParts(s.Kind, kids.Select(m => m.Kind)))
                foreach (var m in kids.Where(m => m.Kind != "field" && m.LineEnd > m.LineStart).OrderBy(m => m.LineStart))
                    // il corpo parte alla riga DOPO l'apertura: resta la segnatura
                    bodies.Add((m.LineStart!.Value + 1, Math.Min(m.LineEnd!.Value, to), m.Name));
            spans.Add((from, to, bodies));
        }
        var merged = new List<(int From, int To, List<(int BodyFrom, int BodyTo, string Name)> Bodies)>();
        foreach (var sp in spans.OrderBy(x => x.From))
        {
            // Overlapping or adjacent spans merge. For example, 5-10 and 11-15 become 5-15, and
            // their body lists are joined.
            if (merged.Count > 0 && sp.From <= merged[^1].To + 1)
            {
                var prev = merged[^1];
                prev.Bodies.AddRange(sp.Bodies);
                // prev.Bodies is the same list instance, so the AddRange above already changed the
                // merged entry.
                merged[^1] = (prev.From, Math.Max(prev.To, sp.To), prev.Bodies);
            }
            else merged.Add(sp);
        }

        var sb = new StringBuilder();
        foreach (var (from, to, bodies) in merged)
        {
            sb.Append("// ---- righe ").Append(from).Append('-').Append(to).Append(" ----\n");
            for (var l = from; l <= to; l++)
            {
                // When no body covers l, the default tuple has a null Name.
                var body = bodies.FirstOrDefault(b => l >= b.BodyFrom && l <= b.BodyTo);
                if (body.Name != null)
                {
                    sb.Append("    // … corpo di ").Append(body.Name).Append(" (righe ")
                        .Append(body.BodyFrom - 1).Append('-').Append(body.BodyTo).Append("): vedi members …\n");
                    // Jumps to the body's last line, and the loop's l++ resumes just after it.
                    l = body.BodyTo;
                    continue;
                }
                sb.Append(lines[l - 1]).Append('\n');
            }

            sb.Append('\n');
        }
        return sb.ToString();
    }

    /// <summary>
    /// L'intestazione del ritaglio: le prime righe del sorgente, fino al primo simbolo
    /// reale (i moduli non contano) e al massimo <paramref name="maxLines"/>.
    /// </summary>
    public static string Header(string sourceText, CodeScript ast, int maxLines = 60)
    {
        var lines = Lines(sourceText);
        var end = Math.Min(Math.Min(
            ast.Symbols.Where(s => !s.IsExternal && s.Kind != "module" && s.LineStart != null)
                .Select(s => s.LineStart!.Value).DefaultIfEmpty(lines.Length + 1).Min() - 1,
            lines.Length), maxLines);
        if (end < 1) return string.Empty;
        var sb = new StringBuilder();
        sb.Append("// ---- righe 1-").Append(end).Append(" (intestazione) ----\n");
        for (var l = 1; l <= end; l++) sb.Append(lines[l - 1]).Append('\n');
        return sb.Append('\n').ToString();
    }

    /// <summary>Righe di commento/doc/attributi appena sopra <paramref name="from"/>.</summary>
    private static int WithDocAbove(string[] lines, int from)
    {
        var l = from - 1;
        // Walks upward at most MaxDocLines lines. The first line that is not a comment, attribute
        // or directive stops it, and a blank line also stops it because its trimmed text starts
        // with none of the markers.
        for (var n = 0; l >= 1 && n < MaxDocLines; l--, n++)
        {
            var t = lines[l - 1].TrimStart();
            if (!(t.StartsWith("*") || t.StartsWith("/*") || t.StartsWith("//")
                  || t.StartsWith("#") || t.StartsWith("@") || t.StartsWith("<#") || t.StartsWith("#>"))) break;
        }
        // l is the first rejected line, so l+1 is the topmost line kept. With nothing above,
        // `from` is returned unchanged.
        return l + 1;
    }
}
