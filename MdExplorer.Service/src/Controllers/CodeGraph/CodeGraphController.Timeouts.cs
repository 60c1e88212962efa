using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using MdExplorer.Features.Services.CodeGraph;
using MdExplorer.Services.CodeGraph;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace MdExplorer.Controllers.CodeGraph;

public partial class CodeGraphController : ControllerBase, IAsyncActionFilter
{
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
