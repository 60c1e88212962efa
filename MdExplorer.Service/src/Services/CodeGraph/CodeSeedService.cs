/*
 * Computes, without writing anything, the set of files reachable from one seed file, and can
 * report each step of that work to a single window. PreviewAsync normalizes the seed, picks the
 * project's language by the seed's extension, and opens the workspace the seed lives in: the
 * project folder, or a declared root when the seed starts with @alias. It wraps that workspace in
 * an ObservedCodeWorkspace for timing, then runs either the declarative closure or the Java
 * closure on a worker thread. Progress goes over the SignalR hub only when a connection id is
 * given.
 */
using System.Diagnostics;
using MdExplorer.Features.Services;
using MdExplorer.Features.Services.CodeGraph;
using MdExplorer.Hubs;
using MdExplorer.Services.RemoteFolders;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;

namespace MdExplorer.Services.CodeGraph;

/// <summary>
/// L'analisi del programma partendo da un file: la chiusura di un seme, senza
/// indicare la radice. Il seme porta la radice nel prefisso (<c>@widget/src/Java/M.cs</c>);
/// il carico, gli estrattori e la chiusura matematica
/// sono gli stessi di un file indicato per intero.
/// </summary>
public sealed class CodeSeedService
{
    private readonly ICodeRootService _roots;
    private readonly ICodeExtractorRegistry _extractors;
    private readonly RemoteCodeRootFiles _remoteFiles;
    private readonly ILogger<CodeSeedService> _logger;
    private readonly IHubContext<MonitorMDHub> _hub;

    public CodeSeedService(
        ICodeRootService roots, ICodeExtractorRegistry extractors, RemoteCodeRootFiles remoteFiles, ILogger<CodeSeedService> logger, IHubContext<MonitorMDHub> hub)
    {
        _roots = roots;
        _extractors = extractors;
        _remoteFiles = remoteFiles;
        _logger = logger;
        _hub = hub;
    }

    /// <summary>
    /// Il passo corrente dell'analisi, verso la finestra (evento <c>seedProgress</c>): che file è, quanto ci sta.
    /// </summary>
    public const string ProgressEvent = "seedProgress";

    /// <summary>
    /// Returns null when there is no connection id, so callers write progress?.Invoke and the
    /// observed workspace falls back to a no-op. Otherwise each SeedProgress is sent to that one
    /// client together with the seed. The send is not awaited: the task is dropped, and a
    /// continuation logs it at debug level only if it faults.
    /// </summary>
    private Action<SeedProgress>? ProgressTo(string? connectionId, string seed)
    {
        if (string.IsNullOrWhiteSpace(connectionId))
        {
            return null;
        }
        return p => _hub.Clients.Client(connectionId!).SendAsync(ProgressEvent, new { seed, step = p.Step, done = p.Done, count = p.Count, seconds = p.Seconds, file = p.File, lines = p.Lines })
            .ContinueWith(
                t => _logger.LogDebug(t.Exception, "[Seed] passo non inviato alla finestra"),
                TaskContinuationOptions.OnlyOnFaulted);
    }

