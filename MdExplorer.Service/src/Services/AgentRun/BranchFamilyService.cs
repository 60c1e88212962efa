using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using MdExplorer.Features.Agents.Workflow.Scheduler;
using MdExplorer.Features.Services;
using Microsoft.Extensions.Logging;

namespace MdExplorer.Services.AgentRun
{
    /// <summary>Un ramo della famiglia, per la finestra e il grafo.</summary>
    public sealed class BranchEntry
    {
        public string Name { get; init; }
        public string Parent { get; init; }
        /// <summary>Certo, oppure incerto con le candidate.</summary>
        public string Certainty { get; init; }
        public IReadOnlyList<string> Candidates { get; init; }
        /// <summary>Da dove si ricava la parentela — l'incertezza è detta, non mascherata.</summary>
        public string Evidence { get; init; }
        public bool Published { get; init; }
        public bool Current { get; init; }
        /// <summary>Nullo per un ramo che non è nel registro: niente autore inventato.</summary>
        public string Kind { get; init; }
        public string CreatedBy { get; init; }
        public DateTime? CreatedAt { get; init; }
    }

    /// <summary>La famiglia dei rami, con l'incertezza resa visibile.</summary>
    public sealed class BranchFamilyView
    {
        public string Root { get; init; }
        public string Current { get; init; }
        public IReadOnlyList<BranchEntry> Branches { get; init; }
        /// <summary>
        /// Qualcosa nel registro non si è letto, e quella relazione è stata saltata:
        /// mostrarne la causa vale quanto non averla.
        /// </summary>
        public string LineageProblem { get; init; }
    }

    /// <summary>
    /// Quali rami esistono, chi è padre di chi, e cosa manca per fonderli: la materia
    /// che la finestra *I rami* e il grafo dei rami da fondere consumano.
    /// </summary>
    public class BranchFamilyService : IBranchFamilyService
    {
        private readonly IBranchLineage _lineage;
        private readonly ILogger<BranchFamilyService> _logger;

        public BranchFamilyService(IBranchLineage lineage, ILogger<BranchFamilyService> logger)
        {
            _lineage = lineage;
            _logger = logger;
        }

        // La storia si calcola una volta per punta.
        private readonly ConcurrentDictionary<string, string[]> _chains =
            new ConcurrentDictionary<string, string[]>(StringComparer.Ordinal);

        public BranchFamilyView List(string projectPath)
        {
            if (GitCli.Run(projectPath, "rev-parse", "--git-dir").Code != 0)
                throw new InvalidOperationException(UiText.Say("Il progetto non è un repository git.", "The project is not a git repository."));

            var published = Refs(projectPath, "refs/remotes/origin/");
            var local = Refs(projectPath, "refs/heads/");

            var current = GitCli.Run(projectPath, "symbolic-ref", "--short", "-q", "HEAD");
            // A detached HEAD makes symbolic-ref fail, so no branch is marked current.
            var currentName = current.Code == 0 ? current.Out.Trim() : null;

            // La radice è quella del remoto, quando c'è: è quello che esiste per davvero.
            var head = GitCli.Run(projectPath, "symbolic-ref", "--short", "-q", "refs/remotes/origin/HEAD");
            // Example: "origin/main" becomes "main", so the root matches the prefix-free names in
            // tips.
            string root = head.Code == 0
                ? head.Out.Trim()["origin/".Length..]
                : null;

            var tips = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var (name, sha) in published) tips[name] = sha;
            // Published tips go in first and TryAdd never overwrites, so when a branch exists both
            // locally and on origin, the remote commit is the one whose history is used.
            foreach (var (name, sha) in local) tips.TryAdd(name, sha); // il remoto prevale
            // A root that was filtered out or has no tip is dropped, so Build never receives a
            // name absent from the input.
            if (root is not null && !tips.ContainsKey(root)) root = null;

            // Ordinal ordering keeps Build's input the same from one call to the next.
            var input = tips
                .OrderBy(t => t.Key, StringComparer.Ordinal)
                .Select(t => new BranchInput { Name = t.Key, Chain = Chain(projectPath, t.Value) })
                .ToList();

