/*
 * Answers questions about a project's code graph by building SPARQL text against its data graph.
 * Each method resolves the project's graph names with GraphsOf and narrows the scope with
 * ScopeAsync. The query then runs through RankedAsync, RowsAsync, SymbolsWhereAsync or TsvAsync,
 * and its bindings become tuples or CodeNavEdge values. Edges marked by code:rejects are dropped,
 * and edges marked by code:chooses count as "llm-resolved". SparqlAsync runs free-form queries
 * within a time budget and turns Fuseki timeouts into a hint on how to narrow the query.
 * Navigation edges come either from a whole-graph load, cached per graph version and shared
 * between callers, or from seed symbols read in batches.
 */
using System.Globalization;
using System.Text.Json;

namespace MdExplorer.Features.Services.CodeGraph;
public sealed partial class CodeGraphStore : ICodeGraphStore
{
    /// <summary>
    /// Finds method and function symbols that nothing reaches through a non-rejected calls,
    /// dispatches, resolvesTo or instantiates edge. Trivial symbols are left out, and so are
    /// symbols whose visibility is set to anything other than "public". A symbol with no visibility
    /// at all still qualifies. The score is the number of distinct call targets, and ties are
    /// broken by the symbol IRI so the order stays stable.
    /// </summary>
    public async Task<List<(CodeSymbolView Symbol, int Score)>> EntryPointsAsync(
        string projectPath, string? pathPrefix, int limit, CancellationToken ct = default)
    {
        var g = GraphsOf(projectPath);
        // When the scope is exact, the pattern starts from its VALUES on ?path. Otherwise the
        // symbol pattern is read first and the prefix filter is applied afterwards; the timeout
        // message in SparqlTooSlow explains that such a filter does not narrow the read.
        var scope = await ScopeAsync(g, pathPrefix, "?path", ct);
        // Il punteggio e' il numero di chiamate uscenti (calls): di quante cose l'entrypoint
        // dipende direttamente.
        var rows = await RankedAsync(g,
            $"SELECT ?s (COUNT(DISTINCT ?out) AS ?n) WHERE {{ GRAPH {g.DataIri} {{ " +
            (scope.Exact
                ? scope.Values + "VALUES ?k { \"method\" \"function\" } ?s code:path ?path ; a code:Symbol ; code:kind ?k . "
                : "VALUES ?k { \"method\" \"function\" } ?s a code:Symbol ; code:kind ?k ; code:path ?path . " + scope.Filter) +
            "FILTER NOT EXISTS { ?s code:trivial ?t } " +
            "OPTIONAL { ?s code:visibility ?vis } FILTER(!BOUND(?vis) || ?vis = \"public\") " +
            // Chi e' chiamato da altri non e' un punto di partenza.
            "FILTER NOT EXISTS { ?in a code:Edge ; code:target ?s ; code:relation ?r . " +
            "FILTER(?r IN (\"calls\", \"dispatches\", \"resolvesTo\", \"instantiates\")) " +
            "FILTER NOT EXISTS { ?rejectedBy code:rejects ?in } } " +
            $"OPTIONAL {{ ?o a code:Edge ; code:source ?s ; code:relation \"calls\" ; code:target ?out }} }} }} " +
            $"GROUP BY ?s ORDER BY DESC(?n) ?s LIMIT {limit}",
            ct);
        // The "n" binding becomes the integer score; with no outgoing calls, COUNT gives 0, so
        // such symbols still appear, ranked last.
        return rows.Select(x => (x.Symbol, SparqlResults.Count(x.Row, "n"))).ToList();
    }

    /// <summary>
    /// Lists code:File nodes under the scope with their stored symbolCount, busiest first and then
    /// by path. The summary comes from an optional FileDescription, so it may be null.
    /// </summary>
    public async Task<List<(string Path, int Symbols, string? Summary)>> FilesUnderAsync(
        string projectPath, string? pathPrefix, int limit, CancellationToken ct = default)
    {
        var g = GraphsOf(projectPath);
        var scope = await ScopeAsync(g, pathPrefix, "?path", ct);
        var rows = await RowsAsync(
            $"SELECT ?path ?n ?sum WHERE {{ GRAPH {g.DataIri} {{ " +
            (scope.Exact
                ? scope.Values + "?f code:path ?path ; a code:File ; code:symbolCount ?n . "
                : "?f a code:File ; code:path ?path ; code:symbolCount ?n . " + scope.Filter) +
            "OPTIONAL { ?d a code:FileDescription ; code:describes ?f ; code:summary ?sum } } } " +
            "ORDER BY DESC(?n) ?path LIMIT " + limit, ct);
        // Path and Summary are read as strings, and Symbols is the stored count parsed by
        // SparqlResults.Count.
        return rows.Select(r => (SparqlResults.Str(r, "path"), SparqlResults.Count(r, "n"), SparqlResults.Str(r, "sum"))).ToList();
    }

