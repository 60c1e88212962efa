/*
 * Answers read-only questions about a project's code graph by assembling SPARQL text against the
 * project's data graph and turning the flat result rows into view objects. Symbol lookups first
 * find matching symbols, then run one more query per symbol to attach its parameters. Call-site
 * queries return one row per argument, and the code folds those rows back into a single view per
 * call-site IRI, keyed by argument position. The statistics queries can be narrowed to a folder
 * through the path-scope helpers, which choose between a VALUES list of exact file paths and a
 * STRSTARTS filter when too many files match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using VDS.RDF;
using VDS.RDF.Parsing;
using VDS.RDF.Query;
using VDS.RDF.Writing;
using VDS.RDF.Writing.Formatting;

namespace MdExplorer.Features.Services.CodeGraph;

public sealed partial class CodeGraphStore : ICodeGraphStore
{
    /// <summary>
    /// Loads the symbol's parameters in position order and replaces s.Parameters with them. A
    /// parameter gets a description only when a ParameterDescription for the same symbol has the
    /// same parameter name. Type and default value are optional and stay null when absent.
    /// </summary>
    private async Task FillParametersAsync(ProjectGraphs g, CodeSymbolView s, CancellationToken ct)
    {
        // The same symbol IRI is used twice in the query: once to find the parameters and once to
        // find the descriptions attached to the symbol.
        var symbol = CodeGraphIris.Iri(CodeGraphIris.Symbol(s.Id));
        var rows = await RowsAsync("SELECT ?pos ?pname ?type ?dir ?def ?null ?desc WHERE { " +
            $"GRAPH {g.DataIri} {{ ?p a code:Parameter ; code:parameterOf {symbol} ; code:position ?pos ; code:name ?pname ; code:direction ?dir ; code:isNullable ?null . " +
            "OPTIONAL { ?p code:type ?type } OPTIONAL { ?p code:defaultValue ?def } " +
            "OPTIONAL { ?pd a code:ParameterDescription ; code:describes " + symbol + " ; code:parameterName ?pname ; code:description ?desc } } } ORDER BY ?pos", ct);
        // A symbol with no parameters ends up with an empty list rather than keeping any earlier
        // value.
        s.Parameters = rows.Select(r => new CodeParameterView
        {
            Position = SparqlResults.Count(r, "pos"),
            Name = SparqlResults.Str(r, "pname")!,
            Type = SparqlResults.Str(r, "type"),
            Direction = SparqlResults.Str(r, "dir")!,
            DefaultValue = SparqlResults.Str(r, "def"),
            IsNullable = SparqlResults.Bool(r, "null"),
            Description = SparqlResults.Str(r, "desc")
        }).ToList();
    }

    /// <summary>
    /// Resolves without a path prefix or kind restriction.
    /// </summary>
    public Task<List<CodeSymbolView>> ResolveAsync(string projectPath, string idOrName, int limit = 10,
        CancellationToken ct = default) => ResolveAsync(projectPath, idOrName, null, null, limit, ct);

    /// <summary>
    /// Tries four lookup stages in order and returns the hits of the first stage that finds
    /// anything, each with its parameters filled. Later stages run only if every earlier stage came
    /// back empty.
    /// </summary>
    public async Task<List<CodeSymbolView>> ResolveAsync(string projectPath, string idOrName,
        string? pathPrefix, string? kind, int limit = 10, CancellationToken ct = default)
    {
        var g = GraphsOf(projectPath);
        // A limit of 0 or less becomes 1, and anything above CompactAfterScripts is capped at that
        // value. The limit only affects the last two stages.
        limit = Math.Clamp(limit, 1, CompactAfterScripts);
        var name = CodeGraphIris.Lit(idOrName);
        // Optional restriction appended to the name-based stages: a STRSTARTS test on the symbol's
        // path (bound as ?fp0) plus an exact kind match. It is empty when neither is given.
        var only = (string.IsNullOrWhiteSpace(pathPrefix) ? string.Empty : " ?s code:path ?fp0 . FILTER(STRSTARTS(?fp0, " + CodeGraphIris.Lit(pathPrefix.Trim()) + "))")
            + (string.IsNullOrWhiteSpace(kind) ? string.Empty : " ?s code:kind " + CodeGraphIris.Lit(kind.Trim()) + " .");
        // The direct-id stage runs only when the input contains nothing but letters, digits and .
        // _ : ~ -, so "Foo.Bar" is bound straight to its symbol IRI, while "Foo Bar" gets
        // FILTER(false) and matches nothing. This stage ignores the path and kind restrictions.
        var by = Regex.IsMatch(idOrName, "^[A-Za-z0-9._:~-]+$")
            ? "BIND(" + CodeGraphIris.Iri(CodeGraphIris.Symbol(idOrName)) + " AS ?s)"
            : "FILTER(false)";
        // The kind restriction on its own, for the fuzzy stage's exact-path form. That form scopes
        // ?fp0 with VALUES instead of the STRSTARTS in only, so it cannot reuse only.
        var kindOnly = string.IsNullOrWhiteSpace(kind) ? string.Empty : " ?s code:kind " + CodeGraphIris.Lit(kind.Trim()) + " .";
        // Stages: exact id, exact qualified name, simple name excluding external symbols (sorted
        // by ?qn), then a case-insensitive substring of the qualified name (shortest ?qn first).
        // The first two stages have no LIMIT. A null body marks the fourth stage.
        foreach (var (body, tail) in new (string? By, string Tail)[]
        {
            (by, string.Empty),
            ("?s code:qualifiedName " + name + " ." + only, string.Empty),
            ("?s code:name " + name + " ; code:kind ?k0 . FILTER(?k0 != \"external\")" + only, "ORDER BY ?qn LIMIT " + limit),
            (null, "ORDER BY STRLEN(?qn) LIMIT " + limit)
        })
        {
            var filter = body;
            // The fuzzy filter is built only when it is reached, because path scoping may cost an
            // extra file-path query.
            if (filter is null)
            {
                // Without a prefix, an empty PathScope is used. With one, ScopeAsync resolves the
                // prefix to exact file paths bound to ?fp0 when it can.
                var scope = string.IsNullOrWhiteSpace(pathPrefix) ? new PathScope(string.Empty, string.Empty) : await ScopeAsync(g, pathPrefix.Trim(), "?fp0", ct);
                // The exact form joins the symbol's path to the VALUES list and adds only the kind
                // test. The other form reuses only, which carries its own STRSTARTS prefix test.
                filter = scope.Exact
                    ? $"{scope.Values}?s code:path ?fp0 ; code:qualifiedName ?qn0 ; code:kind ?k0 . FILTER(?k0 != \"external\" && CONTAINS(LCASE(?qn0), LCASE({name}))){kindOnly}"
                    : "?s code:qualifiedName ?qn0 ; code:kind ?k0 . FILTER(?k0 != \"external\" && CONTAINS(LCASE(?qn0), LCASE(" + name + ")))" + only;
            }

            // The tail supplies ordering and LIMIT, and is empty for the exact stages.
            var hits = await SymbolsWhereAsync(g, filter, tail, ct);
            if (hits.Count > 0)
            {
                foreach (var h in hits)
                {
                    // Parameters are fetched with one query per hit, run one after another.
                    await FillParametersAsync(g, h, ct);
                }

                return hits;
            }
        }

        // No stage matched, so the result is empty rather than null.
        return new List<CodeSymbolView>();
    }

    /// <summary>
    /// Looks up a single symbol by id and returns null when it is absent. Otherwise the symbol is
    /// returned with its parameters and, for modules, possibly a borrowed summary.
    /// </summary>
    public async Task<CodeSymbolView?> DescribeAsync(string projectPath, string symbolId, CancellationToken ct = default)
    {
        var g = GraphsOf(projectPath);
        var hits = await SymbolsWhereAsync(g, "BIND(" + CodeGraphIris.Iri(CodeGraphIris.Symbol(symbolId)) + " AS ?s)", string.Empty, ct);
        var only = hits.FirstOrDefault();
        if (only is null)
        {
            return null;
        }

        await FillParametersAsync(g, only, ct);
        // A module with no summary of its own takes the summary of the file at its path, when the
        // module has a path.
        if (only.Kind == "module" && only.Summary is null && only.Path is not null)
        {
            // Builds a one-path VALUES scope directly instead of calling ScopeAsync. Returns null
            // if the file has no summary.
            only.Summary = (await FileSummariesWhereAsync(g, new PathScope("VALUES ?p { " + CodeGraphIris.Lit(only.Path!) + " } ", string.Empty), ct)).Values.FirstOrDefault();
        }

        return only;
    }

    /// <summary>
    /// Returns every call to callee with its argument values and file names, ordered by path, line
    /// and ordinal. Each result row holds one argument, so a site with three arguments arrives as
    /// three rows and is merged here.
    /// </summary>
    public async Task<List<CodeCallSiteView>> CallSitesAsync(string projectPath, string callee, CancellationToken ct = default, bool withFileNames = false)
    {
        var g = GraphsOf(projectPath);
        // The argument pattern is required, so a call site with no argument node produces no rows
        // and does not appear at all. The UNION makes each row carry either ?val or ?file.
        var rows = await RowsAsync($"SELECT ?c ?caller ?path ?line ?ord ?recv ?ctype ?argc ?pos ?val ?file WHERE {{ GRAPH {g.DataIri} {{ " +
            $"?c a code:CallSite ; code:callee {CodeGraphIris.Lit(callee)} ; code:caller ?caller ; code:path ?path ; code:line ?line ; code:ordinal ?ord ; code:argumentCount ?argc . " +
            "OPTIONAL { ?c code:receiver ?recv } OPTIONAL { ?c code:calleeType ?ctype } " +
            "?a code:argumentOf ?c ; code:position ?pos . { ?a code:value ?val } UNION { ?a code:fileName ?file } } } ORDER BY ?path ?line ?ord ?pos", ct);
        var sites = new List<CodeCallSiteView>();
        // Merges rows by call-site IRI, while the list keeps the query's ordering by first
        // appearance.
        var by = new Dictionary<string, CodeCallSiteView>(StringComparer.Ordinal);
        foreach (var r in rows)
        {
            if (!by.TryGetValue(r["c"], out var site))
            {
                by[r["c"]] = site = new CodeCallSiteView
                {
                    CallerId = CodeGraphIris.SymbolId(r["caller"]), Callee = callee, Path = SparqlResults.Str(r, "path")!,
                    Line = SparqlResults.Count(r, "line"), Ordinal = SparqlResults.Count(r, "ord"), Receiver = SparqlResults.Str(r, "recv"),
                    ArgumentCount = SparqlResults.Count(r, "argc"), CalleeType = SparqlResults.Str(r, "ctype")
                };
                sites.Add(site);
            }

            // A row from the value branch fills Arguments at that position. Otherwise the row came
            // from the file-name branch.
            if (SparqlResults.Str(r, "val") is { } value)
            {
                site.Arguments[SparqlResults.Count(r, "pos")] = value;
            }
            else
            {
                site.FileNames[SparqlResults.Count(r, "pos")] = SparqlResults.Str(r, "file");
            }
        }

        // Unless file names are requested, sites whose only arguments are file names (so Arguments
        // stays empty) are dropped.
        return withFileNames ? sites : sites.Where(s => s.Arguments.Count > 0).ToList();
    }

    /// <summary>
    /// Returns the calls to callee that have at least one TypeArgument node, each with its type
    /// names and confidences by position.
    /// </summary>
    public async Task<List<CodeCallSiteView>> TypeCallSitesAsync(string projectPath, string callee, CancellationToken ct = default)
    {
        var g = GraphsOf(projectPath);
        var rows = await RowsAsync($"SELECT ?c ?caller ?path ?line ?ord ?recv ?argc ?pos ?tn ?tc WHERE {{ GRAPH {g.DataIri} {{ " +
            $"?c a code:CallSite ; code:callee {CodeGraphIris.Lit(callee)} ; code:caller ?caller ; code:path ?path ; code:line ?line ; code:ordinal ?ord ; code:argumentCount ?argc . " +
            "OPTIONAL { ?c code:receiver ?recv } ?t a code:TypeArgument ; code:argumentOf ?c ; code:position ?pos ; code:typeName ?tn ; code:confidence ?tc } } ORDER BY ?path ?line ?ord ?pos", ct);
        return TypeSites(rows, callee).Values.ToList();
    }

    /// <summary>
    /// Folds rows into one call-site view per value of iriColumn and stores that IRI on the view.
    /// Caller and position are treated as optional, because rows from ChainsAsync have no ?caller
    /// and may have an unbound ?pos.
    /// </summary>
    private static Dictionary<string, CodeCallSiteView> TypeSites(IEnumerable<Dictionary<string, string>> rows, string callee, string iriColumn = "c")
    {
        var by = new Dictionary<string, CodeCallSiteView>(StringComparer.Ordinal);
        foreach (var r in rows)
        {
            // The first row for a site creates the view, and later rows for the same site only add
            // type arguments.
            if (!by.TryGetValue(r[iriColumn], out var site))
            {
                by[r[iriColumn]] = site = new CodeCallSiteView
                {
                    Iri = r[iriColumn],
                    CallerId = r.TryGetValue("caller", out var caller) && caller is not null ? CodeGraphIris.SymbolId(caller) : null,
                    Callee = callee, Path = SparqlResults.Str(r, "path")!, Line = SparqlResults.Count(r, "line"), Ordinal = SparqlResults.Count(r, "ord"),
                    Receiver = SparqlResults.Str(r, "recv"), ArgumentCount = SparqlResults.Count(r, "argc")
                };
            }

            // Rows whose ?pos is missing or null still create the site, but add no type argument,
            // so a site can end up with an empty TypeArguments.
            if (r.TryGetValue("pos", out var pos) && pos is not null)
            {
                site.TypeArguments[SparqlResults.Count(r, "pos")] = new CodeTypeArgumentView { TypeName = SparqlResults.Str(r, "tn")!, Confidence = SparqlResults.Str(r, "tc")! };
            }
        }

        return by;
    }

    /// <summary>
    /// For each call to callee, follows code:receiverSite one or more steps to downstream calls of
    /// downCallee. Returns a map from the outer call-site IRI to those downstream sites with their
    /// type arguments. Outer calls with no such downstream call are absent from the map.
    /// </summary>
    public async Task<Dictionary<string, List<CodeCallSiteView>>> ChainsAsync(string projectPath, string callee, string downCallee, CancellationToken ct = default)
    {
        var g = GraphsOf(projectPath);
        var rows = await RowsAsync($"SELECT ?c ?d ?line ?ord ?pos ?tn ?tc WHERE {{ GRAPH {g.DataIri} {{ " +
            $"?c a code:CallSite ; code:callee {CodeGraphIris.Lit(callee)} ; code:receiverSite+ ?d . ?d code:callee {CodeGraphIris.Lit(downCallee)} ; code:line ?line ; code:ordinal ?ord . " +
            "OPTIONAL { ?t a code:TypeArgument ; code:argumentOf ?d ; code:position ?pos ; code:typeName ?tn ; code:confidence ?tc } } }", ct);
        var by = new Dictionary<string, List<CodeCallSiteView>>(StringComparer.Ordinal);
        // Rows are grouped by the outer call, and TypeSites keys each group by the downstream site
        // ?d.
        foreach (var g2 in rows.GroupBy(r => r["c"]))
        {
            by[g2.Key] = TypeSites(g2, downCallee, "d").Values.ToList();
        }

        return by;
    }

    /// <summary>
    /// Profiles the whole project, with no folder scope.
    /// </summary>
    public Task<List<CodeParserProfile>> ParserProfilesAsync(string projectPath, CancellationToken ct = default)
        => ParserProfilesAsync(projectPath, null, ct);

    /// <summary>
    /// Builds one profile per language from three grouped queries: file counts by extractor and
    /// version, symbol counts by kind (external symbols excluded), and edge counts by relation.
    /// </summary>
    public async Task<List<CodeParserProfile>> ParserProfilesAsync(string projectPath, string? folder,
        CancellationToken ct = default)
    {
        var g = GraphsOf(projectPath);
        var scope = await ScopeAsync(g, folder, "?p", ct);
        // whole is true only when the scope neither lists exact paths nor carries a filter, which
        // is the case for a null or empty folder. The queries then skip path matching entirely.
        var whole = !scope.Exact && scope.Filter.Length == 0;
        var byLanguage = new Dictionary<string, CodeParserProfile>(StringComparer.Ordinal);

        // Creates profiles on first use. A null language is grouped under "?".
        CodeParserProfile ByLanguage(string? language)
        {
            var key = language ?? "?";
            if (!byLanguage.TryGetValue(key, out var profile))
            {
                byLanguage[key] = profile = new CodeParserProfile { Language = key };
            }

            return profile;
        }

        string selector;
        if (whole)
        {
            selector = $"SELECT ?lang ?x ?v (COUNT(?f) AS ?n) WHERE {{ GRAPH {g.DataIri} {{ ?f a code:File ; code:language ?lang ; code:extractor ?x ; code:extractorVersion ?v }} }} GROUP BY ?lang ?x ?v ORDER BY ?lang DESC(?n)";
        }
        else
        {
            // The two patterns differ only in where ?f code:path ?p sits; Branch picks between
            // them according to the scope.
            var f = Branch(scope, "?f code:path ?p ; a code:File ; code:language ?lang ; code:extractor ?x ; code:extractorVersion ?v .",
                "?f a code:File ; code:language ?lang ; code:extractor ?x ; code:extractorVersion ?v ; code:path ?p .");
            selector = $"SELECT ?lang ?x ?v (COUNT(?f) AS ?n) WHERE {{ GRAPH {g.DataIri} {{ {f} }} }} GROUP BY ?lang ?x ?v ORDER BY ?lang DESC(?n)";
        }

        // Rows come sorted by language and then by descending file count, so ??= keeps the
        // extractor and version of each language's largest group while Files adds up every group.
        // For example, groups of 40 and 3 files give Files 43 and the 40-file group's version.
        foreach (var r in await RowsAsync(selector, ct))
        {
            var p = ByLanguage(SparqlResults.Str(r, "lang"));
            p.Files += SparqlResults.Count(r, "n");
            p.Extractor ??= SparqlResults.Str(r, "x");
            p.ExtractorVersion ??= SparqlResults.Str(r, "v");
        }

        string symbolGraph;
        if (whole)
        {
            symbolGraph = $"SELECT ?lang ?k (COUNT(?s) AS ?n) WHERE {{ GRAPH {g.DataIri} {{ ?s a code:Symbol ; code:kind ?k ; code:language ?lang . FILTER(?k != \"external\") }} }} GROUP BY ?lang ?k";
        }
        else
        {
            var s = Branch(scope, "?s code:path ?p ; a code:Symbol ; code:kind ?k ; code:language ?lang . FILTER(?k != \"external\")",
                "?s a code:Symbol ; code:kind ?k ; code:language ?lang ; code:path ?p . FILTER(?k != \"external\")");
            symbolGraph = $"SELECT ?lang ?k (COUNT(?s) AS ?n) WHERE {{ GRAPH {g.DataIri} {{ {s} }} }} GROUP BY ?lang ?k";
        }

        // A symbol with no kind is counted under "?".
        foreach (var r in await RowsAsync(symbolGraph, ct)) { ByLanguage(SparqlResults.Str(r, "lang")).SymbolKinds[SparqlResults.Str(r, "k") ?? "?"] = SparqlResults.Count(r, "n"); }

        string edgeGraph;
        if (whole)
        {
            // Each edge is counted under the language of its source symbol.
            edgeGraph = $"SELECT ?lang ?rel (COUNT(?e) AS ?n) WHERE {{ GRAPH {g.DataIri} {{ ?e a code:Edge ; code:relation ?rel ; code:source ?s . ?s code:language ?lang }} }} GROUP BY ?lang ?rel";
        }
        else
        {
            var e = Branch(scope, "?e code:path ?p ; a code:Edge ; code:relation ?rel ; code:source ?s . ?s code:language ?lang .",
                "?e a code:Edge ; code:relation ?rel ; code:source ?s ; code:path ?p . ?s code:language ?lang .");
            edgeGraph = $"SELECT ?lang ?rel (COUNT(?e) AS ?n) WHERE {{ GRAPH {g.DataIri} {{ {e} }} }} GROUP BY ?lang ?rel";
        }

        foreach (var r in await RowsAsync(edgeGraph, ct)) { ByLanguage(SparqlResults.Str(r, "lang")).Relations[SparqlResults.Str(r, "rel") ?? "?"] = SparqlResults.Count(r, "n"); }
        // Languages with the most files come first, and ties are broken by ordinal language name.
        return byLanguage.Values.OrderByDescending(p => p.Files).ThenBy(p => p.Language, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Gathers rule facts for the whole project, with no folder scope.
    /// </summary>
    public Task<CodeRuleFacts> RuleFactsAsync(string projectPath, int top, CancellationToken ct = default)
        => RuleFactsAsync(projectPath, top, null, ct);

    /// <summary>
    /// Collects the top callees by distinct call sites carrying type arguments or string arguments,
    /// the most frequent annotations (by name and optional type name), and counts of resolved
    /// return types and of receiver chains.
    /// </summary>
    public async Task<CodeRuleFacts> RuleFactsAsync(string projectPath, int top, string? folder,
        CancellationToken ct = default)
    {
        var g = GraphsOf(projectPath);
        var f = new CodeRuleFacts();
        var scope = await ScopeAsync(g, folder, "?p", ct);
        var whole = !scope.Exact && scope.Filter.Length == 0;

        // Pattern linking an argument node of the given class to its call and callee, path-scoped
        // through the call when not whole.
        string ArgumentCallees(string type) => whole
            ? "?t a " + type + " ; code:argumentOf ?c . ?c code:callee ?callee ."
            : Branch(scope, "?c code:path ?p ; code:callee ?callee . ?t a " + type + " ; code:argumentOf ?c .",
                "?t a " + type + " ; code:argumentOf ?c . ?c code:callee ?callee ; code:path ?p .");

        // top is spliced into LIMIT as given. Ties in count are ordered by callee name.
        foreach (var r in await RowsAsync($"SELECT ?callee (COUNT(DISTINCT ?c) AS ?n) WHERE {{ GRAPH {g.DataIri} {{ {ArgumentCallees("code:TypeArgument")} }} }} GROUP BY ?callee ORDER BY DESC(?n) ?callee LIMIT " + top, ct))
        {
            f.TypeCallees.Add((SparqlResults.Str(r, "callee")!, SparqlResults.Count(r, "n")));
        }

        foreach (var r in await RowsAsync($"SELECT ?callee (COUNT(DISTINCT ?c) AS ?n) WHERE {{ GRAPH {g.DataIri} {{ {ArgumentCallees("code:StringArgument")} }} }} GROUP BY ?callee ORDER BY DESC(?n) ?callee LIMIT " + top, ct))
        {
            f.StringCallees.Add((SparqlResults.Str(r, "callee")!, SparqlResults.Count(r, "n")));
        }

        var a = whole ? "?a a code:Annotation ; code:name ?name . OPTIONAL { ?a code:typeName ?tn }"
            : Branch(scope, "?a code:path ?p ; a code:Annotation ; code:name ?name . OPTIONAL { ?a code:typeName ?tn }", "?a a code:Annotation ; code:name ?name ; code:path ?p . OPTIONAL { ?a code:typeName ?tn }");
        foreach (var r in await RowsAsync($"SELECT ?name ?tn (COUNT(?a) AS ?n) WHERE {{ GRAPH {g.DataIri} {{ {a} }} }} GROUP BY ?name ?tn ORDER BY DESC(?n) ?name LIMIT " + top, ct))
        {
            f.Annotations.Add((SparqlResults.Str(r, "name")!, SparqlResults.Str(r, "tn"), SparqlResults.Count(r, "n")));
        }

        // One UNION branch binds only ?m and the other only ?c, so a single row carries both
        // distinct counts without one multiplying the other.
        var c = whole ? "{ ?m code:returnTypeName ?x } UNION { ?c code:receiverSite ?y }"
            : Branch(scope, "?m code:path ?p ; code:returnTypeName ?x .", "?m code:returnTypeName ?x ; code:path ?p .") + "UNION "
              + Branch(scope, "?c code:path ?p ; code:receiverSite ?y .", "?c code:receiverSite ?y ; code:path ?p .");
        var row = (await RowsAsync($"SELECT (COUNT(DISTINCT ?m) AS ?returns) (COUNT(DISTINCT ?c) AS ?chains) WHERE {{ GRAPH {g.DataIri} {{ {c} }} }}", ct)).FirstOrDefault();
        // If no row comes back, both counts keep their defaults from CodeRuleFacts.
        if (row is not null)
        {
            f.ResolvedReturnTypes = SparqlResults.Count(row, "returns");
            f.Chains = SparqlResults.Count(row, "chains");
        }

        return f;
    }

    /// <summary>
    /// Summarises edges into external symbols under a path prefix, one entry per qualified name and
    /// relation. Each entry holds the edge count, the number of distinct sources, and the
    /// lexicographically smallest "path:line" as an example. Edges with relation "contains", and
    /// edges that something rejects via code:rejects, are left out.
    /// </summary>
    public async Task<List<CodeExternalUse>> ExternalUsesAsync(string projectPath, string pathPrefix, CancellationToken ct = default)
    {
        var g = GraphsOf(projectPath);
        var scope = await ScopeAsync(g, pathPrefix, "?path", ct);
        // The exact form puts the VALUES list first so that edges are matched from known paths.
        // The other form relies on scope.Filter, which the query appends later.
        var source = scope.Exact
            ? scope.Values + "?e code:path ?path ; a code:Edge ; code:target ?x ; code:source ?src ; code:relation ?rel . ?x a code:Symbol ; code:kind \"external\" ; code:qualifiedName ?qn . "
            : "?x a code:Symbol ; code:kind \"external\" ; code:qualifiedName ?qn . ?e a code:Edge ; code:target ?x ; code:source ?src ; code:relation ?rel ; code:path ?path . ";
        // An edge with no line gives an example such as "src/a.cs:" with nothing after the colon.
        var rows = await RowsAsync("SELECT ?qn ?rel (COUNT(?e) AS ?n) (COUNT(DISTINCT ?src) AS ?callers) (MIN(CONCAT(?path, \":\", COALESCE(STR(?line), \"\"))) AS ?example) WHERE { GRAPH " + g.DataIri + " { " + source + "OPTIONAL { ?e code:line ?line } FILTER(?rel != \"contains\") " + scope.Filter + "FILTER NOT EXISTS { ?rejectedBy code:rejects ?e } } } GROUP BY ?qn ?rel", ct);
        return rows.Select(r => new CodeExternalUse
        {
            QualifiedName = SparqlResults.Str(r, "qn")!,
            Relation = SparqlResults.Str(r, "rel")!,
            Uses = SparqlResults.Count(r, "n"),
            Callers = SparqlResults.Count(r, "callers"),
            Example = SparqlResults.Str(r, "example")!
        }).ToList();
    }

    /// <summary>
    /// Counts the non-trivial symbols of describable kinds under a prefix and how many Description
    /// nodes point at them. Returns (0, 0) when the query yields no row.
    /// </summary>
    public async Task<(int All, int Described)> DescribedCountsAsync(
        string projectPath, string pathPrefix, CancellationToken ct = default)
    {
        var g = GraphsOf(projectPath);
        // Only kinds that CodeDocPlanner.IsDescribable accepts go into the VALUES list, as string
        // literals.
        var kinds = string.Join(" ", new[] { "class", "interface", "record", "struct", "enum", "method", "constructor",
                "property", "function", "type", "component", "service", "directive", "pipe", "ngmodule", "fragment" }
            .Where(CodeDocPlanner.IsDescribable).Select(CodeGraphIris.Lit));
        var scope = await ScopeAsync(g, pathPrefix, "?path", ct);
        var source = scope.Exact
            ? scope.Values + "VALUES ?k { " + kinds + " } ?s code:path ?path ; a code:Symbol ; code:kind ?k . "
            : "VALUES ?k { " + kinds + " } ?s a code:Symbol ; code:kind ?k ; code:path ?path . ";
        var rows = await RowsAsync("SELECT (COUNT(DISTINCT ?s) AS ?all) (COUNT(DISTINCT ?d) AS ?described) WHERE " +
            "{ GRAPH " + g.DataIri + " { " + source + "FILTER NOT EXISTS { ?s code:trivial ?t } " + scope.Filter + "OPTIONAL { ?d a code:Description ; code:describes ?s } } }", ct);
        var r = rows.FirstOrDefault();
        return r is null ? (0, 0) : (SparqlResults.Count(r, "all"), SparqlResults.Count(r, "described"));
    }

    /// <summary>
    /// Fetches file paths starting with any of the prefixes, capped at MaxExactPaths + 1. One extra
    /// row is enough for the caller to tell that the cap was exceeded without reading every path.
    /// </summary>
    private async Task<List<string>> FilePathsUnderAsync(ProjectGraphs g, IReadOnlyCollection<string> prefixes, CancellationToken ct)
    {
        var filter = string.Join(" || ", prefixes.Select(p => "STRSTARTS(?p, " + CodeGraphIris.Lit(p) + ")"));
        var rows = await RowsAsync("SELECT DISTINCT ?p WHERE { GRAPH " + g.DataIri + " { ?f a code:File ; code:path ?p . FILTER(" + filter + ") } } LIMIT " + (MaxExactPaths + 1), ct);
        return rows.Select(r => SparqlResults.Str(r, "p")).Where(p => p != null).ToList()!;
    }

    /// <summary>
    /// Turns prefixes into a scope. Null, empty or duplicate prefixes are discarded, and if none
    /// remain the scope is empty and unrestricted. Up to MaxExactPaths matching files become a
    /// VALUES list bound to the given variable. More than that fall back to an OR of STRSTARTS
    /// tests. When no file matches, the VALUES list is empty, so patterns joined to it match
    /// nothing.
    /// </summary>
    private async Task<PathScope> ScopeAsync(ProjectGraphs g, IEnumerable<string>? prefixes, string variable, CancellationToken ct)
    {
        var normalized = (prefixes ?? Array.Empty<string>()).Where(p => !string.IsNullOrEmpty(p)).Distinct(StringComparer.Ordinal).ToList();
        if (normalized.Count == 0)
        {
            return new PathScope(string.Empty, string.Empty);
        }

        var exact = await FilePathsUnderAsync(g, normalized, ct);
        if (exact.Count > MaxExactPaths)
        {
            return new PathScope(string.Empty, "FILTER(" + string.Join(" || ", normalized.Select(p => $"STRSTARTS({variable}, {CodeGraphIris.Lit(p)})")) + ") ");
        }

        return new PathScope($"VALUES {variable} {{ {string.Join(" ", exact.Select(CodeGraphIris.Lit))} }} ", string.Empty);
    }

    /// <summary>
    /// Single-prefix form: a null or empty prefix yields the unrestricted scope.
    /// </summary>
    private Task<PathScope> ScopeAsync(ProjectGraphs g, string? prefix, string variable, CancellationToken ct)
        => ScopeAsync(g, string.IsNullOrEmpty(prefix) ? Array.Empty<string>() : new[] { prefix }, variable, ct);

    /// <summary>
    /// Runs a query whose rows bind ?s, loads all the referenced symbols in one batch, and pairs
    /// each row with its symbol in the original row order, so callers can still read the row's
    /// other columns. Rows whose symbol id is not found are dropped.
    /// </summary>
    private async Task<List<(CodeSymbolView Symbol, Dictionary<string, string> Row)>> RankedAsync(ProjectGraphs g, string query, CancellationToken ct)
    {
        var rows = await RowsAsync(query, ct);
        var symbols = await SymbolsByIdsAsync(g, rows.Select(r => CodeGraphIris.SymbolId(r["s"])), ct);
        return rows.Where(r => symbols.ContainsKey(CodeGraphIris.SymbolId(r["s"]))).Select(r => (symbols[CodeGraphIris.SymbolId(r["s"])], r)).ToList();
    }
}
