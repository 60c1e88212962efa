/*
 * Exposes HTTP endpoints that list OCR models, start a background install of the engine and a
 * model, start conversions of a project file or of the PDFs attached to a job, and return job
 * state. Installs and conversions run inside the injected jobs service, and the caller polls
 * install-state or jobs/{id} for progress. Paths sent by the caller are resolved against the
 * project root before use. Exceptions from the jobs service become 404, 400 or 409 responses, and
 * needsModel marks a missing OCR model.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MdExplorer.Features.Services;
using MdExplorer.Features.Services.Ocr;
using MdExplorer.Service.Services.Ocr;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace MdExplorer.Controllers.AI;

/// <summary>
/// La conversione dei file esistenti in testo, per il menu di MarkAgent: avviare la
/// conversione di un PDF scelto e leggerne l'esito. L'identificazione dei file e
/// l'arricchimento del messaggio sono loro responsabilità (MarkAgent) — qui arriva
/// soltanto il percorso del file risolto.
/// </summary>
[ApiController]
[Route("api/[controller]")]
public class DocumentConversionController(
    IModelDownloadService models,
    IOcrEngine engine,
    IDocumentConversionJobs jobs,
    ILogger<DocumentConversionController> logger) : ControllerBase
{
    [HttpGet("ocr-models")]
    public async Task<IActionResult> OcrModels()
    {
        // The engine status is read once and shared by every model, so a model is ready only when
        // both it and the engine are installed: an installed model with no engine shows installed
        // true and ready false.
        var engineStatus = engine.GetStatus();
        var list = (await models.GetAvailableModelsAsync())
            .Where(m => m.Category == "ocr")
            .Select(m => new
            {
                id = m.Id,
                name = m.Name,
                description = m.Description,
                downloadBytes = m.TotalSize,
                installed = m.IsInstalled,
                ready = m.IsInstalled && engineStatus.IsInstalled
            });

        return Ok(new { engineInstalled = engineStatus.IsInstalled, engineVersion = engineStatus.Version, models = list });
    }

    /// <summary>Scarica il motore e il modello scelto, in sottofondo: chi chiede
    /// l'installazione resta in ascolto col poll su GET install-state.</summary>
    [HttpPost("ocr-models/{modelId}/install")]
    public IActionResult Install(string modelId)
    {
        try
        {
            // The install state is returned right away so the caller can start polling;
            // ArgumentException is answered with 404 and PlatformNotSupportedException with 409.
            jobs.StartInstall(modelId);

            return Ok(jobs.InstallState);
        }
        catch (ArgumentException ex) { return NotFound(new { error = ex.Message }); }
        catch (PlatformNotSupportedException ex) { return Conflict(new { error = ex.Message }); }
    }

    /// <summary>Come va l'installazione in corso: fase, avanzamento, errore.</summary>
    [HttpGet("install-state")]
    public IActionResult InstallState() => Ok(jobs.InstallState);

    public class StartAttachedPdfsRequest
    {
        public string ModelId { get; set; }
    }

    /// <summary>Avvia la conversione dei PDF allegati al job indicato, col modello
    /// scelto (se c'è).</summary>
    [HttpPost("jobs/{id}/attached-pdfs")]
    public IActionResult StartAttachedPdfs(string id, [FromBody] StartAttachedPdfsRequest request)
    {
        try
        {
            // A missing body passes a null ModelId, which leaves the model choice to the jobs
            // service.
            return Ok(jobs.StartAttachedPdfs(id, request?.ModelId));
        }
        catch (OcrNotReadyException ex) { return Conflict(new { error = ex.Message, needsModel = true }); }
        catch (ArgumentException ex) { return BadRequest(new { error = ex.Message }); }
    }

    public class ConvertRequest
    {
        public string ProjectPath { get; set; }
        public string Source { get; set; }
        public string Document { get; set; }
        public string ModelId { get; set; }
    }

    [HttpPost("convert")]
    public async Task<IActionResult> Convert([FromBody] ConvertRequest request)   {
        // request?. covers a missing body, and request.Source is reached only when the first check
        // passed, so it cannot throw on null.
        if (string.IsNullOrWhiteSpace(request?.ProjectPath) || string.IsNullOrWhiteSpace(request.Source))
        {
            return BadRequest(new { error = UiText.Say("Servono il progetto e il file da convertire.", "The project and the file to convert are required.") });
        }

        // I percorsi arrivano da MarkAgent: si rendono assoluti rispetto al progetto.
        var source = InProject(request.ProjectPath, request.Source);
        // A blank Document becomes null rather than the project root.
        var document = string.IsNullOrWhiteSpace(request.Document) ? null : InProject(request.ProjectPath, request.Document);

        // The existence check runs on the resolved path, so a relative source is looked up under
        // the project root.
        if (!System.IO.File.Exists(source))
        {
            return BadRequest(new { error = UiText.Say($"Il file non c'è: {request.Source}", $"The file does not exist: {request.Source}") });
        }

        // Per i PDF senza modello si prende il primo modello OCR installato.
        var modelId = request.ModelId;

        // The fallback applies only to files ending in .pdf, case-insensitive; other files keep a
        // null model. The first installed OCR model in list order is chosen.
        if (string.IsNullOrWhiteSpace(modelId) && source.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
        {
            modelId = (await models.GetAvailableModelsAsync())
                .FirstOrDefault(m => m.Category == "ocr" && m.IsInstalled)
                ?.Id;

            if (modelId == null)
            {
                // Uses the same 409 shape with needsModel as the OcrNotReadyException handler, so
                // the caller handles both in one way.
                return Conflict(new { error = UiText.Say("Nessun modello OCR è scaricato: l'utente lo scarica una volta dal wizard «Aggiungi file esistente come collegamento» dell'albero.", "No OCR model is downloaded: the user downloads one once from the «Add existing file as link» wizard of the tree."), needsModel = true });
            }
        }

        try   
        {
            var job = jobs.Start(new DocumentConversionRequest
            {
                SourceFullPath = source,
                MdDocumentFullPath = document,
                ProjectPath = request.ProjectPath,
                ModelId = modelId
            });
            // The job id is logged so this start can be matched with later polls on jobs/{id}.
            logger.LogInformation("[Conversione] avviata per MarkAgent: {Source} (job {Id})", source, job.Id);

            return Ok(job);
        }
        catch (OcrNotReadyException ex) { return Conflict(new { error = ex.Message, needsModel = true }); }
        catch (ArgumentException ex) { return BadRequest(new { error = ex.Message }); }
    }   

    /// <summary>Il percorso di MarkAgent: assoluto, o relativo alla root del progetto.</summary>
    private static string InProject(string projectPath, string path)
    {
        // A path starting with "/" is never treated as absolute, so "/docs/a.pdf" with project
        // "C:\proj" becomes "C:\proj\docs\a.pdf" after the leading slashes are trimmed.
        var isAbsolute = Path.IsPathRooted(path) && !path.StartsWith("/");

        // A path that already begins with the project path, matched case-insensitively, is only
        // normalized and not combined a second time.
        return isAbsolute || path.StartsWith(projectPath, StringComparison.OrdinalIgnoreCase)
            ? Path.GetFullPath(path)
            : Path.GetFullPath(Path.Combine(projectPath, path.TrimStart('/', '\\')));
    }

    [HttpGet("jobs/{id}")]
    public IActionResult Job(string id)   {
        // An unknown id gives 404, which tells a poller to stop.
        var job = jobs.Find(id);

        return job is null
            ? NotFound(new { error = UiText.Say("Conversione sconosciuta.", "Unknown conversion.") })
            : Ok(job);
    } 
}   