    public async Task<List<CodeSymbolView>> TopLevelTypesAsync(
        string projectPath, string? pathPrefix, int limit, CancellationToken ct = default)
    {
        var g = GraphsOf(projectPath);
        // The kind names become SPARQL literals joined by spaces, ready to drop into a VALUES
        // block.
        var types = string.Join(" ", new[]
        { "class", "interface", "record", "struct", "enum", "component", "service", "directive", "pipe", "ngmodule", "module" }
            .Select(CodeGraphIris.Lit));
        var scope = await ScopeAsync(g, pathPrefix, "?path", ct);
        // A type counts as top-level when it has no parent, or only a parent whose kind is
        // "namespace" or "module". For example, a class nested inside another class is excluded,
        // but a class inside a namespace is kept.
        return await SymbolsWhereAsync(g,
            (scope.Exact
                ? scope.Values + "VALUES ?kind { " + types + " } ?s code:path ?path ; code:kind ?kind . "
                : "VALUES ?kind { " + types + " } ?s code:kind ?kind ; code:path ?path . " + scope.Filter) +
            "FILTER NOT EXISTS { ?s code:parent ?outer . ?outer code:kind ?ok . " +
            "FILTER(?ok NOT IN (\"namespace\", \"module\")) }",
            $"ORDER BY ?path ?ls LIMIT {limit}", ct);
    }

    /// <summary>
    /// Ranks non-external symbols by incoming edges, leaving out contains and imports edges. Only
    /// symbols with at least one such edge can appear, because the edge pattern is not optional.
    /// </summary>
    public async Task<List<(CodeSymbolView Symbol, int Calls, int Callers)>> HotspotsAsync(
        string projectPath, string? pathPrefix, int limit, CancellationToken ct = default)
    {
        var g = GraphsOf(projectPath);
        var scope = await ScopeAsync(g, pathPrefix, "?path", ct);
        // ?n counts every edge and ?sources counts distinct callers, and the ranking sorts by
        // callers first. A symbol called 3 times by 3 sources outranks one called 5 times by 2
        // sources.
        var rows = await RankedAsync(g,
            $"SELECT ?s (COUNT(?e) AS ?n) (COUNT(DISTINCT ?src) AS ?sources) WHERE {{ GRAPH {g.DataIri} {{ " +
            (scope.Exact
                ? scope.Values + "?s code:path ?path ; a code:Symbol ; code:kind ?k . FILTER(?k != \"external\") "
                : "?s a code:Symbol ; code:kind ?k ; code:path ?path . FILTER(?k != \"external\") " + scope.Filter) +
            $"?e a code:Edge ; code:target ?s ; code:source ?src ; code:relation ?r . " +
            $"FILTER(?r NOT IN (\"contains\", \"imports\")) {NotRejected}}} }} " +
            $"GROUP BY ?s ORDER BY DESC(?sources) DESC(?n) ?s LIMIT {limit}",
            ct);
        // The tuple puts the edge count into Calls and the distinct-source count into Callers.
        return rows.Select(x => (x.Symbol, SparqlResults.Count(x.Row, "n"), SparqlResults.Count(x.Row, "sources"))).ToList();
    }

