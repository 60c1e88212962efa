/*
 * Runs background jobs that ask a read-only LLM engine to describe the code symbols of one
 * analysed folder, one question (a group of symbols) at a time, following a dependency plan from
 * the bottom up. RunDescribeAsync checks the preconditions synchronously and registers the job;
 * RunDescribeCoreAsync then builds the plan and starts the groups in parallel up to a configured
 * width. Each group waits for the groups it depends on. As the job advances it saves a
 * CodeDescriptionRun record, refreshes the store's aggregates from time to time and reports
 * progress over SignalR. The _running and _progress dictionaries are shared between the job and
 * the query methods, which use them to tell live runs from stored ones.
 */
using MdExplorer.Abstractions.DB;
using MdExplorer.Abstractions.Entities.UserDB;
using MdExplorer.Features.Services;
using MdExplorer.Features.Services.CodeGraph;
using MdExplorer.Hubs;
using MdExplorer.Service;
using MdExplorer.Services.LlmSessions;
using MdExplorer.Services.RemoteFolders;
using Ad.Tools.Dal.Extensions;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Diagnostics;
using MdExplorer.Utilities;

namespace MdExplorer.Services.CodeGraph;

public sealed partial class CodeDocJobService : ICodeDocJobService
{
    /// <summary>
    /// Setting read by ReadParallelism: when it is missing, DefaultParallel applies, and a stored
    /// value outside 1..MaxParallel throws instead of being clamped.
    /// </summary>
    public const string ParallelSettingName = "CodeDescriptionParallel";
    public const int DefaultParallel = 3;
    public const int MaxParallel = 8;
    /// <summary>
    /// Compared with sinceFlush, which RunGroupAsync's finally block raises once per finished
    /// group, so a mid-run flush happens after this many finished groups.
    /// </summary>
    public const int FlushEvery = 200;
    public const int FlushEveryMinutes = 5;
    private const string ProgressEvent = "codeDocProgress";
    private const string StatusEvent = "codeDescriptionStatus";
    private const int LinkPointsPerQuestion = 20;
    public const string PreviewStepAst = "analyses";
    public const string PreviewStepDoc = "descriptions";
    public const string PreviewStepPlan = "plan";
    public const string PreviewStepLinks = "links";

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IHubContext<MonitorMDHub> _hub;
    private readonly OneShotReadOnlySession _llm;
    private readonly ICodeGraphStore _store;
    private readonly CodeRuleService _rules;
    private readonly CodeGraphReportWriter _report;
    private readonly ILogger<CodeDocJobService> _logger;
    private readonly IUiLanguage _language;
    private readonly ICodeRootService _roots;
    private readonly RemoteCodeRootFiles _remoteFiles;
    /// <summary>
    /// One job per connection id: TryAdd in RunDescribeAsync refuses a second job, and the core's
    /// finally block removes the entry so the connection can start another.
    /// </summary>
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _running = new();
    /// <summary>
    /// Progress entries are keyed by connection id but looked up by project path and normalized
    /// folder; Running, Stop and the resumable and interrupted queries all read this dictionary.
    /// </summary>
    private readonly ConcurrentDictionary<string, CodeDocJobProgress> _progress = new();
    /// <summary>
    /// Serializes run-record upserts, which are issued both by parallel groups and by the flush, so
    /// two saves never write the store at the same time.
    /// </summary>
    private readonly SemaphoreSlim _saveGate = new(1, 1);

    public CodeDocJobService(IServiceScopeFactory scopeFactory,
        IHubContext<MonitorMDHub> hub,
        OneShotReadOnlySession llm,
        ICodeGraphStore store,
        CodeGraphReportWriter report,
        ICodeRootService roots,
        IUiLanguage language,
        RemoteCodeRootFiles remoteFiles,
        ILogger<CodeDocJobService> logger,
        CodeRuleService rules)
    {
        _roots = roots;
        _rules = rules;
        _remoteFiles = remoteFiles;
        _language = language;
        _scopeFactory = scopeFactory;
        _hub = hub;
        _llm = llm;
        _store = store;
        _report = report;
        _logger = logger;
    }

    /// <summary>
    /// Returns a snapshot list of the live jobs whose project path matches, ignoring case.
    /// </summary>
    public IReadOnlyList<CodeDocJobProgress> Running(string projectPath) =>
        _progress.Values.Where(p => string.Equals(p.ProjectPath, projectPath, StringComparison.OrdinalIgnoreCase)).ToList();

    /// <summary>
    /// Has no effect when the connection has no job; the job's own finally block removes the
    /// entries once cancellation has unwound it.
    /// </summary>
    public void Cancel(string connectionId)
    {
        if (_running.TryGetValue(connectionId, out var cts)) { cts.Cancel(); }
    }

