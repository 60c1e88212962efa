/*
 * Analyses the project's program folders and seeds, keeps their `.ast.ttl` scripts and the code
 * graph store in step, and broadcasts progress to every client over the SignalR event
 * `codeScanStatus`. A folder key is either project-relative or `@alias[/sub]`. `ScopeOfAsync`
 * turns that key into a `Scope` that says whether the folder is local or remote, which languages
 * it uses, whether it can be analysed, and how absolute paths map to logical ones. Folder and seed
 * settings are read from and written to `.development.yml` at the project root. Compaction,
 * reloads, script loading and seed work all wait on one shared single-slot semaphore before
 * touching the store. Each running job is recorded in a shared dictionary of progress objects, and
 * `Step` forwards updates to the matching announce method.
 */
using System.Collections.Concurrent;
using MdExplorer.Features.Services;
using MdExplorer.Features.Services.CodeGraph;
using MdExplorer.Features.Services.Fuseki;
using MdExplorer.Hubs;
using MdExplorer.Service.Models;
using MdExplorer.Utilities;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;

namespace MdExplorer.Services.CodeGraph;

/// <summary>Analizza le cartelle-programma e i semi del progetto, tiene aggiornati gli script del
/// grafo del codice e ne annuncia l'avanzamento.</summary>
public sealed partial class CodeAnalysisService : ICodeAnalysisService
{
    private readonly ICodeChangeScanner _scanner;
    private readonly ISourceControlProbe _sourceControl;
    private readonly ICodeExtractorRegistry _extractors;
    private readonly ICodeGraphStore _store;
    private readonly CodeGraphReportWriter _report;
    private readonly ILogger<CodeAnalysisService> _logger;
    private readonly ICodeRootService _roots;
    private readonly RemoteCodeScanner _remote;
    private readonly IHubContext<MonitorMDHub> _hub;
    private readonly IServiceProvider _services;
    /// <summary>
    /// Single-slot semaphore shared by compaction, folder reload, script load, seed analysis and
    /// seed removal, so only one of these changes the graph store at a time.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Running jobs, keyed by project path plus `|compact`, `|reload` or `|reload|&lt;folder&gt;`.
    /// Entries are added before the gate is awaited and removed in `finally`, so a queued job is
    /// listed as well as a running one. Keys compare ordinally, but `Scanning` matches the project
    /// path ignoring case.
    /// </summary>
    private readonly ConcurrentDictionary<string, CodeScanInProgress> _scanning = new(StringComparer.Ordinal);

    // Chiave della ricarica dagli script: una per progetto (più la cartella, se è la ricarica di una sola cartella).
    private const string ReloadKey = "|reload";

    public CodeAnalysisService(ICodeChangeScanner scanner,
        ICodeExtractorRegistry extractors, ICodeGraphStore store, CodeGraphReportWriter report,
        ICodeRootService roots, RemoteCodeScanner remote, IHubContext<MonitorMDHub> hub,
        IServiceProvider services, ILogger<CodeAnalysisService> logger, ISourceControlProbe sourceControl)
    {
        _scanner = scanner;
        _sourceControl = sourceControl;
        _extractors = extractors;
        _store = store;
        _report = report;
        _roots = roots;
        _remote = remote;
        _hub = hub;
        _services = services;
        _logger = logger;
    }

    /// <summary>Avvia da sola la descrizione di `folder` dopo la sua analisi, ma solo quando il modo
    /// di descrizione della cartella è `all`. Non parte se per la cartella c'è già una descrizione
    /// in corso, se l'ultima non è finita `done`, o se l'ultima è `done` e nessuno script è stato
    /// riletto. Se l'avvio fallisce, si registra una run `failed` con l'errore.</summary>
    private async Task MaybeDescribeAsync(string projectPath, string folder, CodeFolderAnalysisOutcome outcome)
    {
        // Only the `all` mode continues. When `.development.yml` is missing, `DescriptionModeOf`
        // returns `onDemand`, so nothing starts automatically.
        if (DescriptionModeOf(projectPath, folder) != "all")
        {
            return;
        }

        // The job service is fetched from the service provider at call time. The `!` means a
        // missing registration is not handled here.
        var jobs = (ICodeDocJobService)_services.GetService(typeof(ICodeDocJobService))!;
        // A run already in progress for the same folder wins. Starting a second one would
        // duplicate the work.
        if (jobs.Running(projectPath).Any(p => p.Folder == folder))
        {
            return; // C'è già una descrizione in corso per questa cartella.
        }

        // The first stored run for the folder is taken as the latest one.
        var last = (await _store.GetDescriptionRunsAsync(projectPath)).FirstOrDefault(r => r.ProgramFolder == folder);
        // A previous run that is still pending or has failed blocks automatic restarts. Only an
        // explicit request can start it again.
        if (last is not null && last.Status != "done")
        {
            return; // L'ultima descrizione non è finita bene: non se ne avvia un'altra da sola.
        }

        // With no earlier run, the description starts even when `Reparsed` is 0. With an earlier
        // `done` run, at least one reparsed script is needed.
        if (last is not null && outcome.Reparsed == 0)
        {
            return; // Script invariati → descrizione invariata.
        }

        try
        {
            // The call is not awaited, so this `catch` sees only an `InvalidOperationException`
            // thrown before the call returns. The job key is `auto:` followed by the project, `|`
            // and the folder.
            jobs.RunDescribeAsync("auto:" + projectPath + "|" + folder, projectPath, folder, force: false, default);
            _logger.LogInformation("[CodeGraph] '{Folder}': descrizione partita da sola (modo all, {Reparsed} file riletti)", folder, outcome.Reparsed);
        }
        catch (InvalidOperationException ex)
        {
            // La descrizione non parte: la si registra come fallita, così chi la segue la vede finire.
            _logger.LogWarning("[CodeGraph] '{Folder}': la descrizione automatica non parte — {Why}", folder, ex.Message);
            // The failure is recorded as a run with identical start and update times and an empty
            // engine. A client that follows runs sees it end as `failed`.
            await _store.UpsertDescriptionRunAsync(projectPath, new CodeDescriptionRun
            {
                ProgramFolder = folder,
                Status = "failed",
                Engine = string.Empty,
                StartedAt = DateTime.UtcNow.ToString("o"),
                UpdatedAt = DateTime.UtcNow.ToString("o"),
                Error = ex.Message
            });
        }
    }

    /// <summary>I lavori in corso (analisi, ricariche, compattazioni) su «projectPath».</summary>
    public IReadOnlyList<CodeScanInProgress> Scanning(string projectPath) =>
        _scanning.Values.Where(s => string.Equals(s.ProjectPath, projectPath, StringComparison.OrdinalIgnoreCase)).ToList();

    /// <summary>Manda a tutti lo stato dell'analisi di una cartella (`codeScanStatus`): la fase, e
    /// quando c'è il risultato i numeri dell'analisi.</summary>
    private async Task AnnounceScanAsync(string projectPath, string folder, string phase,
        CodeFolderAnalysisOutcome? outcome = null, CodeScanInProgress? progress = null)
    {
        // Send failures are logged and swallowed, so a broken hub connection cannot abort the
        // analysis that is reporting.
        try
        {
            // Without an outcome, the fields `files`, `reparsed`, `error` and `outdated` go out as
            // null. Progress updates therefore carry only `progress`.
            await _hub.Clients.All.SendAsync("codeScanStatus",
                new
                {
                    projectPath,
                    folder,
                    phase,
                    files = outcome?.FilesInPerimeter,
                    reparsed = outcome?.Reparsed,
                    error = outcome?.Error,
                    outdated = outcome?.OutdatedScripts,
                    progress
                });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[CodeGraph] SignalR codeScanStatus non inviato");
        }
    }

    /// <summary>I link dei pacchetti dei linguaggi, uniti in un solo testo (senza doppioni, in ordine
    /// di apparizione); <c>null</c> se almeno un linguaggio non ne ha.</summary>
    private static string? PackageLinksLabel(IReadOnlyList<CodeLanguage> languages)
    {
        // Collects each language's package links text, which may be null at any level of the
        // chain.
        var labels = languages.Select(l => l.Package?.Messages?.Links).ToList();
        // For example, links `a`, `a`, `b` join to `a · b`. One language without links makes the
        // whole result null. An empty language list yields an empty string, not null.
        return labels.Any(t => t is null)
            ? null
            : string.Join(" · ", labels.Distinct(StringComparer.Ordinal)!);
    }

    /// <summary>Aggiorna l'avanzamento «p» (se c'è) e lo annuncia sul canale del suo lavoro.</summary>
    private void Step(CodeScanInProgress? p, string phase, string? language = null, int done = 0, int total = 0, string? label = null)
    {
        // A null progress object means the caller has no tracked job. Nothing is updated or sent.
        if (p is null)
        {
            return;
        }

        // The default compaction label is used only once a total is known (`total > 0`). The first
        // `Step(progress, "compacting")` call, which has no counts, keeps a null label.
        if (label is null && phase == "compacting" && total > 0)
        {
            label = UiText.Say(
                "Database del grafo: compattazione, MB scritti nella copia nuova (al più quelli di partenza)",
                "Graph database: compacting, MB written to the new copy (at most the starting ones)");
        }
        else if (label is null && phase == "compacting-cleanup")
        {
            // The cleanup phase always gets its default label when the caller passes none.
            label = UiText.Say(
                "Database del grafo: riavvio di Fuseki per togliere la copia vecchia",
                "Graph database: restarting Fuseki to remove the old copy");
        }

        // A change of phase, language or label counts as a new phase. Only then is
        // `PhaseStartedAt` reset, so the timer keeps running across count updates.
        var changed = p.Phase != phase || p.Language != language || p.Label != label;
        if (changed)
        {
            p.Phase = phase;
            p.Language = language;
            p.Label = label;
            p.PhaseStartedAt = DateTime.UtcNow.ToString("o");
        }

        // The counts are overwritten on every call, even when the update is then throttled and not
        // sent.
        p.Done = done;
        p.Total = total;

        // Dentro la stessa fase si manda al più una volta al secondo; un cambio di fase, di
        // linguaggio o di etichetta, e l'ultimo passo, si mandano subito.
        var now = DateTime.UtcNow.Ticks;
        // Example: same phase, 3 of 10 done, last send 0.4 s ago: the update is skipped. At 10 of
        // 10 it is sent at once. Calls with the default counts have `done == total` (both 0), so
        // they are always sent.
        if (!changed && done != total && now - Interlocked.Read(ref p.LastSentTicks) < TimeSpan.TicksPerSecond)
        {
            return;
        }

        // `LastSentTicks` is accessed through `Interlocked` because store callbacks may call
        // `Step` from other threads.
        Interlocked.Exchange(ref p.LastSentTicks, now);
        // The announce is not awaited, so it gets its own copy. Later `Step` calls mutate `p`,
        // never the snapshot being serialised.
        CodeScanInProgress snapshot = new()
        {
            ProjectPath = p.ProjectPath,
            Folder = p.Folder,
            Reload = p.Reload,
            Compact = p.Compact,
            StartedAt = p.StartedAt,
            Phase = p.Phase,
            Language = p.Language,
            Done = p.Done,
            Total = p.Total,
            PhaseStartedAt = p.PhaseStartedAt,
            Label = p.Label
        };
        // Compaction is checked first, then analysis, then reload. The discarded tasks are safe to
        // ignore because each announce method catches its own send errors.
        if (p.Compact)
        {
            _ = AnnounceCompactAsync(p.ProjectPath, "progress", progress: snapshot);
        }
        else if (!p.Reload)
        {
            _ = AnnounceScanAsync(p.ProjectPath, p.Folder, "progress", progress: snapshot);
        }
        else
        {
            _ = AnnounceReloadAsync(p.ProjectPath, "progress", progress: snapshot, folder: p.Folder);
        }
    }