    /// <summary>
    /// Lists candidates that nothing uses. These are non-public methods or functions with an
    /// explicit visibility, plus classes, interfaces, records, structs and enums of any visibility,
    /// each with no incoming edge other than contains.
    /// </summary>
    public async Task<List<CodeSymbolView>> UnusedAsync(
        string projectPath, string? pathPrefix, int limit, CancellationToken ct = default)
    {
        var g = GraphsOf(projectPath);
        var scope = await ScopeAsync(g, pathPrefix, "?path", ct);
        // An incoming edge counts as a use only if it has not been rejected. So a class whose only
        // inbound edge is a rejected calls edge is still listed, while a method with no visibility
        // value is never listed.
        return await SymbolsWhereAsync(g,
            (scope.Exact
                ? scope.Values + "?s code:path ?path ; code:kind ?kind . "
                : "?s code:kind ?kind ; code:path ?path . " + scope.Filter) +
            // Metodi o funzioni non pubblici, oppure tipi.
            "OPTIONAL { ?s code:visibility ?v0 } " +
            "FILTER((?kind IN (\"method\", \"function\") && BOUND(?v0) && ?v0 != \"public\") " +
            "|| ?kind IN (\"class\", \"interface\", \"record\", \"struct\", \"enum\")) " +
            "FILTER NOT EXISTS { ?s code:trivial ?t } " +
            // Esclusi i test: i file Test.java e le cartelle /test/.
            "FILTER(!STRENDS(?path, \"Test.java\") && !CONTAINS(?path, \"/test/\")) " +
            // Gli inbound che non sono arricchimento (contains) e non sono stati rigettati.
            "FILTER NOT EXISTS { ?in a code:Edge ; code:target ?s ; code:relation ?r . FILTER(?r != \"contains\") " +
            "FILTER NOT EXISTS { ?rejectedBy code:rejects ?in } }",
            $"ORDER BY ?path ?ls LIMIT {limit}", ct);
    }

    /// <summary>
    /// Groups edges by source symbol and effective confidence, keeping the confidences "inferred",
    /// "ambiguous" and "llm-resolved". One symbol can therefore appear once per confidence. The
    /// scope here applies to the edge's own code:path, not to the symbol's path.
    /// </summary>
    public async Task<List<(CodeSymbolView Symbol, string Confidence, int Edges)>> UncertainAsync(
        string projectPath, string? pathPrefix, int limit, CancellationToken ct = default)
    {
        var g = GraphsOf(projectPath);
        var scope = await ScopeAsync(g, pathPrefix, "?path", ct);
        // EffectiveConfidence sits between the edge pattern, which binds ?conf0, and the FILTER on
        // ?conf, so the filter sees the value that fragment produces.
        var rows = await RankedAsync(g,
            $"SELECT ?s ?conf (COUNT(?e) AS ?n) WHERE {{ GRAPH {g.DataIri} {{ " +
            (scope.Exact
                ? scope.Values + "?e code:path ?path ; a code:Edge ; code:source ?s ; code:confidence ?conf0 . "
                : "?e a code:Edge ; code:source ?s ; code:confidence ?conf0 ; code:path ?path . " + scope.Filter) +
            EffectiveConfidence +
            $"FILTER(?conf IN (\"inferred\", \"ambiguous\", \"llm-resolved\")) }} }} " +
            $"GROUP BY ?s ?conf ORDER BY DESC(?n) ?s LIMIT {limit}",
            ct);
        return rows.Select(x => (x.Symbol, SparqlResults.Str(x.Row, "conf"), SparqlResults.Count(x.Row, "n"))).ToList();
    }

    // ------------------------------------------------------------------ SPARQL

    static CodeSparqlException SparqlTooSlow(TimeSpan timeout) => new(UiText.Say(
        $"la query ha superato {timeout.TotalSeconds:0} secondi. Va ristretta partendo da valori esatti: " +
        "VALUES ?path { \"@alias/cartella/file.bs\" … } con i percorsi dei file, " +
        "o un simbolo preciso (il suo IRI); un FILTER o STRSTARTS sul percorso NON restringe la lettura, " +
        "legge comunque tutto il grafo. Oppure usa uno strumento code_* che risponde già alla domanda.",
        $"the query took more than {timeout.TotalSeconds:0} seconds. Narrow it by starting from exact values: " +
        "VALUES ?path { \"@alias/folder/file.bs\" … } with the file paths, " +
        "or a precise symbol (its IRI); a FILTER or STRSTARTS on the path does NOT narrow the reading, it still reads the whole graph. " +
        "Or use a code_* tool that already answers the question."));

