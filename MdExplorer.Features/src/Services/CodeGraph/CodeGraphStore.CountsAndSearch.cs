/*
 * Answers summary questions about a project's code graph by building SPARQL text and running it
 * against the project's data graph: totals and breakdowns, the most connected symbols, the largest
 * files, per-program counts, full-text symbol search and the input for the graph view. Each public
 * method first resolves the project's graphs with GraphsOf. Most then narrow results to a folder
 * through ScopeAsync, whose PathScope gives either a VALUES block of exact paths bound to ?p
 * (Exact) or a FILTER text on ?p. Branch receives the scope and two orderings of the same pattern,
 * one led by the path and one by the type. Rows come back as string dictionaries read through
 * SparqlResults, and symbol details are loaded afterwards in one batch.
 */
using System.Text;

namespace MdExplorer.Features.Services.CodeGraph;

public sealed partial class CodeGraphStore : ICodeGraphStore
{
    public async Task<CodeOverview> CountsAsync(string projectPath, string folder, CancellationToken ct = default)
    {
        ProjectGraphs g = GraphsOf(projectPath);
        CodeOverview overview = new();
        PathScope scope = await ScopeAsync(g, folder, "?p", ct);
        // A scope that is not exact and has an empty filter means no folder restriction, so the
        // whole data graph is counted.
        bool whole = !scope.Exact && scope.Filter.Length == 0;
        // In the scoped form each UNION branch binds only its own variable, so COUNT(DISTINCT) on
        // that variable later counts one category. External symbols have no path of their own
        // here; they are counted through in-scope edges that target them. Descriptions are counted
        // through the path of the symbol or file they describe.
        string body = whole
            ? "{ ?f a code:File } UNION { ?sym a code:Symbol ; code:kind ?k . FILTER(?k != \"external\") } UNION { ?ext a code:Symbol ; code:kind \"external\" } UNION { ?e a code:Edge } UNION { ?d a code:Description } UNION { ?fd a code:FileDescription }"
            : Branch(scope, "?f code:path ?p ; a code:File .", "?f a code:File ; code:path ?p .")
              + "UNION " + Branch(scope, "?sym code:path ?p ; a code:Symbol ; code:kind ?k . FILTER(?k != \"external\")",
                  "?sym a code:Symbol ; code:kind ?k ; code:path ?p . FILTER(?k != \"external\")")
              + "UNION " + Branch(scope, "?e2 code:path ?p ; a code:Edge ; code:target ?ext . ?ext code:kind \"external\" .",
                  "?ext a code:Symbol ; code:kind \"external\" . ?e2 a code:Edge ; code:target ?ext ; code:path ?p .")
              + "UNION " + Branch(scope, "?e code:path ?p ; a code:Edge .", "?e a code:Edge ; code:path ?p .")
              + "UNION " + Branch(scope, "?ds code:path ?p . ?d code:describes ?ds ; a code:Description .",
                  "?d a code:Description ; code:describes ?ds . ?ds code:path ?p .")
              + "UNION " + Branch(scope, "?df code:path ?p . ?fd code:describes ?df ; a code:FileDescription .",
                  "?fd a code:FileDescription ; code:describes ?df . ?df code:path ?p .");

        // Six independent one-row subqueries joined side by side yield a single row holding all
        // six totals, with no DISTINCT needed. FILTER EXISTS tests the kind without adding one row
        // per kind value.
        const string wholeCounts =
            "{ SELECT (COUNT(*) AS ?files) WHERE { ?f a code:File } } "
            + "{ SELECT (COUNT(*) AS ?symbols) WHERE { ?sym a code:Symbol . FILTER EXISTS { ?sym code:kind ?k . FILTER(?k != \"external\") } } } "
            + "{ SELECT (COUNT(*) AS ?externals) WHERE { ?ext a code:Symbol . FILTER EXISTS { ?ext code:kind \"external\" } } } "
            + "{ SELECT (COUNT(*) AS ?edges) WHERE { ?e a code:Edge } } "
            + "{ SELECT (COUNT(*) AS ?described) WHERE { ?d a code:Description } } "
            + "{ SELECT (COUNT(*) AS ?describedFiles) WHERE { ?fd a code:FileDescription } }";
        string countQuery = whole
            ? "SELECT ?files ?symbols ?externals ?edges ?described ?describedFiles WHERE { GRAPH " + g.DataIri + " { " + wholeCounts + " } }"
            : "SELECT (COUNT(DISTINCT ?f) AS ?files) (COUNT(DISTINCT ?sym) AS ?symbols) (COUNT(DISTINCT ?ext) AS ?externals) "
              + "(COUNT(DISTINCT ?e) AS ?edges) (COUNT(DISTINCT ?d) AS ?described) (COUNT(DISTINCT ?fd) AS ?describedFiles) WHERE { GRAPH "
              + g.DataIri + " { " + body + " } }";

        // With no result row the overview keeps its default counts.
        var counts = (await RowsAsync(countQuery, CodeGraphTimeouts.WholeGraph, ct)).FirstOrDefault();
        if (counts != null)
        {
            overview.Files = SparqlResults.Count(counts, "files");
            overview.Symbols = SparqlResults.Count(counts, "symbols");
            overview.ExternalSymbols = SparqlResults.Count(counts, "externals");
            overview.Edges = SparqlResults.Count(counts, "edges");
            overview.DescribedSymbols = SparqlResults.Count(counts, "described");
            overview.DescribedFiles = SparqlResults.Count(counts, "describedFiles");
        }

        // Symbols without a code:language triple do not match and so are left out of the language
        // breakdown; an unbound language is keyed as "?".
        string byLanguage = whole
            ? "?s a code:Symbol ; code:kind ?k ; code:language ?lang . FILTER(?k != \"external\")"
            : Branch(scope, "?s code:path ?p ; a code:Symbol ; code:kind ?k ; code:language ?lang . FILTER(?k != \"external\")",
                "?s a code:Symbol ; code:kind ?k ; code:language ?lang ; code:path ?p . FILTER(?k != \"external\")");
        foreach (var row in await RowsAsync($"SELECT ?lang (COUNT(?s) AS ?n) WHERE {{ GRAPH {g.DataIri} {{ {byLanguage} }} }} GROUP BY ?lang",
                     CodeGraphTimeouts.WholeGraph, ct))
            overview.SymbolsByLanguage[SparqlResults.Str(row, "lang") ?? "?"] = SparqlResults.Count(row, "n");

        // In the scoped form the second branch adds external symbols targeted by in-scope edges.
        // DISTINCT is then needed because an external hit by three edges would otherwise count
        // three times; the whole-graph form has one row per symbol and counts without it.
        string byKind = whole
            ? "?s a code:Symbol ; code:kind ?k"
            : Branch(scope, "?s code:path ?p ; a code:Symbol ; code:kind ?k .", "?s a code:Symbol ; code:kind ?k ; code:path ?p .")
              + "UNION " + Branch(scope, "?e code:path ?p ; a code:Edge ; code:target ?s . ?s code:kind ?k . FILTER(?k = \"external\")",
                  "?s a code:Symbol ; code:kind ?k . FILTER(?k = \"external\") ?e a code:Edge ; code:target ?s ; code:path ?p .");
        string distinct = whole ? "" : "DISTINCT ";
        foreach (var row in await RowsAsync($"SELECT ?k (COUNT({distinct}?s) AS ?n) WHERE {{ GRAPH {g.DataIri} {{ {byKind} }} }} GROUP BY ?k",
                     CodeGraphTimeouts.WholeGraph, ct))
            overview.SymbolsByKind[SparqlResults.Str(row, "k") ?? "?"] = SparqlResults.Count(row, "n");

        // Edges matched by the NotRejected fragment's exclusion are not counted in the relation
        // breakdown.
        string byRelation = whole
            ? "?e a code:Edge ; code:relation ?rel . " + NotRejected
            : Branch(scope, "?e code:path ?p ; a code:Edge ; code:relation ?rel . " + NotRejected,
                "?e a code:Edge ; code:relation ?rel ; code:path ?p . " + NotRejected);
        foreach (var row in await RowsAsync($"SELECT ?rel (COUNT(?e) AS ?n) WHERE {{ GRAPH {g.DataIri} {{ {byRelation}}} }} GROUP BY ?rel",
                     CodeGraphTimeouts.WholeGraph, ct))
            overview.EdgesByRelation[SparqlResults.Str(row, "rel") ?? "?"] = SparqlResults.Count(row, "n");

        return overview;
    }