            // Il registro. Se non si legge, ogni relazione certa è persa: bisogna dirlo.
            IReadOnlyDictionary<string, BranchOrigin> certain = new Dictionary<string, BranchOrigin>();
            string lineageProblem = null;
            try
            {
                certain = _lineage.All(projectPath);
            }
            catch (InvalidOperationException ex)
            {
                lineageProblem = ex.Message;
                _logger.LogWarning(ex, "[Rami] {Project}: registro dei rami non letto", projectPath);
            }

            // Il ramo da cui ciascun ramo locale è nato, letto dal reflog di git stesso.
            var by = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var (name, _) in local)
            {
                var created = GitCli.Run(projectPath, "reflog", "show", "--format=%gs", "refs/heads/" + name)
                                    .Out.Split('\n', StringSplitOptions.RemoveEmptyEntries).LastOrDefault()?.Trim();
                var m = created is null ? null : CreatedFrom.Match(created);
                if (m is null || !m.Success) continue;
                // `origin/x` è lo stesso ramo di `x`: senza il prefisso il nome si ritrova tra le punte.
                var parent = m.Groups["from"].Value.Trim();
                if (parent.StartsWith("origin/", StringComparison.Ordinal)) parent = parent["origin/".Length..];
                if (tips.ContainsKey(parent)) by[name] = parent; // un padre che non esiste non si propone
            }

            var nodes = BranchFamily.Build(input, root, certain, by);

            // Published means an origin ref exists, whichever tip was chosen above.
            var remote = new HashSet<string>(published.Select(r => r.Name), StringComparer.Ordinal);
            return new BranchFamilyView
            {
                Root = root,
                Current = currentName,
                Branches = nodes.Select(n =>
                {
                    certain.TryGetValue(n.Name, out var origin);
                    return new BranchEntry
                    {
                        Name = n.Name, Parent = n.Parent, Certainty = n.Certainty,
                        Candidates = n.Candidates, Evidence = n.Evidence,
                        Published = remote.Contains(n.Name), Current = n.Name == currentName,
                        Kind = origin?.Kind, CreatedBy = origin?.By, CreatedAt = origin?.At,
                    };
                }).ToList(),
                LineageProblem = lineageProblem,
            };
        }

        // I rami sotto un prefisso, col nome senza il prefisso e la loro punta.
        private static List<(string Name, string Sha)> Refs(string projectPath, string prefix) =>
            GitCli.Run(projectPath, "for-each-ref", "--format=%(refname) %(objectname)", prefix).Out
                .Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(l =>
                {
                    var at = l.LastIndexOf(' ');
                    // Example: "refs/heads/feature/x 1a2b" becomes ("feature/x", "1a2b"). A line
                    // without a space becomes the default tuple, whose null name is removed by the
                    // filter below.
                    return at < 0 ? default : (l[prefix.Length..at], l[(at + 1)..].Trim());
                })
                // Lo stato del sistema non è un ramo: HEAD, `agent/` e `mde/giri` restano fuori.
                .Where(r => r.Item1 is not null && r.Item1 != "HEAD" && !r.Item1.StartsWith("agent/", StringComparison.Ordinal)
                                                      && !r.Item1.StartsWith("mde/giri", StringComparison.Ordinal))
                .ToList();

        /// <summary>
        /// The cache key is the tip sha alone. A branch that moves gets a new sha and its history
        /// is computed afresh.
        /// </summary>
        private string[] Chain(string projectPath, string tip) =>
            _chains.GetOrAdd(tip, t => RevList(projectPath, t));

        /// <summary>La storia principale della punta, lungo i primi genitori: quello che il ramo contiene per davvero.</summary>
        private static string[] RevList(string projectPath, string tip)
        {
            var r = GitCli.Run(projectPath, "rev-list", "--first-parent", tip);
            // A failure here aborts the whole listing rather than leaving one branch without a
            // history.
            if (r.Code != 0) throw new InvalidOperationException("git rev-list " + tip + ": " + r.Err.Trim());
            // rev-list prints the tip first, then each first parent back to the root commit.
            return r.Out.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToArray();
        }

        /// <summary>"branch: Created from x", oppure "branch: Created from origin/x".</summary>
        private static readonly System.Text.RegularExpressions.Regex CreatedFrom =
            new(@"^branch: Created from (?<from>.+)$", System.Text.RegularExpressions.RegexOptions.Compiled);
    }
}