    /// <summary>
    /// Runs a caller's SPARQL after CodeSparql.Prepare has rewritten it against this project's data
    /// graph. Prepare also reports whether the query is an ASK.
    /// </summary>
    public async Task<CodeSparqlResult> SparqlAsync(
        string projectPath, string query, int limit, CancellationToken ct = default)
    {
        var g = GraphsOf(projectPath);
        // The returned result carries the prepared text, not the caller's original query, so the
        // caller can see what actually ran.
        var (prepared, ask) = CodeSparql.Prepare(query, g.Data);
        // A limit of zero or below falls back to CompactAfterScripts, and the result is then
        // clamped between 1 and MaxExactPaths. For example, -5 becomes CompactAfterScripts, and a
        // value above MaxExactPaths becomes MaxExactPaths.
        limit = Math.Clamp(limit <= 0 ? CompactAfterScripts : limit, 1, MaxExactPaths);

        var endpoint = await _fuseki.EnsureRunningAsync(ct);
        // Il tempo concesso e' quello largo, ristretto dal budget della richiesta in corso.
        var budget = CodeQueryBudget.Clamp(CodeGraphTimeouts.Broad);
        string json;
        try
        {
            // The budget is passed as the client timeout. A TaskCanceledException while the
            // caller's token is still live is treated as that timeout. If the caller itself
            // cancels, the exception passes through unchanged.
            json = await _client.QueryAsync(endpoint, "code", prepared, budget, ct);
        }
        catch (Features.Services.KnowledgeGraph.FusekiRequestException ex) when (ex.StatusCode == 400)
        {
            // Fuseki's trimmed response body is shown in both languages, so the syntax message
            // reaches the user.
            throw new CodeSparqlException(UiText.Say(
                "Fuseki non accetta la query: " + ex.ResponseBody?.Trim(),
                "Fuseki rejects the query: " + ex.ResponseBody?.Trim()));
        }
        catch (Features.Services.KnowledgeGraph.FusekiRequestException ex) when (ex.StatusCode == 503)
        {
            // Il 503 e' un timeout: la query non finisce nel tempo concesso, non e' un guasto.
            // Si dice come diventa eseguibile, non "riprova".
            throw SparqlTooSlow(budget);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // Il timeout da' un AVVISO, non un errore secco: SPARQL malformato resta
            // l'errore 400 qui sopra. Vedi CodeSparqlException.
            throw SparqlTooSlow(budget);
        }

        // The whole response is parsed into a JsonDocument here only to read the ASK boolean or
        // the column names.
        var result = new CodeSparqlResult { Query = prepared };
        using var doc = JsonDocument.Parse(json);
        if (ask)
        {
            // For ASK queries only the "boolean" property matters. If it is missing, the answer is
            // false, and no rows or columns are filled.
            result.Boolean = doc.RootElement.TryGetProperty("boolean", out var b) && b.GetBoolean();
            return result;
        }
        // Columns keep the order of head.vars, even for variables that no row binds.
        if (doc.RootElement.TryGetProperty("head", out var head) && head.TryGetProperty("vars", out var vars))
        {
            foreach (var v in vars.EnumerateArray())
            {
                result.Columns.Add(v.GetString()!);
            }
        }
        // The rows are parsed again from the same JSON by SparqlResults.Parse, separately from the
        // JsonDocument above.
        var rows = SparqlResults.Parse(json);
        result.RowCount = rows.Count;
        // RowCount keeps the full count while Rows is cut to the limit. With 250 rows and a limit
        // of 100, RowCount is 250, Truncated is true and 100 rows are returned.
        result.Truncated = rows.Count > limit;
        result.Rows = rows.Take(limit).ToList();
        return result;
    }

    /// <summary>
    /// Without a prefix, the overload covers every file in the project.
    /// </summary>
    public Task<List<(string From, string To, string Relation, int Edges)>> FileEdgesAsync(
        string projectPath, CancellationToken ct = default) => FileEdgesAsync(projectPath, null, ct);