    /// <summary>Manda a tutti lo stato della ricarica dagli script di «projectPath»: finisce quando
    /// <c>phase</c> è <c>done</c> o <c>failed</c>.</summary>
    private async Task AnnounceReloadAsync(string projectPath, string phase,
        CodeScriptLoadOutcome? load = null, string? error = null, CodeScanInProgress? progress = null,
        string folder = "")
    {
        // Send failures are only logged, as for the analysis announcements.
        try
        {
            // `reload = true` lets clients tell this message apart on the shared event. An empty
            // `folder` means the whole project's scripts are being loaded.
            await _hub.Clients.All.SendAsync("codeScanStatus",
                new
                {
                    projectPath,
                    folder,
                    reload = true,
                    phase,
                    loaded = load?.Loaded,
                    removed = load?.Removed,
                    failedScripts = load?.Failed,
                    error,
                    progress
                });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[CodeGraph] SignalR codeScanStatus non inviato");
        }
    }

    /// <summary>Stato della compattazione del database del grafo: le fasi, poi `done`/`failed` con
    /// i MB di prima e di dopo.</summary>
    private async Task AnnounceCompactAsync(string projectPath, string phase,
        CodeDatabaseCompactOutcome? outcome = null, string? error = null, CodeScanInProgress? progress = null)
    {
        // Send failures are only logged, as for the other announcements.
        try
        {
            // Compaction is project-wide, so `folder` is always empty and `compact = true` marks
            // the message.
            await _hub.Clients.All.SendAsync("codeScanStatus",
                new
                {
                    projectPath,
                    folder = string.Empty,
                    compact = true,
                    phase,
                    beforeMb = outcome?.DatabaseMbBefore,
                    afterMb = outcome?.DatabaseMbAfter,
                    error,
                    progress
                });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[CodeGraph] SignalR codeScanStatus non inviato");
        }
    }

    /// <summary>Compatta subito il database del grafo di «projectPath», sotto lo stesso «_gate» delle
    /// analisi e delle ricariche, e ne racconta l'avanzamento in «_scanning».</summary>
    public async Task<CodeDatabaseCompactOutcome> CompactDatabaseAsync(string projectPath, CancellationToken ct = default)
    {
        // The same ISO-8601 time serves as both job start and phase start for the `queued` phase.
        var started = DateTime.UtcNow.ToString("o");
        var progress = new CodeScanInProgress { ProjectPath = projectPath, Folder = "", Compact = true, StartedAt = started, Phase = "queued", PhaseStartedAt = started };
        var key = projectPath + "|compact";
        // The job is registered and `started` is announced before waiting on the gate. Clients
        // therefore see it as `queued` while another job holds the gate.
        _scanning[key] = progress;
        await AnnounceCompactAsync(projectPath, "started", progress: progress);
        var outcome = new CodeDatabaseCompactOutcome();
        string? error = null;
        // Tracks whether the gate was actually acquired. Cancellation during `WaitAsync` throws
        // before this is set, so `finally` never releases a slot it does not hold.
        var entered = false;
        try
        {
            await _gate.WaitAsync(ct);
            entered = true;
            // Sizes come from Fuseki's `code` dataset (0 when it is absent), read before and after
            // compaction.
            outcome.DatabaseMbBefore = CodeDatabaseMb();
            Step(progress, "compacting");
            // The store's step names become phases, so `compacting-cleanup` gets its own label in
            // `Step`.
            await _store.CompactAsync(ct, (step, done, total) => Step(progress, step, done: done, total: total));
            outcome.DatabaseMbAfter = CodeDatabaseMb();
            _logger.LogInformation("[CodeGraph] «Compatta adesso»: database {Before} → {After} MB",
                outcome.DatabaseMbBefore, outcome.DatabaseMbAfter);
            return outcome;
        }
        catch (Exception ex)
        {
            // Cancellation is reported with the localised word for "cancelled", and other errors
            // with their message. The exception is still rethrown to the caller.
            error = ex is OperationCanceledException ? UiText.Say("annullata", "cancelled") : ex.Message;
            throw;
        }
        finally
        {
            if (entered)
            {
                _gate.Release();
            }

            // The job is removed from `_scanning` before the final announcement, so `Scanning` no
            // longer lists it when clients hear `done` or `failed`.
            _scanning.TryRemove(key, out _);
            // On success the outcome with both sizes is sent. On failure only the error is sent.
            await AnnounceCompactAsync(projectPath, error is null ? "done" : "failed", error is null ? outcome : null, error);
        }
    }

    /// <summary>La dimensione in MB del dataset «code» di Fuseki (0 se non c'è).</summary>
    private long CodeDatabaseMb() =>
        Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<IFusekiProcessManager>(_services).Storage().Datasets.FirstOrDefault(d => d.Name == "code")?.DatabaseMb ?? 0;

    /// <summary>Ricarica da capo una cartella dagli <c>.ast.ttl</c> che ci sono già su disco: toglie
    /// dal grafo quello che «folderRelative» portava, ci rimette quello che dicono i file e poi
    /// compatta il database. Sotto lo stesso «_gate» delle analisi.</summary>
    /// <exception cref="ArgumentException"><paramref name="folderRelative"/> non è una cartella
    /// program.</exception>
    public async Task<CodeFolderReloadOutcome> ReloadFolderFromFilesAsync(string projectPath, string folderRelative, CancellationToken ct = default)
    {
        // Example: `\src\app\` becomes `src/app`. The normalised form is used both for the scope
        // lookup and for the progress key.
        folderRelative = NormalizeRelative(folderRelative);
        // The check runs before any progress is registered, so a rejected folder never appears in
        // `Scanning` or in an announcement.
        if (!(await ScopeOfAsync(projectPath, folderRelative, ct)).IsProgram)
        {
            throw new ArgumentException(UiText.Say(
                $"'{folderRelative}' non è una cartella program: la ricarica da capo vale per le cartelle program.",
                $"'{folderRelative}' is not a program folder: a full reload applies to program folders."));
        }

        var started = DateTime.UtcNow.ToString("o");
        var progress = new CodeScanInProgress { ProjectPath = projectPath, Folder = folderRelative, Reload = true, StartedAt = started, Phase = "queued", PhaseStartedAt = started };
        // Appending the folder keeps this key apart from the project-wide reload key. Reloads of
        // two different folders can therefore be queued at the same time.
        var key = projectPath + ReloadKey + "|" + folderRelative;
        _scanning[key] = progress;
        await AnnounceReloadAsync(projectPath, "started", progress: progress, folder: folderRelative);
        var outcome = new CodeFolderReloadOutcome { Folder = folderRelative };
        CodeScriptLoadOutcome? load = null;
        string? error = null;
        var entered = false;
        try
        {
            await _gate.WaitAsync(ct);
            entered = true;
            // Three sizes are kept: before, after reloading and after compacting. This shows what
            // the reload added and what compaction took back.
            outcome.DatabaseMbBefore = CodeDatabaseMb();
            Step(progress, "removing");
            // The store drives the phase from `removing` onward through the callback. Its result
            // feeds the outcome counts and the first error.
            load = await _store.ReloadFolderAsync(projectPath, folderRelative, ct, (step, done, total) => Step(progress, step, done: done, total: total));
            outcome.Loaded = load.Loaded;
            outcome.Failed = load.Failed;
            outcome.FirstError = load.FirstError;
            outcome.DatabaseMbAfterReload = CodeDatabaseMb(); // ricaricato ma non ancora compattato
            // Clients are told about relinks right after the reload and before compaction starts.
            await CodeSqlRelinkNotice.SendAsync(_hub, projectPath, load);

            // Dopo una ricarica da capo si compatta sempre.
            Step(progress, "compacting");
            // Compaction runs under the same gate hold, so no other job can change the store
            // between reload and compaction.
            await _store.CompactAsync(ct, (step, done, total) => Step(progress, step, done: done, total: total));
            outcome.DatabaseMbAfterCompact = CodeDatabaseMb();

            _logger.LogInformation(
                "[CodeGraph] '{Project}': cartella '{Folder}' ricaricata da capo dagli script: {Loaded} caricati, {Failed} falliti; database {Before} → {Reloaded} → {Compacted} MB",
                projectPath, folderRelative, load.Loaded, load.Failed, outcome.DatabaseMbBefore, outcome.DatabaseMbAfterReload, outcome.DatabaseMbAfterCompact);
            return outcome;
        }
        catch (Exception ex)
        {
            error = ex is OperationCanceledException ? UiText.Say("annullata", "cancelled") : ex.Message;
            throw;
        }
        finally
        {
            // The gate is released only if it was acquired, then the job is dropped and the
            // outcome announced. `load` may be null if the failure came before the reload
            // returned.
            if (entered)
            {
                _gate.Release();
            }

            _scanning.TryRemove(key, out _);
            await AnnounceReloadAsync(projectPath, error is null ? "done" : "failed", load, error, folder: folderRelative);
        }
    }

    /// <summary>Carica nel grafo gli <c>.ast.ttl</c> che ci sono già su disco in «projectPath»: niente
    /// parser, solo quello che dicono i file. Sotto lo stesso «_gate» delle analisi.</summary>
    public async Task<CodeScriptLoadOutcome> LoadScriptsAsync(string projectPath, CancellationToken ct = default)
    {
        var started = DateTime.UtcNow.ToString("o");
        var progress = new CodeScanInProgress { ProjectPath = projectPath, Folder = "", Reload = true, StartedAt = started, Phase = "queued", PhaseStartedAt = started };
        // One key per project. A second whole-project load simply overwrites the first entry in
        // `_scanning`.
        var key = projectPath + ReloadKey;
        _scanning[key] = progress;
        await AnnounceReloadAsync(projectPath, "started", progress: progress);
        CodeScriptLoadOutcome? load = null;
        string? error = null;
        var entered = false;
        try
        {
            await _gate.WaitAsync(ct);
            entered = true;
            Step(progress, "loading");
            // Every progress step reported by the store is forwarded to `Step`. `load` holds the
            // loaded, skipped, removed and failed counts.
            load = await _store.LoadProjectAsync(projectPath, ct, true, (step, done, total) => Step(progress, step, done: done, total: total));
            // The first error is appended to the log line only when at least one script failed.
            _logger.LogInformation("[CodeGraph] ricarica dagli script di '{Project}': {Loaded} caricati, {Skipped} invariati, {Removed} tolti, {Failed} falliti{Err}",
                projectPath, load.Loaded, load.Skipped, load.Removed, load.Failed, load.Failed > 0 ? " — primo errore: " + load.FirstError : string.Empty);

            // The relink notice is sent only after a successful load, because an exception skips
            // it.
            await CodeSqlRelinkNotice.SendAsync(_hub, projectPath, load);

            return load;
        }
        catch (Exception ex)
        {
            error = ex is OperationCanceledException ? UiText.Say("annullata", "cancelled") : ex.Message;
            throw;
        }
        finally
        {
            // The gate is released only when held. The job is removed before the final
            // announcement, as in the other long-running jobs.
            if (entered)
            {
                _gate.Release();
            }

            _scanning.TryRemove(key, out _);
            await AnnounceReloadAsync(projectPath, error is null ? "done" : "failed", load, error);
        }
    }

    /// <summary>Scorre i file di una cartella: sul disco locale, o tramite MDE Remote per una radice remota.</summary>
    private async Task<(CodeScanResult Scan, RemoteCodeScan? Remote)> ScanScopeAsync(string projectPath, Scope scope, string? previousCommit, string? previousStamps, CodeLanguageCatalog catalog, CancellationToken ct)
    {
        // A scope with no remote root is scanned on disk and can use the previous commit. A remote
        // root is scanned through `RemoteCodeScanner` and uses the previous stamps instead.
        if (scope.Remote is null)
        {
            var scan = await _scanner.ScanAsync(projectPath, scope.FolderAbs, previousCommit, ct, scope.ToLogical, catalog);
            return (scan, null);
        }

        // The remote handle is returned as well, because later steps need it to fetch file
        // contents and its `Sources`.
        var remote = await _remote.ScanAsync(scope.Remote, scope.RemoteSub, previousStamps, catalog, ct);
        return (remote.Scan, remote);
    }

