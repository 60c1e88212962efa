using MdExplorer.Features.Services;
using MdExplorer.Features.Services.CodeGraph;
using static MdExplorer.Features.Services.CodeGraph.CodeNavigation;

namespace MdExplorer.Services.CodeGraph;

/// <summary>The questions that walk the graph (<see cref="CodeNavigation"/>, <see cref="CodeUnitMap"/>) or
/// look at the files beside it.</summary>
public sealed partial class CodeQueryService
{
    /// <summary>The relations the flow of a symbol follows.</summary>
    private static readonly HashSet<string> FlowRelations = new(StringComparer.Ordinal) { "calls", "dispatches", "resolvesTo", "instantiates" };

    /// <summary>The relations that make one file depend on another.</summary>
    private static readonly HashSet<string> Dependencies = new(StringComparer.Ordinal) { "calls", "references", "inherits", "implements", "instantiates" };

    private async Task<object> RunNavigationAsync(string projectPath, string name, Args p, CancellationToken ct)
    {
        switch (name)
        {
            case CodeQueryCatalog.FlowFrom:
                return await FlowFromAsync(projectPath, await SymbolAsync(projectPath, p.Required("symbol"), null, ct), p.Int("depth", 1, 5, 3), p.Int("limit", 1, 300, 80), ct);
            case CodeQueryCatalog.DataReach:
            {
                var start = await SymbolAsync(projectPath, p.Required("symbol"), null, ct);
                var depth = p.Int("depth", 1, 100, 50);
                var graph = await NeighborhoodAsync(projectPath, start.Id, depth, true, ct);
                return new { symbol = start.QualifiedName, reach = From(graph, start.Id, depth, p.Int("limit", 1, 500, 50)) };
            }
            case CodeQueryCatalog.WhoReaches:
            {
                var target = await SymbolAsync(projectPath, p.Required("symbol"), null, ct);
                var depth = p.Int("depth", 1, 100, 50);
                var graph = await NeighborhoodAsync(projectPath, target.Id, depth, false, ct);
                return new { symbol = target.QualifiedName, reachedBy = To(graph, target.Id, depth, p.Int("limit", 1, 500, 50)) };
            }
            case CodeQueryCatalog.Reachability:
            {
                var (from, to) = (p.Folder("from"), Prefix(p.Required("to")));
                return Over(await WholeGraphAsync(projectPath, ct), await SymbolsAsync(projectPath, ct), from, to!, p.Int("depth", 1, 100, 50), p.Int("limit", 1, 500, 50));
            }
            case CodeQueryCatalog.PagesToData:
            {
                var from = p.Folder("from");
                var unit = p.Text("unit") ?? "page";
                if (unit is not ("page" or "control")) throw Bad(name, "unit: page | control");
                var outcome = p.Text("outcome");
                if (outcome != null && !Outcomes.Contains(outcome)) throw Bad(name, "outcome: " + string.Join(", ", Outcomes));
                return EntriesToTables(await WholeGraphAsync(projectPath, ct), await SymbolsAsync(projectPath, ct), from, unit, outcome,
                    p.Int("sample", 0, 50, 0), p.Text("seed") ?? "1", p.Int("limit", 1, 100, 10),
                    await _store.PagesWithoutClassAsync(projectPath, from, ct),
                    (p.Text("support") ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
            }
            case CodeQueryCatalog.UnreachedCode:
            {
                var cause = p.Text("cause");
                if (cause != null && !Causes.Contains(cause)) throw Bad(name, "cause: " + string.Join(", ", Causes));
                return UnreachedByCause(await WholeGraphAsync(projectPath, ct), await SymbolsAsync(projectPath, ct), p.Folder("from"), Prefix(p.Required("to"))!,
                    cause, p.Int("sample", 0, 50, 0), p.Text("seed") ?? "1", p.Int("limit", 1, 200, 30));
            }
            case CodeQueryCatalog.UnitMap:
            {
                var unit = p.Text("unit") ?? CodeUnitMap.ByProject;
                if (unit is not (CodeUnitMap.ByProject or CodeUnitMap.ByFolder)) throw Bad(name, "unit: project | folder");
                var pair = p.Text("pair")?.Split("->", 2, StringSplitOptions.TrimEntries);
                if (pair is { Length: not 2 }) throw Bad(name, "pair: UnitA -> UnitB");
                var files = (await _store.FileProjectsAsync(projectPath, ct)).Select(f => (f.Path, (string?)f.ProjectPath)).ToList();
                return CodeUnitMap.Build(await WholeGraphAsync(projectPath, ct), files, unit, p.Folder("from"), p.Int("depth", 1, 10, 1),
                    pair?[0], pair?[1], p.Int("sample", 0, 50, 10), p.Text("seed") ?? "1", p.Int("limit", 1, 500, 50));
            }
            case CodeQueryCatalog.CheckClaims:
                return await CheckClaimsAsync(projectPath, p.Required("claims"), p.Folder("folder"), ct);
            case CodeQueryCatalog.Cycles:
                return Cycles(await _store.FileEdgesAsync(projectPath, p.Folder("folder"), ct), p.Int("limit", 1, 100, 20));
            case CodeQueryCatalog.CrossProgram:
                return await CrossProgramAsync(projectPath, ct);
            case CodeQueryCatalog.NotAnalyzed:
                return await NotAnalyzedAsync(projectPath, p.Folder("folder"), ct);
            case CodeQueryCatalog.WhereIsIt:
                return await WhereIsItAsync(projectPath, p.Text("type"), p.Folder("folder"), p.Int("limit", 1, 50, 10), ct);
            default:
                throw Bad(name, "not run here");
        }
    }

    private static CodeQueryException Bad(string query, string what) =>
        new(UiText.Say($"{query}: {what}", $"{query}: {what}"));

    /// <summary>One symbol by id or exact qualified name (under <paramref name="prefix"/>); none or several is
    /// an error that lists the candidates.</summary>
    private async Task<CodeSymbolView> SymbolAsync(string projectPath, string idOrName, string? prefix, CancellationToken ct)
    {
        var found = await _store.ResolveAsync(projectPath, idOrName, prefix, null, 10, ct);
        // An exact id or qualified name wins over the other names it resolves to.
        var exact = found.Where(s => s.Id == idOrName || s.QualifiedName == idOrName).ToList();
        if (exact.Count > 0) found = exact;
        return found.Count switch
        {
            0 => throw new CodeQueryException(UiText.Say($"simbolo '{idOrName}' non trovato", $"symbol '{idOrName}' not found")),
            1 => found[0],
            _ => throw new CodeQueryException(UiText.Say(
                $"'{idOrName}' è ambiguo: {string.Join("; ", found.Select(s => s.Id + " " + s.QualifiedName))}",
                $"'{idOrName}' is ambiguous: {string.Join("; ", found.Select(s => s.Id + " " + s.QualifiedName))}")),
        };
    }

    private async Task<Graph> NeighborhoodAsync(string projectPath, string id, int depth, bool forward, CancellationToken ct)
    {
        async Task<IReadOnlyList<CodeNavEdge>> Edges(IReadOnlyCollection<string> ids) => await _store.NavigationEdgesOfAsync(projectPath, ids, forward, ct);
        return forward ? await CodeNavNeighborhood.ForwardAsync(Edges, id, depth) : await CodeNavNeighborhood.BackwardAsync(Edges, id, depth);
    }

    private async Task<Graph> WholeGraphAsync(string projectPath, CancellationToken ct) =>
        new(await _store.NavigationEdgesAsync(projectPath, ct));

    /// <summary>The symbols the walks start from and measure: pages, controls and what runs.</summary>
    private async Task<List<(string Id, string Kind, string Name, string Path)>> SymbolsAsync(string projectPath, CancellationToken ct) =>
        (await _store.SymbolsOfKindsAsync(projectPath, TargetKinds.Append("module").Append("control").ToList(), null, ct))
            .Select(s => (s.Id, s.Kind, s.Qn, s.Path)).ToList();

    private async Task<object> FlowFromAsync(string projectPath, CodeSymbolView start, int depth, int limit, CancellationToken ct)
    {
        var steps = new List<object>();
        var seen = new HashSet<string>(StringComparer.Ordinal) { start.Id };
        var frontier = new List<string> { start.Id };
        for (var level = 1; level <= depth && frontier.Count > 0 && steps.Count < limit; level++)
        {
            var next = new List<string>();
            foreach (var (from, edges) in await _store.NeighborsOfManyAsync(projectPath, frontier, "out", ct))
                foreach (var e in edges.Where(e => FlowRelations.Contains(e.Relation) && e.Other != null))
                {
                    if (steps.Count == limit) break;
                    steps.Add(new { level, from, e.Relation, e.Confidence, e.Guard, at = e.Path + ":" + e.Line, to = Symbol(e.Other) });
                    if (seen.Add(e.Other.Id)) next.Add(e.Other.Id);
                }
            frontier = next;
        }
        return new { symbol = Symbol(start), steps, truncated = steps.Count == limit };
    }

    private async Task<object> CheckClaimsAsync(string projectPath, string text, string? folder, CancellationToken ct)
    {
        var claims = text.Split(['\n', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (claims.Length > 100) throw Bad(CodeQueryCatalog.CheckClaims, "at most 100 claims");
        Graph? graph = null;
        var answers = new List<object>();
        foreach (var claim in claims)
        {
            var colon = claim.IndexOf(':');
            var form = colon < 0 ? string.Empty : claim[..colon].Trim().ToLowerInvariant();
            var body = colon < 0 ? claim : claim[(colon + 1)..].Trim();
            try
            {
                switch (form)
                {
                    case "exists":
                    {
                        var found = await _store.ResolveAsync(projectPath, body, folder, null, 10, ct);
                        answers.Add(found.Count switch
                        {
                            0 => new { claim, verdict = "false" },
                            1 => (object)new { claim, verdict = "true", at = found[0].Path + ":" + found[0].LineStart },
                            _ => new { claim, verdict = "undetermined", candidates = found.Select(s => s.Id + " " + s.QualifiedName) },
                        });
                        break;
                    }
                    case "file":
                    {
                        var path = body.Replace('\\', '/').TrimStart('/');
                        var inGraph = (await _store.FileProjectsAsync(projectPath, ct)).Any(f => f.Path == path);
                        var symbols = inGraph ? (await _store.OutlineAsync(projectPath, path, ct)).Count : 0;
                        answers.Add(new { claim, verdict = inGraph ? "true" : "false", symbols });
                        break;
                    }
                    case "calls" or "reads" or "writes" or "touches":
                    {
                        var ends = body.Split("->", 2, StringSplitOptions.TrimEntries);
                        if (ends.Length != 2) throw Bad(CodeQueryCatalog.CheckClaims, claim + ": A -> B");
                        var from = await SymbolAsync(projectPath, ends[0], folder, ct);
                        graph ??= await WholeGraphAsync(projectPath, ct);
                        PathCheck check;
                        if (form == "calls")
                        {
                            var to = await SymbolAsync(projectPath, ends[1], folder, ct);
                            check = PathTo(graph, from.Id, n => n == to.Id);
                        }
                        else
                        {
                            check = PathTo(graph, from.Id,
                                n => string.Equals(graph.Nodes[n].Name, ends[1], StringComparison.OrdinalIgnoreCase),
                                e => form == "touches" ? Data.Contains(e.Relation) : e.Relation == form[..^1]);
                        }
                        answers.Add(new
                        {
                            claim,
                            verdict = check.Found ? (check.Sure ? "true" : "undetermined") : "false",
                            chain = check.Chain,
                            caveat = !check.Found && check.UnresolvedStops > 0
                                ? UiText.Say($"{check.UnresolvedStops} strade finiscono su nomi non risolti", $"{check.UnresolvedStops} roads end on unresolved names")
                                : check.Found && !check.Sure ? UiText.Say("l'unica strada passa da un arco ambiguo", "the only road passes an ambiguous edge") : null,
                        });
                        break;
                    }
                    default:
                        throw Bad(CodeQueryCatalog.CheckClaims, claim + ": exists | calls | reads | writes | touches | file");
                }
            }
            catch (CodeQueryException ex) when (form != string.Empty)
            {
                answers.Add(new { claim, verdict = "undetermined", caveat = ex.Message });
            }
        }
        return new { claims = answers };
    }

    /// <summary>The files that depend on each other in a circle: the strongly connected groups of the file graph.</summary>
    private static object Cycles(List<(string From, string To, string Relation, int Edges)> edges, int limit)
    {
        var next = edges.Where(e => Dependencies.Contains(e.Relation) && e.From != e.To)
            .GroupBy(e => e.From, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Select(e => e.To).Distinct(StringComparer.Ordinal).ToList(), StringComparer.Ordinal);
        var index = new Dictionary<string, int>(StringComparer.Ordinal);
        var low = new Dictionary<string, int>(StringComparer.Ordinal);
        var stack = new Stack<string>();
        var onStack = new HashSet<string>(StringComparer.Ordinal);
        var cycles = new List<List<string>>();
        void Visit(string v)
        {
            index[v] = low[v] = index.Count;
            stack.Push(v);
            onStack.Add(v);
            foreach (var w in next.GetValueOrDefault(v) ?? [])
            {
                if (!index.ContainsKey(w)) { Visit(w); low[v] = Math.Min(low[v], low[w]); }
                else if (onStack.Contains(w)) low[v] = Math.Min(low[v], index[w]);
            }
            if (low[v] != index[v]) return;
            var group = new List<string>();
            string x;
            do { x = stack.Pop(); onStack.Remove(x); group.Add(x); } while (x != v);
            if (group.Count > 1) cycles.Add(group.OrderBy(f => f, StringComparer.Ordinal).ToList());
        }
        foreach (var v in next.Keys.OrderBy(k => k, StringComparer.Ordinal).ToList())
            if (!index.ContainsKey(v)) Visit(v);
        var ordered = cycles.OrderByDescending(c => c.Count).ThenBy(c => c[0], StringComparer.Ordinal).ToList();
        return new { cycleCount = ordered.Count, cycles = ordered.Take(limit).Select(c => new { files = c }) };
    }

    private async Task<object> CrossProgramAsync(string projectPath, CancellationToken ct)
    {
        var programs = (await _analysis.ListProgramsAsync(projectPath, ct)).Select(p => p.Folder)
            .OrderByDescending(f => f.Length).ToList();
        string? Owner(string path) => programs.FirstOrDefault(f => path == f || path.StartsWith(f + "/", StringComparison.Ordinal));
        var links = (await _store.FileEdgesAsync(projectPath, ct))
            .Select(e => (e.From, e.To, e.Relation, e.Edges, FromProgram: Owner(e.From), ToProgram: Owner(e.To)))
            .Where(e => e.FromProgram != null && e.ToProgram != null && e.FromProgram != e.ToProgram)
            .GroupBy(e => (e.FromProgram, e.ToProgram))
            .Select(g => new
            {
                from = g.Key.FromProgram, to = g.Key.ToProgram, edges = g.Sum(e => e.Edges),
                relations = g.GroupBy(e => e.Relation).ToDictionary(r => r.Key, r => r.Sum(e => e.Edges)),
                mostUsedFiles = g.GroupBy(e => e.To).OrderByDescending(f => f.Sum(e => e.Edges)).Take(5)
                    .Select(f => new { file = f.Key, edges = f.Sum(e => e.Edges) }),
            })
            .OrderByDescending(l => l.edges).ToList();
        return new { programs, links };
    }

    private async Task<object> NotAnalyzedAsync(string projectPath, string? folder, CancellationToken ct)
    {
        var inGraph = (await _store.FileProjectsAsync(projectPath, ct)).Select(f => f.Path).ToHashSet(StringComparer.Ordinal);
        var result = new List<object>();
        foreach (var program in await _analysis.ProgramScopesAsync(projectPath, ct))
        {
            if (folder != null && !(program.Folder + "/").StartsWith(folder, StringComparison.Ordinal) && !folder.StartsWith(program.Folder + "/", StringComparison.Ordinal)) continue;
            var (all, described) = await _store.DescribedCountsAsync(projectPath, program.Folder + "/", ct);
            if (program.AbsolutePath == null)
            {
                result.Add(new { folder = program.Folder, note = program.Unusable, symbols = all, undescribed = all - described });
                continue;
            }
            var missing = OnDisk(program.AbsolutePath).Select(program.ToLogical)
                .Where(f => !inGraph.Contains(f) && (folder == null || f.StartsWith(folder, StringComparison.Ordinal))).ToList();
            result.Add(new
            {
                folder = program.Folder,
                notInGraph = missing.Count,
                byExtension = missing.GroupBy(f => Path.GetExtension(f).ToLowerInvariant())
                    .OrderByDescending(g => g.Count())
                    .Select(g => new { extension = g.Key, files = g.Count(), examples = g.Take(3) }),
                symbols = all,
                undescribed = all - described,
            });
        }
        return new { programs = result };
    }

    /// <summary>Every file under a folder, past the folders no analysis reads.</summary>
    private static IEnumerable<string> OnDisk(string folder)
    {
        var pending = new Stack<string>([folder]);
        while (pending.Count > 0)
        {
            var dir = pending.Pop();
            foreach (var file in Directory.EnumerateFiles(dir)) yield return file;
            foreach (var sub in Directory.EnumerateDirectories(dir))
                if (!CodeChangeScanner.IgnoredDirectoryNames.Contains(Path.GetFileName(sub))) pending.Push(sub);
        }
    }

    private async Task<object> WhereIsItAsync(string projectPath, string? type, string? folder, int limit, CancellationToken ct)
    {
        var types = type != null
            ? new List<string> { type }
            : (await _store.ExternalUsesAsync(projectPath, folder, ct))
                .Where(u => u.QualifiedName?.LastIndexOf('.') > 0)
                .GroupBy(u => u.QualifiedName![..u.QualifiedName!.LastIndexOf('.')], StringComparer.Ordinal)
                .OrderByDescending(g => g.Sum(u => u.Uses)).Take(limit).Select(g => g.Key).ToList();
        var programs = (await _analysis.ProgramScopesAsync(projectPath, ct)).Where(p => p.AbsolutePath != null)
            .Select(p => Path.GetFullPath(p.AbsolutePath!)).ToList();
        bool InProgram(string file) => programs.Any(p => Path.GetFullPath(file).StartsWith(p + Path.DirectorySeparatorChar, StringComparison.Ordinal));
        var hits = CodeRepositorySearch.Search([projectPath], types, InProgram, ct);
        return new
        {
            types = types.Select(t => new { type = t, found = hits.Where(h => h.Type == t) }),
        };
    }
}