    /// <summary>
    /// Aggregates symbol-level edges into file-to-file dependencies, counted per relation. The
    /// scope applies only to the source file ?from, so targets may lie anywhere in the project.
    /// </summary>
    public async Task<List<(string From, string To, string Relation, int Edges)>> FileEdgesAsync(
        string projectPath, string? fromPrefix, CancellationToken ct = default)
    {
        var g = GraphsOf(projectPath);
        // ScopeAsync receives "?from" here, so its VALUES or FILTER binds the source file path.
        var scope = await ScopeAsync(g, fromPrefix, "?from", ct);
        // Un file dipende da un altro quando un suo simbolo ?s ha un arco verso un simbolo
        // dell'altro (contains e imports esclusi, archi rigettati esclusi).
        var rows = await RowsAsync(
            $"SELECT ?from ?to ?rel (COUNT(?e) AS ?n) WHERE {{ GRAPH {g.DataIri} {{ " +
            (scope.Exact
                ? scope.Values + "?s code:path ?from . " +
                  "?e code:source ?s ; a code:Edge ; code:target ?t ; code:relation ?rel . " +
                  "FILTER(?rel NOT IN (\"contains\", \"imports\")) " +
                  "FILTER NOT EXISTS { ?rejectedBy code:rejects ?e } " +
                  "?t code:path ?to . FILTER(?from != ?to)"
                : "?e a code:Edge ; code:source ?s ; code:target ?t ; code:relation ?rel . " +
                  "FILTER(?rel NOT IN (\"contains\", \"imports\")) " +
                  "FILTER NOT EXISTS { ?rejectedBy code:rejects ?e } " +
                  "?s code:path ?from . ?t code:path ?to . FILTER(?from != ?to) " + scope.Filter) +
            " } } GROUP BY ?from ?to ?rel",
            ct);
        // Each tuple is one (from, to, relation) group with its edge count. Edges between two
        // symbols of the same file never appear.
        return rows.Select(r => (SparqlResults.Str(r, "from"), SparqlResults.Str(r, "to"),
            SparqlResults.Str(r, "rel"), SparqlResults.Count(r, "n"))).ToList();
    }

    // ------------------------------------------------------------------ Navigazione

    public async Task<IReadOnlyList<CodeNavEdge>> NavigationEdgesAsync(string projectPath, CancellationToken ct = default)
    {
        // Senza budget della richiesta (CodeQueryBudget) la lettura passa da un gate per grafo,
        // una alla volta. Con un budget la lettura parte una volta sola per versione del grafo ed
        // e' condivisa: chi chiede la aspetta entro il SUO budget, e se va in timeout la lettura
        // prosegue comunque.
        var g = GraphsOf(projectPath);
        // A null Remaining means the request has no budget. In that case callers wait on the gate
        // and the load runs with their own token, so cancelling stops it.
        if (CodeQueryBudget.Remaining is not { } remaining)
        {
            // There is one semaphore per data graph, created on first use and kept for later
            // calls.
            var gate = _navigationLoading.GetOrAdd(g.Data, _ => new SemaphoreSlim(1, 1));
            await gate.WaitAsync(ct);
            try { return await LoadNavigationEdgesAsync(projectPath, ct); }
            finally { gate.Release(); }
        }
        // The version is read before the entry is chosen, and it decides whether the existing
        // in-flight load can be reused.
        var version = NavigationVersion(g.Data);
        // AddOrUpdate keeps the current entry while the graph version is unchanged and replaces it
        // once the version moves or its load has failed. The Lazy wrapper means only the stored
        // entry's load ever starts, even if concurrent callers run the factory more than once.
        var entry = _navigationInFlight.AddOrUpdate(g.Data,
            _ => (version, new Lazy<Task<IReadOnlyList<CodeNavEdge>>>(() => LoadNavigationEdgesAsync(projectPath, CancellationToken.None))),
            (_, current) => current.Item1 == version && current.Item2 is not { IsValueCreated: true, Value: { IsCompleted: true, IsCompletedSuccessfully: false } }
                ? current
                : (version, new Lazy<Task<IReadOnlyList<CodeNavEdge>>>(() => LoadNavigationEdgesAsync(projectPath, CancellationToken.None))));
        // Reading Value starts the load on first access, with CancellationToken.None, so no single
        // caller can cancel a shared load.
        var task = entry.Item2.Value;
        // WaitAsync gives up after the caller's remaining budget but leaves the task running, so a
        // later call with the same version reuses it. Cancelling ct ends only this wait.
        try { return await task.WaitAsync(remaining, ct); }
        catch (TimeoutException ex)
        {
            // The timeout is rethrown with a message asking the user to repeat the request, and
            // the original exception is kept as the inner exception.
            throw new TimeoutException(UiText.Say(
                "La navigazione del grafo del codice è in preparazione (tutte le relazioni: il grafo è grande) " +
                "e non è stata completata in tempo per questa risposta. La preparazione prosegue automaticamente: " +
                "ripetere la stessa richiesta fra un minuto.",
                "The navigation of the code graph is being prepared (every relation: the graph is large) " +
                "and was not ready in time for this answer. Preparation continues automatically: repeat the same request in a minute."), ex);
        }
    }

