/*
 * Keeps the SQL links stored in code scripts in step with the database symbols, counts the triples
 * that belong to a program folder, and loads, reloads or removes scripts. Relinking has two steps:
 * SqlRelinkAllAsync (a whole-graph scan) or SqlRelinkChangedAsync (after a load) picks the scripts
 * to fix and builds a resolver. ApplySqlRelinkAsync then rewrites those script files, loads them
 * again and purges SQL placeholders that nothing points to any more. All queries run against the
 * project's data graph or state graph from GraphsOf. Each public method that changes the graphs
 * holds the per-project gate from GateFor and releases it in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MdExplorer.Features.Services;
using MdExplorer.Features.Services.Fuseki;
using Microsoft.Extensions.Logging;

namespace MdExplorer.Features.Services.CodeGraph;

/// <summary>
/// Il magazzino del grafo: Fuseki, due grafi per progetto, gli script ricaricabili.
/// </summary>
public sealed partial class CodeGraphStore : ICodeGraphStore
{
    /// <summary>
    /// Scans the whole data graph for SQL edges that may be out of date. It returns the scripts
    /// that own such edges and the resolver used to judge them; the resolver is null when there is
    /// nothing to do.
    /// </summary>
    private async Task<(SortedSet<string> Scripts, Func<string, string> Resolve)> SqlRelinkAllAsync(
        string projectPath, ProjectGraphs g, IReadOnlyCollection<string> databases,
        CancellationToken ct)
    {
        // Edges whose target is an "external" SQL placeholder, with the placeholder's qualified
        // name and the script the edge came from.
        var toExternal = await RowsAsync(
            "SELECT DISTINCT ?sc ?x ?qn WHERE { GRAPH " + g.DataIri +
            " { ?x code:kind \"external\" ; code:language " + CodeGraphIris.Lit("sql") +
            " ; code:qualifiedName ?qn . " +
            "?e a code:Edge ; code:target ?x ; code:fromScript ?sc } }",
            CodeGraphTimeouts.WholeGraph, ct);
        // Every edge whose written form starts with "sql:", together with its current target, so
        // resolved links can be checked as well as placeholders.
        var relinked = await RowsAsync(
            "SELECT DISTINCT ?sc ?w ?t WHERE { GRAPH " + g.DataIri +
            " { ?e a code:Edge ; code:written ?w ; code:target ?t ; code:fromScript ?sc . " +
            "FILTER(STRSTARTS(?w, " + CodeGraphIris.Lit("sql:") + ")) } }",
            CodeGraphTimeouts.WholeGraph, ct);
        var needWork = toExternal.Count > 0 || relinked.Count > 0;
        var scripts = new SortedSet<string>(StringComparer.Ordinal);
        // && binds tighter than ||, so this returns early when both queries are empty. It also
        // returns early when there are no database languages and no "sql:" edges. With no
        // databases but some "sql:" edges, the code goes on with an empty symbol list.
        if (!needWork || databases.Count == 0 && relinked.Count == 0)
        {
            return (scripts, null);
        }
        var symbols = databases.Count == 0
            ? new List<CodeOwnerMember>()
            : await SymbolsOfLanguagesAsync(projectPath, databases, ct);
        var resolve = CodeSqlLinker.Resolver(symbols);
        // A placeholder's script is owed a relink only if the placeholder IRI matches the external
        // id built from its own name, and the resolver now finds a symbol for that name.
        foreach (var row in toExternal)
        {
            if (IsSqlExternal(row["x"], SparqlResults.Str(row, "qn")) &&
                resolve(SparqlResults.Str(row, "qn")) != null)
            {
                scripts.Add(row["sc"]);
            }
        }
        // A resolved edge is owed a relink when its stored target is no longer the one the
        // resolver would produce today.
        foreach (var row in relinked)
        {
            if (IsStaleSqlLink(row, resolve))
            {
                scripts.Add(row["sc"]);
            }
        }
        return (scripts, resolve);
    }

    /// <summary>
    /// Gli script le cui frecce verso l'SQL vanno ricollegate: puntano a un «external» che ora si risolve,
    /// o a un simbolo che non è più quello giusto.
    /// </summary>
    internal async Task<IReadOnlyCollection<string>> SqlRelinkOwedAsync(
        string projectPath, CancellationToken ct = default)
    {
        // Database languages are the catalog entries whose Definition has Database set; an entry
        // with a null Definition counts as not a database.
        var all = CodeLanguageCatalog.ForProject(projectPath).All
            .Where(l => l.Definition?.Database ?? false)
            .Select(l => l.Id)
            .ToList();
        var g = GraphsOf(projectPath);
        return (await SqlRelinkAllAsync(projectPath, g, all, ct)).Scripts;
    }

    /// <summary>
    /// True when the IRI's symbol id equals the external id for kind "table" or kind "symbol" under
    /// this qualified name. A null name is treated as an empty string.
    /// </summary>
    private static bool IsSqlExternal(string iri, string qualifiedName)
    {
        var id = CodeGraphIris.SymbolId(iri);
        return id == CodeSqlLinker.ExternalId("table", qualifiedName ?? "") ||
               id == CodeSqlLinker.ExternalId("symbol", qualifiedName ?? "");
    }

    /// <summary>
    /// Il legame stampato negli script deve ancora essere quello che il risolutore darebbe oggi.
    /// </summary>
    private static bool IsStaleSqlLink(Dictionary<string, string> row, Func<string, string> resolve)
    {
        // ParseWritten splits the written text into an external kind and a reference name. A null
        // kind means the text is not an SQL reference, so the edge is never reported as stale.
        var (external, refName) = CodeSqlLinker.ParseWritten(SparqlResults.Str(row, "w"));
        if (external == null)
        {
            return false;
        }
        // This is the id the linker would write today: the resolved symbol, or else the
        // placeholder for that kind and name. For example, a table that was external but is now
        // defined resolves to its symbol id, which differs from the stored placeholder target, so
        // the edge is stale.
        var compiled = resolve(refName) ?? CodeSqlLinker.ExternalId(external, refName);
        return compiled != CodeGraphIris.SymbolId(row["t"]);
    }

    /// <summary>
    /// Incremental version used after a load. It starts from the loaded scripts that touch SQL and
    /// adds scripts affected by database symbols that appeared or vanished between plan.Before and
    /// the state after the load.
    /// </summary>
    private async Task<(SortedSet<string> Scripts, Func<string, string> Resolve)> SqlRelinkChangedAsync(
        string projectPath, ProjectGraphs g, SqlRelinkPlan plan, CodeScriptLoadOutcome outcome,
        CancellationToken ct)
    {
        // Sorted, ordinal set of the loaded scripts flagged TouchesSql. It is both the starting
        // point and the set that collects every script to relink.
        var loaded = new SortedSet<string>(outcome.Results
            .Where(r => r.Loaded && r.TouchesSql)
            .Select(r => r.ScriptPath), StringComparer.Ordinal);
        // Only loaded non-doc scripts are checked for the database symbols they now define.
        var defines = outcome.Results
            .Where(r => r.Loaded && !CodeGraphPaths.IsDocScript(r.ScriptPath))
            .Select(r => r.ScriptPath)
            .ToList();
        var after = await DatabaseSymbolsOfScriptsAsync(g, defines, plan.Databases, ct);
        // The symmetric difference by OwnerMemberKey: members that disappeared plus members that
        // are new. A renamed column yields both its old entry and its new one.
        var beforeShapes = new HashSet<string>(
            plan.Before.Select(OwnerMemberKey),
            StringComparer.Ordinal);
        var afterShapes = new HashSet<string>(after.Select(OwnerMemberKey), StringComparer.Ordinal);
        var changed = plan.Before.Where(m => !afterShapes.Contains(OwnerMemberKey(m)))
            .Concat(after.Where(m => !beforeShapes.Contains(OwnerMemberKey(m))))
            .ToList();
        // No symbol changed and no SQL-touching script was loaded, so there is no work and the
        // resolver is null.
        if (changed.Count == 0 && loaded.Count == 0)
        {
            return (loaded, null);
        }
        var all = plan.Databases.Count == 0
            ? new List<CodeOwnerMember>()
            : await SymbolsOfLanguagesAsync(projectPath, plan.Databases, ct);
        Func<string, string> resolve = CodeSqlLinker.Resolver(all);
        // Symbols are unchanged, so only the SQL-touching scripts just loaded need relinking, and
        // no graph-wide search follows.
        if (changed.Count == 0)
        {
            return (loaded, resolve);
        }
        // Lookup keys of the changed members, compared case-insensitively.
        var keys = new HashSet<string>(changed.SelectMany(CodeSqlLinker.KeysOf),
            StringComparer.OrdinalIgnoreCase);
        // All SQL placeholders in the data graph whose IRI matches their own name. After a symbol
        // change any of them may now resolve, so every script pointing at one is added below.
        var owed = (await RowsAsync(
                "SELECT ?x ?qn WHERE { GRAPH " + g.DataIri +
                " { ?x code:kind \"external\" ; code:language " + CodeGraphIris.Lit("sql") +
                " ; code:qualifiedName ?qn } }",
                CodeGraphTimeouts.WholeGraph, ct))
            .Where(r => IsSqlExternal(r["x"], r["qn"]))
            .Select(r => r["x"])
            .Distinct(StringComparer.Ordinal)
            .ToList();
        // IRIs go in batches of 200 per VALUES clause, which keeps each query bounded.
        // Cancellation is checked before each batch.
        foreach (var bucket in owed.Chunk(200))
        {
            ct.ThrowIfCancellationRequested();
            var rows = await RowsAsync(
                "SELECT DISTINCT ?sc WHERE { GRAPH " + g.DataIri + " { VALUES ?x { " +
                string.Join(" ", bucket.Select(CodeGraphIris.Iri)) + " } " +
                "?e a code:Edge ; code:target ?x ; code:fromScript ?sc } }",
                CodeGraphTimeouts.WholeGraph, ct);
            foreach (var row in rows)
            {
                loaded.Add(row["sc"]);
            }
        }
        // Keys are also held without their schema, so a member named with or without a schema
        // prefix matches a change.
        var held = new HashSet<string>(keys, StringComparer.OrdinalIgnoreCase);
        foreach (var key in keys)
        {
            var withoutSchema = CodeSqlLinker.WithoutSchema(key);
            if (withoutSchema != null)
            {
                held.Add(withoutSchema);
            }
        }
        // The changed members plus every current database member that shares a held key. Edges
        // that point at any of these may now resolve to a different target.
        var nowHeld = new SortedSet<string>(
            changed.Where(m => m.MemberId != null).Select(m => m.MemberId!), StringComparer.Ordinal);
        foreach (var member in all)
        {
            if (member.MemberId != null && CodeSqlLinker.KeysOf(member).Any(held.Contains))
            {
                nowHeld.Add(member.MemberId);
            }
        }
        // For each batch of those symbols, find the edges that target them and keep only the
        // scripts whose link IsStaleSqlLink reports as stale.
        foreach (var bucket in nowHeld.Chunk(200))
        {
            ct.ThrowIfCancellationRequested();
            var rows = await RowsAsync(
                "SELECT DISTINCT ?sc ?w ?t WHERE { GRAPH " + g.DataIri + " { VALUES ?t { " +
                string.Join(" ", bucket.Select(id => CodeGraphIris.Iri(CodeGraphIris.Symbol(id)))) +
                " } ?e a code:Edge ; code:target ?t ; code:written ?w ; code:fromScript ?sc } }",
                CodeGraphTimeouts.WholeGraph, ct);
            foreach (var row in rows)
            {
                if (IsStaleSqlLink(row, resolve))
                {
                    loaded.Add(row["sc"]);
                }
            }
        }
        return (loaded, resolve);
    }

    /// <summary>
    /// For each chosen script: read its Turtle file, rewrite its SQL links with the resolver, save
    /// it if the text changed and queue it for reload. It then flushes the reload in one batch and
    /// removes orphaned SQL placeholders.
    /// </summary>
    private async Task ApplySqlRelinkAsync(
        string projectPath, ProjectGraphs g, IReadOnlyDictionary<string, string> known,
        CodeScriptLoadOutcome outcome, IReadOnlyCollection<string> scripts, Func<string, string> resolve,
        CancellationToken ct)
    {
        var candidates = new List<(CodeScriptResult Result, string Stored)>();
        var reload = new CodeScriptLoadOutcome();
        foreach (var relative in scripts)
        {
            ct.ThrowIfCancellationRequested();
            // Stored paths use '/', so they are turned into platform separators before being
            // joined to the project folder.
            var resolved = Path.Combine(projectPath, relative.Replace('/', Path.DirectorySeparatorChar));
            // Scripts that no longer exist on disk, or are not AST scripts, are skipped without a
            // result.
            if (!File.Exists(resolved) || !CodeGraphPaths.IsAstScript(resolved))
            {
                continue;
            }
            CodeScript script;
            try
            {
                // A script that cannot be parsed is logged and skipped; the others still get
                // relinked.
                script = CodeScriptTurtle.Read(File.ReadAllText(resolved, Encoding.UTF8), relative);
            }
            catch (CodeScriptFormatException ex)
            {
                _logger?.LogWarning(
                    "[CodeGraph] '{Project}': ricollegamento dell'SQL saltato per uno script: {Error}",
                    projectPath, ex.Message);
                continue;
            }
            var replaced = CodeSqlLinker.Relink(script, resolve);
            // Nothing is counted or reloaded when no link was replaced, or when the serialized
            // text equals what is already on disk.
            if (replaced == 0 || !CodeScriptWriter.WriteIfChanged(resolved, CodeScriptWriter.Serialize(script)))
            {
                continue;
            }
            outcome.SqlRelinked += replaced;
            outcome.SqlRelinkedScripts.Add(relative);
            // A script with no entry in known passes a null stored state to PrepareOne.
            known.TryGetValue(relative, out var stored);
            // A null payload means nothing needs loading. Only an error result is reported to the
            // caller.
            var (result, payload) = PrepareOne(g, resolved, relative, stored);
            if (payload == null)
            {
                if (result.HasError)
                {
                    outcome.Results.Add(result);
                }
                continue;
            }
            candidates.Add((result, payload));
        }
        // Every rewritten script is loaded in one flush. Its outcome is kept apart, and only its
        // failures are copied into the caller's outcome.
        await FlushBatchAsync(g, candidates, reload, ct);
        foreach (var failed in reload.Results.Where(r => r.HasError))
        {
            outcome.Results.Add(failed);
        }
        // Runs after the flush, so placeholders left without any edge target or any triple
        // pointing at them are deleted with all their triples. It runs even when no script was
        // rewritten.
        await UpdateAsync(
            CodeOntology.SparqlPrefixes +
            "DELETE { GRAPH " + g.DataIri + " { ?x ?p ?o } } WHERE { GRAPH " + g.DataIri + " { " +
            "?x code:kind \"external\" ; code:language " + CodeGraphIris.Lit("sql") + " ; ?p ?o . " +
            "FILTER NOT EXISTS { ?e code:target ?x } " +
            "FILTER NOT EXISTS { ?s ?r ?x } } }",
            ct);
        // The log names at most the first five relinked scripts.
        if (outcome.SqlRelinked > 0)
        {
            _logger?.LogInformation(
                "[CodeGraph] '{Project}': {Edges} frecce dell'SQL ricollegate in {Scripts} script ({List})",
                projectPath, outcome.SqlRelinked, outcome.SqlRelinkedScripts.Count,
                string.Join(", ", outcome.SqlRelinkedScripts.Take(5)));
        }
    }

    /// <summary>
    /// I tripletti di una cartella di programma: quelli dei nodi dei suoi script più le frecce che partono da
    /// nodi fuori cartella, e il totale dell'intero dataset.
    /// </summary>
    public async Task<(long Nodes, long Triples)> TripleCountsAsync(
        string projectPath, string folderRelative,
        CancellationToken ct = default, Action<int, int> progress = null)
    {
        // Nodes is the triples of subjects coming from the folder's scripts, plus the distinct
        // edges from those scripts whose source lies outside the folder. Triples is the size of
        // the whole dataset.
        var g = GraphsOf(projectPath);
        // The folder is turned into a ".mde-code/" prefix with forward slashes and one trailing
        // slash; for example "src\app\" becomes ".mde-code/src/app/".
        var rel = ".mde-code/" + (folderRelative ?? string.Empty).Replace('\\', '/').Trim('/') + "/";
        var lit = CodeGraphIris.Lit(rel);
        var scripts = new SortedSet<string>(StringComparer.Ordinal);
        // Scripts are the union of those recorded in the state graph and those that still have
        // data in the data graph.
        foreach (var row in await RowsAsync(
            "SELECT ?sc WHERE { GRAPH " + g.StateIri + " { ?s a code:Script ; code:scriptPath ?sc . " +
            "FILTER(STRSTARTS(?sc, " + lit + ")) } }",
            CodeGraphTimeouts.WholeGraph, ct))
        {
            scripts.Add(row["sc"]);
        }
        foreach (var row in await RowsAsync(
            "SELECT DISTINCT ?sc WHERE { GRAPH " + g.DataIri + " { ?s code:fromScript ?sc . " +
            "FILTER(STRSTARTS(?sc, " + lit + ")) } }",
            CodeGraphTimeouts.WholeGraph, ct))
        {
            scripts.Add(row["sc"]);
        }
        long nodes = 0;
        var outside = new HashSet<string>(StringComparer.Ordinal);
        var counted = 0;
        progress?.Invoke(0, scripts.Count);
        foreach (var bucket in scripts.Chunk(200))
        {
            ct.ThrowIfCancellationRequested();
            var values = string.Join(" ", bucket.Select(CodeGraphIris.Lit));
            // The NOT EXISTS clause gives a subject shared by several folder scripts to the one
            // with the lowest path only. Its triples are therefore counted once across all batches
            // rather than once per script.
            var rows = await RowsAsync(
                "SELECT (COUNT(*) AS ?n) WHERE { GRAPH " + g.DataIri + " { VALUES ?sc { " + values + " } " +
                "?s code:fromScript ?sc . " +
                "FILTER NOT EXISTS { ?s code:fromScript ?first . FILTER(STR(?first) < STR(?sc) && " +
                "STRSTARTS(?first, " + lit + ")) } ?s ?p ?o } }",
                CodeGraphTimeouts.Broad, ct);
            nodes += N(rows);
            // Edges are kept as "source relation target" strings in a set, so one edge reported
            // from several scripts or batches counts once.
            foreach (var edge in await RowsAsync(
                "SELECT DISTINCT ?a ?p ?b WHERE { GRAPH " + g.DataIri + " { VALUES ?sc { " + values + " } " +
                "?e code:fromScript ?sc ; a code:Edge ; code:source ?a ; code:target ?b ; " +
                "code:relationIri ?p . " +
                "FILTER NOT EXISTS { ?a code:fromScript ?sa . FILTER(STRSTARTS(?sa, " + lit + ")) } } }",
                CodeGraphTimeouts.Broad, ct))
            {
                outside.Add(SparqlResults.Str(edge, "a") + " " + SparqlResults.Str(edge, "p") + " " +
                            SparqlResults.Str(edge, "b"));
            }
            // Progress reports the number of scripts processed so far against the total.
            progress?.Invoke(counted += bucket.Length, scripts.Count);
        }
        // Counts the triples in the default graph and in every named graph together.
        var wholeRows = await RowsAsync(
            "SELECT (COUNT(*) AS ?n) WHERE { { ?s ?p ?o } UNION { GRAPH ?g { ?s ?p ?o } } }",
            CodeGraphTimeouts.WholeGraph, ct);
        return (nodes + outside.Count, N(wholeRows));
    }

    /// <summary>
    /// Reads ?n from the first row. No rows, or a value that does not parse as a number, gives 0.
    /// </summary>
    private static long N(List<Dictionary<string, string>> rows)
        => long.TryParse(rows.FirstOrDefault() is { } row ? SparqlResults.Str(row, "n") : null,
            out var n) ? n : 0;

    /// <summary>
    /// I tripletti del programma che il grafo mantiene per lui: nodi e frecce i cui script stanno in
    /// quella cartella.
    /// </summary>
    internal async Task<long> FolderTriplesWholeAsync(
        string projectPath, string folderRelative, CancellationToken ct = default)
    {
        // Gives the same figure as the Nodes value of TripleCountsAsync, using two whole-graph
        // queries instead of batches and with no progress reports.
        var g = GraphsOf(projectPath);
        var prefix = CodeGraphIris.Lit(".mde-code/" + (folderRelative ?? string.Empty).Replace('\\', '/')
            .Trim('/') + "/");
        // The DISTINCT subquery keeps a subject that comes from several folder scripts from having
        // its triples counted more than once.
        var nodes = await RowsAsync(
            "SELECT (COUNT(*) AS ?n) WHERE { GRAPH " + g.DataIri + " { " +
            "{ SELECT DISTINCT ?s WHERE { ?s code:fromScript ?sc . FILTER(STRSTARTS(?sc, " + prefix + ")) } } " +
            "?s ?p ?o } }",
            CodeGraphTimeouts.WholeGraph, ct);
        // Counts edges from folder scripts whose source is outside the folder, de-duplicated by a
        // "source relation target" key.
        var edges = await RowsAsync(
            "SELECT (COUNT(DISTINCT ?k) AS ?n) WHERE { GRAPH " + g.DataIri + " { " +
            "?e a code:Edge ; code:fromScript ?sc ; code:source ?a ; code:target ?b ; code:relationIri ?p . " +
            "FILTER(STRSTARTS(?sc, " + prefix + ")) " +
            "FILTER NOT EXISTS { ?a code:fromScript ?sa . FILTER(STRSTARTS(?sa, " + prefix + ")) } " +
            "BIND(CONCAT(STR(?a), \" \", STR(?p), \" \", STR(?b)) AS ?k) } }",
            CodeGraphTimeouts.WholeGraph, ct);
        return N(nodes) + N(edges);
    }

    /// <summary>
    /// Compacts the "code" dataset, reporting progress through the steps CompactSteps builds.
    /// </summary>
    public Task CompactAsync(CancellationToken ct = default, Action<string, int, int> progress = null)
        => _fuseki.CompactAsync("code", ct, CompactSteps(progress));

    /// <summary>
    /// Toglie dai grafi tutti gli script della cartella e ricarica da capo il progetto.
    /// </summary>
    public async Task<CodeScriptLoadOutcome> ReloadFolderAsync(
        string projectPath, string folderRelative, CancellationToken ct = default,
        Action<string, int, int> progress = null, bool compact = true)
    {
        // Without a folder the prefix would cover the whole code tree, so an empty or blank value
        // is rejected.
        if (string.IsNullOrWhiteSpace(folderRelative))
        {
            throw new ArgumentException(
                UiText.Say(
                    "La ricarica da capo vuole la cartella program: folderRelative è vuoto.",
                    "A full reload needs the program folder: folderRelative is empty."),
                nameof(folderRelative));
        }
        var g = GraphsOf(projectPath);
        var prefix = ".mde-code/" + folderRelative.Replace('\\', '/').Trim('/') + "/";
        // The gate covers only the removal and is released before the full reload starts.
        var gate = GateFor(projectPath);
        // The logged duration includes the time spent waiting for the gate.
        var phaseStarted = DateTime.UtcNow;
        await gate.WaitAsync(ct);
        int scripts;
        try
        {
            var lit = CodeGraphIris.Lit(prefix);
            var rels = new SortedSet<string>(StringComparer.Ordinal);
            foreach (var row in await RowsAsync(
                "SELECT ?sc WHERE { GRAPH " + g.StateIri + " { ?s a code:Script ; code:scriptPath ?sc . " +
                "FILTER(STRSTARTS(?sc, " + lit + ")) } }", ct))
            {
                rels.Add(row["sc"]);
            }
            foreach (var row in await RowsAsync(
                "SELECT DISTINCT ?sc WHERE { GRAPH " + g.DataIri + " { ?s code:fromScript ?sc . " +
                "FILTER(STRSTARTS(?sc, " + lit + ")) } }", ct))
            {
                rels.Add(row["sc"]);
            }
            scripts = rels.Count;
            // Removal runs in chunks of 200 scripts, and progress reports StepRemove with the
            // chunk number.
            var chunks = rels.Chunk(200).ToList();
            var chunkDone = 0;
            foreach (var chunk in chunks)
            {
                ct.ThrowIfCancellationRequested();
                progress?.Invoke(StepRemove, ++chunkDone, chunks.Count);
                await UpdateAsync(CodeTripleWriter.RemoveScriptsUpdate(chunk, g.Data), ct);
            }
            // Once the data triples are gone, the folder's script state entries are cleared as
            // well.
            await UpdateAsync(CodeTripleWriter.RemoveFolderStateUpdate(prefix, g.State), ct);
        }
        finally
        {
            gate.Release();
        }
        _logger?.LogInformation(
            "[CodeGraph] '{Project}': cartella '{Folder}' tolta dal grafo ({Scripts} script, lotti da {Batch}) " +
            "in {Seconds:0.0} s, si ricarica da capo",
            projectPath, folderRelative, scripts, 200,
            (DateTime.UtcNow - phaseStarted).TotalSeconds);
        // Reloads the whole project with the same progress callback and compact flag.
        return await LoadProjectAsync(projectPath, ct, compact, progress);
    }

    public async Task<CodeScriptResult> LoadScriptAsync(
        string projectPath, string scriptAbsolutePath, CancellationToken ct = default)
    {
        // Legacy scripts return a skipped result at once, without taking the gate or reading the
        // graph.
        if (CodeGraphPaths.IsLegacyScript(scriptAbsolutePath))
        {
            return new CodeScriptResult
            {
                ScriptPath = CodeGraphPaths.ToProjectRelative(projectPath, scriptAbsolutePath),
                Skipped = true
            };
        }
        var g = GraphsOf(projectPath);
        var gate = GateFor(projectPath);
        await gate.WaitAsync(ct);
        try
        {
            var relative = CodeGraphPaths.ToProjectRelative(projectPath, scriptAbsolutePath);
            // States are read while the gate is held. A script not yet recorded passes a null
            // stored state to LoadOneAsync.
            var states = await ReadScriptStatesAsync(g, ct);
            states.TryGetValue(relative, out var storedState);
            return await LoadOneAsync(g, Path.GetFullPath(scriptAbsolutePath), relative, storedState, ct);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>Puts the descriptions of the given doc scripts in the store in place of those it holds for
    /// them: one state read for all, and the scripts it holds unchanged are skipped.</summary>
    public async Task<CodeScriptLoadOutcome> ReplaceDescriptionsAsync(
        string projectPath, IEnumerable<string> docScripts, CancellationToken ct = default)
    {
        var g = GraphsOf(projectPath);
        var gate = GateFor(projectPath);
        var outcome = new CodeScriptLoadOutcome();
        await gate.WaitAsync(ct);
        try
        {
            // States are read once before the loop and not read again after each load. Results are
            // added in the order the scripts are given.
            var states = await ReadScriptStatesAsync(g, ct);
            foreach (var script in docScripts)
            {
                var relative = CodeGraphPaths.ToProjectRelative(projectPath, script);
                states.TryGetValue(relative, out var storedState);
                outcome.Results.Add(await LoadOneAsync(g, Path.GetFullPath(script), relative, storedState, ct));
            }
            return outcome;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Removes one script's data under the project gate, using its project-relative path.
    /// </summary>
    public async Task<CodeScriptResult> RemoveScriptAsync(
        string projectPath, string scriptAbsolutePath, CancellationToken ct = default)
    {
        var g = GraphsOf(projectPath);
        var gate = GateFor(projectPath);
        await gate.WaitAsync(ct);
        try
        {
            return await RemoveOneAsync(
                g, CodeGraphPaths.ToProjectRelative(projectPath, scriptAbsolutePath), ct);
        }
        finally
        {
            gate.Release();
        }
    }
}
