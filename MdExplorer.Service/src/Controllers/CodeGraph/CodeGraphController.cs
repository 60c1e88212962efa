using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using MdExplorer.Features.Services;
using MdExplorer.Features.Services.CodeGraph;
using MdExplorer.Features.Services.CodeGraph.Clang;
using MdExplorer.Features.Services.CodeGraph.Grammars;
using MdExplorer.Hubs;
using MdExplorer.Services.CodeGraph;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace MdExplorer.Controllers.CodeGraph;

/// <summary>
/// Analisi guidata dal codice (M2.1). Espone lo store del grafo di tipi/firme che una sessione
/// d'agent interroga via MCP per dare contesto al programma. Il grafo è locale (zero rete), vive
/// fuori git (CodeGraphPaths) e viene rigenerato solo se scaduto o se il sorgente è cambiato.
/// </summary>
[ApiController]
[Route("api/codegraph")]
public partial class CodeGraphController : ControllerBase, IAsyncActionFilter
{
    private readonly ICodeGraphStore _store;
    // Il servizio d'analisi dedicato (NON il ReferenceSearch): il solo posto che sa leggere i
    // sorgenti del programma nei suoi formati nativi e comporli in un grafo unico confrontabile.
    private readonly ICodeAnalysisService _analysis;
    // Lo store delle grammatiche tree-sitter OPZIONALI scaricate dall'utente (download, non
    // bundle) e il downloader che le fetcha: pilotati dalla tendina "Tipi di file Code".
    private readonly GrammarStore _grammars;
    private readonly IGrammarDownloader _grammarDownloader;
    private readonly IUiLanguage _language;
    private readonly ILogger<CodeGraphController> _logger;
    // Il limite di un blocco TDB2 (8 MB).
    private const long Tdb2BlockBytes = 8L * 1024 * 1024;

