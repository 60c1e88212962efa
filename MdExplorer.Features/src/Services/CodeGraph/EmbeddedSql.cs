using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace MdExplorer.Features.Services.CodeGraph;

// SQL written inline in the strings of another language. A text is taken as SQL only by a structural
// property, not by a list of words. It must begin with a keyword that opens a statement, or with a
// fragment (FROM, a join, UNION SELECT) that continues a query built by concatenation. A sentence that
// merely contains the word FROM is not SQL.
//
// From a statement the objects it names are read:
// - tables written (INSERT, MERGE, UPDATE, DELETE, TRUNCATE);
// - tables read (FROM, JOIN, USING);
// - procedures called (CALL, EXEC, BEGIN).
// Names of common table expressions and aliases are not objects.
public static class EmbeddedSql
{
    /// <summary>
    /// Marker standing for an interpolated part of a query.
    /// </summary>
    public const char Hole = '\u0001';

    /// <summary>
    /// Beyond this length there is no longer a query but a message repeated; scanning it would only
    /// let the regular expressions burn time without anything being found.
    /// </summary>
    public const int MaxLength = 20000;

    /// <summary>
    /// Every pattern gives up after one second; a timeout anywhere makes Analyze return no objects
    /// at all, never a partial list.
    /// </summary>
    private static readonly TimeSpan Limit = TimeSpan.FromSeconds(1);

    private const RegexOptions Opt = RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant;

    // A name is one of the following:
    // - plain, double-quoted, bracketed or back-quoted, in up to three parts, optionally with a
    //   database link;
    // - the marker of an interpolated part.
    private const string Part = @"(?:[A-Za-z_][\w$#]*|""[^""]+""|\[[^\]]+\]|`[^`]+`)";
    /// <summary>
    /// Group "n" holds the name as written, quotes and spaces included; Clean strips them. The
    /// marker alone is also a name.
    /// </summary>
    private const string Id = "(?<n>" + Part + @"(?:\s*\.\s*" + Part + @"){0,2}(?:@[\w.]+)?|\u0001)";

    // A statement is recognised only by its first keyword, anchored at the start: a text that merely
    // contains one somewhere is not a statement. "{" opens a call escape such as "{call proc(?)}".
    private static readonly Regex Start = new Regex(
        @"^[\s(]*(?<k>SELECT|INSERT|UPDATE|DELETE|MERGE|WITH|BEGIN|DECLARE|CALL|EXEC|EXECUTE|TRUNCATE|\{)(?![\w$#])",
        Opt, Limit);
    // A fragment of a query built by concatenation: it continues a statement with FROM, a join or a
    // UNION SELECT.
    private static readonly Regex Piece = new Regex(
        @"^[\s,)]*(?:FROM|(?:(?:LEFT|RIGHT|FULL|INNER|CROSS|NATURAL)\s+(?:OUTER\s+)?)?JOIN|UNION(?:\s+ALL)?\s+SELECT)\b",
        Opt, Limit);
    /// <summary>
    /// A doubled quote stays inside the literal, so 'it''s' is one literal.
    /// </summary>
    private static readonly Regex Literal = new Regex(@"'(?:[^']|'')*'", Opt, Limit);
    /// <summary>
    /// Singleline lets a block comment span lines; the lazy match stops at the first closing
    /// marker.
    /// </summary>
    private static readonly Regex Comment = new Regex(@"--[^\n]*|/\*.*?\*/", Opt | RegexOptions.Singleline, Limit);
    private static readonly Regex Space = new Regex(@"\s+", Opt, Limit);

    // FROM inside a function call, not before a table list: EXTRACT(YEAR FROM ts), SUBSTRING(x FROM 1),
    // TRIM(BOTH ' ' FROM x).
    private static readonly Regex FunctionFrom = new Regex(
        @"\b(?:EXTRACT|TRIM|SUBSTRING|OVERLAY)\s*\([^()]*?\bFROM\b", Opt, Limit);

    /// <summary>
    /// Every pattern puts the table in group "n". UPDATE is skipped after FOR or ON and must be
    /// followed by SET, an alias and SET, or the end of the text. DELETE without FROM counts only
    /// at the start.
    /// </summary>
    private static readonly Regex[] Writes =
    {
        new Regex(@"\bINSERT\s+(?:ALL\s+|FIRST\s+)?INTO\s+" + Id, Opt, Limit),
        new Regex(@"\bMERGE\s+INTO\s+" + Id, Opt, Limit),
        new Regex(@"(?<!\bFOR\s)(?<!\bON\s)\bUPDATE\s+" + Id + @"(?=\s+(?:[A-Za-z_]\w*\s+)?SET\b|\s*$)", Opt, Limit),
        new Regex(@"(?<!\bON\s)\bDELETE\s+FROM\s+" + Id, Opt, Limit),
        new Regex(@"^[\s(]*DELETE\s+(?!FROM\b)" + Id, Opt, Limit),
        new Regex(@"\bTRUNCATE\s+TABLE\s+" + Id, Opt, Limit),
    };