    /// <summary>I file scorsi più le pagine inline che ne derivano, se uno dei linguaggi le prevede.</summary>
    private static async Task<List<CodeSourceFile>> WithInlinePagesAsync(CodeLanguageCatalog catalog, IEnumerable<string> languages, CodeScanResult scan, Scope scope, RemoteCodeScan? remote, CancellationToken ct)
    {
        // When none of the given languages defines an inline template, the scanned files are
        // returned as a new list, unchanged.
        if (!languages.Any(id => catalog.ById(id)?.Definition?.Template?.Inline is not null))
        {
            return scan.AllFiles.ToList();
        }

        if (remote is null)
        {
            // Local files are expanded using the scope's per-extension encodings, which may be
            // null.
            return CodeInlinePages.Expand(catalog, scan.AllFiles, scope.Encodings);
        }

        // Only files whose extension has an inline definition are fetched before expansion.
        // `Expand` then reads their text from `remote.Sources`.
        await remote.LoadAsync(scan.AllFiles.Where(f => catalog.InlineFor(Path.GetExtension(f.LogicalPath)) is not null), ct);
        return CodeInlinePages.Expand(catalog, scan.AllFiles, remote.Sources);
    }

    /// <summary>Dove sta e come si legge la cartella «key»: una cartella del progetto, oppure
    /// <c>@alias</c>/<c>@alias/sottocartella</c> di una radice del codice.</summary>
    private async Task<Scope> ScopeOfAsync(string projectPath, string key, CancellationToken ct)
    {
        // A key without the logical `@` form names a folder inside the project.
        if (!CodeRootPaths.IsLogical(key))
        {
            // The folder may have no entry in `.development.yml`. It then gets no languages and is
            // not a program.
            var entry = ReadFolderEntry(projectPath, key).entry;
            // Project-relative keys always use `/`, so separators are converted for the local file
            // system.
            var folderAbs = Path.Combine(projectPath, key.Replace('/', Path.DirectorySeparatorChar));
            return new Scope(
                key,
                folderAbs,
                entry?.CodeGraph?.Languages?.ToList() ?? new List<string>(),
                entry?.Tags?.Any(t => string.Equals(t, "program", StringComparison.OrdinalIgnoreCase)) ?? false,
                abs => CodeGraphPaths.ToProjectRelative(projectPath, abs),
                Directory.Exists(folderAbs) ? null : UiText.Say("La cartella non esiste: " + folderAbs, "The folder does not exist: " + folderAbs));
        }

        // Example: `@lib/core` splits into alias `lib` and rest `core`.
        var (alias, rest) = CodeRootPaths.Parse(key);
        var root = (await _roots.ListAsync(projectPath, ct)).FirstOrDefault(r => r.Alias == alias);
        if (root is null)
        {
            // An undeclared alias yields a scope whose `FolderAbs` and `ToLogical` are null. Every
            // caller here checks `Unusable` before using either of them.
            return new Scope(key, null!, new List<string>(), false, null!,
                UiText.Say("la radice «@" + alias + "» non è dichiarata nel .development.yml", "the root «@" + alias + "» is not declared in .development.yml"));
        }

        var rootPath = root.RootPath;
        var sub = CodeRootContexts.Normalize(rest);
        // A sub-path counts as a context only when it matches one of the root's declared programs
        // exactly.
        var context = sub.Length == 0 ? null : root.Programs.FirstOrDefault(p => p.Path == sub);
        // With no sub-path, or no root path, the folder is the root path itself. Otherwise the
        // sub-path is appended with native separators.
        var folder = rootPath is null || sub.Length == 0 ? rootPath : Path.Combine(rootPath, sub.Replace('/', Path.DirectorySeparatorChar));
        // Reasons are checked in order: a root status other than `Ok` comes first. Remote roots
        // are never checked on disk, while local ones must have an existing folder.
        var unusable = !Analyzable(root)
            ? "@" + alias + ": " + NotAnalyzableReason(root)
            : root.IsRemote
                ? null
                : !Directory.Exists(folder)
                    ? UiText.Say("La cartella non esiste: " + folder, "The folder does not exist: " + folder)
                    : null;
        // A sub-path takes its program context's languages, or none when it is not a program. The
        // root itself takes the root's languages.
        IReadOnlyList<string> languages = sub.Length != 0 ? context?.Languages ?? Array.Empty<string>() : root.Languages;
        // For the root, `IsProgram` follows its `program` tag (ignoring case). For a sub-path it
        // means a matching program context exists.
        return new Scope(
            key,
            folder!,
            languages.ToList(),
            sub.Length == 0 ? root.Tags.Any(t => string.Equals(t, "program", StringComparison.OrdinalIgnoreCase)) : context is not null,
            abs =>
            {
                // A path outside the root gives null. A path equal to the root gives `.`. In both
                // cases the logical path is formatted with an empty relative part.
                var relative = MdExplorer.Features.Utilities.PathContainment.RelativeOrNull(rootPath, abs);
                return CodeRootPaths.Format(alias, relative is not null && relative != "." ? relative : string.Empty);
            },
            unusable,
            root.ExtensionEncodings.Count > 0 && !root.IsRemote ? root.ExtensionEncodings : null,
            root.IsRemote ? root : null,
            sub);
    }

    /// <summary>
    /// Only a root whose status is `Ok` can be analysed. Any other status makes its folders
    /// unusable here.
    /// </summary>
    private static bool Analyzable(CodeRootState root) => root.Status == CodeRootStatus.Ok;

    /// <summary>
    /// The reason is null exactly when the root can be analysed.
    /// </summary>
    private static string? NotAnalyzableReason(CodeRootState root) =>
        root.Status == CodeRootStatus.Ok ? null : root.Reason;

    /// <summary>Le cartelle-programma con i loro linguaggi, il percorso assoluto (solo se locale e
    /// utilizzabile) e l'eventuale motivo per cui non si possono guardare da qui.</summary>
    public async Task<List<CodeProgramScope>> ProgramScopesAsync(string projectPath, CancellationToken ct = default)
    {
        // One entry per program from `ListProgramsAsync`, in the same order.
        var list = new List<CodeProgramScope>();
        foreach (var program in await ListProgramsAsync(projectPath, ct))
        {
            // Each program is resolved again through `ScopeOfAsync`, which may read
            // `.development.yml` and list the roots once per folder.
            var scope = await ScopeOfAsync(projectPath, program.Folder, ct);
            // The absolute path is given only for usable local scopes. A remote scope with no
            // other problem still gets an `Unusable` text, because its files cannot be read from
            // this machine.
            list.Add(new CodeProgramScope
            {
                Folder = program.Folder,
                Languages = scope.Languages,
                AbsolutePath = scope.Unusable is null && scope.Remote is null ? scope.FolderAbs : null,
                ToLogical = scope.ToLogical,
                Unusable = scope.Unusable ?? (scope.Remote is not null ? UiText.Say("radice remota: i suoi file non si guardano da qui", "remote root: its files are not looked at from here") : null),
            });
        }

        return list;
    }

    /// <summary>Lo stato del sorgente di una cartella: quello registrato all'ultimo scorrimento
    /// accanto a quello letto adesso.</summary>
    public async Task<CodeSourceControlView> SourceControlAsync(string projectPath, string folderRelative, CancellationToken ct = default)
    {
        // The key is normalised so that the stored scan state and the scope are looked up under
        // the same key.
        folderRelative = NormalizeRelative(folderRelative);
        var scope = await ScopeOfAsync(projectPath, folderRelative, ct);
        // Null when the folder has never been scanned. `ScannedAt` and `Scanned` then stay null in
        // the view.
        var scan = await _store.GetScanStateAsync(projectPath, folderRelative, ct);

        SourceControlInfo now;

        // An unusable scope takes priority over a remote one. Only a usable local folder is
        // actually probed.
        if (scope.Unusable is not null)
        {
            now = new SourceControlInfo { Kind = "unknown", Note = scope.Unusable };
        }
        else if (scope.Remote is not null)
        {
            now = new SourceControlInfo { Kind = "unknown", Note = UiText.Say("radice remota: MDE Remote non dice ancora la revisione", "remote root: MDE Remote does not report the revision yet") };
        }
        else
        {
            now = await _sourceControl.ProbeAsync(scope.FolderAbs, ct);
        }

        return new CodeSourceControlView
        {
            Folder = folderRelative,
            ScannedAt = scan?.ScannedAt,
            Scanned = scan?.SourceControl,
            Now = now
        };
    }

    /// <summary>I linguaggi di una cartella: quelli scelti nel config e quelli dedotti dai suoi file,
    /// con i problemi delle definizioni dei linguaggi del progetto.</summary>
    public async Task<CodeFolderLanguages> GetLanguagesAsync(string projectPath, string folderRelative, CancellationToken ct = default)
    {
        folderRelative = NormalizeRelative(folderRelative);
        var scope = await ScopeOfAsync(projectPath, folderRelative, ct);
        // An unusable scope (missing folder, undeclared alias, or root not `Ok`) is reported as
        // `DirectoryNotFoundException` with the reason as its message.
        if (scope.Unusable is not null)
        {
            throw new DirectoryNotFoundException(scope.Unusable);
        }

        var catalog = CodeLanguageCatalog.ForProjectMovingFlatFiles(projectPath);
        // No previous commit or stamps are passed, so the scan is not limited by earlier state.
        var (detected, _) = await ScanScopeAsync(projectPath, scope, null, null, catalog, ct);

        // Detection gets absolute paths for local scopes and logical paths for remote ones,
        // because remote files have no local path.
        return new CodeFolderLanguages
        {
            Folder = folderRelative,
            IsProgramFolder = scope.IsProgram,
            Selected = scope.Languages,
            Detected = CodeLanguageDetector.Detect(detected.AllFiles.Select(f => scope.Remote is null ? f.AbsolutePath : f.LogicalPath), _extractors.ForProject(catalog), catalog),
            DefinitionProblems = catalog.Errors.Select(e => new LanguageDefinitionProblem
            {
                Id = e.Key,
                DefinitionPath = CodeGraphPaths.ToProjectRelative(projectPath, e.Value.DefinitionPath),
                Message = e.Value.Reason,
            }).ToList(),
            LanguageNotices = catalog.Notices,
            ScanMode = detected.Mode,
            Describe = DescriptionModeOf(projectPath, folderRelative),
        };
    }

    /// <summary>Il modo di descrizione di una cartella, letto dal suo config in
    /// <c>.development.yml</c>; senza file vale <c>onDemand</c>.</summary>
    public string DescriptionModeOf(string projectPath, string folderRelative)
    {
        // Keys are normalised so that `src/app/` and `src/app` read the same entry.
        folderRelative = NormalizeRelative(folderRelative);
        var path = Path.Combine(projectPath, ".development.yml");
        if (!File.Exists(path))
        {
            return "onDemand";
        }

        var cfg = DevelopmentConfigFile.Config(path);
        // A logical key looks up the root by alias. A non-empty normalised sub-path picks the
        // matching program's settings, an empty one picks the root's. An unknown alias or program
        // gives null. A project key matches folder entries ignoring case after normalisation.
        FolderCodeGraphConfig? code = CodeRootPaths.IsLogical(folderRelative)
            ? CodeRootPaths.Parse(folderRelative) is var (alias, sub)
                && cfg.CodeRoots?.FirstOrDefault(r => r.Alias == alias) is { } root
                    ? (CodeRootContexts.Normalize(sub) is { Length: > 0 } contextSub
                        ? root.Programs?.FirstOrDefault(p => CodeRootContexts.Normalize(p.Path) == contextSub)?.CodeGraph
                        : root.CodeGraph)
                    : null
            : cfg.Folders.FirstOrDefault(f => string.Equals(NormalizeRelative(f.Path), folderRelative, StringComparison.OrdinalIgnoreCase))?.CodeGraph;
        // The folder label is passed so that an error about an invalid mode can name the folder.
        return CodeDescriptionModes.Parse(code?.Describe, $"'{folderRelative}'");
    }

