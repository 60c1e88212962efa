/*
 * Folds the nodes of a code graph into coarser units and counts the edges between them; a unit is
 * either the project recorded for a file or a folder prefix at a given depth. Build maps each file
 * path to a unit and counts files per unit. It then walks every outgoing edge once and sorts each
 * edge by its two ends: external, in the same unit, or in two different units. Rows between real
 * units feed cycle detection, and the edges of one chosen unit pair can be sampled. Lists are
 * sorted deterministically and cut to a limit, while the counts keep the full sizes.
 */
namespace MdExplorer.Features.Services.CodeGraph;

/// Проекционная карта: узлы сворачиваются в единицы. По проекту или по папке.
/// Графа не трогает никогда.
public static class CodeUnitMap
{
    public const string ByProject = "project";
    public const string ByFolder = "folder";

    // Псевдо-единицы. Любая начинается со скобки: по ней их узнает IsPseudo.
    public const string NoProject = "(no project file above)";
    public const string NotRecorded = "(project not recorded)";
    public const string Elsewhere = "(outside from)";
    public const string NoFile = "(file not in graph)";

    /// <summary>
    /// Any real project or folder name that begins with "(" is also treated as pseudo here.
    /// </summary>
    private static bool IsPseudo(string unit) => unit.StartsWith("(", StringComparison.Ordinal);

    /// <summary>
    /// Per-unit accumulator. Inside counts edges with both ends in the unit, and Out and In count
    /// edges that cross to or from another unit. The sets count distinct target names.
    /// </summary>
    private sealed class Counts
    {
        public int Files, Inside, Out, In;
        public HashSet<string> Tables { get; } = new(StringComparer.Ordinal);
        public int DataEdges, LibraryCalls, UnresolvedCalls;
        public HashSet<string> UnresolvedNames { get; } = new(StringComparer.Ordinal);
        public int StartedByExternal;
    }

    /// <summary>
    /// Accumulator for one ordered unit pair. Callers and Called hold distinct node ids, and
    /// Relations counts edges per relation name.
    /// </summary>
    private sealed class RowCounts
    {
        public int Edges, Ambiguous;
        public HashSet<string> Callers { get; } = new(StringComparer.Ordinal);
        public HashSet<string> Called { get; } = new(StringComparer.Ordinal);
        public Dictionary<string, int> Relations { get; } = new(StringComparer.Ordinal);
    }

