/*
 * Answers read queries against a project's code graph by building SPARQL SELECT text, running it
 * through RowsAsync and turning the result rows into tuples or view objects. Each method resolves
 * the project's graphs with GraphsOf and matches only inside the data graph named by DataIri.
 * Literals enter the query through CodeGraphIris.Lit, and symbol IRIs come back out as ids through
 * CodeGraphIris.SymbolId. Path-scoped queries first get a scope from ScopeAsync and order their
 * patterns by whether it is an exact VALUES list or a FILTER. The page methods link markup pages
 * to classes, methods and script functions through call-site records.
 */
using System.Linq;

namespace MdExplorer.Features.Services.CodeGraph;

/// <summary>Read queries of the code graph store.</summary>
public sealed partial class CodeGraphStore
{
    /// <inheritdoc />
    public async Task<List<(string Id, string Kind, string Qn, string Path)>> SymbolsOfKindsAsync(
        string projectPath, IReadOnlyCollection<string> kinds,
        IReadOnlyCollection<string>? pathPrefixes, CancellationToken ct = default)
    {
        var g = GraphsOf(projectPath);
        // A null prefix collection is treated as empty, and null or empty prefixes are dropped
        // before the scope is built.
        var prefixes = (pathPrefixes ?? Array.Empty<string>()).Where(p => !string.IsNullOrEmpty(p)).ToList();
        // The scope binds ?path. It is either Exact, with a VALUES block listing paths, or a
        // Filter clause to append after the patterns that bind ?path.
        var scope = await ScopeAsync(g, prefixes, "?path", ct);
        // If kinds is empty this becomes a VALUES block with no rows, so the query yields no
        // solutions and the method returns an empty list.
        var kindFilter = "VALUES ?kind { " + string.Join(" ", kinds.Select(CodeGraphIris.Lit)) + " } ";
        // With an exact scope the VALUES-bound ?path pattern comes first. Otherwise the kind
        // values drive the match and the scope filter follows the patterns that bind ?path. The
        // qualified name is OPTIONAL, so symbols without one are still returned.
        var rows = await RowsAsync(
            "SELECT ?s ?kind ?qn ?path WHERE { GRAPH " + g.DataIri + " { "
            + (scope.Exact
                ? scope.Values
                  + kindFilter
                  + "?s code:path ?path ; a code:Symbol ; code:kind ?kind . "
                : kindFilter
                  + "?s a code:Symbol ; code:kind ?kind ; code:path ?path . "
                  + scope.Filter)
            + "OPTIONAL { ?s code:qualifiedName ?qn } } }", ct);
        return rows.Select(r =>
        {
            var id = CodeGraphIris.SymbolId(r["s"]);
            // A symbol without a qualified name reports its id in the Qn slot. Kind and path are
            // non-optional in the query, so they are read with the null-forgiving operator.
            return (id, SparqlResults.Str(r, "kind")!, SparqlResults.Str(r, "qn") ?? id, SparqlResults.Str(r, "path")!);
        }).ToList();
    }

    /// <inheritdoc />
    public async Task<List<(string Path, string? ProjectPath)>> FileProjectsAsync(string projectPath, CancellationToken ct = default)
    {
        var g = GraphsOf(projectPath);
        // This scans every file in the graph, so it runs with the whole-graph timeout rather than
        // the default one.
        var rows = await RowsAsync(
            "SELECT ?path ?project WHERE { GRAPH " + g.DataIri + " { ?f a code:File ; code:path ?path . OPTIONAL { ?f code:project ?project } } }",
            CodeGraphTimeouts.WholeGraph, ct);
        // ProjectPath is null for files that have no code:project triple.
        return rows.Select(r => (SparqlResults.Str(r, "path")!, SparqlResults.Str(r, "project"))).ToList();
    }