    /// <summary>Scrive i linguaggi di una cartella (o di una radice del codice) nel
    /// <c>.development.yml</c>. I linguaggi sono validati contro il catalogo e il modo di
    /// descrizione contro i valori noti prima di scrivere.</summary>
    /// <param name="descriptionMode"><c>null</c>: resta il modo di descrizione già salvato.</param>
    public void SaveLanguages(string projectPath, string folderRelative, IReadOnlyList<string> languages, string? descriptionMode = null)
    {
        // Normalising here makes later saves update the same entry instead of adding a duplicate
        // path.
        folderRelative = NormalizeRelative(folderRelative);
        var catalog = CodeLanguageCatalog.ForProject(projectPath);
        // Every language id is checked against the catalog before the file is read or written. An
        // unknown id leaves `.development.yml` untouched.
        foreach (var id in languages)
        {
            catalog.Require(id);
        }

        if (descriptionMode is not null)
        {
            // The parsed value is discarded. The call only rejects an unknown mode before anything
            // is written.
            CodeDescriptionModes.Parse(descriptionMode, $"'{folderRelative}'"); // Throw su un valore sconosciuto
        }

        var path = Path.Combine(projectPath, ".development.yml");
        // A missing file starts from an empty configuration, which is written out at the end.
        var cfg = File.Exists(path) ? DevelopmentConfigFile.Config(path) : new DevelopmentConfig();

        if (CodeRootPaths.IsLogical(folderRelative))
        {
            var (alias, rest) = CodeRootPaths.Parse(folderRelative);

            // Languages can be chosen only for roots already declared in the configuration.
            var root = cfg.CodeRoots?.FirstOrDefault(r => r.Alias == alias) ?? throw new InvalidOperationException(UiText.Say(
                $"La radice «@{alias}» non è dichiarata: collegala prima di scegliere i linguaggi.",
                $"The root «@{alias}» is not declared: link it before choosing the languages."));
            var sub = CodeRootContexts.Normalize(rest);
            if (sub.Length == 0)
            {
                // An empty list clears the whole code graph block, including `Describe`. Example:
                // `[]` with mode `all` stores nothing. Ids are deduplicated ignoring case, so
                // `Java` and `java` keep only `Java`.
                root.CodeGraph = languages.Count == 0
                    ? null
                    : new FolderCodeGraphConfig { Languages = languages.Distinct(StringComparer.OrdinalIgnoreCase).ToList(), Describe = descriptionMode ?? root.CodeGraph?.Describe };
            }
            else
            {
                // A sub-path must match a program already declared under the root, compared after
                // normalisation.
                var context = root.Programs?.FirstOrDefault(p => CodeRootContexts.Normalize(p.Path) == sub) ?? throw new InvalidOperationException(UiText.Say(
                    $"@{alias}/{sub} non è marcata come programma: marcala prima di scegliere i linguaggi.",
                    $"@{alias}/{sub} is not marked as a program: mark it before choosing the languages."));
                context.CodeGraph = languages.Count == 0
                    ? null
                    : new FolderCodeGraphConfig { Languages = languages.Distinct(StringComparer.OrdinalIgnoreCase).ToList(), Describe = descriptionMode ?? context.CodeGraph?.Describe };
            }

            // The root branch writes and returns here, so the project-folder logic below never
            // runs for a logical key.
            MdeRepoWriter.WriteDevelopmentConfig(path, cfg, new MdeWhy("scelti i linguaggi del grafo del codice per una radice esterna", "code graph languages chosen for an external root"));
            _logger.LogInformation("[CodeGraph] '@{Alias}': linguaggi = {Langs}", alias, languages.Count == 0 ? "(nessuno)" : string.Join(", ", languages));
            return;
        }

        // The entry is matched ignoring case after normalisation, as in `ReadFolderEntry`.
        var entry = cfg.Folders.FirstOrDefault(f => string.Equals(NormalizeRelative(f.Path), folderRelative, StringComparison.OrdinalIgnoreCase));
        if (entry is null)
        {
            // With no entry and no languages, the method returns without writing, so the file
            // stays byte-for-byte as it was.
            if (languages.Count == 0)
            {
                return; // nessuna voce e niente da salvare: non serve toccare il file.
            }

            // A new entry is tagged `program`. An existing entry keeps its own tags, and
            // `ListProgramsAsync` lists it only if one of them is `program`.
            entry = new DevelopmentFolder { Path = folderRelative, Tags = ["program"] };
            cfg.Folders.Add(entry);
        }

        // Same rule as for roots: an empty list removes the block, and a null `descriptionMode`
        // keeps the saved mode.
        entry.CodeGraph = languages.Count == 0
            ? null
            : new FolderCodeGraphConfig { Languages = languages.Distinct(StringComparer.OrdinalIgnoreCase).ToList(), Describe = descriptionMode ?? entry.CodeGraph?.Describe };
        MdeRepoWriter.WriteDevelopmentConfig(path, cfg, new MdeWhy("scelti i linguaggi del grafo del codice per una cartella", "code graph languages chosen for a folder"));
        _logger.LogInformation("[CodeGraph] '{Folder}': linguaggi = {Langs}", folderRelative, languages.Count == 0 ? "(nessuno)" : string.Join(", ", languages));
    }

    /// <summary>I file di «languageId» di tutte le cartelle-programma analizzabili (pagine inline
    /// comprese), ordinati per percorso logico, con le codifiche e la fonte remota se c'è.</summary>
    public async Task<List<CodeLanguageFiles>> FilesOfLanguageAsync(string projectPath, CodeLanguageCatalog catalog, string languageId, CancellationToken ct = default)
    {
        var list = new List<CodeLanguageFiles>();
        var programs = await ListProgramsAsync(projectPath, ct);
        // Programs whose root cannot be analysed are left out without any notice.
        foreach (var program in programs.Where(p => p.Linked))
        {
            ct.ThrowIfCancellationRequested();
            var scope = await ScopeOfAsync(projectPath, program.Folder, ct);
            // Scopes that cannot be read here, such as a missing folder, are skipped silently.
            if (scope.Unusable is not null)
            {
                continue;
            }

            var (scan, remote) = await ScanScopeAsync(projectPath, scope, null, null, catalog, ct);
            // Inline pages are expanded only for the requested language.
            var all = await WithInlinePagesAsync(catalog, new[] { languageId }, scan, scope, remote, ct);
            // The language is matched ignoring case and files are sorted by ordinal logical path,
            // so the order is stable across runs.
            var files = all
                .Where(f => string.Equals(catalog.LanguageOf(f), languageId, StringComparison.OrdinalIgnoreCase))
                .OrderBy(f => f.LogicalPath, StringComparer.Ordinal)
                .ToList();
            if (remote is not null)
            {
                // For a remote root, file contents are fetched now, so that the returned `Sources`
                // hold the text of every listed file.
                await remote.LoadAsync(files, ct);
            }

            list.Add(new CodeLanguageFiles(program.Folder, files, scope.Encodings, remote?.Sources));
        }

        return list;
    }

    /// <summary>Tutte le cartelle-programma: quelle del progetto marcate <c>program</c> con dei
    /// linguaggi, le radici del codice marcate <c>program</c> e i loro programmi.</summary>
    public async Task<List<CodeProgramFolder>> ListProgramsAsync(string projectPath, CancellationToken ct = default)
    {
        var all = new List<CodeProgramFolder>();
        var devPath = Path.Combine(projectPath, ".development.yml");
        // Without `.development.yml` the list is empty, and code roots are not consulted either.
        if (!File.Exists(devPath))
        {
            return all;
        }

        var cfg = DevelopmentConfigFile.Config(devPath);
        // A project folder must have at least one language and a `program` tag (ignoring case).
        // Its path is normalised.
        all.AddRange(cfg.Folders
            .Where(f => f.CodeGraph?.Languages?.Count > 0 && f.Tags?.Any(t => string.Equals(t, "program", StringComparison.OrdinalIgnoreCase)) == true)
            .Select(f => new CodeProgramFolder { Folder = NormalizeRelative(f.Path), Languages = [.. f.CodeGraph!.Languages] }));

        var roots = await _roots.ListAsync(projectPath, ct);
        // A root is listed when it has languages and a `program` tag. It is marked `Linked` only
        // when its status is `Ok`, and the reason explains otherwise.
        all.AddRange(roots.Where(r => r.Languages.Count > 0 && r.Tags.Any(t => string.Equals(t, "program", StringComparison.OrdinalIgnoreCase))).Select(r => new CodeProgramFolder { Folder = "@" + r.Alias, Languages = [.. r.Languages], Linked = Analyzable(r), Reason = NotAnalyzableReason(r) }));
        // A root's programs need only languages, not the root's tag. They share the root's
        // availability and reason.
        all.AddRange(roots.SelectMany(r => r.Programs.Where(p => p.Languages.Count > 0).Select(p => new CodeProgramFolder { Folder = CodeRootPaths.Format(r.Alias, p.Path), Languages = [.. p.Languages], Linked = Analyzable(r), Reason = NotAnalyzableReason(r) })));
        return all;
    }

    /// <summary>I file di registrazione (<c>META-INF/services/&lt;interface&gt;</c>) delle
    /// cartelle-programma locali, per percorso logico, con il loro contenuto. Le cartelle ignorate
    /// dallo scorrimento non si visitano; le radici remote si saltano e finiscono nell'elenco
    /// degli avvisi.</summary>
    private async Task<(List<(string LogicalPath, string Content)> Files, List<string> Skipped)> RegistrationFilesAsync(string projectPath, CancellationToken ct)
    {
        // Ordinal keys with first-wins insertion: when two programs reach the same logical path,
        // the first content read is kept.
        var files = new Dictionary<string, string>(StringComparer.Ordinal);
        // Only remote programs add a notice here. Unusable scopes are skipped silently.
        var skippedRemote = new List<string>();
        foreach (var program in await ListProgramsAsync(projectPath, ct))
        {
            var scope = await ScopeOfAsync(projectPath, program.Folder, ct);
            if (scope.Unusable is not null)
            {
                continue;
            }

            if (scope.Remote is not null)
            {
                skippedRemote.Add(UiText.Say($"registrazioni: {program.Folder} è remota, i suoi META-INF/services non si leggono ancora", $"registrations: {program.Folder} is remote, its META-INF/services are not read yet"));
                continue;
            }

            // Explicit stack instead of recursion, walking depth-first from the program folder.
            var stack = new Stack<string>();
            stack.Push(scope.FolderAbs);
            while (stack.Count > 0)
            {
                ct.ThrowIfCancellationRequested();
                var current = stack.Pop();
                IEnumerable<string> dirs;
                // A directory that cannot be listed, because of access rights or I/O errors, is
                // skipped and the walk goes on.
                try
                {
                    dirs = Directory.EnumerateDirectories(current);
                }
                catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
                {
                    continue;
                }

                foreach (var d in dirs)
                {
                    var name = Path.GetFileName(d);
                    // Uses the scanner's ignored directory names, so the walk skips the same
                    // folders as an analysis scan.
                    if (CodeChangeScanner.IgnoredDirectoryNames.Contains(name))
                    {
                        continue;
                    }

                    // Only a `services` folder directly under `META-INF` counts. Its direct files
                    // are read and the walk does not descend into it.
                    if (name == "services" && Path.GetFileName(current) == "META-INF")
                    {
                        foreach (var f in Directory.EnumerateFiles(d))
                        {
                            var logical = scope.ToLogical(f);
                            if (!files.ContainsKey(logical))
                            {
                                // Registration files are read as UTF-8.
                                files[logical] = File.ReadAllText(f, System.Text.Encoding.UTF8);
                            }
                        }
                        continue;
                    }

                    stack.Push(d);
                }
            }
        }

        return (files.Select(kv => (kv.Key, kv.Value)).ToList(), skippedRemote);
    }

