/*
 * Serves HTTP endpoints over the code graph: JSON graph views, an HTML page for browsing them,
 * storage and per-folder size estimates for the Fuseki "code" dataset, a database health summary
 * across projects, status, folder reload, compaction, script loading and symbol search. Every
 * endpoint except Storage first checks projectPath with ValidateProject and returns its error as
 * the response if there is one. The asynchronous endpoints run inside Guarded, which turns Fuseki
 * and timeout failures into 503 or 502 replies. Folder arguments pass through ToRelative before
 * use. FolderWeight saves each fresh computation to CodeFolderFiguresStore, so a later call with
 * cached=true can return it without querying the store.
 */
using System.Net;
using System.Text.Json;
using MdExplorer.Abstractions.DB;
using MdExplorer.Abstractions.Entities.UserDB;
using Ad.Tools.Dal.Extensions;
using MdExplorer.Features.Services;
using MdExplorer.Features.Services.CodeGraph;
using MdExplorer.Features.Services.Fuseki;
using MdExplorer.Features.Services.KnowledgeGraph;
using MdExplorer.Features.Utilities;
using MdExplorer.Hubs;
using MdExplorer.Services.CodeGraph;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace MdExplorer.Controllers.CodeGraph;

/// <summary>
/// API Web per il codice: grafo, statistiche in spazio grafo e caricamento script.
/// </summary>
public partial class CodeGraphController : ControllerBase, IAsyncActionFilter {
    /// <summary>
    /// Builds one graph view for a folder. The expand, open and hide lists arrive as
    /// comma-separated query values and are passed to the store together with an optional focus
    /// symbol.
    /// </summary>
    [HttpGet("graph")]
    public Task<IActionResult> Graph(
        [FromQuery] string projectPath,
        [FromQuery] string folder = "",
        [FromQuery] string expand = null,
        [FromQuery] string open = null,
        [FromQuery] string hide = null,
        [FromQuery] string symbol = null,
        CancellationToken ct = default) => Guarded(async () => {
        var invalid = ValidateProject(projectPath);
        if (invalid != null) return invalid;
        // A null parameter becomes an empty array. Blanks are trimmed and empty items are dropped,
        // so "a, ,b" yields ["a","b"].
        var expanded = (expand ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var opened = (open ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var hidden = (hide ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // The folder is normalised to forward slashes with no leading or trailing slash, so
        // "\src\app\" becomes "src/app". A whitespace-only symbol is sent as null rather than as
        // an empty name.
        var view = await _store.BuildViewAsync(projectPath, (folder ?? string.Empty).Replace('\\', '/').Trim('/'),
            expanded, opened, hidden, string.IsNullOrWhiteSpace(symbol) ? null : symbol, ct);
        // The view is projected into anonymous objects, so only the listed node and link
        // properties reach the JSON response.
        return Ok(new {
            folder = view.Folder,
            folders = view.Folders,
            nodes = view.Nodes.Select(n => new {
                n.Id, n.Kind, n.Name, n.QualifiedName, n.Path, n.Folder, n.Line, n.Signature, n.Summary, n.ParentId,
                n.Hidden, n.Expanded, n.External, n.Uncalled, n.Externals, n.HiddenCalls, n.Depth
            }),
            links = view.Links.Select(l => new { l.Source, l.Target, l.Relation, l.Confidence, l.Count })
        });
    });

    /// <summary>
    /// Returns a static HTML page that loads the graph scripts and stylesheet. The page embeds no
    /// graph data; it only sets the title, the language and the theme class on the body.
    /// </summary>
    [HttpGet("view")]
    public IActionResult View(
        [FromQuery] string projectPath,
        [FromQuery] string folder = "",
        [FromQuery] string symbol = null,
        [FromQuery] string theme = "light")
    {
        var invalid = ValidateProject(projectPath);
        if (invalid != null) return invalid;
        // Any theme value other than "dark" (case-insensitive), including null, gives the light
        // theme.
        var dark = string.Equals(theme, "dark", StringComparison.OrdinalIgnoreCase);
        // Lingua dell'interfaccia: la intestazione di questa pagina è in italiano sulla lingua italiana.
        var lang = _language.Current;
        // Only the language code "it" gets the Italian title; every other language gets the
        // English one.
        var title = lang == "it" ? "Grafo del codice" : "Code graph";
        // The heading is HTML-encoded because the folder text comes from the query string and is
        // written into both the title and the h2 element.
        var heading = WebUtility.HtmlEncode(
            string.IsNullOrWhiteSpace(folder) ? title : title + " · " + folder.Replace('\\', '/').Trim('/'));
        var html = "<!doctype html><html lang=\"" + lang + "\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" "
            + "content=\"width=device-width, initial-scale=1\"><title>" + heading + "</title>"
            + "<link rel=\"stylesheet\" href=\"/javascripts/codegraph/code-graph-view.css\">"
            + "<script src=\"/javascripts/lib/force-graph.min.js\"></script>"
            + "<script src=\"/javascripts/codegraph/code-graph-view.js\"></script>"
            + "<script src=\"/javascripts/codegraph/code-graph-map.js\"></script>"
            + "</head><body class=\"" + (dark ? "dark-theme" : "light-theme") + "\">"
            + "<div id=\"cg-root\"><div id=\"cg-header\"><h2>" + heading + "</h2><span id=\"cg-status\"></span></div>"
            + "<div id=\"cg-main\"><div id=\"cg-graph\"></div><div id=\"cg-banner\" class=\"hidden\"></div>"
            + "<div id=\"cg-card\" class=\"hidden\"></div></div><div id=\"cg-legend\"></div></div></body></html>";
        return new ContentResult { ContentType = "text/html; charset=utf-8", Content = html };
    }

    /// <summary>
    /// Turns folderPath into a path relative to the project. It returns null when the input is
    /// blank or when PathContainment cannot place it inside projectPath. A logical code-root path
    /// is returned as given, trimmed and without a trailing slash. The project root itself comes
    /// back as an empty string, which FolderWeight accepts and ReloadFolder rejects.
    /// </summary>
    private static string ToRelative(string projectPath, string folderPath) {
        if (string.IsNullOrWhiteSpace(folderPath)) return null;
        if (CodeRootPaths.IsLogical(folderPath.Trim())) return folderPath.Trim().TrimEnd('/');
        var relative = PathContainment.RelativeOrNull(projectPath, folderPath);
        if (relative == null) return null;
        return relative == "." ? string.Empty : relative;
    }

    /// <summary>
    /// Reports the Fuseki process manager's storage figures as they are. This endpoint neither
    /// validates projectPath nor runs inside Guarded.
    /// </summary>
    [HttpGet("storage")]
    public IActionResult Storage() =>
        Ok(HttpContext.RequestServices.GetRequiredService<IFusekiProcessManager>().Storage());

    /// <summary>
    /// Estimates how much of the "code" dataset's disk space belongs to one folder. It takes the
    /// folder's share of triples and applies it to the dataset size minus preallocated space. The
    /// result is stored so that cached=true can return it later.
    /// </summary>
    [HttpGet("folder-weight")]
    public Task<IActionResult> FolderWeight(
        [FromQuery] string projectPath,
        [FromQuery] string folderPath,
        [FromQuery] string connectionId = null,
        [FromQuery] bool cached = false,
        CancellationToken ct = default) => Guarded(async () => {
        var invalid = ValidateProject(projectPath);
        if (invalid != null) return invalid;
        var relative = ToRelative(projectPath, folderPath);
        if (relative == null)
            return BadRequest(new { error = UiText.Say("folderPath deve stare dentro il progetto", "folderPath must be inside the project") });
        // The normalised relative path is the key for both reading and saving figures, so both
        // paths must use the same form.
        var figuresFolder = CodeAnalysisService.NormalizeRelative(relative);
        // In cached mode nothing is counted. A missing entry or a missing weight is answered with
        // computedAt null.
        if (cached) {
            var figures = CodeFolderFiguresStore.Get(projectPath, figuresFolder);
            var weight = figures?.Weight;
            if (weight == null) return Ok(new { computedAt = (string)null });
            return Ok(new {
                folderTriples = weight.FolderTriples, totalTriples = weight.TotalTriples, datasetMb = weight.DatasetMb,
                preallocatedMb = weight.PreallocatedMb, share = weight.Share, estimatedMb = weight.EstimatedMb,
                computedAt = figures.WeightAt
            });
        }
        // The timestamp is taken before counting starts and uses the round-trip "o" format. The
        // same value is saved and returned.
        var at = DateTime.UtcNow.ToString("o");
        Action<int, int> progress = null;
        // Progress is pushed over SignalR only when the caller supplies its hub connection id;
        // otherwise the counting runs without progress callbacks.
        if (!string.IsNullOrWhiteSpace(connectionId)) {
            var client = HttpContext.RequestServices.GetRequiredService<IHubContext<MonitorMDHub>>().Clients.Client(connectionId);
            progress = (done, of) => {
                // The send is not awaited, so a slow or failed client does not hold up counting.
                // Each callback reports done and total for this project and folder.
                _ = client.SendAsync("codeFolderWeightProgress", new { projectPath, folderPath, done, total = of }, ct);
            };
        }
        var (folderTriples, totalTriples) = await _store.TripleCountsAsync(projectPath, relative, ct, progress);
        var code = HttpContext.RequestServices.GetRequiredService<IFusekiProcessManager>().Storage().Datasets
            .FirstOrDefault(d => d.Name == "code");
        // Dataset size counts both the database files and the text index. It is 0 when no dataset
        // is named "code".
        var datasetMb = code == null ? 0L : code.DatabaseMb + code.TextIndexMb;
        var preallocatedMb = PreallocatedMb(code);
        // The share is set to 0 when there are no triples at all, which avoids dividing by zero.
        var share = totalTriples == 0L ? 0d : (double)folderTriples / totalTriples;
        // For example, a 500 MB dataset with 128 MB preallocated and 250000 of 1000000 triples in
        // the folder gives (500-128)*0.25 = 93 MB. If preallocation exceeds the dataset size, the
        // base is clamped to 0.
        var estimatedMb = Math.Max(0L, datasetMb - preallocatedMb) * share;
        CodeFolderFiguresStore.SaveWeight(projectPath, figuresFolder, new CodeFolderWeightFigures {
            FolderTriples = folderTriples, TotalTriples = totalTriples, DatasetMb = datasetMb,
            PreallocatedMb = preallocatedMb, Share = share, EstimatedMb = estimatedMb
        }, at);
        return Ok(new { folderTriples, totalTriples, datasetMb, preallocatedMb, share, estimatedMb, computedAt = at });
    });

    /// <summary>
    /// Summarises triple counts per project hash in the shared store. Each hash is matched to a
    /// project from the user settings database and given an estimated size based on the newest
    /// dataset generation.
    /// </summary>
    [HttpGet("database-health")]
    public Task<IActionResult> DatabaseHealth([FromQuery] string projectPath, CancellationToken ct = default) => Guarded(async () => {
        var invalid = ValidateProject(projectPath);
        if (invalid != null) return invalid;
        var health = await _store.DatabaseHealthAsync(projectPath, ct);
        var code = HttpContext.RequestServices.GetRequiredService<IFusekiProcessManager>().Storage().Datasets
            .FirstOrDefault(d => d.Name == "code");
        // Only the last generation detail is used, taken as the current one; with no details the
        // size is 0.
        var lastGenerationMb = code != null && code.GenerationDetails.Count != 0
            ? code.GenerationDetails[code.GenerationDetails.Count - 1].Mb
            : 0L;
        // Preallocated space is subtracted so that the figure reflects data only, clamped at 0.
        var dataMb = Math.Max(0L, lastGenerationMb - PreallocatedMb(code));
        // Projects are keyed by the hash of their path. If two projects hash the same, the later
        // one in the list wins. Projects with blank paths are skipped.
        var known = new Dictionary<string, Project>(StringComparer.Ordinal);
        foreach (var entry in HttpContext.RequestServices.GetRequiredService<IUserSettingsDB>().GetDal<Project>().GetList().ToList()
                     .Where(p => !string.IsNullOrWhiteSpace(p.Path)))
            known[CodeGraphIris.ProjectHash(entry.Path)] = entry;
        var current = CodeGraphIris.ProjectHash(projectPath);
        // Integer arithmetic: 100 MB over 2000000 triples gives 104857600/2000000 = 52 bytes per
        // triple. The value is null when either the triple count or the data size is 0.
        long? bytesPerTriple = health.TotalTriples != 0L && dataMb != 0L
            ? dataMb * 1024L * 1024L / health.TotalTriples
            : null;
        return Ok(new {
            totalTriples = health.TotalTriples,
            otherTriples = health.OtherTriples,
            dataMb,
            bytesPerTriple,
            projects = health.Projects.Select(p => {
                known.TryGetValue(p.Hash, out var project);
                var isCurrent = p.Hash == current;
                // A hash with no saved project still gets a path and a name when it matches the
                // requested project. Otherwise both stay null, and known becomes false.
                var path = project?.Path ?? (isCurrent ? projectPath : null);
                // The name is the last path segment after trailing slashes or backslashes are
                // trimmed, so "C:\docs\site\" gives "site".
                var name = project?.Name ?? (isCurrent ? Path.GetFileName(projectPath.TrimEnd('/', '\\')) : null);
                var share = health.TotalTriples == 0L ? 0d : (double)p.Triples / health.TotalTriples;
                return new {
                    hash = p.Hash,
                    name,
                    path,
                    known = path != null,
                    folderExists = path != null && Directory.Exists(path),
                    current = isCurrent,
                    triples = p.Triples,
                    share,
                    estimatedMb = health.TotalTriples == 0L ? 0d : dataMb * share
                };
            }),
            alignment = health.Alignment
        });
    });

    /// <summary>
    /// Estimates the space Fuseki preallocates in the newest generation directory of a dataset. The
    /// newest generation is the name that sorts highest by ordinal comparison. Each file at least
    /// Tdb2BlockBytes long counts as exactly one block, and the byte total is converted to whole MB
    /// with truncation. The result is 0 when the dataset is null, has no generations, or its
    /// directory is missing.
    /// </summary>
    private long PreallocatedMb(FusekiDatasetStorage code) {
        if (code == null || code.Generations.Count == 0) return 0L;
        var latest = new DirectoryInfo(Path.Combine(
            HttpContext.RequestServices.GetRequiredService<IFusekiProcessManager>().Storage().DataDirectory,
            "databases", code.Name, code.Generations.Max(StringComparer.Ordinal)));
        if (!latest.Exists) return 0L;
        return latest.GetFiles().Count(f => f.Length >= Tdb2BlockBytes) * Tdb2BlockBytes / 1048576L;
    }

    /// <summary>
    /// Returns the store's status object for the project exactly as it comes back.
    /// </summary>
    [HttpGet("status")]
    public Task<IActionResult> Status([FromQuery] string projectPath, CancellationToken ct = default) => Guarded(async () => {
        var invalid = ValidateProject(projectPath);
        if (invalid != null) return invalid;
        var status = await _store.GetStatusAsync(projectPath, ct);
        return Ok(status);
    });

    /// <summary>
    /// Reloads one program folder from its files. Unlike FolderWeight, an empty relative path (the
    /// project root) is rejected, as is a path outside the project.
    /// </summary>
    [HttpPost("reload-folder")]
    public Task<IActionResult> ReloadFolder([FromBody] FolderRequest request, CancellationToken ct) => Guarded(async () => {
        var invalid = ValidateProject(request?.ProjectPath);
        if (invalid != null) return invalid;
        var relative = ToRelative(request.ProjectPath, request.FolderPath);
        if (string.IsNullOrEmpty(relative))
            return BadRequest(new { error = UiText.Say("folderPath deve essere una cartella program dentro il progetto",
                "folderPath must be a program folder inside the project") });
        // Argument errors raised by the analysis become 400 replies carrying their message. Other
        // exceptions fall through to Guarded.
        try {
            var outcome = await _analysis.ReloadFolderFromFilesAsync(request.ProjectPath, relative, ct);
            return Ok(outcome);
        } catch (ArgumentException ex) {
            return BadRequest(new { error = ex.Message });
        }
    });

    /// <summary>
    /// Compacts the project's database. Only ProjectPath is read from the request; FolderPath is
    /// ignored.
    /// </summary>
    [HttpPost("compact")]
    public Task<IActionResult> Compact([FromBody] FolderRequest request, CancellationToken ct) => Guarded(async () => {
        var invalid = ValidateProject(request?.ProjectPath);
        if (invalid != null) return invalid;
        var outcome = await _analysis.CompactDatabaseAsync(request.ProjectPath, ct);
        return Ok(outcome);
    });

    /// <summary>
    /// Loads the project's scripts and copies each outcome field into the reply, including whether
    /// the scripts folder is missing.
    /// </summary>
    [HttpPost("generate")]
    public Task<IActionResult> Generate([FromBody] GenerateRequest request, CancellationToken ct) => Guarded(async () => {
        var invalid = ValidateProject(request?.ProjectPath);
        if (invalid != null) return invalid;
        var outcome = await _analysis.LoadScriptsAsync(request.ProjectPath, ct);
        return Ok(new {
            scriptsFolderMissing = outcome.ScriptsFolderMissing,
            loaded = outcome.Loaded,
            skipped = outcome.Skipped,
            removed = outcome.Removed,
            failed = outcome.Failed,
            firstError = outcome.FirstError
        });
    });

    /// <summary>
    /// Finds symbols whose text matches q. The query may be narrowed by folder prefix and by kind,
    /// and limit is passed to the store.
    /// </summary>
    [HttpGet("symbols/search")]
    public Task<IActionResult> Search(
        [FromQuery] string projectPath,
        [FromQuery] string q,
        [FromQuery] int limit = 20,
        [FromQuery] string folder = null,
        [FromQuery] string kind = null,
        CancellationToken ct = default) => Guarded(async () => {
        var invalid = ValidateProject(projectPath);
        if (invalid != null) return invalid;
        // The length check uses the trimmed query, so " a " is rejected. The store still receives
        // q as written.
        if (string.IsNullOrWhiteSpace(q) || q.Trim().Length < 2)
            return BadRequest(new { error = UiText.Say("q deve avere almeno 2 caratteri", "q must have at least 2 characters") });
        // The locator is built once, before the search, and is then used to map each hit's stored
        // path.
        var locator = await LocatorAsync(projectPath, ct);
        var hits = await _store.SearchSymbolsAsync(projectPath, q, FolderPrefix(folder), kind, limit, ct);
        return Ok(hits.Select(h => {
            // Each hit gets an absolute path, or a flag saying the path cannot be resolved, so the
            // client knows whether the file can be opened.
            var (absolutePath, pathUnavailable) = locator.Of(h.Path);
            return new {
                h.Id, h.Kind, h.Name, h.QualifiedName, h.Path, absolutePath, pathUnavailable, h.LineStart, h.Signature, h.Summary
            };
        }));
    });

    /// <summary>
    /// Runs an endpoint body and maps three failure types to status codes: Fuseki unavailable gives
    /// 503, a Fuseki refusal gives 502 and a timeout gives 503. Each one is logged, and the
    /// exception message is returned in the error field. Any other exception propagates unchanged.
    /// </summary>
    private async Task<IActionResult> Guarded(Func<Task<IActionResult>> action) {
        try {
            return await action();
        } catch (FusekiUnavailableException ex) {
            _logger.LogWarning("[CodeGraph] Fuseki non disponibile: {Why}", ex.Message);
            return StatusCode(503, new { error = ex.Message });
        } catch (FusekiRequestException ex) {
            _logger.LogError(ex, "[CodeGraph] Fuseki ha rifiutato la richiesta");
            return StatusCode(502, new { error = ex.Message });
        } catch (TimeoutException ex) {
            // Rimasto non gestito questo ramo <b>taceva</b>: il producer cadeva senza una riga di log e
            // la pagina mostrava solo "l'analisi non si è conclusa" — causa invisibile.
            _logger.LogWarning("[CodeGraph] {Path}: {Why}", HttpContext.Request.Path, ex.Message);
            return StatusCode(503, new { error = ex.Message });
        }
    }

    /// <summary>
    /// Returns null when projectPath is usable, or a 400 result in Italian or English through
    /// UiText.Say. A path that is blank or names no existing directory fails.
    /// </summary>
    private IActionResult ValidateProject(string projectPath) {
        if (string.IsNullOrWhiteSpace(projectPath))
            return BadRequest(new { error = UiText.Say("projectPath è obbligatorio: la radice del progetto di documentazione",
                "projectPath is required: the root of the documentation project") });
        if (!Directory.Exists(projectPath))
            return BadRequest(new { error = UiText.Say($"projectPath non esiste: {projectPath}", $"projectPath does not exist: {projectPath}") });
        return null;
    }

    public class GrammarRequest {
        public string GrammarId { get; set; }
    }

    public class DescribeSymbolRequest {
        public string ProjectPath { get; set; }
        public string SymbolId { get; set; }
    }

    public class DescribeFileRequest {
        public string ProjectPath { get; set; }
        public string Path { get; set; }
    }

    /// <summary>
    /// Inherits ProjectPath and FolderPath from FolderRequest and adds the caller's connection id
    /// together with the force and review flags.
    /// </summary>
    public class DescribeRequest : FolderRequest {
        public string ConnectionId { get; set; }
        public bool Force { get; set; }
        public bool Review { get; set; }
    }

    public class CancelRequest {
        public string ConnectionId { get; set; }
    }

    /// <summary>L'analisi interrotta si riprende <i>dopo</i> la conferma, se la sua connessione è ancora viva.</summary>
    public class ResumeRequest {
        public string ProjectPath { get; set; }
        public string Folder { get; set; }
        public string ConnectionId { get; set; }
    }

    /// <summary>
    /// Body for Generate, which reads only ProjectPath.
    /// </summary>
    public class GenerateRequest {
        public string ProjectPath { get; set; }
    }

    /// <summary>Progetto più coppia regola/serie — base di ogni uso dei servizi del motore.</summary>
    public class RuleTryRequest {
        public string ProjectPath { get; set; }
        /// <summary>
        /// The rule is kept as raw JSON, so its structure is not bound to a type at this layer.
        /// </summary>
        public JsonElement Rule { get; set; }
    }

    /// <summary>
    /// Proposta salvata: resta in attesa di un revisore finché non è decisa, e non generalizza da sola
    /// — su un linguaggio grande le regole spuntano in continuazione, e ognuna esclusa riapplica
    /// l'algoritmo all'intero documento: la stessa il giorno della proposta e quello dopo.
    /// </summary>
    public class RuleProposeRequest : RuleTryRequest {
        public string Problem { get; set; }
        /// <summary>Casi d’uso e esito atteso: poi <see cref="CodeRuleProposals.Verify"/> lo ripercorre da sola.</summary>
        public List<CodeRuleSampleCheck> SampleChecks { get; set; }
        /// <summary>Le altre grammatiche che l'hanno consultata, con il loro Problem.</summary>
        public List<CodeRuleAnalysis> FurtherAnalyses { get; set; }
        /// <summary>Chi formula la proposta — lo strumento interrogato; mai il revisore che la decide.</summary>
        public string ProposedBy { get; set; }
    }

    /// <summary>
    /// Approvazione e scarto di una proposta presa dalla coda: senza un revisore che decide.
    /// </summary>
    public class RuleProposalRequest {
        public string ProjectPath { get; set; }
        public string ProposalId { get; set; }
        public List<string> Scope { get; set; }
    }

    public class RuleRemoveRequest {
        public string ProjectPath { get; set; }
        public string RuleId { get; set; }
        public string Reason { get; set; }
        public string RemovedBy { get; set; }
    }

    /// <summary>Definizione da provare, con il progetto sui dati del quale attraversarla.</summary>
    public class LanguageTryRequest {
        public string ProjectPath { get; set; }
        public string Definition { get; set; }
    }

    /// <summary>
    /// Proposta salvata, come una regola: resta in attesa di un revisore finché non è decisa. Le
    /// proposte di regole sono già chiuse a se stesse, così la decisione può applicarle ai simboli
    /// esistenti; a una proposta di linguaggio no — la sua prima applicazione è il ricollegamento del
    /// testo libero, che va ripreso dal capo con una definizione vera.
    /// </summary>
    public class LanguageProposeRequest : LanguageTryRequest {
        public string Problem { get; set; }
        /// <summary>Casi d’uso e esito atteso: poi <see cref="CodeLanguageProposals.Verify"/> lo ripercorre da sola.</summary>
        public List<CodeLanguageSampleCheck> SampleChecks { get; set; }
        /// <summary>Le altre grammatiche che l'hanno consultata, con il loro Problem.</summary>
        public List<CodeRuleAnalysis> FurtherAnalyses { get; set; }
        /// <summary>Chi formula la proposta — lo strumento interrogato; mai il revisore che la decide.</summary>
        public string ProposedBy { get; set; }
    }

    /// <summary>Approvazione e scarto di una descrizione presa dalla coda: senza un revisore.</summary>
    public class LanguageProposalRequest {
        public string ProjectPath { get; set; }
        public string ProposalId { get; set; }
    }

    public class LanguageUndoRequest {
        public string ProjectPath { get; set; }
        public string LanguageId { get; set; }
    }

    /// <summary>
    /// Shared body for ReloadFolder and Compact, and the base of DescribeRequest and
    /// LanguagesRequest.
    /// </summary>
    public class FolderRequest {
        public string ProjectPath { get; set; }
        public string FolderPath { get; set; }

    }

    /// <summary>Scansione a linguaggi scelti dall'utente, dopo la richiesta del test: non si atterra sulle doppie.</summary>
    public class LanguagesRequest : FolderRequest {
        /// <summary>
        /// Extends the folder request with the chosen language ids and a Describe value.
        /// </summary>
        public List<string> Languages { get; set; }
        public string Describe { get; set; }
    }

    /// <summary>Pacchetto di linguaggi appreso altrove: <c>SourcePath</c> è il file <c>.zip</c> o la cartella di <c>languages/</c>.</summary>
    public class LanguagePackageImportRequest {
        public string ProjectPath { get; set; }
        public string SourcePath { get; set; }
        /// <summary>
        /// Carries a boolean that selects replacement on import.
        /// </summary>
        public bool Replace { get; set; }
    }
}
