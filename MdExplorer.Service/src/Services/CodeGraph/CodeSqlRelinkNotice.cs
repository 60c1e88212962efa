using MdExplorer.Features.Services;
using MdExplorer.Features.Services.CodeGraph;
using MdExplorer.Hubs;
using Microsoft.AspNetCore.SignalR;

namespace MdExplorer.Services.CodeGraph;

/// <summary>
/// Quando la precarica riscrive i grafi del codice in <c>.mde-code</c> (la relazione
/// SQL → oggetto del database), lo dice a tutte le finestre.
/// </summary>
public static class CodeSqlRelinkNotice
{
    /// <summary>Un avviso per precarica, solo se qualcosa è cambiato.</summary>
    public static async Task SendAsync(IHubContext<MonitorMDHub>? hub, string? projectPath, CodeScriptLoadOutcome? outcome)
    {
        // Nothing is sent without a hub or an outcome, or when no relation was rewritten.
        if (hub is null || outcome is null || outcome.SqlRelinked == 0)
        {
            return;
        }
        // Files and relations are counted separately, e.g. 3 files carrying 12 relations.
        int scripts = outcome.SqlRelinkedScripts.Count;
        string okMsg = UiText.Say(
            $"MDE ha aggiornato {scripts} file del grafo del codice in .mde-code: {outcome.SqlRelinked} relazioni dall'SQL agli oggetti del database. Da salvare su Git.",
            $"MDE updated {scripts} code-graph files in .mde-code: {outcome.SqlRelinked} relations from SQL to database objects. To be committed.");
        try
        {
            // Sent to every window as a repository change: committed and pushed false, with
            // nothing pending, so the files show as changed but not yet saved to Git.
            await hub.Clients.All.SendAsync("mdeRepoChange", new
            {
                repositoryRoot = projectPath,
                files = outcome.SqlRelinkedScripts.ToList(),
                committed = false,
                pushed = false,
                pending = "None",
                notices = new[] { okMsg },
            });
        }
        catch (Exception)
        {
            // Best-effort: la riscrittura è già fatta.
        }
    }
}
