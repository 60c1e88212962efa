/*
 * Answers graph questions over the code symbols and edges stored in a project's SPARQL data graph:
 * typed neighbours to a depth, one-hop neighbours for many symbols, inbound impact, the shortest
 * undirected path between two symbols, and file summaries. EdgesOfAsync and IncidentEdgesAsync do
 * all edge fetching, in VALUES batches of 200 symbol IRIs. The public methods turn those rows into
 * CodeEdgeView objects. Each resolves the other end through one SymbolsByIdsAsync call and falls
 * back to an "unknown" view carrying only the id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace MdExplorer.Features.Services.CodeGraph;

public sealed partial class CodeGraphStore : ICodeGraphStore
{
    /// <summary>
    /// Maps each file path to the summary of the FileDescription that describes it, limited to the
    /// files the scope admits.
    /// </summary>
    private async Task<Dictionary<string, string>> FileSummariesWhereAsync(
        ProjectGraphs g, PathScope scope, CancellationToken ct)
    {
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        // Same rule as Branch below: an exact scope's VALUES list comes before the path pattern,
        // and any other scope's filter follows it.
        var scopeBranch = scope.Exact
            ? scope.Values + "?f code:path ?p ; a code:File . "
            : "?f a code:File ; code:path ?p . " + scope.Filter;
        // A path with several descriptions yields several rows, and the last row read overwrites
        // the earlier ones in the map.
        foreach (var r in await RowsAsync(
            $"SELECT ?p ?sum WHERE {{ GRAPH {g.DataIri} {{ {scopeBranch}" +
            "?d a code:FileDescription ; code:describes ?f ; code:summary ?sum } }", ct))
            map[SparqlResults.Str(r, "p")] = SparqlResults.Str(r, "sum");
        return map;
    }

    // Edges incident on a set of symbols, VALUES-joined per 200 and matched
    // against the one end.
    private async Task<List<EdgeRow>> EdgesOfAsync(ProjectGraphs g,
        IEnumerable<string> fromIds, bool outward, string? relation, CancellationToken ct)
    {
        var edges = new List<EdgeRow>();
        // Deduplicating keeps the same id out of two batches, which would return its edges twice;
        // an empty input runs no query and returns an empty list.
        var ids = fromIds.Distinct(StringComparer.Ordinal).ToList();
        // Swapping the properties for inward edges keeps ?from bound to the queried symbols and
        // ?to to the far end. Every EdgeRow therefore has From as the queried symbol and To as the
        // neighbour, whichever direction was asked for.
        var fromProp = outward ? "code:source" : "code:target";
        var toProp = outward ? "code:target" : "code:source";
        // Batches of 200: for example, 450 ids run three queries with 200, 200 and 50 values.
        for (var i = 0; i < ids.Count; i += 200)
        {
            var values = string.Join(" ",
                ids.Skip(i).Take(200).Select(id => CodeGraphIris.Iri(CodeGraphIris.Symbol(id))));
            // The selected ?conf is bound by the EffectiveConfidence fragment spliced in after
            // ?conf0. The link description joins on the edge's rule, path and line, so it only
            // attaches to an edge that has a rule.
            var rows = await RowsAsync(
                $"SELECT ?from ?to ?rel ?conf ?path ?line ?guard ?ldesc WHERE {{ GRAPH {g.DataIri} {{ " +
                $"VALUES ?from {{ {values} }} " +
                $"?e a {"code:Edge"} ; {fromProp} ?from ; {toProp} ?to ; " +
                $"code:relation ?rel ; code:confidence ?conf0 ; code:path ?path . " +
                $"OPTIONAL {{ ?e code:line ?line }} " +
                $"OPTIONAL {{ ?e code:guard ?guard }} " + EffectiveConfidence +
                $"OPTIONAL {{ ?e code:rule ?rr . ?ld a {"code:LinkDescription"} ; code:rule ?rr ; code:path ?path ; code:line ?line ; code:summary ?ldesc }} " +
                (relation != null ? $"FILTER(?rel = {CodeGraphIris.Lit(relation)}) " : "") + "} }", ct);
            edges.AddRange(rows.Select(r => new EdgeRow
            {
                From = CodeGraphIris.SymbolId(r["from"]),
                To = CodeGraphIris.SymbolId(r["to"]),
                Relation = SparqlResults.Str(r, "rel"),
                Confidence = SparqlResults.Str(r, "conf"),
                Path = SparqlResults.Str(r, "path"),
                Line = SparqlResults.Int(r, "line"),
                Guard = SparqlResults.Str(r, "guard"),
                Description = SparqlResults.Str(r, "ldesc"),
            }));
        }
        return edges;
    }

    /// <summary>
    /// Breadth-first walk from one symbol, following edges the same way at every hop, with results
    /// capped, deduplicated and ordered by hop.
    /// </summary>
    public async Task<List<CodeEdgeView>> NeighborsAsync(
        string projectPath, string symbolId, string? relation, string direction, int depth, int limit,
        CancellationToken ct = default)
    {
        var g = GraphsOf(projectPath);
        // Depth is forced into 1..5 and limit into 1..500. Any direction other than "in"
        // (case-insensitive) means outward, and a blank relation means no relation filter.
        depth = Math.Clamp(depth, 1, 5);
        limit = Math.Clamp(limit, 1, 500);
        var outward = !string.Equals(direction, "in", StringComparison.OrdinalIgnoreCase);
        relation = string.IsNullOrWhiteSpace(relation) ? null : relation;

        // BFS depth by depth; one query per depth, frontier VALUES-joined.
        var found = new List<(EdgeRow Edge, int Hop)>();
        // Seeding visited with the root keeps an edge that leads back to it from putting the root
        // in a later frontier.
        var visited = new HashSet<string>(StringComparer.Ordinal) { symbolId };
        var frontier = new List<string> { symbolId };
        // The limit is only checked between hops, so one hop can push found past it; the Take at
        // the end trims the excess.
        for (var hop = 1; hop <= depth && frontier.Count > 0 && found.Count < limit; hop++)
        {
            var rows = await EdgesOfAsync(g, frontier, outward, relation, ct);
            var next = new List<string>();
            foreach (var edge in rows)
            {
                // Every edge is kept even when its target was already seen, but only new targets
                // are expanded. With A→B, A→C and B→C, hop 2 still records B→C, while C is not
                // queried again.
                found.Add((edge, hop));
                if (visited.Add(edge.To)) next.Add(edge.To);
            }
            frontier = next;
        }

        var symbols = await SymbolsByIdsAsync(g, found.Select(f => f.Edge.To), ct);
        // Duplicates of the same target, relation and hop keep the first row. For example, two
        // call edges from different lines collapse to one view before ordering and the limit are
        // applied.
        return found
            .Select(f => new CodeEdgeView
            {
                Relation = f.Edge.Relation,
                Confidence = f.Edge.Confidence,
                Path = f.Edge.Path,
                Line = f.Edge.Line,
                Guard = f.Edge.Guard,
                Depth = f.Hop,
                Other = symbols.TryGetValue(f.Edge.To, out var s)
                    ? s
                    : new CodeSymbolView { Id = f.Edge.To, Kind = "unknown", Name = f.Edge.To, QualifiedName = f.Edge.To },
                Description = f.Edge.Description,
            })
            .GroupBy(v => (v.Other.Id, v.Relation, v.Depth)).Select(grp => grp.First())
            .OrderBy(v => v.Depth).ThenBy(v => v.Relation, StringComparer.Ordinal)
            .ThenBy(v => v.Other.QualifiedName, StringComparer.Ordinal)
            .Take(limit).ToList();
    }

    /// <summary>
    /// One hop from each of many symbols in shared batched queries, with no relation filter and at
    /// most 200 views per symbol.
    /// </summary>
    public async Task<Dictionary<string, List<CodeEdgeView>>> NeighborsOfManyAsync(
        string projectPath, IReadOnlyCollection<string> symbolIds, string direction,
        CancellationToken ct = default)
    {
        var g = GraphsOf(projectPath);
        var outward = !string.Equals(direction, "in", StringComparison.OrdinalIgnoreCase);
        var edges = await EdgesOfAsync(g, symbolIds, outward, null, ct);
        var symbols = await SymbolsByIdsAsync(g, edges.Select(e => e.To), ct);
        var result = new Dictionary<string, List<CodeEdgeView>>(StringComparer.Ordinal);
        // Pre-filling guarantees each requested id a key, with an empty list when it has no edges.
        foreach (var id in symbolIds)
            result[id] = new List<CodeEdgeView>();
        // Grouping on From works for both directions, because EdgesOfAsync always puts the queried
        // end in From.
        foreach (var grp in edges.GroupBy(e => e.From, StringComparer.Ordinal))
        {
            result[grp.Key] = grp
                .Select(e => new CodeEdgeView
                {
                    Relation = e.Relation,
                    Confidence = e.Confidence,
                    Path = e.Path,
                    Line = e.Line,
                    Guard = e.Guard,
                    Depth = 1,
                    Other = symbols.TryGetValue(e.To, out var s)
                        ? s
                        : new CodeSymbolView { Id = e.To, Kind = "unknown", Name = e.To, QualifiedName = e.To },
                    Description = e.Description,
                })
                .GroupBy(v => (v.Other.Id, v.Relation, v.Depth)).Select(grp => grp.First())
                .OrderBy(v => v.Depth).ThenBy(v => v.Relation, StringComparer.Ordinal)
                .ThenBy(v => v.Other.QualifiedName, StringComparer.Ordinal)
                .Take(200).ToList();
        }
        return result;
    }

    /// <summary>
    /// Inbound walk with "contains" edges removed. The filter runs after NeighborsAsync applies its
    /// limit, so fewer than limit views can come back.
    /// </summary>
    public async Task<List<CodeEdgeView>> ImpactAsync(
        string projectPath, string symbolId, int depth, int limit, CancellationToken ct = default) =>
        (await NeighborsAsync(projectPath, symbolId, null, "in", depth, limit, ct))
            .Where(e => e.Relation != "contains")
            .ToList();

    // Edges touching any of the ids in both directions; one query per side
    // and per 200 ids.
    private async Task<List<(string EdgeId, EdgeRow Row)>> IncidentEdgesAsync(
        ProjectGraphs g, IReadOnlyCollection<string> ids, CancellationToken ct)
    {
        // Each row is paired with its edge IRI so that ShortestPathAsync can recognise one edge
        // reached from either end. Unlike EdgesOfAsync, rows keep the true source and target, and
        // an edge with both ends in the batch is returned twice.
        var list = new List<(string, EdgeRow)>();
        var all = ids.Distinct(StringComparer.Ordinal).ToList();
        for (var i = 0; i < all.Count; i += 200)
        {
            var values = string.Join(" ",
                all.Skip(i).Take(200).Select(id => CodeGraphIris.Iri(CodeGraphIris.Symbol(id))));
            foreach (var side in new[] { "?from", "?to" })
            {
                var rows = await RowsAsync(
                    "SELECT ?e ?from ?to ?rel ?conf ?path ?line WHERE { GRAPH " + g.DataIri + " { " +
                    $"VALUES {side} {{ {values} }} " +
                    $"?e {(side == "?from" ? "code:source ?from" : "code:target ?to")} ; a code:Edge ; " +
                    $"{(side == "?from" ? "code:target ?to" : "code:source ?from")} ; code:relation ?rel ; " +
                    "code:confidence ?conf0 ; code:path ?path . " +
                    "OPTIONAL { ?e code:line ?line } " + EffectiveConfidence + "} }", ct);
                foreach (var row in rows)
                    list.Add((row["e"], new EdgeRow
                    {
                        From = CodeGraphIris.SymbolId(row["from"]),
                        To = CodeGraphIris.SymbolId(row["to"]),
                        Relation = SparqlResults.Str(row, "rel"),
                        Confidence = SparqlResults.Str(row, "conf"),
                        Path = SparqlResults.Str(row, "path"),
                        Line = SparqlResults.Int(row, "line"),
                    }));
            }
        }
        return list;
    }

    /// <summary>
    /// Bidirectional breadth-first search that walks edges in either direction, for at most 8 edges
    /// in total. It returns an empty list when both ids are equal or no path is found.
    /// </summary>
    public async Task<List<CodeEdgeView>> ShortestPathAsync(
        string projectPath, string fromId, string toId, CancellationToken ct = default)
    {
        var g = GraphsOf(projectPath);
        const int maxDepth = 8;
        if (fromId == toId) return new List<CodeEdgeView>();

        var edges = new List<EdgeRow>();
        // Maps edge IRI to its index in edges, so each edge is stored once and reached entries can
        // refer to it by index.
        var known = new Dictionary<string, int>(StringComparer.Ordinal);
        // previous node and edge on the path back to each side's root
        var reached = new[] { new Dictionary<string, (string Node, int Edge, int Depth)>(StringComparer.Ordinal)
            { [fromId] = (null!, -1, 0) },
            new Dictionary<string, (string Node, int Edge, int Depth)>(StringComparer.Ordinal)
            { [toId] = (null!, -1, 0) } };
        var frontier = new[] { new List<string> { fromId }, new List<string> { toId } };
        var depth = new[] { 0, 0 };
        string? meet = null;

        // The loop ends on a meeting node, on either frontier running dry, or once the two sides'
        // depths add up to 8.
        while (meet == null && frontier[0].Count > 0 && frontier[1].Count > 0 && depth[0] + depth[1] < maxDepth)
        {
            // The smaller frontier is expanded to keep queries small; on a tie the fromId side
            // goes.
            var side = frontier[0].Count <= frontier[1].Count ? 0 : 1;
            var mine = reached[side];
            var theirs = reached[1 - side];
            var next = new List<string>();
            var incident = await IncidentEdgesAsync(g, frontier[side], ct);
            var frontierSet = new HashSet<string>(frontier[side], StringComparer.Ordinal);
            foreach (var (edgeId, row) in incident)
            {
                if (!known.TryGetValue(edgeId, out var idx)) { idx = edges.Count; edges.Add(row); known[edgeId] = idx; }
                // Trying both orientations makes the walk undirected. A step counts only if it
                // leaves a node in this frontier and reaches a node this side has not reached, so
                // the first parent found for a node wins.
                foreach (var (from, to) in new[] { (row.From, row.To), (row.To, row.From) })
                {
                    if (!frontierSet.Contains(from) || mine.ContainsKey(to)) continue;
                    mine[to] = (from, idx, depth[side] + 1);
                    next.Add(to);
                }
            }
            depth[side]++;
            frontier[side] = next;
            // The meeting node is a newly reached node the other side has also reached, with the
            // lowest combined depth and then the lowest ordinal id. For example, depth 2 from
            // fromId plus depth 1 from toId gives a three-edge path.
            meet = next.Where(theirs.ContainsKey)
                .OrderBy(n => mine[n].Depth + theirs[n].Depth, Comparer<int>.Default)
                .ThenBy(n => n, StringComparer.Ordinal).FirstOrDefault();
            if (meet != null && mine[meet].Depth + theirs[meet].Depth > maxDepth) meet = null;
        }
        if (meet == null) return new List<CodeEdgeView>();

        // node/edge chain, oriented from fromId
        var chain = new List<(string Node, int Edge)>();
        // Walking back from the meeting node collects each node with the edge that led into it,
        // and reversing puts them in fromId order. The second walk moves toward toId, recording
        // the next node and the edge to it. For A–B–C from fromId and C–D from toId, the chain is
        // B, C, D.
        for (var n = meet; reached[0][n].Node != null; n = reached[0][n].Node)
            chain.Add((n, reached[0][n].Edge));
        chain.Reverse();
        for (var n = meet; reached[1][n].Node != null; n = reached[1][n].Node)
            chain.Add((reached[1][n].Node, reached[1][n].Edge));

        var path = new List<CodeEdgeView>();
        var cur = fromId;
        foreach (var (node, edgeIndex) in chain)
        {
            var row = edges[edgeIndex];
            // An edge followed against its source-to-target direction gets "← " in front of its
            // relation.
            var forward = row.From == cur;       // followed source → target
            path.Add(new CodeEdgeView
            {
                Relation = (forward ? "" : "← ") + row.Relation,
                Confidence = row.Confidence,
                Path = row.Path,
                Line = row.Line,
                Other = new CodeSymbolView { Id = node },
            });
            cur = node;
        }
        // Depth becomes the 1-based step number, and a node that does not resolve keeps its
        // id-only view.
        var symbols = await SymbolsByIdsAsync(g, path.Select(p => p.Other.Id), ct);
        for (var i = 0; i < path.Count; i++)
        {
            path[i].Depth = i + 1;
            if (symbols.TryGetValue(path[i].Other.Id, out var s)) path[i].Other = s;
        }
        return path;
    }

    /// <summary>
    /// Adds the most-connected symbols and the largest files to the counts, using three sequential
    /// queries each given null as their second argument.
    /// </summary>
    public async Task<CodeOverview> OverviewAsync(string projectPath, CancellationToken ct = default)
    {
        var o = await CountsAsync(projectPath, null, ct);
        o.MostConnected.AddRange(await MostConnectedAsync(projectPath, null, ct));
        o.LargestFiles.AddRange(await LargestFilesAsync(projectPath, null, ct));
        return o;
    }


    // An exact scope puts its VALUES list before the exact pattern; any other
    // scope appends its filter to the original pattern.
    private static string Branch(PathScope scope, string exact, string original) =>
        scope.Exact ? "{ " + scope.Values + exact + " } "
        : $"{{ {original} {scope.Filter}}} ";
}