    /// <summary>
    /// Stop finds a job by folder (ordinal match, so the folder must be in normalized form) and
    /// project path. It returns false when there is no such entry or when its source has already
    /// been removed.
    /// </summary>
    public bool Stop(string projectPath, string folder)
    {
        var match = _progress.FirstOrDefault(kv => kv.Value.Folder == folder && string.Equals(kv.Value.ProjectPath, projectPath, StringComparison.OrdinalIgnoreCase));
        // FirstOrDefault on a dictionary returns a default pair whose Key is null, which is how
        // "no match" is detected.
        if (match.Key is null || !_running.TryGetValue(match.Key, out var cts)) { return false; }
        cts.Cancel();
        return true;
    }

    /// <summary>
    /// Lists live runs first, and only those whose Run record the core has already created, since
    /// Run stays null while the plan is being built. Stored runs that are not done and belong to no
    /// live job follow.
    /// </summary>
    public async Task<List<CodeDescriptionRun>> BackgroundAsync(string projectPath, CancellationToken ct = default)
    {
        var inProgress = Running(projectPath).Where(p => p.Run is not null).Select(p => p.Run!).ToList();
        return inProgress.Concat(await ResumableAsync(projectPath, ct)).ToList();
    }

    public async Task<List<CodeDescriptionRun>> ResumableAsync(string projectPath, CancellationToken ct = default)
    {
        // Folders are compared ordinally, while project paths are compared ignoring case.
        var liveFolders = Running(projectPath).Select(p => p.Folder).ToHashSet(StringComparer.Ordinal);
        var runs = await _store.GetDescriptionRunsAsync(projectPath, ct);
        // Status values written in this file are "running", "done", "failed" and "cancelled";
        // anything other than "done" counts as resumable.
        return runs.Where(r => r.Status != "done" && !liveFolders.Contains(r.ProgramFolder)).ToList();
    }

    public async Task<List<CodeDescriptionRun>> InterruptedAsync(string projectPath, CancellationToken ct = default)
    {
        var runs = await _store.GetDescriptionRunsAsync(projectPath, ct);
        return InterruptedOf(projectPath, runs);
    }

    /// <summary>
    /// A stored run counts as interrupted when it failed, or when it still says "running" but no
    /// live job in this service owns its folder, meaning its job ended without closing the record.
    /// </summary>
    public List<CodeDescriptionRun> InterruptedOf(string projectPath, IEnumerable<CodeDescriptionRun> runs)
    {
        var live = Running(projectPath).Select(p => p.Folder).ToHashSet(StringComparer.Ordinal);
        return runs.Where(r => r.Status == "failed"
            || (r.Status == "running" && !live.Contains(r.ProgramFolder))).ToList();
    }

    public Task RunDescribeAsync(string connectionId, string projectPath, string folderRelative,
        bool force, CancellationToken ct = default, CodeDescriptionRun? resume = null,
        bool review = false)
    {
        // A resumed run keeps its own review flag, which overrides the caller's argument.
        review = resume?.Review ?? review;
        // The scripts folder is the normalized relative folder placed under the project's scripts
        // root, with '/' turned into the platform separator.
        var normalized = CodeAnalysisService.NormalizeRelative(folderRelative);
        var scriptsFolder = Path.Combine(CodeGraphPaths.GetScriptsRoot(projectPath),
            normalized.Replace('/', Path.DirectorySeparatorChar));
        // Every check up to the lock throws before anything is registered, so a failure here
        // leaves no cancellation source or progress entry behind.
        if (!Directory.Exists(scriptsFolder))
        {
            throw new InvalidOperationException(UiText.Say(
                $"Nessun file del grafo (AST) in {scriptsFolder}: eseguire prima «Analizza il codice».",
                $"No graph file (AST) in {scriptsFolder}: run «Analyse the code» first."));
        }
        MarkAgentEngine engine;
        string model;
        // The scope only serves to read the engine settings and is disposed before the long job
        // starts.
        using (var scope = _scopeFactory.CreateScope())
        {
            (engine, model) = ProjectsManager.CodeDescriptionEngine(scope.ServiceProvider.GetService<IUserSettingsDB>(), projectPath);
        }
        // WhyNot returns null when the engine can be used, otherwise a message that becomes the
        // exception text.
        var engineError = ReadOnlyEngineSessions.WhyNot(engine);
        if (engineError is not null) { throw new InvalidOperationException(engineError); }

        string skillBody;
        // A missing or unreadable prompt file surfaces as an InvalidOperationException with a
        // bilingual hint, keeping the IOException as the inner exception.
        try { skillBody = LoadPromptBody(projectPath, "mde-code-doc"); }
        catch (IOException ex)
        {
            throw new InvalidOperationException(UiText.Say(
                $"Il prompt mde-code-doc non c'è nel progetto ({ex.Message}): riapri il progetto perché MdExplorer lo reinstalli.",
                $"The mde-code-doc prompt is not in the project ({ex.Message}): reopen the project so MdExplorer reinstalls it."), ex);
        }
        var promptVersion = PromptVersion(projectPath, "mde-code-doc");

        // Linked to the caller's token, so the job stops either when the caller cancels or through
        // Cancel or Stop.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        lock (_progress) // check + claim are atomic: two simultaneous clicks cannot both pass
        {
            // The folder check covers every connection of the project, while TryAdd below covers
            // the connection itself; on either refusal the unregistered source is disposed here,
            // because nothing else would dispose it.
            if (Running(projectPath).Any(p => p.Folder == normalized))
            {
                cts.Dispose();
                throw new InvalidOperationException(UiText.Say(
                    $"La descrizione di '{normalized}' è già in corso: aspetta che finisca o annullala.",
                    $"The description of '{normalized}' is already in progress: wait for it to finish or cancel it."));
            }
            if (!_running.TryAdd(connectionId, cts))
            {
                cts.Dispose();
                throw new InvalidOperationException(UiText.Say(
                    "Un'analisi del codice con Mark è già in corso per questa finestra: aspetta che finisca o annullala.",
                    "A code analysis with Mark is already in progress for this window: wait for it to finish or cancel it."));
            }
            // StartedAt is a round-trip ISO 8601 UTC string, which the run record reuses as its
            // start times.
            _progress[connectionId] = new CodeDocJobProgress
            {
                ProjectPath = projectPath,
                Folder = normalized,
                StartedAt = DateTime.UtcNow.ToString("o")
            };
        }
        // The core task is returned without being awaited. Precondition errors above reach the
        // caller directly, while the core catches cancellation and other exceptions itself and
        // reports them through the run record and SignalR.
        return RunDescribeCoreAsync(connectionId, projectPath, normalized, force, review, cts, resume,
            scriptsFolder, engine, model, skillBody, promptVersion);
    }

