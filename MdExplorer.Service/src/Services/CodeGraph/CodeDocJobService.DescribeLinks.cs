/*
 * Describes code link points with the AI, rule by rule and in batches, and reports progress over
 * the caller's connection. Endpoint symbols are looked up once and shared through a naming helper.
 * Each batch then sends its point count, asks the model, parses the answer, matches entries back
 * to points by key, saves them under the rule and reports. It returns how many points were
 * described and how many were not. A second helper reads a source text from the caller's machine
 * or from local disk.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using MdExplorer.Features.Services;
using MdExplorer.Features.Services.CodeGraph;
using MdExplorer.RemoteProtocol;
using MdExplorer.Utilities;
using Microsoft.Extensions.Logging;
using static MdExplorer.Features.Services.UiText;

namespace MdExplorer.Services.CodeGraph;

public sealed partial class CodeDocJobService : ICodeDocJobService
{

    /// <summary>
    /// Descrive i punti di collegamento regola per regola, a blocchi, e manda l'avanzamento: per ogni blocco
    /// quanti punti passano all'AI, prima di cominciare, e alla fine quanti sono stati descritti o sono rimasti senza descrizione.
    /// </summary>
    private async Task<(int Documented, int Failed)> DescribeLinksAsync(
        string projectPath, MarkAgentEngine engine, string model, string? writtenBy,
        List<(CodeEnrichmentRule Rule, CodeLinkPoint Point, List<ScriptEdge> Edges)> links,
        string connectionId, CancellationToken token)
    {
        // An empty list returns (0, 0) without querying the store or sending any progress.
        if (links.Count == 0) return (0, 0);
        // I titoli leggibili dei due estremi: il sorgente, quando il simbolo si trova nel catalogo.
        var symbols = await _store.SymbolsAsync(projectPath,
            links.SelectMany(l => l.Edges).SelectMany(e => new[] { e.SourceId, e.TargetId }), token);
        // One naming helper serves every group and batch, so the store lookup of every edge's
        // source and target symbols happens only once.
        var naming = new LinkNaming { writtenBy = writtenBy, symbols = symbols };
        int documented = 0, missing = 0;
        // Links are grouped by rule Id, and the rule object is taken from the first link of each
        // group.
        foreach (var group in links.GroupBy(l => l.Rule.Id))
        {
            var rule = group.First().Rule;
            // Each batch becomes one AI question, and the last one can be shorter: with 25 points
            // and a batch size of 10, the sizes are 10, 10 and 5.
            foreach (var batch in group.Chunk(LinkPointsPerQuestion))
            {
                // Cancellation is checked before a batch starts, so no count is sent for a batch
                // that never runs.
                token.ThrowIfCancellationRequested();
                var points = batch.Select(naming.ToLinkPoint).ToList();
                // Il numero dei punti va fuori prima che l'AI lavori.
                await SendAsync(connectionId, new { phase = PreviewStepLinks, rule = rule.Id, points = points.Count });
                _logger.LogInformation("[CodeDoc] collegamenti di '{Rule}': {Count} punti ({Missing} nuovi, {Changed} cambiati)",
                    rule.Id, points.Count, points.Count(p => p.Why == "missing"), points.Count(p => p.Why == "changed"));

                string answer;
                try
                {
                    answer = await _llm.AskAsync(projectPath, engine, model,
                        CodeLinkDocs.BuildPrompt(rule, points, _language.Current),
                        kind: "code-doc",
                        systemPrompt: UiText.Say(
                            "le descrizioni delle relazioni si scrivono solo con quello che c'è nella richiesta; nessun file si legge né si scrive",
                            "relation descriptions are written only from what is in the request; no file is read or written"),
                        token: token);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown so it stops the whole run instead of being counted
                    // as an AI failure.
                    throw;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "[CodeDoc] collegamenti di '{Rule}': l'AI non ha risposto", rule.Id);
                    // A failed question counts every point of the batch as missing, reports it and
                    // moves on. Batches saved earlier are kept.
                    missing += points.Count;
                    await SendAsync(connectionId, new { phase = "file-failed", file = rule.Id, detail = UiText.Say("relazioni: l'AI non ha risposto — ", "relations: the AI did not answer — ") + ex.Message });
                    continue;
                }

                // Rejected parts of the answer are only logged. Their points end up in the
                // not-described count below.
                var parsed = CodeLinkDocs.ParseAnswer(answer, points, out var rejected);
                foreach (var whyNot in rejected)
                    _logger.LogWarning("[CodeDoc] collegamenti di '{Rule}': risposta scartata — {Why}", rule.Id, whyNot);
                // Keys are compared ordinally. ToDictionary throws if two points share a key.
                var byKey = points.ToDictionary(p => p.Key, StringComparer.Ordinal);
                var docs = parsed.Select(new LinkDocs { byKey = byKey, naming = naming }.ToLinkDoc).ToList();
                // Nothing is saved when the answer yields no usable entry.
                if (docs.Count > 0)
                    await _rules.SaveLinkDocsAsync(projectPath, rule.Id, docs, token);
                documented += docs.Count;

                // With 10 points and 7 parsed descriptions, 3 are added to missing and a failure
                // message invites a resume. When all 10 are described, links-done is sent instead.
                var notDocumented = points.Count - docs.Count;
                missing += notDocumented;
                if (notDocumented > 0)
                    await SendAsync(connectionId, new { phase = "file-failed", file = rule.Id,
                        detail = UiText.Say($"relazioni: {notDocumented} punti senza descrizione, «Riprendi» li ripete",
                                            $"relations: {notDocumented} points without a description, «Resume» repeats them") });
                else
                    await SendAsync(connectionId, new { phase = "links-done", rule = rule.Id, described = docs.Count });
            }
        }
        return (documented, missing);
    }

    /// <summary>Il sorgente di una riga, ovunque stia: sul disco, oppure — se è sull'unità del chiamante — sulla sua macchina.</summary>
    private async Task<(string? Content, string? Error)> SourceTextAsync(
        CodeRootResolver resolver, string source, CancellationToken ct)
    {
        // Only InvalidOperationException becomes an error result. Other exceptions reach the
        // caller.
        try
        {
            // La radice del sorgente: quella del chiamante se è una di quelle sue, altrimenti quella del progetto.
            if (resolver.RemoteOf(source) is var (root, rel))
            {
                // A source on one of the caller's roots is read from their machine, and a null
                // text becomes an empty string rather than an error.
                var remote = await _remoteFiles.ReadAsync(root, rel, ct);
                return (remote.Text ?? string.Empty, null);
            }
            // A local file that is not found gives an error naming the resolved path instead of
            // throwing.
            var local = resolver.Resolve(source);
            return File.Exists(local)
                ? (CodeSourceText.Read(local, resolver.EncodingsOf(source)), null)
                : (null, UiText.Say("sorgente non trovato: ", "source not found: ") + local);
        }
        catch (InvalidOperationException ex) { return (null, ex.Message); }
    }
}
