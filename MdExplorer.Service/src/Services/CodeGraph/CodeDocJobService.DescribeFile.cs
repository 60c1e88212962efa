/*
 * Describes one source file's symbols: the candidates are split into pieces, the language model is
 * asked about each piece, and the accepted descriptions are parsed and merged into the existing
 * doc script, which is then written and reloaded through the store. Pieces that are too long are
 * skipped and recorded, model failures are collected while the loop goes on, and cancellation
 * propagates. With askFile set, the file-level request and the tree of already documented symbols
 * go only with the first piece that gets a prompt. The returned FileResult carries counts, the
 * first rejection and either an error or the load outcome.
 */
using MdExplorer.Features.Services;
using MdExplorer.Features.Services.CodeGraph;
using Microsoft.Extensions.Logging;

namespace MdExplorer.Services.CodeGraph;

public sealed partial class CodeDocJobService : ICodeDocJobService
{
    private async Task<FileResult> DescribeFileAsync(
        string projectPath,
        MdExplorer.Features.Services.CodeGraph.CodeRootResolver resolver,
        MdExplorer.Features.Services.CodeGraph.CodeScript ast,
        IReadOnlyList<MdExplorer.Features.Services.CodeGraph.CodeDocCandidate> candidates,
        MdExplorer.Features.Services.CodeGraph.CodeScript existing,
        string docPath,
        MdExplorer.Utilities.MarkAgentEngine engine,
        string? model,
        string skillBody,
        string writtenBy,
        CancellationToken token,
        bool askFile)
    {
        var result = new FileResult();
        // A read error ends the method before any prompt, so no doc file is touched.
        var (source, readError) = await SourceTextAsync(resolver, ast.Header.Source, token);
        if (readError is not null)
        {
            result.Error = readError;
            return result;
        }
        // The skill body is replaced by a version built from the project's language catalog and
        // its "mde-code-doc" prompt sections, for this script.
        skillBody = new CodeDocLanguagePrompts(CodeLanguageCatalog.ForProject(projectPath), PromptSections(projectPath, "mde-code-doc")).BodyFor(skillBody, [ast]);

        var current = existing;
        var described = 0;
        var failed = new List<string>();
        var filesRead = false;
        // Holds only internal, describable symbols that already have a doc in existing, ordered by
        // start line, with a missing line counted as 0. It is null when askFile is false.
        var fileTree = askFile
            ? ast.Symbols
                .Where(s => !s.IsExternal && CodeDocPlanner.IsDescribable(s.Kind))
                .Select(s => (S: s, Doc: existing?.SymbolDocs.FirstOrDefault(x => x.SymbolId == s.Id)))
                .Where(x => x.Doc is not null)
                .OrderBy(x => x.S.LineStart ?? 0)
                .Select(x => new CodeDocCall
                {
                    Id = x.S.Id,
                    External = false,
                    QualifiedName = x.S.QualifiedName,
                    Signature = x.S.Signature,
                    Summary = x.Doc!.Summary
                })
                .ToList()
            : null;
        foreach (var (pieceCandidates, request) in CodeDocPlanner.Pieces(source, candidates, ast, askFile))
        {
            List<string> rejected;
            token.ThrowIfCancellationRequested();
            var outsized = CodeDocPlanner.TooLong(request, pieceCandidates);
            if (outsized is not null)
            {
                _logger.LogWarning("[CodeDoc] {File}: {Why}", ast.Header.Source, outsized);
                // Only the first too-long reason is kept for the result.
                result.TooLong ??= outsized;
                continue;
            }
            // With askFile true and pieces A (too long), B and C, piece B gets file true and C
            // gets false. The flag stays set even if the model call for B then fails.
            var file = askFile && !filesRead;
            filesRead |= file;
            var prompt = CodeDocPlanner.BuildPrompt(skillBody, ast.Header.Source, request, pieceCandidates, _language.Current, file, null, file ? fileTree : null);
            string answer;
            try
            {
                answer = await _llm.AskAsync(projectPath, engine, model, prompt, "code-doc",
                    UiText.Say("le descrizioni del codice si scrivono solo con quello che c'è nella richiesta: righe del simbolo e sintesi delle funzioni chiamate; nessun file si legge né si scrive",
                               "code descriptions are written only from what is in the request: the symbol's lines and the summaries of the called functions; no file is read or written"),
                    token);
            }
            catch (OperationCanceledException)
            {
                // Rethrown so cancellation stops the whole job instead of counting as a failed
                // group.
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[CodeDoc] l'AI non ha risposto per {File}", ast.Header.Source);
                failed.Add(ex.Message);
                continue;
            }
            var parsed = CodeDocPlanner.ParseAnswer(answer, ast.Header.Source, pieceCandidates, writtenBy, out rejected, file);
            result.Rejected += rejected.Count;
            result.FirstRejected ??= rejected.FirstOrDefault();
            foreach (var why in rejected)
                _logger.LogWarning("[CodeDoc] {File}: risposta scartata — {Why}", ast.Header.Source, why);
            described += CodeDocPlanner.CountDescribed(parsed, pieceCandidates);
            // Merging starts from existing, so each later piece adds onto what earlier pieces
            // produced.
            current = CodeDocPlanner.Merge(current, parsed);
        }

        // The error follows a fixed precedence: a too-long reason first, then the first model
        // failure, then "no valid description" with the first rejection appended.
        if (current is null || described == 0)
        {
            result.Error = result.TooLong
                ?? (failed.Count > 0 ? UiText.Say("l'AI non ha risposto: ", "the AI did not answer: ") + failed[0]
                    : UiText.Say("nessuna descrizione valida nella risposta", "no valid description in the answer") + (result.FirstRejected is null ? string.Empty : ": " + result.FirstRejected));
            return result;
        }
        CodeDocPlanner.DropOrphans(current, ast);
        CodeScriptWriter.WriteIfChanged(docPath, CodeScriptWriter.Serialize(current));
        // Reloading makes the result report what the store actually loaded from the written file.
        var loaded = await _store.LoadScriptAsync(projectPath, docPath, token);
        result.Described = described;
        result.Loaded = loaded.Loaded;
        result.LoadError = loaded.Error;
        // Failed groups after at least one success are only logged and do not set an error.
        if (failed.Count > 0)
            _logger.LogWarning("[CodeDoc] {File}: {Failed} gruppi senza risposta", ast.Header.Source, failed.Count);
        return result;
    }
}