    /// <summary>
    /// Loads every navigable edge of the graph in a few whole-graph reads and joins them in memory.
    /// It serves the budget-free path and the shared in-flight task.
    /// </summary>
    private async Task<IReadOnlyList<CodeNavEdge>> LoadNavigationEdgesAsync(string projectPath, CancellationToken ct)
    {
        var g = GraphsOf(projectPath);
        // contains is kept out of this query and handled by the separate control query below.
        var relations = string.Join(" ", CodeNavigation.Relations.Where(r => r != "contains").Select(CodeGraphIris.Lit));
        // TSV, non JSON: le letture riguardano tutto il grafo.
        var before = NavigationVersion(g.Data);
        // The cache is read only when the graph is quiet and the cached version matches the one
        // taken before reading.
        var quiet = NavigationQuiet(g.Data);
        // Il risultato in cache vale finche' la versione del grafo non cambia.
        if (quiet && _navigation.TryGetValue(g.Data, out var cachedNavigation) && cachedNavigation.Item1 == before)
        {
            return cachedNavigation.Item2;
        }
        // Gli archi delle relazioni navigabili (contains escluso), poi i contains verso i nodi di
        // controllo, i simboli, le scelte su archi (rejects/chooses) e i membri di interfaccia.
        var edges = await TsvAsync(
            $"SELECT ?s ?t ?rel ?conf0 ?path ?line ?guard WHERE {{ GRAPH {g.DataIri} {{ " +
            $"VALUES ?rel {{ {relations} }} " +
            "?e a code:Edge ; code:source ?s ; code:target ?t ; code:relation ?rel ; code:confidence ?conf0 . " +
            "OPTIONAL { ?e code:path ?path } OPTIONAL { ?e code:line ?line } OPTIONAL { ?e code:guard ?guard } } }",
            CodeGraphTimeouts.WholeGraph, ct);
        // This query fetches only contains edges whose target has kind "control", so ?rel is
        // always "contains" in these rows.
        var control = await TsvAsync(
            $"SELECT ?s ?t ?rel ?conf0 ?path ?line ?guard WHERE {{ GRAPH {g.DataIri} {{ " +
            "?t code:kind \"control\" . " +
            "?e code:target ?t ; code:relation \"contains\" ; a code:Edge ; code:source ?s ; code:relation ?rel ; code:confidence ?conf0 . " +
            "OPTIONAL { ?e code:path ?path } OPTIONAL { ?e code:line ?line } OPTIONAL { ?e code:guard ?guard } } }",
            CodeGraphTimeouts.WholeGraph, ct);
        // Control rows join the edge list only when contains is one of the navigable relations.
        if (CodeNavigation.Relations.Contains("contains"))
        {
            edges.Rows.AddRange(control.Rows);
        }
        // Every node with a code:kind is read, with its optional qualified name and path. This
        // table decides which edges survive.
        var symbolRows = await TsvAsync(
            $"SELECT ?s ?k ?qn ?p WHERE {{ GRAPH {g.DataIri} {{ ?s code:kind ?k . " +
            "OPTIONAL { ?s code:qualifiedName ?qn } OPTIONAL { ?s code:path ?p } } }",
            CodeGraphTimeouts.WholeGraph, ct);
        // rejects/chooses: gli archi rigettati spariscono, quelli scelti diventano llm-resolved.
        var resolutions = await TsvAsync(
            $"SELECT ?e ?x WHERE {{ GRAPH {g.DataIri} {{ " +
            "{ ?r code:rejects ?e BIND(\"r\" AS ?x) } UNION { ?r code:chooses ?e BIND(\"c\" AS ?x) } } }",
            CodeGraphTimeouts.WholeGraph, ct);
        // I membri di interfaccia, in un SELECT.
        var abstractIds = new HashSet<string>(
            (await RowsAsync($"SELECT ?m WHERE {{ GRAPH {g.DataIri} {{ ?m code:parent ?p . ?p code:kind \"interface\" }} }}",
                CodeGraphTimeouts.WholeGraph, ct)).Select(r => CodeGraphIris.SymbolId(r["m"])), StringComparer.Ordinal);
        // The map is keyed by symbol id. TryAdd keeps the first row for each id, so if a node has
        // several kinds or names, the first one returned wins.
        var kind = new Dictionary<string, (string Kind, string Qualified, string? Path)>(StringComparer.Ordinal);
        var ki = symbolRows.Column("s");
        var kk = symbolRows.Column("k");
        var kq = symbolRows.Column("qn");
        var kp = symbolRows.Column("p");
        foreach (var r in symbolRows.Rows)
        { kind.TryAdd(CodeGraphIris.SymbolId(r[ki]), (r[kk], r[kq], r[kp])); }
        // Resolution keys use the same shape as the edge keys below (source, relation, target,
        // line), with a missing line stored as 0 so the two sides match.
        var rejected = new HashSet<(string V, string R, string D, int Line)>();
        var chosen = new HashSet<(string V, string R, string D, int Line)>();
        var ei = resolutions.Column("e");
        var ex = resolutions.Column("x");
        foreach (var r in resolutions.Rows)
        {
            // Resolution subjects that ParseEdge cannot read as an edge id are skipped.
            if (CodeGraphIris.ParseEdge(r[ei]) is not { } key)
            { continue; }
            (r[ex] == "r" ? rejected : chosen).Add((key.Item1, key.Item2, key.Item3, key.Item4 ?? 0));
        }
        var edgeSource = edges.Column("s");
        var edgeTarget = edges.Column("t");
        var edgeRelation = edges.Column("rel");
        var edgeConfidence = edges.Column("conf0");
        var edgePath = edges.Column("path");
        var edgeLine = edges.Column("line");
        var edgeGuard = edges.Column("guard");
        var result = new List<CodeNavEdge>(edges.Rows.Count);
        foreach (var r in edges.Rows)
        {
            var source = CodeGraphIris.SymbolId(r[edgeSource]);
            var target = CodeGraphIris.SymbolId(r[edgeTarget]);
            var relation = r[edgeRelation];
            // An edge is dropped when either end has no code:kind row, so every CodeNavEdge
            // carries both kinds.
            if (!kind.TryGetValue(source, out var sym) || !kind.TryGetValue(target, out var tgt))
            { continue; }
            // Only contains edges into control nodes are kept, matching the filter used by
            // NavigationEdgesOfAsync.
            if (relation == "contains" && tgt.Kind != "control")
            { continue; }
            // The line is parsed with the invariant culture; a missing or non-numeric value
            // becomes null. For the resolution lookup, null maps to 0, so an edge with no line
            // matches a rejects entry whose line is 0.
            int? line = int.TryParse(r[edgeLine], NumberStyles.Integer, CultureInfo.InvariantCulture, out var lineValue)
                ? lineValue : null;
            var key = (source, relation, target, line ?? 0);
            if (rejected.Contains(key))
            { continue; }
            // A rejected edge has already been skipped. A chosen one is reported as "llm-resolved"
            // whatever its stored confidence.
            var confidence = chosen.Contains(key) ? "llm-resolved" : r[edgeConfidence];
            // When a qualified name is missing, the symbol id is used in its place. The two flags
            // mark ends that are members of an interface.
            result.Add(new CodeNavEdge(source, sym.Kind, sym.Qualified ?? source, sym.Path,
                target, tgt.Kind, tgt.Qualified ?? target, tgt.Path,
                relation, confidence, r[edgePath], line, abstractIds.Contains(source), abstractIds.Contains(target),
                r[edgeGuard]));
        }
        // The ordinal sort on source, relation, target, line (null as 0) and then path gives the
        // same order on every load.
        result.Sort((a, b) =>
        {
            var c = string.CompareOrdinal(a.Source, b.Source);
            if (c != 0) { return c; }
            c = string.CompareOrdinal(a.Relation, b.Relation);
            if (c != 0) { return c; }
            c = string.CompareOrdinal(a.Target, b.Target);
            if (c != 0) { return c; }
            c = (a.Line ?? 0).CompareTo(b.Line ?? 0);
            return c != 0 ? c : string.CompareOrdinal(a.Path, b.Path);
        });
        // In cache solo se il grafo non e' cambiato durante la lettura.
        if (quiet && NavigationQuiet(g.Data) && NavigationVersion(g.Data) == before)
        {
            _navigation[g.Data] = (before, result);
        }
        return result;
    }