    /// <summary>Anteprima: la chiusura del seme, senza scrivere nulla.</summary>
    /// <param name="included">Gli appartenenti a confermare, in percorso logico (prefisso della radice): «Includi» per ognuno.</param>
    public async Task<CodeSeedPreview> PreviewAsync(
        string projectPath, string seed, IEnumerable<string> pruned, int? maxFiles = null, long? maxLines = null,
        CancellationToken ct = default, IEnumerable<string>? included = null, string? connectionId = null, int? maxDepth = null)
    {
        var started = Stopwatch.StartNew();
        // A null seed throws. Backslashes become slashes and slashes are trimmed at both ends, so
        // "\@lib\src\A.java" and "@lib/src/A.java/" both become "@lib/src/A.java".
        seed = (seed ?? throw new ArgumentException(UiText.Say("seed è obbligatorio: il file da cui partire", "seed is required: the file to start from")))
            .Replace('\\', '/').Trim('/');

        var catalog = CodeLanguageCatalog.ForProject(projectPath);
        // An extension no language of the project claims throws here, before any root is looked
        // up.
        var lang = catalog.ForFile(seed)
            ?? throw new InvalidOperationException(UiText.Say(seed + ": nessun linguaggio del progetto ha questa estensione", seed + ": no language of the project has this extension"));
        var progress = ProgressTo(connectionId, seed);
        // May throw when the seed's root is not declared or not linked.
        var ws0 = await WorkspaceOfAsync(projectPath, seed, ct);
        // Il progresso e il tempo per ogni file: la finestra mostra il seme e quanto pesa.
        var ws = new ObservedCodeWorkspace(ws0, _logger, progress, seed);
        // Summed by the Extracted callback while the closure runs inside Task.Run, and reported
        // only in the final log line.
        var extractTime = TimeSpan.Zero;

        CodeClosure closure;
        // Pruned and included paths are normalized like the seed and compared ordinally, so they
        // match logical paths exactly and case-sensitively. When the caller gives no limit,
        // MaxFiles and MaxLines take the defaults of a fresh CodeClosureRequest.
        var request = new CodeClosureRequest
        {
            Seeds = [seed],
            Pruned = new HashSet<string>(
                (pruned ?? []).Select(p => p.Replace('\\', '/').Trim('/')), StringComparer.Ordinal),
            Included = new HashSet<string>(
                (included ?? []).Select(p => p.Replace('\\', '/').Trim('/')), StringComparer.Ordinal),
            MaxFiles = maxFiles ?? new CodeClosureRequest().MaxFiles,
            MaxLines = maxLines ?? new CodeClosureRequest().MaxLines,
            MaxDepth = maxDepth is >= 0 ? maxDepth : null,
            Extracted = (path, lines, time) =>
            {
                extractTime += time;
                // Il tempo di ogni file: quanto pesa e dove si ferma.
                _logger.LogInformation("[Seed] {Seed}: analizzato {File} ({Lines} righe) in {Seconds:0.00} s", seed, path, lines, time.TotalSeconds);
                progress?.Invoke(new SeedProgress { Step = "extract", Done = true, File = path, Lines = lines, Seconds = time.TotalSeconds });
            },
        };
        Func<CodeClosure> compute;
        // The declarative closure applies only to a declarative language whose definition has
        // neither Template nor Xml. Any other language reaches the Java test, so a declarative
        // language with a template throws below unless its id is "java".
        if (lang.ExtractorKind == CodeExtractorKind.Declarative && lang.Definition is not null && lang.Definition.Template is null && lang.Definition.Xml is null)
        {
            compute = () => new DeclarativeClosure(lang.Definition!, ws).Compute(request);
        }
        else if (string.Equals(lang.Id, "java", StringComparison.OrdinalIgnoreCase))
        {
            var extractor = _extractors.ForProject(catalog).Get(lang.Id);
            // The extractor must exist and report availability exactly "ready". The error quotes
            // the current availability so the window can show why.
            if (extractor is null || _extractors.ForProject(catalog).Availability(lang.Id) != "ready")
            {
                throw new InvalidOperationException(UiText.Say(
                    "Java: l'estrattore non è pronto (" + _extractors.ForProject(catalog).Availability(lang.Id) + "). Scarica la grammatica dalla finestra «Ambiente di sviluppo».",
                    "Java: the extractor is not ready (" + _extractors.ForProject(catalog).Availability(lang.Id) + "). Download the grammar from the «Development environment» window."));
            }
            compute = () => new JavaClosure(extractor, ws).Compute(request);
        }
        else
        {
            throw new InvalidOperationException(UiText.Say(lang.DisplayName
                + ": l'analisi di un programma partendo da un file c'è per i linguaggi a regole e per Java", lang.DisplayName
                + ": analysing a program from one file is available for rule-based languages and for Java"));
        }
        // The token only keeps the work from starting; the request carries no token, so a running
        // closure is not cancelled by it.
        closure = await Task.Run(compute, ct);

        _logger.LogInformation(
            "[Seed] {Seed}: {Files} file, {Lines} righe in {Seconds:0.0} s (elenco {FilesTime:0.0} s, dichiarazioni {IndexTime:0.0} s, letture {ReadTime:0.0} s su {Reads} file, analisi {ExtractTime:0.0} s)",
            seed, closure.Files.Count, closure.Lines, started.Elapsed.TotalSeconds,
            ws.FilesTime.TotalSeconds, ws.IndexTime.TotalSeconds, ws.ReadTime.TotalSeconds, ws.ReadCount, extractTime.TotalSeconds);

        return new CodeSeedPreview { Seed = seed, Language = lang.Id, Closure = closure, Workspace = ws };
    }

    /// <summary>
    /// La radice del seme: il suo nome, dichiarato nel progetto, poi lo spazio logico
    /// (del progetto, o di una radice esterna quando il seme porta il suo prefisso).
    /// </summary>
    private async Task<ICodeWorkspace> WorkspaceOfAsync(string projectPath, string seed, CancellationToken ct)
    {
        // A seed without the @ prefix is a path inside the project itself.
        if (!seed.StartsWith("@", StringComparison.Ordinal))
        {
            return new LocalCodeWorkspace(projectPath);
        }
        // Only the alias is used. The first declared root whose alias matches exactly (ordinally)
        // is chosen.
        var (alias, _) = CodeRootPaths.Parse(seed);
        var root = (await _roots.ListAsync(projectPath, ct)).FirstOrDefault(r => r.Alias == alias)
            ?? throw new InvalidOperationException(UiText.Say("La radice «@" + alias + "» non è dichiarata nel .development.yml.", "The root «@" + alias + "» is not declared in .development.yml."));
        if (root.Status != CodeRootStatus.Ok)
        {
            throw new InvalidOperationException(
                UiText.Say($"@{alias}: la radice non è collegata ({root.Reason}).", $"@{alias}: the root is not linked ({root.Reason})."));
        }
        // Local roots get the "@alias" prefix so their logical paths have the same form as the
        // seed, plus the root's per-extension encodings.
        return root.IsRemote
            ? new RemoteCodeWorkspace(_remoteFiles, root, string.Empty, ct)
            : new LocalCodeWorkspace(root.RootPath, prefix: "@" + alias, extensionEncodings: root.ExtensionEncodings);
    }
}