    private static readonly Regex From = new Regex(@"\bFROM\s+", Opt, Limit);
    /// <summary>
    /// \G anchors at the position passed to Match, so each item must follow the previous one
    /// directly. A comma in "more" means the list goes on.
    /// </summary>
    private static readonly Regex Item = new Regex(@"\G\s*" + Id + @"(?:\s+(?:AS\s+)?(?<a>[A-Za-z_]\w*))?\s*(?<more>,)?", Opt, Limit);
    /// <summary>
    /// The second form catches later expressions in one WITH list: "), name AS (".
    /// </summary>
    private static readonly Regex Cte = new Regex(
        @"(?:\bWITH\s+(?:RECURSIVE\s+)?|\)\s*,\s*)(?<n>[A-Za-z_]\w*)\s*(?:\([^()]*\)\s*)?AS\s*\(", Opt, Limit);
    /// <summary>
    /// What may follow a derived table: an optional alias and a comma.
    /// </summary>
    private static readonly Regex AfterSubquery = new Regex(
        @"\G\s*(?:(?:AS\s+)?(?<a>[A-Za-z_]\w*))?\s*(?<more>,)?", Opt, Limit);
    /// <summary>
    /// USING counts only before ON, as in MERGE ... USING t ON, not in a join's USING (col).
    /// </summary>
    private static readonly Regex[] Reads =
    {
        new Regex(@"\bJOIN\s+" + Id, Opt, Limit),
        new Regex(@"\bUSING\s+" + Id + @"(?=\s+(?:[A-Za-z_]\w*\s+)?ON\b)", Opt, Limit),
    };
    // EXEC SP_1 / EXECUTE PR_X / CALL SCHEMA.PKG.PROC( / BEGIN PKG.PROC(. A bare word after EXEC is not
    // taken: the expression language uses "Exec ('Hostname')".
    private static readonly Regex[] Calls =
    {
        new Regex(@"\bCALL\s+" + Id + @"\s*(?:\(|\}|$)", Opt, Limit),
        new Regex(@"\bEXEC(?:UTE)?\s+(?!IMMEDIATE\b)(?:@\w+\s*=\s*)?(?=\S*[._]|\S+\s*[@';\d])" + Id, Opt, Limit),
        new Regex(@"\bBEGIN\s+(?:[:\w.]+\s*:=\s*)?" + Id + @"\s*[(;]", Opt, Limit),
    };

