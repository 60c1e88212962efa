/*
 * Describes one planned group of source files with the AI and merges the answers into each file's
 * documentation script. Every source is read first, then the text is split into pieces. A
 * cross-file cycle becomes one combined piece. Each piece is sent with context built from the
 * summaries of the functions it calls. The reply is parsed into symbol, parameter, call-resolution
 * and file docs, stamped with the hashes and prompt version used for that candidate. The docs are
 * routed back to their own source, merged under the shared write gate, and their summaries are
 * published into the shared dictionary for later groups.
 */
using System.Collections.Concurrent;
using MdExplorer.Features.Services;
using MdExplorer.Features.Services.CodeGraph;
using MdExplorer.Utilities;
using Microsoft.Extensions.Logging;

namespace MdExplorer.Services.CodeGraph;

/// <summary>
/// Code Documentation: genera con l'AI la descrizione di funzioni/classi/metodi
/// e la scrive negli script di documentazione.
///
/// L'AI riceve il sorgente dell'elemento e per ogni funzione chiamata la sua sintesi:
/// non apre né scrive file.
/// </summary>
public sealed partial class CodeDocJobService : ICodeDocJobService
{
    // ─────────────────────────────────────────────────────────────────────────
    // Esecuzione di un gruppo
    // ─────────────────────────────────────────────────────────────────────────

    /// <summary>Scrive la descrizione dei file del gruppo. Il sorgente si divide in pezzi e l'AI
    /// risponde per ciascuno; le risposte si fondono nello script di ogni file e le sintesi restano
    /// a disposizione dei gruppi successivi.</summary>
    private async Task<FileResult> DescribeAsync(string projectPath, CodeRootResolver resolver,
        IReadOnlyDictionary<string, DocFile> docFiles,
        CodeDocLanguagePrompts prompts, string skillBody, string promptVersion,
        ConcurrentDictionary<string, string> summaries, CodeDocGroup group,
        string writtenBy, MarkAgentEngine engine, string? model,
        SemaphoreSlim writeGate, bool askFile, CodeDocGraph graph, CancellationToken token)
    {
        // Collects counts and errors for the whole group; it is returned early, with Error set, as
        // soon as one source cannot be read.
        var file = new FileResult();
        var promptBody = prompts.BodyFor(skillBody,
            group.Sources.Select(s => docFiles[s].Ast));

        var sources = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var source in group.Sources)
        {
            // A single unreadable source stops the group before any AI call, so nothing is written
            // for any of its files.
            var (text, error) = await SourceTextAsync(resolver, source, token);
            if (error != null)
            {
                file.Error = error;
                return file;
            }
            sources[source] = text!;
        }

        var scope = new DescribeScope { docFiles = docFiles, prompts = prompts, promptVersion = promptVersion,
            seen = new(StringComparer.Ordinal), summaries = summaries, graph = graph };   // sintesi lette una volta nel giro
        // Context is stored on the scope in the same statement, so it is in place before the hash
        // and prompt-version maps are built. ToDictionary throws if two candidates share a symbol
        // id.
        var context = scope.context = group.Candidates.ToDictionary(c => c.Symbol.Id, scope.ContextOf, StringComparer.Ordinal);
        var contextHashById = group.Candidates.ToDictionary(c => c.Symbol.Id, scope.ContextHashOf, StringComparer.Ordinal);
        var promptVersionById = group.Candidates.ToDictionary(c => c.Symbol.Id, scope.PromptVersionOf, StringComparer.Ordinal);
        var symbolsById = group.Candidates.ToDictionary(c => c.Symbol.Id, c => c.Symbol, StringComparer.Ordinal);
        // A cycle over a.cs and b.cs is shown as "a.cs + b.cs". Otherwise the first source is
        // used, and it is also the key into sources and docFiles below.
        var displayName = group.IsCrossFileCycle ? string.Join(" + ", group.Sources) : group.Sources[0];

        // A cycle yields exactly one piece holding all candidates and their combined source. A
        // single file is split by Pieces.
        var pieces = group.IsCrossFileCycle
            ? new List<(IReadOnlyList<CodeDocCandidate>, string)> { (group.Candidates, CodeDocPlanner.CycleSource(sources, group.Candidates, group.Sources.ToDictionary(s => s, s => docFiles[s].Ast, StringComparer.Ordinal))) }
            : CodeDocPlanner.Pieces(sources[displayName], group.Candidates, docFiles[displayName].Ast, askFile);

