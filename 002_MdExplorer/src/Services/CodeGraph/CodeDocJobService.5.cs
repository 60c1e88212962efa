using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using Markdig.Parsers;
using MdExplorer.Features.Services.CodeGraph;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MdExplorer.Features.Services;
using MdExplorer.Service.Hubs;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;

namespace MdExplorer.Services.CodeGraph;

public sealed partial class CodeDocJobService : ICodeDocJobService
{
    private sealed partial class JobRun
    {
        // Una domanda del piano: parte solo se nessuna delle domande da cui dipende è rimasta
        // senza descrizioni, e alla fine aggiorna l’avanzamento, il salvataggio e lo scarico.
        internal async Task RunGroupAsync(CodeDocGroup group)
        {
            var ct = failFast.Token;
            var done = false;
            var label = FileLabel(group);
            var sw = Stopwatch.StartNew();

            int blocker;
            lock (sync)
            {
                readyNow.Remove(group.Index);
                // -1 means no prerequisite is left without descriptions. runningSince is set only
                // for a group that really starts.
                blocker = group.DependsOn.FirstOrDefault(d => notDescribed[d], -1);
                if (blocker < 0)
                    runningSince[group.Index] = DateTime.UtcNow;
            }

            // Candidates reached by cascade. The log lists at most ten of them.
            var cascade = group.Candidates.Where(c => c.CascadeLevel > 0).ToList();
            if (blocker < 0)
            {
                outer.service._logger.LogInformation(
                    "[CodeDoc] domanda {Index}/{Total} liv {Level} partita: {File} ({Symbols} simboli, {Cascade} a cascata, dipende da {Deps}){CascadeList}",
                    group.Index + 1, groups.Count, group.Level, label, group.Candidates.Count, cascade.Count,
                    group.DependsOn.Count,
                    cascade.Count == 0
                        ? string.Empty
                        : " — " + string.Join("; ", cascade.Take(10).Select(c =>
                            $"{c.Symbol.QualifiedName} ← {c.CascadeFrom} (cascata liv {c.CascadeLevel})")));
            }

            try
            {
                if (blocker >= 0)
                {
                    lock (sync)
                    {
                        // A blocked group is marked too, so its own dependents are skipped in
                        // turn.
                        notDescribed[group.Index] = true;
                        blockedCount++;
                        progress.FilesFailed++;
                    }

                    var reason = UiText.Say(
                        $"non avviata: dipende dalla richiesta {blocker + 1} ({FileLabel(groups[blocker])}), rimasta senza descrizioni; «Riprendi» le ripete entrambe",
                        $"not started: it depends on request {blocker + 1} ({FileLabel(groups[blocker])}), left without descriptions; «Resume» repeats both");
                    outer.service._logger.LogWarning(
                        "[CodeDoc] domanda {Index}/{Total} NON partita: {File} — dipende dalla {Blocker} rimasta senza descrizioni",
                        group.Index + 1, groups.Count, label, blocker + 1);
                    await outer.service.SendAsync(outer.connectionId,
                        new { phase = "file-blocked", file = label, detail = reason });
                    return;
                }

                await outer.service.SendAsync(outer.connectionId, new
                {
                    phase = "describing",
                    file = label,
                    fileIndex = group.Index + 1,
                    fileTotal = groups.Count,
                    level = group.Level,
                    symbols = group.Candidates.Count,
                    cascade = cascade.Count,
                    cascadeFrom = cascade.Select(c => c.CascadeFrom).Distinct(StringComparer.Ordinal).Take(3).ToList()
                });

                // Only whether an entry exists for this index is passed on.
                askFileIn.TryGetValue(group.Index, out var asked);
                var result = await outer.service.DescribeGroupAsync(
                    outer.projectPath, resolver, group, docFiles, graph, summaries, writeGate,
                    asked != null, outer.engine, outer.model, outer.skillBody, writtenBy,
                    outer.promptVersion, plan.Prompts, ct);

                // Rejected lines are counted even when the request reports an error.
                lock (sync)
                    rejectedTotal += result.Rejected;

                if (result.Error != null)
                {
                    lock (sync)
                    {
                        progress.FilesFailed++;
                        failedCount++;
                        notDescribed[group.Index] = true;
                    }

                    outer.service._logger.LogWarning(
                        "[CodeDoc] domanda {Index}/{Total} FALLITA in {Seconds:0.0} s: {File} — {Error}",
                        group.Index + 1, groups.Count, sw.Elapsed.TotalSeconds, label, result.Error);
                    await outer.service.SendAsync(outer.connectionId,
                        new { phase = "file-failed", file = label, detail = result.Error });
                    return;
                }

                lock (sync)
                {
                    files++;
                    described += result.Described;
                    progress.FilesDescribed = files;
                    progress.SymbolsDescribed = described;
                    run.FilesDescribed++;
                }
                // done is set before the check for undescribed symbols, so a partial file is
                // counted as described and saved, and also counted in FilesFailed.
                done = true;

                outer.service._logger.LogInformation(
                    "[CodeDoc] domanda {Index}/{Total} finita in {Seconds:0.0} s: {File} ({Described} descritti, {Rejected} righe scartate)",
                    group.Index + 1, groups.Count, sw.Elapsed.TotalSeconds, label, result.Described, result.Rejected);
                await outer.service.SendAsync(outer.connectionId, new
                {
                    phase = "file-done",
                    file = label,
                    described = result.Described,
                    rejected = result.Rejected,
                    loaded = result.Loaded,
                    error = result.LoadError
                });

                // Any symbol left without a summary marks the whole group, so every group
                // depending on it will be blocked.
                if (result.Undescribed.Count > 0)
                {
                    lock (sync)
                    {
                        notDescribed[group.Index] = true;
                        partialCount++;
                        progress.FilesFailed++;
                    }

                    outer.service._logger.LogWarning(
                        "[CodeDoc] domanda {Index}/{Total} a metà: {File} — {Count} simboli senza sintesi: {List}",
                        group.Index + 1, groups.Count, label, result.Undescribed.Count,
                        string.Join(", ", result.Undescribed.Take(10)));

                    // The client sees five names and the log ten. TooLong, when set, is appended.
                    var firstFive = string.Join(", ", result.Undescribed.Take(5));
                    var detail = UiText.Say(
                            $"{result.Undescribed.Count} simboli senza descrizione ({firstFive}): chi dipende da questa domanda non parte",
                            $"{result.Undescribed.Count} symbols without a description ({firstFive}): what depends on this question does not start")
                        + (result.TooLong != null ? " — " + result.TooLong : string.Empty);
                    await outer.service.SendAsync(outer.connectionId,
                        new { phase = "file-failed", file = label, detail });
                }
            }
            finally
            {
                // This block runs on every exit, including blocked and failed groups, so
                // doneCount, finished and low always advance.
                var flushNow = false;
                bool save;
                lock (sync)
                {
                    runningSince.Remove(group.Index);
                    doneCount++;
                    run.QuestionsDone = doneCount;
                    finished[group.Index] = true;
                    // Groups finish out of order, so low is the first index not yet finished. With
                    // 0, 1 and 3 finished, low is 2; once 2 finishes it jumps to 4.
                    while (low < groups.Count && finished[low])
                        low++;

                    run.FileIndex = low;
                    progress.FileIndex = low;
                    // Running files show as their last path segment, ordered by index. With none
                    // running, the full path of the first unfinished group is shown; when all are
                    // finished it is null.
                    run.CurrentFile = runningSince.Count > 0
                        ? string.Join(", ", runningSince.Keys.OrderBy(k => k)
                            .Select(k => groups[k].Sources[0].Split('/').Last()))
                        : low < groups.Count ? groups[low].Sources[0] : null;
                    progress.CurrentFile = run.CurrentFile;

                    // Every described file is saved. Blocked or failed ones are saved only once
                    // per 100.
                    save = done || ++sinceSave >= 100;
                    if (save)
                        sinceSave = 0;

                    // Flush after FlushEvery finished groups or five minutes since the last flush.
                    // CompareExchange lets one flush run at a time; if another is running, the
                    // counters stay as they are and a later finisher tries again.
                    if (++sinceFlush >= FlushEvery || DateTime.UtcNow - lastFlush > TimeSpan.FromMinutes(5))
                    {
                        if (Interlocked.CompareExchange(ref flushing, 1, 0) == 0)
                        {
                            flushNow = true;
                            sinceFlush = 0;
                            lastFlush = DateTime.UtcNow;
                        }
                    }
                }

                // Saving and flushing happen outside the lock so other groups are not held up by
                // the I/O.
                if (save && !ct.IsCancellationRequested)
                    await outer.service.SaveRunAsync(outer.projectPath, run, ct);

                if (flushNow)
                {
                    try
                    {
                        if (!ct.IsCancellationRequested)
                            await FlushAsync(false, ct);
                    }
                    finally
                    {
                        // Reset even when FlushAsync throws, otherwise no later flush could ever
                        // start.
                        Interlocked.Exchange(ref flushing, 0);
                    }
                }
            }
        }
    }