    /// <summary>I ponti tra le cartelle-programma analizzabili, dedotti dai loro build. Le radici
    /// remote non partecipano: danno solo un avviso.</summary>
    public async Task<(List<CodeBridge> Bridges, List<string> Warnings)> BridgesAsync(string projectPath, CancellationToken ct = default, IReadOnlyList<CodeProgramFolder>? programs = null)
    {
        var locations = new List<CodeProgramLocation>();
        var warnings = new List<string>();
        // Callers that already hold the program list can pass it and avoid reading the
        // configuration again.
        foreach (var program in programs ?? await ListProgramsAsync(projectPath, ct))
        {
            // Programs on roots that cannot be analysed here are left out silently.
            // `AnalyzeProjectAsync` reports them separately.
            if (!program.Linked)
            {
                continue;
            }

            var scope = await ScopeOfAsync(projectPath, program.Folder, ct);
            // Remote programs take no part in bridge discovery and only add a warning.
            if (scope.Remote is not null)
            {
                warnings.Add(UiText.Say($"{program.Folder}: radice remota, i ponti del build non si leggono ancora", $"{program.Folder}: remote root, build bridges are not read yet"));
                continue;
            }

            locations.Add(new CodeProgramLocation(program.Folder, scope.FolderAbs));
        }

        // The same warnings list is handed to `CodeBuildBridges.Find`, so anything it adds is
        // returned along with the bridges.
        return (CodeBuildBridges.Find(locations, warnings), warnings);
    }

    /// <summary>I ponti che partono da «folder» verso cartelle già analizzate, per i linguaggi
    /// «languages»: i file bersaglio per linguaggio e un'impronta ordinata dei ponti usati. I ponti
    /// verso cartelle non ancora analizzate o non utilizzabili finiscono negli avvisi.</summary>
    private async Task<BridgeSet> BridgesForAsync(string projectPath, string folder, List<string> languages, CodeFolderAnalysisOutcome outcome, CancellationToken ct)
    {
        var set = new BridgeSet();
        // Bridges are computed for the whole project and then filtered to those starting at
        // `folder`.
        var (bridges, warnings) = await BridgesAsync(projectPath, ct);
        // Bridge-discovery warnings are filed under the `bridges` key with a `ponti: ` prefix.
        outcome.Warnings.AddRange("bridges", warnings.Select(w => "ponti: " + w));
        var signatures = new List<string>();
        // A bridge counts only when its language is one of the folder's languages, compared
        // ignoring case.
        foreach (var bridge in bridges.Where(b => b.From == folder && languages.Contains(b.Language, StringComparer.OrdinalIgnoreCase)))
        {
            var signature = bridge.To + "@" + bridge.Language;
            // A target with no stored scan state is deferred with a warning. Its entry is missing
            // from the signature now and appears once the target has been analysed.
            if (await _store.GetScanStateAsync(projectPath, bridge.To, ct) is null)
            {
                outcome.Warnings.Add("bridges", UiText.Say(
                    $"ponte verso {bridge.To} ({bridge.Evidence}) rimandato: {bridge.To} non è ancora stato analizzato; si fa alla prossima analisi",
                    $"bridge to {bridge.To} ({bridge.Evidence}) postponed: {bridge.To} has not been analysed yet; it is done at the next analysis"));
                continue;
            }

            // The target's scope must be usable. Otherwise the bridge is skipped and the reason is
            // recorded.
            var scope = await ScopeOfAsync(projectPath, bridge.To, ct);
            if (scope.Unusable is not null)
            {
                outcome.Warnings.Add("bridges", UiText.Say("ponte verso " + bridge.To + " non fatto: " + scope.Unusable, "bridge to " + bridge.To + " not made: " + scope.Unusable));
                continue;
            }

            // The target is scanned on disk with no previous commit and no catalog.
            var scan = await _scanner.ScanAsync(projectPath, scope.FolderAbs, null, ct, scope.ToLogical, null);
            // Keeps only the target files the project catalog assigns to the bridge's language.
            var targets = scan.AllFiles.Where(f => CodeLanguageCatalog.ForProject(projectPath).ForFile(f.AbsolutePath)?.Id == bridge.Language).ToList();
            // Target files are grouped per language. Several bridges in the same language add to
            // one list.
            if (!set.Files.TryGetValue(bridge.Language, out var files))
            {
                set.Files[bridge.Language] = files = new List<CodeSourceFile>();
            }

            files.AddRange(targets);
            outcome.Bridges.Add(bridge);
            signatures.Add(signature);
        }

        // Example: `lib@java`, `api@java`, `lib@java` give `api@java;lib@java`. Duplicates are
        // removed and entries are sorted ordinally, so the signature does not depend on bridge
        // order.
        set.Signature = string.Join(";", signatures.Distinct().OrderBy(x => x, StringComparer.Ordinal));
        return set;
    }

    /// <summary>Ordina «keys» in modo che per ogni ponte <c>From → To</c> la cartella <c>To</c> venga
    /// prima di <c>From</c>; nei cicli resta l'ordine di partenza.</summary>
    private static List<string> DependenciesFirst(List<string> keys, List<CodeBridge> bridges)
    {
        var ordered = new List<string>();
        // Only the presence of a key is checked. Values 1 and 2 are written but never told apart.
        var state = new Dictionary<string, int>(StringComparer.Ordinal); // assente, in corso, fatto
        void Visit(string k)
        {
            // Any key seen before is skipped, whether finished or still on the current path. This
            // is what ends cycles.
            if (state.ContainsKey(k))
            {
                return; // fatto, o un ciclo: il secondo giro lo lascia perdere.
            }

            state[k] = 1;
            // Bridges to folders outside `keys` are ignored, so only listed folders are ordered.
            foreach (var dep in bridges.Where(b => b.From == k).Select(b => b.To).Where(keys.Contains))
            {
                Visit(dep);
            }

            // Post-order: a folder is appended only after all of its bridge targets. Example: with
            // A→B and B→C, keys [A, B, C] become [C, B, A].
            state[k] = 2;
            ordered.Add(k);
        }

        // Cycle trace: keys [A, B] with A→B and B→A. A starts, B is visited, B's visit to A
        // returns at once, so the result is [B, A].
        foreach (var k in keys)
        {
            Visit(k);
        }

        return ordered;
    }

    /// <summary>Analizza tutte le cartelle-programma: quelle non analizzabili su questa macchina danno
    /// solo un avviso, le altre si analizzano in ordine di dipendenza dei ponti.</summary>
    public async Task<List<CodeFolderAnalysisOutcome>> AnalyzeProjectAsync(string projectPath, bool includeExtractorChanges, CancellationToken ct = default)
    {
        var outcomes = new List<CodeFolderAnalysisOutcome>();
        var programs = await ListProgramsAsync(projectPath, ct);
        // Programs on roots that are not `Ok` are not analysed. They get an outcome carrying only
        // a `not-analysed-here` warning with the root's reason.
        foreach (var f in programs.Where(p => !p.Linked))
        {
            outcomes.Add(new CodeFolderAnalysisOutcome { Folder = f.Folder, Languages = f.Languages, Warnings = { { "not-analysed-here", UiText.Say($"{f.Folder} non analizzata su questa macchina: {f.Reason}", $"{f.Folder} not analysed on this machine: {f.Reason}") } } });
        }

        // Bridges are computed once here to order the folders. Each folder analysis reads its own
        // bridges again.
        var bridges = (await BridgesAsync(projectPath, ct)).Bridges;
        var folders = programs.Where(p => p.Linked).Select(p => p.Folder).ToList();
        // Bridge targets are analysed before the folders that depend on them. A bridge to an
        // unanalysed folder would otherwise be deferred.
        foreach (var folder in DependenciesFirst(folders, bridges))
        {
            // Cancellation is checked between folders, so a folder already being analysed runs to
            // its end.
            ct.ThrowIfCancellationRequested();
            outcomes.Add(await AnalyzeFolderAsync(projectPath, folder, includeExtractorChanges, ct));
        }

        return outcomes;
    }

    /// <summary>L'analisi di una cartella-programma.</summary>
    public Task<CodeFolderAnalysisOutcome> AnalyzeFolderAsync(string projectPath, string folderRelative, bool includeExtractorChanges, CancellationToken ct = default) =>
        AnalyzeScopeAsync(projectPath, folderRelative, includeExtractorChanges, false, ct);

    /// <summary>Il giro dopo un turno: ogni cartella-programma analizzabile, senza riprendere i file
    /// rimasti indietro per un cambio di estrattore.</summary>
    public async Task<List<CodeFolderAnalysisOutcome>> RefreshAfterTurnAsync(string projectPath, CancellationToken ct = default)
    {
        var outcomes = new List<CodeFolderAnalysisOutcome>();
        // Folders are taken in configuration order, without ordering by bridges.
        var folders = (await ListProgramsAsync(projectPath, ct)).Where(p => p.Linked).Select(p => p.Folder).ToList();
        foreach (var folder in folders)
        {
            ct.ThrowIfCancellationRequested();
            // Passes `false` for extractor changes and `true` as the last flag, where
            // `AnalyzeFolderAsync` passes the caller's flag and `false`.
            outcomes.Add(await AnalyzeScopeAsync(projectPath, folder, false, true, ct));
        }

        return outcomes;
    }

    /// <summary>Gli script delle cartelle-programma (sotto «folderPrefix», se dato) scritti da un
    /// estrattore o da una versione diversa da quella attuale, il cui sorgente c'è ancora.</summary>
    public async Task<List<CodeOutdatedScript>> ListOutdatedScriptsAsync(string projectPath, string folderPrefix, CancellationToken ct = default, IReadOnlyList<CodeProgramFolder>? programs = null)
    {
        var list = new List<CodeOutdatedScript>();
        // Without `.development.yml` there are no programs, so the list is empty.
        if (!File.Exists(Path.Combine(projectPath, ".development.yml")))
        {
            return list;
        }

        // A null or empty prefix means no filter. Otherwise the prefix is normalised like folder
        // keys.
        var prefix = NormalizeRelative(folderPrefix ?? string.Empty);
        // The resolver turns each script's logical source into a file path or a remote root.
        var resolver = await _roots.CreateResolverAsync(projectPath, ct);
        // Extractors are built once from the project catalog, for every language.
        var extractors = _extractors.ForProject(CodeLanguageCatalog.ForProject(projectPath));
        var folders = (programs ?? await ListProgramsAsync(projectPath, ct)).Where(p => p.Linked).Select(p => (p.Folder, p.Languages)).ToList();
        foreach (var (folder, languages) in folders)
        {
            // Each program's scripts live under the scripts root, mirroring the folder key.
            var scriptsDir = Path.Combine(CodeGraphPaths.GetScriptsRoot(projectPath), folder.Replace('/', Path.DirectorySeparatorChar));
            if (!Directory.Exists(scriptsDir))
            {
                continue;
            }

            foreach (var script in Directory.EnumerateFiles(scriptsDir, "*.ast.ttl", SearchOption.AllDirectories))
            {
                // Scripts with no readable header are skipped.
                var header = CodeScriptTurtle.ReadHeaderLine(script);
                if (header is null)
                {
                    continue;
                }

                var source = header.Source;
                var language = header.Language;
                var extractorName = header.Extractor;
                var version = header.ExtractorVersion;
                // A header without a source or a language cannot be matched to a program, so it is
                // skipped.
                if (source is null || language is null)
                {
                    continue;
                }

                // Adding `/` on both sides makes the prefix match whole path segments. Example:
                // `src/app` matches `src/app/Main.java`, but not `src/application/Main.java`.
                if (prefix.Length > 0 && !(source + "/").StartsWith(prefix + "/", StringComparison.Ordinal))
                {
                    continue;
                }

                // Scripts in languages the folder no longer selects are left out. Stale scripts
                // are handled elsewhere.
                if (!languages.Contains(language, StringComparer.OrdinalIgnoreCase))
                {
                    continue;
                }

                // A language with no available extractor cannot be compared, so it is skipped.
                var extractor = extractors.Get(language);
                if (extractor is null)
                {
                    continue;
                }

                // The current version is the emitter version derived from the extractor's own
                // version, the same value `WriteScripts` stamps into headers.
                var currentVersion = CodeBodyHash.EmitterVersion(extractor.ExtractorVersion);
                // A script is outdated when either the extractor name or the version differs.
                if (extractorName == extractor.ExtractorName && version == currentVersion)
                {
                    continue;
                }

                // Remote sources are taken as present. Local ones must exist as files. A resolver
                // `InvalidOperationException` skips the script.
                try
                {
                    if (!resolver.RemoteOf(source).HasValue && !File.Exists(resolver.Resolve(source)))
                    {
                        continue;
                    }
                }
                catch (InvalidOperationException)
                {
                    continue;
                }

                list.Add(new CodeOutdatedScript
                {
                    Folder = folder,
                    Source = source,
                    Language = language,
                    Extractor = extractorName,
                    Version = version,
                    CurrentExtractor = extractor.ExtractorName,
                    CurrentVersion = currentVersion
                });
            }
        }

        return list;
    }