        var calls = askFile && !group.IsCrossFileCycle
            ? docFiles[displayName].Ast.Symbols.Where(scope.IsContextCall)
                                               .OrderBy(s => s.LineStart ?? 0).Select(scope.ToCall).ToList()
            : null;

        var docs = new List<ScriptSymbolDoc>();
        var paramDocs = new List<ScriptParameterDoc>();
        var resolutions = new List<ScriptCallResolution>();
        ScriptFileDoc? fileDoc = null;
        var described = 0;
        var failed = new List<string>();
        var fileQuestionDone = false;

        foreach (var (candidates, sourceText) in pieces)
        {
            token.ThrowIfCancellationRequested();
            // An oversized piece is skipped without an AI call, and only the first reason is kept
            // in TooLong. It is checked before wantFile, so a skipped piece does not use up the
            // file question.
            var tooLong = CodeDocPlanner.TooLong(sourceText, candidates);
            if (tooLong != null)
            {
                _logger.LogWarning("[CodeDoc] {File}: {Why}", displayName, tooLong);
                if (file.TooLong == null)
                    file.TooLong = tooLong;
                continue;
            }

            // The file question goes only to the first piece that reaches prompt building. With
            // three pieces where the first is too long, the second gets it and the third does not.
            var wantFile = askFile && !fileQuestionDone;
            fileQuestionDone |= wantFile;
            var prompt = CodeDocPlanner.BuildPrompt(promptBody, displayName, sourceText, candidates,
                                                    _language.Current, wantFile, context,
                                                    wantFile ? calls : null);
            string reply;
            try
            {
                reply = await _llm.AskAsync(projectPath, engine, model, prompt, "code-doc",
                    UiText.Say("le descrizioni del codice si scrivono solo con quello che c'è nella richiesta: righe del simbolo e sintesi delle funzioni chiamate; nessun file si legge né si scrive",
                               "code descriptions are written only from what is in the request: the symbol's lines and the summaries of the called functions; no file is read or written"),
                    token);
            }
            catch (OperationCanceledException)
            {
                // Cancellation propagates. Any other failure is recorded and only this piece is
                // skipped, so later pieces are still asked.
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[CodeDoc] l'AI non ha risposto per {File}", displayName);
                failed.Add(ex.Message);
                continue;
            }

            // Rejected parts of the answer come back in issues. Ambiguous call sites are looked up
            // in the graph by path and line.
            var parsed = CodeDocPlanner.ParseAnswer(reply, displayName, candidates, writtenBy, out var issues,
                                                    wantFile, (path, line) => graph.AmbiguousAt(path, line));
            file.Rejected += issues.Count;
            file.FirstRejected ??= issues.FirstOrDefault();
            foreach (var problem in issues)
                _logger.LogWarning("[CodeDoc] {File}: risposta scartata — {Why}", displayName, problem);
            described += CodeDocPlanner.CountDescribed(parsed, candidates);

            var missing = new List<string>();
            // Parameters-only candidates are left out of the completeness check. The resulting
            // list is only logged, at most ten entries, and does not change what gets written.
            foreach (var candidate in candidates.Where(c => !c.ParametersOnly))
            {
                var doc = parsed.SymbolDocs.FirstOrDefault(d => d.SymbolId == candidate.Symbol.Id);
                if (doc == null)
                {
                    missing.Add(candidate.Symbol.QualifiedName + ": non descritto");
                    continue;
                }
                var lacks = CodeDocPlanner.WhatIsMissing(candidate.Symbol, candidate.Parameters, doc, parsed);
                if (lacks.Count > 0)
                    missing.Add(candidate.Symbol.QualifiedName + ": manca " + string.Join(", ", lacks));
            }
            if (missing.Count > 0)
                _logger.LogWarning("[CodeDoc] {File}: risposta incompleta, {Count} simboli da rifare — {List}",
                    displayName, missing.Count, string.Join("; ", missing.Take(10)));

            // Each parsed doc is stamped with the body hash, context hash and prompt version of
            // its candidate, looked up by the doc's symbol id.
            foreach (var doc in parsed.SymbolDocs)
            {
                doc.BodyHash = symbolsById[doc.SymbolId].BodyHash;
                doc.ContextHash = contextHashById[doc.SymbolId];
                doc.PromptVersion = promptVersionById[doc.SymbolId];
            }
            docs.AddRange(parsed.SymbolDocs);
            paramDocs.AddRange(parsed.ParameterDocs);
            resolutions.AddRange(parsed.CallResolutions);
            // When several pieces return a file doc, only the first one is kept.
            fileDoc ??= parsed.FileDoc;
        }

