/*
 * Builds the plan for a documentation run and gathers the rule link points that still need a
 * description. BuildPlanAsync runs in timed phases. It loads the parsed analyses, then reads and
 * repairs each existing description script. It judges which symbols need new descriptions, groups
 * the candidates through the dependency graph, and finally calls LinkPointsAsync. Summaries from
 * existing descriptions are shared through the plan, and Assess reads them back through IdOf. When
 * write is false, nothing is written to disk and only the counts are computed.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using Microsoft.Extensions.Logging;
using MdExplorer.Features.Services;
using MdExplorer.Features.Services.CodeGraph;

namespace MdExplorer.Services.CodeGraph;

public sealed partial class CodeDocJobService : ICodeDocJobService
{
    /// <summary>
    /// Returns only link points whose stored description is missing or stale, each with the rule
    /// that owns it and its edges. Rules without Describe, and rules whose script cannot be read,
    /// are skipped.
    /// </summary>
    async Task<List<(CodeEnrichmentRule Rule, CodeLinkPoint Point, List<ScriptEdge> Edges)>> LinkPointsAsync(
        string projectPath, CodeRootResolver resolver, IEnumerable<string> sources, CancellationToken token,
        Action<string, int, int>? progress = null)
    {
        var result = new List<(CodeEnrichmentRule, CodeLinkPoint, List<ScriptEdge>)>();
        // Points in files outside the given sources are ignored, so a rule can only produce links
        // for files in this plan.
        var mine = sources.ToHashSet(StringComparer.Ordinal);
        var texts = new Dictionary<string, string[]>(StringComparer.Ordinal);
        var rules = new List<(CodeEnrichmentRule Rule, CodeScript Script, string Version, List<(string Path, int Line, List<ScriptEdge> Edges)> Points)>();
        foreach (var rule in _rules.List(projectPath).Where(r => r.Describe != null))
        {
            var script = CodeRuleService.ReadScript(projectPath, rule.Id);
            if (script == null) continue;
            rules.Add((rule, script, CodeLinkDocs.PromptVersion(rule.Describe!),
                CodeLinkDocs.Points(script).Where(p => mine.Contains(p.File))
                    .Select(p => (p.File, p.Line, p.Links)).ToList()));
        }
        // Counts the distinct files across all rules, so the progress total matches the number of
        // actual reads even when several points share a file.
        var toRead = rules.SelectMany(w => w.Points.Select(p => p.Path)).Distinct(StringComparer.Ordinal).Count();
        foreach (var (rule, script, version, points) in rules)
        {
            foreach (var (path, line, edges) in points)
            {
                // Each source is read at most once, whichever rule or point asks for it first.
                if (!texts.TryGetValue(path, out var lines))
                {
                    token.ThrowIfCancellationRequested();
                    // texts.Count + 1 is the number of the file about to be read. For example,
                    // with 3 distinct files the steps are 1/3, 2/3 and 3/3.
                    progress?.Invoke(PreviewStepLinks, texts.Count + 1, toRead);
                    var (text, error) = await SourceTextAsync(resolver, path, token);
                    if (error != null)
                        _logger.LogWarning("[CodeDoc] collegamenti di '{Rule}': {Path} non si legge — {Error}",
                            rule.Id, path, error);
                    // An unreadable source is cached as empty text, so its points still get a hash
                    // instead of aborting the whole plan. CRLF is normalised so line numbers match
                    // however the file was saved.
                    texts[path] = lines = (text ?? string.Empty).Replace("\r\n", "\n").Split('\n');
                }
                // The hash covers the text of the linked line plus its edges, and a line past the
                // end of the file hashes as empty. Changing either the line or the edges therefore
                // changes the hash.
                var hash = CodeLinkDocs.FactHash(line <= lines.Length ? lines[line - 1] : string.Empty, edges);
                var doc = script.LinkDocs.FirstOrDefault(d => d.Path == path && d.Line == line);
                var why = CodeLinkDocs.Why(doc, hash, version);
                // A null reason means the stored description already matches this hash and prompt
                // version, so the point is not queued.
                if (why != null)
                    result.Add((rule, new CodeLinkPoint
                    {
                        RuleId = rule.Id, Path = path, Line = line,
                        Excerpt = CodeLinkDocs.Excerpt(lines, line), FactHash = hash, PromptVersion = version, Why = why,
                    }, edges));
            }
        }
        return result;
    }

    /// <summary>
    /// Maps a path under .mde-code back to its source. For example, .mde-code/src/a.cs.ast.ttl
    /// becomes src/a.cs, with both the folder prefix and the compound suffix removed.
    /// </summary>
    private static string SourceOf(string projectPath, string astScriptPath)
    {
        // .ast.ttl è il suffisso composto: la sorgente è tutto ciò che sta prima.
        var rel = CodeGraphPaths.ToProjectRelative(projectPath, astScriptPath);
        var folder = ".mde-code/";
        return rel.Substring(folder.Length, rel.Length - folder.Length - ".ast.ttl".Length);
    }

    /// <summary>Chiude la traccia nello stato dato. Non rilancia: la si scrive anche se l'analisi è già finita.</summary>
    private async Task CloseRunAsync(string projectPath, CodeDescriptionRun? run, string status, string? error)
    {
        if (run == null) return;
        run.Status = status;
        run.Error = error;
        // CancellationToken.None is used so the run is still recorded as closed after the analysis
        // itself was cancelled.
        try { await SaveRunAsync(projectPath, run, CancellationToken.None); }
        catch (Exception e)
        {
            _logger.LogWarning(e, "[CodeDoc] traccia '{Folder}' non chiusa come {Status}: resterà un'interruzione",
                run.ProgramFolder, status);
        }
    }

    /// <summary>Costruisce il piano delle descrizioni: legge analisi e descrizioni, giudica, raggruppa e raccoglie i collegamenti.</summary>
    async Task<DocPlan> BuildPlanAsync(string projectPath, CodeRootResolver resolver, string scriptsFolder,
        bool force, bool review, string promptVersion, bool write,
        Func<string, string, Task>? onSkipped,
        CancellationToken token,
        IReadOnlyDictionary<string, DocFile>? preloaded = null, Action<string, int, int>? progress = null)
    {
        var plan = new DocPlan
        {
            DocFiles = new Dictionary<string, DocFile>(StringComparer.Ordinal),
            Summaries = new ConcurrentDictionary<string, string>(StringComparer.Ordinal),
            Assessment = new CodeDocAssessment(),
            Candidates = new List<CodeDocCandidate>(),
            Prompts = new CodeDocLanguagePrompts(
                CodeLanguageCatalog.ForProject(projectPath),
                PromptSections(projectPath, "mde-code-doc")),
        };
        // Le fasi, a parte le descrizioni: in un filato lunghissimo si capisce dove va male.
        var clock = Stopwatch.StartNew();
        var times = new List<string>();

        // Descrittori già scontrati con la sorgente: niente da rileggere.
        if (preloaded != null) foreach (var d in preloaded) plan.DocFiles[d.Key] = d.Value;
        // With preloaded descriptors no scan is done. Otherwise the scan is sorted ordinally so
        // that reading order, and the order of everything built from DocFiles, is the same on
        // every run.
        var astPaths = preloaded != null
            ? new List<string>()
            : Directory.EnumerateFiles(scriptsFolder, "*.ast.ttl", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal).ToList();
        var read = 0;
        foreach (var ast in astPaths)
        {
            token.ThrowIfCancellationRequested();
            progress?.Invoke(PreviewStepAst, ++read, astPaths.Count);
            var rel = CodeGraphPaths.ToProjectRelative(projectPath, ast);
            CodeScript scriptFile;
            try { scriptFile = CodeScriptParser.Parse(File.ReadAllText(ast, Encoding.UTF8), rel); }
            catch (CodeScriptFormatException e)
            {
                // A malformed analysis is reported through the callback and left out of the plan
                // entirely, so it gets neither descriptions nor groups.
                if (onSkipped != null) await onSkipped(rel, e.Message);
                continue;
            }
            var docPath = CodeScriptWriter.ScriptPathFor(projectPath, scriptFile.Header.Source, CodeScriptKind.Doc);
            // Entries are keyed by the source named in the script header, so a later script for
            // the same source replaces an earlier one.
            plan.DocFiles[scriptFile.Header.Source] =
                new DocFile { Ast = scriptFile, DocPath = docPath, DocRel = CodeGraphPaths.ToProjectRelative(projectPath, docPath) };
        }
        Phase("lettura delle analisi");

        // Un'analisi illeggibile non ha descrizioni: niente da riallineare, e non va confusa con una perdita.
        var docs = new Dictionary<string, CodeScript?>(StringComparer.Ordinal);
        read = 0;
        foreach (var f in plan.DocFiles.Values)
        {
            token.ThrowIfCancellationRequested();
            progress?.Invoke(PreviewStepDoc, ++read, plan.DocFiles.Count);
            CodeScript? doc = null;
            try { doc = CodeDocPlanner.ReadScriptOrNull(f.DocPath, f.DocRel); }
            catch (CodeScriptFormatException e) { _logger.LogWarning("[CodeDoc] doc esistente non leggibile, si riscrive: {Why}", e.Message); }
            // Realigning only runs on an existing description, and the source text is fetched
            // lazily through the delegate.
            var realigned = doc == null ? 0 : CodeDocPlanner.RealignBodyHashes(f.Ast, doc,
                () => LegacyUtf8Text(resolver, f.Ast.Header.Source));
            plan.Realigned += realigned;
            var trivial = CodeDocPlanner.TrivialDocs(f.Ast, doc, _language.Current, force);
            // DropOrphans changes doc in place. The flag records whether anything was removed,
            // which decides below whether the file must be rewritten.
            var orphaned = doc != null && CodeDocPlanner.DropOrphans(doc, f.Ast) > 0;
            // When realignment is the only change, the file is written here. Otherwise the merge
            // branch below writes it.
            if (write && trivial.Count == 0 && !orphaned && realigned > 0)
                CodeScriptWriter.WriteIfChanged(f.DocPath, CodeScriptWriter.Serialize(doc!));
            if (trivial.Count > 0 || orphaned)
            {
                // The supplement keeps the existing author when there is one, and carries only the
                // generated trivial descriptions.
                var supplement = new CodeScript
                {
                    Header = new CodeScriptHeader
                    {
                        Schema = 3,
                        Kind = CodeScriptKind.Doc,
                        Source = f.Ast.Header.Source,
                        WrittenBy = doc?.Header?.WrittenBy ?? "mdexplorer (metodo banale)",
                        WrittenAt = DateTime.UtcNow.ToString("o"),
                    },
                };
                supplement.SymbolDocs.AddRange(trivial);
                doc = CodeDocPlanner.Merge(doc, supplement);
                // Orphans are pruned again so the merged script is also checked against the
                // current analysis.
                CodeDocPlanner.DropOrphans(doc, f.Ast);
                if (write) CodeScriptWriter.WriteIfChanged(f.DocPath, CodeScriptWriter.Serialize(doc));
                plan.Trivial += trivial.Count;
            }
            docs[f.Ast.Header.Source] = doc;
            // Summaries are published before judging, because Assess looks them up through IdOf.
            if (doc != null) foreach (var sd in doc.SymbolDocs) plan.Summaries[sd.SymbolId] = sd.Summary;
        }
        Phase("lettura delle descrizioni");

        progress?.Invoke(PreviewStepPlan, 0, 0);
        plan.Graph = new CodeDocGraph(plan.DocFiles.Values.Select(f => f.Ast));

        var toReview = new HashSet<string>(StringComparer.Ordinal);
        foreach (var file in plan.DocFiles.Values)
        {
            var doc = docs[file.Ast.Header.Source];
            // Each file is judged with the prompt version for its own language, so a version
            // change in one language only affects files in that language.
            var verdict = CodeDocPlanner.Assess(file.Ast, doc, force, review, IdOf,
                plan.Prompts.VersionFor(promptVersion, file.Ast));
            plan.Candidates.AddRange(verdict.Candidates);
            foreach (var c in verdict.Counts)
                plan.Assessment.Counts[c.Key] = plan.Assessment.Count(c.Key) + c.Value;
            plan.Assessment.BodyUnknown += verdict.BodyUnknown;
            plan.Assessment.Rewritten.UnionWith(verdict.Rewritten);
            foreach (var h in verdict.Followable) plan.Assessment.Followable[h.Key] = h.Value;
            // This records files that need a file-level description, independently of whether any
            // of their symbols are candidates.
            if (CodeDocPlanner.NeedsFileDoc(doc, force)) toReview.Add(file.Ast.Header.Source);
        }
        Phase("giudizio");

        // With force every symbol is already a candidate, so there is nothing left to cascade.
        // Outside review mode, the cascaded candidates are computed but not queued.
        if (!force)
        {
            var spread = CodeDocPlanner.Cascade(plan.Assessment, plan.Graph);
            if (review) plan.Candidates.AddRange(spread);
        }
        plan.Assessment.Candidates.AddRange(plan.Candidates);
        plan.Groups = plan.Graph.Plan(plan.Candidates);

        var withSymbols = new HashSet<string>(
            plan.Groups.Where(g => !g.IsCrossFileCycle).SelectMany(g => g.Sources), StringComparer.Ordinal);
        // A file that needs only a file-level description still needs a group to ask in. It gets
        // one of its own, appended after the planned groups in ordinal order, whose index is its
        // position in the list.
        foreach (var source in toReview.Where(s => !withSymbols.Contains(s)).OrderBy(x => x, StringComparer.Ordinal))
            plan.Groups.Add(new CodeDocGroup
            {
                Index = plan.Groups.Count,
                Level = 0,
                Sources = new[] { source },
                // Il giro ha dove annotarsi solo se questo gruppo ha candidati: qui non ce ne sono.
                Candidates = Array.Empty<CodeDocCandidate>(),
                DependsOn = Array.Empty<int>(),
            });

        plan.AskFileIn = new Dictionary<int, string>();
        foreach (var source in toReview)
        {
            // The file-level question goes to the last non-cycle group led by that file. For
            // example, if groups 2 and 5 both start with a.cs, it is asked in 5.
            var home = plan.Groups.LastOrDefault(g => !g.IsCrossFileCycle && g.Sources[0] == source);
            if (home != null) plan.AskFileIn[home.Index] = source;
        }
        Phase("cascata e piano");

        plan.Links = await LinkPointsAsync(projectPath, resolver, plan.DocFiles.Values.Select(f => f.Ast.Header.Source), token, progress);
        Phase("collegamenti delle regole");

        _logger.LogInformation("[CodeDoc] piano delle descrizioni di {Files} file ({Mode}): {Times}",
            plan.DocFiles.Count, write ? "giro" : "anteprima", string.Join(", ", times));
        // Graph warnings are capped at LinkPointsPerQuestion so a large graph does not flood the
        // log.
        foreach (var warning in plan.Graph.Warnings.Take(LinkPointsPerQuestion))
            _logger.LogWarning("[CodeDoc] {Warning}", warning);
        if (plan.Realigned > 0)
            _logger.LogInformation("[CodeDoc] {Count} descrizioni con l'impronta del corpo letta in UTF-8 da un file che non lo è: riallineate, il corpo è lo stesso{Where}",
                plan.Realigned, write ? "" : " (solo nel conto: si scrivono al prossimo giro)");
        return plan;

        void Phase(string name)
        {
            // Each entry holds only the time since the previous phase, because the clock restarts
            // after every entry.
            times.Add($"{name} {clock.ElapsedMilliseconds} ms");
            clock.Restart();
        }

        // Returns the existing summary for a symbol, or null if it has none yet.
        string? IdOf(string symbolId) => plan.Summaries.TryGetValue(symbolId, out var summary) ? summary : null;
    }

    /// <summary>
    /// Il testo di una sorgente che non è UTF-8 valido, letto comunque in UTF-8.
    /// Null se la sorgente non si trova o se è UTF-8 valido.
    /// </summary>
    private static string? LegacyUtf8Text(CodeRootResolver resolver, string source)
    {
        string file;
        // A source the resolver cannot map, or a file that is missing, yields null. The caller
        // then does no realignment for that file.
        try { file = resolver.Resolve(source); } catch (InvalidOperationException) { return null; }
        if (!File.Exists(file)) return null;
        // If the strict decoder succeeds the file is valid UTF-8, so there is nothing to realign
        // and null is returned.
        try { StrictUtf8.GetString(File.ReadAllBytes(file)); return null; } catch (DecoderFallbackException) { }
        // A lenient UTF-8 read turns the invalid bytes into replacement characters, giving the
        // text that the old body hashes were computed from.
        return File.ReadAllText(file, Encoding.UTF8);
    }
}