    /// <summary>Vero se lo script di «file» manca o è stato scritto da un altro estrattore o da
    /// un'altra versione.</summary>
    private static bool ScriptFromOtherExtractor(string projectPath, CodeSourceFile file, ICodeExtractor extractor)
    {
        // A script that is missing or has no readable header counts as written by another
        // extractor, so its file gets extracted again.
        var header = CodeScriptTurtle.ReadHeaderLine(CodeScriptWriter.ScriptPathFor(projectPath, file.LogicalPath, CodeScriptKind.Ast));

        return header is null
            || header.Extractor != extractor.ExtractorName
            || header.ExtractorVersion != CodeBodyHash.EmitterVersion(extractor.ExtractorVersion);
    }

    /// <summary>Vero se lo script di «file» va riscritto: manca, è di un altro estrattore o versione,
    /// o il sorgente è cambiato.</summary>
    /// <summary>
    /// Stamps each resolved script with its source hash, emitter version and project, and writes the ones whose text
    /// changed (their paths go to <paramref name="written"/>).
    /// </summary>
    private static void WriteScripts(string projectPath, CodeLanguage lang, ICodeExtractor extractor, CodeExtractionResult extracted,
        ICodeSources sources, List<(CodeSourceFile file, CodeScript script, string path, CodeScriptHeader? old)> resolved,
        Func<string, IReadOnlyList<string>> diskPaths, CodeFolderAnalysisOutcome outcome, List<string> written)
    {
        // One version value is stamped into every script of this extraction.
        var version = CodeBodyHash.EmitterVersion(extractor.ExtractorVersion);
        foreach (var (file, scriptText, target, header) in resolved)
        {
            // The source text comes from the given `sources`, the same provider the extractor
            // used.
            var text = sources.Read(file);
            // Body hashes are computed from the source text, followed by the hash of the whole
            // source.
            CodeBodyHash.Apply(scriptText, text);
            scriptText.Header.SourceHash = CodeSourceText.Hash(text);
            scriptText.Header.ExtractorVersion = version;
            // The extractor's own project assignment wins. Otherwise the project is derived from
            // the file, language and disk paths.
            scriptText.Header.Project = extracted.Projects.TryGetValue(file.LogicalPath, out var project) ? project : CodeProjectFiles.Of(file, lang.Id, projectPath, diskPaths);
            // When source hash and version match the old header, the old `GeneratedAt` is kept so
            // an unchanged script can serialise to the same text. Otherwise the file counts as
            // reparsed.
            if (header is not null && header.SourceHash == scriptText.Header.SourceHash && header.ExtractorVersion == version)
            {
                scriptText.Header.GeneratedAt = header.GeneratedAt;
            }
            else
            {
                outcome.Reparsed++;
            }

            // Only scripts whose serialised text differs are written, and only those paths are
            // loaded later.
            if (CodeScriptWriter.WriteIfChanged(target, CodeScriptWriter.Serialize(scriptText)))
            {
                written.Add(target);
            }
        }
    }