    public static Map Build(
        CodeNavigation.Graph g,
        IReadOnlyCollection<(string File, string? Project)> files,
        string unitKind, string? from, int depth,
        string? pairFrom, string? pairTo,
        int sample, string seed, int limit)
    {
        var projectOf = new Dictionary<string, string?>(StringComparer.Ordinal);
        // If a file appears twice, the later entry's project wins.
        foreach (var f in files) projectOf[f.File] = f.Project;

        // --- отображение путь->единица ---
        string UnitOf(string path)
        {
            // Paths not under the from prefix all collapse into the single Elsewhere unit.
            if (from is not null && !path.StartsWith(from, StringComparison.Ordinal)) return Elsewhere;
            if (unitKind == ByProject)
            {
                // A missing path gives NoFile, a null project gives NotRecorded, and an empty
                // project gives NoProject.
                if (!projectOf.TryGetValue(path, out var p)) return NoFile;
                if (p is null) return NotRecorded;
                return p.Length == 0 ? NoProject : p;
            }
            // Folder mode. With from "src/", path "src/a/b/c.cs" and depth 1: rest is "a/b/c.cs",
            // so Take(min(1, 2)) gives "a" and the unit is "src/a/". The file name is never taken,
            // so a file directly under from becomes "src/.".
            var rest = from is null ? path : path[from.Length..];
            var parts = rest.Split('/');
            var dirs = string.Join("/", parts.Take(Math.Min(depth, parts.Length - 1)));
            return (from ?? string.Empty) + (dirs.Length == 0 ? "." : dirs + "/");
        }

        var units = new Dictionary<string, Counts>(StringComparer.Ordinal);

        Counts Get(string name)
        {
            if (!units.TryGetValue(name, out var c)) units[name] = c = new();
            return c;
        }

        // Files are counted per unit before any edge, so units with no edges still appear.
        foreach (var f in files) Get(UnitOf(f.File)).Files++;

        var rows = new Dictionary<(string From, string To), RowCounts>();
        var pairEdges = new List<CodeNavEdge>();
        int edges = 0, between = 0, inside = 0, toData = 0, toLib = 0, toAmb = 0, fromExt = 0, extOnly = 0;

        string? UnitOfEnd(string node)
        {
            var (kind, _, file) = g.Nodes[node];
            // A node with no file counts as outside everything (null) only if its kind is
            // "external"; other fileless nodes go to NoFile.
            return file is null ? (kind == "external" ? null : NoFile) : UnitOf(file);
        }

        foreach (var e in g.Out.Values.SelectMany(l => l))
        {
            edges++;
            var a = UnitOfEnd(e.Source);
            var b = UnitOfEnd(e.Target);
            // Edges between two externals are only totalled. An edge from an external is credited
            // to its target unit.
            if (a is null && b is null) { extOnly++; continue; }
            if (a is null) { fromExt++; Get(b!).StartedByExternal++; continue; }
            if (b is null)
            {
                var ua = Get(a);
                // The checks run in order: a data relation first, then an ambiguous edge, then a
                // library call.
                if (CodeNavigation.Data.Contains(e.Relation)) { toData++; ua.DataEdges++; ua.Tables.Add(e.Target); }
                else if (e.Confidence == "ambiguous") { toAmb++; ua.UnresolvedCalls++; ua.UnresolvedNames.Add(e.Target); }
                else { toLib++; ua.LibraryCalls++; }
                continue;
            }
            // Same-unit edges never make a row, so rows and cycles have no self-loops.
            if (a == b) { inside++; Get(a).Inside++; continue; }
            between++;
            Get(a).Out++; Get(b).In++;
            // Rows are keyed by direction, so a->b and b->a are kept apart. Only edges in the
            // exact pairFrom->pairTo direction are sampled.
            if (!rows.TryGetValue((a, b), out var r)) rows[(a, b)] = r = new();
            r.Edges++;
            if (e.Confidence == "ambiguous") r.Ambiguous++;
            r.Callers.Add(e.Source);
            r.Called.Add(e.Target);
            r.Relations[e.Relation] = r.Relations.TryGetValue(e.Relation, out var c) ? c + 1 : 1;
            if (a == pairFrom && b == pairTo) pairEdges.Add(e);
        }

        // --- циклы ---
        // псевдо-единицы в циклах не участвуют
        List<List<string>> Cycles(Func<RowCounts, bool> counts)
        {
            // Rows that touch a pseudo unit are dropped before cycle detection.
            var graph = rows.Where(x => counts(x.Value) && !IsPseudo(x.Key.From) && !IsPseudo(x.Key.To))
                .GroupBy(x => x.Key.From, StringComparer.Ordinal)
                .ToDictionary(x => x.Key, x => x.Select(y => y.Key.To).ToList(), StringComparer.Ordinal);
            // The node list also includes unit names that appear only as row targets.
            return CodeDocGraph.Cycles(graph.Keys.Concat(graph.Values.SelectMany(v => v)), graph);
        }
        // A row takes part only if at least one of its edges is not ambiguous.
        var all      = Cycles(r => r.Edges > r.Ambiguous);

        // Units are sorted by cross-unit traffic, then file count, then name, so the output is
        // stable.
        var unitsOut = units.Select(x => new Unit(x.Key, x.Value.Files, x.Value.Inside, x.Value.Out, x.Value.In,
            x.Value.Tables.Count, x.Value.DataEdges, x.Value.LibraryCalls, x.Value.UnresolvedCalls,
            x.Value.UnresolvedNames.Count, x.Value.StartedByExternal))
            .OrderByDescending(u => u.Out + u.In)
            .ThenByDescending(u => u.Files)
            .ThenBy(u => u.Name, StringComparer.Ordinal)
            .ToList();

        var rowsOut = rows.Select(x => new Row(x.Key.From, x.Key.To, x.Value.Edges, x.Value.Ambiguous,
                x.Value.Callers.Count, x.Value.Called.Count,
                x.Value.Relations.OrderByDescending(r => r.Value).ThenBy(r => r.Key, StringComparer.Ordinal)
                    .ToDictionary(r => r.Key, r => r.Value, StringComparer.Ordinal)))
            .OrderByDescending(r => r.Edges)
            .ThenBy(r => r.From, StringComparer.Ordinal)
            .ThenBy(r => r.To, StringComparer.Ordinal)
            .ToList();

        // --- выборка ребер пары ---
        List<EdgeSample>? samples = pairFrom is null ? null
            : CodeNavigation.Sample(pairEdges,
                e => $"{e.Source}|{e.Target}|{e.Relation}|{e.Path}|{e.Line}", sample, seed)
                .Select(e => new EdgeSample(e.SourceName, e.TargetName, e.Relation, e.Confidence,
                    e.Path is null ? null : e.Line is null ? e.Path : $"{e.Path}:{e.Line}")).ToList();

        // Used only in project mode: it counts files with no recorded project that lie within the
        // from prefix.
        var totalUnits  = unitKind == ByProject ? files.Count(f => f.Project is null && (from is null || f.File.StartsWith(from, StringComparison.Ordinal))) : 0;
        var unitsCount  = unitsOut.Count;
        // The limit trims only the shown lists; unitsCount and rowsCount keep the full totals.
        var shownUnits  = unitsOut.Take(limit).ToList();
        var rowsCount   = rowsOut.Count;
        var shownRows   = rowsOut.Take(limit).ToList();
        var totals      = new Totals(edges, between, inside, toData, toLib, toAmb, fromExt, extOnly);
        // Each cycle is sorted by name, and cycles are listed longest first, with ties broken by
        // first name.
        var cycles      = all.Select(c => c.OrderBy(x => x, StringComparer.Ordinal).ToList())
                             .OrderByDescending(c => c.Count).ThenBy(c => c[0], StringComparer.Ordinal)
                             .ToList();
        // Only a count is kept for cycles that also use ambiguous-only rows.
        var ambiguousCycles = Cycles(_ => true).Count;
        // Null when no pair was asked for, as opposed to zero matching edges.
        int? pairCount  = pairFrom is null ? null : pairEdges.Count;
        return new Map(unitKind, totalUnits, unitsCount, shownUnits, rowsCount, shownRows, totals, cycles,
            ambiguousCycles, pairCount, samples);
    }

    /// <summary>
    /// Mirrors Counts, with each set reduced to its size.
    /// </summary>
    public sealed record Unit(
        string Name, int Files, int Inside, int Out, int In,
        int Tables, int DataEdges, int LibraryCalls, int UnresolvedCalls, int UnresolvedNames, int StartedByExternal);

    public sealed record Row(
        string From, string To, int Edges, int Ambiguous, int Callers, int Called,
        Dictionary<string, int> Relations);

    /// <summary>
    /// At is "path:line", the path alone when there is no line, or null when there is no path.
    /// </summary>
    public sealed record EdgeSample(string Source, string Target, string Relation, string Confidence, string? At);

    public sealed record Totals(
        int Edges, int BetweenUnits, int InsideUnits,
        int ToExternalData, int ToLibrary, int ToUnresolvedNames, int FromExternal, int BetweenExternals);

    public sealed record Map(
        string UnitKind, int FilesWithoutRecord,
        int UnitCount, List<Unit> Units,
        int RowCount, List<Row> Rows,
        Totals Totals,
        List<List<string>> Cycles, int CyclesCountingAmbiguous,
        int? PairEdges, List<EdgeSample>? Samples);
}