    private sealed class GroupTask
    {
        public Task[] deps = [];
        public CodeDocGroup group = null!;
        public JobRun job = null!;

        // Attende le domande da cui dipende, poi un posto libero; il primo errore ferma tutto.
        internal async Task RunAsync()
        {
            try
            {
                // Dependency tasks never throw, since RunAsync catches everything. Whether a
                // prerequisite produced descriptions is checked later through notDescribed.
                await Task.WhenAll(deps);
                lock (job.sync)
                    job.readyNow.Add(group.Index);

                // The slot is taken only after the prerequisites finish, so waiting groups never
                // hold one. Once failFast is cancelled, this wait ends with
                // OperationCanceledException, which is ignored.
                await job.slots.WaitAsync(job.failFast.Token);
                try
                {
                    // Released only when the slot was acquired, because the wait sits outside this
                    // try.
                    await job.RunGroupAsync(group);
                }
                finally
                {
                    job.slots.Release();
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                lock (job.sync)
                    job.firstFailure ??= ex;
                job.failFast.Cancel();
            }
        }
    }

    private sealed class LinkNaming
    {
        public string writtenBy = null!;
        public Dictionary<string, CodeSymbolView> symbols = null!;

        internal string NameOf(string id)
        {
            // Unknown ids are shown as they are. A summary, when present, follows the name in «».
            if (!symbols.TryGetValue(id, out var symbol))
                return id;

            return symbol.QualifiedName + (symbol.Summary != null ? " («" + symbol.Summary + "»)" : string.Empty);
        }