    /// <summary>
    /// Le chiamate venute dall'agent (l'MCP le marca con <c>X-MdExplorer-Caller: mcp</c>, vedi
    /// <c>McpClient.HttpAsync</c>) tirano dentro le query al <see cref="CodeQueryBudget"/>: il
    /// limite del record viene fissato dal server, l'agent non lo sceglie. L'UI non manda quell'
    /// header, quindi resta senza limite.
    /// </summary>
    [NonAction]
    public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        // Only an exact "mcp" header, in any case, opens a budget. A missing or different header
        // runs the action with no limit.
        if (!string.Equals(context.HttpContext.Request.Headers["X-MdExplorer-Caller"].ToString(),
                "mcp", StringComparison.OrdinalIgnoreCase))
        {
            await next();
            return;
        }
        // The budget scope lasts only while the action runs and is disposed when next() returns.
        // Result serialization, including lazily enumerated response bodies, happens after that
        // and outside the budget.
        using (CodeQueryBudget.Begin(CodeQueryBudget.ForAgent))
            await next();
    }

    public CodeGraphController(ICodeGraphStore store, ICodeAnalysisService analysis,
        GrammarStore grammars, IGrammarDownloader grammarDownloader,
        IUiLanguage language, ILogger<CodeGraphController> logger)
    {
        _store = store;
        _analysis = analysis;
        _grammars = grammars;
        _grammarDownloader = grammarDownloader;
        _language = language;
        _logger = logger;
    }

    /// <summary>
    /// Commentarie UN file versionato (manuale dal file): una riga del file alla volta tra quelle
    /// significative, e il ruolo compreso (docs/analysis-agent.md §1.2.1). Cerca il file per
    /// <c>Path</c> nel grafo e lavora su quello: se si ridescrive solo un file, il suo
    /// codice-proprietario dev'essere quello.
    /// </summary>
    [HttpPost("describe-file")]
    public Task<IActionResult> DescribeFile([FromBody] DescribeFileRequest request,
        CancellationToken ct) => Guarded(async () =>
    {
        // The request.X reads that follow rely on a missing body being turned away here, since
        // only request?.ProjectPath is guarded against null.
        var bad = ValidateProject(request?.ProjectPath);
        if (bad is not null) return bad;
        if (string.IsNullOrWhiteSpace(request.Path))
            return BadRequest(new { error = UiText.Say("path è obbligatorio (il percorso del file nel grafo)", "path is required (the path of the file in the graph)") });

        // Resolved per request from RequestServices rather than injected. Every describe endpoint
        // reaches the same registration this way.
        var docs = HttpContext.RequestServices.GetRequiredService<ICodeDocJobService>();
        var outcome = await docs.DescribeFileAsync(request.ProjectPath, request.Path, ct);
        // On error the whole outcome goes back with 422, not just the message, so the client still
        // sees any fields it filled.
        return outcome.Error is not null ? StatusCode(422, outcome) : Ok(outcome);
    });

    /// <summary>
    /// Commentarie UN simbolo (manuale dal simbolo): il pezzo d'intelligenza che l'agent delega
    /// con <c>describe_symbol</c> senza caricarsi le dipendenze + callers (docs/analysis-agent.md
    /// §1.1.1.2). <c>ProjectPath</c> per l'ISOLAMENTO: il simbolo è guardato DENTRO quel
    /// programma, non chiunque abbia l'id — un id altrui è trattato come «non trovato».
    /// </summary>
    [HttpPost("describe-symbol")]
    public Task<IActionResult> DescribeSymbol([FromBody] DescribeSymbolRequest request,
        CancellationToken ct) => Guarded(async () =>
    {
        var bad = ValidateProject(request?.ProjectPath);
        if (bad is not null) return bad;
        if (string.IsNullOrWhiteSpace(request.SymbolId))
            return BadRequest(new { error = UiText.Say("symbolId è obbligatorio", "symbolId is required") });

        var docs = HttpContext.RequestServices.GetRequiredService<ICodeDocJobService>();
        var outcome = await docs.DescribeSymbolAsync(request.ProjectPath, request.SymbolId, ct);
        return outcome.Error is not null ? StatusCode(422, outcome) : Ok(outcome);
    });

    /// <summary>
    /// Scrive la narrazione di UN'ENTITÀ a mano, voce della suscettibità umana
    /// (v2026.5.10.1): il ruolo di una riga versionata o di un simbolo. L'entità ci sta DENTRO il
    /// programma (l'id deriva dal percorso, non si cambia via variabile), e la voce resta scritta
    /// a mano: <c>UpsertRole</c> non sovrascrive mai una riga a mano col motore. Una coda di
    /// narrazioni barocca nasce dalla riga vuota: si svuota il campo e si salva.
    /// </summary>
    [HttpPost("set-description")]
    public Task<IActionResult> SetDescription([FromBody] CodeDescriptionEdit request,
        CancellationToken ct) => Guarded(async () =>
    {
        var bad = ValidateProject(request?.ProjectPath);
        if (bad is not null) return bad;

        var docs = HttpContext.RequestServices.GetRequiredService<ICodeDocJobService>();
        var outcome = await docs.SetDescriptionAsync(request, ct);
        return outcome.Error is not null ? StatusCode(422, outcome) : Ok(outcome);
    });

    /// <summary>
    /// Commentarie il codice di un file o di una cartella del programma con l'agent (docs/analysis-agent.md
    /// §11). Parte IN BACKGROUND al modo di un analisi: risponde subito, i passi arrivano via SignalR
    /// allo stesso <c>connectionId</c>. Un secondo lancio mentre un altro è in corso su QUEL programma è un
    /// 409 — una descrizione alla volta, perché i due scritture del grafo si calpesterebbero.
    /// </summary>
    [HttpPost("describe")]
    public IActionResult Describe([FromBody] DescribeRequest request)
    {
        var bad = ValidateProject(request?.ProjectPath);
        if (bad is not null) return bad;
        if (string.IsNullOrWhiteSpace(request.ConnectionId))
            return BadRequest(new { error = UiText.Say("connectionId è obbligatorio", "connectionId is required") });
        // A null from ToRelative is answered as a folder outside the project. The relative form is
        // what the job and the response carry.
        var folder = ToRelative(request.ProjectPath, request.FolderPath);
        if (folder is null)
            return BadRequest(new { error = UiText.Say("folderPath deve stare dentro il progetto", "folderPath must be inside the project") });

        var docs = HttpContext.RequestServices.GetRequiredService<ICodeDocJobService>();
        // The job is not awaited. The 409 below therefore arises only when RunDescribeAsync throws
        // before handing back its task. A failure after that point never reaches this method.
        try
        {
            // NESSUN_TOKEN: il lavoro va avanti anche se il client cade — si ritrova da Running.
            docs.RunDescribeAsync(request.ConnectionId, request.ProjectPath, folder,
                request.Force, CancellationToken.None, review: request.Review);
        }
        catch (InvalidOperationException ex)
        {
            return Conflict(new { error = ex.Message });
        }
        // The response echoes the folder as resolved relative to the project, not as sent.
        return Ok(new { started = true, folder });
    }

    /// <summary>
    /// L'ANTEPRIMA del lavoro di descrizione SENZA lanciarlo (la tendina "Anteprima …"): nel costo
    /// del lavoro stesso — il MODELLO mappa le scadenze e i candelotti e conta, nessun conteggio a
    /// parte — e nella prova di se davvero lavorerebbe ora — le stesse letture, buste e
    /// giustificazioni del lavoro vero. Un solo passaggio: il report guadagnato è il lavoro vero
    /// aperto per primo (il pezzo che parte per primo).
    /// </summary>
    [HttpGet("describe/preview")]
    public Task<IActionResult> PreviewDescribe([FromQuery] string projectPath,
        [FromQuery] string folderPath, [FromQuery] bool review = false,
        [FromQuery] bool cached = false, [FromQuery] string? connectionId = null,
        CancellationToken ct = default) => Guarded(async () =>
    {
        var bad = ValidateProject(projectPath);
        if (bad is not null) return bad;
        var folder = ToRelative(projectPath, folderPath);
        if (folder is null)
            return BadRequest(new { error = UiText.Say("folderPath deve stare dentro il progetto", "folderPath must be inside the project") });

        var docs = HttpContext.RequestServices.GetRequiredService<ICodeDocJobService>();
        // The cached path never reruns the preview. If LastPreview throws
        // InvalidOperationException, the client gets a 409.
        if (cached)
        {
            // L'anteprima guadagnata durante l'ultimo lavoro su QUESTA richiesta: niente passata
            // rifatta, nessuna rete — il costo del prompt che lavorava al minuto del lavoro.
            try { return Ok(docs.LastPreview(projectPath, folder)); }
            catch (InvalidOperationException ex) { return Conflict(new { error = ex.Message }); }
        }

        // I passi arrivano (docs/estensioni-ui.md §11): sul gruppo del lavoro, se chi chiama
        // si è identificato col connectionId — il card è l'unico dove c'è la barra.
        Action<string, int, int>? progress = null;
        if (!string.IsNullOrWhiteSpace(connectionId))
        {
            var client = HttpContext.RequestServices
                .GetRequiredService<IHubContext<MonitorMDHub>>().Clients.Client(connectionId);
            // The timestamp belongs to this one request, so two previews running at once throttle
            // separately.
            long last = 0;
            // The callback can be called from more than one thread, so the timestamp of the last
            // send is read and written with Interlocked.
            progress = (step, done, of) =>
            {
                // Si sfoltisce in entrata (meno messaggi, nessun thread accavallato), ma il
                // PRIMO e l'ULTIMO passo passano SEMPRE — la barra arriva piena.
                var now = DateTime.UtcNow.Ticks;
                // The first step (done == 1) and the last (done == of) always go out; any step in
                // between is dropped if less than 500 ms have passed since the last one sent. For
                // example, with of = 10 and a step every 100 ms, steps 1 and 10 are sent and only
                // about every fifth step in between.
                if (done != of && done != 1
                    && now - Interlocked.Read(ref last) < TimeSpan.TicksPerMillisecond * 500)
                    return;
                Interlocked.Exchange(ref last, now);
                // The send is fire-and-forget: the discarded task means a failed or slow push to
                // the client never delays or fails the preview itself.
                _ = client.SendAsync("codeDocPreviewProgress",
                    new { projectPath, folderPath, step, done, total = of }, ct);
            };
        }
        try
        {
            // Without a connectionId, progress stays null and the preview runs with no pushes.
            var preview = await docs.PreviewAsync(projectPath, folder, review, ct, progress);
            return Ok(preview);
        }
        catch (InvalidOperationException ex)
        {
            // An InvalidOperationException from PreviewAsync becomes 409. Cancellation and other
            // exceptions are left to Guarded.
            return Conflict(new { error = ex.Message });
        }
    });

    /// <summary>
    /// Il SOURCE CONTROL di una cartella, verità dal relevo (v2026.5.8.1): lo staging da
    /// <c>git diff --cached</c>, i diverged e i warning di sicurezza dalla conferma del commit
    /// precedente — mai più le rilevazioni «dal grafo» di prima.
    /// </summary>
    [HttpGet("source-control")]
    public Task<IActionResult> SourceControl([FromQuery] string projectPath,
        [FromQuery] string folderPath, CancellationToken ct = default) => Guarded(async () =>
    {
        var bad = ValidateProject(projectPath);
        if (bad is not null) return bad;
        var folder = ToRelative(projectPath, folderPath);
        if (folder is null)
            return BadRequest(new { error = UiText.Say("folderPath deve stare dentro il progetto", "folderPath must be inside the project") });

        var view = await _analysis.SourceControlAsync(projectPath, folder, ct);
        return Ok(view);
    });

    /// <summary>
    /// Le descrizioni LASCIATE A METÀ — <c>running</c> senza finish (riavviata, abbattuta) o
    /// <c>failed</c>: la sezione «lavori da riprendere» (docs/analysis-agent.md §11.4).
    /// </summary>
    [HttpGet("describe/interrupted")]
    public Task<IActionResult> InterruptedDescriptions([FromQuery] string projectPath,
        CancellationToken ct = default) => Guarded(async () =>
    {
        var bad = ValidateProject(projectPath);
        if (bad is not null) return bad;
        var docs = HttpContext.RequestServices.GetRequiredService<ICodeDocJobService>();
        var runs = await docs.InterruptedAsync(projectPath, ct);
        return Ok(runs);
    });

    /// <summary>Lo stato del lavoro di commento del programma (Mark v1.4.1): in vita e le scadenze
    /// trovate DA FAR VEDERE alla riapertura — che gli scarti passati spariscano con sé.</summary>
    [HttpGet("background")]
    public Task<IActionResult> Background([FromQuery] string projectPath,
        CancellationToken ct = default) => Guarded(async () =>
    {
        var bad = ValidateProject(projectPath);
        if (bad is not null) return bad;
        var docs = HttpContext.RequestServices.GetRequiredService<ICodeDocJobService>();
        // «in lavoro» non si decide dal FINISH — un lavoro l'ha sempre, vedi TaggedRuns —
        // ma dalla vita: un lavoro vivo non è «interrotto», ed ogni sezione non vede il lavoro
        // dell'altra (docs/analysis-agent.md §1.1.8).
        var running = docs.Running(projectPath).Select(p => p.Folder).ToHashSet();
        // Precedence matters here. A live job shows as "running" even if its stored status says
        // failed or cancelled. Only after that are "failed" and "cancelled" checked. Any other
        // status, including a finished one, is reported as "interrupted".
        var runs = (await docs.BackgroundAsync(projectPath, ct))
            .Select(r => new
            {
                state = running.Contains(r.ProgramFolder) ? "running"
                    : r.Status == "failed" ? "failed"
                    // Un lavoro STOPPATO dall'utente non è un'interruzione: ha la sua sezione
                    // «stoppati da te» (zero speso a confessato, §11.5) — altrimenti lo si lancia
                    // dalla casella «interrotti», e un utente in project ci resta fermo.
                    : r.Status == "cancelled" ? "stopped"
                    : "interrupted",
                run = r,
            });
        // Description jobs and graph scans come back together so one call can fill both sections.
        return Ok(new { descriptions = runs, scans = _analysis.Scanning(projectPath) });
    });

    /// <summary>
    /// Riprende la descrizione di una cartella lasciata a metà: stessi passi in SignalR, e tocca
    /// solo chi manca — un solo file senza riga è un giro di agent, non 130.
    /// </summary>
    [HttpPost("describe/resume")]
    public Task<IActionResult> ResumeDescribe([FromBody] ResumeRequest request,
        CancellationToken ct = default) => Guarded(async () =>
    {
        var bad = ValidateProject(request?.ProjectPath);
        if (bad is not null) return bad;
        if (string.IsNullOrWhiteSpace(request.ConnectionId))
            return BadRequest(new { error = UiText.Say("connectionId è obbligatorio", "connectionId is required") });
        // Resume needs an explicit folder, and it is passed on as given, without a ToRelative
        // check.
        if (string.IsNullOrWhiteSpace(request.Folder))
            return BadRequest(new { error = UiText.Say("folder è obbligatorio", "folder is required") });

        var docs = HttpContext.RequestServices.GetRequiredService<ICodeDocJobService>();
        // The lookup matches the folder by exact, case-sensitive string equality.
        var run = (await docs.ResumableAsync(request.ProjectPath, ct))
            .FirstOrDefault(r => r.ProgramFolder == request.Folder);
        if (run == null)
            return NotFound(new { error = UiText.Say(
                $"nessuna descrizione da riprendere per '{request.Folder}'",
                $"no description to resume for '{request.Folder}'") });
        try
        {
            // CancellationToken.None keeps the resumed job from being stopped when this request
            // ends; the run keeps the review mode it started with.
            _ = docs.RunDescribeAsync(request.ConnectionId, request.ProjectPath,
                run.ProgramFolder, run.Force, CancellationToken.None, run);
        }
        catch (InvalidOperationException ex)
        {
            // ResumeAsync sa dire PERCHÉ non c'è da riprendere: «un'altra descrizione è in
            // corso» è un 409 onesto, «la cartella è cambiata da un mese, CANCELLA la vecchia
            // composizione» un 422 col perché tradotto
            // (docs/analysis-agent.md §11.4 — la promessa del bottone Riprendi).
            if (ex.Message.Contains("in corso", StringComparison.OrdinalIgnoreCase))
                return Conflict(new { error = ex.Message });
            // The status is chosen from the exception text. A message containing "in corso" (any
            // case) becomes 409 and every other InvalidOperationException becomes 422. Changing
            // the wording in ResumeAsync changes the status code the client gets.
            return StatusCode(422, new { error = ex.Message });
        }
        // The anonymous member takes its name from request.Folder, so the JSON field is "folder";
        // fromFile and fileIndex say where it resumes.
        return Ok(new { resumed = true, request.Folder, fromFile = run.CurrentFile, fileIndex = run.FileIndex });
    });

    /// <summary>«Non mi interessa, c'ho ripensato» sulla casella «lavori da riprendere»: leva la
    /// BUSTA della cartella senza girare l'agent — mesi di gettoni evitati. Il legame fisico si
    /// porta via con lei (<c>EnsureCodeProgram</c>, H411): una busta sola sulla cartella.
    /// Senza riga non è una 404: al client torna sempre il plain Ok.</summary>
    [HttpPost("describe/dismiss")]
    public Task<IActionResult> DismissDescribe([FromBody] ResumeRequest request,
        CancellationToken ct = default) => Guarded(async () =>
    {
        var bad = ValidateProject(request?.ProjectPath);
        if (bad is not null) return bad;
        // Dismiss needs no connectionId, since nothing is pushed to a client.
        if (string.IsNullOrWhiteSpace(request.Folder))
            return BadRequest(new { error = UiText.Say("folder è obbligatorio", "folder is required") });
        // The store is called even when no run exists for the folder, and the answer is always Ok.
        await _store.RemoveDescriptionRunAsync(request.ProjectPath, request.Folder, ct);
        return Ok(new { dismissed = request.Folder });
    });

    /// <summary>
    /// «Stoppa» di una CASELLA di lavoro (v2026.5.8.1): ferma il lavoro VIVO di quella cartella
    /// (<see cref="ICodeDocJobService.Stop"/>) — vicino col confessato, lontano abbattuto senza
    /// gettoni. La busta prende lo stato <c>cancelled</c> e resta sulla scrivania come «stoppato
    /// da te» finché non si toglie in discussione o si rifà: non più quella morte silenziosa
    /// dove il lavoro andava al rigo VI.
    /// </summary>
    [HttpPost("describe/stop")]
    public IActionResult StopDescribe([FromBody] ResumeRequest request)
    {
        var bad = ValidateProject(request?.ProjectPath);
        if (bad is not null) return bad;
        if (string.IsNullOrWhiteSpace(request.Folder))
            return BadRequest(new { error = UiText.Say("folder è obbligatorio", "folder is required") });
        var docs = HttpContext.RequestServices.GetRequiredService<ICodeDocJobService>();
        // False from Stop means no live job for that folder, which becomes 404. A stored but dead
        // run is not stopped here.
        if (!docs.Stop(request.ProjectPath, request.Folder))
            return NotFound(new { error = UiText.Say("nessuna descrizione in corso per '" + request.Folder + "'", "no description in progress for '" + request.Folder + "'") });
        return Ok(new { stopping = request.Folder });
    }

    /// <summary>Ferma la descrizione di QUESTA sessione UI (il filo ha chiuso): il lavoro
    /// non pagato si ferma (<see cref="ICodeDocumentationWriter.AbortIncomplete"/>). La busta
    /// resta su DISCO col perché del fermo, e il commento confessato prima del fermo RESTA nel
    /// grafo (v2026.8.2.2) — riprendibile. Il fermo dell'utente è <see cref="StopDescribe"/>.</summary>
    [HttpPost("describe/cancel")]
    public IActionResult CancelDescribe([FromBody] CancelRequest request)
    {
        // Cancellation is keyed by connection, not by project or folder. The answer is Ok whether
        // or not anything was running.
        if (string.IsNullOrWhiteSpace(request?.ConnectionId))
            return BadRequest(new { error = UiText.Say("connectionId è obbligatorio", "connectionId is required") });
        var docs = HttpContext.RequestServices.GetRequiredService<ICodeDocJobService>();
        docs.Cancel(request.ConnectionId);
        return Ok(new { cancelled = true });
    }

    /// <summary>
    /// Le grammatiche opzionali del catalogo col loro stato su QUESTO computer — è la lista che
    /// popola la tendina. Un occhio solo: installate, no (il catalogo è statico, nessuna rete).
    /// </summary>
    [HttpGet("grammars")]
    public IActionResult Grammars()
    {
        // The Select is lazy. Each Installed lookup runs when the response is written, not inside
        // this method.
        var items = GrammarCatalog.All.Select(g =>
        {
            var inst = _grammars.Installed(g);
            return new
            {
                id = g.Id,
                languageId = g.LanguageId,
                displayName = g.DisplayName,
                approxSizeKb = g.ApproxSizeKb,
                installed = inst is not null,
                version = inst?.Version,
                installedAt = inst?.InstalledAt,
                path = inst?.Path,
            };
        });
        return Ok(new { rid = _grammars.Rid, folder = _grammars.Folder, grammars = items });
    }

    /// <summary>
    /// Scarica e verifica una grammatica contro lo SHA256 del catalogo, poi la mette in
    /// <c>~/.mdexplorer/tree-sitter/langs/</c>. Mai un sorgente automatico: parte solo dalla
    /// tendina, quando l'utente sceglie un tipo di file.
    /// </summary>
    [HttpPost("grammars/download")]
    public async Task<IActionResult> DownloadGrammar([FromBody] GrammarRequest request, CancellationToken ct)
    {
        // Only InvalidOperationException is logged. Network errors become a 400 unlogged, and any
        // other exception propagates, because this endpoint has no Guarded wrapper.
        if (string.IsNullOrWhiteSpace(request?.GrammarId))
            return BadRequest(new { error = UiText.Say("grammarId è obbligatorio", "grammarId is required") });
        try
        {
            var installed = await _grammarDownloader.DownloadAsync(request.GrammarId, ct);
            return Ok(installed);
        }
        catch (InvalidOperationException ex)
        {
            _logger.LogWarning("[CodeGraph] download grammatica '{Id}' fallito: {Why}", request.GrammarId, ex.Message);
            return BadRequest(new { error = ex.Message });
        }
        catch (HttpRequestException ex)
        {
            return BadRequest(new { error = "Rete: " + ex.Message });
        }
    }

    /// <summary>Toglie una grammatica scaricata da questo computer (tiene il sorgente).</summary>
    [HttpDelete("grammars/{grammarId}")]
    public IActionResult RemoveGrammar(string grammarId)
    {
        try
        {
            // An InvalidOperationException from the catalogue lookup or from the removal becomes a
            // 400.
            _grammars.Remove(GrammarCatalog.Require(grammarId));
            return Ok(new { removed = grammarId });
        }
        catch (InvalidOperationException ex)
        {
            return BadRequest(new { error = ex.Message });
        }
    }

    /// <summary>
    /// Lo stato del compilatore C/C++ OPZIONALE sul computer (la colonna Compiler della tendina):
    /// la build che lo scaricherebbe, installato o no, da dove e se è quello pinnato.
    /// </summary>
    [HttpGet("compiler")]
    public IActionResult Compiler()
    {
        // Resolved from RequestServices on each call. The same store serves status and removal.
        var tc = HttpContext.RequestServices.GetRequiredService<ClangToolchainStore>();
        var installed = tc.Installed();
        // The version reported is the pinned one, whatever the installed toolchain holds.
        // fromVariable is false when nothing is installed.
        return Ok(new
        {
            rid = tc.Rid,
            version = ClangToolchain.Version,
            home = tc.Home,
            installed = installed is not null,
            installedAt = installed?.InstalledAt,
            fromVariable = installed?.FromVariable == true,
            missing = tc.Missing(),
            approxDownloadMb = ClangToolchain.ApproxDownloadMb(tc.Rid),
        });
    }

    /// <summary>
    /// Scarica il compilatore C/C++ OPZIONALE — la pagina è per computer, non per utente (docs/analysis-agent.md
    /// §1.4): va in <c>~/.mdexplorer/tools/clang</c> per tutti. L'utente lo chiede dalla colonna
    /// Compiler della tendina. Mai un sorgente automatico: parte solo da qui.
    /// </summary>
    [HttpPost("compiler/download")]
    public async Task<IActionResult> DownloadCompiler(CancellationToken ct)
    {
        try
        {
            // Resolution sits inside the try. If the downloader is not registered,
            // GetRequiredService throws InvalidOperationException, and that also comes back as a
            // 400 instead of a 500.
            var tc = HttpContext.RequestServices.GetRequiredService<IClangToolchainDownloader>();
            var installed = await tc.DownloadAsync(ct);
            return Ok(installed);
        }
        catch (InvalidOperationException ex)
        {
            _logger.LogWarning("[CodeGraph] download del compilatore C/C++ fallito: {Why}", ex.Message);
            return BadRequest(new { error = ex.Message });
        }
        catch (HttpRequestException ex)
        {
            return BadRequest(new { error = UiText.Say("Rete: " + ex.Message, "Network: " + ex.Message) });
        }
    }

    /// <summary>Toglie il compilatore C/C++ scaricato da questo computer (tiene il sorgente).</summary>
    [HttpDelete("compiler")]
    public IActionResult RemoveCompiler()
    {
        var tc = HttpContext.RequestServices.GetRequiredService<ClangToolchainStore>();
        // Removal reports success without checking whether a compiler was installed.
        tc.Remove();
        return Ok(new { removed = true });
    }

    // -------- Regole d'arricchimento (docs/roadmap-v2.md §2.2) --------

    private CodeRuleService Rules => HttpContext.RequestServices.GetRequiredService<CodeRuleService>();
    /// <summary>
    /// Both rule services are resolved again on each access, so their lifetime is whatever the
    /// container registration gives.
    /// </summary>
    private MdExplorer.Services.CodeGraph.CodeRulePending Pending => HttpContext.RequestServices.GetRequiredService<CodeRulePending>();

    /// <summary>La <c>rule</c> grezza dal body → il modello, errore di parse = 422 col perché.</summary>
    private static CodeEnrichmentRule ParseRule(System.Text.Json.JsonElement rule)
    {
        // A missing "rule" property arrives as a default JsonElement with ValueKind Undefined.
        // That case, along with arrays, strings and null, is rejected here before any parsing.
        if (rule.ValueKind != System.Text.Json.JsonValueKind.Object)
            throw new CodeRuleException(UiText.Say(
                "rule deve essere un oggetto JSON.", "rule must be a JSON object."));
        return CodeEnrichmentRule.Parse(rule.GetRawText());
    }

    /// <summary>Guardia comune: ogni eccezione di regola diventa 422 col motivo, mai un 500.</summary>
    private Task<IActionResult> RuleGuarded(Func<Task<IActionResult>> action) => Guarded(async () =>
    {
        // CodeRuleException is caught inside the Guarded wrapper. Guarded therefore never sees it,
        // and rule errors stay 422.
        try { return await action(); }
        catch (CodeRuleException ex) { return StatusCode(422, new { error = ex.Message }); }
    });

    /// <summary>
    /// L'ANTEPRIMA «prova ora» senza salvare nulla: la regola girata sul grafo CORRENTE del
    /// programma — quante volte scatta, quante gia` dette dal motore, le rimbalzate col motivo in
    /// parole, e fino a 3 esempi prima/dopo.
    /// </summary>
    [HttpPost("rules/try")]
    public Task<IActionResult> TryRule([FromBody] RuleTryRequest request, CancellationToken ct)
        => RuleGuarded(async () =>
        {
            var bad = ValidateProject(request?.ProjectPath);
            if (bad is not null) return bad;
            var preview = await Rules.PreviewAsync(request.ProjectPath, ParseRule(request.Rule), ct);
            return Ok(preview);
        });

    /// <summary>
    /// Una PROPOSTA di regola (docs/analysis-agent.md §4.9): insegnare è abilitare l'agent, non
    /// comandarlo — Mark verifica la regola girandola sul grafo, e solo se va a buon fine
    /// l'accoda perché l'utente la accetti o la scarti.
    /// </summary>
    [HttpPost("rules/propose")]
    public Task<IActionResult> ProposeRule([FromBody] RuleProposeRequest request, CancellationToken ct)
        => RuleGuarded(async () =>
        {
            var bad = ValidateProject(request?.ProjectPath);
            if (bad is not null) return bad;
            // A blank problem is turned away before the rule is parsed or run.
            if (string.IsNullOrWhiteSpace(request.Problem))
                return StatusCode(422, new { error = UiText.Say(
                    "problem è obbligatorio: il buco del grafo che la regola chiude, in parole semplici per l'utente.",
                    "problem is required: the gap in the graph the rule closes, in plain words for the user.") });
            // Nothing is stored until every check has passed, in this order: parse, preview on the
            // graph, Accepted, then the declared sample checks. Only then are the analyses added
            // and the proposal queued.
            var rule = ParseRule(request.Rule);
            var preview = await Rules.PreviewAsync(request.ProjectPath, rule, ct);
            if (!preview.Accepted)
                return StatusCode(422, new { error = UiText.Say("Regola respinta: ", "Rule rejected: ") +
                    string.Join(" ", preview.RejectReasons), preview });
            // Il «prova» auto dell'agent (v2026.6.3.1): proposta = «ha provato la regola su
            // TUTTI i suoi casi e ogni sua ipotesi». Non basta che la regola sia ben fatta
            // (passa il preview sul CAMPIONE del grafo): ogni caso dichiarato si confronta col
            // campione, e basta UNO sbagliato per respingere il pacchetto intero col come-mai
            // preciso.
            var problems = CodeRuleProposals.SampleProblems(preview, request.SampleChecks);
            // One mismatched sample check is enough to reject the whole proposal. The sample goes
            // back with the reasons so the caller can compare.
            if (problems.Count > 0)
                return StatusCode(422, new
                {
                    error = string.Join(" ", problems),
                    sample = preview.Sample,
                });
            // A blank proposer falls back to "MarkAgent". A non-blank one is kept exactly as sent,
            // without trimming.
            var by = string.IsNullOrWhiteSpace(request.ProposedBy) ? "MarkAgent" : request.ProposedBy;
            // The further analyses are added before the proposal is queued. Only their count is
            // returned to the caller.
            var analyses = CodeRuleProposals.AddAnalyses(request.ProjectPath,
                request.FurtherAnalyses, request.Problem, by);
            // Problem is stored trimmed. A null FurtherAnalyses becomes an empty list. ProposedAt
            // is a UTC round-trip ("o") timestamp string.
            var proposal = Pending.Add(new MdExplorer.Features.Services.CodeGraph.CodeRuleProposal
            {
                ProjectPath = request.ProjectPath,
                Rule = rule,
                Problem = request.Problem.Trim(),
                SampleChecks = request.SampleChecks,
                FurtherAnalyses = request.FurtherAnalyses ?? new(),
                Preview = preview,
                ProposedBy = by,
                ProposedAt = DateTime.UtcNow.ToString("o"),
            });
            // Only the proposal id, the preview counts and the number of analyses go back, not the
            // stored proposal.
            return Ok(new
            {
                proposalId = proposal.Id, preview.Resolved, preview.EdgeCount, analyses = analyses.Count,
            });
        });

    /// <summary>Le proposte di regola in attesa di una risposta dell'utente (struttura dedicata).</summary>
    [HttpGet("rules/proposals")]
    public IActionResult RuleProposals([FromQuery] string projectPath)
    {
        var bad = ValidateProject(projectPath);
        if (bad is not null) return bad;
        // The list is read from the pending store only. Nothing is recomputed against the current
        // graph.
        return Ok(Pending.List(projectPath));
    }
}