    /// <summary>
    /// True when the script is missing, comes from another extractor or version, or its source hash
    /// differs from the current source (compared ignoring case). Unlike `ScriptFromOtherExtractor`,
    /// this also checks content.
    /// </summary>
    private static bool NeedsReparse(string projectPath, CodeSourceFile file, ICodeExtractor extractor, ICodeSources sources)
    {
        var header = CodeScriptTurtle.ReadHeaderLine(CodeScriptWriter.ScriptPathFor(projectPath, file.LogicalPath, CodeScriptKind.Ast));

        return header is null
            || header.Extractor != extractor.ExtractorName
            || header.ExtractorVersion != CodeBodyHash.EmitterVersion(extractor.ExtractorVersion)
            || !string.Equals(header.SourceHash, CodeSourceText.Hash(sources.Read(file)), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Chi rivendica quali file: le cartelle-programma con i loro linguaggi, e i file delle
    /// chiusure dei semi salvati (tranne «exceptSeed») col linguaggio del seme.</summary>
    private async Task<List<(string ClaimerFolder, IReadOnlyCollection<string> Languages)>> ClaimsAsync(string projectPath, string exceptSeed, CancellationToken ct)
    {
        // Every program folder claims its sources in its own languages.
        var claims = (await ListProgramsAsync(projectPath, ct))
            .Select(c => (ClaimerFolder: c.Folder, Languages: (IReadOnlyCollection<string>)c.Languages))
            .ToList();
        // When no seed store is registered, only program folders make claims.
        if (_services.GetService(typeof(CodeSeedStore)) is CodeSeedStore seeds)
        {
            // Closures without a language, and the seed being processed, make no claim.
            foreach (var closure in seeds.All(projectPath).Values.Where(c => c.Seed != exceptSeed && c.Language != null))
            {
                // Each closure file becomes its own claimer with the seed's single language, so a
                // claim covers exactly that file.
                claims.AddRange(closure.Files.Select(f => (ClaimerFolder: f, Languages: (IReadOnlyCollection<string>)new[] { closure.Language! })));
            }
        }

        return claims;
    }

    /// <summary>I semi di un progetto, da <c>.development.yml</c>, con i percorsi in forma canonica.</summary>
    public static List<CodeSeedConfig> SeedsOf(string projectPath)
    {
        var path = Path.Combine(projectPath, ".development.yml");
        var seeds = File.Exists(path) ? DevelopmentConfigFile.Config(path).Seeds : null;
        // Entries with a blank path are dropped. Null pruned or included lists become empty.
        // Example: ` \a\b\ ` normalises to `a/b`.
        return (seeds ?? new()).Where(s => !string.IsNullOrWhiteSpace(s.Path))
            .Select(s => new CodeSeedConfig { Path = NormalizeSeed(s.Path), Pruned = (s.Pruned ?? new()).Select(NormalizeSeed).ToList(), Included = (s.Included ?? new()).Select(NormalizeSeed).ToList() })
            .ToList();
    }

    /// <summary>Un percorso di seme nella sua forma canonica: «/» come separatore, niente spazi né
    /// barre ai lati.</summary>
    public static string NormalizeSeed(string path) =>
        (path ?? string.Empty).Replace('\\', '/').Trim().Trim('/');

    /// <summary>Salva (o toglie) un seme nel <c>.development.yml</c>. Non avvia nessuna analisi.</summary>
    public void SaveSeed(string projectPath, string seed, IEnumerable<string>? pruned, bool remove = false, IEnumerable<string>? included = null)
    {
        seed = NormalizeSeed(seed);
        var path = Path.Combine(projectPath, ".development.yml");
        var cfg = File.Exists(path) ? DevelopmentConfigFile.Config(path) : new DevelopmentConfig();
        // Any entry with the same normalised path is removed first, so saving replaces a seed
        // instead of duplicating it.
        var list = (cfg.Seeds ?? new()).Where(s => NormalizeSeed(s.Path) != seed).ToList();

        if (!remove)
        {
            // Pruned and included paths are normalised, deduplicated and sorted ordinally, so
            // saving the same sets twice writes the same text.
            list.Add(new CodeSeedConfig { Path = seed, Pruned = (pruned ?? []).Select(NormalizeSeed).Distinct().OrderBy(p => p, StringComparer.Ordinal).ToList(), Included = (included ?? []).Select(NormalizeSeed).Distinct().OrderBy(p => p, StringComparer.Ordinal).ToList() });
        }

        // An empty list is stored as null. The remaining seeds are sorted by path.
        cfg.Seeds = list.Count == 0 ? null : list.OrderBy(s => s.Path, StringComparer.Ordinal).ToList();
        MdeRepoWriter.WriteDevelopmentConfig(path, cfg, new MdeWhy(
            remove ? "tolto un seme del grafo del codice" : "aggiornati i semi del grafo del codice",
            remove ? "a code graph seed removed" : "code graph seeds updated"));
    }

    /// <summary>Analizza un seme del progetto: calcola la sua chiusura di file e, se rispetto
    /// all'ultima salvata ci sono file aggiunti o tolti, chiede conferma prima di procedere. Poi
    /// estrae gli script della chiusura, ricollega gli script di altri contesti, toglie quelli dei
    /// file usciti non rivendicati da altri, carica i cambiamenti nel grafo e salva la chiusura.</summary>
    public async Task<CodeSeedAnalysisOutcome> AnalyzeSeedAsync(string projectPath, string seed, bool confirm, CancellationToken ct = default)
    {
        seed = NormalizeSeed(seed);
        var result = new CodeSeedAnalysisOutcome { Seed = seed };
        // Only configured seeds can be analysed, matched on the normalised path.
        var config = SeedsOf(projectPath).FirstOrDefault(s => s.Path == seed)
            ?? throw new InvalidOperationException(UiText.Say($"{seed} non è un seme del progetto: prima «Analizza questo programma».", $"{seed} is not a seed of the project: use «Analyse this program» first."));
        var service = (CodeSeedService)_services.GetService(typeof(CodeSeedService))!;
        var store = (CodeSeedStore)_services.GetService(typeof(CodeSeedStore))!;
        // The closure is computed outside the gate, using the saved pruned and included paths.
        var preview = await service.PreviewAsync(projectPath, seed, config.Pruned, ct: ct, included: config.Included);
        var files = preview.Closure.Files.Select(f => f.Path).ToList();
        var old = store.Get(projectPath, seed);
        // Added and removed files are reported only against an earlier closure. A first analysis
        // reports none.
        if (old is not null)
        {
            result.Added.AddRange(files.Except(old.Files, StringComparer.Ordinal));
            result.Removed.AddRange(old.Files.Except(files, StringComparer.Ordinal));
        }

        result.BudgetReached = preview.Closure.BudgetReached;
        // Example: old [a, b], new [b, c] gives Added [c] and Removed [a]. Without `confirm`, the
        // method returns here and nothing is written or loaded.
        if (old is not null && (result.Added.Count > 0 || result.Removed.Count > 0) && !confirm)
        {
            result.NeedsConfirmation = true;
            return result;
        }

        // The gate is taken only after confirmation, so waiting for the user never blocks other
        // jobs.
        await _gate.WaitAsync(ct);
        try
        {
            // Folder `seed:<path>` keeps seed outcomes apart from folder analyses in claims and
            // logs.
            var outcome = new CodeFolderAnalysisOutcome { Folder = "seed:" + seed, Languages = [preview.Language], Mode = "seed" };
            var catalog = CodeLanguageCatalog.ForProject(projectPath);
            var lang = catalog.Require(preview.Language);
            // An extractor is required for the seed's language. Without one, the analysis stops
            // before any file is touched.
            var extractor = _extractors.ForProject(catalog).Get(lang.Id)
                ?? throw new InvalidOperationException(UiText.Say($"{lang.DisplayName}: estrattore non disponibile", $"{lang.DisplayName}: extractor not available"));
            var ws = preview.Workspace;
            // Sources are read from the seed's workspace and cached, so extraction and hashing
            // read each file once.
            var sources = new WorkspaceSources(ws);
            var all = files.Select(ws.Source).ToList();
            outcome.Candidates = outcome.FilesInPerimeter = all.Count;
            // Claims by the other seeds and the programs decide whether files that left the
            // closure still belong to someone.
            var claims = await ClaimsAsync(projectPath, seed, ct);
            // Orphans are removed closure files that no other context claims and whose script
            // exists on disk.
            var orphans = result.Removed.Where(p => !CodeRootContexts.ClaimedByOther(p, lang.Id, "seed:" + seed, claims))
                .Select(p => (file: CodeScriptWriter.ScriptPathFor(projectPath, p, CodeScriptKind.Ast), source: p, language: lang.Id))
                .Where(o => File.Exists(o.file)).ToList();
            // The orphan sources tell `CrossLink` which scripts only serve to detect vanished
            // symbols.
            var changedLogical = new HashSet<string>(orphans.Select(o => o.source), StringComparer.Ordinal);
            // Every closure file is both context and output, so every script is produced again.
            var extracted = extractor.Extract(new CodeExtractionRequest
            {
                ProjectPath = projectPath, AllFiles = all, FilesToEmit = all,
                Sources = sources
            }, ct);
            outcome.Warnings.AddRange(extracted.Warnings);
            // Declarations gathered from this extraction's own scripts are used to resolve
            // references inside the closure.
            var declarations = new CodeDeclarations();
            foreach (var (file, script) in extracted.Scripts)
            {
                declarations.Add(file.LogicalPath, script);
            }

            // No other declarations are passed, so foreign names resolve only against scripts
            // already on disk.
            var foreignIds = ForeignIds(projectPath, extracted, Array.Empty<CodeDeclarations>());
            var resolved = new List<(CodeSourceFile file, CodeScript script, string path, CodeScriptHeader? old)>();
            foreach (var (file, parsed) in extracted.Scripts)
            {
                var target = CodeScriptWriter.ScriptPathFor(projectPath, file.LogicalPath, CodeScriptKind.Ast);
                // Resolving file scope rewrites references in `parsed`. The number left unresolved
                // adds to the outcome.
                outcome.UnresolvedTargets += CodeFileScope.Apply(parsed, declarations, null, null, foreignIds);
                // The old header is read before anything is written, so `WriteScripts` can compare
                // hashes and versions.
                resolved.Add((file, parsed, target, CodeScriptTurtle.ReadHeaderLine(target)));
            }

            var written = new List<string>();
            // Cross-linking runs before `WriteScripts` and before orphans are deleted.
            // Vanished-symbol detection reads the previous own scripts and the orphan scripts
            // still on disk.
            if (CrossLinkable(lang))
            {
                CrossLink(projectPath, lang, resolved.Select(p => (p.file.LogicalPath, p.script)).ToList(), [], written, outcome, changedLogical);
            }

            // New scripts are written after relinking. Both steps append to the same `written`
            // list.
            WriteScripts(projectPath, lang, extractor, extracted, sources, resolved, CodeProjectFiles.CachedDisk(), outcome, written);

            // Orphan scripts are deleted from disk only after `CrossLink` has read them.
            var removed = RemoveOrphanScripts(projectPath, orphans);
            outcome.ScriptsRemoved = removed.Count;
            outcome.Load = new CodeScriptLoadOutcome();
            // Removals reach the store before loads, so a relinked script is loaded after the
            // orphans it depended on have gone.
            foreach (var path in removed)
            {
                outcome.Load.Results.Add(await _store.RemoveScriptAsync(projectPath, path, ct));
            }
            // A path may be added more than once, so each one is loaded only once.
            foreach (var path in written.Distinct())
            {
                outcome.Load.Results.Add(await _store.LoadScriptAsync(projectPath, path, ct));
            }

            // The closure is saved last, only when every earlier step succeeded. After a failure,
            // the next run compares against the old closure again.
            store.Save(projectPath, new CodeSeedClosure { Seed = seed, Language = lang.Id, Files = files, ConfirmedAt = DateTime.UtcNow.ToString("o") });
            _logger.LogInformation("[CodeGraph] seme '{Seed}': {Files} file, {Rep} riparsati, {Rem} script tolti, {Cross} ricollegati altrove", seed, files.Count, outcome.Reparsed, outcome.ScriptsRemoved, outcome.CrossLinked);
            result.Outcome = outcome;
            return result;
        }
        finally
        {
            // The gate is released even when extraction or loading throws.
            _gate.Release();
        }
    }

    /// <summary>Toglie un seme: dal config, e dal grafo gli script dei file della sua chiusura che
    /// nessun altro rivendica (ricollegando prima gli script che li usavano).</summary>
    public async Task<CodeSeedAnalysisOutcome> RemoveSeedAsync(string projectPath, string seed, CancellationToken ct = default)
    {
        seed = NormalizeSeed(seed);
        var result = new CodeSeedAnalysisOutcome { Seed = seed };
        var store = (CodeSeedStore)_services.GetService(typeof(CodeSeedStore))!;
        // The seed leaves the configuration first, whether or not a saved closure exists.
        SaveSeed(projectPath, seed, null, remove: true);
        var closure = store.Get(projectPath, seed);
        // Without a saved closure there is nothing in the graph to remove.
        if (closure is null)
        {
            return result;
        }

        await _gate.WaitAsync(ct);
        try
        {
            var outcome = new CodeFolderAnalysisOutcome { Folder = "seed:" + seed, Mode = "seed" };
            // Claims exclude this seed, so only other contexts can keep its files.
            var claims = await ClaimsAsync(projectPath, seed, ct);
            // Every closure file no one else claims and that has a script on disk becomes an
            // orphan.
            var orphans = closure.Files.Where(p => !CodeRootContexts.ClaimedByOther(p, closure.Language, "seed:" + seed, claims))
                .Select(p => (file: CodeScriptWriter.ScriptPathFor(projectPath, p, CodeScriptKind.Ast), source: p, language: closure.Language))
                .Where(o => File.Exists(o.file)).ToList();
            var written = new List<string>();
            var lang = CodeLanguageCatalog.ForProject(projectPath).ById(closure.Language);
            // With no own scripts, cross-linking only updates other scripts that used symbols of
            // the orphan files.
            if (lang is not null && CrossLinkable(lang) && orphans.Count > 0)
            {
                CrossLink(projectPath, lang, [], [], written, outcome, new HashSet<string>(orphans.Select(o => o.source), StringComparer.Ordinal));
            }

            // Scripts are deleted after relinking has read them, then removed from the store
            // before the relinked ones are loaded.
            var removed = RemoveOrphanScripts(projectPath, orphans);
            outcome.ScriptsRemoved = removed.Count;
            outcome.Load = new CodeScriptLoadOutcome();
            foreach (var path in removed)
            {
                outcome.Load.Results.Add(await _store.RemoveScriptAsync(projectPath, path, ct));
            }
            foreach (var path in written.Distinct())
            {
                outcome.Load.Results.Add(await _store.LoadScriptAsync(projectPath, path, ct));
            }

            // The closure is forgotten only after the graph is updated. Removed lists the orphan
            // sources.
            store.Remove(projectPath, seed);
            result.Removed.AddRange(orphans.Select(o => o.source));
            result.Outcome = outcome;
            return result;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Risolve le dichiarazioni esterne di «extracted»: prima nelle dichiarazioni di
    /// «elsewhere», poi negli id degli script già su disco dei file d'origine. <c>null</c> se non ci
    /// sono dichiarazioni esterne.</summary>
    private static Func<string, string?>? ForeignIds(string projectPath, CodeExtractionResult extracted, IReadOnlyList<CodeDeclarations> elsewhere)
    {
        // With no foreign declarations, the result is null and callers skip foreign resolution.
        if (extracted.ForeignDeclarations.Count == 0)
        {
            return null;
        }

        // Cache of the symbol ids found in each source's on-disk script, so every script is parsed
        // at most once per resolver.
        var onDisk = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);

        HashSet<string> Ids(string logicalPath)
        {
            if (onDisk.TryGetValue(logicalPath, out var ids))
            {
                return ids;
            }

            ids = new HashSet<string>(StringComparer.Ordinal);
            var path = CodeScriptWriter.ScriptPathFor(projectPath, logicalPath, CodeScriptKind.Ast);
            // A missing or unreadable script yields an empty set, which is cached too.
            try
            {
                if (File.Exists(path))
                {
                    foreach (var symbol in CodeScriptTurtle.Read(File.ReadAllText(path), path).Symbols)
                    {
                        if (symbol.Id != null)
                        {
                            ids.Add(symbol.Id);
                        }
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or FormatException)
            {
                // Uno script illeggibile non dichiara nulla.
            }

            return onDisk[logicalPath] = ids;
        }

        return key =>
        {
            // Names not declared as foreign resolve to null.
            if (!extracted.ForeignDeclarations.TryGetValue(key, out var located))
            {
                return null;
            }

            // Declarations passed in as `elsewhere` take precedence over scripts on disk.
            foreach (var local in elsewhere)
            {
                if (local.IsDeclared(key))
                {
                    return local.Resolve(key);
                }
            }

            // Example: key `Foo` located in `lib/a.x`. If `lib/a.x` declares the file-scoped id
            // for `Foo`, that id is returned. Otherwise plain `Foo` is returned when declared.
            // Otherwise the next path is tried, and null comes when none match.
            foreach (var logicalPath in located.Item2)
            {
                var ids = Ids(logicalPath);
                var ident = CodeFileScope.FileId(logicalPath, key);
                if (ids.Contains(ident))
                {
                    return ident;
                }
                if (ids.Contains(key))
                {
                    return key;
                }
            }

            return null;
        };
    }

    /// <summary>I linguaggi i cui script si ricollegano tra contesti: quelli dichiarativi senza
    /// template né XML, e Java.</summary>
    private static bool CrossLinkable(CodeLanguage lang) =>
        (lang.ExtractorKind == CodeExtractorKind.Declarative && lang.Definition is not null && lang.Definition.Template is null && lang.Definition.Xml is null)
        || string.Equals(lang.Id, "java", StringComparison.OrdinalIgnoreCase);

    /// <summary>Ricollega agli script appena prodotti («own») gli script dello stesso linguaggio
    /// scritti da altri contesti, e riscrive quelli cambiati (tranne quelli in «untouched»). Gli
    /// script dei file in «orphanSources» servono solo a sapere quali simboli sono spariti.</summary>
    private void CrossLink(string projectPath, CodeLanguage lang, List<(string LogicalPath, CodeScript Script)> own, HashSet<string> untouched, List<string> written, CodeFolderAnalysisOutcome outcome, HashSet<string> orphanSources)
    {
        var removedFiles = new List<(string LogicalPath, CodeScript Script)>();
        // Scripts for the sources being produced now are excluded from the other scripts.
        var ownPaths = new HashSet<string>(own.Select(o => o.LogicalPath), StringComparer.Ordinal);
        var others = new List<(string Source, CodeScript Script, string Path)>();
        var scriptsRoot = CodeGraphPaths.GetScriptsRoot(projectPath);
        // Scans every script under the scripts root, across all contexts, not only this folder's.
        if (Directory.Exists(scriptsRoot))
        {
            foreach (var path in Directory.EnumerateFiles(scriptsRoot, "*.ast.ttl", SearchOption.AllDirectories))
            {
                var header = CodeScriptTurtle.ReadHeaderLine(path);
                // Only schema-3 scripts in the same language (ignoring case) with a source, and
                // not produced by this run, take part.
                if (header is null || header.Schema != 3 || !string.Equals(header.Language, lang.Id, StringComparison.OrdinalIgnoreCase) || header.Source is null || ownPaths.Contains(header.Source))
                {
                    continue;
                }

                // Orphan scripts are read only to learn which symbols vanished. They are never
                // relinked or rewritten.
                if (orphanSources.Contains(header.Source))
                {
                    try
                    {
                        removedFiles.Add((header.Source, CodeScriptTurtle.Read(File.ReadAllText(path), path)));
                    }
                    catch (CodeScriptFormatException)
                    {
                        // Uno script illeggibile di un file tolto non dice quali simboli sono spariti.
                    }

                    continue;
                }

                // An unreadable script of another context is reported as a warning and left out of
                // relinking.
                try
                {
                    others.Add((header.Source, CodeScriptTurtle.Read(File.ReadAllText(path), path), path));
                }
                catch (Exception ex)
                {
                    outcome.Warnings.Add("file-unreadable", UiText.Say(
                        header.Source + ": file del grafo non leggibile per il ricollegamento (" + ex.Message + ")",
                        header.Source + ": graph file not readable for relinking (" + ex.Message + ")"));
                }
            }
        }

        var otherScripts = others.Select(o => (o.Source, o.Script)).ToList();
        // Languages with a definition are linked with the definition's case and naming options.
        // Otherwise the Java linker is used, which also receives the vanished symbols.
        var relinked = lang.Definition is not null
            ? CodeCrossLinker.LinkAll(lang.Id, lang.Definition.IgnoreCase, own, otherScripts, lang.Definition.Database, lang.Definition.FileNameWithoutExtension)
            : CodeCrossLinker.LinkAllJava(lang.Id, own, otherScripts, VanishedSymbols(projectPath, own, removedFiles));
        // The linker returns the sources of changed scripts. Those listed in `untouched` are not
        // written.
        foreach (var path in relinked)
        {
            if (untouched.Contains(path))
            {
                continue;
            }

            var other = others.First(o => o.Source == path);
            // Only scripts whose text actually changed are written and counted.
            if (CodeScriptWriter.WriteIfChanged(other.Path, CodeScriptWriter.Serialize(other.Script)))
            {
                written.Add(other.Path);
                outcome.CrossLinked++;
            }
        }

        // `CrossLinked` accumulates on the outcome, so the log shows the total counted so far.
        if (outcome.CrossLinked > 0)
        {
            _logger.LogInformation("[CodeGraph] {Count} script di altri contesti ricollegati ({Language})", outcome.CrossLinked, lang.Id);
        }
    }

    /// <summary>I simboli spariti: tutti quelli degli script dei file tolti, e quelli degli script su
    /// disco di «own» che la nuova estrazione non ha più.</summary>
    private static Dictionary<string, CodeCrossLinker.Vanished> VanishedSymbols(string projectPath, List<(string LogicalPath, CodeScript Script)> own, List<(string LogicalPath, CodeScript Script)> removedFiles)
    {
        // Vanished symbols keyed by id. Later entries with the same id overwrite earlier ones.
        var gone = new Dictionary<string, CodeCrossLinker.Vanished>(StringComparer.Ordinal);
        foreach (var (_, script) in removedFiles)
        {
            // Every symbol of a removed file has vanished, so an empty `now` set is used.
            Remember(script, new HashSet<string>(StringComparer.Ordinal), gone);
        }

        foreach (var (logicalPath, script) in own)
        {
            var path = CodeScriptWriter.ScriptPathFor(projectPath, logicalPath, CodeScriptKind.Ast);
            // A file without a previous script has no older symbols to lose.
            if (!File.Exists(path))
            {
                continue;
            }

            CodeScript previous;
            try
            {
                previous = CodeScriptTurtle.Read(File.ReadAllText(path), path);
            }
            catch (CodeScriptFormatException)
            {
                continue;
            }

            // Compares the previous script on disk with the ids of the new extraction. Ids missing
            // from the new one are recorded as vanished.
            Remember(previous, new HashSet<string>(script.Symbols.Where(x => x.Id != null).Select(x => x.Id!), StringComparer.Ordinal), gone);
        }

        return gone;
    }

    /// <summary>Annota in «gone» i simboli di «old» (non esterni) che non sono in «now», col nome
    /// qualificato del genitore e il numero dei loro parametri.</summary>
    private static void Remember(CodeScript old, HashSet<string> now, Dictionary<string, CodeCrossLinker.Vanished> gone)
    {
        // Symbols are indexed by id to find parents. With duplicate ids, the first symbol wins.
        var byId = old.Symbols.Where(x => x.Id != null).GroupBy(x => x.Id!).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        // Only named, non-`external` symbols absent from `now` are recorded.
        foreach (var x in old.Symbols.Where(x => x.Id != null && x.Kind != "external" && !now.Contains(x.Id)))
        {
            // A parent id that is not found leaves the parent's qualified name null.
            var parent = x.ParentId != null && byId.TryGetValue(x.ParentId, out var p) ? p.QualifiedName : null;
            // The parameter count is the number of parameters in `old` whose `SymbolId` is this
            // symbol.
            gone[x.Id!] = new CodeCrossLinker.Vanished(x.Kind, x.Name, x.QualifiedName, parent, old.Parameters.Count(pp => pp.SymbolId == x.Id));
        }
    }

    /// <summary>Gli script di «folderRelative» il cui sorgente non è più nel perimetro: quelli
    /// rivendicati da un altro contesto (e ancora presenti) si tengono, gli altri sono orfani.</summary>
    private (List<(string file, string source, string language)> Orphans, HashSet<string> Claimed) FindOrphanScripts(string projectPath, string folderRelative, List<CodeSourceFile> inPerimeter, List<(string ClaimerFolder, IReadOnlyCollection<string> Languages)> contexts)
    {
        var orphans = new List<(string file, string source, string language)>();
        var claimed = new HashSet<string>(StringComparer.Ordinal);
        var scriptsDir = Path.Combine(CodeGraphPaths.GetScriptsRoot(projectPath), folderRelative.Replace('/', Path.DirectorySeparatorChar));
        // A folder with no scripts directory has no orphans and no claimed scripts.
        if (!Directory.Exists(scriptsDir))
        {
            return (orphans, claimed);
        }

        // Sources still inside the perimeter keep their scripts.
        var present = new HashSet<string>(inPerimeter.Select(f => f.LogicalPath), StringComparer.Ordinal);
        foreach (var script in Directory.EnumerateFiles(scriptsDir, "*.ast.ttl", SearchOption.AllDirectories))
        {
            var relative = CodeGraphPaths.ToProjectRelative(projectPath, script);
            // Example: `.mde-code/src/app/Main.java.ast.ttl` gives `src/app/Main.java`. The first
            // 10 characters (`.mde-code/`) and the last 8 (`.ast.ttl`) are cut off.
            var source = relative.Substring(".mde-code".Length + 1, relative.Length - ".mde-code".Length - 1 - ".ast.ttl".Length);
            if (present.Contains(source))
            {
                continue;
            }

            // The language is null when the script has no readable header.
            var language = CodeScriptTurtle.ReadHeaderLine(script)?.Language;
            // Logical `@` sources are taken as present. Project sources must still exist as files.
            var stillThere = source.StartsWith("@", StringComparison.Ordinal)
                || File.Exists(Path.Combine(projectPath, source.Replace('/', Path.DirectorySeparatorChar)));
            // A source that still exists and is claimed by another context keeps its script and is
            // reported as claimed.
            if (stillThere && CodeRootContexts.ClaimedByOther(source, language, folderRelative, contexts))
            {
                claimed.Add(source);
            }
            else
            {
                // Any other script is orphaned and will be deleted.
                orphans.Add((script, source, language!));
            }
        }

        return (orphans, claimed);
    }

    /// <summary>Cancella gli script orfani ancora presenti e restituisce quelli cancellati.</summary>
    private List<string> RemoveOrphanScripts(
        string projectPath, List<(string file, string source, string language)> orphans)
    {
        var removed = new List<string>();
        foreach (var (file, source, language) in orphans)
        {
            // Scripts already gone are skipped, so they are not reported as removed.
            if (!File.Exists(file))
            {
                continue;
            }

            // The file is deleted before it is listed. Callers remove the returned paths from the
            // store.
            File.Delete(file);
            removed.Add(file);
            _logger.LogInformation("[CodeGraph] script orfano tolto: {Script} (sorgente '{Source}' sparito, o fuori dai linguaggi di ogni contesto che lo contiene)", CodeGraphPaths.ToProjectRelative(projectPath, file), source);
        }

        return removed;
    }

    private static (DevelopmentConfig config, DevelopmentFolder? entry) ReadFolderEntry(string projectPath, string folderRelative)
    {
        // With no configuration, an empty config and no entry are returned.
        var devPath = Path.Combine(projectPath, ".development.yml");
        if (!File.Exists(devPath))
        {
            return (new DevelopmentConfig(), null);
        }

        var cfg = DevelopmentConfigFile.Config(devPath);
        // The folder entry is matched ignoring case, after normalising its path.
        var entry = cfg.Folders.FirstOrDefault(f => string.Equals(NormalizeRelative(f.Path), folderRelative, StringComparison.OrdinalIgnoreCase));
        return (cfg, entry);
    }

    /// <summary>
    /// Example: `\src\app\` → `/src/app/` → `src/app`. Null becomes an empty string.
    /// </summary>
    public static string NormalizeRelative(string path) =>
        (path ?? string.Empty).Replace('\\', '/').Trim().TrimStart('/').TrimEnd('/');

    /// <summary>Dove sta una cartella da analizzare e come se ne leggono i file. Per una radice
    /// remota: le codifiche per estensione restano nulle, <c>Remote</c> è la radice e
    /// <c>RemoteSub</c> la sottocartella.</summary>
    private sealed record Scope(
        string Key, string FolderAbs, List<string> Languages, bool IsProgram, Func<string, string> ToLogical, string? Unusable,
        IReadOnlyDictionary<string, string>? Encodings = null,
        CodeRootState? Remote = null,
        string? RemoteSub = null
    );

    /// <summary>I ponti usati da un'analisi: un'impronta ordinata («cartella@linguaggio») e i file
    /// bersaglio per linguaggio.</summary>
    private sealed class BridgeSet
    {
        /// <summary>
        /// Ordered `folder@language` signature of the bridges used, empty when there are none.
        /// </summary>
        public string Signature = string.Empty;

        /// <summary>
        /// Target files of the bridges, per language id.
        /// </summary>
        public Dictionary<string, List<CodeSourceFile>> Files = new();
    }

    /// <summary>Sorgenti lette dal workspace di un seme, tenute in memoria per percorso logico.</summary>
    private sealed class WorkspaceSources : ICodeSources
    {
        /// <summary>
        /// Ordinal cache of source texts by logical path.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, string> _texts = new(StringComparer.Ordinal);

        public WorkspaceSources(ICodeWorkspace ws) => _ws = ws;

        private readonly ICodeWorkspace _ws;

        /// <summary>
        /// The first read of a path goes to the workspace. Later reads of the same path return the
        /// cached text.
        /// </summary>
        public string Read(CodeSourceFile file) =>
            _texts.TryGetValue(file.LogicalPath, out var cached)
                ? cached
                : _texts[file.LogicalPath] = _ws.Read(file.LogicalPath);

        /// <summary>
        /// Every workspace file is reported as existing.
        /// </summary>
        public bool Exists(CodeSourceFile file) => true;
    }
}
