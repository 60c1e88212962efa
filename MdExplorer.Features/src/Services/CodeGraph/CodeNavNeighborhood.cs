/*
 * Walks the code graph breadth-first from one symbol, forward over execution relations or backward
 * over every relation, calling a caller-supplied loader once per depth with the whole frontier.
 * Both public methods share one loop and differ only in which edges may be walked and which end of
 * an edge becomes the next node.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static MdExplorer.Features.Services.CodeGraph.CodeNavigation;

namespace MdExplorer.Features.Services.CodeGraph;

/// <summary>
/// Two walks over the code graph: the closure of a node over the edges that mean <c>runs</c>,
/// and the callers of a node, transitively.
/// <para>
/// Why a closure and not <see cref="CodeNavigation.Flow"/> alone: an edge is walked into only
/// when both of its ends are real symbols, so a library call is a dead end that ends the walk,
/// while a procedure the page executes is not (it is in the program: its SQL is where the
/// touched tables are).
/// </para>
/// Both walks return one <see cref="CodeNavigation.Graph"/> holding every edge they loaded.
/// </summary>
public static class CodeNavNeighborhood
{
    /// <summary>
    /// Everything <paramref name="start"/> runs, transitively: the breadth-first closure of its
    /// execution edges. <paramref name="outEdges"/> is a load that may be called many times and
    /// must return EVERY edge leaving the given nodes as <c>source → target</c>, any relation.
    /// </summary>
    public static Task<Graph> ForwardAsync(
        Func<IReadOnlyCollection<string>, Task<IReadOnlyList<CodeNavEdge>>> outEdges,
        string start, int maxDepth)
        => LoadAsync(outEdges, start, maxDepth, follow: e => Flow.Contains(e.Relation), other: e => e.Target);

    /// <summary>
    /// Everything that executes <paramref name="target"/>, and what reaches THEM, one edge at a
    /// time. <paramref name="inEdges"/> returns every edge arriving at the given nodes.
    /// </summary>
    public static Task<Graph> BackwardAsync(
        Func<IReadOnlyCollection<string>, Task<IReadOnlyList<CodeNavEdge>>> inEdges,
        string target, int maxDepth)
        => LoadAsync(inEdges, target, maxDepth, follow: _ => true, other: e => e.Source);

    /// <summary>
    /// Breadth-first, each depth one load. An edge is walked into only if both of its ends are
    /// real symbols (<see cref="CodeNavigation.Counts"/>): a library call or a name nothing in the
    /// graph declares is the last node on its line.
    /// </summary>
    private static async Task<Graph> LoadAsync(
        Func<IReadOnlyCollection<string>, Task<IReadOnlyList<CodeNavEdge>>> edgesOf,
        string from, int maxDepth,
        System.Func<CodeNavEdge, bool> follow,
        System.Func<CodeNavEdge, string> other)
    {
        var edges = new List<CodeNavEdge>();
        // Seeded with the start so an edge leading back to it is never walked again; ordinal
        // comparison makes ids that differ only in case different nodes.
        var seen = new HashSet<string>(System.StringComparer.Ordinal) { from };
        var frontier = new List<string> { from };

        var depth = 0;
        // maxDepth 0 still loads the start's own edges once; maxDepth 2 allows up to three loads.
        // A frontier emptied by the filter below ends the walk early.
        while (frontier.Count > 0 && depth <= maxDepth)
        {
            var step = await edgesOf(frontier);
            // Every loaded edge is kept, followed or not, so the result also holds the edges at
            // which the walk stopped.
            edges.AddRange(step);
            // seen.Add returns false for a node already met, so each node enters a frontier once,
            // cycles end, and a node reached twice in one step is loaded only once.
            frontier = step
                .Where(e => CodeNavigation.Counts(e) && follow(e))
                .Select(other)
                .Where(seen.Add)
                .ToList();
            depth++;
        }
        return new Graph(edges);
    }
}