    private async Task RunDescribeCoreAsync(string connectionId, string projectPath, string folderRelative,
        bool force, bool review, CancellationTokenSource cts, CodeDescriptionRun? resume,
        string scriptsFolder, MarkAgentEngine engine, string model, string skillBody, string promptVersion)
    {
        // Yielding first hands control back to the caller before any planning work runs on the
        // caller's thread.
        await Task.Yield();
        var token = cts.Token;
        var described = 0;
        var files = 0;
        var rejectedTotal = 0;
        CodeDescriptionRun? run = null;
        try
        {
            var engineLabel = ReadOnlyEngineSessions.Label(engine, model);
            var writtenBy = $"mde-code-doc {promptVersion} / {engineLabel}";
            var resolver = await _roots.CreateResolverAsync(projectPath, token);
            var progress = _progress[connectionId];
            progress.Engine = engineLabel;
            // With write set to true the plan writes the trivial descriptions to disk now; every
            // file the planner skips is reported to the client as "file-failed".
            var plan = await BuildPlanAsync(projectPath, resolver, scriptsFolder, force, review, promptVersion, write: true,
                onSkipped: (file, why) => SendAsync(connectionId, new { phase = "file-failed", file, detail = why }),
                token: token);
            var docFiles = plan.DocFiles;
            var summaries = plan.Summaries;
            var graph = plan.Graph;
            var groups = plan.Groups;
            var askFileIn = plan.AskFileIn;
            var candidates = plan.Candidates;
            var trivialWritten = plan.Trivial;

            // The resume point is at a group boundary: everything left of it is done.
            var start = resume is not null && force
                ? Math.Clamp(resume.FileIndex - 1, 0, Math.Max(0, groups.Count - 1))
                : 0;

            // Levels are numbered from zero, so groups at levels 0, 1 and 2 give 3; with no groups
            // the count is 0.
            var levels = groups.Count == 0 ? 0 : groups.Max(g => g.Level) + 1;
            progress.FileTotal = groups.Count; // groups — the unit shown, like everywhere else
            // The resume start is only used when force is set: a stored FileIndex of 4 over 10
            // groups gives start 3, FileIndex 0 gives 0, and FileIndex 20 is clamped to 9.
            progress.FileIndex = start;

            // On a resume, StartedAt and FilesDescribed carry over from the earlier run, while
            // SessionStartedAt and SessionStartIndex mark where this session began.
            run = new CodeDescriptionRun
            {
                ProgramFolder = folderRelative,
                Status = "running",
                Engine = engineLabel,
                Force = force,
                Review = review,
                StartedAt = resume?.StartedAt ?? progress.StartedAt,
                FileIndex = start,
                QuestionsDone = start,
                FileTotal = groups.Count,
                FilesDescribed = resume?.FilesDescribed ?? 0,
                SessionStartedAt = progress.StartedAt,
                SessionStartIndex = start
            };
            progress.Run = run;
            // Saved before any group runs, so the store and every client see the run as "running"
            // from the start.
            await SaveRunAsync(projectPath, run, token);
            // resumedAt is 1-based like the bar's index, and the cascade figures are sent only
            // when this pass reviews.
            await SendAsync(connectionId, new
            {
                phase = "started",
                provider = engineLabel,
                fileTotal = groups.Count,
                levels,
                symbols = candidates.Count,
                trivial = trivialWritten,
                folder = folderRelative,
                resumedAt = resume is not null ? start + 1 : (int?)null,
                toReview = plan.Assessment.ToReview,
                reviewing = review,
                bodyUnknown = plan.Assessment.BodyUnknown,
                cascade = review ? plan.Assessment.Cascade.Count : 0,
                cascadeByLevel = review ? plan.Assessment.CascadeByLevel : Array.Empty<int>(),
                links = plan.Links.Count
            });
            _logger.LogInformation(
                "[CodeDoc] '{Folder}': {Symbols} simboli in {Groups} domande su {Levels} livelli, {Trivial} metodi banali descritti da MdExplorer; da rivedere {Review} ({Reviewing}), a cascata {Cascade} ({CascadeLevels}), corpo senza impronta {BodyUnknown}",
                folderRelative, candidates.Count, groups.Count, levels,
                trivialWritten, plan.Assessment.ToReview, review ? "rivisti in questo giro" : "non in questo giro",
                plan.Assessment.Cascade.Count, CascadeLevelsText(plan.Assessment.CascadeByLevel), plan.Assessment.BodyUnknown);

            // An out-of-range setting throws here; the outer catch then closes the already saved
            // run as failed.
            var width = ReadParallelism();
            // Groups finish out of order; finished records which ones are complete so that low can
            // advance over the leading run of finished groups.
            var finished = new bool[groups.Count];
            for (var i = 0; i < start; i++) { finished[i] = true; } // described by the run being resumed
            // For example, with finished equal to true, true, false, true, low is 2; when group 2
            // finishes, the loop in the finally block moves low to 4.
            var low = start; // first group not yet written
            // Guards finished, low, the counters, runningSince, readyNow, notDescribed and the run
            // and progress fields, all of which the parallel group tasks change.
            var sync = new object();
            var sinceSave = 0;
            // Caps the number of concurrent RunGroupAsync calls at the configured width; groups
            // whose dependencies are done queue here.
            using var slots = new SemaphoreSlim(width, width);
            Exception? firstFailure = null; // a failure stops the ones not started; kept to throw
            // Cancelled on the first unexpected exception, or when the job's token is cancelled,
            // so groups still waiting for a slot stop with OperationCanceledException and are
            // dropped silently.
            using var failFast = CancellationTokenSource.CreateLinkedTokenSource(token);
            // One gate shared by every DescribeAsync call of this run.
            using var writeGate = new SemaphoreSlim(1, 1);
            var doneCount = start;
            var failedCount = 0;
            // Set for a group that failed, answered only in part or was blocked. Dependents test
            // it before starting, and at the end its first true index becomes the resume point.
            var notDescribed = new bool[groups.Count];
            var partialCount = 0; // answers that did not cover every symbol asked
            var blockedCount = 0; // groups that never started: what they were needed for failed first
            var sinceFlush = 0;   // symbols applied since the last aggregate refresh
            var lastFlush = DateTime.UtcNow;
            var flushing = 0;     // claimed with Interlocked: at most one flush task outstanding
            var loadedInRun = 0;  // triples this run put in the store
            var runningSince = new Dictionary<int, DateTime>(); // dispatched, not yet finished
            var readyNow = new HashSet<int>();                  // answers in hand, waiting their turn to be applied
            // Rebuilds the progress snapshot; the caller must hold sync. Waiting lists one line
            // per started group, oldest first, with a 1-based question number, a label and the
            // seconds elapsed.
            void Progress()
            {
                progress.FileIndex = doneCount;
                progress.QuestionsDone = doneCount;
                progress.FilesFailed = failedCount;
                progress.Waiting = runningSince.OrderBy(kv => kv.Value).Select(kv =>
                {
                    var q = kv.Key + 1; // 1-based, as the bar's index is
                    var who = GroupLabel(groups[kv.Key]);
                    var why = readyNow.Contains(kv.Key) ? " — answer in, waiting its turn to be written"
                        : groups[kv.Key].DependsOn.Count > 0
                            ? $" — its answer waits on questions {string.Join(", ", groups[kv.Key].DependsOn.Select(p => p + 1))}"
                            : "";
                    return $"question {q}{(who.Length > 0 ? $" ({who})" : "")}: {(DateTime.UtcNow - kv.Value).TotalSeconds:0}s{why}";
                }).ToArray();
                // How long the first question not yet written has been running: what the bar waits on.
                progress.LowGroupSeconds = low < groups.Count && runningSince.TryGetValue(low, out var since) ? (DateTime.UtcNow - since).TotalSeconds : null;
            }
            // The aggregate counters read what a run has written, so while it writes
            // they refresh every FlushEvery answers or every FlushEveryMinutes —
            // whichever comes first — not only at the end.
            async Task<bool> FlushAsync(bool final, CancellationToken ct)
            {
                // A non-final flush gives up and returns false when another flush holds the flag.
                // The final flush skips the flag and always runs.
                if (!final && Interlocked.CompareExchange(ref flushing, 1, 0) != 0) { return false; }
                try
                {
                    // Every group finished so far is loaded on each flush, not only those since the
                    // last one; the store skips the scripts it already holds unchanged. Descriptions
                    // written while planning (trivial ones) are among the folder's scripts too.
                    var done = docFiles.Values.Select(f => f.DocPath).Where(File.Exists).ToList();
                    // Only documentation files that exist on disk are passed, so groups that
                    // produced nothing are left out.
                    var r = await _store.ReplaceDescriptionsAsync(projectPath, done, ct);
                    loadedInRun = r.Loaded;
                    sinceFlush = 0;
                    lastFlush = DateTime.UtcNow;
                    // Each flush also saves the run record, so the stored progress keeps pace with
                    // the refreshed aggregates.
                    await SaveRunAsync(projectPath, run!, ct);
                    return true;
                }
                catch (Exception ex) when (!final)
                {
                    // A non-final failure is only logged; the final flush lets its exception reach
                    // the caller below.
                    _logger.LogWarning(ex, "[CodeDoc] aggregati di '{Folder}' non rinfrescati a metà giro, il prossimo passaggio li rifa", folderRelative);
                    return false;
                }
                finally
                {
                    // Only non-final calls claimed the flag, so only they release it.
                    if (!final) { Volatile.Write(ref flushing, 0); }
                }
            }
            // Loads the trivial descriptions written during planning into the store before any
            // question starts.
            if (plan.Trivial > 0)
            {
                await FlushAsync(false, token);
            }
            using var heartbeatStop = new CancellationTokenSource();
            // Sends a progress event every 30 seconds until heartbeatStop is cancelled after all
            // groups finish, or earlier once failFast is cancelled.
            var heartbeat = Task.Run(async () =>
            {
                while (!heartbeatStop.Token.IsCancellationRequested)
                {
                    try { await Task.Delay(TimeSpan.FromSeconds(30), heartbeatStop.Token); }
                    catch (OperationCanceledException) { break; }
                    if (failFast.IsCancellationRequested) { break; }
                    CodeDocJobProgress snapshot;
                    // The loop reads and rewrites runningSince while tasks add and remove
                    // entries: snapshot under the same lock they write under.
                    lock (sync) { Progress(); snapshot = progress.Clone(); }
                    // Eta is the time the lowest unwritten group has been running, formatted as
                    // minutes and seconds: 75 seconds becomes "01:15", and it is "00:00" when that
                    // group has not started.
                    await SendAsync(connectionId, new
                    {
                        State = "progress",
                        Index = snapshot.FileIndex, // queries finished so far — the unit the bar counts
                        Engine = snapshot.Engine,
                        Model = model,
                        Folder = folderRelative,
                        Groups = groups.Count,
                        QuestionsDone = snapshot.QuestionsDone,
                        SymbolsDone = snapshot.SymbolsDescribed,
                        QuestionsFailed = snapshot.FilesFailed,
                        Waiting = snapshot.Waiting,
                        Eta = TimeSpan.FromSeconds(snapshot.LowGroupSeconds ?? 0).ToString(@"mm\:ss")
                    });
                }
            });

            // Each group's DependsOn must hold only lower indexes, because tasks[i] is read while
            // this loop creates the later task.
            var tasks = new Task[groups.Count];
            for (var index = 0; index < groups.Count; index++)
            {
                // Groups before the resume point count as already complete, so their dependents
                // start at once; their notDescribed entry stays false.
                if (index < start) { tasks[index] = Task.CompletedTask; continue; }
                var group = groups[index];
                var deps = group.DependsOn.Select(i => tasks[i]).ToArray();
                // Waits for the questions it depends on, then for a free slot; the first error stops everything.
                tasks[index] = Task.Run(async () =>
                {
                    try
                    {
                        // Dependency tasks never throw, since this task catches everything. Whether a
                        // prerequisite produced descriptions is checked later through notDescribed.
                        await Task.WhenAll(deps);
                        // Marks the group as having all its prerequisites done and now waiting for
                        // a slot.
                        lock (sync)
                            readyNow.Add(group.Index);

                        await slots.WaitAsync(failFast.Token);
                        try
                        {
                            // RunGroupAsync handles a failed or blocked answer by itself; only
                            // unexpected exceptions reach the catch below.
                            await RunGroupAsync(group);
                        }
                        finally
                        {
                            slots.Release();
                        }
                    }
                    catch (OperationCanceledException)
                    {
                    }
                    catch (Exception ex)
                    {
                        // Only the first exception is kept and rethrown after all tasks end; later
                        // ones are dropped.
                        lock (sync)
                            firstFailure ??= ex;
                        failFast.Cancel();
                    }
                });
            }

            // Una domanda del piano: parte solo se nessuna delle domande da cui dipende è rimasta
            // senza descrizioni, e alla fine aggiorna l’avanzamento, il salvataggio e lo scarico.
            async Task RunGroupAsync(CodeDocGroup group)
            {
                // Uses failFast rather than the job token, so one group's unexpected error also
                // stops the saves and flushes of the others.
                var ct = failFast.Token;
                var done = false;
                var label = GroupLabel(group);
                var sw = Stopwatch.StartNew();

                int blocker;
                lock (sync)
                {
                    readyNow.Remove(group.Index);
                    // Picks the first dependency left without descriptions, or -1 if none: with
                    // DependsOn equal to 2 and 5 and only group 5 undescribed, blocker is 5 and
                    // the message names request 6.
                    blocker = group.DependsOn.FirstOrDefault(d => notDescribed[d], -1);
                    // Only groups that actually start get a start time, so blocked groups never
                    // appear among the waiting ones.
                    if (blocker < 0)
                        runningSince[group.Index] = DateTime.UtcNow;
                }

                var cascade = group.Candidates.Where(c => c.CascadeLevel > 0).ToList();
                if (blocker < 0)
                {
                    _logger.LogInformation(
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
                    // A blocked group marks itself undescribed too, so blocking spreads down the
                    // chain. It is counted in blockedCount rather than failedCount, and the return
                    // still passes through the finally block, which counts it as finished.
                    if (blocker >= 0)
                    {
                        lock (sync)
                        {
                            notDescribed[group.Index] = true;
                            blockedCount++;
                            progress.FilesFailed++;
                        }

                        var reason = UiText.Say(
                            $"non avviata: dipende dalla richiesta {blocker + 1} ({GroupLabel(groups[blocker])}), rimasta senza descrizioni; «Riprendi» le ripete entrambe",
                            $"not started: it depends on request {blocker + 1} ({GroupLabel(groups[blocker])}), left without descriptions; «Resume» repeats both");
                        _logger.LogWarning(
                            "[CodeDoc] domanda {Index}/{Total} NON partita: {File} — dipende dalla {Blocker} rimasta senza descrizioni",
                            group.Index + 1, groups.Count, label, blocker + 1);
                        await SendAsync(connectionId,
                            new { phase = "file-blocked", file = label, detail = reason });
                        return;
                    }

                    await SendAsync(connectionId, new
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

                    // Only whether the group has an entry in askFileIn matters here; the value is
                    // not read.
                    askFileIn.TryGetValue(group.Index, out var asked);
                    var result = await DescribeAsync(projectPath, resolver, docFiles, plan.Prompts,
                        skillBody, promptVersion, summaries, group, writtenBy, engine, model, writeGate,
                        asked != null, graph, ct);

                    lock (sync)
                        rejectedTotal += result.Rejected;

                    // A group with no answer blocks its dependents through notDescribed and counts
                    // in failedCount.
                    if (result.Error != null)
                    {
                        lock (sync)
                        {
                            progress.FilesFailed++;
                            failedCount++;
                            notDescribed[group.Index] = true;
                        }

                        _logger.LogWarning(
                            "[CodeDoc] domanda {Index}/{Total} FALLITA in {Seconds:0.0} s: {File} — {Error}",
                            group.Index + 1, groups.Count, sw.Elapsed.TotalSeconds, label, result.Error);
                        await SendAsync(connectionId,
                            new { phase = "file-failed", file = label, detail = result.Error });
                        return;
                    }

                    // run.FilesDescribed is incremented rather than assigned, so on a resume it
                    // adds to the count carried over from the earlier run.
                    lock (sync)
                    {
                        files++;
                        described += result.Described;
                        progress.FilesDescribed = files;
                        progress.SymbolsDescribed = described;
                        run.FilesDescribed++;
                    }
                    // Marks a successful answer, which makes the finally block save the run record
                    // at once.
                    done = true;

                    _logger.LogInformation(
                        "[CodeDoc] domanda {Index}/{Total} finita in {Seconds:0.0} s: {File} ({Described} descritti, {Rejected} righe scartate)",
                        group.Index + 1, groups.Count, sw.Elapsed.TotalSeconds, label, result.Described, result.Rejected);
                    await SendAsync(connectionId, new
                    {
                        phase = "file-done",
                        file = label,
                        described = result.Described,
                        rejected = result.Rejected,
                        loaded = result.Loaded,
                        error = result.LoadError
                    });

                    // A partial answer still counts among the described questions, but it also
                    // sets notDescribed, so the groups that depend on it do not start.
                    if (result.Undescribed.Count > 0)
                    {
                        lock (sync)
                        {
                            notDescribed[group.Index] = true;
                            partialCount++;
                            progress.FilesFailed++;
                        }

                        _logger.LogWarning(
                            "[CodeDoc] domanda {Index}/{Total} a metà: {File} — {Count} simboli senza sintesi: {List}",
                            group.Index + 1, groups.Count, label, result.Undescribed.Count,
                            string.Join(", ", result.Undescribed.Take(10)));

                        var firstFive = string.Join(", ", result.Undescribed.Take(5));
                        var detail = UiText.Say(
                                $"{result.Undescribed.Count} simboli senza descrizione ({firstFive}): chi dipende da questa domanda non parte",
                                $"{result.Undescribed.Count} symbols without a description ({firstFive}): what depends on this question does not start")
                            + (result.TooLong != null ? " — " + result.TooLong : string.Empty);
                        await SendAsync(connectionId,
                            new { phase = "file-failed", file = label, detail });
                    }
                }
                finally
                {
                    // Runs for finished, failed, partial and blocked groups alike, as well as when
                    // an exception escapes, so doneCount and low always advance.
                    var flushNow = false;
                    bool save;
                    lock (sync)
                    {
                        runningSince.Remove(group.Index);
                        doneCount++;
                        run.QuestionsDone = doneCount;
                        finished[group.Index] = true;
                        // Advances low over the leading run of finished groups, which is the point
                        // a resume can safely restart from.
                        while (low < groups.Count && finished[low])
                            low++;

                        run.FileIndex = low;
                        progress.FileIndex = low;
                        // While groups run, CurrentFile lists the file name of each running
                        // group's first source in index order; otherwise it is the full first
                        // source of the low group, or null once all are done.
                        run.CurrentFile = runningSince.Count > 0
                            ? string.Join(", ", runningSince.Keys.OrderBy(k => k)
                                .Select(k => groups[k].Sources[0].Split('/').Last()))
                            : low < groups.Count ? groups[low].Sources[0] : null;
                        progress.CurrentFile = run.CurrentFile;

                        // A successful group saves at once; other outcomes save every 100th time,
                        // for example a failure that raises sinceSave from 99 to 100 saves and
                        // resets it to 0.
                        save = done || ++sinceSave >= 100;
                        if (save)
                            sinceSave = 0;

                        // Flush after FlushEvery finished groups or FlushEveryMinutes since the last
                        // flush. FlushAsync lets one flush run at a time; if another is running, the
                        // counters stay as they are and a later finisher tries again.
                        flushNow = ++sinceFlush >= FlushEvery || DateTime.UtcNow - lastFlush > TimeSpan.FromMinutes(FlushEveryMinutes);
                    }

                    // After failFast is cancelled, mid-run saves and flushes are skipped; the
                    // closing code writes the final state.
                    if (save && !ct.IsCancellationRequested)
                        await SaveRunAsync(projectPath, run, ct);

                    if (flushNow && !ct.IsCancellationRequested)
                        await FlushAsync(false, ct);
                }
            }

            // No task faults, because each one catches everything, so this only waits for all of
            // them to end.
            await Task.WhenAll(tasks);
            // The heartbeat is stopped before the final flush so that it sends no progress after
            // the groups are done.
            heartbeatStop.Cancel();
            await heartbeat;
            // Whatever a flush left unwritten goes to the store before anything
            // downstream reads it.
            try { await FlushAsync(final: firstFailure is null && !token.IsCancellationRequested, CancellationToken.None); }
            catch (Exception ex) { _logger.LogWarning(ex, "[CodeDoc] ultimo caricamento in Fuseki non riuscito: gli script sono su disco, entrano alla prossima apertura del progetto"); }
            // The first unexpected error is rethrown only after the final flush has loaded what
            // was written; the outer catch then closes the run as failed.
            if (firstFailure is not null) { throw firstFailure; }
            // A cancelled job also gets its final flush first; the OperationCanceledException
            // thrown here leads to the "cancelled" close.
            token.ThrowIfCancellationRequested();

            // Links are described only after every group has finished without an unexpected error,
            // and link failures add to failedCount.
            var (linksDone, linkFailures) = await DescribeLinksAsync(projectPath, engine, model, writtenBy, plan.Links, connectionId, token);
            failedCount += linkFailures;
            // The report is written without a cancellation token, and a failure here is only
            // logged.
            try { await _report.WriteAsync(projectPath, [$"{folderRelative}: descritti {described} simboli in {files} domande, dal basso, {rejectedTotal} righe scartate"], default); }
            catch (Exception ex) { _logger.LogWarning(ex, "[CodeDoc] report non scritto"); }
            // Any failed, partial or blocked group closes the run as failed. FileIndex becomes the
            // first undescribed index plus 1, so 4 when group 3 is the first, which a forced
            // resume turns back into start 3. With only link failures, IndexOf returns -1 and
            // FileIndex is 0.
            var leftFailed = failedCount + partialCount + blockedCount;
            if (leftFailed > 0)
            {
                run.Status = "failed";
                run.Error = UiText.Say(
                    $"{failedCount} richieste senza risposta, {partialCount} con simboli senza descrizione, {blockedCount} non avviate perché dipendono da quelle: «Riprendi» le ripete",
                    $"{failedCount} requests without an answer, {partialCount} with symbols left undescribed, {blockedCount} not started because they depend on those: «Resume» repeats them");
                run.FileIndex = Array.IndexOf(notDescribed, true) + 1;
                _logger.LogWarning("[CodeDoc] '{Folder}': {Error}", folderRelative, run.Error);
            }
            else
            {
                run.Status = "done";
            }
            run.CurrentFile = null;
            await SaveRunAsync(projectPath, run, token);
            await KeepPreviewAfterRunAsync(projectPath, folderRelative, scriptsFolder, docFiles);
            await SendAsync(connectionId, new { phase = "done", files, described, rejected = rejectedTotal, failed = failedCount, partial = partialCount, blocked = blockedCount, links = linksDone });
            _logger.LogInformation("[CodeDoc] '{Folder}': {Files} domande, {Described} simboli descritti, {Rejected} righe scartate", folderRelative, files, described, rejectedTotal);
        }
        catch (OperationCanceledException)
        {
            // run is still null if cancellation came before the record was created, so
            // CloseRunAsync receives null in that case.
            await CloseRunAsync(projectPath, run, "cancelled", null);
            await SendAsync(connectionId, new { phase = "cancelled", files, described });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[CodeDoc] fallito per '{Folder}'", folderRelative);
            // Only the exception message is stored in the run; the client gets the exception type
            // name and message.
            await CloseRunAsync(projectPath, run, "failed", ex.Message);
            await SendAsync(connectionId, new { phase = "error", message = ex.GetType().Name, detail = ex.Message });
        }
        finally
        {
            // Always clears this connection's entries and disposes the linked source, so Running
            // stops listing the job and the connection can start another.
            _running.TryRemove(connectionId, out _);
            _progress.TryRemove(connectionId, out _);
            cts.Dispose();
        }
    }

    /// <summary>
    /// Stamps UpdatedAt and upserts the record under the save gate, then broadcasts it to all
    /// clients. A store failure propagates, while a broadcast failure is only logged. A cancelled
    /// token throws before the upsert.
    /// </summary>
    private async Task SaveRunAsync(string projectPath, CodeDescriptionRun run, CancellationToken token)
    {
        await _saveGate.WaitAsync(token);
        try
        {
            run.UpdatedAt = DateTime.UtcNow.ToString("o");
            await _store.UpsertDescriptionRunAsync(projectPath, run, token);
        }
        finally { _saveGate.Release(); }
        try
        {
            await _hub.Clients.All.SendAsync(StatusEvent, new { projectPath, run });
        }
        catch (Exception ex) { _logger.LogWarning(ex, "[CodeDoc] SignalR codeDescriptionStatus non inviato"); }
    }

    /// <summary>
    /// Public access to the same validated value a job uses, including its exception for
    /// out-of-range settings.
    /// </summary>
    public int Parallelism() => ReadParallelism();

    /// <summary>
    /// Reads the setting in its own scope inside a transaction that is committed even if the read
    /// throws. A missing setting or a null ValueInt gives 3, 8 is returned as is, and 0 or 9
    /// throws.
    /// </summary>
    private int ReadParallelism()
    {
        using var scope = _scopeFactory.CreateScope();
        var settings = scope.ServiceProvider.GetRequiredService<IUserSettingsDB>();
        settings.BeginTransaction();
        int? stored;
        try { stored = settings.GetDal<Setting>().GetList().FirstOrDefault(x => x.Name == ParallelSettingName)?.ValueInt; }
        finally { settings.Commit(); }
        if (stored is null) { return DefaultParallel; }
        if (stored < 1 || stored > MaxParallel)
        {
            throw new InvalidOperationException(UiText.Say(
                $"«Descrizioni del codice in parallelo» vale {stored}: dev'essere fra 1 e {MaxParallel}. Correggilo nelle impostazioni dell'applicazione.",
                $"«Code descriptions in parallel» is {stored}: it must be between 1 and {MaxParallel}. Fix it in the application settings."));
        }
        return stored.Value;
    }
}
