/*
 * Serves read-only HTTP queries over a project's code graph. Each action runs inside Guarded,
 * rejects a bad projectPath through ValidateProject first, and then reads from _store and
 * _analysis. Neighbors, Impact and PathBetween return store edges, each passed through View with
 * the project's locator. Inventory joins program lists, counts, scan state, description runs,
 * bridges, outdated scripts and extraction warnings into one summary per program folder. Map and
 * MapLinks return the overall map or a part's links, optionally one block at a time. Query and
 * Sparql take JSON bodies and turn their own query exceptions into 400 responses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MdExplorer.Features.Services;
using MdExplorer.Features.Services.CodeGraph;
using MdExplorer.Services.CodeGraph;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace MdExplorer.Controllers.CodeGraph;

/// <summary>
/// Interroga il grafo del codice (vedi Guide/ANALISI_CODICE.md): vicini di
/// un simbolo, impatto di una modifica, cammino più breve, grafo degli
/// script per cartella analizzata, inventario e avanzamento delle
/// descrizioni. È il canale di MarkAgent: le stesse informazioni della GUI,
/// solo via HTTP, e ognuna con la cartella analizzata al suo fianco.
/// </summary>
public partial class CodeGraphController : ControllerBase
{
  [HttpGet("neighbors")]
  public Task<IActionResult> Neighbors([FromQuery] string projectPath, [FromQuery] string id,
    [FromQuery] string relation = null, [FromQuery] string direction = "out",
    [FromQuery] int depth = 1, [FromQuery] int limit = 50, CancellationToken ct = default) => Guarded(async () =>
  {
    var error = ValidateProject(projectPath);
    if (error != null) return error;
    if (string.IsNullOrWhiteSpace(id))
      return BadRequest(new { error = UiText.Say("id è obbligatorio", "id is required") });
    // A null relation skips this check and reaches the store as null, so no relation filter is
    // applied. Any non-null value missing from CodeScriptParser.Relations gets a 400 that lists
    // the allowed values.
    if (relation != null && !CodeScriptParser.Relations.Contains(relation))
      return BadRequest(new
      {
        error = UiText.Say($"relation '{relation}' non ammessa: {string.Join(", ", CodeScriptParser.Relations)}",
          $"relation '{relation}' not allowed: {string.Join(", ", CodeScriptParser.Relations)}")
      });

    // The locator is loaded once per request and passed to View for every edge. Direction, depth
    // and limit go to the store unchanged and are not checked here.
    var locator = await LocatorAsync(projectPath, ct);
    var edges = await _store.NeighborsAsync(projectPath, id, relation, direction, depth, limit, ct);
    return Ok(edges.Select(x => View(x, locator)));
  });

  /// <summary>
  /// Walks outward for impact with larger defaults than Neighbors: depth 3 and limit 200, against 1
  /// and 50 there.
  /// </summary>
  [HttpGet("impact")]
  public Task<IActionResult> Impact([FromQuery] string projectPath, [FromQuery] string id,
    [FromQuery] int depth = 3, [FromQuery] int limit = 200, CancellationToken ct = default) => Guarded(async () =>
  {
    var error = ValidateProject(projectPath);
    if (error != null) return error;
    if (string.IsNullOrWhiteSpace(id))
      return BadRequest(new { error = UiText.Say("id è obbligatorio", "id is required") });
    var locator = await LocatorAsync(projectPath, ct);
    var edges = await _store.ImpactAsync(projectPath, id, depth, limit, ct);
    return Ok(edges.Select(x => View(x, locator)));
  });

  [HttpGet("path")]
  public Task<IActionResult> PathBetween([FromQuery] string projectPath, [FromQuery] string from,
    [FromQuery] string to, CancellationToken ct = default) => Guarded(async () =>
  {
    var error = ValidateProject(projectPath);
    if (error != null) return error;
    // Both endpoints are required. The store computes the shortest path between the two symbol ids
    // and returns it as a list of edges, projected the same way as in Neighbors.
    if (string.IsNullOrWhiteSpace(from) || string.IsNullOrWhiteSpace(to))
      return BadRequest(new
      {
        error = UiText.Say("from e to sono obbligatori (id di simbolo)", "from and to are required (symbol ids)")
      });
    var locator = await LocatorAsync(projectPath, ct);
    var edges = await _store.ShortestPathAsync(projectPath, from, to, ct);
    return Ok(edges.Select(x => View(x, locator)));
  });

  // Inventario della cartella analizzata: programmi, conteggi, stato
  // dell'ultima analisi, avvisi dell'estrazione con il tipo di ciascuno.
  [HttpGet("inventory")]
  public Task<IActionResult> Inventory([FromQuery] string projectPath, [FromQuery] string warnings = null,
    CancellationToken ct = default) => Guarded(async () =>
  {
    var error = ValidateProject(projectPath);
    if (error != null) return error;
    var programs = new List<object>();
    var docJobs = HttpContext.RequestServices.GetRequiredService<ICodeDocJobService>();
    var runs = await _store.GetDescriptionRunsAsync(projectPath, ct);
    // Collects the folders whose description run the job service reports as interrupted. Later,
    // the lastDescription status shows "interrupted" for these folders instead of the stored run
    // status.
    var interrupted = docJobs.InterruptedOf(projectPath, runs).Select(r => r.ProgramFolder).ToHashSet();
    var programList = await _analysis.ListProgramsAsync(projectPath, ct);
    // Grafo tra programmi, una volta per richiesta
    var (bridges, bridgeWarnings) = await _analysis.BridgesAsync(projectPath, ct, programList);
    // Gli script da rifare, raccolti per cartella.
    var outdated = await _analysis.ListOutdatedScriptsAsync(projectPath, string.Empty, ct, programList);
    // Groups with ordinal keys so that folder matching is case-sensitive. A folder with no
    // outdated scripts has no key, so TryGetValue below leaves old null, and that is reported as
    // zero files.
    var outdatedByFolder = outdated.GroupBy(o => o.Folder, StringComparer.Ordinal)
      .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);
    foreach (var p in programList)
    {
      outdatedByFolder.TryGetValue(p.Folder, out var old);
      // Counts and scan state are awaited one after another for each program, so the request makes
      // two store calls per folder.
      var counts = await _store.ProgramCountsAsync(projectPath, p.Folder, ct);
      var scan = await _store.GetScanStateAsync(projectPath, p.Folder, ct);
      // Takes the first run whose ProgramFolder equals the folder exactly. If there is none,
      // lastDescription is null.
      var run = runs.FirstOrDefault(r => r.ProgramFolder == p.Folder);
      // Gli avvisi dell'ultima estrazione di quella cartella: ?warnings=<tipo>
      // o ?warnings=all li elenca.
      var warningsFile = CodeAnalysisWarnings.Read(projectPath, p.Folder);
      // In changes, files with the same language, old extractor/version and current
      // extractor/version collapse into one entry. For example, three files moving from extractor
      // E 1 to E 2 give one entry where from is "E 1", to is "E 2" and files is 3. In warnings, a
      // null or blank query value leaves the list null; any other value is trimmed and passed to
      // OfKind. kindsNote appears only when warnings exist but the file has no Kinds. In uses,
      // scan.Bridges is a ';'-separated list of "program@language" items. A bridge to lib in
      // csharp counts as linked only if that list contains "lib@csharp". With no scan, the empty
      // string never matches, so linked is false.
      programs.Add(new
      {
        folder = p.Folder, languages = p.Languages, linked = p.Linked, reason = p.Reason,
        files = counts.Files, describedFiles = counts.DescribedFiles,
        symbols = counts.Symbols, describedSymbols = counts.DescribedSymbols,
        lastScan = scan == null ? null : new
        {
          at = scan.ScannedAt, mode = scan.Mode, commit = scan.AnalyzedCommit, bridges = scan.Bridges,
          sourceControl = scan.SourceControl
        },
        outdatedScripts = new
        {
          files = old?.Count ?? 0,
          changes = (old ?? new List<CodeOutdatedScript>()).GroupBy(o => (o.Language, o.Extractor, o.Version,
            o.CurrentExtractor, o.CurrentVersion)).Select(g => new
            {
              language = g.Key.Language, from = $"{g.Key.Extractor} {g.Key.Version}",
              to = $"{g.Key.CurrentExtractor} {g.Key.CurrentVersion}", files = g.Count()
            })
        },
        lastExtraction = warningsFile == null ? null : new
        {
          at = warningsFile.At, reparsed = warningsFile.Reparsed, files = warningsFile.Files,
          warningCount = warningsFile.Warnings.Count,
          warningsByKind = CodeAnalysisWarnings.Summary(warningsFile),
          warnings = string.IsNullOrWhiteSpace(warnings) ? null
            : CodeAnalysisWarnings.OfKind(warningsFile, warnings.Trim()),
          kindsNote = warningsFile.Warnings.Count > 0 && warningsFile.Kinds == null
            ? UiText.Say("avvisi di un'analisi fatta prima che avessero un tipo: rifai l'analisi della cartella per averli per tipo; intanto warnings=all li dà tutti",
              "warnings of an analysis made before they had a kind: analyse the folder again to get them by kind; meanwhile warnings=all gives them all") : null
        },
        uses = bridges.Where(b => b.From == p.Folder).Select(b => new
        {
          program = b.To, language = b.Language, evidence = b.Evidence,
          linked = (scan?.Bridges ?? string.Empty).Split(';').Contains($"{b.To}@{b.Language}")
        }),
        // L'avanzamento dell'analisi semantica di questa cartella, se c'è
        lastDescription = run == null ? null : new
        {
          status = interrupted.Contains(run.ProgramFolder) ? "interrupted" : run.Status, run.Engine,
          run.StartedAt, run.UpdatedAt, run.FileIndex, run.FileTotal,
          run.CurrentFile, run.FilesDescribed, run.Error
        }
      });
    }
    // The graph field carries the data-graph identifier built from the project path's hash, not
    // from the path itself.
    var legend = CodeGraphIris.DataGraph(CodeGraphIris.ProjectHash(projectPath));
    // Resolves the same service type as docJobs and lists the description jobs currently running
    // for the whole project, independent of the per-folder runs above.
    var jobs = HttpContext.RequestServices.GetRequiredService<ICodeDocJobService>().Running(projectPath);
    return Ok(new
    {
      graph = legend,
      programs,
      bridgeWarnings,
      // Descrizioni in corso nel progetto
      descriptionsRunning = jobs.Select(j => new
      {
        folder = j.Folder, engine = j.Engine, startedAt = j.StartedAt,
        fileIndex = j.FileIndex, fileTotal = j.FileTotal, currentFile = j.CurrentFile,
        filesDescribed = j.FilesDescribed, symbolsDescribed = j.SymbolsDescribed, filesFailed = j.FilesFailed
      })
    });
  });

  // Mappa d'insieme del codice (cfr. ANALISI_CODICE. «La mappa d'insieme del codice»)
  [HttpGet("map")]
  public Task<IActionResult> Map([FromQuery] string projectPath, [FromQuery] string folder = "",
    [FromQuery] string links = null, CancellationToken ct = default) => Guarded(async () =>
  {
    var error = ValidateProject(projectPath);
    if (error != null) return error;
    // Only the program folder names are passed to the store, which builds the map under the given
    // folder. An empty folder is the default.
    var programs = (await _analysis.ListProgramsAsync(projectPath, ct)).Select(p => p.Folder).ToList();
    // links=none: solo le parti, senza spigoli
    var map = string.Equals(links, "none", StringComparison.OrdinalIgnoreCase)
      ? await _store.MapPartsAsync(projectPath, folder, programs, ct)
      : await _store.MapAsync(projectPath, folder, programs, ct);
    return Ok(map);
  });

  // Gli spigoli di una parte della mappa, tutti o un blocco alla volta
  [HttpGet("map-links")]
  public Task<IActionResult> MapLinks([FromQuery] string projectPath, [FromQuery] string part,
    [FromQuery] string folder = "", [FromQuery] int? block = null, CancellationToken ct = default) => Guarded(async () =>
  {
    var error = ValidateProject(projectPath);
    if (error != null) return error;
    if (string.IsNullOrWhiteSpace(part))
      return BadRequest(new
      {
        error = UiText.Say("part è obbligatorio: l'id di una parte della mappa",
          "part is required: the id of a part of the map")
      });
    // The program folder list is built the same way as in Map, so links are computed against the
    // same set of programs.
    var programs = (await _analysis.ListProgramsAsync(projectPath, ct)).Select(p => p.Folder).ToList();
    try
    {
      // con block si legge un blocco della parte
      if (block != null)
      {
        // With a block, the paged result carries the total number of blocks along with the links
        // of just that block, so a client can request block after block.
        var paged = await _store.MapPartLinksBlockAsync(projectPath, folder, part, block.Value, programs, ct);
        return Ok(new { part, block = block.Value, blocks = paged.Blocks, links = paged.Links });
      }
      var links = await _store.MapPartLinksAsync(projectPath, folder, part, programs, ct);
      return Ok(new { part, links });
    }
    catch (ArgumentException ex)
    {
      // Only ArgumentException from the store becomes a 400 with its message. Any other exception
      // goes to Guarded.
      return BadRequest(new { error = ex.Message });
    }
  });

  // Legge una parte della risposta: un errore diventa un messaggio accanto
  // al valore, l'annullamento passa.
  private async Task<(T Value, string Error)> PartAsync<T>(string projectPath, string folder,
    Func<Task<T>> part, CancellationToken ct) where T : class
  {
    // Returns (value, null) on success. On a timeout it returns (null, timeout note). A null value
    // with no timeout means the graph specification is missing, and that message is returned
    // alongside the null value. Cancellation is rethrown so it is not turned into an error string.
    // Any other exception becomes (null, message).
    try
    {
      // A query that does not fit in time gets a note naming the program folders to ask about.
      var (value, timeout) = await AwaitCodeGraphOrTimeout(part, projectPath, ct, folder);
      if (timeout != null) return (null, timeout);
      return (value, value == null ? UiText.Say(
        "specifica assente in .markalive/graph-spec.yaml: è la mappa scritta in YAML con i nodi da aggiungere o correggere (cfr. ANALISI_CODICE.md, «La specifica del grafo: una mappa in YAML»)",
        "specification absent from .markalive/graph-spec.yaml: it is the graph draft written in YAML with the nodes to add or fix (cfr. ANALISI_CODICE.md, \"The graph specification: an YAML blueprint\")") : null);
    }
    catch (OperationCanceledException)
    {
      throw;
    }
    catch (Exception ex)
    {
      return (null, ex.Message);
    }
  }

  /// <summary>
  /// Normalizes a folder into slash form with exactly one trailing slash, or null when blank. For
  /// example, " src\app\ " becomes " src/app/ " after Replace, "src/app/" after Trim, "src/app"
  /// after TrimEnd, and finally "src/app/".
  /// </summary>
  private static string Folder(string folder)
  {
    if (string.IsNullOrWhiteSpace(folder)) return null;
    return folder.Replace('\\', '/').Trim().TrimEnd('/') + "/";
  }

  // Una query con nome sul grafo del progetto: il corpo porta progetto, nome
  // e parametri; un errore della query torna come richiesta non valida
  [HttpPost("query")]
  public Task<IActionResult> Query([FromBody] QueryRequest request,
    CancellationToken ct = default) => Guarded(async () =>
  {
    // The null-conditional read avoids dereferencing a null body before ValidateProject inspects
    // the path.
    var projectPath = request?.ProjectPath;
    var error = ValidateProject(projectPath);
    if (error != null) return error;
    var queries = HttpContext.RequestServices.GetRequiredService<CodeQueryService>();
    try
    {
      // The name and parameters go to CodeQueryService unchanged. A CodeQueryException becomes a
      // 400 with its message; other failures reach Guarded.
      var rows = await queries.RunAsync(projectPath, request.Name, request.Parameters, ct);
      return Ok(rows);
    }
    catch (CodeQueryException ex)
    {
      return BadRequest(new { error = ex.Message });
    }
  });

  // Una query SPARQL sullo store del progetto, per MarkAgent: la risposta
  // ha la forma di SELECT (colonne e righe) o di ASK (boolean)
  [HttpPost("sparql")]
  public Task<IActionResult> Sparql([FromBody] SparqlRequest request,
    CancellationToken ct = default) => Guarded(async () =>
  {
    var error = ValidateProject(request?.ProjectPath);
    if (error != null) return error;
    try
    {
      // Limit is passed through to the store. The result is either an ASK answer (Boolean has a
      // value) or a SELECT table with columns and rows.
      var result = await _store.SparqlAsync(request.ProjectPath, request.Query, request.Limit, ct);
      // For an ASK query, the rows placeholder logs "ASK sì" or "ASK no" instead of a count. When
      // the result is truncated, the suffix logs how many rows were actually returned next to the
      // full RowCount.
      _logger.LogInformation(
        "[CodeGraph] SPARQL di MarkAgent su '{Project}': {Rows} righe{Truncated}", request.ProjectPath,
        result.Boolean.HasValue ? (result.Boolean.Value ? "ASK sì" : "ASK no") : result.RowCount.ToString(),
        result.Truncated ? $" (date {result.Rows.Count})" : "");
      // The cast to object lets the conditional choose between two different anonymous types. ASK
      // answers return only a boolean; SELECT answers return the table and the truncation flag.
      return Ok(result.Boolean.HasValue
        ? (object)new { boolean = result.Boolean.Value }
        : new { columns = result.Columns, rows = result.Rows,
                rowCount = result.RowCount, truncated = result.Truncated });
    }
    catch (CodeSparqlException ex)
    {
      return BadRequest(new { error = ex.Message });
    }
  });
}