    /// <inheritdoc />
    public async Task<List<string>> PagesWithoutClassAsync(string projectPath, string? pathPrefix, CancellationToken ct = default)
    {
        var g = GraphsOf(projectPath);
        // This uses the ScopeAsync overload for a single, possibly null, prefix.
        var scope = await ScopeAsync(g, pathPrefix, "?path", ct);
        // A page here is a "module" symbol that is the caller of a "codebehind" call site. The
        // exact branch starts from the VALUES-bound path, and the filter branch starts from the
        // call sites and filters after ?path is bound.
        var localFilter = scope.Exact
            ? scope.Values
              + "?page code:path ?path ; code:kind \"module\" . "
              + "?c a code:CallSite ; code:caller ?page ; code:callee \"codebehind\" . "
            : "?c a code:CallSite ; code:caller ?page ; code:callee \"codebehind\" . "
              + "?page code:kind \"module\" ; code:path ?path . "
              + scope.Filter;
        // DISTINCT keeps one row per page even when it has several codebehind call sites. NOT
        // EXISTS drops any page that is already the target of a "renders" edge, so only pages with
        // no rendering class remain.
        var rows = await RowsAsync(
            "SELECT DISTINCT ?page WHERE { GRAPH " + g.DataIri + " { "
            + localFilter
            + "FILTER NOT EXISTS { ?e a code:Edge ; code:target ?page ; code:relation \"renders\" } } }", ct);
        return rows.Select(r => CodeGraphIris.SymbolId(r["page"])).ToList();
    }

    /// <inheritdoc />
    public Task<Dictionary<string, CodeSymbolView>> SymbolsAsync(string projectPath, IEnumerable<string> ids, CancellationToken ct = default)
        => SymbolsByIdsAsync(GraphsOf(projectPath), ids, ct);

    /// <inheritdoc />
    public async Task<List<CodeAnnotatedView>> AnnotatedAsync(string projectPath, string annotation, CancellationToken ct = default)
    {
        var g = GraphsOf(projectPath);
        // An unqualified name matches the annotation name itself, or any annotation name or type name ending in it;
        // a qualified one must equal the annotation name or its type name.
        var match = annotation.Contains('.')
            ? $"FILTER(?name = {CodeGraphIris.Lit(annotation)} || (BOUND(?tn) && ?tn = {CodeGraphIris.Lit(annotation)}))"
            : $"FILTER(?name = {CodeGraphIris.Lit(annotation)} || STRENDS(?name, {CodeGraphIris.Lit("." + annotation)}) || (BOUND(?tn) && STRENDS(?tn, {CodeGraphIris.Lit("." + annotation)})))";
        // The annotation arguments are OPTIONAL, so an annotation with n arguments produces n rows
        // and one with none produces a single row with ?ai unbound. The ORDER BY keeps the output
        // in path and line order.
        var rows = await RowsAsync(
            "SELECT ?an ?s ?kind ?qn ?rt ?name ?path ?line ?ai ?el ?val ?atn WHERE { GRAPH " + g.DataIri + " { " +
            "?an a code:Annotation ; code:annotationOf ?s ; code:name ?name ; code:path ?path ; code:line ?line . " +
            "OPTIONAL { ?an code:typeName ?tn } " + match + " " +
            "?s code:kind ?kind ; code:qualifiedName ?qn . OPTIONAL { ?s code:returnTypeName ?rt } " +
            "OPTIONAL { ?x a code:AnnotationArgument ; code:argumentOf ?an ; code:position ?ai ; code:element ?el . OPTIONAL { ?x code:value ?val } OPTIONAL { ?x code:typeName ?atn } } " +
            "} } ORDER BY ?path ?line ?ai", ct);
        var list = new List<CodeAnnotatedView>();
        // Grouping by the annotation IRI folds those rows back into one view per annotation.
        // GroupBy keeps first-appearance order, so the path and line ordering survives.
        foreach (var grp in rows.GroupBy(r => r["an"], StringComparer.Ordinal))
        {
            // Every row of a group carries the same annotation, symbol and location bindings, so
            // the first row supplies them.
            var r = grp.First();
            var a = new CodeAnnotatedView
            {
                AnnotationIri = grp.Key,
                SymbolId = CodeGraphIris.SymbolId(r["s"]),
                Kind = SparqlResults.Str(r, "kind"),
                QualifiedName = SparqlResults.Str(r, "qn"),
                ReturnTypeName = SparqlResults.Str(r, "rt"),
                Name = SparqlResults.Str(r, "name"),
                Path = SparqlResults.Str(r, "path"),
                Line = SparqlResults.Count(r, "line"),
            };
            // Rows from an annotation without arguments have no ?ai and are skipped. The rest are
            // sorted by position, so rows at positions 1 and 0 become arguments in the order 0, 1.
            foreach (var arg in grp.Where(x => x.TryGetValue("ai", out var ai) && ai is not null).OrderBy(x => SparqlResults.Count(x, "ai")))
                a.Arguments.Add((SparqlResults.Str(arg, "el"), SparqlResults.Str(arg, "val"), SparqlResults.Str(arg, "atn")));
            list.Add(a);
        }
        return list;
    }

