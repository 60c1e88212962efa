using System;
using System.Collections.Generic;
using System.Linq;
using TreeSitter;

namespace MdExplorer.Features.Services.CodeGraph;

/// <summary>Quello che tree-sitter segna come illeggibile nella grammatica, spiegato per il log del grafo.</summary>
public static class TreeSitterParseErrors
{
    public const int MaxZones = 3;

    /// <summary>
    /// Zone marcate come errore da tree-sitter: il nodo più interno per ognuna (una dichiarazione rotta non oscura le altre).
    /// null se l'albero è pulito.
    /// </summary>
    public static string? Describe(Node? root, string text, string logicalPath, string languageName)
    {
        if (root == null || !root.HasError) return null;
        var zones = Innermost(root).ToList();
        // HasError can be set even when no error or missing node turns up, so an empty list still
        // means nothing to report.
        if (zones.Count == 0) return null;

        var lines = text.Split('\n');
        string Rows(Node n)
        {
            var a = n.StartPosition.Row + 1;
            var b = n.EndPosition.Row + 1;
            return a == b ? $"{a}" : $"{a}–{b}";
        }
        // With five zones this lists the first three and adds " and 2 more".
        var where = string.Join(", ", zones.Take(MaxZones).Select(Rows)) +
                    (zones.Count > MaxZones ? UiText.Say($" e altre {zones.Count - MaxZones}", $" and {zones.Count - MaxZones} more") : "");
        var first = zones[0];
        // The row can lie past the last split line, so the sample falls back to empty. Trim also
        // drops the '\r' left by splitting on '\n'.
        var sample = first.StartPosition.Row < lines.Length ? lines[first.StartPosition.Row].Trim() : string.Empty;
        if (sample.Length > 80) sample = sample.Substring(0, 80) + "…";
        return UiText.Say($"{logicalPath}: righe {where} non lette dalla grammatica {languageName} (es. «{sample}»): nel grafo il file è incompleto, quello che c'è in quelle zone (e a volte tutto il file) manca",
                          $"{logicalPath}: lines {where} not read by the {languageName} grammar (e.g. «{sample}»): the file is incomplete in the graph, what is in those zones (sometimes the whole file) is missing");
    }

    /// <summary>I più interni: scendendo, l'ultimo nodo incontrato in ogni ramo che è errore o mancante.</summary>
    private static IEnumerable<Node> Innermost(Node node)
    {
        var foundChild = false;
        foreach (var child in node.Children)
        {
            if (child.HasError || child.IsMissing)
            {
                foreach (var deep in Innermost(child))
                {
                    foundChild = true;
                    yield return deep;
                }
            }
        }
        // Report a node only when no descendant was reported, so nested error nodes yield just the
        // deepest one in each branch.
        if (!foundChild && (node.IsError || node.IsMissing))
            yield return node;
    }
}
