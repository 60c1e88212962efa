using System.Text.RegularExpressions;

namespace MdExplorer.Features.Services.CodeGraph;

/// <summary>Errore dell'utente in una query SPARQL: testo direttamente mostrabile.</summary>
public sealed class CodeSparqlException(string message) : Exception(message);

/// <summary>
/// Risultato di una query: colonne e righe come testo per il SELECT, esito booleano per l'ASK.
/// </summary>
public sealed class CodeSparqlResult
{
    public int RowCount { get; set; }
    public bool Truncated { get; set; }

    /// <summary>Forma <c>ASK</c>, null per il <c>SELECT</c>.</summary>
    public bool? Boolean { get; set; }

    public string? Query { get; set; }

    public List<string> Columns { get; set; } = new();

    public List<Dictionary<string, string>> Rows { get; set; } = new();
}

/// <summary>
/// Interrogazione SPARQL del grafo del Codice. La query arriva scritta pulita — niente
/// prefissi, niente grafo: si premettono i prefissi del Codice (code:, text:, xsd:, rdf:,
/// rdfs:, owl:) e i pattern del primo blocco si avvolgono nel GRAPH del progetto.
/// </summary>
public static class CodeSparql
{
    /// <summary>Righe di default / massimo restituite per query.</summary>
    public const int DefaultRows = 100;
    public const int MaxRows = 1000;

    /// <summary>Prefissi premessi a ogni query.</summary>
    public const string Prefixes =
        CodeOntology.SparqlPrefixes
        + "PREFIX rdf: <http://www.w3.org/1999/02/22-rdf-syntax-ns#>\n"
        + "PREFIX rdfs: <http://www.w3.org/2000/01/rdf-schema#>\n"
        + "PREFIX owl: <http://www.w3.org/2002/07/owl#>\n";

    /// <summary>
    /// Valida la query — solo SELECT o ASK, nessuna parola che legga altri grafi o scriva —
    /// e la riscrive: prefissi in testa, pattern del primo blocco dentro il GRAPH del
    /// progetto. Restituisce la query riscritta e se e' un ASK.
    /// </summary>
    public static (string Query, bool Ask) Prepare(string query, string dataGraph)
    {
        if (string.IsNullOrWhiteSpace(query)) throw new CodeSparqlException(UiText.Say("la query è vuota", "the query is empty"));
        // Keywords and braces are searched on the masked copy, so text inside strings, comments or
        // IRIs never matches. Its length equals the query's, so its indices apply to the original.
        var masked = Mask(query);
        var form = Form.Match(masked);
        if (!form.Success) throw new CodeSparqlException(UiText.Say("serve una query SELECT o ASK", "a SELECT or ASK query is needed"));
        // Upper-cased because Form matches case-insensitively.
        var kind = form.Value.ToUpperInvariant();
        if (kind is "CONSTRUCT" or "DESCRIBE")
            throw new CodeSparqlException(UiText.Say($"{kind} non è ammesso: scrivi una SELECT con le colonne che ti servono",
                $"{kind} is not allowed: write a SELECT with the columns you need"));
        // The whole masked query is scanned, so one forbidden word anywhere outside strings,
        // comments and IRIs rejects it, including in nested blocks.
        var forbidden = Forbidden.Match(masked);
        if (forbidden.Success)
            throw new CodeSparqlException(UiText.Say(
                $"'{forbidden.Value.ToUpperInvariant()}' non è ammesso: la query è di sola lettura e legge già il grafo del progetto, scrivi i pattern senza GRAPH né FROM",
                $"'{forbidden.Value.ToUpperInvariant()}' is not allowed: the query is read-only and already reads the project's graph, write the patterns without GRAPH or FROM"));

        // The first '{' after the form keyword opens the block that gets wrapped. Later top-level
        // blocks are not wrapped.
        var open = masked.IndexOf('{', form.Index);
        if (open < 0) throw new CodeSparqlException(UiText.Say("manca il blocco { … } dei pattern", "the { … } block of patterns is missing"));
        var close = Matching(masked, open);
        if (close < 0) throw new CodeSparqlException(UiText.Say("le parentesi graffe non si chiudono", "the curly braces are not balanced"));

        var sb = new System.Text.StringBuilder(Prefixes);
        // Pieces are copied from the original query, not the masked one, so strings and IRIs
        // survive. `SELECT ?s { ?s ?p ?o }` becomes `SELECT ?s { GRAPH <g> {  ?s ?p ?o  } }` after
        // the prefixes.
        sb.Append(query, 0, open + 1)                                    // fino al '{'
          .Append(" GRAPH <").Append(dataGraph).Append("> { ")
          .Append(query, open + 1, close - open - 1)                     // i pattern
          .Append(" } ")
          .Append(query, close, query.Length - close);                   // il resto della query
        return (sb.ToString(), kind == "ASK");
    }