    /// <inheritdoc />
    public async Task<List<CodeOwnerMember>> PagesAsync(string projectPath, IReadOnlyCollection<string> pageLanguages, CancellationToken ct = default)
    {
        // An empty or null language set returns an empty list without querying.
        if (pageLanguages is null || pageLanguages.Count == 0) return new();
        var g = GraphsOf(projectPath);
        var rows = await RowsAsync(
            "SELECT ?p ?path ?name WHERE { GRAPH " + g.DataIri + " { VALUES ?lang { "
            + string.Join(" ", pageLanguages.Select(CodeGraphIris.Lit)) + " } "
            + "?p a code:Symbol ; code:kind \"module\" ; code:language ?lang ; code:path ?path ; code:name ?name } } ORDER BY ?path", ct);
        // Each page is reported as its own owner and member. The file path stands in for both
        // qualified names.
        return rows.Select(r => new CodeOwnerMember
        {
            OwnerId = CodeGraphIris.SymbolId(r["p"]),
            MemberId = CodeGraphIris.SymbolId(r["p"]),
            OwnerQualifiedName = SparqlResults.Str(r, "path"),
            MemberQualifiedName = SparqlResults.Str(r, "path"),
            OwnerName = SparqlResults.Str(r, "name"),
            MemberName = SparqlResults.Str(r, "name"),
        }).ToList();
    }

    /// <inheritdoc />
    public async Task<List<CodeOwnerMember>> SymbolsOfLanguagesAsync(string projectPath, IReadOnlyCollection<string> languages, CancellationToken ct = default)
    {
        // An empty or null language set returns an empty list without querying.
        if (languages is null || languages.Count == 0) return new();
        var g = GraphsOf(projectPath);
        // Symbols of kinds "external", "fragment" and "module" are excluded. The parent's kind is
        // OPTIONAL, so top-level symbols are still returned.
        var rows = await RowsAsync(
            "SELECT ?s ?name ?qn ?pk ?k WHERE { GRAPH " + g.DataIri + " { VALUES ?lang { "
            + string.Join(" ", languages.Select(CodeGraphIris.Lit)) + " } "
            + "?s a code:Symbol ; code:language ?lang ; code:kind ?k ; code:name ?name ; code:qualifiedName ?qn . "
            + "OPTIONAL { ?s code:parent ?p . ?p code:kind ?pk } "
            + "FILTER(?k NOT IN (\"external\", \"fragment\", \"module\")) } } ORDER BY ?qn", ct);
        // Owner and member are the same symbol here. ParentKind stays null when the symbol has no
        // parent.
        return rows.Select(r => new CodeOwnerMember
        {
            OwnerId = CodeGraphIris.SymbolId(r["s"]),
            MemberId = CodeGraphIris.SymbolId(r["s"]),
            OwnerQualifiedName = SparqlResults.Str(r, "qn"),
            MemberQualifiedName = SparqlResults.Str(r, "qn"),
            OwnerName = SparqlResults.Str(r, "name"),
            MemberName = SparqlResults.Str(r, "name"),
            ParentKind = SparqlResults.Str(r, "pk"),
            MemberKind = SparqlResults.Str(r, "k"),
        }).ToList();
    }