        internal CodeLinkPoint ToLinkPoint((CodeEnrichmentRule Rule, CodeLinkPoint Point, List<ScriptEdge> Edges) l) => new()
        {
            RuleId = l.Point.RuleId,
            Path = l.Point.Path,
            Line = l.Point.Line,
            Excerpt = l.Point.Excerpt,
            FactHash = l.Point.FactHash,
            PromptVersion = l.Point.PromptVersion,
            Why = l.Point.Why,
            Links = l.Edges.Select(EdgeText).Distinct(StringComparer.Ordinal).Take(5).ToList()
        };

        internal string EdgeText(ScriptEdge e) => NameOf(e.SourceId) + " → " + NameOf(e.TargetId);
    }

    private sealed class LinkDocs
    {
        public Dictionary<string, CodeLinkPoint> byKey = null!;
        public LinkNaming naming = null!;

        internal ScriptLinkDoc ToLinkDoc((string Key, string Summary) a) => new()
        {
            Path = byKey[a.Key].Path,
            Line = byKey[a.Key].Line,
            Summary = a.Summary,
            WrittenBy = naming.writtenBy,
            WrittenAt = DateTime.UtcNow.ToString("o"),
            FactHash = byKey[a.Key].FactHash,
            PromptVersion = byKey[a.Key].PromptVersion
        };
    }