    public async Task<List<(CodeSymbolView, int)>> MostConnectedAsync(string projectPath, string folder, CancellationToken ct = default)
    {
        ProjectGraphs g = GraphsOf(projectPath);
        PathScope scope = await ScopeAsync(g, folder, "?p", ct);
        List<Dictionary<string, string>> degrees;
        // Whole project: instead of one query over every symbol, the distinct symbol paths are
        // sent in VALUES batches of 200, each batch returns its own top 15, and the merged rows
        // are cut to a global top 15. For example, 450 paths give 3 batches, up to 45 rows, then
        // 15. A symbol's edges are all counted within the batch holding its path, so a global
        // top-15 symbol is also in its batch's top 15.
        if (!scope.Exact && scope.Filter.Length == 0)
        {
            // Ordinal sorting fixes which paths share a batch, so repeated calls send the same
            // batches.
            List<string> paths = (await RowsAsync("SELECT DISTINCT ?p WHERE { GRAPH " + g.DataIri + " { ?s a code:Symbol ; code:path ?p } }",
                    CodeGraphTimeouts.WholeGraph, ct))
                .Select(r => SparqlResults.Str(r, "p"))
                .Where(p => p != null)
                .OrderBy(p => p, StringComparer.Ordinal)
                .ToList();
            degrees = [];
            // Degree counts edges where the symbol is source or target, skips "contains" edges and
            // external symbols, and applies NotRejected.
            foreach (string[] chunk in paths.Chunk(200))
            {
                string values = string.Join(" ", chunk.Select(CodeGraphIris.Lit));
                degrees.AddRange(await RowsAsync(
                    $"SELECT ?s (COUNT(?e) AS ?n) WHERE {{ GRAPH {g.DataIri} {{ VALUES ?p {{ {values} }} ?s code:path ?p ; code:kind ?k . FILTER(?k != \"external\") "
                    + "{ ?e code:source ?s } UNION { ?e code:target ?s } ?e a code:Edge ; code:relation ?r . FILTER(?r != \"contains\") "
                    + NotRejected + "} } GROUP BY ?s ORDER BY DESC(?n) ?s LIMIT 15",
                    CodeGraphTimeouts.WholeGraph, ct));
            }

            // Ties on the count are broken by the symbol IRI with ordinal comparison, matching the
            // "?s" tiebreak inside each batch query.
            degrees = degrees
                .OrderByDescending(r => SparqlResults.Count(r, "n"))
                .ThenBy(r => r["s"], StringComparer.Ordinal)
                .Take(15)
                .ToList();
        }
        else
        {
            // Scoped: one query, either joining the exact path values or filtering ?p; results are
            // ordered only by the count.
            string pattern = (scope.Exact
                                 ? scope.Values + "?s code:path ?p ; code:kind ?k . "
                                 : "?s code:kind ?k ; code:path ?p . " + scope.Filter)
                             + "FILTER(?k != \"external\") { ?e code:source ?s } UNION { ?e code:target ?s } ?e a code:Edge ; code:relation ?r . FILTER(?r != \"contains\") "
                             + NotRejected;
            degrees = await RowsAsync($"SELECT ?s (COUNT(?e) AS ?n) WHERE {{ GRAPH {g.DataIri} {{ {pattern} }} }} GROUP BY ?s ORDER BY DESC(?n) LIMIT 15",
                CodeGraphTimeouts.WholeGraph, ct);
        }

        // Symbol views are fetched in one batch; rows whose symbol is not returned are dropped, so
        // the list can hold fewer than 15 entries while keeping the degree order.
        Dictionary<string, CodeSymbolView> symbols = await SymbolsByIdsAsync(g, degrees.Select(r => CodeGraphIris.SymbolId(r["s"])), ct);
        List<(CodeSymbolView, int)> result = [];
        foreach (var row in degrees)
        {
            if (symbols.TryGetValue(CodeGraphIris.SymbolId(row["s"]), out var symbol))
                result.Add((symbol, SparqlResults.Count(row, "n")));
        }

        return result;
    }