    /// <inheritdoc />
    public async Task<List<CodePageLink>> AngularLinksAsync(string projectPath, IReadOnlyCollection<string> pageLanguages, CancellationToken ct = default)
    {
        var links = new List<CodePageLink>();
        // An empty or null language set returns the empty list without querying.
        if (pageLanguages is null || pageLanguages.Count == 0) return links;
        var g = GraphsOf(projectPath);
        // This fragment binds ?path to each page's file path. The view fragment then requires a
        // templateUrl argument whose value equals that path exactly, which ties a component class
        // ?cls to its page.
        var pages = "VALUES ?lang { " + string.Join(" ", pageLanguages.Select(CodeGraphIris.Lit)) + " } "
            + "?page code:kind \"module\" ; code:language ?lang ; code:path ?path . ";
        var view = "?t a code:CallSite ; code:caller ?cls ; code:callee \"templateUrl\" ; code:line ?tline . "
            + "?ta code:argumentOf ?t ; code:value ?path . ";

        // A component whose templateUrl names a page renders that page.
        foreach (var r in await RowsAsync($"SELECT DISTINCT ?cls ?page ?tline WHERE {{ GRAPH {g.DataIri} {{ {pages}{view}}} }}", ct))
            links.Add(ToPageLink(r, "renders", "cls", "page", null, "tline"));

        // Methods called from a view, same class — drop the receiver ones.
        foreach (var r in await RowsAsync(
            "SELECT DISTINCT ?caller ?callee ?line ?path ?m WHERE { GRAPH " + g.DataIri + " { " + pages + view
            + "?c a code:CallSite ; code:caller ?caller ; code:callee ?callee ; code:path ?path ; code:line ?line . "
            + "FILTER NOT EXISTS { ?c code:receiver ?recv } "
            + "?m code:parent ?cls ; code:kind \"method\" ; code:name ?callee . } }", ct))
            links.Add(ToPageLink(r, "calls", "caller", "m", "callee", "line", "path"));

        // A selector used in a page instantiates the component that declares it.
        foreach (var r in await RowsAsync(
            "SELECT DISTINCT ?caller ?sel ?line ?path ?cls WHERE { GRAPH " + g.DataIri + " { " + pages
            + "?c a code:CallSite ; code:caller ?caller ; code:callee \"selector\" ; code:path ?path ; code:line ?line . "
            + "?ca code:argumentOf ?c ; code:value ?sel . "
            + "?s a code:CallSite ; code:caller ?cls ; code:callee \"selector\" . "
            + "?sa code:argumentOf ?s ; code:value ?sel . ?cls code:kind \"component\" . } }", ct))
            links.Add(ToPageLink(r, "instantiates", "caller", "cls", "sel", "line", "path"));
        // The three link groups are appended in order: renders, calls, then instantiates.
        return links;
    }

