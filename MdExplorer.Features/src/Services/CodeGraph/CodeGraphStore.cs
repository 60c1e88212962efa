/*
 * Keeps each project's code graph in Fuseki's "code" dataset in step with the project's Turtle
 * scripts on disk. LoadProjectAsync holds a per-project semaphore for its whole run. It compares
 * each script's SHA-256 with the hash kept in the state graph, removes scripts no longer on disk
 * and loads changed ones in batches. It then relinks database code, prunes unreferenced external
 * nodes and, after a large change, compacts the dataset. Reads go through TimedQueryAsync, which
 * clamps the timeout and turns slow answers into a TimeoutException. Writes go through
 * UpdateAsync, which counts each data graph named in the update as being written and moves its
 * version on afterwards.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Collections.Concurrent;
using System.Globalization;
using MdExplorer.Features.Services.Fuseki;
using MdExplorer.Features.Services.KnowledgeGraph;
using Microsoft.Extensions.Logging;

namespace MdExplorer.Features.Services.CodeGraph;

/// <summary>
/// Stores the code graph in the "code" dataset, with a data graph and a state graph per
/// project.  Loading a project replaces its graphs and nothing else.
/// </summary>
public sealed partial class CodeGraphStore : ICodeGraphStore
{
    /// <summary>
    /// Stage names passed as the first argument of the progress callback; the two integers that
    /// follow are a counter and a total, or zero and zero when a stage has no count.
    /// </summary>
    public const string StepCompare = "comparing";
    public const string StepRemove = "removing";
    public const string StepLoad = "loading";
    public const string StepRelinkSql = "relinking";
    public const string StepCompact = "compacting";
    public const string StepCompactCleanup = "compacting-cleanup";
    public const string StepOrphanExternals = "externals";

    private readonly IFusekiProcessManager _fuseki;
    private readonly IFusekiClient _client;
    private readonly ILogger<CodeGraphStore> _logger;

    /// <summary>
    /// Number of script paths put into one VALUES list when reading the database symbols of changed
    /// scripts.
    /// </summary>
    private const int SqlRelinkChunk = 200;
    /// <summary>
    /// Written to the state graph while a partial relink is under way; it differs from every "ok:"
    /// value, so if a load stops before the relink ends, the next load sees a changed state and
    /// relinks fully.
    /// </summary>
    internal const string SqlRelinkPending = "pending";
    /// <summary>
    /// A batch is flushed once it holds 200 scripts or its bodies total at least 8,000,000
    /// characters, whichever comes first.
    /// </summary>
    public const int BatchScripts = 200;
    /// <summary>
    /// Compaction runs only when loaded plus removed scripts reach 100; skipped scripts do not
    /// count.
    /// </summary>
    public const int CompactAfterScripts = 100;
    public const int BatchChars = 8000000;
    public const int MapMaxGroups = 24;
    /// <summary>
    /// SPARQL filter fragment that excludes the "contains" and "imports" relations; it expects ?rel
    /// to be bound.
    /// </summary>
    private const string RelationFilter = "?rel != \"contains\" && ?rel != \"imports\"";
    private const string OutsideMarker = "__OUT__";
    internal const int MapFilesPerQuery = 200;
    /// <summary>
    /// Expects ?e and ?conf0 bound: drops any ?e that something rejects through code:rejects, and
    /// reports "llm-resolved" as the confidence of any ?e that something chooses, otherwise ?conf0.
    /// </summary>
    internal const string EffectiveConfidence = "FILTER NOT EXISTS { ?rejectedBy code:rejects ?e } BIND(IF(EXISTS { ?chosenBy code:chooses ?e }, \"llm-resolved\", ?conf0) AS ?conf) ";
    internal const string NotRejected = "FILTER NOT EXISTS { ?rejectedBy code:rejects ?e } ";
    /// <summary>
    /// Requires kind, name and qualified name; every other symbol attribute, and a Description node
    /// with its own hashes, is optional, so a symbol missing them still matches with those
    /// variables unbound.
    /// </summary>
    private const string SymbolPattern = "?s a code:Symbol ; code:kind ?kind ; code:name ?name ; code:qualifiedName ?qn . OPTIONAL { ?s code:language ?lang } OPTIONAL { ?s code:path ?path } OPTIONAL { ?s code:lineStart ?ls } OPTIONAL { ?s code:lineEnd ?le } OPTIONAL { ?s code:signature ?sig } OPTIONAL { ?s code:returnType ?ret } OPTIONAL { ?s code:visibility ?vis } OPTIONAL { ?s code:isStatic ?st } OPTIONAL { ?s code:isAsync ?as } OPTIONAL { ?s code:parent ?parent } OPTIONAL { ?s code:signatureHash ?sh } OPTIONAL { ?s code:bodyHash ?bh } OPTIONAL { ?s code:guard ?guard } OPTIONAL { ?s code:comment ?comment } OPTIONAL { ?d a code:Description ; code:describes ?s . OPTIONAL { ?d code:summary ?summary } OPTIONAL { ?d code:returnsDescription ?retd } OPTIONAL { ?d code:remarks ?rem } OPTIONAL { ?d code:writtenBy ?by } OPTIONAL { ?d code:signatureHash ?dsh } OPTIONAL { ?d code:bodyHash ?dbh } } ";
    /// <summary>
    /// The projection list matching SymbolPattern, so queries can select exactly the variables the
    /// pattern binds.
    /// </summary>
    private const string SymbolVars = "?s ?kind ?name ?qn ?lang ?path ?ls ?le ?sig ?ret ?vis ?st ?as ?parent ?sh ?summary ?retd ?rem ?by ?dsh ?bh ?dbh ?guard ?comment";
    internal const int MaxExactPaths = 1000;

    /// <summary>Turns the store's compaction progress into the load's own stage names.</summary>
    private static Action<FusekiCompactProgress> CompactSteps(Action<string, int, int> progress)
    {
        // Without a caller callback, compaction is started with no progress callback either.
        if (progress == null) return null;
        // The store's "removing-old" stage maps to the cleanup step and every other stage to
        // compacting; megabyte values are truncated to whole numbers.
        return p => progress(p.Stage == "removing-old" ? StepCompactCleanup : StepCompact, (int)p.WrittenMb, (int)p.SourceMb);
    }

    /// <summary>
    /// For each of the two properties, deletes every value of an external node that has another
    /// value sorting lower by string comparison, so only the smallest spelling survives; for
    /// example, values "A.B" and "a.b" leave only "A.B".
    /// </summary>
    private async Task OneSpellingPerExternalCoreAsync(ProjectGraphs g, CancellationToken ct)
    {
        // An external node is only added while something points at it, so when the loading
        // script and one already loaded name it differently the node keeps both spellings and
        // every query answers with two rows for the one thing.
        foreach (var property in new[] { "code:qualifiedName", "code:name" })
            await UpdateAsync(
                CodeOntology.SparqlPrefixes +
                $"DELETE {{ GRAPH {g.DataIri} {{ ?x {property} ?v }} }} WHERE {{ GRAPH {g.DataIri} {{ ?x code:kind \"external\" ; {property} ?v . ?x {property} ?other . FILTER(STR(?other) < STR(?v)) }} }}",
                ct);
    }

    /// <summary>
    /// Returns how many external nodes were removed; the count comes from the same condition as the
    /// delete.
    /// </summary>
    private async Task<int> RemoveOrphanExternalsCoreAsync(ProjectGraphs g, CancellationToken ct)
    {
        // External symbols that nothing connects to remain after their callers are replaced or
        // removed; this removes them.
        var condition = $"GRAPH {g.DataIri} {{ ?x code:kind \"external\" . FILTER NOT EXISTS {{ ?s ?q ?x }} }}";
        // Counting first lets an unchanged graph skip the delete; the whole-graph budget is used
        // because the condition scans every external node.
        var count = await RowsAsync($"SELECT (COUNT(DISTINCT ?x) AS ?n) WHERE {{ {condition} }}", CodeGraphTimeouts.WholeGraph, ct);
        // An empty result or an unbound count both read as zero.
        var n = count.Count == 0 ? 0 : int.Parse(SparqlResults.Str(count[0], "n") ?? "0", CultureInfo.InvariantCulture);
        if (n == 0) return 0;
        // Removes every triple whose subject is an orphan external node. Only incoming triples
        // inside the data graph keep a node alive.
        await UpdateAsync(
            CodeOntology.SparqlPrefixes +
            $"DELETE {{ GRAPH {g.DataIri} {{ ?x ?p ?o }} }} WHERE {{ GRAPH {g.DataIri} {{ ?x code:kind \"external\" ; ?p ?o . FILTER NOT EXISTS {{ ?s ?q ?x }} }} }}",
            ct);
        _logger?.LogInformation("[CodeGraph] {Count} nodi esterni senza archi tolti dal grafo", n);
        return n;
    }
    /// <summary>
    /// One semaphore per project, keyed by full path and ignoring case; gates are created on demand
    /// and kept for the life of the store.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _locks = new(StringComparer.OrdinalIgnoreCase);

    public CodeGraphStore(IFusekiProcessManager fuseki, IFusekiClient client, ILogger<CodeGraphStore> logger)
    {
        _fuseki = fuseki;
        _client = client;
        _logger = logger;
    }

    /// <summary>
    /// Both graph IRIs derive from one hash of the project path, so a project maps to the same pair
    /// of graphs on every call.
    /// </summary>
    private static ProjectGraphs GraphsOf(string projectPath)
    {
        var hash = CodeGraphIris.ProjectHash(projectPath);
        return new ProjectGraphs { Hash = hash, Data = CodeGraphIris.DataGraph(hash), State = CodeGraphIris.StateGraph(hash) };
    }

    /// <summary>
    /// Runs a query on the code dataset within the query budget; a query that does not answer
    /// in time becomes a <see cref="TimeoutException"/> that says how to narrow it.
    /// </summary>
    private async Task<string> TimedQueryAsync(string sparql, TimeSpan wanted, CancellationToken ct, string accept = null)
    {
        // Each query first makes sure the Fuseki process is running and uses the endpoint it
        // returns.
        var endpoint = await _fuseki.EnsureRunningAsync(ct);
        // The requested timeout is clamped to the query budget, and the clamped value is the one
        // reported if the query times out.
        var timeout = CodeQueryBudget.Clamp(wanted);
        try
        {
            return await _client.QueryAsync(endpoint, "code", CodeOntology.SparqlPrefixes + sparql, timeout, ct, accept);
        }
        catch (FusekiRequestException ex) when (ex.StatusCode == 503)
        {
            // A 503 from the server counts as the query being too slow.
            throw TooSlow(timeout, ex);
        }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
        {
            // A cancellation the caller did not request comes from the request timing out; a
            // cancellation of the caller's token is not caught and propagates as it is.
            throw TooSlow(timeout, ex);
        }
    }

    /// <summary>
    /// The timeout of a query, with a message that tells how to narrow it.
    /// </summary>
    internal static TimeoutException TooSlow(TimeSpan timeout, Exception inner) => new(UiText.Say(
        $"Il grafo del codice non ha risposto in {timeout.TotalSeconds:0} secondi a questa query: il grafo è troppo grande per eseguirla in questa forma, oppure Fuseki è occupato (un caricamento in corso?). " +
            "La query va ristretta: a una cartella o a un file (parametro folder, dove previsto), a un simbolo preciso; in code_sparql partire da valori esatti, per esempio VALUES ?path { \"…\" } con i percorsi dei file, non da FILTER/STRSTARTS sul percorso, che legge comunque tutto il grafo.",
        $"The code graph did not answer this query within {timeout.TotalSeconds:0} seconds: the graph is too large to run it in this form, or Fuseki is busy (a load in progress?). " +
            "Narrow it: to a folder or a file (the folder parameter, where there is one), to a precise symbol; in code_sparql start from exact values, e.g. VALUES ?path { \"…\" } with the file paths, not from FILTER/STRSTARTS on the path, which still reads the whole graph."), inner);

    /// <summary>
    /// Default read path with the short timeout budget.
    /// </summary>
    private Task<string> QueryAsync(string sparql, CancellationToken ct) => TimedQueryAsync(sparql, CodeGraphTimeouts.Short, ct);

    private async Task<List<Dictionary<string, string>>> RowsAsync(string sparql, CancellationToken ct)
        => SparqlResults.Parse(await QueryAsync(sparql, ct));

    private async Task<List<Dictionary<string, string>>> RowsAsync(string sparql, TimeSpan timeout, CancellationToken ct)
        => SparqlResults.Parse(await TimedQueryAsync(sparql, timeout, ct));

    /// <summary>
    /// Results in TSV rather than JSON, which is far smaller per row for queries that return
    /// many rows.
    /// </summary>
    private async Task<SparqlTsv.Table> TsvAsync(string sparql, TimeSpan timeout, CancellationToken ct)
        => SparqlTsv.Parse(await TimedQueryAsync(sparql, timeout, ct, "text/tab-separated-values"));

    /// <summary>How many updates have finished on the data graph.</summary>
    private static long NavigationVersion(string dataGraph)
        => _navigationVersion.TryGetValue(dataGraph, out var version) ? version : 0L;

    /// <summary>
    /// Whether no update is writing the data graph right now.
    /// </summary>
    private static bool NavigationQuiet(string dataGraph)
        => !_navigationWriting.TryGetValue(dataGraph, out var writing) || writing == 0L;

    /// <summary>
    /// The writing count of each named graph goes up before the update and down after it, and its
    /// version goes up even on failure. A reader that sees the same version before and after its
    /// query, with the graph quiet, knows no update touched it. For example, two overlapping
    /// updates on one graph raise writing to 2, then back to 0, and version by 2.
    /// </summary>
    private async Task UpdateAsync(string sparqlUpdate, CancellationToken ct)
    {
        /* Every data graph the update names counts as being written while it runs, and its
           version moves on once the update is over, whether it succeeded or not.  The data graph
           is read from the update text itself, so no update path has to be taught about it. */
        var graphs = DataGraphInText.Matches(sparqlUpdate).Select(m => m.Value).Distinct(StringComparer.Ordinal).ToList();
        // Each distinct graph is counted once per update, even if the text names it several times.
        foreach (var g in graphs)
            _navigationWriting.AddOrUpdate(g, 1L, (_, n) => n + 1L);
        try
        {
            await UpdateCoreAsync(sparqlUpdate, ct);
        }
        finally
        {
            foreach (var g in graphs)
            {
                // The version moves on before the writing count drops, so a reader never sees the
                // graph quiet at its old version after a change.
                _navigationVersion.AddOrUpdate(g, 1L, (_, n) => n + 1L);
                _navigationWriting.AddOrUpdate(g, 0L, (_, n) => n - 1L);
            }
        }
    }

    /// <summary>
    /// Updates that already begin with "PREFIX" are sent unchanged; others get the ontology
    /// prefixes prepended.
    /// </summary>
    private async Task UpdateCoreAsync(string sparqlUpdate, CancellationToken ct)
    {
        var endpoint = await _fuseki.EnsureRunningAsync(ct);
        var body = sparqlUpdate.StartsWith("PREFIX", StringComparison.Ordinal) ? sparqlUpdate : CodeOntology.SparqlPrefixes + sparqlUpdate;
        try
        {
            await _client.UpdateAsync(endpoint, "code", body, CodeGraphTimeouts.Write, ct);
        }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
        {
            // A write timeout is reported with the body length and the write timeout; a
            // cancellation of the caller's token propagates.
            throw new CodeGraphWriteTimeoutException(body.Length, CodeGraphTimeouts.Write, ex);
        }
    }

    /// <summary>
    /// Paths are made full so that relative and absolute spellings of one project share one gate.
    /// </summary>
    private SemaphoreSlim GateFor(string projectPath)
        => _locks.GetOrAdd(Path.GetFullPath(projectPath), _ => new SemaphoreSlim(1, 1));

    /// <summary>
    /// Lowercase hex SHA-256 of the UTF-8 bytes; it is compared with stored hashes ignoring case.
    /// </summary>
    public static string Sha256(string content)
    {
        using var sha = SHA256.Create();
        return Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(content))).ToLowerInvariant();
    }

    /// <summary>
    /// Brings the project's graphs up to date with its scripts: loads the new and changed ones,
    /// removes those no longer on disk, relinks the database code and, after a large change,
    /// compacts the dataset.
    /// </summary>
    public async Task<CodeScriptLoadOutcome> LoadProjectAsync(string projectPath, CancellationToken ct = default, bool compact = true, Action<string, int, int> progress = null)
    {
        // Counts and per-script results are gathered into this outcome and returned.
        var outcome = new CodeScriptLoadOutcome();
        var root = CodeGraphPaths.GetScriptsRoot(projectPath);
        var g = GraphsOf(projectPath);
        var gate = GateFor(projectPath);
        // The rest of the load holds the project's gate, so two loads of one project never
        // interleave.
        await gate.WaitAsync(ct);
        try
        {
            outcome.Retired = await RetireOldScriptsCoreAsync(projectPath, g, ct);
            // Script path to stored hash, read from the state graph after old scripts are retired.
            var known = await ReadScriptStatesAsync(g, ct);
            // A missing scripts folder yields no files, so every known script is treated as gone;
            // the flag below reports that case.
            var onDisk = Directory.Exists(root)
                ? Directory.EnumerateFiles(root, "*.ttl", SearchOption.AllDirectories).Where(CodeGraphPaths.IsLoadableScript).Select(Path.GetFullPath).ToList()
                : new List<string>();
            outcome.ScriptsFolderMissing = !Directory.Exists(root);
            var onDiskRel = new HashSet<string>(onDisk.Select(f => CodeGraphPaths.ToProjectRelative(projectPath, f)), StringComparer.Ordinal);
            // Scripts recorded in the state graph but absent on disk, compared by exact
            // project-relative path.
            var goneScripts = known.Keys.Where(k => !onDiskRel.Contains(k)).ToList();

            // Syntax scripts first, then documentation, then rules.
            var ordered = onDisk.Where(CodeGraphPaths.IsAstScript).OrderBy(f => f, StringComparer.Ordinal)
                .Concat(onDisk.Where(CodeGraphPaths.IsDocScript).OrderBy(f => f, StringComparer.Ordinal))
                .Concat(onDisk.Where(CodeGraphPaths.IsRuleScript).OrderBy(f => f, StringComparer.Ordinal))
                .ToList();

            // Scripts whose hash is new or differs, kept with both full and relative path.
            var toLoad = new List<(string Full, string Rel)>();
            var unchanged = new List<CodeScriptResult>();
            var compared = 0;
            foreach (var file in ordered)
            {
                ct.ThrowIfCancellationRequested();
                progress?.Invoke(StepCompare, ++compared, ordered.Count);
                var rel = CodeGraphPaths.ToProjectRelative(projectPath, file);
                string hash = null;
                try
                {
                    // The hash is taken over the file text read as UTF-8.
                    hash = Sha256(File.ReadAllText(file, Encoding.UTF8));
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    // an unreadable script counts as changed
                }
                // A script is skipped only when it was read, is already known and its hash
                // matches; any other case loads it again.
                if (hash != null && known.TryGetValue(rel, out var stored) && string.Equals(hash, stored, StringComparison.OrdinalIgnoreCase))
                    unchanged.Add(new CodeScriptResult { ScriptPath = rel, Kind = CodeGraphPaths.KindName(CodeGraphPaths.KindOf(rel)), Skipped = true });
                else
                    toLoad.Add((file, rel));
            }

            // Planned before any removal or load, because a partial relink needs the database
            // symbols of the scripts as they were before replacement.
            var relink = await BeginSqlRelinkAsync(projectPath, g, known, goneScripts, toLoad.Select(t => t.Rel).ToList(), ct);

            var removed = 0;
            foreach (var rel in goneScripts)
            {
                ct.ThrowIfCancellationRequested();
                progress?.Invoke(StepRemove, ++removed, goneScripts.Count);
                // Gone scripts are removed before new ones load, and each removal adds its own
                // result.
                outcome.Results.Add(await RemoveOneAsync(g, rel, ct));
            }
            outcome.Results.AddRange(unchanged);

            var batch = new List<(CodeScriptResult Result, string Body)>();
            var passed = 0;
            foreach (var (file, rel) in toLoad)
            {
                ct.ThrowIfCancellationRequested();
                progress?.Invoke(StepLoad, ++passed, toLoad.Count);
                // A null body means the script could not be prepared; its result is recorded at
                // once and nothing is sent.
                var (result, body) = PrepareOne(g, file, rel, null);
                if (body == null)
                {
                    outcome.Results.Add(result);
                    continue;
                }
                batch.Add((result, body));
                // The size check sums all bodies on each pass; for example, 150 scripts totaling
                // 8,200,000 characters flush before reaching 200 scripts.
                if (batch.Count >= BatchScripts || batch.Sum(b => b.Body.Length) >= BatchChars)
                    await FlushBatchAsync(g, batch, outcome, ct);
            }
            // Sends whatever is left after the loop.
            await FlushBatchAsync(g, batch, outcome, ct);

            // Relinking also runs with nothing changed when the plan asks for a full relink or one
            // was left pending.
            var somethingChanged = outcome.Loaded + outcome.Removed > 0;
            if (somethingChanged || relink.Full || relink.Pending)
            {
                progress?.Invoke(StepRelinkSql, 0, 0);
                await RelinkSqlCoreAsync(projectPath, g, known, outcome, relink, ct);
            }
            // Externals are only pruned and merged after a change, since only loading or removing
            // scripts can orphan or respell them.
            if (somethingChanged)
            {
                progress?.Invoke(StepOrphanExternals, 0, 0);
                outcome.ExternalsRemoved = await RemoveOrphanExternalsCoreAsync(g, ct);
                await OneSpellingPerExternalCoreAsync(g, ct);
            }
            _logger?.LogInformation("[CodeGraph] '{Project}': {Loaded} caricati, {Skipped} invariati, {Removed} tolti, {Failed} falliti",
                projectPath, outcome.Loaded, outcome.Skipped, outcome.Removed, outcome.Failed);

            // Compaction is the last step and can be turned off by the caller even after a large
            // change.
            if (compact && outcome.Loaded + outcome.Removed >= CompactAfterScripts)
            {
                progress?.Invoke(StepCompact, 0, 0);
                await _fuseki.CompactAsync("code", ct, CompactSteps(progress));
            }
            return outcome;
        }
        finally
        {
            // Released in finally, so a failed or cancelled load never leaves the project locked.
            gate.Release();
        }
    }

    /// <summary>
    /// Null when no relink state has been written for the project yet.
    /// </summary>
    private async Task<string> ReadSqlRelinkStateAsync(ProjectGraphs g, CancellationToken ct)
    {
        var rows = await RowsAsync($"SELECT ?v WHERE {{ GRAPH {g.StateIri} {{ {CodeGraphIris.Iri(CodeGraphIris.SqlRelinkState(g.Hash))} code:sqlRelink ?v }} }}", ct);
        return rows.Count == 0 ? null : SparqlResults.Str(rows[0], "v");
    }

    /// <summary>
    /// Deletes every triple of the state subject, then inserts the new value in the same request,
    /// so the subject keeps a single value.
    /// </summary>
    private Task WriteSqlRelinkStateAsync(ProjectGraphs g, string value, CancellationToken ct)
    {
        var subject = CodeGraphIris.Iri(CodeGraphIris.SqlRelinkState(g.Hash));
        return UpdateAsync($"DELETE WHERE {{ GRAPH {g.StateIri} {{ {subject} ?p ?o }} }} ;\nINSERT DATA {{ GRAPH {g.StateIri} {{ {subject} code:sqlRelink {CodeGraphIris.Lit(value)} }} }}", ct);
    }

    internal Task<string> SqlRelinkStateAsync(string projectPath, CancellationToken ct = default)
        => ReadSqlRelinkStateAsync(GraphsOf(projectPath), ct);

    /// <summary>
    /// Decides how the database code is relinked after this load: not at all, fully (the
    /// project's database languages changed since the last time, or a relink was interrupted),
    /// or only for the scripts that change.  In the last case the database symbols of those
    /// scripts are read before they are replaced, and the state is marked pending until the
    /// relink is done.
    /// </summary>
    private async Task<SqlRelinkPlan> BeginSqlRelinkAsync(string projectPath, ProjectGraphs g, IReadOnlyDictionary<string, string> known,
        IReadOnlyCollection<string> gone, IReadOnlyCollection<string> toLoad, CancellationToken ct)
    {
        // Chooses one of three cases: skip, full or partial.
        var plan = new SqlRelinkPlan();
        try
        {
            // The project's database languages, sorted by id so the expected state string does not
            // depend on catalog order.
            plan.Databases = CodeLanguageCatalog.ForProject(projectPath).All
                .Where(l => l.Definition?.Database ?? false)
                .Select(l => l.Id)
                .OrderBy(id => id, StringComparer.Ordinal)
                .ToList();
        }
        catch (Exception ex)
        {
            // If the language catalog cannot be read, relinking is skipped for this load and the
            // state is left untouched.
            _logger?.LogWarning(ex, "[CodeGraph] '{Project}': linguaggi del progetto illeggibili, niente ricollegamento dell'SQL", projectPath);
            plan.Skip = true;
            return plan;
        }
        // For example, languages "sql" and "plsql" give "ok:plsql,sql"; no languages give "ok:".
        plan.ExpectedState = "ok:" + string.Join(",", plan.Databases);
        var state = await ReadSqlRelinkStateAsync(g, ct);
        // With no database languages and nothing, or an empty set, recorded before, there is
        // nothing to relink.
        if (plan.Databases.Count == 0 && (state == null || state == "ok:"))
        {
            plan.Skip = true;
            return plan;
        }
        // Full when a state exists but differs from the expected one: the language set changed or
        // a previous relink was left pending.
        plan.Full = state != null && state != plan.ExpectedState;
        // Documentation scripts are left out because they are not counted as touching database
        // code.
        var touched = gone.Concat(toLoad).Where(rel => !CodeGraphPaths.IsDocScript(rel)).ToList();
        if (!plan.Full && touched.Count > 0)
        {
            // Only scripts already in the state graph have old symbols to read; new scripts
            // contribute none.
            plan.Before = await DatabaseSymbolsOfScriptsAsync(g, touched.Where(known.ContainsKey).ToList(), plan.Databases, ct);
            // Marked pending before any script is replaced, so a stop from here on forces a full
            // relink next time.
            await WriteSqlRelinkStateAsync(g, SqlRelinkPending, ct);
            plan.Pending = true;
        }
        else if (state == null)
        {
            // Reached only on a first load that touches no scripts, recording the language set so
            // later loads can detect a change.
            await WriteSqlRelinkStateAsync(g, plan.ExpectedState, ct);
        }
        return plan;
    }

    /// <summary>
    /// The database symbols that the given scripts produce, directly or as members of what they
    /// produce; each symbol is reported as its own owner.
    /// </summary>
    private async Task<List<CodeOwnerMember>> DatabaseSymbolsOfScriptsAsync(ProjectGraphs g, IReadOnlyList<string> scripts,
        IReadOnlyCollection<string> databases, CancellationToken ct)
    {
        // Empty input, either no scripts or no database languages, returns an empty list without
        // querying.
        var result = new List<CodeOwnerMember>();
        if (scripts.Count == 0 || databases.Count == 0) return result;
        var languages = string.Join(", ", databases.Select(CodeGraphIris.Lit));
        // Chunks keep each VALUES list to the chunk size, and a cancelled load stops between
        // chunks.
        foreach (var chunk in scripts.Chunk(SqlRelinkChunk))
        {
            ct.ThrowIfCancellationRequested();
            // A symbol comes from a script directly or through its parent, must be in one of the
            // database languages and not an external, fragment or module; ?pk is the parent's kind
            // when there is one.
            var rows = await RowsAsync(
                $"SELECT DISTINCT ?s ?name ?qn ?pk WHERE {{ GRAPH {g.DataIri} {{ VALUES ?sc {{ {string.Join(" ", chunk.Select(CodeGraphIris.Lit))} }} " +
                "{ ?s code:fromScript ?sc } UNION { ?owner code:fromScript ?sc . ?s code:parent ?owner } ?s a code:Symbol ; code:language ?lang ; code:kind ?k ; code:name ?name ; code:qualifiedName ?qn . OPTIONAL { ?s code:parent ?p . ?p code:kind ?pk } " +
                $"FILTER(?lang IN ({languages})) FILTER(?k NOT IN (\"external\", \"fragment\", \"module\")) }} }}",
                CodeGraphTimeouts.WholeGraph, ct);
            // Owner and member fields carry the same symbol, so each row describes the symbol as
            // its own owner.
            result.AddRange(rows.Select(r => new CodeOwnerMember
            {
                OwnerId = CodeGraphIris.SymbolId(r["s"]),
                MemberId = CodeGraphIris.SymbolId(r["s"]),
                OwnerQualifiedName = SparqlResults.Str(r, "qn"),
                MemberQualifiedName = SparqlResults.Str(r, "qn"),
                OwnerName = SparqlResults.Str(r, "name"),
                MemberName = SparqlResults.Str(r, "name"),
                ParentKind = SparqlResults.Str(r, "pk"),
            }));
        }
        return result;
    }

    private async Task RelinkSqlCoreAsync(string projectPath, ProjectGraphs g, IReadOnlyDictionary<string, string> known,
        CodeScriptLoadOutcome outcome, SqlRelinkPlan plan, CancellationToken ct)
    {
        // A skipped plan writes no state, leaving whatever state was there.
        if (plan.Skip) return;
        SortedSet<string> affected;
        Func<string, string> resolve;
        // A full relink takes every database symbol in the project; otherwise the work is built
        // from the symbols read before replacement and this load's outcome.
        if (plan.Full)
            (affected, resolve) = await SqlRelinkAllAsync(projectPath, g, plan.Databases, ct);
        else
            (affected, resolve) = await SqlRelinkChangedAsync(projectPath, g, plan, outcome, ct);
        // Links are only applied when at least one name is affected.
        if (affected.Count > 0)
            await ApplySqlRelinkAsync(projectPath, g, known, outcome, affected, resolve, ct);
        // Clears a pending mark, or records a new language set, only after the relink has
        // finished.
        if (plan.Full || plan.Pending)
            await WriteSqlRelinkStateAsync(g, plan.ExpectedState, ct);
    }
}