    public async Task<List<(string, int, string)>> LargestFilesAsync(string projectPath, string folder, CancellationToken ct = default)
    {
        ProjectGraphs g = GraphsOf(projectPath);
        PathScope scope = await ScopeAsync(g, folder, "?p", ct);
        // Files are ranked by their stored code:symbolCount, top 10; the OPTIONAL keeps files
        // without a description, with a null summary.
        string pattern = scope.Exact
            ? scope.Values + "?f code:path ?p ; a code:File ; code:symbolCount ?n . "
            : "?f a code:File ; code:path ?p ; code:symbolCount ?n . " + scope.Filter;
        return (await RowsAsync("SELECT ?p ?n ?sum WHERE { GRAPH " + g.DataIri + " { " + pattern
                                + "OPTIONAL { ?d a code:FileDescription ; code:describes ?f ; code:summary ?sum } } } ORDER BY DESC(?n) LIMIT 10",
                CodeGraphTimeouts.WholeGraph, ct))
            .Select(r => (SparqlResults.Str(r, "p"), SparqlResults.Count(r, "n"), SparqlResults.Str(r, "sum")))
            .ToList();
    }

    public async Task<CodeProgramCounts> ProgramCountsAsync(string projectPath, string programFolder, CancellationToken ct = default)
    {
        ProjectGraphs g = GraphsOf(projectPath);
        // The folder is passed with exactly one trailing slash, so "src/app" and "src/app/" both
        // become "src/app/".
        PathScope scope = await ScopeAsync(g, programFolder.TrimEnd('/') + "/", "?p", ct);
        string filter = scope.Filter;
        // Four UNION branches each bind one variable (?f, ?fd, ?s, ?d) and the outer
        // COUNT(DISTINCT) counts each apart. Described files and described symbols are scoped by
        // the path of the item they describe; external symbols are excluded.
        string pattern = scope.Exact
            ? scope.Values
              + "{ ?f code:path ?p ; a code:File } UNION { ?df code:path ?p . ?fd code:describes ?df ; a code:FileDescription } "
              + "UNION { ?s code:path ?p ; a code:Symbol ; code:kind ?k . FILTER(?k != \"external\") } "
              + "UNION { ?ds code:path ?p . ?d code:describes ?ds ; a code:Description } "
            : $"{{ ?f a code:File ; code:path ?p . {filter} }} "
              + $"UNION {{ ?fd a code:FileDescription ; code:describes ?df . ?df code:path ?p . {filter} }} "
              + $"UNION {{ ?s a code:Symbol ; code:kind ?k ; code:path ?p . FILTER(?k != \"external\") {filter} }} "
              + $"UNION {{ ?d a code:Description ; code:describes ?ds . ?ds code:path ?p . {filter} }} ";
        var row = (await RowsAsync("SELECT (COUNT(DISTINCT ?f) AS ?files) (COUNT(DISTINCT ?fd) AS ?describedFiles) (COUNT(DISTINCT ?s) AS ?symbols) "
                                   + "(COUNT(DISTINCT ?d) AS ?described) WHERE { GRAPH " + g.DataIri + " { " + pattern + "} }",
            CodeGraphTimeouts.WholeGraph, ct)).FirstOrDefault();
        // No result row yields all-zero counts.
        return row == null
            ? new CodeProgramCounts()
            : new CodeProgramCounts
            {
                Files = SparqlResults.Count(row, "files"),
                DescribedFiles = SparqlResults.Count(row, "describedFiles"),
                Symbols = SparqlResults.Count(row, "symbols"),
                DescribedSymbols = SparqlResults.Count(row, "described"),
            };
    }