    /// <inheritdoc />
    public async Task<List<CodePageLink>> CodeBehindLinksAsync(string projectPath, IReadOnlyCollection<string> pageLanguages, CancellationToken ct = default)
    {
        var links = new List<CodePageLink>();
        // An empty or null language set returns the empty list without querying.
        if (pageLanguages is null || pageLanguages.Count == 0) return links;
        var g = GraphsOf(projectPath);
        var pages = "VALUES ?lang { " + string.Join(" ", pageLanguages.Select(CodeGraphIris.Lit)) + " } "
            + "?page code:kind \"module\" ; code:language ?lang ; code:path ?path . ";
        // Only the argument at position 0 of a "codebehind" call site is taken as the bound class
        // name.
        var binding = "?b a code:CallSite ; code:caller ?page ; code:callee \"codebehind\" ; code:line ?bline . "
            + "?ba code:argumentOf ?b ; code:position 0 ; code:value ?cname . ";
        var rows = await RowsAsync($"SELECT DISTINCT ?page ?path ?bline ?cname WHERE {{ GRAPH {g.DataIri} {{ {pages}{binding}}} }}", ct);
        // With no bound pages there is nothing to resolve, so the class and file queries are
        // skipped.
        if (rows.Count == 0) return links;

        // Candidate classes are looked up by the short name of each bound class.
        var classNames = rows.Select(r => SparqlResults.Str(r, "cname")).Where(n => !string.IsNullOrWhiteSpace(n))
            .Distinct(StringComparer.Ordinal).Select(n => n!.Split('.')[^1]).Distinct(StringComparer.Ordinal).ToList();
        var classes = await RowsAsync(
            "SELECT DISTINCT ?cls ?qn ?name ?cpath WHERE { GRAPH " + g.DataIri + " { VALUES ?name { "
            + string.Join(" ", classNames.Select(CodeGraphIris.Lit)) + " } "
            + "?cls a code:Symbol ; code:kind \"class\" ; code:name ?name ; code:qualifiedName ?qn . OPTIONAL { ?cls code:path ?cpath } } }", ct);

        // The C# and VB files of the graph, used to pick among several candidate classes.
        var files = await RowsAsync(
            "SELECT ?fp WHERE { GRAPH " + g.DataIri + " { ?f a code:File ; code:path ?fp . FILTER(STRENDS(LCASE(?fp), \".vb\") || STRENDS(LCASE(?fp), \".cs\")) } }", ct);
        // The set ignores case, so paths that differ only in letter case count as one file.
        var codeFiles = files.Select(r => SparqlResults.Str(r, "fp")).Where(x => x != null)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Each binding row causes up to three queries, plus two more for every class visited in
        // the hierarchy walk below.
        foreach (var r in rows)
        {
            var cls = ResolveWrittenClass(SparqlResults.Str(r, "cname")!, SparqlResults.Str(r, "path")!, codeFiles, classes);
            // A binding with no resolvable class adds no links at all for that page.
            if (cls is null) continue;
            var page = r["page"];
            var path = SparqlResults.Str(r, "path")!;

            // The code-behind class renders its page.
            links.Add(new CodePageLink
            {
                SourceId = CodeGraphIris.SymbolId(cls),
                TargetId = CodeGraphIris.SymbolId(page),
                Relation = "renders",
                Name = path,
                Line = SparqlResults.Count(r, "bline"),
            });

            // Handlers named on the page, and Page_ methods wired automatically, are called from the page's call sites.
            var componentHandlers = await RowsAsync(
                "SELECT DISTINCT ?caller ?callee ?name ?line ?m WHERE { GRAPH " + g.DataIri + " { "
                + "?c a code:CallSite ; code:caller ?caller ; code:callee ?callee ; code:path " + CodeGraphIris.Lit(path) + " ; code:line ?line . "
                + "FILTER(?callee IN (\"handler\", \"autowire\")) "
                + "OPTIONAL { ?ca code:argumentOf ?c ; code:position 0 ; code:value ?arg } "
                + "?m code:parent <" + cls + "> ; code:kind \"method\" ; code:name ?name . "
                + "FILTER((?callee = \"handler\" && LCASE(?name) = LCASE(?arg)) || (?callee = \"autowire\" && STRSTARTS(?name, \"Page_\"))) "
                + "} }", ct);
            foreach (var h in componentHandlers)
                links.Add(new CodePageLink
                {
                    SourceId = CodeGraphIris.SymbolId(h["caller"]),
                    TargetId = CodeGraphIris.SymbolId(h["m"]),
                    Relation = "calls",
                    Name = SparqlResults.Str(h, "name"),
                    Line = SparqlResults.Count(h, "line"),
                    Path = path,
                });

            // A page control maps to the class field or property of the same name, and on to the methods that member calls.
            var controls = await RowsAsync(
                "SELECT DISTINCT ?ctl ?cline ?m ?name WHERE { GRAPH " + g.DataIri + " { "
                + "?ctl code:parent <" + page + "> ; code:kind \"control\" ; code:name ?cname ; code:lineStart ?cline . "
                + "?f code:parent <" + cls + "> ; code:kind ?fk ; code:name ?fname ; code:calls ?m . FILTER(?fk IN (\"field\", \"property\")) "
                + "?m code:kind \"method\" ; code:name ?name . FILTER(LCASE(?fname) = LCASE(?cname)) } }", ct);
            foreach (var m in controls)
                links.Add(new CodePageLink
                {
                    SourceId = CodeGraphIris.SymbolId(m["ctl"]),
                    TargetId = CodeGraphIris.SymbolId(m["m"]),
                    Relation = "calls",
                    Name = SparqlResults.Str(m, "name"),
                    Line = SparqlResults.Count(m, "cline"),
                    Path = path,
                });

            // Methods with a Handles clause in the class or any of its base classes are called from the page.
            var handled = await RowsAsync(
                "SELECT DISTINCT ?m ?qn WHERE { GRAPH " + g.DataIri + " { "
                + "?h a code:CallSite ; code:caller ?m ; code:callee " + CodeGraphIris.Lit("handles") + " . "
                + "<" + cls + "> code:inherits* ?owner . ?owner code:kind \"class\" . "
                + "?m code:parent ?owner ; code:kind \"method\" ; code:qualifiedName ?qn . } } ORDER BY ?qn", ct);
            // These links come from the page and carry the codebehind binding's line, because a
            // Handles method has no call site in the page.
            foreach (var m in handled)
                links.Add(new CodePageLink
                {
                    SourceId = CodeGraphIris.SymbolId(page),
                    TargetId = CodeGraphIris.SymbolId(m["m"]),
                    Relation = "calls",
                    Name = SparqlResults.Str(m, "qn"),
                    Line = SparqlResults.Count(r, "bline"),
                    Path = path,
                });

            // Library calls are collected walking up the class hierarchy; each library is linked only once.
            var taken = new HashSet<string>(StringComparer.Ordinal);
            // This tracks the classes already visited, so an inheritance cycle ends the walk
            // instead of looping.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var current = cls;
            while (current is not null && seen.Add(current))
            {
                // Rows are ordered by library and then method. Combined with the walk starting at
                // the bound class, this makes the first method seen for a library the one kept:
                // subclass before base, and lowest method IRI within a class.
                foreach (var lib in await RowsAsync(
                    "SELECT DISTINCT ?m ?name ?lib WHERE { GRAPH " + g.DataIri + " { "
                    + "?h a code:CallSite ; code:caller ?m ; code:callee " + CodeGraphIris.Lit("library-calls") + " . "
                    + "?ha code:argumentOf ?h ; code:position 0 ; code:value ?lib . "
                    + "?m code:parent <" + current + "> ; code:kind \"method\" ; code:name ?name . } } ORDER BY ?lib ?m", ct))
                {
                    // A library already linked from a nearer class or an earlier row is skipped.
                    if (!taken.Add(SparqlResults.Str(lib, "lib")!)) continue;
                    links.Add(new CodePageLink
                    {
                        SourceId = CodeGraphIris.SymbolId(page),
                        TargetId = CodeGraphIris.SymbolId(lib["m"]),
                        Relation = "calls",
                        Name = SparqlResults.Str(lib, "lib"),
                        Line = SparqlResults.Count(r, "bline"),
                        Path = path,
                    });
                }
                // Only the direct bases that are classes are considered. Exactly one continues the
                // walk, while zero or several end it.
                var bases = await RowsAsync(
                    "SELECT DISTINCT ?b WHERE { GRAPH " + g.DataIri + " { <" + current + "> code:inherits ?b . ?b code:kind \"class\" . } }", ct);
                current = bases.Count == 1 ? bases[0]["b"] : null;   // an ambiguous base ends the walk
            }
        }
        return links;
    }