    // Words that read as names but do not denote an object: pseudo-tables ("FROM dual"), or keywords
    // caught in the position of a name.
    private static readonly HashSet<string> NotAName = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "DUAL", "SELECT", "TABLE", "LATERAL", "ONLY", "UNNEST", "THE", "XMLTABLE", "JSON_TABLE", "VALUES",
        "IF", "FOR", "WHILE", "LOOP", "NULL", "RETURN", "DECLARE", "BEGIN", "INSERT", "UPDATE", "DELETE",
        "MERGE", "COMMIT", "ROLLBACK", "OPEN", "CLOSE", "FETCH", "EXECUTE", "CASE", "RAISE", "LOCK",
        "SAVEPOINT", "SET", "WITH", "TRANSACTION", "TRAN", "TRY",
    };

    // Words that cannot be an alias: in a table list "a b" is a table with alias "b", but a keyword
    // after the name ends the list.
    private static readonly HashSet<string> NotAnAlias = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "WHERE", "ON", "JOIN", "LEFT", "RIGHT", "FULL", "INNER", "CROSS", "NATURAL", "OUTER", "GROUP",
        "ORDER", "HAVING", "UNION", "MINUS", "INTERSECT", "EXCEPT", "CONNECT", "START", "FOR", "FETCH",
        "OFFSET", "LIMIT", "SET", "USING", "PARTITION", "SAMPLE", "PIVOT", "UNPIVOT", "WITH", "RETURNING",
    };

    public static IReadOnlyList<SqlObject> Analyze(string text)
    {
        // Null, empty, fewer than 8 characters, over MaxLength, or a single word is never a
        // statement.
        if (string.IsNullOrEmpty(text) || text.Length < 8 || text.Length > MaxLength ||
            !text.Any(char.IsWhiteSpace))
        {
            return Array.Empty<SqlObject>();
        }
        try
        {
            return Read(text);
        }
        catch (RegexMatchTimeoutException)
        {
            return Array.Empty<SqlObject>();
        }
    }

    private static IReadOnlyList<SqlObject> Read(string raw)
    {
        var first = Start.Match(raw);
        if (!first.Success && !Piece.IsMatch(raw))
        {
            return Array.Empty<SqlObject>();
        }

        // A sentence ends with a full stop, an exclamation mark or an ellipsis; a statement does not.
        var tail = raw.TrimEnd();
        if (tail.EndsWith('.') || tail.EndsWith('!') || tail.EndsWith("...", StringComparison.Ordinal))
        {
            return Array.Empty<SqlObject>();
        }

        // Comments become a space, literals an empty literal and whitespace a single space, so that a
        // line break does not separate names and the positions read below are reliable.
        var normal = Space.Replace(Literal.Replace(Comment.Replace(raw, " "), "''"), " ");

        // Names of common table expressions are local to the statement: reading them is not reading a
        // table.
        var local = new HashSet<string>(Cte.Matches(normal).Select(static m => m.Groups["n"].Value), StringComparer.OrdinalIgnoreCase);
        var found = new List<SqlObject>();
        var seen = new HashSet<(string, SqlAccess)>();
        // Positions of FROM already taken by a DELETE FROM, so that table is not read as well.
        var handled = new HashSet<int>();
        foreach (var regex in Writes)
        {
            foreach (Match m in regex.Matches(normal))
            {
                Add(m.Groups["n"].Value, SqlAccess.Write);
                // The search stays within the write's own match.
                var form = From.Match(normal, m.Index, m.Length);
                if (form.Success)
                {
                    handled.Add(form.Index);
                }
            }
        }
        // Add only appends, so each kind is counted as the growth of found. The order writes,
        // reads, calls must stay.
        int writes = found.Count;

        // Each match ends with the four letters FROM, so this is their start, the index From
        // reports. In "EXTRACT(YEAR FROM ts)" the match is 17 characters long, and 17 - 4 = 13,
        // where FROM begins.
        var tournure = new HashSet<int>(FunctionFrom.Matches(normal).Select(static m => m.Index + m.Length - 4));
        foreach (Match fin in From.Matches(normal))
        {
            if (handled.Contains(fin.Index) || tournure.Contains(fin.Index))
            {
                continue; // belongs to a DELETE FROM already read, or to a function call
            }
            int pos = fin.Index + fin.Length;
            while (pos < normal.Length)
            {
                int skip = pos;
                // Whitespace is already one space each, so skipping spaces is enough.
                while (skip < normal.Length && normal[skip] == ' ')
                {
                    skip++;
                }
                Match item;
                // A derived table is skipped by counting parentheses. The FROM inside it is found
                // by the outer loop on its own.
                if (skip < normal.Length && normal[skip] == '(')
                {
                    int depth = 0, close = skip;
                    while (close < normal.Length)
                    {
                        if (normal[close] == '(') { depth++; }
                        else if (normal[close] == ')' && --depth == 0) { break; }
                        close++;
                    }
                    // An unclosed parenthesis ends the list.
                    if (close >= normal.Length)
                    {
                        break;
                    }
                    item = AfterSubquery.Match(normal, close + 1);
                }
                else
                {
                    item = Item.Match(normal, pos);
                    if (!item.Success)
                    {
                        break;
                    }
                    Add(item.Groups["n"].Value, SqlAccess.Read);
                }
                var alias = item.Groups["a"];
                // && binds tighter than ||: stop when the alias is really a keyword (FROM a WHERE
                // ...) or no comma follows.
                if (alias.Success && NotAnAlias.Contains(alias.Value) || !item.Groups["more"].Success)
                {
                    break;
                }
                pos = item.Index + item.Length;
            }
        }
        foreach (var regex in Reads)
        {
            foreach (Match m in regex.Matches(normal))
            {
                Add(m.Groups["n"].Value, SqlAccess.Read);
            }
        }
        int reads = found.Count - writes;

        // A procedure call is neither a read nor a write.
        foreach (var regex in Calls)
        {
            foreach (Match m in regex.Matches(normal))
            {
                Add(m.Groups["n"].Value, SqlAccess.Call);
            }
        }
        int calls = found.Count - writes - reads;

        // A fragment is kept whatever it holds. A statement must yield an object of its own kind:
        // "SELECT 1 FROM dual" loses DUAL, counts no read, and returns nothing.
        bool ok = !first.Success || first.Groups["k"].Value.ToUpperInvariant() switch
        {
            "SELECT" or "WITH" => reads > 0,
            "INSERT" or "UPDATE" or "DELETE" or "MERGE" or "TRUNCATE" => writes > 0,
            "CALL" or "EXEC" or "EXECUTE" or "{" => calls > 0,
            _ => found.Count > 0,
        };
        return ok ? found : Array.Empty<SqlObject>();

        void Add(string written, SqlAccess access)
        {
            // An interpolated name is kept as "?" and is never filtered.
            bool literal = written.Length == 1 && written[0] == Hole;
            string name = literal ? "?" : Clean(written);
            if (!literal)
            {
                if (name.Length == 0 || NotAName.Contains(name) ||
                    (access == SqlAccess.Read && local.Contains(name)))
                {
                    return;
                }
            }
            // Duplicates are matched regardless of case and per access, so one table can be both
            // read and written. The first spelling is kept.
            if (seen.Add((name.ToUpperInvariant(), access)))
            {
                found.Add(new SqlObject(name, access, literal));
            }
        }
    }

    /// <summary>
    /// "[dbo] . \"T\"" becomes "dbo.T": quoting characters and spaces go, and the parts stay joined
    /// by their dots.
    /// </summary>
    private static string Clean(string written)
    {
        var sb = new StringBuilder(written.Length);
        foreach (char c in written)
        {
            if (c is '"' or '[' or ']' or '`')
            {
                continue;
            }
            if (!char.IsWhiteSpace(c))
            {
                sb.Append(c);
            }
        }
        return sb.ToString();
    }
}
