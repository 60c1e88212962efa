using System.Globalization;
using System.Text;

namespace MdExplorer.Features.Services.CodeGraph;

/// <summary>
/// Le righe di una SELECT prese da <c>application/sparql-results+tsv</c>.
///
/// Nella specifica TSV la stringa ha solo la barra rovesciata come escape
/// (<c>\t</c>, <c>\n</c>, <c>\r</c>, <c>\"</c>, <c>\\</c>, piu'
/// <c>\uXXXX</c> e <c>\UXXXXXXXX</c>): un capolinea letterale separa
/// sempre due righe.
///
/// Di ogni termine si legge la forma piena: <c>&lt;IRI&gt;</c> togliendo
/// le quadre, una stringa senza i doppi apici e senza tipo di dato o lingua,
/// e il resto (numero, booleano, <c>_:bnode</c>) com'e'.
/// </summary>
public static class SparqlTsv
{
    /// <summary>
    /// Le colonne e le righe di una SELECT: come <see cref="SparqlResults"/>,
    /// ma indicizzate per posizione; <see cref="Column"/> ricostruisce
    /// l'indice dal nome.
    /// </summary>
    /// <param name="Columns">I nomi di variabile (senza <c>?</c>).</param>
    /// <param name="Rows">
    /// Per ogni riga, uno slot per ogni colonna: <see langword="null"/> dove
    /// la cella era vuota o mancava, cioe' dove il binding mancava.
    /// </param>
    public sealed record Table(string[] Columns, List<string[]> Rows)
    {
        /// <summary>
        /// L'indice della variabile <paramref name="name"/> nelle colonne:
        /// −1 se non e' una delle variabili in testa.
        /// </summary>
        public int Column(string name)
            => Array.IndexOf(Columns, name);
    }

    /// <summary>
    /// Un documento <c>application/sparql-results+tsv</c>. La prima riga e'
    /// l'intestazione, le altre sono spezzate a <c>\n</c> (con un eventuale
    /// <c>\r</c> finale tolto) e le celle a <c>\t</c>. Le righe vuote si
    /// saltano. Lo slot che resta <c>null</c> e' il binding mancante, la
    /// cella che il formato scrive vuota.
    /// </summary>
    public static Table Parse(string tsv)
    {
        var rows = new List<string[]>();

        if (string.IsNullOrEmpty(tsv))
        {
            // Null or empty input gives a table with no columns, so Column returns -1 for every
            // name.
            return new Table(Array.Empty<string>(), rows);
        }

        var eol = tsv.IndexOf('\n');
        // The header ends at the first newline; TrimEnd drops the carriage return of CRLF input.
        var header = (eol < 0 ? tsv : tsv[..eol]).TrimEnd('\r').Split('\t');

        // Le intestazioni portano il '?' davanti alla variabile: si toglie.

        var columns = new string[header.Length];
        for (var c = 0; c < header.Length; c++)
        {
            columns[c] = header[c].TrimStart('?');
        }

        // Without any newline the document is only a header and this loop never runs.
        for (var start = eol < 0 ? tsv.Length : eol + 1; start < tsv.Length;)
        {
            var next = tsv.IndexOf('\n', start);
            var end = next < 0 ? tsv.Length : next;
            // The end > start guard keeps a blank line from reading the character before start.
            if (end > start && tsv[end - 1] == '\r')
            {
                end--;
            }

            // Blank lines, including a lone \r, are skipped instead of being added as all-null
            // rows.
            if (end > start)
            {
                var cells = new string[columns.Length];
                var column = 0;
                var cellStart = start;

                // Le celle oltre il numero di colonne dell'intestazione si
                // ignorano; quelle che mancano restano null.
                for (var i = start; i <= end && column < columns.Length; i++)
                {
                    // Reaching end closes the last cell as a tab would: "a\tb" under three columns
                    // gives ["a", "b", null].
                    if (i == end || tsv[i] == '\t')
                    {
                        cells[column] = Term(tsv, cellStart, i);
                        column++;
                        cellStart = i + 1;
                    }
                }

                rows.Add(cells);
            }

            start = next < 0 ? tsv.Length : next + 1;
        }

        return new Table(columns, rows);
    }

    /// <summary>
    /// Il campo <c>[start, end)</c> come termine: l'IRI spoglia dalle quadre,
    /// la stringa dai doppi apici e dal suffisso di tipo o di lingua, il resto
    /// (numero, booleano, bnode) com'e'.
    /// </summary>
    private static string? Term(string s, int start, int end)
    {
        if (end <= start)
        {
            return null; // cella vuota: binding mancante
        }

        var first = s[start];

        // Both brackets are required; a cell starting with < but not ending with > is returned
        // whole.
        if (first == '<' && s[end - 1] == '>')
        {
            return s[(start + 1)..(end - 1)];
        }

        if (first == '"')
        {
            // Text after the closing quote is dropped, so "ciao"@it becomes ciao.
            return Unescape(s, start + 1, ClosingQuote(s, start + 1, end));
        }

        return s[start..end];
    }

    /// <summary>
    /// La virgoletta di chiusura di una stringa TSV: la prima non preceduta
    /// da una barra rovesciata (<c>\"</c> e' il doppio apice incapsulato).
    /// Quello che segue (<c>@it</c>, <c>^^xsd:double</c>) si scarta.
    /// </summary>
    private static int ClosingQuote(string s, int from, int end)
    {
        for (var i = from; i < end; i++)
        {
            if (s[i] == '\\')
            {
                // Skipping the escaped character keeps \" from ending the string.
                i++;
            }
            else if (s[i] == '"')
            {
                return i;
            }
        }

        throw new FormatException("SPARQL TSV: letterale senza virgolette di chiusura");
    }

    /// <summary>Risolve le sequenze di escape con la barra rovesciata, una a una.</summary>
    private static string Unescape(string s, int from, int to)
    {
        if (s.IndexOf('\\', from, to - from) < 0)
        {
            return s[from..to];
        }

        var sb = new StringBuilder(to - from);

        for (var i = from; i < to; i++)
        {
            var c = s[i];
            // A backslash as the last character is kept literally.
            if (c != '\\' || i + 1 >= to)
            {
                sb.Append(c);
                continue;
            }

            switch (s[++i])
            {
                case 't': sb.Append('\t'); break;
                case 'n': sb.Append('\n'); break;
                case 'r': sb.Append('\r'); break;
                case 'b': sb.Append('\b'); break;
                case 'f': sb.Append('\f'); break;
                case 'u': sb.Append((char)int.Parse(s.AsSpan(i + 1, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture)); i += 4; break;
                // Eight hex digits may exceed U+FFFF, so ConvertFromUtf32 can emit a surrogate
                // pair; it throws on invalid code points.
                case 'U': sb.Append(char.ConvertFromUtf32(int.Parse(s.AsSpan(i + 1, 8), NumberStyles.HexNumber, CultureInfo.InvariantCulture))); i += 8; break;
                // Any other escaped character stands for itself: \" gives " and \\ gives \.
                default: sb.Append(s[i]); break;
            }
        }

        return sb.ToString();
    }
}