    /// <summary>Indice della '}' che chiude la '{' in open, saltando i blocchi nidificati.</summary>
    private static int Matching(string masked, int open)
    {
        // Counting starts on the '{' at open itself, so depth is 1 after the first character.
        var depth = 0;
        for (var i = open; i < masked.Length; i++)
        {
            if (masked[i] == '{') depth++;
            else if (masked[i] == '}' && --depth == 0) return i;
        }
        return -1;
    }

    /// <summary>Limite di tempo dei match sulla query dell'operatore.</summary>
    private static readonly TimeSpan RegexLimit = TimeSpan.FromSeconds(1);

    /// <summary>La forma: prima parola chiave SELECT/ASK/CONSTRUCT/DESCRIBE che non sia parte di un nome.</summary>
    private static readonly Regex Form = new(@"(?<![?$:\w])(SELECT|ASK|CONSTRUCT|DESCRIBE)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, RegexLimit);

    /// <summary>
    /// Le parole che farebbero interrogare altri grafi o scrivere: GRAPH/FROM/NAMED/SERVICE
    /// perche' il grafo del progetto lo mette MdExplorer, e le forme di update.
    /// </summary>
    private static readonly Regex Forbidden = new(
        @"(?<![?$:\w-])(GRAPH|FROM|NAMED|SERVICE|INSERT|DELETE|LOAD|CLEAR|DROP|CREATE|COPY|MOVE|ADD)\b(?![:\w-])",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, RegexLimit);

    /// <summary>
    /// Copre con spazi commenti, stringhe e IRI, lasciando gli a capo: le parole chiave e
    /// le graffe si cercano solo nel testo vero della query. La lunghezza resta quella
    /// dell'originale, cosi' gli indici valgono anche sulla query.
    /// </summary>
    internal static string Mask(string q)
    {
        var c = q.ToCharArray();
        for (var i = 0; i < c.Length; i++)
        {
            var ch = c[i];
            // The newline itself stays, and the for loop's i++ steps past it.
            if (ch == '#')                                         // fino a fine riga
            { while (i < c.Length && c[i] != '\n') c[i++] = ' '; }
            else if (ch == '"' || ch == '\'')                      // stringa, tripla inclusa
            {
                // A triple quote needs three equal quote characters.
                var triple = i + 2 < c.Length && c[i + 1] == ch && c[i + 2] == ch;
                var opener = triple ? 3 : 1;
                var j = i + opener;
                while (j < c.Length)
                {
                    // Skips the escaped character so an escaped quote does not end the string.
                    // This may overshoot the end, which the Math.Min below absorbs.
                    if (c[j] == '\\') { j += 2; continue; }        // un escape non chiude
                    if (c[j] == ch && (!triple || (j + 2 < c.Length && c[j + 1] == ch && c[j + 2] == ch))) break;
                    // A single-quoted string stops at the newline, so an unterminated one only
                    // masks its own line.
                    if (!triple && c[j] == '\n') break;            // la stringa semplice non scavalca la riga
                    j++;
                }
                // An unterminated triple string masks to the end of the text.
                var end = Math.Min(c.Length, j + opener);          // la chiusura si copre anch'essa
                for (var k = i; k < end; k++) if (c[k] != '\n') c[k] = ' ';
                i = end - 1;                                       // il for avanza di uno
            }
            else if (ch == '<')                                    // l'IRI: uno <...> senza spazi
            {
                var j = i + 1;
                while (j < c.Length && c[j] != '>' && !char.IsWhiteSpace(c[j]) && "<\"{}|^`\\".IndexOf(c[j]) < 0) j++;
                if (j < c.Length && c[j] == '>') { for (var k = i; k <= j; k++) c[k] = ' '; i = j; }
            }
        }
        return new string(c);
    }
}