    /// <summary>
    /// Puts a backslash before every character that the pattern string lists, including the space,
    /// so user text is read literally by the full-text engine; for example "a-b" becomes "a\-b" and
    /// "x:y" becomes "x\:y".
    /// </summary>
    private static string LuceneEscape(string token)
    {
        StringBuilder escaped = new();
        foreach (char ch in token)
        {
            if ("+-&|!(){}[]^\"~*?:\\/ ".IndexOf(ch) >= 0)
                escaped.Append('\\');
            escaped.Append(ch);
        }

        return escaped.ToString();
    }

    /// <summary>
    /// Search with no path prefix or kind restriction.
    /// </summary>
    public Task<IReadOnlyList<CodeSymbolHit>> SearchSymbolsAsync(string projectPath, string query, int limit = 20, CancellationToken ct = default)
        => SearchSymbolsAsync(projectPath, query, null, null, limit, ct);

    public async Task<IReadOnlyList<CodeSymbolHit>> SearchSymbolsAsync(string projectPath, string query, string? pathPrefix, string? kind,
        int limit = 20, CancellationToken ct = default)
    {
        // Optional restrictions appended to the search pattern: the symbol's path must start with
        // the trimmed prefix, and its kind must equal the trimmed kind exactly.
        string extra = (string.IsNullOrWhiteSpace(pathPrefix)
                           ? string.Empty
                           : " ?s code:path ?fp0 . FILTER(STRSTARTS(?fp0, " + CodeGraphIris.Lit(pathPrefix.Trim()) + "))")
                       + (string.IsNullOrWhiteSpace(kind) ? string.Empty : " ?s code:kind " + CodeGraphIris.Lit(kind.Trim()) + " .");
        // The check uses the trimmed query, so " a " is rejected; the message text comes from
        // UiText.Say in two languages.
        if (string.IsNullOrWhiteSpace(query) || query.Trim().Length < 2)
            throw new ArgumentException(UiText.Say("La ricerca richiede almeno 2 caratteri.", "The search needs at least 2 characters."), nameof(query));

        ProjectGraphs g = GraphsOf(projectPath);
        // Limit is forced into 1 to 200, so 0 becomes 1 and 500 becomes 200.
        limit = Math.Clamp(limit, 1, 200);
        // Tokens are split on spaces and escaped one by one. For "get user" the name query is
        // "get* AND user*" (prefix match) and the text query is "get AND user" (whole words), both
        // wrapped as literals by CodeGraphIris.Lit.
        List<string> tokens = query.Trim()
            .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(LuceneEscape)
            .ToList();
        string prefixQuery = CodeGraphIris.Lit(string.Join(" AND ", tokens.Select(t => t + "*")));
        string wordQuery = CodeGraphIris.Lit(string.Join(" AND ", tokens));
        // Names and qualified names use the prefix query; summaries and descriptions use the word
        // query. A hit on a description node is mapped to the symbol it describes through
        // COALESCE, and "?s a code:Symbol" drops hits that resolve to no symbol. MAX keeps each
        // symbol's best score across branches.
        List<Dictionary<string, string>> rows = await RowsAsync(
            $"SELECT ?s (MAX(?score) AS ?rank) WHERE {{ GRAPH {g.DataIri} {{ "
            + $"{{ (?hit ?score) text:query (code:name {prefixQuery}) }} UNION {{ (?hit ?score) text:query (code:qualifiedName {prefixQuery}) }} "
            + $"UNION {{ (?hit ?score) text:query (code:summary {wordQuery}) }} UNION {{ (?hit ?score) text:query (code:description {wordQuery}) }} "
            + "OPTIONAL { ?hit code:describes ?via } BIND(COALESCE(?via, ?hit) AS ?s) ?s a code:Symbol ."
            + extra + " } } GROUP BY ?s ORDER BY DESC(?rank) LIMIT " + limit,
            ct);

        // The ranked order is kept, and ids that SymbolsByIdsAsync does not return are skipped.
        List<string> order = rows.Select(r => CodeGraphIris.SymbolId(r["s"])).ToList();
        Dictionary<string, CodeSymbolView> symbols = await SymbolsByIdsAsync(g, order, ct);
        return order
            .Where(symbols.ContainsKey)
            .Select(id => symbols[id])
            .Select(s => new CodeSymbolHit
            {
                Id = s.Id,
                Kind = s.Kind,
                Name = s.Name,
                QualifiedName = s.QualifiedName,
                Path = s.Path,
                LineStart = s.LineStart,
                Signature = s.Signature,
                Summary = s.Summary,
            })
            .ToList();
    }