    /// <inheritdoc />
    public async Task<List<CodePageScriptCall>> PageScriptCallsAsync(string projectPath, IReadOnlyCollection<string> pageLanguages, CancellationToken ct = default)
    {
        var result = new List<CodePageScriptCall>();
        if (pageLanguages is null || pageLanguages.Count == 0) return result;
        var g = GraphsOf(projectPath);
        var langs = string.Join(" ", pageLanguages.Select(CodeGraphIris.Lit));
        // Only receiver-less calls in the page file are matched, by name, to script functions. The
        // first branch uses includes* (the page or anything it includes) and follows imports to
        // functions in the imported scripts. The second uses includes+ and takes functions
        // declared directly in included parts. DISTINCT removes duplicates when both branches
        // reach the same function.
        var rows = await RowsAsync(
            "SELECT DISTINCT ?caller ?callee ?line ?path ?fn WHERE { GRAPH " + g.DataIri + " { VALUES ?lang { " + langs + " } "
            + "?page code:kind \"module\" ; code:language ?lang ; code:path ?path . "
            + "?c a code:CallSite ; code:caller ?caller ; code:callee ?callee ; code:path ?path ; code:line ?line . "
            + "FILTER NOT EXISTS { ?c code:receiver ?recv } "
            + "{ ?page code:includes* ?part . ?part code:imports ?js . ?fn code:parent ?js ; code:kind \"function\" ; code:name ?callee . } "
            + "UNION { ?page code:includes+ ?part . ?fn code:parent ?part ; code:kind \"function\" ; code:name ?callee . } "
            + "} } ORDER BY ?path ?line ?caller ?fn", ct);
        foreach (var r in rows)
            result.Add(new CodePageScriptCall
            {
                CallerId = CodeGraphIris.SymbolId(r["caller"]),
                Callee = SparqlResults.Str(r, "callee")!,
                Line = SparqlResults.Count(r, "line"),
                Path = SparqlResults.Str(r, "path")!,
                FunctionId = CodeGraphIris.SymbolId(r["fn"]),
            });
        return result;
    }

