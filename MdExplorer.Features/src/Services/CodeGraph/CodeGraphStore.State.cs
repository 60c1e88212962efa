/*
 * Keeps each project's code graph in line with its Turtle scripts through SPARQL calls to Fuseki.
 * It loads and removes scripts in a data graph and records each script's content hash in a
 * separate state graph. It also reads counts, health, scan state and description runs back from
 * those graphs. PrepareOne reads a script, hashes it and builds one combined data-plus-state
 * update, or none when the hash is unchanged or the script is rejected. LoadOneAsync sends that
 * update alone, while FlushBatchAsync joins several prepared updates into a single request. Fuseki
 * being unavailable, cancellation and write timeouts propagate to the caller, and any other
 * failure becomes an Error on the affected script's result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using MdExplorer.Features.Services.Fuseki;
using Microsoft.Extensions.Logging;

namespace MdExplorer.Features.Services.CodeGraph
{
    public sealed partial class CodeGraphStore : ICodeGraphStore
    {
        /// <summary>
        /// Legge uno script, ne calcola l'hash e, se è cambiato, prepara l'aggiornamento SPARQL
        /// (dati più stato dello script). Uno script rifiutato o illeggibile diventa un <c>Error</c>
        /// sul singolo file e nessun aggiornamento.
        /// </summary>
        private (CodeScriptResult Result, string? Update) PrepareOne(ProjectGraphs g, string absolutePath,
            string rel, string? previousHash)
        {
            // Kind comes from the file name alone, so even a script that cannot be read or parsed
            // still reports its kind.
            var result = new CodeScriptResult
            {
                ScriptPath = rel,
                Kind = CodeGraphPaths.KindName(CodeGraphPaths.KindOf(rel))
            };
            try
            {
                // The file is read as UTF-8 before hashing, so the hash stored later describes
                // exactly this text.
                var text = File.ReadAllText(absolutePath, Encoding.UTF8);
                var hash = Sha256(text);
                // The comparison ignores case. A null previousHash never equals the computed hash,
                // so a script with no recorded state is always parsed and loaded.
                if (string.Equals(hash, previousHash, StringComparison.OrdinalIgnoreCase))
                {
                    result.Skipped = true;
                    return (result, null);
                }

                var script = CodeScriptParser.Parse(text, rel);
                var expectedKind = CodeGraphPaths.KindOf(rel);
                if (script.Header.Kind != expectedKind)
                {
                    throw new CodeScriptFormatException(rel, 1, UiText.Say(
                        "kind '" + CodeGraphPaths.KindName(script.Header.Kind) + "' ma il file si chiama *" + CodeGraphPaths.SuffixOf(expectedKind),
                        "kind '" + CodeGraphPaths.KindName(script.Header.Kind) + "' but the file is named *" + CodeGraphPaths.SuffixOf(expectedKind)));
                }

                // Ast and Rule scripts have their own writers, and every other header kind is
                // written as a doc script.
                var update = script.Header.Kind switch
                {
                    CodeScriptKind.Ast => CodeTripleWriter.LoadAstUpdate(script, rel, g.Data),
                    CodeScriptKind.Rule => CodeTripleWriter.LoadRuleUpdate(script, rel, g.Data),
                    _ => CodeTripleWriter.LoadDocUpdate(script, rel, g.Data),
                };
                // The state upsert is joined to the data update with ";\n", so one request carries
                // both the triples and the hash, schema, record count and UTC round-trip
                // timestamp. That recorded hash is what makes the next call with the same content
                // skip the script.
                update = update + ";\n" + CodeTripleWriter.ScriptStateUpsert(g.State, CodeGraphIris.Script(g.Hash, rel),
                    rel, result.Kind, hash, script.Header.Schema, script.RecordCount, DateTime.UtcNow.ToString("o"));

                result.RecordCount = script.RecordCount;
                // TouchesSql can only be true for Ast scripts, because the SQL check is evaluated
                // only when the kind is Ast.
                result.TouchesSql = script.Header.Kind == CodeScriptKind.Ast && CodeSqlLinker.Touches(script);
                return (result, update);
            }
            catch (CodeScriptFormatException ex)
            {
                // A format exception's message is used unchanged, while other exceptions get the
                // script path prefixed at 71. In both cases no update is returned, so Loaded stays
                // false.
                result.Error = ex.Message;
                _logger?.LogWarning("[CodeGraph] script rifiutato: {Why}", ex.Message);
                return (result, null);
            }
            catch (Exception ex)
            {
                result.Error = "'" + rel + "': " + ex.Message;
                _logger?.LogError(ex, "[CodeGraph] lettura fallita per {Script}", rel);
                return (result, null);
            }
        }

        /// <summary>
        /// Invia in un solo aggiornamento gli script preparati del lotto. Se Fuseki rifiuta il lotto,
        /// ogni script del lotto riceve l'errore; in ogni caso i risultati finiscono nell'esito e il
        /// lotto viene svuotato.
        /// </summary>
        private async Task FlushBatchAsync(ProjectGraphs g, List<(CodeScriptResult Result, string Update)> batch,
            CodeScriptLoadOutcome outcome, CancellationToken ct)
        {
            // An empty batch sends no request and adds nothing to the outcome.
            if (batch.Count == 0)
                return;

            // The request starts with the prefix block once. Any prepared update that begins with
            // "PREFIX" has its first prefixes.Length characters dropped, which relies on it
            // starting with this same block. For example, with a 200-character block, characters
            // 0–199 of such an update are removed before it is appended.
            const string prefixes = CodeOntology.SparqlPrefixes;
            var sb = new StringBuilder(prefixes);
            foreach (var item in batch)
            {
                var update = item.Update;
                sb.Append(update.StartsWith("PREFIX", StringComparison.Ordinal) ? update.Substring(prefixes.Length) : update)
                  .Append(";\n");
            }

            try
            {
                // Success is all or nothing for the batch, so every script in it is marked Loaded
                // together.
                await UpdateAsync(sb.ToString(), ct);
                foreach (var item in batch)
                    item.Result.Loaded = true;
            }
            catch (FusekiUnavailableException)
            {
                // These three exception types are rethrown so the caller can stop the whole load.
                // The finally block still runs, so their results still reach the outcome and the
                // batch is emptied.
                throw;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (CodeGraphWriteTimeoutException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // One request cannot say which script caused a rejection, so every script in the
                // batch receives the same error text, in both languages through UiText.Say.
                _logger?.LogError(ex, "[CodeGraph] lotto di {Count} script rifiutato da Fuseki", batch.Count);
                foreach (var item in batch)
                {
                    var result = item.Result;
                    result.Error = UiText.Say(
                        "'" + result.ScriptPath + "': lotto rifiutato da Fuseki — " + ex.Message,
                        "'" + result.ScriptPath + "': batch rejected by Fuseki — " + ex.Message);
                }
            }
            finally
            {
                // Emptying the list in finally lets the caller keep filling the same list after a
                // flush, whatever the result was.
                foreach (var item in batch)
                    outcome.Results.Add(item.Result);
                batch.Clear();
            }
        }

        private async Task<CodeScriptResult> LoadOneAsync(ProjectGraphs g, string absolutePath, string rel,
            string? previousHash, CancellationToken ct)
        {
            // Skipped and rejected scripts return here without any request to Fuseki.
            var (result, update) = PrepareOne(g, absolutePath, rel, previousHash);
            if (update is null)
                return result;

            try
            {
                await UpdateAsync(update, ct);
                result.Loaded = true;
                return result;
            }
            catch (FusekiUnavailableException)
            {
                throw;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (CodeGraphWriteTimeoutException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Only failures outside the three rethrown types reach this point. Loaded stays
                // false, and the error carries the script path.
                result.Error = "'" + rel + "': " + ex.Message;
                _logger?.LogError(ex, "[CodeGraph] caricamento fallito per {Script}", rel);
                return result;
            }
        }

        /// <summary>
        /// Removes the script's data triples and its state entry in one update. Removed is set once
        /// that request succeeds, whether or not the script had anything stored.
        /// </summary>
        private async Task<CodeScriptResult> RemoveOneAsync(ProjectGraphs g, string rel, CancellationToken ct)
        {
            var result = new CodeScriptResult
            {
                ScriptPath = rel,
                Kind = CodeGraphPaths.KindName(CodeGraphPaths.KindOf(rel))
            };
            try
            {
                var update = CodeTripleWriter.RemoveUpdate(rel, g.Data)
                    + CodeTripleWriter.ScriptStateRemove(g.State, CodeGraphIris.Script(g.Hash, rel));
                await UpdateAsync(update, ct);
                result.Removed = true;
                return result;
            }
            catch (FusekiUnavailableException)
            {
                throw;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (CodeGraphWriteTimeoutException)
            {
                throw;
            }
            catch (Exception ex)
            {
                result.Error = "'" + rel + "': " + ex.Message;
                _logger?.LogError(ex, "[CodeGraph] rimozione fallita per {Script}", rel);
                return result;
            }
        }

        /// <summary>Percorso dello script → hash del contenuto, come registrato nel grafo dello stato.</summary>
        private async Task<Dictionary<string, string>> ReadScriptStatesAsync(ProjectGraphs g, CancellationToken ct)
        {
            // Only scripts that have both a path and a hash appear. If a path has several hashes,
            // the last row wins, and keys compare ordinally, so paths that differ only in case are
            // kept apart.
            var rows = await RowsAsync(
                "SELECT ?p ?h WHERE { GRAPH " + g.StateIri + " { ?s a code:Script ; code:scriptPath ?p ; code:contentHash ?h } }", ct);
            var states = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var row in rows)
                states[row["p"]] = row["h"];
            return states;
        }

        public async Task<CodeDatabaseHealth> DatabaseHealthAsync(string projectPath, CancellationToken ct = default)
        {
            var g = GraphsOf(projectPath);
            var health = new CodeDatabaseHealth();
            var perProject = new Dictionary<string, long>(StringComparer.Ordinal);
            // Named graphs whose IRI starts with this root and has another colon after it are
            // grouped by the segment between them, taken as the project hash. For example,
            // "urn:mde:code:ab12:data" adds to "ab12", while "urn:mde:code:ab12" without a further
            // colon counts as other triples.
            const string codeRoot = "urn:mde:code:";

            foreach (var row in await RowsAsync(
                "SELECT ?g (COUNT(*) AS ?n) WHERE { GRAPH ?g { ?s ?p ?o } } GROUP BY ?g", CodeGraphTimeouts.WholeGraph, ct))
            {
                var graph = SparqlResults.Str(row, "g") ?? string.Empty;
                // A count that cannot be parsed adds 0 rather than failing the report.
                var triples = long.TryParse(SparqlResults.Str(row, "n"), out var parsed) ? parsed : 0L;
                health.TotalTriples += triples;
                var end = graph.StartsWith(codeRoot, StringComparison.Ordinal) ? graph.IndexOf(':', codeRoot.Length) : -1;
                if (end < 0)
                {
                    health.OtherTriples += triples;
                }
                else
                {
                    var hash = graph.Substring(codeRoot.Length, end - codeRoot.Length);
                    perProject[hash] = perProject.TryGetValue(hash, out var sum) ? sum + triples : triples;
                }
            }

            // Projects are listed largest first, and ties are ordered by hash ordinally so the
            // order is stable.
            health.Projects = perProject
                .OrderByDescending(p => p.Value)
                .ThenBy(p => p.Key, StringComparer.Ordinal)
                .Select(p => new CodeDatabaseProject { Hash = p.Key, Triples = p.Value })
                .ToList();

            // Alignment compares three sets: files on disk, paths remembered in the state graph,
            // and fromScript values in the data graph. For example, disk {a,b} and state {b,c}
            // give MissingInGraph 1 (a) and NotOnDisk 1 (c).
            var remembered = await ReadScriptStatesAsync(g, ct);
            var onDisk = new HashSet<string>(StringComparer.Ordinal);
            var scriptsRoot = CodeGraphPaths.GetScriptsRoot(projectPath);
            if (Directory.Exists(scriptsRoot))
            {
                // Only loadable *.ttl files are counted. They are stored as project-relative paths
                // so they can be matched against the state keys.
                foreach (var file in Directory.EnumerateFiles(scriptsRoot, "*.ttl", SearchOption.AllDirectories)
                             .Where(CodeGraphPaths.IsLoadableScript))
                    onDisk.Add(CodeGraphPaths.ToProjectRelative(projectPath, file));
            }

            var inData = (await RowsAsync(
                    "SELECT DISTINCT ?sc WHERE { GRAPH " + g.DataIri + " { ?s code:fromScript ?sc } }", CodeGraphTimeouts.WholeGraph, ct))
                .Select(r => r["sc"])
                .ToList();

            health.Alignment = new CodeScriptAlignment
            {
                OnDisk = onDisk.Count,
                InGraph = remembered.Count,
                MissingInGraph = onDisk.Count(s => !remembered.ContainsKey(s)),
                NotOnDisk = remembered.Keys.Count(s => !onDisk.Contains(s)),
                DataWithoutState = inData.Count(s => !remembered.ContainsKey(s))
            };
            return health;
        }

        public async Task<CodeGraphStatus> GetStatusAsync(string projectPath, CancellationToken ct = default)
        {
            var g = GraphsOf(projectPath);
            // Making sure Fuseki is running also yields its base URL, which is reported with the
            // "/code" suffix.
            var baseUrl = await _fuseki.EnsureRunningAsync(ct);
            var status = new CodeGraphStatus { Endpoint = baseUrl + "/code", Graph = g.Data };

            // Each UNION branch binds a single variable, so six COUNT(DISTINCT) aggregates come
            // back in one row. Symbols whose kind is "external" are counted only as externals, and
            // a symbol with no code:kind is counted in neither.
            var counts = (await RowsAsync(
                "SELECT (COUNT(DISTINCT ?f) AS ?files) (COUNT(DISTINCT ?sym) AS ?symbols) (COUNT(DISTINCT ?ext) AS ?externals) " +
                "(COUNT(DISTINCT ?p) AS ?parameters) (COUNT(DISTINCT ?e) AS ?edges) (COUNT(DISTINCT ?d) AS ?described) WHERE { GRAPH " + g.DataIri + " { " +
                "{ ?f a code:File } UNION { ?sym a code:Symbol ; code:kind ?k . FILTER(?k != \"external\") } UNION " +
                "{ ?ext a code:Symbol ; code:kind \"external\" } UNION { ?p a code:Parameter } UNION { ?e a code:Edge } UNION { ?d a code:Description } } }",
                ct)).FirstOrDefault();
            // If no row comes back, every count keeps its default value.
            if (counts is not null)
            {
                status.Files = SparqlResults.Count(counts, "files");
                status.Symbols = SparqlResults.Count(counts, "symbols");
                status.ExternalSymbols = SparqlResults.Count(counts, "externals");
                status.Parameters = SparqlResults.Count(counts, "parameters");
                status.Edges = SparqlResults.Count(counts, "edges");
                status.DescribedSymbols = SparqlResults.Count(counts, "described");
            }

            var states = await ReadScriptStatesAsync(g, ct);
            // This is the number of state entries, not a count of data triples.
            status.ScriptsLoaded = states.Count;
            var scriptsRoot = CodeGraphPaths.GetScriptsRoot(projectPath);
            status.ScriptsFolderExists = Directory.Exists(scriptsRoot);
            // Without a scripts folder, ScriptsOnDisk and ScriptsPending stay at their defaults.
            if (!status.ScriptsFolderExists)
                return status;

            foreach (var file in Directory.EnumerateFiles(scriptsRoot, "*.ttl", SearchOption.AllDirectories)
                         .Where(CodeGraphPaths.IsLoadableScript))
            {
                status.ScriptsOnDisk++;
                var rel = CodeGraphPaths.ToProjectRelative(projectPath, file);
                // A file is pending when the state graph has no hash for it or the hash differs,
                // ignoring case. Every file is re-read and re-hashed on each call.
                if (!states.TryGetValue(rel, out var hash)
                    || !string.Equals(hash, Sha256(File.ReadAllText(file)), StringComparison.OrdinalIgnoreCase))
                    status.ScriptsPending++;
            }
            return status;
        }

        public async Task<CodeScanState?> GetScanStateAsync(string projectPath, string programFolder, CancellationToken ct = default)
        {
            var g = GraphsOf(projectPath);
            // Scan state is keyed by project hash and program folder, the same IRI that
            // UpsertScanStateAsync writes. If any required property is missing, no row matches and
            // null is returned.
            var scan = CodeGraphIris.Iri(CodeGraphIris.Scan(g.Hash, programFolder));
            var row = (await RowsAsync(
                $"SELECT ?folder ?root ?commit ?mode ?at ?cand ?rep ?bridges ?stamps ?scm ?scmRev ?scmFolderRev ?scmBranch ?scmChanges ?scmNote WHERE {{ GRAPH {g.StateIri} {{ {scan} a code:ScanState ; code:programFolder ?folder ; code:mode ?mode ; code:scannedAt ?at ; code:candidates ?cand ; code:reparsed ?rep . " +
                $"OPTIONAL {{ {scan} code:repositoryRoot ?root }} OPTIONAL {{ {scan} code:analyzedCommit ?commit }} OPTIONAL {{ {scan} code:bridges ?bridges }} OPTIONAL {{ {scan} code:remoteStamps ?stamps }} " +
                $"OPTIONAL {{ {scan} code:scmKind ?scm ; code:scmLocalChanges ?scmChanges }} OPTIONAL {{ {scan} code:scmRevision ?scmRev }} OPTIONAL {{ {scan} code:scmFolderRevision ?scmFolderRev }} OPTIONAL {{ {scan} code:scmBranch ?scmBranch }} OPTIONAL {{ {scan} code:scmNote ?scmNote }} }} }}",
                ct)).FirstOrDefault();
            if (row is null)
                return null;

            var state = new CodeScanState
            {
                ProgramFolder = SparqlResults.Str(row, "folder"),
                RepositoryRoot = SparqlResults.Str(row, "root"),
                AnalyzedCommit = SparqlResults.Str(row, "commit"),
                Mode = SparqlResults.Str(row, "mode"),
                ScannedAt = SparqlResults.Str(row, "at"),
                Candidates = SparqlResults.Count(row, "cand"),
                Reparsed = SparqlResults.Count(row, "rep"),
                Bridges = SparqlResults.Str(row, "bridges"),
                RemoteStamps = SparqlResults.Str(row, "stamps")
            };
            var scmKind = SparqlResults.Str(row, "scm");
            // Kind and local changes share one OPTIONAL pattern, so SourceControl is built only
            // when both are stored. The revision, branch and note fields may still be null.
            state.SourceControl = scmKind is null
                ? null
                : new SourceControlInfo
                {
                    Kind = scmKind,
                    Revision = SparqlResults.Str(row, "scmRev"),
                    FolderRevision = SparqlResults.Str(row, "scmFolderRev"),
                    Branch = SparqlResults.Str(row, "scmBranch"),
                    LocalChanges = SparqlResults.Count(row, "scmChanges"),
                    Note = SparqlResults.Str(row, "scmNote")
                };
            return state;
        }

        public async Task UpsertScanStateAsync(string projectPath, CodeScanState state, CancellationToken ct = default)
        {
            var g = GraphsOf(projectPath);
            // The IRI comes from state.ProgramFolder, so GetScanStateAsync with the same folder
            // reads this record back.
            await UpdateAsync(CodeTripleWriter.ScanStateUpsert(g.State, CodeGraphIris.Scan(g.Hash, state.ProgramFolder), state), ct);
        }

        public async Task<List<CodeDescriptionRun>> GetDescriptionRunsAsync(string projectPath, CancellationToken ct = default)
        {
            var g = GraphsOf(projectPath);
            // Runs missing any required property are left out. Review, questions done, current
            // file and error are optional, and results are ordered by program folder.
            var rows = await RowsAsync(
                $"SELECT ?folder ?status ?engine ?force ?review ?qd ?started ?updated ?idx ?tot ?done ?cur ?err WHERE {{ GRAPH {g.StateIri} {{ ?r a code:DescriptionRun ; " +
                "code:programFolder ?folder ; code:status ?status ; code:engine ?engine ; code:force ?force ; code:startedAt ?started ; code:updatedAt ?updated ; code:fileIndex ?idx ; code:fileTotal ?tot ; code:filesDescribed ?done . " +
                "OPTIONAL { ?r code:currentFile ?cur } OPTIONAL { ?r code:error ?err } OPTIONAL { ?r code:review ?review } OPTIONAL { ?r code:questionsDone ?qd } } } ORDER BY ?folder",
                ct);
            return rows.Select(r => new CodeDescriptionRun
            {
                ProgramFolder = SparqlResults.Str(r, "folder"),
                Status = SparqlResults.Str(r, "status"),
                Engine = SparqlResults.Str(r, "engine"),
                Force = SparqlResults.Bool(r, "force"),
                Review = SparqlResults.Bool(r, "review"),
                StartedAt = SparqlResults.Str(r, "started"),
                UpdatedAt = SparqlResults.Str(r, "updated"),
                FileIndex = SparqlResults.Count(r, "idx"),
                FileTotal = SparqlResults.Count(r, "tot"),
                FilesDescribed = SparqlResults.Count(r, "done"),
                QuestionsDone = SparqlResults.Count(r, "qd"),
                CurrentFile = SparqlResults.Str(r, "cur"),
                Error = SparqlResults.Str(r, "err")
            }).ToList();
        }

        public async Task UpsertDescriptionRunAsync(string projectPath, CodeDescriptionRun run, CancellationToken ct = default)
        {
            var g = GraphsOf(projectPath);
            // Keyed by project hash and run.ProgramFolder, so RemoveDescriptionRunAsync with the
            // same folder targets this record.
            await UpdateAsync(CodeTripleWriter.DescriptionRunUpsert(g.State, CodeGraphIris.DescriptionRun(g.Hash, run.ProgramFolder), run), ct);
        }

        public async Task RemoveDescriptionRunAsync(string projectPath, string programFolder, CancellationToken ct = default)
        {
            var g = GraphsOf(projectPath);
            await UpdateAsync(CodeTripleWriter.DescriptionRunRemove(g.State, CodeGraphIris.DescriptionRun(g.Hash, programFolder)), ct);
        }

        /// <summary>
        /// Cancella dal disco gli script di uno schema ritirato (legacy o schema &lt; 3) e, se ne ha
        /// cancellato almeno uno, azzera lo stato dello scanner così la prossima analisi è completa.
        /// </summary>
        public async Task<int> RetireOldScriptsAsync(string projectPath, CancellationToken ct = default)
        {
            var g = GraphsOf(projectPath);
            // Retiring runs under the project's gate, so other operations waiting on the same gate
            // cannot interleave. Cancellation while waiting throws before the try block, so
            // Release runs only after a successful wait.
            var gate = GateFor(projectPath);
            await gate.WaitAsync(ct);
            try
            {
                return await RetireOldScriptsCoreAsync(projectPath, g, ct);
            }
            finally
            {
                gate.Release();
            }
        }

        private async Task<int> RetireOldScriptsCoreAsync(string projectPath, ProjectGraphs g, CancellationToken ct)
        {
            var scriptsRoot = CodeGraphPaths.GetScriptsRoot(projectPath);
            if (!Directory.Exists(scriptsRoot))
                return 0;

            var retired = 0;
            // The file list is materialised before any deletion, so deleting files does not
            // disturb the enumeration.
            foreach (var file in Directory.EnumerateFiles(scriptsRoot, "*", SearchOption.AllDirectories).ToList())
            {
                // A file is retired when it has a legacy name, or when it is a loadable script
                // whose header reports a schema below 3. A header that reads as null does not
                // match the pattern, so that file is kept. For example, schema 2 is deleted and
                // schema 3 stays.
                var retire = CodeGraphPaths.IsLegacyScript(file)
                    || (CodeGraphPaths.IsLoadableScript(file) && CodeScriptTurtle.ReadHeaderLine(file) is { Schema: < 3 });
                if (retire)
                {
                    File.Delete(file);
                    retired++;
                }
            }
            // When nothing was deleted, the graph is not touched.
            if (retired == 0)
                return 0;

            // The only graph change here removes every scan state in the project's state graph,
            // which makes the next analysis a full one.
            await UpdateAsync(CodeTripleWriter.ScanStatesRemoveAll(g.State), ct);
            _logger?.LogInformation(
                "[CodeGraph] '{Project}': {Count} script di uno schema ritirato cancellati (schema attuale {Schema}); stato dello scanner azzerato, la prossima analisi è completa",
                projectPath, retired, 3);
            return retired;
        }

        public async Task<CodeGraphMap> MapAsync(string projectPath, string folder, IReadOnlyList<string> programs,
            CancellationToken ct = default)
        {
            var g = GraphsOf(projectPath);
            // Backslashes become slashes and outer slashes are trimmed, so "\src\Api\" becomes
            // "src/Api". A null or empty folder selects the whole-programs map.
            folder = (folder ?? string.Empty).Replace('\\', '/').Trim('/');
            // MapAsync passes true to ProgramsMapAsync at the top level, and MapPartsAsync passes
            // false.
            return folder.Length == 0
                ? await ProgramsMapAsync(projectPath, g, programs, true, ct)
                : await FolderMapAsync(g, folder, ct);
        }

        public async Task<CodeGraphMap> MapPartsAsync(string projectPath, string folder, IReadOnlyList<string> programs,
            CancellationToken ct = default)
        {
            var g = GraphsOf(projectPath);
            folder = (folder ?? string.Empty).Replace('\\', '/').Trim('/');
            return folder.Length == 0
                ? await ProgramsMapAsync(projectPath, g, programs, false, ct)
                : (await FolderLevelAsync(g, folder, ct)).Map;
        }

        /// <summary>
        /// Passing a null block returns only the links of the core result.
        /// </summary>
        public async Task<List<CodeGraphMapLink>> MapPartLinksAsync(string projectPath, string folder, string part,
            IReadOnlyList<string> programs, CancellationToken ct = default)
            => (await MapPartLinksCoreAsync(projectPath, folder, part, null, programs, ct)).Links;

        public async Task<CodeGraphMapPartLinks> MapPartLinksBlockAsync(string projectPath, string folder,
            string part, int block, IReadOnlyList<string> programs, CancellationToken ct = default)
            => await MapPartLinksCoreAsync(projectPath, folder, part, block, programs, ct);
    }
}