    /// <summary>
    /// Reads the edges leaving the given symbols (outgoing) or reaching them (incoming) straight
    /// from Fuseki, with the same rules as the whole-graph load. Rejected edges are dropped, chosen
    /// edges become "llm-resolved", and contains is kept only toward control nodes.
    /// </summary>
    public async Task<IReadOnlyList<CodeNavEdge>> NavigationEdgesOfAsync(string projectPath, IReadOnlyCollection<string> ids, bool outgoing, CancellationToken ct = default)
    {
        var g = GraphsOf(projectPath);
        // Unlike the whole-graph load, this list includes contains; the FILTER on ?tk then keeps
        // only contains edges whose target is a control node.
        var relations = string.Join(" ", CodeNavigation.Relations.Select(CodeGraphIris.Lit));
        // Duplicate ids are removed first so that no seed is queried twice.
        var seeds = ids.Distinct(StringComparer.Ordinal).ToList();
        var edges = new List<CodeNavEdge>();
        // A pezzi di 200: con molti simboli un solo VALUES farebbe una query lunghissima.
        for (var i = 0; i < seeds.Count; i += 200)
        {
            // Seeds are sent in batches of 200 IRIs. For example, 450 ids give three queries of
            // 200, 200 and 50.
            var values = string.Join(" ", seeds.Skip(i).Take(200).Select(id => CodeGraphIris.Iri(CodeGraphIris.Symbol(id))));
            // The seed values bind the source end when outgoing is true and the target end
            // otherwise.
            var near = outgoing ? "?s" : "?t";
            // Ordine dei pattern: prima il join magro (valori, relazione, l'arco e i suoi due
            // estremi), poi gli OPTIONAL.
            var section = await RowsAsync(
                $"SELECT ?s ?sk ?sqn ?sp ?t ?tk ?tqn ?tp ?rel ?conf ?path ?line ?guard ?sa ?ta WHERE {{ GRAPH {g.DataIri} {{ " +
                $"VALUES {near} {{ {values} }} VALUES ?rel {{ {relations} }} " +
                (outgoing
                    ? "?e code:source ?s ; a code:Edge ; code:target ?t ; "
                    : "?e code:target ?t ; a code:Edge ; code:source ?s ; ") +
                "code:relation ?rel ; code:confidence ?conf0 . " +
                $"FILTER NOT EXISTS {{ ?rejectedBy code:rejects ?e }} " +
                "BIND(IF(EXISTS { ?chosenBy code:chooses ?e }, \"llm-resolved\", ?conf0) AS ?conf) " +
                "?s code:kind ?sk . ?t code:kind ?tk . FILTER(?rel != \"contains\" || ?tk = \"control\") " +
                "OPTIONAL { ?s code:qualifiedName ?sqn } OPTIONAL { ?s code:path ?sp } " +
                "OPTIONAL { ?t code:qualifiedName ?tqn } OPTIONAL { ?t code:path ?tp } " +
                "OPTIONAL { ?e code:path ?path } OPTIONAL { ?e code:line ?line } OPTIONAL { ?e code:guard ?guard } " +
                "OPTIONAL { ?s code:parent ?sp0 . ?sp0 code:kind \"interface\" . BIND(1 AS ?sa) } " +
                "OPTIONAL { ?t code:parent ?tp0 . ?tp0 code:kind \"interface\" . BIND(1 AS ?ta) } } }",
                ct);
            // A row has ?sa or ?ta only when the OPTIONAL finds an interface parent, so
            // ContainsKey gives the interface-member flags.
            edges.AddRange(section.Select(r =>
            {
                var source = CodeGraphIris.SymbolId(r["s"]);
                var target = CodeGraphIris.SymbolId(r["t"]);
                return new CodeNavEdge(source, SparqlResults.Str(r, "sk"), SparqlResults.Str(r, "sqn") ?? source, SparqlResults.Str(r, "sp"),
                    target, SparqlResults.Str(r, "tk"), SparqlResults.Str(r, "tqn") ?? target, SparqlResults.Str(r, "tp"),
                    SparqlResults.Str(r, "rel"), SparqlResults.Str(r, "conf"), SparqlResults.Str(r, "path"),
                    SparqlResults.Int(r, "line"), r.ContainsKey("sa"), r.ContainsKey("ta"), SparqlResults.Str(r, "guard"));
            }));
        }
        // Distinct uses CodeNavEdge equality to collapse repeated rows. These occur, for example,
        // when a symbol has two interface parents and the OPTIONAL matches twice.
        return edges.Distinct().ToList();
    }
}
