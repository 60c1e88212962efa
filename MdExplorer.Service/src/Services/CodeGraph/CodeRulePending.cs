/*
 * Keeps three in-memory queues of proposals that wait for human approval, one each for rules,
 * languages and program seeds. Each queue is keyed by the normalized full project path and
 * compares keys without regard to case. Every queue list is locked on itself for each read and
 * write, and readers receive copies, so callers can iterate without holding the lock. Adds assign
 * a fresh Id and replace earlier entries for the same rule, language or seeds. Each change that
 * alters a queue broadcasts the project's combined pending count over SignalR.
 */
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using MdExplorer.Hubs;
using MdExplorer.Features.Services.CodeGraph;

namespace MdExplorer.Services.CodeGraph;

/// <summary>
/// Proposte in attesa di approvazione umana, per progetto. Il conteggio per progetto alimenta il contatore SignalR.
/// </summary>
public sealed class CodeRulePending(IHubContext<MonitorMDHub> hub, ILogger<CodeRulePending> logger)
{
    /// <summary>
    /// SignalR event name; the payload is an anonymous object with projectPath and count.
    /// </summary>
    private const string Event = "codeRuleProposals";

    // Chiave: path completo del progetto.
    private readonly ConcurrentDictionary<string, List<CodeRuleProposal>> _byProject = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed the same way as _byProject; each list is changed only under lock(list).
    /// </summary>
    private readonly ConcurrentDictionary<string, List<CodeLanguageProposal>> _languages = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, List<CodeSeedProposal>> _seeds = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Makes "proj\" and "proj" one key, and resolves a relative path against the process's current
    /// directory.
    /// </summary>
    private static string Key(string projectPath) => Path.GetFullPath(projectPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    /// <summary>Registra una nuova proposta (Id generato qui) e notifica il contatore. Una proposta di un'altra rilevazione della stessa regola sostituisce la precedente.</summary>
    public CodeRuleProposal Add(CodeRuleProposal proposal)
    {
        // Overwrites any Id the caller set with 32 hex digits and no dashes.
        proposal.Id = Guid.NewGuid().ToString("N");
        var list = _byProject.GetOrAdd(Key(proposal.ProjectPath), _ => []);
        lock (list)
        {
            // Replacement is by Rule.Id: proposing rule X twice leaves only the newer one, and the
            // older Id no longer resolves through Get or Remove.
            list.RemoveAll(p => p.Rule.Id == proposal.Rule.Id);
            list.Add(proposal);
        }
        // Counted after the lock is released, across all three queues, so it can include changes
        // made concurrently by other callers.
        var count = Count(proposal.ProjectPath);
        logger.LogInformation("[CodeRules] '{Project}': proposta la regola '{Rule}' ({Count} in attesa)", proposal.ProjectPath, proposal.Rule.Id, count);
        // SendAsync is started but not awaited, so Add returns before clients receive the count.
        Notify(proposal.ProjectPath, count);
        return proposal;
    }

    /// <summary>Registra una proposta di linguaggio (Id generato qui) e notifica il contatore. Sostituisce eventuali proposte precedenti dello stesso linguaggio.</summary>
    public CodeLanguageProposal AddLanguage(CodeLanguageProposal proposal)
    {
        proposal.Id = Guid.NewGuid().ToString("N");
        var list = _languages.GetOrAdd(Key(proposal.ProjectPath), _ => []);
        lock (list)
        {
            list.RemoveAll(p => p.Preview.LanguageId == proposal.Preview.LanguageId);
            list.Add(proposal);
        }
        var count = Count(proposal.ProjectPath);
        logger.LogInformation("[CodeRules] '{Project}': proposto il linguaggio '{Language}' ({Count} in attesa)", proposal.ProjectPath, proposal.Preview.LanguageId, count);
        Notify(proposal.ProjectPath, count);
        return proposal;
    }

    public List<CodeLanguageProposal> Languages(string projectPath)
    {
        if (!_languages.TryGetValue(Key(projectPath), out var list)) return [];
        // Shallow snapshot: the list is new, but the proposal objects are shared with the queue.
        lock (list) return [.. list];
    }

    public CodeLanguageProposal? GetLanguage(string projectPath, string proposalId)
        => Languages(projectPath).FirstOrDefault(p => p.Id == proposalId);

    public bool RemoveLanguage(string projectPath, string proposalId)
    {
        if (!_languages.TryGetValue(Key(projectPath), out var list)) return false;
        int removed;
        lock (list) removed = list.RemoveAll(p => p.Id == proposalId);
        // Clients are notified only when at least one entry was actually removed.
        if (removed > 0) Notify(projectPath, Count(projectPath));
        return removed > 0;
    }

    /// <summary>Proposte in attesa di approvazione: regole + linguaggi + programmi.</summary>
    public int Count(string projectPath) => List(projectPath).Count + Languages(projectPath).Count + Seeds(projectPath).Count;

    /// <summary>Registra una proposta di programmi da aggiungere all'analisi (Id generato qui) e notifica il contatore.</summary>
    public CodeSeedProposal AddSeeds(CodeSeedProposal proposal)
    {
        proposal.Id = Guid.NewGuid().ToString("N");
        var list = _seeds.GetOrAdd(Key(proposal.ProjectPath), _ => []);
        int count;
        lock (list)
        {
            // I programmi della nuova proposta si tolgono dalle precedenti.
            foreach (var existing in list) existing.Seeds.RemoveAll(s => proposal.Seeds.Contains(s));
            // Drops the proposals that the step above emptied entirely.
            list.RemoveAll(p => p.Seeds.Count == 0);
            list.Add(proposal);
        }
        count = Count(proposal.ProjectPath);
        logger.LogInformation("[CodeRules] '{Project}': proposti {Seeds} programmi da analizzare ({Count} in attesa)", proposal.ProjectPath, proposal.Seeds.Count, count);
        Notify(proposal.ProjectPath, count);
        return proposal;
    }

    public List<CodeSeedProposal> Seeds(string projectPath)
    {
        if (!_seeds.TryGetValue(Key(projectPath), out var list)) return [];
        // Unlike Languages and List, this copies each proposal and its Seeds list, because
        // AddSeeds and RemoveSeed edit the Seeds of stored proposals in place.
        lock (list) return list.Select(p => new CodeSeedProposal { Id = p.Id, ProjectPath = p.ProjectPath, Seeds = [.. p.Seeds], Reason = p.Reason, ProposedBy = p.ProposedBy, ProposedAt = p.ProposedAt }).ToList();
    }

    public bool RemoveSeed(string projectPath, string seed)
    {
        if (!_seeds.TryGetValue(Key(projectPath), out var list)) return false;
        var removed = 0;
        lock (list)
        {
            // Removes the seed from every proposal that holds it and sums the removals; a proposal
            // left with no seeds is then discarded.
            foreach (var proposal in list) removed += proposal.Seeds.RemoveAll(s => s == seed);
            list.RemoveAll(p => p.Seeds.Count == 0);
        }
        if (removed > 0) Notify(projectPath, Count(projectPath));
        return removed > 0;
    }

    public List<CodeRuleProposal> List(string projectPath)
    {
        if (!_byProject.TryGetValue(Key(projectPath), out var list)) return [];
        // Shallow snapshot taken under the lock.
        lock (list) return [.. list];
    }

    public CodeRuleProposal? Get(string projectPath, string proposalId)
        => List(projectPath).FirstOrDefault(p => p.Id == proposalId);

    public bool Remove(string projectPath, string proposalId)
    {
        if (!_byProject.TryGetValue(Key(projectPath), out var list)) return false;
        int removed;
        lock (list) removed = list.RemoveAll(p => p.Id == proposalId);
        if (removed > 0) Notify(projectPath, Count(projectPath));
        return removed > 0;
    }

    /// <summary>
    /// Broadcasts to all clients, not only to those showing this project. The path is sent as the
    /// caller passed it, not as the normalized key.
    /// </summary>
    private void Notify(string projectPath, int count) =>
        hub.Clients.All.SendAsync(Event, new { projectPath, count });
}