    /// <inheritdoc />
    public async Task<List<CodeOwnerMember>> OwnersWithMembersAsync(string projectPath, IEnumerable<string> keys, CancellationToken ct = default)
    {
        // Keys are deduplicated and blank ones dropped. If nothing remains, the result is empty
        // without any query.
        var wanted = keys.Where(k => !string.IsNullOrWhiteSpace(k)).Distinct(StringComparer.Ordinal).ToList();
        var result = new List<CodeOwnerMember>();
        if (wanted.Count == 0) return result;
        var g = GraphsOf(projectPath);
        // Keys are sent 200 at a time, so 450 keys take three queries with 200, 200 and 50 values.
        foreach (var chunk in wanted.Chunk(200))
        {
            var values = string.Join(" ", chunk.Select(CodeGraphIris.Lit));
            var rows = await RowsAsync(
                "SELECT DISTINCT ?o ?oqn ?on ?m ?mn ?mqn WHERE { GRAPH " + g.DataIri + " { VALUES ?key { " + values + " } "
                + "{ ?o code:qualifiedName ?key } UNION { ?o code:name ?key } "
                + "?o a code:Symbol ; code:kind ?ok ; code:qualifiedName ?oqn ; code:name ?on . "
                + "FILTER(?ok NOT IN (\"external\", \"method\", \"function\", \"constructor\", \"field\", \"property\", \"module\", \"fragment\", \"namespace\")) "
                + "OPTIONAL { ?m code:parent ?o ; code:kind ?mk ; code:name ?mn ; code:qualifiedName ?mqn . FILTER(?mk IN (\"method\", \"function\")) } "
                + "} }", ct);
            result.AddRange(rows.Select(r => new CodeOwnerMember
            {
                OwnerId = CodeGraphIris.SymbolId(r["o"]),
                OwnerQualifiedName = SparqlResults.Str(r, "oqn"),
                OwnerName = SparqlResults.Str(r, "on"),
                MemberId = r.TryGetValue("m", out var m) && m is not null ? CodeGraphIris.SymbolId(m) : null,
                MemberName = SparqlResults.Str(r, "mn"),
                MemberQualifiedName = SparqlResults.Str(r, "mqn"),
            }));
        }
        return result;
    }

    /// <inheritdoc />
    public Task<List<CodeSymbolView>> OutlineAsync(string projectPath, string path, CancellationToken ct = default)
        => SymbolsWhereAsync(GraphsOf(projectPath), "?s code:path " + CodeGraphIris.Lit(path) + " .", "ORDER BY ?ls ?kind", ct);

    /// <inheritdoc />
    public async Task<string?> FileSummaryAsync(string projectPath, string path, CancellationToken ct = default)
    {
        var g = GraphsOf(projectPath);
        // The scope is built directly as an exact VALUES list holding just this one path, with an
        // empty filter, so ScopeAsync is not called.
        var scope = new PathScope("VALUES ?p { " + CodeGraphIris.Lit(path) + " } ", string.Empty);
        var map = await FileSummariesWhereAsync(g, scope, ct);
        // The method returns null when no summary was found for the path.
        return map.Values.FirstOrDefault();
    }
}
