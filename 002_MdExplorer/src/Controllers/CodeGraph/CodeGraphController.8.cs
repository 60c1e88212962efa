using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using MdExplorer.Features.Services.CodeGraph;
using MdExplorer.Service.Hubs;
using MdExplorer.Service.Middleware;
using MdExplorer.Service.Services;
using MdExplorer.Service.Services.CodeGraph;
using MdExplorer.Services.CodeGraph;
using MdExplorer.Abstractions.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace MdExplorer.Controllers.CodeGraph;

[ApiController]
[Route("api/codegraph")]
public partial class CodeGraphController : ControllerBase, IAsyncActionFilter
{
    /// <summary>
    /// Riprende la descrizione INTERROTTA di una cartella, a partire dal file a cui è arrivata.
    /// 404 senza interruzione salvata per quella cartella.
    /// </summary>
    [HttpPost("local-describe/resume")]
    public async Task<IActionResult> ResumeLocalDescribe(
        [FromBody] CodeGraphPromoteRequest request, CancellationToken ct)
    {
        var guard = ValidateProject(request?.ProjectPath);
        if (guard != null) return guard;
        if (string.IsNullOrWhiteSpace(request.ConnectionId))
            return BadRequest(new { error = MdExplorer.Features.Services.UiText.Say("connectionId è obbligatorio", "connectionId is required") });

        var svc = HttpContext.RequestServices.GetRequiredService<ICodeDocJobService>();
        // The lookup matches the folder by exact, case-sensitive string equality, so a null Folder
        // only finds a run whose ProgramFolder is null.
        var run = (await svc.ResumableAsync(request.ProjectPath, ct))
            .FirstOrDefault(r => r.ProgramFolder == request.Folder);
        if (run == null)
            return NotFound(new { error = MdExplorer.Features.Services.UiText.Say(
                $"nessuna descrizione da riprendere per '{request.Folder}'",
                $"no description to resume for '{request.Folder}'") });

        try
        {
            // CancellationToken.None keeps the resumed job from being stopped when this request
            // ends. An InvalidOperationException while starting becomes 409 Conflict.
            svc.RunDescribeAsync(request.ConnectionId, request.ProjectPath,
                run.ProgramFolder, run.Force, CancellationToken.None, run, proceedConfirmed: false);
        }
        catch (InvalidOperationException ex) { return Conflict(new { error = ex.Message }); }

        // The response comes back before the description finishes; fromFile and fileIndex say
        // where it resumes.
        return Ok(new { started = true, folder = run.ProgramFolder,
                        fromFile = run.CurrentFile, fileIndex = run.FileIndex });
    }

    private async Task<(T? Result, string? Timeout)> AwaitCodeGraphOrTimeout<T>(
        Func<Task<T>> part, string projectPath, CancellationToken ct, string? folder = null) where T : class
    {
        // Only TimeoutException becomes a message; any other exception reaches the caller.
        try { return (await part(), null); }
        catch (TimeoutException ex)
        {
            // CHK-30: il messaggio NOMINA i programmi, così chi legge sa COSA richiedere in
            // piccolo. Senza un elenco si scaricava la scelta su chi usa: mandi un progetto intero
            // e non viene mai deciso per lui, perché non è lui che conosce il progetto.
            string? suggestions;
            // If listing the programs fails, the timeout message is still returned, just without
            // the program list.
            try
            {
                var programs = await _analysis.ListProgramsAsync(projectPath, ct);
                // At most 20 folders are named, in listing order, to keep the message short.
                suggestions = string.Join(", ", programs.Select(p => p.Folder).Take(20));
            }
            catch (Exception) { suggestions = null; }

            // An empty folder is worded as the whole project.
            return (null, MdExplorer.Features.Services.UiText.Say($"non calcolato: {(string.IsNullOrEmpty(folder) ? "su tutto il progetto" : "sotto «" + folder + "»")} non sta nel tempo ({ex.Message}). Richiedi con folder = un programma o una cartella più piccola{(string.IsNullOrEmpty(suggestions) ? "" : " (programmi: " + suggestions + ")")}.", $"not computed: {(string.IsNullOrEmpty(folder) ? "over the whole project" : "under «" + folder + "»")} it does not fit in time ({ex.Message}). Ask again with folder = a program or a smaller folder{(string.IsNullOrEmpty(suggestions) ? "" : " (programs: " + suggestions + ")")}."));
        }
    }
}