        // With nothing described, the error is chosen in this order: the too-long reason, then the
        // first AI failure, then the generic no-valid-description text plus the first rejected
        // reason. All non-parameters-only candidates are reported undescribed and no script is
        // touched.
        if (described == 0)
        {
            file.Error = file.TooLong
                ?? (failed.Count > 0 ? $"{UiText.Say("l'AI non ha risposto: ", "the AI did not answer: ")}{failed[0]}" : null)
                ?? (UiText.Say("nessuna descrizione valida nella risposta", "no valid description in the answer") + (file.FirstRejected != null ? ": " + file.FirstRejected : string.Empty));
            file.Undescribed = group.Candidates.Where(c => !c.ParametersOnly)
                                               .Select(c => c.Symbol.QualifiedName).ToList();
            return file;
        }

        // Maps each candidate id to its source, so docs are split per file. Docs whose id is not a
        // candidate fail TryGetValue and are dropped.
        var sourceOf = group.Candidates.ToDictionary(c => c.Symbol.Id, c => c.Source, StringComparer.Ordinal);
        foreach (var source in group.Sources)
        {
            var fd = docFiles[source];

            var skeleton = new CodeScript
            {
                Header = new CodeScriptHeader
                {
                    Schema = 3,
                    Kind = CodeScriptKind.Doc,
                    Source = source,
                    WrittenBy = writtenBy,
                    WrittenAt = DateTime.UtcNow.ToString("o"),
                },
            };
            skeleton.SymbolDocs.AddRange(docs.Where(d => sourceOf.TryGetValue(d.SymbolId, out var s) && s == source));
            skeleton.ParameterDocs.AddRange(paramDocs.Where(d => sourceOf.TryGetValue(d.SymbolId, out var s) && s == source));
            skeleton.CallResolutions.AddRange(resolutions.Where(d => sourceOf.TryGetValue(d.SourceId, out var s) && s == source));
            // Only a single-file group carries the file doc; the skeletons of a cycle never do.
            if (!group.IsCrossFileCycle)
                skeleton.FileDoc = fileDoc;

            // A source with nothing new is skipped and its existing script stays as it is.
            if (skeleton.SymbolDocs.Count == 0 && skeleton.ParameterDocs.Count == 0
                && skeleton.CallResolutions.Count == 0 && skeleton.FileDoc == null)
                continue;

            // Un solo scrittore alla volta: il merge sul doc dello stesso file non si sovrappone.
            await writeGate.WaitAsync(token);
            try
            {
                CodeScript? existing = null;
                // An existing script that fails to parse is treated as absent, so the merge starts
                // from the skeleton alone and the file is rewritten.
                try { existing = CodeDocPlanner.ReadScriptOrNull(fd.DocPath, fd.DocRel); }
                catch (CodeScriptFormatException ex)
                {
                    _logger.LogWarning("[CodeDoc] doc esistente non leggibile, si riscrive: {Why}", ex.Message);
                }
                // Merges the new docs into the old script, removes entries whose symbols are no
                // longer in the current AST, and writes only if the serialized text changed.
                var merged = CodeDocPlanner.Merge(existing, skeleton);
                CodeDocPlanner.DropOrphans(merged, fd.Ast);
                CodeScriptWriter.WriteIfChanged(fd.DocPath, CodeScriptWriter.Serialize(merged));
            }
            finally { writeGate.Release(); }

            // Summaries are published only after the write and only for this source's docs,
            // overwriting earlier entries for the same id.
            foreach (var doc in skeleton.SymbolDocs)
                summaries[doc.SymbolId] = doc.Summary;
        }

        file.Described = described;
        // A candidate counts as undescribed when no piece returned a doc for its id.
        file.Undescribed = group.Candidates.Where(c => !c.ParametersOnly)
                                           .Where(c => !docs.Any(d => d.SymbolId == c.Symbol.Id))
                                           .Select(c => c.Symbol.QualifiedName).ToList();
        if (resolutions.Count > 0)
            _logger.LogInformation("[CodeDoc] {File}: {Count} chiamate ambigue risolte dall'LLM", displayName, resolutions.Count);
        // This counts pieces the AI did not answer, not symbols.
        if (failed.Count > 0)
            _logger.LogWarning("[CodeDoc] {File}: {Failed} gruppi senza risposta", displayName, failed.Count);
        return file;
    }

}