    private sealed class PlanScope
    {
        public CodeRootResolver resolver = null!;
        public List<string> times = null!;
        public Stopwatch clock = null!;
        public DocPlan plan = null!;
        public HashSet<string> withSymbols = null!;

        // Misura un passo della generazione.
        internal void Timed(string step)
        {
            // Elapsed since the previous step, because the clock restarts each time.
            times.Add($"{step} {clock.Elapsed.TotalSeconds:0.0} s");
            clock.Restart();
        }

        internal string? SummaryOf(string id) => plan.Summaries.TryGetValue(id, out var s) ? s : null;

        internal string ContextHashOf(string id) => plan.Graph.ContextHash(id, SummaryOf);

        internal bool LacksSymbols(string x) => !withSymbols.Contains(x);
    }

    private sealed class FileScope
    {
        public DocFile f = null!;
        public PlanScope scope = null!;

        internal string LegacyText() => LegacyUtf8Text(scope.resolver, f.Ast.Header.Source);
    }

    private sealed class DescribeScope
    {
        public IReadOnlyDictionary<string, DocFile> docFiles = null!;
        public CodeDocLanguagePrompts prompts = null!;
        public string? promptVersion;
        public Dictionary<string, string?> seen = null!;
        public ConcurrentDictionary<string, string> summaries = null!;
        public CodeDocGraph graph = null!;
        public Dictionary<string, CodeDocPlanner.SymbolContext> context = null!;
        public Dictionary<string, string> sourceOf = null!;

        internal CodeScript AstOf(string x) => docFiles[x].Ast;

        internal string PromptVersionOf(CodeDocCandidate c) => prompts.VersionFor(promptVersion, docFiles[c.Source].Ast);

        // La sintesi letta una volta sola: la stessa per il contesto e per la sua impronta.
        internal string? SeenSummary(string id)
        {
            // A missing summary is cached as null too, so a summary added later is not seen by
            // this scope.
            if (!seen.TryGetValue(id, out var summary))
                seen[id] = summary = summaries.TryGetValue(id, out var s) ? s : null;
            return summary;
        }

        internal CodeDocPlanner.SymbolContext ContextOf(CodeDocCandidate c) => new()
        {
            Calls = graph.CallsOf(c.Symbol.Id, SeenSummary),
            Members = graph.MembersOf(c.Symbol.Id, SeenSummary),
            Jumps = graph.JumpsOf(c.Symbol.Id)
        };

        internal string ContextHashOf(CodeDocCandidate c) => graph.ContextHash(c.Symbol.Id, SeenSummary);

        internal CodeScript SourceAstOf(string x) => docFiles[x].Ast;

        /// <summary>
        /// Only internal, describable symbols that already have a summary and are not in context.
        /// </summary>
        internal bool IsContextCall(ScriptSymbol s) =>
            !s.IsExternal && CodeDocPlanner.IsDescribable(s.Kind) && SeenSummary(s.Id) != null && !context.ContainsKey(s.Id);

        internal CodeDocCall ToCall(ScriptSymbol s) => new()
        {
            QualifiedName = s.QualifiedName,
            Signature = s.Signature,
            Summary = SeenSummary(s.Id)
        };

        /// <summary>
        /// Candidates with ParametersOnly never need a summary. A blank summary counts as missing.
        /// </summary>
        internal bool NeedsSummary(CodeDocCandidate c) =>
            !c.ParametersOnly && string.IsNullOrWhiteSpace(summaries.TryGetValue(c.Symbol.Id, out var s) ? s : null);
    }

    private sealed class CandidateScope
    {
        public CodeDocCandidate c = null!;

        internal bool IsOwnDoc(ScriptSymbolDoc x) => x.SymbolId == c.Symbol.Id;
    }

    private sealed partial class SourceScope
    {
        public string source = null!;
        public DescribeScope scope = null!;
    }
}
