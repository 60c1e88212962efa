using System.Collections.Generic;
using System.Linq;

namespace MdExplorer.Features.Services.SourceMapping;

public sealed class MarkedChangeRegion
{
    public int Id { get; set; }
    public string? Kind { get; set; }
    public bool ListItems { get; set; }
    public List<int> OldItems { get; set; } = new();
    public List<int> NewItems { get; set; } = new();

    /// <summary>1-based line in the marked text for the region's NewBefore line, or 0 when there is none.</summary>
    public int NewBeforeItem { get; set; }

    /// <summary>1-based line in the marked text for the region's NewAfterItem line, or 0 when there is none.</summary>
    public int NewAfterItem { get; set; }
}

public sealed class MarkedChanges
{
    public string? OldText { get; set; }
    public string? NewText { get; set; }
    public List<MarkedChangeRegion> Regions { get; set; } = new();
    public bool HiddenChanges { get; set; }
}

/// <summary>Puts the change markers around the changed blocks and reports, for each change, where it landed in
/// the marked text.</summary>
public static class MarkdownChangeMarkup
{
    public const string StartClass = "mde-chg-s";
    public const string EndClass = "mde-chg-e";

    public static string StartMarker(int id) => $"<div class=\"{StartClass}\" data-r=\"{id}\"></div>";
    public static string EndMarker(int id) => $"<div class=\"{EndClass}\" data-r=\"{id}\"></div>";

    public static MarkedChanges Build(MarkdownChanges changes)
    {
        // Keyed by 0-based source line index; each list holds the extra lines woven in before that
        // line, in the order they were added.
        var before = new SortedDictionary<int, List<string>>();
        var after = new SortedDictionary<int, List<string>>();
        var id = 0;
        var numbered = new List<(MarkdownChangeRegion Region, int Id)>();

        foreach (var region in changes.Regions)
        {
            // Ids start at 1 and count every region, list-item regions included, so an id matches
            // its region's position in changes.Regions.
            id++;
            numbered.Add((region, id));
            // List-item regions get no markers; they are located through the line maps below
            // instead.
            if (region.ListItems) continue;
            if (region.HasOld) Surround(before, region.OldStart, region.OldEnd, id);
            if (region.HasNew) Surround(after, region.NewStart, region.NewEnd, id);
            else Add(after, region.NewBefore, "", StartMarker(id), "", EndMarker(id), "");
        }

        var (oldText, oldMap) = Weave(changes.OldLines, before);
        var (newText, newMap) = Weave(changes.NewLines, after);
        var marked = new MarkedChanges { OldText = oldText, NewText = newText, HiddenChanges = changes.HiddenChanges };
        foreach (var (region, regionId) in numbered)
        {
            var hit = new MarkedChangeRegion { Id = regionId, Kind = region.Kind, ListItems = region.ListItems };
            if (region.ListItems)
            {
                // 1-based line numbers in the marked text.
                hit.OldItems = region.OldItemLines.Select(l => oldMap[l] + 1).ToList();
                hit.NewItems = region.NewItemLines.Select(l => newMap[l] + 1).ToList();
                // The -1 sentinel is left as the default 0, which means there is no such line.
                if (region.NewBefore >= 0) hit.NewBeforeItem = newMap[region.NewBefore] + 1;
                if (region.NewAfterItem >= 0) hit.NewAfterItem = newMap[region.NewAfterItem] + 1;
            }
            marked.Regions.Add(hit);
        }
        return marked;
    }

    private static void Surround(SortedDictionary<int, List<string>> before, int start, int end, int id)
    {
        Add(before, start, "", StartMarker(id), "");
        // End is inclusive, so the end marker goes before the following line; an end on the last
        // line is keyed to lines.Length, which Weave still reaches.
        Add(before, end + 1, "", EndMarker(id), "");
    }

    private static void Add(SortedDictionary<int, List<string>> before, int line, params string[] lines)
    {
        // Markers landing on the same line stay in region order, so one region's end marker comes
        // before the next region's start marker.
        if (!before.TryGetValue(line, out var list)) before[line] = list = new List<string>();
        list.AddRange(lines);
    }

    /// <summary>The text with each line's markup in front of it, plus the line each source line landed on.
    /// Markers stand between blank lines so each one forms its own block.</summary>
    private static (string Text, int[] Map) Weave(string[] lines, SortedDictionary<int, List<string>> before)
    {
        var weaved = new List<string>(lines.Length + before.Count * 3);
        // One extra slot lets a position just past the last line be mapped. For example, with
        // lines a, b and three lines before b, map is 0, 4, 5.
        var map = new int[lines.Length + 1];
        for (var i = 0; i <= lines.Length; i++)
        {
            if (before.TryGetValue(i, out var markup)) weaved.AddRange(markup);
            map[i] = weaved.Count;
            if (i < lines.Length) weaved.Add(lines[i]);
        }
        // Lines are always rejoined with "\n", whatever endings the source used.
        return (string.Join("\n", weaved), map);
    }
}