    public async Task<CodeGraphViewModel> BuildViewAsync(string projectPath, string? folderPrefix, IReadOnlyCollection<string>? expandedFiles,
        IReadOnlyCollection<string>? openedSymbols, IReadOnlyCollection<string>? hiddenSymbols, string? focusSymbolId,
        CancellationToken ct = default)
    {
        ProjectGraphs g = GraphsOf(projectPath);
        // Null or empty means the whole project; otherwise the prefix ends in exactly one slash.
        string folder = string.IsNullOrEmpty(folderPrefix) ? string.Empty : folderPrefix.TrimEnd('/') + "/";
        CodeGraphViewInput input = new() { FolderPrefix = folderPrefix, Focus = focusSymbolId };
        PathScope scope = await ScopeAsync(g, folder, "?p", ct);
        bool exact = scope.Exact;

        // At most 400 files are listed, ordered by path, each with its stored symbol count.
        foreach (var row in await RowsAsync("SELECT ?p ?n WHERE { GRAPH " + g.DataIri + " { "
                                             + (exact
                                                 ? scope.Values + "?f code:path ?p ; a code:File ; code:symbolCount ?n . "
                                                 : "?f a code:File ; code:path ?p ; code:symbolCount ?n . " + scope.Filter)
                                             + "} } ORDER BY ?p LIMIT 400", ct))
            input.Files.Add((SparqlResults.Str(row, "p"), SparqlResults.Count(row, "n")));

        // Maps each symbol id in scope to its file path; later steps use this map to keep only
        // opened symbols that are in scope and to find the files to outline.
        foreach (var row in await RowsAsync("SELECT ?s ?p WHERE { GRAPH " + g.DataIri + " { "
                                             + (exact
                                                 ? scope.Values + "?s code:path ?p ; a code:Symbol . "
                                                 : "?s a code:Symbol ; code:path ?p . " + scope.Filter)
                                             + "} }", ct))
            input.SymbolFiles[CodeGraphIris.SymbolId(row["s"])] = SparqlResults.Str(row, "p");

        // Edge confidence is replaced by "llm-resolved" when any node links to the edge through
        // code:chooses. "contains" edges are left out, and an edge whose target lacks a kind, name
        // or qualified name does not match at all.
        foreach (var row in await RowsAsync("SELECT ?a ?b ?rel ?conf ?tk ?tn ?tq WHERE { GRAPH " + g.DataIri + " { "
                                             + (exact
                                                 ? scope.Values + "?e code:path ?p ; a code:Edge ; code:source ?a ; code:target ?b ; code:relation ?rel ; code:confidence ?conf0 . "
                                                 : "?e a code:Edge ; code:source ?a ; code:target ?b ; code:relation ?rel ; code:confidence ?conf0 ; code:path ?p . " + scope.Filter)
                                             + NotRejected
                                             + "BIND(IF(EXISTS { ?chosenBy code:chooses ?e }, \"llm-resolved\", ?conf0) AS ?conf) FILTER(?rel != \"contains\") "
                                             + "?b code:kind ?tk ; code:name ?tn ; code:qualifiedName ?tq } }", ct))
        {
            input.Edges.Add(new CodeGraphViewInput.EdgeInput
            {
                Source = CodeGraphIris.SymbolId(row["a"]),
                Target = CodeGraphIris.SymbolId(row["b"]),
                Relation = SparqlResults.Str(row, "rel"),
                Confidence = SparqlResults.Str(row, "conf"),
                TargetKind = SparqlResults.Str(row, "tk"),
                TargetName = SparqlResults.Str(row, "tn"),
                TargetQualifiedName = SparqlResults.Str(row, "tq"),
            });
        }

        foreach (var summary in await FileSummariesWhereAsync(g, scope, ct))
            input.FileSummaries[summary.Key] = summary.Value;

        // Requested expanded files are kept only when they are among the listed files, so files
        // beyond the 400-row limit cannot be expanded this way.
        HashSet<string> files = new(input.Files.Select(f => f.Item1), StringComparer.Ordinal);
        input.Expanded.UnionWith((expandedFiles ?? Array.Empty<string>()).Where(files.Contains));
        // The focused symbol's file is expanded whenever the symbol is in scope, even if that file
        // fell outside the listed files.
        if (focusSymbolId != null && input.SymbolFiles.TryGetValue(focusSymbolId, out var focusFile))
            input.Expanded.Add(focusFile);
        // Opened symbols out of scope are dropped; hidden symbols are taken as given.
        input.Opened.UnionWith((openedSymbols ?? Array.Empty<string>()).Where(input.SymbolFiles.ContainsKey));
        input.HiddenSymbols.UnionWith(hiddenSymbols ?? Array.Empty<string>());

        // Files that need an outline: every expanded file, the file of each opened symbol, and the
        // file of each in-scope target of an opened symbol's edges.
        HashSet<string> outlined = new(input.Expanded, StringComparer.Ordinal);
        foreach (string opened in input.Opened)
            outlined.Add(input.SymbolFiles[opened]);
        foreach (var edge in input.Edges.Where(e => input.Opened.Contains(e.Source)))
        {
            if (input.SymbolFiles.TryGetValue(edge.Target, out var targetFile))
                outlined.Add(targetFile);
        }

        // Outlines are loaded one file after another, one awaited call per file.
        foreach (string file in outlined)
            input.Outlines[file] = await OutlineAsync(projectPath, file, ct);

        // CodeGraphViewData.Build turns the gathered input into the view model.
        return CodeGraphViewData.Build(input);
    }
}
